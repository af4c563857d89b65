/*
 * Dialog that shows the document's layers as a checkable tree mirroring their parent and child
 * structure, and returns the ids of the checked layers on OK. The constructor builds a grid with a
 * checkbox column and a name column, fills it from the layer table, and then expands every node.
 * Checking a box writes to the item's IsChecked through the binding. The OK handler walks the
 * whole tree to gather ids and sets Result to true. Cancel sets Result to false and leaves
 * SelectedLayerIds as it was.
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
    /// <summary>
    /// 指定のレイヤー階層をツリー表示し、複数レイヤーを選択できるダイアログ。
    /// OK 押下時に選択レイヤーの Guid を返します。
    /// </summary>
    public sealed class SelectLayersDialog : Dialog<bool>
    {
        private readonly RhinoDoc _doc;
        private readonly Label _labelMessage;
        private readonly TreeGridView _tree;
        private readonly Button _btnOk;
        private readonly Button _btnCancel;
        /// <summary>
        /// This collection is the grid's DataStore, so every item added to it or to its children is
        /// what the tree shows.
        /// </summary>
        private readonly TreeGridItemCollection _roots = new TreeGridItemCollection();

        /// <summary>
        /// Starts empty and is replaced only when OK is pressed.
        /// </summary>
        public List<Guid> SelectedLayerIds { get; private set; } = new List<Guid>();

        /// <summary>
        /// RhinoDoc と表示メッセージを指定して初期化。
        /// </summary>
        public SelectLayersDialog(RhinoDoc doc, string message)
        {
            // A null document throws at once, because the tree loading below reads its layer
            // table.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));

            Title = "レイヤー選択";
            ClientSize = new Size(520, 520);
            Resizable = true;

            // メッセージ
            _labelMessage = new Label
            {
                Text = string.IsNullOrWhiteSpace(message) ? "選択するレイヤーにチェックしてください。" : message,
                Font = SystemFonts.Bold(),
            };

            // ツリー（チェックボックス＋名称）
            _tree = new TreeGridView
            {
                ShowHeader = false,
                DataStore = _roots,
                AllowMultipleSelection = false
            };

            // The checkbox cell can hand back null, which the setter turns into false, so
            // IsChecked is always a plain bool.
            _tree.Columns.Add(new GridColumn
            {
                Width = 36,
                Editable = true,
                DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<LayerTreeItem, bool?>(
                        i => i.IsChecked,
                        (i, v) => i.IsChecked = v ?? false
                    )
                }
            });
            
            // The name column is read-only; only the checkbox column is editable.
            _tree.Columns.Add(new GridColumn
            {
                Editable = false,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<LayerTreeItem, string>(x => x.Name)
                }
            });

            // ボタン
            _btnOk = new Button { Text = "OK" };
            _btnCancel = new Button { Text = "Cancel" };

            _btnOk.Click += (_, __) =>
            {
                // Distinct keeps each id once in the result.
                SelectedLayerIds = CollectCheckedLayerIds(_roots).Distinct().ToList();
                Result = true;
                Close();
            };
            _btnCancel.Click += (_, __) =>
            {
                Result = false;
                Close();
            };

            DefaultButton = _btnOk;
            AbortButton = _btnCancel;

            // レイアウト
            Content = new StackLayout
            {
                Padding = 12,
                Spacing = 10,
                Items =
                {
                    _labelMessage,
                    new StackLayoutItem(_tree, true),
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        Items = { _btnOk, _btnCancel }
                    }
                }
            };

            // Loading must come before expanding, because expansion walks only the items already
            // in _roots.
            LoadLayersToTree();
            // すべての階層を展開
            ExpandAllItems();
        }

        /// <summary>
        /// Rhino ドキュメントの階層でレイヤーをツリーに展開。
        /// </summary>
        private void LoadLayersToTree()
        {
            _roots.Clear();

            var topLayers = new List<Layer>();
            // Top-level layers are the non-deleted ones with no parent id; their order follows the
            // layer table.
            for (int i = 0; i < _doc.Layers.Count; i++)
            {
                var layer = _doc.Layers[i];
                if (layer != null && !layer.IsDeleted && layer.ParentLayerId == Guid.Empty)
                {
                    topLayers.Add(layer);
                }
            }

            foreach (var top in topLayers)
            {
                var rootItem = CreateItem(top);
                _roots.Add(rootItem);
                AddChildLayers(top, rootItem);
            }
        }

        private void AddChildLayers(Layer parentLayer, LayerTreeItem parentItem)
        {
            // The whole layer table is scanned for each parent, and the recursion goes as deep as
            // the layer nesting.
            for (int i = 0; i < _doc.Layers.Count; i++)
            {
                var layer = _doc.Layers[i];
                if (layer != null && !layer.IsDeleted && layer.ParentLayerId == parentLayer.Id)
                {
                    var item = CreateItem(layer);
                    parentItem.Children.Add(item);
                    AddChildLayers(layer, item);
                }
            }
        }

        /// <summary>
        /// Every item starts unchecked and collapsed; the constructor expands them all afterwards.
        /// </summary>
        private static LayerTreeItem CreateItem(Layer layer)
        {
            return new LayerTreeItem
            {
                Name = layer.Name,
                LayerId = layer.Id,
                IsChecked = false,
                Expanded = false  // 初期は折り畳み
            };
        }
        /// <summary>
        /// Walks every root and, through ExpandRecursive, every descendant, marking each one
        /// expanded.
        /// </summary>
        private void ExpandAllItems()
        {
            // ルート群を順に展開
            foreach (var item in _roots.OfType<LayerTreeItem>())
            {
                ExpandRecursive(item);
            }
        }

        private void ExpandRecursive(LayerTreeItem item)
        {
            item.Expanded = true;
            // 子を列挙（型は Children に入る LayerTreeItem に限定）
            foreach (var child in item.Children.OfType<LayerTreeItem>())
            {
                ExpandRecursive(child);
            }
        }
        /// <summary>
        /// チェックオンのレイヤー Guid を収集。
        /// </summary>
        private List<Guid> CollectCheckedLayerIds(TreeGridItemCollection roots)
        {
            var acc = new List<Guid>();
            foreach (var item in roots.OfType<LayerTreeItem>())
            {
                CollectRecursive(item, acc);
            }
            return acc;
        }

        private void CollectRecursive(LayerTreeItem item, List<Guid> acc)
        {
            // Each item is judged on its own flag, so a checked parent does not pull in its
            // unchecked children, nor a checked child its parent.
            if (item.IsChecked && item.LayerId != Guid.Empty)
                acc.Add(item.LayerId);

            foreach (var child in item.Children.OfType<LayerTreeItem>())
                CollectRecursive(child, acc);
        }
        /// <summary>
        /// Eto.Forms.TreeGridItem 派生：表示名・LayerId・チェック状態を保持。
        /// </summary>
        private sealed class LayerTreeItem : TreeGridItem
        {
            /// <summary>
            /// The layer's Id is captured when the item is built, which is what the OK handler
            /// collects.
            /// </summary>
            public Guid LayerId { get; set; }
            public string Name { get; set; }
            public bool IsChecked { get; set; }
        }
    }
}
