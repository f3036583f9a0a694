/*
 * Changes how the game creates networked objects while the loading screen is up, and measures each
 * pass. The prefix on CreateObjectsSorted may replace the object list with nearby uncreated
 * objects. While the screen is black it may also raise the per-frame cap, sized by a running cost
 * per object. A nonzero __state tells the postfix to time the pass. The postfix updates that cost,
 * sets Backlog when the cap was filled, and feeds the timing hooks. The ZNetScene.Update patch
 * reads Backlog to force the next pass. An exception in either hook stands the patch down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ShorterLoading
{
    /// <summary>
    /// While loading, hands the game only the objects not yet created within a few zones of the player once the active area is loaded, and lifts the per-frame creation cap while the screen is black.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    internal static class Patch_ZNetScene_CreateObjectsSorted
    {
        /// <summary>
        /// One list is reused across passes and replaces the game's argument, so its contents hold
        /// only until the next Narrow clears it.
        /// </summary>
        private static readonly List<ZDO> _near = [];

        private static bool _loading;

        /// <summary>
        /// -1 until a loading pass has been timed; each timed loading pass folds into it through
        /// SpawnRules.UpdateMsPerObject.
        /// </summary>
        private static double _msPerObject = -1;

        // Whether the last pass while loading filled its cap; while it did, the object rush runs the next pass on the next frame.
        internal static bool Backlog { get; private set; }

        private static bool Active => ShorterLoadingPlugin.IsApplied(typeof(Patch_ZNetScene_CreateObjectsSorted));

        private static void Prefix(ref List<ZDO> currentNearObjects, ref int maxCreatedPerFrame, out long __state)
        {
            // A zero __state tells the postfix not to time this pass.
            __state = 0;
            if (!Active)
                return;
            try
            {
                // Before returns true while loading, or while SpawnTiming is measuring, and only
                // those passes are timed.
                if (Before(ref currentNearObjects, ref maxCreatedPerFrame))
                    __state = Stopwatch.GetTimestamp();
            }
            catch (Exception ex)
            {
                StandDown(ex);
            }
        }

        private static void Postfix(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created, long __state)
        {
            if (__state == 0 || !Active)
                return;
            try
            {
                After(currentNearObjects, maxCreatedPerFrame, created, Clock.Ms(__state));
            }
            catch (Exception ex)
            {
                StandDown(ex);
            }
        }

        private static void StandDown(Exception ex)
        {
            // Clearing both flags stops the every-frame patch from acting on a stale backlog.
            _loading = false;
            Backlog = false;
            ShorterLoadingPlugin.StandDown(typeof(Patch_ZNetScene_CreateObjectsSorted), "Object rush and load less first", ex);
        }

        internal static bool Rushing() => ShorterLoadingPlugin.Cfg.ObjectRush.Value && LoadingScreen.CanRush();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Before(ref List<ZDO> near, ref int limit)
        {
            var cfg = ShorterLoadingPlugin.Cfg;
            // This is worked out anew each pass; After reads it to decide whether this pass
            // updates the cost and the backlog.
            _loading = cfg.Enabled.Value && LoadingScreen.Loading();
            if (!_loading)
            {
                Backlog = false;
                // Outside loading the game's list and cap are kept, and the pass is timed only if
                // SpawnTiming is measuring.
                return SpawnTiming.Measuring;
            }
            // Before the active area is loaded the game's full list is used; after that, only
            // nearby uncreated objects.
            if (cfg.LoadLessFirst.Value && ZoneSystem.instance.IsActiveAreaLoaded())
                near = Narrow(near, cfg.LoadLessRadius.Value);
            if (cfg.ObjectRush.Value && LoadingScreen.Black())
                limit = SpawnRules.ObjectRushCount(cfg.ObjectRushBudget.Value, _msPerObject, limit, cfg.ObjectRushMax.Value);
            return true;
        }

        private static List<ZDO> Narrow(List<ZDO> near, int radius)
        {
            // Each object's sector is compared with the zone of the reference position on both
            // axes; objects outside the radius are only counted as held.
            var center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            _near.Clear();
            var held = 0;
            foreach (var zdo in near)
            {
                // Already created objects are dropped, so the pass spends its cap on new ones.
                if (zdo.Created)
                    continue;
                var zone = zdo.GetSector();
                if (SpawnRules.WithinZones(zone.x - center.x, zone.y - center.y, radius))
                    _near.Add(zdo);
                else
                    held++;
            }
            SpawnTiming.Narrowed(held, radius);
            return _near;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void After(List<ZDO> near, int limit, int created, double ms)
        {
            if (_loading)
            {
                _msPerObject = SpawnRules.UpdateMsPerObject(_msPerObject, created, ms);
                // The cap compared is the one this pass ran with, after the prefix raised it: with
                // a cap of 200, 200 created sets Backlog and 150 created clears it.
                Backlog = created >= limit;
            }
            SpawnTiming.ObjectTick(created, limit, ms);
            Patch_Teleport_Timing.ObjectTick(created, limit, ms);
            SpawnTiming.AfterSpawnTick(near, created);
        }
    }

    /// <summary>
    /// While the object rush has a backlog, sets the game's create/destroy timer so the next pass runs on the next frame instead of at the game's pass rate.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
    internal static class Patch_ZNetScene_Update_EveryFrame
    {
        private static readonly AccessTools.FieldRef<ZNetScene, float> _timer =
            Reflect.Try(() => AccessTools.FieldRefAccess<ZNetScene, float>("m_createDestroyTimer"),
                "ZNetScene.m_createDestroyTimer", "the object rush runs at the game's pass rate");

        /// <summary>
        /// Without the field the patch is not applied, since Harmony skips a patch whose Prepare
        /// returns false.
        /// </summary>
        private static bool Prepare() => _timer != null;

        private static void Prefix(ZNetScene __instance)
        {
            if (!Patch_ZNetScene_CreateObjectsSorted.Backlog || !ShorterLoadingPlugin.IsApplied(typeof(Patch_ZNetScene_Update_EveryFrame)))
                return;
            try
            {
                Apply(__instance);
            }
            catch (Exception ex)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_ZNetScene_Update_EveryFrame), "Object rush every-frame passes", ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Apply(ZNetScene scene)
        {
            // Rushing is checked on each frame. Once the rush option is off or the loading screen
            // no longer allows it, the timer is left to the game even with a backlog.
            if (Patch_ZNetScene_CreateObjectsSorted.Rushing())
                _timer(scene) = 1f;
        }
    }

    [TimingPatch]
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    internal static class Patch_ZNetScene_OnDestroy
    {
        private static void Postfix() => SpawnTiming.StopRest("you logged out");
    }
}
