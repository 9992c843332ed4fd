/*
 * Keeps a per-unit guard stamina pool that other code drains. Reaching zero breaks the guard for
 * 2.5 seconds, with a stun, effects and a knockback. The pool refills after a quiet spell, and a
 * camera-facing bar is drawn above the head. Get with create set to true is the path that fills in
 * data, max and stamina. Update bails out while data is null, and Swinging and Break read data
 * directly.
 */
using Landfall.TABS;
using UnityEngine;
namespace GarneNo {
public class MC_M2Guard : MonoBehaviour{
    DataHandler data; public float stamina; float brokenUntil; internal float parryReady; float lastDrain=-99,weaponsChecked=-99; MeleeWeapon right,left;
    static readonly Color BarCol=new Color(1f,.85f,.2f),BrokenCol=new Color(1f,.25f,.1f),BackCol=new Color(.08f,.08f,.08f,.8f);
    LineRenderer back, fill;
    /// <summary>
    /// Returns null when the handler or its unit is missing. Without create it only returns an
    /// existing component. Max is taken from the unit's Mech2 settings and the pool starts full.
    /// </summary>
    public static MC_M2Guard Get(DataHandler d,bool create){if(d==null||d.unit==null)return null;var x=d.unit.GetComponent<MC_M2Guard>();if(x==null&&create){x=d.unit.gameObject.AddComponent<MC_M2Guard>();x.data=d;x.max=MC_Mech2.For(d).staminaMax;x.stamina=x.max;}return x;}
    public float max=100; public bool Broken=>Time.time<brokenUntil;
    public bool Swinging(){
        // Weapon lookups are cached and refreshed at most every 2 seconds. Because weaponsChecked
        // starts at -99, the first call always refreshes.
        if(Time.time-weaponsChecked>2f){weaponsChecked=Time.time;var h=data.unit!=null?data.unit.holdingHandler:null;right=h!=null&&h.rightObject!=null?h.rightObject.GetComponent<MeleeWeapon>():null;left=h!=null&&h.leftObject!=null?h.leftObject.GetComponent<MeleeWeapon>():null;}
        return (right!=null&&right.isSwinging)||(left!=null&&left.isSwinging);
    }
    /// <summary>
    /// Drain does nothing while broken, so a broken guard cannot be re-broken. For example, with
    /// stamina 10, Drain(15) clamps to 0 and triggers Break.
    /// </summary>
    public void Drain(float amount){if(Broken)return;lastDrain=Time.time;stamina=Mathf.Max(0,stamina-amount);if(stamina<=0)Break();}
    void Break(){brokenUntil=Time.time+2.5f;MC_HeroKits.Stun(data,1.2f);MC_CombatState.GuardBreak(data,2.5f);Vector3 p=data.mainRig.position;
        MC_FloatText.Show(data.mainRig.transform,"GUARD BREAK",BrokenCol);MC_FxStyle.Impact(p+Vector3.up*.3f,BrokenCol,.8f,Vector3.up,MC_FxStyle.Family.Smite);
        MC_FxStyle.Shockwave(MC_PFx.Ground(p),BrokenCol,2f,.4f,MC_FxStyle.Family.Smite);MC_UnitOps.Impulse(data,-data.mainRig.transform.forward*3f+Vector3.up);}
    void Update(){
        if(data==null||!MC_PFx.Alive(data)){ShowBar(false);if(data!=null&&data.Dead)enabled=false;return;}
        // brokenUntil above zero means a break has happened. Once that break has expired with the
        // pool still empty, the pool restarts at half: a max of 100 gives 50.
        if(!Broken&&brokenUntil>0&&stamina<=0)stamina=max*.5f; // recovered, still rattled
        // Regeneration waits 1.5 seconds after the last drain, then adds 25% of max per second, so
        // an empty pool refills in 4 seconds.
        if(!Broken&&Time.time-lastDrain>1.5f&&stamina<max)stamina=Mathf.Min(max,stamina+max*.25f*Time.deltaTime);
    }
    static Camera cam;
    void LateUpdate(){
        // The bar shows only while stamina is below full or the guard is broken, and only when
        // both the config switch and the overhead display are on.
        bool show=data!=null&&MC_PFx.Alive(data)&&(stamina<max-.01f||Broken)&&MC_Mech2Cfg.On(MC_Mech2Cfg.StaminaBars)&&MC_CombatHooks.OverheadShown;
        ShowBar(show);if(!show)return;
        if(cam==null||!cam.isActiveAndEnabled){cam=Camera.main;if(cam==null)return;}
        if(back==null){back=MC_PFx.NewLine("MC_M2StaminaBack",BackCol,.07f,2,false);fill=MC_PFx.NewLine("MC_M2Stamina",BarCol,.05f,2,false);back.transform.SetParent(transform,false);fill.transform.SetParent(transform,false);}
        Transform head=data.head!=null?data.head:data.mainRig.transform;float sc=Mathf.Clamp(transform.lossyScale.y,.5f,4f);
        // The bar sits 0.75 above the head, scaled by the unit's height scale clamped to 0.5–4. It
        // spans ±0.35 along the camera's right. The fill is nudged 0.02 toward the camera so it
        // draws over the backing.
        Vector3 a=head.position+Vector3.up*.75f*sc,side=cam.transform.right*.35f*sc,toCam=(cam.transform.position-a).normalized*.02f;
        back.SetPosition(0,a-side);back.SetPosition(1,a+side);
        // While broken, the colour flips every 0.125 seconds and the fill spans the full width.
        // Otherwise the fill keeps at least 2% width so it stays visible.
        float f=Mathf.Clamp01(stamina/Mathf.Max(1f,max));Color col=Broken?(Mathf.Repeat(Time.time*4f,1f)<.5f?BrokenCol:BackCol):BarCol;fill.startColor=col;fill.endColor=col;
        fill.SetPosition(0,a-side+toCam);fill.SetPosition(1,a-side+side*2*(Broken?1f:Mathf.Max(.02f,f))+toCam);
    }
    /// <summary>
    /// Only back is checked, because fill is always created in the same step.
    /// </summary>
    void ShowBar(bool on){if(back!=null&&back.enabled!=on){back.enabled=on;fill.enabled=on;}}
    void OnDestroy(){if(back!=null)Destroy(back.gameObject);if(fill!=null)Destroy(fill.gameObject);}
}}
