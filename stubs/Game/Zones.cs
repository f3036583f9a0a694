// Stand-in for the game's zones and terrain: ZoneSystem (64 m zones created around the reference
// position, ground, floors, locations, global keys), Heightmap and the HeightmapBuilder thread.
// Written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None,
        Meadows,
        Swamp,
        Mountain,
        BlackForest,
        Plains,
        AshLands,
        DeepNorth,
        Ocean,
        Mistlands,
    }

    public int m_width = 64;
    public float m_scale = 1f;
    public HeightmapBuilder.HMBuildData m_buildData;

    public bool IsDistantLod => false;

    // The ground height where a zone is loaded.
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        var zones = ZoneSystem.instance;
        if (zones == null || !zones.m_zones.TryGetValue(ZoneSystem.GetZone(worldPos), out var zone))
            return false;
        var heightmap = zone.GetComponent<Heightmap>();
        var data = heightmap.m_buildData;
        int x = (int)Math.Round((worldPos.x - data.m_center.x) / data.m_scale) + data.m_width / 2;
        int z = (int)Math.Round((worldPos.z - data.m_center.z) / data.m_scale) + data.m_width / 2;
        height = data.m_heights[Math.Clamp(z, 0, data.m_width) * (data.m_width + 1) + Math.Clamp(x, 0, data.m_width)];
        return true;
    }
}

