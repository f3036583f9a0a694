/*
 * Tests entering a world: the splash skip, the menu's fade in and out, a biome map built early and
 * on all cores that matches the game's, the early map being taken only for its own world and
 * generator, the fast lake merge against the game's merge, and the river and biome map checks
 * logging PASSED or FAILED. Rivers.GameWay is a static switch to the game's own code path. Each
 * test sets it inside try and clears it in finally, so no later code is left on it. The lake list
 * and MergePoints are reached by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShorterLoading.Tests;

// Section 4 of the settings and the two checks of section 7: entering a world.
public class WorldTests
{
  private static List<Vector2> Lakes(WorldGenerator generator) =>
      AccessTools.FieldRefAccess<WorldGenerator, List<Vector2>>("m_lakes")(generator);

  private static List<Vector2> GameMerge(List<Vector2> points, float range)
  {
    Rivers.GameWay = true;
    try
    {
      // Runs MergePoints on a throwaway generator for a dummy world, with GameWay on so the game's
      // own merge runs.
      return (List<Vector2>)AccessTools.Method(typeof(WorldGenerator), "MergePoints")
          .Invoke(new WorldGenerator(new World("m", "m")), new object[] { points, range });
    }
    finally
    {
      Rivers.GameWay = false;
    }
  }

  [Fact]
  public void SkipSplashReachesTheMenuWithoutTheLogos()
  {
    Host.Load();
    var start = Time.time;
    Host.Menu();
    // Skipping the splash reaches the menu in under 2 s; without it, the logos take at least 4 s.
    Assert.True(Time.time - start < 2f);
    using (Host.Set(Host.Cfg.SkipSplash, false))
    {
      start = Time.time;
      Host.Menu();
      Assert.True(Time.time - start >= 4f);
    }
  }

  [Fact]
  public void MenuFadeInLastsTheSettingThenTheSpeedIsPutBack()
  {
    Host.Load();
    Scenes.Start();
    var start = -1f;
    Assert.True(Host.RunUntil(() =>
    {
      // Timing starts on the first step where FejdStartup is enabled, and ends when the menu is
      // shown.
      if (start < 0 && FejdStartup.instance.enabled) start = Time.time;
      return FejdStartup.instance.MenuShown;
    }, 10f));
    Assert.InRange(Time.time - start, 0.25f, 0.5f);
    Host.Run(0.2f);
    // 0.2 s after the fade-in, the animator speed must be back at 1.
    Assert.Equal(1f, FejdStartup.instance.m_menuAnimator.speed);
  }

  [Fact]
  public void MenuFadeOutTakesTheSettingInsteadOfTheGames()
  {
    Host.Load();
    Host.Menu();
    FejdStartup.instance.OnStartGame(new World("Test", "TestSeed"), new PlayerProfile());
    var start = Time.time;
    Assert.True(Host.RunUntil(() => Game.instance != null, 3f));
    // The fade-out setting lets Game appear 0.05 to 0.2 s after starting.
    Assert.InRange(Time.time - start, 0.05f, 0.2f);
  }

  [Fact]
  public void BiomeMapOnAllCoresIsTheGamesMapAndStartsEarly()
  {
    Host.Load();
    using var timing = Host.Set(Host.Cfg.LogTiming, true);
    var mark = Host.Mark();
    // The first entry computes the map early; the second, with EarlyBiomeMap off, computes it on
    // entry and supplies the map compared below.
    var world = Host.EnterWorld();
    Assert.Contains(Host.Since(mark), l => l.StartsWith("Biome map computed early on"));
    using (Host.Set(Host.Cfg.EarlyBiomeMap, false))
    {
      mark = Host.Mark();
      world = Host.EnterWorld();
      Assert.Contains(Host.Since(mark), l => l.StartsWith("Biome map computed on"));
    }
    var ours = world.m_biomeData;
    var probe = new World("Test", "TestSeed");
    using (Host.Set(Host.Cfg.FastBiomeMap, false))
      AccessTools.Method(typeof(AltBiomeWorldData), "GenerateBiomePoints").Invoke(new AltBiomeWorldData(2048), new object[] { probe });
    // Two separate objects, so the equality checks compare real contents.
    Assert.NotSame(ours, probe.m_biomeData);
    Assert.Equal(probe.m_biomeData.PointBiomes, ours.PointBiomes);
    Assert.Equal(probe.m_biomeData.PointHeights, ours.PointHeights);
  }

  [Fact]
  public void EarlyMapForAnotherWorldOrGeneratorIsNotTaken()
  {
    Host.Load();
    var world = Host.EnterWorld();
    var generator = WorldGenerator.instance;
    // Start is called before each Take, so each case has its own early map.
    EarlyBiomeMap.Start(world);
    Assert.Null(EarlyBiomeMap.Take(new World("Test", "TestSeed")));
    EarlyBiomeMap.Start(world);
    // A different generator for the same world must also make Take refuse.
    WorldGenerator.instance = new WorldGenerator(world);
    Assert.Null(EarlyBiomeMap.Take(world));
    WorldGenerator.instance = generator;
    EarlyBiomeMap.Start(world);
    Assert.NotNull(EarlyBiomeMap.Take(world));
  }

  [Fact]
  public void FastLakeMergeGivesTheGamesLakes()
  {
    Host.Load();
    Host.EnterWorld();
    var generator = WorldGenerator.instance;
    // The fast lakes are read first; the field is read again after the game-way rerun and compared
    // with them.
    var fast = Lakes(generator);
    Rivers.GameWay = true;
    try
    {
      generator.FindLakes();
    }
    finally
    {
      Rivers.GameWay = false;
    }
    // More than 10 lakes, so the match isn't between near-empty lists.
    Assert.True(fast.Count > 10);
    Assert.Equal(Lakes(generator), fast);
  }

  // Ties, equal points, chains of merges and a dense random set, against the game's merge.
  [Fact]
  public void LakeMergeMatchesTheGamesMergeAndEmptiesTheInput()
  {
    Host.Load();
    // A fixed seed keeps the dense random set the same on every run.
    var random = new System.Random(7);
    var sets = new List<(List<Vector2>, float)>
    {
      (new() { new(0, 0), new(1, 0), new(-1, 0), new(0, 1), new(0, -1) }, 2f),
      (new() { new(0, 0), new(0, 0), new(5, 0), new(5, 0), new(0, 0) }, 1f),
      (Enumerable.Range(0, 12).Select(i => new Vector2(i, 0)).ToList(), 1.5f),
      (Enumerable.Range(0, 600).Select(_ => new Vector2(random.Next(40), random.Next(40))).ToList(), 3f),
    };
    var merge = AccessTools.Method(typeof(WorldGenerator), "MergePoints");
    foreach (var (points, range) in sets)
    {
      // A copy, because the fast merge empties the list it is given, as the next assert checks.
      var input = new List<Vector2>(points);
      var fast = (List<Vector2>)merge.Invoke(new WorldGenerator(new World("m", "m")), new object[] { input, range });
      Assert.Empty(input);
      // The game's merge gets its own fresh copy of the same points.
      Assert.Equal(GameMerge(new List<Vector2>(points), range), fast);
    }
  }

  [Fact]
  public void RiverCheckPasses()
  {
    Host.Load();
    using var check = Host.Set(Host.Cfg.CheckRivers, true);
    var mark = Host.Mark();
    Host.EnterWorld();
    Assert.Contains(Host.Since(mark), l => l.StartsWith("River check PASSED"));
  }

  private static void OneLakeMore(List<Vector2> __result)
  {
    // Adds a lake only on the fast path, so the check's two results differ by exactly one lake.
    if (!Rivers.GameWay) __result.Add(new Vector2(1, 1));
  }

  [Fact]
  public void RiverCheckThatFindsADifferenceSaysFailed()
  {
    Host.Load();
    using var check = Host.Set(Host.Cfg.CheckRivers, true);
    var harmony = new Harmony("tests.riverdifference");
    harmony.Patch(AccessTools.Method(typeof(WorldGenerator), "MergePoints"),
        postfix: new HarmonyMethod(typeof(WorldTests), nameof(OneLakeMore)));
    try
    {
      var mark = Host.Mark();
      Host.EnterWorld();
      // The difference found by the check is reported as 1 lake.
      Assert.Contains(Host.Since(mark), l => l.StartsWith("River check FAILED: 1 lakes"));
    }
    finally
    {
      harmony.UnpatchAll(harmony.Id);
    }
  }

  [Fact]
  public void BiomeMapCheckPasses()
  {
    Host.Load();
    using var check = Host.Set(Host.Cfg.CheckBiomeMap, true);
    var mark = Host.Mark();
    Host.EnterWorld();
    Assert.Contains(Host.Since(mark), l => l.StartsWith("Biome map check PASSED"));
  }
}
