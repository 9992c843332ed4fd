/*
 * Runs the active skills and passive effects of one melee weapon and holds a fixed table of eight
 * weapon definitions that it registers as presets. MC_Weapon6Move picks its behaviour from the
 * integer kind. Tick starts one active skill at a time as a coroutine through rt.Run, gated by the
 * busy flag and the next timestamp. OnSwing, OnHit and OnHolderHurt add per-swing, per-hit and
 * on-damage passives. Damage scales linearly with power through P, and most radii scale with its
 * square root. MC_Weapons7 builds name and model lookups on first use, and Register adds each
 * definition to the preset lists and the picker tab.
 */
#pragma warning disable
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
namespace GarneNo
{
/// <summary>
/// Melee weapon behaviours: powers, effects, unique passives and active skills.
/// </summary>
public class MC_Weapon6Move : MC_MeleeBase
{
    /// <summary>
    /// Each of these fourteen values is handled by at least one of Tick, OnSwing, OnHit or
    /// OnHolderHurt, and ThornVine by two of them. Any other value of kind does nothing.
    /// </summary>
    public const int GravityHammer = 0;
    public const int VampireFang = 1;
    public const int ThornVine = 2;
    public const int FrostAxe = 3;
    public const int VoidScythe = 4;
    public const int Khopesh = 5;
    public const int Katar = 6;
    public const int Tomahawks = 7;
    public const int Naginata = 8;
    public const int Macuahuitl = 9;
    public const int Sai = 10;
    public const int Kris = 11;
    public const int Sakabato = 12;
    public const int Kusanagi = 13;

    public int kind;
    /// <summary>
    /// If range or cooldown is zero or negative, each skill uses its own default through Range and
    /// Cool.
    /// </summary>
    public float range;
    public float cooldown;
    MC_MeleeModel model;
    /// <summary>
    /// Only Tick assigns this, from rt.Holder. OnSwing and the coroutines read it, so they depend
    /// on Tick having run first, and OnSwing checks it for null.
    /// </summary>
    DataHandler me;
    /// <summary>
    /// A Time.time timestamp before which Tick starts no new active skill.
    /// </summary>
    float next;
    /// <summary>
    /// The active-skill coroutines set this on entry and clear it at their last line, so only one
    /// of them runs at a time. FrostCone and Poison never touch it.
    /// </summary>
    bool busy;

    /// <summary>
    /// Example: power 100 gives 1, power 400 gives 4 (radius 6*sqrt(4) = 12), and power 0 is
    /// floored to 0.1.
    /// </summary>
    float P { get { return Mathf.Max(0.1f, power / 100f); } }
    bool Fx { get { return model != null && model.effects; } }
    float Range(float def) { return range > 0f ? range : def; }
    float Cool(float def) { return cooldown > 0f ? cooldown : def; }
    static bool Alive(DataHandler d) { return MC_PFx.Alive(d); }
    static Vector3 Flat(Vector3 v) { return MC_PQ2.Flat(v); }

    /// <summary>
    /// The holder is refreshed on every call. The dead, missing-rig or stopped checks come before
    /// the busy and cooldown gate, then the distance test picks whether this kind fires.
    /// </summary>
    public override void Tick(MC_MeleeRuntime rt, float dt)
    {
        me = rt.Holder;
        if (me == null || me.mainRig == null || me.Dead || MC_Hooks.Stopped) return;
        if (model == null) model = GetComponent<MC_MeleeModel>();
        if (busy || Time.time < next || !MC_Battle.InBattleNow()) return;
        DataHandler t = rt.Target;
        if (!Alive(t)) return;
        // This is a full 3D distance between rig positions, so height counts here, unlike in the
        // flat directions used by the skills.
        float d = Vector3.Distance(t.mainRig.position, me.mainRig.position);
        switch (kind)
        {
            case GravityHammer:
                // next is set before the coroutine starts, so the cooldown counts from the start
                // of the skill, not its end. Example: a 9 s cooldown with a 0.7 s slam gives about
                // 8.3 s between slams.
                if (d < Range(5f)) { next = Time.time + Cool(9f); rt.Run(GravitySlam(rt, t)); }
                break;
            case ThornVine:
                if (d < Range(10f)) { next = Time.time + Cool(10f); rt.Run(Thorns(rt, t)); }
                break;
            case VoidScythe:
                // The lower bound of 3 keeps the black hole from firing on targets already next to
                // the holder.
                if (d > 3f && d < Range(12f)) { next = Time.time + Cool(10f); rt.Run(BlackHole(rt, t)); }
                break;
            case Khopesh:
                if (d < Range(5f)) { next = Time.time + Cool(9f); rt.Run(Sandstorm(rt)); }
                break;
            case Katar:
                if (d > 3f && d < Range(8f)) { next = Time.time + Cool(6f); rt.Run(Lunge(rt, t)); }
                break;
            case Tomahawks:
                if (d > 4f && d < Range(12f)) { next = Time.time + Cool(5f); rt.Run(Throw(rt, t)); }
                break;
            case Kusanagi:
                if (d > 4f && d < Range(14f)) { next = Time.time + Cool(9f); rt.Run(SnakeStrike(rt, t)); }
                break;
            case Sakabato:
                if (d > 3f && d < Range(10f)) { next = Time.time + Cool(8f); rt.Run(DivingSlash(rt, t)); }
                break;
        }
    }

