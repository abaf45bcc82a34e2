/*
 * Sets up a game plugin that lets tame wolves wear tack: it registers English and German texts,
 * binds the configuration, adds the items and their crafting recipes, and applies Harmony patches.
 * Recipes builds one pooled Recipe per tack kind and quality (1 to 4) into the ObjectDB after
 * ObjectDB.Awake and again whenever a cost or station setting changes or the configuration is
 * synchronized. Each built recipe is recorded in a table, which the patches check so they change
 * only these recipes. Crafting a quality-3 combined harness is a "bind": the DoCrafting prefix
 * stores the reached quality in a shared field. The AddItem and ConsumeResources prefixes read
 * that field while it is set, and a finalizer clears it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WolfRiding
{
    /// <summary>
    /// Maps tack kinds to their tokens and display names, fills the localization tables, and turns
    /// tokens into text in the game's current language.
    /// </summary>
    public static class Lang
    {
        // The localization token of a piece of tack.
        public static string Token(Core.TackKind k)
        {
            // Linear search of Pieces in which the first entry with that kind wins; any kind
            // without an entry gets "wt_none", which neither table below defines.
            foreach (var piece in Pieces) if (piece.Kind == k) return piece.Name;
            return "wt_none";
        }

        /// <summary>
        /// The English name in lower case, not localized. For example, LightBarding gives "light
        /// wolf barding", and a kind with no entry gives its enum name.
        /// </summary>
        public static string KindName(Core.TackKind k)
        {
            foreach (var piece in Pieces) if (piece.Kind == k) return piece.English.ToLowerInvariant();
            return k.ToString();
        }

        // Registers every text with Jotunn, in English and German.
        public static void Register()
        {
            // Jotunn's localization object for this plugin; both tables built below are handed to
            // it.
            var loc = LocalizationManager.Instance.GetLocalization();

            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            // Writes a key into both tables at once, so the two languages always have the same
            // keys; a later write to the same key overwrites the earlier one.
            void Both(string key, string english, string german) { en[key] = english; de[key] = german; }

            // Texts are added before the pieces, so a piece token equal to a Texts key would
            // replace that text.
            foreach (var t in Texts) Both(t.Key, t.English, t.German);
            foreach (var piece in Pieces)
            {
                // Each piece gives two keys, its token and token + "_desc". For example,
                // "wt_saddle" and "wt_saddle_desc" hold the name and the tooltip description.
                Both(piece.Name, piece.English, piece.German);
                // What it does, for the tooltip.
                Both(piece.Name + "_desc", piece.EnglishDesc, piece.GermanDesc);
            }

            // The language names passed here are the keys under which the tables are stored.
            loc.AddTranslation("English", en);
            loc.AddTranslation("German",  de);
        }

        // The text of a token in the game's current language, formatted with the given arguments.
        public static string T(string token, params object[] args)
        {
            // The token gets a "$" prefix for the game's lookup. Before Localization.instance
            // exists, the bare token is returned as it is.
            var text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // With no arguments the text is returned without formatting, so literal braces in it
            // stay as they are.
            if (args == null || args.Length == 0) return text;
            // A placeholder the arguments can't fill, such as {1} with only one argument, throws
            // FormatException; the unformatted text is returned then.
            try { return string.Format(text, args); } catch (FormatException) { return text; }
        }

        // A text with "$" tokens, localized by the game.
        public static string L(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;

        // "Wolf Saddle (quality 2)".
        public static string Name(Core.TackKind k, int quality) => L("$" + Token(k)) + " (" + T("wt_quality", Core.TackRules.ClampQuality(quality)) + ")";

        // (kind, token, English, German, English description, German description)
        private static readonly (Core.TackKind Kind, string Name, string English, string German, string EnglishDesc, string GermanDesc)[] Pieces = new[]
        {
            (Core.TackKind.Saddle, "wt_saddle", "Wolf Saddle", "Wolfssattel",
                "A riding saddle cut to a wolf's back, with a girth strap and short stirrups. Put it on a tame wolf and ride it.",
                "Ein Reitsattel, auf den Rücken eines Wolfs zugeschnitten, mit Bauchgurt und kurzen Steigbügeln. Leg ihn einem zahmen Wolf auf und reite ihn."),
            (Core.TackKind.LightBarding, "wt_barding_light", "Light Wolf Barding", "Leichter Wolfsharnisch",
                "A padded coat with metal studs over back, flanks and chest. More armour and health, and the wolf stays as fast as ever.",
                "Ein gepolsterter Rock mit Metallnieten über Rücken, Flanken und Brust. Mehr Rüstung und Leben, und der Wolf bleibt so schnell wie zuvor."),
            (Core.TackKind.HeavyBarding, "wt_barding_heavy", "Heavy Wolf Barding", "Schwerer Wolfsharnisch",
                "Overlapping plates over neck, back and flanks, and a plate for the brow. Much more armour and health, but the wolf is slower.",
                "Überlappende Platten über Hals, Rücken und Flanken und ein Stirnschild. Viel mehr Rüstung und Leben, aber der Wolf wird langsamer."),
            (Core.TackKind.Saddlebags, "wt_bags", "Wolf Saddlebags", "Wolfs-Satteltaschen",
                "Two saddlebags on a strap across the back. A wolf that wears them carries your load.",
                "Zwei Satteltaschen an einem Gurt über dem Rücken. Ein Wolf, der sie trägt, schleppt deine Last."),
            (Core.TackKind.LightWarHarness, "wt_harness_light", "Light War Harness", "Leichtes Kriegsgeschirr",
                "Saddle, light barding and saddlebags bound into one harness: ride, fight and carry at once.",
                "Sattel, leichter Harnisch und Satteltaschen zu einem Geschirr verbunden: reiten, kämpfen und tragen zugleich."),
            (Core.TackKind.HeavyWarHarness, "wt_harness_heavy", "Heavy War Harness", "Schweres Kriegsgeschirr",
                "Saddle, heavy barding and saddlebags bound into one harness: ride, fight and carry at once, armoured like a ram.",
                "Sattel, schwerer Harnisch und Satteltaschen zu einem Geschirr verbunden: reiten, kämpfen und tragen zugleich, gepanzert wie ein Rammbock."),
        };

        /// <summary>
        /// Plain keyed texts with placeholders that T fills in order. For example, "wt_bags_hover"
        /// needs two arguments, T("wt_bags_hover", 3, 8) gives "Saddlebags (3/8)", and a missing
        /// second argument falls back to the raw text.
        /// </summary>
        private static readonly (string Key, string English, string German)[] Texts = new[]
        {
            ("wt_wears",       "Wears: {0}",                                         "Trägt: {0}"),
            ("wt_quality",     "quality {0}",                                        "Stufe {0}"),
            ("wt_takeoff",     "Take off {0}",                                       "{0} abnehmen"),
            ("wt_open_bags",   "Open the saddlebags",                                "Satteltaschen öffnen"),
            ("wt_bags_hover",  "Saddlebags ({0}/{1})",                               "Satteltaschen ({0}/{1})"),
            ("wt_ride",        "Ride",                                               "Reiten"),

            ("wt_msg_on",      "{0} now wears the {1}.",                             "{0} trägt jetzt: {1}."),
            ("wt_msg_already", "{0} already wears the {1}. Take it off first.",       "{0} trägt schon: {1}. Nimm es zuerst ab."),
            ("wt_msg_wild",    "Only a tame wolf lets you put tack on it.",            "Nur ein zahmer Wolf lässt sich etwas anlegen."),
            ("wt_msg_notwolf", "The {0} only fits a wolf.",                            "{0}: passt nur einem Wolf."),
            ("wt_msg_off",     "You take the {0} off.",                                "Du nimmst {0} ab."),
            ("wt_msg_bags_full", "Empty the saddlebags first.",                        "Leere zuerst die Satteltaschen."),
            ("wt_msg_bags_open", "Someone has the saddlebags open.",                   "Jemand hat die Satteltaschen offen."),
            ("wt_msg_ridden",  "Someone is riding this wolf.",                         "Jemand reitet diesen Wolf."),
            ("wt_msg_tired",   "{0} is out of breath.",                                "{0} ist außer Atem."),

            ("wt_hint",        "Bite [<color=yellow><b>$KEY_Attack</b></color>]  Lunge [<color=yellow><b>$KEY_SecondaryAttack</b></color>]  Leap [<color=yellow><b>$KEY_Jump</b></color>]  Dismount [<color=yellow><b>$KEY_Use</b></color>]",
                               "Biss [<color=yellow><b>$KEY_Attack</b></color>]  Ansprung [<color=yellow><b>$KEY_SecondaryAttack</b></color>]  Satz [<color=yellow><b>$KEY_Jump</b></color>]  Absteigen [<color=yellow><b>$KEY_Use</b></color>]"),

            ("wt_tt_ride",     "Lets you ride the wolf",                               "Macht den Wolf reitbar"),
            ("wt_tt_stamina",  "Mount stamina: <color=orange>{0}</color>",              "Ausdauer des Reittiers: <color=orange>{0}</color>"),
            ("wt_tt_armor",    "Wolf armour: <color=orange>{0}</color>",                "Rüstung des Wolfs: <color=orange>{0}</color>"),
            ("wt_tt_health",   "Wolf health: <color=orange>+{0} %</color>",             "Leben des Wolfs: <color=orange>+{0} %</color>"),
            ("wt_tt_speed",    "Wolf speed: <color=orange>{0} %</color>",               "Tempo des Wolfs: <color=orange>{0} %</color>"),
            ("wt_tt_fire",     "Resistant to fire",                                     "Widerstandsfähig gegen Feuer"),
            ("wt_tt_bags",     "Saddlebags: <color=orange>{0}</color> slots",           "Satteltaschen: <color=orange>{0}</color> Plätze"),
            ("wt_tt_use",      "Use it on a tame wolf to put it on. A wolf wears one piece of tack at a time.",
                               "Auf einen zahmen Wolf anwenden, um es anzulegen. Ein Wolf trägt immer nur ein Stück Geschirr."),
            ("wt_tt_bind",     "Bound from a saddle, a {0} and saddlebags of quality 3 or better. It takes the quality all three reach.",
                               "Gebunden aus Sattel, {0} und Satteltaschen ab Stufe 3. Es erhält die Stufe, die alle drei erreichen."),
            ("wt_tt_next",     "Next quality at: {0}",                                   "Nächste Stufe an: {0}"),
        };
    }

    // Ride tame wolves: put tack on one and climb up.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(BetterRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WolfbornGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public class WolfRidingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only this plugin's patches.
        /// </summary>
        public const string PluginGuid = "zap.wolfriding";
        public const string PluginName = "Wolf Riding";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// The ids of the two soft dependencies. When those plugins are present, BepInEx loads them
        /// first, and this plugin still loads without them.
        /// </summary>
        public const string BetterRidingGuid = "Ygg.BetterRiding";
        public const string WolfbornGuid = "com.loupwave.wolfborn";

        /// <summary>
        /// Kept so OnDestroy can remove the patches it applied.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Instance, PluginDir and Log are set in Awake and stay null until it runs.
        /// </summary>
        public static WolfRidingPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        // A file in the Assets folder next to the plugin.
        public static string AssetPath(string fileName) =>
            System.IO.Path.Combine(PluginDir ?? "", "Assets", fileName);

        /// <summary>
        /// The order matters. The config is bound before Recipes.Init subscribes to its entries,
        /// and texts and items exist before any recipe refers to them. Recipes.Init only
        /// subscribes; the recipes are first built in the ObjectDB.Awake postfix, which runs after
        /// the patches below are in place.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Info.Location is the path of the plugin assembly, so AssetPath resolves relative to
            // its folder.
            PluginDir = System.IO.Path.GetDirectoryName(Info.Location);

            Cfg.Bind(Config);
            Lang.Register();

            Items.Init();
            Recipes.Init();

            _harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in the assembly, including the private nested
            // patch classes in Recipes.
            _harmony.PatchAll(typeof(WolfRidingPlugin).Assembly);
            Gameplay.Patches.PatchSoftDependencies(_harmony);

            Dev.SelfTest.TryStart(gameObject);
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }

    // The crafting recipes: one per (piece, quality) pair, built from the config. A combined harness
    // of quality 3 is bound from its three parts of quality 3 or better and takes the quality they reach.
    public static class Recipes
    {
        /// <summary>
        /// A subclass, so the patches can tell these requirements from the game's own by their type
        /// alone.
        /// </summary>
        public sealed class FixedRequirement : Piece.Requirement
        {
            public int Fixed;           // the amount however the recipe is crafted
            public Core.TackKind Part;  // a bound combo's part is the best spare of its name, not a fixed quality
        }

        // The recipes built here, with what each makes.
        private static readonly Dictionary<Recipe, Info> Ours = new Dictionary<Recipe, Info>();

        // One recipe per (kind, quality), reused on every rebuild.
        private static readonly Dictionary<(Core.TackKind Kind, int Makes), Recipe> Pool = new Dictionary<(Core.TackKind Kind, int Makes), Recipe>();

        /// <summary>
        /// Set only by the BindStart prefix and reset at its start and in its finalizer, so it is
        /// nonzero only during one DoCrafting call. BindQualityOut and BindTakesParts act only
        /// while it is above 0.
        /// </summary>
        private static int _binding; // the quality a bind grants while one is being crafted; else 0

        // The name of each quality's crafting station, refreshed on every Apply.
        private static readonly string[] StationNames = new string[4];

        /// <summary>
        /// Bind holds only for a combo kind made at quality 3. For example, a LightWarHarness at
        /// quality 3 is bound from parts, while the same harness at quality 4 is an ordinary
        /// upgrade.
        /// </summary>
        private sealed class Info { public Core.TackKind Kind; public int Makes; public bool Bind => Core.TackRules.IsCombo(Kind) && Makes == 3; }

        // Rebuilds the recipes whenever a cost or station setting changes or the configuration is synchronized.
        public static void Init()
        {
            // A kind's cost list may hold null slots for qualities that have no recipe; these are
            // skipped here, as Apply skips them too.
            foreach (var costs in Cfg.Recipes.Values)
                foreach (var entry in costs)
                    if (entry != null) entry.SettingChanged += (_, __) => Apply();
            foreach (var entry in Cfg.Stations) entry.SettingChanged += (_, __) => Apply();
            // A configuration synchronized from the server triggers a rebuild, so the recipes
            // follow the synchronized costs and stations.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => Apply();
        }

        /// <summary>
        /// Runs with the lowest priority, so it adds the recipes after other postfixes on
        /// ObjectDB.Awake.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")] // last, after any mod reloading the prefabs has swapped them out
        private static class AddToObjectDB { [HarmonyPriority(Priority.Last)] private static void Postfix() => Apply(); }

        // Our requirements always ask for their fixed amount.
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class FixedAmount { private static bool Prefix(Piece.Requirement __instance, ref int __result) { if (!(__instance is FixedRequirement f)) return true; __result = f.Fixed; return false; } }

        // It opens only at its quality's bench level, at least 1.
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class StationLevel { private static bool Prefix(Recipe __instance, ref int __result) { if (!IsOurs(__instance, out _)) return true; __result = Mathf.Max(1, __instance.m_minStationLevel); return false; } }

        // An upgrade row is listed only for the recipe that makes the next quality up; bound combos are never upgrades.
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        private static class OnlyTheNextQuality
        { private static bool Prefix(Recipe recipe, ItemDrop.ItemData item) { if (item == null || !IsOurs(recipe, out var info)) return true; return !info.Bind && info.Makes == item.m_quality + 1; } }

        // A bind is possible only when the inventory holds good enough parts.
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static class BindNeedsGoodParts
        { private static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result) { if (!__result || discover || !IsOurs(piece, out var info) || !info.Bind) return; __result = BindQuality(__instance.GetInventory(), info.Kind) > 0; } }

        // Starting a bind: one at a time, at the quality the parts reach, at least 3.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class BindStart
        {
            /// <summary>
            /// An upgrade has m_craftUpgradeItem set, so only a fresh craft of a bind recipe is
            /// treated as a bind.
            /// </summary>
            private static void Prefix(InventoryGui __instance, Player player)
            {
                // Cleared before every craft, so a value left by an earlier call can't change this
                // one.
                _binding = 0;
                if (__instance.m_craftUpgradeItem == null && IsOurs(__instance.m_craftRecipe, out var info) && info.Bind)
                {
                    // Multi-crafting is turned off, so one click binds one harness, and its
                    // quality comes from the parts held at that moment.
                    __instance.m_multiCrafting = false;
                    // The parts' reached quality, raised to at least 3. For example, parts that
                    // reach 4 give 4, and a result of 0 or 2 gives 3.
                    _binding = Math.Max(BindQuality(player.GetInventory(), info.Kind), 3);
                }
            }
            /// <summary>
            /// A Harmony finalizer runs even when DoCrafting throws, so _binding is back at 0 after
            /// every craft.
            /// </summary>
            private static void Finalizer() => _binding = 0;
        }

        // A harness made by a bind gets the bind's quality.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        private static class BindQualityOut
        { private static void Prefix(string name, ref int quality) { if (_binding <= 0) return; if (name == Items.PrefabName(Core.TackKind.LightWarHarness) || name == Items.PrefabName(Core.TackKind.HeavyWarHarness)) quality = _binding; } }

        // A bind takes the part of each name that PickPart chooses for the bind's quality, and the rest of the cost as usual.
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class BindTakesParts
        {
            /// <summary>
            /// Returning true lets the game consume the resources itself; returning false replaces
            /// that step completely.
            /// </summary>
            private static bool Prefix(Player __instance, Piece.Requirement[] requirements)
            {
                // Intercepts only a running bind whose requirements include at least one part
                // requirement; every other craft takes the game's path.
                if (_binding <= 0 || requirements == null || !requirements.Any(r => r is FixedRequirement f && f.Part != Core.TackKind.None)) return true;

                var inv = __instance.GetInventory();
                foreach (var req in requirements)
                {
                    // Requirements without an item are skipped, as they carry nothing to remove.
                    if (req.m_resItem == null) continue;
                    if (req is FixedRequirement f && f.Part != Core.TackKind.None)
                    {
                        var name = req.m_resItem.m_itemData.m_shared.m_name;
                        // Every item with that shared name, in inventory order. PickPart returns
                        // an index into this same list, which is mapped back to the item below.
                        var bench = inv.GetAllItems().Where(i => i.m_shared.m_name == name).ToList();
                        var slot = Core.TackRules.PickPart(bench.Select(i => i.m_quality).ToList(), _binding);
                        // A negative index means PickPart chose no item, so nothing of that name
                        // is removed.
                        if (slot >= 0) inv.RemoveItem(bench[slot]);
                    }
                    else inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1), -1);
                }
                // Skipping the original keeps the game from removing the parts a second time by
                // name.
                return false;
            }
        }

        // The quality a bind of the combo would reach from the parts in the inventory; 0 if none.
        internal static int BindQuality(Inventory inv, Core.TackKind combo)
        {
            // Indexes the first three entries of Parts, so a combo needs at least three parts
            // listed.
            var parts = Core.TackRules.Parts(combo);
            return Core.TackRules.ComboQuality(Qualities(inv, parts[0]), Qualities(inv, parts[1]), Qualities(inv, parts[2]));
        }

        private static List<int> Qualities(Inventory inv, Core.TackKind part)
        {
            // Collects the quality of every item whose shared name matches the part's prefab. A
            // missing prefab or inventory gives an empty list.
            var qualities = new List<int>();
            var prefab = Items.Prefab(part);
            if (prefab == null || inv == null) return qualities;
            var name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            foreach (var i in inv.GetAllItems()) if (i.m_shared.m_name == name) qualities.Add(i.m_quality);
            return qualities;
        }

        // Builds the recipes into the ObjectDB; only in the playing scene.
        public static void Apply()
        {
            // Stops early while the ObjectDB has no items, which includes the first ObjectDB.Awake
            // before the prefabs are loaded.
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Builds only in the scene named "main"; the same Awake hook in any other scene does
            // nothing.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "main") return;

            try
            {
                // Station names for all four qualities are refreshed first, so StationName follows
                // the current config even when building a recipe fails later.
                for (var q = 1; q <= 4; q++)
                {
                    var station = StationFor(q, out _);
                    // An empty string stands for "no station", for example when a quality's
                    // station setting names none.
                    StationNames[q - 1] = station != null ? station.m_name : "";
                }

                foreach (var kind in Items.Kinds)
                {
                    if (!Cfg.Recipes.TryGetValue(kind, out var costs)) continue;
                    for (var q = 1; q <= 4; q++)
                    {
                        // A null cost slot means no recipe is built for that quality.
                        if (costs[q - 1] == null) continue;
                        var recipe = Fill(db, kind, q, costs[q - 1]);
                        // Recipes come from the pool, so a rebuild finds them already in the list.
                        // Contains keeps them from being added twice while still re-adding them to
                        // a new ObjectDB.
                        if (recipe != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                    }
                }
            }
            catch (Exception e) { WolfRidingPlugin.Log.LogError("Could not set up the tack recipes: " + e); }
        }

        private static Recipe Fill(ObjectDB db, Core.TackKind kind, int makes, ConfigEntry<string> costEntry)
        {
            // A kind without an item prefab gets no recipe, and Fill returns null.
            var prefab = Items.Prefab(kind);
            if (prefab == null) return null;

            var info = new Info { Kind = kind, Makes = makes };
            var parts = new List<Piece.Requirement>();

            // For a bind, the part requirements come first in the list, followed by the configured
            // cost.
            if (info.Bind)
            {
                // The three parts a harness is bound from; the rest is the cost below.
                foreach (var part in Core.TackRules.Parts(kind))
                {
                    var partPrefab = Items.Prefab(part);
                    if (partPrefab == null) continue;
                    // Each part counts once. Part records the kind, which lets BindTakesParts
                    // remove the spare PickPart chooses instead of removing by name.
                    parts.Add(new FixedRequirement { m_resItem = partPrefab.GetComponent<ItemDrop>(), m_amount = 1, Fixed = 1, Part = part, m_recover = false });
                }
            }

            // If any entry in the configured string is unknown, the whole string is replaced by
            // its default; unknown names in the default are not logged.
            var costs = Costs(db, costEntry.Value, out var bad);
            if (bad.Count > 0)
            {
                WolfRidingPlugin.Log.LogWarning($"Recipe {costEntry.Definition.Key}: unknown entries {string.Join(", ", bad)}; using the default \"{costEntry.DefaultValue}\".");
                costs = Costs(db, (string)costEntry.DefaultValue, out _);
            }
            parts.AddRange(costs);

            // One Recipe per (kind, quality), created once and refilled on every rebuild.
            if (!Pool.TryGetValue((kind, makes), out var recipe) || recipe == null)
            {
                // Created once per (kind, quality) and kept in Pool, so every rebuild refills the
                // same object that the ObjectDB already lists.
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = $"Recipe_WolfRiding_{kind}_Q{makes}";
                // Keeps Unity from unloading the recipe as an unused asset between rebuilds.
                recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Pool[(kind, makes)] = recipe;
            }

            // The station and its level come from the config line for the quality being made, or
            // from that line's default.
            var station = StationFor(makes, out var level);
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = null;
            // StationLevel turns this into at least 1 when the game asks for the required level.
            recipe.m_minStationLevel = level;
            recipe.m_resources = parts.ToArray();
            // Qualities above 1 are only upgrades, except a bound harness.
            recipe.m_noCraftOnlyUpgrade = makes > 1 && !info.Bind;
            // Sorts the tack recipes together, in the order of the TackKind values.
            recipe.m_listSortWeight = 100 + (int)kind;
            // Keyed by the pooled instance, so a rebuild overwrites the entry and each recipe has
            // exactly one entry.
            Ours[recipe] = info;
            return recipe;
        }

        // One requirement per "Item:amount" entry; unknown item names are collected in `bad`.
        private static List<Piece.Requirement> Costs(ObjectDB db, string cost, out List<string> bad)
        {
            // `bad` is also passed to RecipeText.Parse, so it can hold entries that Parse itself
            // rejects.
            bad = new List<string>();
            var parts = new List<Piece.Requirement>();
            foreach (var line in Core.RecipeText.Parse(cost, bad))
            {
                var prefab = db.GetItemPrefab(line.Key);
                // A name that is not an item prefab in the ObjectDB is collected and gets no
                // requirement.
                if (prefab == null) { bad.Add(line.Key); continue; }
                // m_amountPerLevel is 0 and Fixed equals the amount, so an upgrade costs the same
                // amount whatever quality it reaches.
                parts.Add(new FixedRequirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = line.Value, Fixed = line.Value, m_amountPerLevel = 0 });
            }
            return parts;
        }

        // The station of a quality's config line, or of its default if the configured one is unknown.
        private static CraftingStation StationFor(int quality, out int level)
        {
            // Qualities 1 to 4 use station entries 0 to 3.
            var entry = Cfg.Stations[quality - 1];
            // The line's Key is the station prefab name and its Value is the level, which the
            // recipe's minimum station level takes.
            var line = Core.RecipeText.Station(entry.Value);
            level = line.Value;
            var station = Station(line.Key);
            // An empty name returns a null station with no warning and no fallback; only a name
            // that can't be found falls back to the default.
            if (station != null || string.IsNullOrEmpty(line.Key)) return station;

            // For example, a misspelled station name is replaced by the default's station, and the
            // default's level is used as well.
            var fallback = Core.RecipeText.Station((string)entry.DefaultValue);
            WolfRidingPlugin.Log.LogWarning($"No crafting station '{line.Key}' for quality {quality}; using {fallback.Key}:{fallback.Value}.");
            level = fallback.Value;
            return Station(fallback.Key);
        }

        private static CraftingStation Station(string prefab)
        {
            // An empty name, or a GetPrefab call that throws, gives null instead of an error.
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject station = null;
            try { station = PrefabManager.Instance.GetPrefab(prefab); } catch (Exception) { }
            return station != null ? station.GetComponent<CraftingStation>() : null;
        }

        // The name of the station a quality's recipes are made at, as of the last Apply.
        public static string StationName(int quality) => quality >= 1 && quality <= 4 ? StationNames[quality - 1] ?? "" : "";

        /// <summary>
        /// A null recipe, or one not built by Fill, is not one of these recipes; info then stays
        /// null.
        /// </summary>
        private static bool IsOurs(Recipe r, out Info info) { info = null; return r != null && Ours.TryGetValue(r, out info); }
    }
}
