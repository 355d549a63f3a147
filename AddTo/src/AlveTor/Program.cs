/*
 * Runs as a single-instance helper that takes a folder from the command line, checks that it can
 * be synced, lets the user pick a destination inside the local ALVETOR folder, confirms, and then
 * asks the running client over a pipe to start syncing it. Main trims the argument and holds a
 * per-session mutex. Run walks the checks and dialogs in order and stops at the first one that
 * fails or is cancelled. Request does the pipe exchange and starts the client if it can't connect,
 * and Explain turns a client error code into a message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AlveTor
{
    // Adds one folder to ALVETOR.
    internal static class Add
    {
        private const string LogFile = "add.log";
        private const string Title = "Add to ALVETOR";

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string folder = null;
            // Only the first non-blank argument is used; a trailing backslash is trimmed so
            // "C:\Docs\" and "C:\Docs" are treated alike, and a drive root keeps it ("C:\").
            foreach (string a in args)
                if (!string.IsNullOrWhiteSpace(a)) { folder = a.TrimEnd('\\'); if (folder.EndsWith(":", StringComparison.Ordinal)) folder += "\\"; break; }
            // With no usable argument there is nothing to do, so the helper exits quietly with 0.
            if (folder == null) return 0;

            bool mine;
            // The Local\ prefix scopes the mutex to the current user session, and WaitOne(0)
            // doesn't wait, so a second launch while one is still open exits with 0 instead of
            // showing a second dialog.
            using (var once = new Mutex(false, "Local\\ALVETOR-AddTo"))
            {
                try { mine = once.WaitOne(0); }
                catch (AbandonedMutexException) { mine = true; }
                if (!mine) return 0;
                try { return Run(folder); }
                finally { try { once.ReleaseMutex(); } catch { } }
            }
        }

        /// <summary>
        /// Exit codes: 0 when done, already synced or cancelled; 1 when the folder is refused; 2
        /// when the client isn't set up or is signed out; 3 when the request to the client fails.
        /// </summary>
        private static int Run(string folder)
        {
            string problem = FolderProblem(folder);
            // Newlines are flattened so the refusal stays on one log line.
            if (problem != null) { Common.Log(LogFile, "refused " + folder + ": " + problem.Replace("\n", " ")); Info(problem); return 1; }

            string syncRoot = Common.SyncFolder();
            if (syncRoot == null) { Info("ALVETOR isn't set up on this PC yet.\n\nOpen ALVETOR, sign in, and choose your folder. Then try again."); StartClient(); return 2; }
            if (!Common.SignedIn()) { Info("You're signed out of ALVETOR, so nothing was added.\n\nSign in to ALVETOR, then try again."); StartClient(); return 2; }
            // A non-null result means the folder already lies under a synced root, so it is
            // reported as done rather than as an error.
            var already = Common.RootFor(folder);
            if (already != null) { Info("This folder is already part of ALVETOR.\n\nIt's inside " + already.Label() + ", so its changes are already being synced."); return 0; }

            string parentRemote;
            using (var picker = new PickerForm(syncRoot, "Choose", "Where should it go?", "Pick the place in ALVETOR this folder should appear", "It will appear in:  "))
            {
                if (picker.ShowDialog() != DialogResult.OK || picker.Chosen == null) return 0;
                parentRemote = picker.Chosen;
            }

            string name = new DirectoryInfo(folder).Name;
            // Example: sync root C:\ALVETOR and chosen C:\ALVETOR\Work\2024 give rel Work\2024, so
            // D:\Docs becomes remote /Work/2024/Docs. Choosing the root itself gives an empty rel
            // and remote /Docs, and a choice outside the root also yields an empty rel.
            string rel = UiKit.Relative(syncRoot, parentRemote);
            string remote = "/" + (rel.Length == 0 ? "" : rel.Replace('\\', '/') + "/") + name;
            // Same place written for people: "ALVETOR \ Work \ 2024 \ Docs".
            string shown = "ALVETOR" + (rel.Length == 0 ? "" : " \\ " + rel.Replace("\\", " \\ ")) + " \\ " + name;
            using (var confirm = new ConfirmForm(name, folder, shown))
                if (confirm.ShowDialog() != DialogResult.OK) return 0;

            Common.Log(LogFile, "requesting sync of " + folder + " -> " + remote);
            string error;
            if (!Request(folder, remote, out error)) { Common.Log(LogFile, "failed: " + error); Info(error); return 3; }

            Common.Log(LogFile, "now syncing " + folder + " -> " + remote);
            Notify("Now syncing with ALVETOR", name + " stays where it is. Changes here go to ALVETOR automatically.", folder);
            return 0;
        }

        // The client is started and retried once, since it may be a moment from starting.
        private static bool Request(string localPath, string remotePath, out string error)
        {
            error = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using (var pipe = new ClientPipe())
                {
                    // The first try waits 3000 and, on failure, starts the client and loops. The
                    // second try waits 25000 to give the client time to come up, and a failure
                    // then is final.
                    if (!pipe.Connect(attempt == 0 ? 3000 : 25000)) { if (attempt == 0) { StartClient(); continue; } error = "ALVETOR isn't running, so the folder wasn't added.\n\nOpen ALVETOR and try again."; return false; }
                    string account = Common.AccountId();
                    // accountId is left out entirely when no account id is known, rather than sent
                    // empty.
                    string payload = "{\"localPath\":" + Json.Q(localPath) + ",\"remotePath\":" + Json.Q(remotePath)
                                   + (string.IsNullOrEmpty(account) ? "" : ",\"accountId\":" + Json.Q(account)) + "}";
                    string code, fallback;
                    // A non-null result counts as success; otherwise code and fallback describe
                    // the failure.
                    if (ClientRequest.V2(pipe, "ADD_SYNC_FOLDER", payload, 60, out code, out fallback) != null) return true;
                    error = Explain(code, fallback);
                    return false;
                }
            }
            error = "ALVETOR isn't running, so the folder wasn't added.";
            return false;
        }

        private static string Explain(string code, string fallback)
        {
            switch (code)
            {
                case "already-syncing": return "This folder is already part of ALVETOR, so there's nothing to add.";
                case "contains-sync-folder": return "This folder contains your ALVETOR folder, so it can't be added.\n\nChoose one of the folders inside it instead.";
                case "already-synced-here": return "This folder is already being synced with ALVETOR.";
                case "choose-account": return "More than one ALVETOR account is signed in on this PC, so it isn't clear which one this folder should go to.";
                case "not-connected": return "ALVETOR isn't connected to the server right now.\n\nTry again once it reconnects.";
                case "unc-unsupported": return "Folders on a network location can't be synced.\n\nCopy the folder to this PC first, then add it.";
                case "drive-root-unsupported": return "A whole drive can't be synced. Choose a folder inside it.";
                case "network-drive": return "Folders on a network drive can't be synced.\n\nCopy the folder to this PC first, then add it.";
                case "remote-folder": return "ALVETOR couldn't create that place on the server, so nothing was added.\n\n" + (string.IsNullOrEmpty(fallback) ? "" : fallback + "\n\n") + "Check that ALVETOR is connected, then try again.";
                // Unknown codes show the client's own text unchanged.
                default: return fallback;
            }
        }

        // Looked at before anything is written, so we never start syncing somewhere that can't be synced.
        internal static string FolderProblem(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return "No folder was given.";

            // Any path starting with two backslashes is a UNC share, so it is refused without
            // touching the network.
            if (folder.StartsWith(@"\\", StringComparison.Ordinal))
                return "Folders on a network location can't be synced.\n\nCopy the folder to this PC first, then add it.";

            if (folder.Length >= 2 && folder[1] == ':')
            {
                try
                {
                    // Only the drive letter and colon are passed. A first character that isn't a
                    // valid drive letter makes DriveInfo throw ArgumentException, which is ignored
                    // so the later checks still decide.
                    if (new DriveInfo(folder.Substring(0, 2)).DriveType == DriveType.Network)
                        return "Folders on a network drive (" + folder.Substring(0, 2).ToUpperInvariant()
                             + ") can't be synced: other people's changes and deletions on that share would sync too."
                             + "\n\nCopy the folder to this PC first, then add it.";
                }
                catch (ArgumentException) { }
            }

            // A path of 248 characters or more is refused, so 247 is the longest accepted.
            if (folder.Length >= 248)
                return "This folder's location is too long for Windows (" + folder.Length + " characters; the limit is 247)."
                     + "\n\nMove it somewhere with a shorter path, then add it.";

            if (!Directory.Exists(folder)) return "That folder isn't there any more.";
            return null;
        }

        private static void Info(string text)
        {
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void StartClient()
        {
            try
            {
                // The client is looked for beside this helper's own executable; if it isn't there
                // or fails to start, the error is swallowed and nothing is reported.
                string client = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "alvetor.exe");
                if (File.Exists(client)) Process.Start(client);
            }
            catch { }
        }

        private static void Notify(string title, string text, string folder)
        {
            using (var tip = new NotifyIcon())
            {
                try { string ico = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ALVETOR.ico");
                    tip.Icon = File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Information; }
                catch { tip.Icon = System.Drawing.SystemIcons.Information; }
                tip.Text = "ALVETOR";
                tip.Visible = true;
                // The path is quoted so a folder name with spaces reaches Explorer as one
                // argument.
                tip.BalloonTipClicked += (s, e) => { try { Process.Start("explorer.exe", "\"" + folder + "\""); } catch { } };
                tip.ShowBalloonTip(5000, title, text + "\nClick to open the folder.", ToolTipIcon.Info);
                var stop = DateTime.UtcNow.AddSeconds(6);
                // No message loop runs in this process, so messages are pumped by hand for 6
                // seconds, one more than the balloon's 5000 ms timeout. This lets the click
                // handler fire before the icon is hidden and disposed.
                while (DateTime.UtcNow < stop) { Application.DoEvents(); Thread.Sleep(50); }
                tip.Visible = false;
            }
        }
    }
}
