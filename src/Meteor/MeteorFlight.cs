using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    // One meteor as one peer sees it, driven by the shared clock along the trajectory carried by the event.
    internal sealed class MeteorFlight : MonoBehaviour
    {
        const float VisualRange = 2500f;   // the show is only worth the cost this close
        const float WarningRange = 400f;
        const float RingRange = 600f;
        const float ShakeRange = 700f;
        const float RumbleRange = 1600f;
        const float BodyScale = 4.5f;
        const float FragmentScale = 2.2f;
        const float BoomLead = 3f;         // plays this long before the burst
        const float Linger = 12f;          // stays on the impact site for this long after landing

        MeteorEvent _meteor;
        Trajectory _path;
        Vector3 _impact;
        bool _visuals;
        bool _started;      // the show starts on the first drawn frame
        bool _boomed, _burst, _landed;

        GameObject _body;       // the falling mass
        GameObject _fragment;   // the piece that comes down after the shield held
        GameObject _ring;       // the ring around the impact site
        AudioSource _rumble, _roar;

        // Started on every peer when a meteor is announced; the trajectory is restored from the event's data.
        internal static void Begin(MeteorEvent meteor)
        {
            new GameObject("EternalMeteor_Meteor" + meteor.Id).AddComponent<MeteorFlight>().Init(meteor);
        }

        void Init(MeteorEvent meteor)
        {
            _meteor = meteor;
            _impact = meteor.Landing;
            _impact.y = MeteorEffects.GroundOr(meteor.Landing, meteor.Landing.y);

            // after a deflection the flight ends over the heads of the players whose shields held it
            Vector3 target = meteor.Deflected ? meteor.Target : _impact;
            Vector3 burst = meteor.Deflected ? meteor.Burst : _impact;
            _path = Trajectory.Restore(meteor.Start.ToVec3(), target.ToVec3(), burst.ToVec3(), _impact.ToVec3(),
                meteor.FallSeconds, meteor.BurstSeconds, meteor.LandingSeconds, meteor.Deflected);

            _visuals = !EternalMeteorPlugin.IsHeadless && Vector3.Distance(MeteorEffects.Listener(), _impact) < VisualRange;
            Log.Debug("Meteor", $"meteor {meteor.Id} received (aimed near peer {meteor.Anchor}), drawn here: {_visuals}");
        }

        void Update()
        {
            // Without the network or the event there is no clock to follow, so the object removes
            // itself rather than waiting.
            if (ZNet.instance == null || _meteor == null) { Destroy(gameObject); return; }
            // Every peer measures from the same launch time on the shared clock, so all players
            // see the same stage of the flight; t is negative before launch.
            float t = (float)(ZNet.instance.GetTimeSeconds() - _meteor.LaunchTime);
            try
            {
                // Drawing stops at landing, and a peer outside the visual range only runs the
                // burst and landing steps below.
                if (_visuals && t >= 0f && t < _meteor.LandingSeconds) Draw(t);
                // The burst flag is set on every peer, drawn or not, so the dome hit can fire at
                // most once; only a deflected meteor has a dome hit to show.
                if (!_burst && t >= _meteor.BurstSeconds) { _burst = true; if (_meteor.Deflected && _visuals) OnDomeHit(t); }
                // A late peer whose first frame is already past landing still lands once here, so
                // the strike runs on every peer.
                if (!_landed && t >= _meteor.LandingSeconds) { _landed = true; OnLanding(t); }
            }
            catch (System.Exception e) { Log.ErrorOnce("Effects", "MeteorFlight.Update", e); _visuals = false; }

            // With Linger at 12, a meteor landing at 40 seconds is removed at 52, giving the
            // impact effects time to play out.
            if (_landed && t >= _meteor.LandingSeconds + Linger) Destroy(gameObject);
        }

        void OnDestroy()
        {
            MeteorEffects.Extinguish(_body);
            MeteorEffects.Extinguish(_fragment);
            if (_ring != null) Destroy(_ring);
        }

        void Draw(float t)
        {
            // Building the body and sounds on the first drawn frame means a peer that never draws
            // never pays for them.
            if (!_started) { _started = true; StartShow(); }
            Vector3 listener = MeteorEffects.Listener();
            float dist = Vector3.Distance(listener, _impact);
            // Rings pulse by the shared time, so every peer sees them in step.
            if (_ring != null) MeteorEffects.PulseRings(t);

            if (t < _meteor.BurstSeconds)
            {
                Vector3 head = _path.DiveAt(t).ToVector3();
                // The look-ahead point is clamped to the burst time so the body never aims past
                // the end of the dive.
                Vector3 ahead = _path.DiveAt(Mathf.Min(t + 0.05f, _meteor.BurstSeconds)).ToVector3();
                MoveTo(_body, head, ahead);

                // k runs from 0 at launch to 1 at the burst; squared for the shake, so halfway in
                // the shake is a quarter of its peak.
                float k = Mathf.Clamp01(t / _meteor.BurstSeconds);
                // With RumbleRange at 1600, a listener 800 away hears at most half of the volume;
                // at 1600 or beyond, nothing.
                if (_rumble != null) _rumble.volume = ConfigManager.Volume.Value * Mathf.SmoothStep(0f, 1f, k) * Mathf.Clamp01(1f - dist / RumbleRange);
                if (ConfigManager.CameraShake.Value && GameCamera.instance != null && dist < ShakeRange)
                    GameCamera.instance.AddShake(_impact, ShakeRange, 0.55f * k * k, true);

                // With BoomLead at 3, a burst at 20 seconds plays the boom from 17 seconds; the
                // flag keeps it to one play.
                if (!_boomed && t >= _meteor.BurstSeconds - BoomLead)
                {
                    _boomed = true;
                    // Loudness comes from the distance to the mass, not to the impact, so the boom
                    // follows the meteor overhead.
                    float boom = Mathf.Clamp01(1f - Vector3.Distance(listener, head) / RumbleRange);
                    if (boom > 0f) PlayFlat("Sounds/sonic_boom.wav", boom);
                }
            }
            else if (_fragment != null)
            {
                // After the burst only the fragment of a deflected meteor moves; an undeflected
                // body is held until landing.
                Vector3 head = _path.BounceAt(t).ToVector3();
                Vector3 ahead = _path.BounceAt(Mathf.Min(t + 0.05f, _meteor.LandingSeconds)).ToVector3();
                MoveTo(_fragment, head, ahead);
            }
        }

        // The first frame: the body, the roar, the rumble, the ring and the warnings.
        void StartShow()
        {
            // The body is built at the start point, and Draw moves it onto the path from the next
            // frame on.
            _body = MeteorEffects.MeteorBody(_meteor.Start, BodyScale, true);

            AudioClip roar = AssetLoader.Clip("Sounds/roar.wav");
            if (roar != null)
            {
                _roar = MeteorEffects.Source(_body, roar, true);
                _roar.spatialBlend = 1f;
                _roar.rolloffMode = AudioRolloffMode.Linear;
                // Full loudness within 60 units, falling off linearly to silence at 900.
                _roar.minDistance = 60f;
                _roar.maxDistance = 900f;
                // Doppler is off, since the fast dive would bend the pitch of the roar.
                _roar.dopplerLevel = 0f;
                _roar.volume = ConfigManager.Volume.Value;
                _roar.Play();
            }
            AudioClip rumble = AssetLoader.Clip("Sounds/rumble.wav");
            if (rumble != null)
            {
                _rumble = MeteorEffects.Source(gameObject, rumble, true);
                _rumble.spatialBlend = 0f;     // not placed: it is around you
                _rumble.volume = 0f;           // Draw() raises it while the mass is in the air
                _rumble.Play();
            }

            Player p = Player.m_localPlayer;
            // Without a local player there is no one to warn or to draw the ring for.
            if (p == null) return;
            float dist = FlatDistance(p.transform.position, _impact);
            // Distance is measured flat, so height above the site does not move a player outside
            // the ring or the warnings.
            if (dist < RingRange) _ring = MeteorEffects.Ring(_impact, _meteor.Radius);

            var domes = MeteorStrike.Domes(_meteor);
            // The shield message takes the place of the impact warnings for players under a dome
            // that holds the meteor.
            if (_meteor.Deflected && Domes.Covers(domes, p.transform.position.ToVec3())) Message("$em_warning_shielded");
            else if (dist < WarningRange)
                Message(dist <= _meteor.Radius ? "$em_warning_inside" : "$em_warning");
        }

        // The dome stopped the mass before it reached the ground: the burst where it hit, the dome's
        // flash, and a fragment that still comes down.
        void OnDomeHit(float t)
        {
            MeteorEffects.DomeHit(_meteor.Burst, _meteor.DomeCentre);
            EternalMeteor.Protection.DomeVisual.Flash(_meteor.DomeCentre, _meteor.DomeRadius, 7f);
            MeteorEffects.Extinguish(_body);
            _body = null;
            if (_roar != null) _roar.Stop();
            // The rumble is halved rather than stopped, as the fragment still comes down.
            if (_rumble != null) _rumble.volume *= 0.5f;

            // A burst that is already at or past landing gets no fragment, since there is no fall
            // left to show.
            if (t < _meteor.LandingSeconds) _fragment = MeteorEffects.MeteorBody(_meteor.Burst, FragmentScale, false);

            Player p = Player.m_localPlayer;
            // Only players inside the dome that held are told it held.
            if (p != null && FlatDistance(p.transform.position, _meteor.DomeCentre) < _meteor.DomeRadius)
                Message("$em_shield_held");
        }

        void OnLanding(float t)
        {
            // run on the plugin, so it outlives this object
            EternalMeteorPlugin.Instance.StartCoroutine(MeteorStrike.Run(_meteor, MeteorStrike.Domes(_meteor)));

            if (_rumble != null) _rumble.Stop();
            if (_roar != null) _roar.Stop();
            MeteorEffects.Extinguish(_body);
            MeteorEffects.Extinguish(_fragment);
            _body = null; _fragment = null;
            if (_ring != null) { Destroy(_ring); _ring = null; }

            // A peer arriving more than 2 seconds after landing skips the impact effects, which
            // would already be over.
            if (_visuals && t < _meteor.LandingSeconds + 2f)
            {
                // The ground height is taken again at landing, using the earlier height if none is
                // found.
                _impact.y = MeteorEffects.GroundOr(_meteor.Landing, _impact.y);
                MeteorEffects.Impact(_impact, _meteor.Radius, _meteor.Seed);
            }
        }

        static void MoveTo(GameObject body, Vector3 position, Vector3 ahead)
        {
            if (body == null) return;
            body.transform.position = position;
            Vector3 dir = ahead - position;
            // Below a length of 0.01 there is no usable direction, so the rotation is kept as it
            // is.
            if (dir.sqrMagnitude > 0.0001f) body.transform.rotation = Quaternion.LookRotation(dir.normalized);
        }

        void PlayFlat(string clipPath, float loudness)
        {
            AudioClip clip = AssetLoader.Clip(clipPath);
            if (clip == null) return;
            AudioSource src = MeteorEffects.Source(gameObject, clip, false);
            src.spatialBlend = 0f;   // 2D, so the boom is the same strength wherever you stand
            src.volume = ConfigManager.Volume.Value * loudness;
            src.Play();
        }

        static void Message(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }
    }
}
