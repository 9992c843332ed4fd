// Stand-in for the core plug-in (garneno.unitcreator): the core's melee weapon parts that change a hit's
// damage (pierce, lifesteal, sweetspot, shatter, armourbreak, shieldbreak, velocity, chargeup, echo),
// the weapon's pace (momentum, timing, form), add blows around the hit (flames, shockwave,
// earthshatter, slash), move units (uppercut, retreat, lunge, charge, stretch) and guard the holder
// (block, parry, g_bash). Each is an MC_MeleeBase whose public fields are the preset's "field=value"
// settings.
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // The hit passes the victim's defences.
    public class MC_PartPierce : MC_MeleeBase
    {
        public float chance = 100f;
        public override void Modify(MC_MeleeHit h)
        {
            if (Roll(chance)) h.pierce = true;
        }
    }

    // Heals the holder by a share of the health the hit took.
    public class MC_PartLifesteal : MC_MeleeBase
    {
        public float percent = 10f;
        public override void OnHit(MC_MeleeHit h)
        {
            MC_PFx.Heal(h.rt.Holder, h.Dealt * percent / 100f);
        }
    }

    // Hits at the end of the reach count tipMultiplier times, hits up close baseMultiplier times.
    public class MC_PartSweetspot : MC_MeleeBase
    {
        public float tipMultiplier = 1.5f, baseMultiplier = 0.7f;
        public override void Modify(MC_MeleeHit h)
        {
            float reach = h.rt.weapon != null ? Mathf.Max(0.1f, h.rt.weapon.maxRange) : 1f;
            h.mult *= Mathf.Lerp(baseMultiplier, tipMultiplier, Mathf.Clamp01(h.rt.TargetDistance / reach));
        }
    }

    // A frozen target shatters: the hit counts multiplier times and the freeze ends.
    public class MC_PartShatter : MC_MeleeBase
    {
        public float multiplier = 2f;
        public override void Modify(MC_MeleeHit h)
        {
            bool frozen = false;
            foreach (MC_StatusRunner s in h.target.unit.GetComponents<MC_StatusRunner>())
            {
                if (s == null || Time.time >= s.until) continue;
                if (s.kind != MC_StatusRunner.Kind.Freeze && s.kind != MC_StatusRunner.Kind.FROZEN && s.kind != MC_StatusRunner.Kind.Ice) continue;
                frozen = true;
                s.End();
            }
            if (!frozen) return;
            h.mult *= multiplier;
            MC_Vfx.Burst(h.point, new Color(0.7f, 0.9f, 1f), 14, 5f, 0.15f, 0.6f, 1f);
        }
    }

    // Each hit leaves the target taking perHit % more damage, up to max %, for 5 seconds.
    public class MC_PartArmourBreak : MC_MeleeBase
    {
        public float perHit = 10f, max = 50f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!MC_PFx.Alive(h.target)) return;
            MC_Vulnerable v = h.target.unit.GetComponent<MC_Vulnerable>() ?? h.target.unit.gameObject.AddComponent<MC_Vulnerable>();
            v.extra = Mathf.Min(max / 100f, (Time.time < v.until ? v.extra : 0f) + perHit / 100f);
            v.until = Time.time + 5f;
            v.by = h.by;
        }
    }

    // Against a guarding target (a shot guard or a block or parry part on its weapons) the hit counts
    // multiplier times and may knock the guard out of its hand.
    public class MC_PartShieldBreak : MC_MeleeBase
    {
        public float multiplier = 2f, disarmChance;
        public override void Modify(MC_MeleeHit h)
        {
            Unit u = h.target.unit;
            bool guarding = u.GetComponentInChildren<BlockMove>() != null || u.GetComponentInChildren<MC_PartBlock>() != null
                || u.GetComponentInChildren<MC_PartParry>() != null;
            if (!guarding) return;
            h.mult *= multiplier;
            if (!Roll(disarmChance)) return;
            HoldingHandler hands = u.holdingHandler;
            Holdable held = hands == null ? null : hands.leftObject != null ? hands.leftObject : hands.rightObject;
            if (held != null && !held.ignoreDissarm) held.LetGoOfall();
        }
    }

    // Damage grows with the weapon's speed: maxBonusPercent more at fullSpeed m/s.
    public class MC_PartVelocity : MC_MeleeBase
    {
        public float fullSpeed = 10f, maxBonusPercent = 50f;
        private Vector3 last;
        private float speed;
        private bool seen;
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            if (seen && dt > 0f) speed = (transform.position - last).magnitude / dt;
            last = transform.position;
            seen = true;
        }
        public override void Modify(MC_MeleeHit h)
        {
            h.mult *= 1f + Mathf.Clamp01(speed / Mathf.Max(0.1f, fullSpeed)) * maxBonusPercent / 100f;
        }
    }

    // The time since the last swing charges the next hit, up to maxMultiplier after chargeSeconds.
    public class MC_PartChargeUp : MC_MeleeBase
    {
        public float chargeSeconds = 2f, maxMultiplier = 2f;
        public Vector3 colour = Vector3.one;
        private float lastSwing;
        public override void Modify(MC_MeleeHit h)
        {
            float k = Mathf.Clamp01((Time.time - lastSwing) / Mathf.Max(0.01f, chargeSeconds));
            h.mult *= Mathf.Lerp(1f, maxMultiplier, k);
            if (k >= 1f) MC_FxPlus.Glow(h.point, C(colour, 1f), 2f, 0.25f, false, false, true, true);
            lastSwing = Time.time;
        }
    }

    // The hit lands again on the target after delay, at damagePercent.
    public class MC_PartEcho : MC_MeleeBase
    {
        public float delay = 0.3f, damagePercent = 50f;
        public Vector3 colour = Vector3.one;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!h.killed) h.rt.Run(Again(h.rt, h.target, h.baseDamage * h.mult * damagePercent / 100f, h.dir));
        }
        private IEnumerator Again(MC_MeleeRuntime rt, DataHandler t, float dmg, Vector3 dir)
        {
            yield return new WaitForSeconds(delay);
            if (!MC_PFx.Alive(t)) yield break;
            MC_Fx3.Punch(t.mainRig.position, dir, C(colour, 1f), 0.8f);
            rt.Hurt(t, dmg, dir, "Echo");
        }
    }

    // Each hit adds a stack of speedPerHit % attack speed, up to maxStacks; they drop after decayAfter
    // seconds without a hit.
    public class MC_PartMomentum : MC_MeleeBase
    {
        public float speedPerHit = 10f, decayAfter = 3f;
        public int maxStacks = 5;
        private int stacks;
        private float lastHit;
        public override void OnHit(MC_MeleeHit h)
        {
            stacks = Mathf.Min(maxStacks, stacks + 1);
            lastHit = Time.time;
        }
        public override float SpeedBonus(MC_MeleeRuntime rt)
        {
            if (Time.time - lastHit > decayAfter) stacks = 0;
            return stacks * speedPerHit / 100f;
        }
    }

    // The weapon's pace: attackRate times the attack speed, swingForce times the push of a hit, and a
    // pause after each swing in which the holder stands still.
    public class MC_PartTiming : MC_MeleeBase
    {
        public float attackRate = 1f, swingForce = 1f, recoveryPause;
        public override float SpeedBonus(MC_MeleeRuntime rt)
        {
            return attackRate - 1f;
        }
        public override void Modify(MC_MeleeHit h)
        {
            h.knockMul += swingForce - 1f;
        }
        public override void OnSwing(MC_MeleeRuntime rt)
        {
            if (recoveryPause > 0f) MC_TimedBuff.For(rt.Holder)?.Set("mc_recovery", 0f, 0f, 0f, recoveryPause);
        }
    }

    // A power-up form: when the holder's health falls below healthBelow % (trigger 0) or after
    // hitsNeeded hits (any other trigger), for seconds (0: for good), hits count damageMultiplier times,
    // attacks are speedPercent % faster and the weapon is weaponScale times its size; once: only one time.
    public class MC_PartForm : MC_MeleeBase
    {
        public int trigger, hitsNeeded = 10;
        public float healthBelow = 50f, seconds, damageMultiplier = 1.5f, speedPercent, weaponScale = 1f;
        public Vector3 colour = Vector3.one;
        public bool once;
        private bool active, used;
        private float until, nextAura;
        private int hits;
        private Vector3 normalScale;

        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            DataHandler me = rt.Holder;
            if (active)
            {
                if (seconds > 0f && Time.time >= until) { End(); return; }
                if (Time.time >= nextAura && me != null)
                {
                    nextAura = Time.time + 1f;
                    MC_Vfx.AuraStyle(me.mainRig.transform, C(colour, 1f), 1.1f, 0);
                }
                return;
            }
            if (used && once) return;
            bool ready = trigger == 0 ? me != null && me.health < me.maxHealth * healthBelow / 100f : hits >= hitsNeeded;
            if (ready) Begin(me);
        }

        private void Begin(DataHandler me)
        {
            active = used = true;
            hits = 0;
            until = Time.time + seconds;
            normalScale = transform.localScale;
            transform.localScale = normalScale * weaponScale;
            if (me != null) MC_FxForms.FormBurst(MC_PFx.Ground(me.mainRig.position), me.mainRig.transform, C(colour, 1f), 1f);
        }

        private void End()
        {
            active = false;
            transform.localScale = normalScale;
        }

        public override void Modify(MC_MeleeHit h)
        {
            if (active) h.mult *= damageMultiplier;
        }
        public override void OnHit(MC_MeleeHit h)
        {
            if (!active) hits++;
        }
        public override float SpeedBonus(MC_MeleeRuntime rt)
        {
            return active ? speedPercent / 100f : 0f;
        }
    }

    // A chance of leaving flames on the ground at the hit that burn foes inside for a while.
    public class MC_PartFlames : MC_MeleeBase
    {
        public float chance = 30f, radius = 1.5f, seconds = 3f, dps = 10f;
        public Vector3 colour = new Vector3(1f, 0.5f, 0.1f);
        public override void OnHit(MC_MeleeHit h)
        {
            if (!Roll(chance)) return;
            Color col = C(colour, 1f);
            MC_ZoneRunner zone = MC_ZoneRunner.Create(MC_PFx.Ground(h.point), radius, seconds, dps, 0f, null, null, h.rt.Team, true, h.by, col);
            MC_FxPlus.Flames(zone.transform, col, seconds, 20f * radius, 1.5f, 0.4f, radius);
        }
    }

    // A chance of a ring blowing out from the hit: other foes in radius take damagePercent of the hit
    // and are pushed away with force.
    public class MC_PartShockwave : MC_MeleeBase
    {
        public float chance = 100f, radius = 3f, damagePercent = 40f, force = 10f;
        public Vector3 colour = Vector3.one;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!Roll(chance)) return;
            MC_FxPlus.Shockwave(MC_PFx.Ground(h.point), 0.2f, radius, C(colour, 0.8f), 0.4f);
            foreach (DataHandler d in h.rt.Foes(h.point, radius))
            {
                if (d == h.target) continue;
                Vector3 away = MC_UnitOps.Flat(d.mainRig.position - h.point).normalized;
                h.rt.Hurt(d, h.baseDamage * h.mult * damagePercent / 100f, away, "Shockwave");
                MC_UnitOps.Impulse(d, away * force * 0.5f + Vector3.up * force * 0.15f);
            }
        }
    }

    // A chance of cracking the ground under the hit: foes in radius take damagePercent of the hit and
    // are thrown up with launch.
    public class MC_PartEarthShatter : MC_MeleeBase
    {
        public float chance = 30f, radius = 3f, damagePercent = 50f, launch = 8f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!Roll(chance)) return;
            Vector3 ground = MC_PFx.Ground(h.point);
            MC_Decals.Place(ground, "crack", new Color(0.3f, 0.25f, 0.2f, 0.85f), radius * 2f, 8f);
            MC_Rocks.Burst(ground, 6, launch, 0.2f);
            foreach (DataHandler d in h.rt.Foes(ground, radius))
            {
                h.rt.Hurt(d, h.baseDamage * h.mult * damagePercent / 100f, Vector3.up, "Earth Shatter");
                MC_UnitOps.Impulse(d, Vector3.up * launch);
            }
        }
    }

    // Every n-th swing throws a flying slash ahead that cuts each foe in its path once.
    public class MC_PartSlash : MC_MeleeBase
    {
        public int every = 3;
        public float speed = 25f, range = 12f, damagePercent = 70f, width = 2f;
        public bool onlyAtFullHealth;
        public Vector3 colour = Vector3.one;
        private int count;
        public override void OnSwing(MC_MeleeRuntime rt)
        {
            if (++count < Mathf.Max(1, every)) return;
            count = 0;
            DataHandler me = rt.Holder;
            if (me == null || onlyAtFullHealth && me.health < me.maxHealth) return;
            rt.Run(Fly(rt, me.mainRig.position, rt.ToTarget, rt.WeaponDamage * damagePercent / 100f));
        }
        private IEnumerator Fly(MC_MeleeRuntime rt, Vector3 from, Vector3 dir, float dmg)
        {
            LineRenderer arc = MC_PFx.NewLine("MC_FlyingSlash", C(colour, 1f), 0.15f, 9);
            var cut = new HashSet<DataHandler>();
            for (float gone = 0f; gone < range && arc != null; gone += speed * Time.deltaTime)
            {
                Vector3 at = from + dir * gone;
                Vector3[] pts = MC_FxRework.Arc(at, dir, Vector3.up, width * 0.5f, -60f, 60f, arc.positionCount);
                for (int i = 0; i < pts.Length; i++) arc.SetPosition(i, pts[i]);
                foreach (DataHandler d in rt.Foes(at, width * 0.5f))
                    if (cut.Add(d)) rt.Hurt(d, dmg, dir, "Flying Slash");
                yield return null;
            }
            if (arc != null) Object.Destroy(arc.gameObject);
        }
    }

    // Every n-th hit throws the target up; hopWithIt: the holder jumps after it.
    public class MC_PartUppercut : MC_MeleeBase
    {
        public int every = 3;
        public float force = 15f;
        public bool hopWithIt;
        private int count;
        public override void OnHit(MC_MeleeHit h)
        {
            if (++count < Mathf.Max(1, every)) return;
            count = 0;
            MC_UnitOps.Impulse(h.target, Vector3.up * force);
            if (hopWithIt) MC_UnitOps.Impulse(h.rt.Holder, Vector3.up * force);
        }
    }

    // A chance of the holder hopping back after a hit.
    public class MC_PartRetreat : MC_MeleeBase
    {
        public float chance = 30f, force = 6f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (Roll(chance)) MC_UnitOps.Impulse(h.rt.Holder, -h.rt.ToTarget * force + Vector3.up * force * 0.3f);
        }
    }

    // A swing at a target between minDistance and maxDistance away lunges the holder at it.
    public class MC_PartLunge : MC_MeleeBase
    {
        public float force = 8f, minDistance = 2f, maxDistance = 6f, upward;
        public override void OnSwing(MC_MeleeRuntime rt)
        {
            float dist = rt.TargetDistance;
            if (dist < minDistance || dist > maxDistance) return;
            MC_UnitOps.Impulse(rt.Holder, rt.ToTarget * force + Vector3.up * upward);
        }
    }

    // When the target is at least minDistance away (and the charge is off its cooldown), the holder
    // runs at it speedMultiplier times as fast for some seconds; the first foe it meets takes
    // damagePercent of the weapon's damage and is knocked away.
    public class MC_PartCharge : MC_MeleeBase
    {
        public float minDistance = 7f, speedMultiplier = 2f, seconds = 1f, cooldown = 8f, damagePercent = 40f, knock = 8f;
        private float until, ready;
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            DataHandler me = rt.Holder;
            if (me == null) return;
            if (Time.time >= until)
            {
                if (Time.time < ready || rt.Target == null || rt.TargetDistance < minDistance) return;
                until = Time.time + seconds;
                ready = Time.time + cooldown;
                MC_TimedBuff.For(me).Set("mc_charge", speedMultiplier, 0f, 0f, seconds);
            }
            MC_PFx.Push(me, rt.ToTarget * 10f * speedMultiplier);
            foreach (DataHandler d in rt.Foes(me.mainRig.position, 1.5f))
            {
                Vector3 dir = MC_UnitOps.Flat(d.mainRig.position - me.mainRig.position).normalized;
                rt.Hurt(d, rt.WeaponDamage * damagePercent / 100f, dir, "Charge");
                MC_UnitOps.Impulse(d, dir * knock + Vector3.up * knock * 0.3f);
                until = Time.time;
                MC_TimedBuff.For(me).Set("mc_charge", 1f, 0f, 0f, 0f);
                break;
            }
        }
    }

    // Every n-th swing the weapon stretches to multiplier times its reach (and length) for holdSeconds.
    public class MC_PartStretch : MC_MeleeBase
    {
        public int every = 3;
        public float multiplier = 2f, holdSeconds = 0.4f;
        private int count;
        private bool stretched;
        public override void OnSwing(MC_MeleeRuntime rt)
        {
            if (stretched || rt.weapon == null || ++count < Mathf.Max(1, every)) return;
            count = 0;
            rt.Run(Stretch(rt.weapon));
        }
        private IEnumerator Stretch(Weapon w)
        {
            stretched = true;
            float range = w.maxRange;
            Vector3 scale = transform.localScale;
            w.maxRange = range * multiplier;
            transform.localScale = new Vector3(scale.x, scale.y * multiplier, scale.z);
            yield return new WaitForSeconds(holdSeconds);
            if (w != null) w.maxRange = range;
            transform.localScale = scale;
            stretched = false;
        }
    }

    // A chance of blocking a melee hit (and shots with alsoRanged) from in front, within angle degrees of
    // the holder's facing: the hit loses reductionPercent of its damage.
    public class MC_PartBlock : MC_MeleeBase
    {
        public float chance = 40f, reductionPercent = 50f, angle = 150f;
        public bool alsoRanged;
        public override void OnHolderHurt(MC_MeleeRuntime rt, ref float damage, Unit damager, int kindOfHit)
        {
            if (kindOfHit != 0 && !(alsoRanged && kindOfHit == 1)) return;
            DataHandler me = rt.Holder;
            if (me == null || damager == null || damager.data == null || damager.data.mainRig == null) return;
            Vector3 to = MC_UnitOps.Flat(damager.data.mainRig.position - me.mainRig.position);
            if (Vector3.Angle(MC_UnitOps.Flat(me.mainRig.transform.forward), to) > angle * 0.5f || !Roll(chance)) return;
            damage *= 1f - Mathf.Clamp01(reductionPercent / 100f);
            Vector3 at = me.mainRig.position + to.normalized * 0.5f;
            MC_MeleeFx.Play(0, at, to, Color.white, 0.8f);
            MC_BlockEvents.Fire(me, damager, at, false);
        }
    }

    // A chance (off its cooldown) of parrying a melee hit: no damage; counter strikes the attacker back
    // with the weapon, and stagger pushes it back.
    public class MC_PartParry : MC_MeleeBase
    {
        public float chance = 30f, cooldown = 1f, stagger;
        public bool counter;
        private float ready;
        private bool countering;
        public override void OnHolderHurt(MC_MeleeRuntime rt, ref float damage, Unit damager, int kindOfHit)
        {
            if (kindOfHit != 0 || countering || Time.time < ready || damager == null || !MC_PFx.Alive(damager.data)) return;
            DataHandler me = rt.Holder;
            if (me == null || !Roll(chance)) return;
            ready = Time.time + cooldown;
            damage = 0f;
            Vector3 dir = MC_UnitOps.Flat(damager.data.mainRig.position - me.mainRig.position).normalized;
            Vector3 at = me.mainRig.position + dir * 0.5f;
            MC_MeleeFx.Play(0, at, dir, Color.white, 1f);
            MC_BlockEvents.Fire(me, damager, at, true);
            if (stagger > 0f) MC_UnitOps.Impulse(damager.data, dir * stagger + Vector3.up * stagger * 0.2f);
            if (!counter) return;
            countering = true;
            try { rt.Land(damager.data, dir, rt.GetComponents<MC_MeleeBase>()); }
            finally { countering = false; }
        }
    }

    // After a block (onBlock) or parry (onParry), off its cooldown: a bash that hits foes within
    // radius and angle in front for damagePercent of the weapon's damage and pushes them with force.
    public class MC_PartGuardBash : MC_MeleeBase
    {
        public bool onBlock = true, onParry = true;
        public float cooldown = 1.5f, radius = 2.5f, angle = 120f, force = 8f, damagePercent = 50f;
        private float ready;
        public override void OnGuard(MC_MeleeRuntime rt, Unit attacker, Vector3 point, bool parry)
        {
            if (!(parry ? onParry : onBlock) || Time.time < ready) return;
            DataHandler me = rt.Holder;
            if (me == null) return;
            ready = Time.time + cooldown;
            Vector3 facing = rt.ToTarget;
            if (attacker != null && attacker.data != null && attacker.data.mainRig != null)
            {
                Vector3 to = MC_UnitOps.Flat(attacker.data.mainRig.position - me.mainRig.position);
                if (to.sqrMagnitude > 0.0001f) facing = to.normalized;
            }
            MC_MeleeFx.Arc(me.mainRig.position, facing, radius, angle, Color.white, 0.08f, 0.2f);
            foreach (DataHandler d in rt.Foes(me.mainRig.position, radius))
            {
                Vector3 to = MC_UnitOps.Flat(d.mainRig.position - me.mainRig.position);
                if (Vector3.Angle(facing, to) > angle * 0.5f) continue;
                rt.Hurt(d, rt.WeaponDamage * damagePercent / 100f, to.normalized, "Shield Bash");
                MC_UnitOps.Impulse(d, to.normalized * force + Vector3.up * force * 0.2f);
            }
        }
    }
}
