/*
 * Builds the protection stone piece from the game's guard stone once vanilla prefabs are
 * available. The guard stone is cloned into a custom hammer piece, its ward parts are removed, its
 * glow is tinted, the monolith and floating crystal models are swapped in with materials built
 * from the mod's textures, and ProtectionStone is added. The recipe comes from three config
 * amounts and is rebuilt after pieces are registered and again whenever an amount changes. A
 * radius change updates the prefab's range circle and asks DomeVisual to redraw. On a server
 * without graphics the icon and materials are skipped, but meshes, the collider and the crystal
 * light are still set up.
 */
using System.Collections.Generic;
using EternalMeteor.Meteor;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace EternalMeteor.Protection
{
    internal static class ProtectionPiece
    {
        /// <summary>
        /// ReplaceModel gives the crystal child this name, and ProtectionStone.Awake finds it by
        /// the same constant to animate it.
        /// </summary>
        internal const string CrystalName = "crystal";
        private const string BasePrefab = "guard_stone";
        private const string DescriptionToken = "$piece_eternalmeteor_description";
        private const string CategoryName = "EternalMeteor";
        /// <summary>
        /// Local height above the piece origin where the crystal rests; ProtectionStone's bob moves
        /// up and down around this point.
        /// </summary>
        private const float CrystalHeight = 3.16f;
        internal static readonly Color RuneColour = new Color(0.22f, 0.95f, 0.85f);

        /// <summary>
        /// Stays null until CreatePiece runs, so ApplyRecipe and ApplyRadius do nothing for config
        /// changes made before then.
        /// </summary>
        private static CustomPiece s_piece;

        /// <summary>
        /// Only subscribes to events; the piece itself is created later, when vanilla prefabs
        /// become available.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreatePiece;
            PieceManager.OnPiecesRegistered += ApplyRecipe;
            ConfigManager.StoneAmount.SettingChanged += (sender, args) => ApplyRecipe();
            ConfigManager.FineWoodAmount.SettingChanged += (sender, args) => ApplyRecipe();
            ConfigManager.CopperAmount.SettingChanged += (sender, args) => ApplyRecipe();
            ConfigManager.ProtectionRadius.SettingChanged += (sender, args) => ApplyRadius();
        }

        private static void CreatePiece()
        {
            // Unsubscribes first so the piece is created only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePiece;
            PieceConfig piece = new PieceConfig
            {
                Name = "$piece_eternalmeteor",
                Description = DescriptionToken,
                PieceTable = PieceTables.Hammer,
                Category = CategoryName,
                Usage = new[] { PieceUsages.Misc, PieceUsages.Defense },
                CraftingStation = CraftingStations.Workbench
            };
            // Requirements leaves out amounts of zero or less. The last two arguments give no
            // extra cost per level and set recover, so the materials are returned when the piece
            // is removed.
            foreach (KeyValuePair<string, int> requirement in Requirements())
            {
                piece.AddRequirement(new RequirementConfig(requirement.Key, requirement.Value, 0, true));
            }
            if (!EternalMeteorPlugin.IsHeadless)
            {
                Sprite icon = AssetLoader.Sprite("Icons/eternalmeteor_stone.png");
                if (icon != null)
                {
                    piece.Icon = icon;
                }
            }

            // If the base prefab cannot be found, PiecePrefab is null and the piece is never added
            // to the hammer.
            s_piece = new CustomPiece("piece_eternalmeteor", BasePrefab, piece);
            if (s_piece.PiecePrefab == null)
            {
                Log.Error(Log.Shield, "guard_stone not found: the EternalMeteor stone cannot be built");
                return;
            }
            // Customizing before AddPiece means the registered prefab already carries every change
            // made here.
            Customize(s_piece.PiecePrefab);
            PieceManager.Instance.AddPiece(s_piece);
        }

        // Turns the guard stone into the mod's stone: no private area, a tinted glow, the monolith
        // model and the ProtectionStone component.
        private static void Customize(GameObject prefab)
        {
            // The stone is no ward: the private area and its player-base plot go.
            PrivateArea alone = prefab.GetComponent<PrivateArea>();
            // DestroyImmediate removes the component from the prefab right away; Destroy would
            // only remove it later.
            if (alone != null)
            {
                Object.DestroyImmediate(alone);
            }
            Transform plot = prefab.transform.Find("PlayerBase");
            if (plot != null)
            {
                Object.DestroyImmediate(plot.gameObject);
            }
            // The guard stone's own range indicator is hidden; the range shows through the circle
            // projector instead.
            Transform indicator = prefab.transform.Find("InRangeIndicator");
            if (indicator != null)
            {
                indicator.gameObject.SetActive(false);
            }
            Transform glow = prefab.transform.Find("WayEffect");
            if (glow != null)
            {
                glow.gameObject.SetActive(true);
                TintGlow(glow.gameObject);
            }
            // Passing true also finds a projector that sits on an inactive child.
            CircleProjector marker = prefab.GetComponentInChildren<CircleProjector>(true);
            if (marker != null)
            {
                marker.m_radius = ConfigManager.ProtectionRadius.Value;
                marker.m_nrOfSegments = 100;
                // Stays on for the placement ghost; a built stone hides it and shows it while hovered.
                marker.gameObject.SetActive(true);
            }
            // ProtectionStone.Awake looks up the crystal and the projector, so the model swap has
            // to be on the prefab before the component is used.
            ReplaceModel(prefab);
            prefab.AddComponent<ProtectionStone>();
        }

        // Tints the glow's lights and particles in the rune colour.
        private static void TintGlow(GameObject glow)
        {
            // Passing true also tints lights and particle systems that are currently disabled.
            foreach (Light light in glow.GetComponentsInChildren<Light>(true))
            {
                light.color = RuneColour;
            }
            foreach (ParticleSystem particles in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                // MainModule is a handle into the particle system, so setting startColor through
                // it changes the system itself; particles start at 0.8 alpha.
                ParticleSystem.MainModule main = particles.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(RuneColour.r, RuneColour.g, RuneColour.b, 0.8f));
            }
        }

        /// <summary>
        /// If the model child or the monolith mesh is missing, nothing changes and no crystal is
        /// added. If only the crystal mesh is missing, the monolith is still swapped in but there
        /// is no crystal.
        /// </summary>
        private static void ReplaceModel(GameObject prefab)
        {
            Transform model = prefab.transform.Find("new/default");
            Mesh monolith = AssetLoader.Mesh("Stone/monolith.obj");
            Mesh crystal = AssetLoader.Mesh("Stone/crystal.obj");
            if (model == null || monolith == null)
            {
                Log.Warning(Log.Shield, "monolith model missing: the EternalMeteor stone keeps the guard stone's look");
                return;
            }
            // Resets the transform so the monolith sits at the piece origin at its own scale,
            // instead of inheriting the guard stone model's offset, rotation and scale.
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            model.localScale = Vector3.one;
            // The collider is given the same mesh so players collide with the monolith's shape
            // rather than the old one.
            model.GetComponent<MeshFilter>().sharedMesh = monolith;
            MeshCollider collider = model.GetComponent<MeshCollider>();
            if (collider != null)
            {
                collider.sharedMesh = monolith;
            }
            MeshRenderer renderer = model.GetComponent<MeshRenderer>();
            // The stone material is based on a "Custom/Piece" material and the crystal on a
            // "Standard" one. The stone falls back to the first material, and the crystal falls
            // back to the stone's base, so a renderer with only a Custom/Piece material feeds
            // both.
            Material basis = Find(renderer.sharedMaterials, "Custom/Piece") ?? renderer.sharedMaterials[0];
            Material litBasis = Find(renderer.sharedMaterials, "Standard") ?? basis;
            // On a headless server the renderer keeps the guard stone's original materials.
            if (!EternalMeteorPlugin.IsHeadless)
            {
                renderer.sharedMaterials = new[] { StoneMaterial(basis) };
            }
            if (crystal == null)
            {
                return;
            }
            GameObject crystalObject = new GameObject(CrystalName);
            crystalObject.transform.SetParent(prefab.transform, false);
            crystalObject.transform.localPosition = Vector3.up * CrystalHeight;
            crystalObject.AddComponent<MeshFilter>().sharedMesh = crystal;
            MeshRenderer crystalRenderer = crystalObject.AddComponent<MeshRenderer>();
            // The crystal casts no shadow.
            crystalRenderer.shadowCastingMode = ShadowCastingMode.Off;
            if (!EternalMeteorPlugin.IsHeadless)
            {
                crystalRenderer.sharedMaterial = CrystalMaterial(litBasis);
            }
            // The light is parented to the crystal, so it follows the crystal's spin and bob: a
            // point light with range 7, intensity 1.4 and no shadows.
            GameObject lightObject = new GameObject("CrystalLight");
            lightObject.transform.SetParent(crystalObject.transform, false);
            Light crystalLight = lightObject.AddComponent<Light>();
            crystalLight.type = LightType.Point;
            crystalLight.color = RuneColour;
            crystalLight.range = 7f;
            crystalLight.intensity = 1.4f;
            crystalLight.shadows = LightShadows.None;
        }

        // A copy of the original keeps its shader; albedo, normal map and emission come from the
        // mod's own textures.
        private static Material StoneMaterial(Material original)
        {
            // The material is copied, so the guard stone's own shared material keeps its textures.
            Material material = new Material(original)
            {
                name = "EternalMeteor_Monolith"
            };
            // Albedo and emission use point filtering and the normal map uses bilinear filtering;
            // any texture that fails to load is skipped by SetTexture.
            Texture2D albedo = AssetLoader.Texture("Stone/monolith_albedo.png", false, false, FilterMode.Point);
            Texture2D normal = AssetLoader.Texture("Stone/monolith_normal.png", true, true, FilterMode.Bilinear);
            Texture2D emission = AssetLoader.Texture("Stone/monolith_emission.png", false, false, FilterMode.Point);
            SetTexture(material, "_MainTex", albedo);
            SetTexture(material, "_BumpMap", normal);
            // Emission is enabled only when its texture loaded and the shader has the colour
            // property. Multiplying by 2.2 pushes RuneColour past 1, to about (0.48, 2.09, 1.87),
            // for a bright glow.
            if (emission != null && material.HasProperty("_EmissionColor"))
            {
                SetTexture(material, "_EmissionMap", emission);
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", RuneColour * 2.2f);
            }
            // A white tint leaves the albedo texture's colours unchanged.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            Log.Info(Log.Shield, $"monolith material from {original.name} ({original.shader.name})");
            return material;
        }

        private static Material CrystalMaterial(Material original)
        {
            Material material = new Material(original)
            {
                name = "EternalMeteor_Crystal"
            };
            Texture2D albedo = AssetLoader.Texture("Stone/crystal_albedo.png", false, false, FilterMode.Point);
            SetTexture(material, "_MainTex", albedo);
            // Clears the normal map copied from the base material so its bumps do not show on the
            // crystal.
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", null);
                material.DisableKeyword("_NORMALMAP");
            }
            if (material.HasProperty("_EmissionMap"))
            {
                // The albedo texture doubles as the emission map, so the crystal glows in its own
                // pattern; if the albedo failed to load, the emission map is cleared instead.
                material.SetTexture("_EmissionMap", albedo);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // RuneColour times 2.6 gives about (0.57, 2.47, 2.21).
                material.SetColor("_EmissionColor", RuneColour * 2.6f);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.85f);
            }
            return material;
        }

        /// <summary>
        /// Leaves the copied value in place when the texture is missing or the shader lacks the
        /// property.
        /// </summary>
        private static void SetTexture(Material material, string property, Texture2D texture)
        {
            if (texture != null && material.HasProperty(property))
            {
                material.SetTexture(property, texture);
            }
        }

        /// <summary>
        /// Returns the first material whose shader name matches exactly, skipping null entries, or
        /// null when none matches.
        /// </summary>
        private static Material Find(Material[] materials, string shader)
        {
            foreach (Material material in materials)
            {
                if (material != null && material.shader != null && material.shader.name == shader)
                {
                    return material;
                }
            }
            return null;
        }

        /// <summary>
        /// CreatePiece and ApplyRecipe share this list. Only positive amounts are yielded, in the
        /// order Stone, FineWood, Copper; config amounts 10, 0 and 2 give Stone 10 and Copper 2.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, int>> Requirements()
        {
            if (ConfigManager.StoneAmount.Value > 0)
            {
                yield return new KeyValuePair<string, int>("Stone", ConfigManager.StoneAmount.Value);
            }
            if (ConfigManager.FineWoodAmount.Value > 0)
            {
                yield return new KeyValuePair<string, int>("FineWood", ConfigManager.FineWoodAmount.Value);
            }
            if (ConfigManager.CopperAmount.Value > 0)
            {
                yield return new KeyValuePair<string, int>("Copper", ConfigManager.CopperAmount.Value);
            }
        }

        /// <summary>
        /// Replaces the live piece's resource array with one built from the current config.
        /// ObjectDB must be loaded to resolve the item prefabs, and any item it cannot find is
        /// skipped with a warning, so the recipe can end up shorter than the config asks.
        /// </summary>
        private static void ApplyRecipe()
        {
            Piece piece = s_piece?.Piece;
            if (piece == null || ObjectDB.instance == null)
            {
                return;
            }
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> requirement in Requirements())
            {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(requirement.Key)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Log.Warning(Log.Shield, $"recipe item {requirement.Key} not found");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = requirement.Value, m_recover = true });
            }
            piece.m_resources = resources.ToArray();

            // The piece must also be in the hammer's own table, or it never shows in the hammer's menus.
            PieceTable table = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
            // The piece counts as listed only if the hammer table's piece list holds this exact
            // prefab.
            bool listed = table != null && table.m_pieces.Contains(s_piece.PiecePrefab);
            // Produces a summary such as "10 Stone, 2 Copper" from each item prefab's name.
            string recipe = string.Join(", ", resources.ConvertAll(r => $"{r.m_amount} {r.m_resItem.name}"));
            if (listed)
            {
                Log.Info(Log.Shield, $"stone in the hammer menu: tab {CategoryName}, tags {piece.m_usage}; recipe {recipe}");
            }
            else
            {
                Log.Error(Log.Shield, "the stone is not in the hammer's piece table: it cannot be built");
            }
        }

        /// <summary>
        /// Changes only the prefab's circle. Built stones reread the radius each time their marker
        /// shows, and DomeVisual redraws the domes on Refresh.
        /// </summary>
        private static void ApplyRadius()
        {
            CircleProjector marker = s_piece?.PiecePrefab != null
                ? s_piece.PiecePrefab.GetComponentInChildren<CircleProjector>(true)
                : null;
            if (marker != null)
            {
                marker.m_radius = ConfigManager.ProtectionRadius.Value;
            }
            DomeVisual.Refresh();
        }
    }
}
