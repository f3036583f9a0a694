/*
 * Stamps points of a game load with Unity's real-time clock and writes them as one log line of
 * stretches. Harmony prefixes and postfixes on the game's start, scene, world, resource and
 * generator methods call the static methods of LoadTimeline, which fill shared static fields where
 * -1 means not yet stamped. Started clears everything. Awake opens the window that CollectStart,
 * CollectEnd, Frame and Respawn check. Log writes only once both Awake and Respawn are stamped,
 * then clears Awake. Generator stretches are timed by Step objects that tolerate nested calls.
 */
using System;
using HarmonyLib;

namespace ShorterLoading
{
    /// <summary>
    /// Listens to the game's own timing. Each patch stamps one point of the load, and the log writes one line with how long each stretch took, in order, so the places to cut the wait are read rather than guessed.
    /// </summary>
    internal static class LoadTimeline
    {
        /// <summary>
        /// Every stamp uses -1 for not yet seen; real stamps are never negative, so a test for
        /// &gt;= 0 tells a set stamp from an unset one.
        /// </summary>
        private static float _start = -1;

        private static float _loadScene = -1;

        private static float _awake = -1;

        private static float _worldStart = -1;

        private static float _worldEnd = -1;

        private static float _collectStart = -1;

        private static float _collectEnd = -1;

        private static float _firstFrame = -1;

        private static float _respawn = -1;

        internal static readonly Step Rivers = new();

        internal static readonly Step Lakes = new();

        internal static readonly Step RiverPlan = new();

        internal static readonly Step Streams = new();

        internal static readonly Step NorthStreams = new();

        internal static readonly Step BiomeMap = new();

        internal static readonly Step BiomeSectors = new();

        internal static readonly Step Locations = new();

        /// <summary>
        /// Only Clear walks this array, so a Step left out of it would keep its Seconds from an
        /// earlier load.
        /// </summary>
        private static readonly Step[] Steps = [Rivers, Lakes, RiverPlan, Streams, NorthStreams, BiomeMap, BiomeSectors, Locations];

        /// <summary>
        /// Real time since startup is not scaled by Time.timeScale, so stretches measure the
        /// wall-clock wait even when game time is slowed or paused.
        /// </summary>
        private static float Now => UnityEngine.Time.realtimeSinceStartup;

        internal static void Started()
        {
            // Clearing first keeps stamps and step times from an earlier load out of this one's
            // line.
            Clear();
            _start = Now;
        }

        internal static void Clear()
        {
            _start = _loadScene = _awake = _worldStart = _worldEnd = _collectStart = _collectEnd = _firstFrame = _respawn = -1;
            foreach (var step in Steps)
                step.Reset();
        }

        internal static void LoadScene() => _loadScene = Now;

        internal static void Awake() => _awake = Now;

        internal static void WorldStart() => _worldStart = Now;

        internal static void WorldEnd() => _worldEnd = Now;

        internal static void CollectStart()
        {
            // Resource collection counts only between the scene's Awake and the first frame, so
            // calls made later in play leave the stamp alone; a repeated call before the first
            // frame moves the start forward.
            if (_awake >= 0 && _firstFrame < 0)
                _collectStart = Now;
        }

        internal static void CollectEnd()
        {
            // Only the first end after a start is kept, and only before the first frame, so one
            // pair of calls gives the span.
            if (_collectStart >= 0 && _collectEnd < 0 && _firstFrame < 0)
                _collectEnd = Now;
        }

        internal static void Frame()
        {
            // Game.Update calls this on every frame, but only the first frame after Awake is
            // stamped.
            if (_awake >= 0 && _firstFrame < 0)
                _firstFrame = Now;
        }

        internal static void Respawn()
        {
            // Only the first respawn after Awake is kept; Log needs this stamp before it writes
            // anything.
            if (_awake >= 0 && _respawn < 0)
                _respawn = Now;
        }

