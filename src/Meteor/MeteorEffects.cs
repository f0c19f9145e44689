using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace EternalMeteor.Meteor
{
    /// <summary>
    /// The show: every explosion, flame, smoke trail, flash and boom in the mod is a game effect
    /// prefab found in the install. Pieces of a prefab are copied out one at a time, and every copy
    /// is scaled and handed its own lifetime.
    /// </summary>
    internal static class MeteorEffects
    {
        /// <summary>
        /// Speed of sound in air in metres per second. A sound placed 686 m away starts 686 / 343 =
        /// 2 s after its flash, so the boom arrives late.
        /// </summary>
        private const float SoundSpeed = 343f;

        private static GameObject s_templates;
        private static GameObject s_ringSegment;
        private static Material[] s_ringMaterials;

        internal static Color Ember => new Color(1f, 0.55f, 0.22f);

        /// <summary>
        /// Where the listener is, for sounds placed in the world: the camera (the view being heard),
        /// the player if the camera isn't there yet.
        /// </summary>
        internal static Vector3 Listener()
        {
            if (GameCamera.instance != null)
            {
                return GameCamera.instance.transform.position;
            }

            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Spawns a game effect prefab as a throwaway copy without a network view: its camera shake
        /// is removed unless shaking is enabled, dome-coloured particles take the dome's colour, and
        /// it is destroyed after its life.
        /// </summary>
        internal static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, float scale, float lifetime)
        {
            GameObject prefab = Prefab(prefabName);
            if (prefab == null)
            {
                return null;
            }

            // The flag stays set only for this one Instantiate. While it is set, the copy's
            // network view does not register, so the copy exists only on this machine. The finally
            // block clears the flag even if Instantiate throws, so later spawns still register
            // normally.
            ZNetView.m_forceDisableInit = true;
            GameObject instance;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            if (!ConfigManager.CameraShake.Value)
            {
                foreach (CamShaker shaker in instance.GetComponentsInChildren<CamShaker>(true))
                {
                    // DestroyImmediate removes the shaker at once, before it can run on this
                    // frame. A deferred Destroy would let one shake through.
                    UnityEngine.Object.DestroyImmediate(shaker);
                }
            }

            foreach (ShieldDomeParticleColor tint in instance.GetComponentsInChildren<ShieldDomeParticleColor>(true))
            {
                // A null particle array counts as empty, so the tint component below is still
                // removed.
                foreach (ParticleSystem system in tint.m_particleSystems ?? new ParticleSystem[0])
                {
                    ParticleSystem.MainModule main = system.main;
                    Color colour = DomeColour();
                    // Only the hue follows the dome. The prefab's own alpha is kept, so
                    // transparent particles stay as transparent as they were.
                    colour.a = main.startColor.color.a;
                    main.startColor = colour;
                }

                // The tint component is removed once its colours are applied, so it cannot repaint
                // them with its own logic later.
                UnityEngine.Object.DestroyImmediate(tint);
            }

            Scale(instance, scale);
            UnityEngine.Object.Destroy(instance, lifetime);
            return instance;
        }

        /// <summary>
        /// Copies one named part out of a prefab without the rest of the hierarchy: a Smoke child out
        /// of a bonfire, both halves of a flaming rock.
        /// </summary>
        internal static GameObject CopyPart(string prefabName, string childPath, Transform parent)
        {
            GameObject prefab = Prefab(prefabName);
            Transform part = prefab?.transform.Find(childPath);
            if (part == null)
            {
                Missing(prefabName + "/" + childPath);
                return null;
            }

            return UnityEngine.Object.Instantiate(part.gameObject, parent, false);
        }

        /// <summary>
        /// Scales a whole effect together: size and spread, how far anything in it is seen.
        /// </summary>
        internal static void Scale(GameObject root, float scale)
        {
            // A scale of 1 changes nothing, so this skips walking the hierarchy.
            if (Mathf.Approximately(scale, 1f))
            {
                return;
            }

            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                // Hierarchy scaling makes particles follow the root's localScale. Without it,
                // particle size and spread would stay at the prefab's size while the transforms
                // grow.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            root.transform.localScale *= scale;
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                // Light range is not affected by transform scale, so it is multiplied separately.
                light.range *= scale;
            }
        }

        /// <summary>
        /// A meteor built from game parts alone: the flaming rock dressed in the mod's own material,
        /// its world flames, the fader meteor's visual with its meshes and lights switched off, and,
        /// when asked for, a bonfire's smoke trailing behind it.
        /// </summary>
        internal static GameObject MeteorBody(Vector3 position, float scale, bool smokeTrail)
        {
            GameObject body = new GameObject("EternalMeteor_Body");
            body.transform.position = position;

            // Dress accepts null, so a missing part only drops that piece of the meteor.
            Dress(CopyPart("projectile_ashlandmeteor", "visual", body.transform));
            CopyPart("projectile_ashlandmeteor", "flames_world", body.transform);

            // Only this part's particles are wanted. Its meshes and lights are switched off so
            // they do not double the rock and glow already taken from the ashland meteor.
            GameObject rock = CopyPart("projectile_meteor_fader", "visual", body.transform);
            if (rock != null)
            {
                foreach (MeshRenderer mesh in rock.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mesh.enabled = false;
                }

                foreach (Light light in rock.GetComponentsInChildren<Light>(true))
                {
                    light.enabled = false;
                }
            }

            if (smokeTrail)
            {
                GameObject trail = CopyPart("fx_BonfireFlames", "Smoke", body.transform);
                if (trail != null)
                {
                    // The copied Smoke keeps the bonfire's local offset and scale. These are reset
                    // so the trail starts at the rock's centre and takes its size only from Scale
                    // below.
                    trail.transform.localPosition = Vector3.zero;
                    trail.transform.localScale = Vector3.one;
                    ParticleSystem system = trail.GetComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = system.main;
                    // World space leaves the emitted smoke behind in the air as the body moves,
                    // which is what makes a trail. In local space the smoke would travel with the
                    // rock.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
                    main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 5f);
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.2f, 0.18f, 0.17f, 0.8f));
                    main.maxParticles = 1500;
                    ParticleSystem.EmissionModule emission = system.emission;
                    emission.rateOverTime = 6f;
                    // Emission per metre adds to the per-second rate, so a faster rock leaves
                    // denser smoke along its path.
                    emission.rateOverDistance = 0.5f;
                }
            }

            // Lights are overwritten after Scale. Their final range is a fixed 35 × scale,
            // whatever range the copied prefab lights had.
            Scale(body, scale);
            // Inactive children are skipped here, unlike the searches above.
            foreach (Light light in body.GetComponentsInChildren<Light>())
            {
                light.color = Ember;
                light.range = 35f * scale;
                light.intensity = 3f;
            }

            return body;
        }

        /// <summary>
        /// The flight has ended: no more fire, no new smoke, just the last parts of it drifting.
        /// </summary>
        internal static void Extinguish(GameObject body)
        {
            if (body == null)
            {
                return;
            }

            foreach (ParticleSystem system in body.GetComponentsInChildren<ParticleSystem>())
            {
                // StopEmitting lets particles already alive finish their lifetime. Smoke in the
                // air fades out instead of vanishing.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            foreach (MeshRenderer mesh in body.GetComponentsInChildren<MeshRenderer>())
            {
                mesh.enabled = false;
            }

            foreach (Light light in body.GetComponentsInChildren<Light>())
            {
                light.enabled = false;
            }

            // Ten seconds lets the drifting particles fade before the body and its children are
            // removed. The trail can live up to 9 s.
            UnityEngine.Object.Destroy(body, 10f);
        }

        /// <summary>
        /// At the burst: the fader meteor's hit, the god explosion, the siege bomb's blast, the
        /// winter meteor's hit, the flash from the sky, light on the ground, the aftershocks, the
        /// flying debris, the boom, the shake and the screen flash.
        /// </summary>
        internal static void Impact(Vector3 point, float radius, int seed)
        {
            // Effect size grows with the blast radius, one unit per 25 m, with a floor of 0.4. A
            // 100 m radius gives size 4; anything under 10 m gives 0.4.
            float size = Mathf.Max(0.4f, radius / 25f);
            Quaternion flat = Quaternion.identity;

            Spawn("fx_fader_meteor_hit", point, flat, 3.5f * size, 16f);
            Spawn("vfx_GodExplosion", point + Vector3.up * 2f, flat, 2.2f * size, 16f);
            Spawn("fx_siegebomb_explosion", point + Vector3.up * 3f, flat, 3f * size, 12f);
            Spawn("fx_fimbulvinter_meteor_hit", point, flat, 3f * size, 16f);
            Spawn("AshlandsFlash", point + Vector3.up * 15f, flat, 1f, 6f);
            FlashLight(point + Vector3.up * 8f, 320f * size, 8f, new Color(1f, 0.85f, 0.6f), 2.8f);

            // A seeded generator gives every client the same aftershock spots and debris throws
            // for one event. Aftershocks get their own seed drawn from it, which keeps the debris
            // sequence stable too.
            System.Random rng = new System.Random(seed);
            EternalMeteorPlugin.Instance.StartCoroutine(Aftershocks(point, radius, size, rng.Next()));

            int chunks = ConfigManager.DebrisCount.Value;
            for (int i = 0; i < chunks; i++)
            {
                // Only the first four chunks keep their lights, which caps the number of moving
                // lights at four.
                ThrowDebris(point, rng, i < 4);
            }

            float distance = Vector3.Distance(Listener(), point);
            // The boom is placed at the impact point and delayed by the listener's distance over
            // the speed of sound.
            PlayAt("Sounds/impact.wav", point, 1f, 40f, 2200f, distance / SoundSpeed);

            if (ConfigManager.CameraShake.Value && GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(point, 900f, 3.2f, false);
            }

            if (ConfigManager.ScreenFlash.Value)
            {
                // Flash strength falls off linearly and reaches zero at 400 m. At 100 m it is
                // 0.75. Beyond 400 m the value passed is negative.
                ScreenFlash.Show(1f - (distance / 400f));
            }
        }

        /// <summary>
        /// On the dome: the shield generator's dome hit, the fader meteor's hit and the siege bomb's
        /// blast facing outward, a cyan flash, the hit sound, the dome's hum, the shake and the
        /// screen flash.
        /// </summary>
        internal static void DomeHit(Vector3 point, Vector3 domeCentre)
        {
            Vector3 outward = point - domeCentre;
            // A hit at or very near the dome centre has no usable outward direction. LookRotation
            // of a near-zero vector is avoided, and identity is used instead.
            Quaternion rotation = outward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(outward.normalized) : Quaternion.identity;

            Spawn("fx_shieldgenerator_domehit", point, rotation, 8f, 8f);
            Spawn("fx_fader_meteor_hit", point, rotation, 2.5f, 14f);
            Spawn("fx_siegebomb_explosion", point, rotation, 2.5f, 10f);
            FlashLight(point, 220f, 6f, new Color(0.55f, 0.95f, 1f), 1.8f);

            float distance = Vector3.Distance(Listener(), point);
            PlayAt("Sounds/shield_hit.wav", point, 1f, 40f, 1800f, distance / SoundSpeed);
            // The hum plays from above the dome centre with no delay, unlike the hit sound.
            PlayAt("Sounds/dome_hum.wav", domeCentre + Vector3.up * 15f, 0.8f, 30f, 500f, 0f);

            if (ConfigManager.CameraShake.Value && GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(point, 600f, 1.6f, false);
            }

            if (ConfigManager.ScreenFlash.Value)
            {
                // The dome flash is weaker than a ground impact: 0.6 at most, reaching zero at 300
                // m.
                ScreenFlash.Show(0.6f * (1f - (distance / 300f)));
            }
        }

        /// <summary>
        /// The warning ring: the game's own ward circle, red, sized to the burst.
        /// </summary>
        internal static GameObject Ring(Vector3 point, float radius)
        {
            Transform marker = Prefab("guard_stone")?.transform.Find("AreaMarker");
            if (marker == null)
            {
                Missing("guard_stone/AreaMarker");
                return null;
            }

            GameObject instance = UnityEngine.Object.Instantiate(marker.gameObject, point, Quaternion.identity);
            CircleProjector projector = instance.GetComponent<CircleProjector>();
            projector.m_radius = radius;
            // Roughly 2.4 segments per metre of radius, held between 40 and 160. A 25 m ring gets
            // 60 segments; 100 m is capped at 160.
            projector.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(radius * 2.4f), 40, 160);
            // Every ring shares one red segment template, built the first time a ring is made.
            projector.m_prefab = RedSegment(projector.m_prefab);
            // The marker is presumably inactive inside the prefab, so the copy is switched on
            // explicitly.
            instance.SetActive(true);
            return instance;
        }

        internal static void PulseRings(float time)
        {
            if (s_ringMaterials == null)
            {
                return;
            }

            // The pulse runs between 0.3 and 2.7 times the base red, about once a second, since 6
            // rad/s ≈ 0.95 Hz. All rings share these materials, so they all pulse together.
            float pulse = 1.5f + (1.2f * Mathf.Sin(time * 6f));
            foreach (Material material in s_ringMaterials)
            {
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", new Color(1f, 0.08f, 0.02f) * pulse);
                }
            }
        }

        /// <summary>
        /// A short-lived point light: the burst and the hit both light the ground.
        /// </summary>
        internal static void FlashLight(Vector3 point, float range, float intensity, Color color, float seconds)
        {
            GameObject light = new GameObject("EternalMeteor_Flash");
            light.transform.position = point;
            Light source = light.AddComponent<Light>();
            source.type = LightType.Point;
            source.range = range;
            source.intensity = intensity;
            source.color = color;
            source.shadows = LightShadows.None;
            // The flash object's removal is left to LightFade after the given seconds.
            light.AddComponent<LightFade>().Seconds = seconds;
        }

        /// <summary>
        /// A sound where the story is: on the effects channel (so the game's own volume settings
        /// apply), with 3D falloff, and started after the given delay.
        /// </summary>
        internal static AudioSource PlayAt(string clipPath, Vector3 point, float volume, float minDistance, float maxDistance, float delay)
        {
            AudioClip clip = AssetLoader.Clip(clipPath);
            if (clip == null)
            {
                return null;
            }

            GameObject owner = new GameObject("EternalMeteor_Sound");
            owner.transform.position = point;
            AudioSource source = Source(owner, clip, false);
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            source.volume = volume * ConfigManager.Volume.Value;
            // A negative delay is treated as zero.
            source.PlayDelayed(Mathf.Max(0f, delay));
            // The sound object lives for the whole delay plus the clip length plus 0.5 s, so it is
            // never destroyed before the clip has finished playing.
            UnityEngine.Object.Destroy(owner, clip.length + delay + 0.5f);
            return source;
        }

        /// <summary>
        /// An audio source on the effects channel: the same mixer group the game's own explosions
        /// use, so the in-game volume sliders control this mod too.
        /// </summary>
        internal static AudioSource Source(GameObject owner, AudioClip clip, bool loop)
        {
            AudioSource source = owner.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = false;
            source.priority = 32;
            source.outputAudioMixerGroup = SfxGroup();
            return source;
        }

        /// <summary>
        /// A few seconds of after-boom: smaller blasts scattered around the crater, so the landing
        /// reads as a series of hits rather than one.
        /// </summary>
        private static IEnumerator Aftershocks(Vector3 point, float radius, float size, int seed)
        {
            System.Random rng = new System.Random(seed);
            for (int i = 0; i < 7; i++)
            {
                yield return new WaitForSeconds(0.08f + ((float)rng.NextDouble() * 0.25f));
                double angle = rng.NextDouble() * Mathf.PI * 2.0;
                // Aftershocks land between 25% and 90% of the radius from the centre. None fall on
                // the impact point itself.
                float distance = radius * (0.25f + (0.65f * (float)rng.NextDouble()));
                Vector3 spot = point + (new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle)) * distance);
                // Where the zone is not loaded, the impact height is used instead of the ground
                // height.
                spot.y = GroundOr(spot, point.y);
                Spawn(i % 2 == 0 ? "fx_siegebomb_explosion" : "fx_fader_meteor_hit", spot, Quaternion.identity, 1.4f * size, 10f);
            }
        }

        /// <summary>
        /// One piece of the meteor thrown off by the blast: a bit of the flaming rock falling like
        /// thrown earth, some of it alight, some of it bursting as it falls.
        /// </summary>
        private static void ThrowDebris(Vector3 point, System.Random rng, bool lit)
        {
            GameObject debris = new GameObject("EternalMeteor_Debris");
            debris.transform.position = point + (Vector3.up * 2f);
            GameObject visual = CopyPart("projectile_ashlandmeteor", "visual", debris.transform);
            if (visual == null)
            {
                UnityEngine.Object.Destroy(debris);
                return;
            }

            Dress(visual);
            if (!lit)
            {
                foreach (Light light in debris.GetComponentsInChildren<Light>(true))
                {
                    light.enabled = false;
                }
            }

            // Debris size ranges from 0.9× to 1.8×.
            Scale(debris, 0.9f + ((float)rng.NextDouble() * 0.9f));

            double angle = rng.NextDouble() * Mathf.PI * 2.0;
            // Chunks are thrown between 35° and 75° above the horizontal, at 22 to 48 m/s. About
            // 35% of them burst while falling.
            double lift = (35.0 + (rng.NextDouble() * 40.0)) * Mathf.Deg2Rad;
            float speed = 22f + ((float)rng.NextDouble() * 26f);
            // This is a unit vector: the horizontal angle sits on the xz plane, and the lift sets
            // the up component.
            Vector3 outward = new Vector3(
                (float)(Math.Cos(lift) * Math.Sin(angle)),
                (float)Math.Sin(lift),
                (float)(Math.Cos(lift) * Math.Cos(angle)));
            Debris piece = debris.AddComponent<Debris>();
            piece.Velocity = outward * speed;
            piece.Spin = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble()) * 360f;
            piece.Explodes = rng.NextDouble() < 0.35;
        }

        /// <summary>
        /// The shield dome's current colour, the rune colour where the game has none.
        /// </summary>
        private static Color DomeColour()
        {
            // The gradient is read at its end, 1.
            return ShieldDomeImageEffect.s_staticGradient != null
                ? ShieldDomeImageEffect.s_staticGradient.Evaluate(1f)
                : Protection.ProtectionPiece.RuneColour;
        }

        /// <summary>
        /// Puts the mod's own meteor material on every mesh of a part. The material is built once,
        /// from the first part's material, so it lights the same way the game's do.
        /// </summary>
        private static void Dress(GameObject part)
        {
            if (part == null)
            {
                return;
            }

            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material skin = MeteorMaterial(renderer.sharedMaterial);
                if (skin != null)
                {
                    renderer.sharedMaterial = skin;
                }
            }
        }

        private static Material s_meteorMaterial;
        private static bool s_meteorMaterialTried;

        private static Material MeteorMaterial(Material original)
        {
            // Only one build is ever attempted. After a failed texture load, null is returned for
            // good and every part keeps the game's material. Dress then leaves those meshes
            // untouched.
            if (s_meteorMaterial != null || s_meteorMaterialTried || original == null)
            {
                return s_meteorMaterial;
            }

            s_meteorMaterialTried = true;
            Texture2D albedo = AssetLoader.Texture("Meteor/meteor_albedo.png", false, false, FilterMode.Bilinear);
            Texture2D nightMap = AssetLoader.Texture("Meteor/meteor_emission.png", false, false, FilterMode.Bilinear);
            Texture2D bumpMap = AssetLoader.Texture("Meteor/meteor_normal.png", true, true, FilterMode.Bilinear);
            if (albedo == null || nightMap == null)
            {
                return null;
            }

            // The copy keeps the original shader and settings. Only textures and colours are
            // changed below, so the meteor is lit like the game's own rocks.
            Material skin = new Material(original);
            skin.name = "EternalMeteor_Meteor";
            if (skin.HasProperty("_Color"))
            {
                skin.SetColor("_Color", Color.white);
            }

            skin.SetTexture("_MainTex", albedo);
            if (bumpMap != null && skin.HasProperty("_BumpMap"))
            {
                skin.SetTexture("_BumpMap", bumpMap);
                skin.EnableKeyword("_NORMALMAP");
            }

            if (skin.HasProperty("_EmissionColor"))
            {
                skin.SetTexture("_EmissionMap", nightMap);
                skin.EnableKeyword("_EMISSION");
                skin.SetColor("_EmissionColor", new Color(1f, 0.45f, 0.12f) * 4f);
            }

            if (skin.HasProperty("_Metallic"))
            {
                skin.SetFloat("_Metallic", 0f);
            }

            if (skin.HasProperty("_Glossiness"))
            {
                skin.SetFloat("_Glossiness", 0.3f);
            }

            s_meteorMaterial = skin;
            Log.Info("Effects", "meteor material from " + original.name + " (" + original.shader.name + ")");
            return skin;
        }

        /// <summary>
        /// The ground height under a point where its zone is loaded, the given height everywhere else.
        /// </summary>
        internal static float GroundOr(Vector3 point, float fallback)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point)
                && ZoneSystem.instance.GetGroundHeight(point, out float height)
                    ? height
                    : fallback;
        }

        private static GameObject RedSegment(GameObject original)
        {
            if (s_ringSegment != null || original == null)
            {
                return s_ringSegment != null ? s_ringSegment : original;
            }

            // The red template sits under the inactive, persistent templates object. It is never
            // active itself, survives scene loads, and is only copied by the projector.
            s_ringSegment = UnityEngine.Object.Instantiate(original, Templates().transform, false);
            s_ringSegment.name = "EternalMeteor_RingSegment";
            List<Material> runes = new List<Material>();
            foreach (Renderer renderer in s_ringSegment.GetComponentsInChildren<Renderer>(true))
            {
                // renderer.materials returns instanced copies, so the tint does not alter the
                // game's own ward circle material. Writing them back as shared materials means
                // every projected segment uses these same instances, which is what lets PulseRings
                // recolour all of them together.
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    Tint(material, new Color(1f, 0.12f, 0.05f, 1f));
                    runes.Add(material);
                }

                renderer.sharedMaterials = materials;
            }

            s_ringMaterials = runes.ToArray();
            return s_ringSegment;
        }

        private static void Tint(Material material, Color color)
        {
            foreach (string property in new[] { "_Color", "_TintColor", "_BaseColor" })
            {
                if (material.HasProperty(property))
                {
                    material.SetColor(property, color);
                }
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is set to twice the tint, so the ring glows. PulseRings later overrides
                // this value.
                material.SetColor("_EmissionColor", color * 2f);
            }
        }

        internal static GameObject Templates()
        {
            if (s_templates == null)
            {
                s_templates = new GameObject("EternalMeteor_EffectTemplates");
                // Inactive, so templates placed under it never run or render.
                s_templates.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_templates);
            }

            return s_templates;
        }

        private static AudioMixerGroup s_sfxGroup;
        private static bool s_sfxGroupSearched;

        /// <summary>
        /// The game's sound-effects mixer group, taken off any of its own sound prefabs (their sources
        /// are all routed there): without it the mod's sounds ignore every volume setting the player
        /// has made and play at full loudness.
        /// </summary>
        private static AudioMixerGroup SfxGroup()
        {
            if (s_sfxGroupSearched)
            {
                return s_sfxGroup;
            }

            foreach (string donor in new[] { "sfx_fader_meteor_impact", "sfx_bombsiege_explosion" })
            {
                AudioSource source = Prefab(donor)?.GetComponentInChildren<AudioSource>(true);
                if (source != null && source.outputAudioMixerGroup != null)
                {
                    s_sfxGroup = source.outputAudioMixerGroup;
                    Log.Info("Effects", "sounds routed to mixer group " + s_sfxGroup.name);
                    break;
                }
            }

            // If no donor source is found, sounds fall back to the ambient mixer so they still
            // obey some volume setting.
            if (s_sfxGroup == null)
            {
                Log.Warning("Effects", "no sound effects mixer group found: meteor sounds ignore the game's effects volume");
                s_sfxGroup = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
            }

            // The search is marked done only once the scene exists. A call made before the prefabs
            // are loaded is retried on the next call instead of locking in the fallback.
            s_sfxGroupSearched = ZNetScene.instance != null;
            return s_sfxGroup;
        }

        private static GameObject Prefab(string name)
        {
            // A cached entry that Unity has since destroyed compares equal to null, so it is
            // looked up again.
            if (s_prefabs.TryGetValue(name, out GameObject cached) && cached != null)
            {
                return cached;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                // Falls back to Jotunn's prefab cache when the scene is not up, or does not list
                // the prefab.
                prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
            }

            if (prefab == null)
            {
                Missing(name);
                return null;
            }

            s_prefabs[name] = prefab;
            return prefab;
        }

        private static readonly HashSet<string> s_missing = new HashSet<string>();

        private static void Missing(string name)
        {
            // Each missing name is warned about only once.
            if (s_missing.Add(name))
            {
                Log.Warning("Effects", "game effect " + name + " not found: that part of the show is skipped");
            }
        }

        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    }
}
