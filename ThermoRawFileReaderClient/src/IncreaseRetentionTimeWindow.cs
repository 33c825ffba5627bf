/*
 * A fixed-size dialog asks for a number of minutes from 0 to 1000 and hands it back as a TimeSpan,
 * which the caller reads after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ThermoFinniganInclusionListExport
{
    /// <summary>
    /// Asks how many minutes to add at both ends of every retention-time window.
    /// </summary>
    public class IncreaseRetentionTimeWindow : Form
    {
        /// <summary>
        /// Minimum keeps its default of 0; the arrows step by 0.1 and two decimals are shown.
        /// </summary>
        private readonly NumericUpDown minutes = new NumericUpDown { DecimalPlaces = 2, Increment = 0.1m, Maximum = 1000, Location = new Point(200, 12), Width = 80 };

        public IncreaseRetentionTimeWindow()
        {
            // Setting DialogResult on a button closes the modal dialog with that result when the
            // button is clicked.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(120, 50) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(205, 50) };
            Controls.AddRange(new Control[] { new Label { Text = "Extra retention time (minutes):", AutoSize = true, Location = new Point(12, 15) }, minutes, ok, cancel });
            Text = "Inclusion list";
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(295, 85);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Example: 1.25 in the box gives a TimeSpan of 1 minute 15 seconds.
        /// </summary>
        public TimeSpan ExtraRetentionTime { get { return TimeSpan.FromMinutes((double)minutes.Value); } }
    }
}
