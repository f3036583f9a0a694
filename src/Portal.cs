/*
 * Portal reads the player's teleport timer, target and distant flag through field references, and
 * reports whether the local player is arriving from a distant teleport. The UpdateTeleport patch
 * tracks one teleport at a time. Its prefix may jump the timer to the fade gate. For a distant
 * teleport it jumps the timer to the distant gate once the target area is ready and, on a client,
 * the objects around the target have stopped arriving. Its postfix on a client sends the position
 * once. A third patch shortens the cooldown between teleports.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading
{
    /// <summary>
    /// The player's teleport fields the portal patches share, read by reflection; if any is missing, teleports keep the game's timing.
    /// </summary>
    internal static class Portal
    {
        /// <summary>
        /// Passed to all three lookups as the message for a missing field.
        /// </summary>
        private const string Missing = "teleports take as long as in the game";

        internal static readonly AccessTools.FieldRef<Player, float> Timer =
            Reflect.Try(() => AccessTools.FieldRefAccess<Player, float>("m_teleportTimer"),
                "Player.m_teleportTimer", Missing);

        internal static readonly AccessTools.FieldRef<Player, Vector3> Target =
            Reflect.Try(() => AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos"),
                "Player.m_teleportTargetPos", Missing);

        internal static readonly AccessTools.FieldRef<Player, bool> Distant =
            Reflect.Try(() => AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport"),
                "Player.m_distantTeleport", Missing);

        /// <summary>
        /// All three fields must resolve; the portal patch's Prepare uses this, so that patch is
        /// not applied if any is missing.
        /// </summary>
        internal static bool Ready => Timer != null
                                      && Target != null
                                      && Distant != null;

        /// <summary>
        /// Written by the portal prefix when a tracked teleport ends; -100 stands for no arrival
        /// yet, far before any real Time.time.
        /// </summary>
        internal static float ArrivedAt { get; set; } = -100f;

        // Whether the wait of the current teleport was ended early.
        internal static bool Lifted { get; set; }

        internal static bool Arriving()
        {
            var player = Player.m_localPlayer;
            // True only while a distant teleport's timer is past the fade gate and every field is
            // present.
            return Ready && player != null && player.IsTeleporting() && Distant(player) && Timer(player) > PortalRules.FadeGate;
        }
    }

    /// <summary>
    /// Moves a distant teleport on early and ends its wait once the target area and the objects around it are in; on a client it also sends the new position to the server once.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    internal static class Patch_Player_UpdateTeleport_Portal
    {
        /// <summary>
        /// Written into ZNet's periodic send timer; the fallback text ties the game's pace to 2 s.
        /// </summary>
        private const float SendNow = 2f;

        /// <summary>
        /// Per-teleport state: the tracked player, whether the position was sent and whether the
        /// object watch has started; a newly tracked teleport resets the last two.
        /// </summary>
        private static Player _player;
        private static bool _sent;
        private static bool _watching;

        private static bool Prepare() => Portal.Ready;

        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !ShorterLoadingPlugin.IsApplied(typeof(Patch_Player_UpdateTeleport_Portal)))
                return;
            if (SteadyFrame.Transitions)
            {
                // Clearing the tracked player also stops the postfix for this teleport, and the
                // trip is SteadyFrame's, so it is not counted as lifted by ShorterLoading.
                _player = null;
                Portal.Lifted = false;
                return;
            }
            try
            {
                Before(__instance);
            }
            catch (System.Exception ex)
            {
                _player = null;
                ShorterLoadingPlugin.StandDown(typeof(Patch_Player_UpdateTeleport_Portal), "Portal waits", ex);
            }
        }

        private static void Postfix(Player __instance)
        {
            if (_player == null || __instance != _player || !ShorterLoadingPlugin.IsApplied(typeof(Patch_Player_UpdateTeleport_Portal)))
                return;
            try
            {
                After(__instance);
            }
            catch (System.Exception ex)
            {
                _player = null;
                ShorterLoadingPlugin.StandDown(typeof(Patch_Player_UpdateTeleport_Portal), "Portal waits", ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Before(Player player)
        {
            if (!player.IsTeleporting())
            {
                // The first frame after the teleport ends stamps the arrival. Clearing the player
                // lets the next teleport start fresh.
                if (_player == player)
                    Portal.ArrivedAt = Time.time;
                _player = null;
                return;
            }
            if (_player != player)
            {
                _player = player;
                _sent = false;
                _watching = false;
                Portal.Lifted = false;
            }

            var cfg = ShorterLoadingPlugin.Cfg;
            var portal = cfg.Enabled.Value && cfg.PortalWaits.Value;
            // A teleport aimed from the map gets the early end of the wait as well.
            if (!portal && !Patch_MapTeleport.Aimed(player))
                return;

            ref var timer = ref Portal.Timer(player);
            // When MoveNow allows it, the timer jumps to the fade gate and the wait check is left
            // for a later frame.
            if (portal && PortalRules.MoveNow(timer, LoadingScreen.Black()))
            {
                timer = PortalRules.FadeGate;
                return;
            }

            var target = Portal.Target(player);
            var distant = Portal.Distant(player);
            // Only distant teleports with the timer between the two gates are checked; others keep
            // the game's timing.
            if (!distant || timer <= PortalRules.FadeGate || timer >= PortalRules.DistantGate)
                return;
            if (PortalRules.EndWaitNow(distant, timer, ZNetScene.instance.IsAreaReady(target), ObjectsSettled(target, cfg)))
            {
                // Jumping to the distant gate ends the wait, and Lifted records that for the
                // current teleport.
                timer = PortalRules.DistantGate;
                Portal.Lifted = true;
            }
        }

        private static bool ObjectsSettled(Vector3 target, Settings cfg)
        {
            // On the server the objects are taken as settled without watching.
            if (ZNet.instance.IsServer())
                return true;
            var now = Time.time;
            if (!_watching)
            {
                _watching = true;
                // The tracker starts once per teleport, on the first check.
                _arrivals.Reset(now);
            }
            _nearby.Clear();
            // Every check re-reads the objects of the target's zone, and the tracker notes which
            // IDs are new.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target), new SimulationDistance(1, 0, false), _nearby, null);
            foreach (var zdo in _nearby)
                _arrivals.Observe(zdo.m_uid);
            _arrivals.EndSample(now);
            // The count is taken before the shared list is cleared for the next check.
            var count = _nearby.Count;
            _nearby.Clear();
            // Settled is decided from the count, whether the set grew, the time since watching
            // began and since the last growth, against the quiet and first-wait settings.
            var settled = SpawnRules.ClientSettled(count, _arrivals.Grew, now - _arrivals.Start, now - _arrivals.LastGrowth, cfg.ClientQuiet.Value, cfg.ClientFirstWait.Value);
            Patch_Teleport_Timing.ClientCheck(settled);
            return settled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void After(Player player)
        {
            // Once per teleport, on a client, after the timer has passed 2 s.
            var cfg = ShorterLoadingPlugin.Cfg;
            var net = ZNet.instance;
            // Sending waits until the timer passes the fade gate and never runs on the server;
            // _sent limits it to once per teleport.
            if (_sent || !player.IsTeleporting() || !cfg.Enabled.Value || !cfg.QuickPositionUpdate.Value || net == null || net.IsServer() || Portal.Timer(player) <= PortalRules.FadeGate
                || _periodicTimer == null)
                return;
            _sent = true;
            // The reference position is set to where the player now stands before the send timer
            // is changed.
            net.SetReferencePosition(player.transform.position);
            _periodicTimer(net) = SendNow;
        }

        private static readonly AccessTools.FieldRef<ZNet, float> _periodicTimer =
            Reflect.Try(() => AccessTools.FieldRefAccess<ZNet, float>("m_periodicSendTimer"),
                "ZNet.m_periodicSendTimer", "a client tells the server about a teleport at the game's 2 s pace");

        private static readonly List<ZDO> _nearby = [];

        private static readonly ArrivalTracker<ZDOID> _arrivals = new();
    }

    /// <summary>
    /// Ends the teleport cooldown of the local player early once the configured cooldown has passed.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class Patch_Player_TeleportTo_Cooldown
    {
        private static readonly AccessTools.FieldRef<Player, float> _cooldown =
            Reflect.Try(() => AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown"),
                "Player.m_teleportCooldown", "the time between teleports stays at 2 s");

        private static bool Prepare() => _cooldown != null;

        private static void Prefix(Player __instance)
        {
            var cfg = ShorterLoadingPlugin.Cfg;
            // Only the local player's cooldown changes, and not while SteadyFrame handles
            // transitions.
            if (!cfg.Enabled.Value || SteadyFrame.Transitions || __instance != Player.m_localPlayer)
                return;
            ref var cooldown = ref _cooldown(__instance);
            if (PortalRules.CooldownDone(cooldown, cfg.PortalCooldown.Value))
                cooldown = PortalRules.GameCooldown;
        }
    }
}
