using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlveTor
{
    internal sealed class PickerForm : Form
    {
        private readonly string _root;
        private readonly TreeView _tree;
        private readonly Label _preview, _warn;
        private readonly Button _ok, _newFolder;
        private readonly string _previewLead;
        private readonly CheckBox _share;
        /// <summary>
        /// Folder path picked on OK; null after Cancel.
        /// </summary>
        public string Chosen;

        /// <summary>
        /// Whether the person also asked to share what was just sent. False when this dialog has no such option.
        /// </summary>
        public bool ShareAfter { get { return _share != null && _share.Checked; } }

        public PickerForm(string root) : this(root, "Send", "Choose a folder", "Anywhere inside your ALVETOR folder", "Sending to:  ") { }
        public PickerForm(string root, string verb, string title, string subtitle, string previewLead) : this(root, verb, title, subtitle, previewLead, false) { }

        public PickerForm(string root, string verb, string title, string subtitle, string previewLead, bool withShareOption)
        {
            _root = root;
            _previewLead = previewLead;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;   // the same proportions at 100%, 125%, 150% and 200%
            BackColor = Color.White;
            Font = Ui.F(9.75f, FontStyle.Regular);
            Text = title;
            // The extra 28 pixels hold the share checkbox at y 462.
            ClientSize = new Size(460, withShareOption ? 548 : 520);
            Ui.Header(this, title, subtitle);

            Panel frame = new Panel
            {
                Location = new Point(24, 108), Size = new Size(412, 300),
                BackColor = Color.White, BorderStyle = BorderStyle.None, Padding = new Padding(1)
            };
            // Drawn, not the native thick sunken rule: one hairline, in the palette.
            frame.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Ui.TreeLine))
                    e.Graphics.DrawRectangle(p, 0, 0, frame.Width - 1, frame.Height - 1);
            };
            _tree = new TreeView
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ItemHeight = 26,
                FullRowSelect = true, HideSelection = false,
                ShowLines = false, ShowRootLines = true, ShowPlusMinus = true,
                PathSeparator = "\\"
            };
            _tree.BeforeExpand += BeforeExpand;
            _tree.AfterSelect += AfterSelect;
            _tree.AfterLabelEdit += AfterLabelEdit;
            _tree.LabelEdit = true;     // so a new folder's name can be typed in place
            frame.Controls.Add(_tree);
            Controls.Add(frame);

            _preview = new Label
            {
                Location = new Point(24, 418), Size = new Size(412, 20),
                ForeColor = Ui.Ink, Font = Ui.F(9f, FontStyle.Regular), AutoEllipsis = true
            };
            Controls.Add(_preview);
            _warn = new Label { Location = new Point(24, 438), Size = new Size(412, 20), ForeColor = Ui.Warn, Font = Ui.F(8.5f, FontStyle.Regular), AutoEllipsis = true };
            Controls.Add(_warn);

            if (withShareOption)
            {
                _share = new CheckBox
                {
                    Text = "…and share it with someone afterwards", Location = new Point(24, 462),
                    Size = new Size(412, 24), ForeColor = Ui.Ink, Font = Ui.F(9.25f, FontStyle.Regular),
                    FlatStyle = FlatStyle.System
                };
                Controls.Add(_share);
            }

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Ui.Footer };
            footer.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Ui.Line))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            _newFolder = Ui.Secondary("&New folder", 24, 14);
            _newFolder.Width = 120;
            _ok = Ui.Primary(verb, 228, 14);
            Button cancel = Ui.Secondary("Cancel", 340, 14);
            _newFolder.Click += delegate { NewFolder(); };
            _ok.Click += delegate { Accept(); };
            // Chosen is cleared so a caller reading it after Cancel never gets a path.
            cancel.Click += delegate { Chosen = null; DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(_newFolder);
            footer.Controls.Add(_ok);
            footer.Controls.Add(cancel);
            Controls.Add(footer);

            AcceptButton = _ok;
            CancelButton = cancel;

            // Ctrl+Shift+N creates a folder inside the selected one and renames it in place.
            KeyPreview = true;
            KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Handled stops the key from reaching the focused control as well.
                if (e.Control && e.Shift && e.KeyCode == Keys.N) { NewFolder(); e.Handled = true; }
            };

            // The root node's Tag is the root path; every node with a path keeps it in Tag, and a
            // node without a path has a null Tag.
            TreeNode top = new TreeNode("ALVETOR") { Tag = root, NodeFont = Ui.F(9.75f, FontStyle.Bold) };
            _tree.Nodes.Add(top);
            Fill(top);
            top.Expand();
            _tree.SelectedNode = top;
            // An empty folder is still a valid answer; say so instead of leaving the person looking at a blank dialog and unsure.
            if (top.Nodes.Count == 0) _warn.Text = "Your ALVETOR folder has no subfolders yet. Use New folder to make one.";
            Ui.ShowFront(this);
        }

        private void Accept()
        {
            // With no selection the dialog stays open.
            if (_tree.SelectedNode == null) return;
            Chosen = (string)_tree.SelectedNode.Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        // --- listing ---
        // - Hidden and System entries are left out, so the folders a person actually works in are not pushed below the fold.
        // - A folder whose name starts with a dot (".git") is hidden whatever its attributes say, so it is left out too.
        private static bool Skip(DirectoryInfo di)
        {
            // Ordinal, so the test is for the dot character and nothing that culture rules might
            // treat as equal to it.
            if (di.Name.StartsWith(".", StringComparison.Ordinal)) return true;
            return (di.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        }

        // - A folder that exists but can vanish or lose permissions mid-listing must not leak a half-built node.
        // - A plain comparison sorts `10` before `9`. StrCmpLogicalW is the ordering Explorer uses, and the only one
        //   a person would recognise as their own.
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        private void Fill(TreeNode node)
        {
            // Clears the placeholder or old children first, so a second Fill never duplicates
            // entries.
            node.Nodes.Clear();
            string path = (string)node.Tag;
            // - Listing a network copy of ALVETOR can stall for several seconds; stop asking once it has taken as
            //   long as anyone would wait, and say so.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            bool cut = false;
            try
            {
                // The whole listing is taken before any node is added, so an exception here leaves
                // the node empty, not half filled.
                var kids = new DirectoryInfo(path).GetDirectories().Where(d => !Skip(d)).ToList();
                // Sorted in full before the time limit is checked, so the part shown is always the
                // first names in Explorer order.
                kids.Sort((a, b) => StrCmpLogicalW(a.Name, b.Name));
                foreach (DirectoryInfo d in kids)
                {
                    // Checked before each child, so when a listing runs past 2 seconds the rest is
                    // dropped and the marker below is added.
                    if (watch.ElapsedMilliseconds > 2000) { cut = true; break; }
                    TreeNode child = new TreeNode(d.Name) { Tag = d.FullName };
                    if ((d.Attributes & FileAttributes.ReadOnly) != 0) child.ForeColor = Ui.InkSoft;
                    // An empty node with a null Tag is the placeholder BeforeExpand checks for;
                    // the real children replace it on first expand.
                    child.Nodes.Add(new TreeNode());   // placeholder, so the +
                    node.Nodes.Add(child);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
            catch (PathTooLongException) { }
            catch (IOException) { }
            // Null Tag marks this node as not a folder: AfterSelect disables OK on it, and
            // NewFolder and rename ignore it.
            if (cut) node.Nodes.Add(new TreeNode("More folders not listed") { ForeColor = Ui.InkSoft, Tag = null });
        }

        private void BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Only a node still holding its placeholder is listed, so expanding it again keeps
            // whatever was created or renamed in it.
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null && e.Node.Nodes[0].Text.Length == 0) Fill(e.Node);
        }

        private void AfterSelect(object sender, TreeViewEventArgs e)
        {
            string path = e.Node.Tag as string;
            if (path == null) { _ok.Enabled = false; _newFolder.Enabled = false; return; }
            // A shared folder you only have download rights on cannot take new files into it.
            bool readOnly = false;
            // The root is never treated as read-only, even when its attribute is set; any error
            // reading attributes counts as writable.
            try { readOnly = (new DirectoryInfo(path).Attributes & FileAttributes.ReadOnly) != 0 && !path.Equals(_root, StringComparison.OrdinalIgnoreCase); }
            catch { }
            _ok.Enabled = !readOnly;
            _newFolder.Enabled = !readOnly;
            _warn.Text = readOnly ? "You can't add files to this folder. It's shared with you as read-only." : "";
            string rel = Ui.Relative(_root, path);
            // Separators are widened only for display; "a\b" is shown as "ALVETOR \ a \ b".
            _preview.Text = _previewLead + (rel.Length == 0 ? "ALVETOR (top level)" : "ALVETOR \\ " + rel.Replace("\\", " \\ "));
        }

        // --- folders ---

        private void NewFolder()
        {
            TreeNode parent = _tree.SelectedNode;
            if (parent == null || parent.Tag == null) return;
            string folder = (string)parent.Tag;
            try
            {
                parent.Expand();   // lists a never-opened folder first, so the new node joins its subfolders
                string name = "New folder";
                // Probes from "(2)" up until a name is free, the way Explorer numbers them.
                for (int i = 2; Directory.Exists(Path.Combine(folder, name)); i++) name = "New folder (" + i + ")";
                string full = Path.Combine(folder, name);
                Directory.CreateDirectory(full);
                TreeNode n = new TreeNode(name) { Tag = full };
                // Added directly instead of refilling, so the node can go into label edit straight
                // away.
                parent.Nodes.Add(n);
                parent.Expand();
                _tree.SelectedNode = n;
                n.BeginEdit();   // name it now instead of asking for one in yet another dialog
            }
            catch (Exception ex) { _warn.Text = "Couldn't create a folder here: " + ex.Message; }
        }

        private void AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // A null Label means editing was cancelled.
            if (e.Label == null) return;    // esc left the name it had
            string folder = e.Node.Tag as string;
            // The top node is the ALVETOR folder itself, which is never renamed from here.
            if (folder == null || e.Node.Parent == null) { e.CancelEdit = true; return; }
            string clean = e.Label.Trim();
            // An empty name, one a file name can't hold, one ending in a dot or one already taken is refused,
            // and the folder keeps the name it had.
            string parent = Path.GetDirectoryName(folder);
            // Trimmed first, so "  " counts as empty; a name differing only in case from its
            // current one is refused as taken, since Directory.Exists ignores case.
            bool disallowed = clean.Length == 0 || clean.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                              || clean.EndsWith(".", StringComparison.Ordinal)
                              || Directory.Exists(Path.Combine(parent, clean));
            if (disallowed) { e.CancelEdit = true; _warn.Text = "That name can't be used here. Try another."; return; }
            try
            {
                string full = Path.Combine(parent, clean);
                Directory.Move(folder, full);
                e.Node.Tag = full;
                // Children already listed under the old name take the new one, so picking one
                // still gives a folder that exists.
                Action<TreeNode> retag = null;
                retag = n => { foreach (TreeNode c in n.Nodes) if (c.Tag is string) { c.Tag = full + ((string)c.Tag).Substring(folder.Length); retag(c); } };
                retag(e.Node);
                // Run by hand because renaming does not raise AfterSelect, and the preview shows
                // the path.
                AfterSelect(_tree, new TreeViewEventArgs(e.Node));   // refresh the preview text
                _warn.Text = "";
            }
            catch (Exception ex) { e.CancelEdit = true; _warn.Text = "Couldn't rename: " + ex.Message; }
        }
    }
}
