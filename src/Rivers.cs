/*
 * Lake merging in world generation is swapped for LakeMerge.Merge while Rivers.Active holds, and
 * an opt-in check plans the rivers twice, fast and then the game's way, to compare them.
 * Rivers.Active is the shared switch: GameWay turns it off during the check's second run, and
 * Failed latches it off after the fast merge throws. The check's Pregenerate prefix calls the
 * patched Pregenerate itself; the nested call sees _checking set and lets the game's planning run,
 * so MergePoints is the only step that differs between the two runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ShorterLoading
{
    internal static class Rivers
    {
        /// <summary>
        /// Set when the fast merge throws and never cleared in this code, so the game's merge is
        /// used from then on.
        /// </summary>
        internal static bool Failed;

        /// <summary>
        /// Raised by the river check around its second planning run so that MergePoints falls
        /// through to the game's merge; the check's finally block lowers it again.
        /// </summary>
        internal static bool GameWay { get; set; }

        internal static bool Active
        {
            get
            {
                Settings s = ShorterLoadingPlugin.Cfg;
                return !GameWay && !Failed && s.Enabled.Value && s.FastRivers.Value;
            }
        }
    }

    // The game's lake merger is replaced by a faster one while it is active. If it
    // fails, the game's own merge runs for the rest of the session.
    [HarmonyPatch(typeof(WorldGenerator), "MergePoints")]
    internal static class Patch_WorldGenerator_MergePoints
    {
        /// <summary>
        /// Returning true lets the game's MergePoints run; returning false keeps __result from
        /// LakeMerge.Merge, which is given the coordinate, distance, equality and midpoint
        /// functions for Vector2.
        /// </summary>
        private static bool Prefix(List<Vector2> points, float range, ref List<Vector2> __result)
        {
            if (!Rivers.Active) return true;
            try
            {
                __result = LakeMerge.Merge(points, range, v => v.x, v => v.y, Vector2.Distance,
                    (a, b) => a == b, (a, b) => (a + b) * 0.5f);
            }
            catch (Exception e)
            {
                // The latch makes later calls skip the fast merge, and returning true lets this
                // same call finish the game's way.
                Rivers.Failed = true;
                ShorterLoadingPlugin.Log.LogWarning("Fast lake merge failed, merging the game's way: " + e.Message);
                return true;
            }
            points.Clear();
            return false;
        }
    }

    // Opt-in check: the rivers are planned with the fast lake merge and then again
    // the game's way, the two results are compared and logged, and the game's
    // rivers are what the world keeps.
    [HarmonyPatch(typeof(WorldGenerator), "Pregenerate")]
    internal static class Patch_WorldGenerator_Pregenerate_Check
    {
        /// <summary>
        /// _resolved makes the lookups run once; _unavailable holds the failure text, and null
        /// there means every accessor was found.
        /// </summary>
        private static bool _resolved;
        private static string _unavailable;

        // The comparison calls Pregenerate again within this stack, and there only
        // the game's planning is wanted.
        private static bool _checking;

        private static Action<WorldGenerator> _pregenerate;
        private static AccessTools.FieldRef<WorldGenerator, List<Vector2>> _lakes;
        private static AccessTools.FieldRef<WorldGenerator, List<WorldGenerator.River>> _rivers;
        private static AccessTools.FieldRef<WorldGenerator, List<WorldGenerator.River>> _streams;
        private static AccessTools.FieldRef<WorldGenerator, Dictionary<Vector2i, WorldGenerator.RiverPoint[]>> _points;
        private static AccessTools.FieldRef<WorldGenerator, Vector2i> _cachedGrid;

        private static bool Resolve()
        {
            if (_resolved) return _unavailable == null;
            _resolved = true;
            try
            {
                // This delegate invokes the patched Pregenerate, so each call through it passes
                // through Prefix again.
                _pregenerate = AccessTools.MethodDelegate<Action<WorldGenerator>>(AccessTools.Method(typeof(WorldGenerator), "Pregenerate"));
                _lakes = AccessTools.FieldRefAccess<WorldGenerator, List<Vector2>>("m_lakes");
                _rivers = AccessTools.FieldRefAccess<WorldGenerator, List<WorldGenerator.River>>("m_rivers");
                _streams = AccessTools.FieldRefAccess<WorldGenerator, List<WorldGenerator.River>>("m_streams");
                _points = AccessTools.FieldRefAccess<WorldGenerator, Dictionary<Vector2i, WorldGenerator.RiverPoint[]>>("m_riverPoints");
                _cachedGrid = AccessTools.FieldRefAccess<WorldGenerator, Vector2i>("m_cachedRiverGrid");
            }
            catch (Exception e)
            {
                _unavailable = "WorldGenerator river fields unavailable (" + e.GetType().Name + ")";
            }
            return _unavailable == null;
        }

        private static bool Prefix(WorldGenerator __instance)
        {
            Settings s = ShorterLoadingPlugin.Cfg;
            // The nested call made from inside this prefix arrives with _checking set and falls
            // through to the game's Pregenerate.
            if (_checking || !s.CheckRivers.Value) return true;
            if (!Resolve())
            {
                ShorterLoadingPlugin.Log.LogWarning("River check NOT RUN: " + _unavailable);
                return true;
            }
            if (!Rivers.Active)
            {
                ShorterLoadingPlugin.Log.LogWarning(Rivers.Failed
                    ? "River check NOT RUN: 'Fast lake merge' failed earlier this session"
                    : "River check NOT RUN: it needs ShorterLoading and 'Fast lake merge' on");
                return true;
            }

            // The first run happens while Rivers.Active holds, so its MergePoints calls use the
            // fast merge.
            _checking = true;
            try
            {
                long t = Stopwatch.GetTimestamp();
                _pregenerate(__instance);
                double fast = Clock.Ms(t);
                // The results are copied here, before Reset and the second run change the
                // generator.
                Snapshot ours = new Snapshot(__instance);

                // Reset clears what the first run left, and GameWay then sends MergePoints to the
                // game's merge for the second run.
                Reset(__instance);
                Rivers.GameWay = true;
                long g = Stopwatch.GetTimestamp();
                _pregenerate(__instance);
                double game = Clock.Ms(g);
                bool same;
                // The game's snapshot is the reference: the counts in the message are taken from
                // it.
                string detail = ours.Compare(new Snapshot(__instance), out same);
                string timing = "fast lake merge " + Clock.Seconds(fast / 1000.0) + ", the game's way " + Clock.Seconds(game / 1000.0)
                    + " (the game's rivers are used)";
                if (same) ShorterLoadingPlugin.Log.LogInfo("River check PASSED: " + detail + "; " + timing);
                else ShorterLoadingPlugin.Log.LogWarning("River check FAILED: " + detail + "; " + timing);
            }
            catch (Exception e)
            {
                // Left in the game's state, with its rivers used for the world.
                ShorterLoadingPlugin.Log.LogWarning("River check NOT FINISHED: " + e.Message + "; planning the rivers the game's way");
                Reset(__instance);
                Rivers.GameWay = true;
                _pregenerate(__instance);
            }
            finally
            {
                // Cleared in every outcome, so later generation uses the fast merge again and a
                // later Pregenerate is checked again.
                Rivers.GameWay = false;
                _checking = false;
            }
            // The original Pregenerate is skipped because the generator already holds the game's
            // rivers from the last run inside this prefix.
            return false;
        }

        private static void Reset(WorldGenerator generator)
        {
            generator.CleanCachedRiverData();
            // The cached grid and the lake list are overwritten along with the cleared river data,
            // so neither keeps the first run's values for the second.
            _cachedGrid(generator) = new Vector2i(-999999, -999999);
            _lakes(generator) = null;
        }

        private sealed class Snapshot
        {
            private readonly List<Vector2> _lakeList;
            private readonly List<WorldGenerator.River> _riverList;
            private readonly List<WorldGenerator.River> _streamList;
            private readonly Dictionary<Vector2i, WorldGenerator.RiverPoint[]> _pointMap;

            internal Snapshot(WorldGenerator generator)
            {
                // Lakes may be null, as right after Reset, and are then taken as an empty list.
                // The collections are copied, but the arrays in the point map are shared with the
                // generator.
                _lakeList = new List<Vector2>(_lakes(generator) ?? new List<Vector2>());
                _riverList = new List<WorldGenerator.River>(_rivers(generator));
                _streamList = new List<WorldGenerator.River>(_streams(generator));
                _pointMap = new Dictionary<Vector2i, WorldGenerator.RiverPoint[]>(_points(generator));
            }

            internal string Compare(Snapshot game, out bool same)
            {
                // Lists are compared index by index. A point cell counts once if it is missing
                // from either map or holds different points; entries totals the points in the
                // game's map.
                int lakes = Differences(_lakeList, game._lakeList, (a, b) => a == b);
                int rivers = Differences(_riverList, game._riverList, Same);
                int streams = Differences(_streamList, game._streamList, Same);
                int points = 0, entries = 0;
                foreach (KeyValuePair<Vector2i, WorldGenerator.RiverPoint[]> cell in game._pointMap)
                {
                    entries += cell.Value.Length;
                    if (!_pointMap.TryGetValue(cell.Key, out WorldGenerator.RiverPoint[] other) || !Same(other, cell.Value)) points++;
                }
                foreach (Vector2i key in _pointMap.Keys)
                {
                    if (!game._pointMap.ContainsKey(key)) points++;
                }
                string count = string.Format("{0} lakes, {1} rivers, {2} streams, ", game._lakeList.Count, game._riverList.Count, game._streamList.Count)
                    + string.Format("{0} river points in {1} cells", entries, game._pointMap.Count);
                same = lakes + rivers + streams + points == 0;
                return same
                    ? "all match (" + count + ")"
                    : string.Format("{0} lakes, {1} rivers, {2} streams and {3} river point cells differ ({4})", lakes, rivers, streams, points, count);
            }

            private static int Differences<T>(List<T> ours, List<T> game, Func<T, T, bool> same)
            {
                // Example: ours [a, b, c] against the game's [a, x] gives mismatched 3 and differ
                // 2, one for b against x and one for c, which has no partner.
                int mismatched = Math.Max(ours.Count, game.Count), differ = 0;
                for (int i = 0; i < mismatched; i++)
                {
                    if (i >= ours.Count || i >= game.Count || !same(ours[i], game[i])) differ++;
                }
                return differ;
            }

            private static bool Same(WorldGenerator.River a, WorldGenerator.River b)
            {
                return a.p0 == b.p0 && a.p1 == b.p1 && a.center == b.center
                    && a.widthMin.Equals(b.widthMin) && a.widthMax.Equals(b.widthMax)
                    && a.curveWidth.Equals(b.curveWidth) && a.curveWavelength.Equals(b.curveWavelength);
            }

            /// <summary>
            /// Arrays of different lengths differ at once; floats are then compared with Equals,
            /// which is exact and treats two NaN values as equal.
            /// </summary>
            private static bool Same(WorldGenerator.RiverPoint[] a, WorldGenerator.RiverPoint[] b)
            {
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++)
                {
                    if (!a[i].p.x.Equals(b[i].p.x) || !a[i].p.y.Equals(b[i].p.y) || !a[i].w.Equals(b[i].w) || !a[i].w2.Equals(b[i].w2)) return false;
                }
                return true;
            }
        }
    }
}
