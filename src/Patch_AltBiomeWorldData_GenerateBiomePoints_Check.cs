using System;
using System.Diagnostics;
using HarmonyLib;

namespace ShorterLoading;

// Self-test for the all-core biome map. While it is on, the map is computed on all cores next to
// the game's own single-threaded run and the two maps are compared point by point; the game's map
// is what the world gets. It roughly doubles the map time.
[HarmonyPatch(typeof(AltBiomeWorldData), "GenerateBiomePoints")]
internal static class Patch_AltBiomeWorldData_GenerateBiomePoints_Check
{
  private const int Size = 2048;

  /// <summary>
  /// Carries our map from Prefix to Finalizer; null means no comparison is due.
  /// </summary>
  private static AltBiomeWorldData _ours;
  private static double _oursMs;
  private static long _gameStart;

  private static void Prefix()
  {
    // Cleared first so a map from an earlier run is never compared with this one.
    _ours = null;
    var cfg = ShorterLoadingPlugin.Cfg;
    if (!cfg.CheckBiomeMap.Value) return;
    if (!cfg.Enabled.Value || !cfg.FastBiomeMap.Value)
    {
      // Silence means "verified"; a skipped check must say so.
      ShorterLoadingPlugin.Log.LogWarning(
          "Biome map check NOT RUN: it needs ShorterLoading and 'Biome map on all cores' on");
      return;
    }

    var ticksStart = Stopwatch.GetTimestamp();
    try
    {
      _ours = Patch_AltBiomeWorldData_GenerateBiomePoints.Build(WorldGenerator.instance);
      _oursMs = Clock.Ms(ticksStart);
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.Log.LogWarning(
          $"Biome map check NOT FINISHED: computing the map on all cores threw: {e.GetBaseException()?.Message ?? e.Message} (the game's map is used)");
    }

    // Taken after our build, so the game's time covers only its own run.
    _gameStart = Stopwatch.GetTimestamp();
  }

  private static void Finalizer(World world, Exception __exception)
  {
    var ours = _ours;
    // Cleared before any early return so the map is not held past this run.
    _ours = null;
    if (ours is null) return;
    if (__exception is not null)
    {
      ShorterLoadingPlugin.Log.LogWarning(
          $"Biome map check NOT FINISHED: the game's own computation threw: {__exception.Message}");
      return;
    }

    try
    {
      Compare(ours, world.m_biomeData, Clock.Ms(_gameStart));
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.Log.LogWarning($"Biome map check NOT FINISHED: comparing the maps threw: {e.Message}");
    }
  }

  private static void Compare(AltBiomeWorldData ours, AltBiomeWorldData game, double gameMs)
  {
    var biomeDiff = 0;
    var heightDiff = 0;
    for (var i = 0; i < Size; i++)
    for (var j = 0; j < Size; j++)
    {
      if (ours.PointBiomes[j, i] != game.PointBiomes[j, i]) biomeDiff++;
      // Equals compares exactly, so any float difference counts, and two NaN heights count as
      // equal.
      if (!ours.PointHeights[j, i].Equals(game.PointHeights[j, i])) heightDiff++;
    }

    var timing = $"all cores {Clock.Seconds(_oursMs / 1000)}, the game's way {Clock.Seconds(gameMs / 1000)}" +
                 " (the game's map is used)";
    if (biomeDiff == 0 && heightDiff == 0)
      ShorterLoadingPlugin.Log.LogInfo(
          $"Biome map check PASSED: all {Size * Size} points match; {timing}");
    else
      ShorterLoadingPlugin.Log.LogWarning(
          $"Biome map check FAILED: {biomeDiff} biomes and {heightDiff} heights differ of {Size * Size} points; {timing}");
  }
}
