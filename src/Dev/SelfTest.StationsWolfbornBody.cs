using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace WolfRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // Walks up to the station, lets it do its own interact, then reads both recipe tabs -
        // they are what the crafting panel lays out, and what the leather/heavy buttons have to be in.
        private IEnumerator UseStation(Player p, CraftingStation st)
        {
            // Hiding first makes the Interact below open the station's window fresh, instead of
            // acting on a panel that is already open.
            if (InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(0.3f);
            Stand(p, st.transform.position + new Vector3(0, 0, -1.5f));
            yield return new WaitForSecondsRealtime(0.3f);
            st.Interact(p, false, false);
            // Waits at most 3 s of real time and then goes on anyway, so a window that never opens
            // shows up as "window False" in the report.
            var until = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until)
                yield return null;
            // One extra frame after the window appears, before any tab is pressed.
            yield return null;
            InventoryGui.instance.OnTabUpgradePressed();
            yield return null;
            // The list is read one frame after each tab press. ToList copies it, so the next tab
            // press cannot change the rows already taken.
            var upgrades = InventoryGui.instance.m_availableRecipes.ToList();
            InventoryGui.instance.OnTabCraftPressed();
            yield return null;
            var crafts = InventoryGui.instance.m_availableRecipes.ToList();
            // these are the rows that tell whether a failure is the station never exposing
            // a recipe or the row never rendering
            _report.Add($"  at {st.name}: window {InventoryGui.IsVisible()}, station " +
                        $"{(p.GetCurrentCraftingStation() != null ? p.GetCurrentCraftingStation().name : "none")}, " +
                        $"crafts [{string.Join(",", crafts.Where(c => c.Recipe.name.StartsWith("Recipe_WolfRiding")).Select(c => c.Recipe.name))}] " +
                        $"upgrades [{string.Join(",", upgrades.Where(c => c.Recipe.name.StartsWith("Recipe_WolfRiding")).Select(c => c.Recipe.name + "/q" + c.ItemData?.m_quality))}]");
            // the list is left holding both the craft and the upgrade rows
            InventoryGui.instance.m_availableRecipes.Clear();
            // Crafts come first and upgrades follow, in the order each tab listed them.
            InventoryGui.instance.m_availableRecipes.AddRange(crafts.Concat(upgrades));
        }

        // The game's own pointer: CraftActionButton calls exactly this for the row you press.
        // Keeping it immediate means nothing stays armed while the dev run moves on, so a
        // later test cannot pass on a process that is still waiting for its animation.
        private static void DoCraft(Recipe recipe, ItemDrop.ItemData upgrade)
        {
            var gui = InventoryGui.instance;
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = upgrade;
            gui.m_craftVariant = 0;
            gui.DoCrafting(Player.m_localPlayer);
            gui.m_craftRecipe = null;
            gui.m_craftUpgradeItem = null;
        }

        /// <summary>A Wolfborn companion's tint must never repaint the tack worn on it,
        /// or the harness changes colour the moment it joins.</summary>
        private IEnumerator WolfbornScene()
        {
            var p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            if (ZNetScene.instance.GetPrefab("Wolfborn1") == null) { _report.Add("Wolfborn not loaded"); yield break; }

            var g = TameWolf(_spot, 90, "Wolfborn2");
            yield return new WaitForSecondsRealtime(2.0f);
            // Check only records the result. The run stops here because everything below needs the
            // gear component.
            Check(g != null, "Wolfborn get WolfGear");
            if (g == null) yield break;

            g.TryEquip(p, GiveTack(p, Core.TackKind.HeavyWarHarness, 3));
            yield return new WaitForSecondsRealtime(1.5f);
            Check(g.ShownKind == Core.TackKind.HeavyWarHarness, "a Wolfborn wears the heavy war harness");

            // ApplyVisuals is private, so it is reached by reflection.
            var comp = g.GetComponents<MonoBehaviour>().FirstOrDefault(m => m.GetType().Name == "WolfbornCompanion");
            // Without the companion component the tint check is skipped, and no failure is
            // recorded.
            if (comp != null)
            {
                AccessTools.Method(comp.GetType(), "ApplyVisuals")?.Invoke(comp, null);
                yield return null;
                // The tack carries its colours in its own materials and must hold no property block.
                var block = new MaterialPropertyBlock();
                bool tinted = false;
                // A renderer with any property set on its block counts as tinted. If no tack
                // renderers are found, tinted stays false and the check passes.
                foreach (var r in AllTackRenderers(g)) { r.GetPropertyBlock(block); tinted |= !block.isEmpty; }
                Check(!tinted, "the tack keeps its colours after Wolfborn tints the wolf");
            }

            yield return StartCoroutine(Mount(p, g));
            Check(p.IsRiding(), "a Wolfborn can be ridden");
            yield return new WaitForSecondsRealtime(1.0f);
            var t = g.transform.position + Vector3.up * 1.1f;
            yield return StartCoroutine(MainShot("w_wolfborn_ride", Look(t, 180, 4.4f, 0.6f)));
            // Dismounts before the report is flushed.
            p.StopDoodadControl();
            Flush();
        }

        /// <summary>tack renderers are found by name</summary>
        private static IEnumerable<Renderer> AllTackRenderers(Gameplay.WolfGear g)
        {
            // Inactive children are included. Only the direct parent's name is checked, not deeper
            // ancestors.
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                if (r.name.StartsWith("WolfRiding_", StringComparison.Ordinal) ||
                    r.name.StartsWith("tack", StringComparison.Ordinal) ||
                    (r.transform.parent != null && r.transform.parent.name.StartsWith("WolfRiding_", StringComparison.Ordinal)))
                    yield return r;
        }

        /// <summary>
        /// Mesh vs bone rest pose, dumped faces and widths - nothing is asserted, the output is
        /// read back by hand to work out where a tack's straps actually sit on the body.
        /// </summary>
        private IEnumerator BodyResearch()
        {
            var player = Player.m_localPlayer;
            player.SetGodMode(true);
            var at = player.transform.position + new Vector3(8, 0, 0);
            var wolf = SpawnTame("Wolf", at);
            yield return new WaitForSecondsRealtime(2.0f);
            var root = wolf.transform;
            foreach (var sk in wolf.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = sk.sharedMesh;
                _report.Add($"SMR {sk.name} mesh {mesh?.name} readable {mesh?.isReadable} verts {mesh?.vertexCount} " +
                            $"bones {sk.bones.Length} root {sk.rootBone?.name} " +
                            $"rendererLocal pos {sk.transform.localPosition} rot {sk.transform.localEulerAngles} " +
                            $"scale {sk.transform.lossyScale} mats {string.Join(",", sk.sharedMaterials.Select(m => m.shader.name + "/" + (m.shaderKeywords.Length == 0 ? "-" : string.Join("+", m.shaderKeywords))))}");
                if (mesh == null) continue;
                // Carries a point from the renderer's own frame into the body's.
                var meshToRoot = root.worldToLocalMatrix * sk.transform.localToWorldMatrix;
                // Rest pose of each bone, in the body's frame.
                var bp = mesh.bindposes;
                for (int i = 0; i < sk.bones.Length && i < bp.Length; i++)
                {
                    // A bind pose maps mesh space into the bone's space. Its inverse gives the
                    // bone's rest transform in mesh space, and meshToRoot then carries that into
                    // the body frame.
                    var m = meshToRoot * bp[i].inverse;
                    var pos = m.MultiplyPoint3x4(Vector3.zero);
                    var z = m.MultiplyVector(Vector3.forward);
                    var y = m.MultiplyVector(Vector3.up);
                    var x = m.MultiplyVector(Vector3.right);
                    // every bone, not just spine and limbs - the pack,
                    // ears and tail hang off bones too
                    _report.Add($"BIND {i} {sk.bones[i].name} pos {pos.ToString("F3")} x {x.ToString("F2")} y {y.ToString("F2")} z {z.ToString("F2")} lossy {sk.bones[i].lossyScale.ToString("F2")}");
                }
                Vector3[] verts = null;
                string src = "shared";
                try { if (mesh.isReadable) verts = mesh.vertices; } catch (Exception ex) { _report.Add("vertices: " + ex.Message); }
                // An unreadable mesh can still be baked in its current pose.
                if (verts == null)
                {
                    var baked = new Mesh();
                    // Baked vertices are the posed shape, not the rest pose. The shared mesh's
                    // triangles and weights are still used for them, and baking keeps vertex
                    // order.
                    try { sk.BakeMesh(baked, true); verts = baked.vertices; src = "baked(posed)"; meshToRoot = root.worldToLocalMatrix * sk.transform.localToWorldMatrix; }
                    catch (Exception ex) { _report.Add("bake: " + ex.Message); }
                }
                if (verts == null) continue;
                {
                    var local = verts.Select(v => meshToRoot.MultiplyPoint3x4(v)).ToArray();
                    // a wavefront dump of the whole mesh, in body-local metres
                    var ob = new System.Text.StringBuilder();
                    // Invariant formatting keeps the decimal point a '.', whatever the machine's
                    // locale.
                    foreach (var v in local) ob.Append(System.FormattableString.Invariant($"v {v.x:F5} {v.y:F5} {v.z:F5}\n"));
                    var tris = mesh.triangles;
                    // Wavefront indices start at 1. A trailing group of fewer than three indices
                    // is dropped.
                    for (int i = 0; i + 2 < tris.Length; i += 3) ob.Append($"f {tris[i] + 1} {tris[i + 1] + 1} {tris[i + 2] + 1}\n");
                    // Every renderer writes to this same file name, so the file holds the last
                    // renderer that reached this point.
                    File.WriteAllText(Path.Combine(_out, "wolf_rest.obj"), ob.ToString());

                    // which bone each vertex leans on most, one line a vertex
                    var weights = mesh.boneWeights;
                    var wt = new System.Text.StringBuilder();
                    for (int i = 0; i < weights.Length; i++)
                    {
                        var w = weights[i];
                        int b = w.boneIndex0; float wm = w.weight0;
                        // A weight wins only when it is strictly greater, so on a tie the earlier
                        // slot keeps the vertex.
                        if (w.weight1 > wm) { b = w.boneIndex1; wm = w.weight1; }
                        if (w.weight2 > wm) { b = w.boneIndex2; wm = w.weight2; }
                        if (w.weight3 > wm) b = w.boneIndex3;
                        wt.Append(sk.bones[b].name).Append('\n');
                    }
                    File.WriteAllText(Path.Combine(_out, "wolf_bones.txt"), wt.ToString());
                    _report.Add($"ENVELOPE source {src} n {local.Length} " +
                                $"x {local.Min(v => v.x):F2}..{local.Max(v => v.x):F2} " +
                                $"y {local.Min(v => v.y):F2}..{local.Max(v => v.y):F2} " +
                                $"z {local.Min(v => v.z):F2}..{local.Max(v => v.z):F2}");
                    // horizontal slices: the half-width the body has at each depth of the spine
                    for (float sz = -1.0f; sz <= 1.31f; sz += 0.1f)
                    {
                        // Each band is 0.12 m deep, so neighbouring bands overlap by 0.02 m.
                        var band = local.Where(v => Mathf.Abs(v.z - sz) < 0.06f).ToArray();
                        if (band.Length == 0) continue;
                        var top = band.Max(v => v.y);
                        var bottom = band.Min(v => v.y);
                        // the half-width of the slice's upper layer, for each depth below its highest point
                        var inset = string.Join(" ", new[] { 0f, 0.05f, 0.1f, 0.15f, 0.2f, 0.25f, 0.3f, 0.35f, 0.4f, 0.45f, 0.5f }
                            .Select(drop => {
                                // With top 0.80 and drop 0.15, this keeps vertices with y ≥ 0.65.
                                // The half-width is their largest |x|, measured from the body's x
                                // = 0.
                                var rows = band.Where(v => v.y >= top - drop).ToArray();
                                return $"{drop:F2}:{(rows.Length == 0 ? 0 : rows.Max(v => Mathf.Abs(v.x))):F2}";
                            }));
                        _report.Add($"SLICE z {sz:F1} n {band.Length} top {top:F2} bottom {bottom:F2} halfwidth by depth below top (0..0.5 step 0.05): {inset}");
                    }
                }
            }
            Flush();
        }

        private Character SpawnTame(string prefab, Vector3 at)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { _report.Add("spawn: no " + prefab); return null; }
            // placed just above the ground
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            var go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
            var c = go.GetComponent<Character>();
            var tameable = go.GetComponent<Tameable>(); if (tameable != null) tameable.Tame();
            var ai = go.GetComponent<MonsterAI>();
            // A huge interval and a zero range stop random wandering. Clearing the follow target
            // keeps the tamed wolf from walking to the player.
            if (ai != null) { ai.m_randomMoveInterval = 9999; ai.m_randomMoveRange = 0; ai.SetFollowTarget(null); }
            return c;
        }
    }
}
