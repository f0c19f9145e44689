/*
 * A networked crater steps through three stages kept in its ZDO: new, dug and rock. Every half
 * second Tick reads the age from the born time stored in the ZDO. Each instance lights or puts out
 * its own local fires. Only the owner, and only while the zone is loaded, moves the stage on: it
 * digs the terrain, waits briefly, raises the meteorite with the stored loot, and destroys the
 * crater once the burn time has passed. Because the stage is stored in the ZDO, a new owner
 * carries on from the saved stage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Meteor;

internal sealed class MeteorCrater : MonoBehaviour
{
    internal const string PrefabName = "EternalMeteor_Crater";

    internal static readonly int PrefabHash = PrefabName.GetStableHashCode();

    internal static readonly int LootKey = "eternalmeteor_loot".GetStableHashCode();

    /// <summary>
    /// Holds the birth time in milliseconds, as the division in Tick shows.
    /// </summary>
    internal static readonly int BornKey = "eternalmeteor_born".GetStableHashCode();

    private static readonly int StageKey = "eternalmeteor_stage".GetStableHashCode();

    private const float RockDelay = 1.5f;

    private const float FireSafetySeconds = 15f;

    private const int StageNew = 0;

    private const int StageDug = 1;

    private const int StageRock = 2;

    private ZNetView _nview;

    private readonly List<GameObject> _fires = new List<GameObject>();

    /// <summary>
    /// -1 means this instance did not do the digging. A crater found at the dug stage then raises
    /// its rock at once, with no delay.
    /// </summary>
    private float _dugAt = -1f;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        if (_nview != null && _nview.IsValid())
        {
            // An instance without a valid network view never ticks.
            InvokeRepeating("Tick", 0.25f, 0.5f);
        }
    }

    private void Tick()
    {
        if (!_nview.IsValid() || ZNet.instance == null)
        {
            return;
        }

        try
        {
            ZDO zdo = _nview.GetZDO();
            // Converts born from milliseconds: a server time of 130 s and a born value of 100000
            // give an age of 30 s.
            double age = ZNet.instance.GetTimeSeconds() - zdo.GetLong(BornKey) / 1000.0;
            UpdateFires(age, zdo.GetInt(StageKey));
            if (_nview.IsOwner() && ZoneSystem.instance.IsZoneLoaded(transform.position))
            {
                Advance(zdo, age);
            }
        }
        catch (Exception ex)
        {
            // A failing tick is logged through ErrorOnce, and the next tick runs as usual.
            Log.ErrorOnce("Rock", "MeteorCrater.Tick", ex);
        }
    }

    private void Advance(ZDO zdo, double age)
    {
        int stage = zdo.GetInt(StageKey);
        if (stage == StageNew)
        {
            Vector3 ground = Ground(transform.position);
            MeteorPrefabs.DigCrater(ground);
            // The stage is written right after digging so the next tick does not dig again.
            zdo.Set(StageKey, StageDug);
            _dugAt = Time.time;
            return;
        }

        if (stage == StageDug)
        {
            if (_dugAt > 0f && Time.time - _dugAt < RockDelay)
            {
                return;
            }

            RaiseMeteorite(zdo);
            zdo.Set(StageKey, StageRock);
            return;
        }

        // At the rock stage, the owner destroys the crater once its age passes the burn time.
        if (age > BurnSeconds)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Read on every use, so a config change reaches craters that already exist.
    /// </summary>
    private static float BurnSeconds => ConfigManager.CraterBurnSeconds.Value;

    private void RaiseMeteorite(ZDO zdo)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(MeteoriteRock.PrefabHash);
        if (prefab == null)
        {
            Log.Error("Rock", "the meteorite prefab is not registered: no rock for this crater");
            return;
        }

        // The rock sits 1.8 below the ground, sunk into the crater, with any heading and up to 8
        // degrees of tilt.
        Vector3 center = Ground(transform.position) + Vector3.down * 1.8f;
        Quaternion rotation = Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f));
        GameObject rock = UnityEngine.Object.Instantiate(prefab, center, rotation);
        // The rock gets the crater's loot string and the same born value.
        rock.GetComponent<MeteoriteRock>().Init(zdo.GetString(LootKey), zdo.GetLong(BornKey));
        Log.Info("Rock", string.Format("meteorite raised at ({0:0}, {1:0}, {2:0}): {3}", center.x, center.y, center.z, zdo.GetString(LootKey)));
    }

    private void UpdateFires(double age, int stage)
    {
        // A headless server lights no fire.
        bool burning = age < BurnSeconds && stage == StageRock && !EternalMeteorPlugin.IsHeadless;
        // A non-empty _fires is the only guard against lighting twice. Fires are lit for the time
        // still left and put out once the condition turns false.
        if (burning && _fires.Count == 0)
        {
            LightFires((float)(BurnSeconds - age));
        }
        else if (!burning && _fires.Count > 0)
        {
            foreach (GameObject fire in _fires)
            {
                MeteorEffects.Extinguish(fire);
            }
            _fires.Clear();
        }
    }

    private void LightFires(float seconds)
    {
        float radius = Mathf.Max(4f, ConfigManager.CraterRadius.Value);
        // Seeded from the crater's ZDO id rather than at random, so the same crater gets the same
        // layout whenever it is lit again on this peer.
        System.Random random = new System.Random(_nview.GetZDO().m_uid.GetHashCode());
        for (int i = 0; i < 7; i++)
        {
            // Each of the seven fires owns a seventh of the circle plus up to 0.6 of a slot of
            // jitter. For example, fire 2 falls between 2/7 and 2.6/7 of a turn.
            double angle = (i + random.NextDouble() * 0.6) / 7.0 * Mathf.PI * 2.0;
            // Distance is 35% to 90% of the radius, and the radius is never below 4.
            float reach = radius * (0.35f + 0.55f * (float)random.NextDouble());
            Vector3 at = transform.position + new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle)) * reach;
            // Effects live 15 s longer than the burn, so they do not run out before UpdateFires
            // puts them out.
            AddFire(MeteorEffects.Spawn("fx_BonfireFlames", Ground(at), Quaternion.identity, 1f + (float)random.NextDouble() * 0.8f, seconds + FireSafetySeconds));
        }

        AddFire(MeteorEffects.Spawn("fx_BonfireFlames", Ground(transform.position) + Vector3.up * 2f, Quaternion.identity, 3f, seconds + FireSafetySeconds));

        GameObject glowObject = new GameObject("EternalMeteor_CraterGlow");
        glowObject.transform.SetParent(transform, false);
        glowObject.transform.position = Ground(transform.position) + Vector3.up * 3f;
        Light glow = glowObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = MeteorEffects.Ember;
        glow.range = radius * 3f;
        glow.intensity = 2.2f;
        glow.shadows = LightShadows.None;
        // The glow is tracked with the fires, so it goes out with them.
        _fires.Add(glowObject);
    }

    private void AddFire(GameObject fire)
    {
        if (fire != null)
        {
            // Parents while keeping the world position.
            fire.transform.SetParent(transform, true);
            _fires.Add(fire);
        }
    }

    private static Vector3 Ground(Vector3 point)
    {
        // Where no ground is found, the point's own height is kept.
        point.y = MeteorEffects.GroundOr(point, point.y);
        return point;
    }
}
