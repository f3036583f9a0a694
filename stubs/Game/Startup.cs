// Stand-in for the game's start: its two scenes ("start": SceneLoader and the menu, FejdStartup;
// "main": the play scene's objects), the splash logos, the menu's fades and the load of the play
// scene. Scenes.Start is the game's entry point. Written from the plug-in's calls; not the game's code.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Scenes
{
    // Registers the scenes and loads the first, as the game's executable does.
    public static void Start()
    {
        SceneManager.Register("start", () =>
        {
            new GameObject("SceneLoader").AddComponent<SceneLoader>();
            var menu = new GameObject("FejdStartup");
            var animator = menu.AddComponent<Animator>();
            animator.AddState("FadeIn", 1f);
            animator.AddState("FadeOut", 1.5f);
            menu.AddComponent<FejdStartup>().enabled = false;
        });
        SceneManager.Register("main", () =>
        {
            new GameObject("_GameMain").AddComponent<Game>();
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            new GameObject("_EnvMan").AddComponent<EnvMan>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("_HeightmapBuilder").AddComponent<HeightmapBuilder>();
            new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
            new GameObject("SleepText").AddComponent<SleepText>();
            new GameObject("Minimap").AddComponent<Minimap>();
        });
        SceneManager.LoadScene("start");
    }
}

public class SceneLoader : MonoBehaviour
{
    private bool _showLogos = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    private void Start()
    {
        StartCoroutine(ShowLogosThenMenu());
    }

    // Two logos of 2 s each while the menu loads, then the menu.
    private IEnumerator ShowLogosThenMenu()
    {
        if (_showLogos)
        {
            yield return new WaitForSeconds(2f);
            yield return new WaitForSeconds(2f);
        }
        FejdStartup.instance.enabled = true;
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public Animator m_menuAnimator;

    private void Awake()
    {
        instance = this;
        m_menuAnimator = GetComponent<Animator>();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Start()
    {
        StartCoroutine(TryPlayIntroCinematic());
    }

    // The menu has faded in.
    public bool MenuShown
    {
        get
        {
            var state = m_menuAnimator.GetCurrentAnimatorStateInfo(0);
            return state.IsName("FadeIn") && state.normalizedTime >= 1f;
        }
    }

    // Ends by starting the menu's fade-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TryPlayIntroCinematic()
    {
        return IntroThenFadeIn();
    }

    private IEnumerator IntroThenFadeIn()
    {
        while (CinematicsManager.IsPlaying())
            yield return null;
        m_menuAnimator.Play("FadeIn");
    }

    // The Start button: hosts the world, or joins another's server with it, as this character.
    public void OnStartGame(World world, PlayerProfile profile, bool server = true)
    {
        ZNet.m_world = world;
        ZNet.m_isServer = server;
        Game.SetProfile(profile);
        TransitionToMainScene();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransitionToMainScene()
    {
        m_menuAnimator.Play("FadeOut");
        Invoke(nameof(LoadMainSceneIfBackendSelected), 1.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMainSceneIfBackendSelected()
    {
        LoadMainScene();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMainScene()
    {
        SceneManager.LoadScene("main");
    }
}
