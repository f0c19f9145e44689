using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace EternalMeteor.Items
{
    internal static class StrangeAssets
    {
        /// <summary>A multiplier on the emission colour, so the slots read as glowing rather than dark; the texture's own colour survives it.</summary>
        private const float Glow = 1.6f;


        internal static Mesh Mesh(string file) => AssetLoader.Mesh("Strange/" + file);

        internal static Sprite Icon(string file) => EternalMeteorPlugin.IsHeadless ? null : AssetLoader.Sprite("Icons/" + file);

        /// <summary>Point-filtered like the blocky textures, bilinear for normal maps, which are also loaded as linear.</summary>
        internal static Texture2D Texture(string file, bool linear, bool normalMap) =>
            AssetLoader.Texture("Strange/" + file, linear, normalMap,
                normalMap ? FilterMode.Bilinear : FilterMode.Point);


        /// <summary>
        /// A copy of the original material with the atlas textures, made once per original and shared by every
        /// part of a piece.
        /// </summary>
        internal static Material Material(Material original)
        {
            if (original == null || EternalMeteorPlugin.IsHeadless) return original;
            // A cached copy that Unity has already destroyed compares as null and is made again.
            if (s_materials.TryGetValue(original, out Material shared) && shared != null) return shared;

            var material = new Material(original) { name = "EternalMeteor_Strange_" + original.name };
            var set = new List<string>();

            SetTexture(material, "_MainTex", Texture("atlas_albedo.png", linear: false, normalMap: false), set);
            // Shader keywords are switched on only when the texture really was set, so the shader
            // does not sample an empty slot.
            if (SetTexture(material, "_BumpMap", Texture("atlas_normal.png", linear: true, normalMap: true), set))
                material.EnableKeyword("_NORMALMAP");
            if (SetTexture(material, "_MetallicGlossMap", Texture("atlas_metallic.png", linear: true, normalMap: false), set))
                material.EnableKeyword("_METALLICGLOSSMAP");

            // the emission map under both names, for the shaders that use one or the other
            Texture2D emission = Texture("atlas_emission.png", linear: false, normalMap: false);
            SetTexture(material, "_EmissionMap", emission, set);
            SetTexture(material, "_EmissiveTex", emission, set);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Color.white * Glow);
                set.Add("_EmissionColor");
            }

            // White tint so the atlas colours show unchanged by the original's tint.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);

            Describe(original.shader);
            Log.Info("Strange", $"material from {original.name} ({original.shader.name}): " + string.Join(", ", set));
            // Keyed by the original, so every piece cloned from the same material shares one copy.
            s_materials[original] = material;
            return material;
        }


        internal static Material FirstMaterial(GameObject prefab)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (renderer.sharedMaterial != null) return renderer.sharedMaterial;
            return null;
        }


        /// <summary>A child of the given transform, on its layer, with its own mesh and material.</summary>
        internal static GameObject AddModel(Transform parent, string name, Mesh mesh, Material material)
        {
            var child = new GameObject(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
            return child;
        }


        /// <summary>
        /// The model the item lies on the ground as: every renderer the prefab already carries turned off, and
        /// the mesh shown instead, scaled back through the prefab's root scale. A mesh that is not there leaves
        /// the borrowed look alone.
        /// </summary>
        internal static void ReplaceGroundModel(GameObject prefab, Mesh mesh, Material material)
        {
            if (mesh == null)
            {
                Log.Warning("Strange", prefab.name + ": model missing, it keeps the look of the item it was cloned from");
                return;
            }

            // Includes inactive children, so a hidden renderer that is turned on later stays off.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            GameObject model = AddModel(prefab.transform, "EternalMeteor_Model", mesh, material);
            // Same zero floor as the plates: the model keeps its own size whatever the prefab root
            // is scaled to.
            float scale = Mathf.Max(0.001f, prefab.transform.localScale.x);
            model.transform.localScale = Vector3.one / scale;
        }


        private static bool SetTexture(Material material, string property, Texture2D texture, List<string> set)
        {
            // Reports whether the texture was set, so the caller can switch the matching keyword
            // on.
            if (texture == null || !material.HasProperty(property)) return false;
            material.SetTexture(property, texture);
            set.Add(property);
            return true;
        }


        private static void Describe(Shader shader)
        {
            // the texture properties of each shader, logged once
            if (shader == null || !s_describedShaders.Add(shader.name)) return;
            var names = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    names.Add(shader.GetPropertyName(i));
            Log.Info("Strange", $"shader {shader.name} takes " + string.Join(", ", names));
        }


        private static readonly Dictionary<Material, Material> s_materials = new Dictionary<Material, Material>();
        private static readonly HashSet<string> s_describedShaders = new HashSet<string>();
    }
}
