/*
 * Checks the spawn settings, the LoadingHangFix setting and the spawn timing log, each on a fresh
 * world entered through Host. Most tests give the profile a logout point at (300, 0, 200) through
 * AtLogout and time the spawn with Spawn, which first waits for the game to ask for a respawn and
 * then measures until a local player exists. Tests that patch plug-in methods with Harmony, or run
 * as a client, undo this in finally blocks because that state is static and carries into later
 * tests. The last two tests call SpawnRules and ArrivalTracker directly on fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShorterLoading.Tests;

// Sections 2 and 3 of the settings, the loading hang fix and the spawn timing.
public class SpawnTests
{
  private static readonly Vector3 Logout = new(300f, 0f, 200f);

  private static PlayerProfile AtLogout()
  {
    var profile = new PlayerProfile();
    // A profile with a logout point makes the next world entry spawn there, the case the first
    // test expects to spawn in under 4 s.
    profile.SetLogoutPoint(Logout);
    return profile;
  }

  // Seconds from the respawn request to the spawn.
  private static float Spawn(float within = 20f)
  {
    // Waiting up to 12 s for the respawn request first means the measured time starts there and
    // not at world entry; within bounds only the second wait.
    Assert.True(Host.RunUntil(() => Game.instance.WaitingForRespawn(), 12f));
    var start = Time.time;
    Assert.True(Host.RunUntil(() => Player.m_localPlayer != null, within));
    return Time.time - start;
  }

  /// <summary>
  /// Counts objects in the sectors around point's zone, radius counted in zones, whose Created flag
  /// is still false.
  /// </summary>
  private static int Uncreated(Vector3 point, int radius)
  {
    var near = new List<ZDO>();
    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(radius, 0, false), near);
    return near.Count(z => !z.Created);
  }

  [Fact]
  public void LogoutPointSpawnSkipsTheFixedWait()
  {
    Host.Load();
    Host.EnterWorld(AtLogout());
    // With SkipFixedWait on, a logout-point spawn takes under 4 s; with it off, the same spawn
    // waits more than 7.9 s.
    Assert.True(Spawn() < 4f);
    using (Host.Set(Host.Cfg.SkipFixedWait, false))
    {
      Host.EnterWorld(AtLogout());
      Assert.True(Spawn() > 7.9f);
    }
  }

  [Fact]
  public void ClientSpawnsAfterTheObjectsHaveSettled()
  {
    Host.Load();
    try
    {
      // Enters as a client. The finally block sets ZNet.m_isServer back to true so the tests after
      // this one run as a server.
      Host.EnterWorld(AtLogout(), server: false);
      Assert.True(Host.RunUntil(() => Game.instance.WaitingForRespawn(), 2f));
      float start = Time.time, grew = start;
      var count = 0;
      Assert.True(Host.RunUntil(() =>
      {
        var now = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Logout), new SimulationDistance(1, 0, false), now);
        // Keeps the highest object count seen and the time it last rose, so the spawn can be
        // compared with the quiet period after the last arrival.
        if (now.Count > count) (count, grew) = (now.Count, Time.time);
        return Player.m_localPlayer != null;
      }, 12f));
      Assert.True(count > 0);
      // The spawn must come at least 2.5 s after the respawn request, no sooner than ClientQuiet
      // after the last growth (less one frame of slack), and within 8 s.
      Assert.True(Time.time - start >= 2.5f);
      Assert.True(Time.time >= grew + Host.Cfg.ClientQuiet.Value - Host.Frame);
      Assert.True(Time.time - start < 8f);
    }
    finally
    {
      ZNet.m_isServer = true;
    }
  }

  [Fact]
  public void DeathDelayIsCappedAndTheDeathFadeWithIt()
  {
    Host.Load();
    Host.EnterWorld();
    Spawn();
    var player = Player.m_localPlayer;
    player.Die();
    // The fade must shrink in the same ratio as the delay it is capped with, to three decimals:
    // 1.5 × 3 / 10 = 0.45 s, matching the 2.9 to 3.2 s death delay checked below.
    Assert.Equal(1.5f * 3f / 10f, Hud.instance.GetFadeDuration(player), 3);
    var died = Time.time;
    Assert.True(Host.RunUntil(() => Game.instance.WaitingForRespawn(), 12f));
    Assert.InRange(Time.time - died, 2.9f, 3.2f);
  }

  [Fact]
  public void BedSpawnWaitsForTheBedOnly()
  {
    Host.Load();
    var profile = new PlayerProfile();
    Host.EnterWorld(profile);
    Spawn();
    // A bed object 3 m off in x and z becomes the custom spawn point, and half a second of frames
    // run before the death.
    var bed = Player.m_localPlayer.transform.position + new Vector3(3f, 0f, 3f);
    ZDOMan.instance.CreateNewZDO(bed, "bed");
    profile.SetCustomSpawnPoint(bed);
    Host.Run(0.5f);
    Player.m_localPlayer.Die();
    // At an existing bed the respawn must take under 2 s and land within 2 m of it.
    Assert.True(Spawn() < 2f);
    Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, bed) < 2f);

    // A bed that is missing keeps the game's wait, then the start location is used.
    profile.SetCustomSpawnPoint(bed + new Vector3(20f, 0f, 0f));
    Player.m_localPlayer.Die();
    // The wait must run its full length, and the custom spawn point must be cleared from the
    // profile afterwards.
    Assert.True(Spawn() > 7.9f);
    Assert.False(profile.HaveCustomSpawnPoint());
  }

  /// <summary>
  /// Used as a Harmony prefix, so every call to the patched method throws.
  /// </summary>
  private static void Throw() => throw new InvalidOperationException("test");

  [Fact]
  public void ACheckThatThrowsKeepsTheGamesWaitForTheSession()
  {
    Host.Load();
    var harmony = new Harmony("tests.spawnthrows");
    // Makes every call to SpawnGate.Kind throw. The test expects the game's full wait and a "Spawn
    // check failed" log line.
    harmony.Patch(AccessTools.Method(typeof(SpawnGate), nameof(SpawnGate.Kind)), prefix: new HarmonyMethod(typeof(SpawnTests), nameof(Throw)));
    try
    {
      var mark = Host.Mark();
      Host.EnterWorld(AtLogout());
      Assert.True(Spawn() > 7.9f);
      Assert.Contains(Host.Since(mark), l => l.StartsWith("Spawn check failed"));
      // Once unpatched, the next world must still wait the full time, so one failure holds for the
      // session. The finally block clears the private _failed flag so later tests spawn normally.
      harmony.UnpatchAll(harmony.Id);
      Host.EnterWorld(AtLogout());
      Assert.True(Spawn() > 7.9f);
    }
    finally
    {
      harmony.UnpatchAll(harmony.Id);
      AccessTools.StaticFieldRefAccess<bool>(typeof(SpawnGate), "_failed") = false;
    }
  }

  // Zones created in one frame while the loading screen is black.
  private static int MostZonesInAFrame()
  {
    Host.EnterWorld(AtLogout());
    int most = 0, before = 0;
    // Settle lets the terrain thread finish before each check, so the count reflects zone creation
    // alone. The RunUntil result is ignored, so a 10 s timeout still returns the largest jump
    // seen.
    Host.RunUntil(() =>
    {
      Host.Settle();
      var now = ZoneSystem.instance.m_zones.Count;
      most = Math.Max(most, now - before);
      before = now;
      return ZoneSystem.instance.IsActiveAreaLoaded();
    }, 10f);
    return most;
  }

  [Fact]
  public void ZoneRushCreatesEveryReadyZone()
  {
    Host.Load();
    // With the rush on, some frame must create more than one zone; a budget of 0 must bring it to
    // exactly one per frame.
    Assert.True(MostZonesInAFrame() > 1);
    using (Host.Set(Host.Cfg.ZoneRushBudget, 0f))
      Assert.Equal(1, MostZonesInAFrame());
  }

  [Fact]
  public void ObjectRushCreatesMoreThanTheGamesHundredAPass()
  {
    Host.Load();
    // LoadLessFirst off, which the later test shows otherwise keeps the far zones back until after
    // the spawn.
    using var wider = Host.Set(Host.Cfg.LoadLessFirst, false);
    Host.EnterWorld(AtLogout());
    int most = 0, before = 0;
    Host.RunUntil(() =>
    {
      // Counts ZNetView instances each frame; the largest rise between two frames must exceed 100.
      var now = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Length;
      most = Math.Max(most, now - before);
      before = now;
      return Player.m_localPlayer != null;
    }, 10f);
    Assert.True(most > 100, most + " objects");
  }

  [Fact]
  public void LoadLessFirstLeavesTheFarZonesForAfterTheSpawn()
  {
    Host.Load();
    Host.EnterWorld(AtLogout());
    Spawn();
    // Right after the spawn, everything within one zone must be created while part of the two-zone
    // ring is not; 2 s later that ring must be complete too.
    Assert.Equal(0, Uncreated(Logout, 1));
    Assert.True(Uncreated(Logout, 2) > 0);
    Host.Run(2f);
    Assert.Equal(0, Uncreated(Logout, 2));
  }

  [Fact]
  public void HangFixLiftsAnAreaHeldUpByADestroyedInstance()
  {
    Host.Load();
    Host.EnterWorld(AtLogout());
    Spawn();
    var near = new List<ZDO>();
    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Logout), new SimulationDistance(1, 0, false), near);
    // Destroys the instance of one nearby object directly with Object.Destroy, leaving the area
    // check to meet it.
    UnityEngine.Object.Destroy(ZNetScene.instance.FindInstance(near[0]).gameObject);
    var mark = Host.Mark();
    // Both checks must report the area ready, yet only one warning line may appear across the two
    // calls. With the setting off, the same area must not count as ready.
    Assert.True(ZNetScene.instance.IsAreaReady(Logout));
    Assert.True(ZNetScene.instance.IsAreaReady(Logout));
    Assert.Single(Host.Since(mark), l => l.Contains("destroyed without the game being told"));
    using (Host.Set(Host.Cfg.LoadingHangFix, false))
      Assert.False(ZNetScene.instance.IsAreaReady(Logout));
  }

  [Fact]
  public void SpawnTimingLogsTheSpawnAndTheLoadTimeline()
  {
    Host.Load();
    using var timing = Host.Set(Host.Cfg.LogTiming, true);
    var mark = Host.Mark();
    Host.EnterWorld(AtLogout());
    Spawn();
    // Runs 3 s past the spawn so the report can include its after-spawn line.
    Host.Run(3f);
    var lines = Host.Since(mark);
    // Each expected line belongs to the timing report: the spawn line with its reason, then
    // indented lines for objects, settings, the time before the loading screen and the time after
    // the spawn.
    Assert.Contains(lines, l => l.StartsWith("Spawned at logout point on entering the world: ") && l.Contains("fixed wait skipped"));
    Assert.Contains(lines, l => l.StartsWith("  Objects: "));
    Assert.Contains(lines, l => l.StartsWith("  Settings: object rush on") && l.Contains("objects left for after the spawn"));
    Assert.Contains(lines, l => l.StartsWith("  Before the loading screen: menu fade"));
    Assert.Contains(lines, l => l.StartsWith("  After spawn: "));
  }

  [Fact]
  public void SpawnRulesDecideAsTheirCommentsSay()
  {
    // A zero count never settles. With the flag true, 3 against 1 passes while 2.4 against 2, or 3
    // against 0.5, fails, fitting a minimum above 2.4 s and a quiet time of the fifth argument.
    // With the flag false, only reaching the last argument, 4, passes.
    Assert.False(SpawnRules.ClientSettled(0, true, 10f, 10f, 1f, 3f));
    Assert.False(SpawnRules.ClientSettled(5, true, 2.4f, 2f, 1f, 3f));
    Assert.True(SpawnRules.ClientSettled(5, true, 3f, 1f, 1f, 4f));
    Assert.False(SpawnRules.ClientSettled(5, true, 3f, 0.5f, 1f, 4f));
    Assert.False(SpawnRules.ClientSettled(5, false, 3.9f, 3.9f, 1f, 4f));
    Assert.True(SpawnRules.ClientSettled(5, false, 4f, 4f, 1f, 4f));

    // The cases fit the first argument times the second over 10, capped at the first: 1.5 × 5 / 10
    // = 0.75, and 20 gives the full 1.5.
    Assert.Equal(0.75f, SpawnRules.DeathFade(1.5f, 5f), 4);
    Assert.Equal(1.5f, SpawnRules.DeathFade(1.5f, 20f));

    // The cases fit the budget divided by the cost per object, held between the third and fourth
    // arguments: 50 / 0.05 = 1000, 50 / 0.001 = 50000 capped to 5000, and 8 / 0.5 = 16 raised to
    // 100. A zero budget or a negative cost gives the floor.
    Assert.Equal(100, SpawnRules.ObjectRushCount(0f, 0.5, 100, 5000));
    Assert.Equal(100, SpawnRules.ObjectRushCount(50f, -1, 100, 5000));
    Assert.Equal(100, SpawnRules.ObjectRushCount(8f, 0.5, 100, 5000));
    Assert.Equal(1000, SpawnRules.ObjectRushCount(50f, 0.05, 100, 5000));
    Assert.Equal(5000, SpawnRules.ObjectRushCount(50f, 0.001, 100, 5000));

    // The cases fit a running average. Zero objects keeps the old 2.0; a negative old value takes
    // the sample 5 / 10 = 0.5 outright; otherwise 2.0 moves 30 % toward 4 / 1, giving 2.6.
    Assert.Equal(2.0, SpawnRules.UpdateMsPerObject(2.0, 0, 10.0));
    Assert.Equal(0.5, SpawnRules.UpdateMsPerObject(-1, 10, 5.0));
    Assert.Equal(2.6, SpawnRules.UpdateMsPerObject(2.0, 1, 4.0), 6);

    // The cases fit a check that both offsets lie within the radius: −1 and 1 are within 1, but 2
    // is not.
    Assert.True(SpawnRules.WithinZones(-1, 1, 1));
    Assert.False(SpawnRules.WithinZones(2, 0, 1));
  }

  [Fact]
  public void ArrivalTrackerCountsNoGrowthInTheFirstSample()
  {
    var tracker = new ArrivalTracker<int>();
    // Growth inside the first sample after Reset does not count, so LastGrowth keeps the reset
    // time 1. An unchanged count is not growth either, while a larger count at time 4 sets Grew
    // and moves LastGrowth to 4.
    tracker.Reset(1f);
    tracker.Observe(1);
    tracker.Observe(2);
    tracker.EndSample(2f);
    Assert.False(tracker.Grew);
    Assert.Equal(1f, tracker.LastGrowth);
    tracker.Observe(2);
    tracker.EndSample(3f);
    Assert.False(tracker.Grew);
    tracker.Observe(3);
    tracker.EndSample(4f);
    Assert.True(tracker.Grew);
    Assert.Equal(4f, tracker.LastGrowth);
  }
}
