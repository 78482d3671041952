/*
 * Shows the Windows access records for microphone, camera and location that Program.ReadNow
 * returns, and lets the user filter them, export them, open the matching privacy settings or end a
 * process whose executable matches an entry. Reload stores a fresh ReadResult in `last`. Fill then
 * rebuilds the list from Filtered(), and Fill also redraws the count chips and the status banner.
 * The refresh button, F5, the capability combo, the tray menu and a 3-second timer all go through
 * Reload, which the `reloading` and `exiting` flags guard. When the user closes the window it only
 * hides to the tray; the tray's exit item is the only route that sets `exiting` and lets the form
 * really close. UpdateShield compares the currently open recent accesses with the previous run and
 * shows a tray balloon when new ones appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarsaDex
{
    public class MainForm : Form
    {
        /// <summary>
        /// The order of these labels is tied to the switch in SelectedCaps: index 0 is the main
        /// set, 1 microphone, 2 webcam, 3 location and 4 all permissions.
        /// </summary>
        private static readonly string[] CapNames =
        {
            "Mikrofon, Kamera und Standort",
            "Mikrofon",
            "Kamera",
            "Standort",
            "Alle Berechtigungen",
        };

        private readonly ComboBox cmbCap = new ComboBox();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnHelp = new Button();
        private readonly Button btnSettings = new Button();
        private readonly Button btnCsv = new Button();
        private readonly TextBox txtFilter = new TextBox();
        private readonly CheckBox chkOnlyUsed = new CheckBox();
        private readonly CheckBox chkAuto = new CheckBox();
        private readonly ListView list = new ListView();
        private readonly TextBox detail = new TextBox();
        private readonly Label status = new Label();
        private readonly Label notice = new Label();
        private readonly Label lblShield = new Label();
        private readonly Label lblEmpty = new Label();
        private readonly Label lblCats = new Label();
        private readonly Panel shield = new Panel();
        private readonly FlowLayoutPanel chips = new FlowLayoutPanel();
        private readonly Button btn24 = new Button();
        private readonly Button btn7d = new Button();
        private readonly Button btn30 = new Button();
        private readonly Button btnRevoke = new Button();
        private readonly Button btnEnd = new Button();
        /// <summary>
        /// Width of the time window in hours, one of 24, 168 or 720. StyleRangeButtons highlights
        /// the 30-day button for any value other than 24 or 168. The default of 168 matches the
        /// 7-day button.
        /// </summary>
        private int rangeHours = 168;
        private readonly Timer autoTimer = new Timer();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Button btnEsc = new Button();  // unsichtbar: Esc schließt das Fenster
        /// <summary>
        /// Result of the most recent successful read. It stays null until the first Reload
        /// succeeds, and while it is null, Fill, Filtered and FillChips return early or yield
        /// nothing.
        /// </summary>
        private ReadResult last;
        /// <summary>
        /// Keys of the form name + tab + capability for the entries that UpdateShield judged
        /// recently open on its previous run. It is null before the first run, so the first read
        /// never raises a balloon.
        /// </summary>
        private HashSet<string> prevInUse;
        /// <summary>
        /// Set only by the tray's exit item. It lets OnClosing close the form for real, blocks
        /// further Reload calls and keeps the auto checkbox from re-enabling the timer.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Prevents a nested Reload while a read and refill is already running.
        /// </summary>
        private bool reloading;
        private Font chipBold;  // shared by every chip, so a rebuild allocates no new font

        public MainForm()
        {
            // Einheitliches Aussehen (Theme).
            this.Shown += delegate(object sender, EventArgs args)
            {
                // Styling is applied once the form is first shown. The range buttons go through
                // StyleRangeButtons so the button for the current range is highlighted.
                Theme.Apply(this);
                Theme.Primary(btnRefresh);
                Theme.Outline(btnSettings);
                Theme.Outline(btnCsv);
                Theme.Outline(btnHelp);
                Theme.Dangerous(btnRevoke);
                Theme.Dangerous(btnEnd);
                StyleRangeButtons();
            };

            Text = "DW Wer hört zu 1.1.1";
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(900, 540);
            Size = new Size(1150, 700);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // If the icon cannot be extracted, the failure is ignored and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Kopfzeile
            FlowLayoutPanel head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 8, 8, 2), WrapContents = false };
            Label lblCap = new Label { Text = "Berechtigung:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
            cmbCap.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCap.Width = 250;
            cmbCap.AccessibleName = "Berechtigung";
            cmbCap.Items.AddRange(CapNames);
            // The index is set before the SelectedIndexChanged handler is attached, so this
            // assignment does not start a Reload during construction.
            cmbCap.SelectedIndex = 0;
            cmbCap.SelectedIndexChanged += delegate { Reload(); };
            lblCats.Text = "Kategorien: Mikrofon · Kamera · Standort (Benachrichtigungen liefert Windows hier nicht als Zugriffsprotokoll).";
            lblCats.AutoSize = true;
            lblCats.ForeColor = Theme.Muted;
            lblCats.Margin = new Padding(12, 8, 0, 0);
            Setup(btnRefresh, "Aktualisieren", delegate { Reload(); });
            Setup(btnHelp, "Hilfe", delegate { ShowHelp(); });
            chkAuto.Text = "Automatisch prüfen";
            chkAuto.Checked = true;
            chkAuto.AutoSize = true;
            chkAuto.Margin = new Padding(12, 6, 0, 0);
            // The timer runs only while the box is checked and the app is not exiting. Unchecking
            // the box stops automatic reads, but manual Reload still works.
            chkAuto.CheckedChanged += delegate { autoTimer.Enabled = chkAuto.Checked && !exiting; };
            head.Controls.AddRange(new Control[] { lblCap, cmbCap, btnRefresh, btnHelp, chkAuto, lblCats });

            // Filterzeile
            FlowLayoutPanel fl = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 2, 8, 2), WrapContents = false };
            Label lblF = new Label { Text = "Filter:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) };
            txtFilter.Width = 220;
            txtFilter.AccessibleName = "Filter";
            // Typing in the filter refilters the data already held in `last`. It does not read the
            // registry again.
            txtFilter.TextChanged += delegate { Fill(); };
            chkOnlyUsed.Text = "Nur Einträge mit Zugriff";
            chkOnlyUsed.Checked = true;
            chkOnlyUsed.AutoSize = true;
            chkOnlyUsed.Margin = new Padding(12, 6, 0, 0);
            chkOnlyUsed.CheckedChanged += delegate { Fill(); };
            fl.Controls.AddRange(new Control[] { lblF, txtFilter, chkOnlyUsed });

            // Statusbanner mit Schild (automatisch gruen/gelb/rot)
            shield.Dock = DockStyle.Top;
            shield.Height = 48;
            shield.Padding = new Padding(12, 0, 12, 0);
            lblShield.Dock = DockStyle.Fill;
            lblShield.TextAlign = ContentAlignment.MiddleLeft;
            lblShield.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            lblShield.Text = "Keine offenen Zugriffe im Windows-Protokoll";
            shield.BackColor = Theme.Tint(Theme.Surface, Theme.Success, 12);
            lblShield.ForeColor = Theme.Success;
            lblShield.BackColor = Color.Transparent;
            shield.Controls.Add(lblShield);
            shield.AccessibleName = "Zugriffsstatus";

            // Kacheln: Anzahl Zugriffe je Berechtigung im Zeitraum
            chips.Dock = DockStyle.Top;
            chips.Height = 36;
            chips.Padding = new Padding(8, 4, 8, 2);
            chips.WrapContents = false;

            // Zeitraum-Knoepfe
            FlowLayoutPanel rg = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(8, 2, 8, 2), WrapContents = false };
            Label lblR = new Label { Text = "Zeitraum:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
            // The range buttons only refilter and restyle. `last` still holds entries of every
            // age, so no new read is needed.
            Setup(btn24, "24 Stunden", delegate { rangeHours = 24; Fill(); StyleRangeButtons(); });
            Setup(btn7d, "7 Tage", delegate { rangeHours = 168; Fill(); StyleRangeButtons(); });
            Setup(btn30, "30 Tage", delegate { rangeHours = 720; Fill(); StyleRangeButtons(); });
            rg.Controls.AddRange(new Control[] { lblR, btn24, btn7d, btn30 });

            notice.Dock = DockStyle.Top;
            notice.Height = 40;
            notice.Padding = new Padding(10, 2, 10, 2);
            notice.Text = "Windows protokolliert nicht alle Zugriffe. Ein offenes Ende beweist keine aktuelle Nutzung. Rechte ändern Sie in Windows; einen eindeutig zugeordneten Prozess können Sie hier beenden.";

            // Tabelle
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.GridLines = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.Columns.Add("Berechtigung", 100);
            list.Columns.Add("Programm", 230);
            list.Columns.Add("Letzter Zugriff", 240);
            list.Columns.Add("Dauer", 100);
            list.Columns.Add("Recht", 70);
            list.Columns.Add("Art", 80);
            list.Columns.Add("Erklärung (kurz)", 360);
            list.AccessibleName = "Zugriffe";
            list.SelectedIndexChanged += delegate { ShowDetail(); };
            // The header is painted by the handler below. Item drawing is left to the default, and
            // each cell's text and colour come from DrawAccessSubItem.
            list.OwnerDraw = true;
            list.DrawColumnHeader += delegate(object s, DrawListViewColumnHeaderEventArgs e)
            {
                using (SolidBrush br = new SolidBrush(Theme.Surface2)) e.Graphics.FillRectangle(br, e.Bounds);
                // The border rectangle is shrunk by one pixel in width and height so its right and
                // bottom edges stay inside the header bounds.
                using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Theme.Body, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            list.DrawItem += delegate(object s, DrawListViewItemEventArgs e) { e.DrawDefault = true; };
            list.DrawSubItem += new DrawListViewSubItemEventHandler(DrawAccessSubItem);

            lblEmpty.Dock = DockStyle.Fill;
            lblEmpty.TextAlign = ContentAlignment.MiddleCenter;
            lblEmpty.Visible = false;

            detail.Multiline = true;
            detail.ReadOnly = true;
            detail.Dock = DockStyle.Bottom;
            detail.Height = 120;
            detail.ScrollBars = ScrollBars.Vertical;
            detail.AccessibleName = "Erklärung";

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8, 6, 8, 2), WrapContents = false };
            Setup(btnSettings, "Windows-Einstellungen öffnen", delegate { OpenSettings(); });
            Setup(btnRevoke, "Zugriff widerrufen …", delegate { RevokeAccess(); });
            Setup(btnEnd, "App beenden …", delegate { EndSelectedProcess(); });
            Setup(btnCsv, "CSV speichern ...", delegate { SaveCsv(); });
            actions.Controls.AddRange(new Control[] { btnSettings, btnRevoke, btnEnd, btnCsv });

            status.Dock = DockStyle.Bottom;
            status.Height = 26;
            status.Padding = new Padding(8, 4, 0, 0);

            btnEsc.Visible = false;
            btnEsc.Click += delegate { Close(); };
            // The invisible button makes Esc trigger Close, which OnClosing turns into hiding the
            // window to the tray.
            CancelButton = btnEsc;

            // Docked controls are laid out starting from the one added last, so the header row
            // ends up topmost and the status label ends up at the very bottom. BringToFront moves
            // the list so it is docked last and fills the remaining space. lblEmpty shares that
            // space, and Fill toggles which of the two is visible.
            Controls.Add(list);
            Controls.Add(lblEmpty);
            Controls.Add(detail);
            Controls.Add(actions);
            Controls.Add(status);
            Controls.Add(notice);
            Controls.Add(rg);
            Controls.Add(chips);
            Controls.Add(fl);
            Controls.Add(shield);
            Controls.Add(head);
            Controls.Add(btnEsc);
            list.BringToFront();

            ToolTip tt = new ToolTip();
            tt.SetToolTip(btnRefresh, "Liest die Windows-Zugriffsprotokolle sofort neu ein (F5).");
            tt.SetToolTip(btnHelp, "Zeigt die Nutzungshinweise zu diesem Programm.");
            tt.SetToolTip(btnSettings, "Öffnet die Windows-Einstellungen zum Deaktivieren von Mikrofon- und Kamerarechten.");
            tt.SetToolTip(btnRevoke, "Öffnet nach Bestätigung die passenden Windows-Einstellungen. Den Widerruf nehmen Sie dort selbst vor.");
            tt.SetToolTip(btnEnd, "Beendet nur einen laufenden Prozess, dessen ausführbare Datei genau dem ausgewählten Eintrag entspricht.");
            tt.SetToolTip(btnCsv, "Speichert die angezeigte Liste als CSV-Datei (UTF-8, Semikolon).");
            tt.SetToolTip(chkAuto, "Prüft alle 3 Sekunden automatisch, ob Zugriffe neu dazugekommen sind.");

            // Tray und Auto-Pruefung
            ContextMenu menu = new ContextMenu();
            MenuItem miShow = new MenuItem("Anzeigen");
            miShow.Click += delegate { ShowFromTray(); };
            MenuItem miRefresh = new MenuItem("Jetzt prüfen");
            miRefresh.Click += delegate { Reload(); };
            MenuItem miExit = new MenuItem("Beenden");
            // `exiting` must be set before Close, or OnClosing would cancel the close and only
            // hide the window.
            miExit.Click += delegate { exiting = true; Close(); };
            menu.MenuItems.AddRange(new MenuItem[] { miShow, miRefresh, new MenuItem("-"), miExit });
            tray.ContextMenu = menu;
            tray.Text = "DW Wer hört zu";
            // Uses the shield system icon when the form has no icon of its own.
            tray.Icon = Icon ?? SystemIcons.Shield;
            tray.Visible = true;
            tray.DoubleClick += delegate { ShowFromTray(); };

            autoTimer.Interval = 3000;
            autoTimer.Tick += delegate { Reload(); };
            // The timer follows the checkbox from the start. The first actual read happens in the
            // Shown handler.
            autoTimer.Enabled = chkAuto.Checked;

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // F5 reaches this handler from any focused control because KeyPreview is set.
                if (e.KeyCode == Keys.F5) { Reload(); e.Handled = true; }
            };
            FormClosing += new FormClosingEventHandler(OnClosing);
            Shown += delegate { Reload(); };
        }

        /// <summary>
        /// Applies the common size, margin and padding to a button and attaches its click handler.
        /// Calling it twice on the same button would attach the handler twice.
        /// </summary>
        private void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(0, 0, 6, 0);
            b.Padding = new Padding(8, 2, 8, 2);
            b.Click += click;
        }

        /// <summary>
        /// Translates the combo index into capability keys for Program.ReadNow. "All permissions"
        /// returns null, and that null is passed on as is; OpenSettings treats it as "no single
        /// capability". Index 0 and any unexpected index return Caps.Main.
        /// </summary>
        private string[] SelectedCaps()
        {
            switch (cmbCap.SelectedIndex)
            {
                case 1: return new[] { "microphone" };
                case 2: return new[] { "webcam" };
                case 3: return new[] { "location" };
                case 4: return null;
                default: return Caps.Main;
            }
        }

        /// <summary>
        /// If the read fails, the exception text goes to the status line and the previous `last`
        /// and list stay as they were. The cursor and the reentry flag are restored in finally even
        /// on failure.
        /// </summary>
        private void Reload()
        {
            if (reloading || exiting) return;
            reloading = true;
            Cursor oldCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                last = Program.ReadNow(SelectedCaps());
                Fill();
            }
            catch (Exception e)
            {
                status.Text = "Fehler beim Lesen: " + e.Message;
            }
            finally
            {
                Cursor = oldCursor;
                reloading = false;
            }
        }

        /// <summary>
        /// All three buttons are first reset to outline style, so exactly one ends up styled as
        /// primary.
        /// </summary>
        private void StyleRangeButtons()
        {
            Theme.Outline(btn24);
            Theme.Outline(btn7d);
            Theme.Outline(btn30);
            if (rangeHours == 24) Theme.Primary(btn24);
            else if (rangeHours == 168) Theme.Primary(btn7d);
            else Theme.Primary(btn30);
        }

        /// <summary>
        /// Applies the filters in order: the optional "entries with access only" check, the time
        /// window, then the text search, and finally hands the result to Sorting.Order. The time
        /// cutoff is measured from the read time in `last`, not from the current clock. Example:
        /// with a 24-hour range and a read at 12:00, an entry that started 10:00 the previous day
        /// (26 hours earlier) is dropped unless it is still InUse. Entries without a start time
        /// always pass the time check, so they appear only when the checkbox is off.
        /// </summary>
        private IEnumerable<AccessEntry> Filtered()
        {
            if (last == null) return new AccessEntry[0];
            IEnumerable<AccessEntry> q = last.Entries;
            if (chkOnlyUsed.Checked) q = q.Where(delegate(AccessEntry e) { return e.StartUtc != null; });
            DateTime cut = last.NowUtc.AddHours(-rangeHours);
            q = q.Where(delegate(AccessEntry e)
            {
                return e.StartUtc == null || e.StartUtc.Value >= cut || e.InUse;
            });
            string f = txtFilter.Text.Trim();
            if (f.Length > 0)
            {
                q = q.Where(delegate(AccessEntry e)
                {
                    // The text matches name, path, key or capability label as a case-insensitive
                    // substring, using current-culture rules.
                    return e.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || e.Path.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || e.Key.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || e.CapabilityLabel.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0;
                });
            }
            return Sorting.Order(q);
        }

        /// <summary>
        /// Rebuilds every list item from Filtered(), restores the earlier selection if that entry
        /// is still present, and then updates the empty-state label, the status line, the chips and
        /// the banner.
        /// </summary>
        private void Fill()
        {
            if (last == null) return;
            // The selection is remembered by capability, hive and key, because every item is
            // recreated below.
            AccessEntry sel = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as AccessEntry : null;
            ListViewItem keep = null;
            list.BeginUpdate();
            list.Items.Clear();
            int n = 0;
            foreach (AccessEntry e in Filtered())
            {
                ListViewItem item = new ListViewItem(e.CapabilityLabel);
                // The prefix is chosen in this order: a recent open access gives "possibly active
                // now", an older entry still marked in use gives "end not logged", an entry with
                // no start time gives "permission only", and anything else gives "access ended".
                item.SubItems.Add((RecentOpen(e) ? "● Möglicherweise aktiv JETZT · " : e.InUse ? "◆ Ende nicht protokolliert · " : e.StartUtc == null ? "○ Berechtigung, kein Zugriff aufgezeichnet · " : "○ Berechtigung, Zugriff beendet · ") + e.Name);
                string startText = Consent.Stamp(e.StartUtc);
                // The relative age is measured against the read time, so it does not advance until
                // the next Reload.
                if (e.StartUtc != null) startText += " (" + Consent.Ago(e.StartUtc.Value, last.NowUtc) + ")";
                item.SubItems.Add(startText);
                // Shows the formatted duration when one is known. An in-use entry without a
                // duration shows "Ende fehlt", and any other entry shows a blank cell.
                item.SubItems.Add(e.Duration != null ? Consent.Dur(e.Duration.Value) : (e.InUse ? "Ende fehlt" : ""));
                item.SubItems.Add(e.Permission);
                item.SubItems.Add(e.Packaged ? "Store-App" : "Programm");
                item.SubItems.Add(e.Short);
                item.Tag = e;
                // The three-way colour rule here matches the one DrawAccessSubItem uses for the
                // program column.
                item.ForeColor = RecentOpen(e) ? Theme.Danger : e.InUse ? Theme.Warning : Theme.Muted;
                list.Items.Add(item);
                n++;
                if (sel != null && e.Capability == sel.Capability && e.Source == sel.Source && e.Key == sel.Key) keep = item;
            }
            list.EndUpdate();
            // If the earlier selection is no longer listed, the detail pane is cleared. Otherwise,
            // selecting the kept item lets ShowDetail refill the pane.
            if (keep != null) keep.Selected = true; else detail.Text = "";
            string rangeText = rangeHours == 24 ? "letzten 24 Stunden" : rangeHours == 168 ? "letzten 7 Tagen" : "letzten 30 Tagen";
            lblEmpty.ForeColor = Theme.Success;
            lblEmpty.Text = n == 0 ? "Keine Zugriffe in den " + rangeText + " ✓" : "";
            lblEmpty.Visible = n == 0;
            // The list and the empty-state label swap visibility so that exactly one of them fills
            // the centre area.
            list.Visible = n > 0;
            string note = Consent.StateLine(last);
            // Only the first warning is quoted, together with the total warning count. The
            // Consent.StateLine note is appended only when it is not empty.
            status.Text = n + " Einträge angezeigt (gelesen " + last.NowUtc.ToLocalTime().ToString("HH:mm:ss") + ")."
                + (last.Warnings.Count > 0 ? " " + last.Warnings.Count + " Hinweis(e): " + last.Warnings[0] : "")
                + (note.Length > 0 ? " " + note : "");
            FillChips();
            UpdateShield();
        }

        /// <summary>
        /// True only for an in-use entry whose start lies between 0 and 15 minutes, inclusive,
        /// before the read time. Example: with a read at 12:00, a start at 11:50 gives true, 11:40
        /// gives false, and 12:01 gives a negative age and so false.
        /// </summary>
        private bool RecentOpen(AccessEntry entry)
        {
            if (!entry.InUse || entry.StartUtc == null || last == null) return false;
            TimeSpan age = last.NowUtc - entry.StartUtc.Value;
            return age >= TimeSpan.Zero && age <= TimeSpan.FromMinutes(15);
        }

        private void FillChips()
        {
            // The controls are copied to a list first because removing items while enumerating
            // chips.Controls would change that collection. Each removed chip is disposed.
            foreach (Control old in chips.Controls.Cast<Control>().ToList()) { chips.Controls.Remove(old); old.Dispose(); }
            if (last == null) return;
            // One bold font is created on first use and then reused for every chip count.
            if (chipBold == null) chipBold = new Font(Theme.Body, FontStyle.Bold);
            DateTime cut = last.NowUtc.AddHours(-rangeHours);
            Action<string, string> add = delegate(string icon, string cap)
            {
                // The count is taken over all read entries, not Filtered(), so the text filter and
                // the checkbox have no effect. Only entries with a start inside the window are
                // counted, and in-use entries get no exception here. Example: with a 24-hour
                // range, microphone starts 2 and 30 hours ago give a count of 1.
                int n = last.Entries.Count(delegate(AccessEntry e) { return e.Capability == cap && e.StartUtc != null && e.StartUtc.Value >= cut; });
                Panel p = new Panel { Height = 26, Width = 210, BackColor = Theme.Surface2, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(8, 4, 8, 4) };
                Label l1 = new Label { AutoSize = true, Text = icon + "  " + Caps.Label(cap) + ": ", ForeColor = Theme.Text };
                Label l2 = new Label { AutoSize = true, Text = n.ToString(), ForeColor = n > 0 ? Theme.Accent : Theme.Muted, Font = chipBold };
                FlowLayoutPanel fl = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                fl.Controls.Add(l1);
                fl.Controls.Add(l2);
                p.Controls.Add(fl);
                chips.Controls.Add(p);
            };
            add("🎤", "microphone");
            add("📷", "webcam");
            add("📍", "location");
        }

        /// <summary>
        /// Paints each cell with alternating row backgrounds by item index. The last-access column
        /// is muted, the duration column uses the accent colour, and the program column is red,
        /// orange or muted according to RecentOpen and InUse. Every other column uses the normal
        /// text colour.
        /// </summary>
        private void DrawAccessSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            using (SolidBrush background = new SolidBrush(e.ItemIndex % 2 == 0 ? Theme.Surface : Theme.Surface2)) e.Graphics.FillRectangle(background, e.Bounds);
            Color color = Theme.Text;
            if (e.ColumnIndex == 2) color = Theme.Muted;
            else if (e.ColumnIndex == 3) color = Theme.Accent;
            else if (e.ColumnIndex == 1)
            {
                // The cast relies on Fill setting every item's Tag to its AccessEntry.
                AccessEntry entry = (AccessEntry)e.Item.Tag;
                color = RecentOpen(entry) ? Theme.Danger : entry.InUse ? Theme.Warning : Theme.Muted;
            }
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, list.Font, e.Bounds, color, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void UpdateShield()
        {
            // Banner: "aktiv" nur, wenn ein Zugriff ohne protokolliertes Ende
            // innerhalb der letzten 15 Min. begonnen hat. Entscheidung ueber ALLE
            // Zugriffe, damit die Warnung nicht im Zeitraum-Filter untergeht.
            List<AccessEntry> inUse = (last == null ? new AccessEntry[0] : last.Entries).Where(delegate(AccessEntry e) { return e.InUse; }).ToList();
            if (inUse.Count == 0) inUse = Filtered().Where(delegate(AccessEntry e) { return e.InUse; }).ToList();
            // The banner has four levels in this order: any recent open access gives red, naming
            // the first one; any other in-use entry gives yellow; any filtered entry at all gives
            // yellow; and nothing gives green.
            List<AccessEntry> live = inUse.Where(RecentOpen).ToList();
            if (live.Count > 0)
            {
                shield.BackColor = Theme.Tint(Theme.Surface, Theme.Danger, 12);
                lblShield.ForeColor = Theme.Danger;
                lblShield.Text = "Möglicherweise aktiv JETZT laut Windows-Protokoll – " + live[0].Name
                    + (live[0].CapabilityLabel.Length > 0 ? " (" + live[0].CapabilityLabel + ")" : "");
            }
            else if (inUse.Count > 0)
            {
                shield.BackColor = Theme.Tint(Theme.Surface, Theme.Warning, 12);
                lblShield.ForeColor = Theme.Warning;
                lblShield.Text = "Älterer Eintrag ohne protokolliertes Ende – aktuelle Nutzung unbestätigt";
            }
            else if (Filtered().Any())
            {
                shield.BackColor = Theme.Tint(Theme.Surface, Theme.Warning, 12);
                lblShield.ForeColor = Theme.Warning;
                lblShield.Text = "Zugriffe im Zeitraum – kein offenes Zugriffsende protokolliert";
            }
            else
            {
                shield.BackColor = Theme.Tint(Theme.Surface, Theme.Success, 12);
                lblShield.ForeColor = Theme.Success;
                lblShield.Text = "Keine offenen Zugriffe im Windows-Protokoll";
            }
            // The keys combine name and capability and are compared case-insensitively, so one app
            // open on both microphone and camera yields two keys.
            HashSet<string> nowInUse = new HashSet<string>(live.Select(delegate(AccessEntry e)
            {
                return e.Name + "\t" + e.Capability;
            }), StringComparer.OrdinalIgnoreCase);
            if (prevInUse != null)
            {
                // Example: if the previous set held Foo with microphone and the current set holds
                // Foo with microphone plus Bar with webcam and Bar with microphone, then Distinct
                // on the name part leaves just Bar, and the balloon shows "Bar". If two names
                // appeared, it would show the first followed by "(+1 weitere)".
                List<string> appeared = nowInUse.Where(delegate(string x) { return !prevInUse.Contains(x); }).Select(delegate(string x) { return x.Split('\t')[0]; }).Distinct().ToList();
                if (appeared.Count > 0)
                {
                    tray.ShowBalloonTip(4000, "DW Wer hört zu", "Neuer Eintrag ohne protokolliertes Ende: " + appeared[0]
                        + (appeared.Count > 1 ? " (+" + (appeared.Count - 1) + " weitere)" : ""), ToolTipIcon.Warning);
                }
            }
            // The set is replaced on every call. An app that leaves the 15-minute window and later
            // opens again is therefore reported again.
            prevInUse = nowInUse;
        }

        /// <summary>
        /// Undoes what OnClosing does when it hides the window: it shows the form, puts it back in
        /// the taskbar, restores its window state and activates it.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // A user close (title-bar button, Alt+F4 or Esc) only hides the window while not
            // exiting. Any other close reason, or a tray exit, falls through to stop the timer and
            // remove the tray icon.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                return;
            }
            autoTimer.Enabled = false;
            autoTimer.Stop();
            tray.Visible = false;
            tray.Dispose();
        }

        private void ShowDetail()
        {
            // With no selection the detail pane is cleared. An item without an AccessEntry tag
            // leaves the pane unchanged.
            if (list.SelectedItems.Count == 0) { detail.Text = ""; return; }
            AccessEntry e = list.SelectedItems[0].Tag as AccessEntry;
            if (e == null) return;
            // Packaged apps show their key as the package, other programs show their path, and
            // both are followed by the entry's hint text.
            detail.Text = e.Name + " - " + e.CapabilityLabel + "\r\n"
                + (e.Packaged ? "Paket: " + e.Key : "Pfad: " + e.Path) + "\r\n\r\n" + e.Hint;
        }

        private void ShowHelp()
        {
            // The help dialog is modal and is disposed when it closes.
            using (TextDialog d = new TextDialog("DW Wer hört zu - Hilfe", @"DW Wer hört zu - Nutzung

WAS DAS PROGRAMM ZEIGT
- Windows führt selbst Buch, welche Programme zuletzt auf Mikrofon, Kamera, Standort und weitere Berechtigungen zugegriffen haben. Das Programm liest dieses Protokoll (Registrierung, ConsentStore) und zeigt es als Liste. Es ändert nichts und überwacht nichts.

BEDIENUNG
- Beim Start wird die Liste für Mikrofon, Kamera und Standort gelesen, neueste Zugriffe zuerst.
- Oben die Berechtigung wählen (alle drei, einzeln oder 'Alle'). 'Aktualisieren' liest neu.
- Die Liste zeigt je Programm: Berechtigung, Programm, letzten Zugriff, Dauer, das eingestellte Recht (Erlaubt/Verboten) und die Art (Programm oder Store-App).
- Eine Zeile anklicken: unten steht die Erklärung in Klartext, der Pfad und der Zeitpunkt.
- Filter: Suchtext und 'Nur Einträge mit Zugriff' (ohne Haken erscheinen auch Programme, bei denen Windows keinen Zugriff aufgezeichnet hat).
- 'Windows-Einstellungen öffnen' öffnet die passende Datenschutzseite, zum Beispiel ms-settings:privacy-microphone. Dort können Sie Rechte entziehen. Das Programm selbst entzieht keine Rechte.
- 'CSV speichern ...' schreibt die angezeigte Liste (Semikolon, UTF-8) für Excel. Sie enthält Programmpfade; vor dem Weitergeben prüfen.

WICHTIGE HINWEISE
- Windows protokolliert nicht alle Zugriffe. Ein leerer Eintrag ist kein Beweis, dass nichts zugegriffen hat.
- Je Programm speichert Windows nur den letzten Zugriff. Ein Eintrag bedeutet nicht, dass etwas Unerlaubtes passiert ist; viele Programme greifen zu Recht zu.
- Ist das Ende eines Zugriffs nicht gespeichert, nutzt das Programm es entweder gerade oder hat sich nicht ordnungsgemäß beendet.

KOMMANDOZEILE
  GarsaDex.exe --liste [mikrofon|kamera|standort|alle] [--csv <Datei>]
  GarsaDex.exe --help
  GarsaDex.exe --version
Die Kommandozeile liest nur und ändert nichts.

DATENSCHUTZ
- Nur lesende Registry-Zugriffe. Keine Netzwerkverbindung, keine Telemetrie, keine Werbung, keine Konten.

Lizenz: MIT. Keine Gewährleistung.
Kontakt: https://kontakt.example/"))
            {
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// The capability comes from the selected row if there is one. Otherwise it comes from the
        /// combo, but only when that selects exactly one capability. The main set and "all" both
        /// leave it null, and the null is passed to Caps.SettingsUri.
        /// </summary>
        private void OpenSettings()
        {
            string cap = null;
            if (list.SelectedItems.Count > 0)
            {
                AccessEntry entry = list.SelectedItems[0].Tag as AccessEntry;
                if (entry != null) cap = entry.Capability;
            }
            if (cap == null)
            {
                string[] sel = SelectedCaps();
                if (sel != null && sel.Length == 1) cap = sel[0];
            }
            string uri = Caps.SettingsUri(cap);
            try
            {
                // UseShellExecute lets the shell resolve the settings URI instead of treating it
                // as an executable path.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Die Einstellungen konnten nicht geöffnet werden (" + uri + "): " + e.Message + "\r\nÖffnen Sie manuell: Windows-Einstellungen > Datenschutz und Sicherheit.", "Einstellungen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Changes no permission itself. After the Yes confirmation it logs the request and hands
        /// off to OpenSettings; declining writes no log line.
        /// </summary>
        private void RevokeAccess()
        {
            AccessEntry entry = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as AccessEntry : null;
            if (entry == null) { status.Text = "Bitte zuerst einen Eintrag auswählen."; return; }
            if (MessageBox.Show(this, "Windows verwaltet diese Berechtigung. Die Einstellungen für " + entry.CapabilityLabel + " öffnen? Den Zugriff widerrufen Sie dort selbst; dieses Programm ändert keine Windows-Rechte.", "Zugriff widerrufen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            WriteActionLog("Einstellungen für " + entry.Capability + " angefordert");
            OpenSettings();
        }

        /// <summary>
        /// Refuses packaged entries and entries with an empty or relative path. It then gathers
        /// every running process whose main module's full path equals the entry's path, ignoring
        /// case, asks for confirmation listing their IDs, and ends each one. Processes whose module
        /// cannot be read are skipped and disposed.
        /// </summary>
        private void EndSelectedProcess()
        {
            AccessEntry entry = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as AccessEntry : null;
            if (entry == null) { status.Text = "Bitte zuerst einen Eintrag auswählen."; return; }
            if (entry.Packaged || string.IsNullOrWhiteSpace(entry.Path) || !System.IO.Path.IsPathRooted(entry.Path))
            {
                status.Text = "Dieser Eintrag hat keinen eindeutig zuordenbaren Programmpfad. Kein Prozess wurde beendet.";
                return;
            }
            List<Process> found = new List<Process>();
            try
            {
                foreach (Process candidate in Process.GetProcesses())
                {
                    try
                    {
                        if (string.Equals(System.IO.Path.GetFullPath(candidate.MainModule.FileName), System.IO.Path.GetFullPath(entry.Path), StringComparison.OrdinalIgnoreCase)) found.Add(candidate);
                        else candidate.Dispose();
                    }
                    catch { candidate.Dispose(); }
                }
                // An early return here or on a declined confirmation still passes through the
                // finally block, which disposes the gathered processes.
                if (found.Count == 0) { status.Text = "Kein laufender Prozess mit genau diesem Programmpfad erkannt."; return; }
                string ids = string.Join(", ", found.Select(delegate(Process p) { return p.Id.ToString(); }).ToArray());
                if (MessageBox.Show(this, entry.Name + " beenden? Erkannte Prozess-IDs: " + ids + ". Nicht gespeicherte Arbeit kann verloren gehen.", "App beenden", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                WriteActionLog("Prozessende bestätigt: " + entry.Name + " PID " + ids);
                foreach (Process process in found)
                {
                    try
                    {
                        // The main window is asked to close first. If that request fails, for
                        // example because there is no main window, or the process has not exited
                        // within 2 seconds, it is killed. Errors are logged per process ID by
                        // exception type only.
                        if (!process.CloseMainWindow() || !process.WaitForExit(2000)) process.Kill();
                        WriteActionLog("Prozessende ausgeführt: PID " + process.Id);
                    }
                    catch (Exception exception) { WriteActionLog("Prozessende fehlgeschlagen: PID " + process.Id + " " + exception.GetType().Name); }
                }
                status.Text = "Beenden angefordert. Zugriff und Prozessstatus werden neu geprüft.";
                // Reload re-reads the records, and its Fill replaces the status text set just
                // above.
                Reload();
            }
            finally
            {
                foreach (Process process in found) process.Dispose();
            }
        }

        /// <summary>
        /// Appends one line, stamped with local time, to a text file in the user's local
        /// application data folder, creating the folder if needed. A failure is shown in the status
        /// line and never propagates to the caller.
        /// </summary>
        private void WriteActionLog(string message)
        {
            try
            {
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaZo-Ware", "WerHoertZu");
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.AppendAllText(System.IO.Path.Combine(folder, "aktionen.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception exception) { status.Text = "Aktionsprotokoll konnte nicht geschrieben werden: " + exception.Message; }
        }

        /// <summary>
        /// Exports Filtered(), meaning the same filtered and sorted entries as the list rather than
        /// every read entry. Cancelling the dialog does nothing, and a failure from Csv.Save is
        /// shown in an error box.
        /// </summary>
        private void SaveCsv()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "CSV (*.csv)|*.csv";
                dlg.FileName = "wer-hoert-zu-ergebnis.csv";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Csv.Save(dlg.FileName, Filtered());
                    status.Text = "Gespeichert: " + dlg.FileName + " (enthält Programmnamen und -pfade; vor dem Weitergeben prüfen).";
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, e.Message, "Speichern fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
