// Stand-in for the game's network side: ZNet (server or client, reference position, net time,
// the client's periodic position send), ZDOMan (objects by sector, the server's sends to peers, and
// on a client the server's objects arriving) and ZNetScene (instances of the objects). The server a
// client joins is not rebuilt: it sends the zone objects around the position it last heard.
// Written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
    }

    public static ZNet instance;
    // The menu's choice: the world, and whether this PC hosts it or joins another's server.
    public static World m_world;
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    private static ConnectionStatus m_connectionStatus;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // What a client told the server of its position, and when.
    public readonly List<(float Time, Vector3 Position)> m_positionSends = new List<(float, Vector3)>();
    private Vector3 m_referencePosition;
    private double m_netTime = 2000;
    private float m_periodicSendTimer;

    private void Awake()
    {
        instance = this;
        m_connectionStatus = ConnectionStatus.Connected;
        new ZDOMan();
        WorldGenerator.Initialize(m_world);
    }

    private void Start()
    {
        if (IsServer())
            ServerLoadWorld();
    }

    private void OnDestroy()
    {
        instance = null;
        m_connectionStatus = ConnectionStatus.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        Game.instance.CollectResources();
        AltBiomeWorldData.VerifyBiomeData(m_world);
        ZoneSystem.instance.GenerateLocationsIfNeeded();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // During a night skip the time moves at the skip's speed alone.
        if (EnvMan.instance == null || !EnvMan.instance.IsTimeSkipping())
            m_netTime += dt;
        if (Player.m_localPlayer != null)
            m_referencePosition = Player.m_localPlayer.transform.position;
        m_periodicSendTimer += dt;
        if (m_periodicSendTimer >= 2f)
        {
            m_periodicSendTimer = 0f;
            if (!IsServer())
            {
                m_positionSends.Add((Time.time, m_referencePosition));
                ZDOMan.instance.ServerHears(m_referencePosition);
            }
        }
        ZDOMan.instance.Update(dt);
    }

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    // A player joins this server.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZDOMan.instance.AddPeer(peer);
    }

    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    // A client's packet with its position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        var peer = GetPeer(rpc);
        if (peer != null)
            peer.m_refPos = data.ReadVector3();
    }
}

