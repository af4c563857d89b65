/*
 * A modal Eto dialog for choosing one block definition from a column browser over a tree of folder
 * and leaf nodes built from the supplied definitions. The constructor builds the controls first
 * and then fills the first column. Typing in the search box rebuilds the tree through the filtered
 * builder and restarts the columns. Picking an item drops every column to its right: a folder adds
 * its children as a new column, while a leaf stores its definition, enables OK and loads the
 * preview. OK or activating a list item returns the selection as Result, and Cancel returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVENIX.Utilities;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace MIVENIX.Forms
{
    public sealed class BlockPickerDialog : Dialog<InstanceDefinition>
    {

        private readonly RhinoDoc _doc;
        private readonly List<InstanceDefinition> _defs;
        
        
        /// <summary>
        /// Ordered left to right, so an index here is the column level; it must stay in step with
        /// the controls in columnsHost.
        /// </summary>
        private readonly List<ListBox> _columnBoxes = new List<ListBox>();
        private TextBox txtSearch;
        private Scrollable columnsScroll;
        private StackLayout columnsHost;
        private Button btnOk;
        private Button btnCancel;
        private PreviewPanel preview;
        /// <summary>
        /// Null whenever no leaf is picked; the OK button's Enabled state follows it.
        /// </summary>
        private InstanceDefinition _selected;

        public InstanceDefinition SelectedDefinition { get { return _selected; } }

        /// <summary>Builds the picker over the given block definitions.</summary>
        public BlockPickerDialog(RhinoDoc doc, List<InstanceDefinition> defs)
        {
            _doc = doc;
            // A null list becomes an empty one, so the tree builders always receive a list.
            _defs = defs ?? new List<InstanceDefinition>();

            Title = "ブロック選択";
            ClientSize = new Size(1300, 720);
            MinimumSize = new Size(900, 600);
            Resizable = true;

            // Build UI
            InitializeComponent();

            // Populate columns
            BuildTree(_defs);
        }

        private void InitializeComponent()
        {
            // Search box
            txtSearch = new TextBox();
            txtSearch.TextChanged += (s, e) => { BuildTreeFiltered(); };

            // Columns host
            columnsHost = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(4)
            };
            columnsScroll = new Scrollable
            {
                Content = columnsHost,
                ExpandContentWidth = false,
                ExpandContentHeight = true,
                BackgroundColor = Color.FromArgb(245, 245, 245, 255)
            };
            var leftPane = new Panel
            {
                Content = columnsScroll,
                Size = new Size(800, -1)
            };

            // Preview
            preview = new PreviewPanel {
                BackgroundColor = Eto.Drawing.Colors.White
            };

            var splitter = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Panel1 = leftPane,
                Panel2 = preview,
                Position = 800
            };

            // Buttons
            btnOk = new Button { Text = "OK", Enabled = false };
            btnOk.Click += (s, e) =>
            {
                if (_selected != null)
                {
                    Result = _selected;
                    Close();                // closing Dialog<T> returns Result via ShowModal
                }
            };

            btnCancel = new Button { Text = "キャンセル" };
            btnCancel.Click += (s, e) =>
            {
                Result = null;
                Close();
            };

            var buttons = new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Padding = new Padding(10),
                    Spacing = 8,
                    Items = { null, btnOk, btnCancel }
                },
                Height = 48
            };

            // Keep columns aligned to ClientSize
            columnsScroll.SizeChanged += (s, e) =>
            {
                int h = Math.Max(50, columnsScroll.ClientSize.Height - 8);
                foreach (var lb in _columnBoxes) 
                    lb.Size = new Size(lb.Size.Width > 0 ? lb.Size.Width : 150, h);
            };

            // Root layout
            var root = new TableLayout();
            root.Padding = new Padding(0);
            root.Spacing = new Size(0, 0);
            root.Rows.Add(new TableRow(new TableCell(new Panel { Content = txtSearch, Padding = new Padding(6, 6, 6, 0) }, false)));
            root.Rows.Add(new TableRow(new TableCell(splitter)) { ScaleHeight = true });
            root.Rows.Add(new TableRow(new TableCell(buttons)));

            Content = root;
            DefaultButton = btnOk;
            AbortButton = btnCancel;
        }

        private sealed class NodeItem
        {
            public BlockNode Node {  get; }
            /// <summary>
            /// Falls back to an empty string when Node is null, so the list still shows a row.
            /// </summary>
            public string Text => Node?.Name ?? string.Empty;
            public NodeItem(BlockNode n) { Node = n; }
            public override string ToString() => Text;
        }

        /// <summary>
        /// ルートの子ノード一覧を最初の列として生成
        /// </summary>
        private void PopulateColumns(BlockNode root)
        {
            columnsHost.SuspendLayout();
            // Every rebuild starts from a single column, discarding any deeper navigation.
            columnsHost.Items.Clear();
            _columnBoxes.Clear();

            // ルートの直下を最初の列に
            var firstLevelItems = root.Children.OrderBy(kv => kv.Key).Select(kv => new NodeItem(kv.Value)).ToList();
            AddColumn(0, firstLevelItems);

            columnsHost.ResumeLayout();

            // 選択状態に応じて OK ボタンの有効/無効を更新
            btnOk.Enabled = (_selected != null);
        }

        private void AddColumn(int level, List<NodeItem> items)
        {
            var lb = new ListBox
            {
                Size = new Size(150, Math.Max(50, columnsScroll.ClientSize.Height - 8))
            };
            // Rows display NodeItem.Text, the node name.
            lb.ItemTextBinding = Binding.Property<NodeItem, string>(x => x.Text);
            lb.DataStore = items;

            // 選択変化で次列を再構築
            lb.SelectedIndexChanged += OnColumnSelectionChanged;

            // Double-click / Enter でも確定できるようにしておく
            lb.Activated += (s, e) =>
            {
                if (_selected != null)
                {
                    Result = _selected;    // Dialog<T> は Result を閉じ時に返す
                    Close();
                }
            };

            _columnBoxes.Add(lb);
            columnsHost.Items.Add(new StackLayoutItem(lb, true));
        }

        /// <summary>
        /// 選択変更時：右側列を作り直し、BlockNode 選択ならプレビューにぶら下げ
        /// </summary>
        private void OnColumnSelectionChanged(object sender, EventArgs e)
        {
            var lb = sender as ListBox;
            if (lb == null) return;

            // A sender not tracked in _columnBoxes is ignored.
            int col = _columnBoxes.IndexOf(lb);
            if (col < 0) return;

            // 右側の既存列を削除
            for (int i = _columnBoxes.Count - 1; i > col; --i)
            {
                // Finds the host item holding column i by reference and removes it. The outer loop
                // runs from the last column down, so with four columns and a pick in column 1 it
                // removes column 3 and then column 2.
                for (int j = columnsHost.Items.Count - 1; j >= 0; --j)
                {
                    var item = columnsHost.Items[j];
                    if (item != null && ReferenceEquals(item.Control, _columnBoxes[i]))
                    {
                        columnsHost.Items.RemoveAt(j);
                        break;
                    }
                }
                _columnBoxes.RemoveAt(i);
            }

            // 選択をリセット
            _selected = null;
            // Cleared before the new pick is examined, so choosing a folder always leaves OK
            // disabled.
            btnOk.Enabled = false;

            var pick = lb.SelectedValue as NodeItem;
            // Reached when the list's selection is cleared.
            if (pick == null) { preview.ClearPreview(); return; }

            var node = pick.Node;
            // A leaf with no definition falls through to the folder branch.
            if (node.IsLeaf && node.Definition != null)
            {
                // ブロック選択
                _selected = node.Definition;
                btnOk.Enabled = true;
                preview.LoadDefinition(_selected);
                return;
            }

            // フォルダ選択なら、次の列を表示
            var childItems = node.Children.OrderBy(k => k.Key).Select(k => new NodeItem(k.Value)).ToList();
            // An empty folder adds no column.
            if (childItems.Count > 0) AddColumn(col + 1, childItems);

            // フォルダ選択時はプレビューをクリア
            preview.ClearPreview();
        }

        private void BuildTreeFiltered()
        {
            // Each keystroke rebuilds the whole tree from _defs.
            string filter = txtSearch.Text;
            var tree = BlockTreeBuilder.BuildFilteredTree(_defs, filter);
            PopulateColumns(tree);
        }
        
        private void BuildTree(List<InstanceDefinition> defs)
        {
            var tree = BlockTreeBuilder.BuildTree(defs);
            PopulateColumns(tree);
        }
    }
}
