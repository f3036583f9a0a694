using HarmonyLib;
using UnityEngine;
using System.Collections;

namespace ShorterLoading
{
    // SkipSplash turns off the splash screens. They are decided once, in
    // SceneLoader.Awake, so changing the setting takes effect from the next
    // start.
    [HarmonyPatch(typeof(SceneLoader), nameof(SceneLoader.Awake))]
    internal static class Patch_SceneLoader_Awake
    {
        private static readonly AccessTools.FieldRef<SceneLoader, bool> _showLogos =
            Reflect.Try(() => AccessTools.FieldRefAccess<SceneLoader, bool>("_showLogos"),
                "SceneLoader._showLogos", "the splash screens show");

        /// <summary>
        /// Without the field the patch is not applied at all, and the splash screens show as usual.
        /// </summary>
        private static bool Prepare() => _showLogos != null;

        private static void Postfix(SceneLoader __instance)
        {
            var cfg = ShorterLoadingPlugin.Cfg;
            if (cfg.Enabled.Value && cfg.SkipSplash.Value)
            {
                _showLogos(__instance) = false;
            }
        }
    }

    // Speeds up the main menu's Animator and puts its original speed back.
    internal static class MenuAnimator
    {
        private static float _speed;
        private static bool _sped;

        internal static void SpeedUp(Animator animator, float factor)
        {
            if (animator == null)
            {
                return;
            }
            // The speed is saved only on the first speed-up, so a second speed-up multiplies the
            // original speed rather than an already raised one.
            if (!_sped)
            {
                _speed = animator.speed;
                _sped = true;
            }
            animator.speed = _speed * factor;
        }

        internal static void Restore(Animator animator)
        {
            if (!_sped)
            {
                return;
            }
            _sped = false;
            if (animator != null)
            {
                animator.speed = _speed;
            }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.TryPlayIntroCinematic))]
    internal static class Patch_FejdStartup_TryPlayIntroCinematic
    {
        // How long past the shortened fade-in the speed-up is kept at most
        // before it is restored.
        private const float Timeout = 5f;

        private static void Postfix(FejdStartup __instance, ref IEnumerator __result)
        {
            __result = FasterFadeIn(__result, __instance);
        }

        private static IEnumerator FasterFadeIn(IEnumerator original, FejdStartup startup)
        {
            // The game's own coroutine runs to its end first; the speed-up only deals with the
            // fade it started.
            while (original.MoveNext())
            {
                yield return original.Current;
            }
            var cfg = ShorterLoadingPlugin.Cfg;
            var animator = startup != null ? startup.m_menuAnimator : null;
            if (!cfg.Enabled.Value)
            {
                yield break;
            }
            if (animator == null)
            {
                yield break;
            }
            // Waiting one frame lets the Animator start the fade before its length is read.
            yield return null;
            // The length of the fade the game just started.
            var current = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            var length = current.length;
            var target = cfg.MenuFadeInTime.Value;
            if (length <= target)
            {
                yield break;
            }
            // Example: a 3 s fade with a 0.5 s target runs the Animator 6 times as fast.
            MenuAnimator.SpeedUp(animator, length / target);
            try
            {
                // The loop stops at the latest Timeout seconds after the shortened fade, in case
                // the fade never reports that it is done.
                var until = Time.realtimeSinceStartup + target + Timeout;
                while (Time.realtimeSinceStartup < until)
                {
                    yield return null;
                    if (animator == null)
                    {
                        break;
                    }
                    if (!animator.IsInTransition(0) && animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Runs also when the coroutine is stopped early, so the Animator never keeps the
                // raised speed.
                MenuAnimator.Restore(animator);
            }
        }
    }

    // The fade from the menu into the game: when MenuFadeTime is shorter than
    // the game's 1.5 s, the menu animation runs faster and the main scene load
    // is rescheduled to when the shorter fade is over.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.TransitionToMainScene))]
    internal static class Patch_FejdStartup_TransitionToMainScene_ShortFade
    {
        internal const float GameFade = 1.5f;
        private const string Load = nameof(FejdStartup.LoadMainSceneIfBackendSelected);

        private static void Postfix(FejdStartup __instance)
        {
            var cfg = ShorterLoadingPlugin.Cfg;
            var fadeTime = cfg.MenuFadeTime.Value;
            // The reschedule needs the game's pending Invoke; without it, or with a fade not
            // shorter, nothing is changed.
            if (!cfg.Enabled.Value || fadeTime >= GameFade || !__instance.IsInvoking(Load))
            {
                return;
            }
            // Example: a 0.5 s fade runs the animation at 1.5 / 0.5 = 3 times speed, so it ends as
            // the scene load starts.
            MenuAnimator.SpeedUp(__instance.m_menuAnimator, GameFade / fadeTime);
            __instance.CancelInvoke(Load);
            __instance.Invoke(Load, fadeTime);
        }
    }

    // The menu animation's speed-up ends when the main scene starts loading.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.LoadMainSceneIfBackendSelected))]
    internal static class Patch_FejdStartup_LoadMainSceneIfBackendSelected
    {
        private static void Prefix(FejdStartup __instance)
        {
            // Resets the speed even when the load was not rescheduled; Restore does nothing unless
            // a speed-up happened.
            MenuAnimator.Restore(__instance.m_menuAnimator);
        }
    }

}
