/*
 * Shows the user text of a list of Rhino block instances in an editable grid. It can preview one
 * chosen key as text dots at each block's base point, write grid edits back to the objects, and
 * export the grid to CSV. The constructor only builds the layout and wires events. Loading waits
 * until Shown, where LoadTableAndKeys fills the key dropdown, the grid columns and _rows. _rows
 * holds one row per entry of _blocks, in the same order, and writeback pairs them by index. Every
 * reload reads the user text again from the document, and closing the form removes the dots from
 * the viewports.
 */
#nullable disable
using MIVENIX.Utilities;
using Rhino;
using Rhino.DocObjects;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MIVENIX.Forms
{
    /// <summary>
    /// ブロックのユーザーテキストを表形式で閲覧・編集できるダイアログ
    /// </summary>
    public sealed class BlockUserTextViewerDialog : Form
    {
        private readonly RhinoDoc _doc;
        /// <summary>
        /// Cached user text for each block. Entry i pairs with _rows[i], and writeback compares the
        /// grid against this cache.
        /// </summary>
        private readonly List<BlockUserTextData> _blocks;

        private GridView _grid;
        private DropDown _keyDropDown;
        private Button _btnPreview;
        private Button _btnRefreshFromRhino;
        private Button _btnWritebackToRhino;
        private Button _btnExportCsv;
        private Button _btnClose;

        /// <summary>
        /// One dictionary per block with case-insensitive keys. The grid's cell setters edit these
        /// directly, so edits live here until they are written back.
        /// </summary>
        private readonly List<Dictionary<string, string>> _rows = new List<Dictionary<string, string>>();
        /// <summary>
        /// Column order is ID, BlockName, then the sorted user text keys. Writeback and CSV export
        /// also use this list.
        /// </summary>
        private readonly List<string> _columns = new List<string>();
        private readonly PreviewConduit _conduit = new PreviewConduit();

        /// <summary>
        /// ID and BlockName are computed columns. They are never written back as user text.
        /// </summary>
        private const string IdKey = "ID";
        private const string BlockNameKey = "BlockName"; // 列を使う場合
        /// <summary>
        /// Remembered across reloads so the dropdown selection and the dots can be restored after
        /// refreshing.
        /// </summary>
        private string _currentPreviewKey = IdKey;

        public BlockUserTextViewerDialog(RhinoDoc doc, List<BlockUserTextData> blocks)
        {
            _doc = doc;
            // A null list becomes empty, so every loop below runs zero times.
            _blocks = blocks ?? new List<BlockUserTextData>();

            Title = "ブロックのユーザーテキスト一覧";
            // ClientSize で「ユーザーエリアのサイズ指定」になる
            ClientSize = new Size(784, 471);
            MinimumSize = new Size(640, 400);  // 小さくしすぎ防止（必要なら調整）
            Resizable = true;

            _grid = new GridView { ShowHeader = true, AllowMultipleSelection = false };
            _keyDropDown = new DropDown { Width = 200 };
            _btnPreview = new Button { Text = "プレビュー" };
            _btnRefreshFromRhino = new Button { Text = "Rhino上での変更を反映" };
            _btnWritebackToRhino = new Button { Text = "表での変更をRhinoに反映" };
            _btnExportCsv = new Button { Text = "表をcsvへ出力" };
            _btnClose = new Button { Text = "閉じる" };

            var topRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(12, 12, 12, 0),
                Items =
        {
            _keyDropDown,
            _btnPreview,
            _btnRefreshFromRhino,
            _btnWritebackToRhino,
            _btnExportCsv,
            new StackLayoutItem(null, true)
        }
            };

            var gridHost = new Panel
            {
                Content = _grid,
                Padding = new Padding(12, 8) // ここで「表の上と下」の余白を作る（ドロップダウンと重ならない）
            };

            var bottom = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(12, 0, 12, 12),
                Items =
        {
            new StackLayoutItem(null, true),
            _btnClose
        }
            };

            var root = new TableLayout();
            root.Padding = Padding.Empty;
            root.Spacing = Size.Empty;

            root.Rows.Add(new TableRow(new TableCell(topRow)) { ScaleHeight = false });
            // Only the grid row scales, so extra window height goes to the table.
            root.Rows.Add(new TableRow(new TableCell(gridHost)) { ScaleHeight = true });
            root.Rows.Add(new TableRow(new TableCell(bottom)) { ScaleHeight = false });

            Content = root;

            // The conduit starts with no dots, so nothing is drawn until Preview is pressed.
            Shown += (s, e) =>
            {
                LoadTableAndKeys();
                _conduit.Enabled = true;
            };

            Closed += (s, e) =>
            {
                // Disabling the conduit and clearing its dots before the redraw makes the dots
                // disappear when the form closes.
                _conduit.Enabled = false;
                _conduit.Clear();
                _doc?.Views?.Redraw();
            };

            _btnPreview.Click += (s, e) =>
            {
                var key = GetSelectedKeyFromDropDown();
                // With nothing selected, the current preview stays unchanged.
                if (string.IsNullOrEmpty(key)) return;

                _currentPreviewKey = key;
                RedrawPreview(_currentPreviewKey);   // プレビュー更新
                RhinoApp.SetFocusToMainWindow();
            };

            _btnRefreshFromRhino.Click += (s, e) =>
            {
                ReloadTableAndPreview();             // Rhinoから再取得→表示更新→プレビュー再描画
            };

            _btnWritebackToRhino.Click += (s, e) =>
            {
                // All blocks share one undo record. The finally block closes the record even if a
                // modify call throws.
                var undoRecord = _doc.BeginUndoRecord("Write UserText");
                try
                {
                    for (int i = 0; i < _blocks.Count; i++)
                    {
                        // Objects that no longer resolve to an instance are skipped, and their row
                        // is ignored.
                        var inst = _blocks[i].ObjRef.Object() as InstanceObject;
                        if (inst is null) continue;

                        // This relies on _rows being built from the current _blocks, one row per
                        // block at the same index.
                        var row = _rows[i];
                        // Changes go into a copy of the attributes, which ModifyAttributes then
                        // applies in one call.
                        var attr = inst.Attributes.Duplicate();
                        bool changed = false;

                        foreach (var col in _columns)
                        {
                            if (col == IdKey || col == BlockNameKey) continue;

                            // A missing value and a missing old key both become "". So a blank
                            // cell for a key the block never had counts as unchanged and writes
                            // nothing.
                            var newVal = row.TryGetValue(col, out var v) ? v : string.Empty;

                            _blocks[i].UserTexts.TryGetValue(col, out var oldVal);
                            oldVal = oldVal ?? string.Empty;

                            // Ordinal comparison, so a change only in letter case counts as an
                            // edit.
                            if (!string.Equals(oldVal, newVal, StringComparison.Ordinal))
                            {
                                attr.SetUserString(col, newVal ?? string.Empty);
                                changed = true;
                            }
                        }

                        // The cache is updated only when the modify call succeeds. Either way, the
                        // reload below overwrites it from the document.
                        if (changed && _doc.Objects.ModifyAttributes(inst, attr, true))
                        {
                            // キャッシュ更新
                            foreach (var col in _columns)
                            {
                                if (col == IdKey || col == BlockNameKey) continue;

                                var newVal = row.TryGetValue(col, out var v) ? v : string.Empty;


                                // Every editable column is copied into the cache, not only the
                                // ones that changed.
                                _blocks[i].UserTexts[col] = newVal ?? string.Empty;
                            }
                        }
                    }

                    _doc.Views.Redraw();
                }
                finally
                {
                    _doc.EndUndoRecord(undoRecord);
                }

                // Rhino反映後は、表も再取得しておく
                ReloadTableAndPreview();
            };


            _btnExportCsv.Click += (s, e) =>
            {
                ExportCsv();
            };

            _btnClose.Click += (s, e) => Close();

            // Escキーで閉じる
            KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Escape) Close();
            };
        }

        private string GetSelectedKeyFromDropDown()
        {
            // DropDown の選択は Index で取る
            int idx = _keyDropDown.SelectedIndex;
            // Guards against no selection (-1) or an index beyond the items.
            if (idx < 0 || idx >= _keyDropDown.Items.Count)
                return null;

            return _keyDropDown.Items[idx].Text;
        }

        private void ReloadTableAndPreview()
        {
            // Rhinoから最新のUserText再取得
            for (int i = 0; i < _blocks.Count; i++)
            {
                // Blocks that no longer resolve to an instance keep their old cached text.
                if (_blocks[i].ObjRef.Object() is InstanceObject inst)
                {
                    _blocks[i].UserTexts = UserTextHelper.GetUserTexts(inst);
                }
            }

            LoadTableAndKeys();
            RedrawPreview(_currentPreviewKey);
            RhinoApp.SetFocusToMainWindow();
        }

        private void LoadTableAndKeys()
        {
            _keyDropDown.Items.Clear();

            // キー集合（ブロック横断）
            var allKeys = new SortedSet<string>(_blocks.SelectMany(b => b.UserTexts.Keys));
            allKeys.Remove(IdKey);
            allKeys.Remove(BlockNameKey);

            _keyDropDown.Items.Add(IdKey);
            _keyDropDown.Items.Add(BlockNameKey);

            foreach (var k in allKeys)
                _keyDropDown.Items.Add(k);

            // 現在選択を復元（なければ先頭）
            var idx = _keyDropDown.Items
                .Select(i => i.Text)
                .ToList()
                .IndexOf(_currentPreviewKey);

            // If the remembered key is gone, the dropdown falls back to its first item, ID.
            _keyDropDown.SelectedIndex = (idx >= 0) ? idx : 0;

            // Gridは列を作り直す
            _grid.Columns.Clear();
            _columns.Clear();

            // 列順：ID / BlockName / 追加されたキー
            _columns.Add(IdKey);
            _columns.Add(BlockNameKey);
            foreach (var k in allKeys)
                _columns.Add(k);

            foreach (var colName in _columns)
            {
                // Each binding captures its own column name. The getter returns "" for absent
                // keys, and the setter stores null as "".
                var binding = new DelegateBinding<object, string>(
                    r =>
                    {
                        var row = r as Dictionary<string, string>;
                        if (row == null) return string.Empty;
                        return row.TryGetValue(colName, out var v) ? v : string.Empty;
                    },
                    (r, v) =>
                    {
                        var row = r as Dictionary<string, string>;
                        if (row == null) return;
                        row[colName] = v ?? string.Empty;
                    });

                var col = new GridColumn
                {
                    HeaderText = (colName == BlockNameKey) ? "ブロック名" : colName,
                    Editable = (colName != IdKey && colName != BlockNameKey),
                    DataCell = new TextBoxCell { Binding = binding },
                };

                _grid.Columns.Add(col);
            }

            // rows = UserText辞書のコピー
            _rows.Clear();
            for (int i = 0; i < _blocks.Count; i++)
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The row's ID is the list index padded to two digits: 3 becomes "03", and 123
                // stays "123".
                row[IdKey] = i.ToString("D2");

                var inst = _blocks[i].ObjRef.Object() as InstanceObject;
                row[BlockNameKey] = inst?.InstanceDefinition?.Name ?? string.Empty;
                foreach (var key in _columns.Where(k => k != IdKey && k != BlockNameKey))
                {
                    var val = _blocks[i].UserTexts.TryGetValue(key, out var v) ? v : string.Empty;
                    row[key] = val ?? string.Empty;
                }
                
                _rows.Add(row);
            }

            // The grid is bound to the same list that writeback and export read.
            _grid.DataStore = _rows;
        }

        private void RedrawPreview(string key)
        {
            _conduit.Clear();
            foreach (var b in _blocks)
            {
                string text;


                if (key == IdKey)
                {
                    // The dot label comes from the block's own ID field, formatted like the grid's
                    // ID.
                    text = b.ID.ToString("D2");
                }
                else if (key == BlockNameKey)
                {
                    var instance = b.ObjRef.Object() as InstanceObject;
                    text = instance?.InstanceDefinition?.Name ?? string.Empty;
                }
                else
                {
                    text = b.UserTexts.TryGetValue(key, out var v) ? v : string.Empty;
                }

                // Every block gets a dot, even when its text is empty.
                _conduit.AddDot(b.BasePoint, text ?? string.Empty);
            }

            _doc?.Views?.Redraw();
        }

        private void ExportCsv()
        {
            var sfd = new SaveFileDialog
            {
                Title = "CSVファイルとして保存",
            };

            sfd.Filters.Add(new FileFilter("CSVファイル (*.csv)", ".csv"));


            // Cancelling, or leaving the file name empty, writes nothing.
            if (sfd.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(sfd.FileName))
                return;

            // Creates or overwrites the file with StreamWriter's default UTF-8 encoding.
            using (var sw = new StreamWriter(sfd.FileName))
            {
                // ヘッダ行
                sw.WriteLine(string.Join(",", _columns));

                // データ行（カンマは \, に置換）
                foreach (var row in _rows)
                {
                    var cells = _columns.Select(c =>
                    {
                        var v = row.TryGetValue(c, out var vv) ? vv : string.Empty;
                        // Only commas are escaped: "a,b" is written as a\,b. Quotes and line
                        // breaks pass through unchanged.
                        return (v ?? string.Empty).Replace(",", "\\,");
                    });

                    sw.WriteLine(string.Join(",", cells));
                }
            }

            MessageBox.Show(this, "CSV出力が完了しました。", "完了", MessageBoxType.Information);
        }

        /// <summary>
        /// Holds a list of text dots and draws them in every viewport's foreground pass while the
        /// conduit is enabled.
        /// </summary>
        private sealed class PreviewConduit : Rhino.Display.DisplayConduit
        {
            public void AddDot(Point3d pt, string text)
            {
                // A null text becomes an empty dot label.
                _dots.Add(new TextDot(text ?? string.Empty, pt));
            }

            public void Clear()
            {
                _dots.Clear();
            }

            /// <summary>
            /// Draws each stored dot with a yellow fill and black text and border.
            /// </summary>
            protected override void DrawForeground(Rhino.Display.DrawEventArgs e)
            {
                foreach (var dot in _dots)
                {
                    // 点＋文字（Yellow系にして見やすく）
                    e.Display.DrawDot(dot, System.Drawing.Color.Black, System.Drawing.Color.Yellow, System.Drawing.Color.Black);
                }
            }

            /// <summary>
            /// Filled by AddDot and emptied by Clear. The caller must redraw for changes to show.
            /// </summary>
            private readonly List<TextDot> _dots = new List<TextDot>();
        }



    }
}
