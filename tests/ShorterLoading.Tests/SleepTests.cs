/*
 * Exercises the sleep settings on a running world. Night loads the plug-ins through Host, spawns a
 * player and puts the clock 100 s before a day boundary. Each timing test then lies the player on
 * a new bed object and runs frames until IsSleeping turns true and back to false. Times come from
 * Time.time, which Host.RunUntil steps in frames of a thirtieth of a second, so the ranges allow a
 * few frames of slack. Settings changed with Host.Set return to their old values when their using
 * scope ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShorterLoading.Tests;

// Section 5 of the settings and the sleep timing.
public class SleepTests
{
  /// <summary>
  /// Takes the first SleepText found in the scene; an empty result would throw
  /// IndexOutOfRangeException rather than give null.
  /// </summary>
  private static SleepText Text => UnityEngine.Object.FindObjectsByType<SleepText>(FindObjectsSortMode.None)[0];

  // A spawned player at night, with dreams switched off unless a test forces them.
  private static Player Night()
  {
    Host.Load();
    var player = Host.Spawned();
    Text.m_dreamTexts.m_texts.ForEach(t => t.m_chanceToDream = 0f);
    var env = EnvMan.instance;
    // Divides the time by the day length, adds one day, rounds down to a whole day and steps back
    // 100 s. With a 1200 s day at time 1500: floor(1500 / 1200 + 1) = 2, so the clock becomes 2 ×
    // 1200 − 100 = 2300.
    ZNet.instance.SetNetTime(System.Math.Floor(ZNet.instance.GetTimeSeconds() / env.m_dayLengthSec + 1) * env.m_dayLengthSec - 100);
    return player;
  }

  // Seconds from lying down to waking.
  private static float Sleep(Player player)
  {
    // The clock is read before AttachStart, so the result includes the delay before IsSleeping
    // turns true as well as the sleep itself.
    var start = Time.time;
    player.AttachStart(new GameObject("bed").transform, true);
    // Either timeout fails the test through the assert instead of returning a short time.
    Assert.True(Host.RunUntil(player.IsSleeping, 3f));
    Assert.True(Host.RunUntil(() => !player.IsSleeping(), 30f));
    return Time.time - start;
  }

  [Fact]
  public void FasterSleepSkipsTheNightInFiveAndAHalfSeconds()
  {
    var player = Night();
    // The expected 5.5 s is allowed to run 0.5 s long, plus 0.1 s, about three frames.
    Assert.InRange(Sleep(player), 5.4f, 5.5f + 0.5f + 0.1f);
    using (Host.Set(Host.Cfg.FasterSleep, false))
    {
      // Moves the clock on by 0.7 of a day before the second sleep, which uses the game's own
      // timing and must take 11.9 to 16.1 s.
      ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec * 0.7);
      Assert.InRange(Sleep(player), 11.9f, 12f + 4f + 0.1f);
    }
  }

  [Fact]
  public void ADreamStaysUpForTheReadingTime()
  {
    var player = Night();
    // With using declarations, both settings stay changed until the method returns.
    using var dream = Host.Set(Host.Cfg.AlwaysDream, true);
    using var reading = Host.Set(Host.Cfg.DreamReadingTime, 8f);
    player.AttachStart(new GameObject("bed").transform, true);
    // The dream field turning on marks when the text appears, and the reading time is measured
    // from there.
    Assert.True(Host.RunUntil(() => Text.m_dreamField.enabled, 5f));
    var shown = Time.time;
    Assert.True(Host.RunUntil(() => !player.IsSleeping(), 30f));
    // With 8 s set, the player must wake 9.6 to 10.1 s after the text shows: 1.6 s plus the
    // reading time, and up to half a second more.
    Assert.InRange(Time.time - shown, 1.6f + 8f, 1.6f + 8f + 0.5f);
  }

  [Fact]
  public void SleepFadeIsShortWhileAsleepAndJustAfterWaking()
  {
    var player = Night();
    player.AttachStart(new GameObject("bed").transform, true);
    Assert.True(Host.RunUntil(player.IsSleeping, 3f));
    // The fade must be 0.5 s while asleep and still 0.5 s right after waking.
    Assert.Equal(0.5f, Hud.instance.GetFadeDuration(player));
    Assert.True(Host.RunUntil(() => !player.IsSleeping(), 30f));
    Assert.Equal(0.5f, Hud.instance.GetFadeDuration(player));
    // After 2.1 s awake the fade must be back at 1 s.
    Host.Run(2.1f);
    Assert.Equal(1f, Hud.instance.GetFadeDuration(player));
  }

  [Fact]
  public void AlwaysDreamShowsATextWhoseKeysAreMetEveryNight()
  {
    var player = Night();
    using var dream = Host.Set(Host.Cfg.AlwaysDream, true);
    // With this global key set, each of the three nights must show some text other than the meadow
    // one.
    ZoneSystem.instance.SetGlobalKey("killed_troll");
    for (var night = 0; night < 3; night++)
    {
      // Each pass first moves 0.7 of a day ahead, so every night sleeps again after the previous
      // skip.
      ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec * 0.7);
      player.AttachStart(new GameObject("bed").transform, true);
      Assert.True(Host.RunUntil(() => Text.m_dreamField.enabled, 5f));
      Assert.NotEqual("You dream of a quiet meadow.", Text.m_shownText);
      Assert.True(Host.RunUntil(() => !player.IsSleeping(), 30f));
    }
  }

  [Fact]
  public void SleepTimingLogsOneLineANightNotRestartedByARepeatedCall()
  {
    var player = Night();
    using var timing = Host.Set(Host.Cfg.LogTiming, true);
    var mark = Host.Mark();
    player.AttachStart(new GameObject("bed").transform, true);
    Assert.True(Host.RunUntil(player.IsSleeping, 3f));
    Host.Run(2f);
    // A second SetSleeping(true), two seconds into the sleep, must not start a new timing.
    player.SetSleeping(true);
    Assert.True(Host.RunUntil(() => !player.IsSleeping(), 30f));
    var slept = Host.Since(mark).Where(l => l.StartsWith("Slept: ")).ToList();
    Assert.Single(slept);
    // The single line must show an asleep time of 5.40 to 5.99 s, a night skip of 5.xx s and no
    // dream. A timer restarted by the repeated call would read about two seconds less.
    Assert.Matches(@"asleep 5\.[4-9]\d s, night skip 5\.\d\d s, no dream\)", slept[0]);
  }

  [Fact]
  public void SkipSpeedFollowsTheRulesOfItsComments()
  {
    // The four cases fit the smaller of the first argument divided by the second and the third
    // (600 / 10 = 60, then 40 when the third is 40), with the third returned when either of the
    // first two is zero.
    Assert.Equal(100, SpawnRules.SlowerSkip(0, 10, 100));
    Assert.Equal(100, SpawnRules.SlowerSkip(600, 0, 100));
    Assert.Equal(60, SpawnRules.SlowerSkip(600, 10, 100));
    Assert.Equal(40, SpawnRules.SlowerSkip(600, 10, 40));

    Night();
    var env = EnvMan.instance;
    // SkipTo and SkipSpeed return references, so these assignments write through them. The target
    // set here is 10 s in the past, and Shorten must leave the speed at 7.
    ShorterLoading.Sleep.SkipTo(env) = ZNet.instance.GetTimeSeconds() - 10;
    ShorterLoading.Sleep.SkipSpeed(env) = 7;
    ShorterLoading.Sleep.Shorten(env);
    Assert.Equal(7, ShorterLoading.Sleep.SkipSpeed(env));
  }
}
