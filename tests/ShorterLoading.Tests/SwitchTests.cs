/*
 * Checks how ShorterLoading and SteadyFrame split their overlapping features, that the Enabled and
 * LogTiming switches act at once, and that a patch which throws stands down without taking the
 * others with it. Each test loads the host or readies a player, then flips config entries with
 * Host.Set inside using scopes. It reads back the log lines written after a Host.Mark. SteadyFrame
 * is reached through its plugin's ConfigFile and its private module table, which ModulesOff edits
 * and puts back. ReadOnly reads the ConfigurationManagerAttributes tag that Settings puts on a
 * shared setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShorterLoading.Tests;

// SteadyFrame coexistence, the Enabled and Log timing switches, and a patch standing down.
public class SwitchTests
{
  /// <summary>
  /// Looks SteadyFrame up in the Chainloader's plugin dictionary by its Guid, so the indexer throws
  /// if that plugin isn't loaded.
  /// </summary>
  private static ConfigFile SteadyFrameConfig => Chainloader.PluginInfos[ShorterLoading.SteadyFrame.Guid].Instance.Config;

  private static ConfigEntry<bool> SteadyFrameSwitch(string section, string key)
  {
    // Fails the test outright when SteadyFrame has no such entry, instead of handing back null.
    Assert.True(SteadyFrameConfig.TryGetEntry(section, key, out ConfigEntry<bool> entry));
    return entry;
  }

  /// <summary>
  /// Single() throws unless the entry carries exactly one ConfigurationManagerAttributes tag. A
  /// null result means the tag is there but ReadOnly was never set.
  /// </summary>
  private static bool? ReadOnly(ConfigEntryBase entry) =>
      entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly;

  /// <summary>
  /// Fetched afresh on each use, so writes through this dictionary change the very table
  /// SteadyFrame consults.
  /// </summary>
  private static Dictionary<string, bool> Modules =>
      AccessTools.StaticFieldRefAccess<Dictionary<string, bool>>(typeof(ShorterLoading.SteadyFrame), "_modules");

  // With some of SteadyFrame's module switches read as off for the length of the test.
  private static IDisposable ModulesOff(params string[] modules)
  {
    // A copy taken before any change, so the undo can rebuild the exact prior contents.
    var old = new Dictionary<string, bool>(Modules);
    foreach (var module in modules) Modules[module] = false;
    return new Host.Undo(() =>
    {
      // Clearing and refilling, rather than resetting only the named modules, also drops or
      // restores keys set inside the scope, such as Terrain and Housekeeping in the read-only
      // test.
      Modules.Clear();
      foreach (var module in old) Modules[module.Key] = module.Value;
      // The read-only flags are derived from the module table, so they must be recomputed once it
      // is restored.
      Settings.RefreshOverlap();
    });
  }

  [Fact]
  public void SteadyFrameSwitchedOnTakesOverItsPartsAndBackWhenOff()
  {
    // A portal trip whose wait ShorterLoading ends, before SteadyFrame is switched on.
    var player = TeleportTests.Ready();
    using var timing = Host.Set(Host.Cfg.LogTiming, true);
    var start = player.transform.position;
    var portal = TeleportTests.Portal(player, new Vector3(3f, 0f, 0f), start + new Vector3(150f, 0f, 0f));
    TeleportTests.Trip(player, () => portal.Teleport(player));
    Host.Run(2f);
    // A 64-size cache entry at (1,0,1) whose disappearance after the SteadyFrame round trip shows
    // the cache was emptied.
    var data = new HeightmapBuilder.HMBuildData(new Vector3(1, 0, 1), 64, 1f, false, null);
    TerrainCache.Add(data);
    Assert.NotNull(TerrainCache.Find(data.m_center, 64, 1f, false, null));
    Assert.False(ReadOnly(Host.Cfg.TerrainCache));
    var mark = Host.Mark();
    // Ending the using block switches SteadyFrame off again, which the lines after it check.
    using (Host.Set(SteadyFrameSwitch("1 - General", "Enabled"), true))
    {
      Assert.Contains(Host.Since(mark), l => l.StartsWith("SteadyFrame switched on. SteadyFrame does loading hang fix, terrain builder pause"));
      Assert.True(ReadOnly(Host.Cfg.TerrainCache));
      Assert.True(ReadOnly(Host.Cfg.PortalWaits));
      using (Host.Set(SteadyFrameSwitch("2 - Modules", "Grass"), false))
        Assert.Contains(Host.Since(mark), l => l.StartsWith("SteadyFrame's 'Grass' module changed"));
      var back = TeleportTests.Portal(player, new Vector3(3f, 0f, 3f), start);
      TeleportTests.Trip(player, () => back.Teleport(player));
      // The mark was taken after the first trip, so only the return trip, made with SteadyFrame in
      // charge, is searched for ShorterLoading's 8 s message.
      Assert.DoesNotContain(Host.Since(mark), l => l.Contains("ShorterLoading ended the 8 s wait"));
    }
    Assert.Contains(Host.Since(mark), l => l.StartsWith("SteadyFrame switched off. ShorterLoading does loading hang fix"));
    Assert.False(ReadOnly(Host.Cfg.TerrainCache));
    Assert.Null(TerrainCache.Find(data.m_center, 64, 1f, false, null));
  }

  [Fact]
  public void OneRunningModuleMakesASettingReadOnlyAndNoneAtStartGivesNoAttributes()
  {
    Host.Load();
    using var on = Host.Set(SteadyFrameSwitch("1 - General", "Enabled"), true);
    // With Transitions and Object streaming off, a still-running Terrain module is enough to keep
    // PortalRush read-only.
    using (ModulesOff("Transitions", "Object streaming"))
    {
      Settings.RefreshOverlap();
      Assert.True(ReadOnly(Host.Cfg.PortalRush));
      // Turning Terrain off too leaves no running module covering PortalRush, so its flag clears
      // after the refresh.
      Modules["Terrain"] = false;
      Settings.RefreshOverlap();
      Assert.False(ReadOnly(Host.Cfg.PortalRush));

      Modules["Housekeeping"] = false;
      // A throwaway file gives the new Settings a ConfigFile of its own, apart from the plugin's.
      var file = System.IO.Path.GetTempFileName();
      var settings = new Settings(new ConfigFile(file, false));
      System.IO.File.Delete(file);
      // With Housekeeping also off, LoadingHangFix gets no tag at all, while GrassBudget, whose
      // Grass module is still on, gets one.
      Assert.Empty(settings.LoadingHangFix.Description.Tags);
      Assert.Single(settings.GrassBudget.Description.Tags);
    }
  }

  [Fact]
  public void TheLogSaysWhichPlugInDoesWhat()
  {
    Host.Load();
    var mark = Host.Mark();
    // Grass is turned off before SteadyFrame comes on, so the switch-on line already leaves grass
    // rebuild budget with ShorterLoading.
    using (ModulesOff("Grass"))
    using (Host.Set(SteadyFrameSwitch("1 - General", "Enabled"), true))
    {
      Assert.Contains(Host.Since(mark), l => l ==
          "SteadyFrame switched on. SteadyFrame does loading hang fix, terrain builder pause, terrain cache, " +
          "dungeon spread, portal speedups, portal loading rush; ShorterLoading's own are off. ShorterLoading does grass rebuild budget.");
    }
  }

  /// <summary>
  /// GetPatchInfo gives null for a method with no patches, hence the ?. and the comparison with
  /// true.
  /// </summary>
  private static bool TimingPatched() =>
      Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), nameof(Game.Awake)))?.Owners.Contains("galvator.shorterloading.timing") == true;

  [Fact]
  public void LogTimingAppliesAndRemovesTheTimingPatchesAtOnce()
  {
    Host.Load();
    Assert.False(TimingPatched());
    using (Host.Set(Host.Cfg.LogTiming, true))
      Assert.True(TimingPatched());
    Assert.False(TimingPatched());
  }

  [Fact]
  public void EnabledOffKeepsTheGamesWait()
  {
    Host.Load();
    var profile = new PlayerProfile();
    profile.SetLogoutPoint(new Vector3(300f, 0f, 200f));
    // Held off for the whole test, so the spawn below takes the game's own wait; 7.9 s leaves room
    // for frame rounding under 8 s.
    using var off = Host.Set(Host.Cfg.Enabled, false);
    Host.EnterWorld(profile);
    Assert.True(Host.RunUntil(() => Game.instance.WaitingForRespawn(), 2f));
    var start = Time.time;
    Assert.True(Host.RunUntil(() => Player.m_localPlayer != null, 20f));
    Assert.True(Time.time - start > 7.9f);
  }

  /// <summary>
  /// Used as a Harmony prefix, so the exception is raised before the patched method's body runs.
  /// </summary>
  private static void Throw() => throw new InvalidOperationException("test");

  [Fact]
  public void APatchThatThrowsStandsDownAlone()
  {
    Host.Load();
    var player = Host.Spawned();
    var harmony = new Harmony("tests.standdown");
    // Prefixes the patch's own Apply method, so it is the patch that fails, not the game method it
    // changes.
    harmony.Patch(AccessTools.Method(typeof(Patch_Hud_GetFadeDuration), "Apply"), prefix: new HarmonyMethod(typeof(SwitchTests), nameof(Throw)));
    // The plugin's record of working patches, reached by reflection so the finally block can put
    // this patch back for later tests.
    var applied = AccessTools.StaticFieldRefAccess<HashSet<Type>>(typeof(ShorterLoadingPlugin), "Applied");
    try
    {
      var mark = Host.Mark();
      player.Die();
      // With the patch stood down, the fade falls back to 1.5 s and a single stand-down line is
      // logged.
      Assert.Equal(1.5f, Hud.instance.GetFadeDuration(player));
      Assert.False(ShorterLoadingPlugin.IsApplied(typeof(Patch_Hud_GetFadeDuration)));
      Assert.Contains(Host.Since(mark), l => l == "Death, sleep and portal fade stands down: test");
      var died = Time.time;
      Assert.True(Host.RunUntil(() => Game.instance.WaitingForRespawn(), 12f));
      Assert.True(Time.time - died < 3.2f);
    }
    finally
    {
      // Only this test's Harmony id is unpatched; then the patch is marked applied again.
      harmony.UnpatchAll(harmony.Id);
      applied.Add(typeof(Patch_Hud_GetFadeDuration));
    }
  }
}
