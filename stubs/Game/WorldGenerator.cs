// Stand-in for the game's world generator and its biome map: lakes, rivers and streams planned
// from one seed, a river grid, and biome and height as cheap pure functions of the seed. Its own
// plain terrain, written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A world generator is built from the world's seed, which fixes two offsets that shift a sum of
/// sines and cosines into a base height that falls off toward the rim. Initialize sets the shared
/// instance and, for a world that is not the menu's, runs Pregenerate. Pregenerate finds low points
/// on a 256-unit grid, merges them into lakes, joins close lakes with rivers, scatters streams, and
/// files sampled river points into 64-unit cells. GetBiome and the two height methods read those
/// cells, where river weight pulls the height toward -4. AltBiomeWorldData samples the whole map
/// through them and then takes each block's most common biome from every fourth point in each
/// direction.
/// </summary>
public class WorldGenerator
{
    public class River
    {
        public Vector2 p0;
        public Vector2 p1;
        public Vector2 center;
        public float widthMin;
        public float widthMax;
        public float curveWidth;
        public float curveWavelength;
    }

    public struct RiverPoint
    {
        public Vector2 p;
        public float w;
        public float w2;

        public RiverPoint(Vector2 p, float w)
        {
            this.p = p;
            this.w = w;
            w2 = w * w;
        }
    }

    private const float WorldRadius = 10000f;
    private const float RiverGridSize = 64f;

    public static WorldGenerator instance;

    private readonly World m_world;
    private readonly float m_offset0;
    private readonly float m_offset1;
    private List<Vector2> m_lakes;
    private List<River> m_rivers = new List<River>();
    private List<River> m_streams = new List<River>();
    private Dictionary<Vector2i, RiverPoint[]> m_riverPoints = new Dictionary<Vector2i, RiverPoint[]>();
    private Vector2i m_cachedRiverGrid = new Vector2i(-999999, -999999);
    private RiverPoint[] m_cachedRiverPoints;

    public WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offset0 = random.Next(-10000, 10000);
        m_offset1 = random.Next(-10000, 10000);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
        if (!world.m_menu)
            instance.Pregenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pregenerate()
    {
        FindLakes();
        m_rivers = PlaceRivers();
        m_streams = PlaceStreams(false);
        m_streams.AddRange(PlaceStreams(true));
        var cells = new Dictionary<Vector2i, List<RiverPoint>>();
        foreach (var river in m_rivers)
            AddRiverPoints(river, cells);
        foreach (var stream in m_streams)
            AddRiverPoints(stream, cells);
        m_riverPoints = new Dictionary<Vector2i, RiverPoint[]>();
        foreach (var cell in cells)
            m_riverPoints[cell.Key] = cell.Value.ToArray();
    }

    // The low points of the map, merged into lakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindLakes()
    {
        var points = new List<Vector2>();
        for (float y = -WorldRadius; y <= WorldRadius; y += 256f)
        {
            for (float x = -WorldRadius; x <= WorldRadius; x += 256f)
            {
                if (x * x + y * y < WorldRadius * WorldRadius && GetBaseHeight(x, y) < 0.05f)
                    points.Add(new Vector2(x, y));
            }
        }
        m_lakes = MergePoints(points, 800f);
    }

    // Seeds with the first live point and grows it by its nearest neighbour within range, the pair
    // becoming its midpoint, until none is left in range. Empties the list it is given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<Vector2> MergePoints(List<Vector2> points, float range)
    {
        var merged = new List<Vector2>();
        while (points.Count > 0)
        {
            var current = points[0];
            points.RemoveAt(0);
            while (true)
            {
                int found = -1;
                float best = 99999f;
                for (int i = 0; i < points.Count; i++)
                {
                    if (points[i] == current)
                        continue;
                    float distance = Vector2.Distance(current, points[i]);
                    if (distance < range && distance < best)
                    {
                        best = distance;
                        found = i;
                    }
                }
                if (found < 0)
                    break;
                current = (current + points[found]) * 0.5f;
                points[found] = points[points.Count - 1];
                points.RemoveAt(points.Count - 1);
            }
            merged.Add(current);
        }
        return merged;
    }

    // A river from each lake to its nearest other lake within 2 km.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<River> PlaceRivers()
    {
        var random = new System.Random(m_world.m_seed + 1);
        var rivers = new List<River>();
        for (int i = 0; i < m_lakes.Count; i++)
        {
            int nearest = -1;
            float best = 2000f;
            for (int j = 0; j < m_lakes.Count; j++)
            {
                float distance = Vector2.Distance(m_lakes[i], m_lakes[j]);
                if (j != i && distance < best)
                {
                    best = distance;
                    nearest = j;
                }
            }
            if (nearest > i)
                rivers.Add(MakeRiver(random, m_lakes[i], m_lakes[nearest], 30f, 60f));
        }
        return rivers;
    }

