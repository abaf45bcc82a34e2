// Scenes for the in-game self test: every piece of tack on a row of tamed wolves,
// photographed and checked for culling, a ridden wolf climbing a steep slope and
// leaping off a knoll, and joining a dedicated server with a throwaway profile.
namespace WolfRiding.Dev {
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using BepInEx;
    using HarmonyLib;
    using UnityEngine;
    using WolfRiding.Core;
    using WolfRiding.Gameplay;

    public partial class SelfTest : MonoBehaviour {
        /// <summary>
        /// Sets up the scene and checks item and recipe registration, then saves every icon it
        /// finds. It then gives six tamed wolves one piece of tack each, photographs them, and
        /// checks mesh stretch and LOD culling. Last, it mounts the sixth wolf for the ridden
        /// checks. Flush comes at the very end, so the report includes the optional LINE isolation
        /// shots.
        /// </summary>
        IEnumerator LookScene() {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));

            // Every kind in Items.Kinds needs both a prefab from Items and an ObjectDB entry under
            // its prefab name. A single missing kind fails the whole check.
            Check(Items.Kinds.All(k => Items.Prefab(k) != null &&
                ObjectDB.instance.GetItemPrefab(Items.PrefabName(k)) != null),
                "all six tack items are in ObjectDB");
            // Null recipes are skipped before their name is read, so a null slot in the list does
            // not throw.
            var recipes = ObjectDB.instance.m_recipes.Count(
                r => r != null && r.name.StartsWith("Recipe_WolfRiding_"));
            // The count must be exactly 20, so recipes registered twice fail this check just as
            // missing ones do.
            Check(recipes == 20,
                $"recipes registered (must be 20) = {recipes}");
            // the icon set that ships with the mod, as the game serves them
            foreach (var kind in Items.Kinds)
                for (var q = 1; q <= 4; q++) {
                    // Qualities 1 to 4 are tried for every kind. A null icon is skipped without a
                    // check, so a missing icon only shows up as a missing file.
                    var i = Items.Icon(kind, q);
                    if (i != null) SavePng(i.texture, Path.Combine(_out, $"icon_{kind}_{q}.png"));
                }

            // six wolves, one piece each, all of them in one picture
            var row = new List<(TackKind, int)> {
                (TackKind.Saddle, 1), (TackKind.LightBarding, 2), (TackKind.HeavyBarding, 3),
                (TackKind.Saddlebags, 1), (TackKind.LightWarHarness, 3), (TackKind.HeavyWarHarness, 4),
            };
            // The wolves list stays index-aligned with row: wolf i gets row[i]. The later loops
            // rely on this, and so does wolves[5] in the ridden part.
            var wolves = new List<WolfGear>();
            for (var i = 0; i < row.Count; i++) {
                // Wolves stand 4 m apart along x, 2 m forward of _spot. Wolf 0 is at x−10 and wolf
                // 5 at x+10, so the row spans 20 m centred on _spot.
                var g = TameWolf(_spot + new Vector3(-10 + i * 4f, 0, 2), 90, "Wolf");
                wolves.Add(g);
            }
            yield return new WaitForSecondsRealtime(2.0f);

