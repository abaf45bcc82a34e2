/*
 * Plays the riding side through the console. Mount spawns and tames a wolf, puts tack on it and
 * interacts with the saddle, then control and wait move it or make it bite. The tests check
 * velocities, saddle stamina, printed damage and HUD lines, and health and speed under barding.
 * The two classes at the top carry optional mods' names so the plugin's patches attach to them,
 * and the last test counts their calls and checks their tint. Settings changed with set are
 * restored in finally blocks, and each Play.Fresh starts a new scene.
 */
using UnityEngine;
using WolfRiding.Example;
using WolfRiding.Gameplay;
using Xunit;

// The optional mods, by the names Patches.PatchSoftDependencies looks up: this assembly is loaded
// when the plugin starts, so their patches apply here.
namespace BetterRiding.Behaviour
{
    public class MountAttackController
    {
        /// <summary>
        /// Counts only the calls whose body actually ran; the test reads it to see which calls the
        /// plugin let through.
        /// </summary>
        public int Runs;
        public void Update() => Runs++;
    }
}

namespace Wolfborn
{
    // Tints the whole wolf; a Wolfborn has levels of its own.
    public class WolfbornCompanion : MonoBehaviour
    {
        /// <summary>
        /// Defaults to 1; the test raises it to 3 on its Wolfborn prefab.
        /// </summary>
        public int wolfLevel = 1;

        /// <summary>
        /// Sets red on every renderer, inactive ones too. Each gets a fresh block, replacing
        /// whatever block it had. The test expects the plugin to keep this tint off renderers named
        /// WolfRiding_.
        /// </summary>
        public void ApplyVisuals()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", new Color(1f, 0f, 0f));
                r.SetPropertyBlock(block);
            }
        }
    }
}

namespace WolfRiding.Tests
{
    /// <summary>Riding, biting, barding, appetite, climbing and the optional mods.</summary>
    [Collection("plugin")]
    public class RidingTests
    {
        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Looked up anew on each use, so it follows whatever Host.Target is now, including a
        /// creature spawned after Play.Fresh.
        /// </summary>
        private static WolfGear Gear => Host.Target.GetComponent<WolfGear>();

        // A tame wolf (or the given prefab) wearing the piece, and E on its saddle.
        private static string Mount(string piece, int quality, string prefab = "Wolf") =>
            Play.Commands($"spawn {prefab}", "tame", $"give {piece} {quality}", $"use {piece}", "aim 0 1.15 -0.17", "interact");

        /// <summary>
        /// Changes a setting by console; the tests restore its default in finally.
        /// </summary>
        private static string Set(string key, object value) => Play.Commands($"set {key} {value}");

        /// <summary>
        /// A value set through a property block leaves the block non-empty, and that counts as
        /// tinted.
        /// </summary>
        private static bool Tinted(Renderer r)
        {
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            return !block.isEmpty;
        }

        [Fact]
        public void RideWalkRunStopAndGetOff()
        {
            Play.Fresh();
            var text = Mount("WolfRiding_Saddle", 1);
            Assert.Contains("E on WolfRiding_Saddle, riding", text);
            Assert.Contains("HUD [TopLeft] Bite [", text);
            Assert.True(Me.IsRiding() && Gear.IsRidden);
            // The camera's eye sits steady over the rider's head.
            Assert.True(Vector3.Distance(GameCamera.instance.GetOffsetedEyePos(), Me.GetHeadPoint() + Vector3.up * 0.3f) < 0.01f);

            var wolf = Gear.Character;
            // Held forward for a second, the wolf walks at 3 m/s. With run held for two seconds it
            // reaches 9 m/s, and the q1 saddle's 100 stamina falls to between 97 and 99.
            Play.Commands("control forward", "wait 1", "control forward");
            Assert.Equal(3f, wolf.GetVelocity().magnitude, 2);
            Play.Commands("control forward run", "wait 2", "control forward run");
            Assert.Equal(9f, wolf.GetVelocity().magnitude, 2);
            Assert.InRange(Gear.Saddle.GetStamina(), 97f, 99f);
            // The rider's pose keeps a steady pace, whatever the wolf runs.
            Assert.Equal(1f, Me.m_zanim.GetFloat(ZSyncAnimation.GetHash("forward_speed")));

            // A bare control releases every input, so a second later the wolf stands still and
            // interact gets off.
            Play.Commands("control", "wait 1");
            Assert.Equal(0f, wolf.GetVelocity().magnitude, 2);
            Assert.Contains("dismounted", Play.Commands("interact"));
            Assert.False(Me.IsRiding() || Gear.IsRidden);
        }

