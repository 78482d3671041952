using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

// Registry tests change shared state (the user's ConsentStore), so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaDex.Tests
{
    /// <summary>
    /// Records entries in the current user's ConsentStore (Mono's registry here) under names that
    /// carry a unique tag, and removes them again on Dispose.
    /// </summary>
    public sealed class Recorded : IDisposable
    {
        public readonly string Tag = "gdx" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly List<string> created = new List<string>();
        readonly Dictionary<string, object> oldValues = new Dictionary<string, object>();

        /// <summary>Writes one key below the capability; start and stop are minutes before now.</summary>
        public RegistryKey Key(string cap, string sub, string value = null, int? start = null, int? stop = null)
        {
            string path = RegKeyReader.ConsentPath + "\\" + cap + "\\" + sub;
            created.Add(path);
            RegistryKey k = Registry.CurrentUser.CreateSubKey(path);
            DateTime now = DateTime.UtcNow;
            if (value != null) k.SetValue("Value", value);
            if (start.HasValue) k.SetValue("LastUsedTimeStart", now.AddMinutes(-start.Value).ToFileTimeUtc(), RegistryValueKind.QWord);
            if (stop.HasValue) k.SetValue("LastUsedTimeStop", now.AddMinutes(-stop.Value).ToFileTimeUtc(), RegistryValueKind.QWord);
            return k;
        }

        /// <summary>A desktop program C:\Test\TAGfile; returns the name the program shows (Mono keeps keys in lower case).</summary>
        public string Program(string cap, string file, string value, int? start, int? stop)
        {
            Key(cap, @"NonPackaged\C:#Test#" + Tag + file, value, start, stop).Dispose();
            return Tag + file;
        }

        /// <summary>Sets the capability's own Value (Allow/Deny) until Dispose.</summary>
        public void Switch(string cap, string value)
        {
            string path = RegKeyReader.ConsentPath + "\\" + cap;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path))
            {
                if (!oldValues.ContainsKey(path)) oldValues[path] = k.GetValue("Value");
                k.SetValue("Value", value);
            }
        }

        public void Dispose()
        {
            foreach (string path in created) Registry.CurrentUser.DeleteSubKeyTree(path, false);
            Registry.CurrentUser.DeleteSubKeyTree(RegKeyReader.ConsentPath + "\\" + Tag, false);
            foreach (KeyValuePair<string, object> old in oldValues)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(old.Key))
                    if (old.Value == null) k.DeleteValue("Value", false); else k.SetValue("Value", old.Value);
        }

        /// <summary>Starts the built GarsaDex.exe with mono as a user does in a UTF-8 terminal.</summary>
        public static int Run(out string output, params string[] args)
        {
            string exe = typeof(MainForm).Assembly.Location;
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