public class ZDOMan
{
    private class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly HashSet<ZDOID> m_sent = new HashSet<ZDOID>();
    }

    public static ZDOMan instance;

    private const long ServerSession = 2;
    private readonly long m_sessionID = 1;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly HashSet<Vector2s> m_receivedZones = new HashSet<Vector2s>();
    private float m_sendTimer;
    private Vector3? m_serverHeard;

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, string prefab) =>
        Add(new ZDOID(m_sessionID, m_nextUid++), position, prefab);

    private ZDO Add(ZDOID id, Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_uid = id, m_position = position, m_prefab = Utils.StableHash(prefab) };
        m_objectsByID[id] = zdo;
        var sector = zdo.GetSector();
        if (!m_objectsBySector.TryGetValue(sector, out var list))
            m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);

    // The objects of the sectors within the near distance, and of the ring beyond it up to the far one.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> objects, List<ZDO> distantObjects = null)
    {
        int near = distance.NearSimulationDistance, far = near + distance.DistantSimulationDistance;
        for (int y = sector.y - far; y <= sector.y + far; y++)
        {
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                bool inner = Math.Abs(x - sector.x) <= near && Math.Abs(y - sector.y) <= near;
                var target = inner ? objects : distantObjects;
                if (target != null && m_objectsBySector.TryGetValue(new Vector2s(x, y), out var list))
                    target.AddRange(list);
            }
        }
    }

    internal void AddPeer(ZNetPeer peer) => m_peers.Add(new ZDOPeer { m_peer = peer });

    internal void Update(float dt)
    {
        if (!ZNet.instance.IsServer())
        {
            Receive();
            return;
        }
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f)
            return;
        m_sendTimer = 0f;
        foreach (var peer in m_peers)
            SendZDOs(peer, false);
    }

    // Sends the peer the objects near its position that it does not have yet, nearest first, up to
    // the bytes of one send.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        // A socket still holding more than this waits until it has drained.
        if (!flush && peer.m_peer.m_sendQueueSize > 10240)
            return false;
        int budget = 10240;
        var refPos = peer.m_peer.m_refPos;
        m_tempNear.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPos), new SimulationDistance(2, 0, false), m_tempNear);
        m_tempNear.Sort((a, b) => Utils.DistanceXZ(a.m_position, refPos).CompareTo(Utils.DistanceXZ(b.m_position, refPos)));
        int bytes = 0;
        foreach (var zdo in m_tempNear)
        {
            if (peer.m_sent.Contains(zdo.m_uid))
                continue;
            if (bytes + zdo.m_size > budget)
                break;
            bytes += zdo.m_size;
            peer.m_sent.Add(zdo.m_uid);
        }
        if (bytes > 0)
            peer.m_peer.m_sends.Add(bytes);
        return bytes > 0;
    }

    // A client's server has learnt where the client is.
    internal void ServerHears(Vector3 position) => m_serverHeard = position;

    // On a client: the server's objects around the position it heard arrive, 30 a frame.
    private void Receive()
    {
        if (m_serverHeard == null)
            return;
        int budget = 30;
        foreach (var zone in ZoneSystem.AreaAround(ZoneSystem.GetZone(m_serverHeard.Value), 2))
        {
            if (m_receivedZones.Contains(zone))
                continue;
            uint index = 0;
            foreach (var (position, prefab) in ZoneSystem.ZoneObjects(zone))
            {
                var id = new ZDOID(ServerSession, (uint)(zone.x & 0xFFF) << 20 | (uint)(zone.y & 0xFFF) << 8 | index++);
                if (m_objectsByID.ContainsKey(id))
                    continue;
                if (budget-- == 0)
                    return;
                Add(id, position, prefab);
            }
            m_receivedZones.Add(zone);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // Components an instance of these prefabs gets besides its ZNetView.
    private static readonly Dictionary<string, Type> Parts = new Dictionary<string, Type>
    {
        ["bed"] = typeof(Bed),
        ["portal"] = typeof(TeleportWorld),
    };

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempArea = new List<ZDO>();
    private float m_createDestroyTimer;

    private void Awake()
    {
        instance = this;
        foreach (var name in ZoneSystem.ZonePrefabs)
            AddPrefab(name);
        foreach (var name in new[] { "bed", "portal", "piece" })
            AddPrefab(name);
    }

    private void AddPrefab(string name) => m_namedPrefabs[Utils.StableHash(name)] = new GameObject(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        instance = null;
    }

    // Every 1/30 s once all zones around the reference position exist, creates the objects around
    // it, nearest first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer < 1f / 30f || !ZoneSystem.instance.IsActiveAreaLoaded())
            return;
        m_createDestroyTimer = 0f;
        var refPos = ZNet.instance.GetReferencePosition();
        m_tempNear.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(refPos), new SimulationDistance(ZoneSystem.instance.m_activeArea, 0, false), m_tempNear);
        m_tempNear.Sort((a, b) => Utils.DistanceXZ(a.m_position, refPos).CompareTo(Utils.DistanceXZ(b.m_position, refPos)));
        int created = 0;
        CreateObjectsSorted(m_tempNear, 100, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        foreach (var zdo in currentNearObjects)
        {
            if (zdo.Created)
                continue;
            CreateObject(zdo);
            created++;
            if (created >= maxCreatedPerFrame)
                break;
        }
    }

    private void CreateObject(ZDO zdo)
    {
        zdo.Created = true;
        if (!m_namedPrefabs.TryGetValue(zdo.m_prefab, out var prefab))
            return;
        var go = new GameObject(prefab.name);
        go.transform.position = zdo.m_position;
        go.transform.rotation = zdo.m_rotation;
        var view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        if (Parts.TryGetValue(prefab.name, out var part))
            go.AddComponent(part);
        m_instances[zdo] = view;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;

    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    // The zone is loaded and every object of the 3 x 3 sectors around it with a known prefab has a
    // live instance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        var sector = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(sector))
            return false;
        m_tempArea.Clear();
        ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(1, 0, false), m_tempArea);
        foreach (var zdo in m_tempArea)
        {
            if (GetPrefab(zdo.GetPrefab()) != null && FindInstance(zdo) == null)
                return false;
        }
        return true;
    }
}
