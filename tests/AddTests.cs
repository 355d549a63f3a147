/*
 * Checks Add.FolderProblem's verdicts on an existing folder, a missing one, a network path and an
 * overlong path.
 */
using System.IO;
using Xunit;

namespace AlveTor.Tests
{
    // Job 1: the folder checks Add makes before anything is written.
    public class AddTests : Sandbox
    {
        [Fact]
        public void RefusesMissingNetworkAndOverlongFolders()
        {
            Assert.Null(Add.FolderProblem(Dir("Docs")));
            Assert.Equal("That folder isn't there any more.", Add.FolderProblem(Path.Combine(Home, "gone")));
            Assert.StartsWith("Folders on a network location", Add.FolderProblem(@"\\server\share\x"));
            // The expectations show that length comes before existence: 248 characters gets the
            // too-long message, and the same path one character shorter gets the missing-folder
            // message instead.
            string longPath = "/" + new string('a', 247);
            Assert.StartsWith("This folder's location is too long for Windows (248 characters", Add.FolderProblem(longPath));
            Assert.Equal("That folder isn't there any more.", Add.FolderProblem(longPath.Substring(1)));
        }
    }
}
