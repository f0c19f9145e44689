using System;
using System.Collections.Generic;
using EternalMeteor.Meteor;
using UnityEngine;

namespace EternalMeteor.Protection
{
    /// <summary>
    /// Draws domes through the game's ShieldDomeImageEffect. Each dome is registered under a
    /// ShieldGenerator key; keys are created under an inactive, persistent object so their own
    /// Awake never runs, and are reused once their dome is hidden. Short flashes expire on their
    /// own; permanent domes follow the active protection stones and the config.
    /// </summary>
    internal sealed class DomeVisual : MonoBehaviour
    {
        private const float FullColour = 1f;
        /// <summary>
        /// A hit time far in the past, so a dome shown only through the config has no fresh hit
        /// ripple.
        /// </summary>
        private const float NeverHit = -1000f;

        private static DomeVisual s_instance;

        private readonly List<Shown> _flashes = new List<Shown>();
        private readonly Dictionary<ProtectionStone, Shown> _permanent = new Dictionary<ProtectionStone, Shown>();
        private readonly Stack<ShieldGenerator> _freeKeys = new Stack<ShieldGenerator>();

        private GameObject _keyRoot;
        private ShieldDomeImageEffect _effect;
        private float _nextSearch;
        private bool _dirty = true;

        internal static void Flash(Vector3 centre, float radius, float seconds)
        {
            if (s_instance != null)
            {
                s_instance.AddFlash(centre, radius, seconds);
            }
        }

        internal static void Refresh()
        {
            if (s_instance != null)
            {
                s_instance._dirty = true;
            }
        }

        private void Awake()
        {
            s_instance = this;
            // Handlers only mark the state dirty; the resync happens in the next Update once the
            // effect exists.
            ConfigManager.AlwaysShowDome.SettingChanged += (sender, args) => { _dirty = true; };
            ConfigManager.ProtectionRadius.SettingChanged += (sender, args) => { _dirty = true; };
        }

        private void Update()
        {
            if (!FindEffect())
            {
                return;
            }
            float now = Time.time;
            // Walked backwards so RemoveAt does not shift entries still to be checked.
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                if (now >= _flashes[i].Until)
                {
                    Hide(_flashes[i]);
                    _flashes.RemoveAt(i);
                }
            }
            if (_dirty)
            {
                _dirty = false;
                SyncPermanent();
            }
        }

        private void AddFlash(Vector3 centre, float radius, float seconds)
        {
            if (!FindEffect())
            {
                return;
            }
            float now = Time.time;
            // A strike into an existing dome refreshes the dome it hit instead of stacking a flash
            // on top of it.
            foreach (Shown existing in _permanent.Values)
            {
                // Within one metre (squared distance under 1) counts as the same centre.
                if ((existing.Centre - centre).sqrMagnitude < 1f)
                {
                    existing.HitTime = now;
                    Show(existing);
                    return;
                }
            }
            Shown flash = new Shown { Key = TakeKey(), Centre = centre, Radius = radius, HitTime = now, Until = now + seconds };
            _flashes.Add(flash);
            Show(flash);
        }

        private void SyncPermanent()
        {
            bool always = ConfigManager.AlwaysShowDome.Value;
            // Collected first because a Dictionary cannot be changed while it is enumerated.
            List<ProtectionStone> gone = new List<ProtectionStone>();
            foreach (KeyValuePair<ProtectionStone, Shown> pair in _permanent)
            {
                // A destroyed stone compares equal to null through Unity's overload, yet still
                // works as a key here.
                if (pair.Key == null || !ProtectionStone.Active.Contains(pair.Key) || (!always && !pair.Key.DomeOn))
                {
                    gone.Add(pair.Key);
                }
            }
            foreach (ProtectionStone stone in gone)
            {
                Hide(_permanent[stone]);
                _permanent.Remove(stone);
            }
            foreach (ProtectionStone stone in ProtectionStone.Active)
            {
                if (stone == null || (!always && !stone.DomeOn))
                {
                    continue;
                }
                if (!_permanent.TryGetValue(stone, out Shown shown))
                {
                    // A stone switched on gets a hit ripple now; one shown only because of
                    // AlwaysShowDome gets none.
                    shown = new Shown { Key = TakeKey(), HitTime = stone.DomeOn ? Time.time : NeverHit };
                    _permanent[stone] = shown;
                }
                // Centre and radius are rewritten every sync, so a moved stone or a new radius
                // follows.
                shown.Centre = stone.transform.position;
                shown.Radius = ConfigManager.ProtectionRadius.Value;
                Show(shown);
            }
        }

        private void Show(Shown dome)
        {
            // Show requires a found effect: every caller passes FindEffect first.
            _effect.SetShieldData(dome.Key, dome.Centre, dome.Radius, FullColour, dome.HitTime);
        }

        private void Hide(Shown dome)
        {
            if (_effect != null)
            {
                _effect.RemoveShield(dome.Key);
            }
            // The key is returned to the pool even without an effect, so it is reused rather than
            // leaked.
            _freeKeys.Push(dome.Key);
        }

        // Searched again after a scene reload: the camera and its effect may have been replaced,
        // while the keys live under a persistent object.
        private bool FindEffect()
        {
            if (_effect != null)
            {
                return true;
            }
            if (_flashes.Count > 0 || _permanent.Count > 0)
            {
                // Domes tracked without an effect mean the previous camera died, and its
                // registrations with it.
                foreach (Shown shown in _flashes)
                {
                    // Keys stay valid because they live under the persistent root; only their
                    // registrations are lost.
                    _freeKeys.Push(shown.Key);
                }
                foreach (Shown shown in _permanent.Values)
                {
                    _freeKeys.Push(shown.Key);
                }
                _flashes.Clear();
                _permanent.Clear();
                // Forces the permanent domes to be rebuilt on the new effect once it is found.
                _dirty = true;
            }
            // Searches at most once every two seconds while nothing is found.
            if (GameCamera.instance == null || Time.time < _nextSearch)
            {
                return false;
            }
            _nextSearch = Time.time + 2f;
            _effect = FindFirstObjectByType<ShieldDomeImageEffect>();
            if (_effect == null)
            {
                // Reported once per session, however often the search fails.
                Log.ErrorOnce(Log.Shield, "DomeVisual", new InvalidOperationException("the game's shield dome effect was not found: domes stay invisible"));
            }
            return _effect != null;
        }

        private ShieldGenerator TakeKey()
        {
            if (_freeKeys.Count > 0)
            {
                return _freeKeys.Pop();
            }
            if (_keyRoot == null)
            {
                // Inactive while keys are added as its children so instantiation never runs Awake;
                // persistent because the mod survives changing worlds.
                _keyRoot = new GameObject("EternalMeteor_DomeKeys");
                _keyRoot.SetActive(false);
                DontDestroyOnLoad(_keyRoot);
            }
            GameObject key = new GameObject("DomeKey");
            key.transform.SetParent(_keyRoot.transform, false);
            // A ShieldGenerator serves purely as a dictionary key for the effect; its own logic
            // never runs.
            return key.AddComponent<ShieldGenerator>();
        }

        private sealed class Shown
        {
            internal ShieldGenerator Key;
            internal Vector3 Centre;
            internal float Radius;
            internal float HitTime;
            internal float Until;
        }
    }
}
