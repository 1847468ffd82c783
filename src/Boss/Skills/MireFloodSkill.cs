/*
 * Runs a boss flood attack as a coroutine. It reads timing, damage and platform settings from the
 * parameter dictionary, choosing the enraged or normal variant of each where one exists, and
 * places sets of stepping platforms. It then broadcasts warning, rise, recede and end events
 * through the network view. During the rise and hold window it polls live players every tenth of a
 * second and deals percent damage to anyone not standing on a tall enough step. A finally block
 * sends the end event and logs hit counts per player even if the coroutine stops early.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rift.Config;
namespace Rift.Boss.Skills;
internal static class MireFloodSkill
{
    internal const string Id = "mire_flood";

    internal static IEnumerator Run(BoneCycleCtx c, Dictionary<string, object> p)
    {
        bool enraged=c.Enraged; float warn=(float)RiftJson.GetNum(p,"floodWarnSeconds",4),rise=(float)RiftJson.GetNum(p,"riseSeconds",4),hold=(float)RiftJson.GetNum(p,"holdSeconds",6),recede=(float)RiftJson.GetNum(p,"recedeSeconds",3),delay=(float)RiftJson.GetNum(p,"damageDelayAfterRise",1);
        float level=(float)RiftJson.GetNum(p,enraged?"enrageFloodLevel":"floodLevel",enraged?1.6:0.7),safeH=(float)RiftJson.GetNum(p,enraged?"enrageSafeHeight":"safeHeight",enraged?2:1),interval=(float)RiftJson.GetNum(p,"tickInterval",.5); double pct=RiftJson.GetNum(p,enraged?"enrageTickPercent":"tickPercent",enraged?.045:.035);
        int stepsPerSet=Mathf.Max(1,RiftJson.GetInt(p,"steps",2)); float stepH=(float)RiftJson.GetNum(p,"stepHeight",1.2),stepR=(float)RiftJson.GetNum(p,"stepRadius",1.3);
        // The set count is the player count plus the extra, capped by the maximum. For example, 3
        // players with the defaults of 2 extra and a cap of 10 give 5 sets.
        int nPlayers=c.Players.Count; int sets=Mathf.Min(nPlayers+RiftJson.GetInt(p,"stepSetsExtra",2),RiftJson.GetInt(p,"stepSetsMax",10));
        var steps=PlaceSteps(c,p,sets,stepsPerSet,stepH,stepR);
        Plugin.Log.LogInfo(string.Format("[Rift] 독 늪 범람: n={0}, 계단 세트 {1}개(칸 {2}개), 광폭={3}, 수위 {4:0.##}m, 안전 높이 {5:0.##}m",nPlayers,sets,steps.Count,enraged,level,safeH));
        var v=c.NView; bool ended=false; var hits=new Dictionary<long,int>();
        try
        {
        float total=warn+rise+hold+recede+.5f;
        // The event key packs the set ordinal and the position within the set. With 2 steps per
        // set, the fourth step (i=3) becomes 1*10+1 = 11. The vector carries the radius, the top
        // height and the total effect duration.
        for(int i=0;i<steps.Count;i++) BoneCycleCommon.Evt(v,i/stepsPerSet*10+i%stepsPerSet,20,steps[i].Pos,new Vector3(steps[i].Radius,steps[i].Top,total));
        BoneCycleCommon.Evt(v,enraged?1:0,21,c.Center,new Vector3(warn,rise,hold));
        BoneCycleCommon.Taunt(c.Boss,"rift_taunt_p3_flood");
        yield return c.Wait(warn); if(!c.Alive) yield break;
        BoneCycleCommon.Evt(v,0,22,c.Center,new Vector3(level,rise,recede));
        yield return c.Wait(delay); if(!c.Alive) yield break;
        // The damage window starts after the delay and ends when the hold ends. With the defaults
        // that is 4+6-1 = 9 seconds. If the delay exceeds rise plus hold, the window is clamped to
        // zero.
        var last=new Dictionary<long,float>(); float holdEnd=Time.time+Mathf.Max(0,rise+hold-delay);
        while(Time.time<holdEnd && c.Alive)
        {
            yield return new WaitForSeconds(.1f);
            // The throttle is per player. A safe player's last-hit time is not updated, so the
            // player can be hit on the next poll after stepping off a platform. The player event
            // value is pct*200 rounded, so 0.035 gives 7.
            foreach(var pl in c.LivePlayers()){long uid=pl.GetPlayerID(); if(last.TryGetValue(uid,out float lt)&&Time.time-lt<interval) continue; if(OnSafe(steps,pl.transform.position,c.FloorY,safeH)) continue; last[uid]=Time.time; hits[uid]=hits.TryGetValue(uid,out int n)?n+1:1; BoneCycleCommon.HitFlat(c.Boss,v,pl,pct); BoneCycleCommon.PlayerEvt(v,uid,3,Mathf.Round((float)pct*200));}
        }
        if(!c.Alive) yield break;
        BoneCycleCommon.Evt(v,0,23,c.Center,new Vector3(recede,0,0));
        yield return c.Wait(recede); if(!c.Alive) yield break;
        // Setting ended only after the end event is sent stops Done from sending it a second time.
        BoneCycleCommon.Evt(v,0,24,c.Center,Vector3.zero); ended=true;
        yield return c.Wait(1.5f);
        last=null;
        }
        finally
        {
            Done();
        }
        // Done sends the end event only on early exit, and only while the view is still valid.
        void Done(){if(!ended&&v!=null&&v.IsValid())BoneCycleCommon.Evt(v,0,24,c.Center,Vector3.zero); var line=new List<string>(); foreach(var kv in hits)line.Add($"{kv.Key}:{kv.Value}회"); Plugin.Log.LogInfo("[Rift] 독 늪 범람 종료: 피해 틱 "+(line.Count>0?string.Join(", ",line):"없음"));}
    }

    private static bool OnSafe(List<Step> steps,Vector3 pos,float floorY,float safeHeight)
    {
        // A player counts as safe when within the step radius plus 0.25 horizontally, with their
        // height above the floor at least the step top minus 0.35, on a step whose top reaches the
        // safe height. With a step height of 1.2, tops are 1.2 and 2.4: both are safe at the
        // normal height of 1, but only the upper one is safe at the enraged height of 2.
        foreach(var s in steps) if(SwampSkillCommon.Horizontal(pos,s.Pos)<=s.Radius+.25f && pos.y-floorY>=s.Top-.35f && s.Top>=safeHeight) return true;
        return false;
    }

    private static List<Step> PlaceSteps(BoneCycleCtx c,Dictionary<string,object> p,int sets,int stepsPerSet,float stepHeight,float stepRadius)
    {
        float gap=(float)RiftJson.GetNum(p,"stepGap",2.8),near=(float)RiftJson.GetNum(p,"stepNearMin",3.5),far=(float)RiftJson.GetNum(p,"stepNearMax",6.5),minBoss=(float)RiftJson.GetNum(p,"stepMinFromBoss",5)+stepRadius,clear=(float)RiftJson.GetNum(p,"stepPlayerClear",1);
        // The limit keeps the whole step disc one unit inside the arena radius.
        float limit=c.Radius-stepRadius-1; var placed=new List<Vector3>(); var steps=new List<Step>();
        for(int s=0;s<sets;s++)
        {
            Vector3 start=c.Center,dir=Vector3.forward; bool ok=false;
            if(c.Players.Count>0)
            {
                // Sets are assigned to players round-robin.
                Player target=c.Players[s%c.Players.Count];
                // A placement near the target is accepted only if every step also passes the
                // distance check in Good.
                for(int rr=0;rr<3&&!ok;rr++) ok=IcePlatformSkill.TryPlaceNear(target,c.Center,limit,stepsPerSet,gap,stepRadius,clear,near,far,16,placed,out start,out dir) && Good(start,dir);
            }
            // Fallback placement tries up to 30 random origins and headings within the arena
            // radius minus 8, with a minimum spread of 1.
            for(int t=0;t<30&&!ok;t++)
            {
            var off=Random.insideUnitCircle*Mathf.Max(1,c.Radius-8); float a=Random.value*Mathf.PI*2; start=new Vector3(c.Center.x+off.x,c.Center.y,c.Center.z+off.y); dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)); ok=Good(start,dir)&&Free(c,start,dir,stepsPerSet,gap,stepRadius,limit,clear,placed);
            }
            // A set that fails every attempt is dropped, so the list can be shorter than sets
            // times stepsPerSet.
            if(!ok)continue;
            // The tops rise by one step height per index, forming a staircase along dir.
            for(int i=0;i<stepsPerSet;i++){Vector3 pos=start+dir*(i*gap);pos.y=c.FloorY;placed.Add(pos);steps.Add(new Step{Pos=pos,Radius=stepRadius,Top=stepHeight*(i+1)});}
        }
        return steps;

        bool Good(Vector3 origin,Vector3 direction)
        {
            // Every step in the set must lie at least minBoss (stepMinFromBoss plus the step
            // radius) horizontally from c.S.
            for(int i=0;i<stepsPerSet;i++) if(SwampSkillCommon.Horizontal(origin+direction*(i*gap),c.S)<minBoss) return false;
            return true;
        }
    }

    private static bool Free(BoneCycleCtx c,Vector3 start,Vector3 dir,int steps,float gap,float radius,float limit,float clear,List<Vector3> placed)
    {
        for(int i=0;i<steps;i++)
        {
            Vector3 pos=start+dir*(i*gap);
            if(SwampSkillCommon.Horizontal(pos,c.Center)>limit) return false;
            foreach(var pl in c.Players) if(SwampSkillCommon.Horizontal(pl.transform.position,pos)<radius+clear) return false;
            // Each new step must be at least two radii plus 1 from every step already placed.
            foreach(var other in placed) if(SwampSkillCommon.Horizontal(other,pos)<radius*2+1) return false;
        }
        return true;
    }

    private struct Step
    {
        internal Vector3 Pos;
        internal float Radius;
        internal float Top;
    }
}
