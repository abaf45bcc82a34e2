// Stand-in for the game's StringExtensionMethods: the stable hash that ZDO keys and prefab lookups use.
public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number for the same text in every run and on every peer.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
