/*
 * Drives the loaded plugin through the test host's console. Play.Fresh resets the scene and
 * player, and Play.Commands runs console lines such as give, station, craft, set and tooltip and
 * returns what they printed. The tests check that text, the inventory and the config file written
 * to disk. Every class in the plugin collection shares one plugin and one config, and xUnit runs
 * them one at a time. For that reason, settings changed with set or Cfg.Bind are put back in
 * finally blocks, so later tests see the defaults.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Example;
using Xunit;

namespace WolfRiding.Tests
{
    // Loading, the tack items, their recipes, the harness bind, tooltip and icon.
    [Collection("plugin")]
    public class CraftingTests
    {
        /// <summary>
        /// Lists the inventory in its own order as prefab, quality and stack; the tests compare the
        /// whole string, so both the order and every leftover count matter.
        /// </summary>
        private static string Inv() => string.Join(", ", Player.m_localPlayer.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab.name} q{i.m_quality} x{i.m_stack}"));

        // The list entry of our recipe "<Kind>_Q<n>" at the station in use, 1-based; 0 if not listed.
        private static int Row(string recipe) => InventoryGui.instance.m_availableRecipes.FindIndex(r => r.Recipe.name == "Recipe_WolfRiding_" + recipe) + 1;

        [Fact]
        public void LoadWritesConfigRegistersTextsAndAppliesPatches()
        {
            // A fresh start, so the file on disk holds the defaults the plugin wrote.
            Play.Fresh();
            var lines = File.ReadAllLines(Host.Plugin.Config.ConfigFilePath);
            // The sections must appear in exactly this order, with the client section last.
            Assert.Equal(new[] { "[1 - General]", "[2 - Riding]", "[3 - Strength]", "[4 - Stations]", "[5 - Recipes]", "[9 - Client]" }, lines.Where(l => l.StartsWith("[")));
            var settings = lines.Select((l, i) => (l, i)).Where(x => x.l.Contains(" = ") && !x.l.StartsWith("#")).ToList();
            // Setting lines are those holding " = " that are not comments; adding or removing a
            // setting changes this 39.
            Assert.Equal(39, settings.Count);
            // Each setting is described above its type and default lines.
            Assert.All(settings, s => Assert.StartsWith("## ", lines.Take(s.i).Last(l => !l.StartsWith("# "))));
            // The file key is LeapAhead, while the code reads it as Cfg.LeapForward, as the
            // rebinding below shows.
            Assert.Contains("LeapAhead = 9", lines);

            // A hand edit of the file is what the plugin binds on the next start.
            var copy = Path.Combine(Game.ConfigFolder, "edited.cfg");
            // Edits a copy, not the plugin's own file, changing the default station of quality 1
            // and the leap.
            File.WriteAllLines(copy, lines.Select(l => l == "Quality1 = forge:2" ? "Quality1 = blackforge:2" : l == "LeapAhead = 9" ? "LeapAhead = 12" : l));
            try
            {
                // Cfg.Bind points every Cfg entry at the given file, with Quality1 read back as
                // Stations[0]. The finally rebinds the plugin's own config so no later test reads
                // the copy.
                Cfg.Bind(new ConfigFile(copy));
                Assert.Equal("blackforge:2", Cfg.Stations[0].Value);
                Assert.Equal(12f, Cfg.LeapForward.Value);
            }
            finally { Cfg.Bind(Host.Plugin.Config); }

            try
            {
                // Lang.T follows the game's current language, so the same key gives the German
                // line after SetLanguage; English is set back in finally.
                Assert.Equal("Only a tame wolf lets you put tack on it.", Lang.T("wt_msg_wild"));
                Localization.instance.SetLanguage("German");
                Assert.Equal("Nur ein zahmer Wolf lässt sich etwas anlegen.", Lang.T("wt_msg_wild"));
            }
            finally { Localization.instance.SetLanguage("English"); }

            // Every patch class of src/ has its method patched under the plugin's id.
            var patches = typeof(WolfRidingPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            // Each class with a HarmonyPatch attribute is resolved, from its merged attributes, to
            // the method it targets. That method must exist and list the plugin's id among its
            // patch owners, and the class name becomes the failure message.
            foreach (var t in patches)
            {
                var h = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(t));
                var target = AccessTools.Method(h.declaringType, h.methodName, h.argumentTypes);
                Assert.True(target != null && Harmony.GetPatchInfo(target)?.Owners.Contains(WolfRidingPlugin.PluginGuid) == true, t.FullName);
            }
        }

        [Fact]
        public void SixTackItemsWithModelBoxAndIcons()
        {
            Play.Fresh();
            // Names and weights go by position in Items.Kinds, so that order must stay saddle,
            // light barding, heavy barding, saddlebags, light harness, heavy harness.
            var names = new[] { "Wolf Saddle", "Light Wolf Barding", "Heavy Wolf Barding", "Wolf Saddlebags", "Light War Harness", "Heavy War Harness" };
            var weights = new[] { 8f, 10f, 25f, 5f, 22f, 36f };
            for (var n = 0; n < 6; n++)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("WolfRiding_" + Items.Kinds[n]);
                var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(names[n], Localization.instance.Localize(shared.m_name));
                // The description is a token the localization turns into other text.
                Assert.NotEqual(shared.m_description, Localization.instance.Localize(shared.m_description));
                // Every kind allows quality up to 4.
                Assert.Equal((weights[n], 4), (shared.m_weight, shared.m_maxQuality));

                // One child, the tack model, and a box that holds its meshes.
                Assert.Equal("model", prefab.transform.GetChild(0).name);
                // The prefab has just this one child, so the model must carry all the tack meshes.
                Assert.Equal(1, prefab.transform.childCount);
                var parts = prefab.GetComponentsInChildren<MeshRenderer>(true);
                Assert.True(parts.Length > 1);
                // The hull is the union of every renderer's bounds, inactive ones included. The
                // prefab's only collider must share the hull's centre and match its size, with
                // each side raised to at least 0.15 × 0.1 × 0.15. So a model 0.05 high gets a box
                // 0.1 high.
                var hull = parts[0].bounds;
                foreach (var p in parts) hull.Encapsulate(p.bounds);
                var box = prefab.GetComponents<Collider>().Single().bounds;
                Assert.True((hull.center - box.center).magnitude < 0.001f && (Vector3.Max(hull.size, new Vector3(0.15f, 0.1f, 0.15f)) - box.size).magnitude < 0.001f, Items.Kinds[n].ToString());

                // Each quality has its own non-null icon, four distinct ones per kind, and quality
                // 1's is the prefab's default icon.
                var icons = Enumerable.Range(1, 4).Select(q => Items.Icon(Items.Kinds[n], q)).ToList();
                Assert.Equal(4, icons.Where(i => i != null).Distinct().Count());
                Assert.Equal(icons[0], shared.m_icons[0]);
            }
        }

        [Fact]
        public void CraftAtTheForgeAndUpgradeTakeExactlyTheCost()
        {
            Play.Fresh();
            // 20 recipes: four qualities for each of the four single pieces make 16, and Q3 and Q4
            // for each harness add 4.
            Assert.Equal(20, ObjectDB.instance.m_recipes.Count(r => r.name.StartsWith("Recipe_WolfRiding_")));
            // Quality1 defaults to forge:2, so forge level 1 lists none of these recipes and level
            // 2 lists the four Q1 ones.
            var o = Play.Commands("give DeerHide 1 5", "give LeatherScraps 1 8", "give WolfPelt 1 3", "give Iron 1 4", "station forge 1");
            Assert.DoesNotContain("Recipe_WolfRiding", o);
            o = Play.Commands("station forge 2");
            Assert.Contains("1. Recipe_WolfRiding_Saddle_Q1 new: DeerHide x4, LeatherScraps x8, WolfPelt x3, Iron x4\n", o);
            Assert.Equal(4, o.Split('\n').Count(l => l.Contains("_Q1 new")));
            // Crafting takes exactly the listed cost: one of the 5 DeerHide is left, and the other
            // materials are used up.
            Play.Commands("craft 1");
            Assert.Equal("DeerHide q1 x1, WolfRiding_Saddle q1 x1", Inv());

            o = Play.Commands("give LoxPelt 1 3", "give LinenThread 1 10", "give BlackMetal 1 4", "station piece_artisanstation 1");
            // An upgrade row shows the quality it moves from and to. Crafting it turns the one q1
            // saddle into q2 rather than adding a second.
            Assert.Contains("1. Recipe_WolfRiding_Saddle_Q2 upgrade q1 -> q2: LoxPelt x3, LinenThread x10, BlackMetal x4\n", o);
            Play.Commands("craft 1");
            Assert.Equal("DeerHide q1 x1, WolfRiding_Saddle q2 x1", Inv());
        }

        [Fact]
        public void UnknownCostOrStationFallsBackAndSetRebuilds()
        {
            Play.Fresh();
            // A server sync rebuilds the recipes from the synchronized settings.
            var saddle = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_WolfRiding_Saddle_Q1");
            saddle.m_resources = new Piece.Requirement[0];
            SynchronizationManager.InvokeConfigurationSynchronized();
            Assert.Equal(4, saddle.m_resources.Length);
            try
            {
                // A valid custom cost replaces the default, and (missing) marks a cost the player
                // cannot pay.
                var o = Play.Commands("set SaddleQ1 Wood:2", "station forge 2");
                Assert.Contains("Saddle_Q1 new: Wood x2 (missing)\n", o);
                // One unknown item name throws out the whole custom cost. A warning names it, and
                // the recipe falls back to the default cost, not to Wood alone.
                o = Play.Commands("set SaddleQ1 Wood:2,Nothing:1", "station forge 2");
                Assert.Contains("[Warning:Wolf Riding] Recipe SaddleQ1: unknown entries Nothing", o);
                Assert.Contains("Saddle_Q1 new: DeerHide x4, LeatherScraps x8, WolfPelt x3, Iron x4 (missing)\n", o);

                // Quality 1 can move to another station, while an unknown station warns and falls
                // back to forge:2. The finally puts both settings back to their defaults.
                o = Play.Commands("set Quality1 piece_artisanstation:1", "station piece_artisanstation 1");
                Assert.Contains("Saddle_Q1 new", o);
                o = Play.Commands("set Quality1 nowhere:5", "station forge 2");
                Assert.Contains("[Warning:Wolf Riding] No crafting station 'nowhere' for quality 1; using forge:2.", o);
                Assert.Contains("Saddle_Q1 new", o);
            }
            finally { Play.Commands("set SaddleQ1 DeerHide:4,LeatherScraps:8,WolfPelt:3,Iron:4", "set Quality1 forge:2"); }
        }

        [Fact]
        public void StationOffersOnlyTheNextUpgradeAtItsLevel()
        {
            Play.Fresh();
            // Saddles of q1, q2 and q3 plus a light harness of q3: each station level should offer
            // only the step each item can take next.
            Play.Commands("give WolfRiding_Saddle 1", "give WolfRiding_Saddle 2", "give WolfRiding_Saddle 3", "give WolfRiding_LightWarHarness 3");
            var o = Play.Commands("station piece_artisanstation 1");
            // At artisan table level 1 the only plugin row is the saddle's q1 -> q2 step; cutting
            // 26 characters from "Saddle" keeps each row's name and step.
            Assert.Equal(new[] { "Saddle_Q2 upgrade q1 -> q2" }, o.Split('\n').Where(l => l.Contains("Recipe_")).Select(l => l.Substring(l.IndexOf("Saddle"), 26)));
            // Black forge level 1 offers q2 -> q3 but no Q4 step, and never a step to an item
            // already at that quality.
            o = Play.Commands("station blackforge 1");
            Assert.Contains("Saddle_Q3 upgrade q2 -> q3", o);
            Assert.DoesNotContain("_Q4", o);
            Assert.DoesNotContain("Q3 upgrade q3", o);
            // Level 3 opens the Q4 steps for both the saddle and the harness, and still no step
            // skips a quality.
            o = Play.Commands("station blackforge 3");
            Assert.Contains("Saddle_Q4 upgrade q3 -> q4", o);
            Assert.Contains("LightWarHarness_Q4 upgrade q3 -> q4", o);
            Assert.DoesNotContain("Q3 upgrade q3", o);
            Assert.DoesNotContain("Q4 upgrade q2", o);
        }

        [Fact]
        public void BindTakesTheCheapestPartsThatReachTheQuality()
        {
            Play.Fresh();
            // src/Dev's case: saddles 4,3, light bardings 4,2, bags 2 then 3.
            Play.Commands("give WolfRiding_Saddle 4", "give WolfRiding_Saddle 3", "give WolfRiding_LightBarding 4", "give WolfRiding_LightBarding 2",
                          "give WolfRiding_Saddlebags 2", "give LinenThread 1 10", "give JuteBlue 1 4", "give Iron 1 4", "give WolfRiding_Saddlebags 3", "station blackforge 1");
            // Asks for two, yet one harness is made. It takes the q3 saddle, the q4 barding (the
            // only one of 3 or more) and the q3 bags, leaving the q4 saddle, the q2 barding and
            // the q2 bags. The single set of thread, jute and iron is used up.
            Play.Commands($"craft {Row("LightWarHarness_Q3")} 2");
            Assert.Equal("WolfRiding_Saddle q4 x1, WolfRiding_LightBarding q2 x1, WolfRiding_Saddlebags q2 x1, WolfRiding_LightWarHarness q3 x1", Inv());

            // Its upgrade to q4 waits for blackforge level 3.
            Play.Commands("give FlametalNew 1 8", "give AskHide 1 6", "give MorgenSinew 1 2", "station blackforge 2");
            // Row gives 0 when the recipe is not listed: the Q4 step needs black forge level 3.
            Assert.Equal(0, Row("LightWarHarness_Q4"));
            Play.Commands("station blackforge 3");
            Play.Commands($"craft {Row("LightWarHarness_Q4")}");
            Assert.Contains("WolfRiding_LightWarHarness q4 x1", Inv());
        }

        [Fact]
        public void BindNeedsPartsOfQuality3MakesOneAndResetsAfterAFailedCraft()
        {
            Play.Fresh();
            var inv = Player.m_localPlayer.GetInventory();
            // A part below quality 3: not craftable, and crafting it anyway makes nothing.
            Play.Commands("give WolfRiding_Saddle 2", "give WolfRiding_HeavyBarding 4", "give WolfRiding_Saddlebags 3",
                          "give LinenThread 1 20", "give JuteBlue 1 8", "give Iron 1 8");
            var o = Play.Commands("station blackforge 1");
            Assert.Contains("HeavyWarHarness_Q3 new: WolfRiding_Saddle x1, WolfRiding_HeavyBarding x1, WolfRiding_Saddlebags x1, LinenThread x10, JuteBlue x4, Iron x4 (missing)", o);
            var before = Inv();
            // The unpayable row is crafted anyway, and the inventory string must not change at
            // all.
            Play.Commands($"craft {Row("HeavyWarHarness_Q3")}");
            Assert.Equal(before, Inv());

            // Two full sets and two asked: one harness, one set kept.
            Play.Commands("give WolfRiding_Saddle 3", "give WolfRiding_Saddle 3", "give WolfRiding_HeavyBarding 3", "give WolfRiding_Saddlebags 3", "station blackforge 1");
            // Even with two sets and an amount of 2, only one harness comes out. Counting by
            // shared name, one q3 saddle is used beside the q2, and one barding and one set of
            // bags are left.
            Play.Commands($"craft {Row("HeavyWarHarness_Q3")} 2");
            Assert.Single(inv.GetAllItems(), i => i.m_dropPrefab.name == "WolfRiding_HeavyWarHarness" && i.m_quality == 3);
            Assert.Equal((2, 1, 1), (inv.CountItems("$wt_saddle"), inv.CountItems("$wt_barding_heavy"), inv.CountItems("$wt_bags")));

            // The parts go between listing and crafting: nothing is made, and no later harness
            // takes the failed bind's quality.
            Play.Commands("station blackforge 1");
            // Removes every heavy barding after the listing, so the row is still shown but its
            // parts are gone.
            foreach (var part in inv.GetAllItems().Where(i => i.m_dropPrefab.name == "WolfRiding_HeavyBarding").ToList()) inv.RemoveItem(part);
            // The harness given by console must come out at quality 1, so the failed craft left no
            // pending quality of 3 behind.
            Play.Commands($"craft {Row("HeavyWarHarness_Q3")}", "give WolfRiding_HeavyWarHarness 1");
            Assert.Equal(new[] { 3, 1 }, inv.GetAllItems().Where(i => i.m_dropPrefab.name == "WolfRiding_HeavyWarHarness").Select(i => i.m_quality));
        }

        [Fact]
        public void TooltipListsTheFiguresInTheLanguageAndIconsFollowQuality()
        {
            Play.Fresh();
            // Saddle q1 shows stamina 100, the use text, and the station that makes the next
            // quality.
            var o = Play.Commands("tooltip WolfRiding_Saddle 1");
            Assert.Contains("Lets you ride the wolf\nMount stamina: <color=orange>100</color>\n\nUse it on a tame wolf to put it on. A wolf wears one piece of tack at a time.\nNext quality at: Artisan table", o);
            // At quality 4 there is no next-quality line.
            o = Play.Commands("tooltip WolfRiding_LightBarding 4");
            Assert.Contains("Wolf armour: <color=orange>28</color>\nWolf health: <color=orange>+30 %</color>\nResistant to fire\n", o);
            Assert.DoesNotContain("Next quality", o);
            o = Play.Commands("tooltip WolfRiding_HeavyBarding 1");
            Assert.Contains("Wolf armour: <color=orange>20</color>\nWolf health: <color=orange>+30 %</color>\nWolf speed: <color=orange>-15 %</color>\n\n", o);
            o = Play.Commands("tooltip WolfRiding_Saddlebags 2");
            Assert.Contains("\n\nSaddlebags: <color=orange>9</color> slots\n\n", o);
            Assert.Contains("Next quality at: Black forge", o);
            // A harness shows quality 3 at least.
            o = Play.Commands("tooltip WolfRiding_HeavyWarHarness 1");
            // The figures are the quality 3 table entry: stamina 200, armour 44, +50 % health, -15
            // % speed and 12 slots. The binding line names its barding.
            Assert.Contains("Mount stamina: <color=orange>200</color>\nWolf armour: <color=orange>44</color>\nWolf health: <color=orange>+50 %</color>\nWolf speed: <color=orange>-15 %</color>\nSaddlebags: <color=orange>12</color> slots\n\n" +
                            "Bound from a saddle, a Heavy Wolf Barding and saddlebags of quality 3 or better.", o);
            // Items that are not tack get no added lines.
            Assert.DoesNotContain("Wolf", Play.Commands("tooltip Iron"));
            try
            {
                // German text comes from the same keys; English is restored in finally.
                Play.Commands("language German");
                o = Play.Commands("tooltip WolfRiding_LightWarHarness 3");
                Assert.Contains("Ausdauer des Reittiers: <color=orange>200</color>\nRüstung des Wolfs: <color=orange>22</color>\nLeben des Wolfs: <color=orange>+25 %</color>\nSatteltaschen: <color=orange>12</color> Plätze\n\n" +
                                "Gebunden aus Sattel, Leichter Wolfsharnisch und Satteltaschen ab Stufe 3.", o);
                Assert.Contains("Nächste Stufe an: Schwarzschmiede", o);
                Assert.Contains("Widerstandsfähig gegen Feuer", Play.Commands("tooltip WolfRiding_HeavyBarding 4"));
            }
            finally { Play.Commands("language English"); }

            // Saddles of q1 to q4 and iron: the saddles' inventory icons follow their quality, and
            // iron's icon is a fifth distinct one.
            Play.Commands("give WolfRiding_Saddle 1", "give WolfRiding_Saddle 2", "give WolfRiding_Saddle 3", "give WolfRiding_Saddle 4", "give Iron");
            var icons = Player.m_localPlayer.GetInventory().GetAllItems().Select(i => i.GetIcon()).ToList();
            Assert.Equal(Enumerable.Range(1, 4).Select(q => Items.Icon(TackKind.Saddle, q)), icons.Take(4));
            Assert.Equal(5, icons.Where(i => i != null).Distinct().Count());
        }
    }
}
