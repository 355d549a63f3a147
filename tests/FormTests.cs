/*
 * Drives the picker dialog, the destination chooser and Send's leader loop through their real
 * forms. Private handlers are called by reflection through Raise, and controls are found by type
 * through Find. A WinForms timer stands in for the user answering the dialogs. The sandboxed
 * alvetor.cfg and the destinations ledger supply the state the forms read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AlveTor.Tests
{
    // Jobs 2, 3 and 5 through their dialogs, which need a display (the tests run under xvfb-run).
    public class FormTests : Sandbox
    {
        /// <summary>
        /// Depth first, in Controls order: the first control of type T found at any depth wins.
        /// </summary>
        static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T ?? Find<T>(c);
                if (found != null) return found;
            }
            return null;
        }

        static void Raise(object target, string method, params object[] args)
        {
            // The overload is chosen by the arguments' runtime types, so every argument must be
            // non-null.
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }

        [Fact]
        public void PickerListsFoldersInExplorersOrderAndNamesNewOnesInPlace()
        {
            // ".hidden" is expected to be left out, and the others are expected in Explorer's
            // order: case is ignored and digit runs compare as numbers, so 2 comes before 10.
            foreach (string n in new[] { "folder 10", "folder 2", "Folder 1", ".hidden" }) Dir("ALVETOR", n);
            using (var picker = new PickerForm(Root))
            {
                TreeView tree = Find<TreeView>(picker);
                TreeNode top = tree.Nodes[0];
                Assert.Equal(new[] { "Folder 1", "folder 2", "folder 10" }, top.Nodes.Cast<TreeNode>().Select(n => n.Text));

                tree.SelectedNode = top.Nodes[1];
                // Ctrl+Shift+N is expected to make "New folder" under the selected node, with the
                // node's Tag holding its full path.
                Raise(picker, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.N));
                TreeNode made = tree.SelectedNode;
                Assert.Equal(Path.Combine(Root, "folder 2", "New folder"), made.Tag);

                // A name ending in a dot is refused through CancelEdit; " Plans " is trimmed, and
                // both the directory on disk and the node's Tag follow the rename.
                var refused = new NodeLabelEditEventArgs(made, "bad.");
                Raise(picker, "AfterLabelEdit", tree, refused);
                Assert.True(refused.CancelEdit);
                Raise(picker, "AfterLabelEdit", tree, new NodeLabelEditEventArgs(made, " Plans "));
                Assert.True(Directory.Exists(Path.Combine(Root, "folder 2", "Plans")));
                Assert.Equal(Path.Combine(Root, "folder 2", "Plans"), made.Tag);
            }
        }

        [Fact]
        public void PickerKeepsPathsRightAfterRenamesAndNewFolders()
        {
            Dir("ALVETOR", "Work", "Old"); Dir("ALVETOR", "Plan", "Inner");
            using (var picker = new PickerForm(Root))
            {
                TreeView tree = Find<TreeView>(picker);
                // Children come sorted, so Plan is at index 0 and Work at index 1.
                TreeNode top = tree.Nodes[0], plan = top.Nodes[0], work = top.Nodes[1];
                top.BeginEdit();
                var renameRoot = new NodeLabelEditEventArgs(top, "Elsewhere");
                // Renaming the top node, the sync root itself, is refused, and the directory stays
                // where it was.
                Raise(picker, "AfterLabelEdit", tree, renameRoot);
                Assert.True(renameRoot.CancelEdit);
                Assert.True(Directory.Exists(Root));

                // Work is expanded so its child node exists before the rename, after which the
                // child's Tag must show the new parent name.
                work.Expand();
                Raise(picker, "AfterLabelEdit", tree, new NodeLabelEditEventArgs(work, "Job"));
                Assert.Equal(Path.Combine(Root, "Job", "Old"), work.Nodes[0].Tag);

                tree.SelectedNode = plan;
                Raise(picker, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.N));
                Assert.Equal(new[] { "Inner", "New folder" }, plan.Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        [Fact]
        public void ASendArrivingWhileALaterBatchRunsIsCopiedToo()
        {
            SignedInCfg();
            // The queue folder sits under data, which XDG_DATA_HOME makes %LOCALAPPDATA% here.
            string team = Dir("ALVETOR", "Team"), queue = Dir("data", "ALVETOR", "sendq");
            var batches = new Queue<string[]>(new[] { "a", "b", "c" }.Select(b => new[] { b + "1.txt", b + "2.txt" }.Select(n =>
            {
                string path = Path.Combine(Dir("src"), n);
                File.WriteAllText(path, n);
                return path;
            }).ToArray()));
            // Each send writes the next batch's two file paths into a new uniquely named .q file
            // in the queue.
            Action send = () => File.WriteAllLines(Path.Combine(queue, Guid.NewGuid().ToString("N") + ".q"), batches.Dequeue());
            send();
            // Each batch goes to Team with sharing ticked; a new send arrives while "Share the folder?" is asked.
            var handled = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // The timer ticks only while a message loop runs, so it acts on the newest
                    // open form, and the HashSet makes it handle each form once.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (top == null || !handled.Add(top)) return;
                    TreeView tree = Find<TreeView>(top);
                    if (tree != null) tree.SelectedNode = tree.Nodes[0].Nodes[0];
                    CheckBox share = Find<CheckBox>(top);
                    // A form with a check box is the chooser: the test ticks sharing and accepts.
                    // A form with neither a tree nor a check box is the share question, which is
                    // cancelled after queueing the next batch.
                    if (share != null) { share.Checked = true; Raise(top, "Accept"); return; }
                    if (batches.Count > 0) send();
                    top.DialogResult = DialogResult.Cancel;
                };
                timer.Start();
                // Leader is run with three null arguments and returns once no work is left.
                typeof(Send).GetMethod("Leader", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[3]);
            }
            // Six files means all three batches arrived, including the two queued while a question
            // was open, and no .q file is left behind.
            Assert.Equal(6, Directory.GetFiles(team).Length);
            Assert.Empty(Directory.GetFiles(queue));
        }

        [Fact]
        public void ARemovedDestinationComesBackWithCtrlZ()
        {
            SignedInCfg();
            Store.Remember(Root, new List<Dest>(), Dir("ALVETOR", "Team"));
            List<Dest> list = Store.Load(Root);
            using (var choose = new ChooseForm(Root, list, "a.txt", 0, false))
            {
                ListBox box = Find<ListBox>(choose);
                // Delete removes the remembered destination from the ledger and one row from the
                // list; Ctrl+Z is expected to restore both.
                Raise(choose, "RowKey", box, new KeyEventArgs(Keys.Delete));
                Assert.Empty(Store.Load(Root));
                Assert.Single(box.Items);
                Raise(choose, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
                Assert.Equal("Team", Store.Load(Root).Single().Rel);
                Assert.Equal(2, box.Items.Count);
            }
        }
    }
}