        [Fact]
        public void BiteLungeAndLeapCostStamina()
        {
            Play.Fresh();
            Mount("WolfRiding_Saddle", 1);
            var gear = Gear;
            // Walks up to the lox, then bites with attack for 20 damage, leaving stamina 100 - 10
            // = 90. It then lunges with secondary for 30. Exactly two damage lines means nothing
            // else was hit.
            var text = Play.Commands("spawn Lox", "control forward", "wait 0.3", "control", "wait 1",
                                     "control attack", "wait 1", "control secondary", "wait 1");
            Assert.Contains("controls: attack; Wolf attacks, stamina 90,", text);
            Assert.Contains("DAMAGE Lox takes 20 from Wolf", text);
            Assert.Contains("DAMAGE Lox takes 30 from Wolf", text);
            Assert.Equal(2, text.Split("DAMAGE").Length - 1);

            float before = gear.Saddle.GetStamina();
            // A leap rises at 7 m/s and goes ahead at 9 × 0.35 = 3.15 m/s, and it takes 15
            // stamina.
            Assert.Contains("rising 7 m/s, ahead 3.15 m/s", Play.Commands("control jump"));
            Assert.Equal(before - 15f, gear.Saddle.GetStamina(), 2);
        }

        [Fact]
        public void RefusalsAndTheMountsOwnFight()
        {
            Play.Fresh();
            // Out of breath: neither bite nor leap, nothing spent.
            Mount("WolfRiding_Saddle", 1);
            try
            {
                // With a bite costing 100, the bite and the leap that follow are each refused with
                // the out-of-breath message, and neither happens.
                Set("BiteStamina", 100);
                Play.Commands("control attack", "wait 0.7");
                var text = Play.Commands("control attack", "control jump");
                Assert.Equal(2, text.Split("HUD [Center] Wolf is out of breath.").Length - 1);
                Assert.DoesNotContain("attacks", text);
                Assert.DoesNotContain("rising 7", text);
            }
            finally { Set("BiteStamina", 10); }

            // Left alone, a ridden wolf only goes for the wild lox nearby when it may fight on its own.
            Play.Commands("spawn Lox", "control forward", "wait 0.3", "control");
            // MountFightsOnItsOwn defaults to false, so with no input for 3 s nothing is damaged;
            // set to true, the wolf bites the lox for 20 by itself.
            Assert.DoesNotContain("DAMAGE", Play.Commands("wait 3"));
            try
            {
                Set("MountFightsOnItsOwn", true);
                Assert.Contains("DAMAGE Lox takes 20 from Wolf", Play.Commands("wait 3"));
            }
            finally { Set("MountFightsOnItsOwn", false); }

            // Tack that can't be ridden: the owner refuses the reins.
            Play.Fresh();
            Play.Commands("spawn Wolf", "tame", "give WolfRiding_LightBarding 1", "use WolfRiding_LightBarding");
            // Light barding is not rideable, so the saddle's own Interact refuses the player.
            Assert.Contains("It is in use.", Play.Lines(() => Gear.Saddle.Interact(Me, false, false)));
            Assert.False(Me.IsRiding());

            // Open bags: refused until they are closed.
            Play.Fresh();
            // The first aim is at the harness bags, which interact opens. The second aim is at the
            // saddle point: riding is refused while the bags are open and allowed after close.
            Play.Commands("spawn Wolf", "tame", "give WolfRiding_HeavyWarHarness 3", "use WolfRiding_HeavyWarHarness",
                          "aim 0.27 0.87 -0.45", "interact", "aim 0 1.15 -0.17");
            Assert.True(Gear.BagsOpen);
            Assert.Contains("It is in use.", Play.Commands("interact"));
            Assert.False(Me.IsRiding());
            Assert.Contains("riding", Play.Commands("close", "interact"));
        }

