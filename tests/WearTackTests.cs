/*
 * Tests that tack is put on tame wolves and taken off. They also cover which creatures are fitted,
 * the refusal messages, the hover texts of the wolf and each tack part, saddlebags kept in the
 * wolf's ZDO, the drops when a wolf dies and the renderers added to its body. Each test starts
 * from Play.Fresh and sets up the wolf with commands. Small helpers look up the current target's
 * WolfGear, turn a world point into an aim command in the target's local space, and list what lies
 * on the ground. Wear spawns a tame wolf and has the player use one piece of tack, at a chosen
 * quality, on it.
 */
using System;
using System.Linq;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Example;
using WolfRiding.Gameplay;
using Xunit;

namespace WolfRiding.Tests
{
    /// <summary>Fitting wolves, putting tack on and off, hover, saddlebags, death and the tack's look.</summary>
    [Collection("plugin")]
    public class WearTackTests
    {
        /// <summary>
        /// The lookup runs on every access, so it always finds the gear of whatever Host.Target
        /// currently is after a spawn or Fresh.
        /// </summary>
        private static WolfGear Gear => Host.Target.GetComponent<WolfGear>();

        // The host's aim takes points in the target's own space.
        private static string Aim(Vector3 world)
        {
            // InverseTransformPoint undoes the target's position, rotation and scale, so a point
            // on a tack part becomes the local offset that aim expects.
            var p = Host.Target.transform.InverseTransformPoint(world);
            // Invariant formatting writes decimals with a dot whatever the current culture, so the
            // command text parses the same everywhere.
            return FormattableString.Invariant($"aim {p.x} {p.y} {p.z}");
        }

        /// <summary>
        /// The local point (0, 1, 0) lands on the saddle part; the hover test shows it hovering
        /// WolfRiding_Saddle.
        /// </summary>
        private const string Saddle = "aim 0 1 0";

        // A fresh tame wolf wearing that piece, made by the player.
        private static string Wear(string piece, int quality) =>
            Play.Commands("spawn Wolf", "tame", $"give WolfRiding_{piece} {quality}", $"use WolfRiding_{piece}");

        /// <summary>
        /// This prints nothing when nothing lies on the ground, so an empty string means no drop.
        /// </summary>
        private static string Ground() => Play.Commands("ground");

        [Fact]
        public void OnlyCreaturesOfTheWolvesSettingAreFitted()
        {
            Play.Fresh();
            // By default a Wolf is fitted, but a Wolf_cub and a Boar are not, so the default
            // setting matches Wolf exactly.
            Assert.Contains("spawned Wolf level 1, fitted for tack", Play.Commands("spawn Wolf"));
            Assert.Contains("no tack support", Play.Commands("spawn Wolf_cub"));
            Assert.Contains("no tack support", Play.Commands("spawn Boar"));
            var old = Cfg.Wolves.Value;
            try
            {
                // With Wolf* the wildcard now matches Wolf_cub, and Boar is added by name; Lox
                // matches neither, so it stays unfitted.
                Play.Commands("set Wolves Wolf*,Boar");
                Assert.Contains("fitted for tack", Play.Commands("spawn Wolf_cub"));
                Assert.Contains("fitted for tack", Play.Commands("spawn Boar"));
                Assert.Contains("no tack support", Play.Commands("spawn Lox"));
            }
            finally { Cfg.Wolves.Value = old; }
        }

