/*
 * Tests Store, which saves Dest entries to the ledger and loads them back, and Store.Remember,
 * which records a destination folder; both run after SignedInCfg from the Sandbox base. They also
 * check Dest.FullPath and UiKit.Relative on the same paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AlveTor.Tests
{
    // Job 3: the remembered destinations, through the ledger send-destinations.json.
    public class StoreTests : Sandbox
    {
        [Fact]
        public void SavedDestinationsLoadBackNewestFirst()
        {
            SignedInCfg();
            Dir("ALVETOR", "Old"); Dir("ALVETOR", "New");
            // The two entries get different LastUsed dates so that the load order can be checked,
            // and the quoted name checks that quotes survive the round trip.
            Store.Save(Root, new List<Dest> {
                new Dest { Rel = "Old", Name = "Old", Connection = "0\\Folders\\1", LastUsed = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), Uses = 3 },
                new Dest { Rel = "New", Name = "New \"quoted\"", Connection = "0\\Folders\\1", LastUsed = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), Uses = 1 } });

            var loaded = Store.Load(Root);
            // Old was saved first but comes back second, because the newer LastUsed is listed
            // first.
            Assert.Equal(new[] { "New", "Old" }, loaded.ConvertAll(d => d.Rel));
            Assert.Equal("New \"quoted\"", loaded[0].Name);
            Assert.Equal("0\\Folders\\1", loaded[1].Connection);
            Assert.Equal(3, loaded[1].Uses);
            // FullPath joins the given root with the stored relative path.
            Assert.Equal(Path.Combine(Root, "Old"), loaded[1].FullPath(Root));

            SignedInCfg("bob");    // another account's ledger points at folders that aren't its own
            Assert.Empty(Store.Load(Root));
        }

        [Fact]
        public void RememberKeepsAFolderTwoLevelsBelowTheRoot()
        {
            SignedInCfg();
            string target = Dir("ALVETOR", "Work", "2024");
            var list = new List<Dest>();
            Store.Remember(Root, list, target);
            Store.Remember(Root, list, Root);    // the top level itself is never recorded

            var loaded = Store.Load(Root);
            Assert.Single(loaded);
            // Rel is stored relative to Root and keeps both levels.
            Assert.Equal(Path.Combine("Work", "2024"), loaded[0].Rel);
            Assert.Equal(target, loaded[0].FullPath(Root));
            Assert.Equal(Path.Combine("Work", "2024"), UiKit.Relative(Root, target));
            // Root + "2" shares Root's text as a prefix but is a sibling folder, so it yields an
            // empty relative path.
            Assert.Equal("", UiKit.Relative(Root, Root + "2"));
        }
    }
}
