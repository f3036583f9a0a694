// Stand-in for the game's small shared types (zone and grid coordinates, object ids, the world,
// the player's profile, global keys, helpers). Written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static ZDOID None => default;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
    }
}

// One networked object's data; ZNetScene creates its instance.
public class ZDO
{
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections =
        new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDOID m_uid;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public int m_prefab;
    // Bytes it takes on the wire.
    public int m_size = 100;

    public bool Created { get; set; }

    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class SimulationDistance
{
    public SimulationDistance(int nearSimulationDistance, int distantSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        DistantSimulationDistance = distantSimulationDistance;
        IsClassic = isClassic;
    }

    public int NearSimulationDistance { get; }
    public int DistantSimulationDistance { get; }
    public bool IsClassic { get; }
}

public enum GlobalKeys
{
    NoPortals,
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    // A hash of a name that stays the same from run to run.
    public static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (var c in text)
                hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

// A world as the menu picks it: its name and seed, and its biome map once computed.
public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public bool m_menu;
    public AltBiomeWorldData m_biomeData;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = Utils.StableHash(seedName);
    }
}

// Where the character logged out and where its bed is.
public class PlayerProfile
{
    private Vector3? m_logoutPoint;
    private Vector3? m_customSpawnPoint;

    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;
    public void ClearLogoutPoint() => m_logoutPoint = null;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
}

public class Bed : MonoBehaviour
{
}

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;
    public static bool s_playing;

    public static bool IsPlaying() => s_playing;
}

public static class TextViewer
{
    public static bool s_showingIntro;

    public static bool IsShowingIntro() => s_showingIntro;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZRpc
{
}

public class ZPackage
{
    private readonly Queue<Vector3> m_vectors = new Queue<Vector3>();

    public void Write(Vector3 value) => m_vectors.Enqueue(value);
    public Vector3 ReadVector3() => m_vectors.Dequeue();
}

// A connection to another player, as the server holds it.
public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public ZRpc m_rpc = new ZRpc();
    // Bytes still waiting in the socket.
    public int m_sendQueueSize;
    // What each send of objects to this peer carried, in bytes.
    public List<int> m_sends = new List<int>();
}
