using System;
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading;

// The grass rebuild that follows a terrain change is budgeted: each frame finishes patches until
// the budget is spent, the rest follow the next frame, and the rebuild flag returns while something
// is unfinished.
[HarmonyPatch]
internal static class Patch_ClutterSystem_GrassBudget
{
  private const string Missing = "grass is rebuilt in one frame";

  /// <summary>
  /// Up to this much patch building per frame in a global rebuild.
  /// </summary>
  private const float BudgetMs = 3f;

  /// <summary>
  /// True only between the prefix and postfix of one global rebuild that is being budgeted.
  /// </summary>
  private static bool _budgeting;
  private static bool _unfinished;
  /// <summary>
  /// A Stopwatch timestamp; past it, patches that still need building are put off.
  /// </summary>
  private static long _deadline;

  private static readonly AccessTools.FieldRef<ClutterSystem, IDictionary> _patches =
      Reflect.Try(() => AccessTools.FieldRefAccess<ClutterSystem, IDictionary>("m_patches"),
        "ClutterSystem.m_patches", Missing);

  private static readonly Type _patchData = AccessTools.Inner(typeof(ClutterSystem), "PatchData");

  private static readonly AccessTools.FieldRef<object, bool> _reset = Reflect.Try(
      () => AccessTools.FieldRefAccess<bool>(_patchData, "m_reset"),
      "ClutterSystem.PatchData.m_reset", Missing);

  private static readonly AccessTools.FieldRef<object, float> _timer = Reflect.Try(
      () => AccessTools.FieldRefAccess<float>(_patchData, "m_timer"),
      "ClutterSystem.PatchData.m_timer", Missing);

  private static bool Prepare() =>
      _forceRebuild is not null && _patches is not null && _reset is not null && _timer is not null;

  // A global rebuild starts; its budget runs from now on.
  [HarmonyPatch(typeof(ClutterSystem), "GeneratePatches")]
  [HarmonyPrefix]
  private static void GeneratePatchesPrefix(bool rebuildAll)
  {
    // Reset first so a non-global call never inherits a budget from an earlier pass.
    _budgeting = false;
    if (!rebuildAll || !ShorterLoadingPlugin.IsApplied(typeof(Patch_ClutterSystem_GrassBudget))) return;
    try
    {
      var cfg = ShorterLoadingPlugin.Cfg;
      var player = Player.m_localPlayer;
      if (!cfg.Enabled.Value || !cfg.GrassBudget.Value || SteadyFrame.Grass || player == null ||
          player.IsTeleporting()) return;
      _budgeting = true;
      _unfinished = false;
      // 3 ms in Stopwatch ticks from the start of the pass.
      _deadline = Stopwatch.GetTimestamp() + Clock.Ticks(BudgetMs);
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.StandDown(typeof(Patch_ClutterSystem_GrassBudget), "Grass rebuild budget", e);
    }
  }

  // Within budget: the stock body. Over budget, a patch within the draw distance that still needs
  // building is skipped and left for the next frame; everything else keeps the stock body.
  [HarmonyPatch(typeof(ClutterSystem), "GeneratePatch")]
  [HarmonyPrefix]
  private static bool GeneratePatchPrefix(ClutterSystem __instance, Vector3 camPos, Vector2Int p)
  {
    // Outside a budgeted pass or before the deadline the stock body always runs.
    if (!_budgeting || Stopwatch.GetTimestamp() < _deadline) return true;
    try
    {
      // Patches beyond the draw distance keep the stock body even over budget.
      if (Utils.DistanceXZ(__instance.GetVegPatchCenter(p), camPos) > __instance.m_distance) return true;
      var data = _patches(__instance)[p];
      // A patch already built and not marked for reset needs no work and keeps the stock body.
      if (data is not null && !_reset(data)) return true;
      // The timer is zeroed on a put-off patch that already has data.
      if (data is not null) _timer(data) = 0;
      // A patch with no data at all counts as unfinished as well.
      _unfinished = true;
      return false;
    }
    catch (Exception e)
    {
      // Budgeting ends before the stand-down, so the rest of the pass runs stock.
      _budgeting = false; // the pass was already set up: its per-frame budget no longer applies
      ShorterLoadingPlugin.StandDown(typeof(Patch_ClutterSystem_GrassBudget), "Grass rebuild budget", e);
      return true;
    }
  }

  [HarmonyPatch(typeof(ClutterSystem), "GeneratePatches")]
  [HarmonyPostfix]
  private static void GeneratePatchesPostfix(ClutterSystem __instance)
  {
    // Unfinished patches come back next frame through the rebuild flag.
    if (_budgeting && _unfinished) _forceRebuild(__instance) = true;
    // Reset at every end of pass, so the prefix for single patches returns to pass-through.
    _budgeting = false;
  }

  /// <summary>
  /// Checked in Prepare together with the other members.
  /// </summary>
  private static readonly AccessTools.FieldRef<ClutterSystem, bool> _forceRebuild =
      Reflect.Try(() => AccessTools.FieldRefAccess<ClutterSystem, bool>("m_forceRebuild"),
        "ClutterSystem.m_forceRebuild", Missing);
}
