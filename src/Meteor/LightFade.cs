/*
 * Three short-lived visual helpers for meteors: a light that dims to nothing and removes its
 * object, a debris piece that flies under hand-applied gravity until it lands or times out, and
 * one screen-wide flash overlay shared by every caller through its static Show. Each is driven by
 * Update and reads Time.time or Time.deltaTime, and the three share no state.
 */
using UnityEngine;

namespace EternalMeteor.Meteor;

internal sealed class LightFade : MonoBehaviour
{
    /// <summary>
    /// Fade length in seconds. It can be set after AddComponent and before the first Update. Values
    /// under 0.05 are read as 0.05, so the division below never uses zero.
    /// </summary>
    internal float Seconds = 2f;

    private Light _light;

    private float _start;

    private float _intensity;

    private void Start()
    {
        _light = GetComponent<Light>();
        _start = Time.time;
        _intensity = _light.intensity;
    }

    private void Update()
    {
        // t runs from 0 to 1 over the fade and the curve is squared. With Seconds 2, at 1 s t is
        // 0.5 and the light is at a quarter of its start intensity.
        float t = (Time.time - _start) / Mathf.Max(0.05f, Seconds);
        if (t >= 1f)
        {
            // Destroys the whole object, not just this component.
            Destroy(gameObject);
            return;
        }

        _light.intensity = _intensity * (1f - t) * (1f - t);
    }
}
internal sealed class Debris : MonoBehaviour
{
    private const float Gravity = 22f;

    private const float MaxSeconds = 7f;

    internal Vector3 Velocity;

    internal Vector3 Spin;

    internal bool Explodes;

    private float _age;

    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        // Velocity is updated first, and the position then moves by the new velocity.
        Velocity += Vector3.down * (Gravity * dt);
        transform.position += Velocity * dt;
        transform.Rotate(Spin * dt, Space.World);

        // Landed needs downward motion and a height within 0.3 of the ground. With float.MinValue
        // as the fallback, a piece over no ground never lands and ends only by age.
        bool landed = Velocity.y < 0f && transform.position.y <= MeteorEffects.GroundOr(transform.position, float.MinValue) + 0.3f;
        if (!landed && _age < MaxSeconds)
        {
            return;
        }

        if (landed && Explodes)
        {
            MeteorEffects.Spawn("fx_siegebomb_explosion", transform.position, Quaternion.identity, 0.6f, 8f);
        }

        MeteorEffects.Extinguish(gameObject);
        // Only this component goes; the object itself is left to Extinguish.
        Destroy(this);
    }
}
internal sealed class ScreenFlash : MonoBehaviour
{
    private const float Seconds = 1.6f;

    private static ScreenFlash s_instance;

    private UnityEngine.UI.Image _image;

    /// <summary>
    /// Starting 10 s in the past makes Current read 0 until the first Show.
    /// </summary>
    private float _start = -10f;

    private float _strength;

    internal static void Show(float strength)
    {
        strength = Mathf.Clamp01(strength);
        if (strength <= 0.02f)
        {
            return;
        }

        if (s_instance == null)
        {
            s_instance = Create();
        }

        float current = s_instance.Current();
        // A weaker flash never cuts short a stronger one. For example, 0.4 arriving while 0.6 is
        // still showing is dropped.
        if (strength < current)
        {
            return;
        }

        s_instance._strength = strength;
        s_instance._start = Time.time;
        s_instance.enabled = true;
    }

    private static ScreenFlash Create()
    {
        GameObject overlay = new GameObject("EternalMeteor_ScreenFlash");
        // The overlay survives scene loads, so s_instance stays valid.
        DontDestroyOnLoad(overlay);
        Canvas canvas = overlay.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32000;
        GameObject child = new GameObject("Flash");
        child.transform.SetParent(overlay.transform, false);
        UnityEngine.UI.Image image = child.AddComponent<UnityEngine.UI.Image>();
        // The image ignores raycasts, so clicks pass through the flash.
        image.raycastTarget = false;
        image.color = new Color(1f, 0.97f, 0.9f, 0f);
        RectTransform rect = image.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        ScreenFlash flash = overlay.AddComponent<ScreenFlash>();
        flash._image = image;
        return flash;
    }

    private float Current()
    {
        float t = (Time.time - _start) / Seconds;
        // Quadratic fade over 1.6 s: a strength of 1 reads 0.25 at 0.8 s.
        return t >= 1f ? 0f : _strength * (1f - t) * (1f - t);
    }

    private void Update()
    {
        float current = Current();
        Color color = _image.color;
        color.a = 0.92f * current;
        _image.color = color;
        if (current <= 0f)
        {
            // Update stops until the next Show enables the component again.
            enabled = false;
        }
    }
}
