using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading;

// Against the loading-screen hang (ZNetScene.IsAreaReady, Postfix): when objects around the spawn
// point were destroyed without ZNetScene being told, the scene still counts an instance for them
// while FindInstance finds nothing, so the area never counts as ready and the loading screen
// stays up.
[HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
internal static class Patch_ZNetScene_IsAreaReady_Hang
{
  // At most one warning this many milliseconds apart.
  private const double WarnEveryMs = 10000;
  /// <summary>
  /// Zero means nothing has been warned yet.
  /// </summary>
  private static long _lastWarning;

  /// <summary>
  /// Shared buffer to save allocations; cleared before and after each use.
  /// </summary>
  private static readonly List<ZDO> _objects = [];

  // Only when the stock answer is no: the area counts as ready when only stale objects hold it up.
  private static void Postfix(ZNetScene __instance, Vector3 point, ref bool __result)
  {
    // A yes from the stock check is never changed.
    if (__result || !ShorterLoadingPlugin.IsApplied(typeof(Patch_ZNetScene_IsAreaReady_Hang))) return;
    try
    {
      var cfg = ShorterLoadingPlugin.Cfg;
      if (!cfg.Enabled.Value || !cfg.LoadingHangFix.Value || SteadyFrame.Housekeeping) return;

      if (!OnlyStale(__instance, point, out var stale)) return;
      __result = true;
      Warn(stale);
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.StandDown(typeof(Patch_ZNetScene_IsAreaReady_Hang), "Loading hang fix", e);
    }
  }

  // Objects of the spawn zone with a known prefab and no instance found: stale when the scene still
  // counts an instance for them; one the scene has no instance for at all means the area really is
  // still loading.
  private static bool OnlyStale(ZNetScene scene, Vector3 point, out int stale)
  {
    stale = 0;
    var center = ZoneSystem.GetZone(point);
    // A spawn zone that is not loaded yet keeps the stock answer.
    if (!ZoneSystem.instance.IsZoneLoaded(center)) return false;
    _objects.Clear();
    // Objects of the centre sector and the ring around it, by SimulationDistance(1, 0, false).
    ZDOMan.instance.FindSectorObjects(center, new SimulationDistance(1, 0, false), _objects);
    try
    {
      foreach (var zdo in _objects)
      {
        var prefab = zdo.GetPrefab();
        // Objects with no prefab, an unknown prefab, or a found instance do not hold up readiness.
        if (prefab == 0 || scene.GetPrefab(prefab) == null || scene.FindInstance(zdo)) continue;
        // One object with no instance at all means loading is still going on and the stock answer
        // stands.
        if (!scene.HaveInstance(zdo)) return false;
        stale++;
      }

      // With no stale object at all the stock answer is kept.
      return stale > 0;
    }
    finally
    {
      _objects.Clear();
    }
  }

  private static void Warn(int stale)
  {
    var now = Stopwatch.GetTimestamp();
    // Warnings come at most once every 10 seconds.
    if (_lastWarning != 0 && now - _lastWarning < Clock.Ticks(WarnEveryMs)) return;
    _lastWarning = now;
    ShorterLoadingPlugin.Log.LogWarning(
        $"{stale} object(s) near the spawn point were destroyed without the game being told; " +
        "counting the area as ready so the loading screen can lift");
  }
}
