using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>The duo gimmicks' outcomes that DuoTests and SealTests leave out.</summary>
    [Collection("world")]
    public class DuoRiftTests
    {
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
