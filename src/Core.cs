/*
 * Reads the Windows capability consent store from HKCU and HKLM through the IRegKey abstraction
 * and turns it into AccessEntry records with German labels, texts and timestamps. Consent.Read
 * gathers capability names from both roots, then calls ReadHive per capability, first for the user
 * root and then for the machine root. ReadHive walks packaged app keys and the NonPackaged branch,
 * including group folders, and hands each app key to MakeEntry. MakeEntry uses Ft for timestamps
 * and Names for display names, then builds the hint and short texts. Csv, Sorting and the summary
 * helpers only consume the finished entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace GarsaDex
{
    /// <summary>Lesender Zugriff auf einen Registrierschlüssel (Consent.Read und MakeEntry).</summary>
    public interface IRegKey : IDisposable
    {
        string[] SubKeyNames();
        string[] ValueNames();
        object GetValue(string name);
        /// <summary>
        /// The registry-backed implementation returns null here when the subkey does not exist, so
        /// callers check for null before use.
        /// </summary>
        IRegKey Open(string sub);
    }

    /// <summary>
    /// Wraps one read-only RegistryKey and owns it; Dispose closes that key, and each Open call
    /// returns a new reader the caller must dispose separately.
    /// </summary>
    public sealed class RegKeyReader : IRegKey
    {
        /// <summary>
        /// Relative to the hive root; OpenConsentStore opens this path in either HKCU or HKLM.
        /// </summary>
        public const string ConsentPath =
            @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

        readonly RegistryKey k;
        RegKeyReader(RegistryKey key) { k = key; }

        /// <summary>null wenn der Schlüssel nicht existiert oder nicht lesbar ist.</summary>
        public static IRegKey OpenConsentStore(RegistryHive hive, List<string> warnings)
        {
            // A missing key gives null without a warning; only an exception adds a warning, so
            // callers can tell "absent" from "unreadable".
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                {
                    var key = baseKey.OpenSubKey(ConsentPath, false);
                    return key == null ? null : new RegKeyReader(key);
                }
            }
            catch (Exception ex)
            {
                // Any hive other than CurrentUser is labelled "HKLM" in the warning text.
                if (warnings != null) warnings.Add((hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM")
                    + " nicht lesbar: " + ex.Message);
                return null;
            }
        }

        public string[] SubKeyNames() { return k.GetSubKeyNames(); }
        public string[] ValueNames() { return k.GetValueNames(); }
        public object GetValue(string name) { return k.GetValue(name); }
        /// <summary>
        /// Opens read-only; null for a missing subkey instead of throwing.
        /// </summary>
        public IRegKey Open(string sub)
        {
            var s = k.OpenSubKey(sub, false);
            return s == null ? null : new RegKeyReader(s);
        }
        public void Dispose() { k.Dispose(); }
    }

    // Reine Logik (rechnerunabhaengig testbar).
    public static class Ft
    {
        /// <summary>
        /// FILETIME bounds (100 ns units since 1601) for 1990-01-01 and 2100-01-01 UTC; ToUtc
        /// rejects values outside them.
        /// </summary>
        static readonly long MinTicks = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
        static readonly long MaxTicks = new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

        /// <summary>Filetime → UTC, nur wenn plausibel (1990–2100). Sonst null.</summary>
        public static DateTime? ToUtc(object v)
        {
            // Zero, missing and unparseable values already arrive here as null, so only the range
            // check remains.
            long? t = ToLong(v);
            if (!t.HasValue || t.Value < MinTicks || t.Value > MaxTicks) return null;
            try { return DateTime.FromFileTimeUtc(t.Value); } catch { return null; }
        }
        /// <summary>
        /// Normalises the registry value kinds (QWORD as long or ulong, 8-byte binary, numeric
        /// string) to a single long, with null for anything else.
        /// </summary>
        public static long? ToLong(object v)
        {
            if (v == null) return null;
            long t;
            if (v is long) t = (long)v;
            else if (v is ulong)
            {
                ulong u = (ulong)v;
                if (u > long.MaxValue) return null;     // nicht still überlaufen
                t = (long)u;
            }
            else if (v is byte[])
            {
                byte[] b = (byte[])v;
                if (b.Length != 8) return null;              // Länge prüfen
                // Only an exactly 8-byte array is read, so shorter or longer binary values yield
                // null instead of an exception or a partial read.
                t = BitConverter.ToInt64(b, 0);
            }
            else if (v is string)
            {
                if (!long.TryParse(((string)v).Trim(), NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out t)) return null;
            }
            else return null;
            return t == 0 ? null : (long?)t;       // 0 bedeutet „kein Zeitstempel"
        }
    }

    /// <summary>
    /// Derives display names from consent-store key names: '#'-separated paths for unpackaged
    /// programs, package names for Store apps.
    /// </summary>
    public static class Names
    {
        // Paketnamen als verständliche Anzeigenamen
        static readonly Dictionary<string, string> Friendly = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            {"Microsoft.WindowsCamera", "Kamera (Windows)"},
            {"Microsoft.WindowsSoundRecorder", "Audiorecorder (Windows)"},
            {"Microsoft.Windows.Cortana", "Suche/Cortana (Windows)"},
            {"Microsoft.MicrosoftEdge.Stable", "Microsoft Edge"},
            {"MicrosoftWindows.Client.CBS", "Windows-Oberfläche (Windows)"},
            {"Microsoft.Windows.Search", "Windows-Suche"},
            {"Microsoft.People", "Kontakte (Windows)"},
            {"Microsoft.WindowsMaps", "Karten (Windows)"},
            {"microsoft.windowscommunicationsapps", "Mail und Kalender (Windows)"},
            {"Microsoft.SkypeApp", "Skype"},
            {"MSTeams", "Microsoft Teams"},
            {"Microsoft.Windows.Photos", "Fotos (Windows)"},
        };

        /// <summary>
        /// Key names store path separators as '#'; for example "C:#Tools#app.exe" becomes
        /// "C:\Tools\app.exe".
        /// </summary>
        public static string PathFromKey(string key)
        {
            if (key == null) return "";
            return key.Replace('#', '\\');
        }
        /// <summary>
        /// Trailing backslashes are trimmed first, so "C:\Tools\" gives "Tools"; a string without a
        /// backslash is returned whole.
        /// </summary>
        public static string Leaf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.TrimEnd('\\');
            int i = p.LastIndexOf('\\');
            return i >= 0 ? p.Substring(i + 1) : p;
        }
        /// <summary>
        /// Strips a final "_" suffix only when it is exactly 13 letters or digits, e.g.
        /// "Foo.Bar_abcdefghijklm" gives "Foo.Bar"; "Foo_bar" stays unchanged.
        /// </summary>
        public static string PackageName(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            int i = key.LastIndexOf('_');
            // i > 0 keeps a key that starts with "_" from becoming empty.
            if (i > 0 && key.Length - i - 1 == 13
                && key.Substring(i + 1).All(c => char.IsLetterOrDigit(c)))
                return key.Substring(0, i);
            return key;
        }
        /// <summary>
        /// Lookup ignores case; unknown names are returned unchanged.
        /// </summary>
        public static string FriendlyName(string packageName)
        { string v; return Friendly.TryGetValue(packageName, out v) ? v : packageName; }
    }

    public static class Caps
    {
        /// <summary>
        /// Case-insensitive map from capability key name to German label; capabilities missing here
        /// keep their raw name.
        /// </summary>
        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            {"microphone", "Mikrofon"}, {"webcam", "Kamera"}, {"location", "Standort"},
            {"contacts", "Kontakte"}, {"appointments", "Kalender"}, {"email", "E-Mail"},
            {"chat", "Nachrichten"}, {"phoneCall", "Telefonanrufe"}, {"phoneCallHistory", "Anrufliste"},
            {"userAccountInformation", "Kontoinformationen"}, {"radios", "Funkgeräte"},
            {"bluetooth", "Bluetooth-Geräte"}, {"bluetoothSync", "Bluetooth-Abgleich"},
            {"documentsLibrary", "Dokumente"}, {"picturesLibrary", "Bilder"}, {"videosLibrary", "Videos"},
            {"musicLibrary", "Musik"}, {"broadFileSystemAccess", "Dateisystem"}, {"activity", "Aktivitätsverlauf"},
            {"appDiagnostics", "App-Diagnose"}, {"graphicsCaptureProgrammatic", "Bildschirmaufnahme"},
            {"graphicsCaptureWithoutBorder", "Bildschirmaufnahme ohne Rahmen"},
            {"userNotificationListener", "Benachrichtigungen lesen"}, {"sensors.custom", "Sensoren"},
            {"serialCommunication", "Serielle Schnittstellen"}, {"usb", "USB-Geräte"},
            {"wifiData", "WLAN-Daten"}, {"wiFiDirect", "WLAN Direct"},
            {"humanInterfaceDevice", "Eingabegeräte (HID)"}, {"gazeInput", "Blicksteuerung"},
            {"cellularData", "Mobilfunkdaten"}, {"passkeys", "Passkeys"}, {"passkeysEnumeration", "Passkeys (Auflistung)"},
            {"systemAIModels", "KI-Modelle des Systems"}, {"userDataTasks", "Aufgaben"},
            {"humanPresence", "Anwesenheitserkennung"},
        };

        /// <summary>
        /// Only some capabilities have a dedicated settings page; SettingsUri falls back to the
        /// general privacy page for the rest.
        /// </summary>
        static readonly Dictionary<string, string> Settings = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            {"microphone", "ms-settings:privacy-microphone"}, {"webcam", "ms-settings:privacy-webcam"},
            {"location", "ms-settings:privacy-location"}, {"contacts", "ms-settings:privacy-contacts"},
            {"appointments", "ms-settings:privacy-calendar"}, {"email", "ms-settings:privacy-email"},
            {"chat", "ms-settings:privacy-messaging"}, {"phoneCall", "ms-settings:privacy-phonecalls"},
            {"phoneCallHistory", "ms-settings:privacy-callhistory"},
            {"userAccountInformation", "ms-settings:privacy-accountinfo"}, {"radios", "ms-settings:privacy-radios"},
            {"documentsLibrary", "ms-settings:privacy-documents"}, {"picturesLibrary", "ms-settings:privacy-pictures"},
            {"videosLibrary", "ms-settings:privacy-videos"},
            {"broadFileSystemAccess", "ms-settings:privacy-broadfilesystemaccess"},
            {"userNotificationListener", "ms-settings:privacy-notifications"},
            {"appDiagnostics", "ms-settings:privacy-appdiagnostics"},
        };

        // Die typischen Fälle. Die übrigen stehen in Caps.Labels.
        // Reihenfolge: Mikrofon, Kamera, Standort.
        public static readonly string[] Main = { "microphone", "webcam", "location" };

        /// <summary>
        /// Null becomes "" both for the lookup and as the returned fallback.
        /// </summary>
        public static string Label(string cap)
        { string v; return Labels.TryGetValue(cap ?? "", out v) ? v : cap ?? ""; }
        public static string SettingsUri(string cap)
        { string v; return Settings.TryGetValue(cap ?? "", out v) ? v : "ms-settings:privacy"; }

        // Kurzform für die Konsole.
        public static string FromCli(string s)
        {
            // Accepts the German and English words case-insensitively; anything else yields null
            // so the caller can reject the argument.
            switch ((s ?? "").ToLowerInvariant())
            {
                case "mikrofon": case "microphone": return "microphone";
                case "kamera": case "webcam": case "camera": return "webcam";
                case "standort": case "location": return "location";
                default: return null;
            }
        }
    }


    /// <summary>
    /// One app's record for one capability from one hive; the same program can therefore appear
    /// several times.
    /// </summary>
    public class AccessEntry
    {
        public string Capability;      // interner name
        public string CapabilityLabel; // deutsch
        public string Source;          // Benutzer oder System
        public string Key;             // Paket (packaged) bzw. Dateipfad (unpackaged)
        public string Name;            // Anzeigename
        public string Path;            // Dateipfad (leer fuer Store-Apps)
        public bool Packaged;
        public string Permission;      // Erlaubt / Verboten / ''
        public DateTime? StartUtc;
        public DateTime? StopUtc;
        /// <summary>
        /// InUse, Duration and Incomplete are set by MakeEntry so that at most one of them applies.
        /// </summary>
        public bool InUse;             // Start gesetzt, Stop fehlt
        public bool Incomplete;        // Ende vor Beginn
        public TimeSpan? Duration;     // nur, wenn Start und Ende sicher vorliegen
        public string Hint;            // ausfuehrlicher Hinweis
        public string Short;           // einzeilige Kurzform
    }

    /// <summary>
    /// Holds the top-level "Value" of a capability key from both hives; an empty string means the
    /// value was absent or not a string.
    /// </summary>
    public class CapState
    {
        public string Capability;
        public string Label;
        public string UserValue = "";
        public string MachineValue = "";
        /// <summary>
        /// Either hive set to "Deny" is enough to count the capability as switched off.
        /// </summary>
        public bool Off { get { return UserValue == "Deny" || MachineValue == "Deny"; } }
    }

    /// <summary>
    /// Filled once by Consent.Read; NowUtc is the reference time used for every relative-time text
    /// in the entries.
    /// </summary>
    public class ReadResult
    {
        public DateTime NowUtc;
        public List<AccessEntry> Entries = new List<AccessEntry>();
        public List<CapState> States = new List<CapState>();
        public List<string> Warnings = new List<string>();
        public List<string> AllCapabilities = new List<string>();
    }

    // Lesen des Registrierschlüssels
    // HKCU + HKLM, NonPackaged + Gruppen + direkte Einträge, sammelt alle Berechtigungsarten.

    public static class Consent
    {
        // caps == null: alle Berechtigungsarten
        public static ReadResult Read(IRegKey user, IRegKey machine,
                                      IEnumerable<string> caps, DateTime nowUtc)
        {
            // The time of day is passed in rather than read here, so results and texts are
            // reproducible for a given nowUtc.
            var r = new ReadResult { NowUtc = nowUtc };
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A capability existing in only one hive still appears once, because the set merges
            // names case-insensitively.
            foreach (var root in new[] { user, machine })
                if (root != null)
                    try { foreach (var n in root.SubKeyNames()) all.Add(n); }
                    catch (Exception ex) { r.Warnings.Add("Berechtigungsarten nicht lesbar: " + ex.Message); }
            // Sorted by German label, not by key name, so the list is ready for display.
            r.AllCapabilities = all.OrderBy(x => Caps.Label(x), StringComparer.CurrentCultureIgnoreCase).ToList();

            // A given caps list is used as is, so capabilities absent from both hives still get a
            // CapState with empty values.
            var list = caps == null ? r.AllCapabilities : caps.ToList();
            foreach (var cap in list)
            {
                var st = new CapState { Capability = cap, Label = Caps.Label(cap) };
                // User first, then machine: entries of one capability appear in that order before
                // sorting, and each call fills its own side of CapState.
                ReadHive(user, "Benutzer", cap, st, r, nowUtc, true);
                ReadHive(machine, "System", cap, st, r, nowUtc, false);
                r.States.Add(st);
            }
            return r;
        }

        /// <summary>
        /// Failures are caught at two levels: an unreadable subkey adds a warning and the loop
        /// moves on, while a failure on the capability key itself ends this hive only.
        /// </summary>
        static void ReadHive(IRegKey root, string source, string cap, CapState st,
                             ReadResult res, DateTime now, bool isUser)
        {
            if (root == null) return;
            IRegKey capKey = null;
            try
            {
                // The capability key opened here is disposed in finally, each subkey opened below
                // at the end of its block.
                capKey = root.Open(cap); if (capKey == null) return;
                // A non-string or missing value becomes "", which CapState treats as "not denied".
                var val = capKey.GetValue("Value") as string ?? "";
                if (isUser) st.UserValue = val; else st.MachineValue = val;

                // Every subkey other than "NonPackaged" is treated as a packaged app whose name is
                // the package key.
                foreach (var name in capKey.SubKeyNames())
                {
                    try
                    {
                        // Unpackaged programs sit one level deeper, and some of them inside an
                        // extra group folder, so this branch can go two levels down.
                        if (string.Equals(name, "NonPackaged", StringComparison.OrdinalIgnoreCase))
                        {
                            using var np = capKey.Open(name);
                            if (np == null) continue;
                            foreach (var ent in np.SubKeyNames())
                            {
                                using var ek = np.Open(ent);
                                if (ek == null) continue;
                                if (IsGroup(ek))                       // Ordner mit App-Namen darunter
                                {
                                    foreach (var child in ek.SubKeyNames())
                                    {
                                        using var ck = ek.Open(child);
                                        if (ck != null) res.Entries.Add(MakeEntry(ck, cap, source, child, false, now));
                                    }
                                }
                                else
                                    res.Entries.Add(MakeEntry(ek, cap, source, ent, false, now));
                            }
                        }
                        else
                        {
                            // The raw subkey name is passed as the key; MakeEntry derives the
                            // display name from it.
                            using var pk = capKey.Open(name);
                            if (pk == null) continue;
                            res.Entries.Add(MakeEntry(pk, cap, source, name, true, now));
                        }
                    }
                    catch (Exception ex) { res.Warnings.Add(Caps.Label(cap) + "/" + name + " nicht lesbar: " + ex.Message); }
                }
            }
            catch (Exception ex) { res.Warnings.Add(Caps.Label(cap) + " (" + source + ") nicht lesbar: " + ex.Message); }
            finally { capKey?.Dispose(); }
        }

        /// <summary>
        /// Decides whether an unpackaged subkey is a folder of further entries or an entry itself.
        /// </summary>
        static bool IsGroup(IRegKey k)
        {
            // Ein Eintrag, der selbst Zeit/Wert hat, ist Eintrag, nicht Gruppe.
            if (k.GetValue("LastUsedTimeStart") != null || k.GetValue("LastUsedTimeStop") != null
                || k.GetValue("Value") != null) return false;
            // A key with neither values nor subkeys is still treated as an entry, so empty keys
            // produce a record with no access recorded.
            return k.SubKeyNames().Length > 0;
        }

        /// <summary>
        /// Public so it can be driven with any IRegKey; it reads only the values "Value",
        /// "LastUsedTimeStart" and "LastUsedTimeStop".
        /// </summary>
        public static AccessEntry MakeEntry(IRegKey ak, string cap, string source,
                                            string key, bool packaged, DateTime now)
        {
            var e = new AccessEntry { Capability = cap, CapabilityLabel = Caps.Label(cap),
                                      Source = source, Key = key, Packaged = packaged };
            // If the path has no leaf, for example an empty key, the raw key is shown as the name.
            if (packaged) { e.Name = Names.FriendlyName(Names.PackageName(key)); e.Path = ""; }
            else { e.Path = Names.PathFromKey(key); e.Name = Names.Leaf(e.Path); if (e.Name.Length == 0) e.Name = key; }

            var v = ak.GetValue("Value") as string ?? "";
            // Only exact "Allow" and "Deny" are mapped; any other value leaves Permission empty.
            e.Permission = v == "Allow" ? "Erlaubt" : v == "Deny" ? "Verboten" : "";

            // The raw stop is kept separately so that a missing stop (InUse) can be told apart
            // from a stop that exists but is outside the plausible range (Incomplete).
            var rawStop = Ft.ToLong(ak.GetValue("LastUsedTimeStop"));
            e.StartUtc = Ft.ToUtc(ak.GetValue("LastUsedTimeStart"));
            e.StopUtc = Ft.ToUtc(ak.GetValue("LastUsedTimeStop"));

            // Example: start set, stop value 0 gives InUse; a stop one minute after start gives a
            // Duration of 1 min; a stop before start or in 1980 gives Incomplete.
            if (e.StartUtc.HasValue)
            {
                if (!rawStop.HasValue) e.InUse = true;                    // Start gesetzt, Stop fehlt
                else if (e.StopUtc.HasValue && e.StopUtc.Value >= e.StartUtc.Value)
                    e.Duration = e.StopUtc.Value - e.StartUtc.Value;     // NUR bei sicherem Start und Ende
                else e.Incomplete = true;                                 // Stop vor Start: keine Dauer anzeigen
            }
            e.Hint = BuildHint(e, now);
            e.Short = BuildShort(e, now);
            return e;
        }

        // ---------- Formatierung (festes Deutsch)
        public static string Ago(DateTime thenUtc, DateTime nowUtc)
        {
            // A negative difference means the stamp lies after nowUtc, which is reported rather
            // than shown as a negative age.
            var d = nowUtc - thenUtc;
            if (d < TimeSpan.Zero) return "in der Zukunft (Uhrzeit des Rechners prüfen)";
            if (d.TotalSeconds < 60) return "vor wenigen Sekunden";
            if (d.TotalMinutes < 60) return "vor " + (int)d.TotalMinutes + " min";
            // Example: 90 minutes gives TotalHours 1.5, so the text is "vor 1 Std. 30 min"; values
            // are truncated, not rounded.
            if (d.TotalHours < 24) return "vor " + (int)d.TotalHours + " Std. " + d.Minutes + " min";
            int days = (int)d.TotalDays;
            return "vor " + days + (days == 1 ? " Tag" : " Tagen");
        }
        /// <summary>
        /// Each band truncates to whole units, e.g. 3725 s gives "1 Std. 2 min", and 26 hours gives
        /// "1 Tage 2 Std.".
        /// </summary>
        public static string Dur(TimeSpan d)
        {
            if (d.TotalSeconds < 1) return "unter 1 s";
            if (d.TotalMinutes < 1) return (int)d.TotalSeconds + " s";
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " min " + d.Seconds + " s";
            if (d.TotalDays < 1) return (int)d.TotalHours + " Std. " + d.Minutes + " min";
            return (int)d.TotalDays + " Tage " + d.Hours + " Std.";
        }
        /// <summary>
        /// Converts to the machine's local time zone and formats with the invariant culture, so the
        /// pattern does not depend on regional settings.
        /// </summary>
        public static string Stamp(DateTime? utc)
        {
            if (!utc.HasValue) return "";
            return utc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Programmart grob ordnen.
        public static string PathKind(string path)
        {
            // Forward slashes are normalised first so the backslash checks also match paths
            // written with "/".
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.Replace('/', '\\');
            string win = Environment.GetEnvironmentVariable("SystemRoot");
            // The Windows folder is checked both as a fixed C: path and via SystemRoot, so a
            // different system drive is also recognised.
            if (p.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(win) && p.StartsWith(win + @"\", StringComparison.OrdinalIgnoreCase))) return "windows";
            int pf = p.IndexOf(@"\Program Files", StringComparison.OrdinalIgnoreCase);
            // The limit of 3 accepts "\Program Files" only right after a drive root, e.g.
            // "C:\Program Files\x" (index 2), and also matches "Program Files (x86)".
            if (pf >= 0 && pf <= 3) return "programme";
            // Order matters: Temp and Downloads lie under the user folder, so they must be tested
            // before the broader AppData and Users check.
            if (p.IndexOf(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf(@"\Downloads\", StringComparison.OrdinalIgnoreCase) >= 0) return "temp";
            if (p.IndexOf(@"\AppData\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase) >= 0) return "benutzer";
            return "sonst";
        }

        /// <summary>
        /// Always starts with the relative start time; at most one of the three end states is
        /// appended, matching MakeEntry's exclusive flags.
        /// </summary>
        public static string BuildShort(AccessEntry e, DateTime now)
        {
            if (!e.StartUtc.HasValue) return "kein Zugriff aufgezeichnet";
            string s = Ago(e.StartUtc.Value, now);
            if (e.InUse) s += ", Ende nicht gespeichert";
            else if (e.Duration.HasValue) s += ", Dauer " + Dur(e.Duration.Value);
            else if (e.Incomplete) s += ", Ende unklar";
            return s;
        }

        /// <summary>
        /// Builds the full German explanation from the access state, the permission, the age, the
        /// program location and the hive source.
        /// </summary>
        public static string BuildHint(AccessEntry e, DateTime now)
        {
            var h = new StringBuilder();
            var what = e.CapabilityLabel;
            if (!e.StartUtc.HasValue)
            {
                h.Append("Für " + what + " hat Windows bei diesem Programm keinen Zugriff aufgezeichnet.");
                if (e.Permission == "Erlaubt") h.Append(" Das Recht ist erlaubt; das Programm dürfte also zugreifen, hat es laut Protokoll aber noch nicht getan.");
                else if (e.Permission == "Verboten") h.Append(" Das Recht steht auf 'Verboten'.");
            }
            else
            {
                h.Append("Letzter aufgezeichneter Zugriff auf " + what + " begann " + Ago(e.StartUtc.Value, now) + " (" + Stamp(e.StartUtc) + ").");
                if (e.InUse) h.Append(" Windows hat dazu kein Ende gespeichert: Entweder nutzt das Programm es gerade, oder es hat sich nicht ordnungsgemäß beendet.");
                else if (e.Duration.HasValue) h.Append(" Der Zugriff dauerte " + Dur(e.Duration.Value) + " (Ende " + Stamp(e.StopUtc) + ").");
                else if (e.Incomplete) h.Append(" Das gespeicherte Ende liegt vor dem Beginn; die Dauer lässt sich nicht angeben.");
                // A current "Deny" does not contradict a recorded access, since the timestamp may
                // date from before the change.
                if (e.Permission == "Verboten") h.Append(" Das Recht steht inzwischen auf 'Verboten'; der Zeitpunkt kann aus der Zeit davor stammen.");
                // The age is measured from the start time, not the end.
                if ((now - e.StartUtc.Value).TotalDays > 30) h.Append(" Der Zugriff liegt mehr als 30 Tage zurück.");
            }
            // Location remarks apply only to unpackaged programs; the kind "sonst" adds no text.
            if (!e.Packaged)
            {
                switch (PathKind(e.Path))
                {
                    case "windows": h.Append(" Das Programm liegt im Windows-Ordner und gehört meist zum System."); break;
                    case "programme": h.Append(" Das Programm liegt im Ordner Programme und wurde normalerweise installiert."); break;
                    case "temp": h.Append(" Das Programm liegt in einem Temp- oder Downloads-Ordner. Das ist bei Installationsprogrammen und portablen Programmen üblich; bei unbekannten Namen lohnt ein Blick."); break;
                    case "benutzer": h.Append(" Das Programm liegt im Benutzerordner (zum Beispiel AppData). Viele Programme installieren sich dorthin; bei unbekannten Namen lohnt ein Blick."); break;
                }
            }
            else h.Append(" Es ist eine Store-App (Paket " + e.Key + ").");
            // Compares against the source string passed by Consent.Read for the machine hive.
            if (e.Source == "System") h.Append(" Der Eintrag stammt aus dem systemweiten Teil der Windows-Einstellungen.");
            return h.ToString();
        }

        // Kurzbericht zum Weitergeben: nur Anzahlen je Berechtigung, keine Programmnamen, Pfade oder Hinweise.
        public static string ShareableSummary(IEnumerable<AccessEntry> entries, int warningCount)
        {
            // Uses CRLF line breaks throughout, like the CSV output.
            var sb = new StringBuilder("DW Wer hört zu - Kurzbericht\r\n");
            // Groups by label in the order the entries arrive, so the order of lines follows the
            // input order.
            foreach (var g in entries.GroupBy(e => e.CapabilityLabel))
                sb.Append(g.Key + ": " + g.Count() + " Einträge, davon " + g.Count(e => e.InUse) + " ohne gespeichertes Ende\r\n");
            sb.Append("Lesehinweise: " + warningCount + "\r\n");
            sb.Append("Windows protokolliert nicht alle Zugriffe.\r\n");
            return sb.ToString();
        }

        // Hinweis auf insgesamt ausgeschalteten Zugriff.
        public static string StateLine(ReadResult r)
        {
            // Keeps the order of r.States, which follows the capability list used by Read.
            var off = r.States.Where(s => s.Off).Select(s => s.Label).ToList();
            if (off.Count == 0) return "";
            return "In Windows ist der Zugriff insgesamt ausgeschaltet für: " + string.Join(", ", off)
                 + ". Vorhandene Einträge zeigen dann frühere Zugriffe.";
        }
    }

    // CSV-Liste.

    public static class Csv
    {
        /// <summary>
        /// Uses ';' as the separator; newlines become spaces so every entry stays on one line.
        /// </summary>
        public static string Cell(string v)
        {
            if (v == null) v = "";
            v = v.Replace("\r", " ").Replace("\n", " ");
            // A leading '=', '+', '-', '@' or tab gets an apostrophe in front, so spreadsheet
            // programs show the text instead of evaluating it.
            if (v.Length > 0 && "=+-@\t".IndexOf(v[0]) >= 0) v = "'" + v;     // Formel-Schutz
            // Quoting happens after the prefix, so "=1;2" becomes "'=1;2" and then "\"'=1;2\"",
            // with inner quotes doubled.
            if (v.IndexOfAny(new[] { ';', '"' }) >= 0) v = "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }
        public static string Build(IEnumerable<AccessEntry> entries)
        {
            var sb = new StringBuilder();
            sb.Append("Berechtigung;Programm;Programmpfad oder Paket;Art;Recht;Quelle;Letzter Zugriff (Beginn);Ende;Dauer;Hinweis\r\n");
            // "Art" is written without Cell because it is always one of two fixed words.
            foreach (var e in entries)
                sb.Append(Cell(e.CapabilityLabel)).Append(';').Append(Cell(e.Name)).Append(';')
                  .Append(Cell(e.Packaged ? e.Key : e.Path)).Append(';')
                  .Append(e.Packaged ? "Store-App" : "Programm").Append(';')
                  .Append(Cell(e.Permission)).Append(';').Append(Cell(e.Source)).Append(';')
                  .Append(Cell(Consent.Stamp(e.StartUtc))).Append(';')
                  .Append(Cell(e.InUse ? "nicht gespeichert" : Consent.Stamp(e.StopUtc))).Append(';')
                  .Append(Cell(e.Duration == null ? "" : Consent.Dur(e.Duration.Value))).Append(';')
                  .Append(Cell(e.Hint)).Append("\r\n");
            return sb.ToString();
        }
        public static void Save(string path, IEnumerable<AccessEntry> entries)
        {
            // The UTF-8 encoding with preamble writes a byte-order mark, which spreadsheet
            // programs use to detect UTF-8 for umlauts.
            File.WriteAllText(path, Build(entries), new UTF8Encoding(true));
        }
    }

    // Sortierung der Einträge.

    public static class Sorting
    {
        /// <summary>
        /// Entries with a recorded start come first, newest start first; entries without a start
        /// follow, and ties are ordered by capability label and then by program name.
        /// </summary>
        public static IEnumerable<AccessEntry> Order(IEnumerable<AccessEntry> e)
        {
            return e.OrderByDescending(x => x.StartUtc.HasValue)
                    .ThenByDescending(x => x.StartUtc ?? DateTime.MinValue)
                    .ThenBy(x => x.CapabilityLabel, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
