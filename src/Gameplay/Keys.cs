/*
 * Holds the RPC names and int keys shared by the gear code; each key is hashed once from a fixed
 * string when the class loads.
 */
namespace WolfRiding.Gameplay
{
    public static class Keys
    {
        public const string RpcEquip = "WT_Equip";
        public const string RpcUnequip = "WT_Unequip";
        public const string RpcReturn = "WT_Return";
        public const string RpcMessage = "WT_Message";

        /// <summary>
        /// Changing one of these strings changes its key, so values saved under the old key would
        /// not be found.
        /// </summary>
        public static readonly int Kind = "wt_kind".GetStableHashCode();
        public static readonly int Quality = "wt_quality".GetStableHashCode();
        public static readonly int CrafterName = "wt_crafter".GetStableHashCode();
        public static readonly int CrafterId = "wt_crafterid".GetStableHashCode();
    }
}