    /// <summary>
    /// The base is 100, so P is 1 and the listed damage numbers are the values actually dealt.
    /// </summary>
    public float power = 100f;
    /// <summary>
    /// Both counters only ever grow. OnHit uses hits and OnSwing uses swings for their every-Nth
    /// triggers.
    /// </summary>
    int hits;
    int swings;

    public override void OnSwing(MC_MeleeRuntime rt)
    {
        swings++;
        // The sweep fires on swings 3, 6, 9 and so on. It needs me from a prior Tick and a living
        // holder.
        if (kind == Naginata && swings % 3 == 0 && me != null && Alive(me))
        {
            Vector3 at = me.mainRig.position;
            // With P=1 the sweep has radius 3.8 and deals 50 damage. With P=4 it has radius 7.6
            // and deals 200.
            float r = 3.8f * Mathf.Sqrt(P);
            foreach (DataHandler e in rt.Foes(at, r))
                rt.Hurt(e, 50f * P, Flat(e.mainRig.position - at).normalized, "Naginata Sweep");
            if (Fx) MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, r, Color.white, 0.4f);
        }
    }

    public override void OnHit(MC_MeleeHit h)
    {
        // A hit on a dead target returns before hits++, so it does not count toward any every-Nth
        // trigger.
        if (!Alive(h.target)) return;
        hits++;
        MC_MeleeRuntime rt = h.rt;
        switch (kind)
        {
            case VampireFang:
                // Frenzy fires on every heavy hit and also on every fourth counted hit (4, 8, 12),
                // whether or not that hit is heavy.
                if (h.heavy || hits % 4 == 0)
                {
                    MC_TimedBuff f = MC_TimedBuff.For(rt.Holder);
                    // MC_TimedBuff.For can return null, and the buff is then skipped. The floating
                    // text still shows.
                    if (f != null) f.Set("mc_w6_frenzy", 1f, 0.5f, 0f, 5f);
                    if (Fx) MC_FloatText.Show(rt.Holder.mainRig.transform, "Blood Frenzy", new Color(0.9f, 0.1f, 0.2f));
                }
                break;
            case ThornVine:
                {
                    MC_TimedBuff f = MC_TimedBuff.For(h.target);
                    // This uses the same "mc_w6_root" key as the Thorns skill, so basic hits and
                    // the skill apply the same root buff.
                    if (f != null) f.Set("mc_w6_root", 0.2f, 0f, 0f, 2f);
                }
                break;
            case FrostAxe:
                // The cone goes through rt.Run even though FrostCone does all its work before its
                // single yield.
                if (hits % 3 == 0) rt.Run(FrostCone(rt, h));
                break;
            case Macuahuitl:
                if (hits % 4 == 0) Shards(rt, h.point);
                break;
            case Kris:
                // Every Kris hit starts a new Poison coroutine, so several can run on one target
                // at once and their ticks add up.
                rt.Run(Poison(rt, h.target));
                break;
        }
    }