            for (var i = 0; i < row.Count; i++) {
                var g = wolves[i];
                // A null entry fails this check and is then skipped here and in every later loop,
                // so one missing WolfGear does not stop the scene.
                Check(g != null, $"wolf {i} has WolfGear");
                if (g == null) continue;
                var item = GiveTack(player, row[i].Item1, row[i].Item2);
                // The next loop reads the wolf's state back, separately from this return value.
                var fitted = g.TryEquip(player, item);
                Check(fitted, $"put {row[i].Item1} q{row[i].Item2} on wolf {i}");
            }
            yield return new WaitForSecondsRealtime(1.5f);
            for (var i = 0; i < row.Count; i++) {
                var g = wolves[i];
                if (g == null) continue;
                // Kind and Quality are compared with what was given, and ShownKind with the same
                // kind. The check fails if the displayed tack differs from the equipped tack.
                Check(g.Kind == row[i].Item1 && g.Quality == row[i].Item2 && g.ShownKind == row[i].Item1,
                    $"wolf {i} wears {g.Kind} q{g.Quality} (shown {g.ShownKind})");
                // The camera aims 0.9 m above the wolf's origin. Each wolf gets three shots named
                // by index, kind and quality (for example l2_HeavyBarding_q3_side), which differ
                // only in the Look arguments.
                var at = g.transform.position + Vector3.up * 0.9f;
                yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_side", Look(at, 180, 3.4f, 0.5f)));
                yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_front", Look(at, 135, 3.2f, 1f)));
                yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_back", Look(at, -60, 3.2f, 1.2f)));
            }
            // the whole row at once
            yield return StartCoroutine(MainShot("l_row", Look(_spot + new Vector3(0, 0.9f, 2), 180, 14f, 3f)));

            // no mesh may stretch away from a standing wolf, and every renderer of
            // the tack must be culled with the wolf by the wolf's own LODGroup
            Check(wolves.Where(w => w != null)
                      .Sum(w => Stretched(w.transform.position, "standing")) == 0,
                  "no mesh near a standing wolf reaches further than 3 m");
            // For each wolf, this counts the tack renderers listed in its LODGroup and the tack
            // renderers in its hierarchy, inactive ones included. The first count must reach the
            // second.
            foreach (var wolf in wolves.Where(w => w != null)) {
                // tack renderers are known by their own name or their parent's
                var lod = wolf.GetComponentInChildren<LODGroup>();
                // A renderer listed in several LOD levels is counted once per level, so inLod can
                // be larger than renderers. The check allows for that by using >=.
                var inLod = 0; var renderers = 0;
                if (lod != null) {
                    foreach (var level in lod.GetLODs())
                        foreach (var r in level.renderers)
                            if (r != null && (r.name.StartsWith("WolfRiding") ||
                                (r.transform.parent != null && r.transform.parent.name.StartsWith("WolfRiding"))))
                                inLod++;
                }
                foreach (var r in wolf.GetComponentsInChildren<Renderer>(true))
                    if (r.name.StartsWith("WolfRiding") ||
                        (r.transform.parent != null && r.transform.parent.name.StartsWith("WolfRiding")))
                        renderers++;
                // A wolf with no LODGroup passes outright. With one, 4 tack renderers need at
                // least 4 tack entries summed over all levels.
                Check(lod == null || inLod >= renderers,
                      $"{wolf.Kind}: the tack is culled with the wolf ({inLod} LOD entries for {renderers} renderers)");
            }

