/*
 * Collects the settings for a gcode export: an Excel profile file path, a gcode folder, and
 * optionally a name for a new folder. The dialog reports these through read-only properties. The
 * constructor fills in defaults from the active Rhino document's folder, wires the Browse buttons
 * to pickers that overwrite the text boxes, and builds a table layout. The OK handler checks the
 * trimmed input, and only when it passes does it copy the values to the properties and set Result
 * true. Cancel sets Result false, so the properties stay empty unless the dialog returned true.
 */
using System;
using System.IO;
using Eto.Forms;
using Eto.Drawing;
using Rhino;

namespace MIVENIX.Forms
{
	public sealed class ExportSettingsDialog : Dialog<bool>
	{
		private readonly TextBox _txtProfileFile;
		private readonly TextBox _txtGcodeFolder;
		private readonly TextBox _txtNewFolderName;
		private readonly Button _btnBrowseProfile;
		private readonly Button _btnBrowseFolder;
		private readonly Button _btnOk;
		private readonly Button _btnCancel;
		/// <summary>
		/// Fixed at construction: decides whether the new-folder row is shown and whether an empty
		/// new-folder name blocks OK.
		/// </summary>
		private readonly bool _includeNewFolderName;

		public string ProfileFilePath { get; private set; } = string.Empty;
		public string GcodeFolderPath { get; private set; } = string.Empty;
		public string NewFolderName { get; private set; } = string.Empty;

		public ExportSettingsDialog(bool includeNewFolderName = true)
		{
			var initialDir = GetInitialFolderPath();
			// With a document saved in C:\Work, the profile box starts as
			// C:\Work\Gcode_Analysis.xlsx; an empty folder leaves the box empty.
			var defaultExcel = string.IsNullOrWhiteSpace(initialDir) ? "" : Path.Combine(initialDir, "Gcode_Analysis.xlsx");
			_includeNewFolderName = includeNewFolderName;

			Title = "Settings";
			Resizable = false;

			// Two-digit year, month and day give a six-digit prefix that comes before
			// _Project_PhaseN in the suggested folder name.
			var datePrefix = DateTime.Now.ToString("yyMMdd");
			var defaultNewFolder = includeNewFolderName ? datePrefix + "_Project_PhaseN" : "";
			_txtProfileFile = new TextBox { Text = defaultExcel };
			if (includeNewFolderName)
			{
				_txtGcodeFolder = new TextBox { Text = initialDir ?? "" };
				_txtNewFolderName = new TextBox { Text = defaultNewFolder ?? "" };
			}
			else
			{
				// Without the new-folder option, the folder box starts empty and a hidden
				// new-folder box is still created, so the OK handler can read its text in both
				// modes.
				_txtGcodeFolder = new TextBox { Text = "" };
				_txtNewFolderName = new TextBox();
				_txtNewFolderName.Visible = false;
			}
			_btnBrowseProfile = new Button { Text = "Browse", Width = 80, Height = 28 };
			_btnBrowseFolder = new Button { Text = "Browse", Width = 80, Height = 28 };
			_btnOk = new Button { Text = "OK", Width = 80, Height = 28 };
			_btnCancel = new Button { Text = "Cancel", Width = 80, Height = 28 };

			_btnBrowseProfile.Click += (s, e) =>
			{
				var dlg = new OpenFileDialog { Title = "Select an Excel File" };
				dlg.Filters.Add(new FileFilter("Excel Files", ".xlsx", ".xls"));
				// Cancelling the picker or getting an empty file name leaves the existing text
				// unchanged.
				if (dlg.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(dlg.FileName))
				{
					_txtProfileFile.Text = dlg.FileName;
				}
			};

			_btnBrowseFolder.Click += (s, e) =>
			{
				var dlg = new SelectFolderDialog { Title = includeNewFolderName ? "Select gcode save folder" : "Select gcode folder" };
				if (dlg.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(dlg.Directory))
				{
					_txtGcodeFolder.Text = dlg.Directory;
				}
			};

			_btnOk.Click += (s, e) =>
			{
				// Null text counts as empty, and surrounding whitespace is dropped before both
				// validation and storage.
				var excel = (_txtProfileFile.Text ?? "").Trim();
				var folder = (_txtGcodeFolder.Text ?? "").Trim();
				var newFolder = (_txtNewFolderName.Text ?? "").Trim();
				if (string.IsNullOrWhiteSpace(excel) || string.IsNullOrWhiteSpace(folder))
				{
					MessageBox.Show(this, "Excelファイルと gcodeフォルダを指定してください。", MessageBoxType.Error);
					return;
				}
				// The new-folder name is required only in the mode that shows its row.
				if (_includeNewFolderName && string.IsNullOrWhiteSpace(newFolder))
				{
					MessageBox.Show(this, "新規フォルダ名称を入力してください。", MessageBoxType.Error);
					return;
				}
				ProfileFilePath = excel;
				GcodeFolderPath = folder;
				NewFolderName = _includeNewFolderName ? newFolder : string.Empty;
				Result = true;
				Close();
			};

			_btnCancel.Click += (s, e) =>
			{
				Result = false;
				Close();
			};

			// Local helper for the top-aligned, word-wrapped labels in the first column.
			Label L(string text) => new Label { Text = text, VerticalAlignment = VerticalAlignment.Top, Wrap = WrapMode.Word };

			// Enter runs the OK validation path and Escape runs the Cancel path.
			DefaultButton = _btnOk;
			AbortButton = _btnCancel;

			var buttons = new StackLayout
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				Items = { _btnOk, _btnCancel }
			};

			var root = new TableLayout
			{
				Padding = new Padding(12),
				Spacing = new Size(8, 8)
			};
			root.Rows.Add(new TableRow(new TableCell(L("▼ プリンターのプロファイル(.xlsx)"), false), new TableCell(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(new TableCell(_txtProfileFile, true), new TableCell(_btnBrowseProfile, false)) } }, true)));
			root.Rows.Add(new TableRow(new TableCell(L(_includeNewFolderName ? "▼ gcodeの保存先" : "▼ gcodeフォルダ"), false), new TableCell(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(new TableCell(_txtGcodeFolder, true), new TableCell(_btnBrowseFolder, false)) } }, true)));
			if (_includeNewFolderName)
			{
				root.Rows.Add(new TableRow(new TableCell(L("▼ 新規フォルダ名称"), false), new TableCell(_txtNewFolderName, true)));
			}
			// The empty first cell keeps the buttons aligned under the input column.
			root.Rows.Add(new TableRow(new TableCell(null, false), new TableCell(buttons, true)));

			Content = root;

			LoadComplete += (_, __) =>
			{
				// The size is set after load from the content's preferred size plus 24, clamped to
				// 480–880 wide and 200–560 high. A preferred width of 300 gives 480, and one of
				// 900 gives 880.
				var pref = Content.GetPreferredSize(Size.MaxValue);
				int w = (int)Math.Min(Math.Max(pref.Width + 24, 480), 880);
				int h = (int)Math.Min(Math.Max(pref.Height + 24, 200), 560);
				ClientSize = new Size(w, h);
			};
		}

		private string GetInitialFolderPath()
		{
            // Uses the directory of the active document's saved file. An unsaved document, or no
            // active document, falls back to the user's Documents folder.
            string docPath = RhinoDoc.ActiveDoc?.Path;
			if (string.IsNullOrEmpty(docPath))
			{
				return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
			}
			else
			{
				return Path.GetDirectoryName(docPath);
			}
		}
	}
}
