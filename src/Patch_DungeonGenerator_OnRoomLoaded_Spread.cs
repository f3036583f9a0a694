using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShorterLoading;

// Dungeon rooms are placed over several frames against the frame budget. Each placement is the
// game's own PlaceRoom call (same room, position and rotation, in the same order); when the last
// room is down the dungeon does what the game's OnRoomLoaded ends with.
[HarmonyPatch(typeof(DungeonGenerator), "OnRoomLoaded")]
internal static class Patch_DungeonGenerator_OnRoomLoaded_Spread
{
  /// <summary>
  /// What a missing member costs; shared by every lookup below.
  /// </summary>
  private const string Missing = "dungeon rooms are placed in one frame";

  // Up to this much synchronous placing into one frame.
  private const float BudgetMs = 4f;

  private static readonly AccessTools.FieldRef<DungeonGenerator, int> _roomsToLoad =
      Reflect.Try(() => AccessTools.FieldRefAccess<DungeonGenerator, int>("m_roomsToLoad"),
        "DungeonGenerator.m_roomsToLoad", Missing);

  private static readonly FieldInfo _loadedRooms =
      AccessTools.Field(typeof(DungeonGenerator), "m_loadedRooms");

  private static readonly PlaceRoomFn _placeRoom = Reflect.Try(
      () => AccessTools.MethodDelegate<PlaceRoomFn>(AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
          [typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection),
            typeof(ZoneSystem.SpawnMode)])), "DungeonGenerator.PlaceRoom", Missing);

  private static readonly Action<DungeonGenerator> _release = Reflect.Try(
      () => AccessTools.MethodDelegate<Action<DungeonGenerator>>(AccessTools.Method(typeof(DungeonGenerator),
          "ReleaseHeldReferences")), "DungeonGenerator.ReleaseHeldReferences", Missing);

  // The signature of the generator's private PlaceRoom.
  private delegate Room PlaceRoomFn(DungeonGenerator generator, DungeonDB.RoomData room, Vector3 pos,
      Quaternion rot, RoomConnection from, ZoneSystem.SpawnMode mode);

  private static readonly Type _placement = AccessTools.Inner(typeof(DungeonGenerator), "RoomPlacementData");

  private static readonly FieldInfo _roomData = _placement is null
      ? null
      : AccessTools.Field(_placement, "m_roomData");

  private static readonly FieldInfo _position = _placement is null
      ? null
      : AccessTools.Field(_placement, "m_position");

  private static readonly FieldInfo _rotation = _placement is null
      ? null
      : AccessTools.Field(_placement, "m_rotation");

  private static bool Prepare()
  {
    if (_loadedRooms is null || _roomData is null || _position is null || _rotation is null)
    {
      ShorterLoadingPlugin.Log.LogError("DungeonGenerator room data unavailable; " + Missing);
      // False leaves only this patch unapplied.
      return false; // not a failure: the rest of the mod stays up
    }

    // Any missing member turns the spread off, and the game places rooms its own way.
    return _roomsToLoad is not null && _placeRoom is not null && _release is not null;
  }

  private static bool Prefix(DungeonGenerator __instance, SoftReferenceableAssets.LoadResult result)
  {
    if (!ShorterLoadingPlugin.IsApplied(typeof(Patch_DungeonGenerator_OnRoomLoaded_Spread))) return true;
    try
    {
      // Only the last outstanding room, with a load that succeeded and budget to spare, hands over
      // to the spread; anything else keeps the stock path.
      if (result != SoftReferenceableAssets.LoadResult.Success || __instance == null ||
          _roomsToLoad(__instance) != 1 || Budget() <= 0) return true;

      // Read before the counter is cleared and the coroutine starts, so the placements are in the
      // game's order.
      var rooms = Rooms(__instance);
      // The last room has loaded; the placements follow over the next frames.
      _roomsToLoad(__instance) = 0;
      __instance.StartCoroutine(Place(__instance, rooms));
      return false;
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.StandDown(typeof(Patch_DungeonGenerator_OnRoomLoaded_Spread), "Dungeon spread", e);
      return true; // fail open to stock: the game's own last-room ending
    }
  }

  // The frame budget: none while object streaming holds the frame, without a local player, or while
  // the player teleports.
  private static float Budget()
  {
    var cfg = ShorterLoadingPlugin.Cfg;
    var player = Player.m_localPlayer;
    return cfg.Enabled.Value && cfg.DungeonSpread.Value && !SteadyFrame.ObjectStreaming && player != null &&
           !player.IsTeleporting()
        ? BudgetMs
        : 0;
  }

  private static List<Placement> Rooms(DungeonGenerator generator)
  {
    // The list is copied out, so Finish can clear the field while placing goes on from the copy.
    var loaded = (Array)_loadedRooms.GetValue(generator);
    var rooms = new List<Placement>(loaded.Length);
    foreach (var item in loaded)
      rooms.Add(new Placement((DungeonDB.RoomData)_roomData.GetValue(item), (Vector3)_position.GetValue(item),
          (Quaternion)_rotation.GetValue(item)));
    return rooms;
  }

  private static IEnumerator Place(DungeonGenerator generator, List<Placement> rooms)
  {
    var budgetStart = Stopwatch.GetTimestamp();
    for (var i = 0; i < rooms.Count; i++)
    {
      // Read again every room: once the budget drops to zero, the rest goes down in this frame.
      var budget = Budget();
      // The first room always goes down, so every frame places at least one.
      if (i > 0 && budget > 0 && Clock.Ms(budgetStart) >= budget)
      {
        yield return null;
        // The generator may be destroyed during the wait; then nothing is placed and Finish does
        // not run.
        if (generator == null) yield break;
        budgetStart = Stopwatch.GetTimestamp();
      }

      // Break rather than return, so Finish still runs after a failed room.
      if (!PlaceOne(generator, rooms[i])) break;
    }

    Finish(generator);
  }

  // A throwing placement is logged and ends the placing; the finish step still runs.
  private static bool PlaceOne(DungeonGenerator generator, Placement room)
  {
    try
    {
      // A null connection and client spawn mode, as the game places rooms when they finish
      // loading.
      _ = _placeRoom(generator, room.Room, room.Position, room.Rotation, null,
          ZoneSystem.SpawnMode.Client);
      return true;
    }
    catch (Exception e)
    {
      ShorterLoadingPlugin.Log.LogError(
          $"Dungeon spread: placing a room of {generator.name} failed: {e.Message}");
      return false;
    }
  }

  // The ending the game runs after its last room: the colliders get their ground, then the
  // references are released.
  private static void Finish(DungeonGenerator generator)
  {
    try
    {
      SnapToGround.SnappAll();
      // Cleared so the generator holds no room list after the finish.
      _loadedRooms.SetValue(generator, null);
    }
    finally
    {
      // Even when the snap threw.
      _release(generator);
    }
  }

  private readonly struct Placement
  {
    internal readonly DungeonDB.RoomData Room;
    internal readonly Vector3 Position;
    internal readonly Quaternion Rotation;

    internal Placement(DungeonDB.RoomData room, Vector3 position, Quaternion rotation)
    {
      Room = room;
      Position = position;
      Rotation = rotation;
    }
  }
}
