/*
 * Scripted in-game check of how star level and the star-growth setting scale wolves, their tack,
 * feeding and riding. For growth 1 and then 2 it spawns 0–2 star wolves and cubs, harnesses the
 * adult wolves and freezes everything. It then measures body and tack bounds, seat height,
 * appetite, hunger timing and hover boxes against the 0-star wolf of the same pass, writing lines
 * to _report and verdicts through Check. Next it records the player running on foot as a
 * yardstick. For a small and a big saddled wolf it then rides seated, trotting and running,
 * measures a leap and, when a slope is near, a climb, before restoring the setting and calling
 * Flush.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Gameplay;
using Logger = Jotunn.Logger;

namespace WolfRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// One sampled frame of timing, camera pose and rider pose, collected during a ride or run
        /// and handed to RideJitter.
        /// </summary>
        private struct RideFrame
        {
            public float T, Dt;
            public Vector3 Cam, Wolf, Rider, Up, Fwd;
            public float Hip;
            public Quaternion CamRot;
        }

        /// <summary>
        /// Needs a local player; the Scene coroutine finishes before anything is spawned.
        /// </summary>
        private IEnumerator SizesScene()
        {
            Player player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            ConfigEntry<float> growth = StarGrowthEntry();
            Check(growth != null, "Starborn Breeding 1.0.2 is loaded with its StarGrowth setting");
            // Without the growth setting nothing is spawned; the report is still flushed so the
            // failed check is written.
            if (growth == null) { Flush(); yield break; }
            // Both loops below overwrite the setting, so the value found here is put back at the
            // end.
            float savedGrowth = growth.Value;

            float[] growths = { 1f, 2f };
            for (int gi = 0; gi < growths.Length; gi++)
            {
                float level = growths[gi];
                // Built fresh for each growth level, so each pass measures only its own spawns.
                var scene = new
                {
                    Wolves = new List<(int Stars, WolfGear Gear)>(),
                    Cubs = new List<(int Stars, Character Body)>()
                };
                growth.Value = level;
                // One frame passes between changing the setting and spawning the wolves.
                yield return null;

                for (int stars = 0; stars <= 2; stars++)
                {
                    // Wolves stand 3.6 m apart from x −8 (−8, −4.4, −0.8) and cubs 2 m apart from
                    // x 4 (4, 6, 8), all at z 2 and heading 90.
                    var wolf = StarWolf("Wolf", _spot + new Vector3(-8f + stars * 3.6f, 0f, 2f), 90f, stars);
                    scene.Wolves.Add((stars, wolf.GetComponent<WolfGear>()));
                    scene.Cubs.Add((stars, StarWolf("Wolf_cub", _spot + new Vector3(4f + stars * 2f, 0f, 2f), 90f, stars)));
                }
                yield return new WaitForSecondsRealtime(1.5f);

                // A wolf without WolfGear fails its check here instead of throwing.
                foreach (var (stars, gear) in scene.Wolves)
                    Check(gear != null && gear.TryEquip(player, GiveTack(player, TackKind.HeavyWarHarness, 4)),
                        $"growth {level}: put the heavy war harness on the {stars}* wolf");
                yield return new WaitForSecondsRealtime(2f);

                foreach (var wolf in scene.Wolves) Freeze(wolf.Gear?.Character);
                foreach (var cub in scene.Cubs) Freeze(cub.Body);

                // The 0-star wolf of this pass is the reference; its body, tack, seat and box
                // positions are taken in its own Space so other wolves can be compared by ratio.
                WolfGear plain = scene.Wolves[0].Gear;
                Bounds plainBody = BodyBounds(plain.Character);
                Bounds plainTack = BakedBounds(Space(plain.Character), AllTackRenderers(plain));
                float plainSeat = Space(plain.Character).MultiplyPoint3x4(plain.Saddle.m_attachPoint.position).y;
                // Each hover box centre, in the wolf's Space; the box loop below scales these by
                // the expected growth.
                List<Vector3> plainBoxes = plain.Boxes.Select(box => Space(plain.Character).MultiplyPoint3x4(box.Frame.TransformPoint(box.Box.center))).ToList();

                foreach (var (stars, gear) in scene.Wolves)
                {
                    if (gear == null) continue;
                    // Expected scale: 0 stars gives 1, otherwise 1 + max(0.1·stars,
                    // level·0.1·stars); growth 2 with 2 stars gives max(0.2, 0.4), so 1.4, and
                    // growth 1 with 1 star gives 1.1.
                    float grow = stars == 0 ? 1f : 1f + Mathf.Max(0.1f * stars, level * 0.1f * stars);
                    float setScale = gear.Rig.Size;
                    float trueScale = VisualScale(gear.Character);
                    Bounds body = BodyBounds(gear.Character);
                    Bounds tack = BakedBounds(Space(gear.Character), AllTackRenderers(gear));
                    // The 0.01 floor keeps these ratios finite if the reference bounds come out
                    // flat.
                    float bodyGrow = body.max.y / Mathf.Max(0.01f, plainBody.max.y);
                    float tackGrow = tack.max.y / Mathf.Max(0.01f, plainTack.max.y);
                    float tackLong = tack.size.z / Mathf.Max(0.01f, plainTack.size.z);
                    // Where the tack centre sits compared with the plain wolf's tack centre scaled
                    // by grow; a near-zero offset means the tack scaled about the same origin as
                    // the body.
                    Vector3 dragOff = tack.center - plainTack.center * grow;
                    float seat = Space(gear.Character).MultiplyPoint3x4(gear.Saddle.m_attachPoint.position).y;
                    _report.Add($"SIZE growth {level} wolf {stars}*: visual {trueScale:0.000} rig size {setScale:0.000} (must be {grow:0.000}), " +
                        $"body top ×{bodyGrow:0.000}, tack top ×{tackGrow:0.000} length ×{tackLong:0.000}, tack off its place {dragOff.magnitude * 1000f:0} mm, " +
                        $"tack over body top {(tack.max.y - body.max.y) * 1000f:0} mm, seat {seat:0.000} m, leap push ×{TackRules.LeapScale(setScale):0.000}");
                    // Rendered scale and rig size must both match the expected scale within 0.01.
                    Check(Mathf.Abs(trueScale - grow) < 0.01f && Mathf.Abs(setScale - grow) < 0.01f,
                        $"growth {level}, {stars}* wolf: drawn at {grow:0.00} (visual {trueScale:0.000}, rig {setScale:0.000})");
                    // Bounds checks allow 4% of the expected scale, e.g. 0.056 at 1.4.
                    Check(Mathf.Abs(bodyGrow - grow) < 0.04f * grow, $"growth {level}, {stars}* wolf: the baked body is that size (×{bodyGrow:0.000})");
                    Check(Mathf.Abs(tackGrow - grow) < 0.04f * grow && Mathf.Abs(tackLong - grow) < 0.04f * grow,
                        $"growth {level}, {stars}* wolf: the harness grows with it (top ×{tackGrow:0.000}, length ×{tackLong:0.000})");
                    Check(dragOff.magnitude < 0.02f * grow, $"growth {level}, {stars}* wolf: the harness sits where it sits on a plain wolf, grown ({dragOff.magnitude * 1000f:0} mm off)");
                    Check(Mathf.Abs(seat / plainSeat - grow) < 0.02f * grow, $"growth {level}, {stars}* wolf: the seat rises with the back ({seat:0.000} m = ×{seat / plainSeat:0.000})");
                    Check(Stretched(gear.transform.position, $"growth {level} {stars}*") == 0, $"growth {level}, {stars}* wolf: no stretched mesh");

                    gear.UpdateAppetite();
                    // Appetite is grow raised to FoodBySize times the per-star factor; a 0-star
                    // wolf has grow 1, so it wants exactly 1 whatever FoodBySize is.
                    float wantAppetite = Mathf.Pow(grow, Cfg.FoodBySize.Value) * (1f + Cfg.FoodPerLevel.Value * stars);
                    _report.Add($"FOOD growth {level} wolf {stars}*: appetite ×{gear.Appetite:0.000} (must be {wantAppetite:0.000}), a meal lasts {gear.Tameable.m_fedDuration:0} s (plain {gear.BaseFedDuration:0} s)");
                    // A meal must last the base duration divided by the appetite, within half a
                    // second.
                    Check(Mathf.Abs(gear.Appetite - wantAppetite) < 0.01f && Mathf.Abs(gear.Tameable.m_fedDuration - gear.BaseFedDuration / wantAppetite) < 0.5f,
                        $"growth {level}, {stars}* wolf: eats ×{gear.Appetite:0.00} (must be {wantAppetite:0.00})");
                    ZDO zdo = gear.NView.GetZDO();
                    DateTime now = ZNet.instance.GetTime();
                    long tickNow = now.Ticks;
                    // Backdating the last feeding to 95% of the meal length must leave the wolf
                    // fed, and to 105% must make it hungry; the timestamp is in DateTime ticks.
                    zdo.Set(ZDOVars.s_tameLastFeeding, tickNow - (long)(gear.Tameable.m_fedDuration * 0.95f * TimeSpan.TicksPerSecond));
                    bool satedBefore = !gear.Tameable.IsHungry();
                    zdo.Set(ZDOVars.s_tameLastFeeding, tickNow - (long)(gear.Tameable.m_fedDuration * 1.05f * TimeSpan.TicksPerSecond));
                    bool hungryAfter = gear.Tameable.IsHungry();
                    // Resets the feeding time so the wolf counts as freshly fed for the rest of
                    // the scene.
                    zdo.Set(ZDOVars.s_tameLastFeeding, tickNow);
                    Check(satedBefore && hungryAfter, $"growth {level}, {stars}* wolf: hungry after {gear.Tameable.m_fedDuration:0} s, not before");

                    // hover boxes sit on the tack at this size
                    int boxesOnTack = 0;
                    // Boxes are paired by index with the reference wolf's, up to the shorter of
                    // the two lists.
                    for (int i = 0; i < gear.Boxes.Count && i < plainBoxes.Count; i++)
                    {
                        var box = gear.Boxes[i];
                        // The reference box position times grow is where this box should be,
                        // turned back to world space with the inverse of Space.
                        Vector3 onWolf = plainBoxes[i] * grow;
                        Vector3 inFrame = Space(gear.Character).inverse.MultiplyPoint3x4(onWolf);
                        // The ray starts 3 m along the wolf's −right and 0.3 m up, aimed at that
                        // point; a positive hit distance counts the box as on the tack.
                        Vector3 rayStart = inFrame - gear.transform.right * 3f + Vector3.up * 0.3f;
                        if (box.Hit(new Ray(rayStart, inFrame - rayStart)) > 0f) boxesOnTack++;
                        else _report.Add($"  missed box of {box.Target?.name} at {box.Box.center}");
                    }
                    // A wolf with no boxes fails, since an empty list would otherwise pass
                    // trivially.
                    Check(gear.Boxes.Count > 0 && boxesOnTack == gear.Boxes.Count,
                        $"growth {level}, {stars}* wolf: all {gear.Boxes.Count} hover boxes sit where the tack is ({boxesOnTack} hit)");
                }

                // Cubs are checked in star order: each must be taller than the previous one and
                // shorter than the 0-star wolf.
                float cubPrev = 0f;
                foreach (var (stars, body) in scene.Cubs)
                {
                    Bounds bounds = BodyBounds(body);
                    float top = bounds.max.y;
                    _report.Add($"SIZE growth {level} cub {stars}*: visual {VisualScale(body):0.000}, root {body.transform.localScale.x:0.000}, " +
                        $"height {top:0.000} = ×{top / plainBody.max.y:0.000} of a 0* wolf, gear {(body.GetComponent<WolfGear>() != null ? "yes" : "none")}");
                    Check(top > cubPrev, $"growth {level}: a {stars}* cub is bigger than one with fewer stars (×{top / plainBody.max.y:0.000})");
                    Check(top < plainBody.max.y, $"growth {level}: a {stars}* cub stays smaller than a 0* wolf (×{top / plainBody.max.y:0.000})");
                    Check(body.GetComponent<WolfGear>() == null, $"growth {level}: a {stars}* cub takes no tack");
                    cubPrev = top;
                }
                // Wolves are all turned to yaw 90 before the screenshot.
                foreach (var wolf in scene.Wolves) wolf.Gear.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                yield return null;

                // every size and tack, lined up facing the camera
                Stand(player, _spot + new Vector3(-1f, 0f, 12f));
                // Shot named by the growth level, e.g. z_sizes_growth2.
                yield return StartCoroutine(MainShot($"z_sizes_growth{level:0}", Look(_spot + new Vector3(-1f, 0.8f, 2f), 180f, 11f, 1.4f)));
                // Everything is removed through its network view so the next pass starts on empty
                // ground.
                foreach (var wolf in scene.Wolves)
                    if (wolf.Gear != null) wolf.Gear.NView.Destroy();
                foreach (var cub in scene.Cubs)
                    if (cub.Body != null) cub.Body.GetComponent<ZNetView>().Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // This heading is used for the on-foot run and for placing the ridden wolves.
            float walkHeading = FlatHeading(_spot, 50f);
            _report.Add($"RIDE heading {walkHeading:0}°");
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera != null) gameCamera.enabled = true;
            PlayerController playerController = player.GetComponent<PlayerController>();
            // Disabled so its per-frame input handling does not overwrite the scripted controls
            // below.
            if (playerController != null) playerController.enabled = false;
            Vector3 walkDir = Quaternion.Euler(0f, walkHeading, 0f) * Vector3.forward;
            Stand(player, _spot);
            yield return new WaitForSecondsRealtime(1f);
            var trots = new List<RideFrame>();
            Camera cam = Utils.GetMainCamera();
            float rideStart = Time.time;
            // Runs for 5 s and records only after the first second, skipping the start-up; it
            // stops at once if there is no main camera.
            while (Time.time - rideStart < 5f && cam != null)
            {
                player.SetLookDir(walkDir);
                // The tenth flag is run, so the player sprints forward along the look direction.
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                yield return new WaitForEndOfFrame();
                if (Time.time - rideStart >= 1f)
                    trots.Add(new RideFrame { T = Time.time - rideStart, Dt = Time.deltaTime,
                        Cam = cam.transform.position, CamRot = cam.transform.rotation,
                        Wolf = player.transform.position, Rider = player.transform.position,
                        Up = player.transform.up, Fwd = player.transform.forward });
            }
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (playerController != null) playerController.enabled = true;
            // The on-foot result and the turn value read right after it are kept as the baseline
            // for the ride measurements.
            _footJolt = RideJitter("player running on foot (yardstick)", trots, false);
            _footTurn = _lastTurn;
            playerController = null;
            trots = null; cam = null;

            HookDamage();
            var leapHeights = new List<float>();
            // Two rides: a 0-star wolf at growth 1 (size 1) and a 2-star wolf at growth 2
            // (expected size 1.4).
            var leaps = new (string Note, float StarGrowth, int Stars)[] { ("small (0*)", 1f, 0), ("big (2*, StarGrowth 2)", 2f, 2) };
            foreach (var (rideSizeName, starGrowth, stars) in leaps)
            {
                WolfGear gear;
                growth.Value = starGrowth;
                yield return null;
                gear = StarWolf("Wolf", _spot, walkHeading, stars).GetComponent<WolfGear>();
                yield return new WaitForSecondsRealtime(1.5f);
                gear.TryEquip(player, GiveTack(player, TackKind.Saddle, 4));
                yield return new WaitForSecondsRealtime(1f);
                float size = gear.Rig.Size;
                _report.Add($"RIDE {rideSizeName}: size {size:0.000}");

                playerController = player.GetComponent<PlayerController>();
                if (playerController != null) playerController.enabled = false;
                yield return StartCoroutine(Mount(player, gear));
                Check(player.IsRiding(), $"{rideSizeName}: mounted");
                // A failed mount hands control back, removes the wolf and skips to the next ride,
                // so leapHeights ends up with fewer than two entries.
                if (!player.IsRiding())
                {
                    if (playerController != null) playerController.enabled = true;
                    gear.NView.Destroy();
                    continue;
                }
                gameCamera = GameCamera.instance;
                if (gameCamera != null) gameCamera.enabled = true;
                player.SetLookDir(gear.transform.forward);
                player.UpdateEyeRotation();

                // Seated, trotting and running, forward on flat ground.
                trots = new List<RideFrame>();
                yield return new WaitForSecondsRealtime(1f);
                // Three recordings on flat ground: 3 s standing still, 3 s trotting forward, then
                // 4 s with the run flag.
                yield return StartCoroutine(RecordRide(trots, gear, 3f, Vector3.zero, false));
                RideJitter($"{rideSizeName}, seated", trots, true);
                Vector3 p0 = gear.transform.position;

                trots.Clear();
                yield return StartCoroutine(RecordRide(trots, gear, 3f, Vector3.forward, false));
                float trot = Utils.DistanceXZ(p0, gear.transform.position) / 3f;
                // The first quarter of the frames is dropped to leave out the speed-up.
                RideJitter($"{rideSizeName}, trotting", trots.Skip(trots.Count / 4).ToList(), true);
                p0 = gear.transform.position;

                trots.Clear();
                yield return StartCoroutine(RecordRide(trots, gear, 4f, Vector3.forward, true));
                float run = Utils.DistanceXZ(p0, gear.transform.position) / 4f;
                // Paces are flat distance over the recorded seconds; the run must beat 6 m/s and
                // be at least 1.3 times the trot.
                Check(trot > 2f && run > 6f && run > trot * 1.3f, $"{rideSizeName}: sensible pace (trot {trot:0.0} m/s, run {run:0.0} m/s)");
                RideJitter($"{rideSizeName}, running", trots.Skip(trots.Count / 4).ToList(), true);

                float standFrom = Time.time;
                // 1.5 s of backward input then 1 s idle, stepped on physics ticks, before the
                // leap.
                while (Time.time - standFrom < 1.5f)
                {
                    Ride(player, Vector3.back);
                    yield return new WaitForFixedUpdate();
                }
                standFrom = Time.time;
                while (Time.time - standFrom < 1f)
                {
                    Ride(player, Vector3.zero);
                    yield return new WaitForFixedUpdate();
                }
                gear.Saddle.SetStamina(gear.Saddle.GetMaxStamina()); // the pacing above drank it down
                // The apex is tracked over 1.6 s after the jump input, sampled every physics step.
                float takeOff = gear.transform.position.y, apex = takeOff;
                Ride(player, Vector3.zero, false, false, false, true);
                float leapAt = Time.time;
                while (Time.time - leapAt < 1.6f)
                {
                    apex = Mathf.Max(apex, gear.transform.position.y);
                    Ride(player, Vector3.zero);
                    yield return new WaitForFixedUpdate();
                }
                float leap = apex - takeOff;
                // Wanted height is the square root of the size, about 1 m at size 1 and 1.18 m at
                // 1.4; anything from half to 1.8 times that passes.
                float wantLeap = Mathf.Sqrt(size);
                leapHeights.Add(leap);
                Check(leap > 0.5f * wantLeap && leap < 1.8f * wantLeap,
                    $"{rideSizeName}: the leap fits the size ({leap:0.00} m, about {wantLeap:0.00} m wanted)");
                Check(player.IsRiding(), $"{rideSizeName}: still riding after the leap");

                // The slope test runs only when the steepest slope found exceeds 8°.
                Vector3 upStart = Uphill(_spot, out Vector3 upDir, out float steepest, 26f, 60f);
                if (steepest > 8f)
                {
                    // The rider dismounts before the wolf is moved; transform and rigidbody are
                    // both placed, 0.3 m above the ground.
                    player.StopDoodadControl();
                    yield return new WaitForSecondsRealtime(0.5f);
                    ClearArea(upStart + upDir * 8f, 12f);
                    upStart.y = ZoneSystem.instance.GetGroundHeight(upStart) + 0.3f;
                    gear.transform.position = upStart;
                    gear.Character.m_body.position = upStart;
                    gear.transform.rotation = Quaternion.LookRotation(upDir);
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return StartCoroutine(Mount(player, gear));
                    player.SetLookDir(upDir);
                    player.UpdateEyeRotation();
                    gear.Saddle.SetStamina(gear.Saddle.GetMaxStamina());
                    float startY = gear.transform.position.y;
                    Vector3 upFromPos = gear.transform.position;
                    float upFrom = Time.time;
                    while (Time.time - upFrom < 3f)
                    {
                        player.SetLookDir(upDir);
                        Ride(player, Vector3.forward, true);
                        yield return new WaitForFixedUpdate();
                    }
                    float rise = gear.transform.position.y - startY;
                    float travel = Utils.DistanceXZ(upFromPos, gear.transform.position);
                    // In 3 s the wolf must cover over 9 m flat and rise at least half of what the
                    // steepest angle predicts, e.g. 10 m at 20° predicts 3.64 m, so 1.82 m passes.
                    Check(travel > 9f && rise > travel * Mathf.Tan(steepest * Mathf.Deg2Rad) * 0.5f,
                        $"{rideSizeName}: runs up a {steepest:0}° slope ({travel:0.0} m, {rise:0.0} m up)");
                }
                else _report.Add($"no slope found near the scene (steepest {steepest:0}°)");

                player.StopDoodadControl();
                if (playerController != null) playerController.enabled = true;
                yield return new WaitForSecondsRealtime(0.5f);
                // Each ridden wolf is removed before the next size is spawned in the same spot.
                gear.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Compared only when both rides produced a leap; the big wolf must leap at least 3%
            // higher.
            if (leapHeights.Count == 2)
                Check(leapHeights[1] > leapHeights[0] * 1.03f,
                    $"the big wolf leaps higher than the small one ({leapHeights[0]:0.00} → {leapHeights[1]:0.00} m)");

            growth.Value = savedGrowth;
            Flush();
        }
    }
}