        [Fact]
        public void PuttingTackOnAWolf()
        {
            Play.Fresh();
            // The wolf is hit for 40 before the harness goes on, leaving it at 40 of 80 health.
            // The harness adds 20 %, so the maximum becomes 96 and health keeps its half, 48, as
            // the asserts below check.
            var text = Play.Commands("spawn Wolf", "tame", "hit 40", "give WolfRiding_LightWarHarness 2", "use WolfRiding_LightWarHarness");
            Assert.Contains("HUD [Center] Wolf now wears the Light War Harness (quality 2).", text);
            Assert.Contains("it left the inventory", text);
            Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
            var zdo = Gear.NView.GetZDO();
            // The piece is stored in the ZDO as its kind cast to int, its quality and its
            // crafter's name.
            Assert.Equal((int)TackKind.LightWarHarness, zdo.GetInt(Keys.Kind));
            Assert.Equal(2, zdo.GetInt(Keys.Quality));
            Assert.Equal("Player", zdo.GetString(Keys.CrafterName));
            // Saddle, stats, bags and look follow; health keeps its half of the new maximum.
            Assert.True(Gear.Saddle.gameObject.activeSelf);
            Assert.Equal(150f, Gear.Saddle.GetMaxStamina());
            // A Light War Harness of quality 2 gives 9 bag slots.
            Assert.Equal(9, Gear.Bags.GetInventory().GetWidth() * Gear.Bags.GetInventory().GetHeight());
            Assert.Contains("armour 16, health +20 %", Play.Commands("status"));
            Assert.Equal(96f, Gear.Character.GetMaxHealth(), 3);
            Assert.Equal(48f, Gear.Character.GetHealth(), 3);
            Assert.Contains(Host.Target.GetComponentsInChildren<MeshRenderer>(true), r => r.name == "WolfRiding_Part");
        }

        [Fact]
        public void TackIsRefusedWithAMessageAndKept()
        {
            Play.Fresh();
            // The number after an item name is its quality, so this gives a quality 2 saddle;
            // Fresh empties the inventory, so the items are given again after it.
            Play.Commands("give WolfRiding_Saddle 2", "give WolfRiding_HeavyBarding 1", "give Wood");
            // A tameable that is no wolf.
            var text = Play.Commands("spawn Boar", "tame", "use WolfRiding_Saddle");
            Assert.Contains("HUD [Center] The Wolf Saddle only fits a wolf.", text);
            Play.Fresh();
            Play.Commands("give WolfRiding_Saddle 2", "give WolfRiding_HeavyBarding 1", "give Wood");
            // A wild wolf.
            text = Play.Commands("spawn Wolf", "use WolfRiding_Saddle");
            Assert.Contains("HUD [Center] Only a tame wolf lets you put tack on it.", text);
            Assert.Equal(TackKind.None, Gear.Kind);
            // What is no tack goes to the game's own use.
            Assert.Contains("HUD [Center] Nothing happens.", Play.Commands("tame", "use Wood"));
            // A second piece, on the wolf and on its saddle.
            Play.Commands("use WolfRiding_Saddle");
            // Using the barding is tried twice, once aimed at the wolf's body and once at its
            // saddle part. Both tries are refused, so the refusal message appears twice and the
            // barding stays in the inventory.
            text = Play.Commands("use WolfRiding_HeavyBarding", Saddle, "hover", "use WolfRiding_HeavyBarding");
            Assert.Contains("used WolfRiding_HeavyBarding on Wolf(Clone), still in the inventory", text);
            Assert.Contains("used WolfRiding_HeavyBarding on WolfRiding_Saddle, still in the inventory", text);
            Assert.Equal(2, text.Split("HUD [Center] Wolf already wears the Wolf Saddle (quality 2). Take it off first.").Length - 1);
            Assert.Equal(TackKind.Saddle, Gear.Kind);
            // Only the saddle was used up, so the barding and the wood remain.
            Assert.Equal(2, Player.m_localPlayer.GetInventory().NrOfItems());
        }

        [Fact]
        public void TakingTackOffDropsIt()
        {
            Play.Fresh();
            Wear("HeavyWarHarness", 3);
            // Shift+E on the wolf itself drops no saddle.
            Play.Commands(Aim(Gear.Flank()), "interact alt");
            Assert.Equal("", Ground());
            Assert.Equal(TackKind.HeavyWarHarness, Gear.Kind);
            var text = Play.Commands(Saddle, "interact alt");
            Assert.Contains("HUD [Center] You take the Heavy War Harness off.", text);
            // The dropped piece keeps its quality of 3 and its crafter.
            Assert.Contains("WolfRiding_HeavyWarHarness \"Heavy War Harness\" q3 x1 by Player", Ground());
            Assert.Equal(0, Gear.NView.GetZDO().GetInt(Keys.Kind));
            Assert.False(Gear.Saddle.gameObject.activeSelf);
            // The wolf was never hurt, so both maximum and current health go back to the base 80.
            Assert.Equal(80f, Gear.Character.GetMaxHealth(), 3);
            Assert.Equal(80f, Gear.Character.GetHealth(), 3);

            // The tack parts take it off too.
            Play.Fresh();
            Wear("Saddlebags", 2);
            // Shift+E on the saddlebags part removes the tack just as it does on the saddle.
            Assert.Contains("You take the Wolf Saddlebags off.", Play.Commands(Aim(Gear.Kneel()), "interact alt"));
            Assert.Contains("q2 x1 by Player", Ground());
        }

