/*
 * Collects how a room's area label should be written: whether to show a room name and what it is,
 * one main unit, any number of secondary units, vertical or horizontal stacking, and which
 * dimension style of the Rhino document to use. The constructor fills the style list from the
 * document and wires the controls. A caller may then call InitializeFrom to restore earlier
 * choices before showing the dialog. The public properties are written only by InitializeFrom and
 * by the OK handler, so after Cancel they still hold the InitializeFrom values, or their defaults.
 * The dialog result is set to true only on OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace MIVENIX.Forms
{
    public sealed class RoomAreaOptionsDialog : Dialog<bool>
    {
        /// <summary>
        /// Controls the order of the main and sub unit strings in the label. It is mapped from the
        /// two layout radio buttons, and becomes Horizontal whenever Vertical is not checked.
        /// </summary>
        public enum Direction { Vertical, Horizontal }

        public bool ShowRoomName { get; private set; }
        public string RoomName { get; private set; }
        public string MainUnit { get; private set; }
        /// <summary>
        /// Secondary unit strings, always in ㎡, 畳, 坪 order regardless of click or input order. It
        /// is empty when no sub unit is ticked, and null until OK or InitializeFrom sets it.
        /// </summary>
        public List<string> SubUnits { get; private set; }
        public Direction LayoutDirection { get; private set; }
        /// <summary>
        /// Id of the chosen dimension style; falls back to the document's current style when the
        /// combo box has no selected item.
        /// </summary>
        public Guid SelectedDimStyleId { get; private set; }

        private readonly CheckBox _chkRoom;
        private readonly TextBox _txtRoom;

        private readonly RadioButton _rbMainM2;
        private readonly RadioButton _rbMainTatami;
        private readonly RadioButton _rbMainTsubo;

        private readonly CheckBox _chkSubM2;
        private readonly CheckBox _chkSubTatami;
        private readonly CheckBox _chkSubTsubo;

        private readonly RadioButton _rbVertical;
        private readonly RadioButton _rbHorizontal;

        private readonly ComboBox _cmbTextStyle;

        private readonly Button _btnOk;
        private readonly Button _btnCancel;

        public RoomAreaOptionsDialog(RhinoDoc doc)
        {
            Title = "面積表記の設定";
            Padding = 10;
            Resizable = false; // サイズは中身に合わせて自動調整

            // 部屋名表記
            _chkRoom = new CheckBox { Text = "部屋名表記" };
            _chkRoom.Checked = true;
            _txtRoom = new TextBox { Text = "" };
            _txtRoom.Enabled = _chkRoom.Checked == true;
            // Keeps the name box editable only while the checkbox is ticked. Checked is a nullable
            // bool, so comparing with true treats null as unticked.
            _chkRoom.CheckedChanged += (s, e) => _txtRoom.Enabled = _chkRoom.Checked == true;

            // メイン表記
            _rbMainTatami = new RadioButton { Text = "畳" };
            // Passing _rbMainTatami as controller puts the three main unit buttons in one
            // exclusive group, so checking one unchecks the others.
            _rbMainM2 = new RadioButton(_rbMainTatami) { Text = "㎡" };
            _rbMainTsubo = new RadioButton(_rbMainTatami) { Text = "坪" };
            _rbMainTatami.Checked = true;

            // サブ表記（複数可）
            _chkSubM2 = new CheckBox { Text = "㎡" };
            _chkSubTatami = new CheckBox { Text = "畳" };
            _chkSubTsubo = new CheckBox { Text = "坪" };

            // 並び向き
            _rbVertical = new RadioButton { Text = "垂直" };
            // Same grouping for the two direction buttons, with _rbVertical as controller.
            _rbHorizontal = new RadioButton(_rbVertical) { Text = "水平" };
            _rbVertical.Checked = true;

            // テキストスタイル
            _cmbTextStyle = new ComboBox { Width = 220 };
            var items = new List<DimStyleItem>();
            for (int i = 0; i < doc.DimStyles.Count; i++)
            {
                var ds = doc.DimStyles[i];
                items.Add(new DimStyleItem { Name = ds.Name, Id = ds.Id });
            }
            // 現在のテキストスタイルを初期選択
            var current = doc.DimStyles.Current;
            // Preselects the document's current style. If its id is not among the items, the index
            // stays 0, the first style in the table.
            int selected = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Id == current.Id) { selected = i; break; }
            }
            // DataStore holds the DimStyleItem list itself; SelectDimStyleById later reads it back
            // through this property. The binding shows each item's Name.
            _cmbTextStyle.DataStore = items;
            _cmbTextStyle.ItemTextBinding = Binding.Property<DimStyleItem, string>(x => x.Name);
            _cmbTextStyle.SelectedIndex = selected;

            // 小ウィンドウ向けボタン
            _btnOk = new Button { Text = "OK" };
            _btnCancel = new Button { Text = "Cancel" };

            _btnOk.Click += (s, e) =>
            {
                // 入力バリデーション
                if (_chkRoom.Checked == true && string.IsNullOrWhiteSpace(_txtRoom.Text))
                {
                    // A ticked room name with empty or whitespace-only text is rejected. Returning
                    // keeps the dialog open and leaves every property unchanged; the main unit
                    // check below works the same way.
                    MessageBox.Show(this, "部屋名を入力してください。", MessageBoxType.Error);
                    return;
                }
                if (_rbMainM2.Checked != true && _rbMainTatami.Checked != true && _rbMainTsubo.Checked != true)
                {
                    MessageBox.Show(this, "メイン表記を選択してください。", MessageBoxType.Error);
                    return;
                }

                // Properties are committed only after both checks pass. The room name is trimmed,
                // and forced to empty when it is not shown.
                ShowRoomName = _chkRoom.Checked == true;
                RoomName = ShowRoomName ? _txtRoom.Text.Trim() : string.Empty;

                // After validation one main button is checked, so the final else means 坪.
                if (_rbMainM2.Checked == true) MainUnit = "㎡";
                else if (_rbMainTatami.Checked == true) MainUnit = "畳";
                else MainUnit = "坪";

                // Sub units may repeat the main unit; nothing here excludes it.
                var subs = new List<string>();
                if (_chkSubM2.Checked == true) subs.Add("㎡");
                if (_chkSubTatami.Checked == true) subs.Add("畳");
                if (_chkSubTsubo.Checked == true) subs.Add("坪");
                SubUnits = subs;

                LayoutDirection = _rbVertical.Checked == true ? Direction.Vertical : Direction.Horizontal;

                var sel = _cmbTextStyle.SelectedValue as DimStyleItem;
                // current is the style captured when the dialog was built, not re-read at click
                // time.
                SelectedDimStyleId = sel != null ? sel.Id : current.Id;

                Result = true;
                Close();
            };

            _btnCancel.Click += (s, e) =>
            {
                Result = false;
                Close();
            };

            DefaultButton = _btnOk;
            AbortButton = _btnCancel;

            var layout = new TableLayout
            {
                Padding = 10,
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Label { Text = "部屋名表記", VerticalAlignment = VerticalAlignment.Center, Width = 120 }, false),
                        new TableCell(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Items = { _chkRoom, _txtRoom }
                        }),
                        null
                    ),
                    new TableRow(
                        new TableCell(new Label { Text = "メイン表記", VerticalAlignment = VerticalAlignment.Center, Width = 120 }, false),
                        new TableCell(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Items = { _rbMainM2, _rbMainTatami, _rbMainTsubo }
                        }),
                        null
                    ),
                    new TableRow(
                        new TableCell(new Label { Text = "サブ表記", VerticalAlignment = VerticalAlignment.Center, Width = 120 }, false),
                        new TableCell(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Items = { _chkSubM2, _chkSubTatami, _chkSubTsubo }
                        }),
                        null
                    ),
                    new TableRow(
                        new TableCell(new Label { Text = "並び方向", VerticalAlignment = VerticalAlignment.Center, Width = 120 }, false),
                        new TableCell(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Items = { _rbVertical, _rbHorizontal }
                        }),
                        null
                    ),
                    new TableRow(
                        new TableCell(new Label { Text = "テキストスタイル", VerticalAlignment = VerticalAlignment.Center, Width = 120 }, false),
                        new TableCell(_cmbTextStyle),
                        null
                    ),
                }
            };

            // ボタン行
            layout.Rows.Add(new TableRow(
                new TableCell(null, true), // 余白で右寄せ
                new TableCell(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { _btnOk, _btnCancel }
                }, false),
                null
            ));

            Content = layout;
            // Sizes the window once content exists: the preferred size plus 24, clamped to 460–760
            // wide and 240–520 high. For example, a preferred size of 500×200 gives 524×240, and a
            // preferred width of 800 gives 760.
            LoadComplete += (s, e) =>
            {
                var pref = Content.GetPreferredSize(Eto.Drawing.Size.MaxValue);
                // 余白を見込んで少し余裕を足す
                int w = (int)Math.Min(Math.Max(pref.Width + 24, 460), 760);
                int h = (int)Math.Min(Math.Max(pref.Height + 24, 240), 520);
                ClientSize = new Eto.Drawing.Size(w, h);
            };
        }

        /// <summary>
        /// 前回の選択値でコントロールと確定値を初期化する
        /// </summary>
        public void InitializeFrom(RhinoDoc doc, bool showRoomName, string roomName, string mainUnit, IList<string> subUnits, bool vertical, Guid dimStyleId)
        {
            // When the name is hidden the text is cleared, so roomName is discarded and RoomName
            // below becomes empty.
            _chkRoom.Checked = showRoomName;
            _txtRoom.Enabled = showRoomName;
            _txtRoom.Text = showRoomName ? (roomName ?? string.Empty) : string.Empty;

            // A null or empty mainUnit defaults to 畳. SelectMainUnit also checks 畳 for any string
            // other than ㎡ or 坪, while MainUnit below keeps the string as passed.
            var unit = string.IsNullOrEmpty(mainUnit) ? "畳" : mainUnit;
            SelectMainUnit(unit);

            // The ordinal set drops null, empty and duplicate entries and ignores unknown strings.
            // The checkboxes are then read back in fixed ㎡, 畳, 坪 order.
            var subs = new HashSet<string>(StringComparer.Ordinal);
            if (subUnits != null) foreach (var u in subUnits) if (!string.IsNullOrEmpty(u)) subs.Add(u);
            _chkSubM2.Checked = subs.Contains("㎡");
            _chkSubTatami.Checked = subs.Contains("畳");
            _chkSubTsubo.Checked = subs.Contains("坪");

            // Both buttons are set explicitly rather than relying on the group to uncheck the
            // other.
            if (vertical) { _rbVertical.Checked = true; _rbHorizontal.Checked = false; }
            else { _rbVertical.Checked = false; _rbHorizontal.Checked = true; }

            SelectDimStyleById(doc, dimStyleId);

            // 直近の確定値としても更新
            ShowRoomName = _chkRoom.Checked == true;
            RoomName = ShowRoomName ? _txtRoom.Text.Trim() : string.Empty;
            MainUnit = unit;
            var list = new List<string>();
            if (_chkSubM2.Checked == true) list.Add("㎡");
            if (_chkSubTatami.Checked == true) list.Add("畳");
            if (_chkSubTsubo.Checked == true) list.Add("坪");
            SubUnits = list;
            LayoutDirection = _rbVertical.Checked == true ? Direction.Vertical : Direction.Horizontal;

            var sel = _cmbTextStyle.SelectedValue as DimStyleItem;
            // Unlike the OK handler, this fallback reads the document's current style at call
            // time.
            var current = doc.DimStyles.Current;
            SelectedDimStyleId = sel != null ? sel.Id : current.Id;
        }

        /// <summary>
        /// Sets all three buttons explicitly; any value other than ㎡ or 坪 selects 畳.
        /// </summary>
        private void SelectMainUnit(string unit)
        {
            if (unit == "㎡") { _rbMainM2.Checked = true; _rbMainTatami.Checked = false; _rbMainTsubo.Checked = false; }
            else if (unit == "坪") { _rbMainM2.Checked = false; _rbMainTatami.Checked = false; _rbMainTsubo.Checked = true; }
            else { _rbMainM2.Checked = false; _rbMainTatami.Checked = true; _rbMainTsubo.Checked = false; }
        }

        /// <summary>
        /// Walks the combo box's DataStore to find the item with a matching Id. If none matches,
        /// for example with Guid.Empty, index 0 is selected. If DataStore is not a DimStyleItem
        /// sequence, the method returns without changing the selection.
        /// </summary>
        private void SelectDimStyleById(RhinoDoc doc, Guid id)
        {
            var items = _cmbTextStyle.DataStore as IEnumerable<DimStyleItem>;
            if (items == null) return;
            int index = 0;
            int i = 0;
            foreach (var it in items)
            {
                if (it.Id == id) { index = i; break; }
                i++;
            }
            _cmbTextStyle.SelectedIndex = index;
        }

        /// <summary>
        /// Pairs a style's display name with its id, so the combo box shows names while the dialog
        /// keeps ids. ToString returns Name for any display path that ignores the text binding.
        /// </summary>
        private sealed class DimStyleItem
        {
            public string Name { get; set; }
            public Guid Id { get; set; }
            public override string ToString() => Name;
        }
    }
}
