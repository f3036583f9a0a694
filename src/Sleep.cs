using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    // Faster sleep (section 5): the night skip the game starts (EnvMan.SkipToMorning) and the
    // dream text wait (SleepText.ShowDreamText). The skip patch runs after the game has set the
    // skip rate and raises it so the night ends about 5.5 s after it starts. The text patch
    // slows the skip again so a dream text stays readable for the configured time. The checks
    // patch runs the game's own sleep checks every 0.25 s.
    internal static class Sleep
    {
        // The game's skip fields; if one of them is missing, faster sleep does not apply.
        internal static readonly AccessTools.FieldRef<EnvMan, double> SkipSpeed =
            Reflect.Try(() => AccessTools.FieldRefAccess<EnvMan, double>("m_timeSkipSpeed"),
                "EnvMan.m_timeSkipSpeed", Missing);
        /// <summary>
        /// Either field being null turns off both sleep patches through Ready.
        /// </summary>
        internal static readonly AccessTools.FieldRef<EnvMan, double> SkipTo =
            Reflect.Try(() => AccessTools.FieldRefAccess<EnvMan, double>("m_skipToTime"),
                "EnvMan.m_skipToTime", Missing);

        private const string Missing = "sleep takes as long as in the game";

        /// <summary>
        /// Read by Prepare, so when this is false the sleep patches are never applied.
        /// </summary>
        internal static bool Ready => SkipSpeed != null && SkipTo != null;

        internal static bool Active
        {
            get
            {
                Settings s = ShorterLoadingPlugin.Cfg;
                return s.Enabled.Value && s.FasterSleep.Value;
            }
        }

        // Raise the skip rate so the remaining night passes in TargetSeconds.
        internal static void Shorten(EnvMan env)
        {
            // The remaining in-game time, in seconds, until the morning the skip aims for.
            double remaining = SkipTo(env) - ZNet.instance.GetTimeSeconds();
            // When the skip target is already reached or passed, the rate is left as the game set
            // it.
            if (remaining > 0)
                SkipSpeed(env) = Math.Max(SkipSpeed(env), remaining / TargetSeconds);
        }

        // The night is being skipped and a dream text shows: slow the skip so the text stays
        // readable for the reading time.
        internal static void WaitForReader(EnvMan env, float readingSeconds)
        {
            // Only a skip that is under way is slowed, so a dream text shown at any other time
            // changes nothing.
            if (!env.IsTimeSkipping())
                return;
            double remaining = SkipTo(env) - ZNet.instance.GetTimeSeconds();
            // The text must stay up for ArisingSeconds plus the reading time; for example 1.6 + 3
            // = 4.6 s with the default setting.
            SkipSpeed(env) = SpawnRules.SlowerSkip(remaining, ArisingSeconds + readingSeconds, SkipSpeed(env));
        }

        // Seconds added to the reading time before waking.
        private const float ArisingSeconds = SpawnRules.DreamFadeIn;
        // Seconds the night skip takes.
        private const double TargetSeconds = SpawnRules.MinSleep;
    }

    // The night skip: raise the skip rate right after the game has set it.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
    internal static class Patch_EnvMan_SkipToMorning
    {
        private static bool Prepare() => Sleep.Ready;

        private static void Postfix(EnvMan __instance)
        {
            try
            {
                if (Sleep.Active)
                    Sleep.Shorten(__instance);
            }
            catch (Exception ex)
            {
                ShorterLoadingPlugin.Log.LogWarning(
                    "Faster sleep: the night skip keeps the game's length: " + ex.Message);
            }
        }
    }

    // The dream text: keep sleeping until the configured reading time has passed.
    [HarmonyPatch(typeof(SleepText), "ShowDreamText")]
    internal static class Patch_SleepText_ShowDreamText
    {
        private static bool Prepare() => Sleep.Ready;

        private static void Postfix(SleepText __instance)
        {
            try
            {
                // Only the server sets the skip rate, so a client's reading time has no effect
                // here.
                if (Sleep.Active && __instance.m_dreamField.enabled &&
                    ZNet.instance != null && ZNet.instance.IsServer() &&
                    EnvMan.instance != null)
                    Sleep.WaitForReader(EnvMan.instance, ShorterLoadingPlugin.Cfg.DreamReadingTime.Value);
            }
            catch (Exception ex)
            {
                ShorterLoadingPlugin.Log.LogWarning("Faster sleep: dream reading time not applied: " + ex.Message);
            }
        }
    }

    // The game checks the sleep state only every 2 s. Run the same check (Game.UpdateSleeping)
    // every 0.25 s instead, on the server only and only while the local player is in bed or
    // asleep (or always on a dedicated server).
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    internal static class Patch_Game_Update_Sleep
    {
        private const float Interval = 0.25f;

        private static float _next;

        private static bool Prepare() => _updateSleeping != null;

        private static void Postfix(Game __instance)
        {
            // _next is advanced only after the IsApplied check passes, so a stood-down patch
            // returns here on every frame without doing anything.
            if (Time.time < _next || !ShorterLoadingPlugin.IsApplied(typeof(Patch_Game_Update_Sleep)))
                return;
            _next = Time.time + Interval;
            try
            {
                // Any exception from the check stands this patch down for the rest of the session.
                Check(__instance);
            }
            catch (Exception ex)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_Game_Update_Sleep), "Faster sleep checks", ex);
            }
        }

        /// <summary>
        /// Kept as a separate method so the game types it uses are resolved inside its own body
        /// rather than in Postfix.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Check(Game game)
        {
            if (!Sleep.Active || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            Player me = Player.m_localPlayer;
            // With a local player, the check runs only while that player is in bed or asleep;
            // without one, it runs only on a dedicated server.
            if (me != null ? (me.InBed() || me.IsSleeping()) : ZNet.instance.IsDedicated())
                _updateSleeping(game);
        }

        private static readonly Action<Game> _updateSleeping =
            Reflect.Try(() => AccessTools.MethodDelegate<Action<Game>>(
                AccessTools.Method(typeof(Game), "UpdateSleeping")), "Game.UpdateSleeping",
                "sleep starts and ends at the game's 2 s checks");
    }
}
