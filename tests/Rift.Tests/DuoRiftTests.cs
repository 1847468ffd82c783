using System;
using System.IO;
using System.Linq;
using System.Text;
using Rift.Util;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>Duo rifts made by a party through the skill-tree plug-in (host runs with --mods), and the duo gimmicks'
    /// outcomes that DuoTests and SealTests leave out.</summary>
    [Collection("world")]
    public class DuoRiftTests
    {
        private const string Fight = "hit Greyling 1000\nhit Greyling 1000\nhit Neck 1000\nhit Neck 1000\nwait 1\n";

        private static string Repeat(string lines, int n) => string.Concat(Enumerable.Repeat(lines, n));

        /// <summary>Host lines that take a started meadows run at x through its floors and kill the boss.</summary>
        private static string ClearMeadows(int x)
        {
            string press = $"goto {x} 1002 3\nkey LeftShift+F\n";
            return Repeat(Fight, 22) + press + press + Repeat(Fight, 28) + press + press + Repeat(Fight, 5) + press +
                "wait 3\nhit Rift_Eikthyr 100000\nwait 2\nhit Rift_Eikthyr 100000\nwait 8\n";
        }

        private static string Text(string key) => RiftLocalization.Get(key).Split('{')[0];

        [Fact]
        public void SoloAndDuoClearsGoThroughTheSkillTreePlugIn()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rift-duo-" + Guid.NewGuid().ToString("N"));
            string tiers = Directory.CreateDirectory(Path.Combine(dir, "Rift", "tiers")).FullName;
            // The duo card coin carries a health bonus.
            using (var r = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("Rift.config.tiers.01_meadows.json")))
                File.WriteAllText(Path.Combine(tiers, "01_meadows.json"), r.ReadToEnd().Replace("\"duoSkillPoints\": 2", "\"duoSkillPoints\": 2, \"duoCardHp\": 5"));
            var input = new StringBuilder("cst_job Archer\njoin Mate\n");
            // Duo: the key wants a party; the builder cannot start alone; partners too close, then apart.
            input.Append("goto 22000 0 0\nas Mate goto 22002 0 0\nspawn offeraltar_eikthyr 22000 0 3\ngive Rift_Key_Meadows_2P\n")
                .Append("use Rift_Key_Meadows_2P\nparty Mate\nuse Rift_Key_Meadows_2P\nwait 1\ngoto 22000 2 3\nwait 3\n")
                .Append("goto 22000 1002 3\nkey LeftShift+F\nas Mate goto 22000 2 3\nwait 3\n")
                .Append("as Mate goto 22001 1002 3\nwait 11\nas Mate goto 22015 1002 3\nwait 11\n")
                // The run, with the partner away when the boss falls; back through the gateway; the coins.
                .Append("goto 22000 1002 3\nkey LeftShift+F\nas Mate goto 22005 0 0\n").Append(ClearMeadows(22000))
                .Append("as Mate goto 22000 2 3\nwait 35\ngoto 21998.5 1002 3\ninteract\ngoto 22001.5 1002 3\ninteract\nwait 3\nlook\n");
            // Solo, once the partner has gone: key, gateway, run, boss; the coin, at the centre where the bed stands, is picked up and the return follows.
            input.Append("leave Mate\ngoto 21000 0 0\nspawn offeraltar_eikthyr 21000 0 3\ngive Rift_Key_Meadows_1P\nuse Rift_Key_Meadows_1P\nwait 1\n")
                .Append("goto 21000 2 3\nwait 5\ngoto 21000 1002 3\nkey LeftShift+F\n").Append(ClearMeadows(21000)).Append("interact\nwait 40\nlook\n");
            string output = IntegrationTests.RunHost("--mods", dir, input.ToString());

            string[] row = File.ReadAllLines(Path.Combine(dir, "Rift", "progress.txt")).Single().Split('|');
            Assert.Equal(("meadows", "1", "1", "1", "Archer"), (row[2], row[3], row[4], row[10], row[13]));
            Assert.True(float.Parse(row[6], System.Globalization.CultureInfo.InvariantCulture) > 50f, string.Join("|", row));
            Assert.StartsWith("Player|Archer|", File.ReadAllText(Path.Combine(dir, "Rift", "records_meadows_solo.txt")));

            string duo = output.Substring(0, output.IndexOf("Mate left", StringComparison.Ordinal));
            int refused = duo.IndexOf(Text("rift_key_need_partner"), StringComparison.Ordinal);
            Assert.True(refused >= 0 && refused < duo.IndexOf("party: Player, Mate", StringComparison.Ordinal), duo);
            Assert.Contains("Rift Gateway opened.", duo);
            Assert.Contains("[시작거부] 사유=2인 개설인데 입장 기록 2명 미만", duo);
            Assert.Contains("isOwner=False isPartner=True", duo);
            Assert.Contains("[worldtext] Stun in 1", duo);
            Assert.Contains(Text("rift_friendship_stun"), duo);
            // One stun while close, none once apart (until the partner steps out of the arena for the run).
            string beforeRun = duo.Substring(0, duo.IndexOf("경계 이탈 감지: 플레이어=Mate", StringComparison.Ordinal));
            Assert.Single(beforeRun.Split('\n'), l => l.Contains("멀리한 우정 스턴: 피해 3.8"));

            Assert.Contains(RiftReturnTexts.Get("rift_return_clear_hold").Split('(')[0], duo);
            Assert.Contains("최종 클리어 확정 — 파티원 복귀/이탈 확인", duo);
            Assert.StartsWith("Mate + Player|", File.ReadAllText(Path.Combine(dir, "Rift", "records_meadows_duo.txt")));
            Assert.Equal(("1", "2", "5"), (row[21], row[20], row[28]));
            string coins = duo.Substring(duo.IndexOf(Text("rift_return_coin_hint"), StringComparison.Ordinal));
            Assert.Equal(2, coins.Split('\n').Count(l => l.Contains("+2 skill points")));
            Assert.Contains("진입 전 위치로 자동 귀환", coins);
            // Back on the ground by the altar (the partner still stands in the arena, 1000 m up).
            Assert.Matches(@"\[host\] Player at \(22000\.00, \d\.\d\d, 3\.00\)", coins);

            Assert.Contains("[host] hit Rift_Eikthyr(Clone): health 0 (dead)", output);
            string solo = output.Substring(output.LastIndexOf("[host] interact", StringComparison.Ordinal));
            Assert.StartsWith("[host] interact CST_RewardCoin: True", solo);
            Assert.Contains("진입 전 위치로 자동 귀환", solo);
            Assert.Matches(@"\[host\] Player at \(21000\.00, \d\.\d\d, 3\.00\)", solo);
        }

        [Fact]
        public void RoleSwapAlternatesAndTheRunOutlivesItsBuilder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rift-role-" + Guid.NewGuid().ToString("N"));
            string tiers = Directory.CreateDirectory(Path.Combine(dir, "Rift", "tiers")).FullName;
            // A red block costs 4 % of health instead of 10 %, so the player outlives the blocks below.
            using (var r = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("Rift.config.tiers.02_blackforest.json")))
                File.WriteAllText(Path.Combine(tiers, "02_blackforest.json"), r.ReadToEnd().Replace("\"roleSwap\": {", "\"roleSwap\": { \"penaltyPercent\": 4,"));
            // The partner stands where the gateway opens, so it walks in and builds the arena.
            var input = new StringBuilder("join Mate\nparty Mate\ngoto 23000 0 0\nas Mate goto 23000 2 3\nspawn offeraltar_gdking 23000 0 3\n")
                .Append("give Rift_Key_Blackforest_2P\nuse Rift_Key_Blackforest_2P\nwait 3\ngoto 23000 2 3\nwait 3\n")
                .Append("goto 22988 1002 3\nas Mate goto 23012 1002 3\nspawn Rift_GDKing 22988 1002 100\nwait 1\n")
                .Append(Repeat("look\nhit Rift_GDKing 1\nlook\nwait 3\n", 7))
                // Back from a death, both partners more than 100 m from the boss (out of its ground bursts), I hold my shield up
                // against a greydwarf's hits.
                .Append("hurt 1000\nas Mate goto 23012 1002 -3\nwait 11\ngoto 22988 1002 -2\ngive ShieldWood\nriftitem ShieldWood\n")
                .Append("spawn Greydwarf 22988 1002 -0.5\n").Append(Repeat("look\nkey Mouse1 2.4\n", 10)).Append("look\nhit Greydwarf 1000\n")
                .Append("hit Rift_GDKing 1000000\nhit Rift_GDKing 1000000\nwait 3\n")
                .Append("goto 23000 1002 3\nkey LeftShift+F\n").Append(Repeat("hit Greydwarf 1000\nwait 1\n", 3))
                .Append("leave Mate\n").Append(Repeat("hit Greydwarf 1000\nwait 1\n", 30));
            string output = IntegrationTests.RunHost("--mods", dir, input.ToString());

            Assert.Contains("아레나 생성 시작: 플레이어=", output);
            Assert.Contains(RiftLocalization.Get("rift_role_swapped"), output);
            // My own health just before and just after each of my hits on the boss (the boss's own
            // skills may hurt me between hits): a blue hit costs, a red one does not.
            string role = "";
            float before = -1f;
            bool hit = false;
            int blue = 0, red = 0;
            foreach (string l in output.Split('\n').Where(l => !l.StartsWith("[msg Mate]")))
            {
                if (l.Contains(RiftLocalization.Get("rift_role_blue"))) role = "blue";
                else if (l.Contains(RiftLocalization.Get("rift_role_red"))) role = "red";
                else if (l.StartsWith("[host] hit Rift_GDKing")) hit = before > 0f;
                else if (l.StartsWith("[host] Player at (22988.00"))
                {
                    float health = float.Parse(l.Substring(l.LastIndexOf(' ') + 1), System.Globalization.CultureInfo.InvariantCulture);
                    if (health <= 0f) break;
                    if (hit && role == "blue") { Assert.True(health < before, output); blue++; }
                    else if (hit) { Assert.Equal(before, health); red++; }
                    before = hit ? -1f : health;
                    hit = false;
                }
            }
            Assert.True(blue > 0 && red > 0, $"blue {blue} red {red}");

            // My health over each stretch of holding the block (a greydwarf hit lands in each): a blue block heals, a red one costs.
            float last = -1f;
            int healed = 0, paid = 0;
            foreach (string l in output.Substring(output.IndexOf("[host] hurt Player", StringComparison.Ordinal)).Split('\n').Where(l => !l.StartsWith("[msg Mate]")))
            {
                if (l.Contains(RiftLocalization.Get("rift_role_blue"))) (role, last) = ("blue", -1f);
                else if (l.Contains(RiftLocalization.Get("rift_role_red"))) (role, last) = ("red", -1f);
                else if (l.StartsWith("[host] Player at (22988.00, 1002.00, -2.00)"))
                {
                    float health = float.Parse(l.Substring(l.LastIndexOf(' ') + 1), System.Globalization.CultureInfo.InvariantCulture);
                    if (last > 0f && role == "blue") { Assert.True(health >= last, output); healed += health > last ? 1 : 0; }
                    else if (last > 0f) { Assert.True(health < last, output); paid++; }
                    last = health;
                }
            }
            Assert.True(healed > 0 && paid > 0, $"healed {healed} paid {paid}");

            string after = output.Substring(output.IndexOf("Mate left", StringComparison.Ordinal));
            int takeover = after.IndexOf("빌더 인수 시작", StringComparison.Ordinal);
            Assert.True(takeover > 0, after);
            Assert.Contains("인수자=Player", after);
            Assert.Contains("웨이브 스폰: Greydwarf", after.Substring(takeover));
        }

        [Fact]
        public void AJoinedPlayerWhoDiesRespawnsOnItsOwnClient()
        {
            World w = World.Get();
            if (!Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Mate")) w.Run("join Mate");
            Player mate = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Mate");
            Vector3 mine = Player.m_localPlayer.transform.position;
            Assert.Contains("[msg Mate] You died", w.Run("as Mate hurt 100000000"));
            Assert.True(mate.IsDead());
            w.Run("wait 11");
            Assert.False(mate.IsDead());
            Assert.Equal(mate.GetMaxHealth(), mate.GetHealth());
            // The host's own player stays where it was.
            Assert.Equal(mine, Player.m_localPlayer.transform.position);
        }

        [Fact]
        public void ChainedBondSnapsWhenThePartnersStandTooFarApart()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMountain", "Rift_Dragon", 131000, duo: true);
            string log = f.Wait(60f, () =>
            {
                f.Boss.transform.position = f.Center + new Vector3(0f, 0f, 8f);
                f.Me.transform.position = f.Center + new Vector3(-12f, 0f, 0f);
                f.Mate.transform.position = f.Center + new Vector3(12f, 0f, 0f);
            });
            f.End();
            Assert.Contains("묶인 사슬 시작", log);
            Assert.Contains("묶인 사슬 실패 - 사슬 끊김", log);
        }

        [Fact]
        public void EmberRelayCarriedToEachOthersTotemSucceeds()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaPlains", "Rift_GoblinKing", 132000, duo: true);
            // The pair is ordered by player id; the carrier has to stand on the other one's totem.
            Player[] pair = new[] { f.Me, f.Mate }.OrderBy(p => p.GetPlayerID()).ToArray();
            string log = f.Wait(60f, () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    GameObject totem = GameObject.Find("Rift_EmberTotem" + (1 - i));
                    if (totem != null) pair[i].transform.position = totem.transform.position;
                }
            });
            f.End();
            Assert.Contains("불씨 릴레이 시작", log);
            Assert.Contains("불씨 릴레이 성공", log);
            Assert.DoesNotContain("불씨 릴레이 실패", log);
        }

        [Fact]
        public void TwinSealsLeftAloneExplode()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 133000, duo: true);
            string log = f.Wait(45f);
            f.End();
            Assert.Contains("쌍둥이 봉인 시작", log);
            Assert.Contains("쌍둥이 봉인 실패", log);
        }
    }
}
