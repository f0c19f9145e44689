/*
 * Draws a bow string as a line between two fixed points on the bow model. While the holder's
 * animator bool is true, the string bends through the right hand and the lightning object is
 * shown. Add attaches the component and the line and styles the line. Its material copies the
 * lightning's particle material, with a sprite material as the fallback. Find runs once, on the
 * first LateUpdate that has a line and a model, and caches the animator, parameter hash and hand.
 * When any of these is missing, the string stays straight.
 */
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Items;

/// <summary>The line from one arm of the bow model to the other, drawn taut when nothing is drawn and through the hand when something is.</summary>
internal sealed class BowString : MonoBehaviour
{
    /// <summary>The arm end, in bow-local space.</summary>
    private static readonly Vector3 UpperTip = new(0f, 0.725f, 0.158f);

    /// <summary>
    /// The mirror of UpperTip below the grip.
    /// </summary>
    private static readonly Vector3 LowerTip = new(0f, -0.725f, 0.158f);

    private static readonly Color StringColour = new(1f, 0.16f, 0.08f, 1f);

    public Transform? m_model;
    public GameObject? m_lightning;

    /// <summary>The holder's animator bool the string is drawn through; without it the string stays straight.</summary>
    public string? m_drawState;

    private LineRenderer? _line;
    private Animator? _animator;
    private Transform? _hand;
    private int _drawHash;
    private bool _searched;

    internal static void Add(GameObject attach, Transform model, GameObject? lightning, string? drawState)
    {
        BowString bowString = attach.AddComponent<BowString>();
        bowString.m_model = model;
        bowString.m_lightning = lightning;
        bowString.m_drawState = drawState;

        LineRenderer line = attach.AddComponent<LineRenderer>();
        // World space is needed because the points come from TransformPoint and the hand's world
        // position.
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.widthMultiplier = 0.008f;
        line.numCapVertices = 0;
        line.textureMode = LineTextureMode.Stretch;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.startColor = StringColour;
        line.endColor = StringColour;
        // No material is set without a renderer, since there is nothing to draw.
        if (!EternalMeteorPlugin.IsHeadless)
        {
            line.sharedMaterial = StringMaterial(lightning);
        }
    }

    /// <summary>
    /// A copy of the lightning's own trail or particle material, or a plain sprite material when that is gone.
    /// </summary>
    private static Material? StringMaterial(GameObject? lightning)
    {
        ParticleSystemRenderer? renderer = lightning != null ? lightning.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
        Material? source = renderer != null ? renderer.trailMaterial != null ? renderer.trailMaterial : renderer.sharedMaterial : null;
        if (source != null)
        {
            // Copied, so renaming it leaves the lightning's own material untouched.
            Material copy = new(source) { name = "EternalMeteor_BowString" };
            return copy;
        }
        Shader? shader = Shader.Find("Sprites/Default");
        Log.Info("Strange", "bow string drawn with a plain material: the lightning's was not found");
        if (shader == null)
        {
            return null;
        }
        Material fallback = new(shader) { name = "EternalMeteor_BowString" };
        return fallback;
    }

    private void Awake()
    {
        _line = GetComponent<LineRenderer>();
    }

    private void LateUpdate()
    {
        if (_line == null || m_model == null)
        {
            return;
        }
        if (!_searched)
        {
            Find();
        }

        Vector3 upper = m_model.TransformPoint(UpperTip);
        Vector3 lower = m_model.TransformPoint(LowerTip);
        // A non-null _hand implies an animator, because Find sets the hand only after finding the
        // animator and a matching bool.
        bool drawn = _hand != null && _drawHash != 0 && _animator!.GetBool(_drawHash);
        if (drawn)
        {
            _line.positionCount = 3;
            _line.SetPosition(0, upper);
            _line.SetPosition(1, _hand!.position);
            _line.SetPosition(2, lower);
        }
        else
        {
            _line.positionCount = 2;
            _line.SetPosition(0, upper);
            _line.SetPosition(1, lower);
        }
        // Comparing activeSelf first avoids calling SetActive every frame.
        if (m_lightning != null && m_lightning.activeSelf != drawn)
        {
            m_lightning.SetActive(drawn);
        }
    }

    /// <summary>The holder's animator and hand, looked up once rather than per frame.</summary>
    private void Find()
    {
        // Set first, so a failed search is not repeated every frame.
        _searched = true;
        _animator = GetComponentInParent<Animator>();
        if (_animator == null || string.IsNullOrEmpty(m_drawState))
        {
            return;
        }
        int wanted = Animator.StringToHash(m_drawState!);
        foreach (AnimatorControllerParameter parameter in _animator.parameters)
        {
            // Only a Bool parameter counts, since the hash is later read with GetBool.
            if (parameter.nameHash == wanted && parameter.type == AnimatorControllerParameterType.Bool)
            {
                _drawHash = wanted;
            }
        }
        if (_drawHash == 0)
        {
            Log.Warning("Strange", $"the holder's animator has no {m_drawState}: the bow string stays straight");
            return;
        }
        // Prefers the middle-finger bone and falls back to the hand bone. If neither exists, _hand
        // stays null and the string stays straight.
        _hand = Utils.FindChild(_animator.transform, "RightHandMiddle1", Utils.IterativeSearchType.DepthFirst)
            ?? Utils.FindChild(_animator.transform, "RightHand", Utils.IterativeSearchType.DepthFirst);
    }
}
