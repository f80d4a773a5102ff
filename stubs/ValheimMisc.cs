// Stand-in for Valheim's helpers (Localization, ZInput, MessageHud, Utils, the stable string hash): not the real
// game. Localization looks "$word" tokens up in a table the host fills; messages a player would see go to the
// console and are kept for the host to read.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization _instance;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => _instance ?? (_instance = new Localization());

    public void AddWord(string key, string value) => m_translations[key] = value;
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    // A token with no word in the table stays as it is.
    public string Localize(string text) =>
        text == null ? null : Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

public static class ZInput
{
    public static bool NonClassic;
    public static bool GamepadActive;
    public static bool IsNonClassicFunctionality() => NonClassic;
    public static bool IsGamepadActive() => GamepadActive;
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static readonly List<string> Shown = new List<string>();

    public static void ShowMessage(MessageType type, string text)
    {
        Shown.Add(text);
        Console.WriteLine("[message] " + type + ": " + text);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