    // Short streams from hillsides; the Deep North's lie in the far north.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<River> PlaceStreams(bool isDN)
    {
        var random = new System.Random(m_world.m_seed + (isDN ? 3 : 2));
        var streams = new List<River>();
        for (int i = 0; i < (isDN ? 40 : 160); i++)
        {
            var p0 = new Vector2((float)random.NextDouble() * 16000f - 8000f,
                isDN ? 4000f + (float)random.NextDouble() * 4000f : (float)random.NextDouble() * 16000f - 8000f);
            float height = GetBaseHeight(p0.x, p0.y);
            var direction = (float)(random.NextDouble() * Math.PI * 2);
            var p1 = p0 + new Vector2((float)Math.Cos(direction), (float)Math.Sin(direction)) * 400f;
            if (height > 0.05f && height < 0.4f)
                streams.Add(MakeRiver(random, p0, p1, 8f, 16f));
        }
        return streams;
    }

    private static River MakeRiver(System.Random random, Vector2 p0, Vector2 p1, float widthMin, float widthMax)
    {
        var offset = new Vector2((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * 100f;
        return new River
        {
            p0 = p0,
            p1 = p1,
            center = (p0 + p1) * 0.5f + offset,
            widthMin = widthMin,
            widthMax = widthMax,
            curveWidth = widthMin * 0.5f,
            curveWavelength = 50f + (float)random.NextDouble() * 50f,
        };
    }

    private void AddRiverPoints(River river, Dictionary<Vector2i, List<RiverPoint>> cells)
    {
        float length = Vector2.Distance(river.p0, river.p1);
        int steps = Math.Max(1, (int)(length / (river.widthMin * 0.5f)));
        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            var along = river.p0 + (river.p1 - river.p0) * t;
            var p = along + new Vector2(0, (float)Math.Sin(t * length / river.curveWavelength) * river.curveWidth);
            float w = river.widthMin + (river.widthMax - river.widthMin) * (0.5f + 0.5f * (float)Math.Sin(t * 7f));
            var low = GetRiverGrid(p.x - w, p.y - w);
            var high = GetRiverGrid(p.x + w, p.y + w);
            for (int y = low.y; y <= high.y; y++)
            {
                for (int x = low.x; x <= high.x; x++)
                {
                    var key = new Vector2i(x, y);
                    if (!cells.TryGetValue(key, out var list))
                        cells[key] = list = new List<RiverPoint>();
                    list.Add(new RiverPoint(p, w));
                }
            }
        }
    }

    public void CleanCachedRiverData()
    {
        m_riverPoints = new Dictionary<Vector2i, RiverPoint[]>();
        m_cachedRiverPoints = null;
    }

    public Vector2i GetRiverGrid(float wx, float wy) =>
        new Vector2i((int)Math.Floor((wx + RiverGridSize / 2) / RiverGridSize),
            (int)Math.Floor((wy + RiverGridSize / 2) / RiverGridSize));

    // Keeps the last grid cell it looked up in one field pair, so it is not safe across threads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetRiverWeight(float wx, float wy, out float weight, out float width)
    {
        var grid = GetRiverGrid(wx, wy);
        if (!(grid == m_cachedRiverGrid))
        {
            m_cachedRiverGrid = grid;
            m_riverPoints.TryGetValue(grid, out m_cachedRiverPoints);
        }
        var cell = m_cachedRiverPoints;
        if (cell == null)
        {
            weight = 0f;
            width = 0f;
            return;
        }
        GetWeight(cell, wx, wy, out weight, out width);
    }

    private void GetWeight(RiverPoint[] points, float wx, float wy, out float weight, out float width)
    {
        weight = 0f;
        width = 0f;
        var at = new Vector2(wx, wy);
        foreach (var point in points)
        {
            float distance = Vector2.Distance(at, point.p);
            if (distance >= point.w)
                continue;
            float t = 1f - distance / point.w;
            if (t > weight)
            {
                weight = t;
                width = point.w;
            }
        }
    }

    private float GetBaseHeight(float wx, float wy)
    {
        double x = wx + m_offset0, y = wy + m_offset1;
        double h = Math.Sin(x * 0.0017) * Math.Cos(y * 0.0013) + 0.5 * Math.Sin(x * 0.0041 + 1.3) * Math.Cos(y * 0.0037 - 0.7);
        float distance = (float)Math.Sqrt(wx * wx + wy * wy);
        return (float)(h * 0.5 + 0.3) - distance / WorldRadius * 0.3f;
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float height = GetBaseHeight(wx, wy);
        if (height <= oceanLevel)
            return Heightmap.Biome.Ocean;
        float distance = (float)Math.Sqrt(wx * wx + wy * wy);
        bool wet = Math.Sin((wx + m_offset1) * 0.0023) > 0.3;
        if (wy > 6000f && distance > 7000f)
            return Heightmap.Biome.DeepNorth;
        if (wy < -6000f && distance > 7000f)
            return Heightmap.Biome.AshLands;
        if (height > 0.45f)
            return Heightmap.Biome.Mountain;
        if (distance < 2000f)
            return Heightmap.Biome.Meadows;
        if (distance < 4000f)
            return wet ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (distance < 6000f)
            return wet ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false,
        bool shouldCache = true)
    {
        mask = default;
        GetRiverWeight(wx, wy, out var weight, out _);
        return Carve(biome, wx, wy, weight);
    }

    // The ground height; safe on any thread, as it reads the river points without the cache.
    public float GetHeight(float wx, float wy)
    {
        float weight = 0f;
        if (m_riverPoints.TryGetValue(GetRiverGrid(wx, wy), out var cell))
            GetWeight(cell, wx, wy, out weight, out _);
        return Carve(GetBiome(wx, wy), wx, wy, weight);
    }

    private float Carve(Heightmap.Biome biome, float wx, float wy, float riverWeight)
    {
        float height = GetBaseHeight(wx, wy) * 100f + (biome == Heightmap.Biome.Mountain ? 40f : 0f);
        return height + (-4f - height) * riverWeight;
    }
}

public static class BiomeHelpers
{
    public static byte ToBiomeIndex(Heightmap.Biome biome) => (byte)biome;
}

// The biome map of a world: biome and height at size x size points.
public class AltBiomeWorldData
{
    private const int MapSize = 2048;

