// Stand-in for the skill-tree plug-in: captain level, party, jobs, reward coins and points, heal effect and skill silence.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using CaptainSkillTree.Jobs;
using CaptainSkillTree.MMO_System;
using CaptainSkillTree.Skills;
using UnityEngine;

namespace CaptainSkillTree
{
    [BepInPlugin("standin.captainskilltree", "CaptainSkillTree (stand-in)", "1.0.0")]
    public class CaptainSkillTreePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            CaptainLevelConfig.EnableCaptainLevel = Config.Bind("Captain Level", "EnableCaptainLevel", true, "Use the captain level.");
            CaptainLevelConfig.RateExp = Config.Bind("Captain Level", "RateExp", 1f, "Experience multiplier.");
            CaptainLevelSystem.Instance = new CaptainLevelSystem();
            new Terminal.ConsoleCommand("cst_job", "[job id] picks the local player's job", args => JobManager.Choose(Player.m_localPlayer, args.Length > 1 ? args[1] : ""));
            new Terminal.ConsoleCommand("cst_skill", "[name] uses a skill of the local player", args => SkillSilence.Use(Player.m_localPlayer, args.Length > 1 ? args[1] : ""));
        }
    }
}

namespace CaptainSkillTree.MMO_System
{
    public static class CaptainLevelConfig
    {
        public static ConfigEntry<bool> EnableCaptainLevel;
        public static ConfigEntry<float> RateExp;

        public static float RateExpValue => RateExp != null ? RateExp.Value : 1f;
    }

    public static class CaptainExpTable
    {
        /// <summary>Experience needed to go from level - 1 to level.</summary>
        public static long GetExpForLevel(int level) => 100L * level;
    }

    /// <summary>The local player's captain level and the experience gathered inside it.</summary>
    public class CaptainLevelSystem
    {
        public static CaptainLevelSystem Instance { get; internal set; }

        public int Level { get; private set; } = 1;
        public long CurrentExp { get; private set; }

        /// <summary>The level belongs to the local player, so it is ready once one exists.</summary>
        public bool IsInitialized => Player.m_localPlayer != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddExp(int exp)
        {
            if (exp <= 0 || !IsInitialized || CaptainLevelConfig.EnableCaptainLevel == null || !CaptainLevelConfig.EnableCaptainLevel.Value) return;
            CurrentExp += (long)(exp * CaptainLevelConfig.RateExpValue);
            while (CurrentExp >= CaptainExpTable.GetExpForLevel(Level + 1))
            {
                CurrentExp -= CaptainExpTable.GetExpForLevel(Level + 1);
                Level++;
            }
        }
    }
}

namespace CaptainSkillTree.Party
{
    /// <summary>Parties of peers (peer id -> player name). Each client sees the party it belongs to.</summary>
    public static class PartyManager
    {
        private static readonly List<Dictionary<long, string>> s_parties = new List<Dictionary<long, string>>();

        /// <summary>The current client's party, itself included, without members that are no longer connected; empty without a party.</summary>
        public static Dictionary<long, string> GetMembers()
        {
            var members = new Dictionary<long, string>();
            if (ZNet.instance == null) return members;
            long me = ZNet.instance.GetUID();
            Dictionary<long, string> party = s_parties.Find(p => p.ContainsKey(me));
            if (party == null) return members;
            foreach (KeyValuePair<long, string> m in party)
                if (m.Key == me || ZNet.instance.GetPeer(m.Key) != null || ZNet.instance.GetServerPeer()?.m_uid == m.Key) members[m.Key] = m.Value;
            return members;
        }

        /// <summary>Puts these peers in one party, taking them out of any other.</summary>
        public static void Form(Dictionary<long, string> members)
        {
            foreach (Dictionary<long, string> p in s_parties) foreach (long id in members.Keys) p.Remove(id);
            s_parties.RemoveAll(p => p.Count < 2);
            s_parties.Add(new Dictionary<long, string>(members));
        }
    }
}

namespace CaptainSkillTree.Jobs
{
    /// <summary>One job per player, picked from the job table.</summary>
    public static class JobManager
    {
        private static readonly Dictionary<string, string> s_table = new Dictionary<string, string>
        {
            { "Paladin", "Paladin" }, { "Tanker", "Tanker" }, { "Berserker", "Berserker" }, { "Rogue", "Rogue" }, { "Mage", "Mage" },
            { "Archer", "Archer" }, { "Producer", "Producer" }
        };
        private static readonly Dictionary<long, string> s_jobs = new Dictionary<long, string>();
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

        public static string GetJobId(Player player) => player != null && s_jobs.TryGetValue(player.GetPlayerID(), out string id) ? id : "";
        public static string GetJobName(Player player) => s_table.TryGetValue(GetJobId(player), out string name) ? name : "";

        public static Sprite GetJobIcon(string jobId)
        {
            if (jobId == null || !s_table.ContainsKey(jobId)) return null;
            if (!s_icons.TryGetValue(jobId, out Sprite icon))
            {
                icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                icon.name = "cst_job_" + jobId;
                s_icons[jobId] = icon;
            }
            return icon;
        }

        internal static void Choose(Player player, string jobId)
        {
            if (player == null) return;
            if (!s_table.ContainsKey(jobId))
            {
                player.Message(MessageHud.MessageType.Center, "Unknown job. Jobs: " + string.Join(", ", s_table.Keys));
                return;
            }
            s_jobs[player.GetPlayerID()] = jobId;
            player.Message(MessageHud.MessageType.Center, "Job: " + s_table[jobId]);
        }
    }
}

