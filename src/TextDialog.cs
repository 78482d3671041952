/*
 * Shows a long text read-only in a scrollable dialog with a single close button, which also
 * responds to Escape; Theme styling is applied once the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarsaDex
{
    // Dialog zur Anzeige eines längeren Textes.
    public class TextDialog : Form
    {
        public TextDialog(string title, string text)
        {
            Text = title;
            Font = new Font("Segoe UI", 9.5f);
            Size = new Size(820, 640);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            var tb = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            var close = new Button { Text = "Schließen", Dock = DockStyle.Bottom, Height = 34,
                                     DialogResult = DialogResult.OK };
            Controls.Add(tb);
            Controls.Add(close);
            CancelButton = close;
            Shown += (s, e) => { Theme.Apply(this); Theme.Primary(close); tb.SelectionLength = 0; };
        }
    }
}