    public byte[,] PointBiomes;
    public float[,] PointHeights;
    public bool PointsGenerated;
    public DateTime dt;
    public Heightmap.Biome[,] SectorBiomes;
    private World m_world;
    private readonly int m_size;

    public AltBiomeWorldData(int size)
    {
        m_size = size;
        PointBiomes = new byte[size, size];
        PointHeights = new float[size, size];
    }

    public static float MapSpaceToWorldSpace(int index) => (index - MapSize / 2) * 10.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void VerifyBiomeData(World world)
    {
        if (world.m_biomeData == null || !world.m_biomeData.PointsGenerated)
            new AltBiomeWorldData(MapSize).GenerateBiomePoints(world);
        world.m_biomeData.GenerateSectors();
    }

    // The game's single-threaded loop over every point of the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateBiomePoints(World world)
    {
        m_world = world;
        var generator = WorldGenerator.instance;
        for (int i = 0; i < m_size; i++)
        {
            for (int j = 0; j < m_size; j++)
            {
                var point = new Vector2(MapSpaceToWorldSpace(j), MapSpaceToWorldSpace(i));
                if (point.sqrMagnitude > 1.1025e8f)
                {
                    PointBiomes[j, i] = BiomeHelpers.ToBiomeIndex(Heightmap.Biome.Ocean);
                    PointHeights[j, i] = -1000f;
                    continue;
                }
                var biome = generator.GetBiome(point.x, point.y, 0.02f, false);
                PointBiomes[j, i] = BiomeHelpers.ToBiomeIndex(biome);
                PointHeights[j, i] = generator.GetBiomeHeight(biome, point.x, point.y, out _, false, true);
            }
        }
        PointsGenerated = true;
        dt = DateTime.Now;
        world.m_biomeData = this;
    }

    // The biome that most points of each 64 x 64 block have.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateSectors()
    {
        int sectors = m_size / 64;
        SectorBiomes = new Heightmap.Biome[sectors, sectors];
        var counts = new Dictionary<byte, int>();
        for (int sx = 0; sx < sectors; sx++)
        {
            for (int sy = 0; sy < sectors; sy++)
            {
                counts.Clear();
                for (int j = sx * 64; j < sx * 64 + 64; j += 4)
                    for (int i = sy * 64; i < sy * 64 + 64; i += 4)
                        counts[PointBiomes[j, i]] = counts.GetValueOrDefault(PointBiomes[j, i]) + 1;
                byte most = 0;
                foreach (var count in counts)
                    if (count.Value > counts.GetValueOrDefault(most))
                        most = count.Key;
                SectorBiomes[sx, sy] = (Heightmap.Biome)most;
            }
        }
    }
}