public class HeightmapBuilder : MonoBehaviour
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public float[] m_heights;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod &&
            ReferenceEquals(m_worldGen, worldGen);
    }

    private const int KeptReady = 16;

    public static HeightmapBuilder instance;

    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();
    private readonly object m_lock = new object();
    private Thread m_builder;
    private volatile bool m_stop;

    // How many zones the thread has built.
    public int m_built;

    private void Awake()
    {
        instance = this;
        m_builder = new Thread(BuildThread) { IsBackground = true, Name = "HeightmapBuilder" };
        m_builder.Start();
    }

    private void OnDestroy()
    {
        m_stop = true;
        if (instance == this)
            instance = null;
    }

    // Takes one zone from the queue, builds its heights, keeps it among the ready ones, then pauses.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildThread()
    {
        while (!m_stop)
        {
            HMBuildData data = null;
            lock (m_lock)
            {
                if (m_toBuild.Count > 0)
                {
                    data = m_toBuild[0];
                    m_toBuild.RemoveAt(0);
                }
            }
            if (data != null)
            {
                Build(data);
                lock (m_lock)
                {
                    m_ready.Add(data);
                    if (m_ready.Count > KeptReady)
                        m_ready.RemoveAt(0);
                    m_built++;
                }
            }
            Thread.Sleep(10);
        }
    }

    private static void Build(HMBuildData data)
    {
        int size = data.m_width + 1;
        var heights = new float[size * size];
        for (int z = 0; z < size; z++)
        {
            for (int x = 0; x < size; x++)
            {
                heights[z * size + x] = data.m_worldGen.GetHeight(data.m_center.x + (x - data.m_width / 2) * data.m_scale,
                    data.m_center.z + (z - data.m_width / 2) * data.m_scale);
            }
        }
        data.m_heights = heights;
    }

    // The built zone, or null after queueing it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrain(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            var ready = m_ready.Find(d => d.IsEqual(center, width, scale, distantLod, worldGen));
            if (ready == null && !m_toBuild.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen)))
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return ready;
        }
    }

    // Whether the zone is built; one that is not is queued.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
        RequestTerrain(center, width, scale, distantLod, worldGen) != null;
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    public const float ZoneSize = 64f;
    private const int ObjectsPerZone = 40;
    public static readonly string[] ZonePrefabs = { "tree", "rock", "bush" };

    public static ZoneSystem instance;

    public int m_activeArea = 2;
    public GameObject m_zonePrefab;
    public readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private SimulationDistance m_simulationDistance;
    private float m_updateTimer;
    private bool m_locationsGenerated;

    public bool LocationsGenerated => m_locationsGenerated;

    private void Awake()
    {
        instance = this;
        m_simulationDistance = new SimulationDistance(m_activeArea, 2, true);
        m_zonePrefab = new GameObject("_ZonePrefab");
        m_zonePrefab.AddComponent<Heightmap>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + ZoneSize / 2) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    // One zone every 0.1 s around the reference position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected || ZNet.instance.IsServer() && !m_locationsGenerated)
            return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.1f)
            return;
        m_updateTimer = 0f;
        CreateLocalZones(ZNet.instance.GetReferencePosition());
    }

    // Creates the nearest missing zone of the active area whose terrain is ready, asking for the
    // terrain of the others; says whether it made one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CreateLocalZones(Vector3 refPoint)
    {
        var center = GetZone(refPoint);
        var heightmap = m_zonePrefab.GetComponent<Heightmap>();
        foreach (var zone in AreaAround(center, m_activeArea))
        {
            if (m_zones.ContainsKey(zone))
                continue;
            var data = HeightmapBuilder.instance.RequestTerrain(GetZonePos(zone), heightmap.m_width, heightmap.m_scale,
                heightmap.IsDistantLod, WorldGenerator.instance);
            if (data == null)
                continue;
            SpawnZone(zone, data);
            return true;
        }
        return false;
    }

    // The zones within radius of center, nearest first.
    public static IEnumerable<Vector2s> AreaAround(Vector2s center, int radius)
    {
        var zones = new List<Vector2s>();
        for (int y = center.y - radius; y <= center.y + radius; y++)
            for (int x = center.x - radius; x <= center.x + radius; x++)
                zones.Add(new Vector2s(x, y));
        return zones.OrderBy(z => (z.x - center.x) * (z.x - center.x) + (z.y - center.y) * (z.y - center.y));
    }

    private void SpawnZone(Vector2s zone, HeightmapBuilder.HMBuildData data)
    {
        var root = new GameObject("Zone " + zone);
        root.transform.position = GetZonePos(zone);
        root.AddComponent<Heightmap>().m_buildData = data;
        m_zones[zone] = root;
        if (ZNet.instance.IsServer() && m_generatedZones.Add(zone))
        {
            foreach (var (position, prefab) in ZoneObjects(zone))
                ZDOMan.instance.CreateNewZDO(position, prefab);
        }
    }

    // The objects a zone is generated with: the same for a zone and seed every time.
    public static IEnumerable<(Vector3, string)> ZoneObjects(Vector2s zone)
    {
        var random = new System.Random(zone.x * 73856093 ^ zone.y * 19349663 ^ ZNet.m_world.m_seed);
        var origin = GetZonePos(zone);
        for (int i = 0; i < ObjectsPerZone; i++)
        {
            float x = origin.x + (float)random.NextDouble() * ZoneSize - ZoneSize / 2;
            float z = origin.z + (float)random.NextDouble() * ZoneSize - ZoneSize / 2;
            yield return (new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z), ZonePrefabs[random.Next(ZonePrefabs.Length)]);
        }
    }

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);

    public bool IsActiveAreaLoaded() =>
        AreaAround(GetZone(ZNet.instance.GetReferencePosition()), m_activeArea).All(IsZoneLoaded);

    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius) =>
        (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) <= radius * radius;

    public bool GetGroundHeight(Vector3 point, out float height) => Heightmap.GetHeight(point, out height);

    // A floor under the point: none when the point lies below the ground.
    public bool FindFloor(Vector3 point, out float height) =>
        Heightmap.GetHeight(point, out height) && point.y >= height - 0.5f;

    // A client hears the locations from its server.
    private void Start()
    {
        if (!ZNet.instance.IsServer())
            GenerateLocationsIfNeeded();
    }

    // Places the start location at the first dry point out from the middle of the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocationsIfNeeded()
    {
        if (m_locationsGenerated)
            return;
        // Only the start temple is placed here, at the first point above height 1 along the x
        // axis; the game's location generation places many kinds of locations across the world.
        for (float r = 0f; !m_locationIcons.ContainsKey("StartTemple"); r += 16f)
        {
            float h = WorldGenerator.instance.GetHeight(r, 0f);
            if (h > 1f)
                m_locationIcons["StartTemple"] = new Vector3(r, h, 0f);
        }
        m_locationsGenerated = true;
    }

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    /// <summary>
    /// Only the local set changes; in the game, setting a global key is shared with the connected
    /// peers.
    /// </summary>
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}
