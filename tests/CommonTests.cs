/*
 * Runs Common's reading of alvetor.cfg against configs written by Sandbox.Cfg, covering roots, the
 * primary folder, sign-in and the lookup of the root that holds a path.
 */
using System.IO;
using Xunit;

namespace AlveTor.Tests
{
    public class CommonTests : Sandbox
    {
        [Fact]
        public void ReadsTheRootsThePrimaryFolderAndTheSignIn()
        {
            Assert.Null(Common.SyncFolder());    // no alvetor.cfg: not set up

            string team = Dir("Team");
            // Root is written with a trailing '/' and Team without one. The url and targetPath
            // lines don't match FolderKey, so three roots are read, and account 1's root comes
            // last.
            Cfg("0\\url=https://cloud.example.test", "0\\dav_user=ann",
                "0\\Folders\\1\\localPath=" + Root + "/", "0\\Folders\\1\\targetPath=/",
                "0\\Folders\\2\\localPath=" + team, "1\\Folders\\1\\localPath=" + Dir("Other") + "/");
            var roots = Common.SyncFolders();
            Assert.Equal(3, roots.Count);
            Assert.Equal("0\\Folders\\2", roots[1].Key);
            Assert.Equal(team, roots[1].Path);
            Assert.Equal("1", roots[2].Account);
            // SyncFolders trims the trailing separator, which is why Root matches exactly.
            Assert.Equal(Root, Common.SyncFolder());
            Assert.Equal("0\\Folders\\1", Common.Primary().Key);
            Assert.Equal("0", Common.AccountId());
            Assert.True(Common.SignedIn());

            // With a folder but no user, the folder is still found while SignedIn is false.
            Cfg("0\\url=https://cloud.example.test", "0\\Folders\\1\\localPath=" + Root);
            Assert.Equal(Root, Common.SyncFolder());
            Assert.False(Common.SignedIn());
            // An empty dav_user reads as null, so webflow_user supplies the user; with no
            // localPath line there is no primary folder.
            Cfg("0\\url=https://cloud.example.test", "0\\dav_user=", "0\\webflow_user=ann");
            Assert.True(Common.SignedIn());
            Assert.Null(Common.SyncFolder());
        }

        [Fact]
        public void RootForIsTheDeepestRootThatIsOrHoldsThePath()
        {
            string team = Dir("ALVETOR", "Team");
            Cfg("0\\Folders\\1\\localPath=" + Root + "/", "0\\Folders\\2\\localPath=" + team + "/");
            Assert.Equal("0\\Folders\\1", Common.RootFor(Path.Combine(Root, "a", "b.txt")).Key);
            Assert.Equal("0\\Folders\\1", Common.RootFor(Root + Path.DirectorySeparatorChar).Key);
            Assert.Equal("0\\Folders\\2", Common.RootFor(Path.Combine(team, "x")).Key);
            // Root followed by "2" shares Root's prefix but not the separator after it, so it lies
            // in no root.
            Assert.Null(Common.RootFor(Root + "2" + Path.DirectorySeparatorChar + "x"));
            Assert.Null(Common.RootFor(Home));
            Assert.True(Common.IsInside(Path.Combine(Root, "a"), Root));
            Assert.False(Common.IsInside(Root + "2", Root));
        }
    }
}
