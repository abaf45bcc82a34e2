// Stand-in for the game's MessageHud: messages to the player, printed as the HUD shows them.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public void Awake() => instance = this;

    // Localized, without the rich-text tags the HUD renders.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        shown = Regex.Replace(shown, "<[^>]*>", "");
        Console.WriteLine($"HUD [{type}] {shown}" + (amount > 0 ? " x" + amount : ""));
    }
}
