using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ShorterLoading
{
    // Always dream: when the game picks no dream text for the night, pick one at random from
    // the texts whose global key requirements are met (the game's own DreamTexts.HaveGlobalKeys).
    // If that method is missing, the setting has no effect.
    [HarmonyPatch(typeof(DreamTexts), nameof(DreamTexts.GetRandomDreamText))]
    internal static class Patch_DreamTexts_AlwaysDream
    {
        private static readonly Func<DreamTexts, DreamTexts.DreamText, bool> _fits =
            Reflect.Try(() => AccessTools.MethodDelegate<Func<DreamTexts, DreamTexts.DreamText, bool>>(
                AccessTools.Method(typeof(DreamTexts), "HaveGlobalKeys")), "DreamTexts.HaveGlobalKeys",
                "'Always dream' has no effect");

        private static bool Prepare() => _fits != null;

        private static void Postfix(DreamTexts __instance, ref DreamTexts.DreamText __result)
        {
            Settings s = ShorterLoadingPlugin.Cfg;
            // A text the game already picked is kept; a text is forced only when the game picked
            // none.
            if (__result != null || !s.Enabled.Value || !s.AlwaysDream.Value)
                return;
            try
            {
                List<DreamTexts.DreamText> fits = __instance.m_texts.FindAll(text => _fits(__instance, text));
                // Random.Range with int arguments excludes the upper bound, so the index is always
                // inside the list.
                if (fits.Count > 0)
                    __result = fits[UnityEngine.Random.Range(0, fits.Count)];
            }
            catch (Exception ex)
            {
                ShorterLoadingPlugin.Log.LogWarning("Always dream: no dream forced: " + ex.Message);
            }
        }
    }
}
