/*
 * Checks the pure rules in TackRules and RecipeText with no scene: clamped quality, each kind's
 * figures and their scaling by Tuning, which parts a harness binds from, recipe and station text
 * parsing, wildcard name matching, and the health, appetite and leap formulas. Each test calls the
 * static methods directly and compares them against hand-worked numbers, so a changed table or
 * formula fails here before any game test does.
 */
using System.Collections.Generic;
using System.Linq;
using WolfRiding.Core;
using Xunit;

namespace WolfRiding.Tests
{
    /// <summary>The plain rules of the tack, without the game.</summary>
    [Collection("plugin")]
    public class CoreRulesTests
    {
        /// <summary>
        /// Every figure below is read at a default Tuning, so it is the unscaled table; only the
        /// scaled case at the end builds a Tuning of its own.
        /// </summary>
        private static TackStats At(TackKind kind, int quality) => TackRules.For(kind, quality, new Tuning());

        [Fact]
        public void QualityIsClamped()
        {
            // Quality is held to 1..4: 0 and -3 become 1 and 9 becomes 4, so an out-of-range
            // quality reads the same figures as 4.
            Assert.Equal(1, TackRules.ClampQuality(0));
            Assert.Equal(1, TackRules.ClampQuality(-3));
            Assert.Equal(3, TackRules.ClampQuality(3));
            Assert.Equal(4, TackRules.ClampQuality(9));
            Assert.Equal(At(TackKind.Saddle, 4).MountStamina, At(TackKind.Saddle, 7).MountStamina);
            // TackKind.None gives an empty result: not rideable and no bag slots.
            Assert.False(At(TackKind.None, 2).Rideable);
            Assert.Equal(0, At(TackKind.None, 2).BagSlots);
        }

        [Fact]
        public void FiguresOfTheTable()
        {
            Assert.Equal(150f, At(TackKind.Saddle, 2).MountStamina);
            // Heavy barding at quality 1 trades speed for protection: armour 20, +30 % health, -15
            // % speed, with no fire resistance and no seat.
            var heavy = At(TackKind.HeavyBarding, 1);
            Assert.Equal(20f, heavy.Armor);
            Assert.Equal(0.30f, heavy.HealthBonus, 3);
            Assert.Equal(-0.15f, heavy.SpeedModifier, 3);
            Assert.False(heavy.FireResistant || heavy.Rideable);
            var light = At(TackKind.LightBarding, 4);
            Assert.Equal(0f, light.SpeedModifier);
            Assert.Equal(0.30f, light.HealthBonus, 3);
            Assert.True(light.FireResistant);
            // Light barding gains fire resistance only at quality 4; quality 3 has none.
            Assert.False(At(TackKind.LightBarding, 3).FireResistant);
            var harness = At(TackKind.HeavyWarHarness, 3);
            Assert.True(harness.Rideable);
            Assert.Equal(44f, harness.Armor);
            Assert.Equal(12, harness.BagSlots);
            var bags = At(TackKind.Saddlebags, 2);
            // Saddlebags at quality 2 are a 3 by 3 grid, so 9 slots, with no seat and no armour.
            Assert.Equal((3, 3, 9), (bags.BagWidth, bags.BagHeight, bags.BagSlots));
            Assert.False(bags.Rideable);
            Assert.Equal(0f, bags.Armor);
            // Stamina, armour and slots must never fall as quality rises from 1 to 4 for the four
            // single pieces; the harnesses are not in this loop.
            foreach (var k in new[] { TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding, TackKind.Saddlebags })
                for (var q = 1; q < 4; q++)
                {
                    Assert.True(At(k, q + 1).MountStamina >= At(k, q).MountStamina);
                    Assert.True(At(k, q + 1).Armor >= At(k, q).Armor);
                    Assert.True(At(k, q + 1).BagSlots >= At(k, q).BagSlots);
                }
            // ArmorScale and HealthScale multiply the table: armour 20 × 2 = 40, and health bonus
            // 0.30 × 0.5 = 0.15.
            var scaled = TackRules.For(TackKind.HeavyBarding, 1, new Tuning { ArmorScale = 2f, HealthScale = 0.5f });
            Assert.Equal(40f, scaled.Armor);
            Assert.Equal(0.15f, scaled.HealthBonus, 3);
        }

