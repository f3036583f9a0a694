/*
 * Plugin entry point. Awake publishes the logger and settings in static fields and hooks
 * SteadyFrame's switch event when that mod is installed. It then applies every Harmony patch class
 * in the assembly one by one, except those marked for TimingPatches, which TimingPatches.Init
 * handles last. A class that throws while being applied is logged and skipped, and the rest still
 * apply. Applied lists the classes that patched something; StandDown removes one at run time so
 * that class stops on its own.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ShorterLoading
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(SteadyFrame.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class ShorterLoadingPlugin : BaseUnityPlugin
    {
        public const string Guid = "galvator.shorterloading";
        public const string Name = "ShorterLoading";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static Settings Cfg;

        private Harmony _harmony;
        private static readonly HashSet<Type> Applied = new HashSet<Type>();

        // True when the patch was applied and has not stood down.
        internal static bool IsApplied(Type patch)
        {
            return Applied.Contains(patch);
        }

        // A patch that fails stands down alone; the other patches keep running.
        internal static void StandDown(Type patch, string what, Exception ex)
        {
            Applied.Remove(patch);
            Log.LogError(what + " stands down: " + ex.Message);
        }

        private void Awake()
        {
            Log = Logger;
            Cfg = new Settings(Config);

            _harmony = new Harmony(Guid);
            if (SteadyFrame.Installed)
            {
                SteadyFrame.Watch();
                SteadyFrame.Switched += Settings.RefreshOverlap;
                // On each switch, when SteadyFrame's terrain module is now on, the terrain cache
                // is emptied.
                SteadyFrame.Switched += () =>
                {
                    if (SteadyFrame.Terrain)
                        TerrainCache.Clear();
                };
            }

            // Patches marked with TimingPatchAttribute are left to TimingPatches.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(ShorterLoadingPlugin).Assembly))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false) ||
                    type.IsDefined(typeof(TimingPatchAttribute), false))
                    continue;
                try
                {
                    var patched = _harmony.CreateClassProcessor(type).Patch();
                    // A class whose Prepare returns false patches nothing, so it never enters
                    // Applied.
                    if (patched != null && patched.Count > 0)
                        Applied.Add(type);
                }
                catch (Exception ex)
                {
                    Log.LogError(type.Name + " could not be applied, that part stands down: " + ex.Message);
                }
            }

            TimingPatches.Init(Cfg);
        }
    }
}