namespace CaptainSkillTree.Rewards
{
    /// <summary>Skill points per player, claims per player and reward, and reward coins lying in the world.</summary>
    public static class RewardCoins
    {
        internal const string CoinName = "CST_RewardCoin";
        private static readonly Dictionary<long, int> s_points = new Dictionary<long, int>();
        private static readonly Dictionary<long, HashSet<string>> s_claims = new Dictionary<long, HashSet<string>>();
        private static readonly Dictionary<long, Vector3> s_cardBonus = new Dictionary<long, Vector3>();

        public static bool HasClaimed(long playerId, string rewardId) => s_claims.TryGetValue(playerId, out var c) && c.Contains(rewardId);

        public static bool DropCoin(Vector3 position, string rewardId, long playerId, int points) => Drop(position, rewardId, playerId, points, false, 0f, 0f, 0f);

        public static bool DropCardCoin(Vector3 position, string rewardId, long playerId, int points, float hp, float stamina, float eitr)
            => Drop(position, rewardId, playerId, points, true, hp, stamina, eitr);

        /// <summary>A coin dropped for that player still lies in the world.</summary>
        public static bool IsPending(long playerId)
            => ZDOMan.instance != null && ZDOMan.instance.GetAllZDOsWithPrefab(CoinName).Exists(z => z.GetLong("cst_player") == playerId);

        public static bool AddPermanentPoints(long playerId, int points)
        {
            if (points <= 0) return false;
            s_points[playerId] = GetPoints(playerId) + points;
            return true;
        }

        private static int GetPoints(long playerId) => s_points.TryGetValue(playerId, out int p) ? p : 0;

        /// <summary>The card coins' hp / stamina / eitr bonus gathered by that player (x, y, z).</summary>
        private static Vector3 GetCardBonus(long playerId) => s_cardBonus.TryGetValue(playerId, out Vector3 b) ? b : Vector3.zero;

        private static bool Drop(Vector3 position, string rewardId, long playerId, int points, bool card, float hp, float stamina, float eitr)
        {
            if (ZDOMan.instance == null || string.IsNullOrEmpty(rewardId) || HasClaimed(playerId, rewardId)) return false;
            var go = new GameObject(CoinName);
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            zdo.Set("cst_player", playerId);
            zdo.Set("cst_reward", rewardId);
            zdo.Set("cst_points", points);
            zdo.Set("cst_card", card);
            zdo.Set("cst_bonus", new Vector3(hp, stamina, eitr));
            go.AddComponent<RewardCoin>();
            return true;
        }

        internal static void Claim(long playerId, string rewardId, int points, bool card, Vector3 bonus)
        {
            if (!s_claims.TryGetValue(playerId, out var c)) s_claims[playerId] = c = new HashSet<string>();
            c.Add(rewardId);
            AddPermanentPoints(playerId, points);
            if (card) s_cardBonus[playerId] = GetCardBonus(playerId) + bonus;
        }
    }

    /// <summary>A reward coin on the ground: only the player it was dropped for picks it up.</summary>
    public class RewardCoin : MonoBehaviour, Interactable
    {
        private ZNetView m_nview;
        private void Awake() { m_nview = GetComponent<ZNetView>(); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || m_nview == null || !m_nview.IsValid() || !(user is Player player)) return false;
            ZDO zdo = m_nview.GetZDO();
            if (player.GetPlayerID() != zdo.GetLong("cst_player"))
            {
                player.Message(MessageHud.MessageType.Center, "This coin belongs to someone else.");
                return false;
            }
            int points = zdo.GetInt("cst_points");
            RewardCoins.Claim(player.GetPlayerID(), zdo.GetString("cst_reward"), points, zdo.GetBool("cst_card"), zdo.GetVec3("cst_bonus", Vector3.zero));
            player.Message(MessageHud.MessageType.Center, "+" + points + " skill points");
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}

namespace CaptainSkillTree.Effects
{
    public static class HealEffect
    {
        /// <summary>Plays the heal effect on the player: a particle effect on it for two seconds.</summary>
        public static bool Play(Player player)
        {
            if (player == null) return false;
            var go = new GameObject("CST_HealEffect");
            go.transform.SetParent(player.transform, false);
            go.AddComponent<ParticleSystem>().Play();
            Object.Destroy(go, 2f);
            return true;
        }
    }
}

namespace CaptainSkillTree.Skills
{
    /// <summary>While silenced, the current client's player cannot use skills; the silence carries its message.</summary>
    public static class SkillSilence
    {
        private static readonly Dictionary<long, KeyValuePair<float, string>> s_silence = new Dictionary<long, KeyValuePair<float, string>>();

        private static long Client => ZNet.instance != null ? ZNet.instance.GetUID() : 0L;

        public static void Block(float until, string message) => s_silence[Client] = new KeyValuePair<float, string>(until, message);
        public static void Clear() => s_silence.Remove(Client);

        internal static void Use(Player player, string skill)
        {
            if (player == null) return;
            if (s_silence.TryGetValue(Client, out var s) && Time.time < s.Key)
            {
                player.Message(MessageHud.MessageType.Center, s.Value);
                return;
            }
            player.Message(MessageHud.MessageType.Center, "Skill used: " + skill);
        }
    }
}
