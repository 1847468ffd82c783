// Stand-in for the game's world services: environment/day cycle, zones and biomes, the Game session, start screen and player profile.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        int sp = name.IndexOf(" (", StringComparison.Ordinal);
        return (sp >= 0 ? name.Substring(0, sp) : name).Trim();
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static double GetTimeSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
}

public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsSimulated;
    public SimulationDistance(int near, int far, bool simulated) { NearSimulationDistance = near; FarSimulationDistance = far; IsSimulated = simulated; }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

/// <summary>Flat world: ground at height 0, biome by distance from the centre.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public static void Initialize() { instance = new WorldGenerator(); }
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        // The game's generator also uses noise and angle, so its biome borders are not the plain
        // distance rings used here.
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2000f) return Heightmap.Biome.BlackForest;
        if (d < 3000f) return Heightmap.Biome.Swamp;
        if (d < 4000f) return Heightmap.Biome.Mountain;
        if (d < 5000f) return Heightmap.Biome.Plains;
        if (d < 6000f) return Heightmap.Biome.Mistlands;
        return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }
    /// <summary>
    /// Always 0 in this stub, which is what keeps the world flat, while the game's generator
    /// computes terrain height from noise for each biome.
    /// </summary>
    public float GetHeight(float wx, float wy) => 0f;
}

/// <summary>A prefab reference that may need loading first (here: always loaded).</summary>
public class SoftPrefabReference
{
    private readonly GameObject m_asset;
    public SoftPrefabReference(GameObject asset) { m_asset = asset; }
    public bool IsValid => m_asset != null;
    public string Name => m_asset != null ? m_asset.name : "";
    public GameObject Asset => m_asset;
    public void Load() { }
    public void Release() { }
}

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 2;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public class ZoneLocation
    {
        public SoftPrefabReference m_prefab;
        public Heightmap.Biome m_biome;
    }

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    /// <summary>
    /// Every zone counts as loaded here, and each height lookup below succeeds with 0, while in the
    /// game these depend on loaded zones and raycasts against the terrain.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2s zoneID) => true;
    public float GetGroundHeight(Vector3 p) => 0f;
    public bool GetGroundHeight(Vector3 p, out float height) { height = 0f; return true; }
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = 0f; return true; }
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go, int heightMargin = 1000) { height = 0f; normal = Vector3.up; go = null; return true; }
    /// <summary>
    /// Never blocked in this stub, while the game's version raycasts for blocking objects at the
    /// point.
    /// </summary>
    public bool IsBlocked(Vector3 p) => false;

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLower());
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public GameObject[] m_psystems = new GameObject[0];
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>Day cycle and weather: the current environment, a forced one, and its particle objects.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private GameObject[] m_currentPSystems;
    private float m_smoothDayFraction;

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
            foreach (string n in new[] { "Clear", "Misty", "Rain", "ThunderStorm", "DeepForest Mist", "SwampRain", "Snow", "SnowStorm", "Twilight_Clear", "Mistlands_clear", "Ashlands_ashrain", "Crypt", "SunkenCrypt", "Cave", "InfectedMine" })
                m_environments.Add(new EnvSetup { m_name = n, m_default = n == "Clear" });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        m_smoothDayFraction = m_debugTimeOfDay ? m_debugTime : (float)(time % m_dayLengthSec / m_dayLengthSec);
        EnvSetup env = !string.IsNullOrEmpty(m_forceEnv) ? GetEnv(m_forceEnv) : (!string.IsNullOrEmpty(m_debugEnv) ? GetEnv(m_debugEnv) : null);
        // The game picks an environment from the biome's weather list on a timed roll, but here
        // only the forced, debug or default environment is chosen.
        if (env == null) env = m_environments.Find(e => e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env != m_currentEnv) SetEnv(env);
    }

    private void SetEnv(EnvSetup env)
    {
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, false);
        m_currentEnv = env;
        m_currentPSystems = env != null ? env.m_psystems : null;
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject go in psystems) if (go != null) go.SetActive(enabled);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public string GetCurrentEnvironmentName() => m_currentEnv != null ? m_currentEnv.m_name : "";
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public int GetCurrentDay() => (int)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) / m_dayLengthSec);
}

