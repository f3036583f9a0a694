using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// Patches and settings are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShorterLoading.Tests;

// Loads the plug-ins once through the Chainloader, as BepInEx does, with SteadyFrame's stand-in
// installed but switched off; then drives the stand-in game.
internal static class Host
{
  private static readonly List<string> Lines = new();
  private static bool _loaded;

  internal const float Frame = 1f / 30f;

  internal static void Load()
  {
    if (_loaded) return;
    _loaded = true;
    if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "ru.ivest.steadyframe.cfg"), "[1 - General]\nEnabled = false\n");
    ManualLogSource.AnyLogEvent += (_, e) => { lock (Lines) Lines.Add(e.Data?.ToString()); };
    Chainloader.Start(typeof(global::SteadyFrame.SteadyFramePlugin).Assembly, typeof(ShorterLoadingPlugin).Assembly);
  }

  internal static Settings Cfg => ShorterLoadingPlugin.Cfg;

  // Log lines since the mark.
  internal static int Mark() { lock (Lines) return Lines.Count; }
  internal static List<string> Since(int mark) { lock (Lines) return Lines.Skip(mark).ToList(); }

  // Runs frames until done says yes; false when the seconds ran out first. The short real pause
  // lets the terrain thread keep up with the simulated clock.
  internal static bool RunUntil(Func<bool> done, float seconds)
  {
    for (var end = Time.time + seconds; Time.time < end;)
    {
      Loop.Frame(Frame);
      System.Threading.Thread.Sleep(1);
      if (done()) return true;
    }
    return false;
  }

  // Waits in real time until the terrain thread has built everything queued.
  internal static void Settle()
  {
    var queue = HarmonyLib.AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_toBuild");
    var watch = System.Diagnostics.Stopwatch.StartNew();
    while (watch.ElapsedMilliseconds < 1000)
    {
      lock (queue(HeightmapBuilder.instance)) if (queue(HeightmapBuilder.instance).Count == 0) break;
      System.Threading.Thread.Sleep(1);
    }
    System.Threading.Thread.Sleep(15);
  }

  internal static void Run(float seconds) => RunUntil(() => false, seconds);

  // The game from its start to the menu, faded in.
  internal static void Menu()
  {
    Scenes.Start();
    Assert.True(RunUntil(() => FejdStartup.instance.MenuShown, 20f));
  }

  // Start pressed on a new world; returns once the world has loaded.
  internal static World EnterWorld(PlayerProfile profile = null, bool server = true, string seed = "TestSeed")
  {
    Menu();
    var world = new World("Test", seed);
    FejdStartup.instance.OnStartGame(world, profile ?? new PlayerProfile(), server);
    Assert.True(RunUntil(() => Game.instance != null, 5f));
    Loop.Frame(Frame);
    return world;
  }

  // A new world with the player spawned in it.
  internal static Player Spawned(PlayerProfile profile = null)
  {
    EnterWorld(profile);
    Assert.True(RunUntil(() => Player.m_localPlayer != null, 20f));
    return Player.m_localPlayer;
  }

  // Changes a setting for the length of the test.
  internal static IDisposable Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
  {
    var old = entry.Value;
    entry.Value = value;
    return new Undo(() => entry.Value = old);
  }

  internal sealed class Undo(Action undo) : IDisposable
  {
    public void Dispose() => undo();
  }
}
