/*
 * Checks that loading through Host applies every Harmony patch class of the plug-in, leaving out
 * those marked TimingPatch, and writes each setting to its config file.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace ShorterLoading.Tests;

public class StartTests
{
  [Fact]
  public void ChainloaderAppliesEveryPatchAndWritesEverySetting()
  {
    Host.Load();
    var patches = typeof(ShorterLoadingPlugin).Assembly.GetTypes()
        .Where(t => t.IsDefined(typeof(HarmonyPatch), false) && !t.IsDefined(typeof(TimingPatchAttribute), false))
        .ToList();
    // The fixed counts, 36 patch classes and 37 setting lines, must change whenever one is added
    // or removed.
    Assert.Equal(36, patches.Count);
    Assert.All(patches, p => Assert.True(ShorterLoadingPlugin.IsApplied(p), p.Name + " not applied"));
    var cfg = File.ReadAllLines(Path.Combine(Paths.ConfigPath, ShorterLoadingPlugin.Guid + ".cfg"));
    Assert.Equal(37, cfg.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
  }
}
