/*
 * Diagnostic helpers that write plain-text lines into the shared _report list and take staged
 * screenshots. The dump methods read a creature or item prefab's components and append one summary
 * line plus indented detail lines, with BonePath and FindBone resolving transforms inside a
 * hierarchy. ShotsScene is a coroutine that spawns wolves around _spot, equips tack on them,
 * frames each group with MainShot, destroys the wolves and calls Flush at the end. BakedBounds
 * measures actual vertex positions in a caller-given space, and BodyBounds applies it to one body
 * renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using WolfRiding.Core;

namespace WolfRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Looks the prefab up by name and reports its Character, AI, taming, saddle, level and
        /// attack data. A missing prefab yields one "missing" line and nothing else.
        /// </summary>
        private void DumpCreature(string name)
        {
            GameObject p = ZNetScene.instance.GetPrefab(name);
            if (p == null)
            {
                _report.Add("CREATURE " + name + ": missing");
                return;
            }
            // Each of these may be null. The null-conditional reads below then pass null to
            // string.Format, which prints an empty field, so a creature without a Character still
            // gets a line.
            Character ch = p.GetComponent<Character>();
            Humanoid h = ch as Humanoid;
            Tameable tame = p.GetComponent<Tameable>();
            MonsterAI mai = p.GetComponent<MonsterAI>();
            CapsuleCollider cap = p.GetComponent<CapsuleCollider>();
            Rigidbody body = p.GetComponent<Rigidbody>();
            // The three concatenated Format calls cover movement and size, then jump, swim and
            // collider, then faction and damage modifiers.
            _report.Add(string.Format(
                "CREATURE {0} '{1}' type {2} scale {3:0.00} hp {4} speed {5} walk {6} run {7} turn {8}/{9} acc {10} ",
                name, ch != null ? ch.m_name : null, ch?.GetType().Name, p.transform.localScale.x,
                ch?.m_health, ch?.m_speed, ch?.m_walkSpeed, ch?.m_runSpeed,
                ch?.m_turnSpeed, ch?.m_runTurnSpeed, ch?.m_acceleration) + string.Format(
                "jump {0} fwd {1} jumpStam {2} swim {3} {4} depth {5} mass {6} cap r {7:0.00} h {8:0.00} c {9} ",
                ch?.m_jumpForce, ch?.m_jumpForceForward, ch?.m_jumpStaminaUsage,
                ch?.m_canSwim, ch?.m_swimSpeed, ch?.m_swimDepth,
                body?.mass, cap?.radius, cap?.height, cap?.center) + string.Format(
                "faction {0} dmgMods {1}/{2}/{3}/{4}/{5}/{6}",
                ch?.m_faction, ch?.m_damageModifiers.m_blunt, ch?.m_damageModifiers.m_slash,
                ch?.m_damageModifiers.m_pierce, ch?.m_damageModifiers.m_fire,
                ch?.m_damageModifiers.m_frost, ch?.m_damageModifiers.m_poison));
            // A null m_consumeItems list falls back to an empty array, so the brackets print empty
            // rather than throwing.
            if (mai != null)
                _report.Add(string.Format(
                    "  AI follow? alert {0} view {1} circleTarget {2} interval {3} avoidWater {4} jumpInterval {5} consume [{6}]",
                    mai.m_alertRange, mai.m_viewRange, mai.m_circleTargetInterval,
                    mai.m_minAttackInterval, mai.m_avoidWater, mai.m_jumpInterval,
                    string.Join(",", mai.m_consumeItems?.Where(i => i != null).Select(i => i.name) ?? new string[0])));
            if (tame != null)
                _report.Add(string.Format(
                    "  TAME saddleItem {0} saddle {1} dropOffset {2} fed {3} taming {4} commandable {5} levelUpOwnerSkill {6}",
                    tame.m_saddleItem?.name, tame.m_saddle == null ? "-" : BonePath(tame.m_saddle.transform, p.transform),
                    tame.m_dropSaddleOffset, tame.m_fedDuration, tame.m_tamingTime, tame.m_commandable,
                    tame.m_levelUpOwnerSkill));
            // Saddle details need both a Tameable and an assigned saddle. The attach point is also
            // converted into the prefab root's local space so its offset reads independently of
            // where the prefab sits.
            if (tame != null && tame.m_saddle != null)
            {
                Sadle s = tame.m_saddle;
                _report.Add(string.Format(
                    "  SADDLE anim {0} attach {1} local {2} detach {3} stamina {4} run {5} swim {6} regen {7}/{8} hoverOffset {9} range {10} icon {11} hover '{12}'",
                    s.m_attachAnimation, s.m_attachPoint == null ? "-" : BonePath(s.m_attachPoint, p.transform),
                    p.transform.InverseTransformPoint(s.m_attachPoint.position), s.m_detachOffset,
                    s.m_maxStamina, s.m_runStaminaDrain, s.m_swimStaminaDrain, s.m_staminaRegen,
                    s.m_staminaRegenHungry, s.m_hoverOffset, s.m_maxUseRange, s.m_mountIcon?.name, s.m_hoverText));
                // The true argument includes inactive children. Each material shows its shader
                // and, if it has a main texture, the texture name and width, otherwise "-".
                foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                    _report.Add("  SADDLE renderer " + r.name + " (" + r.GetType().Name + ") mats " +
                        string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m =>
                            m.name + " [" + m.shader.name + "] tex " + (m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width : "-"))));
            }
            // Searched in children, so a LevelEffects below the root is also found; only the first
            // one is reported.
            LevelEffects lvl = p.GetComponentInChildren<LevelEffects>();
            if (lvl != null)
                _report.Add("  LEVELS " + string.Join(" | ", lvl.m_levelSetups.Select(l =>
                    string.Format("scale {0} hue {1} sat {2} val {3} obj {4}", l.m_scale, l.m_hue,
                        l.m_saturation, l.m_value, l.m_enableObject?.name))));
            // Default items and random weapons are walked together; a null m_randomWeapon is
            // treated as empty.
            if (h != null)
                foreach (GameObject it in h.m_defaultItems.Concat(h.m_randomWeapon ?? new GameObject[0]))
                {
                    if (it == null) continue;
                    // Entries without an ItemDrop or item data are skipped instead of producing an
                    // empty attack line.
                    ItemDrop.ItemData.SharedData d = it.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (d == null) continue;
                    Attack a = d.m_attack;
                    _report.Add(string.Format(
                        "  ATTACK {0} type {1} anim {2} atype {3} range {4} height {5} angle {6} stam {7} ",
                        it.name, d.m_itemType, a?.m_attackAnimation, a?.m_attackType, a?.m_attackRange,
                        a?.m_attackHeight, a?.m_attackAngle, a?.m_attackStamina) + string.Format(
                        "aiRange {0} aiMin {1} aiInterval {2} aiMaxAngle {3} dmg slash {4} pierce {5} blunt {6} frost {7} ",
                        d.m_aiAttackRange, d.m_aiAttackRangeMin, d.m_aiAttackInterval, d.m_aiAttackMaxAngle,
                        d.m_damages.m_slash, d.m_damages.m_pierce, d.m_damages.m_blunt, d.m_damages.m_frost) + string.Format(
                        "push {0} jumpAttack? {1} hitEffects {2} triggerEffects {3} startEffect {4}",
                        d.m_attackForce, a?.m_attackRandomAnimations,
                        string.Join(",", d.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab?.name)),
                        string.Join(",", d.m_triggerEffect.m_effectPrefabs.Select(e => e.m_prefab?.name)),
                        string.Join(",", a?.m_startEffect.m_effectPrefabs.Select(e => e.m_prefab?.name) ?? new string[0])));
                }
            // Lists only components on the prefab root, not on its children.
            _report.Add("  COMPONENTS " + string.Join(",", p.GetComponents<Component>().Select(x => x.GetType().Name)));
        }
        /// <summary>
        /// Reports an item prefab's shared stats, its recipe and the materials of every renderer,
        /// inactive ones included.
        /// </summary>
        private void DumpItem(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null)
            {
                _report.Add("ITEM " + name + ": missing");
                return;
            }
            ItemDrop.ItemData.SharedData d = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Takes the first recipe whose output prefab name equals the requested name; with no
            // match the recipe fields print as "-" or empty.
            Recipe rec = ObjectDB.instance.m_recipes.FirstOrDefault(x =>
                x != null && x.m_item != null && x.m_item.name == name);
            // Each requirement is formatted as name:amount+perLevel, for example 10 wood with 5
            // per level gives "Wood:10+5".
            string res = rec == null ? "-" : string.Join(",", rec.m_resources.Select(req =>
                string.Format("{0}:{1}+{2}", req.m_resItem?.name, req.m_amount, req.m_amountPerLevel)));
            _report.Add(string.Format(
                "ITEM {0} '{1}' type {2} weight {3} q {4} armor {5}+{6} move {7} dur {8}+{9} value {10} set {11} ",
                name, d.m_name, d.m_itemType, d.m_weight, d.m_maxQuality, d.m_armor,
                d.m_armorPerLevel, d.m_movementModifier, d.m_maxDurability, d.m_durabilityPerLevel,
                d.m_value, d.m_setName) + string.Format(
                "recipe station {0} lvl {1} res {2} | icons {3}", rec?.m_craftingStation?.name,
                rec?.m_minStationLevel, res, d.m_icons?.Length));
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                _report.Add("  MAT " + name + "/" + r.name + " (" + r.GetType().Name + "): " +
                    string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m =>
                        m.name + " [" + m.shader.name + "] tex " + (m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width : "-"))));
        }
        /// <summary>
        /// Emits one "BONE label" line per transform under root, root included.
        /// </summary>
        private void DumpBones(Transform root, string label)
        {
            // Print each bone's depth and its offset from the root.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            void Walk(Transform t, int depth)
            {
                // Stops descending below depth 14, which bounds output on very deep or
                // cyclic-looking rigs.
                if (depth > 14) return;
                Vector3 r = root.InverseTransformPoint(t.position);
                // Indentation is one space per depth level, and the position is shown with two
                // decimals in root space.
                sb.Append(' ', depth).Append(t.name).Append(" @")
                  .Append(r.ToString("F2")).Append('\n');
                foreach (Transform c in t) Walk(c, depth + 1);
            }
            Walk(root, 0);
            // The trailing newline leaves an empty last element, which the length check drops.
            foreach (string line in sb.ToString().Split('\n'))
                if (line.Length > 0) _report.Add("BONE " + label + " " + line);
        }
        /// <summary>
        /// Returns the match at index skip among transforms whose name contains the text, ignoring
        /// case; skip 0 gives the first match, skip 1 the second. GetComponentsInChildren includes
        /// root itself, so root can match. It returns null when fewer than skip+1 matches exist.
        /// </summary>
        private static Transform FindBone(Transform root, string contains, int skip)
        {
            int seen = 0;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (seen == skip) return t;
                seen++;
            }
            return null;
        }
        /// <summary>
        /// Builds a slash path from just below root down to t, for example root/Body/Neck/Head
        /// gives "Body/Neck/Head". If t is root the result is empty; if t is not under root, the
        /// walk runs to the top of its hierarchy.
        /// </summary>
        private static string BonePath(Transform t, Transform root)
        {
            List<string> parts = new List<string>();
            // Names are collected leaf-first and then reversed into root-to-leaf order.
            for (Transform c = t; c != null && c != root; c = c.parent) parts.Add(c.name);
            parts.Reverse();
            return string.Join("/", parts);
        }
        /// <summary>
        /// Needs Player.m_localPlayer to be set, and relies on Scene having prepared the area
        /// around _spot before gear and wolves are placed.
        /// </summary>
        private System.Collections.IEnumerator ShotsScene()
        {
            Player player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            EnvMan.instance.m_debugTime = 0.36f;
            // Dress the player in wolf gear.
            Stand(player, _spot + new Vector3(0f, 0f, -14f));
            string[] pieces = { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", "SpearWolfFang" };
            foreach (string piece in pieces)
            {
                // Equips only pieces the inventory actually accepted.
                ItemDrop.ItemData item = player.GetInventory().AddItem(piece, 1, 2, 0, 0L, "", false, false);
                if (item != null) player.EquipItem(item, false);
            }
            // Each kind on four wolves, qualities 1 to 4; the harnesses get
            // their own shots after.
            TackKind[] kinds = { TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding, TackKind.Saddlebags };
            // Shared counter for screenshot names: the four kind sets use 01 to 04, the harnesses
            // 05 and 06, and the ridden shot 07.
            int shot = 1;
            foreach (TackKind kind in kinds)
            {
                List<Gameplay.WolfGear> wolves = new List<Gameplay.WolfGear>();
                for (int q = 1; q <= 4; q++)
                {
                    // With q from 1 to 4 the wolves stand at x offsets -4.5, -1.5, 1.5 and 4.5,
                    // three metres apart and centred on _spot.
                    Gameplay.WolfGear w = TameWolf(_spot + new Vector3(-4.5f + (q - 1) * 3f, 0f, 0f), 90f, "Wolf");
                    wolves.Add(w);
                }
                // The realtime waits give spawned wolves time to settle before tack is equipped,
                // and tack time to appear before the shot.
                yield return new WaitForSecondsRealtime(1f);
                for (int q = 1; q <= 4; q++)
                    wolves[q - 1].TryEquip(player, GiveTack(player, kind, q));
                yield return new WaitForSecondsRealtime(2f);
                yield return StartCoroutine(MainShot($"{shot++:00}_{kind}_q1-4",
                    Look(new Vector3(_spot.x, ZoneSystem.instance.GetGroundHeight(_spot) + 0.8f, _spot.z),
                        180f, 8.5f, 1.5f)));
                // Each set is destroyed before the next kind spawns at the same spots, so sets
                // never overlap in a shot.
                foreach (Gameplay.WolfGear w in wolves) w.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Harnesses: one wolf each; the heavy one is also shown ridden.
            foreach (TackKind kind in new[] { TackKind.LightWarHarness, TackKind.HeavyWarHarness })
            {
                Gameplay.WolfGear w = TameWolf(_spot, 60f, "Wolf");
                yield return new WaitForSecondsRealtime(1f);
                // The heavy harness is shown at quality 4 and the light one at quality 3.
                w.TryEquip(player, GiveTack(player, kind, kind == TackKind.HeavyWarHarness ? 4 : 3));
                yield return new WaitForSecondsRealtime(2f);
                // The camera target is taken after the wait, from the wolf's current position, so
                // any settling movement is included.
                Vector3 mid = w.transform.position + Vector3.up * 0.9f;
                yield return StartCoroutine(MainShot($"{shot++:00}_{kind}",
                    Look(mid, w.transform.eulerAngles.y + 120f, 3.6f, 0.9f)));
                if (kind == TackKind.HeavyWarHarness)
                {
                    // Only the heavy harness is mounted; the player is dismounted before the wolf
                    // is destroyed.
                    yield return StartCoroutine(Mount(player, w));
                    yield return new WaitForSecondsRealtime(1.5f);
                    mid = w.transform.position + Vector3.up * 1.2f;
                    yield return StartCoroutine(MainShot($"{shot++:00}_rider",
                        Look(mid, w.transform.eulerAngles.y + 110f, 4.2f, 0.6f)));
                    // Icon source for its own clean frame.
                    yield return StartCoroutine(MainShot("icon_source",
                        Look(mid + Vector3.up * 0.15f, w.transform.eulerAngles.y + 70f, 2.9f, 0.1f)));
                    player.StopDoodadControl();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                w.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Writes out the report collected during the run.
            Flush();
        }
        /// <summary>
        /// Returns the float config entry StarGrowth in section "3 - Size" of the plugin registered
        /// under StarbornGuid. It returns null if the plugin is not loaded, has no instance, or
        /// lacks the entry.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> StarGrowthEntry()
        {
            BepInEx.PluginInfo info;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(StarbornGuid, out info)) return null;
            BepInEx.Configuration.ConfigFile cfg = info.Instance != null ? info.Instance.Config : null;
            BepInEx.Configuration.ConfigEntry<float> e;
            return cfg != null && cfg.TryGetEntry("3 - Size", "StarGrowth", out e) ? e : null;
        }
        /// <summary>
        /// Returns an axis-aligned box in the space given by the matrix, fitted around every vertex
        /// of the enabled, active renderers. With no qualifying vertex it returns default Bounds,
        /// centred at zero with zero size.
        /// </summary>
        private static Bounds BakedBounds(Matrix4x4 space, IEnumerable<Renderer> renderers)
        {
            Bounds b = default(Bounds);
            bool any = false;
            // The first point seeds a zero-size box; later points grow it, so the box never
            // wrongly includes the origin.
            void Add(Vector3 w)
            {
                if (any) b.Encapsulate(w);
                else { b = new Bounds(w, Vector3.zero); any = true; }
            }
            // One scratch mesh and one vertex list are reused for every renderer and the mesh is
            // destroyed afterwards.
            Mesh scratch = new Mesh();
            List<Vector3> verts = new List<Vector3>();
            foreach (Renderer r in renderers)
            {
                // Disabled or inactive renderers are skipped, so hidden tack does not widen the
                // box.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                if (sk != null)
                {
                    if (sk.sharedMesh == null) continue;
                    sk.BakeMesh(scratch);
                    scratch.GetVertices(verts);
                    // Baked vertices are posed by the current skeleton; this matrix carries them
                    // to world space using the renderer's position and rotation with unit scale.
                    Matrix4x4 toWorld = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                    foreach (Vector3 v in verts) Add(space.MultiplyPoint3x4(toWorld.MultiplyPoint3x4(v)));
                }
                else if (r is MeshRenderer && r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null)
                {
                    r.GetComponent<MeshFilter>().sharedMesh.GetVertices(verts);
                    // Plain meshes go through TransformPoint, which applies the renderer's full
                    // transform including scale.
                    foreach (Vector3 v in verts) Add(space.MultiplyPoint3x4(r.transform.TransformPoint(v)));
                }
            }
            UnityEngine.Object.Destroy(scratch);
            return b;
        }
        /// <summary>
        /// Measures only the single renderer chosen by Visual.RestBody.BodyRenderer, in the space
        /// from Space(c).
        /// </summary>
        private static Bounds BodyBounds(Character c)
        {
            return BakedBounds(Space(c), new[] { Visual.RestBody.BodyRenderer(c.transform) });
        }
    }
}
