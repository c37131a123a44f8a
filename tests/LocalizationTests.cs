using System.Collections.Generic;
using System.Linq;
using Localization;
using Xunit;

namespace Tests {
    /// <summary>
    /// The five language tables: the same 77 keys, each lookup giving its own table's text, and
    /// no sharing of texts beyond what the tables' comments describe.
    /// </summary>
    public class LocalizationTests {
        private static readonly Dictionary<string, string>[] Tables = {
            StringTables.PrimaryMap, StringTables.SecondaryMap, StringTables.TertiaryMap,
            AltStringTables.AltPrimaryMap, AltStringTables.AltSecondaryMap,
        };
        private static readonly string[] SameInAllTables = { "Bl", "aJ", "ai", "Bt", "Bu" };
        private static readonly string[][] Pairs = { new[] { "Bo", "Bb" }, new[] { "Bp", "BG" }, new[] { "Bq", "bv" } };

        [Fact]
        public void AllTablesHoldTheSame77Keys() {
            var keys = Tables[0].Keys.ToHashSet();
            Assert.Equal(77, keys.Count);
            Assert.All(Tables, table => Assert.True(keys.SetEquals(table.Keys)));
        }

        [Fact]
        public void LookupsGiveEachTableItsOwnTextAndOnlyTheDescribedSharing() {
            Assert.Equal(new[] { "kY", "lF", "MK", "ms", "nA" }, Tables.Select(t => t["Bn"]));
            Assert.Equal(new[] { "Fe", "Fe", "MX", "Fe", "Fe" }, Tables.Select(t => t["bN"]));
            foreach (var key in SameInAllTables)
                Assert.Single(Tables.Select(t => t[key]).Distinct());
            foreach (var table in Tables)
                foreach (var pair in Pairs)
                    Assert.Equal(table[pair[0]], table[pair[1]]);

            Assert.Equal("GA", Tables[0]["bK"]);
            Assert.Equal("GA", Tables[4]["bK"]);

            // Beyond that, a text belongs to one key (or one pair), each other key has its own text in
            // every table, and no text is a key.
            string Owner(string key) => Pairs.FirstOrDefault(p => p.Contains(key))?[0] ?? key;
            var entries = Tables.SelectMany(t => t).ToList();
            Assert.All(entries.GroupBy(e => e.Value), g => Assert.Single(g.Select(e => Owner(e.Key)).Distinct()));
            Assert.All(entries.GroupBy(e => e.Key), g => Assert.Equal(
                SameInAllTables.Contains(g.Key) ? 1 : g.Key == "bN" ? 2 : g.Key == "bK" ? 4 : 5,
                g.Select(e => e.Value).Distinct().Count()));
            Assert.Empty(Tables.SelectMany(t => t.Values).Intersect(Tables[0].Keys));
        }
    }
}
