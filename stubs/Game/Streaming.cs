// Stand-in for the game's streamed content: DungeonGenerator (rooms whose assets load one by one,
// then are placed), its room data, and ClutterSystem (grass patches around the camera). Written from
// the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SoftReferenceableAssets
{
    public enum LoadResult
    {
        Success,
        Failure,
    }
}

public class DungeonDB
{
    public class RoomData
    {
        public string m_name;
        public int m_pieces = 50;
    }
}

public class Room : MonoBehaviour
{
}

public class RoomConnection : MonoBehaviour
{
}

// Keeps an object on the ground; SnappAll moves every one of them there.
public class SnapToGround : MonoBehaviour
{
    public static void SnappAll()
    {
        foreach (var snap in FindObjectsByType<SnapToGround>(FindObjectsSortMode.None))
        {
            var position = snap.transform.position;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out var height))
                snap.transform.position = new Vector3(position.x, height, position.z);
        }
    }
}

public class DungeonGenerator : MonoBehaviour
{
    private class RoomPlacementData
    {
        public DungeonDB.RoomData m_roomData;
        public Vector3 m_position;
        public Quaternion m_rotation;
    }

    private RoomPlacementData[] m_loadedRooms;
    private int m_roomsToLoad;
    private ZDO m_zdoSetToBeLoadingInZone;
    private readonly List<DungeonDB.RoomData> m_heldReferences = new List<DungeonDB.RoomData>();

    // The rooms that have been placed.
    public int m_placedRooms;

    // Loads the rooms' assets, one a frame, and places them when the last has loaded; the zone is
    // marked as loading until then.
    public void Load(IEnumerable<(DungeonDB.RoomData Room, Vector3 Position, Quaternion Rotation)> rooms, ZDO zone)
    {
        m_loadedRooms = rooms.Select(r => new RoomPlacementData { m_roomData = r.Room, m_position = r.Position, m_rotation = r.Rotation }).ToArray();
        m_roomsToLoad = m_loadedRooms.Length;
        m_zdoSetToBeLoadingInZone = zone;
        m_heldReferences.AddRange(m_loadedRooms.Select(r => r.m_roomData));
        StartCoroutine(LoadAssets(m_loadedRooms.Length));
    }

    private IEnumerator LoadAssets(int count)
    {
        for (int i = 0; i < count; i++)
        {
            yield return null;
            OnRoomLoaded(SoftReferenceableAssets.LoadResult.Success);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRoomLoaded(SoftReferenceableAssets.LoadResult result)
    {
        m_roomsToLoad--;
        if (m_roomsToLoad > 0)
            return;
        foreach (var room in m_loadedRooms)
            PlaceRoom(room.m_roomData, room.m_position, room.m_rotation, null, ZoneSystem.SpawnMode.Client);
        SnapToGround.SnappAll();
        m_loadedRooms = null;
        ReleaseHeldReferences();
    }

    // Instantiates the room and its pieces.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Room PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        var go = new GameObject(room.m_name);
        go.transform.position = pos;
        go.transform.rotation = rot;
        go.transform.parent = transform;
        for (int i = 0; i < room.m_pieces; i++)
        {
            var piece = new GameObject("piece");
            piece.transform.parent = go.transform;
            piece.transform.position = pos + rot * new Vector3(i % 8, 0f, i / 8);
            piece.AddComponent<SnapToGround>();
        }
        m_placedRooms++;
        return go.AddComponent<Room>();
    }

    private void ReleaseHeldReferences()
    {
        m_heldReferences.Clear();
        m_zdoSetToBeLoadingInZone = null;
    }

    // A dungeon torn down while still loading: the loading mark cannot be cleared without its zone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdoSetToBeLoadingInZone != null && ZoneSystem.instance == null)
            Debug.LogError("DungeonGenerator: loading mark left in a zone that is gone");
    }
}

public class ClutterSystem : MonoBehaviour
{
    private class PatchData
    {
        public Vector3 m_center;
        public bool m_reset;
        public float m_timer;
        public Vector3[] m_grass;
    }

    public static ClutterSystem instance;

    public float m_distance = 40f;
    public float m_grassPatchSize = 8f;
    private readonly Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();
    private bool m_forceRebuild;

    // The patches built, counted over the session.
    public int m_builtPatches;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    private void Update()
    {
        bool rebuild = m_forceRebuild;
        m_forceRebuild = false;
        GeneratePatches(rebuild);
    }

    // The ground changed: the patches around the point are rebuilt.
    public void ResetGrass(Vector3 center, float radius)
    {
        foreach (var patch in m_patches.Values)
        {
            if (Utils.DistanceXZ(patch.m_center, center) <= radius)
                patch.m_reset = true;
        }
        m_forceRebuild = true;
    }

    public Vector3 GetVegPatchCenter(Vector2Int p) => new Vector3(p.x * m_grassPatchSize, 0f, p.y * m_grassPatchSize);

    // Every patch around the camera, nearest first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GeneratePatches(bool rebuildAll)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;
        var camPos = player.transform.position;
        int reach = (int)Math.Ceiling(m_distance / m_grassPatchSize);
        int cx = (int)Math.Round(camPos.x / m_grassPatchSize), cy = (int)Math.Round(camPos.z / m_grassPatchSize);
        var patches = new List<Vector2Int>();
        for (int y = cy - reach; y <= cy + reach; y++)
            for (int x = cx - reach; x <= cx + reach; x++)
                if (Utils.DistanceXZ(GetVegPatchCenter(new Vector2Int(x, y)), camPos) <= m_distance)
                    patches.Add(new Vector2Int(x, y));
        foreach (var p in patches.OrderBy(p => Utils.DistanceXZ(GetVegPatchCenter(p), camPos)))
            GeneratePatch(camPos, p, rebuildAll);
    }

    // Builds a patch that is missing or marked for reset: its grass on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GeneratePatch(Vector3 camPos, Vector2Int p, bool rebuildAll)
    {
        if (m_patches.TryGetValue(p, out var data) && !data.m_reset)
            return;
        var center = GetVegPatchCenter(p);
        var random = new System.Random(p.x * 7919 ^ p.y);
        var grass = new Vector3[400];
        for (int i = 0; i < grass.Length; i++)
        {
            float x = center.x + (float)random.NextDouble() * m_grassPatchSize, z = center.z + (float)random.NextDouble() * m_grassPatchSize;
            grass[i] = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
        }
        m_patches[p] = new PatchData { m_center = center, m_grass = grass };
        m_builtPatches++;
    }
}