        [Fact]
        public void TackStaysOnWhileRiddenOpenOrPacked()
        {
            Play.Fresh();
            Wear("LightWarHarness", 3);
            // Interacting with the saddle mounts the wolf; the next interact, below, dismounts it.
            Assert.Contains("riding", Play.Commands(Saddle, "interact"));
            Assert.Contains("HUD [Center] Someone is riding this wolf.", Play.Commands(Saddle, "interact alt"));
            Play.Commands("interact", "wait 1");
            var kneel = Aim(Gear.Kneel());
            Assert.Contains("Wolf Saddlebags open", Play.Commands(kneel, "interact"));
            Assert.Contains("HUD [Center] Someone has the saddlebags open.", Play.Commands("interact alt"));
            // This gives 5 Wood of quality 1, which are then stored in the bags, so the bags are
            // no longer empty.
            Play.Commands("give Wood 1 5", "store Wood 5", "close");
            Assert.Contains("HUD [Center] Empty the saddlebags first.", Play.Commands(kneel, "interact alt"));
            Assert.Equal(TackKind.LightWarHarness, Gear.Kind);
            Assert.DoesNotContain("WolfRiding_", Ground());
        }

        [Fact]
        public void HoverShowsTheWolfAndEachTackPart()
        {
            Play.Fresh();
            Play.Commands("spawn Wolf", "tame");
            Assert.DoesNotContain("Wears", Play.Commands("hover"));
            Play.Commands("give WolfRiding_HeavyWarHarness 2", "use WolfRiding_HeavyWarHarness");
            // Aimed at the flank, the wolf's own hover text gets a Wears section inserted before
            // its Pet prompt.
            Assert.Contains("hovering Wolf(Clone): Wolf ( Tame, Happy ) | Wears: Heavy War Harness (quality 2) | [<color=yellow><b>E</b></color>] Pet",
                Play.Commands(Aim(Gear.Flank()), "hover"));
            var saddle = Play.Commands(Saddle, "hover");
            Assert.Contains("hovering WolfRiding_Saddle: Wolf – Heavy War Harness (quality 2)", saddle);
            Assert.Contains("] Ride | ", saddle);
            Assert.Contains("Left Shift + E</b></color>] Take off Heavy War Harness", saddle);
            // A Heavy War Harness of quality 2 has 9 bag slots, all of them still empty.
            Assert.Contains("hovering WolfRiding_Bags: Wolf – Saddlebags (0/9)", Play.Commands(Aim(Gear.Kneel()), "hover"));
            // This point hits the barding part, which shows the wolf's text together with the
            // take-off prompt.
            var barding = Play.Commands("aim 0 1 0.6", "hover");
            Assert.Contains("hovering WolfRiding_Barding: Wolf ( Tame, Happy ) | Wears: Heavy War Harness (quality 2) | ", barding);
            Assert.Contains("Take off Heavy War Harness", barding);
        }

