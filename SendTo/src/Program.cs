using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AlveTor
{
    /// <summary>
    /// Standalone programme for the Send To menu entry.
    ///
    /// Every send enqueues its paths, and whichever instance holds the mutex copies them
    /// all in one ShellCopy to a chosen folder.
    /// </summary>
    static class Send
    {
        static string QueueDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ALVETOR", "sendq");
            Directory.CreateDirectory(dir);
            return dir;
        }

        const int ShareWaitSeconds = 600;
        const string LogFile = "send.log";

        const uint FO_COPY = 2;
        const ushort FOF_ALLOWUNDO = 0x40;
        const ushort FOF_RENAMEONCOLLISION = 0x8;
        const ushort FOF_NOCONFIRMMKDIR = 0x200;

        // A queue file this old was probably left by a crashed leader. Expiring it stops
        // one bad run from poisoning every later send for the rest of the session.
        static readonly TimeSpan StaleQueueAge = TimeSpan.FromMinutes(15);
        static int _discardedItems;

        // Set when the user cancels the wait for an upload to finish, so a lagging
        // SHARE_READY cannot open the dialog after the leader has already reported.
        static volatile bool _shareCancelled;

        // Set when our session with the client ends before the wait does, so the alert
        // can say who to start again instead of pointing at a window that will never open.
        static volatile bool _clientGone;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [STAThread]
        static int Main(string[] raw)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var args = raw.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            // No arguments means there is nothing to send: leave at once. Never hold any
            // instance open waiting for input that may never come.
            if (args.Count == 0)
            {
                return 0;
            }

            string job;
            try
            {
                // One file per send with a random name, so concurrent senders never write to the
                // same file and no locking is needed. The mutex only decides who copies, not who
                // may enqueue.
                job = Path.Combine(QueueDir(), Guid.NewGuid().ToString("N") + ".q");
                // The queue file is written before the mutex is tried. A sender that then finds a
                // leader running can leave, because its paths are already on disk for that leader
                // to drain.
                File.WriteAllLines(job, args, System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                Common.Log(LogFile, "enqueue failed: " + e.Message);
                return 1;
            }

            using (var m = new Mutex(false, @"Local\ALVETOR-SendTo"))
            {
                bool lead;
                // WaitOne(0) never blocks. A later send that loses the race has already written
                // its queue file, so it can exit at once and the leader picks up its paths. An
                // abandoned mutex means the previous leader died while holding it, and this
                // instance now owns it, so it leads.
                try { lead = m.WaitOne(0); }
                catch (AbandonedMutexException) { lead = true; }
                if (!lead)
                {
                    return 0;
                }

                string finTitle = null, finText = null, finFolder = null;
                int code;
                try
                {
                    code = Leader(out finTitle, out finText, out finFolder);
                }
                finally
                {
                    // The mutex is released even when Leader throws. Otherwise every later send
                    // would return 0 without copying, until this process ended.
                    m.ReleaseMutex();
                }

                // The balloon is shown after the mutex is released, so the next send is
                // not queued behind the six seconds the notification stays on screen.
                if (finTitle != null)
                {
                    Notify(finTitle, finText, finFolder);
                }
                return code;
            }
        }

        static int Leader(out string balloonTitle, out string balloonText, out string balloonFolder)
        {
            balloonTitle = balloonText = balloonFolder = null;

            string root = Common.SyncFolder();
            if (root == null)
            {
                // The queue is emptied before the message, so the items in this batch are not sent
                // later by surprise once setup is done.
                Drain();
                MessageBox.Show(
                    "ALVETOR isn't set up on this PC yet.\n\n" +
                    "Open ALVETOR, sign in, and choose your folder. Then try again.",
                    "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                StartClient();
                return 2;
            }
            if (!Common.SignedIn())
            {
                // Stop here rather than copying into a folder the client is not syncing.
                Drain();
                MessageBox.Show(
                    "You're signed out of ALVETOR, so nothing was sent.\n\n" +
                    "Sign in to ALVETOR, then send your files again.",
                    "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                StartClient();
                return 2;
            }

            List<Dest> destinations = Store.Load(root);
            int already;
            // Collect waits for 900 ms of quiet, so a multi-item Send To, which Windows may start
            // as several processes, is gathered into one batch before the dialog opens.
            List<string> sources = Collect(root, 900, out already);
            if (sources.Count == 0)
            {
                if (already > 0)
                {
                    balloonTitle = "Already in ALVETOR";
                    balloonText = already == 1
                        ? "That item is already in your ALVETOR folder."
                        : already + " items are already in your ALVETOR folder.";
                    balloonFolder = root;
                }
                return 0;
            }

            // Let the user choose where the batch goes, then copy it there.
            int code = RunBatch(root, destinations, sources, already,
                ref balloonTitle, ref balloonText, ref balloonFolder);

            // Items staged after the dialog may have opened (the queue file exists as soon
            // as they arrive). Give them one short quiet period rather than leaving them
            // waiting on an instance that has already finished.
            int stillInside;
            // These shorter passes catch sends that came after a dialog's final drain, and run
            // until one finds nothing. Each result replaces code and the balloon text, so the
            // notification describes the last batch copied.
            List<string> more = Collect(root, 300, out stillInside);
            while (more.Count > 0)
            {
                string t = null, x = null, f = null;
                code = RunBatch(root, destinations, more, stillInside, ref t, ref x, ref f);
                if (t != null)
                {
                    balloonTitle = t;
                    balloonText = x;
                    balloonFolder = f;
                }
                more = Collect(root, 300, out stillInside);
            }

            // Stale items only get their own notice when no other balloon is shown.
            // _discardedItems builds up over every Drain call this process made.
            if (_discardedItems > 0 && balloonTitle == null)
            {
                balloonTitle = "Some items weren't sent";
                balloonText = (_discardedItems == 1
                    ? "One item you chose to send wasn't sent, because it waited too long."
                    : _discardedItems + " items you chose to send weren't sent, because they waited too long.")
                    + " Please try sending them again.";
                balloonFolder = root;
            }
            return code;
        }

        static int RunBatch(string root, List<Dest> destinations, List<string> sources, int already,
            ref string balloonTitle, ref string balloonText, ref string balloonFolder)
        {
            string dest;
            bool share = false;
            try
            {
                dest = ChooseDestination(root, destinations, sources, already, out share);
            }
            catch (Exception e)
            {
                // If the picker cannot start, sending into the top level still beats
                // refusing to copy at all.
                Common.Log(LogFile, "destination dialog failed (" + e.Message + "), using the ALVETOR folder");
                dest = root;
                share = false;
            }
            if (dest == null)
            {
                Common.Log(LogFile, "cancelled by user, " + sources.Count + " item(s) discarded");
                return 0;
            }

            // Pick up anything that was queued while the picker was open.
            int picked;
            // A quiet period of 0 means a single drain with no waiting. Paths that are already
            // inside ALVETOR add to the "already there" count, and Distinct keeps a path queued
            // twice from being copied twice.
            List<string> arrived = Collect(root, 0, out picked);
            if (arrived.Count > 0)
            {
                sources = sources.Concat(arrived).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                already += picked;
            }

            // Snapshot the target before the copy, so a folder share afterwards can tell
            // whether ALVETOR already has other items in it. Otherwise sending a single
            // item into a folder that already has contents would silently share them all.
            HashSet<string> before = share ? Entries(dest) : null;

            Common.Log(LogFile, "sending " + sources.Count + " item(s) to " + dest);
            int rc = ShellCopy(sources, dest);

            if (rc != 0)
            {
                // 1223 is the copy being cancelled: being told "no" is not an error.
                Common.Log(LogFile, "copy returned " + rc);
                if (rc != 1223)
                {
                    string reason;
                    switch (rc)
                    {
                        case 5: reason = "Windows refused access to that folder."; break;
                        case 206: reason = "The path is too long for Windows."; break;
                        default: reason = "Windows reported error " + rc + "."; break;
                    }
                    MessageBox.Show("Some items could not be copied to " + Shown(root, dest) +
                        ".\n\n" + reason,
                        "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return 3;
            }

            // Only a copy that succeeded is remembered as a destination. A cancelled or failed
            // copy returns before this point.
            Store.Remember(root, destinations, dest);

            if (share)
            {
                ShareIt(root, dest, sources, before);
            }

            balloonTitle = "Sent to ALVETOR";
            balloonText = Describe(sources) + " copied to " + Shown(root, dest) + ". Uploading now." +
                (already > 0 ? "  " + (already == 1 ? "One was already there." : already + " were already there.") : "");
            balloonFolder = dest;
            Common.Log(LogFile, "sent " + sources.Count + " item(s) to " + dest);
            return 0;
        }

        static string ChooseDestination(string root, List<Dest> destinations,
            List<string> sources, int already, out bool shareAfter)
        {
            string what = Describe(sources);
            bool many = sources.Count > 1;
            shareAfter = false;
            // Each continue shows the dialogs again after a refused or unusable choice. The loop
            // only ends on a usable folder or a cancel.
            while (true)
            {
                bool first = destinations.Count == 0;
                bool standing = false;
                if (!first)
                {
                    using (var choose = new ChooseForm(root, destinations, what, already, many))
                    {
                        var r = choose.ShowDialog();
                        if (r != DialogResult.OK)
                        {
                            return null;
                        }
                        standing = choose.ShareAfter;
                        if (!choose.WantsPicker)
                        {
                            string d = choose.Chosen;
                            if (!Usable(root, d) || ShareRefused(root, d, sources.Count, choose.ShareAfter)) continue;
                            shareAfter = choose.ShareAfter;
                            return d;
                        }
                    }
                }
                using (var picker = new PickerForm(root, "Send", "Choose a folder",
                    "Anywhere inside your ALVETOR folder", "Sending to:  ", true))
                {
                    var r = picker.ShowDialog();
                    if (r != DialogResult.OK)
                    {
                        // The picker is the only dialog when no destinations are stored yet, so
                        // cancelling it cancels the send. Otherwise the user goes back to the list
                        // of remembered folders.
                        if (first) return null;
                        continue;
                    }
                    string d = picker.Chosen;
                    if (!Usable(root, d) || ShareRefused(root, d, sources.Count,
                        picker.ShareAfter || standing))
                        continue;
                    // A share ticked in the first dialog still applies after switching to the
                    // picker.
                    shareAfter = picker.ShareAfter || standing;
                    return d;
                }
            }
        }

        /// <summary>
        /// Why a batch cannot be shared as it stands, or null when it can. Several items
        /// can only be shared as their folder, and the top level cannot be shared.
        /// </summary>
        internal static string ShareProblem(string root, string dest, int items, bool share)
        {
            // A single item can be shared on its own, so only two or more items aimed at the top
            // level are refused. The check runs before the copy, so nothing lands anywhere first.
            if (!share || items < 2 || dest == null)
            {
                return null;
            }
            // Trailing backslashes are trimmed on both sides, so "C:\MF\" and "C:\MF" count as the
            // same folder.
            string d = dest.TrimEnd('\\');
            if (!string.Equals(d, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return "Several items can only be shared together as the folder they are in, " +
                "and the top level of ALVETOR can't be shared.\n\n" +
                "Choose a folder inside ALVETOR for them (use “New folder” in “Send to another folder” to make one), " +
                "or untick “share it afterwards”.";
        }

        static bool ShareRefused(string root, string dest, int items, bool share)
        {
            string problem = ShareProblem(root, dest, items, share);
            if (problem == null)
            {
                return false;
            }
            Common.Log(LogFile, "refused before copying: share of " + items + " items at the top level");
            MessageBox.Show(problem, "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return true;
        }

        /// <summary>
        /// The entries a copy just put into ALVETOR, carrying the name Windows gave them
        /// where the name collided: "report (2).pdf" or "photos - Copy (2)".
        /// The share option shares those, even when a folder already holds one of the
        /// items or a folder of the same name (Windows names copied folders "X - Copy",
        /// never "X (2)").
        /// </summary>
        internal static List<string> CopiedEntries(IEnumerable<string> added, IList<string> sources)
        {
            var found = new List<string>();
            foreach (string e in added)
            {
                // TrimEnd keeps GetFileName from returning an empty string for a path that ends in
                // a backslash.
                string name = Path.GetFileName(e.TrimEnd('\\'));
                foreach (string s in sources)
                {
                    string src = Path.GetFileName(s.TrimEnd('\\'));
                    string sBase = Path.GetFileNameWithoutExtension(src);
                    string sExt = Path.GetExtension(src);
                    bool dir = Directory.Exists(s);
                    if (dir)
                    {
                        // Folders keep their full name as the base. For example, "v1.2 - Copy"
                        // matches a source folder "v1.2", because ".2" is not treated as an
                        // extension.
                        sBase = src;
                        sExt = "";
                    }
                    if (string.Equals(name, src, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(e);
                        break;
                    }
                    // This accepts the exact name, "name (3).ext" or "name - Copy (2)". For
                    // "report.pdf", "report (2).pdf" leaves " (2)" between the base and the
                    // extension, and that matches.
                    if (name.StartsWith(sBase, StringComparison.OrdinalIgnoreCase) &&
                        name.EndsWith(sExt, StringComparison.OrdinalIgnoreCase) &&
                        System.Text.RegularExpressions.Regex.IsMatch(
                            name.Substring(sBase.Length, name.Length - sBase.Length - sExt.Length),
                            @"^( \(\d+\)| - Copy( \(\d+\))?)$"))
                    {
                        found.Add(e);
                        break;
                    }
                }
            }
            return found;
        }

        static bool Usable(string root, string dest)
        {
            if (dest == null) return false;
            string problem = null;
            if (!Directory.Exists(dest))
            {
                problem = "That folder isn't there any more - choose another.";
            }
            else if (!Common.IsInside(dest, root))
            {
                problem = "That folder isn't inside ALVETOR - choose another.";
            }
            else
            {
                // The copy needs a folder it can write into. A read-only target would
                // otherwise show a Windows error after the dialog has already closed.
                try
                {
                    // The probe file has a random name, so it cannot clash with a real file or
                    // with another probe. It is deleted at once.
                    string probe = Path.Combine(dest, "~mf" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp");
                    using (File.Create(probe)) { }
                    File.Delete(probe);
                }
                catch
                {
                    problem = "You can't add files to that folder. Choose another.";
                }
            }
            if (problem != null)
            {
                MessageBox.Show(problem, "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gather queued paths until the queue has stayed empty for quietMs. Paths may be
        /// written by instances still catching up; anything inside the folder is counted
        /// rather than copied.
        /// </summary>
        static List<string> Collect(string root, int quietMs, out int alreadyInside)
        {
            var all = new List<string>();
            // waited goes back to 0 whenever something arrives, so the wait only ends after
            // quietMs passes with nothing new. With quietMs at 300, that takes two empty rounds of
            // 150 ms.
            for (int waited = 0; waited < quietMs; waited += 150)
            {
                var batch = Drain();
                if (batch.Count > 0)
                {
                    all.AddRange(batch);
                    waited = 0;
                }
                Thread.Sleep(150);
            }
            // This last drain runs even when quietMs is 0, so that case is one immediate read.
            all.AddRange(Drain());

            var unique = all.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            var inside = unique.Where(p => Common.IsInside(p, root)).ToList();
            alreadyInside = inside.Count;
            return unique.Except(inside, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Take every queued path from disk, one file per send.</summary>
        static List<string> Drain()
        {
            var paths = new List<string>();
            string dir;
            try { dir = QueueDir(); } catch { return paths; }

            foreach (string f in Directory.GetFiles(dir, "*.q"))
            {
                try
                {
                    // An abandoned file is dropped rather than copied long after it was sent.
                    if (DateTime.UtcNow - File.GetCreationTimeUtc(f) > StaleQueueAge)
                    {
                        string[] expired = null;
                        try { expired = File.ReadAllLines(f, System.Text.Encoding.UTF8); } catch { }
                        Common.Log(LogFile, "dropping stale queue file " + Path.GetFileName(f) +
                            (expired == null ? "" : " (" + expired.Length + " item(s))"));
                        File.Delete(f);
                        if (expired != null && expired.Length > 0)
                        {
                            _discardedItems += expired.Length;
                        }
                        continue;
                    }

                    string[] lines = File.ReadAllLines(f, System.Text.Encoding.UTF8);
                    // Delete before trusting the contents, so a file that cannot be
                    // removed is noticed rather than copied again by the next leader.
                    try { File.Delete(f); }
                    catch (Exception) { Common.Log(LogFile, "queue file survived delete: " + Path.GetFileName(f)); continue; }
                    paths.AddRange(lines);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return paths;
        }

        static string Describe(List<string> sources)
        {
            if (sources.Count == 1)
            {
                string p = sources[0].TrimEnd('\\');
                return Directory.Exists(p) ? Path.GetFileName(p) + " (folder)" : Path.GetFileName(p);
            }
            int folders = sources.Count(p => Directory.Exists(p));
            int files = sources.Count - folders;
            string f = files == 1 ? "1 file" : files + " files";
            string d = folders == 1 ? "1 folder" : folders + " folders";
            // For example, two files and one folder give "2 files and 1 folder". No "0 files" ever
            // appears.
            return folders == 0 ? f : files == 0 ? d : f + " and " + d;
        }

        static string Shown(string root, string dest)
        {
            string rel = Store.Relative(root, dest);
            // An empty relative path means the top level itself.
            return rel.Length == 0 ? "your ALVETOR folder" : rel.Replace("\\", " \\ ");
        }

        static void StartClient()
        {
            try
            {
                string client = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "alvetor.exe");
                if (File.Exists(client)) Process.Start(client);
            }
            catch { }
        }

        /// <summary>Every item already inside dir, to tell new copies from old neighbours.</summary>
        static HashSet<string> Entries(string dir)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string p in Directory.GetFileSystemEntries(dir))
                {
                    set.Add(p);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return set;
        }

        static void ShareIt(string root, string dest, List<string> sources, HashSet<string> before)
        {
            string target = dest;
            int added = -1;
            if (before != null)
            {
                // Entries are compared by full path against the snapshot taken before the copy, so
                // anything new in the folder appears here.
                var inFolder = Entries(dest).Where(p => !before.Contains(p)).ToList();
                added = inFolder.Count;
                // Name the copies Windows just made, rather than whatever was newest in
                // the folder: another item arriving mid-copy would otherwise be shared in
                // their place.
                var copied = CopiedEntries(inFolder, sources);
                if (copied.Count != inFolder.Count)
                {
                    Common.Log(LogFile, "ignored " + (inFolder.Count - copied.Count) +
                        " new entr(ies) that are not the sent items");
                }
                inFolder = copied;
                // A single identified copy becomes the share target. Zero or several leave the
                // target as the folder, and the user is asked below.
                if (inFolder.Count == 1)
                {
                    target = inFolder[0];
                }
                else
                {
                    Common.Log(LogFile, "could not identify a single copied item (" + inFolder.Count +
                        " new); the folder is the share target");
                }
            }

            // Could not name the copy: the honest fallback is sharing the folder, and
            // only that. Sharing it silently against pre-existing items would expose
            // them as well as what was just sent.
            if (target.TrimEnd('\\').Equals(dest.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                string label = Path.GetFileName(dest.TrimEnd('\\'));
                if (string.IsNullOrEmpty(label)) label = Shown(root, dest);
                // The snapshot only holds what was in the folder before the copy, so this count
                // warns about other people's items and not the ones just sent.
                int existing = before == null ? 0 : before.Count;
                string message = (sources.Count == 1
                        ? "The item you sent will be shared as part of a folder.\n\n"
                        : "You sent " + sources.Count + " items, and they can only be shared together.\n\n") +
                    "ALVETOR will share the whole “" + label + "” folder." +
                    (existing > 0 ? "\n\nThat also gives the person you choose access to the " +
                        existing + " item" + (existing == 1 ? "" : "s") + " already in it." : "") +
                    "\n\nShare the folder?";
                var answer = MessageBox.Show(message, "Share “" + label + "”?",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (answer != DialogResult.OK)
                {
                    Common.Log(LogFile, "folder share declined by the user (" + label + ", " +
                        existing + " existing item(s), " + added + " added)");
                    return;
                }
                Common.Log(LogFile, "user accepted sharing the whole folder " + label +
                    " (" + existing + " existing item(s))");
            }
            string whole = target.TrimEnd('\\');
            // The top level is checked again here, because a single item sent to the root with
            // nothing identified falls back to the folder itself.
            if (string.Equals(whole, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                // The client refuses to share the whole ALVETOR folder, so there is no
                // point waiting for the upload to finish only to say so.
                Common.Log(LogFile, "share target is the top level; not waiting for an upload the client will refuse to share");
                MessageBox.Show(
                    "The top level of your ALVETOR folder can't be shared.\n\n" +
                    "Move the items into a folder inside it, then right-click that folder and choose Share options.",
                    "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            string name = Path.GetFileName(target.TrimEnd('\\'));
            if (string.IsNullOrEmpty(name)) name = Shown(root, target);

            // The copy is ours, but the upload is not: the client has to create the share
            // once the folder is on the server. The wait window covers that wait and can
            // be dismissed. Cancelling leaves the items uploading and simply gets no
            // share dialog, which is what a cancel should mean.
            _shareCancelled = false;
            _clientGone = false;

            bool ok = false;
            string error = null;
            // The wait for the upload runs on its own thread. The loop below keeps the wait window
            // responding through DoEvents. IsBackground keeps a worker still waiting after a
            // cancel from holding the process open.
            var worker = new Thread(() => ok = ShareOverPipe(target, out error));
            worker.IsBackground = true;
            using (var wait = new WaitForm(name))
            {
                wait.Show();
                worker.Start();
                while (worker.IsAlive && !wait.Cancelled)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                bool cancelled = wait.Cancelled;
                wait.Close();
                if (cancelled)
                {
                    _shareCancelled = true;
                    Common.Log(LogFile, "share cancelled while waiting for " + name + " to upload");
                    return;
                }
            }
            // The Join is only reached once the worker has finished. After a cancel the function
            // returns without joining.
            worker.Join();

            if (ok)
            {
                Common.Log(LogFile, "opened the sharing window for " + target);
            }
            else
            {
                Common.Log(LogFile, "share failed: " + error);
                // A null error after a cancel never gets here, because the cancelled path returns
                // earlier.
                MessageBox.Show(error + (_clientGone
                        ? "\n\nStart ALVETOR again. Once it has finished uploading " + name +
                          ", right-click it in your ALVETOR folder and choose Share options."
                        : "\n\nYou can still share it: open your ALVETOR folder, right-click " +
                          name + " and choose Share options."),
                    "Send to ALVETOR", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>The client-side half of a folder share, over this PC's pipe instance.</summary>
        static bool ShareOverPipe(string target, out string error)
        {
            error = null;
            using (var pipe = new ClientPipe())
            {
                if (!pipe.Connect(5000))
                {
                    error = "ALVETOR isn't running, so the sharing window couldn't be opened.";
                    return false;
                }
                if (!ClientRequest.WaitUntilSynced(pipe, target, ShareWaitSeconds, out error))
                {
                    // The upload wait can fail because the pipe closed. That is recorded so the
                    // message tells the user to start the client again.
                    _clientGone = pipe.Closed;
                    return false;
                }
                // This is checked after the wait but before the dialog request, so a cancel that
                // arrives while the upload finishes still stops the sharing window from opening.
                if (_shareCancelled)
                {
                    // The user chose to stop waiting. The items are already where they
                    // were sent; opening the sharing dialog now would contradict the box
                    // they just confirmed.
                    Common.Log(LogFile, "upload finished after the user cancelled; sharing window NOT opened for " + target);
                    error = null;
                    return false;
                }
                return ClientRequest.OpenShareDialog(pipe, target, out error);
            }
        }

        static int ShellCopy(List<string> sources, string dest)
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_COPY,
                // Trailing backslashes are trimmed from every source path.
                pFrom = string.Join("\0", sources.Select(s => s.TrimEnd('\\'))) + "\0\0",
                pTo = dest + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_RENAMEONCOLLISION | FOF_NOCONFIRMMKDIR,
                lpszProgressTitle = "Sending to ALVETOR",
            };
            int rc = SHFileOperation(ref op);
            // SHFileOperation can return 0 even when the user stopped the copy part way, so
            // fAnyOperationsAborted is folded into the cancel code 1223. Callers then treat a user
            // abort exactly like a cancelled copy: a failure code of 3 but no warning box.
            return rc != 0 ? rc : (op.fAnyOperationsAborted ? 1223 : 0);
        }

        static void Notify(string title, string text, string folder)
        {
            using (var icon = new NotifyIcon())
            {
                try
                {
                    string ico = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ALVETOR.ico");
                    icon.Icon = File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Information;
                }
                catch { icon.Icon = System.Drawing.SystemIcons.Information; }
                icon.Text = "ALVETOR";
                icon.Visible = true;
                icon.BalloonTipClicked += delegate
                {
                    // The folder path is quoted so that spaces in it reach Explorer as one
                    // argument.
                    try { Process.Start("explorer.exe", "\"" + folder + "\""); } catch { }
                };
                icon.ShowBalloonTip(5000, title, text + "\nClick to open the folder.", ToolTipIcon.Info);

                // The balloon is shown for 5 seconds. Messages keep being pumped for 6, because
                // disposing the icon earlier would remove the balloon and its click handler.
                DateTime until = DateTime.UtcNow.AddSeconds(6);
                while (DateTime.UtcNow < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                icon.Visible = false;
            }
        }
    }
}
