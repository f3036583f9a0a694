/*
 * Harmony patches that pass the player's sleep steps on to SleepTiming: getting into a bed,
 * falling asleep and waking, the start of the skip to morning, every skip update, and which dream
 * was shown. Each patch only forwards an event; the timing itself is kept by SleepTiming.
 */
using HarmonyLib;

namespace ShorterLoading
{
    [TimingPatch]
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
    internal static class Patch_Player_AttachStart_Timing
    {
        private static void Postfix(Player __instance, bool isBed)
        {
            if (isBed && __instance == Player.m_localPlayer)
            {
                SleepTiming.InBed();
            }
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    internal static class Patch_Player_SetSleeping_Timing
    {
        private static void Prefix(Player __instance, bool sleep)
        {
            // As a prefix this runs before the change, so IsSleeping still holds the old state; a
            // call that leaves the state unchanged is ignored and never reported twice.
            if (__instance != Player.m_localPlayer || sleep == __instance.IsSleeping())
            {
                return;
            }
            if (sleep)
            {
                SleepTiming.Asleep();
            }
            else
            {
                SleepTiming.Woke();
            }
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
    internal static class Patch_EnvMan_SkipToMorning_Timing
    {
        private static void Postfix()
        {
            SleepTiming.SkipStarted();
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.UpdateTimeSkip))]
    internal static class Patch_EnvMan_UpdateTimeSkip_Timing
    {
        private static void Postfix(EnvMan __instance)
        {
            // Runs after every skip update, passing whether the skip is still running.
            SleepTiming.SkipTick(__instance.IsTimeSkipping());
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(SleepText), nameof(SleepText.ShowDreamText))]
    internal static class Patch_SleepText_ShowDreamText_Timing
    {
        private static void Postfix(SleepText __instance)
        {
            // A playing cutscene wins over the text; with neither, no dream is reported.
            if (CinematicsManager.IsPlaying())
            {
                SleepTiming.Dream("dream cutscene");
            }
            else if (__instance.m_dreamField.enabled)
            {
                SleepTiming.Dream("dream text");
            }
        }
    }
}
