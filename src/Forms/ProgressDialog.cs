/*
 * Shows a small window with a progress bar, a "current / total (percent)" label and a Cancel
 * button. Cancel only sets CancelRequested and changes the title; the running work has to poll the
 * flag and stop itself. UpdateProgress and SafeClose run their UI changes through
 * Application.Instance.AsyncInvoke when an application exists, and directly otherwise.
 */
using Eto.Drawing;
using Eto.Forms;

namespace MIVENIX.Forms
{
    /// <summary>progress dialog
    /// </summary>
    public sealed class ProgressDialog : Form
    {
        private readonly ProgressBar _bar;
        private readonly Label _label;
        private readonly Button _btnCancel;

        /// <summary>
        /// Set only by the Cancel button and never cleared.
        /// </summary>
        public bool CancelRequested { get; private set; }

        public ProgressDialog()
        {
            Title = "Processing Progress";
            ClientSize = new Size(360, 140);
            Resizable = false;

            _bar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0 };
            _label = new Label { Text = "0 / 0 (0%)", VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            _btnCancel = new Button { Text = "Cancel" };

            _btnCancel.Click += (sender, e) =>
            {
                CancelRequested = true;
                Title = "Cancel Requested...";
            };

            var layout = new TableLayout
            {
                Padding = new Padding(16),
                Spacing = new Size(8, 8),
                Rows =
            {
                new TableRow(_bar) { ScaleHeight = false },
                new TableRow(_label) { ScaleHeight = true },
                new TableRow(
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items = { new StackLayoutItem(null, true), _btnCancel }
                    }
                ) { ScaleHeight = false }
            }
            };
            Content = layout;
        }

        /// <summary>
        /// A total of zero or less becomes 1. Percent is computed before the UI call, and
        /// Math.Round rounds halves to even: 3 of 8 gives 37.5, which becomes 38.
        /// </summary>
        public void UpdateProgress(int current, int total)
        {
            if (total <= 0) total = 1;
            int percent = (int)System.Math.Round((current * 100.0) / total);

            void Ui()
            {
                // MaxValue is set to the total itself, so the bar counts items rather than
                // percent. Value is capped at the total, while the label shows the current value
                // unchanged.
                _bar.MaxValue = total;
                _bar.Value = System.Math.Min(current, total);
                _label.Text = $"{current} / {total} ({percent}%)";
            }

            if (Application.Instance is not null)
                Application.Instance.AsyncInvoke(Ui);
            else
                Ui();
        }

        /// <summary>
        /// Closes through the same dispatch path as UpdateProgress, and discards any exception
        /// thrown by Close.
        /// </summary>
        public void SafeClose()
        {
            void Ui()
            {
                try { Close(); } catch { }
            }

            if (Application.Instance is not null)
                Application.Instance.AsyncInvoke(Ui);
            else
                Ui();
        }
    }
}