    public override void OnHolderHurt(MC_MeleeRuntime rt, ref float damage, Landfall.TABS.Unit damager, int kindOfHit)
    {
        // The counter needs kind Sai, positive incoming damage and a successful Roll with chance
        // argument 20*P. Zeroing the ref damage cancels the hit for the caller.
        if (kind != Sai || damage <= 0f || !MC_MeleeBase.Roll(20f * P)) return;
        damage = 0f;
        DataHandler t = rt.Target;
        // The counter strikes the runtime's current target, not the damager argument, and only if
        // that target is alive.
        if (Alive(t)) rt.Hurt(t, 40f * P, Flat(t.mainRig.position - rt.Holder.mainRig.position).normalized, "Sai Counter");
        if (Fx && rt.Holder != null && rt.Holder.mainRig != null)
        {
            MC_Vfx.Flash(rt.Holder.mainRig.position + Vector3.up, Color.white, 6f, 5f, 0.12f);
            MC_FloatText.Show(rt.Holder.mainRig.transform, "caught", Color.white);
        }
    }

    /// <summary>
    /// The slam centre is fixed 2 units ahead of the holder at the start. Every 0.1 s for 0.7 s,
    /// about seven pulses pull foes toward the centre, then everyone within 60% of the radius is
    /// hit. Example at P=1: pull radius 6, slam radius 3.6, 90 damage.
    /// </summary>
    IEnumerator GravitySlam(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        Color violet = new Color(0.6f, 0.45f, 1f);
        Vector3 mine = me.mainRig.position, aim = Flat(t.mainRig.position - me.mainRig.position);
        Vector3 centre = MC_PFx.Ground(mine + aim.normalized * 2f);
        float r = 6f * Mathf.Sqrt(P);
        if (Fx) MC_FloatText.Show(me.mainRig.transform, "Gravity", violet);
        float end = Time.time + 0.7f;
        // The pull stops early if the holder dies, and the code after the loop still applies the
        // slam.
        while (Time.time < end && Alive(me))
        {
            foreach (DataHandler e in rt.Foes(centre, r))
            {
                // aim is reused here as the direction from each foe to the centre, so the impulse
                // pulls foes inward.
                aim = Flat(centre - e.mainRig.position);
                MC_UnitOps.Impulse(e, aim.normalized * 1.2f);
            }
            if (Fx) MC_FxPlus.Glow(centre + Vector3.up * 0.5f, violet, 1.5f, 0.2f, false);
            yield return new WaitForSeconds(0.1f);
        }
        // The outward knockback combines a flat push of 5 with a lift of 3.
        foreach (DataHandler d in rt.Foes(centre, r * 0.6f))
        {
            rt.Hurt(d, 90f * P, Flat(d.mainRig.position - centre).normalized, "Gravity Slam");
            aim = Flat(d.mainRig.position - centre);
            MC_UnitOps.Impulse(d, aim.normalized * 5f + Vector3.up * 3f);
        }
        if (Fx)
        {
            MC_FxPlus.Shockwave(centre, 0.4f, r, violet, 0.6f);
            MC_CamShake.Shake(0.4f, 0.4f);
        }
        busy = false;
    }

    /// <summary>
    /// The ring centre is fixed at the target's ground position when the skill starts. Foes inside
    /// the radius after the 0.7 s warning take 55*P damage and are rooted, and foes that left the
    /// ring are spared.
    /// </summary>
    IEnumerator Thorns(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        Color green = new Color(0.4f, 0.85f, 0.3f);
        Vector3 centre = MC_PFx.Ground(t.mainRig.position);
        float r = 4f * Mathf.Sqrt(P);
        if (Fx)
        {
            for (int i = 0; i < 8; i++)
            {
                // i/8 of a full turn puts the eight warning glows 45 degrees apart on a circle of
                // 0.6 times the radius.
                float a = i / 8f * 3.14159265f * 2f;
                MC_FxPlus.GroundGlow(null, centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r * 0.6f, new Color(0.3f, 0.8f, 0.2f, 0.6f), 0.8f, 0.7f);
            }
        }
        yield return new WaitForSeconds(0.7f);
        foreach (DataHandler d in rt.Foes(centre, r))
        {
            rt.Hurt(d, 55f * P, Vector3.up, "Thorns");
            MC_TimedBuff f = MC_TimedBuff.For(d);
            if (f != null) f.Set("mc_w6_root", 0.2f, 0f, 0f, 2.5f);
            if (Fx) MC_FxPlus.Pillar(MC_PFx.Ground(d.mainRig.position), green, 0.25f, 2f, 0.8f);
        }
        busy = false;
    }

