using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    // While the loading screen is black and the client is connected, creates the local zones around the
    // reference position back to back, for up to the configured budget per update, instead of one per
    // update. When no zone was built, waits ten milliseconds before trying again.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    internal static class Patch_ZoneSystem_Update_Rush
    {
        /// <summary>
        /// Pause after an update that built nothing, so an empty queue is not polled on every
        /// update.
        /// </summary>
        private const double IdleMs = 10;

        /// <summary>
        /// Null when the method can't be bound; zones are then left to the game's own pace.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector3, bool> _createLocalZones = Reflect.Try(() =>
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones", new[] { typeof(Vector3) })),
            "ZoneSystem.CreateLocalZones", "zones are created at the game's pace");

        /// <summary>
        /// Harmony skips the whole patch when this returns false, so Rush never calls a null
        /// delegate.
        /// </summary>
        private static bool Prepare() => _createLocalZones != null;

        // Stopwatch timestamp before which no rush is attempted.
        private static long _idleUntil;

        private static void Postfix(ZoneSystem __instance)
        {
            if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_ZoneSystem_Update_Rush))) return;
            // Any failure stands the patch down instead of throwing out of the game's update.
            try { Rush(__instance); }
            catch (Exception e) { ShorterLoadingPlugin.StandDown(typeof(Patch_ZoneSystem_Update_Rush), "Zone rush", e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Rush(ZoneSystem zones)
        {
            if (!LoadingScreen.Loading()) return;
            Settings cfg = ShorterLoadingPlugin.Cfg;
            float budget = cfg.ZoneRushBudget.Value;
            if (!cfg.Enabled.Value || budget <= 0 || Stopwatch.GetTimestamp() < _idleUntil || !LoadingScreen.Black()) return;
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected
                || (ZNet.instance.IsServer() && !zones.LocationsGenerated)) return;
            Vector3 reference = ZNet.instance.GetReferencePosition();
            long ticks = Clock.Ticks(budget);
            long started = Stopwatch.GetTimestamp();
            bool built = false;
            // The budget is checked before each build, so one build may overrun it.
            while (Stopwatch.GetTimestamp() - started < ticks && _createLocalZones(zones, reference))
            {
                built = true;
                SpawnTiming.ZoneRushed();
                Patch_Teleport_Timing.ZoneRushed();
            }
            // Nothing built: wait a little before checking again.
            if (!built) _idleUntil = Stopwatch.GetTimestamp() + Clock.Ticks(IdleMs);
        }
    }
}
