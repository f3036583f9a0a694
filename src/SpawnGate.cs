using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ShorterLoading.Reflect;

namespace ShorterLoading
{
    internal static class SpawnGate
    {
        // How often a bed is looked for. The check runs every frame while
        // waiting, so the bed lookup is rate limited.
        private const float BedCheckInterval = 0.25f;

        // The check has to never throw. If it does once it is turned off for
        // the rest of the session.
        private static bool _failed;

        // Where the current wait is aimed.
        private static SpawnKind _trackedKind;
        private static Vector3 _trackedPoint;

        /// <summary>
        /// Null when the field cannot be found; Ready is then false and every spawn keeps the
        /// game's fixed wait.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> _afterDeath =
            Try(() => AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath"),
                "Game.m_respawnAfterDeath", "the fixed wait is kept");
        private static readonly Func<Game, Vector3, float, Bed> _findBed =
            Try(() =>
                AccessTools.MethodDelegate<Func<Game, Vector3, float, Bed>>(
                    AccessTools.Method(typeof(Game), nameof(Game.FindBedNearby),
                        new[] { typeof(Vector3), typeof(float) })),
                "Game.FindBedNearby", "the fixed wait is kept for beds");

        // Client side: the network objects in the spawn point's sector. The
        // area counts as settled once it has objects and has stopped growing
        // for the quiet window, or, when it never grew, once the first wait
        // has passed.
        private static readonly List<ZDO> Nearby = new List<ZDO>();
        private static readonly ArrivalTracker<ZDOID> Arrivals = new ArrivalTracker<ZDOID>();
        private static bool _lowered;
        private static bool _respawnWaitTried;

        // There is no public way to read the game's remaining respawn wait, so
        // the private field is read instead. Null when it could not be read.
        private static AccessTools.FieldRef<Game, float> _respawnWait;

        internal static bool Ready => _afterDeath != null;
        internal static bool Skipped { get; private set; }

