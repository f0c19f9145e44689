/*
 * Runs meteors on the server. Each frame it checks that this peer is the server and that the world
 * and network systems exist, and drops all pending state if not. Otherwise it may launch a
 * scheduled random meteor, lands meteors whose time has come, and updates the sites. Launch moves
 * the target clear of nearby domes and plans a path that may bounce off a dome. It then rolls the
 * loot, broadcasts the event and keeps it in a falling list. UpdateLandings later removes it,
 * destroys what lies in the unloaded impact area and creates the crater.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EternalMeteor.Items;
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Meteor;

internal sealed class MeteorDirector : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the last director to wake is the one kept.
    /// </summary>
    internal static MeteorDirector Instance { get; private set; }

    private const float StartDistance = 1100f;

    private const double LeadSeconds = 0.6;

    private const float BounceSeconds = 2.6f;

    private const float DomeSearchRange = 400f;

    /// <summary>
    /// Players at or above this height are not chosen as anchors.
    /// </summary>
    private const float DungeonHeight = 1000f;

    private const int TargetAttempts = 12;

    private readonly System.Random _rng = new System.Random();

    private readonly OreCadence _strangeOre = new OreCadence();

    private readonly List<MeteorEvent> _falling = new List<MeteorEvent>();

    /// <summary>
    /// -1 means nothing is scheduled, so the next UpdateRandomMeteors picks a time counted from
    /// now.
    /// </summary>
    private double _nextRandom = -1d;

    private int _nextId = 1;

    private void Awake()
    {
        Instance = this;
        // Changing the interval bounds or the random toggle drops the schedule, and a new time is
        // then drawn with the new values.
        ConfigManager.MinIntervalMinutes.SettingChanged += delegate
        {
            _nextRandom = -1d;
        };
        ConfigManager.MaxIntervalMinutes.SettingChanged += delegate
        {
            _nextRandom = -1d;
        };
        ConfigManager.RandomMeteors.SettingChanged += delegate
        {
            _nextRandom = -1d;
        };
        ConfigManager.MapPins.SettingChanged += delegate(object sender, EventArgs args)
        {
            MeteorSites.Resend();
        };
    }

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null || ZNetScene.instance == null || ZRoutedRpc.instance == null)
        {
            // On a client, or before the world is ready, falling meteors are forgotten rather than
            // landed later.
            _nextRandom = -1d;
            _falling.Clear();
            MeteorSites.Reset();
            return;
        }

        double now = ZNet.instance.GetTimeSeconds();
        try
        {
            UpdateRandomMeteors(now);
            UpdateLandings(now);
            MeteorSites.Update(now);
        }
        catch (Exception ex)
        {
            Log.ErrorOnce("Meteor", "MeteorDirector.Update", ex);
        }
    }

    internal void Launch(Vector3 target, long anchor, string reason, bool ignoreProgression = false)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        List<EternalMeteor.Logic.Dome> domes = WorldScan.FindDomes(target, DomeSearchRange);
        // Crater radius plus 2 is kept between the target and any dome. Planning uses the larger
        // of that distance and the bounce margin.
        float keepClear = ConfigManager.CraterRadius.Value + 2f;
        target = VectorConversions.ToVector3(Domes.KeepClear(domes, VectorConversions.ToVec3(target), keepClear));
        target.y = GroundHeight(target);
        float direction = (float)(_rng.NextDouble() * 360.0);
        // The heading is random from 0 to 360 degrees, and the grazing angle from 38 to 58.
        float grazing = 38f + (float)(_rng.NextDouble() * 20.0);
        float margin = Mathf.Max(ConfigManager.BounceMargin.Value, keepClear);
        Trajectory plan = Trajectory.Plan(VectorConversions.ToVec3(target), direction, grazing, StartDistance, ConfigManager.FallSeconds.Value, domes, margin, BounceSeconds);
        Vector3 landing = VectorConversions.ToVector3(plan.Landing);
        // Only a bounced landing is a new point whose ground height must be looked up.
        if (plan.Deflected)
        {
            landing.y = GroundHeight(landing);
        }

        // Without a bounce, Burst is the landing point itself.
        MeteorEvent meteor = new MeteorEvent
        {
            Id = _nextId++,
            LaunchTime = ZNet.instance.GetTimeSeconds() + LeadSeconds,
            Start = VectorConversions.ToVector3(plan.Start),
            Target = target,
            Burst = plan.Deflected ? VectorConversions.ToVector3(plan.Burst) : landing,
            Landing = landing,
            FallSeconds = plan.FallSeconds,
            BurstSeconds = plan.BurstSeconds,
            LandingSeconds = plan.LandingSeconds,
            Deflected = plan.Deflected,
            Radius = ConfigManager.ImpactRadius.Value,
            Anchor = anchor,
            Loot = RollLoot(ignoreProgression),
            Seed = _rng.Next()
        };
        if (plan.Deflected)
        {
            // DomeIndex is read only when the path was deflected.
            meteor.DomeCentre = VectorConversions.ToVector3(domes[plan.DomeIndex].Centre);
            meteor.DomeRadius = domes[plan.DomeIndex].Radius;
        }

        meteor.Domes.AddRange(domes);
        MeteorNetwork.Broadcast(meteor);
        _falling.Add(meteor);
        Log.Info("Meteor", string.Format("meteor {0} ({1}) falls on {2} in {3:0} s", meteor.Id, reason, Describe(target), meteor.FallSeconds) + (plan.Deflected ? (", bounced by a dome to " + Describe(landing)) : string.Empty) + "; meteorite: " + meteor.Loot);
    }

    private void UpdateRandomMeteors(double now)
    {
        if (!ConfigManager.RandomMeteors.Value)
        {
            _nextRandom = -1d;
            return;
        }

        // The first call after a reset only schedules. Turning random meteors on therefore never
        // launches one at once.
        if (_nextRandom < 0d)
        {
            ScheduleNext(now);
        }
        else if (now >= _nextRandom)
        {
            // The next time is scheduled before launching, so a skipped launch still waits a full
            // interval.
            ScheduleNext(now);
            LaunchRandom();
        }
    }

    private void ScheduleNext(double now)
    {
        double delay = Targeting.NextDelay(_rng, ConfigManager.MinIntervalMinutes.Value * 60.0, ConfigManager.MaxIntervalMinutes.Value * 60.0);
        _nextRandom = now + delay;
        Log.Info("Meteor", $"next random meteor in {delay / 60.0:0.0} min");
    }

    private void LaunchRandom()
    {
        List<KeyValuePair<long, Vector3>> players = PlayersOnTheSurface();
        if (players.Count == 0)
        {
            Log.Debug("Meteor", "no player on the surface: this meteor was skipped");
            return;
        }

        // The anchor player is picked uniformly among those on the surface.
        KeyValuePair<long, Vector3> anchor = players[_rng.Next(players.Count)];
        for (int attempt = 0; attempt < TargetAttempts; attempt++)
        {
            Vector3 point = VectorConversions.ToVector3(Targeting.PointAround(_rng, VectorConversions.ToVec3(anchor.Value), ConfigManager.MinDistance.Value, ConfigManager.MaxDistance.Value));
            float ground = GroundHeight(point);
            // A point counts if ocean targets are allowed or its ground is at least 1 above water
            // level. After 12 misses the meteor is skipped.
            if (ConfigManager.AllowOcean.Value || ground >= ZoneSystem.instance.m_waterLevel + 1f)
            {
                point.y = ground;
                Launch(point, anchor.Key, "random");
                return;
            }
        }

        Log.Info("Meteor", "no dry land found around " + Describe(anchor.Value) + ": this meteor was skipped");
    }

    private void UpdateLandings(double now)
    {
        // Runs backwards so RemoveAt does not shift entries still to be checked.
        for (int i = _falling.Count - 1; i >= 0; i--)
        {
            MeteorEvent meteor = _falling[i];
            if (now >= meteor.LandingTime)
            {
                _falling.RemoveAt(i);
                // Domes are gathered over the impact radius plus the protection radius plus 1.
                List<EternalMeteor.Logic.Dome> domes = WorldScan.FindDomes(meteor.Landing, meteor.Radius + ConfigManager.ProtectionRadius.Value + 1f);
                WorldScan.DestroyUnloaded(meteor, domes);
                WorldScan.CreateCrater(meteor);
                MeteorSites.Landed(meteor.Landing);
            }
        }
    }

    private string RollLoot(bool ignoreProgression)
    {
        bool progression = ConfigManager.FollowProgression.Value;
        // With FollowProgression off every key passes. With it on, a material counts only once its
        // global key is set.
        List<LootMaterial> materials = MeteorLoot.Unlocked(ConfigManager.ParsedMaterials(), (string key) => !progression || ZoneSystem.instance.GetGlobalKey(key));
        materials.RemoveAll(delegate(LootMaterial material)
        {
            // Materials whose prefab is not an item are dropped with a warning. Before ObjectDB
            // exists, none are dropped.
            bool missing = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(material.Prefab) == null;
            if (missing)
            {
                Log.Warning("Config", "material " + material.Prefab + " is not an item of this game: left out of meteorites");
            }

            return missing;
        });
        List<LootEntry> loot = MeteorLoot.Roll(_rng, materials, ConfigManager.MaterialChance.Value);
        LootMaterial ore = StrangeItems.OreMaterial(ignoreProgression);
        if (ore != null)
        {
            bool impure = _strangeOre.Next(_rng, ConfigManager.StrangeOreChance.Value);
            // _strangeOre decides whether the roll happens, so RollOnce is given a chance of
            // exactly 1 or 0.
            MeteorLoot.RollOnce(loot, _rng, ore, impure ? 1f : 0f);
        }

        return MeteorLoot.Serialize(loot);
    }

    private static List<KeyValuePair<long, Vector3>> PlayersOnTheSurface()
    {
        List<KeyValuePair<long, Vector3>> players = new List<KeyValuePair<long, Vector3>>();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // A peer counts only when ready, with a character, and below the dungeon height.
            if (peer.IsReady() && peer.m_characterID != ZDOID.None && peer.m_refPos.y < DungeonHeight)
            {
                players.Add(new KeyValuePair<long, Vector3>(peer.m_uid, peer.m_refPos));
            }
        }

        Player local = Player.m_localPlayer;
        // On a non-dedicated server, the host's own player is added when alive and on the surface.
        if (!ZNet.instance.IsDedicated() && local != null && !local.IsDead() && local.transform.position.y < DungeonHeight)
        {
            players.Add(new KeyValuePair<long, Vector3>(ZNet.GetUID(), local.transform.position));
        }

        return players;
    }

    private static float GroundHeight(Vector3 point)
    {
        float height;
        // Outside loaded zones the generated world height is used instead of the actual ground.
        return ZoneSystem.instance.IsZoneLoaded(point) && ZoneSystem.instance.GetGroundHeight(point, out height)
            ? height
            : WorldGenerator.instance.GetHeight(point.x, point.z);
    }

    private static string Describe(Vector3 point) => $"({point.x:0}, {point.y:0}, {point.z:0})";
}
