// A plain stand-in for Valheim's map (Minimap) and on-screen messages (MessageHud): nothing is drawn;
// what a player would see is written to standard output at once.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>The map: its pins, each printed as it is added or removed.</summary>
public class Minimap : MonoBehaviour
{
    /// <summary>The kinds of pin the game knows; the mod's own pins are None.</summary>
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
    }

    /// <summary>One pin on the map.</summary>
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    private static Minimap s_instance;

    private readonly List<PinData> _pins = new List<PinData>();

    public static Minimap instance => s_instance;

    /// <summary>True once the map has run its first Update; pins wait for it.</summary>
    [System.NonSerialized]
    public bool m_hasGenerated;

    /// <summary>The pins on the map, for tests.</summary>
    internal IReadOnlyList<PinData> Pins => _pins;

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

    private void Update()
    {
        m_hasGenerated = true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
        };
        _pins.Add(pin);
        System.Console.Out.WriteLine("[map] pin added: " + Describe(pin));
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin != null && _pins.Remove(pin))
        {
            System.Console.Out.WriteLine("[map] pin removed: " + Describe(pin));
        }
    }

    private static string Describe(PinData pin)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0}, {2:0})",
            Localization.instance.Localize(pin.m_name ?? string.Empty), pin.m_pos.x, pin.m_pos.z);
    }
}

/// <summary>The messages shown on screen, each printed as it is shown.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    private static MessageHud s_instance;

    private readonly List<string> _shown = new List<string>();

    public static MessageHud instance => s_instance;

    /// <summary>The localized messages shown so far, for tests.</summary>
    internal IReadOnlyList<string> Shown => _shown;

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

    /// <summary>Localizes the text, as the game does, and shows it (an amount above 1 as " xN").</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text ?? string.Empty);
        if (amount > 1)
        {
            shown += " x" + amount.ToString(CultureInfo.InvariantCulture);
        }

        _shown.Add(shown);
        System.Console.Out.WriteLine("[hud] " + shown);
    }
}
