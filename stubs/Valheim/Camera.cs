// A plain stand-in for Valheim's game camera with its shake, the shield dome image effect and the
// shield parts around it (ShieldGenerator, ShieldDomeParticleColor), the effect camera shaker and the
// audio manager: nothing is drawn or heard; each keeps the values it is given.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>The player's camera: it follows the local player and feels shakes.</summary>
public class GameCamera : MonoBehaviour
{
    private static readonly Vector3 Behind = new Vector3(0f, 2.5f, -4f);

    private static GameCamera s_instance;

    private float _peakShake;

    public static GameCamera instance => s_instance;

    /// <summary>The strongest shake felt since the camera was made.</summary>
    internal float PeakShake => _peakShake;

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

    /// <summary>A shake at a point: felt within the range, weaker with distance, the strongest one kept.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range || range <= 0f)
        {
            return;
        }

        float felt = strength * (1f - Mathf.Max(1f, distance) / range);
        _peakShake = Mathf.Max(_peakShake, felt);
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        Transform target = player.transform;
        transform.position = target.position + target.rotation * Behind;
        transform.rotation = Quaternion.LookRotation(target.position + Vector3.up * 1.5f - transform.position);
    }
}

/// <summary>Draws the shield domes registered with it (here: keeps them).</summary>
public class ShieldDomeImageEffect : MonoBehaviour
{
    /// <summary>The domes' colour over their fuel, 0 (empty) to 1 (full).</summary>
    public static Gradient s_staticGradient;

    private readonly Dictionary<ShieldGenerator, Dome> _shields = new Dictionary<ShieldGenerator, Dome>();

    /// <summary>One registered dome.</summary>
    internal sealed class Dome
    {
        internal Vector3 Position;
        internal float Radius;
        internal float FuelFactor;
        internal float LastHitTime;
    }

    /// <summary>The domes drawn now, by their generator.</summary>
    internal IReadOnlyDictionary<ShieldGenerator, Dome> Shields => _shields;

    private void Awake()
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.9f, 0.25f, 0.2f), 0f),
                new GradientColorKey(new Color(0.45f, 0.55f, 1f), 0.5f),
                new GradientColorKey(new Color(0.3f, 0.85f, 1f), 1f),
            },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        s_staticGradient = gradient;
    }

    public void SetShieldData(ShieldGenerator shield, Vector3 position, float radius, float fuelFactor, float lastHitTime)
    {
        if (shield is null)
        {
            return;
        }

        _shields[shield] = new Dome { Position = position, Radius = radius, FuelFactor = fuelFactor, LastHitTime = lastHitTime };
    }

    public void RemoveShield(ShieldGenerator shield)
    {
        if (!(shield is null))
        {
            _shields.Remove(shield);
        }
    }
}

/// <summary>The shield generator piece; here it only serves as the key a dome is drawn under.</summary>
public class ShieldGenerator : MonoBehaviour
{
}

/// <summary>Colours its particle systems with the dome's colour while it runs.</summary>
public class ShieldDomeParticleColor : MonoBehaviour
{
    public ParticleSystem[] m_particleSystems = new ParticleSystem[0];

    private void Update()
    {
        if (ShieldDomeImageEffect.s_staticGradient == null || m_particleSystems == null)
        {
            return;
        }

        Color colour = ShieldDomeImageEffect.s_staticGradient.Evaluate(1f);
        foreach (ParticleSystem system in m_particleSystems)
        {
            if (system != null)
            {
                ParticleSystem.MainModule main = system.main;
                colour.a = main.startColor.color.a;
                main.startColor = colour;
            }
        }
    }
}

/// <summary>Shakes the camera once it starts (after its delay), from where it is.</summary>
public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;
    public float m_delay;
    public bool m_continous;

    private void Start()
    {
        if (m_delay > 0f)
        {
            Invoke(nameof(Shake), m_delay);
        }
        else
        {
            Shake();
        }
    }

    private void Shake()
    {
        if (GameCamera.instance != null)
        {
            GameCamera.instance.AddShake(transform.position, m_range, m_strength, m_continous);
        }
    }
}

/// <summary>The game's audio manager: here only the mixer groups sounds are routed to.</summary>
public class AudioMan : MonoBehaviour
{
    private static AudioMan s_instance;

    public static AudioMan instance => s_instance;

    public AudioMixerGroup m_ambientMixer;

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
}
