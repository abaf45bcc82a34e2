using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WolfRiding.Core
{
    /// <summary>
    /// The texts of the config: costs as "Item:amount,Item:amount", stations as "prefab:level",
    /// and prefab name patterns with '*'.
    /// </summary>
    public static class RecipeText
    {
        public static List<KeyValuePair<string, int>> Parse(string text) => Parse(text, null);

        /// <summary>
        /// The (item, amount) entries of a cost. An entry without a name or a whole positive amount
        /// goes into bad, when given, and is left out; empty entries are skipped.
        /// </summary>
        public static List<KeyValuePair<string, int>> Parse(string text, List<string> bad)
        {
            var lines = new List<KeyValuePair<string, int>>();
            foreach (var raw in (text ?? "").Split(','))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                var colon = entry.IndexOf(':');
                var name = colon > 0 ? entry.Substring(0, colon).Trim() : "";
                if (name.Length > 0 && int.TryParse(entry.Substring(colon + 1).Trim(), out var amount) && amount > 0)
                    lines.Add(new KeyValuePair<string, int>(name, amount));
                else
                    bad?.Add(entry);
            }
            return lines;
        }

        /// <summary>
        /// "prefab:level" as (prefab, level). A missing or unreadable level is 1; an empty text
        /// gives an empty name, meaning no station.
        /// </summary>
        public static KeyValuePair<string, int> Station(string text)
        {
            var line = (text ?? "").Trim();
            var colon = line.IndexOf(':');
            if (colon < 0) return new KeyValuePair<string, int>(line, 1);
            if (!int.TryParse(line.Substring(colon + 1).Trim(), out var level)) level = 1;
            return new KeyValuePair<string, int>(line.Substring(0, colon).Trim(), level);
        }

        /// <summary>
        /// Whether a prefab name matches any of the comma-separated patterns, '*' standing for any
        /// run of characters; case is ignored, as people type the setting by hand.
        /// </summary>
        public static bool Matches(string name, string patterns)
        {
            if (string.IsNullOrEmpty(name) || patterns == null) return false;
            foreach (var raw in patterns.Split(','))
            {
                var pattern = raw.Trim();
                if (pattern.Length == 0) continue;
                var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
                if (Regex.IsMatch(name, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
            }
            return false;
        }
    }
}
