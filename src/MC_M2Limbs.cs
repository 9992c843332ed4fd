/*
 * Tracks wear on four limbs, indexed 0 left arm, 1 right arm, 2 left leg, 3 right leg. Hit picks a
 * limb, adds weighted damage and calls Sever once thresholds are met. Sever detaches the piece
 * through the rig, flings it as a physics body, plays blood effects, and either drops the held
 * weapon or applies crawl or no-arms buffs. Afterwards, FixedUpdate drags the body down for
 * missing legs and Update emits bleeding bursts at stumps.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
namespace GarneNo {
public class MC_M2Limbs : MonoBehaviour{
    DataHandler data;readonly float[] wear=new float[4];readonly bool[] gone=new bool[4];float nextBleed;
    static readonly List<GameObject> pieces=new List<GameObject>();
    public static MC_M2Limbs Get(DataHandler d){var x=d.unit.GetComponent<MC_M2Limbs>();if(x==null){x=d.unit.gameObject.AddComponent<MC_M2Limbs>();x.data=d;}return x;}
    public void Hit(Unit damager,float lost,int type,bool easily){
        if(data==null||data.Dead||data.mainRig==null)return;float max=Mathf.Max(1,data.maxHealth);
        // The threshold is 45% of max health, times the toughness percent (floored at 25%), halved
        // when easily is set. For example, max health 200 at toughness 100 gives 90, or 45 when
        // easily.
        float need=max*.45f*Mathf.Max(.25f,MC_Mech2Cfg.LimbToughness!=null?MC_Mech2Cfg.LimbToughness.Value/100f:1)*(easily?.5f:1);
        // Damage type 2 weighs 0.5, type 1 weighs 1.6, and any other type weighs 1.
        float w=type==2?.5f:type==1?1.6f:1f;
        // The side is random unless the damager's rig is known. A negative dot of this unit's
        // right with the direction to the damager means the damager is on the left.
        bool left=UnityEngine.Random.value<.5f;if(damager!=null&&damager.data!=null&&damager.data.mainRig!=null){
            Vector3 to=damager.data.mainRig.position-data.mainRig.position;left=Vector3.Dot(data.mainRig.transform.right,to)<0;}
        // A leg is chosen 35% of the time, otherwise an arm. If that limb is gone, the other side
        // is tried (i^=1), and the hit is ignored when both are gone.
        int i=(UnityEngine.Random.value<.35f?2:0)+(left?0:1);if(gone[i]){i^=1; if(gone[i])return;}
        wear[i]+=lost*w;
        // && binds tighter than ||. A limb is severed when its wear reaches the threshold and this
        // hit is at least 8% of max health, or when one weighted hit reaches 35%. With max 100, a
        // type-0 hit of 40 severs at once.
        if(wear[i]>=need&&lost>=max*.08f||lost*w>=max*.35f)Sever(i);
    }
    void Sever(int i){bool leg=i>=2;bool left=i%2==0;
        // The limb is marked gone even when no piece comes back, so it is never picked again.
        GameObject piece=MC_LuffyRig.Sever(data,leg,left);if(piece==null){gone[i]=true;return;}
        gone[i]=true;Fling(piece,leg);
        Transform joint=leg?(left?data.legLeft:data.legRight):(left?data.leftArm:data.rightArm);
        Vector3 p=joint!=null?joint.position:data.mainRig.position;
        MC_SeriesLook.Blood(p,1.0f);MC_FxStyle.Impact(p,new Color(.75f,.02f,.05f),.5f,Vector3.up,MC_FxStyle.Family.Smite);
        MC_Decals.Place(MC_PFx.Ground(p),"blood",new Color(.45f,0,.02f,.9f),.9f,15f);
        MC_FloatText.Show(data.mainRig.transform,leg?"LEG LOST":"ARM LOST",new Color(.9f,.15f,.15f));
        if(leg){
            int lost=(gone[2]?1:0)+(gone[3]?1:0);
            // The crawl buff value is 0.45 with one leg lost and 0.2 with both.
            MC_TimedBuff.For(data)?.Set("m2_crawl",lost>=2?.2f:.45f,0,0,9999);
        }else{
            Drop(left);
            if(gone[0]&&gone[1])MC_TimedBuff.For(data)?.Set("m2_noarms",1,-.95f,0,9999);
        }
    }
    void Drop(bool left){var h=data.unit.holdingHandler;if(h==null)return;var held=left?h.leftObject:h.rightObject;
        // Any exception from releasing the weapon is swallowed so the rest of Sever still runs.
        if(held!=null)try{h.LetGoOfWeapon(held.gameObject);}catch(Exception){}}
    void Fling(GameObject piece,bool leg){
        float len=Mathf.Max(.3f,MC_LuffyRig.SeveredLength(data,leg));
        var capsule=piece.AddComponent<CapsuleCollider>();capsule.direction=2;
        // Collider sizes are local, so they are divided by the piece's z scale to make the world
        // length equal len. The capsule runs along z from 0 to len.
        float lz=Mathf.Max(.01f,piece.transform.lossyScale.z);capsule.height=len/lz;capsule.radius=.09f/lz;capsule.center=new Vector3(0,0,len*.5f/lz);
        var rb=piece.AddComponent<Rigidbody>();rb.mass=2f;
        rb.velocity=(UnityEngine.Random.onUnitSphere+Vector3.up*1.5f).normalized*4.5f;
        rb.angularVelocity=UnityEngine.Random.onUnitSphere*8f;
        // At most 24 pieces are kept across all units: destroyed entries are pruned and the oldest
        // is removed first. Each piece is also destroyed after 12 seconds.
        pieces.RemoveAll(x=>x==null);if(pieces.Count>=24){Destroy(pieces[0]);pieces.RemoveAt(0);}
        pieces.Add(piece);Destroy(piece,12f);
    }
    void FixedUpdate(){
        if(data==null||data.Dead||(!gone[2]&&!gone[3]))return;
        // Extra downward acceleration is 18 with one leg lost and 30 with both. The head gets 60%
        // of it.
        float down=((gone[2]?1:0)+(gone[3]?1:0))>=2?30f:18f;
        if(torsoRb==null&&headRb==null){torsoRb=data.torso!=null?data.torso.GetComponent<Rigidbody>():null;headRb=data.head!=null?data.head.GetComponent<Rigidbody>():null;}
        if(torsoRb!=null)torsoRb.AddForce(Vector3.down*down,ForceMode.Acceleration);
        if(headRb!=null)headRb.AddForce(Vector3.down*down*.6f,ForceMode.Acceleration);
    }
    Rigidbody torsoRb,headRb;
    void Update(){
        // Bleeding bursts repeat every 1.2 seconds for each severed limb with a known joint.
        if(data==null||data.Dead||Time.time<nextBleed)return;nextBleed=Time.time+1.2f;
        for(int i=0;i<4;i++)if(gone[i]){Transform j=i>=2?(i==2?data.legLeft:data.legRight):(i==0?data.leftArm:data.rightArm);
            if(j!=null)MC_Vfx.Burst(j.position,new Color(.6f,0,.03f),4,1.2f,.08f,.5f,1f,.05f);}
    }
}
}
