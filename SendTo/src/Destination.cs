/*
 * Remembers which folders files were sent to, keeps them in a small per-account JSON ledger, and
 * offers them again in a picker dialog. Dest holds one remembered folder as a path relative to a
 * sync root, plus the connection key that names that root. Store loads, filters, orders, caps and
 * writes the ledger, and Remember moves the folder just used to the front before saving.
 * ChooseForm lists the ledger entries plus a top-level row and returns the chosen full path
 * through Chosen. It shares the caller's list instance and saves as soon as a row is removed or
 * put back. WaitForm only raises a Cancelled flag that a waiting caller polls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace AlveTor
{
    /// <summary>
    /// A place things were sent to before, so sharing stops meaning the same long folder
    /// scroll every time.
    /// </summary>
    internal sealed class Dest
    {
        /// <summary>Relative to the root, backslashes. Empty or "." is the root itself.</summary>
        public string Rel;
        /// <summary>
        /// Display name; Load falls back to the last path segment when the ledger has none.
        /// </summary>
        public string Name;
        /// <summary>Which connection it lives under, so the dialog can say so.</summary>
        public string Connection;
        /// <summary>
        /// Kept in UTC. It is DateTime.MinValue when the stored text is missing or unparsable, so
        /// such entries sort last in Load.
        /// </summary>
        public DateTime LastUsed;
        /// <summary>
        /// Raised by Remember and saved and loaded, but Load orders by LastUsed, not by this count.
        /// </summary>
        public int Uses;

        /// <summary>
        /// The top-level row that ChooseForm adds has Rel "", so this check keeps that row from
        /// being removed or written to the ledger.
        /// </summary>
        public bool IsRoot { get { return string.IsNullOrEmpty(Rel); } }

        /// <summary>The root this one belongs to. Null when its connection has since gone.</summary>
        string BaseRoot(string primaryRoot)
        {
            // With a connection, its path is found by a case-insensitive key match among the sync
            // folders; with none, the entry belongs to the primary root passed in.
            if (!string.IsNullOrEmpty(Connection))
            {
                foreach (SyncRoot r in Common.SyncFolders())
                    if (string.Equals(r.Key, Connection, StringComparison.OrdinalIgnoreCase)) return r.Path;
                // Returning null instead of falling back to primaryRoot keeps an entry from a
                // vanished connection from resolving into a different folder tree.
                return null;
            }
            return primaryRoot;
        }

        public string FullPath(string root)
        {
            string @base = BaseRoot(root);
            // A null base yields null: Accept then keeps the dialog open, and Load drops the entry
            // because Directory.Exists(null) is false.
            if (string.IsNullOrEmpty(@base)) return null;
            // For example, root C:\A with Rel Team\Plans gives C:\A\Team\Plans.
            return IsRoot ? @base : Path.Combine(@base, Rel);
        }

        /// <summary>The breadcrumb shown under the name, so identically named folders can be told apart.</summary>
        public string Where()
        {
            // The default label, kept for entries with no connection and for the primary
            // connection.
            string label = "ALVETOR";
            if (!string.IsNullOrEmpty(Connection))
            {
                SyncRoot primary = Common.Primary();
                // A non-primary connection takes the label of its matching sync folder; if no
                // folder matches, the default label stays.
                if (primary == null || !string.Equals(primary.Key, Connection, StringComparison.OrdinalIgnoreCase))
                    foreach (SyncRoot r in Common.SyncFolders())
                        if (string.Equals(r.Key, Connection, StringComparison.OrdinalIgnoreCase)) label = r.Label();
            }
            if (IsRoot) return "The top level of your " + label + " folder";
            // A single segment such as "Team" has no parent, so GetDirectoryName gives "" and the
            // breadcrumb is just the label.
            string dir = Path.GetDirectoryName(Rel);
            // Only the parent folders appear, since the name itself is on the line above. For Rel
            // "Team\Plans\Q3" this reads "ALVETOR \ Team \ Plans".
            return label + (string.IsNullOrEmpty(dir) ? "" : " \\ " + dir.Replace("\\", " \\ "));
        }
    }

    /// <summary>One small JSON file in %LOCALAPPDATA%. No settings screen: this is a ledger
    /// of places you already sent things, so there is nothing to configure.</summary>
    internal static class Store
    {
        /// <summary>
        /// Upper bound on entries, applied on load, in Remember and again when saving.
        /// </summary>
        const int Cap = 8;
        const string FileName = "send-destinations.json";

        /// <summary>
        /// Creating the directory on every call means neither reading nor writing fails because
        /// %LOCALAPPDATA%\ALVETOR is missing.
        /// </summary>
        static string PathOf()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALVETOR");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, FileName);
        }

        // The account the whole app uses: the WebDAV options at [0], else Webflow.
        static string AccountUrl()
        {
            // A missing setting becomes "", so it compares equal to a ledger written while the
            // setting was also missing.
            return Common.CfgValue("0\\url") ?? "";
        }

        static string AccountUser()
        {
            // The WebDAV user is preferred; the Webflow user is used only when no WebDAV user is
            // set.
            return Common.CfgValue("0\\dav_user") ?? Common.CfgValue("0\\webflow_user") ?? "";
        }

        /// <summary>A ledger from a different account points at folders that won't exist here.</summary>
        public static List<Dest> Load(string root)
        {
            var list = new List<Dest>();
            // Each early return yields an empty list: no file, a non-object document, a version
            // other than 1, a different account, or no destinations array.
            try
            {
                string path = PathOf();
                if (!File.Exists(path)) return list;
                object doc = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                Dictionary<string, object> o = doc as Dictionary<string, object>;
                if (o == null) return list;
                if (Json.Num(o, "version", 0) != 1) return list;

                Dictionary<string, object> acct = Json.Obj(o, "account");
                // A ledger with no account object is accepted; only an account that is present and
                // differs, compared case-insensitively, is rejected.
                if (acct != null)
                {
                    string url = Json.Str(acct, "url", "");
                    string user = Json.Str(acct, "user", "");
                    if (!string.Equals(url, AccountUrl(), StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(user, AccountUser(), StringComparison.OrdinalIgnoreCase)) return list;
                }

                List<object> items = Json.Arr(o, "destinations");
                if (items == null) return list;
                foreach (object it in items)
                {
                    Dictionary<string, object> d = it as Dictionary<string, object>;
                    if (d == null) continue;
                    // Slashes are trimmed only at the ends, so "/Team/Plans/" becomes
                    // "Team/Plans". An entry that trims to nothing is the root, which the dialog
                    // always adds itself, so it is skipped.
                    string rel = Json.Str(d, "path", "").Trim('\\', '/');
                    if (rel.Length == 0) continue;
                    var dest = new Dest();
                    dest.Rel = rel;
                    dest.Name = Json.Str(d, "name", Path.GetFileName(rel));
                    dest.Connection = Json.Str(d, "connection", "");
                    dest.Uses = (int)Json.Num(d, "uses", 0);
                    DateTime dt;
                    // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal
                    // converts text with an offset to UTC; a failed parse gives MinValue.
                    dest.LastUsed = DateTime.TryParse(Json.Str(d, "lastUsed", ""), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt) ? dt : DateTime.MinValue;
                    // The first entry for each case-insensitive pair of Rel and Connection wins,
                    // with a null connection treated as "".
                    if (!list.Any(x => string.Equals(x.Rel, dest.Rel, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.Connection ?? "", dest.Connection ?? "", StringComparison.OrdinalIgnoreCase)))
                        list.Add(dest);
                }
                // The existence filter runs only when the root itself exists, so an unavailable
                // root does not empty the list. Entries whose folder is gone, or whose connection
                // no longer exists, are dropped.
                if (Directory.Exists(root)) list = list.Where(d => Directory.Exists(d.FullPath(root))).ToList();
                // Newest first, then cut to Cap; LINQ ordering is stable, so entries with equal
                // times keep their file order.
                list = list.OrderByDescending(d => d.LastUsed).Take(Cap).ToList();
            }
            catch (Exception ex)
            {
                // Lost, not corrupt: losing the habit list is cheap, crashing the send is not.
                Common.Log("send.log", "destinations unreadable, starting clean: " + ex.Message);
                // Any failure, even midway through parsing, returns a fresh empty list rather than
                // the partly built one.
                return new List<Dest>();
            }
            return list;
        }

        public static void Save(string root, List<Dest> list)
        {
            try
            {
                var b = new StringBuilder();
                // The JSON is built by hand, with Json.Q quoting each string. The "root" value is
                // written but Load never reads it.
                b.Append("{\"version\":1,\n \"account\":{\"url\":").Append(Json.Q(AccountUrl()))
                 .Append(",\"user\":").Append(Json.Q(AccountUser())).Append("},\n \"root\":").Append(Json.Q(root))
                 .Append(",\n \"destinations\":[");
                // Only the first Cap items are written, so the caller's order decides what
                // survives; Remember keeps the most recent at index 0.
                for (int i = 0; i < list.Count && i < Cap; i++)
                {
                    Dest d = list[i];
                    if (d.IsRoot) continue;
                    if (i > 0) b.Append(",");
                    b.Append("\n   {\"path\":").Append(Json.Q(d.Rel))
                     .Append(",\"name\":").Append(Json.Q(d.Name))
                     .Append(",\"connection\":").Append(Json.Q(d.Connection ?? ""))
                     .Append(",\"lastUsed\":").Append(Json.Q(d.LastUsed.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)))
                     .Append(",\"uses\":").Append(d.Uses.ToString(CultureInfo.InvariantCulture)).Append("}");
                }
                b.Append("]}\n");

                string path = PathOf();
                // Writing to a temp file first means a failed write leaves the old ledger intact.
                // The delete is needed because File.Move throws when the target already exists.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, b.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { Common.Log("send.log", "could not save destinations: " + ex.Message); }
        }

        /// <summary>Remember whatever was just sent to. Best effort; never blocks a send.</summary>
        public static void Remember(string root, List<Dest> list, string fullPath)
        {
            // The sync root containing the path decides both the base for the relative path and
            // the connection key. With none, the primary root and an empty connection are used.
            SyncRoot sr = Common.RootFor(fullPath);
            string baseRoot = sr != null ? sr.Path : root;
            string connection = sr != null ? sr.Key : "";
            string rel = Relative(baseRoot, fullPath);
            // This uses the same identity rule as Load's duplicate check, so one folder never gets
            // two entries.
            Dest found = list.FirstOrDefault(d => string.Equals(d.Rel, rel, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Connection ?? "", connection, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                // An empty rel means the root itself or a path outside any root; it is not
                // recorded, but the list is still saved.
                if (rel.Length == 0) { Save(root, list); return; }
                found = new Dest { Rel = rel, Name = Path.GetFileName(rel), Connection = connection };
                list.Insert(0, found);
            }
            else { list.Remove(found); list.Insert(0, found); }
            // Whether new or found, the entry now sits at index 0, and its time and count are
            // brought up to date.
            found.LastUsed = DateTime.UtcNow;
            found.Uses++;
            while (list.Count > Cap) list.RemoveAt(list.Count - 1);
            // The trim just above removes entries from the end, which after an insert at 0 are the
            // least recently used.
            Save(root, list);
        }

        /// <summary>Path below a root, or "" when it is the root itself or outside it.</summary>
        public static string Relative(string root, string full)
        {
            // Trailing backslashes are trimmed so that C:\A\ and C:\A compare equal.
            string r = root.TrimEnd('\\'), f = full.TrimEnd('\\');
            if (f.Equals(r, StringComparison.OrdinalIgnoreCase)) return "";
            // Requiring the separator stops C:\AB\x from counting as inside C:\A. For example,
            // root C:\A and C:\A\Team\Plans give Team\Plans.
            if (f.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return f.Substring(r.Length + 1);
            return "";
        }
    }

    /// <summary>Pick a destination. Draws the folders it has seen before and lets one be
    /// removed or taken back; those are the two things a plain folder dialog cannot do.</summary>
    internal sealed class ChooseForm : Form
    {
        readonly string _root;
        readonly List<Dest> _list;
        readonly ListBox _box;
        readonly Label _hint;
        /// <summary>
        /// Only one removal can be undone; a second removal overwrites this.
        /// </summary>
        Dest _undo;
        int _undoAt = -1;
        /// <summary>
        /// Recreated by each Flash call.
        /// </summary>
        Timer _hintTimer;

        /// <summary>The chosen folder's full path. Null when cancelled.</summary>
        public string Chosen;
        /// <summary>Set when "Send to another folder" was pressed; the caller opens the
        /// picker eagerly, pre-rooted here.</summary>
        public bool WantsPicker;
        readonly CheckBox _share;
        /// <summary>
        /// True only when the checkbox exists and is ticked.
        /// </summary>
        public bool ShareAfter { get { return _share != null && _share.Checked; } }

        /// <param name="alreadyCount">Of the things being sent, how many are under the
        /// root already and will not be copied. Said plainly up top so nobody wonders
        /// whether clicking a folder moves their file somewhere else.</param>
        public ChooseForm(string root, List<Dest> list, string what, int alreadyCount, bool plural)
        {
            _root = root; _list = list;
            // Rows shown are the list entries plus the root row, at most 5: two entries give 3
            // rows, and eight give 5 with the rest scrolling.
            int visible = Math.Min(5, list.Count + 1);
            int noteH = alreadyCount > 0 ? 50 : 0;
            // At least 56 pixels, or two lines of the message font plus 22, whichever is taller.
            int rowH = Math.Max(56, SystemFonts.MessageBoxFont.Height * 2 + 22);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White; Font = Ui.F(9.75f);
            Text = "Send to ALVETOR";
            // A fixed 294 for header, labels, link, checkbox and footer, plus the rows and the
            // note. With rowH 56, 3 rows and no note this gives 462.
            ClientSize = new Size(460, 164 + 130 + rowH * visible + noteH);
            Ui.Header(this, plural ? "Where should these go?" : "Where should this go?", what);

            // Content starts below the header drawn at the top; y moves down by the note height
            // when the note is shown.
            int y = 100;
            if (alreadyCount > 0)
            {
                Controls.Add(new Label { Text = alreadyCount == 1
                        ? "One of these is already in ALVETOR and won't be copied again."
                        : alreadyCount + " of these are already in ALVETOR and won't be copied again.",
                    Location = new Point(24, y), Size = new Size(412, 38),
                    BackColor = Ui.BrandSoft, ForeColor = Ui.Ink,
                    Padding = new Padding(10, 8, 10, 8), Font = Ui.F(9) });
                y += noteH;
            }
            Controls.Add(new Label { Text = "Send to", Location = new Point(24, y), AutoSize = true,
                ForeColor = Ui.Ink, Font = Ui.F(9.75f, FontStyle.Bold) });
            _hint = new Label { Text = "Click a folder. It stays on this list for next time.",
                Location = new Point(24, y + 22), Size = new Size(412, 20), ForeColor = Ui.InkSoft, Font = Ui.F(8.5f) };
            Controls.Add(_hint);

            _box = new ListBox { Location = new Point(24, y + 48), Size = new Size(412, rowH * visible),
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = rowH, IntegralHeight = false,
                BorderStyle = BorderStyle.None, BackColor = Color.White };
            _box.DrawItem += DrawRow;
            _box.MouseClick += RowClick;
            _box.MouseDoubleClick += (s, e) => Accept();
            _box.KeyDown += RowKey;
            // List entries come first in ledger order, so box index i matches list index i, which
            // Remove and UndoRemove rely on. The root row is appended last.
            foreach (Dest d in list) _box.Items.Add(d);
            _box.Items.Add(new Dest { Rel = "", Name = "ALVETOR (top level)" });
            // Index 0 is the most recent folder, or the root row when the list is empty.
            _box.SelectedIndex = 0;
            Controls.Add(_box);

            var more = new LinkLabel { Text = "Send to a&nother folder...", AutoSize = true,
                Location = new Point(24, y + 56 + rowH * visible),
                LinkColor = Ui.Brand, ActiveLinkColor = Ui.Brand, Font = Ui.F(9.25f), LinkBehavior = LinkBehavior.HoverUnderline };
            // This closes with OK while Chosen stays null, so the caller must check WantsPicker
            // before using Chosen.
            more.Click += (s, e) => { WantsPicker = true; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(more);

            _share = new CheckBox { Text = "…and share it with someone afterwards",
                Location = new Point(24, y + 84 + rowH * visible), Size = new Size(412, 24),
                ForeColor = Ui.Ink, Font = Ui.F(9.25f), FlatStyle = FlatStyle.System };
            Controls.Add(_share);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Ui.Footer };
            footer.Paint += (s, e) => { using (var p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
            Button send = Ui.Primary("Send", 228, 14), cancel = Ui.Secondary("Cancel", 340, 14);
            send.Click += (s, e) => Accept();
            cancel.Click += (s, e) => { Chosen = null; DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(send); footer.Controls.Add(cancel);
            Controls.Add(footer);
            AcceptButton = send; CancelButton = cancel;
            // KeyPreview lets Ctrl+Z reach the form even while the list box has focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Z) { UndoRemove(); e.Handled = true; }
            };
            Ui.ShowFront(this);
        }

        void Accept()
        {
            // When the path cannot be resolved because the connection is gone, the dialog stays
            // open instead of returning null with OK.
            Dest d = _box.SelectedItem as Dest;
            if (d == null) return;
            Chosen = d.FullPath(_root);
            if (string.IsNullOrEmpty(Chosen)) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A 22-pixel square, 12 pixels in from the right edge and vertically centred. Drawing and
        /// hit-testing share it, so the × and its click area match.
        /// </summary>
        static Rectangle CloseBox(Rectangle row) { return new Rectangle(row.Right - 34, row.Top + (row.Height - 22) / 2, 22, 22); }

        void DrawRow(object sender, DrawItemEventArgs e)
        {
            // DrawItem can arrive with index -1, for example while the box is empty.
            if (e.Index < 0 || e.Index >= _box.Items.Count) return;
            Dest d = (Dest)_box.Items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (var back = new SolidBrush(sel ? Ui.BrandSoft : Color.White)) e.Graphics.FillRectangle(back, e.Bounds);
            if (sel) using (var bar = new SolidBrush(Ui.Brand)) e.Graphics.FillRectangle(bar, new Rectangle(e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height));

            int x = e.Bounds.Left + 16;
            // The width minus 60 leaves room on the right for the × mark.
            using (var bold = Ui.F(9.75f, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, d.Name, bold,
                new Rectangle(x, e.Bounds.Top + 9, e.Bounds.Width - 60, 20), Ui.Ink,
                TextFormatFlags.EndEllipsis);
            using (var small = Ui.F(8.5f)) TextRenderer.DrawText(e.Graphics, d.Where(), small,
                new Rectangle(x, e.Bounds.Top + 29, e.Bounds.Width - 60, 20), Ui.InkSoft,
                TextFormatFlags.PathEllipsis);
            // The × appears only on the selected row, and never on the root row.
            if (sel && !d.IsRoot)
                using (var mark = Ui.F(12)) TextRenderer.DrawText(e.Graphics, "×", mark, CloseBox(e.Bounds), Ui.InkSoft,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (var line = new Pen(Ui.Line)) e.Graphics.DrawLine(line, e.Bounds.Left + 12, e.Bounds.Bottom - 1, e.Bounds.Right - 12, e.Bounds.Bottom - 1);
            e.DrawFocusRectangle();
        }

        void RowClick(object sender, MouseEventArgs e)
        {
            // The row is selected before the hit test, so a click on the × area of any non-root
            // row removes it in one click.
            int i = _box.IndexFromPoint(e.Location);
            if (i < 0) return;
            _box.SelectedIndex = i;
            Dest d = (Dest)_box.Items[i];
            if (!d.IsRoot && CloseBox(_box.GetItemRectangle(i)).Contains(e.Location)) Remove(i);
        }

        void RowKey(object sender, KeyEventArgs e)
        {
            // The Delete key removes the selected row, unless it is the root row.
            if (e.KeyCode != Keys.Delete || _box.SelectedIndex < 0) return;
            Dest d = _box.SelectedItem as Dest;
            if (d != null && !d.IsRoot) { Remove(_box.SelectedIndex); e.Handled = true; }
        }

        void Remove(int i)
        {
            // The box and the shared list both change and the ledger is saved at once, so the
            // removal stands even if the dialog is then cancelled.
            Dest d = (Dest)_box.Items[i];
            _undo = d; _undoAt = i;
            _box.Items.RemoveAt(i);
            _list.Remove(d);
            Store.Save(_root, _list);
            // Selection moves to the row that took the removed one's place, or to the last row.
            // The root row always remains, so the count is never zero.
            _box.SelectedIndex = Math.Min(i, _box.Items.Count - 1);
            Flash("Removed from the list. The folder itself wasn't changed.  Ctrl+Z to undo.");
        }

        void UndoRemove()
        {
            if (_undo == null || _undoAt < 0) return;
            // Clamping guards against an index that ran past the end after other changes.
            _box.Items.Insert(Math.Min(_undoAt, _box.Items.Count), _undo);
            _list.Insert(Math.Min(_undoAt, _list.Count), _undo);
            Store.Save(_root, _list);
            _box.SelectedIndex = _undoAt;
            // Clearing the undo state stops a second Ctrl+Z from inserting the same entry again.
            _undo = null; _undoAt = -1;
            Flash("Put back.");
        }

        void Flash(string text)
        {
            _hint.Text = text;
            // Disposing the previous timer stops an earlier message's timeout from cutting the new
            // one short.
            if (_hintTimer != null) _hintTimer.Dispose();
            _hintTimer = new Timer { Interval = 5000 };
            // After 5 seconds the default hint comes back, and the timer stops so it fires once.
            _hintTimer.Tick += (s, e) => { _hint.Text = "Click a folder. It stays on this list for next time."; _hintTimer.Stop(); };
            _hintTimer.Start();
        }
    }

    /// <summary>Shown while an upload finishes. Cancelled is polled by whatever is waiting.</summary>
    internal sealed class WaitForm : Form
    {
        /// <summary>
        /// volatile because it is set on the UI thread and read by whatever polls it, possibly on
        /// another thread.
        /// </summary>
        public volatile bool Cancelled;
        public WaitForm(string what)
        {
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White; Font = Ui.F(9.75f);
            Text = "Send to ALVETOR";
            ClientSize = new Size(420, 216);
            Ui.Header(this, "Nearly there…", what);
            Controls.Add(new Label { Text = "Waiting for it to finish uploading. ALVETOR will then open sharing, so you can choose who to share it with.",
                Location = new Point(24, 104), Size = new Size(372, 44), ForeColor = Ui.Ink, Font = Ui.F(9.25f) });
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Ui.Footer };
            footer.Paint += (s, e) => { using (var p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
            Button cancel = Ui.Secondary("Cancel", 296, 12);
            // Cancel does not close the form; it only sets the flag and leaves closing to the code
            // that polls it.
            cancel.Click += (s, e) => Cancelled = true;
            footer.Controls.Add(cancel);
            Controls.Add(footer);
            CancelButton = cancel;
            // A close with reason UserClosing, such as the title-bar button, also counts as a
            // cancel.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) Cancelled = true; };
            Ui.ShowFront(this);
        }
    }
}
