using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    /// <summary>
    /// Starts the respawn timing, lets the fixed respawn wait go once the spawn gate allows it, and trims the delay before the death page.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game._RequestRespawn))]
    internal static class Patch_Game_RequestRespawnStart
    {
        private static void Postfix(Game __instance)
        {
            SpawnGate.Reset();
            LoadTimeline.Respawn();
            SpawnTiming.Begin(SpawnGate.AfterDeath(__instance));
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
    internal static class Patch_Game_FindSpawnPoint
    {
        private static readonly AccessTools.FieldRef<Game, float> _loadDuration =
            Reflect.Try(() => AccessTools.FieldRefAccess<Game, float>("m_respawnLoadDuration"),
                "Game.m_respawnLoadDuration", "the fixed wait is kept");

        /// <summary>
        /// Patched only when the field is found and the spawn gate is ready; otherwise the game's
        /// fixed wait runs untouched.
        /// </summary>
        private static bool Prepare() => _loadDuration != null && SpawnGate.Ready;

        private static void Prefix(Game __instance, out float? __state)
        {
            var old = _loadDuration(__instance);
            __state = old;
            // The game's value is changed only for the length of this call; the finalizer puts it
            // back even when the call throws.
            _loadDuration(__instance) = SpawnGate.WaitFor(__instance, old);
        }

        private static void Finalizer(Game __instance, float? __state, bool __result)
        {
            // A null state means the prefix did not run, so there is nothing to restore.
            if (!__state.HasValue)
                return;
            _loadDuration(__instance) = __state.Value;
            SpawnGate.Finish(__instance, __result, __state.Value);
        }
    }

    /// <summary>
    /// Only shortens the wait before the death page; the page itself keeps the game's own length.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
    internal static class Patch_Game_RequestRespawn
    {
        private static void Prefix(ref float delay, bool afterDeath)
        {
            // Only the wait after a death is shortened; other respawn requests keep their delay.
            if (!afterDeath)
                return;
            var cfg = ShorterLoadingPlugin.Cfg;
            if (cfg.Enabled.Value)
                delay = Mathf.Min(delay, cfg.DeathDelay.Value);
            // Recorded after the cap, so the timing shows the delay that was really used.
            SpawnTiming.DeathDelay(delay);
        }
    }
}