        internal static void Log()
        {
            // Without both stamps the line would be incomplete, so Log returns; each later call
            // tries again.
            if (_awake < 0 || _respawn < 0)
                return;
            var collect = Span(_collectStart, _collectEnd);
            var biomeMap = BiomeMap.Seconds;
            var biomeSectors = BiomeSectors.Seconds;
            var locations = Locations.Seconds;
            // Between the two stamps sits the generation plus the loading of the world from disk. The generation part is now these spans, and what is left is the disk.
            var worldFile = Span(_worldStart, _worldEnd);
            // Unset spans are -1, so Math.Max keeps them from adding. Example: world span 10 s,
            // unload 1 s, biome map 2 s and locations 3 s leave 4 s for the world file.
            if (worldFile >= 0)
                worldFile -= Math.Max(collect, 0) + Math.Max(biomeMap, 0) + Math.Max(locations, 0);
            var setup = Span(_awake, _worldStart);
            var cfg = ShorterLoadingPlugin.Cfg;
            var rechecks = cfg.CheckRivers.Value ? " with the river check, parts the game's way" : "";
            var checksMap = cfg.CheckBiomeMap.Value ? " with the biome map check" : "";
            // The points figure is the biome map time less the sector time: biome map 5 s and
            // sectors 2 s show points 3 s, sectors 2 s.
            var sectors = biomeMap >= 0 && biomeSectors >= 0 ? $" (points {Clock.Seconds(biomeMap - biomeSectors)}, sectors {Clock.Seconds(biomeSectors)})" : "";
            var detail = $"rivers {Clock.Seconds(Rivers.Seconds)}{rechecks}: lakes {Clock.Seconds(Lakes.Seconds)}, rivers between lakes {Clock.Seconds(RiverPlan.Seconds)}, streams {Clock.Seconds(Streams.Seconds)}, Deep North streams {Clock.Seconds(NorthStreams.Seconds)}";
            // When no world load was stamped, the wait for the first frame is counted from Awake
            // instead. The total runs from pressing Start only if Started was stamped, else from
            // Awake. Any unset span reaches Clock.Seconds as -1.
            ShorterLoadingPlugin.Log.LogInfo($"  Before the loading screen: menu fade {Clock.Seconds(Span(_start, _loadScene))}, scene load {Clock.Seconds(Span(_loadScene, _awake))}, scene setup {Clock.Seconds(setup)} ({detail}), world file {Clock.Seconds(worldFile)}, unload unused assets {Clock.Seconds(collect)}, biome map {Clock.Seconds(biomeMap)}{checksMap}{sectors}, locations {Clock.Seconds(locations)}, then until the first frame {Clock.Seconds(Span(_worldEnd >= 0 ? _worldEnd : _awake, _firstFrame))}; first frame to respawn {Clock.Seconds(Gap(_firstFrame, _respawn))}; {Clock.Seconds(Span(_start >= 0 ? _start : _awake, _respawn))} in all since {(_start >= 0 ? "pressing Start" : "the game scene loaded")}");
            // Clearing Awake makes later calls return at the first test until the next Awake, so
            // one load logs one line. Clearing the start keeps a load without Started from
            // counting the old press.
            _awake = -1;
            _start = -1;
        }

        /// <summary>
        /// Gives -1 when the first stamp is unset or the second comes before it: Span(3, 5) is 2,
        /// while Span(5, 3) and Span(-1, 5) are -1.
        /// </summary>
        private static float Span(float from, float to) => from >= 0 && to >= from ? to - from : -1;

        /// <summary>
        /// Unlike Span, a later stamp that reads earlier is shown as 0, not -1: Gap(5, 3) is 0,
        /// Gap(3, 5) is 2.
        /// </summary>
        private static float Gap(float from, float to) => from >= 0 && to >= 0 ? Math.Max(0, to - from) : -1;

        /// <summary>
        /// One stretch of the world generation. Nested calls of the same stretch count once, from the outermost Begin to its End, and a later stretch replaces the earlier one. Measured from the generator's own calls, this never throws and never changes what is built.
        /// </summary>
        internal sealed class Step
        {
            private float _begin = -1;
            private int _depth;

