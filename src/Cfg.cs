/*
 * Binds every setting of the mod to a BepInEx config file and keeps the entries in static fields,
 * which stay null until Bind has run. Balance entries are bound first. Loops then fill Stations
 * and Recipes from default tables indexed by quality minus one. Both war harness kinds share one
 * recipe row, which is empty below quality 3. Every entry except the client hint toggle carries
 * the same admin-only attributes. Current holds a Tuning snapshot built from ArmorScale and
 * HealthScale, and it is rebuilt whenever either of them changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using WolfRiding.Core;

namespace WolfRiding
{
    /// <summary>
    /// All configuration in one place: balance, the craft stations and the crafting costs.
    ///
    /// The crafting costs and stations are configuration too, because every server has its own idea
    /// of what a progression should cost: they are written as "Item:amount,Item:amount".
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// Comma-separated prefab patterns with '*' as a wildcard, defaulting to "Wolf,Wolfborn*";
        /// like every field here it is null until Bind has run.
        /// </summary>
        public static ConfigEntry<string> Wolves;
        public static ConfigEntry<bool>   MountFightsOnItsOwn;
        public static ConfigEntry<float>  FoodBySize;
        public static ConfigEntry<float>  FoodPerLevel;
        public static ConfigEntry<float>  BiteStamina;
        public static ConfigEntry<float>  HeavyBiteStamina;
        public static ConfigEntry<float>  LeapStamina;
        public static ConfigEntry<float>  LeapUp;
        public static ConfigEntry<float>  LeapForward;
        public static ConfigEntry<float>  RunStaminaDrain;
        public static ConfigEntry<float>  ClimbSpeed;
        public static ConfigEntry<float>  RiddenSlideAngle;

        /// <summary>
        /// Multipliers for a Wolfborn's leap; both ranges start at 1, so the configured value can
        /// never scale a leap down.
        /// </summary>
        public static ConfigEntry<float>  WolfbornLeapUp;
        public static ConfigEntry<float>  WolfbornLeapAhead;

        /// <summary>
        /// Both are also copied into Current by Retune whenever either one changes.
        /// </summary>
        public static ConfigEntry<float>  ArmorScale;
        public static ConfigEntry<float>  HealthScale;

        /// <summary>
        /// Bound without the admin-only attributes, under the client section, unlike every other
        /// entry.
        /// </summary>
        public static ConfigEntry<bool>   ShowHints;

        // Quality 1..4 is crafted at Stations[0..3]: the forge, the artisan
        // table, the blackforge, and again the blackforge for the ashlands tier.
        public static readonly ConfigEntry<string>[] Stations = new ConfigEntry<string>[4];
        /// <summary>
        /// Per tack kind, four entries indexed by quality minus one; Bind fills it, and the war
        /// harness kinds hold null at indices 0 and 1.
        /// </summary>
        public static readonly Dictionary<TackKind, ConfigEntry<string>[]> Recipes =
            new Dictionary<TackKind, ConfigEntry<string>[]>();

        /// <summary>
        /// Every array needs exactly four strings, because Bind reads kv.Value[q] for q from 0 to 3
        /// and a shorter array would throw there.
        /// </summary>
        private static readonly Dictionary<TackKind, string[]> DefaultRecipes =
            new Dictionary<TackKind, string[]>
        {
            // Quality 1 is what the wild gives; quality 2 adds a good metal and
            // cured hide; 3 is all rare hide, a valuable metal and deep-forest
            // materials; 4 is ashlands. A war harness also takes saddle + barding +
            // bags of q3+, on top of its own materials.
            [TackKind.Saddle] = new[]       { "DeerHide:4,LeatherScraps:8,WolfPelt:3,Iron:4",
                                              "LoxPelt:3,LinenThread:10,BlackMetal:4",
                                              "ScaleHide:3,Carapace:6,JuteBlue:3",
                                              "AskHide:4,FlametalNew:4,MorgenSinew:2" },
            [TackKind.LightBarding] = new[] { "DeerHide:6,WolfPelt:4,Iron:4",
                                              "LinenThread:15,LoxPelt:3,BlackMetal:4",
                                              "JuteBlue:4,ScaleHide:3,Carapace:8",
                                              "AskHide:6,LinenThread:10,FlametalNew:4" },
            [TackKind.HeavyBarding] = new[] { "Iron:16,LeatherScraps:8,WolfPelt:3,Chain:2",
                                              "BlackMetal:14,LoxPelt:3,LinenThread:10",
                                              "Carapace:18,ScaleHide:4,Eitr:4",
                                              "FlametalNew:16,AskHide:4,CharredBone:6" },
            [TackKind.Saddlebags] = new[]   { "DeerHide:6,LeatherScraps:6,WolfPelt:2,Iron:2",
                                              "LoxPelt:3,LinenThread:15,BlackMetal:2",
                                              "JuteBlue:6,ScaleHide:3,YggdrasilWood:4",
                                              "AskHide:6,LinenThread:15,FlametalNew:2" }
        };

        /// <summary>
        /// Indexed by q in the stations loop together with Biomes, so both arrays must keep four
        /// entries in quality order.
        /// </summary>
        private static readonly string[] DefaultStations = { "forge:2",
                                                             "piece_artisanstation:1",
                                                             "blackforge:1",
                                                             "blackforge:3" };
        private static readonly string[] Biomes = { "Mountains", "Plains", "Mistlands", "Ashlands" };

        /// <summary>
        /// Harness costs exist only for binding at quality 3 and upgrading to quality 4.
        /// </summary>
        private const string DefaultHarnessBind   = "LinenThread:10,JuteBlue:4,Iron:4";
        private const string DefaultHarnessUpgrade = "FlametalNew:8,AskHide:6,MorgenSinew:2";

        /// <summary>
        /// Starts as a default Tuning so reads before Bind get a value; Retune replaces the object
        /// rather than changing it, so a reference held from earlier keeps the old numbers.
        /// </summary>
        public static Tuning Current { get; private set; } = new Tuning();

        /// <summary>
        /// ArmorScale and HealthScale must be bound before their handlers are attached and before
        /// the first Retune call, which is why those steps come late in this method.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // One attributes object is shared by all the server-side entries, and it marks each of
            // them admin-only for the configuration manager.
            var server = new ConfigurationManagerAttributes { IsAdminOnly = true };

            Wolves = c.Bind("1 - General", "Wolves", "Wolf,Wolfborn*",
                new ConfigDescription("Prefab names of the creatures that can wear wolf tack, comma " +
                                      "separated, '*' as wildcard. Wolfborn are clones of the wolf. " +
                                      "Takes effect for creatures that load after the change.",
                    null, server));
            FoodBySize = c.Bind("1 - General", "FoodBySize", 1.5f,
                new ConfigDescription("Bigger wolves eat more: a meal lasts the game's time divided by " +
                                      "the wolf's size to this power (1.5: a 1.2 wolf eats 1.3 times as " +
                                      "often, a 1.4 wolf 1.7 times). 0 = every wolf eats like a plain one.",
                    new AcceptableValueRange<float>(0f, 3f), server));
            FoodPerLevel = c.Bind("1 - General", "FoodPerLevel", 0.05f,
                new ConfigDescription("Every level asks a little more food: +5 % a star, and a Wolfborn " +
                                      "+5 % for each of its own levels too. 0 = off.",
                    new AcceptableValueRange<float>(0f, 0.5f), server));
            MountFightsOnItsOwn = c.Bind("1 - General", "MountFightsOnItsOwn", false,
                new ConfigDescription("A ridden wolf that stands still may run after enemies by itself. " +
                                      "Off: while you sit in the saddle, the wolf only does what you tell it.",
                    null, server));

            RunStaminaDrain = c.Bind("2 - Riding", "RunStaminaDrain", 1f,
                new ConfigDescription("Mount stamina a running wolf uses per second (halved at full " +
                                      "riding skill, like the lox).",
                    new AcceptableValueRange<float>(0f, 20f), server));
            BiteStamina = c.Bind("2 - Riding", "BiteStamina", 10f,
                new ConfigDescription("Mount stamina for a bite (attack button).",
                    new AcceptableValueRange<float>(0f, 100f), server));
            HeavyBiteStamina = c.Bind("2 - Riding", "HeavyBiteStamina", 20f,
                new ConfigDescription("Mount stamina for the lunging bite (secondary attack button), " +
                                      "which hits 50 % harder.",
                    new AcceptableValueRange<float>(0f, 100f), server));
            LeapStamina = c.Bind("2 - Riding", "LeapStamina", 15f,
                new ConfigDescription("Mount stamina for a leap (jump button).",
                    new AcceptableValueRange<float>(0f, 100f), server));
            LeapUp = c.Bind("2 - Riding", "LeapUp", 7f,
                new ConfigDescription("Upward push of a leap in m/s (7 clears about 1.2 m; the wolf's " +
                                      "own jump is 10).",
                    new AcceptableValueRange<float>(0f, 20f), server));
            // The key in the file is "LeapAhead" while the field is named LeapForward, so
            // searching the config file for the field name finds nothing.
            LeapForward = c.Bind("2 - Riding", "LeapAhead", 9f,
                new ConfigDescription("Forward push of a leap in m/s, on top of the running pace: " +
                                      "wolves leap long rather than high (the boar and the bear leap with 5).",
                    new AcceptableValueRange<float>(0f, 25f), server));
            WolfbornLeapUp = c.Bind("2 - Riding", "WolfbornLeapUp", 1.3f,
                new ConfigDescription("A Wolfborn leaps higher: multiplies LeapUp.",
                    new AcceptableValueRange<float>(1f, 2f), server));
            WolfbornLeapAhead = c.Bind("2 - Riding", "WolfbornLeapAhead", 1.2f,
                new ConfigDescription("A Wolfborn leaps much further: multiplies LeapAhead.",
                    new AcceptableValueRange<float>(1f, 3f), server));
            ClimbSpeed = c.Bind("2 - Riding", "ClimbSpeed", 6f,
                new ConfigDescription("Wolves are mountain runners: how fast (m/s) a wolf may rise on " +
                                      "a slope. The game holds every creature to 3 m/s, which slows a " +
                                      "running mount on any slope steeper than about 22 degrees. Counts " +
                                      "for all wolves, wild ones too.",
                    new AcceptableValueRange<float>(3f, 10f), server));
            RiddenSlideAngle = c.Bind("2 - Riding", "RiddenSlideAngle", 58f,
                new ConfigDescription("From how steep a slope (degrees) a ridden wolf slides back down. " +
                                      "The game uses 45 for every mount (38 for a player on foot).",
                    new AcceptableValueRange<float>(45f, 80f), server));

            ArmorScale = c.Bind("3 - Strength", "ArmorScale", 1f,
                new ConfigDescription("Multiplies the armour of all barding and war harnesses.",
                    new AcceptableValueRange<float>(0f, 5f), server));
            HealthScale = c.Bind("3 - Strength", "HealthScale", 1f,
                new ConfigDescription("Multiplies the extra health of all barding and war harnesses.",
                    new AcceptableValueRange<float>(0f, 5f), server));

            // Runs q from 0 to 3 while keys and text use q + 1: q = 2 gives key "Quality3",
            // default "blackforge:1", biome Mistlands, the upgrade sentence and the war harness
            // note; only q = 0 says the item is crafted there.
            for (var q = 0; q < 4; q++)
            {
                Stations[q] = c.Bind("4 - Stations", "Quality" + (q + 1), DefaultStations[q],
                    new ConfigDescription(
                        "Crafting station for quality " + (q + 1) + " (" + Biomes[q] + "), as " +
                        "prefab:level. " +
                        (q == 0 ? "Quality 1 is crafted here." : "The upgrade to quality " + (q + 1) + " is done here.") +
                        (q == 2 ? " War harnesses are bound here." : ""),
                        null, server));
            }

            // Keys are the kind name plus "Q" plus the quality, so Saddle at q = 1 becomes
            // "SaddleQ2" with default "LoxPelt:3,LinenThread:10,BlackMetal:4"; the description
            // text switches from crafting to upgrading after q = 0.
            foreach (var kv in DefaultRecipes)
            {
                var row = new ConfigEntry<string>[4];
                for (var q = 0; q < 4; q++)
                {
                    row[q] = c.Bind("5 - Recipes", kv.Key + "Q" + (q + 1), kv.Value[q],
                        new ConfigDescription(
                            (q == 0 ? "Cost to craft the " : "Cost to upgrade to quality " + (q + 1) + ": the ") +
                            Lang.KindName(kv.Key) + ", \"Item:amount,Item:amount\".",
                            null, server));
                }
                Recipes[kv.Key] = row;
            }
            var harnessBind    = c.Bind("5 - Recipes", "WarHarnessQ3", DefaultHarnessBind,
                new ConfigDescription("Cost to bind a war harness, on top of a saddle, a barding and " +
                                      "saddlebags of quality 3 or better (the harness takes the quality " +
                                      "all three reach).", null, server));
            var harnessUpgrade = c.Bind("5 - Recipes", "WarHarnessQ4", DefaultHarnessUpgrade,
                new ConfigDescription("Cost to upgrade a war harness to quality 4.", null, server));
            // A harness starts at quality 3, so a lookup at quality 1 or 2 finds null rather than
            // an entry.
            Recipes[TackKind.LightWarHarness] = new[] { null, null, harnessBind, harnessUpgrade };
            // Same array instance, not a copy: both harness kinds read the same two entries, and
            // changing one row changes the other.
            Recipes[TackKind.HeavyWarHarness] = Recipes[TackKind.LightWarHarness];

            // Retune runs once right after the handlers are attached, so Current matches the
            // loaded values before any change event fires.
            ArmorScale.SettingChanged += (_, __) => Retune();
            HealthScale.SettingChanged += (_, __) => Retune();
            Retune();

            ShowHints = c.Bind("9 - Client", "ShowRidingHints", true,
                "Show the wolf's riding keys (bite, lunge, leap, dismount) as a message when you mount.");
        }

        /// <summary>
        /// The null-conditional fallbacks give 1 for an entry that has not been bound yet, so
        /// calling this before Bind still yields neutral scales.
        /// </summary>
        private static void Retune()
        {
            Current = new Tuning
            {
                ArmorScale      = ArmorScale?.Value ?? 1f,
                HealthScale     = HealthScale?.Value ?? 1f
            };
        }
    }
}
