/*
 * Drives the real main window on an STA thread and reads its private controls by reflection. It
 * covers loading on start, choosing a permission, reading again, the text and range filters, the
 * detail box, hiding to the tray, the short report, and the revoke and end buttons. Tests write
 * tagged registry entries with Recorded before or while the window runs. WithWindow closes the
 * window through the tray's Beenden item unless the body has already disposed it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GarsaDex.Tests
{
    // Jobs 6-11 and 13-17 where no modal dialog blocks: the real MainForm on Xvfb.
    public class WindowTests
    {
        /// <summary>
        /// Reads a private instance field of MainForm by name; for a field name that does not
        /// exist, GetField returns null and the call throws here.
        /// </summary>
        static T Get<T>(MainForm f, string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }

        /// <summary>
        /// Ten rounds of DoEvents with a short sleep let queued messages, such as selection changes
        /// and hiding, be handled before the next assertion.
        /// </summary>
        static void Pump() { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); } }

        /// <summary>
        /// Each list item carries its AccessEntry in Tag, and the names come back in display order.
        /// </summary>
        static string[] Names(MainForm f) { return Get<ListView>(f, "list").Items.Cast<ListViewItem>().Select(i => ((AccessEntry)i.Tag).Name).ToArray(); }

        /// <summary>
        /// Single throws unless the tray menu holds exactly one item with this text.
        /// </summary>
        static MenuItem TrayItem(MainForm f, string text) { return Get<NotifyIcon>(f, "tray").ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text); }

        // Shows the window on its own STA thread as Program.Main does, runs the body, then ends it through the tray.
        static void WithWindow(Action<MainForm> body)
        {
            // An exception on the window thread is stored and rethrown on the test thread with its
            // original stack, so xUnit reports it as the test's failure.
            Exception error = null;
            var t = new Thread(() =>
            {
                MainForm f = new MainForm();
                try { f.Show(); Pump(); body(f); }
                catch (Exception ex) { error = ex; }
                finally { if (!f.IsDisposed) { TrayItem(f, "Beenden").PerformClick(); Pump(); } }
            });
            // Windows Forms and the clipboard need a single-threaded apartment; Join blocks the
            // test until the thread has finished.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        [Fact]
        public void Start_FillsListShieldChipsAndStatus()
        {
            using (var rec = new Recorded())
            {
                string open = rec.Program("microphone", "rec.exe", "Allow", 3, null);
                WithWindow(f =>
                {
                    // Theme.Apply has set the form background, which holds only while high
                    // contrast is off.
                    Assert.Equal(Theme.Surface, f.BackColor);
                    Assert.Contains(open, Names(f));
                    // rec.exe started 3 minutes ago and has no stop, which the shield label
                    // reports as possibly active now.
                    Assert.StartsWith("Möglicherweise aktiv JETZT laut Windows-Protokoll", Get<Label>(f, "lblShield").Text);
                    Assert.Equal(3, Get<FlowLayoutPanel>(f, "chips").Controls.Count);
                    Assert.Matches("^(Erfolg|Teilweise): " + Names(f).Length + " Einträge angezeigt", Get<Label>(f, "status").Text);
                });
            }
        }

        [Fact]
        public void PermissionCombo_ReadsAgainForTheChoice()
        {
            using (var rec = new Recorded())
            {
                string mic = rec.Program("microphone", "rec.exe", "Allow", 5, 2);
                string cam = rec.Program("webcam", "cam.exe", "Allow", 6, 2);
                string other = rec.Program("contacts", "book.exe", "Allow", 7, 2);
                WithWindow(f =>
                {
                    // Changing the permission choice reads again at once, since the assertions
                    // follow without pumping. Index 2 shows camera entries without microphone
                    // ones, and index 4 includes contacts.
                    ComboBox combo = Get<ComboBox>(f, "cmbCap");
                    Assert.Contains(mic, Names(f));
                    Assert.DoesNotContain(other, Names(f));
                    combo.SelectedIndex = 2;
                    Assert.Contains(cam, Names(f));
                    Assert.DoesNotContain(mic, Names(f));
                    combo.SelectedIndex = 4;
                    Assert.Contains(other, Names(f));
                });
            }
        }

        [Fact]
        public void ReadingAgain_ByButtonF5AndTray_ShowsNewEntries()
        {
            using (var rec = new Recorded())
            {
                WithWindow(f =>
                {
                    // Entries written after the window opened appear only after a new read,
                    // triggered here by the button, by F5 through OnKeyDown, and by the tray item.
                    string first = rec.Program("microphone", "one.exe", "Allow", 5, 2);
                    Get<Button>(f, "btnRefresh").PerformClick();
                    Assert.Contains(first, Names(f));
                    string second = rec.Program("microphone", "two.exe", "Allow", 5, 2);
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { new KeyEventArgs(Keys.F5) });
                    Assert.Contains(second, Names(f));
                    string third = rec.Program("microphone", "three.exe", "Allow", 5, 2);
                    TrayItem(f, "Jetzt prüfen").PerformClick();
                    Assert.Contains(third, Names(f));
                });
            }
        }

        [Fact]
        public void Filters_TextOnlyUsedAndRange()
        {
            using (var rec = new Recorded())
            {
                string fresh = rec.Program("microphone", "fresh.exe", "Allow", 5, 2);
                // older.exe started three days ago and ran for 5 minutes; never.exe has no times.
                string older = rec.Program("microphone", "older.exe", "Allow", 3 * 24 * 60, 3 * 24 * 60 - 5);
                string never = rec.Program("microphone", "never.exe", "Allow", null, null);
                WithWindow(f =>
                {
                    // Filtering by the tag hides all unrelated entries, and with chkOnlyUsed
                    // checked never.exe is hidden too.
                    Get<TextBox>(f, "txtFilter").Text = rec.Tag;
                    Assert.Equal(new[] { fresh, older }, Names(f));
                    Get<TextBox>(f, "txtFilter").Text = "fresh";
                    Assert.DoesNotContain(older, Names(f));
                    Get<TextBox>(f, "txtFilter").Text = rec.Tag;
                    Get<CheckBox>(f, "chkOnlyUsed").Checked = false;
                    Assert.Equal(new[] { fresh, older, never }, Names(f));
                    // Unused entries are listed last. btn24 drops older.exe but keeps never.exe,
                    // and btn30 brings older.exe back.
                    Get<Button>(f, "btn24").PerformClick();
                    Assert.Equal(new[] { fresh, never }, Names(f));
                    Get<Button>(f, "btn30").PerformClick();
                    Assert.Contains(older, Names(f));
                });
            }
        }

        [Fact]
        public void SelectingARow_ShowsNamePathAndHint()
        {
            using (var rec = new Recorded())
            {
                string name = rec.Program("webcam", "cam.exe", "Allow", 5, 2);
                WithWindow(f =>
                {
                    Get<ListView>(f, "list").Items.Cast<ListViewItem>().Single(i => ((AccessEntry)i.Tag).Name == name).Selected = true;
                    Pump();
                    string detail = Get<TextBox>(f, "detail").Text;
                    // The detail box holds name and permission, the lower-case path and the start,
                    // separated by CRLF, and cannot be edited.
                    Assert.StartsWith(name + " - Kamera\r\nPfad: c:\\test\\" + name + "\r\n\r\nLetzter aufgezeichneter Zugriff auf Kamera begann vor 5 min", detail);
                    Assert.True(Get<TextBox>(f, "detail").ReadOnly);
                    // A new read keeps the chosen row, also beside another program of the same name.
                    string dup = rec.Tag + "dup.exe";
                    // Two programs share a file name in different folders. The one under A started
                    // later, so it is listed first and gets selected. After reading again, the
                    // selected row must still be the one with the A path.
                    rec.Key("webcam", @"NonPackaged\C:#A#" + dup, "Allow", 3, 2).Dispose();
                    rec.Key("webcam", @"NonPackaged\C:#B#" + dup, "Allow", 4, 3).Dispose();
                    Get<Button>(f, "btnRefresh").PerformClick();
                    ListView list = Get<ListView>(f, "list");
                    list.Items.Cast<ListViewItem>().First(i => ((AccessEntry)i.Tag).Name == dup).Selected = true;
                    Get<Button>(f, "btnRefresh").PerformClick();
                    Assert.Equal("c:\\a\\" + dup, ((AccessEntry)list.SelectedItems[0].Tag).Path);
                });
            }
        }

        [Fact]
        public void Escape_HidesToTray_AnzeigenShows_BeendenEnds()
        {
            WithWindow(f =>
            {
                // Escape hides the window without disposing it. Anzeigen shows it again, and
                // Beenden disposes it, so WithWindow skips its own close.
                typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { Keys.Escape });
                Pump();
                Assert.False(f.Visible);
                Assert.False(f.IsDisposed);
                TrayItem(f, "Anzeigen").PerformClick();
                Assert.True(f.Visible);
                TrayItem(f, "Beenden").PerformClick();
                Pump();
                Assert.True(f.IsDisposed);
            });
        }

        [Fact]
        public void Kurzbericht_CountsPerPermissionWithoutNamesOrPaths()
        {
            using (var rec = new Recorded())
            {
                // Two microphone entries, one of them without a stop, and one packaged camera
                // entry; the tag filter keeps the counts to these three.
                rec.Program("microphone", "rec.exe", "Allow", 5, 2);
                rec.Program("microphone", "talk.exe", "Allow", 4, null);
                rec.Key("webcam", "Contoso." + rec.Tag + "_8wekyb3d8bbwe", "Allow", 6, 2).Dispose();
                WithWindow(f =>
                {
                    Get<TextBox>(f, "txtFilter").Text = rec.Tag;
                    Get<Button>(f, "btnSummary").PerformClick();
                    // The report goes to the clipboard and must carry counts per permission but
                    // neither the tag nor any path.
                    string text = Clipboard.GetText();
                    Assert.Contains("Mikrofon: 2 Einträge, davon 1 ohne gespeichertes Ende", text);
                    Assert.Contains("Kamera: 1 Einträge, davon 0 ohne gespeichertes Ende", text);
                    Assert.DoesNotContain(rec.Tag, text);
                    Assert.DoesNotContain("c:\\", text);
                    Assert.Equal("Erfolg: Kurzbericht ohne Namen und Pfade kopiert.", Get<Label>(f, "status").Text);
                });
            }
        }

        [Fact]
        public void RevokeAndEnd_AreEnabledAfterARead_AndCheckTheSelection()
        {
            using (var rec = new Recorded())
            {
                rec.Key("webcam", "Contoso." + rec.Tag + "_8wekyb3d8bbwe", "Allow", 6, 2).Dispose();
                WithWindow(f =>
                {
                    // Both buttons are enabled after the first read. With nothing selected, each
                    // one only asks for a selection. status is cleared in between, so the second
                    // message must come from end.
                    Button revoke = Get<Button>(f, "btnRevoke"), end = Get<Button>(f, "btnEnd");
                    Label status = Get<Label>(f, "status");
                    Assert.True(revoke.Enabled && end.Enabled);
                    revoke.PerformClick();
                    Assert.Equal("Bitte zuerst einen Eintrag auswählen.", status.Text);
                    status.Text = "";
                    end.PerformClick();
                    Assert.Equal("Bitte zuerst einen Eintrag auswählen.", status.Text);
                    Get<ListView>(f, "list").Items.Cast<ListViewItem>().Single(i => ((AccessEntry)i.Tag).Key.Contains(rec.Tag)).Selected = true;
                    // The selected entry is a packaged app with no program path, so ending reports
                    // that no process was ended.
                    end.PerformClick();
                    Assert.Equal("Dieser Eintrag hat keinen eindeutig zuordenbaren Programmpfad. Kein Prozess wurde beendet.", status.Text);
                });
            }
        }
    }
}
