using UnityEngine;
using Rift.Config;
namespace Rift.Boss.Skills {
    /// <summary>4페이즈 도입 대사와 발판이 줄어들 때의 조롱 이벤트.</summary>
    internal static class AshP4Talk {
        const string IntroKey="Rift_AshP4Intro", ShrinkKey="Rift_AshShrinkTaunt"; internal const int EvShrinkTaunt=186;
        internal const float IntroSeconds=5f;
        /// <summary>도입 대사 — 보스당 한 번(ZDO 플래그, 소유자만). 조롱 시각을 갱신한다.</summary>
        internal static bool Intro(ZNetView nview, Character boss) {
            var z=nview!=null&&nview.IsValid()&&nview.IsOwner()?nview.GetZDO():null;
            // The flag is set before the banner, so later calls on any peer return false.
            if(z==null||z.GetBool(IntroKey,false))return false; z.Set(IntroKey,true);
            // Stamping the taunt time makes shrink taunts wait the minimum gap after the intro.
            AshSkillCommon.Banner(nview,AshSkillCommon.BannerP4Intro,boss.transform.position); AshSkillCommon.LastTauntAt=Time.time; return true;
        }
        /// <summary>발판이 tauntStepMeters 만큼 줄어든 단계마다 한 번씩 조롱 — 직전 조롱과 tauntMinGapSeconds 이상 떨어져야 한다.</summary>
        internal static void Shrink(ZNetView nview, Character boss, System.Collections.Generic.Dictionary<string,object> p, float start, float min, float safe) {
            var z=nview!=null&&nview.IsValid()&&nview.IsOwner()?nview.GetZDO():null;
            // The count of taunts played lives on the ZDO, so each milestone plays once per boss.
            if(z==null)return; int seen=z.GetInt(ShrinkKey,0);
            if(seen>=AshP4Math.ShrinkMilestones(start,min,safe,(float)RiftJson.GetNum(p,"tauntStepMeters",8d)))return;
            // Too soon after the last taunt returns without using up the milestone, so it fires on
            // a later call.
            if(Time.time-AshSkillCommon.LastTauntAt<(float)RiftJson.GetNum(p,"tauntMinGapSeconds",8d))return;
            z.Set(ShrinkKey,seen+1); AshSkillCommon.LastTauntAt=Time.time;
            // Taunt text cycles through the list when there are more milestones than texts.
            AshSkillCommon.Evt(nview,seen%Rift.Util.RiftAshlandsP4Texts.ShrinkTaunts.Length,EvShrinkTaunt,boss.transform.position,0f);
        }
    }
}
