// Stand-in for the ALVETOR desktop sync client (alvetor.exe), which these machines don't have.
// It serves the client's named pipe for AddTo.exe and SendTo.exe, a line per message, connection
// after connection, and answers V2/ADD_SYNC_FOLDER, RETRIEVE_FILE_STATUS and SHARE from the
// client's alvetor.cfg and the disk. It syncs nothing and opens no window: a share is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlveTor
{
    static class Client
    {
        static readonly object CfgLock = new object();

        static void Main()
        {
            Console.WriteLine("alvetor stand-in: serving pipe " + ClientPipe.PipeName());
            while (true)
            {
                var server = new NamedPipeServerStream(ClientPipe.PipeName(), PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                server.WaitForConnection();
                new Thread(() => Serve(server)) { IsBackground = true }.Start();
            }
        }

        static void Serve(NamedPipeServerStream server)
        {
            var utf8 = new UTF8Encoding(false);
            using (server)
            using (var r = new StreamReader(server, utf8))
            using (var w = new StreamWriter(server, utf8) { AutoFlush = true })
            {
                try
                {
                    for (string line; (line = r.ReadLine()) != null; )
                    {
                        string answer = Answer(line);
                        if (answer != null) w.Write(answer + "\n");
                    }
                }
                catch (IOException) { }
            }
        }

        static string Answer(string line)
        {
            const string add = "V2/ADD_SYNC_FOLDER:", status = "RETRIEVE_FILE_STATUS:", share = "SHARE:";
            if (line.StartsWith(add, StringComparison.Ordinal))
            {
                var request = Json.Parse(line.Substring(add.Length)) as Dictionary<string, object>;
                var args = Json.Obj(request, "arguments");
                string local = Json.Str(args, "localPath", null), remote = Json.Str(args, "remotePath", null);
                string error;
                lock (CfgLock) error = AddFolder(local, remote, Json.Str(args, "accountId", null));
                Console.WriteLine("ADD_SYNC_FOLDER " + local + " -> " + remote + ": " + (error ?? "added"));
                return "V2/ADD_SYNC_FOLDER_RESULT:{\"id\":" + Json.Q(Json.Str(request, "id", "")) + ",\"arguments\":"
                     + (error == null ? "{\"localPath\":" + Json.Q(local) + ",\"remotePath\":" + Json.Q(remote) + "}" : "{\"error\":" + Json.Q(error) + "}") + "}";
            }
            if (line.StartsWith(status, StringComparison.Ordinal))
            {
                string path = line.Substring(status.Length);
                bool synced = (File.Exists(path) || Directory.Exists(path)) && Common.RootFor(path) != null;
                return "STATUS:" + (synced ? "OK:" : "ERROR:") + path;
            }
            if (line.StartsWith(share, StringComparison.Ordinal))
            {
                string path = line.Substring(share.Length);
                SyncRoot root = Common.RootFor(path);
                if (root == null) return "SHARE:NOTSYNCED:" + path;
                // Inside the root and holding it too: the path is the root itself.
                if (Common.IsInside(root.Path, path)) return "SHARE:CANNOTSHAREROOT:" + path;
                Console.WriteLine("would open the sharing window for " + path);
                return "SHARE:OK:" + path;
            }
            Console.WriteLine("not understood: " + line);
            return null;
        }

        /// <summary>Adds the folder to alvetor.cfg as a new sync folder; null when added, else "code|text".</summary>
        static string AddFolder(string local, string remote, string account)
        {
            if (string.IsNullOrEmpty(local) || string.IsNullOrEmpty(remote)) return "bad-request|The request named no local folder or no place in ALVETOR.";
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVETOR", "alvetor.cfg");
            var lines = File.Exists(cfg) ? File.ReadAllLines(cfg).ToList() : new List<string>();
            // The [Accounts] section runs to the next section or the end; without one there is no account.
            int section = lines.FindIndex(l => l.Trim() == "[Accounts]");
            int end = section < 0 ? -1 : lines.FindIndex(section + 1, l => l.StartsWith("[", StringComparison.Ordinal));
            if (end < 0) end = lines.Count;
            var body = section < 0 ? new List<string>() : lines.GetRange(section + 1, end - section - 1);
            var keys = new Regex(@"^(\d+)\\");
            var accounts = body.Select(l => keys.Match(l)).Where(m => m.Success).Select(m => m.Groups[1].Value).Distinct().ToList();
            if (account == null && accounts.Count > 1) return "choose-account|More than one account is set up; name one.";
            if (account == null) account = accounts.FirstOrDefault();
            if (account == null || !accounts.Contains(account)) return "no-account|There is no such account on this PC.";
            if (Common.RootFor(local) != null) return "already-syncing|This folder is already being synced.";
            if (Common.SyncFolders().Any(r => Common.IsInside(r.Path, local))) return "contains-sync-folder|A sync folder lies inside this folder.";

            var aliases = new Regex("^" + account + @"\\Folders\\(\d+)\\");
            int alias = 1 + body.Select(l => aliases.Match(l)).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
            string prefix = account + "\\Folders\\" + alias + "\\";
            lines.InsertRange(end, new[] {
                prefix + "localPath=" + local.Replace('\\', '/').TrimEnd('/') + "/",
                prefix + "targetPath=" + remote });
            File.WriteAllLines(cfg, lines);
            return null;
        }
    }
}
