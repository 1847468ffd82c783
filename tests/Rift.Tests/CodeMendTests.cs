using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class CodeMendTests
    {
        [Fact]
        public void MistCycleRunsTheWispVeilLightsThenItsCloud()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 130000);
            bool lit = false, clouded = false;
            string log = f.Wait(40f, () =>
            {
                // Stand under a witch light while one burns.
                GameObject light = EngineLoop.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == "vfx_magicmissile_light(Clone)"
                    && Vector3.Distance(g.transform.position, f.Center) < 30f);
                if (light != null) f.Me.transform.position = new Vector3(light.transform.position.x, 0f, light.transform.position.z);
                lit |= f.Me.GetSEMan().HaveStatusEffect("rift_temp_witchlight");
                clouded |= f.Me.GetSEMan().HaveStatusEffect("rift_temp_wisp_cloud");
            });
            f.End();
            Assert.Equal("RiftWitchLight", ObjectDB.instance.GetStatusEffect("rift_temp_witchlight".GetStableHashCode())?.m_name);
            Assert.True(lit, log);
            Assert.True(clouded, log);
        }
    }
}
