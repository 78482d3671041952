/*
 * Runs the built program's command line through Recorded.Run and checks exit codes and printed
 * text: help, version, the --liste report with its order, filtering, hint and count, the CSV
 * export, and unknown options. Tests that need data create tagged consent entries with Recorded,
 * which removes them again on dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GarsaDex.Tests
{
    // Jobs 1-5: the command line, through the built GarsaDex.exe under mono.
    public class CommandLineTests
    {
        /// <summary>
        /// Splits on line feeds, drops empty lines and trims a trailing carriage return, so LF and
        /// CRLF output compare the same.
        /// </summary>
        static string[] Lines(string output) { return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray(); }
        /// <summary>
        /// Entry rows are the lines with the " | " separator; the HINWEIS line uses the same
        /// separator and is excluded.
        /// </summary>
        static string[] EntryLines(string output) { return Lines(output).Where(l => l.Contains(" | ") && !l.StartsWith("HINWEIS")).ToArray(); }

        [Fact]
        public void Help_PrintsUsage()
        {
            string output;
            Assert.Equal(0, Recorded.Run(out output, "--help"));
            Assert.Contains("GarsaDex.exe --liste [mikrofon|kamera|standort|alle] [--csv <Datei>]", output);
            // /? is accepted as a help switch as well and also exits with 0.
            Assert.Equal(0, Recorded.Run(out output, "/?"));
            Assert.Contains("Rückgabewert", output);
        }

        [Fact]
        public void Version_PrintsName()
        {
            string output;
            Assert.Equal(0, Recorded.Run(out output, "--version"));
            Assert.Equal("DW Wer hört zu 1.2.3", output.Trim());
        }

        [Fact]
        public void Liste_ShowsMainPermissionsNewestFirst_WithDenyHintAndCount()
        {
            using (var rec = new Recorded())
            {
                // Start and stop are minutes ago. rec.exe started 5 and stopped 2 minutes ago, so
                // its row ends with a duration of 3 min 0 s. cam.exe has no stop. idle.exe was
                // never used, and contacts is not in the default list, so both must be absent.
                string mic = rec.Program("microphone", "rec.exe", "Allow", 5, 2);
                string cam = rec.Program("webcam", "cam.exe", "Allow", 60, null);
                string loc = rec.Program("location", "map.exe", null, 120, 110);
                string other = rec.Program("contacts", "book.exe", "Allow", 3, 1);
                string notUsed = rec.Program("microphone", "idle.exe", "Allow", null, null);
                // Denying the whole location permission must produce the HINWEIS line naming
                // Standort.
                rec.Switch("location", "Deny");
                string output;
                Assert.Equal(0, Recorded.Run(out output, "--liste"));
                string[] entries = EntryLines(output);
                int iMic = Array.FindIndex(entries, l => l.Contains(mic)), iCam = Array.FindIndex(entries, l => l.Contains(cam)), iLoc = Array.FindIndex(entries, l => l.Contains(loc));
                // Newest start comes first: 5, then 60, then 120 minutes ago.
                Assert.True(iMic >= 0 && iMic < iCam && iCam < iLoc, output);
                Assert.StartsWith("Mikrofon | " + mic + " | ", entries[iMic]);
                Assert.EndsWith("Dauer 3 min 0 s | Erlaubt", entries[iMic]);
                Assert.Contains("Ende nicht gespeichert", entries[iCam]);
                Assert.DoesNotContain(other, output);
                Assert.DoesNotContain(notUsed, output);
                Assert.Contains("HINWEIS | In Windows ist der Zugriff insgesamt ausgeschaltet für: Standort.", output);
                // The count line must match the number of entry rows printed.
                Assert.Contains(entries.Length + " Einträge mit aufgezeichnetem Zugriff. Windows protokolliert nicht alle Zugriffe.", output);
            }
        }

        [Fact]
        public void Liste_SinglePermissionAndAlle()
        {
            using (var rec = new Recorded())
            {
                string mic = rec.Program("microphone", "rec.exe", "Allow", 5, 2);
                string cam = rec.Program("webcam", "cam.exe", "Allow", 60, null);
                string other = rec.Program("contacts", "book.exe", "Allow", 3, 1);
                string output;
                // The permission name is matched regardless of case, and alle also lists
                // permissions outside the default set, such as contacts.
                Assert.Equal(0, Recorded.Run(out output, "--liste", "KAMERA"));
                Assert.Contains(cam, output);
                Assert.All(EntryLines(output), l => Assert.StartsWith("Kamera | ", l));
                Assert.Equal(0, Recorded.Run(out output, "--liste", "alle"));
                Assert.Contains("Kontakte | " + other, output);
                Assert.Contains(mic, output);
                Assert.Contains(cam, output);
            }
        }

        [Fact]
        public void Liste_Csv_WritesTheListedRows()
        {
            using (var rec = new Recorded())
            {
                string mic = rec.Program("microphone", "rec.exe", "Allow", 5, 2);
                string file = Path.Combine(Path.GetTempPath(), rec.Tag + " liste.csv");
                try
                {
                    string output;
                    // The path contains a space, and Run joins arguments with spaces, so the path
                    // is quoted here.
                    Assert.Equal(0, Recorded.Run(out output, "--liste", "--csv", "\"" + file + "\""));
                    Assert.Contains("Gespeichert: " + file, output);
                    byte[] bytes = File.ReadAllBytes(file);
                    // The file starts with a UTF-8 byte order mark, followed by one header row and
                    // one row per printed entry.
                    Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
                    string[] rows = Lines(Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
                    Assert.Equal("Berechtigung;Programm;Programmpfad oder Paket;Art;Recht;Quelle;Letzter Zugriff (Beginn);Ende;Dauer;Hinweis", rows[0]);
                    Assert.Equal(EntryLines(output).Length, rows.Length - 1);
                    // The path column is lower case and has backslashes where the key name has
                    // '#'.
                    Assert.Contains(rows, r => r.StartsWith("Mikrofon;" + mic + @";c:\test\" + mic + ";Programm;Erlaubt;Benutzer;"));
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void UnknownOption_ExitsWith2_AtStartAndAfterListe()
        {
            string output;
            // An unknown option exits with 2, both as the first argument and after a valid
            // --liste; in the second case only the message is printed.
            Assert.Equal(2, Recorded.Run(out output, "--bunt"));
            Assert.StartsWith("Unbekannte Option: --bunt", output);
            Assert.Equal(2, Recorded.Run(out output, "--liste", "mikrofon", "--laut"));
            Assert.Equal("Unbekannte Option: --laut", output.Trim());
        }
    }
}
