/*
 * Collects timestamps of one night's sleep from calls made elsewhere and writes one summary line
 * to the log when the player wakes. Each field uses -1, or null for the dream, to mean not
 * recorded. Clear resets all of them, both when the player lies down and after each report. Times
 * come from realtimeSinceStartup, so they count real seconds while the game clock is skipped.
 */
using UnityEngine;

namespace ShorterLoading
{
    // Timing of one night's sleep for the timing log: lying down to waking, how long the
    // night skip took and the dream text.
    internal static class SleepTiming
    {
        private static float _bed = -1f;
        private static float _asleep = -1f;
        private static float _skipStart = -1f;
        private static float _skipEnd = -1f;
        private static float _dreamAt = -1f;
        private static string _dream;

        private static float Now => Time.realtimeSinceStartup;

        internal static void InBed()
        {
            Clear();
            _bed = Now;
        }

        internal static void Asleep()
        {
            // Keeps only the first time; later calls before a Clear leave it unchanged.
            if (_asleep < 0f)
                _asleep = Now;
        }

        internal static void SkipStarted()
        {
            _skipStart = Now;
            _skipEnd = -1f;
        }

        internal static void SkipTick(bool skipping)
        {
            // The end is set at the first tick after a recorded start that reports no skipping.
            if (_skipStart >= 0f && _skipEnd < 0f && !skipping)
                _skipEnd = Now;
        }

        internal static void Dream(string what)
        {
            _dreamAt = Now;
            _dream = what;
        }

        internal static void Woke()
        {
            // With no recorded sleep start there is nothing to report, and the state is left as it
            // is.
            if (_asleep < 0f)
                return;
            float now = Now;
            // Example: bed at 10.0, asleep at 11.5, woken at 18.0 gives 8.0 s in total and 6.5 s
            // asleep. Without a bed time, the total counts from falling asleep. A skip with no
            // recorded start here is reported as run on the host, and one still running at waking
            // is measured up to now.
            float start = _bed >= 0f ? _bed : _asleep;
            string bed = _bed >= 0f ? "in bed until sleep started " + Clock.Seconds(_asleep - _bed) + ", " : "";
            string skip = _skipStart >= 0f ? "night skip " + Clock.Seconds((_skipEnd >= 0f ? _skipEnd : now) - _skipStart)
                                           : "night skip on the host";
            string dream = _dream == null ? "no dream" : _dream + " " + Clock.Seconds(_dreamAt - _asleep) + " after falling asleep";
            Settings s = ShorterLoadingPlugin.Cfg;
            string mode = s.Enabled.Value && s.FasterSleep.Value
                ? string.Format("faster sleep on (dream reading time {0:0.#} s, fade {1:0.#} s)",
                    s.DreamReadingTime.Value, s.SleepFadeTime.Value)
                : "faster sleep off";
            ShorterLoadingPlugin.Log.LogInfo("Slept: " + Clock.Seconds(now - start) + " from " +
                (_bed >= 0f ? "lying down" : "falling asleep") + " to waking (" + bed + "asleep " +
                Clock.Seconds(now - _asleep) + ", " + skip + ", " + dream + "); " + mode + TimingPatches.Mods());
            Clear();
        }

        internal static void Clear()
        {
            _bed = _asleep = _skipStart = _skipEnd = _dreamAt = -1f;
            _dream = null;
        }
    }
}
