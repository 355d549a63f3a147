using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AlveTor.Tests
{
    // Jobs 3 and 5 through their dialogs, which need a display (the tests run under xvfb-run).
    public class FormTests : Sandbox
    {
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
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }

        [Fact]
        public void PickerListsFoldersInExplorersOrderAndNamesNewOnesInPlace()
        {
            foreach (string n in new[] { "folder 10", "folder 2", "Folder 1", ".hidden" }) Dir("ALVETOR", n);
            using (var picker = new PickerForm(Root))
            {
                TreeView tree = Find<TreeView>(picker);
                TreeNode top = tree.Nodes[0];
                Assert.Equal(new[] { "Folder 1", "folder 2", "folder 10" }, top.Nodes.Cast<TreeNode>().Select(n => n.Text));

                tree.SelectedNode = top.Nodes[1];
                Raise(picker, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.N));
                TreeNode made = tree.SelectedNode;
                Assert.Equal(Path.Combine(Root, "folder 2", "New folder"), made.Tag);

                var refused = new NodeLabelEditEventArgs(made, "bad.");
                Raise(picker, "AfterLabelEdit", tree, refused);
                Assert.True(refused.CancelEdit);
                Raise(picker, "AfterLabelEdit", tree, new NodeLabelEditEventArgs(made, " Plans "));
                Assert.True(Directory.Exists(Path.Combine(Root, "folder 2", "Plans")));
                Assert.Equal(Path.Combine(Root, "folder 2", "Plans"), made.Tag);
            }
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
