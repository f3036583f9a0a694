using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ShorterLoading
{
    // While a thread has entered, WorldGenerator.GetRiverWeight keeps the river
    // cell for that thread and looks it up again only when the generator or the
    // grid has changed. The dictionary and the cell are read, never written.
    [HarmonyPatch(typeof(WorldGenerator), "GetRiverWeight")]
    internal static class RiverLookup
    {
        private delegate void GetWeightFn(WorldGenerator generator, WorldGenerator.RiverPoint[] points,
            float wx, float wy, out float weight, out float width);

        private static readonly GetWeightFn _getWeight = Reflect.Try(
            () => AccessTools.MethodDelegate<GetWeightFn>(AccessTools.Method(typeof(WorldGenerator), "GetWeight")),
            "WorldGenerator.GetWeight", "worker threads share the game's river cache");

        private static readonly AccessTools.FieldRef<WorldGenerator, Dictionary<Vector2i, WorldGenerator.RiverPoint[]>> _points =
            Reflect.Try(
                () => AccessTools.FieldRefAccess<WorldGenerator, Dictionary<Vector2i, WorldGenerator.RiverPoint[]>>("m_riverPoints"),
                "WorldGenerator.m_riverPoints", "worker threads share the game's river cache");

        // One cache per thread that has entered. Outside of that the game is
        // unchanged. The count lets the per-call test skip the thread-static field
        // when no thread has entered.
        private static int s_users;

        /// <summary>
        /// Reuses the last cell looked up; points that fall in the same grid cell skip the
        /// dictionary.
        /// </summary>
        private sealed class Cache
        {
            internal WorldGenerator Generator;
            internal Vector2i Grid;
            internal WorldGenerator.RiverPoint[] Cell;
        }
        [ThreadStatic]
        private static Cache t_cache;

        private static bool Prepare()
        {
            return _getWeight != null && _points != null;
        }

        internal static void Enter()
        {
            t_cache = new Cache();
            // Enter and Exit must pair on the same thread, or the count and the thread's cache
            // disagree.
            Interlocked.Increment(ref s_users);
        }

        internal static void Exit()
        {
            t_cache = null;
            Interlocked.Decrement(ref s_users);
        }

        private static bool Prefix(WorldGenerator __instance, float wx, float wy,
            out float weight, out float width)
        {
            weight = 0f;
            width = 0f;
            Cache cache;
            // Threads that have not entered fall through to the game's method even while other
            // threads are using their caches.
            if (Volatile.Read(ref s_users) == 0 || (cache = t_cache) == null) return true;

            Vector2i grid = __instance.GetRiverGrid(wx, wy);
            // A cache held across generators or grid cells would return another cell's points, so
            // either change forces a new lookup.
            if (cache.Generator != __instance || grid != cache.Grid)
            {
                // A missing cell leaves Cell null, and that miss is cached too; the weight and
                // width then stay zero.
                _points(__instance).TryGetValue(grid, out cache.Cell);
                cache.Grid = grid;
                cache.Generator = __instance;
            }

            if (cache.Cell != null) _getWeight(__instance, cache.Cell, wx, wy, out weight, out width);
            // The game's method is skipped whenever this thread has a cache, including for cells
            // with no river points.
            return false;
        }
    }
}
