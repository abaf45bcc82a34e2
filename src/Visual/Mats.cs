/*
 * Builds and caches plain coloured Standard-shader materials for the tack: six per quality tier,
 * one for each part type in TierMats, made the first time For asks for that tier.
 */
using UnityEngine;

namespace WolfRiding.Visual
{
    /// <summary>The materials of one quality tier.</summary>
    internal sealed class TierMats
    {
        public Material Pelt;
        public Material Leather;
        public Material Strap;
        public Material Cloth;
        public Material Plate;
        public Material Metal;
    }

    /// <summary>
    /// One set of plain coloured materials per quality, made once: 1 forge (hide and iron),
    /// 2 plains (lox pelt, linen, black metal), 3 mistlands (scale hide, carapace, blue jute),
    /// 4 ashlands (ask hide, flametal).
    /// </summary>
    internal static class Mats
    {
        /// <summary>
        /// Filled lazily by For, one slot per tier index 0 to 3; a slot stays null until its tier
        /// is first asked for.
        /// </summary>
        private static readonly TierMats[] Made = new TierMats[4];

        // Per tier: pelt, leather, strap, cloth, plate, metal.
        private static readonly Color[][] Colours =
        {
            new[] { new Color(0.55f, 0.52f, 0.48f), new Color(0.45f, 0.3f, 0.18f), new Color(0.3f, 0.2f, 0.12f),
                    new Color(0.52f, 0.43f, 0.3f), new Color(0.45f, 0.46f, 0.48f), new Color(0.58f, 0.58f, 0.6f) },
            new[] { new Color(0.42f, 0.34f, 0.28f), new Color(0.36f, 0.22f, 0.14f), new Color(0.2f, 0.14f, 0.1f),
                    new Color(0.78f, 0.74f, 0.62f), new Color(0.22f, 0.23f, 0.25f), new Color(0.32f, 0.33f, 0.35f) },
            new[] { new Color(0.3f, 0.34f, 0.38f), new Color(0.22f, 0.24f, 0.3f), new Color(0.14f, 0.15f, 0.2f),
                    new Color(0.2f, 0.3f, 0.55f), new Color(0.18f, 0.22f, 0.3f), new Color(0.5f, 0.56f, 0.62f) },
            new[] { new Color(0.25f, 0.2f, 0.2f), new Color(0.3f, 0.12f, 0.1f), new Color(0.15f, 0.08f, 0.07f),
                    new Color(0.45f, 0.1f, 0.08f), new Color(0.55f, 0.35f, 0.2f), new Color(0.85f, 0.55f, 0.25f) }
        };

        public static TierMats For(int quality)
        {
            // Quality is clamped to 1..4 and shifted to an index: quality 2 gives tier 1, and 0 or
            // 7 give tiers 0 and 3.
            int tier = Mathf.Clamp(quality, 1, 4) - 1;
            // Every caller of a tier gets the same TierMats and the same Material objects, so
            // changing one material changes it on all gear of that tier.
            if (Made[tier] != null) return Made[tier];

            // The row's order matches the fields set below, c[0] pelt through c[5] metal.
            Color[] c = Colours[tier];
            Made[tier] = new TierMats
            {
                Pelt = Make("Pelt", tier, c[0]),
                Leather = Make("Leather", tier, c[1]),
                Strap = Make("Strap", tier, c[2]),
                Cloth = Make("Cloth", tier, c[3]),
                Plate = Make("Plate", tier, c[4]),
                Metal = Make("Metal", tier, c[5])
            };
            return Made[tier];
        }

        private static Material Make(string what, int tier, Color colour)
        {
            // Each material is named after its part and its 1-based quality, e.g.
            // WolfRiding_Plate_Q3 for tier index 2.
            return new Material(Shader.Find("Standard"))
            {
                name = "WolfRiding_" + what + "_Q" + (tier + 1),
                color = colour
            };
        }
    }
}
