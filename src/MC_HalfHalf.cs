/*
 * Gives a unit a cold-to-hot meter clamped to -100..100, shows it with particles, frost cubes and
 * an overhead bar, and applies timed buffs and damage to foes nearby. Ensure adds one component
 * per DataHandler, stores it in a static dictionary and runs Build to create the effects, while
 * Tip pushes the meter 34 points per call. Update decays the meter toward zero and, every half
 * second, sets emission rates, picks a state and, when touch is set and owner is given, hits foes
 * within reach. The component removes itself once Time.time passes until or the unit dies or loses
 * its rig.
 */
using System.Collections.Generic;
using UnityEngine;
namespace GarneNo
{
    /// <summary>
    /// Half-cold, half-hot kit. The left hand and arm burn, the right hand breathes mist and the right arm
    /// grows frost shards. A meter swings between cold and hot; its extremes and a balanced state set timed
    /// buffs, and nearby foes are chilled on one side and burned on the other.
    /// </summary>
    public class MC_HalfHalf : MonoBehaviour
    {
        static readonly Dictionary<DataHandler,MC_HalfHalf> all=MC_BattleReset.Track(new Dictionary<DataHandler,MC_HalfHalf>());
        /// <summary>
        /// The m!=null test catches components Unity has already destroyed, whose entries can still
        /// be in the dictionary.
        /// </summary>
        public static MC_HalfHalf Of(DataHandler d){MC_HalfHalf m;return d!=null&&all.TryGetValue(d,out m)&&m!=null?m:null;}
        public static MC_HalfHalf Ensure(DataHandler d)
        {
            if(d==null||d.unit==null)return null;
            // Build needs data set first because it reads the limb transforms from it.
            var m=Of(d);if(m==null){m=d.unit.gameObject.AddComponent<MC_HalfHalf>();m.data=d;all[d]=m;m.Build();}
            return m;
        }

        internal float reduction=.2f,reach=1.6f;
        internal bool slows=true,touch=true;
        internal DataHandler data;
        internal MC_AbilityCtx owner;
        /// <summary>
        /// value is the meter, negative for cold and positive for hot.
        /// </summary>
        internal float until,value;
        /// <summary>
        /// lastIce and lastFire start at -99 so that the balanced state needs both a cold and a hot
        /// Tip within the last 25 seconds.
        /// </summary>
        float nextTick,nextEmit,lastIce=-99f,lastFire=-99f;
        ParticleSystem leftFlames,armFlames,rightMist;
        /// <summary>
        /// state is -1 for frostbite, 1 for overheat, 2 for balanced and 0 for none.
        /// </summary>
        bool cel;int state;
        readonly List<GameObject> shards=new List<GameObject>();

        /// <summary>Pushes the meter towards cold (negative sign) or hot (positive sign) and flashes the matching arm.</summary>
        public void Tip(int sign)
        {
            // Three cold tips from 0 give -34, then -68, then -100, because -102 is clamped.
            value=Mathf.Clamp(value+sign*34f,-100f,100f);
            if(sign<0)
            {
                lastIce=Time.time;
                var h=data.rightArm!=null?data.rightArm:data.rightHand;
                if(h!=null)MC_FxPlus.Glow(h.position,MC_Kits2.IceBlue,1f,.3f,true);
            }
            else
            {
                lastFire=Time.time;
                var h=data.leftArm!=null?data.leftArm:data.leftHand;
                if(h!=null)MC_FxPlus.Glow(h.position,MC_Kits2.FireOrange,1f,.3f,true);
            }
        }