        [Fact]
        public void SaddlebagsOpenLikeAChestAndKeepTheirContentsInTheZdo()
        {
            Play.Fresh();
            Wear("Saddlebags", 2);
            Assert.Contains("Wolf Saddlebags open", Play.Commands(Aim(Gear.Kneel()), "interact"));
            var bags = Gear.Bags.GetInventory();
            Assert.Equal((3, 3), (bags.GetWidth(), bags.GetHeight()));
            Play.Commands("give Wood 1 20", "give Stone 1 30", "store Wood 20", "store Stone 30", "close");
            // The status line lists the bag contents stored in the ZDO, in the order they were put
            // in.
            Assert.Contains("in the ZDO: Wood \"Wood\" q1 x20 by Player, Stone \"Stone\" q1 x30 by Player", Play.Commands("status"));
            // Reloaded from the ZDO, they are back.
            bags.m_inventory.Clear();
            Gear.ReloadBags();
            // Item names come back as their localisation tokens, with their stack sizes.
            Assert.Equal(new[] { "$item_wood x20", "$item_stone x30" }, bags.GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}"));

            // Shut while ridden, and when the tack has no bags.
            Play.Fresh();
            Wear("LightWarHarness", 2);
            Play.Commands(Saddle, "interact");
            var me = Player.m_localPlayer;
            var part = Host.Target.GetComponentsInChildren<TackPart>().Single(p => p.name == "WolfRiding_Bags");
            // Through the part, a ridden wolf's bags give the riding message; called directly, the
            // bags answer that they are in use. Neither call opens the inventory.
            var text = Play.Lines(() => { part.Interact(me, false, false); Gear.Bags.Interact(me, false, false); });
            Assert.Contains("HUD [Center] Someone is riding this wolf.", text);
            Assert.Contains("HUD [Center] It is in use.", text);
            Assert.False(InventoryGui.IsVisible());
            Play.Fresh();
            // A plain saddle has no bags, so interacting with them opens nothing.
            Wear("Saddle", 1);
            Play.Lines(() => Gear.Bags.Interact(me, false, false));
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void ADyingWolfDropsItsTackAndWhatItsBagsHold()
        {
            Play.Fresh();
            Wear("LightWarHarness", 4);
            Play.Commands(Aim(Gear.Kneel()), "interact", "give Iron 1 5", "store Iron 5", "close");
            // A hit of 1000 kills the wolf, so the tack at quality 4 and the stored iron should
            // lie on the ground.
            Assert.Contains("it dies", Play.Commands("hit 1000"));
            var ground = Ground();
            Assert.Contains("WolfRiding_LightWarHarness \"Light War Harness\" q4 x1 by Player", ground);
            Assert.Contains("Iron \"Iron\" q1 x5 by Player", ground);
        }

        [Fact]
        public void TheLookIsBuiltOnTheBodyAndRebuiltOnEveryChange()
        {
            Play.Fresh();
            Wear("Saddle", 2);
            var wolf = Host.Target;
            // The wolf's own skinned mesh is the only one whose name lacks the WolfRiding_ prefix.
            var body = wolf.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => !r.name.StartsWith("WolfRiding_"));
            Renderer[] Look() => wolf.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("WolfRiding_")).ToArray();
            // Only the tack renderers in LOD 0 are taken, and null entries are skipped.
            Renderer[] InLod() => wolf.GetComponentInChildren<LODGroup>().GetLODs()[0].renderers.Where(r => r != null && r.name.StartsWith("WolfRiding_")).ToArray();

            var saddle = Look();
            // Rigid tack meshes hang from a child object of the Spine1 bone, so they follow the
            // wolf's back.
            Assert.All(saddle.OfType<MeshRenderer>(), r => Assert.Equal("Spine1", r.transform.parent.parent.name));
            var shells = saddle.OfType<SkinnedMeshRenderer>().ToList();
            Assert.NotEmpty(shells);
            // The skinned shells use the body's own bone array, so they bend with the wolf.
            Assert.All(shells, s => Assert.Equal(body.bones, s.bones));
            // LOD 0 holds exactly the tack renderers, no more and no fewer, so the tack shows and
            // hides along with the body.
            Assert.Equal(saddle.OrderBy(r => r.GetInstanceID()), InLod().OrderBy(r => r.GetInstanceID()));

            // Off, a harness on, off and on again: never stacked.
            Play.Commands(Saddle, "interact alt");
            // Taking the tack off removes its renderers both from the object tree and from the LOD
            // group.
            Assert.Empty(Look());
            Assert.Empty(InLod());
            Play.Commands("wait 2", "give WolfRiding_HeavyWarHarness 2", "use WolfRiding_HeavyWarHarness");
            var harness = Look().Length;
            // The harness is built from more renderers than the saddle.
            Assert.True(harness > saddle.Length);
            Play.Commands(Saddle, "interact alt", "wait 2", "give WolfRiding_HeavyWarHarness 2", "use WolfRiding_HeavyWarHarness");
            // After taking the harness off and putting it on again, both counts are unchanged, so
            // the old look was removed before the new one was built.
            Assert.Equal(harness, Look().Length);
            Assert.Equal(harness, InLod().Length);
        }
    }
}
