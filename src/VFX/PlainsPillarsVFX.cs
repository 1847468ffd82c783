/*
 * Drives the visuals for a boss flame-pillar attack, with each run keyed by an integer seed. Event
 * routes numbered events to the stages: Begin builds a root with a warning circle and starts two
 * coroutines, and Grow adds lanes and arrow markers. Leg and End move the shared clock or mark the
 * fade-out, and type 84 replaces the rotation time. Per-seed State sits in the static Active
 * dictionary, and Routine reads it every frame to set the sector angle, fades and colors through
 * property blocks. Grow and Leg do nothing for a seed that Begin has not registered.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rift.Audio;
using Rift.Boss.Skills;
using Rift.Config;

namespace Rift.VFX {
/// Flame Pillars. The rotary bundle supplies the warning disc; the lanes
/// bundle supplies the flame lanes and arrow rings. Mesh fans and marker
/// spheres are the fallback when the assets are unavailable.
internal static class PlainsPillarsVFX {
/// <summary>
/// SurfaceOffset lifts the root slightly above the sampled ground point, and EndFadeSeconds is how
/// long the fade-out lasts after End.
/// </summary>
private const float SurfaceOffset=.12f,EndFadeSeconds=.5f;
private static readonly Color BlueColor=new Color(.25f,.55f,1,1),RedColor=new Color(1,.2f,.1f,1);
/// <summary>
/// Holds one State per seed. Entries leave through Remove, through Prune, or through End when the
/// root is already destroyed.
/// </summary>
private static readonly Dictionary<int,State> Active=new Dictionary<int,State>();
/// <summary>
/// ClockStart is backdated so that Time.time minus ClockStart gives elapsed time across charge,
/// grow and the rotation legs. EndAt stays zero until End runs.
/// </summary>
private sealed class State{
public GameObject Root;
public int Seed;
public float Dir=1f,ClockStart,Charge,Grow,Rotate,Hold,SweepDegrees,CircleRadius,LaneLength,ArrowRadius,EndAt;
public int Sectors;
public MeshRenderer[] CircleDiscs,LaneDiscs,ArrowDiscs;
public Transform CircleFan,LaneFan;
public MeshRenderer CircleEven,CircleOdd,LaneEven,LaneOdd;
public GameObject ArrowsObj;
public Transform[] ArrowMarkers;public MeshRenderer[] ArrowMarkerRenderers;
}

/// <summary>
/// Handles types 80 to 84 and ignores any other type. Only 80 returns an object. Type 84 changes
/// Rotate only for an active seed and only when f exceeds 0.1.
/// </summary>
internal static GameObject Event(Boss.BossPhaseController owner,int id,int type,Vector3 pos,float f){
 if(owner==null)return null;
 switch(type){case 80:return Begin(owner,id,pos,f);case 81:Grow(owner,id,pos,f);return null;case 82:Leg(id,f);return null;case 83:End(id);return null;case 84:{State s;if(Active.TryGetValue(id,out s)&&f>.1f)s.Rotate=f;return null;}default:return null;}
}

private static GameObject Begin(Boss.BossPhaseController owner,int seed,Vector3 pos,float chargeSeconds){
 // Prune drops entries whose roots are gone. Remove then destroys any earlier run with the same
 // seed, so a repeated Begin restarts it.
 Dictionary<string,object>p=owner.PhaseParams("flame_pillars");Prune();Remove(seed);
 // Radius is kept at 1 or more, and the arrow ring sits 1.5 beyond it, so the default 9 gives
 // 10.5.
 Vector3 at=PlainsRotaryVFX.SurfacePoint(pos);float radius=Mathf.Max(1f,(float)RiftJson.GetNum(p,"circleRadius",9));
 State st=new State{Seed=seed,ClockStart=Time.time,Charge=Mathf.Max(.1f,chargeSeconds),Grow=Mathf.Max(.1f,(float)RiftJson.GetNum(p,"growSeconds",.8)),Rotate=Mathf.Max(.5f,(float)RiftJson.GetNum(p,"rotateSeconds",6)),Hold=Mathf.Max(0,(float)RiftJson.GetNum(p,"holdSeconds",1)),SweepDegrees=(float)RiftJson.GetNum(p,"sweepDegrees",180),Sectors=FlamePillarsSkill.Sectors(p),CircleRadius=radius,LaneLength=Mathf.Max(1f,(float)RiftJson.GetNum(p,"laneLength",34)),ArrowRadius=radius+1.5f};
 st.Root=new GameObject("Rift_FlamePillars");st.Root.transform.position=at+Vector3.up*SurfaceOffset;
 GameObject pack=PlainsBundle.Get("Plains_RotaryCircle");Transform disc=null;
 // The bundle copy is kept only if it has a "Disc" child. Otherwise it is destroyed and the
 // generated fan is built below.
 if(pack!=null){GameObject inst=Object.Instantiate(pack,st.Root.transform);inst.transform.localPosition=Vector3.zero;disc=inst.transform.Find("Disc");if(disc==null)Object.Destroy(inst);else{disc.localScale=new Vector3(radius,1f,radius);st.CircleDiscs=disc.GetComponentsInChildren<MeshRenderer>(true);foreach(ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))ps.Play(true);}}
 if(disc==null)st.CircleFan=NewFan(st.Root.transform,"circle",st.Sectors,radius,out st.CircleEven,out st.CircleOdd);
 PlainsNovaVFX.Charge(owner,st.Root.transform,at,st.Charge,(float)RiftJson.GetNum(p,"chargeOrbHeight",7),"rift_pillars_warn");
 // Routine animates the visuals each frame, and DestroyAfter is a separate time limit on the same
 // root.
 Active[seed]=st;owner.StartCoroutine(Routine(st));owner.StartCoroutine(DestroyAfter(st,Time.time));return st.Root;
}

/// <summary>
/// The limit allows charge, grow, two rotations, hold and 8 spare seconds. With a 2 s charge and
/// the defaults that is 2 + 0.8 + 12 + 1 + 8 = 23.8 s. The loop exits early if the root is already
/// gone.
/// </summary>
private static IEnumerator DestroyAfter(State st,float start){
 while(st.Root!=null&&Time.time<start+st.Charge+st.Grow+2*st.Rotate+st.Hold+8)yield return null;
 if(st.Root!=null)Object.Destroy(st.Root);
}

private static void Grow(Boss.BossPhaseController owner,int seed,Vector3 pos,float growSeconds){
 State st;if(!Active.TryGetValue(seed,out st)||st.Root==null)return;
 // Backdating by Charge puts elapsed time at the start of the grow stage whenever this event
 // arrives. A growSeconds of 0.05 or less keeps the configured value.
 st.ClockStart=Time.time-st.Charge;if(growSeconds>.05f)st.Grow=growSeconds;SwampAudio.PlaySpikeBurst(pos);
 GameObject pack=PlainsBundle.Get("Plains_FlameLanes");Transform lanes=null,arrows=null;
 // Both "Lanes" and "Arrows" children are required. The arrows stay hidden until Leg shows them.
 if(pack!=null){GameObject inst=Object.Instantiate(pack,st.Root.transform);inst.transform.localPosition=Vector3.zero;lanes=inst.transform.Find("Lanes");arrows=inst.transform.Find("Arrows");if(lanes==null||arrows==null){Object.Destroy(inst);arrows=null;lanes=null;}else{lanes.localScale=new Vector3(st.LaneLength,1f,st.LaneLength);arrows.localScale=new Vector3(st.ArrowRadius,1f,st.ArrowRadius);st.LaneDiscs=lanes.GetComponentsInChildren<MeshRenderer>(true);st.ArrowDiscs=arrows.GetComponentsInChildren<MeshRenderer>(true);st.ArrowsObj=arrows.gameObject;st.ArrowsObj.SetActive(false);foreach(ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))ps.Play(true);}}
 // The fallback lane fan is built at unit radius, because Routine rescales it by LaneLength times
 // growFade.
 if(lanes==null){st.LaneFan=NewFan(st.Root.transform,"lanes",st.Sectors,1,out st.LaneEven,out st.LaneOdd);BuildFallbackArrows(st);}
}

/// <summary>
/// A non-negative f sets direction +1 and moves elapsed time to the first rotation leg. A negative
/// f sets -1 and moves it one Rotate later. With Charge 2, Grow 0.8 and Rotate 6, that gives 2.8 s
/// and 8.8 s.
/// </summary>
private static void Leg(int seed,float f){State st;if(!Active.TryGetValue(seed,out st)||st.Root==null)return;st.Dir=f>=0?1:-1;st.ClockStart=Time.time-(st.Charge+st.Grow+(st.Dir>0?0:st.Rotate));if(st.ArrowsObj!=null)st.ArrowsObj.SetActive(true);}
/// <summary>
/// Marks the start of the fade, and Routine performs the removal. If the root is already gone, the
/// entry is only forgotten.
/// </summary>
private static void End(int seed){State st;if(!Active.TryGetValue(seed,out st))return;if(st.Root==null){Active.Remove(seed);return;}st.EndAt=Time.time;if(st.ArrowsObj!=null)st.ArrowsObj.SetActive(false);}
private static void Remove(int seed){State st;if(!Active.TryGetValue(seed,out st))return;Active.Remove(seed);if(st.Root!=null)Object.Destroy(st.Root);}
/// <summary>
/// Keys are collected first, because removing entries while enumerating a Dictionary throws.
/// </summary>
private static void Prune(){List<int> dead=null;foreach(KeyValuePair<int,State> kv in Active)if(kv.Value.Root==null){if(dead==null)dead=new List<int>();dead.Add(kv.Key);}if(dead!=null)foreach(int k in dead)Active.Remove(k);}

private static IEnumerator Routine(State st){
 MaterialPropertyBlock circle=new MaterialPropertyBlock(),lanesBlock=new MaterialPropertyBlock(),arrows=new MaterialPropertyBlock(),fans=new MaterialPropertyBlock();
 // removeFade falls from 1 to 0 over EndFadeSeconds. When t reaches 1, Remove destroys the root
 // and drops the entry, which ends this coroutine.
 while(st.Root!=null){float removeFade=1;if(st.EndAt>0){float t=(Time.time-st.EndAt)/EndFadeSeconds;if(t>=1){Remove(st.Seed);yield break;}removeFade=1-t;}
  // a is the sector start angle in radians, since the fan code converts it with Rad2Deg.
  float t1=Time.time-st.ClockStart,a=FlamePillarsSkill.SectorStart(st.Seed,t1,st.Charge,st.Grow,st.Rotate,st.SweepDegrees);
  // chargeFade ramps from 0 to 1 over Charge, and growFade does the same over Grow after Charge.
  // pulse swings between 0 and 1 about every 1.57 s.
  float chargeFade=Mathf.Clamp01(t1/st.Charge),growFade=Mathf.Clamp01((t1-st.Charge)/st.Grow)*removeFade,pulse=.5f+.5f*Mathf.Sin(t1*4);
  if(st.CircleDiscs!=null){SetSector(circle,a,st.Sectors,chargeFade*removeFade,st.CircleRadius);foreach(MeshRenderer r in st.CircleDiscs)if(r!=null)r.SetPropertyBlock(circle);}
  else if(st.CircleFan!=null){st.CircleFan.rotation=Quaternion.Euler(0,-a*Mathf.Rad2Deg,0);float alpha=Mathf.Lerp(.15f,.45f,chargeFade)*removeFade;SetFanColors(fans,st.CircleEven,st.CircleOdd,alpha,alpha);}
  if(st.LaneDiscs!=null){SetSector(lanesBlock,a,st.Sectors,pulse,st.LaneLength);lanesBlock.SetFloat("_Grow",growFade);foreach(MeshRenderer r in st.LaneDiscs)if(r!=null)r.SetPropertyBlock(lanesBlock);}
  else if(st.LaneFan!=null){float draw=Mathf.Max(.01f,st.LaneLength*growFade);st.LaneFan.localScale=new Vector3(draw,1,draw);st.LaneFan.rotation=Quaternion.Euler(0,-a*Mathf.Rad2Deg,0);SetFanColors(fans,st.LaneEven,st.LaneOdd,.08f*removeFade,(.35f+.15f*pulse)*removeFade);}
  if(st.ArrowDiscs!=null){arrows.SetFloat("_Dir",st.Dir);foreach(MeshRenderer r in st.ArrowDiscs)if(r!=null)r.SetPropertyBlock(arrows);}
  else if(st.ArrowMarkers!=null)for(int i=0;i<st.ArrowMarkers.Length;i++){float angle=st.Dir*1.5f*t1+i*Mathf.PI*2/st.ArrowMarkers.Length;st.ArrowMarkers[i].localPosition=new Vector3(Mathf.Cos(angle),.3f,Mathf.Sin(angle))*st.ArrowRadius;fans.Clear();fans.SetColor("_Color",st.Dir>0?BlueColor:RedColor);st.ArrowMarkerRenderers[i].SetPropertyBlock(fans);}
  yield return null;
 }
}

/// <summary>
/// The angle is wrapped into 0 to 2π, so 7 rad becomes about 0.717.
/// </summary>
private static void SetSector(MaterialPropertyBlock block,float angle,int sectors,float pulse,float maxRadius){block.SetFloat("_Angle",Mathf.Repeat(angle,Mathf.PI*2));block.SetFloat("_Sectors",sectors);block.SetFloat("_Phase",0);block.SetFloat("_Pulse",pulse);block.SetFloat("_MaxRadius",maxRadius);}
/// <summary>
/// Parities 0 and 1 give two complementary meshes, so the even and odd sectors can carry different
/// colors.
/// </summary>
private static Transform NewFan(Transform parent,string name,int sectors,float radius,out MeshRenderer even,out MeshRenderer odd){GameObject go=new GameObject(name);go.transform.SetParent(parent,false);go.transform.localScale=new Vector3(radius,1,radius);even=NewFanRenderer(go.transform,"even",sectors,0);odd=NewFanRenderer(go.transform,"odd",sectors,1);return go.transform;}
private static MeshRenderer NewFanRenderer(Transform parent,string name,int sectors,int parity){GameObject go=new GameObject(name);go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=PlainsRotaryVFX.FanMesh(sectors,parity);MeshRenderer mr=go.AddComponent<MeshRenderer>();mr.sharedMaterial=PlainsVFX.LineMat();return mr;}
private static void SetFanColors(MaterialPropertyBlock block,MeshRenderer blue,MeshRenderer red,float blueAlpha,float redAlpha){Paint(block,blue,BlueColor,blueAlpha);Paint(block,red,RedColor,redAlpha);}
/// <summary>
/// Clearing first leaves only the color in the block, which is shared between renderers.
/// </summary>
private static void Paint(MaterialPropertyBlock block,MeshRenderer r,Color c,float alpha){if(r==null)return;block.Clear();block.SetColor("_Color",new Color(c.r,c.g,c.b,alpha));r.SetPropertyBlock(block);}

private static void BuildFallbackArrows(State st){
 // Three sphere markers are parented under one ring object, which stays hidden until Leg activates
 // it.
 GameObject ring=new GameObject("arrows");ring.transform.SetParent(st.Root.transform,false);st.ArrowMarkers=new Transform[3];st.ArrowMarkerRenderers=new MeshRenderer[3];
 for(int i=0;i<3;i++){GameObject marker=new GameObject("marker");marker.transform.SetParent(ring.transform,false);marker.transform.localScale=Vector3.one*.9f;marker.AddComponent<MeshFilter>().sharedMesh=PlainsVFX.PrimMesh(PrimitiveType.Sphere);st.ArrowMarkerRenderers[i]=marker.AddComponent<MeshRenderer>();st.ArrowMarkerRenderers[i].sharedMaterial=PlainsVFX.LineMat();st.ArrowMarkers[i]=marker.transform;}
 st.ArrowsObj=ring;ring.SetActive(false);
}
}
}