        [Fact]
        public void BardingArmourHealthSpeedAndFire()
        {
            Play.Fresh();
            // Runs a pace through the wolf's status-effect speed mods. Heavy barding's -15 % turns
            // 10 into 8.5, while light q4 leaves it at 10.
            float Speed(float pace)
            {
                Gear.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref pace, Vector3.forward);
                return pace;
            }
            var heavy = new[] { "spawn Wolf", "tame", "give WolfRiding_HeavyBarding 1", "use WolfRiding_HeavyBarding" };
            Play.Commands(heavy);
            // +30 % on the wolf's health gives 104, so the unscaled health is 80; with HealthScale
            // 2 the bonus is +60 %, giving 128.
            Assert.Equal(104f, Gear.Character.GetMaxHealth(), 2);
            Assert.Equal(8.5f, Speed(10f), 3);
            // Damage follows the game's armour rule. 100 against armour 20 is more than twice the
            // armour, so the armour is subtracted: 100 - 20 = 80. Fire 20 is not, so it takes 20²
            // / (4 × 20) = 5. At ArmorScale 2 the armour is 40, so 100 - 40 = 60.
            Assert.Contains("took 80)", Play.Commands("hit 100"));
            Assert.Contains("took 5)", Play.Commands("hit 20 fire"));
            try
            {
                Set("ArmorScale", 2);
                Set("HealthScale", 2);
                // The barding is put on again after the scales change, and the figures are read
                // from that fitting.
                Play.Commands(heavy);
                Assert.Equal(128f, Gear.Character.GetMaxHealth(), 2);
                Assert.Contains("took 60)", Play.Commands("hit 100"));
            }
            finally { Set("ArmorScale", 1); Set("HealthScale", 1); }

            // Light q4: full speed, and fire halved before the armour (50² / (4 × 28)).
            Play.Fresh();
            Play.Commands("spawn Wolf", "tame", "give WolfRiding_LightBarding 4", "use WolfRiding_LightBarding");
            Assert.Equal(104f, Gear.Character.GetMaxHealth(), 2);
            Assert.Equal(10f, Speed(10f), 3);
            Assert.Contains("took 22.32)", Play.Commands("hit 100 fire"));
        }

        [Fact]
        public void ABiggerAppetiteMakesItHungrySooner()
        {
            Play.Fresh();
            Play.Commands("spawn Wolf 2", "tame", "wait 3");
            // Two stars draw the wolf at 1.2: 1.2^1.5 x (1 + 0.05 x 2).
            Assert.Equal(1.446f, Gear.Appetite, 3);
            // A meal lasts 600 / 1.446 ≈ 414.9 s: the wolf is still fed at 405 s and hungry by 415
            // s.
            Assert.Contains("a meal lasts 414.9 s of 600, fed", Play.Commands("wait 405", "status"));
            Assert.Contains(", hungry", Play.Commands("wait 10", "status"));
        }

