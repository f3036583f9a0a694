/*
 * Exercises the streaming settings: terrain building without pauses, a cache for built terrain,
 * transpilers that meet code of another shape, dungeon rooms spread over frames, grass rebuilds
 * spread over frames and a byte boost for a peer that jumped. Terrain tests queue builds far from
 * the player and wait in real time, because the builder works on its own thread; the others step
 * frames with Loop.Frame or Host.Run. Most tests compare against the same run with their setting
 * turned off through Host.Set, and Harmony patches made here are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShorterLoading.Tests;

// The streaming settings of section 6.
public class StreamingTests
{
  private static HeightmapBuilder Builder => HeightmapBuilder.instance;

  /// <summary>
  /// Passes the same fixed arguments on every call, so repeated requests for one center ask for the
  /// same build. The cache test polls until the result is not null.
  /// </summary>
  private static HeightmapBuilder.HMBuildData Request(Vector3 center) =>
      Builder.RequestTerrain(center, 64, 1f, false, WorldGenerator.instance);

  private static int Built => Builder.m_built;

  // Queues zones far from the player together and waits, in real time, until all are built.
  private static long BuildZonesMs(int first, int count)
  {
    var before = Built;
    var watch = Stopwatch.StartNew();
    // Centers lie 64 apart from x = 5000 + first × 64, so different first values give fresh zones:
    // first 0 covers x 5000 to 6216, and first 100 starts at 11400.
    for (var i = 0; i < count; i++) Request(new Vector3(5000f + (first + i) * 64f, 0f, 5000f));
    while (Built < before + count && watch.ElapsedMilliseconds < 5000) Thread.Sleep(1);
    return watch.ElapsedMilliseconds;
  }

  [Fact]
  public void QueuedZonesAreBuiltWithoutThePauses()
  {
    Host.Load();
    Host.Spawned();
    var fast = BuildZonesMs(0, 20);
    long slow;
    using (Host.Set(Host.Cfg.NoBuilderPause, false))
      slow = BuildZonesMs(100, 20);
    // Without the setting, 20 builds must take at least 190 ms, 9.5 ms a zone; with it, they must
    // finish more than 100 ms sooner.
    Assert.True(slow >= 190, slow + " ms");
    Assert.True(fast < slow - 100, fast + " ms");
  }

  /// <summary>
  /// Two Thread.Sleep(1) calls, a shape the BuildThread transpiler must refuse by throwing.
  /// </summary>
  private static void Sleeps() { Thread.Sleep(1); Thread.Sleep(1); }

  /// <summary>
  /// The constant 10240 gives the SendZDOs transpiler a body unlike the one it looks for.
  /// </summary>
  private static int Budget() => 10240;

  [Fact]
  public void TranspilersThatFindAnotherShapeLeaveTheMethodAsItWas()
  {
    Host.Load();
    var harmony = new Harmony("tests.shapes");
    var sleeps = AccessTools.Method(typeof(StreamingTests), nameof(Sleeps));
    // Patching must throw and leave no patch info, so the method keeps running as written.
    Assert.ThrowsAny<Exception>(() => harmony.Patch(sleeps,
        transpiler: new HarmonyMethod(AccessTools.Method(typeof(Patch_HeightmapBuilder_BuildThread), "Transpiler"))));
    Assert.Null(Harmony.GetPatchInfo(sleeps));

    var mark = Host.Mark();
    var budget = AccessTools.Method(typeof(StreamingTests), nameof(Budget));
    // This transpiler does not throw: Budget must still return 10240, and the log must say what it
    // found.
    harmony.Patch(budget, transpiler: new HarmonyMethod(AccessTools.Method(typeof(Patch_ZDOMan_SendZDOs_Boost), "Transpiler")));
    try
    {
      Assert.Equal(10240, Budget());
      Assert.Contains(Host.Since(mark), l => l.Contains("found 1; objects are sent at the game's rate"));
    }
    finally
    {
      harmony.UnpatchAll(harmony.Id);
    }
  }

  [Fact]
  public void AZoneTheBuilderForgotIsAnsweredFromTheCache()
  {
    Host.Load();
    Host.Spawned();
    var zone = new Vector3(-6000f, 0f, -6000f);
    // The first call queues the build, and the loop polls until the data is returned.
    Request(zone);
    while (Request(zone) == null) Thread.Sleep(1);
    // Twenty more builds are expected to push this zone out of the builder, leaving the cache to
    // answer the next request; with TerrainCache off, the same request gives null.
    BuildZonesMs(300, 20);
    Assert.NotNull(Request(zone));
    using (Host.Set(Host.Cfg.TerrainCache, false))
      Assert.Null(Request(zone));
    // Restarting with Scenes.Start must leave the cache without the zone.
    Scenes.Start();
    Assert.Null(TerrainCache.Find(zone, 64, 1f, false, WorldGenerator.instance));
  }

  private static HeightmapBuilder.HMBuildData Data(int i, WorldGenerator generator, bool distantLod = false) =>
      new(new Vector3(i, 0f, 0f), 64, 1f, distantLod, generator);

  [Fact]
  public void TerrainCacheKeepsTheMostRecentlyUsedAndKeysByGenerator()
  {
    Host.Load();
    TerrainCache.Clear();
    var generator = new WorldGenerator(new World("a", "a"));
    var other = new WorldGenerator(new World("b", "b"));
    // Fills 512 entries at x 0 to 511 and reads entry 0, then adds one more. Entry 0, just used,
    // must stay, while entry 1, the least recently used, is dropped.
    for (var i = 0; i < 512; i++) TerrainCache.Add(Data(i, generator));
    Assert.NotNull(TerrainCache.Find(new Vector3(0, 0, 0), 64, 1f, false, generator));
    TerrainCache.Add(Data(512, generator));
    Assert.NotNull(TerrainCache.Find(new Vector3(0, 0, 0), 64, 1f, false, generator));
    Assert.Null(TerrainCache.Find(new Vector3(1, 0, 0), 64, 1f, false, generator));
    // A different generator must miss even at a point stored under the first one.
    Assert.Null(TerrainCache.Find(new Vector3(2, 0, 0), 64, 1f, false, other));
    TerrainCache.Add(Data(600, generator, true));
    // An entry built with distantLod true must not be returned afterwards.
    Assert.Null(TerrainCache.Find(new Vector3(600, 0, 0), 64, 1f, true, generator));
    // Cleared again because the cache is static and the other tests share it.
    TerrainCache.Clear();
  }

  private static DungeonGenerator Dungeon(Vector3 at, int rooms)
  {
    var dungeon = new GameObject("Dungeon").AddComponent<DungeonGenerator>();
    var data = new DungeonDB.RoomData { m_name = "room", m_pieces = 1000 };
    // Rooms go ten to a row, 8 apart and 5 above the point: room 13 sits at (3 × 8, 5, 1 × 8) =
    // (24, 5, 8) from it.
    dungeon.Load(Enumerable.Range(0, rooms).Select(i => (data, at + new Vector3(i % 10 * 8f, 5f, i / 10 * 8f), Quaternion.identity)),
        ZDOMan.instance.CreateNewZDO(at, "piece"));
    return dungeon;
  }

  /// <summary>
  /// The loading counts as ended once both private load fields are null again.
  /// </summary>
  private static bool Ended(DungeonGenerator dungeon) =>
      AccessTools.Field(typeof(DungeonGenerator), "m_loadedRooms").GetValue(dungeon) == null &&
      AccessTools.Field(typeof(DungeonGenerator), "m_zdoSetToBeLoadingInZone").GetValue(dungeon) == null;

  // Frames in which rooms were placed.
  private static int PlacingFrames(DungeonGenerator dungeon, int rooms)
  {
    var frames = 0;
    // Stops once all rooms are placed and the ending has run, or after 1000 frames.
    for (var i = 0; i < 1000 && !(dungeon.m_placedRooms == rooms && Ended(dungeon)); i++)
    {
      var before = dungeon.m_placedRooms;
      Loop.Frame(Host.Frame);
      if (dungeon.m_placedRooms > before) frames++;
    }
    Assert.True(Ended(dungeon));
    return frames;
  }

  [Fact]
  public void DungeonRoomsArePlacedOverSeveralFramesThenEndAsTheGamesDo()
  {
    Host.Load();
    var at = Host.Spawned().transform.position;
    // Forty rooms must take more than two placing frames. Every SnapToGround object must then sit
    // exactly at ground height wherever GetGroundHeight finds one.
    Assert.True(PlacingFrames(Dungeon(at, 40), 40) > 2);
    Assert.All(UnityEngine.Object.FindObjectsByType<SnapToGround>(FindObjectsSortMode.None),
        s => Assert.True(!ZoneSystem.instance.GetGroundHeight(s.transform.position, out var ground) || s.transform.position.y == ground));
    using (Host.Set(Host.Cfg.DungeonSpread, false))
      Assert.Equal(1, PlacingFrames(Dungeon(at, 40), 40));
  }

  private static void ThirdRoomThrows(DungeonGenerator __instance)
  {
    // Throws on the third room, after two have been placed.
    if (__instance.m_placedRooms == 2) throw new InvalidOperationException("test");
  }

  [Fact]
  public void APlacementThatThrowsStillRunsTheEnding()
  {
    Host.Load();
    var at = Host.Spawned().transform.position;
    var harmony = new Harmony("tests.placement");
    harmony.Patch(AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom"), prefix: new HarmonyMethod(typeof(StreamingTests), nameof(ThirdRoomThrows)));
    try
    {
      var mark = Host.Mark();
      var dungeon = Dungeon(at, 20);
      // The dungeon must still end within 5 s, keep the two rooms placed before the throw and log
      // the failure.
      Assert.True(Host.RunUntil(() => Ended(dungeon), 5f));
      Assert.Equal(2, dungeon.m_placedRooms);
      Assert.Contains(Host.Since(mark), l => l.StartsWith("Dungeon spread: placing a room of Dungeon failed"));
    }
    finally
    {
      harmony.UnpatchAll(harmony.Id);
    }
  }

  [Fact]
  public void ADungeonTornDownWhileLoadingLogsNoError()
  {
    Host.Load();
    var at = Host.Spawned().transform.position;
    Dungeon(at, 20);
    Loop.Frame(Host.Frame);
    var console = Console.Out;
    var output = new StringWriter();
    // Console output is captured while Scenes.Start tears down a world whose dungeon is still
    // loading; it is restored in finally and must not mention a loading mark.
    Console.SetOut(output);
    try
    {
      Scenes.Start();
    }
    finally
    {
      Console.SetOut(console);
    }
    Assert.DoesNotContain("loading mark", output.ToString());
  }

  // Frames a global grass rebuild of every patch takes.
  private static int RebuildFrames(Player player)
  {
    var clutter = ClutterSystem.instance;
    Host.Run(0.2f);
    // Reads the private patch dictionary through reflection, so the target is one fresh build per
    // patch on top of those already counted.
    var patches = ((System.Collections.IDictionary)AccessTools.Field(typeof(ClutterSystem), "m_patches").GetValue(clutter)).Count;
    var target = clutter.m_builtPatches + patches;
    clutter.ResetGrass(player.transform.position, 100f);
    var frames = 0;
    // Counts frames until every patch is rebuilt, up to 100.
    for (; clutter.m_builtPatches < target && frames < 100; frames++) Loop.Frame(Host.Frame);
    Assert.Equal(target, clutter.m_builtPatches);
    return frames;
  }

  [Fact]
  public void AGlobalGrassRebuildSpreadsOverFrames()
  {
    Host.Load();
    var player = Host.Spawned();
    Assert.True(RebuildFrames(player) > 1);
    using (Host.Set(Host.Cfg.GrassBudget, false))
      Assert.Equal(1, RebuildFrames(player));
  }

  [Fact]
  public void APeerThatJumpedGetsFourTimesTheBytesForTenSeconds()
  {
    Host.Load();
    Host.Spawned();
    // The table maps peer uid to a time; peer 42 must have left it once the boost is over.
    var boosts = AccessTools.StaticFieldRefAccess<Dictionary<long, float>>(typeof(Patch_ZDOMan_SendZDOs_Boost), "_boostUntil");
    var peer = new ZNetPeer { m_uid = 42, m_refPos = new Vector3(3000f, 0f, 3000f) };
    ZNet.instance.AddPeer(peer);
    var there = new Vector3(3300f, 0f, 3000f);
    // Puts 3000 rocks around (3300, 0, 3000), 300 from the peer's reference position, then reports
    // the peer there so the move counts as a jump.
    for (var i = 0; i < 3000; i++) ZDOMan.instance.CreateNewZDO(there + new Vector3(i % 50, 0f, i / 50), "rock");
    var package = new ZPackage();
    package.Write(there);
    ZNet.instance.RPC_ServerSyncedPlayerData(peer.m_rpc, package);
    Host.Run(0.2f);
    // During the boost the largest send must be 40900 bytes. After 10 s more, sends for the 500
    // new rocks must top out at 10200, about a quarter.
    Assert.Equal(40900, peer.m_sends.Max());
    Host.Run(10f);
    peer.m_sends.Clear();
    // The new rocks sit 70 to 79 further out in z, so there is fresh data to send after the boost.
    for (var i = 0; i < 500; i++) ZDOMan.instance.CreateNewZDO(there + new Vector3(i % 50, 0f, 70f + i / 50), "rock");
    Host.Run(0.2f);
    Assert.Equal(10200, peer.m_sends.Max());
    Assert.False(boosts.ContainsKey(42));
  }
}
