// A plain stand-in for Valheim's own prefabs: the vanilla items, pieces, creatures, world objects,
// the player and the effects the plug-in names, each built with only the parts the plug-in touches.
// They sit under one inactive root, so nothing in them runs; there is no art (one tiny shared mesh).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

/// <summary>Builds the game's prefabs once per process.</summary>
internal static class VanillaContent
{
    /// <summary>Every prefab the game knows by name, as ZNetScene lists them; null until Create.</summary>
    internal static List<GameObject> Prefabs;

    /// <summary>The game's English names of the prefabs below, by token without its "$".</summary>
    internal static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "item_copperore", "Copper ore" }, { "item_tinore", "Tin ore" }, { "item_bronze", "Bronze" },
        { "item_ironscrap", "Scrap iron" }, { "item_silverore", "Silver ore" }, { "item_blackmetalscrap", "Black metal scrap" },
        { "item_flametalore", "Flametal ore" }, { "item_silver", "Silver" }, { "item_finewood", "Fine wood" },
        { "item_wolfpelt", "Wolf pelt" }, { "item_stone", "Stone" }, { "item_copper", "Copper" },
        { "item_arrow_wood", "Wood arrow" }, { "item_bolt_bone", "Bone bolt" }, { "item_trophy_boar", "Boar trophy" },
        { "item_crossbow_arbalest", "Arbalest" }, { "item_bow_draugrfang", "Draugr fang" }, { "item_helmet_drake", "Drake helmet" },
        { "item_chest_wolf", "Wolf armor chest" }, { "item_legs_wolf", "Wolf armor legs" }, { "item_hammer", "Hammer" },
        { "piece_guardstone", "Ward" }, { "piece_woodwall", "Wood wall" }, { "piece_workbench", "Workbench" },
        { "piece_forge", "Forge" }, { "piece_smelter", "Smelter" }, { "piece_meteorite", "Meteorite" },
        { "enemy_boar", "Boar" }, { "enemy_eikthyr", "Eikthyr" },
    };

    /// <summary>The materials: prefab, name token, max stack, weight.</summary>
    private static readonly (string Name, string Token, int Stack, float Weight)[] s_materials =
    {
        ("CopperOre", "$item_copperore", 50, 10f), ("TinOre", "$item_tinore", 50, 10f), ("Bronze", "$item_bronze", 30, 6f),
        ("IronScrap", "$item_ironscrap", 50, 10f), ("SilverOre", "$item_silverore", 50, 10f),
        ("BlackMetalScrap", "$item_blackmetalscrap", 50, 10f), ("FlametalOreNew", "$item_flametalore", 50, 12f),
        ("Silver", "$item_silver", 30, 6f), ("FineWood", "$item_finewood", 50, 2f), ("WolfPelt", "$item_wolfpelt", 50, 1f),
        ("Stone", "$item_stone", 50, 2f), ("Copper", "$item_copper", 30, 6f),
    };

    /// <summary>The player's bones: name, parent, place in the parent.</summary>
    private static readonly (string Name, string Parent, Vector3 At)[] s_bones =
    {
        ("Hips", "Armature", new Vector3(0f, 1f, 0f)), ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.15f, 0f)), ("Spine2", "Spine1", new Vector3(0f, 0.15f, 0f)),
        ("Head", "Spine2", new Vector3(0f, 0.25f, 0f)),
        ("LeftArm", "Spine2", new Vector3(-0.2f, 0.15f, 0f)), ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f)),
        ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f)),
        ("RightArm", "Spine2", new Vector3(0.2f, 0.15f, 0f)), ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f)),
        ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f)), ("RightHandMiddle1", "RightHand", new Vector3(0.08f, 0f, 0f)),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)), ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.45f, 0f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.45f, 0f)),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)), ("RightLeg", "RightUpLeg", new Vector3(0f, -0.45f, 0f)),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.45f, 0f)),
    };

    private static readonly Color Ember = new Color(1f, 0.5f, 0.2f);

    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    private static Transform s_root;
    private static Mesh s_mesh;
    private static Shader s_itemShader;
    private static Shader s_playerShader;
    private static Shader s_pieceShader;
    private static Material s_particles;
    private static Material s_rock;
    private static AudioMixerGroup s_sfx;

    /// <summary>Builds everything, the first time only; AudioMan comes with it.</summary>
    internal static void Create()
    {
        if (Prefabs != null)
        {
            return;
        }

        Prefabs = new List<GameObject>();
        var root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        s_root = root.transform;
        Basics();
        foreach ((string name, string token, int stack, float weight) in s_materials)
        {
            Item(name, token, ItemDrop.ItemData.ItemType.Material, stack, weight);
        }

        Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f).m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        Item("BoltBone", "$item_bolt_bone", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f).m_itemData.m_shared.m_ammoType = "$ammo_bolts";
        Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20, 2f);
        Weapons();
        Armour();
        Pieces();
        World();
        PlayerPrefab();
        Effects();
    }

    /// <summary>The shared mesh, the game's shaders and materials, the effects mixer and AudioMan.</summary>
    private static void Basics()
    {
        s_mesh = new Mesh { name = "triangle", vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
        // Shader.Find gives null when no shader of that name is loaded. The fallback then builds
        // one from a name and a property list, a constructor that Unity's Shader class, with no
        // public constructor, does not offer.
        s_itemShader = Shader.Find("Custom/Creature") ?? new Shader("Custom/Creature",
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_EmissionMap", ShaderPropertyType.Texture),
            ("_EmissiveTex", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_Metallic", ShaderPropertyType.Range), ("_Glossiness", ShaderPropertyType.Range));
        s_playerShader = Shader.Find("Custom/Player") ?? new Shader("Custom/Player",
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_ChestTex", ShaderPropertyType.Texture), ("_ChestBumpMap", ShaderPropertyType.Texture), ("_ChestMetal", ShaderPropertyType.Texture),
            ("_LegsTex", ShaderPropertyType.Texture), ("_LegsBumpMap", ShaderPropertyType.Texture), ("_LegsMetal", ShaderPropertyType.Texture));
        s_pieceShader = Shader.Find("Custom/Piece") ?? new Shader("Custom/Piece",
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_EmissionMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range));
        Shader particle = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? new Shader("Legacy Shaders/Particles/Alpha Blended",
            ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        s_particles = new Material(particle) { name = "particle" };
        s_rock = new Material(Shader.Find("Standard")) { name = "meteor_rock" };
        s_rock.SetColor("_EmissionColor", Ember);
        // Mixer groups are made here with new, both this one and the Ambient one given to AudioMan
        // below. In Unity the AudioMixerGroup constructor is not public, and groups come only from
        // an AudioMixer asset.
        s_sfx = new AudioMixerGroup { name = "SFX" };

        var audio = new GameObject("_AudioMan");
        Object.DontDestroyOnLoad(audio);
        audio.AddComponent<AudioMan>().m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
    }

    private static void Weapons()
    {
        ItemDrop crossbow = Item("CrossbowArbalest", "$item_crossbow_arbalest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 4f);
        ItemDrop.ItemData.SharedData shared = crossbow.m_itemData.m_shared;
        shared.m_ammoType = "$ammo_bolts";
        shared.m_skillType = Skills.SkillType.Crossbows;
        shared.m_attack.m_requiresReload = true;
        Material look = crossbow.GetComponent<MeshRenderer>().sharedMaterial;
        Model(Child(crossbow.gameObject, "attach/Unloaded"), look);
        Model(Child(crossbow.gameObject, "attach/Loaded"), look);
        Model(Child(crossbow.gameObject, "attach/Loaded/default"), look);

        ItemDrop bow = Item("BowDraugrFang", "$item_bow_draugrfang", ItemDrop.ItemData.ItemType.Bow, 1, 1.5f);
        shared = bow.m_itemData.m_shared;
        shared.m_ammoType = "$ammo_arrows";
        shared.m_skillType = Skills.SkillType.Bows;
        shared.m_attack.m_drawAnimationState = "bow_aim";
        GameObject model = Child(bow.gameObject, "attach/DraugrFangBow");
        Model(model, bow.GetComponent<MeshRenderer>().sharedMaterial);
        Particles(Child(model, "poison_drips"));
        Particles(Child(bow.gameObject, "attach/fx_poison"));
    }

    private static void Armour()
    {
        ItemDrop helmet = Item("HelmetDrake", "$item_helmet_drake", ItemDrop.ItemData.ItemType.Helmet, 1, 1f);
        Model(Child(helmet.gameObject, "attach"), helmet.GetComponent<MeshRenderer>().sharedMaterial);
        Child(helmet.gameObject, "equipoffset");
        helmet.m_itemData.m_shared.m_armor = 24f;

        foreach ((string name, string token, ItemDrop.ItemData.ItemType type) in new[]
        {
            ("ArmorWolfChest", "$item_chest_wolf", ItemDrop.ItemData.ItemType.Chest),
            ("ArmorWolfLegs", "$item_legs_wolf", ItemDrop.ItemData.ItemType.Legs),
        })
        {
            ItemDrop armour = Item(name, token, type, 1, 10f);
            ItemDrop.ItemData.SharedData shared = armour.m_itemData.m_shared;
            shared.m_armor = 24f;
            shared.m_armorMaterial = new Material(s_playerShader) { name = name + "_body" };
            Model(Child(armour.gameObject, "attach_skin"), armour.GetComponent<MeshRenderer>().sharedMaterial);
            Model(Child(armour.gameObject, "attach_cape"), armour.GetComponent<MeshRenderer>().sharedMaterial);
        }
    }

    private static void Pieces()
    {
        Piece wall = Build("woodwall", "$piece_woodwall", ("FineWood", 2));
        Model(wall.gameObject, new Material(s_pieceShader) { name = "woodwall" });

        Piece ward = Build("guard_stone", "$piece_guardstone", ("FineWood", 5), ("Stone", 5));
        GameObject stone = ward.gameObject;
        PrivateArea area = stone.AddComponent<PrivateArea>();
        area.m_name = "$piece_guardstone";
        area.m_radius = 32f;
        Child(stone, "PlayerBase");
        Child(stone, "InRangeIndicator").SetActive(false);
        GameObject way = Child(stone, "WayEffect");
        Glow(way, new Color(1f, 0.6f, 0.3f), 6f, 1f);
        Particles(way);
        way.SetActive(false);

        GameObject segment = Child(s_root.gameObject, "_AreaMarkerSegment");
        Model(segment, new Material(Shader.Find("Standard")) { name = "ward_circle" });
        GameObject marker = Child(stone, "AreaMarker");
        CircleProjector projector = marker.AddComponent<CircleProjector>();
        projector.m_radius = area.m_radius;
        projector.m_nrOfSegments = 80;
        projector.m_prefab = segment;
        marker.SetActive(false);

        GameObject look = Child(stone, "new/default");
        Model(look, new Material(s_pieceShader) { name = "guardstone" }, new Material(Shader.Find("Standard")) { name = "guardstone_glow" });
        look.AddComponent<MeshCollider>().sharedMesh = s_mesh;

        foreach ((string name, string token) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge") })
        {
            Piece station = Build(name, token, ("FineWood", 10), ("Stone", 4));
            Model(station.gameObject, new Material(s_pieceShader) { name = name });
            station.gameObject.AddComponent<CraftingStation>().m_name = token;
        }

        Piece smelting = Build("smelter", "$piece_smelter", ("Stone", 20));
        Model(smelting.gameObject, new Material(s_pieceShader) { name = "smelter" });
        Smelter smelter = smelting.gameObject.AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        smelter.m_secPerProduct = 3f;
        smelter.m_conversion = new List<Smelter.ItemConversion>
        {
            Conversion("CopperOre", "Copper"),
            Conversion("SilverOre", "Silver"),
        };

        ItemDrop hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        PieceTable table = Prefab("_HammerPieceTable", false).AddComponent<PieceTable>();
        table.m_pieces = new List<GameObject> { wall.gameObject, stone, s_byName["piece_workbench"], s_byName["forge"], smelting.gameObject };
        hammer.m_itemData.m_shared.m_buildPieces = table;
    }

    /// <summary>The meteorite, a creature with its trophy, a boss, a tree, a rock, a pickable and a grave.</summary>
    private static void World()
    {
        GameObject meteorite = Prefab("MineRock_Meteorite", true);
        MineRock rock = meteorite.AddComponent<MineRock>();
        rock.m_name = "$piece_meteorite";
        rock.m_health = 100f;
        rock.m_minToolTier = 2;
        rock.m_dropItems = new DropTable
        {
            m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = s_byName["FlametalOreNew"], m_stackMin = 1, m_stackMax = 2, m_weight = 1f } },
            m_dropMin = 2,
            m_dropMax = 4,
        };
        Model(Child(meteorite, "model"), s_rock);
        Glow(Child(meteorite, "Point light"), Ember, 12f, 1.5f);
        Particles(Child(meteorite, "smoke"));

        Character boar = Creature("Boar", "$enemy_boar", 10f);
        boar.gameObject.AddComponent<CharacterDrop>().m_drops = new List<CharacterDrop.Drop>
        {
            new CharacterDrop.Drop { m_prefab = s_byName["TrophyBoar"], m_amountMin = 1, m_amountMax = 1, m_chance = 0.1f, m_levelMultiplier = true },
        };
        Creature("Eikthyr", "$enemy_eikthyr", 500f).m_boss = true;

        Model(Prefab("Beech1", true), s_rock).gameObject.AddComponent<TreeBase>();
        Model(Prefab("rock4_coast", true), s_rock).gameObject.AddComponent<Destructible>();
        Model(Prefab("Pickable_Mushroom", true), s_rock).gameObject.AddComponent<Pickable>();
        Model(Prefab("Player_tombstone", true), s_rock).gameObject.AddComponent<TombStone>();
    }

    /// <summary>The local player's prefab: not persistent, with its equipment and a rig to hold it.</summary>
    private static void PlayerPrefab()
    {
        GameObject player = Prefab("Player", true);
        player.GetComponent<ZNetView>().m_persistent = false;
        player.AddComponent<Player>();
        player.AddComponent<VisEquipment>();
        GameObject visual = Child(player, "Visual");
        // The parameter list is set directly here. In Unity, Animator.parameters is read-only and
        // filled from the assigned animator controller.
        visual.AddComponent<Animator>().parameters = new[]
        {
            new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "bow_aim", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "crossbow_fire", type = AnimatorControllerParameterType.Trigger },
        };
        Model(Child(visual, "body"), new Material(s_playerShader) { name = "PlayerMaterial" });
        var bones = new Dictionary<string, GameObject> { { "Armature", Child(visual, "Armature") } };
        foreach ((string name, string parent, Vector3 at) in s_bones)
        {
            bones[name] = Child(bones[parent], name);
            bones[name].transform.localPosition = at;
        }
    }

    /// <summary>The effects the show borrows from; effects have no network view.</summary>
    private static void Effects()
    {
        GameObject ashland = Prefab("projectile_ashlandmeteor", false);
        GameObject visual = Child(ashland, "visual");
        Glow(Model(visual, s_rock), Ember, 20f, 2f);
        Particles(Child(ashland, "flames_world"));

        GameObject fader = Child(Prefab("projectile_meteor_fader", false), "visual");
        Model(fader, s_rock);
        Glow(Child(fader, "Point light"), Ember, 15f, 1.5f);
        Particles(Child(fader, "flames"));

        GameObject bonfire = Prefab("fx_BonfireFlames", false);
        GameObject smoke = Child(bonfire, "Smoke");
        smoke.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        smoke.transform.localScale = Vector3.one * 0.5f;
        ParticleSystem.MainModule smokeMain = Particles(smoke).main;
        smokeMain.startColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
        Particles(Child(bonfire, "flames"));
        Glow(Child(bonfire, "Point light"), Ember, 8f, 1f);

        GameObject hit = Prefab("fx_fader_meteor_hit", false);
        ParticleSystem sparks = Particles(Child(hit, "Sparks"));
        ParticleSystem.MainModule sparksMain = sparks.main;
        sparksMain.loop = false;
        sparks.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 40f) });
        Particles(Child(hit, "dust"));
        Glow(Child(hit, "Point light"), Ember, 20f, 3f);

        GameObject god = Prefab("vfx_GodExplosion", false);
        Particles(Child(god, "blast"));
        Particles(Child(god, "rays"));
        Glow(Child(god, "Point light"), Color.white, 30f, 3f);

        GameObject siege = Prefab("fx_siegebomb_explosion", false);
        CamShaker shaker = siege.AddComponent<CamShaker>();
        shaker.m_strength = 2f;
        shaker.m_range = 40f;
        Particles(Child(siege, "explosion"));
        Particles(Child(siege, "smoke"));
        Glow(Child(siege, "Point light"), Ember, 25f, 3f);

        GameObject winter = Prefab("fx_fimbulvinter_meteor_hit", false);
        Particles(Child(winter, "impact"));
        Particles(Child(winter, "snow"));

        GameObject flash = Prefab("AshlandsFlash", false);
        Glow(flash, new Color(1f, 0.8f, 0.6f), 200f, 4f);
        Particles(Child(flash, "flash"));

        GameObject dome = Prefab("fx_shieldgenerator_domehit", false);
        dome.AddComponent<ShieldDomeParticleColor>().m_particleSystems = new[] { Particles(Child(dome, "hit")), Particles(Child(dome, "ring")) };

        GameObject poison = Prefab("vfx_Poison", false);
        foreach (string part in new[] { "drips", "smoke" })
        {
            ParticleSystem system = Particles(Child(poison, part));
            ParticleSystem.MainModule main = system.main;
            main.startColor = new Color(0.4f, 0.8f, 0.2f, 0.7f);
            var fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(new Color(0.5f, 1f, 0.3f), 0f), new GradientColorKey(new Color(0.2f, 0.5f, 0.1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule over = system.colorOverLifetime;
            over.enabled = true;
            over.color = fade;
        }

        Glow(Child(poison, "Point light"), new Color(0.4f, 1f, 0.2f), 3f, 1f);

        foreach (string name in new[] { "CrossbowGold_BloodLightning", "BowGold_BloodLightning" })
        {
            GameObject vfx = Child(Prefab(name, false), "attach/VFX");
            Particles(vfx, new Material(s_particles) { name = "lightning" });
            vfx.GetComponent<ParticleSystemRenderer>().trailMaterial = new Material(s_particles) { name = "lightning_trail" };
            Glow(vfx, new Color(1f, 0.2f, 0.2f), 3f, 1f);
        }

        foreach (string name in new[] { "sfx_fader_meteor_impact", "sfx_bombsiege_explosion" })
        {
            AudioSource source = Prefab(name, false).AddComponent<AudioSource>();
            source.outputAudioMixerGroup = s_sfx;
            source.spatialBlend = 1f;
        }
    }

    /// <summary>A new prefab under the inactive root, listed, with a network view if the game networks it.</summary>
    private static GameObject Prefab(string name, bool networked)
    {
        GameObject prefab = Child(s_root.gameObject, name);
        if (networked)
        {
            prefab.AddComponent<ZNetView>();
        }

        Prefabs.Add(prefab);
        s_byName[name] = prefab;
        return prefab;
    }

    /// <summary>The child at the path, made (with any missing steps) where it is not there yet.</summary>
    private static GameObject Child(GameObject parent, string path)
    {
        Transform at = parent.transform;
        foreach (string step in path.Split('/'))
        {
            Transform next = at.Find(step);
            if (next == null)
            {
                next = new GameObject(step).transform;
                next.SetParent(at, false);
            }

            at = next;
        }

        return at.gameObject;
    }

    /// <summary>An item: its ground model with a material of its own and its shared data.</summary>
    private static ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack, float weight)
    {
        GameObject prefab = Prefab(name, true);
        Model(prefab, new Material(s_itemShader) { name = name });
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        return item;
    }

    /// <summary>A build piece with its recoverable costs, its wear and its network view.</summary>
    private static Piece Build(string name, string token, params (string Item, int Amount)[] costs)
    {
        GameObject prefab = Prefab(name, true);
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = System.Array.ConvertAll(costs, cost => new Piece.Requirement
        {
            m_resItem = s_byName[cost.Item].GetComponent<ItemDrop>(),
            m_amount = cost.Amount,
            m_recover = true,
        });
        prefab.AddComponent<WearNTear>();
        return piece;
    }

    private static Character Creature(string name, string token, float health)
    {
        GameObject prefab = Prefab(name, true);
        Model(Child(prefab, "Visual"), new Material(s_itemShader) { name = name });
        Character character = prefab.AddComponent<Character>();
        character.m_name = token;
        character.m_health = health;
        return character;
    }

    private static Smelter.ItemConversion Conversion(string from, string to)
    {
        return new Smelter.ItemConversion { m_from = s_byName[from].GetComponent<ItemDrop>(), m_to = s_byName[to].GetComponent<ItemDrop>() };
    }

    /// <summary>A mesh filter with the shared mesh and a renderer with the materials.</summary>
    private static MeshRenderer Model(GameObject go, params Material[] materials)
    {
        go.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    private static ParticleSystem Particles(GameObject go, Material material = null)
    {
        ParticleSystem system = go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = material ?? s_particles;
        return system;
    }

    private static Light Glow(Component on, Color colour, float range, float intensity) => Glow(on.gameObject, colour, range, intensity);

    private static Light Glow(GameObject go, Color colour, float range, float intensity)
    {
        Light light = go.AddComponent<Light>();
        light.color = colour;
        light.range = range;
        light.intensity = intensity;
        return light;
    }
}
