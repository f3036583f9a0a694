/*
 * Records when a player leaves sleep so JustWoke can report, for two seconds afterwards, that a
 * player has woken and is not asleep, dead or teleporting.
 */
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    internal static class Patch_Player_SetSleeping
    {
        // Seconds after waking during which JustWoke holds.
        private const float WakeWindow = 2f;

        /// <summary>
        /// One timestamp shared by every player; starting at -100 keeps JustWoke false right after
        /// startup.
        /// </summary>
        private static float _wokeAt = -100f;

        private static void Prefix(Player __instance, bool sleep)
        {
            if (!sleep && __instance.IsSleeping())
                _wokeAt = Time.time;
        }

        internal static bool JustWoke(Player player)
        {
            return Time.time - _wokeAt < WakeWindow && !player.IsSleeping() &&
                   !player.IsDead() && !player.IsTeleporting();
        }
    }
}