public class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName = "Stranger";
    private long m_playerID;
    private Vector3 m_logoutPoint;
    private bool m_haveLogoutPoint;
    private Vector3 m_deathPoint;
    private bool m_haveDeathPoint;
    private Vector3 m_homePoint = Vector3.zero;
    private Vector3 m_customSpawnPoint;
    private bool m_haveCustomSpawnPoint;

    /// <summary>One id per character: derived from the profile's name, so every run of that character has it (or the one given).</summary>
    public PlayerProfile(string filename = null, long playerID = 0L) { m_filename = filename ?? "player"; m_playerID = playerID != 0L ? playerID : 100000L + (m_filename.GetStableHashCode() & ((1 << 28) - 1)); }

    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public bool HaveLogoutPoint() => m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => m_logoutPoint;
    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; m_haveLogoutPoint = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.InInterior()) SetLogoutPoint(Player.m_localPlayer.transform.position);
    }

    public void SetDeathPoint(Vector3 point) { m_deathPoint = point; m_haveDeathPoint = true; }
    public Vector3 GetHomePoint() => m_homePoint;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; m_haveCustomSpawnPoint = true; }
    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;
    /// <summary>
    /// Only the id and the name reach the player here, while the game's version also loads the
    /// saved player data, such as inventory and skills.
    /// </summary>
    public void LoadPlayerData(Player player) => player.SetPlayerID(m_playerID, m_playerName);
    /// <summary>
    /// Nothing is written here, while the game saves the profile to its file, and
    /// SavePlayerProfile's blocking flag has no effect.
    /// </summary>
    public bool Save() => true;
}

/// <summary>The play session: each client's profile (the host's, and one per joined peer), spawning and respawning that client's player.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;
    public float m_worldLevelEnemyHPMultiplier = 1f;
    public GameObject m_playerPrefab;
    private static PlayerProfile m_profile = new PlayerProfile();
    private static readonly Dictionary<long, PlayerProfile> s_peerProfiles = new Dictionary<long, PlayerProfile>();
    private bool m_shuttingDown;
    private readonly Dictionary<long, float> m_respawnWaits = new Dictionary<long, float>();   // client uid: seconds until its player respawns

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static void SetProfile(string name) { m_profile = new PlayerProfile(name); m_profile.SetName(name); }

    /// <summary>The acting client's profile: a joined peer's keeps its name and the id its player was given on joining.</summary>
    public PlayerProfile GetPlayerProfile()
    {
        ZNetPeer peer = ZNet.s_actingPeer;
        if (peer == null) return m_profile;
        if (!s_peerProfiles.TryGetValue(peer.m_uid, out PlayerProfile profile))
        {
            s_peerProfiles[peer.m_uid] = profile = new PlayerProfile(peer.m_playerName, 200000L + peer.m_uid);
            profile.SetName(peer.m_playerName);
        }
        return profile;
    }
    public void SavePlayerProfile(bool setLogoutPoint, bool blocking = false) { PlayerProfile profile = GetPlayerProfile(); if (setLogoutPoint) profile.SaveLogoutPoint(); profile.Save(); }
    public bool IsShuttingDown() => m_shuttingDown;
    public void Shutdown() { m_profile.SaveLogoutPoint(); m_shuttingDown = true; }
    /// <summary>
    /// Both scales are fixed at 1 in this stub, while the game scales damage by the number of
    /// players nearby.
    /// </summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f;
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;

    /// <summary>The acting client asks to respawn its own player after a delay (a later request replaces its earlier one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnWaits[ZNet.instance.GetUID()] = delay;
    }

    private void Update()
    {
        foreach (long uid in new List<long>(m_respawnWaits.Keys))
        {
            if ((m_respawnWaits[uid] -= Time.deltaTime) > 0f) continue;
            m_respawnWaits.Remove(uid);
            if (uid != ZNet.s_localUid && ZNet.instance.GetPeer(uid) == null) continue;   // that client has left
            ZNet.RunAs(uid, () =>
            {
                PlayerProfile profile = GetPlayerProfile();
                SpawnPlayer(profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint());
            });
        }
    }

    /// <summary>Spawns (or revives) the acting client's player at a point; a joined peer's new player becomes its character.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
            go.name = "Player";
            player = go.GetComponent<Player>();
            Player.m_localPlayer = player;
            GetPlayerProfile().LoadPlayerData(player);
            ZNetPeer peer = ZNet.s_actingPeer;
            player.m_hostName = peer != null ? peer.m_socket.GetHostName() : "local";
            if (peer != null) { peer.m_characterID = go.GetComponent<ZNetView>().GetZDO().m_uid; peer.m_refPos = spawnPoint; }
        }
        else
        {
            player.TeleportTo(spawnPoint, Quaternion.identity, false);
            player.GetSEMan().RemoveAllStatusEffects();
            player.GetComponent<ZNetView>().GetZDO().Set("health", player.GetMaxHealth());
        }
        player.OnSpawned(false);
        return player;
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }
}

public class Valkyrie : MonoBehaviour
{
    public float m_speed = 10f;
}
