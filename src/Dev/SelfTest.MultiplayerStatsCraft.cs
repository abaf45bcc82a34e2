/*
 * Runs in-game self-test coroutines on the local player. Multiplayer has a non-server client
 * equip, ride, open the bags of and unequip a tamed wolf while the server owns its network object.
 * StatsScene measures health, damage, speed and fire modifiers under barding. CraftScene places
 * crafting stations and walks through crafting, upgrading and fusing tack. Each coroutine waits
 * with real-time or physics-step yields, polls with timeouts, passes assertions to Check, adds
 * notes to _report and ends with Flush. _testHarmony is shared: Multiplayer creates it if absent,
 * and HookDamage only creates and patches when it is still null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WolfRiding.Core;
using WolfRiding.Gameplay;
using UnityEngine;

namespace WolfRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Must run on a client that is not the server, since every ownership step below relies on
        /// the wolf's object moving between this peer and the server peer. Steps run in a fixed
        /// order: server-owned equip, rider-owned riding and biting, then a server-side unequip
        /// whose item is searched for afterwards.
        /// </summary>
        IEnumerator Multiplayer()
        {
            var p = Player.m_localPlayer;
            p.SetGodMode(true);
            // Recorded as a failed check rather than an abort; the rest still runs.
            Check(!ZNet.instance.IsServer(), "this client is not the server");

            // The recipe's requirements are formatted as "item:amount" joined by commas, or "-"
            // when the recipe is missing. A single requirement of 3 of an item named Wood gives
            // "Wood:3", which must equal ServerSaddleRecipe exactly.
            var serverRecipe = ObjectDB.instance.m_recipes
                .FirstOrDefault(x => x != null && x.name == "Recipe_WolfRiding_Saddle_Q1");
            string resText = serverRecipe == null ? "-" : string.Join(",", serverRecipe.m_resources
                .Select(req => req.m_resItem.name + ":" + req.m_amount)); // server config sync
            Check(resText == ServerSaddleRecipe,
                "the server's saddle recipe reached the client (must be Wood:3) = " + resText);

            var c0 = FlatSpot(p.transform.position);
            Stand(p, c0);
            yield return new WaitForSecondsRealtime(4f);

            var g = TameWolf(p.transform.position + p.transform.forward * 4f, 0f);
            yield return new WaitForSecondsRealtime(1f);

            // ReleaseNearbyZDOS gets the HoldOwners prefix. _holdOwners is raised here and lowered
            // after the equip checks, so whatever HoldOwners does with it spans only the
            // server-owned phase.
            if (_testHarmony == null) _testHarmony = new HarmonyLib.Harmony("zap.wolfriding.selftest");
            _testHarmony.Patch(HarmonyLib.AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(HoldOwners)));
            _holdOwners = true;

            // Falls back to 0 when there is no server peer.
            var server = ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            // hand the wolf to the server so that equipping has to go through it
            g.NView.GetZDO().SetOwner(server);
            // Pushes the owner change out at once. The loop then waits up to 10 s for this client
            // to stop being owner, and the extra 3 s lets the change settle before equipping.
            ZDOMan.instance.ForceSendZDO(g.NView.GetZDO().m_uid);
            float until = Time.realtimeSinceStartup + 10f;
            while (g.NView.IsOwner() && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSecondsRealtime(3f);
            // Logs owner ids so a failure below can be told apart from an ownership handoff that
            // never happened.
            _report.Add($"owner before equip: {(g.NView.IsOwner() ? "this client" : "another peer")} " +
                        $"({g.NView.GetZDO().GetOwner()}, server peer {server}, me {ZDOMan.GetSessionID()})");

            // the server's authority: the client asks, the server decides
            g.TryEquip(p, GiveTack(p, TackKind.HeavyWarHarness, 3));
            // The equip is asked for on a wolf this client does not own, so Kind is polled for up
            // to 10 s until the server's write arrives.
            until = Time.realtimeSinceStartup + 10f;
            while (g.Kind != TackKind.HeavyWarHarness && Time.realtimeSinceStartup < until) yield return null;
            // Quality must survive the round trip: the item was given at quality 3.
            Check(g.Kind == TackKind.HeavyWarHarness && g.Quality == 3,
                $"the server put the harness on (kind {g.Kind}, q {g.Quality})");
            // The harness must be gone from every inventory slot, not just reduced in count.
            Check(!p.GetInventory().GetAllItems().Any(i => Items.KindOf(i) == TackKind.HeavyWarHarness),
                "the harness left the client's inventory");
            _report.Add("owner after equip: " + (g.NView.IsOwner() ? "this client" : "another peer"));

            // Ownership is released to normal handling before the client-side display checks and
            // the mount.
            _holdOwners = false;

            // the client builds what the server wrote
            yield return new WaitForSecondsRealtime(1f);
            // Kind is the synced value checked above; ShownKind and the active saddle object are
            // what this client built from it.
            Check(g.ShownKind == TackKind.HeavyWarHarness && g.Saddle.gameObject.activeSelf,
                "the client shows it and the saddle is on");
            float grown = g.Character.GetMaxHealth();
            // Max health must exceed 114.55 as read on the client, proving the bonus applied
            // locally and not only on the server.
            Check(grown > 114.55f, $"the client sees the health bonus = {grown:0}");

            // one harness wears one piece
            var second = GiveTack(p, TackKind.Saddlebags, 1);
            // The wolf already wears the harness, so this equip must be refused and the Saddlebags
            // item must stay in the inventory after 1 s.
            g.TryEquip(p, second);
            yield return new WaitForSecondsRealtime(1f);
            Check(p.GetInventory().GetAllItems().Any(i => Items.KindOf(i) == TackKind.Saddlebags),
                "a second piece is refused on the client and kept");

            // mounting hands the wolf to the rider
            var pc = p.GetComponent<PlayerController>();
            // The controller is switched off so it does not drive the player while Ride sets
            // controls; it is switched back on after dismounting.
            if (pc) pc.enabled = false;
            yield return StartCoroutine(Mount(p, g));
            // Mounting should return ownership to this client; the poll allows 5 s.
            until = Time.realtimeSinceStartup + 5f;
            while (!g.NView.IsOwner() && Time.realtimeSinceStartup < until) yield return null;
            Check(p.IsRiding() && g.NView.IsOwner(), "riding makes the client the wolf's owner");

            var start = g.transform.position;
            p.SetLookDir(g.transform.forward);
            float t0 = Time.time;
            // Runs forward with run set, feeding controls every physics step for 2.5 s of game
            // time; the wolf must cover more than 8 m measured on the ground plane.
            while (Time.time - t0 < 2.5f) { Ride(p, Vector3.forward, run: true); yield return new WaitForFixedUpdate(); }
            Check(Utils.DistanceXZ(start, g.transform.position) > 8f,
                $"the client rides it ({Utils.DistanceXZ(start, g.transform.position):0.0} m)");

            // the wolf bites on the rider's attack
            Ride(p, Vector3.zero, attack: true);
            // A single physics step after the attack input is enough for InAttack to turn true.
            yield return new WaitForFixedUpdate();
            Check(g.Character.InAttack(), "the client's wolf bites");

            t0 = Time.time;
            // Backs up for 2 s, moving the wolf before the rider gets off.
            while (Time.time - t0 < 2f) { Ride(p, Vector3.back); yield return new WaitForFixedUpdate(); }

            // Dismounts the player.
            p.StopDoodadControl();
            if (pc) pc.enabled = true;
            yield return new WaitForSecondsRealtime(1f);

            // the bags open on the client
            g.Bags.Interact(p, false, false);
            // Waits up to 5 s for the inventory window, then requires that the open container is
            // exactly the wolf's bags.
            until = Time.realtimeSinceStartup + 5f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
            Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == g.Bags,
                "the client opens the bags");
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1f);

            // unsaddling asks the server, and the item comes back
            Stand(p, g.transform.position + g.transform.right * -4f);
            // Stands 4 m to the wolf's left, off to the side where a dropped item can land.
            yield return new WaitForSecondsRealtime(0.5f);
            // The unequip is a request, so Kind is polled up to 6 s for None.
            g.RequestUnequip(p);
            until = Time.realtimeSinceStartup + 6f;
            while (g.Kind != TackKind.None && Time.realtimeSinceStartup < until) yield return null;
            Check(g.Kind == TackKind.None, "the harness comes off");
            yield return new WaitForSecondsRealtime(1.5f);
            // The returned harness is searched for first among ItemDrops in the scene, then in the
            // inventory. q takes the ground item's quality, else the held one's, else 0, so a lost
            // item fails with q 0 and "missing".
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.HeavyWarHarness);
            var held = p.GetInventory().GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.HeavyWarHarness);
            int q = dropped != null ? dropped.m_itemData.m_quality : held?.m_quality ?? 0;
            Check(q == 3, $"and comes back as an item with its quality (q {q}, {(dropped != null ? "on the ground" : held != null ? "picked up" : "missing")})");

            Flush();
        }

        // records every hit that reaches a character through RPC_Damage
        static void HookDamage()
        {
            // Returns early whenever _testHarmony already exists, so the postfix is added at most
            // once per Harmony instance.
            if (_testHarmony != null) return;
            _testHarmony = new HarmonyLib.Harmony("zap.wolfriding.selftest");
            _testHarmony.Patch(HarmonyLib.AccessTools.Method(typeof(Character), "RPC_Damage"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(RecordHit)) { priority = 0 });
        }

        /// <summary>
        /// Harmony fills __instance with the damaged character and hit from the patched method's
        /// argument of that name. Each non-null hit adds a (victim, attacker, total damage) tuple
        /// to Hits.
        /// </summary>
        static void RecordHit(Character __instance, HitData hit)
        {
            if (hit != null) Hits.Add((__instance, hit.GetAttacker(), hit.GetTotalDamage()));
        }

        static void Ride(Player p, Vector3 move, bool run = false, bool attack = false,
                         bool secondary = false, bool jump = false)
        {
            // attack and secondary are each passed twice, run and jump once, and every other flag
            // is false, so one call sets a whole control frame.
            p.SetControls(move, attack, attack, secondary, secondary, false, false, jump, false, run, false, false);
        }

        /// <summary>
        /// Stands 1.5 m to the wolf's left and uses the saddle, then waits up to 5 s. It reports no
        /// failure; callers check IsRiding themselves.
        /// </summary>
        IEnumerator Mount(Player p, WolfGear g)
        {
            Stand(p, g.transform.position + g.transform.right * -1.5f);
            yield return new WaitForSecondsRealtime(0.3f);
            g.Saddle.Interact(p, false, false);
            float until = Time.realtimeSinceStartup + 5f;
            while (!p.IsRiding() && Time.realtimeSinceStartup < until) yield return null;
        }

        /// <summary>
        /// Pulls the camera in to 2 m and re-aims every frame until the camera has pointed at the
        /// target for 10 frames in a row or 4 s pass. target is re-evaluated each frame, so a
        /// moving point is followed.
        /// </summary>
        IEnumerator AimAt(Player p, Func<Vector3> target)
        {
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 2f;
            float until = Time.realtimeSinceStartup + 4f;
            int onTarget = 0;
            while (Time.realtimeSinceStartup < until && onTarget < 10)
            {
                var cam = Utils.GetMainCamera();
                // The cross product of the unit view direction with the vector to the target has
                // length |v|·sinθ, the target's distance from the view ray. So 0.02 means within 2
                // cm of the ray; any miss resets the streak to 0.
                if (cam != null && Vector3.Cross(cam.transform.forward,
                    target() - cam.transform.position).magnitude < 0.02f) onTarget++;
                else onTarget = 0;

                // Without a main camera the player's eye is used as the origin.
                var from = cam != null ? cam.transform.position : p.m_eye.position;
                var dir = (target() - from).normalized;
                p.SetLookDir(dir);
                // Pitch is derived from the direction's vertical part: dir.y = 0.5 gives
                // -asin(0.5) = -30 degrees.
                p.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
                p.UpdateEyeRotation();
                yield return null;
            }
        }

        /// <summary>
        /// Measures effects as differences from h0, the wolf's own max health before any tack, so
        /// the checks hold for any base value.
        /// </summary>
        IEnumerator StatsScene()
        {
            var p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            var g = TameWolf(_spot, 0f);
            yield return new WaitForSecondsRealtime(1f);
            float h0 = g.Character.GetMaxHealth();

            g.TryEquip(p, GiveTack(p, TackKind.HeavyBarding, 1));
            yield return new WaitForSecondsRealtime(1f);
            float heavy = g.Character.GetMaxHealth();
            // A factor of 1.3 on h0 within 0.5: a base of 100 must read 130.
            Check(Mathf.Abs(heavy - h0 * 1.3f) < 0.5f, $"heavy barding q1: max health ×1.30 ({h0:0} → {heavy:0})");
            Check(Mathf.Abs(g.Character.GetHealth() - heavy) < 0.5f,
                $"a healthy wolf stays at full health ({g.Character.GetHealth():0}/{heavy:0})");

            // A 100-slash hit is applied 1 m above the wolf; after 0.5 s the loss must be 80
            // within 1, with only slash damage set.
            float hp = g.Character.GetHealth();
            var hit = new HitData { m_point = g.transform.position + Vector3.up };
            hit.m_damage.m_slash = 100f;
            g.Character.Damage(hit);
            yield return new WaitForSecondsRealtime(0.5f);
            float lost = hp - g.Character.GetHealth();
            Check(Mathf.Abs(lost - 80f) < 1f, $"100 slash against heavy q1 armour 20 takes 80 = {lost:0.0}");

            // Starting from 10 makes the speed factor readable: heavy q1 must scale it through
            // status-effect speed mods to 8.5, a 0.85 factor.
            float speed = 10f;
            g.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            Check(Mathf.Abs(speed - 8.5f) < 0.01f, $"heavy q1 slows by 15 % (10 → {speed:0.00})");

            // At quality 1 the fire modifier must stay Normal; the light q4 barding below must
            // turn it Resistant.
            Check(g.Character.GetDamageModifiers().m_fire == HitData.DamageModifier.Normal,
                "no fire resistance below quality 4");
            g.RequestUnequip(p);
            yield return new WaitForSecondsRealtime(1f);

            g.TryEquip(p, GiveTack(p, TackKind.LightBarding, 4));
            yield return new WaitForSecondsRealtime(1f);
            speed = 10f;
            g.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            // Light barding applies no speed factor, so 10 stays 10.
            Check(Mathf.Abs(speed - 10f) < 0.01f, $"light barding keeps full speed = {speed:0.00}");
            Check(g.Character.GetDamageModifiers().m_fire == HitData.DamageModifier.Resistant,
                "light q4 (flametal, asksvin hide) resists fire");
            Check(Mathf.Abs(g.Character.GetMaxHealth() - h0 * 1.3f) < 0.5f,
                $"light q4: max health ×1.30 = {g.Character.GetMaxHealth():0}");

            g.RequestUnequip(p);
            yield return new WaitForSecondsRealtime(1f);
            // After unequipping, max health must return to h0 within 0.5, so no bonus lingers.
            Check(Mathf.Abs(g.Character.GetMaxHealth() - h0) < 0.5f, $"without tack the health is the wolf's own = {g.Character.GetMaxHealth():0}");

            // A quality 3 heavy harness tooltip must contain the localized text for 12 bag slots
            // and 44 armour.
            var tip = ItemDrop.ItemData.GetTooltip(GiveTack(p, TackKind.HeavyWarHarness, 3), 3, false, Game.m_worldLevel);
            _report.Add("tooltip heavy harness q3: " + Flat(Localization.instance.Localize(tip)));
            Check(tip.Contains(Lang.T("wt_tt_bags", 12)) && tip.Contains(Lang.T("wt_tt_armor", 44)),
                "tooltip lists slots and armour");
            Flush();
        }

        /// <summary>
        /// God mode is turned off and the inventory emptied, so requirement checks and material
        /// counts start from zero.
        /// </summary>
        IEnumerator CraftScene()
        {
            var p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            p.SetGodMode(false);
            var inv = p.GetInventory();
            inv.RemoveAll();

            var stations = new Dictionary<string, CraftingStation>();
            float x = -6f;
            foreach (var prefab in new[] { "forge", "piece_artisanstation", "blackforge" })
            {
                // Stations stand 6 m apart at x = -6, 0 and 6, 6 m ahead of _spot: the forge with
                // 1 extension, the artisan table with none, the black forge with 2.
                var st  = PlaceStation(prefab, _spot + new Vector3(x, 0f, 6f), prefab == "forge" ? 1
                        : prefab == "blackforge" ? 2 : 0);
                stations[prefab] = st;
                x += 6f;
            }
            yield return new WaitForSecondsRealtime(3f);
            foreach (var kv in stations) _report.Add($"station {kv.Key}: level {kv.Value?.GetLevel()}");

            // the recipe list is filtered by what the player knows — teach it all
            foreach (var k in Items.Kinds) p.AddKnownItem(ObjectDB.instance.GetItemPrefab(Items.PrefabName(k)).GetComponent<ItemDrop>().m_itemData);
            foreach (var r in ObjectDB.instance.m_recipes.Where(r => r != null && r.name.StartsWith("Recipe_WolfRiding_")))
                p.AddKnownRecipe(r);

            // --- forge: one quality here -------------------------------------------------
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][0].Value);
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            // An entry with null ItemData is a fresh craft; a non-null one upgrades that exact
            // item.
            var forged = Available().FirstOrDefault(a => a.Recipe.name == "Recipe_WolfRiding_Saddle_Q1" && a.ItemData == null).Recipe;
            Check(forged != null, "the forge offers the wolf saddle");
            if (forged == null) { Flush(); yield break; }
            // The requirements are checked for quality level 1, amount 1.
            Check(p.HaveRequirements(forged, false, 1, 1), "with the materials it can be crafted");
            // null as the item asks DoCraft for a new piece.
            DoCraft(forged, null);

            var saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 1, "crafted a quality 1 saddle");
            Check(inv.CountItems("$item_iron") == 0 && inv.CountItems("$item_wolfpelt") == 0,
                  "the forge took the materials");

            // at the forge the finished piece is no longer offered for upgrading
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            // The forge must list no entry upgrading the crafted saddle.
            bool forgeOffersUpgrade = Available().Any(a => a.ItemData == saddle);
            Check(!forgeOffersUpgrade, "the forge does not offer the ★2 upgrade");

            // --- artisan table: the next step --------------------------------------------
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][1].Value);
            yield return StartCoroutine(UseStation(p, stations["piece_artisanstation"]));
            // Exactly one entry may target the saddle, and it must be the Q2 recipe.
            var upgrades = Available().Where(a => a.ItemData == saddle).ToList();
            Check(upgrades.Count == 1 && upgrades[0].Recipe.name == "Recipe_WolfRiding_Saddle_Q2",
                "the artisan table offers exactly the ★2 upgrade (" + string.Join(",", upgrades.Select(u => u.Recipe.name)) + ")");

            if (upgrades.Count > 0)
            {
                Check(p.HaveRequirements(upgrades[0].Recipe, false, 2, 1), "the ★2 upgrade is affordable with lox pelt, linen and black metal");
                DoCraft(upgrades[0].Recipe, saddle);
            }
            saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 2, $"the saddle is now quality {saddle?.m_quality}");
            // No lox pelt may remain after the upgrade.
            Check(inv.CountItems("$item_loxpelt") == 0, "the upgrade took exactly its own list");

            // q2 is the cap — no further upgrade on the finished piece
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][1].Value);
            yield return StartCoroutine(UseStation(p, stations["piece_artisanstation"]));
            // The q2 saddle is now the cap at the artisan table, so even with fresh q2 materials
            // nothing may target it.
            Check(!Available().Any(a => a.ItemData == saddle), "no second ★2 upgrade for a ★2 saddle");

            // --- black forge: top quality and the three-piece harness -------------------
            // all three to ★3: the harness takes the lowest of them
            inv.RemoveAll();
            // Saddles q4 and q3, light barding q4 and q2 and bags q2 are given, so only the bags
            // lack a quality 3 piece until q3 bags are added.
            GiveTack(p, TackKind.Saddle, 4); GiveTack(p, TackKind.Saddle, 3);
            GiveTack(p, TackKind.LightBarding, 4); GiveTack(p, TackKind.LightBarding, 2);
            GiveTack(p, TackKind.Saddlebags, 2);
            GiveMats(inv, Cfg.Recipes[TackKind.LightWarHarness][2].Value);
            yield return StartCoroutine(UseStation(p, stations["blackforge"]));
            var fuse = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == "Recipe_WolfRiding_LightWarHarness_Q3");
            // fuse is looked up by name; it must exist and fail its requirement check while only
            // q2 bags are held.
            Check(fuse != null && !p.HaveRequirements(fuse, false, 1, 1), "bags of quality 2 cannot be bound into a harness");
            GiveTack(p, TackKind.Saddlebags, 3);
            Check(p.HaveRequirements(fuse, false, 1, 1), "with ★3 bags the harness can be bound");

            // several at once still fuse exactly one harness — the other pieces stay
            InventoryGui.instance.m_multiCrafting = true;
            // Multi-crafting is set to 5 around the single DoCraft call and reset right after.
            InventoryGui.instance.m_multiCraftAmount = 5;
            DoCraft(fuse, null);
            InventoryGui.instance.m_multiCrafting = false;
            var all = inv.GetAllItems();
            // One harness must appear even though five were asked for.
            Check(all.Count(i => Items.KindOf(i) == TackKind.LightWarHarness) == 1,
                "multi-crafting binds one harness only");
            var harness = all.FirstOrDefault(i => Items.KindOf(i) == TackKind.LightWarHarness);
            Check(harness != null && harness.m_quality == 3,
                $"the harness takes the quality all three reach (must be 3) = {harness?.m_quality}");
            // the cheapest parts that reach ★3 are the ones that went in,
            // so the ★4 saddle stays available to make harder things
            var left = all.Where(i => Items.KindOf(i) != TackKind.None && Items.KindOf(i) != TackKind.LightWarHarness)
                .Select(i => Items.KindOf(i).ToString() + "q" + i.m_quality).OrderBy(s => s).ToList();
            _report.Add("left after binding: " + string.Join(" ", left));
            // Each kind should give its lowest piece reaching q3: saddles q4/q3 lose q3, barding
            // q4/q2 loses q4 (q2 is too low), bags q2/q3 lose q3. That leaves the sorted list
            // LightBardingq2, Saddlebagsq2, Saddleq4.
            Check(left.SequenceEqual(new[] { "LightBardingq2", "Saddlebagsq2", "Saddleq4" }),
                "the cheapest parts that reach ★3 were used, the ★4 saddle is kept");

            // --- black forge: the ★4 upgrade of a finished harness ---------------------
            GiveMats(inv, Cfg.Recipes[TackKind.LightWarHarness][3].Value);
            // Index 3 holds the quality 4 harness materials.
            yield return StartCoroutine(UseStation(p, stations["blackforge"]));
            var up = Available().Where(a => a.ItemData == harness).ToList();
            Check(up.Count == 1 && up[0].Recipe.name == "Recipe_WolfRiding_LightWarHarness_Q4",
                "the black forge offers the ★4 harness upgrade");
            if (up.Count > 0)
            {
                // needs black forge level 3
                bool can = p.HaveRequirements(up[0].Recipe, false, 4, 1);
                // The check passes either way the station level falls: affordability must equal
                // level >= 3, tried at quality 4. The upgrade runs only when affordable.
                Check(can == (stations["blackforge"].GetLevel() >= 3),
                    $"the ★4 upgrade needs black forge level 3 (level {stations["blackforge"].GetLevel()}, can {can})");
                if (can) DoCraft(up[0].Recipe, harness);
            }

            InventoryGui.instance.Hide();
            Flush();
        }

        /// <summary>
        /// The list is read again after each UseStation call instead of being cached, so it matches
        /// the station just used.
        /// </summary>
        static List<InventoryGui.RecipeDataPair> Available() => InventoryGui.instance.m_availableRecipes;

        /// <summary>
        /// Each parsed pair is an item prefab name and a count; names with no prefab are skipped
        /// without a message.
        /// </summary>
        static void GiveMats(Inventory inv, string recipe)
        {
            foreach (var m in RecipeText.Parse(recipe))
            {
                var prefab = ObjectDB.instance.GetItemPrefab(m.Key);
                if (prefab != null) inv.AddItem(prefab, m.Value);
            }
        }

        /// <summary>
        /// The station is set on ground height and freed from its roof and fire needs so it works
        /// in the open test spot.
        /// </summary>
        CraftingStation PlaceStation(string prefab, Vector3 at, int extensions)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var obj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            var station = obj.GetComponent<CraftingStation>();
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;

            // extensions matching this station, in a ring around it
            var ext = ZNetScene.instance.m_prefabs
                .Where(pf => pf != null && pf.GetComponent<StationExtension>() is { } se
                    && se.m_craftingStation != null && se.m_craftingStation.name == prefab)
                .Take(extensions).ToList();
            // Matching extensions, up to the requested count in prefab-list order, stand on a 1.6
            // m ring, each 1.2 rad further round. Two extensions land at (1.6, 0) and (0.58, 1.49)
            // from the station.
            float angle = 0f;
            foreach (var e in ext)
            {
                var at2 = at + new Vector3(Mathf.Cos(angle) * 1.6f, 0f, Mathf.Sin(angle) * 1.6f);
                at2.y = ZoneSystem.instance.GetGroundHeight(at2);
                UnityEngine.Object.Instantiate(e, at2, Quaternion.identity);
                angle += 1.2f;
            }
            // Logs how many extensions were found and each one's reach, so a station level lower
            // than expected can be traced.
            _report.Add($"placed {prefab} with {ext.Count} extensions: " +
                string.Join(",", ext.Select(e => e.name + " (reach " + e.GetComponent<StationExtension>().m_maxStationDistance + ")")));
            return station;
        }
    }
}
