namespace WolfRiding.Core
{
    /// <summary>
    /// The server's strength settings; 1 leaves the table as it is.
    /// </summary>
    public sealed class Tuning
    {
        public float ArmorScale = 1f;
        public float HealthScale = 1f;
    }

    /// <summary>
    /// What a piece of tack does at one quality. A fresh one does nothing: no tack.
    /// </summary>
    public sealed class TackStats
    {
        public bool  Rideable;
        public float MountStamina;
        public float MountStaminaRegen;
        public float Armor;
        public float HealthBonus;    // share of the wolf's max health added, 0.3 = +30 %
        public float SpeedModifier;  // added share of speed, -0.15 = 15 % slower
        public bool  FireResistant;
        public int   BagSlots;
        public int   BagWidth;
        public int   BagHeight;
    }
}
