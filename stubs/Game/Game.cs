// Stand-in for the game's play scene: Game (respawn flow and sleep checks), Player (teleport,
// bed, sleep, death), Hud (the loading screen's fades), EnvMan (the night skip), SleepText and
// DreamTexts, Minimap's debug teleport and TeleportWorld (portals). Written from the plug-in's
// calls; not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    private static PlayerProfile s_profile = new PlayerProfile();

    public string m_StartLocation = "StartTemple";
    private PlayerProfile m_playerProfile;
    private float m_respawnLoadDuration = 8f;
    private float m_respawnWait;
    private bool m_respawnAfterDeath;
    private bool m_requestRespawn;
    private float m_sleepTimer;
    private bool m_sleeping;

    // The character the menu picked.
    public static void SetProfile(PlayerProfile profile) => s_profile = profile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_playerProfile = s_profile;
    }

    private void Start()
    {
        RequestRespawn(0f, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        m_sleepTimer += dt;
        if (m_sleepTimer >= 2f)
        {
            m_sleepTimer = 0f;
            UpdateSleeping();
        }
        if (m_requestRespawn && FindSpawnPoint(out var point, out _, dt))
        {
            m_requestRespawn = false;
            SpawnPlayer(point);
        }
    }

    // Frees what the last scene left behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectResources()
    {
        System.GC.Collect();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public bool WaitingForRespawn() => m_requestRespawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath)
    {
        m_respawnAfterDeath = afterDeath;
        Invoke(nameof(_RequestRespawn), delay);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RequestRespawn()
    {
        if (Player.m_localPlayer != null)
            Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
        m_requestRespawn = true;
        m_respawnWait = 0f;
    }

    // The logout point (not after death), else the bed, else the start location; the first two once
    // the fixed wait has passed and the area is ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        point = Vector3.zero;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            var logout = m_playerProfile.GetLogoutPoint();
            ZNet.instance.SetReferencePosition(logout);
            if (m_respawnWait <= m_respawnLoadDuration || !ZNetScene.instance.IsAreaReady(logout))
                return false;
            if (!ZoneSystem.instance.GetGroundHeight(logout, out var height))
            {
                m_playerProfile.ClearLogoutPoint();
                return false;
            }
            point = new Vector3(logout.x, Mathf.Max(logout.y, height), logout.z);
            usedLogoutPoint = true;
            return true;
        }
        if (m_playerProfile.HaveCustomSpawnPoint())
        {
            var bedPoint = m_playerProfile.GetCustomSpawnPoint();
            ZNet.instance.SetReferencePosition(bedPoint);
            if (m_respawnWait <= m_respawnLoadDuration || !ZNetScene.instance.IsAreaReady(bedPoint))
                return false;
            var bed = FindBedNearby(bedPoint, 5f);
            if (bed == null)
            {
                m_playerProfile.ClearCustomSpawnPoint();
                return false;
            }
            point = bed.transform.position + Vector3.up;
            return true;
        }
        if (ZoneSystem.instance.GetLocationIcon(m_StartLocation, out var start))
        {
            point = start + Vector3.up * 2f;
            ZNet.instance.SetReferencePosition(point);
            return ZNetScene.instance.IsAreaReady(point);
        }
        return false;
    }

    public Bed FindBedNearby(Vector3 point, float maxDistance) =>
        FindObjectsByType<Bed>(FindObjectsSortMode.None).FirstOrDefault(b => Vector3.Distance(b.transform.position, point) < maxDistance);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.transform.position = spawnPoint;
        Player.m_localPlayer = go.AddComponent<Player>();
        ZNet.instance.SetReferencePosition(spawnPoint);
    }

    // On the server: everyone in bed starts the night skip and sleeps; the skip's end wakes them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
        if (!ZNet.instance.IsServer())
            return;
        var players = FindObjectsByType<Player>(FindObjectsSortMode.None);
        if (m_sleeping)
        {
            if (EnvMan.instance.IsTimeSkipping())
                return;
            m_sleeping = false;
            foreach (var player in players)
            {
                player.SetSleeping(false);
                player.AttachStop();
            }
        }
        else if (players.Length > 0 && players.All(p => p.InBed()))
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
            foreach (var player in players)
                player.SetSleeping(true);
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private float m_teleportCooldown = 10f;
    private bool m_inBed;
    private bool m_sleeping;
    private bool m_dead;
    // Ore and the like may not pass a portal that does not allow all items.
    public bool m_carriesOre;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_teleportCooldown += dt;
        UpdateTeleport(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f)
            return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // Moves the player once 2 s have passed; a distant teleport ends after 8 s once the area is ready
    // and there is floor, or at 15 s without floor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
            return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f)
            return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (!m_distantTeleport)
        {
            m_teleporting = false;
            return;
        }
        if (m_teleportTimer <= 8f || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            return;
        if (ZoneSystem.instance.FindFloor(m_teleportTargetPos, out var height))
        {
            transform.position = new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z);
            m_teleporting = false;
        }
        else if (m_teleportTimer > 15f)
        {
            m_teleporting = false;
        }
    }

    public bool IsTeleporting() => m_teleporting;
    public bool IsTeleportable(bool allowAllItems) => allowAllItems || !m_carriesOre;
    public bool IsDead() => m_dead;

    public void Die()
    {
        m_dead = true;
        Game.instance.RequestRespawn(10f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, bool isBed)
    {
        m_inBed = isBed;
        transform.position = attachPoint.position;
    }

    public void AttachStop() => m_inBed = false;
    public bool InBed() => m_inBed;
    public bool IsSleeping() => m_sleeping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        m_loadingScreen = gameObject.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 1f;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    // Black while there is no player, or it is dead, asleep or teleporting.
    private void Update()
    {
        var player = Player.m_localPlayer;
        bool black = player == null || player.IsDead() || player.IsSleeping() || player.IsTeleporting();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, Time.deltaTime / GetFadeDuration(player));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFadeDuration(Player player)
    {
        if (player != null && player.IsDead())
            return 1.5f;
        if (player != null && player.IsSleeping())
            return 3f;
        return 1f;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public double m_dayLengthSec = 1200;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1;
    private bool m_timeSkipping;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    private void Update()
    {
        UpdateTimeSkip(Time.deltaTime);
    }

    // Skips to the next morning over 12 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double morning = System.Math.Floor(now / m_dayLengthSec) * m_dayLengthSec + m_dayLengthSec * 0.2;
        if (morning <= now)
            morning += m_dayLengthSec;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
        m_timeSkipping = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTimeSkip(float dt)
    {
        if (!m_timeSkipping)
            return;
        double time = ZNet.instance.GetTimeSeconds() + dt * m_timeSkipSpeed;
        if (time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_timeSkipping = false;
        }
        ZNet.instance.SetNetTime(time);
    }

    public bool IsTimeSkipping() => m_timeSkipping;
}

public class SleepText : MonoBehaviour
{
    public Behaviour m_dreamField;
    public DreamTexts m_dreamTexts;
    public string m_shownText;
    private float m_asleepFor;
    private bool m_shown;

    private void Awake()
    {
        m_dreamField = gameObject.AddComponent<Behaviour>();
        m_dreamField.enabled = false;
        m_dreamTexts = gameObject.AddComponent<DreamTexts>();
    }

    // A moment after the local player falls asleep, a dream may show.
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || !player.IsSleeping())
        {
            m_asleepFor = 0f;
            m_shown = false;
            m_dreamField.enabled = false;
            return;
        }
        m_asleepFor += Time.deltaTime;
        if (!m_shown && m_asleepFor > 0.5f)
        {
            m_shown = true;
            ShowDreamText();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowDreamText()
    {
        var dream = m_dreamTexts.GetRandomDreamText();
        m_dreamField.enabled = dream != null;
        m_shownText = dream?.m_text;
    }
}

public class DreamTexts : MonoBehaviour
{
    public class DreamText
    {
        public string m_text;
        public float m_chanceToDream = 0.1f;
        public List<string> m_trueKeys = new List<string>();
        public List<string> m_falseKeys = new List<string>();
    }

    public List<DreamText> m_texts = new List<DreamText>
    {
        new DreamText { m_text = "You dream of a long voyage." },
        new DreamText { m_text = "You dream of a troll's footsteps.", m_trueKeys = { "killed_troll" } },
        new DreamText { m_text = "You dream of a quiet meadow.", m_falseKeys = { "killed_troll" } },
    };

    // A text whose keys are met, by its chance, or none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DreamText GetRandomDreamText()
    {
        foreach (var text in m_texts)
        {
            if (HaveGlobalKeys(text) && Random.value <= text.m_chanceToDream)
                return text;
        }
        return null;
    }

    private bool HaveGlobalKeys(DreamText dream) =>
        dream.m_trueKeys.All(ZoneSystem.instance.GetGlobalKey) && !dream.m_falseKeys.Any(ZoneSystem.instance.GetGlobalKey);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    // Teleports the local player to the point, at the ground height where it is known, else at 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DebugTeleport(Vector3 worldPoint)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;
        worldPoint.y = Heightmap.GetHeight(worldPoint, out var height) ? height : 0f;
        player.TeleportTo(worldPoint, player.transform.rotation, true);
    }
}

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    public bool m_connected;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdatePortal();
    }

    // Lights the portal while it is connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        m_connected = m_nview.IsValid() &&
                      ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    }

    // Sends the player out m_exitDistance in front of the connected portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        var target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null || !player.IsTeleportable(m_allowAllItems))
            return;
        var exit = target.GetPosition() + target.GetRotation() * Vector3.forward * m_exitDistance;
        player.TeleportTo(exit, target.GetRotation(), true);
    }
}
