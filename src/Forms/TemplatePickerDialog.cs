/*
 * Dialog that lists template names and, when one is accepted, exposes its file path in
 * SelectedPath and closes with true. The given pairs are split into two parallel lists, so a list
 * index links a shown name to its path. Activating a list entry or pressing the open button calls
 * AcceptSelection, which closes only when the selected path exists on disk. Cancel closes with
 * false and leaves SelectedPath empty.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using System.IO;

namespace MIVENIX.Forms
{
    /// <summary>
    /// テンプレートファイルを選択するためのダイアログです。
    /// </summary>
    public sealed class TemplatePickerDialog : Dialog<bool>
    {
        /// <summary>
        /// 選択されたテンプレートファイルの絶対パスを取得します。
        /// 選択されていない場合は空の文字列が格納されます。
        /// </summary>
        public string SelectedPath { get; private set; }

        private readonly ListBox _listBox;

        // 表示用アイテムとパスを対応付けて管理するリスト
        private readonly List<string> _displayItems = new List<string>();
        /// <summary>
        /// Index i of this list holds the path for the name at index i of _displayItems.
        /// </summary>
        private readonly List<string> _pathItems = new List<string>();

        /// <summary>
        /// テンプレートピッカーダイアログの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="displayAndPathPairs">表示名と絶対パスのペアをいれたリスト</param>
        /// <param name="assetsRoot">無視</param>
        public TemplatePickerDialog(IList<System.Tuple<string, string>> displayAndPathPairs, string assetsRoot)
        {
            Title = "テンプレートを選択";
            ClientSize = new Size(680, 500);
            Resizable = true;
            // SelectedPath stays empty unless AcceptSelection succeeds.
            SelectedPath = string.Empty;

            // 表示名とパスの対応付けを行う
            for (int i = 0; i < displayAndPathPairs.Count; i++)
            {
                _displayItems.Add(displayAndPathPairs[i].Item1);
                _pathItems.Add(displayAndPathPairs[i].Item2);
            }

            _listBox = new ListBox
            {
                Size = new Size(640, 400),
                Font = new Font(FontFamilies.Sans, 16, FontStyle.Bold),
            };

            // 表示用リストをバインド
            _listBox.DataStore = _displayItems;

            // The first entry is preselected, so the open button works at once; an empty list
            // selects nothing.
            _listBox.SelectedIndex = _displayItems.Count > 0 ? 0 : -1;

            _listBox.Activated += (s, e) =>
            {
                AcceptSelection();
            };

            var openButton = new Button { Text = "開く" };
            var cancelButton = new Button { Text = "キャンセル" };

            openButton.Click += (s, e) => AcceptSelection();
            cancelButton.Click += (s, e) => Close(false);

            var layout = new DynamicLayout
            {
                Padding = 10,
                Spacing = new Size(8, 8)
            };

            layout.Add(_listBox, yscale: true);
            layout.AddSeparateRow(null, openButton, cancelButton);

            Content = layout;
        }

        /// <summary>
        /// 選択を確定し、対応するパスを SelectedPath に格納します。
        /// </summary>
        private void AcceptSelection()
        {
            int selIndex = _listBox.SelectedIndex;
            // With nothing selected the index is -1, and the method returns without closing.
            if (selIndex >= 0 && selIndex < _pathItems.Count)
            {
                string path = _pathItems[selIndex];
                // An empty or missing path leaves the dialog open without any message, and
                // SelectedPath stays unchanged.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    SelectedPath = path;
                    Close(true);
                }
            }
        }
    }
}
