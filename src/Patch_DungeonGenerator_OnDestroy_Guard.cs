using HarmonyLib;

namespace ShorterLoading;

// DungeonGenerator.OnDestroy during world teardown (ZoneSystem already gone): the loading mark ZDO
// is cleared before the stock body runs, since by then that ZDO may already be destroyed and
// accessing it logs errors. During play the mark stays.
[HarmonyPatch(typeof(DungeonGenerator), "OnDestroy")]
internal static class Patch_DungeonGenerator_OnDestroy_Guard
{
  /// <summary>
  /// Without this field the guard is left out and the stock OnDestroy runs unchanged.
  /// </summary>
  private static readonly AccessTools.FieldRef<DungeonGenerator, ZDO> _loadingMark =
      Reflect.Try(() => AccessTools.FieldRefAccess<DungeonGenerator, ZDO>("m_zdoSetToBeLoadingInZone"),
        "DungeonGenerator.m_zdoSetToBeLoadingInZone",
        "leaving the world while a dungeon is placed logs an error");

  private static bool Prepare() => _loadingMark is not null;

  private static void Prefix(DungeonGenerator __instance)
  {
    // A missing ZoneSystem is taken as world teardown; only then is the mark cleared.
    if (ZoneSystem.instance == null) _loadingMark(__instance) = null;
  }
}
