using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class AshPunishTests
    {
        [Fact]
        public void FailPunishRingsKeepTheirWarningThroughAnActChangeClear()
        {
            World w = World.Get();
            w.Run("goto 136500 0 0", "spawn Rift_Fader 136500 0 12", "wait 1");
            BossPhaseController owner = AshArenaEntry.Boss("Rift_Fader", new Vector3(136500f, 0f, 12f));
            Character boss = owner.GetComponent<Character>();
            ZNetView nview = owner.GetComponent<ZNetView>();
            Player.m_localPlayer.SetMaxHealth(100000f); Player.m_localPlayer.SetHealth(100000f);
            var vfx = Traverse.Create(owner).Field("_activeWaveVfx").GetValue<List<GameObject>>();
            owner.StartCoroutine(AshChargeFailPunish.Run(owner, boss, nview, null, owner.PhaseParams("fader_charge_slash"),
                80f, 0d, "", boss.transform.position.y));
            w.Run("wait 1");
            List<GameObject> rings = vfx.Where(g => g != null).ToList();
            // What an admin pass sends to every peer when the fight moves to a new act.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_PassClear");
            w.Run("wait 0.2");
            int kept = rings.Count(g => g != null);
            ZNetScene.instance.Destroy(owner.gameObject);
            w.Run("goto 0 0 0", "wait 1");
            Assert.NotEqual(0, kept);
        }
    }
}