            // saddled and ridden: no mesh near the ridden wolf may stretch away either
            var saddled = wolves[5];
            // wolves[5] carries HeavyWarHarness q4 from row. The ridden part runs only when that
            // wolf exists and has a Saddle.
            if (saddled != null && saddled.Saddle != null) {
                Stand(player, saddled.transform.position + new Vector3(0, 0, -2));
                yield return new WaitForSecondsRealtime(0.5f);
                saddled.Saddle.Interact(player, false, false);
                // Polls once per frame for up to 5 real seconds until riding starts. The check
                // below reports the outcome either way.
                var deadline = Time.realtimeSinceStartup + 5;
                while (!player.IsRiding() && Time.realtimeSinceStartup < deadline) yield return null;
                Check(player.IsRiding(), "player mounted the harness wolf");
                yield return new WaitForSecondsRealtime(1.5f);
                // Stretch is measured again 1.5 s after mounting, with the rider on.
                Check(Stretched(saddled.transform.position, "ridden") == 0,
                    "no mesh near the ridden wolf reaches further than 3 m");
                var at = saddled.transform.position + Vector3.up * 1.1f;
                // The camera angles are offsets from the wolf's current yaw, so the views keep
                // their relation to the wolf however it turned. At yaw 30 the angles are 120 for
                // the side, 70 for the front and 230 for the back.
                yield return StartCoroutine(MainShot("r_ride_side", Look(at, 180 + saddled.transform.eulerAngles.y - 90, 4.2f, 0.4f)));
                yield return StartCoroutine(MainShot("r_ride_front", Look(at, saddled.transform.eulerAngles.y + 40, 4.2f, 0.8f)));
                yield return StartCoroutine(MainShot("r_ride_back", Look(at, saddled.transform.eulerAngles.y + 200, 4.2f, 1.4f)));
                yield return StartCoroutine(Shot("r_ride_hud"));

                // isolation against the real render, all at the same wolf and angle:
                // once with the tack hidden, once with the wolf hidden, once with the rider hidden
                if (Flag("LINE")) {
                    // Tack is picked by the same name test as the LOD check. The body is every
                    // other renderer under the wolf, and the rider is every renderer under the
                    // player, inactive ones included.
                    var tack = saddled.GetComponentsInChildren<Renderer>(true)
                        .Where(r => r.name.StartsWith("WolfRiding") ||
                            (r.transform.parent != null && r.transform.parent.name.StartsWith("WolfRiding")))
                        .ToList();
                    var body = saddled.GetComponentsInChildren<Renderer>(true).Except(tack).ToList();
                    var rider = new List<Renderer>(player.GetComponentsInChildren<Renderer>(true));
                    var side = Look(at, 180 + saddled.transform.eulerAngles.y - 90, 4.2f, 0.4f);
                    foreach (var r in tack) r.enabled = false;
                    yield return StartCoroutine(MainShot("x_no_tack", side));
                    foreach (var r in tack) r.enabled = true;
                    foreach (var r in body) r.enabled = false;
                    yield return StartCoroutine(MainShot("x_no_wolf", side));
                    foreach (var r in body) r.enabled = true;
                    foreach (var r in rider) r.enabled = false;
                    yield return StartCoroutine(MainShot("x_no_rider", side));
                    foreach (var r in rider) r.enabled = true;
                    // The rider's and the wolf's renderers go into the report as Type:name pairs,
                    // so the hidden groups can be matched to the shots.
                    _report.Add("rider renderers: " + string.Join(", ", rider.Select(r => r.GetType().Name + ":" + r.name)));
                    _report.Add("wolf renderers: " + string.Join(", ", body.Select(r => r.GetType().Name + ":" + r.name)));
                }
                // Saddle control is released and the player detached once the mounted checks are
                // done, before the report is flushed.
                player.StopDoodadControl();
                player.AttachStop();
            }
            Flush();
        }

        // A steep slope ridden straight up, once at the game's creature climb limit and
        // once at ours, which must rise faster; then a run and a leap off a knoll, by a
        // plain wolf and, if loaded, by a Wolfborn, which must leap further.
        IEnumerator MountainScene() {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            // The ride is started only after the scene is set up and the damage hook is in place.
            HookDamage();
            // the ride is steered by the test alone
            var pc = player.GetComponent<PlayerController>();
            // Input comes only from the SetLookDir and Ride calls below. The controller is enabled
            // again only at the very end of the scene.
            if (pc != null) pc.enabled = false;

            // The configured climb speed is kept so it can be put back after the loop overwrites
            // Cfg.ClimbSpeed.Value.
            var ourClimb = Cfg.ClimbSpeed.Value;
            // Uphill returns the foot of the slope and passes the uphill direction and the angle
            // through out parameters.
            var foot = Uphill(_spawn, out var up, out var slope, 40f, 120f);
            _report.Add($"MOUNTAIN slope {slope:0.0}° at {foot}");

            // Below 25° the player is not moved and no climb wolf is spawned. Only the failed
            // check below remains.
            if (slope > 25f) {
                // The player moves 6 m downhill of the foot, and the area centred 10 m uphill is
                // cleared with radius 25.
                yield return StartCoroutine(GoTo(player, foot - up * 6f));
                ClearArea(foot + up * 10f, 25f);
            }
            Check(slope > 25f, $"a steep slope was found ({slope:0}°)");

            // pace maps each climb limit to the best rise rate measured with it. The closing
            // comparison needs both entries.
            var pace = new Dictionary<float, float>();
            if (slope > 25f) {
                var g = TameWolf(foot, 0, "Wolf");
                yield return new WaitForSecondsRealtime(1.5f);
                g.TryEquip(player, GiveTack(player, TackKind.Saddle, 4));
                yield return new WaitForSecondsRealtime(0.5f);

                // There are two runs, first at 3 and then at the configured value. If the
                // configured value is also 3, both runs write one key and the comparison is
                // skipped.
                foreach (var climb in new[] { 3f, ourClimb }) {
                    Cfg.ClimbSpeed.Value = climb;
                    // Each run dismounts and puts the wolf back at the foot, 0.3 m above ground
                    // and facing uphill. Its velocity is zeroed so nothing carries over from the
                    // run before.
                    player.StopDoodadControl();
                    yield return new WaitForSecondsRealtime(0.3f);
                    var at = foot;
                    at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                    g.transform.SetPositionAndRotation(at, Quaternion.LookRotation(up));
                    // The rigidbody is moved and stopped as well as the transform.
                    g.Character.m_body.position = at;
                    g.Character.m_body.linearVelocity = Vector3.zero;
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return StartCoroutine(Mount(player, g));
                    // A failed mount is recorded as a failed check, and that run leaves no pace
                    // entry.
                    if (!player.IsRiding()) { Check(false, $"climb {climb}: mounted"); continue; }
                    // Full stamina gives each run the same start.
                    g.Saddle.SetStamina(g.Saddle.GetMaxStamina());

                    // straight up the fall line, 3 s, recording whether it slid
                    var t0 = Time.time;
                    var slid = false;
                    var track = new List<(float, Vector3)>();
                    // For 3 s of game time, every physics step steers uphill and rides forward. It
                    // also ORs in the sliding flag and records time and position.
                    while (Time.time - t0 < 3f) {
                        player.SetLookDir(up);
                        Ride(player, Vector3.forward, true, false, false, false);
                        slid |= g.Character.m_sliding;
                        track.Add((Time.time, g.transform.position));
                        yield return new WaitForFixedUpdate();
                    }
                    // the fastest rise over half a second of the ride, along the slope and up it
                    float rise = 0, flat = 0;
                    // This is a two-pointer window. For each sample i, j moves to the first sample
                    // at least 0.5 s later, and the loop stops when no such sample is left. With
                    // 0.02 s steps, each window spans about 25 samples.
                    for (int i = 0, j = 0; i < track.Count; i++) {
                        while (j < track.Count && track[j].Item1 - track[i].Item1 < 0.5f) j++;
                        if (j >= track.Count) break;
                        var dt = track[j].Item1 - track[i].Item1;
                        var dz = track[j].Item2.y - track[i].Item2.y;
                        // Keeps the window with the greatest vertical speed and takes the
                        // horizontal speed from that same window. flat is not a maximum of its
                        // own.
                        if (dz / dt > rise) { rise = dz / dt; flat = Utils.DistanceXZ(track[i].Item2, track[j].Item2) / dt; }
                    }
                    // Both components are combined into speed along the ground: a rise of 3 and a
                    // flat of 4 give 5 m/s.
                    var along = Mathf.Sqrt(rise * rise + flat * flat);
                    pace[climb] = rise;
                    _report.Add($"MOUNTAIN climb limit {climb}: rises {rise:0.0} m/s, {along:0.0} m/s along a {slope:0}° slope ({flat:0.0} m/s on), slid {slid}");
                }
                player.StopDoodadControl();
                yield return new WaitForSecondsRealtime(0.5f);
                g.NView.Destroy();
                // The saved climb speed goes back into the config only after both runs and the
                // wolf's removal.
                Cfg.ClimbSpeed.Value = ourClimb;
                if (pace.Count == 2) {
                    // This is the rise that 7 m/s along the slope would give. On 30°, 7 × sin 30°
                    // = 3.5 m/s.
                    var along = 7f * Mathf.Sin(slope * Mathf.Deg2Rad);
                    // Our limit must beat the game's 3 by more than 10%. A pace of 2.0 at limit 3
                    // needs more than 2.2.
                    Check(pace[ourClimb] > pace[3f] * 1.1f,
                        $"the wolf rises faster than the game lets creatures ({pace[3f]:0.0} → {pace[ourClimb]:0.0} m/s on {slope:0}°)");
                    // The rise must reach 90% of the smaller of the slope-derived rise and our
                    // limit. On 30° with limit 5, that is min(3.5, 5) × 0.9 = 3.15 m/s.
                    Check(pace[ourClimb] > Mathf.Min(along, ourClimb) * 0.9f,
                        $"the wolf rises at {pace[ourClimb]:0.0} m/s on {slope:0}° (at least {Mathf.Min(along, ourClimb) * 0.9f:0.0}: 7 m/s along the slope)");
                }
            }

            yield return StartCoroutine(GoTo(player, _spot + new Vector3(0, 0, -6)));
            ClearArea(_spot, 45f);
            // FlatHeading gives a yaw in degrees, and runDir is world forward turned by that yaw.
            var heading = FlatHeading(_spot, 30f);
            var runDir = Quaternion.Euler(0, heading, 0) * Vector3.forward;
            _report.Add($"LEAP heading {heading:0}°");
            yield return new WaitForSecondsRealtime(0.5f);

            // Each wolf starts ten metres short of the spot, facing along the heading.
            var leaps = new List<(string kind, float len, float high)>();
            var kinds = new List<string> { "Wolf" };
            // Wolfborn2 runs only if ZNetScene has the prefab. Otherwise only the plain wolf leaps
            // and the Wolfborn comparison is skipped.
            if (ZNetScene.instance.GetPrefab("Wolfborn2") != null) kinds.Add("Wolfborn2"); else _report.Add("Wolfborn not loaded: no Wolfborn leap");
            foreach (var kind in kinds) {
                // Each start point lies 10 m back from _spot against the run direction, so the
                // run-up heads toward _spot.
                var start = _spot - runDir * 10f;
                var g = TameWolf(start, heading, kind);
                yield return new WaitForSecondsRealtime(1.5f);
                g.TryEquip(player, GiveTack(player, TackKind.Saddle, 4));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return StartCoroutine(Mount(player, g));
                // On a failed mount the wolf is destroyed and the next kind is tried, so no leap
                // entry is added for this kind.
                if (!player.IsRiding()) { Check(false, $"{kind}: mounted"); g.NView.Destroy(); continue; }
                // IsWolfborn must be true exactly for the kinds other than "Wolf".
                Check(g.IsWolfborn == (kind != "Wolf"), $"{kind}: known as {(g.IsWolfborn ? "a Wolfborn" : "a plain wolf")}");
                // a Wolfborn's appetite follows its size and its level
                if (g.IsWolfborn) {
                    // The WolfbornCompanion component is found by type name, and its field and
                    // method by reflection. If any of them is missing, the level test is only
                    // reported.
                    var wb = g.GetComponents<MonoBehaviour>().FirstOrDefault(m => m.GetType().Name == "WolfbornCompanion");
                    var lvField = wb != null ? AccessTools.Field(wb.GetType(), "wolfLevel") : null;
                    var apply = wb != null ? AccessTools.Method(wb.GetType(), "ApplyVisuals") : null;
                    if (lvField != null && apply != null) {
                        var eats = new List<float>();
                        // For levels 1 and 10: set the field, apply, wait a frame, then recompute.
                        // The expected appetite is size^FoodBySize × (1 + FoodPerLevel ×
                        // FoodLevels). Size 1.2, exponent 2, 0.1 per level and 3 levels give 1.44
                        // × 1.3 = 1.872.
                        foreach (var lv in new[] { 1, 10 }) {
                            lvField.SetValue(wb, lv);
                            apply.Invoke(wb, null);
                            yield return null;
                            g.UpdateAppetite();
                            var want = Mathf.Pow(g.Rig.Size, Cfg.FoodBySize.Value) * (1f + Cfg.FoodPerLevel.Value * g.FoodLevels);
                            _report.Add($"FOOD {kind} level {lv}: size {g.Rig.Size:0.000}, levels {g.FoodLevels}, appetite ×{g.Appetite:0.000} (must be {want:0.000}), a meal lasts {g.Tameable.m_fedDuration:0} s");
                            Check(Mathf.Abs(g.Appetite - want) < 0.01f, $"{kind} level {lv}: eats ×{g.Appetite:0.00}");
                            eats.Add(g.Appetite);
                        }
                        // Level 10 must eat more than 1.4 times as much as level 1. A level 1
                        // appetite of 1.0 needs more than 1.4.
                        Check(eats.Count == 2 && eats[1] > eats[0] * 1.4f, $"a level 10 Wolfborn eats clearly more than a level 1 ({eats[0]:0.00} → {eats[1]:0.00})");
                        lvField.SetValue(wb, 1);                // back to level 1 for the jumps below
                        apply.Invoke(wb, null);
                    } else _report.Add("Wolfborn: no wolfLevel/ApplyVisuals to test levels");
                }
                var length = 0f; var high = 0f; var jumps = 0;
                // Three attempts per kind, each starting from the same point with full stamina and
                // no velocity.
                for (var attempt = 0; attempt < 3; attempt++) {
                    g.Saddle.SetStamina(g.Saddle.GetMaxStamina());
                    var dir = runDir;
                    g.transform.SetPositionAndRotation(start + Vector3.up * 0.2f, Quaternion.LookRotation(runDir));
                    g.Character.m_body.position = g.transform.position;
                    g.Character.m_body.linearVelocity = Vector3.zero;
                    yield return new WaitForSecondsRealtime(0.4f);
                    // a run-up of 1.5 s
                    var t0 = Time.time;
                    while (Time.time - t0 < 1.5f) {
                        player.SetLookDir(dir);
                        Ride(player, Vector3.forward, true, false, false, false);
                        yield return new WaitForFixedUpdate();
                    }
                    // The take-off point is where the run-up ended, recorded before the jump
                    // input.
                    var offAt = g.transform.position;
                    // and the jump itself: forward and jump, for as long as it goes
                    Ride(player, Vector3.forward, true, false, false, true);
                    yield return new WaitForFixedUpdate();
                    var peak = offAt.y;
                    t0 = Time.time;
                    while (Time.time - t0 < 3f) {               // to the ground, at most 3 s
                        // Ground contact is ignored for the first 0.2 s, so the wolf is not
                        // counted as landed at take-off. The loop ends on landing or after 3 s.
                        if (Time.time - t0 >= 0.2f && g.Character.IsOnGround()) break;
                        peak = Mathf.Max(peak, g.transform.position.y);
                        player.SetLookDir(dir);
                        Ride(player, Vector3.forward, true, false, false, false);
                        yield return new WaitForFixedUpdate();
                    }
                    var on = g.transform.position;
                    var lenA = Utils.DistanceXZ(offAt, on);
                    // Height is measured from the higher of take-off and landing. Take-off 10,
                    // landing 9 and peak 10.8 give 0.8 m.
                    var highA = peak - Mathf.Max(offAt.y, on.y);
                    _report.Add($"LEAP {kind} #{attempt}: {lenA:0.00} m long, {highA:0.00} m high (take-off {offAt.y:0.00}, landing {on.y:0.00})");
                    // Only the first attempt can be left out, when it is shorter than 3 m. Short
                    // later jumps still count.
                    if (lenA < 3f && attempt == 0) { _report.Add($"  (#{attempt} not at a run, left out)"); continue; }
                    // A negative height adds nothing, so a landing above the peak cannot lower the
                    // mean.
                    length += lenA; high += Mathf.Max(0, highA); jumps++;
                    // settled back on the ground, keeping the facing, before the next try
                    t0 = Time.time;
                    // For 0.6 s the wolf stands still while the facing is held.
                    while (Time.time - t0 < 0.6f) {
                        player.SetLookDir(dir);
                        Ride(player, Vector3.zero, false, false, false, false);
                        yield return new WaitForFixedUpdate();
                    }
                }
                // Means are taken over the counted jumps. With zero jumps, Max(1, jumps) keeps the
                // division defined and gives 0.
                leaps.Add((kind, length / Mathf.Max(1, jumps), high / Mathf.Max(1, jumps)));
                _report.Add($"LEAP {kind} mean: {length / Mathf.Max(1, jumps):0.00} m long, {high / Mathf.Max(1, jumps):0.00} m high");
                player.StopDoodadControl();
                yield return new WaitForSecondsRealtime(0.5f);
                g.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // leaps[0] is the first kind that mounted, which is the plain wolf when its mount
            // worked.
            if (leaps.Count > 0) {
                var (_, len, high) = leaps[0];
                Check(len > 4.5f && len < 9f, $"a running wolf leaps far (mean) ({len:0.0} m)");
                // and it is a long jump, not a high one
                Check(high < 1.6f && len > 3 * Mathf.Max(.3f, high), $"long rather than high ({len:0.0} m long, {high:0.00} m high)");
            }
            if (leaps.Count > 1) {
                var (_, low, lowH) = leaps[0];
                var (_, hi, hiH) = leaps[1];
                // Wolfborn is stronger, so further, and a little higher
                Check(hi > low * 1.3f && hi < 14f, $"a Wolfborn leaps clearly further ({low:0.0} → {hi:0.0} m)");
                Check(hiH > lowH && hiH < 2.2f, $"and a little higher ({lowH:0.00} → {hiH:0.00} m)");
            }
            if (pc != null) pc.enabled = true;
            Flush();
        }

        static bool HoldOwners() { return !_holdOwners; }

        // Joins a dedicated server at the given address with a throwaway profile
        // and waits until the player has spawned.
        IEnumerator EnterServer(string address) {
            var f = FejdStartup.instance;
            if (f == null) { _report.Add("join: no FejdStartup"); yield break; }
            // The profile is saved to the wolfridingmp file before Game.SetProfile selects that
            // same file and source.
            var profile = new PlayerProfile("wolfridingmp", FileHelpers.FileSource.Legacy);
            profile.SetName("RiderMP");
            profile.m_firstSpawn = false;               // else character creation follows the spawn
            profile.Save();
            Game.SetProfile("wolfridingmp", FileHelpers.FileSource.Legacy);
            f.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            f.JoinServer();
            _report.Add($"join: connecting to {address}");
            // Waits up to 240 real seconds until a local player and ZNetScene exist and the player
            // is not teleporting.
            var deadline = Time.realtimeSinceStartup + 240;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null ||
                    Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Only a missing player ends the join early. A player still teleporting at the
            // deadline carries on to the wait below.
            if (Player.m_localPlayer == null) { _report.Add("join: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(8f);   // let the world and everyone else arrive
            // The report shows the spawn position, whether this instance is the server, and how
            // many peers it sees.
            _report.Add($"join: spawned at {Player.m_localPlayer.transform.position}, " +
                        $"server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}");
        }
    }
}
