using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    /// <summary>
    /// Lets a teleport started from the map use the portal wait rules. Switched on only by its own option: once the ground height at the target is known, the target is set onto it and the portal patch treats the teleport as aimed.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_MapTeleport
    {
        private static Player _player;
        private static bool _aimed;

        private static bool Prepare() => Portal.Target != null;

        internal static bool Aimed(Player player) => _player != null && player == _player && _aimed;

        private static bool Active
        {
            get
            {
                var cfg = ShorterLoadingPlugin.Cfg;
                return cfg.Enabled.Value && cfg.MapTeleport.Value;
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.DebugTeleport))]
        [HarmonyPrefix]
        private static void DebugTeleportPrefix(out bool __state)
        {
            var player = Player.m_localPlayer;
            // Records whether a teleport was already running, so only a teleport started by this
            // call is taken as aimed.
            __state = player != null && player.IsTeleporting();
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.DebugTeleport))]
        [HarmonyPostfix]
        private static void DebugTeleportPostfix(bool __state)
        {
            if (__state || !ShorterLoadingPlugin.IsApplied(typeof(Patch_MapTeleport)))
                return;
            try
            {
                var player = Player.m_localPlayer;
                if (!Active || player == null || !player.IsTeleporting())
                    return;
                _player = player;
                // If the ground height is not known yet, the prefix of UpdateTeleport tries again
                // on each frame; if it is, the target is set onto it as the prefix does.
                _aimed = Heightmap.GetHeight(Portal.Target(player), out var height);
                if (_aimed)
                    Portal.Target(player).y = Mathf.Max(0, height);
            }
            catch (System.Exception ex)
            {
                _player = null;
                ShorterLoadingPlugin.StandDown(typeof(Patch_MapTeleport), "Map teleport", ex);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void UpdateTeleportPrefix(Player __instance)
        {
            if (_player == null || __instance != _player)
                return;
            try
            {
                if (!__instance.IsTeleporting() || !Active || !ShorterLoadingPlugin.IsApplied(typeof(Patch_MapTeleport)))
                {
                    // The teleport is over or the option was switched off, so tracking stops.
                    _player = null;
                    return;
                }
                ref var target = ref Portal.Target(__instance);
                if (_aimed)
                    return;
                if (!Heightmap.GetHeight(target, out var height))
                    return;
                // The target is placed on the ground but never below 0, so a target over deep
                // ground stays at height 0.
                target.y = Mathf.Max(0, height);
                _aimed = true;
            }
            catch (System.Exception ex)
            {
                _player = null;
                ShorterLoadingPlugin.StandDown(typeof(Patch_MapTeleport), "Map teleport", ex);
            }
        }
    }
}
