namespace WolfRiding.Core
{
    /// <summary>
    /// The pieces of tack. The value is stored in the wolf's ZDO and orders the recipe list, so
    /// the members keep their values; None = 0 is what a wolf without a ZDO key wears.
    /// </summary>
    public enum TackKind
    {
        None = 0,
        Saddle,
        LightBarding,
        HeavyBarding,
        Saddlebags,
        LightWarHarness,
        HeavyWarHarness
    }

    /// <summary>The barding a piece covers the wolf with.</summary>
    public enum Barding
    {
        None,
        Light,
        Heavy
    }
}
