using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShorterLoading
{
    // While the player stands near a portal, the terrain around the portal's
    // destination is requested ahead of the teleport. The destination is read from
    // the portal's connection, and the exit point is placed in front of it at the
    // portal's exit distance.
    //
    // Preloading waits out a short interval after the player arrives.
    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    internal static class Patch_TeleportWorld_UpdatePortal_Preload
    {
        private const string Missing = "portal destinations are not preloaded";

        private const float Range = 8f;

        // Nothing here is done until this long after arriving.
        private const float AfterArrival = 10f;

        // While several portals are near together, the nearest one is kept rather
        // than whichever happens to be updated first. If the nearest stops being
        // renewed, it expires and the next portal updated takes its place.
        private const float NearestFor = 0.6f;
        private static TeleportWorld _nearest;
        private static float _nearestDistance;
        private static float _nearestAt = -100f;

        // Diagnostics: the zones around the exit and how many of them are ready. The
        // start time is kept while the destination stays the same.
        internal static float LastAt = -100f;
        internal static Vector2s LastExit;
        internal static float Since = -100f;
        internal static int Zones;
        internal static int Ready;

        private static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> _nview = Reflect.Try(
            () => AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview"), "TeleportWorld.m_nview", Missing);

        private static readonly AccessTools.FieldRef<ZoneSystem, SimulationDistance> _simulation = Reflect.Try(
            () => AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance"), "ZoneSystem.m_simulationDistance", Missing);

        private delegate HeightmapBuilder.HMBuildData RequestTerrainFn(
            HeightmapBuilder builder, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen);

        private static readonly RequestTerrainFn _requestTerrain = Reflect.Try(
            () => AccessTools.MethodDelegate<RequestTerrainFn>(AccessTools.Method(typeof(HeightmapBuilder), "RequestTerrain")),
            "HeightmapBuilder.RequestTerrain", Missing);

        private static bool Prepare()
        {
            return _nview != null && _simulation != null && _requestTerrain != null;
        }

        private static void Postfix(TeleportWorld __instance)
        {
            if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_TeleportWorld_UpdatePortal_Preload))) return;
            try { Preload(__instance); }
            catch (Exception e)
            {
                ShorterLoadingPlugin.StandDown(typeof(Patch_TeleportWorld_UpdatePortal_Preload), "Portal preload", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Preload(TeleportWorld portal)
        {
            Settings s = ShorterLoadingPlugin.Cfg;
            if (!s.Enabled.Value || !s.PortalPreload.Value) return;
            if (SteadyFrame.Transitions) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsTeleporting()) return;
            if (Time.time - Portal.ArrivedAt < AfterArrival) return;

            // Distance is to the portal itself, not its exit, so only portals within Range metres
            // are considered at all.
            float distance = Vector3.Distance(player.transform.position, portal.transform.position);
            // Nearest is only asked once the portal is in range, so a portal out of range never
            // takes or renews the slot.
            if (distance > Range || !Nearest(portal, distance)) return;
            if (!player.IsTeleportable(portal.m_allowAllItems)) return;

            if (ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return;

            ZNetView view = _nview(portal);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A portal with no connection, or whose connected object is not loaded here, yields
            // null and nothing is preloaded.
            ZDO destination = zdo == null ? null
                : ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (destination == null) return;

            if (HeightmapBuilder.instance == null || WorldGenerator.instance == null) return;

            // The exit sits m_exitDistance along the destination's forward axis, so with an exit
            // distance of 1 the point is one metre in front of the linked portal.
            Vector3 exit = destination.GetPosition()
                + destination.GetRotation() * Vector3.forward * portal.m_exitDistance;

            // Neighbouring zones are only requested when the terrain cache patch is in use;
            // otherwise the loop only counts readiness around the exit.
            bool terrain = s.TerrainCache.Value && !SteadyFrame.Terrain && ShorterLoadingPlugin.IsApplied(typeof(Patch_HeightmapBuilder_RequestTerrain_Cache));
            SimulationDistance simulation = _simulation(ZoneSystem.instance);
            // Without the cache the range is 1, a 3 by 3 block of zones; with it the block grows
            // to the near simulation distance.
            int range = terrain ? simulation.NearSimulationDistance : 1;

            Heightmap heightmap = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>();
            Vector2s zone = ZoneSystem.GetZone(exit);
            bool measure = s.LogTiming.Value;
            int seen = 0, ready = 0;
            for (int z = zone.y - range; z <= zone.y + range; z++)
            {
                for (int x = zone.x - range; x <= zone.x + range; x++)
                {
                    Vector2s other = new Vector2s(x, z);
                    // Outside the classic layout the square is trimmed to the zones within the
                    // radius, so corners are skipped; at range 1 nothing is trimmed.
                    if (range > 1 && !simulation.IsClassic && !ZoneSystem.instance.ZonesWithinRadius(zone, other, range)) continue;

                    if (measure) seen++;
                    // A loaded zone already has its terrain and is counted as ready without a
                    // request.
                    if (ZoneSystem.instance.IsZoneLoaded(other))
                    {
                        if (measure) ready++;
                        continue;
                    }
                    Vector3 center = ZoneSystem.GetZonePos(other);
                    // Terrain already built is counted as ready; the request below is made for
                    // every zone not loaded, so unbuilt terrain is queued and built terrain cached.
                    if (HeightmapBuilder.instance.IsTerrainReady(
                        center, heightmap.m_width, heightmap.m_scale, heightmap.IsDistantLod, WorldGenerator.instance) && measure) ready++;
                    if (terrain) _requestTerrain(HeightmapBuilder.instance, center,
                        heightmap.m_width, heightmap.m_scale, heightmap.IsDistantLod, WorldGenerator.instance);
                }
            }

            if (!measure) return;
            float now = Time.time;
            // Since restarts when the exit zone changes or no measurement was taken for over a
            // second, so it marks when the current destination began being watched.
            if (!zone.Equals(LastExit) || now - LastAt > 1f) Since = now;
            LastExit = zone;
            LastAt = now;
            Zones = seen;
            Ready = ready;
        }

        // Once more than one portal is near, the nearest one is kept, until it has
        // not been renewed for NearestFor seconds.
        private static bool Nearest(TeleportWorld portal, float distance)
        {
            float now = Time.time;
            // A farther portal may replace the kept one only after the kept one went unrenewed for
            // NearestFor seconds; a nearer portal always replaces it.
            if (_nearest == null || _nearest == portal || now - _nearestAt > NearestFor || distance < _nearestDistance)
            {
                _nearest = portal;
                _nearestDistance = distance;
                _nearestAt = now;
                return true;
            }
            return false;
        }
    }
}