    /// <summary>
    /// Foes are first found within 3.4 of a point 2 units ahead of the holder. The angle test then
    /// keeps only those within 55 degrees of the aim, a 110 degree cone.
    /// </summary>
    IEnumerator FrostCone(MC_MeleeRuntime rt, MC_MeleeHit h)
    {
        Color ice = new Color(0.65f, 0.92f, 1f);
        Vector3 mine = rt.Holder.mainRig.position;
        Vector3 dir = Flat(h.target.mainRig.position - mine).normalized;
        foreach (DataHandler d in rt.Foes(mine + dir * 2f, 3.4f))
        {
            Vector3 to = Flat(d.mainRig.position - mine);
            // Both vectors are flattened, so the angle ignores height differences.
            if (Vector3.Angle(dir, to) > 55f) continue;
            rt.Hurt(d, 40f * P, dir, "Frost Cone");
            MC_TimedBuff f = MC_TimedBuff.For(d);
            if (f != null) f.Set("mc_w6_frost", 0.35f, 0f, 0f, 3f);
        }
        if (Fx)
        {
            for (int i = 0; i < 8; i++)
                MC_FxPlus.Glow(mine + dir * (0.6f + i * 0.4f) + Vector3.up, ice, 0.9f, 0.4f, false);
            MC_Vfx.Burst(mine + dir * 2f + Vector3.up, ice, 20, 4f, 0.15f, 0.6f, 1f, 0.2f);
        }
        // This yield is the only one, and it makes the method an iterator that rt.Run can accept.
        yield return null;
    }

