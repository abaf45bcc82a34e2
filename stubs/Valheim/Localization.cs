// Stand-in for the game's Localization: words per language for "$tokens", and the current language.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    private string m_language = "English";

    // By language, then token without its "$". The game's own words that the plugin's texts show;
    // the keys are the same in every language, so only English holds them.
    private readonly Dictionary<string, Dictionary<string, string>> m_words =
        new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E",
            ["KEY_AltPlace"] = "Left Shift",
            ["KEY_AltKeys"] = "LB",
            ["KEY_Attack"] = "Mouse 1",
            ["KEY_SecondaryAttack"] = "Mouse 3",
            ["KEY_Jump"] = "Space",
            ["hud_pet"] = "Pet",
            ["piece_forge"] = "Forge",
            ["piece_artisanstation"] = "Artisan table",
            ["piece_blackforge"] = "Black forge",
        },
        ["German"] = new Dictionary<string, string>
        {
            ["hud_pet"] = "Streicheln",
            ["piece_forge"] = "Schmiede",
            ["piece_artisanstation"] = "Kunsthandwerkstisch",
            ["piece_blackforge"] = "Schwarzschmiede",
        },
    };

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;

    // Stand-in: where Jotunn's translations go; a later word for a token replaces the earlier one.
    public void AddWords(string language, Dictionary<string, string> words)
    {
        if (!m_words.TryGetValue(language, out var known)) m_words[language] = known = new Dictionary<string, string>();
        foreach (var word in words) known[word.Key] = word.Value;
    }

    // Every "$token" becomes its word in the current language, else in English; a token without a word stays as it is.
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$(\w+)", m => Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);

    private string Word(string language, string token) =>
        m_words.TryGetValue(language, out var words) && words.TryGetValue(token, out var word) ? word : null;
}
