using System;
using System.Diagnostics;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading;

// Fresh world: the biome map is computed on all cores, at the same points the game uses. While it
// is on, the game's own map loop is skipped.
[HarmonyPatch(typeof(AltBiomeWorldData), "GenerateBiomePoints")]
internal static class Patch_AltBiomeWorldData_GenerateBiomePoints
{
  /// <summary>
  /// Side of the square map in points; the map holds Size * Size entries, 4,194,304 points at 2048.
  /// </summary>
  private const int Size = 2048;

  private static readonly AccessTools.FieldRef<AltBiomeWorldData, World> _world =
      Reflect.Try(() => AccessTools.FieldRefAccess<AltBiomeWorldData, World>("m_world"),
        "AltBiomeWorldData.m_world", "the biome map is computed the game's way");

  /// <summary>
  /// Without the world field the built map could not be tied to its world, so the patch is not
  /// applied at all.
  /// </summary>
  private static bool Prepare() => _world != null;

  // One gate for the early computation and this replacement; the check build turns both off.
  internal static bool Active
  {
    get
    {
      var cfg = ShorterLoadingPlugin.Cfg;
      return cfg.Enabled.Value && cfg.FastBiomeMap.Value && !cfg.CheckBiomeMap.Value;
    }
  }

  private static bool Prefix(World world)
  {
    // Taken before the gate is read, so a waiting early map is always dropped, even when the
    // replacement is off.
    var early = EarlyBiomeMap.Take(world);
    if (!Active) return true;
    // A failed early computation falls through and the map is computed again here.
    if (early is not null && early.TryFinish(out var ready))
    {
      Use(world, ready);
      // False skips the game's own map loop; the world already holds the finished map.
      return false;
    }

    try
    {
      var ticksStart = Stopwatch.GetTimestamp();
      Use(world, Build(WorldGenerator.instance));
      if (ShorterLoadingPlugin.Cfg.LogTiming.Value)
        ShorterLoadingPlugin.Log.LogInfo(
            $"Biome map computed on {Environment.ProcessorCount} cores in {Clock.Seconds(Clock.Ms(ticksStart) / 1000)}");
      return false;
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.Log.LogWarning(
          $"Biome map on all cores failed, the game computes it: {e.GetBaseException()?.Message ?? e.Message}");
      // True lets the game's own loop run after a failure, so the world still gets a map.
      return true;
    }
  }

  private static void Use(World world, AltBiomeWorldData data)
  {
    world.m_biomeData = data;
    // Both links are set: the world points at the map and the map back at its world.
    _world(data) = world;
  }

  // The game's own map computation, on all cores. Shared by the replacement above, the early
  // computation and the check build that computes it for comparison.
  internal static AltBiomeWorldData Build(WorldGenerator generator)
  {
    var data = new AltBiomeWorldData(Size);
    // The game sets this after it computed the map.
    data.dt = DateTime.Now;
    var biomes = data.PointBiomes;
    var heights = data.PointHeights;
    // Every row runs inside one river lookup session.
    Parallel.For(0, Size, i =>
    {
      RiverLookup.Enter();
      try
      {
        for (var j = 0; j < Size; j++)
        {
          var point = new Vector2
          {
              x = AltBiomeWorldData.MapSpaceToWorldSpace(j),
              y = AltBiomeWorldData.MapSpaceToWorldSpace(i),
          };
          // Points beyond radius 10500 (10500 squared is 1.1025e8) are ocean at height -1000
          // without asking the generator.
          if (point.sqrMagnitude > 1.1025e8f)
          {
            biomes[j, i] = BiomeHelpers.ToBiomeIndex(Heightmap.Biome.Ocean);
            heights[j, i] = -1000f;
            continue;
          }

          var biome = generator.GetBiome(point.x, point.y, 0.02f, false);
          biomes[j, i] = BiomeHelpers.ToBiomeIndex(biome);
          // Heights follow the biome of the same point, so the biome must be known before the
          // height is asked for.
          heights[j, i] = generator.GetBiomeHeight(biome, point.x, point.y, out _, false, true);
        }
      }
      finally
      {
        // Left in finally so a throwing row still closes its session on this thread.
        RiverLookup.Exit();
      }
    });
    // Set only after every row is done; a throw inside Parallel.For leaves it unset.
    data.PointsGenerated = true;
    return data;
  }
}