    /// <summary>
    /// The pull point is fixed 0.8 above the target's starting position. About twenty pulls run
    /// over 2 s, then foes within 70% of the radius take 100*P. Example at P=1: pull radius 6,
    /// blast radius 4.2.
    /// </summary>
    IEnumerator BlackHole(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        Color violet = new Color(0.5f, 0.2f, 0.95f);
        Vector3 at = t.mainRig.position + Vector3.up * 0.8f;
        float r = 6f * Mathf.Sqrt(P);
        float end = Time.time + 2f;
        while (Time.time < end && Alive(me))
        {
            foreach (DataHandler e in rt.Foes(at, r))
                MC_UnitOps.Impulse(e, Flat(at - e.mainRig.position).normalized * 1.5f);
            if (Fx)
            {
                MC_FxPlus.Glow(at, Color.black, 1.6f, 0.15f, false);
                MC_FxPlus.Glow(at, violet, 2.1f, 0.15f, true);
            }
            yield return new WaitForSeconds(0.1f);
        }
        foreach (DataHandler d in rt.Foes(at, r * 0.7f))
        {
            rt.Hurt(d, 100f * P, Flat(d.mainRig.position - at).normalized, "Black Hole");
            MC_UnitOps.Impulse(d, Flat(d.mainRig.position - at).normalized * 6f + Vector3.up * 3f);
        }
        if (Fx)
        {
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.4f, r, violet, 0.6f);
            MC_CamShake.Shake(0.4f, 0.4f);
        }
        busy = false;
    }

    /// <summary>
    /// The storm runs up to six ticks 0.5 s apart and ends early if the holder dies. The centre is
    /// read again each tick, so it follows the holder. Each tick deals 14*P, so at P=1 a foe can
    /// take up to 84 damage.
    /// </summary>
    IEnumerator Sandstorm(MC_MeleeRuntime rt)
    {
        busy = true;
        Color sand = new Color(1f, 0.8f, 0.4f);
        float r = 5f * Mathf.Sqrt(P);
        for (int tick = 0; tick < 6 && Alive(me); tick++)
        {
            Vector3 mine = me.mainRig.position;
            foreach (DataHandler d in rt.Foes(mine, r))
            {
                rt.Hurt(d, 14f * P, Vector3.zero, "Sandstorm");
                MC_TimedBuff f = MC_TimedBuff.For(d);
                if (f != null) f.Set("mc_w6_sand", 0.5f, 0f, 0f, 1f);
                if (d.unit != null)
                {
                    // An existing MC_Silenced is reused, otherwise one is added. Each tick pushes
                    // its until to one second ahead, so the silence lasts about 1 s past the last
                    // tick.
                    MC_Silenced s = d.unit.GetComponent<MC_Silenced>() ?? d.unit.gameObject.AddComponent<MC_Silenced>();
                    s.until = Time.time + 1.0f;
                }
            }
            if (Fx)
            {
                for (int i = 0; i < 6; i++)
                {
                    // The tick*0.7 term turns the ring of six glows a little further each tick,
                    // and i*0.2 raises each glow.
                    float a = (tick * 0.7f + i / 6f) * 3.14159265f * 2f;
                    MC_FxPlus.Glow(mine + new Vector3(Mathf.Cos(a), 0.6f + i * 0.2f, Mathf.Sin(a)) * r * 0.6f, sand, 1.1f, 0.5f, false);
                }
            }
            yield return new WaitForSeconds(0.5f);
        }
        busy = false;
    }

    /// <summary>
    /// The holder is thrown toward the target's flat direction. After 0.3 s the thrust lands only
    /// if both are alive and now within 3.2 units, so a miss deals nothing.
    /// </summary>
    IEnumerator Lunge(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        Vector3 dir = Flat(t.mainRig.position - me.mainRig.position).normalized;
        MC_UnitOps.Impulse(me, dir * 11f + Vector3.up * 1f);
        yield return new WaitForSeconds(0.3f);
        if (Alive(t) && Alive(me) && Vector3.Distance(t.mainRig.position, me.mainRig.position) < 3.2f)
        {
            rt.Hurt(t, 70f * P, dir, "Katar Thrust");
            if (Fx)
            {
                MC_FxPlus.Beam(new Vector3[] { me.mainRig.position + Vector3.up, t.mainRig.position + Vector3.up }, Color.white, 0.07f, 0.15f, 0.7f);
                MC_Vfx.Flash(t.mainRig.position + Vector3.up, Color.white, 5f, 5f, 0.1f);
            }
        }
        busy = false;
    }

    /// <summary>
    /// The projectile is a visual lerp that homes on the target each frame. Damage is applied only
    /// on arrival and only if the target is still alive.
    /// </summary>
    IEnumerator Throw(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        Vector3 from = me.mainRig.position + Vector3.up * 1.2f, aim = t.mainRig.position + Vector3.up;
        // Flight time is distance/18, clamped to 0.2..0.7 s. Example: 9 units gives 0.5 s, 2 units
        // gives 0.11 then 0.2 s, and 20 units gives 1.11 then 0.7 s.
        float time = Mathf.Clamp(Vector3.Distance(from, aim) / 18f, 0.2f, 0.7f);
        float t0 = Time.time;
        while (Time.time < t0 + time && Alive(me))
        {
            if (Alive(t)) aim = t.mainRig.position + Vector3.up;
            Vector3 p = Vector3.Lerp(from, aim, (Time.time - t0) / time);
            if (Fx) MC_FxPlus.Glow(p, new Color(0.85f, 0.85f, 0.9f), 0.45f, 0.15f, true);
            yield return null;
        }
        if (Alive(t))
        {
            // The push direction runs from the throw origin, not the final aim, and is doubled.
            rt.Hurt(t, 65f * P, Flat(t.mainRig.position - from).normalized * 2f, "Tomahawk Throw");
            if (Fx) MC_Vfx.Flash(aim, Color.white, 5f, 5f, 0.1f);
        }
        busy = false;
    }

    /// <summary>
    /// The burst runs at once without a coroutine. Its 3-unit radius is fixed and does not scale
    /// with power.
    /// </summary>
    void Shards(MC_MeleeRuntime rt, Vector3 at)
    {
        Color dark = new Color(0.35f, 0.35f, 0.5f);
        foreach (DataHandler d in rt.Foes(at, 3f))
            rt.Hurt(d, 25f * P, Flat(d.mainRig.position - at).normalized, "Obsidian Burst");
        if (Fx)
        {
            for (int i = 0; i < 6; i++)
            {
                // Six rays 60 degrees apart give a full star around the hit point.
                Vector3 dir = Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward;
                MC_FxPlus.Beam(new Vector3[] { at, at + dir * 2f + Vector3.up * 0.3f }, dark, 0.05f, 0.15f, 0.7f);
            }
        }
    }

    /// <summary>
    /// There are eight ticks of 4*P, each after a 0.5 s wait, for 32*P over 4 s. Life is checked
    /// only before each wait, and the first damage comes 0.5 s after the start.
    /// </summary>
    IEnumerator Poison(MC_MeleeRuntime rt, DataHandler t)
    {
        Color green = new Color(0.5f, 0.9f, 0.3f);
        for (int i = 0; i < 8 && Alive(t); i++)
        {
            yield return new WaitForSeconds(0.5f);
            rt.Hurt(t, 4f * P, Vector3.zero, "Poison");
            if (Fx) MC_FxPlus.Glow(t.mainRig.position + Vector3.up * 0.8f, green, 0.4f, 0.3f, false);
        }
    }

    /// <summary>
    /// The holder jumps forward and up. After 0.6 s, wherever the holder now stands becomes the
    /// impact centre, with radius 3.5*sqrt(P) and damage 80*P.
    /// </summary>
    IEnumerator DivingSlash(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        // Despite its name, this vector is the flat horizontal direction to the target.
        Vector3 up = Flat(t.mainRig.position - me.mainRig.position).normalized;
        MC_UnitOps.Impulse(me, up * 8f + Vector3.up * 9f);
        yield return new WaitForSeconds(0.6f);
        if (Alive(me))
        {
            Vector3 c = MC_PFx.Ground(me.mainRig.position);
            foreach (DataHandler d in rt.Foes(c, 3.5f * Mathf.Sqrt(P)))
            {
                rt.Hurt(d, 80f * P, Flat(d.mainRig.position - c).normalized, "Diving Slash");
                MC_UnitOps.Impulse(d, Flat(d.mainRig.position - c).normalized * 4f + Vector3.up * 2f);
            }
            if (Fx)
            {
                // The shockwave visual uses a fixed radius of 4, while the hit radius changes with
                // power.
                MC_FxPlus.Shockwave(c, 0.3f, 4f, Color.white, 0.5f);
                MC_CamShake.Shake(0.3f, 0.3f);
            }
        }
        busy = false;
    }

    /// <summary>
    /// The strike is a straight line from chest height along the flat direction to the target. Its
    /// length is the smaller of the range (default 14) and the target distance plus 3. Example: a
    /// target 8 away gives a length of 11.
    /// </summary>
    IEnumerator SnakeStrike(MC_MeleeRuntime rt, DataHandler t)
    {
        busy = true;
        Color toxic = new Color(0.55f, 0.9f, 0.4f);
        Vector3 from = me.mainRig.position + Vector3.up * 1.1f;
        Vector3 dir = Flat(t.mainRig.position - me.mainRig.position).normalized;
        float len = Mathf.Min(Range(14f), Vector3.Distance(t.mainRig.position, me.mainRig.position) + 3f);
        Vector3 tip = from + dir * len;
        if (Fx)
        {
            MC_FxPlus.Beam(new Vector3[] { from, tip }, toxic, 0.18f, 0.35f, 0.7f);
            MC_FxPlus.Glow(tip, toxic, 1.2f, 0.25f, true);
        }
        // A sphere at the midpoint with radius len/2+1 catches every possible candidate. Example:
        // len 11 gives centre 5.5 ahead and radius 6.5, and the tests below narrow it to the line.
        foreach (DataHandler d in rt.Foes(from + dir * len * 0.5f, len * 0.5f + 1f))
        {
            Vector3 rel = d.mainRig.position - from;
            // The projection onto the flat direction gives how far along the line each foe lies.
            // Foes behind the origin or past the tip are skipped.
            float along = Vector3.Dot(rel, dir);
            if (along < 0f || along > len) continue;
            Vector3 closest = from + dir * along;
            // The perpendicular distance is measured flat, so height differences do not count
            // toward the 1.1 limit.
            if (Flat(d.mainRig.position - closest).magnitude > 1.1f) continue;
            rt.Hurt(d, 85f * P, dir * 3f, "Kusanagi");
            // Every foe struck also gets its own Poison coroutine.
            rt.Run(Poison(rt, d));
        }
        yield return new WaitForSeconds(0.4f);
        // busy stays set for 0.4 s after the strike, which blocks other skills a little past the
        // damage.
        busy = false;
    }
}

