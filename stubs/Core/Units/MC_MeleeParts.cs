// Stand-in for the core plug-in (garneno.unitcreator): the core's own melee weapon parts that the pack's
// presets name: the table of all of them by key, and here knockback, crit, heavy, cleave, chain, bleed,
// stun, silence, weaken, launch, explode, combo, reach, double, finisher (the rest are in
// MC_MeleeLooks.cs and MC_MeleeMoves.cs). Each is an MC_MeleeBase whose public fields are the preset's
// "field=value" settings.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    internal static class MC_MeleeParts
    {
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>
        {
            { "knockback", typeof(MC_PartKnockback) }, { "crit", typeof(MC_PartCrit) }, { "heavy", typeof(MC_PartHeavy) },
            { "cleave", typeof(MC_PartCleave) }, { "chain", typeof(MC_PartChain) }, { "bleed", typeof(MC_PartBleed) },
            { "stun", typeof(MC_PartStun) }, { "silence", typeof(MC_PartSilence) }, { "weaken", typeof(MC_PartWeaken) },
            { "launch", typeof(MC_PartLaunch) }, { "explode", typeof(MC_PartExplode) }, { "combo", typeof(MC_PartCombo) },
            { "reach", typeof(MC_PartReach) }, { "double", typeof(MC_PartDouble) }, { "finisher", typeof(MC_PartFinisher) },
            // MC_MeleeLooks.cs
            { "hitvisual", typeof(MC_PartHitVisual) }, { "trailplus", typeof(MC_PartTrailPlus) }, { "glow", typeof(MC_PartGlow) },
            { "impact", typeof(MC_PartImpact) }, { "decal", typeof(MC_PartDecal) }, { "element", typeof(MC_PartElement) },
            // MC_MeleeMoves.cs
            { "pierce", typeof(MC_PartPierce) }, { "lifesteal", typeof(MC_PartLifesteal) }, { "sweetspot", typeof(MC_PartSweetspot) },
            { "shatter", typeof(MC_PartShatter) }, { "armourbreak", typeof(MC_PartArmourBreak) }, { "shieldbreak", typeof(MC_PartShieldBreak) },
            { "velocity", typeof(MC_PartVelocity) }, { "chargeup", typeof(MC_PartChargeUp) }, { "echo", typeof(MC_PartEcho) },
            { "momentum", typeof(MC_PartMomentum) }, { "timing", typeof(MC_PartTiming) }, { "form", typeof(MC_PartForm) },
            { "flames", typeof(MC_PartFlames) }, { "shockwave", typeof(MC_PartShockwave) }, { "earthshatter", typeof(MC_PartEarthShatter) },
            { "slash", typeof(MC_PartSlash) }, { "uppercut", typeof(MC_PartUppercut) }, { "retreat", typeof(MC_PartRetreat) },
            { "lunge", typeof(MC_PartLunge) }, { "charge", typeof(MC_PartCharge) }, { "stretch", typeof(MC_PartStretch) },
            { "block", typeof(MC_PartBlock) }, { "parry", typeof(MC_PartParry) }, { "g_bash", typeof(MC_PartGuardBash) },
        };

        internal static Type TypeOf(string key)
        {
            return key != null && types.TryGetValue(key, out Type t) ? t : null;
        }
    }

    public class MC_PartKnockback : MC_MeleeBase
    {
        public int mode;
        public float force = 10f;
        public override void OnHit(MC_MeleeHit h)
        {
            Vector3 away = MC_UnitOps.Flat(h.dir).normalized;
            MC_UnitOps.Impulse(h.target, (mode == 1 ? -away : away) * force * 0.5f + Vector3.up * force * 0.15f);
        }
    }

    public class MC_PartCrit : MC_MeleeBase
    {
        public float chance = 20f, multiplier = 2f;
        public Vector3 colour = Vector3.one;
        public override void Modify(MC_MeleeHit h)
        {
            if (!Roll(chance)) return;
            h.crit = true;
            h.mult *= multiplier;
        }
    }

    // Every n-th hit is a heavy one.
    public class MC_PartHeavy : MC_MeleeBase
    {
        public int every = 3;
        public float damageMultiplier = 2f, knockback = 5f, shake;
        public Vector3 colour = Vector3.one;
        private int count;
        public override void Modify(MC_MeleeHit h)
        {
            if (++count < Mathf.Max(1, every)) return;
            count = 0;
            h.heavy = true;
            h.mult *= damageMultiplier;
            h.knockMul += knockback / 10f;
        }
    }

    // The hit also lands on foes in an arc in front, at a share of its damage.
    public class MC_PartCleave : MC_MeleeBase
    {
        public float radius = 2.5f, arc = 120f, damagePercent = 50f;
        public int maxTargets = 3;
        public Vector3 colour = Vector3.one;
        public override void OnHit(MC_MeleeHit h)
        {
            int n = 0;
            foreach (DataHandler d in h.rt.Foes(h.rt.HolderPos, radius))
            {
                if (d == h.target || n >= maxTargets) continue;
                Vector3 to = MC_UnitOps.Flat(d.mainRig.position - h.rt.HolderPos);
                if (Vector3.Angle(h.rt.ToTarget, to) > arc * 0.5f) continue;
                n++;
                h.rt.Hurt(d, h.baseDamage * h.mult * damagePercent / 100f, to.normalized, "Cleave");
            }
        }
    }

    // The hit jumps on to nearby foes.
    public class MC_PartChain : MC_MeleeBase
    {
        public float chance = 100f, range = 5f, damagePercent = 50f;
        public int jumps = 2;
        public Vector3 colour = Vector3.one;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!Roll(chance)) return;
            var hit = new HashSet<DataHandler> { h.target };
            Vector3 from = h.point;
            float dmg = h.baseDamage * h.mult;
            for (int i = 0; i < jumps; i++)
            {
                DataHandler next = null;
                float best = range;
                foreach (DataHandler d in h.rt.Foes(from, range))
                {
                    float dist = (d.mainRig.position - from).magnitude;
                    if (!hit.Contains(d) && dist < best) { best = dist; next = d; }
                }
                if (next == null) return;
                dmg *= damagePercent / 100f;
                MC_PFx.Bolt(from, next.mainRig.position, new Color(colour.x, colour.y, colour.z), 0.05f, 0.25f);
                h.rt.Hurt(next, dmg, (next.mainRig.position - from).normalized, "Chain");
                hit.Add(next);
                from = next.mainRig.position;
            }
        }
    }

    public class MC_PartBleed : MC_MeleeBase
    {
        public float damagePerSecond = 5f, duration = 3f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!MC_PFx.Alive(h.target)) return;
            MC_Bleeding b = h.target.unit.GetComponent<MC_Bleeding>() ?? h.target.unit.gameObject.AddComponent<MC_Bleeding>();
            b.Add(damagePerSecond, duration, true, h.by);
        }
    }

    public class MC_PartStun : MC_MeleeBase
    {
        public float duration = 0.5f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (MC_PFx.Alive(h.target)) MC_StatusRunner.Apply(h.target, MC_StatusRunner.Kind.Stun, duration, 0f, h.point, Color.white, h.rt.Team);
        }
    }

    public class MC_PartSilence : MC_MeleeBase
    {
        public float duration = 2f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (!MC_PFx.Alive(h.target)) return;
            MC_UnitState.Hold<MC_Silenced>(h.target, duration);
        }
    }

    public class MC_PartWeaken : MC_MeleeBase
    {
        public float attackPercent = 25f, duration = 3f;
        public override void OnHit(MC_MeleeHit h)
        {
            MC_TimedBuff.For(h.target)?.Set("mc_weaken", 1f, -attackPercent / 100f, 0f, duration);
        }
    }

    public class MC_PartLaunch : MC_MeleeBase
    {
        public float force = 30f;
        public override void OnHit(MC_MeleeHit h)
        {
            MC_UnitOps.Impulse(h.target, Vector3.up * force * 0.4f);
        }
    }

    public class MC_PartExplode : MC_MeleeBase
    {
        public float damage = 30f, radius = 2f, force = 200f, fxScale = 1f;
        public override void OnHit(MC_MeleeHit h)
        {
            MC_ExplosionHelper.Explode(h.point, damage, radius, force, null, fxScale, null, true, h.rt.Team, h.by);
        }
    }

    // Hits in quick succession build up damage and speed.
    public class MC_PartCombo : MC_MeleeBase
    {
        public int steps = 3;
        public float damagePerStep = 10f, speedPerStep = 10f;
        private int step;
        private float last;
        public override void Modify(MC_MeleeHit h)
        {
            step = Time.time - last < 2f ? Mathf.Min(step + 1, steps) : 0;
            last = Time.time;
            h.mult *= 1f + step * damagePerStep / 100f;
        }
        public override float SpeedBonus(MC_MeleeRuntime rt)
        {
            return Time.time - last < 2f ? step * speedPerStep / 100f : 0f;
        }
    }

    public class MC_PartReach : MC_MeleeBase
    {
        public float multiplier = 1.5f;
        private bool done;
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            if (done || rt.weapon == null) return;
            done = true;
            rt.weapon.maxRange *= multiplier;
        }
    }

    // A chance of a second hit a moment later.
    public class MC_PartDouble : MC_MeleeBase
    {
        public float chance = 25f, delay = 0.25f;
        public override void OnHit(MC_MeleeHit h)
        {
            if (h.killed || !Roll(chance)) return;
            h.rt.Run(Again(h.rt, h.target, h.baseDamage * h.mult, h.dir));
        }
        private IEnumerator Again(MC_MeleeRuntime rt, DataHandler t, float dmg, Vector3 dir)
        {
            yield return new WaitForSeconds(delay);
            rt.Hurt(t, dmg, dir, "Double");
        }
    }

    // After enough hits in a window, the next hit is a finisher.
    public class MC_PartFinisher : MC_MeleeBase
    {
        public int hitsNeeded = 5, style;
        public float window = 2.5f, damageMultiplier = 2f;
        public Vector3 colour = Vector3.one;
        private int hits;
        private float last;
        public override void Modify(MC_MeleeHit h)
        {
            hits = Time.time - last <= window ? hits + 1 : 1;
            last = Time.time;
            if (hits < hitsNeeded) return;
            hits = 0;
            h.heavy = true;
            h.mult *= damageMultiplier;
        }
    }
}
