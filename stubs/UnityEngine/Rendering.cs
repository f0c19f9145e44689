// Plain stand-ins for Unity's renderers, materials, shaders, lights, canvas, animator and UI image: nothing
// is drawn; each only holds the values set on it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();

        private readonly List<KeyValuePair<string, ShaderPropertyType>> _properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        /// <summary>A shader the game ships, findable by name from then on.</summary>
        internal Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            foreach ((string Name, ShaderPropertyType Type) property in properties)
            {
                _properties.Add(new KeyValuePair<string, ShaderPropertyType>(property.Name, property.Type));
            }

            s_loaded[name] = this;
        }

        static Shader()
        {
            new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
                ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
                ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture));
            new Shader("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
        }

        public static Shader Find(string name)
        {
            // Only the two shaders built in the static constructor and any made through the
            // internal constructor are found here; Unity finds any shader included in the build.
            return s_loaded.TryGetValue(name, out Shader shader) ? shader : null;
        }

        public int GetPropertyCount() => _properties.Count;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Value;

        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].Key;

        internal bool Has(string property) => _properties.Exists(entry => entry.Key == property);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> value in source._values)
            {
                _values[value.Key] = value.Value;
            }

            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => shader != null && shader.Has(name);

        public void SetColor(string name, Color value) => _values[name] = value;

        public void SetTexture(string name, Texture value) => _values[name] = value;

        public void SetFloat(string name, float value) => _values[name] = value;

        /// <summary>
        /// A value never set gives 0 in this stub, where Unity gives the value the material took
        /// from its shader's default for that property.
        /// </summary>
        public float GetFloat(string name) => _values.TryGetValue(name, out object value) && value is float number ? number : 0f;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Renderer : Component
    {
        private Material[] _sharedMaterials = new Material[0];

        private bool _instanced;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set => _sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set => _sharedMaterials = new[] { value };
        }

        /// <summary>This renderer's own copies of its materials, made on first use, as Unity's are.</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    _sharedMaterials = Array.ConvertAll(_sharedMaterials, shared => shared == null ? null : new Material(shared) { name = shared.name + " (Instance)" });
                }

                return sharedMaterials;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;

        public float widthMultiplier { get; set; } = 1f;

        public int numCapVertices { get; set; }

        public LineTextureMode textureMode { get; set; }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public LightShadows shadows { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    [Serializable]
    public sealed class AnimatorControllerParameter
    {
        public string name;

        public AnimatorControllerParameterType type;

        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Holds its controller's parameters and their values; no animation runs.</summary>
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        /// <summary>A stable hash of the name (FNV-1a), the same in every run.</summary>
        public static int StringToHash(string name)
        {
            // These hashes differ from the ones Unity's StringToHash gives for the same names, so
            // they only match other hashes made by this stub.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }

                return (int)hash;
            }
        }

        public bool GetBool(int id) => _bools.TryGetValue(id, out bool value) && value;

        public bool GetBool(string name) => GetBool(StringToHash(name));

        /// <summary>
        /// Any id is stored and read back here whether or not parameters lists it; Unity's Animator
        /// only acts on parameters its controller defines.
        /// </summary>
        public void SetBool(int id, bool value) => _bools[id] = value;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public bool raycastTarget { get; set; } = true;

        public Color color { get; set; } = Color.white;

        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }
}
