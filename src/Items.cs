/*
 * Registers one inventory item per tack kind once the game's own prefabs are available, and offers
 * lookups by kind, by name token and by quality icon. Each item is cloned from the lox saddle and
 * stripped to a freshly built model with a fitted pickup box. Four icons, one per quality, are
 * rendered unless the machine is headless. AddItem fills three dictionaries that Prefab, KindOf
 * and Icon read from. Two Harmony postfixes then use them: one swaps the icon to match an item's
 * quality, the other appends tack stats and the next crafting station to the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Visual;

namespace WolfRiding
{
    /// <summary>
    /// The tack items: one item per kind, four craftable quality levels.
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// For example, Saddle gives "WolfRiding_Saddle".
        /// </summary>
        public static string PrefabName(TackKind k) { return "WolfRiding_" + k; }

        /// <summary>
        /// Registration order for AddItems; TackKind.None is not part of it.
        /// </summary>
        public static readonly TackKind[] Kinds =
        {
            TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding, TackKind.Saddlebags,
            TackKind.LightWarHarness, TackKind.HeavyWarHarness
        };

        /// <summary>
        /// Must run before the vanilla prefabs become available, or AddItems never fires.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        /// <summary>
        /// The first kind that throws ends the loop, and kinds before it stay registered; the
        /// finally block unsubscribes either way, so this runs at most once per subscription.
        /// </summary>
        private static void AddItems()
        {
            try
            {
                foreach (var k in Kinds) AddItem(k);
            }
            catch (Exception e)
            {
                WolfRidingPlugin.Log.LogError("Could not register the tack items: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            }
        }

        private static void AddItem(TackKind kind)
        {
            // The token is both the item's display name and its key in ByToken, and the
            // description token is the same text with "_desc" appended.
            var token = "$" + Lang.Token(kind);
            // Indexed by quality minus one; every entry stays null when the machine is headless.
            var icons = new Sprite[4];

            // A server has no point holding four textures per kind, and an empty object
            // stands in when a machine has no graphics at all.
            var headless = GUIManager.IsHeadless();
            // A headless machine gets an empty object, so Reskin still has a model to insert, and
            // LocalBounds falls back to its default box.
            var built = headless ? new GameObject("WolfRiding_Item_" + kind) : TackModel.BuildItem(kind, 1);
            if (!headless)
            {
                // The quality 1 model becomes the prefab's visual and is kept, while each
                // higher-quality model is built only for its icon and destroyed right after.
                for (var q = 1; q <= 4; q++)
                {
                    var obj = q == 1 ? built : TackModel.BuildItem(kind, q);
                    icons[q - 1] = RenderIcon(obj, kind);
                    if (q > 1) UnityEngine.Object.DestroyImmediate(obj);
                }
            }
            // Stored even when some entries are null, so Icon can return null for a kind that is
            // registered.
            Icons[kind] = icons;

            // Cloned off the lox saddle and torn down to one model child with the icon
            // rendered from it.
            var item = new CustomItem(PrefabName(kind), BasePrefab);
            // The kind is then missing from Prefabs and ByToken, so Prefab returns null for it and
            // KindOf reports None for its items.
            if (item.ItemPrefab == null)
            {
                UnityEngine.Object.Destroy(built);
                WolfRidingPlugin.Log.LogError("Cloning " + BasePrefab + " for " + kind + " failed.");
                return;
            }
            Reskin(item.ItemPrefab, built);

            var shared               = item.ItemDrop.m_itemData.m_shared;
            shared.m_name            = token;
            shared.m_description     = token + "_desc";
            shared.m_itemType        = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize    = 1;
            shared.m_maxQuality      = 4;
            shared.m_weight          = Weight(kind);
            shared.m_useDurability   = false;
            shared.m_canBeReparied   = false;
            shared.m_teleportable    = true;
            shared.m_value           = 0;
            shared.m_scaleByQuality  = 0f;
            shared.m_questItem       = false;
            // Only the quality 1 icon goes on the shared data; the other qualities are supplied by
            // the IconPerQuality postfix.
            if (icons[0] != null) shared.m_icons = new[] { icons[0] };

            ItemManager.Instance.AddItem(item);
            // These two lookups are filled only after the item has been handed to the item
            // manager.
            Prefabs[kind] = item.ItemPrefab;
            ByToken[token] = kind;
        }

        private const string BasePrefab = "SaddleLox";
        /// <summary>
        /// The default branch covers HeavyWarHarness and any other kind, giving 36.
        /// </summary>
        private static float Weight(TackKind k)
        {
            switch (k)
            {
                case TackKind.Saddle:         return 8f;
                case TackKind.LightBarding:   return 10f;
                case TackKind.HeavyBarding:   return 25f;
                case TackKind.Saddlebags:     return 5f;
                case TackKind.LightWarHarness: return 22f;
                default:                      return 36f;
            }
        }

        /// <summary>
        /// Returns null for a kind that was never registered or whose clone failed.
        /// </summary>
        public static GameObject Prefab(TackKind k)
        {
            GameObject go;
            return Prefabs.TryGetValue(k, out go) ? go : null;
        }

        /// <summary>The tack kind of an item, matched on its token.</summary>
        public static TackKind KindOf(ItemDrop.ItemData item)
        {
            // Gives None for a null item, null shared data, or a name that no registered token
            // matches.
            if (item?.m_shared == null) return TackKind.None;
            TackKind k;
            return ByToken.TryGetValue(item.m_shared.m_name, out k) ? k : TackKind.None;
        }

        public static Sprite Icon(TackKind k, int quality)
        {
            Sprite[] row;
            if (!Icons.TryGetValue(k, out row)) return null;
            // ClampQuality's result minus one indexes the row; for a headless machine the entry
            // found is null.
            return row[TackRules.ClampQuality(quality) - 1];
        }

        /// <summary>
        /// Strips the clone of its children, colliders and mesh components, puts the model
        /// in under the root and fits a box collider to it.
        /// </summary>
        private static void Reskin(GameObject prefab, GameObject visual)
        {
            var root = prefab.transform;
            // Walks backwards because DestroyImmediate removes a child at once and shifts the
            // later indices, so a forward loop would skip children.
            for (var i = root.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
            foreach (var col in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            // The root's own renderer and mesh go too, so only the inserted model is drawn.
            var rend = prefab.GetComponent<MeshRenderer>();
            if (rend != null) UnityEngine.Object.DestroyImmediate(rend);
            var mf = prefab.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);

            visual.name = "model";
            // With worldPositionStays false the model keeps its local transform, which is then
            // reset to the root's origin and rotation.
            visual.transform.SetParent(root, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;

            // The pickup collider, fitted to the model's meshes on its child renderers.
            var box = LocalBounds(root, visual);
            var pickup = prefab.AddComponent<BoxCollider>();
            pickup.center = box.center;
            // The size is floored per axis so a flat or empty model still gets a pickable box: a
            // measured (0.6, 0.02, 0.4) becomes (0.6, 0.10, 0.4).
            pickup.size = Vector3.Max(box.size, new Vector3(0.15f, 0.10f, 0.15f));

            // The copied layer reaches every child of the model, not only its root.
            SetLayer(visual, prefab.layer);
        }

        /// <summary>The union of a model's meshes, in the item root's own space.</summary>
        private static Bounds LocalBounds(Transform root, GameObject visual)
        {
            // The first corner found seeds the bounds, so the zero-sized starting box does not
            // pull the origin into the result.
            var any = false;
            var b = new Bounds(Vector3.zero, Vector3.zero);
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var m = mf.sharedMesh.bounds;
                // Maps points from the mesh's own space into the item root's space.
                var toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // The three low bits of i pick the sign of each axis, so i = 5 gives the corner
                // (+x, −y, +z) and the eight values cover every corner of the mesh box.
                for (var i = 0; i < 8; i++)
                {
                    var c = m.center + Vector3.Scale(m.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = toRoot.MultiplyPoint3x4(c);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no meshes found, as with the headless empty object, a default box of 0.4 × 0.3
            // × 0.4 is returned.
            return any ? b : new Bounds(Vector3.zero, new Vector3(0.4f, 0.3f, 0.4f));
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            // Recurses through every child, since enumerating a Transform yields its direct
            // children.
            foreach (Transform t in go.transform) SetLayer(t.gameObject, layer);
        }

        /// <summary>
        /// Renders one item model to an icon. A copy of the model is placed at the origin,
        /// handed to the render manager and destroyed afterwards.
        /// </summary>
        internal static Sprite RenderIcon(GameObject visual, TackKind kind, int size = 128)
        {
            GameObject shot = null;
            try
            {
                // Only a copy is posed at the origin, so the model passed in keeps its place; the
                // finally block destroys the copy whether rendering succeeds or fails.
                shot = UnityEngine.Object.Instantiate(visual);
                shot.transform.position = Vector3.zero;
                shot.transform.rotation = Quaternion.identity;
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(shot)
                {
                    Rotation = Quaternion.Euler(22f, 140f, 0f),
                    Width = size, Height = size,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                WolfRidingPlugin.Log.LogWarning("Icon for " + kind + " failed: " + e.Message);
                // A failed render leaves a null icon, which Icon returns and IconPerQuality
                // ignores.
                return null;
            }
            finally
            {
                if (shot != null) UnityEngine.Object.DestroyImmediate(shot);
            }
        }

        /// <summary>
        /// Each stat line is added only when its value is non-zero or true; fractions become
        /// rounded percentages, so a HealthBonus of 0.25 shows as 25.
        /// </summary>
        internal static string Describe(TackKind k, int q, bool crafting)
        {
            var s = TackRules.For(k, q, Cfg.Current);
            var t = new StringBuilder();
            if (s.Rideable)
            {
                t.Append('\n').Append(Lang.T("wt_tt_ride"));
                t.Append('\n').Append(Lang.T("wt_tt_stamina", Mathf.RoundToInt(s.MountStamina)));
            }
            if (s.Armor > 0f)
                t.Append('\n').Append(Lang.T("wt_tt_armor", Mathf.RoundToInt(s.Armor)));
            if (s.HealthBonus > 0f)
                t.Append('\n').Append(Lang.T("wt_tt_health", Mathf.RoundToInt(s.HealthBonus * 100f)));
            if (s.SpeedModifier != 0f)
                t.Append('\n').Append(Lang.T("wt_tt_speed", Mathf.RoundToInt(s.SpeedModifier * 100f)));
            if (s.FireResistant)
                t.Append('\n').Append(Lang.T("wt_tt_fire"));
            if (s.BagSlots > 0)
                t.Append('\n').Append(Lang.T("wt_tt_bags", s.BagSlots));
            // A war harness also names the barding part it is bound from.
            if (TackRules.IsCombo(k))
                t.Append("\n\n").Append(Lang.T("wt_tt_bind", Lang.L("$" + Lang.Token(TackRules.BardingPart(k)))));
            t.Append("\n\n").Append(Lang.T("wt_tt_use"));

            // The next-station line appears only below quality 4, and only when StationName
            // returns a non-empty name for the next quality.
            if (q < 4)
            {
                var next = Recipes.StationName(q + 1);
                if (!string.IsNullOrEmpty(next)) t.Append('\n').Append(Lang.T("wt_tt_next", Lang.L(next)));
            }
            return t.ToString();
        }

        private static readonly Dictionary<TackKind, GameObject> Prefabs =
            new Dictionary<TackKind, GameObject>();
        private static readonly Dictionary<string, TackKind> ByToken = new Dictionary<string, TackKind>();
        private static readonly Dictionary<TackKind, Sprite[]> Icons = new Dictionary<TackKind, Sprite[]>();

        // An item has one icon for all its qualities; a tack item shows the icon of
        // its own quality instead, where one was rendered.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
        private static class IconPerQuality
        {
            /// <summary>
            /// Leaves the result untouched for non-tack items and whenever no icon was rendered for
            /// that quality.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                var k = KindOf(__instance);
                if (k == TackKind.None) return;
                var icon = Icon(k, __instance.m_quality);
                if (icon != null) __result = icon;
            }
        }

        /// <summary>
        /// Appends what a tack item does to its tooltip.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
                         typeof(int), typeof(bool) })]
        private static class TackTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting,
                                        ref string __result)
            {
                try
                {
                    var k = KindOf(item);
                    if (k == TackKind.None) return;
                    // A war harness is shown at quality 3 or better.
                    var q = TackRules.IsCombo(k) ? Math.Max(qualityLevel, 3) : qualityLevel;
                    __result += "\n" + Describe(k, q, crafting);
                }
                catch (Exception e) { WolfRidingPlugin.Log.LogWarning("Tooltip: " + e.Message); }
            }
        }
    }
}
