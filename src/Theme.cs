/*
 * Gives the windows one look: shared fonts and a color palette, helpers that color forms, input
 * controls, buttons, read-only boxes and the status line, and small drawn button icons. The
 * color-setting helpers check SystemInformation.HighContrast on each call and, when it is on,
 * leave the system colors alone. Apply walks the control tree once, so controls added to a form
 * afterwards keep their own colors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarsaDex
{
    // Einheitliches Aussehen: Schriften, Farben und Knopfstile. Bei hohem Kontrast bleiben die Systemfarben.
    public static class Theme
    {
        public static readonly Font Body = new Font("Segoe UI", 9.5f);
        public static readonly Font Heading = new Font("Segoe UI", 15f);
        public static readonly Font Subhead = new Font("Segoe UI", 9f);

        /// <summary>
        /// Palette for normal contrast; Surface2 and Border are used only when painting disabled
        /// buttons.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(0, 95, 184);
        public static readonly Color Border = Color.FromArgb(206, 211, 218);
        public static readonly Color Text = Color.FromArgb(32, 33, 36);
        public static readonly Color Muted = Color.FromArgb(96, 100, 108);
        public static readonly Color Warning = Color.FromArgb(168, 90, 0);
        public static readonly Color Danger = Color.FromArgb(192, 36, 28);
        public static readonly Color Surface = Color.FromArgb(250, 251, 253);
        public static readonly Color Surface2 = Color.FromArgb(239, 242, 246);

        /// <summary>
        /// Read on every call, so colors set before a contrast switch stay until a helper runs
        /// again.
        /// </summary>
        public static bool HighContrast { get { return SystemInformation.HighContrast; } }

        /// <summary>Mischt amount Prozent von tint in baseColor.</summary>
        public static Color Tint(Color baseColor, Color tint, int amount)
        {
            // Linear blend per channel with integer division, which truncates: base 250, tint 0,
            // amount 10 gives 250 + (-2500)/100 = 225. The result is always opaque, whatever the
            // alpha of the inputs. An amount outside 0 to 100 can give channels beyond 0 to 255
            // (base 0, tint 255, amount 200 gives 510), which Color.FromArgb rejects with an
            // ArgumentException.
            Func<int, int, int> mix = (b, t) => b + (t - b) * amount / 100;
            return Color.FromArgb(mix(baseColor.R, tint.R), mix(baseColor.G, tint.G), mix(baseColor.B, tint.B));
        }

        public static void Apply(Form form)
        {
            if (HighContrast) return;
            form.BackColor = Surface; form.ForeColor = Text;
            Colorize(form.Controls);
        }
        // Eingabefelder und Listen erben die Formularfarben nicht von selbst.
        static void Colorize(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                // Other controls keep inheriting from the form, but the recursion still enters
                // them so text boxes inside panels or group boxes are reached.
                if (c is TextBoxBase || c is ListView || c is ComboBox) { c.BackColor = Surface; c.ForeColor = Text; }
                Colorize(c.Controls);
            }
        }

        public static void Primary(Button b) { Style(b, Accent, Color.White, Accent); }
        public static void Outline(Button b) { Style(b, Surface, Accent, Accent); }
        public static void Dangerous(Button b) { Style(b, Surface, Danger, Danger); }
        static void Style(Button b, Color back, Color fore, Color border)
        {
            // Resets to the standard system-drawn look, so a button styled earlier does not keep
            // flat colors in high contrast.
            if (HighContrast) { b.FlatStyle = FlatStyle.Standard; b.UseVisualStyleBackColor = true; return; }
            b.FlatStyle = FlatStyle.Flat; b.BackColor = back; b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border; b.FlatAppearance.BorderSize = 1;
        }

        public static void DarkReadonly(TextBox tb)
        {
            // ReadOnly is set before the high-contrast check, so the box is read-only in both
            // modes.
            tb.ReadOnly = true;
            if (HighContrast) return;
            tb.BackColor = Surface; tb.ForeColor = Text;
        }

        // Deaktivierte Knöpfe gut lesbar in gedämpften Farben zeichnen; aktivierte bleiben unverändert.
        public static void PaintDisabledButton(object sender, PaintEventArgs e)
        {
            Button b = sender as Button;
            // Used as a Paint handler; a sender that is not a Button, and every enabled button,
            // keeps the default drawing.
            if (b == null || b.Enabled || HighContrast) return;
            Rectangle r = b.ClientRectangle;
            using (SolidBrush back = new SolidBrush(Surface2)) e.Graphics.FillRectangle(back, r);
            // Width - 1 and Height - 1 keep the one-pixel frame inside the client area; otherwise
            // the right and bottom edges would be clipped.
            using (Pen pen = new Pen(Border)) e.Graphics.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
            TextRenderer.DrawText(e.Graphics, b.Text, b.Font, r, Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>Setzt die Statuszeile; die Farbe folgt dem Präfix "Erfolg:", "Teilweise:" oder "Fehler:".</summary>
        public static void SetStatus(Label status, string text)
        {
            status.Text = text;
            if (HighContrast) return;
            // Prefixes are tested in the order Fehler, Teilweise, Erfolg, and text with none of
            // them gets the normal Text color. When high contrast is off, text must not be null,
            // because StartsWith is called on it.
            status.ForeColor = text.StartsWith("Fehler:") ? Danger : text.StartsWith("Teilweise:") ? Warning : text.StartsWith("Erfolg:") ? Accent : Text;
        }
    }

    public enum ActionGlyph { Refresh, Help }

    // Kleine gezeichnete Symbole vor dem Knopftext.
    public static class ActionIcons
    {
        public static void Attach(Button b, ActionGlyph glyph)
        {
            // The glyph is painted with the button's ForeColor at this moment, so colors set
            // afterwards by Primary, Outline or Dangerous do not reach the icon.
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(b.ForeColor, 2f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (glyph == ActionGlyph.Refresh)
                {
                    // An open arc from 30 degrees sweeping 290 degrees, with a filled triangle
                    // near the gap as its arrowhead.
                    g.DrawArc(pen, 2, 2, 12, 12, 30, 290);
                    using (SolidBrush tip = new SolidBrush(b.ForeColor))
                        g.FillPolygon(tip, new[] { new PointF(10f, 0f), new PointF(15f, 4.5f), new PointF(9.5f, 7f) });
                }
                else
                {
                    g.DrawEllipse(pen, 1, 1, 14, 14);
                    using (Font f = new Font(Theme.Body, FontStyle.Bold))
                    using (SolidBrush ink = new SolidBrush(b.ForeColor))
                    using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("?", f, ink, new RectangleF(0, 0, 16, 17), center);
                }
            }
            b.Image = bmp; b.ImageAlign = ContentAlignment.MiddleLeft; b.TextImageRelation = TextImageRelation.ImageBeforeText;
        }
    }

    /// <summary>
    /// Each StyleTitle call creates a new bold Font derived from Theme.Heading and assigns it to
    /// the label.
    /// </summary>
    public static class BrandTypography
    {
        // Titel in der Kopfzeile: Überschriftschrift, fett.
        public static void StyleTitle(Label title) { title.Font = new Font(Theme.Heading, FontStyle.Bold); }
    }
}
