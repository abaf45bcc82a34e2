/*
 * Two test coroutines of the partial SelfTest component gather reference data and check saddlebag
 * behaviour in the running game. Research turns on god mode and a fixed clear daytime, then writes
 * creature, item, crafting-station, material-name and animator data to _report. It then spawns a
 * tamed Wolf, Lox and Asksvin, and shoots the player seated on a seat hung from the wolf's spine
 * bone, for several attach animations and wolf scales, with a saddled Lox as a reference.
 * BagsScene equips saddlebags and then a war harness on tamed wolves, and uses Check to test
 * hovering, opening, saving, refusals while full or open, and drops on death or unequip. Realtime
 * waits between steps let spawns, animations and UI settle before anything is measured, and both
 * coroutines end with Flush.
 */
using BepInEx;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Gameplay;

namespace WolfRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Assumes Player.m_localPlayer exists; it is read without a null check.
        /// </summary>
        private IEnumerator Research()
        {
            Player player = Player.m_localPlayer;
            // God mode keeps the player alive while creatures spawn around it, and the fixed time
            // 0.4 with the "Clear" environment keeps lighting the same for every screenshot.
            player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            EnvMan.instance.m_debugEnv = "Clear";
            foreach (string name in new[] { "Wolf", "Wolf_cub", "Wolfborn1", "Wolfborn5", "Lox", "Asksvin", "Boar", "Hen" })
                DumpCreature(name);
            foreach (string name in new[] { "SaddleLox", "SaddleAsksvin", "ArmorWolfChest", "CapeWolf",
                "ArmorLeatherChest", "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorFlametalChest",
                "ArmorAshlandsMediumChest", "ArmorMageChest_Ashlands", "HelmetFenring", "ArmorFenringChest",
                "BeltStrength" })
                DumpItem(name);
            foreach (string name in new[] { "piece_workbench", "forge", "piece_artisanstation", "blackforge",
                "piece_magetable", "piece_stonecutter", "piece_cauldron" })
            {
                // A name whose prefab is missing, or whose prefab has no CraftingStation, is
                // reported as "missing"; otherwise the station's name and build range are
                // reported.
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                CraftingStation s = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                _report.Add("STATION " + name + ": " + (s == null ? "missing" : s.m_name + " range " + s.m_rangeBuild));
            }
            // Alle Item-Namen nach Materialwörtern filtern.
            List<string> allItems = ObjectDB.instance.m_items.Where(i => i != null).Select(i => i.name).OrderBy(n => n).ToList();
            // Each word is matched as a case-insensitive substring of the item name, so "wood"
            // matches any name that contains it anywhere.
            string[] mats = { "hide", "pelt", "leather", "metal", "iron", "silver", "flametal", "sinew", "scale",
                "carapace", "linen", "thread", "eitr", "feather", "bone", "chitin", "obsidian", "gland", "fang",
                "trophywolf", "asksvin", "lox", "jute", "bronze", "copper", "tin", "resin", "wood", "mandible",
                "mane", "charred", "ember", "soft", "skin" };
            // Where keeps each item name at most once, even when several material words match it.
            _report.Add("ITEMS(mat) " + string.Join(" ", allItems.Where(n => mats.Any(m => n.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))));
            // This animator is reused in the attach loop to skip animations the player lacks; if
            // it is null, that check is skipped and every animation is tried.
            Animator ani = player.GetComponentInChildren<Animator>();
            if (ani != null)
                _report.Add("PLAYER anim params: " + string.Join(" ", ani.parameters.Select(x => x.name + ":" + x.type)));

            // The flat spot is cleared in a 40 m radius and the player stands 6 m along negative
            // x, so the spawns land on open ground away from the player.
            Vector3 spot = FlatSpot(player.transform.position);
            ClearArea(spot, 40f);
            Stand(player, spot + new Vector3(-6f, 0f, 0f));
            yield return new WaitForSecondsRealtime(2f);

            // The three creatures are spread along z (0, +9, −8), and the 3 s wait lets them spawn
            // before bounds and bones are read.
            Character wolf = SpawnTame("Wolf", spot);
            Character lox = SpawnTame("Lox", spot + new Vector3(0f, 0f, 9f));
            Character asksvin = SpawnTame("Asksvin", spot + new Vector3(0f, 0f, -8f));
            yield return new WaitForSecondsRealtime(3f);
            foreach (Character ch in new[] { wolf, lox, asksvin })
            {
                // SpawnTame may return null, and such a creature is skipped.
                if (ch == null) continue;
                Bounds b = RendererBounds(ch.gameObject);
                Animator a = ch.GetComponentInChildren<Animator>();
                // Bounds min and max are given relative to the creature's root position, so they
                // read as offsets from its feet.
                _report.Add($"LIVE {ch.name} pos {ch.transform.position} bounds size {b.size} min {b.min - ch.transform.position} max {b.max - ch.transform.position} scale {ch.transform.localScale.x:0.00} level {ch.GetLevel()} tamed {ch.IsTamed()}");
                if (a != null) _report.Add("LIVE " + ch.name + " anim params: " + string.Join(" ", a.parameters.Select(x => x.name + ":" + x.type)));
                DumpBones(ch.transform, ch.name);
            }

            // Sitz in den echten Rückenknochen des Wolfs hängen – so, wie ein Sattel daran hinge – und im Spiel mit verschiedenen Posen anschauen.
            if (wolf != null)
            {
                // Falls back to the wolf's root transform if no bone matches FindBone's query.
                Transform seatBone = FindBone(wolf.transform, "Spine", 1) ?? wolf.transform;
                _report.Add("seat bone " + seatBone.name + " at " + (seatBone.position - wolf.transform.position));
                GameObject seatObj = new GameObject("research_seat");
                Transform seat = seatObj.transform;
                // Parenting without keeping world position makes the seat move with the spine
                // bone; its world position is then set explicitly below.
                seat.SetParent(seatBone, false);
                Bounds b = RendererBounds(wolf.gameObject);
                // The seat sits over the root's x/z, 5 cm below the top of the rendered bounds and
                // 5 cm toward the wolf's forward direction.
                seat.position = new Vector3(wolf.transform.position.x, b.max.y - 0.05f, wolf.transform.position.z) + wolf.transform.forward * 0.05f;
                seat.rotation = wolf.transform.rotation;
                // Camera angles are added to the wolf's yaw, so each shot keeps the same view
                // relative to the wolf however it is turned.
                yield return StartCoroutine(MainShot("r00_wolf_player_side", Look(wolf.transform.position + Vector3.up * 0.9f, -90f + wolf.transform.eulerAngles.y, 6f, 0.5f)));

                string[] anims = { "attach_lox", "attach_asksvin", "attach_chair", "attach_bed" };
                for (int i = 0; i < anims.Length; i++)
                {
                    string anim = anims[i];
                    // An animation with no same-named parameter on the player's animator is logged
                    // and skipped, not attached.
                    if (ani != null && !ani.parameters.Any(p => p.name == anim))
                    {
                        _report.Add("no player anim " + anim);
                        continue;
                    }
                    // Attaches the player to the seat with the given animation and a detach offset
                    // of 0.5 m up; the 1.5 s wait lets the pose settle before the side and back
                    // shots.
                    player.AttachStart(seat, wolf.gameObject, false, false, false, anim, new Vector3(0f, 0.5f, 0f), null);
                    yield return new WaitForSecondsRealtime(1.5f);
                    Vector3 eye = wolf.transform.position + Vector3.up * 0.9f;
                    yield return StartCoroutine(MainShot("r01_ride_" + anim + "_side", Look(eye, 90f + wolf.transform.eulerAngles.y, 4.5f, 0.6f)));
                    yield return StartCoroutine(MainShot("r02_ride_" + anim + "_back", Look(eye, 200f + wolf.transform.eulerAngles.y, 4.5f, 1.2f)));
                    // Each animation is detached and given 0.5 s before the next one starts.
                    player.AttachStop();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Sitzhöhe mit der Wolfsgröße.
                float[] scales = { 1.3f, 1.5f };
                // Scales are set in order and never reset, so the wolf stays at 1.5 after this
                // loop.
                for (int i = 0; i < scales.Length; i++)
                {
                    float s = scales[i];
                    // The 0.3 s wait lets the new scale reach the renderers before the bounds are
                    // read again.
                    wolf.transform.localScale = Vector3.one * s;
                    yield return new WaitForSecondsRealtime(0.3f);
                    b = RendererBounds(wolf.gameObject);
                    // The 5 cm drop scales too: at s = 1.5 the seat sits 0.075 m below the top of
                    // the bounds, and here it gets no forward nudge.
                    seat.position = new Vector3(wolf.transform.position.x, b.max.y - 0.05f * s, wolf.transform.position.z);
                    player.AttachStart(seat, wolf.gameObject, false, false, false, "attach_lox", new Vector3(0f, 0.5f, 0f), null);
                    yield return new WaitForSecondsRealtime(1.5f);
                    // Eye height and camera distance grow with scale: at s = 1.5 the eye is 1.35 m
                    // up and the distance is 6.75 m.
                    Vector3 eye = wolf.transform.position + Vector3.up * 0.9f * s;
                    yield return StartCoroutine(MainShot($"r03_ride_scale{s:0.0}_side", Look(eye, 90f + wolf.transform.eulerAngles.y, 4.5f * s, 0.6f)));
                    player.AttachStop();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }
            // Referenz am Lox selbst.
            if (lox != null)
            {
                // The whole reference is skipped if the Lox has no Tameable or no saddle.
                Tameable t = lox.GetComponent<Tameable>();
                if (t != null && t.m_saddle != null)
                {
                    // The saddle flag is written to the ZDO before SetSaddle, then the player
                    // attaches with the saddle's own attach point, animation and detach offset, to
                    // compare with the wolf seat.
                    lox.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                    t.SetSaddle(true);
                    player.AttachStart(t.m_saddle.m_attachPoint, lox.gameObject, false, false, false, t.m_saddle.m_attachAnimation, t.m_saddle.m_detachOffset, null);
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return StartCoroutine(MainShot("r04_lox_ride_side", Look(lox.transform.position + Vector3.up * 1.5f, 90f + lox.transform.eulerAngles.y, 7f, 0.6f)));
                    player.AttachStop();
                }
            }
            Flush();
        }

        /// <summary>
        /// Scene prepares the player and _spot before the first wolf is tamed there.
        /// </summary>
        private IEnumerator BagsScene()
        {
            Player player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            // Q2, linke Tasche.
            WolfGear gear = TameWolf(_spot, 0f, "Wolf");
            yield return new WaitForSecondsRealtime(1f);
            // Gives quality-2 saddlebags and equips them; the check below expects that quality to
            // give a 3×3 inventory.
            gear.TryEquip(player, GiveTack(player, TackKind.Saddlebags, 2));
            yield return new WaitForSecondsRealtime(1f);

            Inventory inv = gear.Bags.GetInventory();
            Check(inv.GetWidth() == 3 && inv.GetHeight() == 3, $"bags q2 have 3×3 slots = {inv.GetWidth()}×{inv.GetHeight()}");
            HoverBox left = gear.Boxes.FirstOrDefault(x => x.Target != null && x.Box.center.x < -0.1f && x.Target.name.Contains("Bags"));
            // The player stands 2.2 m to the wolf's left of the kneel point, and the yaw saved
            // first shows how far the wolf turned while the player aimed.
            Stand(player, gear.Kneel() + gear.transform.right * -2.2f);
            float turned = gear.transform.eulerAngles.y;
            yield return StartCoroutine(AimAt(player, gear.Kneel));
            GameObject hov = player.GetHoverObject();
            // Hovering the bags must return an object that carries a TackPart.
            Check(hov != null && hov.GetComponent<TackPart>() != null, $"pointing at the bag hovers the bags (hover = {(hov != null ? hov.name : "none")}, wolf turned {Mathf.DeltaAngle(turned, gear.transform.eulerAngles.y):0}°)");
            if (hov != null) _report.Add("bag hover: " + Flat(hov.GetComponentInParent<Hoverable>()?.GetHoverText()));
            // Die Ziellinie, die der Spieler selbst hat – nicht wo das Ding im Koordinatenraum liegt.
            Transform cam = GameCamera.instance.transform;
            Ray ray = new Ray(cam.position, cam.forward);
            Vector3 aim = gear.Kneel();
            // For a unit direction, the magnitude of the cross product is the perpendicular
            // distance from the ray to the point: aim 2 m ahead and 0.1 m off-axis gives 0.100.
            float miss = Vector3.Cross(ray.direction, aim - ray.origin).magnitude;
            // Each box is listed with its Hit(ray) value for the current camera ray.
            _report.Add($"bag aim: cam {cam.position} → bag {aim}, ray misses the aim point by {miss:0.000} m, player→cam {Vector3.Distance(player.transform.position, cam.position):0.00} m, boxes {gear.Boxes.Count}: " +
                string.Join(", ", gear.Boxes.Select(x => x.Target.name + "@" + x.Frame.name + " " + x.Hit(ray).ToString("0.00"))));
            yield return StartCoroutine(Shot("b_hover_bags"));
            // Daneben zeigen: dort ist der Wolf.
            yield return StartCoroutine(AimAt(player, gear.Flank));
            hov = player.GetHoverObject();
            // Aiming at the flank must hover the wolf's Tameable, not the bags.
            Check(hov != null && hov.GetComponent<Tameable>() != null, "pointing at the flank hovers the wolf (hover = " + (hov != null ? hov.name : "none") + ")");
            // A plain interact on the first TackPart should open the bags; the loop then waits up
            // to 3 s for the inventory GUI to appear.
            gear.GetComponentsInChildren<TackPart>().FirstOrDefault()?.Interact(player, false, false);
            float deadline = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == gear.Bags, "E on the bags opens them like a chest");
            yield return new WaitForSecondsRealtime(0.5f);
            // Items go straight into the bag inventory while it is open, so the bags are no longer
            // empty.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            yield return StartCoroutine(Shot("b_bags_open"));
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1.2f);
            // After closing and 1.2 s, the bag contents must be found as a byte array in the
            // wolf's ZDO.
            Check(gear.NView.GetZDO().GetByteArray(ZDOVars.s_items, null) != null, "bag contents are saved in the wolf's ZDO");
            // The alternate interact is the take-off attempt; with items inside, the kind must
            // stay Saddlebags.
            gear.GetComponentsInChildren<TackPart>().FirstOrDefault()?.Interact(player, false, true);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(gear.Kind == TackKind.Saddlebags, "full bags cannot be taken off");

            // Tod des Wolfs: Taschen und Inhalt fallen heraus.
            Vector3 at = gear.transform.position;
            // The player moves 12 m away, then a 99999-damage hit at the wolf's position kills it,
            // and 2 s are allowed for drops.
            Stand(player, at + new Vector3(0f, 0f, -12f));
            yield return new WaitForSecondsRealtime(0.3f);
            HitData hit = new HitData { m_point = at };
            hit.m_damage.m_damage = 99999f;
            gear.Character.Damage(hit);
            yield return new WaitForSecondsRealtime(2f);
            // Only drops within 5 m of the death point count.
            List<ItemDrop> drops = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => Vector3.Distance(d.transform.position, at) < 5f).ToList();
            ItemDrop bags = drops.FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.Saddlebags);
            // The dropped bags must keep quality 2, and the wood and stone are found by their
            // shared item names.
            Check(bags != null && bags.m_itemData.m_quality == 2, $"a dead wolf drops its bags with their quality (q = {bags?.m_itemData.m_quality})");
            Check(drops.Any(d => d.m_itemData.m_shared.m_name == "$item_wood") && drops.Any(d => d.m_itemData.m_shared.m_name == "$item_stone"), "and what was in them");

            // Kriegsgeschirr mit eigenen Taschen.
            WolfGear harness = TameWolf(_spot + new Vector3(3f, 0f, 0f), 0f, "Wolf");
            yield return new WaitForSecondsRealtime(1f);
            harness.TryEquip(player, GiveTack(player, TackKind.LightWarHarness, 3));
            yield return new WaitForSecondsRealtime(1f);
            float maxHealth = harness.Character.GetMaxHealth();
            Stand(player, harness.transform.position + harness.transform.right * -2f);
            harness.Bags.Interact(player, false, false);
            deadline = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == harness.Bags, "the harness bags are open");
            // Interacting with the saddle while the bags are open must not mount the player.
            harness.Saddle.Interact(player, false, false);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(!player.IsRiding(), "no mounting while the bags are open");
            harness.RequestUnequip(player);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(harness.Kind == TackKind.LightWarHarness, "no taking off while the bags are open");
            // After closing the bags, the player moves 12 m away before the next unequip, which
            // must now succeed on the empty harness.
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1.2f);
            Stand(player, harness.transform.position + new Vector3(0f, 0f, -12f));
            yield return new WaitForSecondsRealtime(0.3f);
            harness.RequestUnequip(player);
            yield return new WaitForSecondsRealtime(1.5f);
            Check(harness.Kind == TackKind.None, "an empty harness comes off with Shift+E");
            // This search has no distance limit; it takes the first harness drop of any position
            // in the scene.
            ItemDrop dropped = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.LightWarHarness);
            Check(dropped != null && dropped.m_itemData.m_quality == 3, $"it drops as an item with its quality (q = {dropped?.m_itemData.m_quality})");
            Check(harness.Character.GetMaxHealth() < maxHealth, $"health bonus gone with it ({maxHealth:0} → {harness.Character.GetMaxHealth():0})");
            // Unequipping must also deactivate the saddle object.
            Check(!harness.Saddle.gameObject.activeSelf, "the saddle object is off again");
            Flush();
        }
    }
}