        [Fact]
        public void MountainRunnerClimbsStandsAndTilts()
        {
            Play.Fresh();
            Play.Commands("spawn Boar");
            var boar = Host.Target.GetComponent<Character>();
            Play.Commands("spawn Wolf");
            var wolf = Gear.Character;

            // Running up a slope of a given steepness: how fast it rises, and whether it slides.
            (float, bool) Climb(Character c, float degrees)
            {
                // Tilts the ground normal so the slope rises ahead, clears the velocity and runs
                // one second forward. It returns the upward speed and whether the creature slides.
                float a = degrees * Mathf.Deg2Rad;
                c.m_groundNormal = new Vector3(0f, Mathf.Cos(a), -Mathf.Sin(a));
                c.m_currentVel = Vector3.zero;
                c.SetRun(true);
                c.SetMoveDir(Vector3.forward);
                c.UpdateWalking(1f);
                return (c.GetVelocity().y, c.m_sliding);
            }
            // The wolf keeps its 9 m/s run along a 40° slope, rising 9 × sin 40° ≈ 5.79 m/s, which
            // is under the default ClimbSpeed of 6. A ClimbSpeed of 4 caps it at 4. The boar rises
            // at 3.
            Assert.Equal(9f * Mathf.Sin(40f * Mathf.Deg2Rad), Climb(wolf, 40f).Item1, 2);
            Assert.Equal(3f, Climb(boar, 40f).Item1, 2);
            try
            {
                Set("ClimbSpeed", 4);
                Assert.Equal(4f, Climb(wolf, 40f).Item1, 2);
            }
            finally { Set("ClimbSpeed", 6); }
            // The wolf slides only past 58° and the player past 38°, so at 50° the wolf stands
            // while the boar slides.
            Assert.Equal(58f, wolf.GetSlideAngle());
            Assert.Equal(38f, Me.GetSlideAngle());
            Assert.False(Climb(wolf, 50f).Item2);
            Assert.True(Climb(boar, 50f).Item2);

            // A grown wolf's tilt stays unit length; a grown boar's does not.
            foreach (var c in new[] { wolf, boar }) { c.transform.localScale = Vector3.one * 1.3f; c.UpdateGroundTilt(1f); }
            Assert.Equal(1f, wolf.m_groundTiltNormal.magnitude, 3);
            Assert.Equal(1.3f, boar.m_groundTiltNormal.magnitude, 3);
        }

        [Fact]
        public void BetterRidingAndWolfborn()
        {
            Play.Fresh();
            // While a saddled lox is ridden, the mod's Update runs (Runs = 1). While the wolf is
            // ridden it is skipped, so Runs stays 1. After getting off it runs again, giving 2.
            var attack = new BetterRiding.Behaviour.MountAttackController();
            Play.Commands("spawn Lox", "tame", "give SaddleLox", "use SaddleLox", "aim 0 2.2 0", "interact");
            Assert.True(Me.IsRiding());
            attack.Update();
            Play.Fresh();
            Mount("WolfRiding_Saddle", 1);
            attack.Update();
            Assert.Equal(1, attack.Runs);
            Play.Commands("interact");
            attack.Update();
            Assert.Equal(2, attack.Runs);

            // A Wolfborn: a wolf with the companion (level 3 of its own) under a name of its own.
            Play.Fresh();
            // The copy sits under an inactive holder, so it stays inactive. It is registered under
            // the Wolfborn hash so spawn finds it, and the finally removes it and destroys the
            // holder.
            var holder = new GameObject("holder");
            holder.SetActive(false);
            var prefab = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), holder.transform);
            prefab.name = "Wolfborn";
            prefab.AddComponent<Wolfborn.WolfbornCompanion>().wolfLevel = 3;
            int hash = "Wolfborn".GetStableHashCode();
            ZNetScene.instance.m_namedPrefabs[hash] = prefab;
            try
            {
                Assert.Contains("riding", Mount("WolfRiding_Saddle", 1, "Wolfborn"));
                Assert.True(Gear.IsWolfborn);
                Play.Commands("wait 3");
                // 1.1 fits the appetite rule with no larger draw: 1 × (1 + 0.05 × 2).
                Assert.Equal(1.1f, Gear.Appetite, 3);
                // Higher (7 × 1.3) and further (9 × 1.2 × 0.35) than a plain wolf.
                Assert.Contains("rising 9.1 m/s, ahead 3.78 m/s", Play.Commands("control jump"));

                var companion = Host.Target.GetComponent<Wolfborn.WolfbornCompanion>();
                companion.ApplyVisuals();
                var renderers = Host.Target.GetComponentsInChildren<Renderer>(true);
                // The companion's tint reaches the wolf's own renderers but none of the tack's,
                // whose names start with WolfRiding_.
                Assert.Contains(renderers, r => !r.name.StartsWith("WolfRiding_") && Tinted(r));
                Assert.DoesNotContain(renderers, r => r.name.StartsWith("WolfRiding_") && Tinted(r));
            }
            finally
            {
                ZNetScene.instance.m_namedPrefabs.Remove(hash);
                Object.Destroy(holder);
            }
        }
    }
}
