/*
 * Declares every user setting of the plugin and binds each one to the BepInEx config file under
 * numbered sections. The constructor binds all entries with automatic saving switched off, writes
 * the file once, then puts the caller's save flag back. Settings that do the same job as a
 * SteadyFrame module get their text from OverlapDescription. When one of those modules is on at
 * startup, the setting carries a ConfigurationManagerAttributes object kept in a static list, and
 * RefreshOverlap copies SteadyFrame's current state into each object's ReadOnly flag. The plugin
 * builds one instance in Awake, and the patches shown read the entries' Value each time they run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ShorterLoading
{
    // The settings, grouped in sections. Settings that do the same job as one of SteadyFrame's
    // modules say so in their description; while SteadyFrame runs such a module they show
    // read-only in the Configuration Manager.
    internal sealed class Settings
    {
        /// <summary>
        /// Master switch: the sleep and dream patches check it before their own entry, so switching
        /// it off stops their work without removing any Harmony patch.
        /// </summary>
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> SkipFixedWait;
        /// <summary>
        /// The numeric entries carry an AcceptableValueRange in their description, and BepInEx
        /// clamps stored or newly set values into that range.
        /// </summary>
        public readonly ConfigEntry<float> ClientQuiet;
        public readonly ConfigEntry<float> ClientFirstWait;
        public readonly ConfigEntry<float> DeathDelay;
        public readonly ConfigEntry<float> ZoneRushBudget;
        public readonly ConfigEntry<bool> MapTeleport;
        public readonly ConfigEntry<bool> ObjectRush;
        public readonly ConfigEntry<float> ObjectRushBudget;
        public readonly ConfigEntry<int> ObjectRushMax;
        public readonly ConfigEntry<bool> LoadLessFirst;
        public readonly ConfigEntry<int> LoadLessRadius;
        public readonly ConfigEntry<bool> SkipSplash;
        public readonly ConfigEntry<float> MenuFadeInTime;
        public readonly ConfigEntry<float> MenuFadeTime;
        public readonly ConfigEntry<bool> FastBiomeMap;
        public readonly ConfigEntry<bool> EarlyBiomeMap;
        public readonly ConfigEntry<bool> FastRivers;
        public readonly ConfigEntry<bool> FasterSleep;
        /// <summary>
        /// Read by the dream text postfix and passed to Sleep.WaitForReader, which adds the dream
        /// fade-in time before slowing the skip, so 0 still leaves that fade-in.
        /// </summary>
        public readonly ConfigEntry<float> DreamReadingTime;
        public readonly ConfigEntry<float> SleepFadeTime;
        /// <summary>
        /// The dream postfix checks this only after Enabled, and only when the game itself picked
        /// no dream text.
        /// </summary>
        public readonly ConfigEntry<bool> AlwaysDream;
        public readonly ConfigEntry<bool> LoadingHangFix;
        public readonly ConfigEntry<bool> NoBuilderPause;
        public readonly ConfigEntry<bool> TerrainCache;
        public readonly ConfigEntry<bool> DungeonSpread;
        public readonly ConfigEntry<bool> GrassBudget;
        public readonly ConfigEntry<bool> PortalWaits;
        public readonly ConfigEntry<float> PortalFadeTime;
        public readonly ConfigEntry<float> PortalCooldown;
        public readonly ConfigEntry<bool> PortalRush;
        public readonly ConfigEntry<bool> PortalPreload;
        public readonly ConfigEntry<bool> QuickPositionUpdate;
        public readonly ConfigEntry<bool> ServerSendBoost;
        /// <summary>
        /// Read by the timing code; while it is off, none of the timing work runs, as its
        /// description states.
        /// </summary>
        public readonly ConfigEntry<bool> LogTiming;
        public readonly ConfigEntry<bool> CheckRivers;
        public readonly ConfigEntry<bool> CheckBiomeMap;

        public Settings(ConfigFile config)
        {
            // With SaveOnConfigSet on, BepInEx writes the file on every Bind. The flag is switched
            // off for the whole constructor, and its earlier value is kept so it can be restored
            // at the end.
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            // Bind keeps any value already stored in the file and uses the default given here only
            // when the key is missing. The digit prefixes order the sections by name.
            Enabled = config.Bind("1 - General", "Enabled", true,
                "Enable ShorterLoading. Applies at once.");

            // A plain string description gives the entry no range and no Configuration Manager
            // attributes.
            SkipFixedWait = config.Bind("2 - Spawn", "Skip fixed wait", true,
                "The game waits at least 8 seconds before placing you at your logout point (entering a " +
                "world) or at your bed (after dying), even when the area is already loaded. Spawn as " +
                "soon as the game's own checks pass instead: the area around the spawn point is created, " +
                "there is ground, and your bed is there. If a check is not met, the game's 8 seconds " +
                "apply as before.");
            // Range 0.5 to 8 seconds. A value outside that range in the file is clamped when it is
            // read.
            ClientQuiet = config.Bind("2 - Spawn", "Client quiet time", 1.5f,
                new ConfigDescription(
                    "Multiplayer client only: seconds without new objects arriving around the spawn point " +
                    "before it counts as complete. A client always waits at least 2.5 s, because it tells " +
                    "the host where it is only every 2 s. The host or single player has all objects at " +
                    "hand and does not wait.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            // The lower bound is the SpawnRules.HostLearnsPosition constant rather than a literal,
            // so the minimum the description explains follows that constant.
            ClientFirstWait = config.Bind("2 - Spawn", "Client first wait", 3.5f,
                new ConfigDescription(
                    "Multiplayer client only: seconds to wait when the objects around the spawn point were " +
                    "all there from the start (none arrived while waiting), in case the host has not " +
                    "started sending yet. The client tells the host its new position only every 2 s, so " +
                    "this cannot be shorter than 2.5 s.",
                    new AcceptableValueRange<float>(SpawnRules.HostLearnsPosition, 8f)));
            // The upper bound is SpawnRules.VanillaDeathDelay, so the entry can only shorten the
            // game's delay. The default of 3 sits between 1 and that bound.
            DeathDelay = config.Bind("2 - Spawn", "Death delay", 3f,
                new ConfigDescription(
                    "Seconds between dying and the respawn starting; the screen fades to black over this " +
                    "time. The game uses 10; set 10 to keep the game's. Lower values only shorten it.",
                    new AcceptableValueRange<float>(1f, SpawnRules.VanillaDeathDelay)));
            // 0 lies inside the range and stands for the game's own pace, as the description says.
            // The upper bound is 100 ms.
            ZoneRushBudget = config.Bind("2 - Spawn", "Zone rush budget", 50f,
                new ConfigDescription(
                    "Milliseconds per frame for creating the ground around the spawn point while the " +
                    "loading screen is up. The game creates one zone every 0.1 s and places no objects " +
                    "until all zones around you exist (9 to 137 zones depending on the simulation " +
                    "distance setting). This creates every zone whose terrain is ready instead. 0 keeps " +
                    "the game's pace. Frames get longer, but only while the loading screen is fully black " +
                    "(not during a new character's intro).",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Plain bool with no range. Its text tells the user that SteadyFrame handles part of
            // this when installed.
            MapTeleport = config.Bind("2 - Spawn", "Map teleport", true,
                "With devcommands, Ctrl + middle-click on the large map teleports you there like a " +
                "portal, with the loading swirl. When that area is not loaded yet, the game aims below " +
                "the ground, finds no floor and keeps the swirl up for 15 seconds. Aim at the ground once " +
                "it has loaded instead, and end the teleport as soon as the area is ready rather than " +
                "after at least 8 seconds (SteadyFrame does the latter itself when installed).");

            // This entry switches the rush on and off. The budget and the per-tick cap below tune
            // it and have no effect while it is off.
            ObjectRush = config.Bind("3 - Objects", "Object rush", true,
                "Before you spawn, the game creates the objects around you (building pieces, items, " +
                "trees) at most 100 per tick and 30 ticks a second, even when your PC could do far more. " +
                "Create as many as fit in the time budget below instead, every frame, only while the " +
                "loading screen is fully black (not during a new character's intro).");
            // Range 5 to 200 ms per tick. The lower bound keeps the rush from being configured
            // down to nothing while it is switched on.
            ObjectRushBudget = config.Bind("3 - Objects", "Object rush budget", 50f,
                new ConfigDescription(
                    "Milliseconds per tick for creating objects during the object rush. Higher spawns " +
                    "sooner with longer frames behind the black screen.",
                    new AcceptableValueRange<float>(5f, 200f)));
            // The lower bound of 100 equals the game's limit named in the text, so the cap can
            // never be set below the game's own pace.
            ObjectRushMax = config.Bind("3 - Objects", "Object rush max per tick", 5000,
                new ConfigDescription(
                    "Most objects the object rush creates in one tick, whatever the budget allows. The " +
                    "game's own limit is 100.",
                    new AcceptableValueRange<int>(100, 50000)));
            // Works together with LoadLessRadius below, which sets how many zones count as near
            // the spawn point.
            LoadLessFirst = config.Bind("3 - Objects", "Load less first", true,
                "Before you spawn, create only the objects near the spawn point (see the radius below); " +
                "the rest of the area loads after you appear, at the game's in-game pace, so distant " +
                "parts of a large base may build up around you over several seconds. Without it the game " +
                "creates every object of the area first.");
            // Range 1 to 4 zones. The default of 1 matches the 3x3 zones the description says the
            // game's spawn check waits for.
            LoadLessRadius = config.Bind("3 - Objects", "Load less first radius", 1,
                new ConfigDescription(
                    "Zones (64 m each) around the spawn point whose objects are created before you spawn " +
                    "when 'Load less first' is on. 1 is the 3x3 zones the game's spawn check waits for.",
                    new AcceptableValueRange<int>(1, 4)));

            // Its description says it applies at the next game start, so changing it mid-session
            // has no effect until the game restarts.
            SkipSplash = config.Bind("4 - World loading", "Skip splash screens", true,
                "When the game starts, it shows the Coffee Stain and Iron Gate logos for 2 seconds each " +
                "while the main menu loads. Skip them; the game logo and loading bar show until the menu " +
                "is ready. Applies at the next game start.");
            // Range 0.1 to 3 seconds. The description says a value longer than the game's fade
            // keeps the game's.
            MenuFadeInTime = config.Bind("4 - World loading", "Main menu fade-in time", 0.3f,
                new ConfigDescription(
                    "Seconds for the main menu to fade in when it first appears. Shorter than the game's " +
                    "fade only; a longer value keeps the game's.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            // The upper bound is the fade patch's GameFade constant, so the slider stops at the
            // game's own fade length.
            MenuFadeTime = config.Bind("4 - World loading", "Menu fade time", 0.1f,
                new ConfigDescription(
                    "After you press Start (or join a server), the menu fades out to its 'Loading' text " +
                    "over 1.5 seconds before loading begins. Play the fade this fast instead (seconds); " +
                    "1.5 keeps the game's.",
                    new AcceptableValueRange<float>(0.1f, Patch_FejdStartup_TransitionToMainScene_ShortFade.GameFade)));
            // EarlyBiomeMap and CheckBiomeMap both depend on this entry, according to their
            // descriptions.
            FastBiomeMap = config.Bind("4 - World loading", "Biome map on all cores", true,
                "On every world load the game computes a map of biomes and heights (2048 x 2048 points) " +
                "on one CPU core, which takes several seconds. Compute the same map on all cores " +
                "instead. If anything goes wrong, the game computes it its own way.");
            // The dependency on FastBiomeMap is stated in the text; nothing in this class links
            // the two entries.
            EarlyBiomeMap = config.Bind("4 - World loading", "Biome map early", true,
                "Start the biome map on all cores as soon as the rivers are planned, while the game " +
                "reads the world file instead of after it. Needs 'Biome map on all cores'.");
            // Its result is checked by CheckRivers in section 7.
            FastRivers = config.Bind("4 - World loading", "Fast lake merge", true,
                "On every world load the game plans all lakes, rivers and streams. Most of that time goes into merging the low points of the map (mostly sea) into lakes, where each step searches every remaining point. Search only the nearby points instead; the merge picks the same points, so the lakes and rivers are the same.");

            // DreamReadingTime and SleepFadeTime depend on this entry. The code shown reads it
            // through Sleep.Active, together with Enabled.
            FasterSleep = config.Bind("5 - Sleep", "Faster sleep", true,
                "The game skips the night in 12 seconds and checks only every 2 seconds whether everyone " +
                "is in bed and whether the night is over. Skip it in 5.5 seconds and check every 0.25 " +
                "seconds instead. Dreams still show, and a dream cutscene still plays to the end. Takes " +
                "effect when the host (or single player) has ShorterLoading.");
            DreamReadingTime = config.Bind("5 - Sleep", "Dream reading time", 3f,
                new ConfigDescription(
                    "When a dream text shows, keep sleeping until it has been readable for this many " +
                    "seconds. 0 wakes you as soon as possible. Applies on the host (or single player).",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Range 0.1 to 3 seconds. The upper bound equals the longer of the two game fades
            // named in the text.
            SleepFadeTime = config.Bind("5 - Sleep", "Sleep fade time", 0.5f,
                new ConfigDescription(
                    "Seconds for the screen to fade to black when you fall asleep (the game's is 3) and " +
                    "back in when you wake (the game's is 1). Shorter than the game's fades only. Needs " +
                    "'Faster sleep'.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            // Off by default, because it changes how often dreams show and is meant for testing.
            AlwaysDream = config.Bind("5 - Sleep", "Always dream", false,
                "For testing the dream reading time: the game shows a dream text on only some nights, by " +
                "chance. Show one every night instead (a dream cutscene still plays when one is due). " +
                "Affects the dream on this PC; the reading time is kept by the host (or single player).");

            // From here on, settings that overlap SteadyFrame get their description from
            // OverlapDescription. Only wraps a single module name into the array that method
            // expects.
            LoadingHangFix = config.Bind("6 - Portals and streaming", "Loading hang fix", true,
                OverlapDescription(Only("Housekeeping"),
                    "A game bug can keep the loading screen up for ever: an object near the spawn point " +
                    "was destroyed without the game being told, so it waits for that object. Count the " +
                    "area as ready when such objects are all that is missing."));
            // NoBuilderPause and TerrainCache both map to SteadyFrame's "Terrain" module, so both
            // go read-only together.
            NoBuilderPause = config.Bind("6 - Portals and streaming", "No terrain builder pause", true,
                OverlapDescription(Only("Terrain"),
                    "The game's terrain builder pauses 10 ms after every zone, even when more are " +
                    "waiting. Skip the pause while zones are waiting, so the ground is ready sooner."));
            TerrainCache = config.Bind("6 - Portals and streaming", "Terrain cache", true,
                OverlapDescription(Only("Terrain"),
                    "The game keeps the ground of only the last 16 zones it built. Keep 512 for the " +
                    "session (at most about 45 MB), so respawning or walking back where you were is " +
                    "faster."));
            DungeonSpread = config.Bind("6 - Portals and streaming", "Dungeon spread", true,
                OverlapDescription(Only("Object streaming"),
                    "A dungeon or camp loading near you places all its rooms in one frame. Place them " +
                    "over several frames instead, at most 4 ms a frame. Behind a loading screen they " +
                    "are placed at once."));
            GrassBudget = config.Bind("6 - Portals and streaming", "Grass rebuild budget", true,
                OverlapDescription(Only("Grass"),
                    "When the ground changes nearby, the game rebuilds all grass within grass distance in " +
                    "one frame. Rebuild it over several frames instead, nearest first, at most 3 ms a " +
                    "frame. Behind a loading screen it is rebuilt at once."));

            // Several portal settings share the "Transitions" module, so they all go read-only
            // together while SteadyFrame runs it.
            PortalWaits = config.Bind("6 - Portals and streaming", "Portal waits", true,
                OverlapDescription(Only("Transitions"),
                    "A portal trip moves you only after a fixed 2 seconds and ends no sooner than 8 seconds " +
                    "in, even when everything at the exit is ready. Move you as soon as the screen is " +
                    "black, and end the trip as soon as the area at the exit is ready and there is floor " +
                    "(the game's own checks). On someone else's server it also waits until the server's " +
                    "objects at the exit have stopped arriving ('Client quiet time', 'Client first wait'), " +
                    "so you never land before a floor built there. Dungeon entrances also move you as soon " +
                    "as the screen is black."));
            // OverlapDescription passes the range on to the ConfigDescription, so overlapping
            // entries are still clamped.
            PortalFadeTime = config.Bind("6 - Portals and streaming", "Portal fade time", 0.5f,
                OverlapDescription(Only("Transitions"),
                    "Seconds for the screen to fade to black when a teleport starts and back in when you " +
                    "arrive (the game's is 1). Shorter than the game's only.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // The upper bound is PortalRules.GameCooldown, so the cooldown can only be shortened.
            PortalCooldown = config.Bind("6 - Portals and streaming", "Portal cooldown", 1f,
                OverlapDescription(Only("Transitions"),
                    "Seconds after a teleport before the next one is allowed (the game's is 2), e.g. to " +
                    "go straight on through the next portal.",
                    new AcceptableValueRange<float>(0.1f, PortalRules.GameCooldown)));
            // This entry lists three modules. Its text therefore says "modules", and it goes
            // read-only when SteadyFrame runs any one of them.
            PortalRush = config.Bind("6 - Portals and streaming", "Portal loading rush", true,
                OverlapDescription(new[] { "Transitions", "Object streaming", "Terrain" },
                    "While a portal trip loads the area at the exit behind the black screen, create its " +
                    "ground and objects as fast as when you spawn: the zone rush and object rush budgets " +
                    "(sections 2 and 3) and 'Load less first' apply."));
            PortalPreload = config.Bind("6 - Portals and streaming", "Portal preload", true,
                OverlapDescription(Only("Transitions"),
                    "When you stand near a connected portal you can use, have the ground at the other end " +
                    "built in the background, so a trip through it waits less. With 'Terrain cache' on, " +
                    "all the ground the trip waits for is built and kept; without it, only the nearest " +
                    "zones. Only the nearest portal of a group does this, and not in the first 10 seconds " +
                    "after you arrive somewhere."));
            QuickPositionUpdate = config.Bind("6 - Portals and streaming", "Quick position update", true,
                OverlapDescription(Only("Transitions"),
                    "Multiplayer client: the game tells the server where you are only every 2 seconds, and " +
                    "the server sends the objects around that spot. Tell it at once when a teleport moves " +
                    "you, so the objects at the exit start arriving up to 2 seconds sooner. Works with any " +
                    "server."));
            ServerSendBoost = config.Bind("6 - Portals and streaming", "Server send boost", true,
                OverlapDescription(Only("Transitions"),
                    "When you host or run a server: for 10 seconds after a player jumps far (a portal trip, " +
                    "a teleport, joining), send that player the objects around them up to 4 times as fast " +
                    "as the game does. Only the host's or server's setting counts."));

            // Section 7 entries are all off by default. Two of them slow world loading while on,
            // as their texts warn.
            LogTiming = config.Bind("7 - Diagnostics", "Log timing", false,
                "For finding out where the time goes, e.g. to include in a bug report. Writes a few " +
                "lines per spawn (entering a world, or respawning after death): how long the loading " +
                "screen took and what it waited for (the ground, the objects around you, your bed), " +
                "whether the game's fixed wait was skipped, and how the rest of a large base loaded in " +
                "after you appeared. On entering a world it also lists where the time went before the " +
                "loading screen (scene load, rivers, world file, biome map). One line per night's sleep " +
                "(lying down to waking, the night skip, the dream) and per teleport: portals, dungeon " +
                "entrances and the devcommands map teleport (start to arrival, when you were moved and " +
                "when the area was ready). Switching it on or off applies at once; nothing of it runs " +
                "while off. Results go to BepInEx/LogOutput.log in your " +
                "mod manager profile's BepInEx folder.");
            // Compares against the game's own rivers. The text says it needs 'Fast lake merge',
            // but this class does not enforce that.
            CheckRivers = config.Bind("7 - Diagnostics", "Check rivers", false,
                "THE WORLD WILL LOAD SLOWLY WHILE THIS IS ON. Checks that 'Fast lake merge' gives exactly " +
                "the game's lakes and rivers on this world: plans them both ways on every world load, " +
                "compares every lake, river and river point, and logs whether the check PASSED or FAILED, " +
                "with both times. The game's own rivers are the ones used. Needs 'Fast lake merge' on. " +
                "Turn it off again once it has passed. Results go to BepInEx/LogOutput.log in your mod manager " +
                "profile's BepInEx folder.");
            // Same pattern as CheckRivers, applied to the biome map.
            CheckBiomeMap = config.Bind("7 - Diagnostics", "Check biome map", false,
                "THE WORLD WILL LOAD SLOWLY WHILE THIS IS ON. Checks that 'Biome map on all cores' gives " +
                "exactly the game's biome map on this world: computes it both ways on every world load, " +
                "compares all 4 million points, and logs whether the check PASSED or FAILED, with both " +
                "times. The game's own map is the one used, and 'Biome map early' is not. Needs 'Biome " +
                "map on all cores' on. Turn it off again once it has passed. Results go to " +
                "BepInEx/LogOutput.log in your mod manager profile's BepInEx folder.");

            // A single write after all binds, so the file gets every entry and its description in
            // one pass.
            config.Save();
            // Restores the caller's flag, so later changes, such as those made in Configuration
            // Manager, are saved the way the caller had chosen.
            config.SaveOnConfigSet = save;
        }

        /// <summary>
        /// Single-module wrapper for OverlapDescription, which always takes an array.
        /// </summary>
        private static string[] Only(string module)
        {
            return new[] { module };
        }

        // The description of a setting that does the same job as one of SteadyFrame's modules.
        // While SteadyFrame has none of those modules on, the plain description is used; otherwise
        // the setting gets a read-only attribute that follows SteadyFrame's modules.
        private static ConfigDescription OverlapDescription(string[] modules, string text,
            AcceptableValueBase range = null)
        {
            // Example: {"Terrain"} gives "'Terrain'" and "its 'Terrain' module".
            // {"Transitions","Object streaming","Terrain"} gives "'Transitions' or 'Object
            // streaming' or 'Terrain'" and the plural "modules".
            string names = "'" + string.Join("' or '", modules) + "'";
            string msg = modules.Length == 1 ? "its " + names + " module" : "its " + names + " modules";
            // SteadyFrame.ModuleOn is checked here, while Refresh uses SteadyFrame.Runs. If no
            // module passes ModuleOn at construction, the entry gets no attributes and is never
            // added to _overlap, so RefreshOverlap cannot make it read-only later in the session.
            if (!Array.Exists(modules, SteadyFrame.ModuleOn))
                return new ConfigDescription(text + " Turns itself off while SteadyFrame does the same " +
                                             "(SteadyFrame switched on, with " + msg + " on), whatever " +
                                             "this is set to.", range);
            // One attributes object per setting. It is handed to Configuration Manager through the
            // ConfigDescription, so changing ReadOnly later changes how that entry is shown.
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes();
            // Registering the object before its first Refresh lets later SteadyFrame switches
            // reach it through RefreshOverlap.
            _overlap.Add((attributes, modules));
            // Sets the initial ReadOnly state so the entry shows correctly before any switch event
            // fires.
            Refresh(attributes, modules);
            return new ConfigDescription("While SteadyFrame is switched on, it does this (" + msg +
                                         ") and this setting has no effect (shown read-only). Switch " +
                                         "SteadyFrame off in its settings and ShorterLoading does it at " +
                                         "once. " + text, range, attributes);
        }

        // ReadOnly is true while SteadyFrame runs one of the setting's modules.
        private static void Refresh(ConfigurationManagerAttributes attributes, string[] modules)
        {
            // Any one running module is enough: with three modules, a single one running makes the
            // entry read-only.
            attributes.ReadOnly = Array.Exists(modules, SteadyFrame.Runs);
        }

        /// <summary>
        /// Subscribed to SteadyFrame.Switched by the plugin. It walks every registered entry, so
        /// all overlapping settings follow the switch together.
        /// </summary>
        internal static void RefreshOverlap()
        {
            foreach ((ConfigurationManagerAttributes attributes, string[] modules) in _overlap)
                Refresh(attributes, modules);
        }

        /// <summary>
        /// Static and filled while the constructor runs, so it holds only entries whose modules
        /// were on at that moment.
        /// </summary>
        private static readonly List<(ConfigurationManagerAttributes, string[])> _overlap =
            new List<(ConfigurationManagerAttributes, string[])>();
    }
}
