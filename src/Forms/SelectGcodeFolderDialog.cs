/*
 * Modal dialog that asks for a folder path, either typed or picked with the Browse button's folder
 * picker. It returns true with FolderPath set only when OK is pressed on non-blank text. Browse
 * copies a picked directory into the text box only if it is not blank. OK trims the text before
 * storing it, and blank input shows a warning and keeps the dialog open. Cancel and Escape leave
 * FolderPath unset.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace MIVENIX.Forms
{
    public class SelectGcodeFolderDialog : Dialog<bool>
    {
        private TextBox _txtFolder;
        private Button _btnBrowse;
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// Null until OK succeeds; then it holds the trimmed text, which is not checked to exist on
        /// disk.
        /// </summary>
        public string FolderPath { get; private set; }

        public SelectGcodeFolderDialog()
        {
            Title = "Select G-code Folder";
            ClientSize = new Size(520, 140);
            Resizable = false;

            _txtFolder = new TextBox { PlaceholderText = "gcode の親フォルダを選択", Width = 400 };
            _btnBrowse = new Button { Text = "Browse..." };
            _btnOk = new Button { Text = "OK" };
            _btnCancel = new Button { Text = "Cancel" };

            var folderRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items = { _txtFolder, _btnBrowse }
            };

            var buttonsRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Items = { _btnOk, _btnCancel }
            };

            var layout = new StackLayout
            {
                Padding = 12,
                Spacing = 12,
                Items =
                {
                    new Label { Text = "▼ gcode フォルダ", Font = SystemFonts.Bold() },
                    folderRow,
                    buttonsRow
                }
            };
            Content = layout;

            _btnBrowse.Click += (s, e) =>
            {
                var fd = new SelectFolderDialog { Title = "Select G-code Folder" };
                // A cancelled picker or a blank directory leaves the current text as it was.
                if (fd.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrWhiteSpace(fd.Directory))
                {
                    _txtFolder.Text = fd.Directory;
                }
            };

            _btnOk.Click += (s, e) =>
            {
                // Whitespace-only input counts as empty here, so OK is refused.
                if (string.IsNullOrWhiteSpace(_txtFolder.Text))
                {
                    MessageBox.Show(this, "フォルダを選択してください。", MessageBoxType.Warning);
                    return;
                }
                FolderPath = _txtFolder.Text.Trim();
                Result = true;
                Close();
            };

            _btnCancel.Click += (s, e) =>
            {
                Result = false;
                Close();
            };

            // Enter runs the OK handler and its validation; Escape runs Cancel.
            DefaultButton = _btnOk;
            AbortButton = _btnCancel;
        }
    }
}
