// The start: BepInEx's part (the plug-ins that lie in BepInEx/plugins), then the game's: the start
// scene, the menu, Start on a new world with a fixed seed, and frames until the player has spawned.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Directory.CreateDirectory(Paths.PluginPath);
// ShorterLoading is installed on every start; SteadyFrame's stand-in only when put there by hand.
File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", "ShorterLoading.dll"),
    Path.Combine(Paths.PluginPath, "ShorterLoading.dll"), true);
Chainloader.Start();

const float Frame = 1f / 30f;
bool RunUntil(Func<bool> done, float seconds)
{
    for (var end = Time.time + seconds; Time.time < end; )
    {
        Loop.Frame(Frame);
        System.Threading.Thread.Sleep(2);
        if (done())
            return true;
    }
    return false;
}

Scenes.Start();
RunUntil(() => FejdStartup.instance.MenuShown, 20f);
Console.WriteLine($"Menu shown at {Time.time:0.00} s");
var pressed = Time.time;
FejdStartup.instance.OnStartGame(new World("Example", "ExampleSeed"), new PlayerProfile());
RunUntil(() => Game.instance != null, 10f);
Console.WriteLine($"World loading from {Time.time - pressed:0.00} s after Start");
RunUntil(() => Player.m_localPlayer != null, 60f);
Console.WriteLine(Player.m_localPlayer != null
    ? $"Player spawned at {Player.m_localPlayer.transform.position}, {Time.time - pressed:0.00} s after Start"
    : "The player did not spawn within 60 s");
