/*
 * One test locks a stunned player's controls, and another checks the notice shown on hitting a
 * shielded monster. MoveDir reads Player's private m_moveDir through Harmony's Traverse. This
 * shows whether input given to SetControls got past the stun.
 */
using System;
using System.Linq;
using HarmonyLib;
using Rift.Gimmick;
using Rift.Util;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class GimmickTests
    {
        private static Vector3 MoveDir(Player p) => Traverse.Create(p).Field("m_moveDir").GetValue<Vector3>();

        [Fact]
        public void StunLocksTheLocalPlayersControlsUntilItsLatestEnd()
        {
            World world = World.Get();
            Player me = Player.m_localPlayer;
            world.Run("goto -50000 0 0");
            // A 3 s stun is applied, and a 1 s stun follows at t=1. The later one alone would end
            // at t=2, but the lock lasts until t=3, the later end. So input is still blocked at
            // t=2.5 and passes at t=3.5.
            PlayerStun.Apply(me, 3f);
            world.Run("wait 1");
            PlayerStun.Apply(me, 1f);
            me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
            Assert.Equal(Vector3.zero, MoveDir(me));
            world.Run("wait 1.5");
            me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
            Assert.Equal(Vector3.zero, MoveDir(me));
            world.Run("wait 1");
            me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
            Assert.Equal(Vector3.forward, MoveDir(me));
            // Controls are put back to zero so the player does not keep moving forward afterwards.
            me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        }

        [Theory]
        [InlineData("Rift_GuardMult", -50500)]
        [InlineData("Rift_SealShield", -50600)]
        public void HittingAShieldedMonsterShowsItsNotice(string key, int x)
        {
            World world = World.Get();
            world.Run($"goto {x} 0 0", $"spawn Greyling {x} 0 3", "wait 9");
            // The Greyling nearest the spawn point is taken in case other Greylings exist in the
            // world.
            Character grey = Character.GetAllCharacters().Where(c => c.name.StartsWith("Greyling"))
                .OrderBy(c => Vector3.Distance(c.transform.position, new Vector3(x, 0, 3))).First();
            ZDO zdo = grey.GetComponent<ZNetView>().GetZDO();
            // Rift_GuardMult is set as the float 0.5. Rift_SealShield is set as an end time in
            // milliseconds, 60000 ms after the current network time.
            if (key == "Rift_GuardMult") zdo.Set(key, 0.5f);
            else zdo.Set(key, (long)(ZNet.instance.GetTimeSeconds() * 1000d + 60000d));
            string notice = key == "Rift_GuardMult" ? RiftSwampTexts.Get("rift_jar_shield_hit_notice") : RiftSealTexts.Get("rift_seal_shield_hit");
            string log = world.Run("hit Greyling 2");
            // The Greyling is destroyed before the assertion, so it is removed even when the
            // notice check fails.
            UnityEngine.Object.Destroy(grey.gameObject);
            Assert.Contains(notice, log);
        }
    }
}
