using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShorterLoading
{
    // Watches a set of things that are still coming in: "Grew" once new items
    // arrived after the first sample, "Start" when the watching began,
    // "LastGrowth" when new items last arrived. Feed Observe with every item
    // seen in a step, call EndSample after the step.

    internal sealed class ArrivalTracker<T>
    {
        /// <summary>
        /// Every id seen since the last Reset; only ids new to this set count as arrivals.
        /// </summary>
        private readonly HashSet<T> _seen = new HashSet<T>();
        private bool _sampled;
        private bool _addedThisSample;

        internal bool Grew { get; private set; }
        internal float Start { get; private set; }

        internal float LastGrowth { get; private set; }

        internal void Reset(float now)
        {
            _seen.Clear();
            _sampled = false;
            _addedThisSample = false;
            Grew = false;
            Start = now;
            LastGrowth = now;
        }

        internal void Observe(T id)
        {
            // Items in the first sample are the starting set, not growth, so they never set Grew.
            if (_seen.Add(id) && _sampled)
            {
                _addedThisSample = true;
            }
        }

        internal void EndSample(float now)
        {
            // LastGrowth moves only at the end of a sample that added items, so several additions
            // in one step count once.
            if (_addedThisSample)
            {
                Grew = true;
                LastGrowth = now;
            }
            _addedThisSample = false;
            _sampled = true;
        }
    }

    internal static class SpawnRules
    {
        // The least time, in seconds, a client waits before its spawn area
        // can count as settled.
        internal const float HostLearnsPosition = 2.5f;

        // RequestRespawn's vanilla delay after death, in seconds.
        internal const float VanillaDeathDelay = 10f;

        // The shortest sleep, in seconds.
        internal const float MinSleep = 5.5f;

        // The dream text's fade-in, in seconds.
        internal const float DreamFadeIn = 1.6f;

        // Whether a client's spawn area has all arrived: it needs objects and
        // at least HostLearnsPosition seconds of watching; after that, an area
        // that grew must have been quiet for the quiet window, and one that
        // never grew must have been watched for the first wait.
        internal static bool ClientSettled(int count, bool grew,
            float sinceStart, float sinceGrowth, float quiet, float firstWait)
        {
            // No objects means nothing has arrived yet; an empty area never counts as settled,
            // however long the wait runs.
            if (count <= 0 || sinceStart < HostLearnsPosition)
            {
                return false;
            }
            // With quiet 1 s and first wait 4 s: a grown area settles 1 s after its last growth,
            // and an unchanged one settles at 4 s of watching.
            return grew ? sinceGrowth >= quiet : sinceStart >= firstWait;
        }

        // The fade scaled to the death delay, never longer than the vanilla
        // fade.
        internal static float DeathFade(float vanillaFade, float deathDelay)
        {
            // Example: a 1.5 s fade with a 5 s death delay gives 1.5 * 5 / 10 = 0.75 s; a 20 s
            // delay would give 3 s, capped at 1.5 s.
            var f = vanillaFade * deathDelay / VanillaDeathDelay;
            return f < vanillaFade ? f : vanillaFade;
        }

        // The timeScale that makes the skip cover what is left of the night in
        // the time the load needs - never above the current speed, so a skip
        // with plenty of night left is untouched.
        internal static double SlowerSkip(double gameSecondsLeft, double realSeconds, double currentSpeed)
        {
            if (gameSecondsLeft <= 0 || realSeconds <= 0)
            {
                return currentSpeed;
            }
            // Example: 600 game seconds left in 10 real seconds needs 60; with a current speed of
            // 100 the result is 60, with 40 it stays 40.
            var needed = gameSecondsLeft / realSeconds;
            return needed < currentSpeed ? needed : currentSpeed;
        }

        // How many new objects one frame of waiting may create: the largest
        // count that is estimated to fit within the budget, capped at the
        // maximum per tick and never below the vanilla per-tick limit.
        internal static int ObjectRushCount(float budgetMs, double msPerObject, int vanillaLimit, int maxPerTick)
        {
            // Without a budget or a measured cost there is nothing to estimate from, so the
            // vanilla limit is used.
            if (budgetMs <= 0 || msPerObject <= 0)
            {
                return vanillaLimit;
            }
            // Example: 8 ms at 0.5 ms per object gives 16, capped at maxPerTick; the cast drops
            // the fraction only once n is above the vanilla limit.
            var n = budgetMs / msPerObject;
            if (n > maxPerTick)
            {
                n = maxPerTick;
            }
            return n > vanillaLimit ? (int)n : vanillaLimit;
        }

        // The cost of one created object, smoothed: the newest measurement has
        // 30 % weight.
        internal static double UpdateMsPerObject(double previous, int created, double ms)
        {
            // A tick that created nothing carries no cost, and dividing by zero would make the
            // average infinite or NaN.
            if (created <= 0)
            {
                return previous;
            }
            var sample = ms / created;
            // The first sample is taken as it is; after that, for example 0.7 * 2 ms + 0.3 * 4 ms
            // = 2.6 ms.
            return previous <= 0 ? sample : previous * 0.7 + sample * 0.3;
        }

        // Both coordinates within +- radius zones.
        internal static bool WithinZones(int dx, int dy, int radius)
        {
            // A radius of 1 accepts dx and dy from -1 to 1, that is the 3 by 3 zones around the
            // centre.
            return dx >= -radius && dx <= radius && dy >= -radius && dy <= radius;
        }
    }

    internal static class SpawnTiming
    {
        private static bool _active;
        private static bool _afterDeath;
        private static float _start;
        private static float _zones;
        private static float _area;
        private static float _objects;
        private static int _rushed;

        private static float _settled;
        private static bool _client;

        private static SpawnKind _kind;
        private static Vector3 _point;

        private static SpawnKind _fellBackFrom;

        // What the object pump did during the wait: how many ticks created
        // objects, how many of those hit their per-tick limit, how many
        // objects they created, how much CPU that was, when the first of them
        // ran, and the biggest per-tick limit any tick had.
        private static int _objTicks;
        private static int _objCapped;
        private static int _objCreated;
        private static double _objMs;
        private static float _objFirst;
        private static int _objMaxLimit;

        // After the spawn the pump still has objects to create around the
        // spawn point. This watches them from the spawn until none is left
        // (or the timeout is reached), as a second log line.

        private static bool _rest;
        private const float RestTimeout = 60f;
        private static float _restStart;
        private static int _restWaiting = -1;
        private static int _restFirstFrame;
        private static int _restLeft = -1;
        private static int _restCreated;

        // How many objects load-less-first left for after the spawn, or -1
        // when it did not act, and the radius it used.
        private static int _deferred = -1;
        private static int _deferRadius;

        // The frame of the first tick that created objects.
        private static int _objFirstFrame;

        // The longest frame between two object-pump ticks that created
        // objects, in seconds.
        private static float _objLongestFrame;

        // The same for the time after the spawn.
        private static float _restLongestFrame;

        private static bool Enabled =>
            ShorterLoadingPlugin.Cfg != null && ShorterLoadingPlugin.Cfg.LogTiming.Value;

        // Whether the measuring wants the game's own method passes around it.
        internal static bool Measuring => _active || _rest || Patch_Teleport_Timing.Following;

        internal static void Stop()
        {
            _active = false;
            _rest = false;
        }

        private static float _deathDelay = -1f;

        internal static void DeathDelay(float delay)
        {
            _deathDelay = delay;
        }

        internal static void Begin(bool afterDeath)
        {
            StopRest("a new respawn started");
            _active = Enabled;
            _afterDeath = afterDeath;
            _start = Time.realtimeSinceStartup;
            _objTicks = 0;
            _objCapped = 0;
            _objCreated = 0;
            _objMs = 0;
            _objFirst = -1f;
            _objFirstFrame = 0;
            _objLongestFrame = 0f;
            _objMaxLimit = 0;
            _deferred = -1;
            _zones = _area = _objects = -1f;
            _rushed = 0;
            _settled = -1f;
            _client = false;
            _kind = SpawnKind.Unknown;
            _point = Vector3.zero;
            _fellBackFrom = SpawnKind.Unknown;
        }

        internal static void Observe(SpawnKind kind, Vector3 point)
        {
            if (!_active)
            {
                return;
            }
            // A changed aim resets the stage times, because times reached for the earlier point do
            // not hold for the new one.
            if (kind != _kind || point != _point)
            {
                // Only a lost saved aim is recorded as a fallback.
                if (_kind == SpawnKind.LogoutPoint || _kind == SpawnKind.Bed)
                {
                    _fellBackFrom = _kind;
                }
                _kind = kind;
                _point = point;
                // -1 marks a stage as not reached yet; each stage keeps its first time until the
                // aim changes.
                _zones = _area = _objects = -1f;
            }
            if (kind == SpawnKind.Unknown)
            {
                return;
            }
            try
            {
                ObserveGame(point, Time.realtimeSinceStartup - _start);
            }
            catch (Exception e)
            {
                _active = false;
                ShorterLoadingPlugin.Log.LogWarning("Spawn timing stopped for this spawn: " + e.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ObserveGame(Vector3 point, float since)
        {
            if (_zones < 0f && SpawnGate.NeighbourZonesLoaded(point))
            {
                _zones = since;
            }
            if (_area < 0f && ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()) == ZoneSystem.GetZone(point) &&
                ZoneSystem.instance.IsActiveAreaLoaded())
            {
                _area = since;
            }
            // Objects that unload again clear the objects time, so it records the last time the
            // area became ready.
            if (!ZNetScene.instance.IsAreaReady(point))
            {
                _objects = -1f;
                return;
            }
            if (_objects < 0f)
            {
                _objects = since;
            }
        }

        // Called from the object-pump patch for every tick, with the number of
        // objects it created, the per-tick limit it had and the time the tick
        // took in milliseconds.
        internal static void ObjectTick(int created, int cap, double ms)
        {
            if (!_active || created <= 0)
            {
                return;
            }
            // The first creating tick only starts the frame count; the frame gaps are measured
            // from the second tick on.
            if (_objTicks == 0)
            {
                _objFirst = Time.realtimeSinceStartup - _start;
                _objFirstFrame = Time.frameCount;
            }
            else
            {
                _objLongestFrame = Mathf.Max(_objLongestFrame, Time.unscaledDeltaTime);
            }
            _objTicks++;
            _objCreated += created;
            _objMs += ms;
            _objMaxLimit = Math.Max(_objMaxLimit, cap);
            // A tick that created at least its limit is counted as having hit it.
            if (created >= cap)
            {
                _objCapped++;
            }
        }

        // Called when load-less-first left objects for after the spawn.
        internal static void Narrowed(int deferred, int radius)
        {
            if (_active)
            {
                _deferred = deferred;
                _deferRadius = radius;
            }
        }

        // Called from the object-pump patch after every tick that happened
        // after the spawn: what is still waiting in the spawn area, and how
        // many objects this tick created.
        internal static void AfterSpawnTick(List<ZDO> near, int created)
        {
            if (!_rest)
            {
                return;
            }
            var left = 0;
            foreach (var z in near)
            {
                if (!z.Created)
                {
                    left++;
                }
            }
            // The first tick after the spawn fixes the backlog size: objects still left plus the
            // ones this tick just created.
            if (_restWaiting < 0)
            {
                _restWaiting = left + created;
            }
            else
            {
                _restLongestFrame = Mathf.Max(_restLongestFrame, Time.unscaledDeltaTime);
            }
            _restCreated += created;
            _restLeft = left;
            var elapsed = Time.realtimeSinceStartup - _restStart;
            // The line is written once nothing is left in the area or after RestTimeout seconds,
            // whichever comes first.
            if (left > 0 && elapsed < RestTimeout)
            {
                return;
            }
            var frames = Time.frameCount - _restFirstFrame;
            RestLine(left > 0
                ? $"{left} still waiting after {RestTimeout:0} s"
                : $"done after {elapsed:0.00} s and {frames} frames");
        }

        // Closes a running rest line early, with the last count that was read.
        internal static void StopRest(string why)
        {
            if (!_rest)
            {
                return;
            }
            var elapsed = Time.realtimeSinceStartup - _restStart;
            var left = _restLeft >= 0 ? $"{_restLeft} still waiting" : "not measured yet";
            RestLine($"stopped after {elapsed:0.00} s because {why}, {left}");
        }

        private static void RestLine(string end)
        {
            // Clearing _rest first makes sure each rest line is written at most once.
            _rest = false;
            var waiting = _restWaiting >= 0 ? _restWaiting.ToString() : "?";
            ShorterLoadingPlugin.Log.LogInfo($"  After spawn: {waiting} objects were waiting, {_restCreated} created, {end}; " +
                $"longest frame {_restLongestFrame * 1000f:0} ms");
        }

        internal static void ZoneRushed()
        {
            if (_active)
            {
                _rushed++;
            }
        }

        internal static void ClientCheck(bool settled)
        {
            if (!_active)
            {
                return;
            }
            _client = true;
            if (!settled)
            {
                // Settled time is the start of the last unbroken settled stretch; any unsettled
                // check resets it.
                _settled = -1f;
            }
            else if (_settled < 0f)
            {
                _settled = Time.realtimeSinceStartup - _start;
            }
        }

        internal static void End()
        {
            if (!_active)
            {
                return;
            }
            _active = false;
            var tSpawn = Time.realtimeSinceStartup - _start;
            var kind = _kind == SpawnKind.LogoutPoint ? "at logout point" :
                _kind == SpawnKind.Bed ? "at bed" :
                _kind == SpawnKind.StartLocation ? "at start location" : "(spawn point unknown)";
            var how = _afterDeath ? "after death" : "on entering the world";
            var fallback = _fellBackFrom == SpawnKind.LogoutPoint ? " (logout point had no ground)" :
                _fellBackFrom == SpawnKind.Bed ? " (bed missing)" : "";
            var waitPart = _kind == SpawnKind.Unknown
                ? "fixed wait kept"
                : _kind == SpawnKind.StartLocation
                ? (_fellBackFrom == SpawnKind.Unknown ? "no fixed wait" : "fixed wait kept")
                : (SpawnGate.Skipped ? "fixed wait skipped" : "fixed wait kept");
            var settle = _client ? ", settled " + Clock.Seconds(_settled) : "";
            var rushpart = _rushed > 0 ? $"; {_rushed} zones rushed" : "";
            var lay = _afterDeath && _deathDelay >= 0f
                ? $"; lay dead {_deathDelay:0.0} s before this"
                : "";
            // The death delay is used by this spawn's log only, so a later spawn without death
            // does not report it.
            _deathDelay = -1f;
            ShorterLoadingPlugin.Log.LogInfo(
                $"Spawned {kind} {how}{fallback}: {tSpawn:0.00} s (zones {Clock.Seconds(_zones)}, area {Clock.Seconds(_area)}, " +
                $"objects {Clock.Seconds(_objects)}{settle}); {waitPart}{rushpart}{lay}" + TimingPatches.Mods());
            // The object work during the wait: how many ticks created objects,
            // from when and over how many frames, how many of them hit the
            // per-tick limit, and what the creating cost.
            if (_objTicks > 0)
            {
                var span = tSpawn - _objFirst;
                var framespan = Time.frameCount - _objFirstFrame;
                ShorterLoadingPlugin.Log.LogInfo(
                    $"  Objects: {_objCreated} created from {Clock.Seconds(_objFirst)} on, in {_objTicks} ticks over {framespan} frames " +
                    $"and {span:0.00} s; {_objCapped} ticks hit the per-tick " +
                    $"limit (up to {_objMaxLimit}); creating took {_objMs / 1000.0:0.00} s, {_objMs / _objCreated:0.00} ms per object; longest frame " +
                    $"{_objLongestFrame * 1000f:0} ms");
            }
            // The spawn settings' modes.
            var cfg = ShorterLoadingPlugin.Cfg;
            var rush = cfg.ObjectRush.Value
                ? $"object rush on ({cfg.ObjectRushBudget.Value:0} ms, max {cfg.ObjectRushMax.Value})"
                : "object rush off";
            var defer = _deferred >= 0 ? $"load less first on (radius {_deferRadius}), {_deferred} objects left for after the spawn" :
                !cfg.LoadLessFirst.Value ? "load less first off" : "load less first on, did not act";
            ShorterLoadingPlugin.Log.LogInfo("  Settings: " + rush + "; " + defer);
            if (!_afterDeath)
            {
                LoadTimeline.Log();
            }
            // The line that follows covers the rest of the backlog and whether
            // it is done.
            _rest = true;
            _restStart = Time.realtimeSinceStartup;
            _restFirstFrame = Time.frameCount;
            _restWaiting = -1;
            _restLeft = -1;
            _restCreated = 0;
            _restLongestFrame = 0f;
        }
    }
}
