/*
 * Runs on each protection stone instance. Awake separates the placement ghost, which has no valid
 * ZNetView, from a built stone. A built stone registers the toggle RPC, starts a half-second poll
 * and joins the static Active list that DomeVisual reads. Using the stone sends the RPC, and only
 * the owner flips the ZDO flag; each instance's WatchDome picks up the change on its next poll and
 * asks DomeVisual to redraw. Hovering shows the range circle, which hides again half a second
 * after hovering stops.
 */
using System.Collections.Generic;
using EternalMeteor.Logic;
using EternalMeteor.Meteor;
using UnityEngine;

namespace EternalMeteor.Protection
{
    /// <summary>
    /// The built protection stone: its crystal spins and bobs, its range shows while it is
    /// hovered, and using it toggles its dome. The dome state lives in the stone's ZDO and is
    /// changed by the owner; the drawn dome itself lives in DomeVisual.
    /// </summary>
    internal sealed class ProtectionStone : MonoBehaviour, Hoverable, Interactable
    {
        internal const string PrefabName = "piece_eternalmeteor";
        internal const string NameToken = "$piece_eternalmeteor";
        /// <summary>
        /// A stable hash of the piece's prefab name, so every machine computes the same value.
        /// </summary>
        internal static readonly int PrefabHash = PrefabName.GetStableHashCode();

        private const float SpinDegreesPerSecond = 40f;
        private const float BobHeight = 0.12f;
        private const string ToggleRpc = "EternalMeteor_ToggleDome";
        /// <summary>
        /// ZDO key for the dome flag that is shared across the network.
        /// </summary>
        private static readonly int DomeKey = "eternalmeteor_dome".GetStableHashCode();

        /// <summary>
        /// Holds only built stones with a valid view; each stone adds itself in Awake and removes
        /// itself in OnDestroy.
        /// </summary>
        internal static readonly List<ProtectionStone> Active = new List<ProtectionStone>();

        private ZNetView _nview;
        private CircleProjector _marker;
        private Transform _crystal;
        private Vector3 _crystalRest;
        private bool _domeSeen;

        /// <summary>
        /// Built fresh on each read from the current position and the configured radius.
        /// </summary>
        internal Dome Dome => new Dome(
            VectorConversions.ToVec3(transform.position),
            ConfigManager.ProtectionRadius.Value
        );

        internal bool DomeOn => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(DomeKey);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _marker = GetComponentInChildren<CircleProjector>(true);
            _crystal = transform.Find(ProtectionPiece.CrystalName);
            if (_crystal != null)
            {
                _crystalRest = _crystal.localPosition;
            }
            if (_marker != null)
            {
                _marker.m_radius = ConfigManager.ProtectionRadius.Value;
            }
            if (_nview == null || !_nview.IsValid())
            {
                // The placement ghost has no valid ZNetView: it keeps its marker showing and
                // registers nothing.
                return;
            }
            if (_marker != null)
            {
                _marker.gameObject.SetActive(false);
            }
            _nview.Register(ToggleRpc, (long sender) => RPC_ToggleDome(sender));
            // Primed with the current state so the first poll does not treat an existing dome as a
            // change and play the hum on load.
            _domeSeen = DomeOn;
            // Polled so every client notices a toggle made elsewhere.
            InvokeRepeating(nameof(WatchDome), 0.5f, 0.5f);
            Active.Add(this);
            DomeVisual.Refresh();
        }

        private void OnDestroy()
        {
            if (Active.Remove(this))
            {
                DomeVisual.Refresh();
            }
        }

        private void Update()
        {
            if (_crystal == null)
            {
                return;
            }
            // Adding the x position shifts each stone's phase so neighbouring crystals do not move
            // in step. The crystal spins at 40 degrees a second, a full turn every 9 seconds, and
            // bobs 0.12 up and down with a period of about 4.8 seconds.
            float time = Time.time + transform.position.x;
            _crystal.localRotation = Quaternion.Euler(0f, (time * SpinDegreesPerSecond) % 360f, 0f);
            _crystal.localPosition = _crystalRest + Vector3.up * (BobHeight * Mathf.Sin(time * 1.3f));
        }

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return string.Empty;
            }
            // The range shows while the stone is hovered.
            ShowMarker();
            // Rounded to a whole number for the hover text, so 12.6 shows as "13".
            string radius = ConfigManager.ProtectionRadius.Value.ToString("0");
            string action = DomeOn ? "$piece_eternalmeteor_hide" : "$piece_eternalmeteor_show";
            return Localization.instance.Localize(
                NameToken + "\n<color=#5FE8D8>$piece_eternalmeteor_hover</color>\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] " + action,
                radius);
        }

        public string GetHoverName()
        {
            return NameToken;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returning false while the key is held stops a held Use from toggling the dome over
            // and over.
            if (hold || _nview == null || !_nview.IsValid())
            {
                return false;
            }
            _nview.InvokeRPC(ToggleRpc);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void RPC_ToggleDome(long sender)
        {
            // Only the owner writes, so each toggle changes the ZDO exactly once.
            if (_nview.IsOwner())
            {
                _nview.GetZDO().Set(DomeKey, !DomeOn);
            }
        }

        // Refreshes the drawn dome when the toggle changes, and plays a hum when it switches on.
        private void WatchDome()
        {
            bool on = DomeOn;
            if (on == _domeSeen)
            {
                return;
            }
            _domeSeen = on;
            DomeVisual.Refresh();
            if (on && !EternalMeteorPlugin.IsHeadless)
            {
                MeteorEffects.PlayAt("Sounds/dome_hum.wav", transform.position + Vector3.up * 3f, 0.8f, 20f, 150f, 0f);
            }
        }

        private void ShowMarker()
        {
            if (_marker == null)
            {
                return;
            }
            _marker.m_radius = ConfigManager.ProtectionRadius.Value;
            _marker.gameObject.SetActive(true);
            // Hover text is asked for repeatedly while hovered, and each call pushes the pending
            // hide back; the circle disappears 0.5 seconds after the last call.
            CancelInvoke(nameof(HideMarker));
            Invoke(nameof(HideMarker), 0.5f);
        }

        private void HideMarker()
        {
            if (_marker != null)
            {
                _marker.gameObject.SetActive(false);
            }
        }
    }
}