        void Build()
        {
            cel=MC_FxStyle.IsCel(MC_FxStyle.Family.MyPain);
            // Each limb falls back to the other transform on the same side, so hand and arm can be
            // the same object.
            var lh=data.leftHand??data.leftArm;
            var la=data.leftArm??data.leftHand;
            var rh=data.rightHand??data.rightArm;
            var ra=data.rightArm??data.rightHand;
            // The cel look draws its own flipbooks in Update instead of attached particle systems.
            if(!cel)
            {
                if(lh!=null)leftFlames=MC_FxPlus.Flames(lh,MC_Kits2.FireOrange,99999,30f,.9f,.12f,.3f);
                // The la!=lh test keeps a second flame system off a transform that already has
                // one.
                if(la!=null&&la!=lh)armFlames=MC_FxPlus.Flames(la,new Color(1f,.55f,.15f),99999,14f,.7f,.1f,.22f);
                if(rh!=null)rightMist=MC_FxPlus.Puffs(rh,new Color(.88f,.96f,1f,.45f),99999,8f,.35f,-.4f);
            }
            var partMat=MC_SeriesLook.Model.Mat(new Color(.72f,.92f,1f));
            // ra is listed three times, so the arm gets three shards and the hand one; a null slot
            // adds none.
            foreach(var slot in new[]{ra,ra,rh,ra})
            {
                if(slot==null)continue;
                var go=GameObject.CreatePrimitive(PrimitiveType.Cube);Object.Destroy(go.GetComponent<Collider>());
                go.name="MC_K2Frost";go.transform.SetParent(slot,false);
                go.transform.localPosition=new Vector3(Random.Range(-.05f,.05f),Random.Range(-.1f,.1f),Random.Range(-.05f,.05f));
                // Shards start at zero scale, and Update sizes them on every frame.
                go.transform.localRotation=Quaternion.Euler(Random.Range(-50f,50f),Random.Range(0f,360f),Random.Range(-50f,50f));go.transform.localScale=Vector3.zero;
                var rr=go.GetComponent<MeshRenderer>();rr.sharedMaterial=partMat;rr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                shards.Add(go);
            }
        }

        void Update()
        {
            if(data==null||data.Dead||data.mainRig==null||Time.time>until){Destroy(this);return;}
            // At 7 points per second, a full -100 takes about 14.3 seconds to drain back to 0.
            value=Mathf.MoveTowards(value,0,7f*Time.deltaTime);
            float cold=Mathf.Clamp01(-value/100f),hot=Mathf.Clamp01(value/100f);
            for(int i=0;i<shards.Count;i++)
                if(shards[i]!=null){float s=.06f+cold*.1f+(i%2)*.02f;shards[i].transform.localScale=new Vector3(s*.6f,s*1.8f,s*.6f);}
            // Cel look: the hand flames and the ice mist are two-tone flipbooks, sized by the meter.
            if(cel&&Time.time>=nextEmit)
            {
                nextEmit=Time.time+.07f;
                var lh=data.leftHand??data.leftArm;
                var rh=data.rightHand??data.rightArm;
                if(lh!=null)MC_CelKit.Particles.Emit(1,MC_FxStyle.Ramp.Fire,lh.position,Vector3.up*(1.2f+hot*1.5f),.22f+hot*.25f,.4f,MC_Kits2.FireOrange);
                if(rh!=null)MC_CelKit.Particles.Emit(0,MC_FxStyle.Ramp.Ice,rh.position,Vector3.down*.3f+Random.insideUnitSphere*.3f,.2f+cold*.25f,.6f,MC_Kits2.IceBlue);
            }
            // Everything below runs at most once every half second.
            if(Time.time<nextTick)return;nextTick=Time.time+.5f;
            if(leftFlames!=null){var em=leftFlames.emission;em.rateOverTime=(25f+hot*70f)*MC_CombatHooks.Particles;}
            if(armFlames!=null){var em=armFlames.emission;em.rateOverTime=(8f+hot*40f)*MC_CombatHooks.Particles;}
            if(rightMist!=null){var em=rightMist.emission;em.rateOverTime=(6f+cold*20f)*MC_CombatHooks.Particles;}
            var buff=MC_TimedBuff.For(data);
            bool balanced=Time.time-lastIce<25f&&Time.time-lastFire<25f;
            int prev=state;
            // The checks run in order, so the extremes win over balance, and balance also needs
            // |value| under 40; with slows off, the extremes fall through to the balance check or
            // to state 0.
            if(slows&&value<=-75f){state=-1;buff?.Set("mc_halfhalf",.8f,-.15f,0,.6f);}
            else if(slows&&value>=75f){state=1;buff?.Set("mc_halfhalf",.85f,-.1f,0,.6f);MC_FxRework.Smoke(data.mainRig.position+Vector3.up*.5f,new Color(.95f,.95f,.97f,.5f),.4f,.6f,20f);}
            else if(balanced&&Mathf.Abs(value)<40f){state=2;buff?.Set("mc_halfhalf",1.12f,.12f,reduction,0.6f);}
            else state=0;
            // The floating word appears only when the state changes to a nonzero one, so staying
            // in a state or dropping back to 0 says nothing.
            if(state!=prev&&state!=0)
            {
                string word=state==2?"BALANCED":state<0?"FROSTBITE":"OVERHEAT";
                Color wc=state==2?Color.Lerp(MC_Kits2.IceBlue,MC_Kits2.FireOrange,.5f):state<0?MC_Kits2.IceBlue:MC_Kits2.FireOrange;
                MC_HeroFx.Say(data,word,wc,.7f,1f);
            }
            if(touch&&owner!=null)
            {
                // Crossing up with the flattened forward gives the unit's right side, so foes with
                // a non-negative dot on that side are chilled and take 4 to 12 damage as cold
                // rises, and foes on the left burn for 8 to 20 as heat rises.
                var pos=data.mainRig.position;var fwd=Vector3.Cross(Vector3.up,MC_UnitOps.Flat(data.mainRig.transform.forward));
                foreach(var f in MC_AnimeKit.Foes(owner,pos,reach))
                {
                    if(Vector3.Dot(f.mainRig.position-pos,fwd)>=0f){MC_TimedBuff.For(f)?.Set("mc_halfchill",.7f,-.2f,0,1f);MC_AnimeKit.Hurt(owner,f,4f+cold*8f,Vector3.zero,0f);}
                    else MC_AnimeKit.Burn(owner,f,8f+hot*12f,1.5f);
                }
            }
        }

