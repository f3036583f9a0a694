using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    /// <summary>
    /// SteadyFrame, another loading plugin: whether it is installed and switched on, and which of
    /// its modules run, so that ShorterLoading's own counterparts stand aside for them.
    /// </summary>
    static class SteadyFrame
    {
        internal const string Guid = "ru.ivest.steadyframe";
        internal const string TransitionsModule = "Transitions";
        internal const string ObjectStreamingModule = "Object streaming";
        internal const string TerrainModule = "Terrain";
        internal const string GrassModule = "Grass";
        internal const string HousekeepingModule = "Housekeeping";

        static bool? _installed;

        // Looked up once rather than per call.
        static ConfigEntry<bool> _enabled;
        static bool _enabledLooked;

        // A module's switch, read once from SteadyFrame's config.
        static readonly Dictionary<string, bool> _modules = new Dictionary<string, bool>();

        /// <summary>
        /// SteadyFrame switched on or off, which a player does in its own configuration without
        /// restarting.
        /// </summary>
        internal static event Action Switched;

        /// <summary>
        /// Whether SteadyFrame is installed, looked up once.
        /// </summary>
        internal static bool Installed
        {
            get
            {
                if (!_installed.HasValue)
                    _installed = Chainloader.PluginInfos.ContainsKey(Guid);
                return _installed.Value;
            }
        }

        internal static bool Transitions
        {
            get { return Runs(TransitionsModule); }
        }

        internal static bool ObjectStreaming
        {
            get { return Runs(ObjectStreamingModule); }
        }

        internal static bool Terrain
        {
            get { return Runs(TerrainModule); }
        }

        internal static bool Grass
        {
            get { return Runs(GrassModule); }
        }

        internal static bool Housekeeping
        {
            get { return Runs(HousekeepingModule); }
        }

        /// <summary>
        /// Any of the modules that speed up the loading after a portal.
        /// </summary>
        internal static bool PortalLoading
        {
            get { return Transitions || ObjectStreaming || Terrain; }
        }

        internal static bool SwitchedOn
        {
            get { return Installed && (Enabled()?.Value ?? true); }
        }

        internal static bool Runs(string module)
        {
            return ModuleOn(module) && SwitchedOn;
        }

        internal static bool ModuleOn(string module)
        {
            bool on;
            // The terrain worker's pause reads this too, while the main thread may be filling it.
            lock (_modules)
                if (!_modules.TryGetValue(module, out on))
                    _modules[module] = on = Installed && Setting("2 - Modules", module);
            return on;
        }

        /// <summary>Says which module runs on which authority, and follows SteadyFrame's switch.</summary>
        internal static void Watch()
        {
            LogParts("SteadyFrame is installed" + (SwitchedOn ? "" : " but switched off"));

            try
            {
                var steadyFrame = Chainloader.PluginInfos[Guid].Instance?.Config;
                if (steadyFrame == null)
                    return;

                steadyFrame.SettingChanged += (_, e) =>
                {
                    var setting = e.ChangedSetting.Definition;
                    if (setting.Section == "1 - General" && setting.Key == "Enabled")
                    {
                        LogParts(SwitchedOn ? "SteadyFrame switched on" : "SteadyFrame switched off");
                        Switched?.Invoke();
                    }
                    else if (setting.Section == "2 - Modules")
                    {
                        ShorterLoadingPlugin.Log.LogWarning(
                            "SteadyFrame's '" + setting.Key + "' module changed; SteadyFrame and " +
                            "ShorterLoading both follow its module switches after a restart of the game.");
                    }
                };
            }
            catch (Exception)
            {
            }
        }

        static void LogParts(string state)
        {
            var modules = new[]
            {
                (SteadyFrame.Housekeeping, "loading hang fix"),
                (SteadyFrame.Terrain, "terrain builder pause, terrain cache"),
                (SteadyFrame.ObjectStreaming, "dungeon spread"),
                (SteadyFrame.Grass, "grass rebuild budget"),
                (SteadyFrame.Transitions, "portal speedups"),
                (SteadyFrame.PortalLoading, "portal loading rush"),
            };

            var ours = new List<string>();
            var theirs = new List<string>();
            foreach (var module in modules)
                (module.Item1 ? ours : theirs).Add(module.Item2);

            ShorterLoadingPlugin.Log.LogInfo(state +
                ". " + (ours.Count > 0 ? "SteadyFrame does " + string.Join(", ", ours) + "; " +
                    "ShorterLoading's own are off. " : "") +
                (theirs.Count > 0 ? "ShorterLoading does " + string.Join(", ", theirs) + "." : ""));
        }

        static ConfigEntry<bool> Enabled()
        {
            if (!_enabledLooked)
            {
                _enabledLooked = true;
                try
                {
                    Chainloader.PluginInfos[Guid].Instance?.Config?.TryGetEntry("1 - General", "Enabled", out _enabled);
                }
                catch (Exception)
                {
                    _enabled = null;
                }
            }
            return _enabled;
        }

        static bool Setting(string section, string key)
        {
            try
            {
                var config = Chainloader.PluginInfos[Guid].Instance?.Config;
                ConfigEntry<bool> entry;
                return config == null || !config.TryGetEntry(section, key, out entry) || entry.Value;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// What a patch does when it cannot find the member it overrides. A game update that renamed
    /// one is the usual cause, so it is said what fell back and why rather than the patch being
    /// dropped silently.
    /// </summary>
    static class Reflect
    {
        internal static T Try<T>(Func<T> resolve, string member, string fallback) where T : class
        {
            try
            {
                return resolve();
            }
            catch (Exception e)
            {
                ShorterLoadingPlugin.Log.LogError(member + " unavailable (" + e.GetType().Name + "); " + fallback);
                return null;
            }
        }
    }

    /// <summary>
    /// Times for the timing log.
    /// </summary>
    static class Clock
    {
        /// <summary>Milliseconds since a Stopwatch timestamp.</summary>
        internal static double Ms(long start)
        {
            return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>Stopwatch ticks in that many milliseconds.</summary>
        internal static long Ticks(double ms)
        {
            return (long)(ms * Stopwatch.Frequency / 1000.0);
        }

        internal static string Seconds(double seconds)
        {
            return seconds < 0 ? "n/a" : seconds.ToString("0.00") + " s";
        }
    }

    /// <summary>
    /// Marks a patch class that is applied only while the timing log is on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    sealed class TimingPatchAttribute : Attribute { }

    static class TimingPatches
    {
        static Harmony _harmony;
        static bool _on;

        /// <summary>The two switches the mods it shares timing with answer to.</summary>
        internal static string Mods()
        {
            string ours = ShorterLoadingPlugin.Cfg.Enabled.Value ? "ShorterLoading on" : "ShorterLoading off";

            string steadyFrame = !SteadyFrame.Installed ? "SteadyFrame not installed" :
                SteadyFrame.SwitchedOn ? "SteadyFrame on" : "SteadyFrame switched off";

            return " [" + ours + ", " + steadyFrame + "]";
        }

        internal static void Init(Settings cfg)
        {
            _harmony = new Harmony("galvator.shorterloading.timing");
            cfg.LogTiming.SettingChanged += (_, __) => Update(cfg);
            Update(cfg);
        }

        static void Update(Settings cfg)
        {
            bool want = cfg.LogTiming.Value;
            if (want == _on)
                return;
            _on = want;

            if (!want)
            {
                _harmony.UnpatchSelf();
                SpawnTiming.Stop();
                LoadTimeline.Clear();
                SleepTiming.Clear();
                Patch_Teleport_Timing.Clear();
                return;
            }

            // Every class marked as a timing patch.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(TimingPatches).Assembly))
            {
                if (!type.IsDefined(typeof(TimingPatchAttribute), false))
                    continue;
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    ShorterLoadingPlugin.Log.LogError(type.Name + " could not be applied, the timing log misses that step: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// The whole of an arrival: when the move began and ended, when the player reached its exit,
    /// and when the objects and the ground got there, and what ended the game's 8 s wait.
    /// </summary>
    [TimingPatch]
    [HarmonyPatch]
    static class Patch_Teleport_Timing
    {
        const float AtTarget = 2f;   // the radius arrival is judged by
        const float NearPortal = 6f; // further from a portal and a move is not its load

        static Player _player;
        static Source _source;
        static bool _distant;
        static float _start;
        static float _moved;
        static float _ground;
        static float _area;
        static float _lastTimer;
        static bool _groundAtClick;
        static string _ready;

        static float _settled;
        static bool _client;

        static int _objTicks;
        static int _objCapped;
        static int _objCreated;
        static int _objMaxLimit;
        static double _objMs;
        static float _objFirst;
        static int _rushed;
        static float _longestFrame;
        static int _startFrame;
        static Source _starting;
        static bool _clickGround;

        internal static void Clear()
        {
            _player = null;
        }

        static float Since
        {
            get { return Time.realtimeSinceStartup - _start; }
        }

        internal static bool Following
        {
            get { return _player != null && _moved >= 0; }
        }

        /// <summary>One creation tick under way: that cap, that many objects in that long.</summary>
        internal static void ObjectTick(int created, int cap, double ms)
        {
            if (!Following || created <= 0)
                return;
            if (_objTicks == 0)
                _objFirst = Since;
            _objTicks++;
            _objCreated += created;
            _objMs += ms;
            _objMaxLimit = Math.Max(_objMaxLimit, cap);
            if (created >= cap)
                _objCapped++;
        }

        internal static void ZoneRushed()
        {
            if (Following)
                _rushed++;
        }

        internal static void ClientCheck(bool settled)
        {
            if (_player == null)
                return;
            _client = true;
            if (!settled)
                _settled = -1;
            else if (_settled < 0)
                _settled = Since;
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPrefix]
        static void PortalPrefix() => _starting = Source.Portal;

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyFinalizer]
        static void PortalFinalizer() => _starting = Source.Other;

        [HarmonyPatch(typeof(Minimap), "DebugTeleport")]
        [HarmonyPrefix]
        static void DebugTeleportPrefix(Vector3 worldPoint)
        {
            _starting = Source.Map;
            _clickGround = Heightmap.GetHeight(worldPoint, out _);
        }

        [HarmonyPatch(typeof(Minimap), "DebugTeleport")]
        [HarmonyFinalizer]
        static void DebugTeleportFinalizer() => _starting = Source.Other;

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        static void TeleportToPostfix(Player __instance, bool distantTeleport, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer)
                return;

            SpawnTiming.StopRest("a teleport started");

            _player = __instance;
            _source = _starting == Source.Other && distantTeleport && NextToPortal(__instance.transform.position)
                ? Source.ModPortal
                : _starting;
            _distant = distantTeleport;
            _groundAtClick = _source == Source.Map && _clickGround;
            _start = Time.realtimeSinceStartup;
            _moved = -1;
            _ground = _source != Source.Map || _groundAtClick ? 0 : -1;
            _area = -1;
            _lastTimer = -1;
            _settled = -1;
            _client = false;
            _objTicks = 0;
            _objCapped = 0;
            _objCreated = 0;
            _objMaxLimit = 0;
            _objMs = 0;
            _objFirst = -1;
            _rushed = 0;
            _longestFrame = 0;
            _startFrame = Time.frameCount;

            _ready = Portal.Ready ? Readiness(Portal.Target(__instance)) : "";
        }

        /// <summary>
        /// Whether the player stands by a portal, so that a distant teleport from there is taken
        /// for another mod's portal.
        /// </summary>
        static bool NextToPortal(Vector3 position)
        {
            foreach (var portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                if (Vector3.Distance(portal.transform.position, position) < NearPortal)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// What was loaded around the exit when the move began, and what a portal's preload had
        /// ready.
        /// </summary>
        static string Readiness(Vector3 target)
        {
            var zone = ZoneSystem.GetZone(target);
            int loaded = 0;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (ZoneSystem.instance.IsZoneLoaded(new Vector2s(zone.x + dx, zone.y + dy)))
                        loaded++;

            string readiness = string.Format("; at the start {0} of the exit's 9 zones were loaded", loaded);

            if (_source == Source.ModPortal)
                return readiness + ", not preloaded (the mod picks the exit only when you step in)";
            if (_source != Source.Portal)
                return readiness;

            float now = Time.time;
            bool thisPortal = zone.Equals(Patch_TeleportWorld_UpdatePortal_Preload.LastExit) && now - Patch_TeleportWorld_UpdatePortal_Preload.LastAt < 1f;
            return readiness + (thisPortal
                ? string.Format(", preload had the ground of {0} of ", Patch_TeleportWorld_UpdatePortal_Preload.Ready) +
                    string.Format("{0} zones ready after {1:0.0} s", Patch_TeleportWorld_UpdatePortal_Preload.Zones, now - Patch_TeleportWorld_UpdatePortal_Preload.Since)
                : ", not preloaded");
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        static void UpdateTeleportPostfix(Player __instance)
        {
            if (_player == null || __instance != _player)
                return;

            bool teleporting = __instance.IsTeleporting();

            if (!Portal.Ready)
            {
                if (!teleporting)
                    Arrived();
                return;
            }

            if (Time.frameCount > _startFrame)
                _longestFrame = Mathf.Max(_longestFrame, Time.unscaledDeltaTime);

            if (teleporting)
                _lastTimer = Portal.Timer(__instance);

            var target = Portal.Target(__instance);

            if (_moved < 0 && Vector3.Distance(__instance.transform.position, target) < AtTarget)
                _moved = Since;
            if (_ground < 0 && Heightmap.GetHeight(target, out _))
                _ground = Since;
            if (_area < 0 && ZNetScene.instance.IsAreaReady(target))
                _area = Since;

            if (!teleporting)
                Arrived();
        }

        static void Arrived()
        {
            var player = _player;
            _player = null;

            float total = Since;

            string from;
            switch (_source)
            {
                case Source.Portal: from = "Portal"; break;
                case Source.ModPortal: from = "Portal (another mod's)"; break;
                case Source.Map: from = "Map teleport"; break;
                default: from = _distant ? "Distant teleport (console or another mod)" : "Short teleport (e.g. a dungeon entrance)"; break;
            }

            string start = "";
            if (_source == Source.Map)
            {
                var cfg = ShorterLoadingPlugin.Cfg;
                bool aimed = cfg.Enabled.Value && cfg.MapTeleport.Value && ShorterLoadingPlugin.IsApplied(typeof(Patch_MapTeleport));
                start = _groundAtClick
                    ? "ground loaded at the click, "
                    : "ground loaded " + Clock.Seconds(_ground) + (aimed ? " and ShorterLoading aimed at it" : ", the game aimed at height 0 (ShorterLoading's map teleport off)") + ", ";
            }

            var target = Portal.Ready ? Portal.Target(player) : player.transform.position;
            bool floored = _distant && ZoneSystem.instance.FindFloor(target, out _);
            var ending = _distant
                ? PortalRules.Ending(_lastTimer, Portal.Lifted, SteadyFrame.Transitions, floored)
                : WaitEnding.Game;

            var outcome = _distant ? "; " + Describe(ending) : "";
            if (ending == WaitEnding.GameNoFloor || ending == WaitEnding.ShorterLoadingThenNoFloor)
                outcome += string.Format(" (exit at {0:0}, {1:0}, {2:0})", target.x, target.y, target.z);

            string objects = _client ? ", objects settled " + Clock.Seconds(_settled) : "";

            ShorterLoadingPlugin.Log.LogInfo(string.Format(
                "{0}: {1:0.00} s to arrival (moved {2}, {3}area ready {4}{5})",
                from, total, Clock.Seconds(_moved), start, Clock.Seconds(_area), objects) + outcome + _ready + TimingPatches.Mods());

            string made = _objTicks > 0
                ? string.Format("{0} objects created from {1} on in {2} ticks, {3} hit the ", _objCreated, Clock.Seconds(_objFirst), _objTicks, _objCapped) +
                    string.Format("per-tick limit (up to {0}), creating took {1:0.00} s", _objMaxLimit, _objMs / 1000)
                : "no objects created after the move";
            string rushed = _rushed > 0 ? string.Format("; {0} zones rushed", _rushed) : "";

            ShorterLoadingPlugin.Log.LogInfo(string.Format(
                "  Loading: {0}{1}; longest frame {2:0} ms", made, rushed, _longestFrame * 1000));
        }

        static string Describe(WaitEnding ending)
        {
            switch (ending)
            {
                case WaitEnding.Game: return "the game's 8 s wait ran";
                case WaitEnding.GameAreaLate: return "the game waited past its 8 s until the area was ready";
                case WaitEnding.GameNoFloor: return "no floor at the exit until the game's 15 s fallback";
                case WaitEnding.ShorterLoading: return "ShorterLoading ended the 8 s wait";
                case WaitEnding.ShorterLoadingThenNoFloor: return "ShorterLoading ended the 8 s wait, but there was no floor at the exit until the game's 15 s fallback";
                case WaitEnding.SteadyFrame: return "SteadyFrame ended the 8 s wait";
                case WaitEnding.OtherMod: return "another mod ended the 8 s wait";
                default: return "what ended the 8 s wait is unknown";
            }
        }

        enum Source { Other, Portal, ModPortal, Map }
    }

    static class TerrainCache
    {
        const int Zones = 512;

        static readonly Dictionary<Key, LinkedListNode<KeyValuePair<Key, HeightmapBuilder.HMBuildData>>> _entries =
            new Dictionary<Key, LinkedListNode<KeyValuePair<Key, HeightmapBuilder.HMBuildData>>>();
        static readonly LinkedList<KeyValuePair<Key, HeightmapBuilder.HMBuildData>> _order =
            new LinkedList<KeyValuePair<Key, HeightmapBuilder.HMBuildData>>();

        static int Size(bool distantLod)
        {
            var cfg = ShorterLoadingPlugin.Cfg;
            return !distantLod && cfg.Enabled.Value && cfg.TerrainCache.Value && !SteadyFrame.Terrain ? Zones : 0;
        }

        internal static HeightmapBuilder.HMBuildData Find(Vector3 center, int width, float scale, bool distantLod, WorldGenerator generator)
        {
            if (Size(distantLod) <= 0 || !_entries.TryGetValue(new Key(center, width, scale, generator), out var node))
                return null;

            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Value;
        }

        internal static void Add(HeightmapBuilder.HMBuildData data)
        {
            int size = Size(data.m_distantLod);
            if (size <= 0)
                return;

            var key = new Key(data.m_center, data.m_width, data.m_scale, data.m_worldGen);
            if (_entries.TryGetValue(key, out var old))
            {
                _order.Remove(old);
                _entries.Remove(key);
            }

            _entries[key] = _order.AddFirst(new KeyValuePair<Key, HeightmapBuilder.HMBuildData>(key, data));
            while (_order.Count > size)
            {
                _entries.Remove(_order.Last.Value.Key);
                _order.RemoveLast();
            }
        }

        internal static void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }

        readonly struct Key : IEquatable<Key>
        {
            readonly Vector3 _center;
            readonly int _width;
            readonly float _scale;
            readonly WorldGenerator _generator;

            internal Key(Vector3 center, int width, float scale, WorldGenerator generator)
            {
                _center = center;
                _width = width;
                _scale = scale;
                _generator = generator;
            }

            public bool Equals(Key other)
            {
                return _center == other._center && _width == other._width && _scale == other._scale && ReferenceEquals(_generator, other._generator);
            }

            public override bool Equals(object obj)
            {
                return obj is Key key && Equals(key);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = _center.GetHashCode();
                    hash = hash * 397 ^ _width;
                    return hash ^ _scale.GetHashCode();
                }
            }
        }
    }

    /// <summary>
    /// The game's terrain worker pauses between its jobs; while more work is queued, that pause
    /// is skipped.
    /// </summary>
    [HarmonyPatch(typeof(HeightmapBuilder), "BuildThread")]
    static class Patch_HeightmapBuilder_BuildThread
    {
        // The queue and its lock: the pause is left in place, and it is said why, when these are
        // not there.
        static readonly AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> _toBuild =
            Reflect.Try(() => AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_toBuild"),
                "HeightmapBuilder.m_toBuild", "the terrain builder pauses after each zone");
        static readonly AccessTools.FieldRef<HeightmapBuilder, object> _lock =
            Reflect.Try(() => AccessTools.FieldRefAccess<HeightmapBuilder, object>("m_lock"),
                "HeightmapBuilder.m_lock", "the terrain builder pauses after each zone");

        static readonly MethodInfo _sleep =
            AccessTools.Method(typeof(Thread), "Sleep", new[] { typeof(int) });

        static bool Prepare()
        {
            return _toBuild != null && _lock != null;
        }

        // The worker's one Thread.Sleep(int) becomes a call to Pause, with the builder passed
        // along, so that the pause can be skipped while work is queued.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int hits = 0;

            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(_sleep))
                    continue;

                code.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
                code[i + 1] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Patch_HeightmapBuilder_BuildThread), "Pause"))
                    .MoveLabelsFrom(code[i + 1]);
                i++;
                hits++;
            }

            if (hits != 1)
                throw new InvalidOperationException(string.Format("expected one Thread.Sleep in BuildThread, found {0}", hits));

            return code;
        }

        static void Pause(int ms, HeightmapBuilder builder)
        {
            try
            {
                var cfg = ShorterLoadingPlugin.Cfg;
                if (cfg.Enabled.Value && cfg.NoBuilderPause.Value && !SteadyFrame.Terrain && HasWork(builder))
                    return;
            }
            catch (Exception)
            {
            }

            Thread.Sleep(ms);
        }

        static bool HasWork(HeightmapBuilder builder)
        {
            var locker = _lock(builder);
            if (locker == null)
                return false;

            // The queue is shared with the main thread under this lock.
            lock (locker)
                return _toBuild(builder).Count > 0;
        }
    }

    /// <summary>
    /// A repeated terrain request for the same center, width, scale and world generator is
    /// answered from a cache of built terrain instead of being built again.
    /// </summary>
    [HarmonyPatch(typeof(HeightmapBuilder), "RequestTerrain")]
    static class Patch_HeightmapBuilder_RequestTerrain_Cache
    {
        static bool Prefix(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen, ref HeightmapBuilder.HMBuildData __result)
        {
            if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache)))
                return true;

            try
            {
                __result = TerrainCache.Find(center, width, scale, distantLod, worldGen);
                return __result == null;
            }
            catch (Exception e)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache), "Terrain cache", e);
                TerrainCache.Clear();
                return true;
            }
        }

        static void Postfix(HeightmapBuilder.HMBuildData __result)
        {
            if (__result == null || !ShorterLoadingPlugin.IsApplied(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache)))
                return;

            try
            {
                TerrainCache.Add(__result);
            }
            catch (Exception e)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache), "Terrain cache", e);
                TerrainCache.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(HeightmapBuilder), "IsTerrainReady")]
    static class Patch_HeightmapBuilder_IsTerrainReady_Cache
    {
        static bool Prefix(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen, ref bool __result)
        {
            if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache)))
                return true;

            try
            {
                __result = TerrainCache.Find(center, width, scale, distantLod, worldGen) != null;
                return !__result;
            }
            catch (Exception e)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache), "Terrain cache", e);
                TerrainCache.Clear();
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "OnDestroy")]
    static class Patch_ZoneSystem_OnDestroy_Cache
    {
        static void Postfix()
        {
            // Emptied together with the world it was built for.
            TerrainCache.Clear();
        }
    }
}
