/*
 * Asks for a project name and a total phase count, then exposes them through ProjectName and
 * PhaseCount once OK succeeds. OK trims the name and rejects an empty name or a count below 1 with
 * an error message, which leaves the dialog open. Cancel, or OK with valid input, sets Result and
 * closes the dialog.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace MIVENIX.Forms
{
	public sealed class PhaseInputDialog : Dialog<bool>
	{
		private readonly TextBox _txtProjectName;
		private readonly NumericStepper _numPhaseCount;
		private readonly Button _btnOk;
		private readonly Button _btnCancel;

		public string ProjectName { get; private set; } = string.Empty;
		public int PhaseCount { get; private set; }

		public PhaseInputDialog(string initialProjectName = "", int initialPhaseCount = 1)
		{
			Title = "ProjectSettings";
			ClientSize = new Size(400, 100);
			MinimumSize = new Size(320, 200);
			Resizable = false;

			_txtProjectName = new TextBox { Text = initialProjectName ?? "" };
			// Accepts whole numbers from 1 to 999. An initial count below 1, such as 0 or -3,
			// starts at 1.
			_numPhaseCount = new NumericStepper { MinValue = 1, MaxValue = 999, DecimalPlaces = 0, Value = initialPhaseCount < 1 ? 1 : initialPhaseCount, Width = 120 };
			_btnOk = new Button { Text = "OK" };
			_btnCancel = new Button { Text = "Cancel" };

			_btnOk.Click += (s, e) =>
			{
				var name = (_txtProjectName.Text ?? "").Trim();
				// Value is a double, so the cast drops any fraction before the count is checked
				// and stored.
				var phaseCount = (int)_numPhaseCount.Value;
				if (string.IsNullOrWhiteSpace(name) || phaseCount <= 0)
				{
					MessageBox.Show(this, "無効な入力です。プロジェクト名とフェーズ数を正しく入力してください。", MessageBoxType.Error);
					return;
				}
				ProjectName = name;
				PhaseCount = phaseCount;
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
				Padding = new Padding(12),
				Spacing = new Size(8, 10),
				Rows = 
				{
					new TableRow(
						new TableCell(new Label{ Text = "▼ プロジェクト名", VerticalAlignment = VerticalAlignment.Top, Width = 120 }),
						new TableCell(_txtProjectName, true)
					),
					new TableRow(
						new TableCell(new Label{ Text = "▼ 総フェーズ数", VerticalAlignment = VerticalAlignment.Top, Width = 120 }),
						new TableCell(_numPhaseCount)
					)
				}
			};

			// The button row starts with an empty stretching cell, which places OK and Cancel in
			// the second column.
			layout.Rows.Add(new TableRow
			{
				Cells = { 
					new TableCell(null, true), // 左の余白セル
					new StackLayout
					{
						Orientation = Orientation.Horizontal,
						Spacing = 8,
						Items = { _btnOk, _btnCancel }
					}
				}
			});

			Content = layout;
		}
	}
}