// The biome map is started on a background thread as soon as the world generator is initialized
// for a world that is not the menu's. The world load takes it only when it asks for the same world
// with the same generator; otherwise the map is computed when asked for.
internal sealed class EarlyBiomeMap
{
  private static EarlyBiomeMap _pending;
  private readonly World _forWorld;
  private readonly WorldGenerator _generator;
  private readonly Task<AltBiomeWorldData> _task;
  private readonly long _start = Stopwatch.GetTimestamp();
  /// <summary>
  /// Stays -1 until the background computation has finished.
  /// </summary>
  private double _computeMs = -1;

  private EarlyBiomeMap(World world, WorldGenerator generator)
  {
    _forWorld = world;
    _generator = generator;
    _task = Task.Run(() =>
    {
      var ticksStart = Stopwatch.GetTimestamp();
      var data = Patch_AltBiomeWorldData_GenerateBiomePoints.Build(generator);
      // Written on the pool thread; TryFinish reads it only after Result, which waits for the
      // task.
      _computeMs = Clock.Ms(ticksStart);
      return data;
    });
  }

  internal static void Start(World world)
  {
    // Whatever was waiting from another world is not taken over (its thread keeps computing).
    _pending = null;
    var cfg = ShorterLoadingPlugin.Cfg;
    var generator = WorldGenerator.instance;
    // Nothing is started for the menu world, without a generator, or while the replacement or its
    // early start is off.
    if (world is null || world.m_menu || generator is null || !Patch_AltBiomeWorldData_GenerateBiomePoints.Active ||
        !cfg.EarlyBiomeMap.Value)
      return;
    _pending = new EarlyBiomeMap(world, generator);
  }

  internal static EarlyBiomeMap Take(World world)
  {
    var early = _pending;
    // Cleared on every take, so one early map serves at most one load.
    _pending = null;
    // A generator replaced since the start means the early map was built from other data and is
    // dropped.
    return early is not null && ReferenceEquals(early._forWorld, world) &&
           ReferenceEquals(early._generator, WorldGenerator.instance)
        ? early
        : null;
  }

  // True once the map is ready; false if the background computation failed (the map is then
  // computed now).
  internal bool TryFinish(out AltBiomeWorldData data)
  {
    var wait = Stopwatch.GetTimestamp();
    try
    {
      // Result blocks until the background map is done; its failure comes back wrapped in an
      // AggregateException.
      data = _task.Result;
    }
    catch (Exception e)
    {
      data = null;
      ShorterLoadingPlugin.Log.LogWarning(
          $"Early biome map failed, computing it now: {e.GetBaseException()?.Message ?? e.Message}");
      return false;
    }
    if (!ShorterLoadingPlugin.Cfg.LogTiming.Value) return true;
    var waited = Clock.Ms(wait);
    var ran = Clock.Ms(_start);
    ShorterLoadingPlugin.Log.LogInfo(
        $"Biome map computed early on {Environment.ProcessorCount} cores in {Clock.Seconds(_computeMs / 1000)}" +
        $", started {Clock.Seconds((ran - waited) / 1000)} before the world load asked for it; the world load waited " +
        Clock.Seconds(waited / 1000));
    return true;
  }
}

[HarmonyPatch(typeof(WorldGenerator), "Initialize")]
internal static class Patch_WorldGenerator_Initialize
{
  private static void Postfix(World world)
  {
    try
    {
      EarlyBiomeMap.Start(world);
    }
    catch (Exception e)
    {
      // A failure here only loses the head start; the map is then computed when the world load
      // asks for it.
      ShorterLoadingPlugin.Log.LogWarning($"Early biome map not started: {e.Message}");
    }
  }
}
