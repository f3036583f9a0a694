/*
 * Rewrites the fade length the HUD asks for. Death fades go through SpawnRules.DeathFade, and
 * sleep and teleport fades are capped by their settings. Each teleport's end is tracked, so fades
 * just after arrival are shortened too. Two small patches end spawn timing and stamp the scene's
 * Awake.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    /// <summary>
    /// Shortens the death, sleep and teleport fades (including the teleport-in). Only changes how long a fade takes, never what it does.
    /// </summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.GetFadeDuration))]
    internal static class Patch_Hud_GetFadeDuration
    {
        /// <summary>
        /// Example: with arrival stamped at 50.0 s, a fade asked for at 51.5 s is shortened and one
        /// at 52.0 s is not.
        /// </summary>
        private const float ArrivalWindow = 2f;

        private static Player _lastPlayer;
        private static bool _wasTeleporting;
        /// <summary>
        /// Starting far in the past keeps the arrival window closed until a real arrival.
        /// </summary>
        private static float _arrivedAt = -100f;

        private static void Postfix(Player player, ref float __result)
        {
            if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_Hud_GetFadeDuration)))
                return;
            try
            {
                __result = Apply(player, __result);
            }
            catch (System.Exception ex)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_Hud_GetFadeDuration), "Death, sleep and portal fade", ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float Apply(Player player, float fade)
        {
            var teleporting = player != null && player.IsTeleporting();
            // The previous call's teleport state is kept here; the falling edge marks the arrival.
            if (player != null && player == _lastPlayer && _wasTeleporting && !teleporting)
                _arrivedAt = Time.time;
            // Tracked before the enabled check, so an arrival is still caught while the option is
            // off.
            _lastPlayer = player;
            _wasTeleporting = teleporting;

            var cfg = ShorterLoadingPlugin.Cfg;
            if (!cfg.Enabled.Value || player == null)
                return fade;

            if (player.IsDead())
            {
                // The death fade is left alone unless the respawn delay patch is applied.
                if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_Game_RequestRespawn)))
                    return fade;
                return SpawnRules.DeathFade(fade, cfg.DeathDelay.Value);
            }

            if (cfg.FasterSleep.Value && (player.IsSleeping() || Patch_Player_SetSleeping.JustWoke(player)))
                return Mathf.Min(fade, cfg.SleepFadeTime.Value);

            if (!SteadyFrame.Transitions && (teleporting || Time.time - _arrivedAt < ArrivalWindow))
                return Mathf.Min(fade, cfg.PortalFadeTime.Value);
            return fade;
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
    internal static class Patch_Game_SpawnPlayer
    {
        private static void Postfix() => SpawnTiming.End();
    }

    [TimingPatch]
    [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
    internal static class Patch_Game_Awake
    {
        private static void Postfix() => LoadTimeline.Awake();
    }
}
