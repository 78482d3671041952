/*
 * Checks the rules the list rests on, without the window or the command line: parsing FILETIME
 * registry values, deriving an entry's state and duration, turning registry keys into entries,
 * package names, CSV cells, sort order, and the line about permissions switched off. The registry
 * tests write keys under a capability named by the test's own tag, so ReadOwn sees only those
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace GarsaDex.Tests
{
    // The rules the list rests on: value forms, entry states, groups, names, CSV cells, order, state line.
    public class RulesTests
    {
        /// <summary>
        /// A FILETIME inside the range Ft accepts, used as the known good value.
        /// </summary>
        static readonly long Plausible = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

        [Fact]
        public void Ft_AcceptsRegistryValueForms_AndRejectsImplausibleTimes()
        {
            // ToLong accepts a long, a ulong that fits in a long, eight raw bytes, and a decimal
            // string with surrounding spaces. It returns null for a ulong too large for a long, a
            // byte array of another length, text that is not a number, an int, and zero.
            Assert.Equal(Plausible, Ft.ToLong(Plausible));
            Assert.Equal(Plausible, Ft.ToLong((ulong)Plausible));
            Assert.Null(Ft.ToLong(ulong.MaxValue));
            Assert.Equal(Plausible, Ft.ToLong(BitConverter.GetBytes(Plausible)));
            Assert.Null(Ft.ToLong(new byte[7]));
            Assert.Equal(Plausible, Ft.ToLong(" " + Plausible + " "));
            Assert.Null(Ft.ToLong("gestern"));
            Assert.Null(Ft.ToLong((int)5));
            Assert.Null(Ft.ToLong(0L));
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), Ft.ToUtc(Plausible));
            // ToUtc gives null for times outside its accepted range on either side, and for
            // negative values.
            Assert.Null(Ft.ToUtc(new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()));
            Assert.Null(Ft.ToUtc(new DateTime(2100, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()));
            Assert.Null(Ft.ToUtc(-5L));
        }

        // Reads one capability of the user's store; the capability name is the test's own tag.
        static List<AccessEntry> ReadOwn(Recorded rec)
        {
            IRegKey store = RegKeyReader.OpenConsentStore(RegistryHive.CurrentUser, null);
            // Passing only the tag as the capability list limits the read to this test's keys.
            using (store) return Consent.Read(store, null, new[] { rec.Tag }, DateTime.UtcNow).Entries;
        }

        [Fact]
        public void MakeEntry_SetsInUseDurationOrIncomplete()
        {
            using (var rec = new Recorded())
            {
                // Times are in minutes ago. open.exe started 10 minutes ago with no stop, so it is
                // in use. done.exe ran from 10 to 4, which gives 6 minutes. reversed.exe stops
                // before it starts, and badstop.exe has a stop value that ToLong rejects, so both
                // are marked incomplete.
                rec.Key(rec.Tag, @"NonPackaged\open.exe", "Allow", 10, null).Dispose();
                rec.Key(rec.Tag, @"NonPackaged\done.exe", "Deny", 10, 4).Dispose();
                rec.Key(rec.Tag, @"NonPackaged\reversed.exe", null, 10, 20).Dispose();
                using (RegistryKey k = rec.Key(rec.Tag, @"NonPackaged\badstop.exe", null, 10, null))
                    k.SetValue("LastUsedTimeStop", 5L, RegistryValueKind.QWord);
                // With no times at all, no state flag is set and the short text says nothing was
                // recorded.
                rec.Key(rec.Tag, @"NonPackaged\never.exe", "Allow").Dispose();
                Dictionary<string, AccessEntry> e = ReadOwn(rec).ToDictionary(x => x.Name);

                Assert.True(e["open.exe"].InUse);
                Assert.Null(e["open.exe"].Duration);
                Assert.Equal("Erlaubt", e["open.exe"].Permission);
                Assert.Equal(TimeSpan.FromMinutes(6), e["done.exe"].Duration);
                Assert.False(e["done.exe"].InUse || e["done.exe"].Incomplete);
                Assert.Equal("Verboten", e["done.exe"].Permission);
                Assert.True(e["reversed.exe"].Incomplete);
                Assert.Null(e["reversed.exe"].Duration);
                Assert.True(e["badstop.exe"].Incomplete);
                Assert.False(e["badstop.exe"].InUse);
                Assert.False(e["never.exe"].InUse || e["never.exe"].Incomplete || e["never.exe"].Duration.HasValue);
                Assert.Equal("kein Zugriff aufgezeichnet", e["never.exe"].Short);
            }
        }

        [Fact]
        public void Read_NonPackagedGroupsHoldEntries_KeysWithOwnValuesAreEntries()
        {
            using (var rec = new Recorded())
            {
                // Keys inside a group folder below NonPackaged become entries. A key with its own
                // values is an entry, but its child key is not. The packaged key shows under a
                // display name.
                rec.Key(rec.Tag, @"NonPackaged\Tools\C:#Tools#a.exe", null, 5, 1).Dispose();
                rec.Key(rec.Tag, @"NonPackaged\Tools\C:#Tools#b.exe", null, 6, 1).Dispose();
                rec.Key(rec.Tag, @"NonPackaged\C:#Own#own.exe", null, 7, 1).Dispose();
                rec.Key(rec.Tag, @"NonPackaged\C:#Own#own.exe\child.exe", null, 8, 1).Dispose();
                rec.Key(rec.Tag, "Microsoft.WindowsCamera_8wekyb3d8bbwe", "Allow", 9, 1).Dispose();
                List<AccessEntry> entries = ReadOwn(rec);

                Assert.Equal(new[] { "Kamera (Windows)", "a.exe", "b.exe", "own.exe" }, entries.Select(x => x.Name).OrderBy(n => n, StringComparer.Ordinal));
                AccessEntry a = entries.Single(x => x.Name == "a.exe");
                // The path comes from the key name with '#' turned into backslashes, in lower case
                // as Mono stores keys.
                Assert.Equal(@"c:\tools\a.exe", a.Path);
                Assert.False(a.Packaged);
                AccessEntry app = entries.Single(x => x.Packaged);
                Assert.Equal("", app.Path);
                Assert.Contains("Store-App (Paket microsoft.windowscamera_8wekyb3d8bbwe)", app.Hint);
            }
        }

        [Fact]
        public void PackageName_StripsOnlyA13CharacterPublisherSuffix()
        {
            // Only a suffix of exactly 13 letters or digits after the underscore is removed.
            // Twelve characters, a hyphen, or nothing before the underscore all keep the name
            // whole.
            Assert.Equal("Microsoft.WindowsCamera", Names.PackageName("Microsoft.WindowsCamera_8wekyb3d8bbwe"));
            Assert.Equal("My_App", Names.PackageName("My_App_abcdefghijklm"));
            Assert.Equal("App_abcdefghijkl", Names.PackageName("App_abcdefghijkl"));
            Assert.Equal("App_abcdefghijk-m", Names.PackageName("App_abcdefghijk-m"));
            Assert.Equal("_abcdefghijklm", Names.PackageName("_abcdefghijklm"));
        }

        [Fact]
        public void CsvCell_QuotesSeparatorsAndGuardsFormulas()
        {
            // Null gives an empty cell; a semicolon or a quote wraps the cell in quotes, with
            // inner quotes doubled.
            Assert.Equal("", Csv.Cell(null));
            Assert.Equal("rec.exe", Csv.Cell("rec.exe"));
            Assert.Equal("\"a;b\"", Csv.Cell("a;b"));
            Assert.Equal("\"sagt \"\"hallo\"\"\"", Csv.Cell("sagt \"hallo\""));
            // Cells starting with =, +, - or @ get a leading apostrophe, added before quoting, and
            // each CR and each LF becomes a space.
            Assert.Equal("'=SUMME(A1)", Csv.Cell("=SUMME(A1)"));
            Assert.Equal("'+1", Csv.Cell("+1"));
            Assert.Equal("'-1", Csv.Cell("-1"));
            Assert.Equal("'@x", Csv.Cell("@x"));
            Assert.Equal("\"'=A1;B1\"", Csv.Cell("=A1;B1"));
            Assert.Equal("Zeile 1  Zeile 2", Csv.Cell("Zeile 1\r\nZeile 2"));
        }

        [Fact]
        public void SortingOrder_NewestStartFirst_ThenUnstartedByLabelAndName()
        {
            DateTime now = DateTime.UtcNow;
            var entries = new[]
            {
                new AccessEntry { Name = "b", CapabilityLabel = "Mikrofon" },
                new AccessEntry { Name = "old", CapabilityLabel = "Kamera", StartUtc = now.AddDays(-3) },
                new AccessEntry { Name = "a", CapabilityLabel = "Mikrofon" },
                new AccessEntry { Name = "z", CapabilityLabel = "Kamera" },
                new AccessEntry { Name = "new", CapabilityLabel = "Standort", StartUtc = now.AddMinutes(-1) },
            };
            // Entries with a start come first, newest first; the rest follow by label, so Kamera's
            // z comes before Mikrofon's a and b.
            Assert.Equal(new[] { "new", "old", "z", "a", "b" }, Sorting.Order(entries).Select(e => e.Name));
        }

        [Fact]
        public void StateLine_NamesPermissionsDeniedInEitherHive()
        {
            var r = new ReadResult();
            r.States.Add(new CapState { Label = "Mikrofon", UserValue = "Allow", MachineValue = "Allow" });
            // When no permission is denied, the line is empty. A Deny in either the user value or
            // the machine value names the permission, in the order the states were added.
            Assert.Equal("", Consent.StateLine(r));
            r.States.Add(new CapState { Label = "Kamera", UserValue = "Deny" });
            r.States.Add(new CapState { Label = "Standort", UserValue = "Allow", MachineValue = "Deny" });
            Assert.Equal("In Windows ist der Zugriff insgesamt ausgeschaltet für: Kamera, Standort. Vorhandene Einträge zeigen dann frühere Zugriffe.", Consent.StateLine(r));
        }
    }
}
