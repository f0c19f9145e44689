// A plain stand-in for Valheim's console (Terminal and Console) with its command registry and the
// built-in devcommands and spawn, and for its Localization: translated $tokens and $1, $2 … words.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>The game's command line: the commands typed lines run, kept across worlds.</summary>
public class Terminal : MonoBehaviour
{
    /// <summary>Whether devcommands is on.</summary>
    public static bool m_cheat;

    private static readonly Dictionary<string, KeyValuePair<string, Action<string[]>>> s_commands =
        new Dictionary<string, KeyValuePair<string, Action<string[]>>>(StringComparer.OrdinalIgnoreCase);

    static Terminal()
    {
        AddCommand("devcommands", "toggles cheats", args => DevCommands());
        AddCommand("spawn", "[prefab] [amount]: spawns that many of the prefab near you (cheats only)", Spawn);
    }

    /// <summary>Registers a command; <paramref name="run"/> gets the words after the command's name.</summary>
    internal static void AddCommand(string name, string help, Action<string[]> run)
    {
        s_commands[name] = new KeyValuePair<string, Action<string[]>>(help, run);
    }

    /// <summary>Splits the line into words and runs the command the first word names.</summary>
    internal void TryRunCommand(string line)
    {
        string[] words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }

        if (!s_commands.TryGetValue(words[0], out KeyValuePair<string, Action<string[]>> command))
        {
            Say("unknown command: " + words[0]);
            return;
        }

        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        try
        {
            command.Value(args);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    private static void Say(string text)
    {
        if (Console.instance != null)
        {
            Console.instance.Print(text);
        }
        else
        {
            System.Console.Out.WriteLine("[console] " + text);
        }
    }

    private static void DevCommands()
    {
        m_cheat = !m_cheat;
        Say("Dev commands: " + m_cheat);
    }

    /// <summary>Creates the prefab on the ground in front of the local player, spread a little.</summary>
    private static void Spawn(string[] args)
    {
        if (!m_cheat)
        {
            Say("spawn needs devcommands on");
            return;
        }

        if (args.Length == 0)
        {
            Say("usage: spawn [prefab] [amount]");
            return;
        }

        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0]) : null;
        Player player = Player.m_localPlayer;
        if (prefab == null || player == null)
        {
            Say(prefab == null ? "Missing object " + args[0] : "spawn needs a player in the world");
            return;
        }

        int amount = 1;
        if (args.Length > 1 && !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
        {
            amount = 1;
        }

        amount = Mathf.Clamp(amount, 1, 100);
        Transform at = player.transform;
        for (int i = 0; i < amount; i++)
        {
            Vector2 spread = UnityEngine.Random.insideUnitCircle * (amount > 1 ? 1.5f : 0f);
            Vector3 spot = at.position + at.forward * 2f + new Vector3(spread.x, 0f, spread.y);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float ground))
            {
                spot.y = ground;
            }

            Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        Say(string.Format(CultureInfo.InvariantCulture, "Spawned {0} x {1}", amount, prefab.name));
    }
}

/// <summary>The console window: what is printed to it goes to standard output.</summary>
public class Console : Terminal
{
    private static Console s_instance;

    public static Console instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Print(string text)
    {
        System.Console.Out.WriteLine("[console] " + text);
    }
}

/// <summary>The game's translations: "$word" tokens become the selected language's words.</summary>
public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> _words = new Dictionary<string, string>
    {
        { "item_armor", "Armor" },
        { "se_staminaregen", "Stamina regen" },
        { "se_runstamina", "Run stamina" },
        { "se_jumpstamina", "Jump stamina" },
        { "se_healthregen", "Health regen" },
        { "KEY_Use", "E" },
    };

    private Localization()
    {
        foreach (KeyValuePair<string, string> word in VanillaContent.Words)
        {
            _words[word.Key] = word.Value;
        }
    }

    /// <summary>Made on first use, as the game's is.</summary>
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => "English";

    /// <summary>Adds or replaces a translation; the key is the token without its "$".</summary>
    internal void AddWord(string key, string value)
    {
        if (!string.IsNullOrEmpty(key))
        {
            _words[key.TrimStart('$')] = value ?? string.Empty;
        }
    }

    /// <summary>
    /// Replaces each $token (letters, digits, _) by its translation, in one pass; an unknown one becomes
    /// "[token]" as in the game, and a bare number ($1, $2 …) is left for the words.
    /// </summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text ?? string.Empty;
        }

        var result = new StringBuilder(text.Length);
        int at = 0;
        while (at < text.Length)
        {
            int end = at + 1;
            while (text[at] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }

            string token = text.Substring(at + 1, end - at - 1);
            if (text[at] != '$' || token.Length == 0 || IsNumber(token))
            {
                result.Append(text[at]);
                at++;
                continue;
            }

            result.Append(_words.TryGetValue(token, out string word) ? word : "[" + token + "]");
            at = end;
        }

        return result.ToString();
    }

    /// <summary>Localizes the text, then puts the localized words in for $1, $2 ….</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        // From the last word back, so $1 does not eat the start of $10.
        for (int i = (words?.Length ?? 0) - 1; i >= 0; i--)
        {
            result = result.Replace("$" + (i + 1).ToString(CultureInfo.InvariantCulture), Localize(words[i] ?? string.Empty));
        }

        return result;
    }

    private static bool IsNumber(string token)
    {
        foreach (char c in token)
        {
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}
