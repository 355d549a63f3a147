using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace AlveTor
{
    /// <summary>
    /// What both programs know about ALVETOR on this PC: the client's alvetor.cfg, the sync roots it
    /// names, and the logs in %LOCALAPPDATA%\ALVETOR.
    /// </summary>
    internal static class Common
    {
        // "0\Folders\1\localPath": the account, the group and the folder's alias, which together are its key.
        static readonly Regex FolderKey = new Regex(@"^((\d+)\\([^\\]+)\\([^\\]+))\\localPath$");

        static string AppDir(Environment.SpecialFolder where)
        {
            return Path.Combine(Environment.GetFolderPath(where), "ALVETOR");
        }

        /// <summary>Adds a time-stamped line to a log. Never throws: a line that can't be written is lost.</summary>
        public static void Log(string file, string text)
        {
            try
            {
                string dir = AppDir(Environment.SpecialFolder.LocalApplicationData);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, file), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>The [Accounts] entries of the client's alvetor.cfg, in file order; none when it can't be read.</summary>
        static List<KeyValuePair<string, string>> Accounts()
        {
            var entries = new List<KeyValuePair<string, string>>();
            try
            {
                string cfg = Path.Combine(AppDir(Environment.SpecialFolder.ApplicationData), "alvetor.cfg");
                if (!File.Exists(cfg)) return entries;
                bool inAccounts = false;
                foreach (string raw in File.ReadAllLines(cfg))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal)) { inAccounts = line == "[Accounts]"; continue; }
                    int eq = line.IndexOf('=');
                    if (inAccounts && eq > 0) entries.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return entries;
        }

        /// <summary>The value of an [Accounts] key such as "0\url"; null when it is missing or empty.</summary>
        public static string CfgValue(string key)
        {
            foreach (var e in Accounts())
                if (e.Key == key) return e.Value.Length == 0 ? null : e.Value;
            return null;
        }

        /// <summary>Every sync root of every account, in the order alvetor.cfg lists them.</summary>
        public static List<SyncRoot> SyncFolders()
        {
            var roots = new List<SyncRoot>();
            foreach (var e in Accounts())
            {
                Match m = FolderKey.Match(e.Key);
                if (!m.Success || e.Value.Length == 0) continue;
                // Stored with '/' and often a trailing separator; held as a path of this PC without
                // it, but a drive root such as "D:\" keeps its own.
                string path = e.Value.Replace('/', Path.DirectorySeparatorChar);
                if (path.Length > Path.GetPathRoot(path).Length) path = path.TrimEnd(Path.DirectorySeparatorChar);
                roots.Add(new SyncRoot { Key = m.Groups[1].Value, Account = m.Groups[2].Value, Group = m.Groups[3].Value, Alias = m.Groups[4].Value, Path = path });
            }
            return roots;
        }

        /// <summary>The first folder of account 0, the account the app uses; null when it has none.</summary>
        public static SyncRoot Primary()
        {
            foreach (SyncRoot r in SyncFolders())
                if (r.Account == "0") return r;
            return null;
        }

        /// <summary>The primary folder's path, or null when ALVETOR isn't set up.</summary>
        public static string SyncFolder()
        {
            SyncRoot p = Primary();
            return p == null ? null : p.Path;
        }

        /// <summary>Whether account 0 has a server and a user.</summary>
        public static bool SignedIn()
        {
            return CfgValue("0\\url") != null && (CfgValue("0\\dav_user") ?? CfgValue("0\\webflow_user")) != null;
        }

        /// <summary>The account of the primary folder, or null when there is none.</summary>
        public static string AccountId()
        {
            SyncRoot p = Primary();
            return p == null ? null : p.Account;
        }

        /// <summary>The sync root that is path or holds it, the deepest where roots nest; null outside them all.</summary>
        public static SyncRoot RootFor(string path)
        {
            SyncRoot found = null;
            foreach (SyncRoot r in SyncFolders())
                if (IsInside(path, r.Path) && (found == null || r.Path.Length > found.Path.Length)) found = r;
            return found;
        }

        /// <summary>Whether path is root or lies below it, ignoring case and trailing separators.</summary>
        public static bool IsInside(string path, string root)
        {
            if (path == null || root == null) return false;
            string p = path.TrimEnd('\\', '/'), r = root.TrimEnd('\\', '/');
            // The separator in the prefix keeps "C:\Sync2" from counting as inside "C:\Sync".
            return p.Equals(r, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