        /// <summary>
        /// Reads whether this respawn follows a death; any failure to read counts as not after
        /// death rather than stopping the spawn.
        /// </summary>
        internal static bool AfterDeath(Game game)
        {
            try
            {
                return Ready && _afterDeath(game);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the tracked aim so the next client check starts a fresh arrival watch even when
        /// the point is unchanged.
        /// </summary>
        internal static void Reset()
        {
            _trackedKind = SpawnKind.Unknown;
            _nextBedCheck = 0f;
            Skipped = false;
            _lowered = false;
        }

        internal static void Finish(Game game, bool spawned, float vanilla)
        {
            // FindSpawnPoint does not report whether it skipped the wait, so it
            // is measured: only a lowered wait can leave no more than the
            // vanilla wait to run at spawn time.
            if (!spawned || !ShorterLoadingPlugin.Cfg.LogTiming.Value)
            {
                return;
            }
            // The field is looked up at most once per session, and only when a lowered wait makes
            // the answer matter.
            if (_lowered && !_respawnWaitTried)
            {
                _respawnWaitTried = true;
                try
                {
                    _respawnWait = AccessTools.FieldRefAccess<Game, float>("m_respawnWait");
                }
                catch (Exception e)
                {
                    ShorterLoadingPlugin.Log.LogWarning(
                        "Log timing: Game.m_respawnWait unavailable (" + e.GetType().Name +
                            "); a spawn may be logged as 'fixed wait skipped' when the wait had run out anyway");
                }
            }
            if (_lowered && _respawnWait != null)
            {
                try
                {
                    // Only a lowered wait can leave no more than the vanilla wait to run here, so
                    // this is read as the wait having been skipped.
                    Skipped = _respawnWait(game) <= vanilla;
                    return;
                }
                catch (Exception)
                {
                    // The value matters to nothing else, so no failure latch.
                }
            }
            // Without the field, any lowered wait is logged as skipped, even when the wait had run
            // out anyway.
            Skipped = _lowered;
        }

        internal static SpawnKind Kind(Game game, out Vector3 point)
        {
            var profile = game.GetPlayerProfile();
            // A logout point is used only when not respawning after death; after death a bed or
            // the start location wins.
            if (!_afterDeath(game) && profile.HaveLogoutPoint())
            {
                point = profile.GetLogoutPoint();
                return SpawnKind.LogoutPoint;
            }
            if (profile.HaveCustomSpawnPoint())
            {
                point = profile.GetCustomSpawnPoint();
                return SpawnKind.Bed;
            }
            if (ZoneSystem.instance.GetLocationIcon(game.m_StartLocation, out var pos))
            {
                // The start location's icon position raised by two metres.
                point = pos + Vector3.up * 2f;
                return SpawnKind.StartLocation;
            }
            point = Vector3.zero;
            return SpawnKind.Unknown;
        }

        internal static float WaitFor(Game game, float vanilla)
        {
            _lowered = false;
            // Without the respawn patch a lowered wait would never be used, so the check is
            // skipped and the vanilla wait kept.
            if (_failed || !ShorterLoadingPlugin.IsApplied(typeof(Patch_Game_RequestRespawnStart)))
            {
                SpawnTiming.Observe(SpawnKind.Unknown, Vector3.zero);
                return vanilla;
            }
            SpawnKind kind;
            Vector3 point;
            try
            {
                kind = Kind(game, out point);
            }
            catch (Exception ex)
            {
                return Fail(ex, vanilla);
            }
            SpawnTiming.Observe(kind, point);
            try
            {
                var wait = Decide(game, kind, point, vanilla);
                // Decide returns -1 to drop the wait, so anything below vanilla marks the wait as
                // lowered for Finish.
                _lowered = wait < vanilla;
                return wait;
            }
            catch (Exception ex)
            {
                return Fail(ex, vanilla);
            }
        }

        private static float Fail(Exception ex, float vanilla)
        {
            // Latched for the session so a throwing check cannot fail again on every frame of the
            // wait.
            _failed = true;
            ShorterLoadingPlugin.Log.LogError("Spawn check failed, keeping the game's fixed wait for this session: " + ex);
            return vanilla;
        }

        private static float Decide(Game game, SpawnKind kind, Vector3 point, float vanilla)
        {
            var cfg = ShorterLoadingPlugin.Cfg;
            // The start location and unknown points always keep the vanilla wait; only saved aims
            // are shortened.
            if ((kind != SpawnKind.LogoutPoint && kind != SpawnKind.Bed) ||
                !cfg.Enabled.Value || !cfg.SkipFixedWait.Value)
            {
                return vanilla;
            }
            // A client also waits until the data around the spawn point has
            // stopped arriving; the server has it on its own.
            if (!ZNet.instance.IsServer() && !ClientSettled(kind, point, cfg))
            {
                return vanilla;
            }
            if (!NeighbourZonesLoaded(point))
            {
                return vanilla;
            }
            if (kind == SpawnKind.LogoutPoint)
            {
                // For a logout point only the ground decides.
                return ZoneSystem.instance.GetGroundHeight(point, out _) ? -1f : vanilla;
            }
            // A bed needs the area's objects and the bed itself to be loaded.
            if (!ZNetScene.instance.IsAreaReady(point) || !BedPresent(game, point))
            {
                return vanilla;
            }
            return -1f;
        }

        // Whether the zone of the point and its eight neighbours are loaded.
        internal static bool NeighbourZonesLoaded(Vector3 point)
        {
            var zone = ZoneSystem.GetZone(point);
            // Covers a 3 by 3 block of zones, nine in all, around the point's own zone.
            for (var y = zone.y - 1; y <= zone.y + 1; y++)
            {
                for (var x = zone.x - 1; x <= zone.x + 1; x++)
                {
                    if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(x, y)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool ClientSettled(SpawnKind kind, Vector3 point, Settings cfg)
        {
            var now = Time.time;
            // A new aim restarts the arrival watch, so objects seen for an earlier point do not
            // count as growth here.
            if (kind != _trackedKind || point != _trackedPoint)
            {
                _trackedKind = kind;
                _trackedPoint = point;
                Arrivals.Reset(now);
            }
            Nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),
                new SimulationDistance(1, 0, false), Nearby, null);
            foreach (var zdo in Nearby)
            {
                Arrivals.Observe(zdo.m_uid);
            }
            Arrivals.EndSample(now);
            var settled = SpawnRules.ClientSettled(Nearby.Count, Arrivals.Grew,
                now - Arrivals.Start, now - Arrivals.LastGrowth,
                cfg.ClientQuiet.Value, cfg.ClientFirstWait.Value);
            SpawnTiming.ClientCheck(settled);
            return settled;
        }

        private static float _nextBedCheck;

        // Whether a bed is loaded within five metres of the point, looked up
        // at most every BedCheckInterval seconds.
        private static bool BedPresent(Game game, Vector3 point)
        {
            if (_findBed == null)
            {
                return false;
            }
            var now = Time.realtimeSinceStartup;
            // Between lookups the bed counts as absent, so the vanilla wait is kept for at most
            // BedCheckInterval longer.
            if (now < _nextBedCheck)
            {
                return false;
            }
            _nextBedCheck = now + BedCheckInterval;
            return _findBed(game, point, 5f) != null;
        }
    }
}
