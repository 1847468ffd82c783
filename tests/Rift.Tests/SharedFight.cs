using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Rift.Tests
{
    /// <summary>One boss fight at its own spot: the tier's arena (the players are its members), the boss 8 m north of its centre.</summary>
    internal sealed class SharedFight
    {
        internal Character Boss;
        internal Player Me, Mate;
        internal GameObject Arena;
        internal Vector3 Center;
        internal string Log;
        internal readonly HashSet<string> Seen = new HashSet<string>();
        private World _w;

        internal static SharedFight Start(World w, string arena, string boss, int x, bool duo = false)
        {
            // A player left dead by an earlier test respawns at home mid-fight, which unloads everything here.
            for (int i = 0; i < 80 && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()); i++) w.Run("wait 0.5");
            var f = new SharedFight { _w = w, Me = Player.m_localPlayer, Center = new Vector3(x, 0f, 0f) };
            Toughen(f.Me);
            f.Log = w.Run($"goto {x} 0 -6", $"spawn {arena} {x} 0 0");
            f.Arena = EngineLoop.AllGameObjects().Last(g => g.name == arena + "(Clone)");
            ZDO z = f.Arena.GetComponent<ZNetView>().GetZDO();
            if (duo)
            {
                // One mate serves every duo fight, so the world keeps a single extra peer.
                if (!Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Mate")) w.Run("join Mate");
                f.Mate = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Mate");
                f.Mate.transform.position = new Vector3(x + 3f, 0f, -6f);
                Toughen(f.Mate);
                z.Set("Rift_Peers", f.Me.GetOwner() + "," + f.Mate.GetOwner());
                z.Set("Rift_MemberIds", f.Me.GetPlayerID() + "," + f.Mate.GetPlayerID());
            }
            else z.Set("Rift_Event", 1);
            f.Log += w.Run($"spawn {boss} {x} 0 8", "wait 2");
            f.Boss = Character.GetAllCharacters().Last(c => c.name.StartsWith(boss));
            return f;
        }

        private static void Toughen(Player p) { p.SetMaxHealth(100000f); p.SetHealth(100000f); }

        internal void SetHp(float fraction) => Boss.SetHealth(Boss.GetMaxHealth() * fraction);

        /// <summary>Runs the loop in half seconds (players healed first unless heal is false); Seen collects the effects the boss's RPC handlers returned meanwhile.</summary>
        internal string Wait(float seconds, System.Action eachStep = null, bool heal = true)
        {
            var sb = new System.Text.StringBuilder();
            var vfx = Traverse.Create(Boss.GetComponent<Rift.Boss.BossPhaseController>()).Field("_activeWaveVfx").GetValue<List<GameObject>>();
            for (float t = 0f; t < seconds; t += 0.5f)
            {
                eachStep?.Invoke();
                if (heal) foreach (Player p in new[] { Me, Mate }) if (p != null && !p.IsDead()) p.SetHealth(p.GetMaxHealth());
                sb.Append(_w.Run("wait 0.5"));
                foreach (GameObject g in vfx) if (g != null) Seen.Add(g.name);
            }
            return sb.ToString();
        }

        internal void End()
        {
            foreach (Character c in Character.GetAllCharacters().Where(c => !(c is Player) && Vector3.Distance(c.transform.position, Center) < 80f).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
            ZNetScene.instance.Destroy(Arena);
            if (Mate != null) Mate.transform.position = Center + new Vector3(0f, 0f, -500f);
            _w.Run("goto 0 0 0");
        }
    }
}