        [Fact]
        public void CombosAndPartPicking()
        {
            Assert.True(TackRules.IsCombo(TackKind.LightWarHarness));
            Assert.False(TackRules.IsCombo(TackKind.Saddle));
            Assert.Equal(new[] { TackKind.Saddle, TackKind.HeavyBarding, TackKind.Saddlebags }, TackRules.Parts(TackKind.HeavyWarHarness));
            Assert.Empty(TackRules.Parts(TackKind.Saddlebags));
            Assert.Equal(TackKind.LightBarding, TackRules.BardingPart(TackKind.LightWarHarness));
            Assert.Equal(Barding.Heavy, TackRules.BardingOf(TackKind.HeavyWarHarness));
            Assert.Equal(Barding.None, TackRules.BardingOf(TackKind.Saddle));
            Assert.True(TackRules.HasBags(TackKind.LightWarHarness) && TackRules.IsRideable(TackKind.LightWarHarness));

            // The expected values fit the smallest of the three lists' best qualities, giving 0
            // when that is below 3. With bags {2} the best bag is 2, so 0. Adding 3 gives min(4,
            // 4, 3) = 3. An empty list also gives 0.
            var saddles = new List<int> { 4, 3 };
            var bardings = new List<int> { 4, 2 };
            var bags = new List<int> { 2 };
            Assert.Equal(0, TackRules.ComboQuality(saddles, bardings, bags));
            bags.Add(3);
            Assert.Equal(3, TackRules.ComboQuality(saddles, bardings, bags));
            Assert.Equal(4, TackRules.ComboQuality(new[] { 4 }, new[] { 4 }, new[] { 4 }));
            Assert.Equal(0, TackRules.ComboQuality(new int[0], new[] { 4 }, new[] { 4 }));
            // The expected values fit the index of the lowest quality that still reaches the one
            // asked, or -1. Saddles {4,3} give 1 (the 3). Bardings {4,2} give 0 (the 4, since 2 is
            // too low). {2,1} gives -1.
            Assert.Equal(1, TackRules.PickPart(saddles, 3));
            Assert.Equal(0, TackRules.PickPart(bardings, 3));
            Assert.Equal(1, TackRules.PickPart(bags, 3));
            Assert.Equal(-1, TackRules.PickPart(new List<int> { 2, 1 }, 3));
        }

        [Fact]
        public void RecipeTextWithBadEntries()
        {
            var bad = new List<string>();
            // Entries split on commas and are trimmed around the name and the colon. An empty
            // entry between two commas is dropped silently. A missing colon, a missing name, a
            // non-number or a zero amount lands in the bad list, in input order.
            var lines = RecipeText.Parse(" Iron:4, WolfPelt : 3,,Chain,:2,Wood:x,Stone:0", bad);
            Assert.Equal(new[] { "Iron=4", "WolfPelt=3" }, lines.Select(l => l.Key + "=" + l.Value));
            Assert.Equal(new[] { "Chain", ":2", "Wood:x", "Stone:0" }, bad);
            // The bad list is optional, and a null text parses to no entries.
            Assert.Single(RecipeText.Parse("DeerHide:6,Oops"));
            Assert.Empty(RecipeText.Parse(null));

            // A station is name:level; with no level the level is 1, and an empty text gives an
            // empty name.
            var station = RecipeText.Station("forge:2");
            Assert.Equal(("forge", 2), (station.Key, station.Value));
            Assert.Equal(("blackforge", 1), (RecipeText.Station("blackforge").Key, RecipeText.Station("blackforge").Value));
            Assert.Equal("", RecipeText.Station("").Key);
        }

        [Fact]
        public void WildcardMatching()
        {
            // Patterns are a trimmed comma list in which * matches any run of characters. Names
            // must match whole, so Wolf_cub misses Wolf, and case is ignored. An empty pattern
            // matches nothing, and a dot is taken literally, not as any character.
            Assert.True(RecipeText.Matches("Wolf", "Wolf,Wolfborn*"));
            Assert.True(RecipeText.Matches("Wolfborn2", "Wolf, Wolfborn*"));
            Assert.False(RecipeText.Matches("Wolf_cub", "Wolf,Wolfborn*"));
            Assert.True(RecipeText.Matches("Wolf_cub", "*cub"));
            Assert.True(RecipeText.Matches("wolf", "Wolf"));
            Assert.False(RecipeText.Matches("Boar", ""));
            Assert.False(RecipeText.Matches("W.lf", "Wolf"));
        }

        [Fact]
        public void HealthKeepsItsShare()
        {
            // ScaleHealth keeps the share of the old maximum: 50 of 100 becomes 65 of 130, and 52
            // of 130 becomes 40 of 100. An old maximum of 0 gives the full new maximum, 80.
            Assert.Equal(130f, TackRules.ScaleHealth(100f, 100f, 130f), 3);
            Assert.Equal(65f, TackRules.ScaleHealth(50f, 100f, 130f), 3);
            Assert.Equal(40f, TackRules.ScaleHealth(52f, 130f, 100f), 3);
            Assert.Equal(80f, TackRules.ScaleHealth(90f, 0f, 80f), 3);
        }

        [Fact]
        public void AppetiteAndLeap()
        {
            // The expected values fit first^third × (1 + fourth × second). So 1.2² × (1 + 0.1 × 9)
            // = 1.44 × 1.9 = 2.736, and 1.2² × (1 + 0.5 × 2) = 2.88. A zero exponent with a zero
            // per-level rate gives 1.
            Assert.Equal(1f, TackRules.Appetite(1f, 0, 1.5f, 0.05f), 4);
            Assert.Equal(2.736f, TackRules.Appetite(1.2f, 9, 2f, 0.1f), 3);
            Assert.Equal(2.88f, TackRules.Appetite(1.2f, 2, 2f, 0.5f), 3);
            Assert.Equal(1f, TackRules.Appetite(1.4f, 3, 0f, 0f), 4);
            Assert.Equal(1f, TackRules.LeapScale(1f), 4);
            // LeapScale squared equals the square root of its input, so it acts as a fourth root:
            // LeapScale(1) = 1 and LeapScale(1.4) ≈ 1.088.
            Assert.Equal(System.Math.Sqrt(1.4), System.Math.Pow(TackRules.LeapScale(1.4f), 2), 3);
        }
    }
}
