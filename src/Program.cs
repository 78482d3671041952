/*
 * Reads the current user's and the machine's permission logs from the registry and either shows
 * them in a window or prints them to the console. Main parses the arguments and decides between
 * help, version, the console list and the window. For the list, ReadNow opens both stores, passes
 * them to Consent.Read and always disposes them afterwards. The result is filtered, sorted and
 * printed, and it can also be saved as CSV. The exit code is 0 on success, 1 on an exception and 2
 * on bad options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarsaDex
{
    /// <summary>Einstiegspunkt. Ohne Argumente startet die Oberfläche; mit --liste gibt die Zugriffe auf die Konsole aus.</summary>
    static class Program
    {
        private const string VersionText = "DW Wer hört zu 1.2.3";

        private const string HelpText = VersionText + " - zeigt, welche Programme zuletzt Mikrofon, Kamera oder Standort genutzt haben\r\n\r\n" +
            "Aufruf:\r\n" +
            "  GarsaDex.exe                                        Oberfläche starten\r\n" +
            "  GarsaDex.exe --liste [mikrofon|kamera|standort|alle] [--csv <Datei>]\r\n" +
            "  GarsaDex.exe --help | --version\r\n\r\n" +
            "--liste gibt die Zugriffe aus (ohne Angabe: Mikrofon, Kamera und Standort; 'alle': alle Berechtigungsarten).\r\n" +
            "--csv speichert zusätzlich eine CSV-Datei. Es werden nur Einträge mit aufgezeichnetem Zugriff ausgegeben.\r\n" +
            "Das Programm liest nur das Protokoll von Windows und ändert nichts. Windows protokolliert nicht alle Zugriffe.\r\n" +
            "Rückgabewert: 0 = gelesen, 1 = Fehler, 2 = falsche Optionen.";

        // Das Programm ist eine Windowsanwendung; damit Konsolenausgabe (--liste, --help, --version) im Terminal
        // erscheint, wird sie der Konsole des aufrufenden Prozesses zugewiesen.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        private static void Out(string text)
        {
            // The return value is ignored, so the attach is simply tried again before every line
            // and printing proceeds either way.
            AttachConsole(-1);
            Console.WriteLine(text);
        }

        /// <summary>Liest das Berechtigungsprotokoll einmalig ein.</summary>
        public static ReadResult ReadNow(IEnumerable<string> caps)
        {
            // Collects warnings raised while opening both stores, so they can be reported even
            // when a store could not be opened.
            var warnings = new List<string>();
            var cuStore = RegKeyReader.OpenConsentStore(RegistryHive.CurrentUser, warnings);
            var lmStore = RegKeyReader.OpenConsentStore(RegistryHive.LocalMachine, warnings);
            try
            {
                var result = Consent.Read(cuStore, lmStore, caps, DateTime.UtcNow);
                // Puts the store-opening warnings ahead of the warnings produced by Consent.Read.
                result.Warnings.InsertRange(0, warnings);
                return result;
            }
            finally
            {
                cuStore?.Dispose();
                lmStore?.Dispose();
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Only the first argument is lowercased here, so the options match regardless of
                // case.
                string first = args[0].ToLowerInvariant();
                if (first == "--help" || first == "-h" || first == "-?" || first == "/?") { Out(HelpText); return 0; }
                if (first == "--version") { Out(VersionText); return 0; }
                if (first == "--liste")
                {
                    string csv = null;
                    // Later arguments overwrite earlier ones, so "--liste kamera alle" ends with
                    // null, which means all permission kinds.
                    IEnumerable<string> caps = Caps.Main;
                    for (int i = 1; i < args.Length; i++)
                    {
                        string a = args[i].ToLowerInvariant();
                        // The file name keeps its original case because it is taken from args
                        // before lowercasing. A trailing "--csv" with no name falls through to the
                        // checks below.
                        if (a == "--csv" && i + 1 < args.Length) csv = args[++i];
                        else if (a == "alle") caps = null;
                        else if (Caps.FromCli(a) != null) caps = new[] { Caps.FromCli(a) };
                        else { Out("Unbekannte Option: " + args[i]); return 2; }
                    }
                    try
                    {
                        var read = ReadNow(caps);
                        // Entries without a recorded start time are dropped, and the CSV file
                        // receives this same filtered and sorted list.
                        var result = Sorting.Order(read.Entries.Where(e => e.StartUtc.HasValue)).ToList();
                        foreach (var e in result)
                            Out(e.CapabilityLabel + " | " + e.Name + " | " + Consent.Stamp(e.StartUtc) + " | " + e.Short + (e.Permission.Length > 0 ? " | " + e.Permission : ""));
                        string state = Consent.StateLine(read);
                        // An empty state line is not printed.
                        if (state.Length > 0) Out("HINWEIS | " + state);
                        foreach (string warning in read.Warnings)
                            Out("HINWEIS | " + warning);

                        // The count covers only the filtered entries, not everything that was
                        // read.
                        Out(result.Count + " Einträge mit aufgezeichnetem Zugriff. Windows protokolliert nicht alle Zugriffe.");
                        if (csv != null) { Csv.Save(csv, result); Out("Gespeichert: " + csv); }
                        return 0;
                    }
                    catch (Exception ex) { Out("Fehler: " + ex.Message); return 1; }
                }
                // Jede nicht erkannte Option meldet sich auf der Konsole und liefert 2, statt eine Oberfläche
                // zu öffnen; die Hilfe wird mit ausgegeben.
                Out("Unbekannte Option: " + args[0] + "\n\n" + HelpText);
                return 2;
            }

            // Reached only without arguments. Main returns 0 once the window closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
