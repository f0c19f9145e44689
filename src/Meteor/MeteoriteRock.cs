using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EternalMeteor.Items;
using EternalMeteor.Logic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EternalMeteor.Meteor
{
    // A rock out of a crater: a MineRock whose name and loot come from the landing, hot until it cools.
    internal sealed class MeteoriteRock : MonoBehaviour
    {
        internal const string PrefabName = "EternalMeteor_Meteorite";
        internal static readonly int PrefabHash = PrefabName.GetStableHashCode();
        internal const string NameToken = "$em_meteorite";
        internal const float Sink = 1.8f;           // how far the rock is set into the ground
        /// <summary>
        /// This is read to tell when the last hit has broken the rock.
        /// </summary>
        const string HealthKey = "Health0";         // the rock's health as its ZDO keeps it
        const float CentreAboveFloor = 2f;          // the middle of the rock above the ground

        // what the metal in the rock burns like
        static readonly Dictionary<string, Color> s_metalColours = new Dictionary<string, Color>
        {
            { "CopperOre", new Color(1f, 0.5f, 0.2f) }, { "TinOre", new Color(0.85f, 0.9f, 0.95f) },
            { "Bronze", new Color(1f, 0.75f, 0.3f) }, { "IronScrap", new Color(0.8f, 0.32f, 0.22f) },
            { "SilverOre", new Color(0.7f, 0.88f, 1f) }, { "BlackMetalScrap", new Color(0.55f, 0.35f, 0.75f) },
            { "FlametalOreNew", new Color(1f, 0.38f, 0.1f) }, { "EternalMeteor_StrangeOre", new Color(0.85f, 0.06f, 0.08f) },
        };

        static readonly System.Random s_rng = new System.Random();

        ZNetView _nview;
        MineRock _rock;
        Light _light;
        float _lightIntensity;
        Color _lightColour;
        ParticleSystem _smoke;
        GameObject _sparkles;
        string _applied;      // the loot the rock was last drawn as; rebuilt only when it changes
        bool _wasHot;
        bool _dropped;

        readonly List<Material> _hotMaterials = new List<Material>();

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _rock = GetComponent<MineRock>();
            _light = GetComponentInChildren<Light>();
            _smoke = transform.Find("smoke")?.GetComponent<ParticleSystem>();
            if (_light != null) { _lightIntensity = _light.intensity; _lightColour = _light.color; }
            if (_rock != null) _rock.m_onHit += OnHit;
            // Loot that is already in the ZDO is applied here, so a rock loaded from the world
            // shows its name before the first Refresh.
            if (_nview != null && _nview.IsValid()) Apply(_nview.GetZDO().GetString(MeteorCrater.LootKey, ""));
        }

        void Start()
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Refresh runs on every peer, the server included, so the name follows loot that
            // another peer writes into the ZDO.
            InvokeRepeating(nameof(Refresh), 1f, 2f);
            // The glow and the cooling are visual only, so a headless server skips them.
            if (EternalMeteorPlugin.IsHeadless) return;
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
                foreach (var m in r.materials) if (m.HasProperty("_EmissionColor")) _hotMaterials.Add(m);
            InvokeRepeating(nameof(Cool), 0f, 0.25f);
        }

        void Refresh()
        {
            if (!_nview.IsValid() || _dropped) return;
            try
            {
                ZDO zdo = _nview.GetZDO();
                string loot = zdo.GetString(MeteorCrater.LootKey, "");
                // a rock from before the Strange ore came in gets its roll once, by its owner
                if (_nview.IsOwner() && !MeteorLoot.HasRolled(loot, "EternalMeteor_StrangeOre"))
                {
                    string rolled = MeteorLoot.WithRoll(loot, s_rng, StrangeItems.OreMaterial(false), ConfigManager.StrangeOreChance.Value);
                    // The result is written to the ZDO only when the roll changed the loot, so
                    // other peers pick it up through their own Refresh.
                    if (rolled != loot)
                    {
                        zdo.Set(MeteorCrater.LootKey, rolled);
                        Log.Info("Rock", "meteorite from before the Strange ore roll made it: " + rolled);
                        loot = rolled;
                    }
                }
                Apply(loot);
            }
            catch (Exception e) { Log.ErrorOnce("Rock", "MeteoriteRock.Refresh", e); }
        }

        // called by the spawn with the rock's loot and the time it landed
        internal void Init(string loot, long bornMilliseconds)
        {
            ZDO zdo = _nview.GetZDO();
            // A null loot is stored as empty text, so later reads get no entries.
            zdo.Set(MeteorCrater.LootKey, loot ?? string.Empty);
            zdo.Set(MeteorCrater.BornKey, bornMilliseconds);
            Apply(loot);
        }

        void Apply(string loot)
        {
            // the loot is dropped by OnHit, so the rock's own table stays empty; its name lists what it holds
            if (_rock == null || loot == _applied) return;
            _applied = loot;
            List<LootEntry> entries = MeteorLoot.Deserialize(loot);
            var parts = new List<string>();
            foreach (LootEntry e in entries)
            {
                ItemDrop prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(e.Prefab)?.GetComponent<ItemDrop>() : null;
                // Entries naming an item the game does not know are left out of the name, and
                // DropStacks skips them as well.
                if (prefab == null) { Log.Warning("Rock", $"meteorite material {e.Prefab} is not an item of this game"); continue; }
                // Amounts are shown after the world resource rate, so the name matches what will
                // drop.
                parts.Add($"{MeteorLoot.Scaled(e.Amount, Game.m_resourceRate)} {prefab.m_itemData.m_shared.m_name}");
            }
            _rock.m_dropItems = new DropTable();
            _rock.m_health = ConfigManager.RockHealth.Value;
            _rock.m_minToolTier = ConfigManager.MinPickaxeTier.Value;
            _rock.m_name = parts.Count > 0
                ? $"{NameToken}\n<color=#E8B060><size=85%>{string.Join(", ", parts)}</size></color>" : NameToken;
            if (!EternalMeteorPlugin.IsHeadless) Sparkle(entries.Select(e => e.Prefab));
        }

        void OnHit()
        {
            // Health is read from the ZDO, so the loot drops only once the rock is broken; the
            // flag keeps repeated hits from dropping it twice.
            if (_dropped || !_nview.IsValid() || _nview.GetZDO().GetFloat(HealthKey, _rock.m_health) > 0f) return;
            _dropped = true;

            // the rock's loot, one pickup per stack of the item's max stack size, dropped by the plugin
            // so it outlives the rock
            Vector3 spot = transform.position + Vector3.up * (CentreAboveFloor + Sink);
            // The loot is read from what was last applied, which is what the name showed.
            EternalMeteorPlugin.Instance.StartCoroutine(DropStacks(spot, MeteorLoot.Deserialize(_applied)));
        }

        static IEnumerator DropStacks(Vector3 spot, List<LootEntry> loot)
        {
            yield return new WaitForSeconds(0.2f);              // the pickups spawn after the rock is gone
            if (ObjectDB.instance == null) yield break;
            int dropped = 0;
            foreach (LootEntry e in loot)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(e.Prefab);
                var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                int amount = MeteorLoot.Scaled(e.Amount, Game.m_resourceRate);
                // Each pickup holds at most one max stack, so a large amount arrives as several
                // pickups.
                foreach (int stack in MeteorLoot.Stacks(amount, item.m_itemData.m_shared.m_maxStackSize))
                {
                    // Pickups are spread within 1.2 units across and up to 0.6 units up, so they
                    // do not spawn inside one another.
                    Vector2 ring = Random.insideUnitCircle * 1.2f;
                    Vector3 pos = spot + new Vector3(ring.x, Random.Range(0f, 0.6f), ring.y);
                    ItemDrop drop = Instantiate(itemPrefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<ItemDrop>();
                    ItemDrop.OnCreateNew(drop, false);
                    drop.SetStack(stack);
                }
                // The log counts the scaled amounts, even for stacks that failed to spawn.
                dropped += amount;
            }
            Log.Info("Rock", $"meteorite broken: {dropped} items dropped ({MeteorLoot.Serialize(loot)} before the resource rate)");
        }

        void Cool()
        {
            if (!_nview.IsValid() || ZNet.instance == null) return;
            // The landing time is kept in milliseconds and the clock in seconds, hence the
            // division by 1000.
            double age = ZNet.instance.GetTimeSeconds() - _nview.GetZDO().GetLong(MeteorCrater.BornKey, 0L) / 1000.0;
            // The burn time is at least one second, which keeps the division away from zero; a
            // rock older than its burn time has a burn of 0.
            float burn = Mathf.Clamp01(1f - (float)age / Mathf.Max(1f, ConfigManager.CraterBurnSeconds.Value));
            // With a burn time of 600, a rock 300 seconds old keeps a quarter of its heat.
            burn *= burn;                       // it stays hot a while after landing, then fades fast

            if (_light != null) { _light.intensity = _lightIntensity * (1f + 3f * burn); _light.color = Color.Lerp(_lightColour, new Color(1f, 0.6f, 0.3f), burn); }
            Color emission = new Color(1f, 0.32f, 0.06f) * (4f * burn);
            foreach (Material m in _hotMaterials) m.SetColor("_EmissionColor", emission);
            if (burn > 0f) { _wasHot = true; return; }

            // A rock seen while hot lets its smoke fade out; one that was already cold when loaded
            // clears it at once.
            if (_smoke != null) _smoke.Stop(true, _wasHot ? ParticleSystemStopBehavior.StopEmitting : ParticleSystemStopBehavior.StopEmittingAndClear);
            // Once cold, a rock never heats up again, so the timer stops.
            CancelInvoke(nameof(Cool));
        }

        // each metal in the rock throws a few glinting sparks of its own colour from around the rock's middle
        void Sparkle(IEnumerable<string> prefabs)
        {
            // When the loot changes, the old sparks are removed before the new set is built.
            if (_sparkles != null) Destroy(_sparkles);
            _sparkles = new GameObject("EternalMeteor_Sparkles");
            _sparkles.transform.SetParent(transform, false);
            // The offset is divided by the rock's scale so that the sparks sit at the same height
            // in world units.
            _sparkles.transform.localPosition = Vector3.up * ((CentreAboveFloor + Sink) / Mathf.Max(0.01f, transform.lossyScale.y));
            foreach (string prefab in prefabs)
            {
                GameObject go = MeteorEffects.CopyPart("fx_fader_meteor_hit", "Sparks", _sparkles.transform);
                // If the source effect cannot be copied, no sparks are made for any metal.
                if (go == null) return;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);    // the sparks should go up and out
                var ps = go.GetComponent<ParticleSystem>();
                // The copied effect is stopped before its settings change, since several of them
                // cannot be set while it plays.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.duration = 2f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
                main.gravityModifier = -0.05f;                                  // they drift slowly upwards
                main.simulationSpace = ParticleSystemSimulationSpace.World;     // the sparks stay where they were thrown
                main.startColor = new ParticleSystem.MinMaxGradient(s_metalColours.TryGetValue(prefab, out Color c) ? c : Color.white);
                var emission = ps.emission;
                emission.rateOverTime = 5f;
                // The bursts are cleared so only the steady rate of 5 sparks a second remains.
                emission.SetBursts(Array.Empty<ParticleSystem.Burst>());
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 2.4f;
                ps.Play(true);
            }
        }
    }
}