/// <summary>
/// Eight themed anime melee weapons: procedural models with effect bundles.
/// </summary>
public static class MC_Weapons7
{
    /// <summary>
    /// There are eight definitions. Each Stats entry is a behaviour key with "name=value" strings,
    /// built through B and handed unchanged to the preset system by Register.
    /// </summary>
    public static readonly MC_Weapons2.Def[] All = new MC_Weapons2.Def[] {
        new MC_Weapons2.Def { Name = "Totsuka Sword", Model = "Totsuka Sword",
            Colour = "1,0.45,0.2", Colour2 = "0.55,0.35,0.15", Len = 1.25f, Grip = 0.12f, Want = 1.2f, Sound = "hum",
            Desc = "The ethereal sealing sword of Itachi's Susanoo, poured from a sake gourd. Hits pull a sealing swirl into the target.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "0.9"), B("_damage", "100"),
                B("element", "element=5", "strength=0.6"),
                B("hitvisual", "style=15", "colour=1,0.4,0.15", "size=1.1"),
                B("trailplus", "endColour=0.9,0.15,0.05", "widthMultiplier=1.4", "glow=true") } },
        new MC_Weapons2.Def { Name = "Kikoku", Model = "Kikoku",
            Colour = "0.85,0.87,0.92", Colour2 = "0.08,0.08,0.1", Len = 1.6f, Grip = 0.1f, Want = 1.45f, Sheath = true,
            Desc = "Law's long nodachi. Wide blue ROOM-style cuts: hits leave a clean cross slash and catch enemies behind.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "1.1"), B("_damage", "120"),
                B("cleave", "radius=2.8", "arc=120", "damagePercent=50", "maxTargets=3", "colour=0.35,0.7,1"),
                B("hitvisual", "style=3", "colour=0.4,0.75,1", "size=1.2"),
                B("trailplus", "endColour=0.6,0.85,1", "widthMultiplier=1.3", "glow=true") } },
        new MC_Weapons2.Def { Name = "Flame Nichirin Blade", Model = "Flame Nichirin",
            Colour = "1,0.35,0.08", Colour2 = "0.12,0.06,0.04", Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true, Sound = "sizzle",
            Desc = "Rengoku's flame-patterned blade. Every swing trails fire and hits burst into embers and burn.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "0.8"), B("_damage", "90"),
                B("element", "element=0", "strength=0.8"),
                B("combo", "steps=3", "damagePerStep=12", "speedPerStep=15"),
                B("hitvisual", "style=7", "colour=1,0.45,0.1", "size=1.2"),
                B("trailplus", "endColour=1,0.85,0.2", "widthMultiplier=1.5", "glow=true") } },
        new MC_Weapons2.Def { Name = "Cursed Fox Katana", Model = "Cursed Katana",
            Colour = "0.8,0.82,0.86", Colour2 = "0.35,0.05,0.05", Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true,
            Desc = "Aki's devil hunter katana, bound to the Curse and Fox devils. Hits snap with a dark red shadow cut.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "0.8"), B("_damage", "85"),
                B("element", "element=5", "strength=0.5"),
                B("crit", "chance=15", "multiplier=2", "colour=0.8,0.1,0.1"),
                B("hitvisual", "style=9", "colour=0.7,0.05,0.08", "size=1.1"),
                B("trailplus", "endColour=0.25,0,0.05", "widthMultiplier=1.2", "glow=true") } },
        new MC_Weapons2.Def { Name = "Red Lightsaber", Model = "Lightsaber",
            Colour = "1,0.08,0.06", Colour2 = "0.2,0.2,0.22", Len = 1.15f, Grip = 0.16f, Want = 1.1f, Sound = "hum",
            Desc = "A humming red plasma blade with a white-hot core. Bright light trails and burning hit sparks.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "0.75"), B("_damage", "95"),
                B("element", "element=0", "strength=0.4"),
                B("hitvisual", "style=0", "colour=1,0.15,0.1", "size=1.2"),
                B("trailplus", "endColour=1,0.6,0.5", "widthMultiplier=1.1", "glow=true") } },
        new MC_Weapons2.Def { Name = "Mjolnir", Model = "Mjolnir",
            Colour = "0.62,0.64,0.7", Colour2 = "0.3,0.2,0.12", Len = 0.75f, Grip = 0.15f, Want = 0.8f,
            Desc = "Thor's hammer. Lightning crawls over the head and big hits call down a thunder strike that knocks enemies away.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "1.6"), B("_damage", "170"),
                B("element", "element=2", "strength=0.9"),
                B("knockback", "mode=0", "force=10"),
                B("heavy", "every=3", "damageMultiplier=1.6", "knockback=4", "shake=0.4"),
                B("hitvisual", "style=14", "colour=0.6,0.85,1", "size=1.3"),
                B("trailplus", "endColour=0.7,0.9,1", "widthMultiplier=1.4", "glow=true") } },
        new MC_Weapons2.Def { Name = "Kamish's Wrath", Model = "Kamish Dagger",
            Colour = "0.6,0.3,1", Colour2 = "0.08,0.06,0.12", Len = 0.55f, Grip = 0.12f, Want = 0.55f,
            Desc = "Sung Jinwoo's dragon-fang daggers. Fast cuts with a purple shadow trail; hits puff dark mist.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "0.45"), B("_damage", "50"),
                B("element", "element=5", "strength=0.5"),
                B("bleed", "damagePerSecond=5", "duration=3"),
                B("hitvisual", "style=9", "colour=0.55,0.25,1", "size=1"),
                B("trailplus", "endColour=0.2,0.05,0.45", "widthMultiplier=1.2", "glow=true") } },
        new MC_Weapons2.Def { Name = "Glider Staff", Model = "Glider Staff",
            Colour = "0.55,0.36,0.18", Colour2 = "0.9,0.55,0.15", Len = 1.8f, Grip = 0.4f, Want = 1.7f, Two = true,
            Desc = "Aang's airbender glider staff. Swings stir air swirls and hits blow enemies back in a gust.",
            Stats = new KeyValuePair<string, string[]>[] {
                B("_cooldown", "1"), B("_damage", "80"),
                B("element", "element=4", "strength=0.8"),
                B("knockback", "mode=0", "force=8"),
                B("hitvisual", "style=5", "colour=0.85,0.95,1", "size=1.2"),
                B("trailplus", "endColour=1,1,1", "widthMultiplier=1.3", "glow=true") } },
    };

    /// <summary>
    /// These map each Name and each Model string to its index in All. A repeated key would keep the
    /// later index, and the entries here are all distinct.
    /// </summary>
    static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
    static readonly Dictionary<string, int> byModel = new Dictionary<string, int>();
    /// <summary>
    /// Once set, the dictionaries are never rebuilt, so the lookups reflect All as it stood on
    /// first use.
    /// </summary>
    static bool indexed;

    static KeyValuePair<string, string[]> B(string key, params string[] values) { return MC_MeleePresets.B(key, values); }

    static void Index()
    {
        // The flag is set before the loop, so a second call returns at once.
        if (indexed) return;
        indexed = true;
        for (int i = 0; i < All.Length; i++)
        {
            byName[All[i].Name] = i;
            byModel[All[i].Model] = i;
        }
    }

    /// <summary>
    /// A null or unknown model returns null instead of throwing.
    /// </summary>
    public static MC_Weapons2.Def DefByModel(string model)
    {
        Index();
        int i;
        return model != null && byModel.TryGetValue(model, out i) ? All[i] : null;
    }

    /// <summary>
    /// Matching is exact on the Name string, with the same null result for a missing entry.
    /// </summary>
    public static MC_Weapons2.Def DefByName(string name)
    {
        Index();
        int i;
        return name != null && byName.TryGetValue(name, out i) ? All[i] : null;
    }

    /// <summary>
    /// For each definition this adds a preset built from its stats plus a model behaviour. The name
    /// is added to the addon name list and the "Anime Weapons" picker tab.
    /// </summary>
    public static void Register()
    {
        Index();
        for (int i = 0; i < All.Length; i++)
        {
            MC_Weapons2.Def w = All[i];
            MC_MeleePresets.Preset p = new MC_MeleePresets.Preset(w.Name, w.Stats);
            // The Model string becomes a numeric index through MC_MeleeModel.Index, and the
            // colours are passed on as the raw comma strings from the definition.
            p.Behaviours.Add(B("model", "model=" + MC_MeleeModel.Index(w.Model), "colour=" + w.Colour,
                "colour2=" + w.Colour2, "effects=true"));
            MC_MeleePresets.All.Add(p);
            MC_AddonPresets.MeleeNames.Add(w.Name);
            MC_PickerCategories.AddToTab(AssetType.Melee, w.Name, "Anime Weapons");
        }
    }
}
}
