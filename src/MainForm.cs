/*
 * Builds the main window, which reads the permission-access entries that Windows recorded and
 * shows them as a filterable list with a status shield, count chips and a detail pane. Reload
 * fetches a fresh ReadResult into last. Fill then rebuilds the list from last through Filtered and
 * refreshes the chips and the shield. UpdateShield compares the recently open entries with
 * prevInUse, so a tray balloon appears only for entries that are new since the previous check. The
 * timer, F5, the refresh button, the tray item and the capability combo all lead into Reload,
 * which the reloading and exiting flags guard. A close by the user only hides the window to the
 * tray; only the tray exit item ends the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarsaDex
{
    public class MainForm : Form
    {
        /// <summary>
        /// Latest successful read. It is null before the first read and after a failed one.
        /// Filtered, Fill, FillChips, UpdateShield and both exports read only from this snapshot,
        /// so changing a filter never triggers a new registry read.
        /// </summary>
        private ReadResult last;
        /// <summary>
        /// Keys in the form name + tab + capability for the entries judged recently open at the
        /// previous shield update. It stays null until the first update and is reset when a read
        /// fails, so the next update only records a baseline and raises no balloon.
        /// </summary>
        private HashSet<string> prevInUse;
        /// <summary>
        /// Set only by the tray exit item. It lets OnClosing perform a real close, makes Reload
        /// return at once and keeps the auto-check box from re-enabling the timer.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Re-entry guard: while one Reload is running, any further call returns without reading.
        /// </summary>
        private bool reloading;
        /// <summary>
        /// Created lazily once and shared by every chip label, so rebuilding the chips allocates no
        /// new font.
        /// </summary>
        private Font chipBold;
        public MainForm()
        {
            // This Shown handler is subscribed before the one at the end of the constructor, so
            // the theme and button styles are applied before the first Reload fills the list.
            Shown += delegate { Theme.Apply(this); Theme.Primary(btnRefresh); Theme.Outline(btnSettings); Theme.Outline(btnCsv); Theme.Outline(btnSummary); Theme.Outline(btnHelp); ActionIcons.Attach(btnRefresh, ActionGlyph.Refresh); ActionIcons.Attach(btnHelp, ActionGlyph.Help); Theme.Dangerous(btnRevoke); Theme.Dangerous(btnEnd); StyleRangeButtons(); };
            Text = "DW Wer hört zu 1.2.3"; Font = Theme.Body; AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(920, 600); Size = new Size(1180, 760);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // If the icon cannot be extracted, the form keeps its default icon; the tray icon
            // falls back to SystemIcons.Shield when Icon is null.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel header = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(16, 8, 16, 4), BackColor = Color.Transparent };
            // Draws the accent dot left of the title and a separator line along the header's
            // bottom edge, inset 16 px on both sides.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush dot = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(dot, 16, 14, 12, 12);
                using (Pen line = new Pen(Theme.Border)) e.Graphics.DrawLine(line, 16, header.Height - 1, header.Width - 16, header.Height - 1);
            };
            Label title = new Label { Text = "DW Wer hört zu", Font = Theme.Heading, ForeColor = Theme.Text, AutoSize = true, Location = new Point(38, 4), BackColor = Color.Transparent };
            Label sub = new Label { Text = "Mikrofon · Kamera · Standort  ·  nur Anzeige, lokal", Font = Theme.Subhead, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(40, 38), BackColor = Color.Transparent };
            BrandTypography.StyleTitle(title);
            header.Controls.Add(title);
            header.Controls.Add(sub);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(8, 6, 8, 2), WrapContents = false };
            Label lc = new Label { Text = "Berechtigung:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
            cmbCap.DropDownStyle = ComboBoxStyle.DropDownList; cmbCap.Width = 250; cmbCap.AccessibleName = "Berechtigung";
            // SelectedIndex is set before SelectedIndexChanged is subscribed, so no Reload runs
            // during construction.
            cmbCap.Items.AddRange(CapNames); cmbCap.SelectedIndex = 0;
            cmbCap.SelectedIndexChanged += delegate { Reload(); };
            Setup(btnRefresh, "Aktualisieren", delegate { Reload(); });
            Setup(btnHelp, "Hilfe", delegate
            {
                using (TextDialog dlg = new TextDialog("DW Wer hört zu - Hilfe",
                    "DW Wer hört zu - Nutzung\r\n\r\n"
                    + "WAS DAS PROGRAMM ZEIGT\r\n"
                    + "- Windows führt selbst Buch, welche Programme zuletzt auf Mikrofon, Kamera, "
                    + "Standort und weitere Berechtigungen zugegriffen haben. Das Programm liest dieses "
                    + "Protokoll (Registrierung, ConsentStore) und zeigt es als Liste. Es ändert nichts "
                    + "und überwacht nichts.\r\n\r\n"
                    + "BEDIENUNG\r\n"
                    + "- Beim Start wird die Liste für Mikrofon, Kamera und Standort gelesen, neueste Zugriffe zuerst.\r\n"
                    + "- Oben die Berechtigung wählen (alle drei, einzeln oder 'Alle'). "
                    + "'Aktualisieren' liest neu.\r\n"
                    + "- Die Liste zeigt je Programm: Berechtigung, Programm, letzten Zugriff, Dauer, "
                    + "das eingestellte Recht (Erlaubt/Verboten) und die Art (Programm oder Store-App).\r\n"
                    + "- Eine Zeile anklicken: unten steht die Erklärung in Klartext, der Pfad und der "
                    + "Zeitpunkt.\r\n"
                    + "- Filter: Suchtext und 'Nur Einträge mit Zugriff' (ohne Haken erscheinen auch "
                    + "Programme, bei denen Windows keinen Zugriff aufgezeichnet hat).\r\n"
                    + "- 'Windows-Einstellungen öffnen' öffnet die passende Datenschutzseite, zum "
                    + "Beispiel ms-settings:privacy-microphone. Dort können Sie Rechte entziehen. Das "
                    + "Programm selbst entzieht keine Rechte.\r\n"
                    + "- 'CSV speichern ...' schreibt die angezeigte Liste (Semikolon, UTF-8) für Excel. "
                    + "Sie enthält Programmpfade; vor dem Weitergeben prüfen.\r\n\r\n"
                    + "WICHTIGE HINWEISE\r\n"
                    + "- Windows protokolliert nicht alle Zugriffe. Ein leerer Eintrag ist kein Beweis, dass nichts zugegriffen hat.\r\n"
                    + "- Je Programm speichert Windows nur den letzten Zugriff. Ein Eintrag bedeutet nicht, dass etwas Unerlaubtes passiert ist; viele Programme greifen zu Recht zu.\r\n"
                    + "- Ist das Ende eines Zugriffs nicht gespeichert, nutzt das Programm es entweder gerade oder hat sich nicht ordnungsgemäß beendet.\r\n\r\n"
                    + "KOMMANDOZEILE\r\n"
                    + "  GarsaDex.exe --liste [mikrofon|kamera|standort|alle] [--csv <Datei>]\r\n"
                    + "  GarsaDex.exe --help\r\n"
                    + "  GarsaDex.exe --version\r\n"
                    + "Die Kommandozeile liest nur und ändert nichts.\r\n\r\n"
                    + "DATENSCHUTZ\r\n"
                    + "- Nur lesende Registry-Zugriffe. Keine Netzwerkverbindung, keine Telemetrie, keine Werbung, keine Konten.\r\n\r\n"
                    + "Lizenz: MIT. Keine Gewährleistung.\r\nKontakt: https://kontakt.example/")) dlg.ShowDialog(this);
            });
            chkAuto.Text = "Automatisch prüfen"; chkAuto.Checked = true; chkAuto.AutoSize = true; chkAuto.Margin = new Padding(12, 6, 0, 0);
            // The timer runs only while the box is checked and the program is not exiting.
            chkAuto.CheckedChanged += delegate { autoTimer.Enabled = chkAuto.Checked && !exiting; };
            top.Controls.AddRange(new Control[] { lc, cmbCap, btnRefresh, btnHelp, chkAuto });

            FlowLayoutPanel filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 2, 8, 2), WrapContents = false };
            Label lf = new Label { Text = "Filter:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) };
            txtFilter.Width = 220; txtFilter.AccessibleName = "Filter";
            // Text and the checkbox only re-run Fill on the existing snapshot; neither reads from
            // Windows again.
            txtFilter.TextChanged += delegate { Fill(); };
            chkOnlyUsed.Text = "Nur Einträge mit Zugriff"; chkOnlyUsed.Checked = true; chkOnlyUsed.AutoSize = true; chkOnlyUsed.Margin = new Padding(12, 6, 0, 0);
            chkOnlyUsed.CheckedChanged += delegate { Fill(); };
            filters.Controls.AddRange(new Control[] { lf, txtFilter, chkOnlyUsed });

            shield.Dock = DockStyle.Top; shield.Height = 48; shield.Padding = new Padding(12, 0, 12, 0);
            lblShield.Dock = DockStyle.Fill; lblShield.TextAlign = ContentAlignment.MiddleLeft;
            lblShield.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            lblShield.Text = "Noch nicht geprüft – keine Aussage zu Zugriffen.";
            // Starts in the warning style until the first read decides the real state.
            StyleShield(Theme.Warning); lblShield.BackColor = Color.Transparent;
            shield.Controls.Add(lblShield);
            shield.AccessibleName = "Zugriffsstatus";
            chips.Dock = DockStyle.Top; chips.Height = 36; chips.Padding = new Padding(8, 4, 8, 2); chips.WrapContents = false;
            FlowLayoutPanel range = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8, 2, 8, 2), WrapContents = false };
            Label lz = new Label { Text = "Zeitraum:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
            // The range is stored in hours: 24, 168 (7 × 24) and 720 (30 × 24). Fill and
            // StyleRangeButtons compare against exactly these values.
            Setup(btn24, "24 Stunden", delegate { rangeHours = 24; Fill(); StyleRangeButtons(); });
            Setup(btn7d, "7 Tage", delegate { rangeHours = 168; Fill(); StyleRangeButtons(); });
            Setup(btn30, "30 Tage", delegate { rangeHours = 720; Fill(); StyleRangeButtons(); });
            range.Controls.AddRange(new Control[] { lz, btn24, btn7d, btn30 });
            notice.Dock = DockStyle.Top; notice.Height = 50;
            notice.Padding = new Padding(10, 2, 10, 2);
            notice.Text = "Windows protokolliert nicht alle Zugriffe. Ein offenes Ende beweist keine aktuelle Nutzung.\nErteilen oder entziehen Sie App-Rechte in den Windows-Einstellungen.";

            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.GridLines = true; list.HideSelection = false; list.MultiSelect = false;
            list.Columns.Add("Berechtigung", 100); list.Columns.Add("Programm", 230); list.Columns.Add("Letzter Zugriff", 240); list.Columns.Add("Dauer", 100); list.Columns.Add("Recht", 70); list.Columns.Add("Art", 80); list.Columns.Add("Erklärung (kurz)", 360);
            list.AccessibleName = "Zugriffe";
            list.SelectedIndexChanged += delegate { ShowDetail(); };
            // Owner drawing is switched off in high-contrast mode so the system draws the list in
            // its own colors.
            list.OwnerDraw = !Theme.HighContrast;
            list.DrawColumnHeader += delegate(object s, DrawListViewColumnHeaderEventArgs e)
            {
                using (SolidBrush h = new SolidBrush(Theme.Surface2)) e.Graphics.FillRectangle(h, e.Bounds);
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Theme.Body, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            list.DrawItem += delegate(object s, DrawListViewItemEventArgs e) { e.DrawDefault = true; };
            list.DrawSubItem += new DrawListViewSubItemEventHandler(DrawAccessSubItem);
            lblEmpty.Dock = DockStyle.Fill; lblEmpty.TextAlign = ContentAlignment.MiddleCenter; lblEmpty.Visible = false;
            detail.Multiline = true; detail.Dock = DockStyle.Bottom; detail.Height = 76; detail.ScrollBars = ScrollBars.Vertical;
            detail.AccessibleName = "Erklärung"; Theme.DarkReadonly(detail);

            FlowLayoutPanel bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(8, 6, 8, 2), WrapContents = false };
            Setup(btnSettings, "Windows-Einstellungen", delegate { OpenSettings(); });
            Setup(btnRevoke, "Zugriff widerrufen …", delegate { RevokeAccess(); });
            Setup(btnEnd, "App beenden …", delegate { EndSelectedProcess(); });
            Setup(btnCsv, "CSV speichern …", delegate { SaveCsv(); });
            Setup(btnSummary, "Kurzbericht kopieren", delegate { CopySummary(); });
            bot.Controls.AddRange(new Control[] { btnSettings, btnRevoke, btnEnd, btnCsv, btnSummary });

            foreach (Button disabled in new Button[] { btnCsv, btnSummary, btnRevoke, btnEnd })
                disabled.Paint += Theme.PaintDisabledButton;
            // The four action buttons become available only after Reload has read data successfully.
            btnSummary.AccessibleName = "Kurzbericht ohne Programm- oder Pfadnamen kopieren"; btnRevoke.Enabled = btnEnd.Enabled = btnCsv.Enabled = btnSummary.Enabled = false;
            status.Dock = DockStyle.Bottom; status.Height = 42; status.Padding = new Padding(8, 4, 0, 0);
            status.AccessibleName = "Lesestatus"; status.AccessibleRole = AccessibleRole.StatusBar;
            // A button of no size and without tab stop is set as CancelButton, so Escape calls Close
            // (it is not hidden: PerformClick ignores a hidden button). OnClosing treats that as a
            // user close and hides the window to the tray.
            btnEsc.Size = Size.Empty; btnEsc.TabStop = false; btnEsc.Click += delegate { Close(); };
            CancelButton = btnEsc;

            Panel center = new Panel { Dock = DockStyle.Fill };
            center.Controls.Add(lblEmpty); center.Controls.Add(list);
            // Docked controls added later sit further out. On top this gives, from the edge
            // inward: header, top, filters, shield, chips, range, notice. At the bottom status
            // sits below bot, and detail above bot. The center panel is added first and fills what
            // remains.
            Controls.Add(center); Controls.Add(detail); Controls.Add(bot); Controls.Add(status); Controls.Add(notice); Controls.Add(range); Controls.Add(chips); Controls.Add(filters); Controls.Add(shield);
            Controls.Add(top); Controls.Add(header); Controls.Add(btnEsc);

            ToolTip tip = new ToolTip();
            tip.SetToolTip(btnRefresh, "Liest die Windows-Zugriffsprotokolle sofort neu ein (F5).");
            tip.SetToolTip(btnHelp, "Zeigt die Nutzungshinweise zu diesem Programm.");
            tip.SetToolTip(btnSettings, "Öffnet die Windows-Einstellungen zum Deaktivieren von Mikrofon- und Kamerarechten.");
            tip.SetToolTip(btnRevoke, "Öffnet nach Bestätigung die passenden Windows-Einstellungen. Den Widerruf nehmen Sie dort selbst vor.");
            tip.SetToolTip(btnEnd, "Beendet nur einen laufenden Prozess, dessen ausführbare Datei genau dem ausgewählten Eintrag entspricht.");
            tip.SetToolTip(btnCsv, "Speichert die angezeigte Liste als CSV-Datei (UTF-8, Semikolon).");
            tip.SetToolTip(chkAuto, "Prüft alle 3 Sekunden automatisch, ob Zugriffe neu dazugekommen sind.");
            ContextMenu menu = new ContextMenu();
            MenuItem open = new MenuItem("Anzeigen"); open.Click += delegate { ShowFromTray(); };
            MenuItem check = new MenuItem("Jetzt prüfen"); check.Click += delegate { Reload(); };
            // exiting is set before Close so that OnClosing does not cancel this close.
            MenuItem exit = new MenuItem("Beenden"); exit.Click += delegate { exiting = true; Close(); };
            menu.MenuItems.AddRange(new MenuItem[] { open, check, new MenuItem("-"), exit });
            tray.ContextMenu = menu;
            tray.Text = "DW Wer hört zu"; tray.Icon = Icon ?? SystemIcons.Shield; tray.Visible = true;
            tray.DoubleClick += delegate { ShowFromTray(); };
            // 3000 ms gives the three-second check promised in the tooltip; every tick performs a
            // full Reload.
            autoTimer.Interval = 3000; autoTimer.Tick += delegate { Reload(); }; autoTimer.Enabled = chkAuto.Checked;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F5) { Reload(); e.Handled = true; } };
            FormClosing += OnClosing;
            // Runs after the styling handler above and performs the first read.
            Shown += delegate { Reload(); };
        }
        private readonly ComboBox cmbCap = new ComboBox();
        private readonly Button btnRefresh = new Button(), btnHelp = new Button(), btnSettings = new Button(), btnCsv = new Button(), btnSummary = new Button();
        private readonly TextBox txtFilter = new TextBox();
        private readonly CheckBox chkOnlyUsed = new CheckBox(), chkAuto = new CheckBox();
        private readonly ListView list = new ListView();
        private readonly TextBox detail = new TextBox();
        private readonly Label status = new Label();
        private readonly Label notice = new Label();
        private readonly Label lblShield = new Label(), lblEmpty = new Label();
        private readonly Panel shield = new Panel();
        private readonly FlowLayoutPanel chips = new FlowLayoutPanel();
        private readonly Button btn24 = new Button(), btn7d = new Button(), btn30 = new Button();
        private readonly Button btnRevoke = new Button(), btnEnd = new Button();
        private int rangeHours = 168;
        private readonly Timer autoTimer = new Timer();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Button btnEsc = new Button();
        /// <summary>
        /// The order of these names must match the indices handled in SelectedCaps.
        /// </summary>
        private static readonly string[] CapNames = new string[] { "Mikrofon, Kamera und Standort", "Mikrofon", "Kamera", "Standort", "Alle Berechtigungen" };
        private void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text; b.AutoSize = true; b.Margin = new Padding(0, 0, 6, 0); b.Padding = new Padding(8, 2, 8, 2);
            b.Click += click;
        }
        /// <summary>
        /// Maps the combo index to the capability list passed to Program.ReadNow. Index 0, and any
        /// unexpected index, gives Caps.Main. Index 4 gives null, which OpenSettings treats as not
        /// naming a single capability.
        /// </summary>
        private string[] SelectedCaps()
        {
            switch (cmbCap.SelectedIndex)
            {
                case 1: return new string[] { "microphone" };
                case 2: return new string[] { "webcam" };
                case 3: return new string[] { "location" };
                case 4: return null;
                default: return Caps.Main;
            }
        }
        /// <summary>
        /// Replaces last with a fresh read and refills the view. On any exception it clears the
        /// list, detail, chips and buttons, shows a warning shield and reports only the exception
        /// type in the status line. The finally block restores the cursor and releases the guard
        /// even when the read throws.
        /// </summary>
        private void Reload()
        {
            if (reloading || exiting)
                return;
            reloading = true;
            Cursor previousCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                last = Program.ReadNow(SelectedCaps());
                btnRevoke.Enabled = btnEnd.Enabled = btnSummary.Enabled = btnCsv.Enabled = true;
                Fill();
            }
            catch (Exception ex)
            {
                last = null;
                // Clearing the baseline means that entries seen again after a recovered read do
                // not trigger a balloon.
                prevInUse = null;
                list.Items.Clear();
                list.Visible = false;
                detail.Clear();
                btnRevoke.Enabled = btnEnd.Enabled = btnCsv.Enabled = btnSummary.Enabled = false;
                StyleShield(Theme.Warning);
                lblShield.Text = "Unbekannt: Windows-Protokoll nicht lesbar.";
                lblEmpty.Text = "Keine Daten verfügbar. Zum erneuten Lesen F5 drücken.";
                lblEmpty.Visible = true;
                // A copy is taken with ToList because controls are removed from the collection
                // being enumerated; each one is disposed to free its handle.
                foreach (Control old in chips.Controls.Cast<Control>().ToList())
                {
                    chips.Controls.Remove(old);
                    old.Dispose();
                }
                Theme.SetStatus(status, "Fehler: Windows-Protokoll konnte nicht gelesen werden (" + ex.GetType().Name + ").");
            }
            finally
            {
                Cursor = previousCursor;
                reloading = false;
            }
        }
        /// <summary>
        /// Resets all three buttons to outline, then highlights the active range. Any value other
        /// than 24 or 168 highlights the 30-day button.
        /// </summary>
        private void StyleRangeButtons()
        {
            Theme.Outline(btn24);
            Theme.Outline(btn7d);
            Theme.Outline(btn30);
            if (rangeHours == 24)
                Theme.Primary(btn24);
            else if (rangeHours == 168)
                Theme.Primary(btn7d);
            else
                Theme.Primary(btn30);
        }
        /// <summary>
        /// Applies the view filters to the snapshot in a fixed order, then hands the result to
        /// Sorting.Order. With no snapshot it returns an empty sequence, so callers need no null
        /// check.
        /// </summary>
        private IEnumerable<AccessEntry> Filtered()
        {
            if (last == null)
                return new AccessEntry[0];
            IEnumerable<AccessEntry> q = last.Entries;
            if (chkOnlyUsed.Checked)
                q = q.Where(delegate(AccessEntry e) { return e.StartUtc.HasValue; });
            DateTime cut = last.NowUtc.AddHours(-rangeHours);
            // The cutoff is measured from the read time. Example: read at 12:00 with the 24-hour
            // range gives a cutoff of 12:00 the day before. An entry started two days earlier
            // passes only if it is InUse; entries without a start always pass this step.
            q = q.Where(delegate(AccessEntry e) { return !e.StartUtc.HasValue || e.StartUtc.Value >= cut || e.InUse; });
            string f = txtFilter.Text.Trim();
            if (f.Length > 0)
                q = q.Where(delegate(AccessEntry e) { return e.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0 || e.Path.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0 || e.Key.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0 || e.CapabilityLabel.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0; });
            return Sorting.Order(q);
        }
        /// <summary>
        /// Rebuilds the list from Filtered while keeping the selection and scroll position, then
        /// updates the empty-state label, the status line, the chips and the shield. It does
        /// nothing until a read has succeeded.
        /// </summary>
        private void Fill()
        {
            if (last == null)
                return;
            // The selection is remembered by capability, hive and key, not by item, because every
            // ListViewItem is recreated below; two programs may share a name.
            string selKey = null; if (list.SelectedItems.Count > 0 && list.SelectedItems[0].Tag is AccessEntry) { var se = (AccessEntry)list.SelectedItems[0].Tag; selKey = se.Capability + "\t" + se.Source + "\t" + se.Key; }
            int topIndex = list.TopItem != null ? list.TopItem.Index : 0;
            ListViewItem preserved = null;
            list.BeginUpdate(); list.Items.Clear();
            int count = 0;
            foreach (AccessEntry e in Filtered())
            {
                ListViewItem li = new ListViewItem(e.CapabilityLabel);
                // Marker priority: recently open (see RecentOpen), then open without a recorded
                // end, then ended access, then permission with no recorded access.
                li.SubItems.Add((RecentOpen(e)
                    ? "● Möglicherweise aktiv JETZT · "
                    : e.InUse
                        ? "◆ Ende nicht protokolliert · "
                        : e.StartUtc.HasValue ? "○ Berechtigung, Zugriff beendet · " : "○ Berechtigung, kein Zugriff aufgezeichnet · ") + e.Name);
                string when = Consent.Stamp(e.StartUtc);
                if (e.StartUtc.HasValue)
                    when = when + " (" + Consent.Ago(e.StartUtc.Value, last.NowUtc) + ")";
                li.SubItems.Add(when);
                // An open entry has no duration, so "Ende fehlt" is shown instead; entries that
                // are neither timed nor open stay blank.
                li.SubItems.Add(e.Duration.HasValue ? Consent.Dur(e.Duration.Value) : (e.InUse ? "Ende fehlt" : ""));
                li.SubItems.Add(e.Permission);
                li.SubItems.Add(e.Packaged ? "Store-App" : "Programm");
                li.SubItems.Add(e.Short);
                li.Tag = e;
                // Uses the same priority as the marker text: danger for recently open, warning for
                // older open entries, muted otherwise. High-contrast mode uses the system text
                // color.
                li.ForeColor = Theme.HighContrast ? SystemColors.WindowText : RecentOpen(e) ? Theme.Danger : e.InUse ? Theme.Warning : Theme.Muted;
                list.Items.Add(li);
                count++;
                if (selKey != null && (e.Capability + "\t" + e.Source + "\t" + e.Key) == selKey) preserved = li;
            }
            // Scrolling is restored only when the old top index still exists in the new, possibly
            // shorter list. Any failure while setting TopItem is ignored.
            if (topIndex > 0 && topIndex < list.Items.Count) { try { list.TopItem = list.Items[topIndex]; } catch (Exception) { } }
            list.EndUpdate();
            // Selecting the preserved item raises SelectedIndexChanged, which refreshes the detail
            // pane. If the entry was filtered out, the detail pane is cleared.
            if (preserved != null) { preserved.Selected = true; preserved.EnsureVisible(); }
            else { detail.Text = ""; }
            string window = rangeHours == 24 ? "letzten 24 Stunden" : rangeHours == 168 ? "letzten 7 Tagen" : "letzten 30 Tagen";
            // Incomplete means nothing was read at all and the reader reported warnings. Example:
            // 0 entries and 2 warnings show the first warning instead of the "no accesses" check
            // mark.
            bool incomplete = count == 0 && last.Warnings.Count > 0 && last.Entries.Count == 0;
            lblEmpty.ForeColor = Theme.HighContrast ? SystemColors.WindowText : (incomplete ? Theme.Warning : Theme.Muted);
            lblEmpty.Text = count == 0 ? (incomplete ? "Keine Aussage möglich: " + last.Warnings[0] : "Keine Zugriffe in den " + window + " ✓") : "";
            lblEmpty.Visible = count == 0;
            list.Visible = count > 0;
            string state = Consent.StateLine(last);
            // The prefix "Teilweise" marks any read with warnings, even when entries were shown.
            Theme.SetStatus(status, (last.Warnings.Count > 0 ? "Teilweise: " : "Erfolg: ") + count + " Einträge angezeigt (gelesen " + last.NowUtc.ToLocalTime().ToString("HH:mm:ss") + ")." + (last.Warnings.Count > 0 ? " " + last.Warnings.Count + " Lesehinweis(e)." : "") + (state.Length > 0 ? " " + state : ""));
            FillChips();
            UpdateShield();
        }
        /// <summary>
        /// An entry counts as possibly active now only if it has no recorded end, has a start, and
        /// started 0 to 15 minutes before the read time. Example: read at 12:00 and start at 11:50
        /// gives 10 minutes and true. A start at 12:05 gives a negative age and false.
        /// </summary>
        private bool RecentOpen(AccessEntry entry)
        {
            if (!entry.InUse || !entry.StartUtc.HasValue || last == null)
                return false;
            TimeSpan age = last.NowUtc - entry.StartUtc.Value;
            return age >= TimeSpan.Zero && age <= TimeSpan.FromMinutes(15);
        }
        /// <summary>
        /// Rebuilds one chip each for microphone, camera and location. Each count covers all
        /// entries of that capability that started within the selected range. Unlike Filtered, it
        /// ignores the text filter and does not count older open entries.
        /// </summary>
        private void FillChips()
        {
            foreach (Control old in chips.Controls.Cast<Control>().ToList()) { chips.Controls.Remove(old); old.Dispose(); }
            if (last == null) return;
            if (chipBold == null) chipBold = new Font(Theme.Body, FontStyle.Bold);
            DateTime cut = last.NowUtc.AddHours(-rangeHours);
            Action<string, string> add = delegate(string icon, string cap)
            {
                int n = last.Entries.Count(e => e.Capability == cap && e.StartUtc.HasValue && e.StartUtc.Value >= cut);
                Panel box = new Panel { Height = 26, Width = 210, BackColor = Theme.Surface2, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(8, 4, 8, 4) };
                Label name = new Label { AutoSize = true, Text = icon + "  " + Caps.Label(cap) + ": ", ForeColor = Theme.Text };
                Label val = new Label { AutoSize = true, Text = n.ToString(), ForeColor = n > 0 ? Theme.Accent : Theme.Muted, Font = chipBold };
                FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                row.Controls.Add(name); row.Controls.Add(val); box.Controls.Add(row);
                chips.Controls.Add(box);
            };
            add("🎤", "microphone"); add("📷", "webcam"); add("📍", "location");
        }
        /// <summary>
        /// Paints each cell with alternating row backgrounds and a color per column. Column 1
        /// repeats the danger or warning logic from Fill; it relies on every item's Tag being the
        /// AccessEntry that Fill set. Selection overrides both background and text color.
        /// </summary>
        private void DrawAccessSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            bool selected = e.Item != null && e.Item.Selected;
            using (SolidBrush back = new SolidBrush(selected ? SystemColors.Highlight : (e.ItemIndex % 2 == 0 ? Theme.Surface : Theme.Surface2))) e.Graphics.FillRectangle(back, e.Bounds);
            Color ink = Theme.Text;
            if (e.ColumnIndex == 2) ink = Theme.Muted;
            else if (e.ColumnIndex == 3) ink = Theme.Accent;
            else if (e.ColumnIndex == 1) { AccessEntry entry = (AccessEntry)e.Item.Tag; ink = RecentOpen(entry) ? Theme.Danger : (entry.InUse ? Theme.Warning : Theme.Muted); }
            if (selected) ink = SystemColors.HighlightText;
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, list.Font, e.Bounds, ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Outside high-contrast mode the shield background is a light mix of the surface color
        /// with the tint, using 12 as the mix amount, and the text uses the tint itself.
        /// </summary>
        private void StyleShield(Color tint)
        {
            shield.BackColor = Theme.HighContrast ? SystemColors.Control : Theme.Tint(Theme.Surface, tint, 12);
            lblShield.ForeColor = Theme.HighContrast ? SystemColors.ControlText : tint;
        }
        /// <summary>
        /// Chooses the shield message by priority. Danger: any recently open entry. Warning: an
        /// older open entry, or any entry in the current filter. Otherwise muted, or warning if the
        /// read is missing or had warnings. Open entries are searched in the whole snapshot first,
        /// so the shield can warn about entries hidden by the filters.
        /// </summary>
        private void UpdateShield()
        {
            IEnumerable<AccessEntry> all = last != null ? last.Entries : new AccessEntry[0];
            List<AccessEntry> inUse = all.Where(delegate(AccessEntry e) { return e.InUse; }).ToList();
            if (inUse.Count == 0)
                inUse = Filtered().Where(delegate(AccessEntry e) { return e.InUse; }).ToList();
            List<AccessEntry> fresh = inUse.Where(RecentOpen).ToList();
            if (fresh.Count > 0)
            {
                StyleShield(Theme.Danger);
                lblShield.Text = "Möglicherweise aktiv JETZT laut Windows-Protokoll – " + fresh[0].Name + (fresh[0].CapabilityLabel.Length > 0 ? " (" + fresh[0].CapabilityLabel + ")" : "");
            }
            else if (inUse.Count > 0)
            {
                StyleShield(Theme.Warning);
                lblShield.Text = "Älterer Eintrag ohne protokolliertes Ende – aktuelle Nutzung unbestätigt";
            }
            else if (Filtered().Any())
            {
                StyleShield(Theme.Warning);
                lblShield.Text = "Zugriffe im Zeitraum – kein offenes Zugriffsende protokolliert";
            }
            else
            {
                bool incomplete = last == null || last.Warnings.Count > 0;
                StyleShield(incomplete ? Theme.Warning : Theme.Muted);
                lblShield.Text = incomplete ? "Protokoll unvollständig – keine verlässliche Aussage zu Zugriffen." : "Kein offenes Ende in den gelesenen Protokolldaten. Keine Entwarnung für alle Zugriffe.";
            }
            // The balloon compares only recently open entries, keyed case-insensitively by name
            // and capability. Example: previous {A+microphone} and current {A+microphone,
            // B+webcam, B+microphone} give added = [B], so one balloon names B.
            HashSet<string> curKeys = new HashSet<string>(fresh.Select(e => e.Name + "\t" + e.Capability), StringComparer.OrdinalIgnoreCase);
            if (prevInUse != null)
            {
                List<string> added = curKeys.Where(x => !prevInUse.Contains(x)).Select(x => x.Split('\t')[0]).Distinct().ToList();
                if (added.Count > 0) tray.ShowBalloonTip(4000, "DW Wer hört zu", "Neuer Eintrag ohne protokolliertes Ende: " + added[0] + (added.Count > 1 ? " (+" + (added.Count - 1) + " weitere)" : ""), ToolTipIcon.Warning);
            }
            // The baseline is replaced on every update, so an entry that stays open raises its
            // balloon only once.
            prevInUse = curKeys;
        }
        /// <summary>
        /// Undoes what OnClosing did when hiding: shows the window again, puts it back in the
        /// taskbar, restores it if minimized and brings it to the front.
        /// </summary>
        private void ShowFromTray() { Show(); ShowInTaskbar = true; WindowState = FormWindowState.Normal; Activate(); }
        /// <summary>
        /// A user close, including Escape, only hides the window to the tray. Any other close
        /// reason, or a close after the tray exit item, stops the timer and disposes the tray icon
        /// so it does not stay behind.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); ShowInTaskbar = false; return; }
            autoTimer.Enabled = false; autoTimer.Stop(); tray.Visible = false; tray.Dispose();
        }
        /// <summary>
        /// Store apps show their key as "Paket" and other programs show their path, followed by the
        /// entry's plain-text hint.
        /// </summary>
        private void ShowDetail()
        {
            if (list.SelectedItems.Count == 0) { detail.Text = ""; return; }
            AccessEntry e = list.SelectedItems[0].Tag as AccessEntry; if (e == null) return;
            detail.Text = e.Name + " - " + e.CapabilityLabel + "\r\n" + (e.Packaged ? "Paket: " + e.Key : "Pfad: " + e.Path) + "\r\n\r\n" + e.Hint;
        }
        /// <summary>
        /// Chooses the capability by priority: the selected row first, then the combo if it names
        /// exactly one capability, otherwise null. Caps.SettingsUri builds the settings URI from
        /// that. Shell execution is needed so the URI is opened by its registered handler.
        /// </summary>
        private void OpenSettings()
        {
            string cap = null;
            if (list.SelectedItems.Count > 0 && list.SelectedItems[0].Tag is AccessEntry)
                cap = ((AccessEntry)list.SelectedItems[0].Tag).Capability;
            if (cap == null) { string[] sel = SelectedCaps(); if (sel != null && sel.Length == 1) cap = sel[0]; }
            string uri = Caps.SettingsUri(cap);
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Die Einstellungen konnten nicht geöffnet werden (" + uri + "): " + ex.Message + "\r\nÖffnen Sie manuell: Windows-Einstellungen > Datenschutz und Sicherheit.", "Einstellungen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Changes no rights: after confirmation it only logs the request and opens the matching
        /// settings page through OpenSettings.
        /// </summary>
        private void RevokeAccess()
        {
            AccessEntry entry = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as AccessEntry : null;
            if (entry == null) { status.Text = "Bitte zuerst einen Eintrag auswählen."; return; }
            if (MessageBox.Show(this, "Windows verwaltet diese Berechtigung. Die Einstellungen für " + entry.CapabilityLabel + " öffnen? Den Zugriff widerrufen Sie dort selbst; dieses Programm ändert keine Windows-Rechte.", "Zugriff widerrufen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                WriteActionLog("Einstellungen für " + entry.Capability + " angefordert");
                OpenSettings();
            }
        }
        /// <summary>
        /// Ends running processes whose executable path matches the selected entry exactly. Store
        /// apps and entries without a rooted path are rejected, and so are programs under the
        /// Windows folder. The matching process IDs are shown for confirmation before anything is
        /// ended.
        /// </summary>
        private void EndSelectedProcess()
        {
            AccessEntry entry = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as AccessEntry : null;
            if (entry == null) { status.Text = "Bitte zuerst einen Eintrag auswählen."; return; }
            bool validPath;
            try { validPath = !string.IsNullOrWhiteSpace(entry.Path) && Path.IsPathRooted(entry.Path); }
            catch (ArgumentException) { validPath = false; }
            if (entry.Packaged || !validPath) { status.Text = "Dieser Eintrag hat keinen eindeutig zuordenbaren Programmpfad. Kein Prozess wurde beendet."; return; }
            // The trailing backslash limits the check to the Windows folder itself. Example: with
            // C:\Windows, the path C:\WindowsTools\a.exe does not match.
            if (entry.Path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\", StringComparison.OrdinalIgnoreCase))
            { status.Text = "Das ist ein Windows-Systemprogramm. Aus Sicherheitsgründen wird es hier nicht beendet."; return; }
            var matches = new List<System.Diagnostics.Process>();
            try
            {
                // Reading MainModule throws for processes this program may not inspect. Those are
                // skipped and disposed, as are non-matching ones. Matches are kept and disposed in
                // the finally block.
                foreach (System.Diagnostics.Process candidate in System.Diagnostics.Process.GetProcesses())
                {
                    try
                    {
                        // Both paths are normalized with GetFullPath and compared ignoring case,
                        // so differences in form or casing still match the same file.
                        if (string.Equals(Path.GetFullPath(candidate.MainModule.FileName), Path.GetFullPath(entry.Path), StringComparison.OrdinalIgnoreCase))
                            matches.Add(candidate);
                        else candidate.Dispose();
                    }
                    catch { candidate.Dispose(); }
                }
                if (matches.Count == 0)
                { status.Text = "Kein laufender Prozess mit genau diesem Programmpfad erkannt."; return; }
                string ids = string.Join(", ", matches.Select(p => p.Id.ToString()).ToArray());
                if (MessageBox.Show(this, entry.Name + " beenden? Erkannte Prozess-IDs: " + ids + ". Nicht gespeicherte Arbeit kann verloren gehen.", "App beenden", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                WriteActionLog("Prozessende bestätigt: " + entry.Name + " PID " + ids);
                foreach (System.Diagnostics.Process match in matches)
                {
                    // Asks the process to close first. If CloseMainWindow returns false (for
                    // example, no main window), it is killed at once; otherwise it gets 2000 ms to
                    // exit before Kill. Each outcome is written to the action log.
                    try { if (!match.CloseMainWindow() || !match.WaitForExit(2000)) match.Kill(); WriteActionLog("Prozessende ausgeführt: PID " + match.Id); }
                    catch (Exception ex) { WriteActionLog("Prozessende fehlgeschlagen: PID " + match.Id + " " + ex.GetType().Name); }
                }
                status.Text = "Beenden angefordert. Zugriff und Prozessstatus werden neu geprüft.";
                // Re-reads the log so the list and shield reflect the ended processes.
                Reload();
            }
            finally { foreach (System.Diagnostics.Process match in matches) match.Dispose(); }
        }
        /// <summary>
        /// Appends a local-time line to a text file under the user's local application data,
        /// creating the folder if needed. A failure only shows a status message and never stops the
        /// action that asked for the log entry.
        /// </summary>
        private void WriteActionLog(string message)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaZo-Ware", "WerHoertZu");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "aktionen.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception ex) { status.Text = "Aktionsprotokoll konnte nicht geschrieben werden: " + ex.Message; }
        }
        /// <summary>
        /// Copies a summary of the currently filtered entries together with the warning count.
        /// Clipboard.SetText throws ExternalException when another program holds the clipboard,
        /// which is reported as busy.
        /// </summary>
        private void CopySummary()
        {
            if (last == null) return;
            try
            {
                Clipboard.SetText(Consent.ShareableSummary(Filtered(), last.Warnings.Count));
                Theme.SetStatus(status, "Erfolg: Kurzbericht ohne Namen und Pfade kopiert.");
            }
            catch (ExternalException) { Theme.SetStatus(status, "Fehler: Zwischenablage belegt. Bitte erneut versuchen."); }
        }
        /// <summary>
        /// Writes exactly the currently filtered rows. Cancelling the dialog writes nothing, and
        /// any write error is shown in a message box.
        /// </summary>
        private void SaveCsv()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "CSV (*.csv)|*.csv";
                d.FileName = "wer-hoert-zu-ergebnis.csv";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Csv.Save(d.FileName, Filtered());
                    status.Text = "Gespeichert: " + d.FileName + " (enthält Programmnamen und -pfade; vor dem Weitergeben prüfen).";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Speichern fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
