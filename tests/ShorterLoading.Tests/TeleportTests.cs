/*
 * Tests portal, map and short teleports: when the player is moved and arrives, the fade, the
 * cooldown, zones created per frame, the client's position send, ground height at a map target,
 * preloading terrain at a portal's exit, the timing log and the pure PortalRules decisions. Ready
 * yields a spawned player past the fade. Portal links two new ZDOs both ways and waits for the
 * near one to appear in the scene. Trip starts a teleport and measures it. Land and Sea scan along
 * x for a suitable height. Settings are changed with Host.Set in using scopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShorterLoading.Tests;

// The portal settings of section 6 and the map teleport.
public class TeleportTests
{
  // A spawned player whose loading screen has faded out.
  internal static Player Ready(PlayerProfile profile = null)
  {
    Host.Load();
    var player = Host.Spawned(profile);
    // 1.5 s is let run so the loading screen has faded out before a test starts.
    Host.Run(1.5f);
    return player;
  }

  // A portal beside the player connected to one at the exit point.
  internal static TeleportWorld Portal(Player player, Vector3 offset, Vector3 exitAt)
  {
    var here = ZDOMan.instance.CreateNewZDO(player.transform.position + offset, "portal");
    var there = ZDOMan.instance.CreateNewZDO(exitAt, "portal");
    // Each end is connected to the other, so either portal leads to the other.
    here.SetConnection(ZDOExtraData.ConnectionType.Portal, there.m_uid);
    there.SetConnection(ZDOExtraData.ConnectionType.Portal, here.m_uid);
    // FindInstance stays null until the scene has built the object for the ZDO, so this polls for
    // up to 2 s.
    Assert.True(Host.RunUntil(() => ZNetScene.instance.FindInstance(here) != null, 2f));
    return ZNetScene.instance.FindInstance(here).GetComponent<TeleportWorld>();
  }

  /// <summary>
  /// One unit along +z from the portal. Tests subtract Vector3.forward from a land point to place a
  /// portal whose exit falls on that point.
  /// </summary>
  private static Vector3 Exit(Vector3 portalAt) => portalAt + Vector3.forward;

  // Seconds from stepping in to arrival, and when the player was moved.
  internal static (float Arrived, float Moved) Trip(Player player, Action stepIn)
  {
    var start = Time.time;
    var from = player.transform.position;
    // Stays -1 if the position never changes; otherwise it is set on the first polled step where
    // the position differs, so its resolution is one polling step.
    var moved = -1f;
    stepIn();
    // Fails at once if stepIn didn't start a teleport, before any waiting.
    Assert.True(player.IsTeleporting());
    Assert.True(Host.RunUntil(() =>
    {
      if (moved < 0 && player.transform.position != from) moved = Time.time - start;
      return !player.IsTeleporting();
    }, 20f));
    return (Time.time - start, moved);
  }

  // A point on dry land that far along the x axis from the player.
  private static Vector3 Land(Player player, float distance)
  {
    // Steps 16 units at a time along x from the start point and returns only once the generator
    // height there exceeds 2. The point returned carries that height as y.
    for (var x = player.transform.position.x + distance; ; x += 16f)
    {
      var z = player.transform.position.z;
      var height = WorldGenerator.instance.GetHeight(x, z);
      if (height > 2f) return new Vector3(x, height, z);
    }
  }

  [Fact]
  public void PortalMovesAtBlackAndEndsOnceTheExitIsReady()
  {
    var player = Ready();
    var exitAt = player.transform.position + new Vector3(100f, 0f, 0f);
    var portal = Portal(player, new Vector3(3f, 0f, 0f), exitAt);
    var (arrived, moved) = Trip(player, () => portal.Teleport(player));
    // The fade to black takes about 0.5 s, so the move is expected between 0.4 and 0.7 s after
    // stepping in.
    Assert.InRange(moved, 0.4f, 0.7f);
    Assert.True(arrived < 1.5f);
    Assert.True(ShorterLoading.Portal.Lifted);
    // One more frame step, after which ArrivedAt must lie within the last 0.1 s.
    Loop.Frame(Host.Frame);
    Assert.InRange(ShorterLoading.Portal.ArrivedAt, Time.time - 0.1f, Time.time);
    using (Host.Set(Host.Cfg.PortalWaits, false))
    {
      Host.Run(2f);
      // The exit is shifted 50 units on x, so the return trip goes somewhere new; the 2 s run
      // before it lets the cooldown pass.
      var back = Portal(player, new Vector3(3f, 0f, 3f), exitAt + new Vector3(50f, 0f, 0f));
      (arrived, moved) = Trip(player, () => back.Teleport(player));
      // With PortalWaits off, the move comes after 2 s and arrival after 8 s.
      Assert.True(moved > 2f);
      Assert.True(arrived > 8f);
    }
  }

  [Fact]
  public void AnotherPlayersTeleportIsLeftAlone()
  {
    var player = Ready();
    // A Player that isn't the local player; its teleport must still take over 8 s.
    var other = new GameObject("Other").AddComponent<Player>();
    other.transform.position = player.transform.position;
    Assert.True(other.TeleportTo(player.transform.position + new Vector3(60f, 0f, 0f), Quaternion.identity, true));
    var start = Time.time;
    Assert.True(Host.RunUntil(() => !other.IsTeleporting(), 20f));
    Assert.True(Time.time - start > 8f);
  }

  [Fact]
  public void PortalFadeTakesTheSetting()
  {
    var player = Ready();
    var portal = Portal(player, new Vector3(3f, 0f, 0f), player.transform.position + new Vector3(100f, 0f, 0f));
    portal.Teleport(player);
    var start = Time.time;
    Assert.True(Host.RunUntil(() => Hud.instance.m_loadingScreen.alpha >= 0.99f, 3f));
    // A 0.5 s fade setting reaches full black within 0.45 to 0.6 s.
    Assert.InRange(Time.time - start, 0.45f, 0.6f);
    Assert.True(Host.RunUntil(() => !player.IsTeleporting(), 10f));
    Assert.Equal(0.5f, Hud.instance.GetFadeDuration(player));
    Host.Run(2.1f);
    // The portal fade still holds right after arrival; 2.1 s later the duration is back to 1 s.
    Assert.Equal(1f, Hud.instance.GetFadeDuration(player));
  }

  // Seconds from one portal trip's start to the next trip's.
  private static float Cooldown(Player player)
  {
    var portal = Portal(player, new Vector3(3f, 0f, 0f), player.transform.position + new Vector3(40f, 0f, 0f));
    // Points the other way, so the second trip doesn't lead back to the first portal.
    var next = Portal(player, new Vector3(-3f, 0f, 0f), player.transform.position + new Vector3(-40f, 0f, 0f));
    portal.Teleport(player);
    var start = Time.time;
    Assert.True(Host.RunUntil(() => !player.IsTeleporting(), 5f));
    Assert.True(Host.RunUntil(() =>
    {
      // Retried on every step, because Teleport is refused until the cooldown ends. The first
      // accepted call marks its end, measured from the first trip's start.
      next.Teleport(player);
      return player.IsTeleporting();
    }, 5f));
    return Time.time - start;
  }

  [Fact]
  public void NextTeleportStartsOnceTheCooldownHasPassed()
  {
    var player = Ready();
    Assert.InRange(Cooldown(player), 0.95f, 1.1f);
    // Lets the earlier cooldown run out before measuring with the 2 s setting.
    Host.Run(3f);
    using (Host.Set(Host.Cfg.PortalCooldown, 2f))
      Assert.InRange(Cooldown(player), 1.95f, 2.1f);
  }

  // The most zones created in one frame while arriving far away.
  private static int MostZonesInAFrameOfATrip(Player player)
  {
    var portal = Portal(player, new Vector3(3f, 0f, 0f), Land(player, 3000f));
    portal.Teleport(player);
    // Zone growth is counted per polled step, and the largest jump is kept.
    int most = 0, before = ZoneSystem.instance.m_zones.Count;
    Assert.True(Host.RunUntil(() =>
    {
      // Settles the host on each step before the zones are counted.
      Host.Settle();
      var now = ZoneSystem.instance.m_zones.Count;
      most = Math.Max(most, now - before);
      before = now;
      return !player.IsTeleporting();
    }, 20f));
    return most;
  }

  [Fact]
  public void PortalLoadingRushCreatesEveryReadyZone()
  {
    var player = Ready();
    Assert.True(MostZonesInAFrameOfATrip(player) > 1);
    Host.Run(2f);
    using (Host.Set(Host.Cfg.PortalRush, false))
      Assert.Equal(1, MostZonesInAFrameOfATrip(player));
  }

  [Fact]
  public void ClientTellsTheServerItsNewPositionAtOnce()
  {
    var profile = new PlayerProfile();
    profile.SetLogoutPoint(new Vector3(300f, 0f, 200f));
    Host.Load();
    try
    {
      // Enters as a client; the finally block sets the server flag back so later tests run as
      // server.
      Host.EnterWorld(profile, server: false);
      Assert.True(Host.RunUntil(() => Player.m_localPlayer != null, 20f));
      var player = Player.m_localPlayer;
      Host.Run(1f);
      var exitAt = player.transform.position + new Vector3(100f, 0f, 0f);
      var portal = Portal(player, new Vector3(3f, 0f, 0f), exitAt);
      var start = Time.time;
      var (_, moved) = Trip(player, () => portal.Teleport(player));
      // The first recorded send within 1 unit of the exit point, where the player lands one unit
      // past the far portal.
      var sent = ZNet.instance.m_positionSends.First(s => Vector3.Distance(s.Position, Exit(exitAt)) < 1f).Time;
      // The send must follow the move within 0.1 s.
      Assert.InRange(sent - (start + moved), 0f, 0.1f);
    }
    finally
    {
      ZNet.m_isServer = true;
    }
  }

  // A point under water that far along the x axis from the player.
  private static Vector3 Sea(Player player, float distance)
  {
    // Works like Land but wants height below -2, and returns y 0, the sea surface, instead of the
    // seabed.
    for (var x = player.transform.position.x + distance; ; x += 16f)
      if (WorldGenerator.instance.GetHeight(x, player.transform.position.z) < -2f)
        return new Vector3(x, 0f, player.transform.position.z);
  }

  [Fact]
  public void MapTeleportLandsOnGroundThatLoadsDuringTheTrip()
  {
    var player = Ready();
    var target = Land(player, 2000f);
    Trip(player, () => Minimap.instance.DebugTeleport(target));
    Assert.True(ZoneSystem.instance.GetGroundHeight(target, out var ground));
    // Compared after rounding to one decimal place.
    Assert.Equal(ground, player.transform.position.y, 1);
    using (Host.Set(Host.Cfg.MapTeleport, false))
    {
      Host.Run(2f);
      target = Land(player, 2000f);
      Trip(player, () => Minimap.instance.DebugTeleport(target));
      // With MapTeleport off, the player ends at y 0, not on the ground.
      Assert.Equal(0f, player.transform.position.y);
    }
    // Ground already known below 0: the target is set onto it, but not below 0.
    var sea = Sea(player, 2000f);
    Trip(player, () => Minimap.instance.DebugTeleport(sea));
    Host.Run(2f);
    // The first trip loaded the sea area, so this call's target is worked out with the seabed
    // already known.
    Minimap.instance.DebugTeleport(sea);
    Assert.True(Heightmap.GetHeight(sea, out var seabed) && seabed < 0f);
    Assert.Equal(0f, ShorterLoading.Portal.Target(player).y);
  }

  /// <summary>
  /// True only when every zone within 2 of the exit's zone has a cache entry of size 64 and scale 1
  /// for the current generator.
  /// </summary>
  private static bool Cached(Vector3 exit) =>
      ZoneSystem.AreaAround(ZoneSystem.GetZone(exit), 2)
          .All(z => TerrainCache.Find(ZoneSystem.GetZonePos(z), 64, 1f, false, WorldGenerator.instance) != null);

  [Fact]
  public void StandingByAPortalBuildsTheTerrainAtTheExitOfTheNearest()
  {
    var player = Ready();
    var exit = Exit(Land(player, 3000f));
    var far = Exit(Land(player, -3000f));
    // Placed at 6 units, twice as far as the other portal, so only the nearer one's exit may be
    // preloaded.
    Portal(player, new Vector3(6f, 0f, 0f), far - Vector3.forward);
    Portal(player, new Vector3(3f, 0f, 0f), exit - Vector3.forward);
    Assert.True(Host.RunUntil(() => Cached(exit), 5f));
    Assert.False(Cached(far));
    // Without the cache the preload reaches the builder only through its ready check.
    using (Host.Set(Host.Cfg.TerrainCache, false))
    {
      // Ready reloads the host, so this part starts fresh with the cache switched off.
      player = Ready();
      exit = Exit(Land(player, 2000f));
      Portal(player, new Vector3(3f, 0f, 0f), exit - Vector3.forward);
      Assert.True(Host.RunUntil(() => Built(exit), 5f));
    }
  }

  // Whether the builder holds the ground of the point's zone, read without queueing it.
  private static bool Built(Vector3 at)
  {
    var builder = HeightmapBuilder.instance;
    var center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(at));
    // The builder's m_lock is held while m_ready is scanned, so the list is read whole.
    lock (AccessTools.FieldRefAccess<HeightmapBuilder, object>("m_lock")(builder))
      return AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_ready")(builder)
          .Exists(d => d.m_center == center);
  }

  [Fact]
  public void TeleportTimingLogsTwoLinesATeleport()
  {
    var player = Ready();
    using var timing = Host.Set(Host.Cfg.LogTiming, true);
    var mark = Host.Mark();
    var portal = Portal(player, new Vector3(3f, 0f, 0f), player.transform.position + new Vector3(100f, 0f, 0f));
    Trip(player, () => portal.Teleport(player));
    Host.Run(2f);
    Trip(player, () => Minimap.instance.DebugTeleport(player.transform.position + new Vector3(60f, 0f, 0f)));
    Host.Run(2f);
    Trip(player, () => player.TeleportTo(player.transform.position + new Vector3(5f, 0f, 0f), Quaternion.identity, false));
    var lines = Host.Since(mark);
    // Covers a portal, a map teleport and a 5-unit TeleportTo without distant teleport, one after
    // another.
    foreach (var from in new[] { "Portal: ", "Map teleport: ", "Short teleport (e.g. a dungeon entrance): " })
    {
      var at = lines.FindIndex(l => l.StartsWith(from) && l.Contains(" s to arrival (moved "));
      Assert.True(at >= 0, from);
      // Each summary line must be followed directly by its Loading line.
      Assert.StartsWith("  Loading: ", lines[at + 1]);
    }
  }

  [Fact]
  public void PortalRulesDecideAsTheirCommentsSay()
  {
    // MoveNow gives true for (1, true) but false once the flag is false or the time is 2.
    Assert.True(PortalRules.MoveNow(1f, true));
    Assert.False(PortalRules.MoveNow(1f, false));
    Assert.False(PortalRules.MoveNow(2f, true));

    // EndWaitNow passes at 3 with every flag true; 2 or 8, or any one flag false, gives false.
    Assert.True(PortalRules.EndWaitNow(true, 3f, true, true));
    Assert.False(PortalRules.EndWaitNow(false, 3f, true, true));
    Assert.False(PortalRules.EndWaitNow(true, 2f, true, true));
    Assert.False(PortalRules.EndWaitNow(true, 8f, true, true));
    Assert.False(PortalRules.EndWaitNow(true, 3f, false, true));
    Assert.False(PortalRules.EndWaitNow(true, 3f, true, false));

    // CooldownDone is true at 1.2 against 1, but false at 0.5 and at 2.
    Assert.True(PortalRules.CooldownDone(1.2f, 1f));
    Assert.False(PortalRules.CooldownDone(0.5f, 1f));
    Assert.False(PortalRules.CooldownDone(2f, 1f));

    // 100 isn't a jump, while 100.5 is.
    Assert.False(PortalRules.IsJump(100f));
    Assert.True(PortalRules.IsJump(100.5f));

    // A negative time gives Unknown. 14.5 with the first flag set gives ShorterLoading, or
    // ShorterLoadingThenNoFloor when the last flag is false. 14.6 without it and without the last
    // flag gives GameNoFloor. 8.5 gives GameAreaLate and 7.5 Game. 7.4 gives SteadyFrame with the
    // second flag and OtherMod without it.
    Assert.Equal(WaitEnding.Unknown, PortalRules.Ending(-1f, true, false, true));
    Assert.Equal(WaitEnding.ShorterLoadingThenNoFloor, PortalRules.Ending(14.5f, true, false, false));
    Assert.Equal(WaitEnding.ShorterLoading, PortalRules.Ending(14.5f, true, false, true));
    Assert.Equal(WaitEnding.GameNoFloor, PortalRules.Ending(14.6f, false, false, false));
    Assert.Equal(WaitEnding.GameAreaLate, PortalRules.Ending(8.5f, false, false, true));
    Assert.Equal(WaitEnding.Game, PortalRules.Ending(7.5f, false, false, true));
    Assert.Equal(WaitEnding.SteadyFrame, PortalRules.Ending(7.4f, false, true, true));
    Assert.Equal(WaitEnding.OtherMod, PortalRules.Ending(7.4f, false, false, true));
  }
}
