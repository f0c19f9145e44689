using System.Collections.Generic;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    // One pin per meteor site on the map. The sites come from the server; the pins are rebuilt
    // whenever the list or the map changes.
    internal sealed class MeteorMapPins : MonoBehaviour
    {
        static MeteorMapPins s_instance;

        const string IconPath = "Icons/mapicon_meteor.png";
        const string PinName = "$em_pin_meteor";

        Minimap _map;
        readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        readonly List<Vector3> _sites = new List<Vector3>();
        bool _changed;

        internal static void Show(List<Vector3> sites)
        {
            // Before the pin component exists the sites are dropped, and the server sends them
            // again on the next join.
            if (s_instance == null) return;
            s_instance._sites.Clear();
            s_instance._sites.AddRange(sites);
            s_instance._changed = true;
            Log.Debug("Map", $"meteor sites for this map: {sites.Count}");
        }

        void Awake() { s_instance = this; }

        void Update()
        {
            Minimap map = Minimap.instance;
            // A new map instance has none of the old pins, so the list is only forgotten here and
            // everything is rebuilt.
            if (map != _map) { _map = map; _pins.Clear(); _changed = true; }
            // Pins cannot be added until the map has been generated, so the change waits until
            // then.
            if (!_changed || map == null || !map.m_hasGenerated) return;
            _changed = false;

            // Every pin is removed and made again, so sites that are gone disappear from the map.
            foreach (var pin in _pins) map.RemovePin(pin);
            _pins.Clear();

            Sprite icon = AssetLoader.Sprite(IconPath);
            foreach (Vector3 world in _sites)
            {
                // not saved with the map: the server sends the sites again on every join
                Minimap.PinData pin = map.AddPin(world, Minimap.PinType.None, PinName, false, false);
                pin.m_icon = icon;
                _pins.Add(pin);
            }
        }
    }
}