        static GUIStyle label;
        void OnGUI()
        {
            // The bar draws only on repaint events, while the unit is alive, the meter setting and
            // overheads are on, and a battle is running.
            if(Event.current.type!=EventType.Repaint||!MC_PFx.Alive(data)||!MC_CombatHooks.On(MC_HeroSettings.Meters,true)||!MC_CombatHooks.OverheadShown||!MC_Battle.InBattleNow())return;
            var cam=MC_CombatHud.Cam();if(cam==null)return;
            // A point behind the camera or more than 60 units in front hides the bar.
            var sp=cam.WorldToScreenPoint(data.mainRig.position+Vector3.up*2.6f);if(sp.z<=0||sp.z>60f)return;
            // Sizes scale from a 1080-pixel-tall screen.
            float s=Screen.height/1080f;
            if(label==null)label=new GUIStyle{fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};
            label.fontSize=Mathf.RoundToInt(11*s);
            // GUI space counts y from the top, so the screen y is flipped.
            float w=80*s,h=5*s,x=sp.x-w*.5f,y=Screen.height-sp.y;
            var prevCol=GUI.color;var tex=Texture2D.whiteTexture;
            GUI.color=new Color(0,0,0,.55f);GUI.DrawTexture(new Rect(x-1,y-1,w+2,h+2),tex);
            float half=w*.5f;
            // The fill grows out from the centre: value -50 at s=1 gives half=40 and f=20, a rect
            // from x+20 that is 20 wide.
            if(value<0){float f=-value/100f*half;GUI.color=MC_Kits2.IceBlue;GUI.DrawTexture(new Rect(x+half-f,y,f,h),tex);}
            else if(value>0){GUI.color=MC_Kits2.FireOrange;GUI.DrawTexture(new Rect(x+half,y,value/100f*half,h),tex);}
            GUI.color=Color.white;GUI.DrawTexture(new Rect(x+half-1,y-2,2,h+4),tex);
            string word=state==2?"BALANCED":state<0?"FROSTBITE":state>0?"OVERHEAT":"HALF-COLD HALF-HOT";
            GUI.color=state==2?new Color(.9f,.85f,1f):state<0?MC_Kits2.IceBlue:state>0?MC_Kits2.FireOrange:new Color(1,1,1,.8f);
            GUI.Label(new Rect(x-20*s,y-14*s,w+40*s,12*s),word,label);
            GUI.color=prevCol;
        }

        void OnDestroy()
        {
            // The entry is removed only while it still points to this instance.
            MC_HalfHalf m;if(data!=null&&all.TryGetValue(data,out m)&&m==this)all.Remove(data);
            StopPs(leftFlames);StopPs(armFlames);StopPs(rightMist);
            foreach(var s in shards)if(s!=null)Destroy(s);shards.Clear();
        }
        /// <summary>
        /// The system stops emitting, is detached from the limb and is destroyed after 1.6 seconds,
        /// so live particles can finish.
        /// </summary>
        static void StopPs(ParticleSystem ps){if(ps==null)return;ps.Stop(true,ParticleSystemStopBehavior.StopEmitting);ps.transform.SetParent(null,true);Destroy(ps.gameObject,1.6f);}
    }
}
