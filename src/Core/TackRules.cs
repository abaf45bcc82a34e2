using System;
using System.Collections.Generic;
using System.Linq;

namespace WolfRiding.Core
{
    /// <summary>
    /// The rules of the tack: what each piece does at each quality, what a war harness is bound
    /// from, and the wolf's size rules. Free of the game, so the figures can be checked anywhere.
    /// </summary>
    public static class TackRules
    {
        // Tables indexed by quality - 1.
        private static readonly float[] SaddleStamina = { 100f, 150f, 200f, 250f };
        private static readonly float[] SaddleRegen   = { 6f, 7f, 8f, 9f };
        // Light barding gives half the heavy armour and health, but no slowdown.
        private static readonly float[] LightArmor    = { 10f, 16f, 22f, 28f };
        private static readonly float[] LightHealth   = { 0.15f, 0.20f, 0.25f, 0.30f };
        private static readonly float[] HeavyArmor    = { 20f, 32f, 44f, 56f };
        private static readonly float[] HeavyHealth   = { 0.30f, 0.40f, 0.50f, 0.60f };
        private const float HeavySpeed = -0.15f;
        // q1 3x2, q2 3x3, q3 4x3, q4 4x4.
        private static readonly int[] BagWidth  = { 3, 3, 4, 4 };
        private static readonly int[] BagHeight = { 2, 3, 3, 4 };
        // Quality 4 is made with flametal, which keeps embers off a barded wolf.
        private const int FireQuality = 4;

        /// <summary>
        /// The stats of a piece at a quality. A war harness is the sum of its saddle, barding and
        /// bags at its own quality: it rides, fights and carries at once.
        /// </summary>
        public static TackStats For(TackKind kind, int quality, Tuning tuning)
        {
            var s = new TackStats();
            if (kind == TackKind.None) return s;
            var i = ClampQuality(quality) - 1;
            var t = tuning ?? new Tuning();

            if (IsRideable(kind))
            {
                s.Rideable = true;
                s.MountStamina = SaddleStamina[i];
                s.MountStaminaRegen = SaddleRegen[i];
            }
            var barding = BardingOf(kind);
            if (barding != Barding.None)
            {
                var heavy = barding == Barding.Heavy;
                s.Armor = (heavy ? HeavyArmor[i] : LightArmor[i]) * t.ArmorScale;
                s.HealthBonus = (heavy ? HeavyHealth[i] : LightHealth[i]) * t.HealthScale;
                s.SpeedModifier = heavy ? HeavySpeed : 0f;
                s.FireResistant = i + 1 >= FireQuality;
            }
            if (HasBags(kind))
            {
                s.BagWidth = BagWidth[i];
                s.BagHeight = BagHeight[i];
                s.BagSlots = s.BagWidth * s.BagHeight;
            }
            return s;
        }

        /// <summary>Crafted qualities run from 1 to 4; anything stored outside is pulled in.</summary>
        public static int ClampQuality(int quality) => Math.Max(1, Math.Min(4, quality));

        public static bool IsCombo(TackKind kind) =>
            kind == TackKind.LightWarHarness || kind == TackKind.HeavyWarHarness;

        public static bool IsRideable(TackKind kind) => kind == TackKind.Saddle || IsCombo(kind);

        public static bool HasBags(TackKind kind) => kind == TackKind.Saddlebags || IsCombo(kind);

        public static Barding BardingOf(TackKind kind)
        {
            switch (kind)
            {
                case TackKind.LightBarding:
                case TackKind.LightWarHarness: return Barding.Light;
                case TackKind.HeavyBarding:
                case TackKind.HeavyWarHarness: return Barding.Heavy;
                default:                       return Barding.None;
            }
        }

        /// <summary>The barding piece a harness is bound from; None for anything else.</summary>
        public static TackKind BardingPart(TackKind kind)
        {
            if (!IsCombo(kind)) return TackKind.None;
            return BardingOf(kind) == Barding.Heavy ? TackKind.HeavyBarding : TackKind.LightBarding;
        }

        /// <summary>The saddle, barding and bags a harness is bound from; empty for anything else.</summary>
        public static TackKind[] Parts(TackKind kind)
        {
            if (!IsCombo(kind)) return new TackKind[0];
            return new[] { TackKind.Saddle, BardingPart(kind), TackKind.Saddlebags };
        }

        /// <summary>
        /// The quality a bind reaches: the best of each part, the lowest of those three; 0 when a
        /// part is missing or below quality 3.
        /// </summary>
        public static int ComboQuality(IEnumerable<int> saddles, IEnumerable<int> bardings, IEnumerable<int> bags)
        {
            var q = Math.Min(Best(saddles), Math.Min(Best(bardings), Best(bags)));
            return q < 3 ? 0 : ClampQuality(q);
        }

        private static int Best(IEnumerable<int> qualities) =>
            qualities == null ? 0 : qualities.DefaultIfEmpty(0).Max();

        /// <summary>
        /// The index of the spare a bind of that quality takes: the lowest that reaches it, so
        /// better pieces stay for harder things; -1 if none reaches it.
        /// </summary>
        public static int PickPart(IList<int> qualities, int quality)
        {
            var pick = -1;
            for (var i = 0; qualities != null && i < qualities.Count; i++)
            {
                if (qualities[i] >= quality && (pick < 0 || qualities[i] < qualities[pick])) pick = i;
            }
            return pick;
        }

        /// <summary>
        /// Health after the maximum changes keeps its share of the maximum: a full wolf stays full.
        /// </summary>
        public static float ScaleHealth(float health, float oldMax, float newMax)
        {
            if (oldMax <= 0f) return Math.Min(health, newMax);
            return health / oldMax * newMax;
        }

        /// <summary>
        /// How much harder a wolf of that size pushes off a leap. The leap's height goes with the
        /// push squared, so the fourth root makes it grow with the square root of the size.
        /// </summary>
        public static float LeapScale(float size) => size > 0f ? (float)Math.Pow(size, 0.25) : 1f;

        /// <summary>
        /// What it takes to keep a wolf fed: size^foodBySize x (1 + foodPerLevel x levels).
        /// The fed duration is divided by it.
        /// </summary>
        public static float Appetite(float size, int levels, float foodBySize, float foodPerLevel)
        {
            var bySize = size > 0f ? Math.Pow(size, foodBySize) : 1.0;
            return (float)(bySize * (1.0 + foodPerLevel * Math.Max(0, levels)));
        }
    }
}
