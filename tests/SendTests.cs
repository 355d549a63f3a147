/*
 * Tests the send path against private static Send.Collect and Send.ShellCopy, reached by
 * reflection, and against the public CopiedEntries and ShareProblem. The first test drains queue
 * files into a source list, copies it twice into an ALVETOR folder, and then filters the new
 * entries back to the copies of the sources. Folders and the ALVETOR root come from the Sandbox
 * base through Dir and Root.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AlveTor.Tests
{
    // Jobs 2 and 4: sending a batch into ALVETOR and sharing what was sent.
    public class SendTests : Sandbox
    {
        /// <summary>
        /// Finds a non-public static method of Send by name and invokes it with no instance. Any
        /// by-ref value the method writes is copied back into args, which lets the caller read it
        /// afterwards.
        /// </summary>
        static object Call(string method, params object[] args)
        {
            return typeof(Send).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void QueuedItemsAreCopiedAndThoseInsideAreOnlyCounted()
        {
            string src = Dir("src"), dest = Dir("ALVETOR", "Inbox");
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.WriteAllText(Path.Combine(Dir("src", "X", "sub"), "in.txt"), "in");
            File.WriteAllText(Path.Combine(dest, "old.txt"), "old");
            string queue = Dir("data", "ALVETOR", "sendq");
            // Two queue files list a.txt twice and also old.txt, which already sits inside the
            // ALVETOR destination.
            File.WriteAllLines(Path.Combine(queue, "1.q"), new[] { Path.Combine(src, "a.txt"), Path.Combine(src, "X") });
            File.WriteAllLines(Path.Combine(queue, "2.q"), new[] { Path.Combine(dest, "old.txt"), Path.Combine(src, "a.txt") });

            var args = new object[] { Root, 0, 0 };
            var sources = (List<string>)Call("Collect", args);
            Assert.Equal(new[] { Path.Combine(src, "a.txt"), Path.Combine(src, "X") }, sources);
            // The duplicate a.txt is dropped, and old.txt is left out of sources but counted here
            // through the third argument, read back after the call.
            Assert.Equal(1, args[2]);
            Assert.Empty(Directory.GetFiles(queue));

            // The first round lands a.txt and X under their own names; the second collides and
            // must produce "a (2).txt" and "X - Copy".
            for (int round = 0; round < 2; round++) Assert.Equal(0, Call("ShellCopy", sources, dest));
            Assert.Equal("in", File.ReadAllText(Path.Combine(dest, "X - Copy", "sub", "in.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "a (2).txt")));
            var added = new[] { "a (2).txt", "X - Copy", "old (2).txt" }.Select(n => Path.Combine(dest, n));
            // old (2).txt matches no source, so only the first two added entries survive.
            Assert.Equal(added.Take(2), Send.CopiedEntries(added, sources));
        }

        [Fact]
        public void CopiedEntriesNameOnlyTheCopiesOfWhatWasSent()
        {
            string src = Dir("src"), dest = Dir("dest");
            File.WriteAllText(Path.Combine(src, "report.pdf"), "");
            Dir("src", "photos"); Dir("src", "v1.2");
            var sources = new[] { "report.pdf", "photos", "v1.2" }.Select(n => Path.Combine(src, n)).ToList();
            // reports.pdf, photos2 and v1 - Copy only resemble the sources, so they must be
            // rejected. v1.2 is a folder, and only "v1.2 - Copy" matches it, so its name is not
            // split at the dot.
            var added = new[] { "report (2).pdf", "photos - Copy (2)", "v1.2 - Copy", "reports.pdf", "photos2", "v1 - Copy" }
                .Select(n => Path.Combine(dest, n)).ToList();
            Assert.Equal(added.Take(3), Send.CopiedEntries(added, sources));
        }

        [Fact]
        public void SeveralItemsToShareAreRefusedOnlyAtTheTopLevel()
        {
            // A trailing backslash on the target still counts as the top level.
            Assert.Contains("top level of ALVETOR can't be shared", Send.ShareProblem(Root, Root + "\\", 2, true));
            Assert.NotNull(Send.ShareProblem(Root, Root, 3, true));
            Assert.Null(Send.ShareProblem(Root, Root, 1, true));
            // Two items are accepted below the top level, or when the last flag is false.
            Assert.Null(Send.ShareProblem(Root, Path.Combine(Root, "Team"), 2, true));
            Assert.Null(Send.ShareProblem(Root, Root, 2, false));
        }
    }
}
