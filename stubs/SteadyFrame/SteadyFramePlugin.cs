// Stand-in for SteadyFrame, another loading plug-in that ShorterLoading defers to: only its GUID and
// the switches ShorterLoading reads (its Enabled switch and its module switches). It does nothing
// else.
using BepInEx;
using BepInEx.Configuration;

namespace SteadyFrame
{
    [BepInPlugin("ru.ivest.steadyframe", "SteadyFrame", "1.0.0")]
    public class SteadyFramePlugin : BaseUnityPlugin
    {
        public ConfigEntry<bool> Enabled;

        private void Awake()
        {
            Enabled = Config.Bind("1 - General", "Enabled", true, "Switch SteadyFrame on or off.");
            foreach (var module in new[] { "Transitions", "Object streaming", "Terrain", "Grass", "Housekeeping" })
                Config.Bind("2 - Modules", module, true, "Run the '" + module + "' module.");
        }
    }
}