            internal float Seconds { get; private set; } = -1;

            internal void Begin()
            {
                // Only the outermost Begin starts the clock; nested ones only deepen the count.
                if (_depth++ == 0)
                    _begin = Now;
            }

            internal void End()
            {
                // An End with no open Begin is ignored, inner Ends only lower the depth, and the
                // outermost End writes Seconds. Example: Begin at 1, Begin at 2, End at 3, End at
                // 4 gives 3 s.
                if (_depth <= 0 || --_depth != 0 || _begin < 0)
                    return;
                Seconds = Now - _begin;
                _begin = -1;
            }

            internal void Reset()
            {
                _begin = -1;
                // With the depth back at 0, an End for a stretch begun before the reset is
                // ignored.
                _depth = 0;
                Seconds = -1;
            }
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.TransitionToMainScene))]
    internal static class Patch_FejdStartup_TransitionToMainScene
    {
        private static void Prefix() => LoadTimeline.Started();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.LoadMainScene))]
    internal static class Patch_FejdStartup_LoadMainScene
    {
        private static void Prefix() => LoadTimeline.LoadScene();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
    internal static class Patch_ZNet_ServerLoadWorld
    {
        private static void Prefix() => LoadTimeline.WorldStart();

        private static void Postfix() => LoadTimeline.WorldEnd();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(Game), nameof(Game.CollectResources))]
    internal static class Patch_Game_CollectResources
    {
        private static void Prefix() => LoadTimeline.CollectStart();

        private static void Postfix() => LoadTimeline.CollectEnd();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    internal static class Patch_Game_Update
    {
        private static void Prefix() => LoadTimeline.Frame();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Pregenerate))]
    internal static class Patch_WorldGenerator_Pregenerate
    {
        /// <summary>
        /// Running this prefix ahead of other prefixes on Pregenerate puts their time inside the
        /// rivers stretch too.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix() => LoadTimeline.Rivers.Begin();

        private static void Postfix() => LoadTimeline.Rivers.End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.FindLakes))]
    internal static class Patch_WorldGenerator_FindLakes
    {
        private static void Prefix() => LoadTimeline.Lakes.Begin();

        private static void Postfix() => LoadTimeline.Lakes.End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.PlaceRivers))]
    internal static class Patch_WorldGenerator_PlaceRivers
    {
        private static void Prefix() => LoadTimeline.RiverPlan.Begin();

        private static void Postfix() => LoadTimeline.RiverPlan.End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.PlaceStreams))]
    internal static class Patch_WorldGenerator_PlaceStreams
    {
        /// <summary>
        /// The game's flag picks which step the call belongs to, so ordinary and Deep North streams
        /// are timed apart; Harmony fills isDN by parameter name.
        /// </summary>
        private static void Prefix(bool isDN) => (isDN ? LoadTimeline.NorthStreams : LoadTimeline.Streams).Begin();

        private static void Postfix(bool isDN) => (isDN ? LoadTimeline.NorthStreams : LoadTimeline.Streams).End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(AltBiomeWorldData), nameof(AltBiomeWorldData.VerifyBiomeData))]
    internal static class Patch_AltBiomeWorldData_VerifyBiomeData
    {
        private static void Prefix() => LoadTimeline.BiomeMap.Begin();

        private static void Postfix() => LoadTimeline.BiomeMap.End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(AltBiomeWorldData), nameof(AltBiomeWorldData.GenerateSectors))]
    internal static class Patch_AltBiomeWorldData_GenerateSectors
    {
        private static void Prefix() => LoadTimeline.BiomeSectors.Begin();

        private static void Postfix() => LoadTimeline.BiomeSectors.End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsIfNeeded")]
    internal static class Patch_ZoneSystem_GenerateLocationsIfNeeded
    {
        private static void Prefix() => LoadTimeline.Locations.Begin();

        private static void Postfix() => LoadTimeline.Locations.End();
    }
}
