/*
 * Shows a one-column tree of the layers below the layer named _Project and lets the user pick a
 * layer two levels down. BuildTree turns each direct child of _Project into a parent item tagged
 * "Parent". Each of that layer's children, except AllCurves and Block, becomes a child item tagged
 * with its full path. Double-click or Enter calls ConfirmIfChild, which closes with true only for
 * a child item. When the dialog closes any other way, SelectedLayer is cleared.
 */
using System;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace MIVENIX.Forms
{
	public sealed class LayerSelectionDialog : Dialog<bool>
	{
		// Rhino ドキュメントとツリー（ツリー1列）
		private readonly RhinoDoc _doc;
		private readonly TreeGridView _tree;
		/// <summary>
		/// Full path of the chosen layer, in the form _Project::Parent::Child. It is null until a
		/// child is confirmed and is reset when the dialog closes without a true result.
		/// </summary>
		public string SelectedLayer { get; private set; }

		// ルート
		private readonly TreeGridItemCollection _root = new TreeGridItemCollection();

		public LayerSelectionDialog(RhinoDoc doc)
		{
			// Falls back to the active document when null is passed.
			_doc = doc ?? RhinoDoc.ActiveDoc;

			// ダイアログ設定
			Title = "フェーズ選択";
			ClientSize = new Size(320, 420);
			Resizable = true;

			// ツリー（1列のみ）を最初から組み立てる
			_tree = new TreeGridView
			{
				Columns =
				{
					new GridColumn
					{
						HeaderText = "Layers",
						DataCell = new TextBoxCell
						{
							Binding = Binding.Delegate<TreeGridItem, string>(
								getValue: i =>
								{
									// Each item keeps its display text in the first element of
									// Values; missing or null values show as empty text.
									var vals = i.Values as object[];
									return (vals != null && vals.Length > 0) ? vals[0]?.ToString() ?? string.Empty : string.Empty;
								},
								setValue: (i, v) =>
								{
									var vals = i.Values as object[];
									if (vals == null || vals.Length == 0)
									{
										i.Values = new object[] { v ?? string.Empty };
									}
									else
									{
										vals[0] = v ?? string.Empty;
									}
								})
						},
						Editable = false
					}
				},
				ShowHeader = false,
				AllowMultipleSelection = false,
				DataStore = _root
			};

			Content = _tree;

			_tree.MouseDoubleClick += (s, e) => ConfirmIfChild();
			_tree.KeyDown += (s, e) =>
			{
				if (e.Key == Keys.Enter)
					ConfirmIfChild();
			};

			// 表示時にツリーを構築して展開する
			Shown += (s, e) =>
			{
				// The tree is rebuilt on every show, so layers added since construction appear.
				// The Clear at the start of BuildTree prevents duplicate entries.
				BuildTree();
				foreach (var grp in _root.OfType<TreeGridItem>())
					grp.Expanded = true;

				// 入力フォーカスをメインウィンドウに戻す
				RhinoApp.SetFocusToMainWindow();
			};

			// 確定せずに閉じた時は選択をクリア
			Closed += (s, e) => { if (!Result) SelectedLayer = null; };
		}

		/// <summary>レイヤー一覧を構築して全て展開する</summary>
		public void InitializeLayerList()
		{
			BuildTree();
			ExpandAllItems(_root);
			_tree.Invalidate(); // 描画更新
		}

		// -------------------------
		// 内部：ツリー構築
		// -------------------------
		private void BuildTree()
		{
			_root.Clear();

			// "_Project" の直下のレイヤーを親とし（_Project は除外）、
			// その直下のレイヤー（AllCurves / Block 以外）を子とする
			var projectLayer = _doc.Layers.FindName("_Project", 0);
			if (projectLayer == null)
				return;

			var parentLayers = _doc.Layers
				.Where(l => l.ParentLayerId == projectLayer.Id)
				.ToList();

			foreach (var parent in parentLayers)
			{
				var parentName = LastSegment(parent.FullPath);
				var parentGroup = new TreeGridItem { Values = new object[] { parentName }, Tag = "Parent" };

				foreach (var child in _doc.Layers.Where(cl => cl.ParentLayerId == parent.Id).ToList())
				{
					var childLastName = LastSegment(child.FullPath);
					// Matching on the last path segment skips these two names under every parent.
					// A parent whose only children are these still appears, with no children.
					if (childLastName == "AllCurves" || childLastName == "Block") continue;

					parentGroup.Children.Add(new TreeGridItem
					{
						Values = new object[] { childLastName },
						Tag = child.FullPath  // SelectedLayer 用
					});
				}

				_root.Add(parentGroup);
			}

			// Reassigning the data store and invalidating makes the view pick up the rebuilt
			// collection.
			_tree.DataStore = _root;   // 再設定
			ExpandAllItems(_root);
			_tree.Invalidate();        // 再描画
		}

		// 再帰で全アイテムを展開
		private void ExpandAllItems(TreeGridItemCollection items)
		{
			if (items == null) return;

			foreach (var t in items.OfType<TreeGridItem>())
			{
				t.Expanded = true;
				if (t.Children != null && t.Children.Count > 0)
					ExpandAllItems(t.Children);
			}
		}

		/// <summary>選択がチャイルド（Tagがフルパス文字列）なら確定して閉じる</summary>
		private void ConfirmIfChild()
		{
			// Parents carry the tag string Parent, so the tag check stops a parent from being
			// confirmed.
			if (!(_tree.SelectedItem is TreeGridItem item)) return;
			if (!(item.Tag is string fullPath) || string.IsNullOrEmpty(fullPath) || fullPath == "Parent") return;
			SelectedLayer = fullPath;
			// Close(true) makes Result true, so the Closed handler keeps SelectedLayer.
			Close(true);
		}

		private static string LastSegment(string fullPath)
		{
			if (string.IsNullOrEmpty(fullPath)) return fullPath;
			var idx = fullPath.LastIndexOf("::", StringComparison.Ordinal);
			// Returns the text after the last ::, so A::B::C gives C. A path without ::, or one
			// ending in ::, is returned unchanged.
			if (idx < 0 || idx + 2 >= fullPath.Length) return fullPath;
			return fullPath.Substring(idx + 2);
		}
	}
}
