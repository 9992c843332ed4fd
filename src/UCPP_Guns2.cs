/*
 * Three gun behaviours that reshape a ranged weapon's fire, plus a shared burn-over-time system.
 * The fan gun fires its last rounds faster and wider. The spin gun ramps its cooldown with a spin
 * value and only allows fire once spun up. The flame gun damages, pushes and burns every enemy in
 * a cone each shot. The fan and spin guns store the weapon values they change on their first frame
 * and restore them on destroy. Burns live in one static table that a single component, created on
 * first use, ticks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    // ====================================================================
    //  Fan-fire
    // ====================================================================
    public class MC_GunFan : MC_GunBase
    {
        /// <summary>
        /// Rounds left in the magazine that count as the burst; read as at least 1.
        /// </summary>
        public int   lastRounds     = 3;
        public float rateMultiplier = 2.6f;
        public float extraSpread    = 3f;

        /// <summary>
        /// Weapon values from the first Update; the burst scales from these, so its own changes
        /// never compound.
        /// </summary>
        private float baseCooldown;
        private float baseSpread;
        private bool  captured;
        private bool  fanning;

        private void Update()
        {
            if (rw == null) return;
            if (!captured)
            {
                captured     = true;
                baseCooldown = rw.internalCooldown;
                baseSpread   = rw.spread;
            }

            int ammo     = rw.GetAmmo();
            // A burst needs a magazine larger than one round. With the default 3 and a magazine of
            // 8, the last 3, 2 and 1 rounds fire at the base cooldown divided by 2.6 (the divisor
            // is floored at 0.2) and with 3 extra spread.
            bool inBurst = rw.magSize > 1 && ammo > 0 && ammo <= Mathf.Max(1, lastRounds);
            fanning = inBurst;

            // Both values are rewritten every frame, so leaving the burst, as on reload, brings
            // back the base values.
            rw.internalCooldown = inBurst ? baseCooldown / Mathf.Max(0.2f, rateMultiplier) : baseCooldown;
            rw.spread           = baseSpread + (inBurst ? extraSpread : 0f);
        }

        protected override void OnShot()
        {
            // Sparks appear only during the burst and only when the effect budget allows.
            if (!fanning || muzzle == null || !MC_FxBudget.Allow()) return;
            MC_Guns2Fx.Sparks(muzzle.position, new Color(1f, 0.8f, 0.4f), 3);
        }

        private void OnDestroy()
        {
            if (captured && rw != null)
            {
                rw.internalCooldown = baseCooldown;
                rw.spread           = baseSpread;
            }
        }
    }

    // ====================================================================
    //  Spin-up
    // ====================================================================
    public class MC_GunSpin : MC_GunBase
    {
        public float spinUpSeconds   = 1.3f;
        public float spinDownSeconds = 1.6f;
        public float slowCooldown    = 0.45f;
        public float fastCooldown    = 0.07f;
        /// <summary>
        /// Spin level, from 0 to 1, the weapon must reach before it may fire.
        /// </summary>
        public float firesAbove      = 0.3f;

        private float spin;
        private float lastShot = -99f;
        private bool  captured;
        private bool  baseRandom;
        private AudioSource whirr;
        private MC_GunModel model;

        private void Update()
        {
            if (rw == null) return;
            if (!captured)
            {
                captured   = true;
                baseRandom = rw.randomCooldown;
                // Random cooldown stays off while the spin sets the cooldown; the old value is put
                // back on destroy.
                rw.randomCooldown = false;
                model = GetComponent<MC_GunModel>();
            }

            DataHandler o = Holder;
            // The gun revs while its holder is alive, has a target within 1.15 times the weapon
            // range, and a battle is on.
            bool revving = o != null && !o.Dead && o.targetMainRig != null
                        && o.distanceToTarget <= rw.maxRange * 1.15f
                        && MC_Battle.InBattleNow();
            if (Time.time - lastShot < 0.5f) revving = true;   // keep spinning through its own fire

            // Spin changes linearly: from 0 to 1 in spinUpSeconds, and back down in
            // spinDownSeconds, each floored at 0.05 s. At 60 fps with 1.3 s, that is about 0.0128
            // a frame.
            float rate = Time.deltaTime / Mathf.Max(0.05f, revving ? spinUpSeconds : spinDownSeconds);
            spin = Mathf.Clamp01(spin + (revving ? rate : -rate));

            // Squaring the spin keeps fire slow early: at spin 0.5 the cooldown is 0.45 + (0.07 −
            // 0.45) × 0.25 = 0.355.
            rw.internalCooldown = Mathf.Lerp(slowCooldown, fastCooldown, spin * spin);
            rw.allowedToFire    = spin >= firesAbove;

            if (model != null) model.Spin01 = spin;
            Whirr();
        }

        private void Whirr()
        {
            // The loop stops when sound is off or the spin is nearly zero; otherwise its volume
            // and pitch follow the spin directly.
            if (!SoundWanted || spin < 0.02f)
            {
                if (whirr != null && whirr.isPlaying) whirr.Stop();
                return;
            }
            if (whirr == null) whirr = MC_Guns2Fx.Loop(gameObject, "whirr", 22f);
            if (!whirr.isPlaying) whirr.Play();
            whirr.volume = 0.16f * spin * MC_Guns2Fx.Volume;
            whirr.pitch  = 0.45f + 1.15f * spin;
        }

        protected override void OnShot() { lastShot = Time.time; }

        private void OnDestroy()
        {
            if (captured && rw != null)
            {
                rw.allowedToFire  = true;
                rw.randomCooldown = baseRandom;
            }
            if (whirr != null) UnityEngine.Object.Destroy(whirr);
        }
    }

    // ====================================================================
    //  Flame thrower — a cone that keeps burning
    // ====================================================================
    //  Anything caught in the cone picks up a stack of Burn that ticks on
    //  its own.
    // ====================================================================
    public class MC_GunFlame : MC_GunBase
    {
        public float range        = 9f;
        public float angle        = 20f;      // half angle, degrees
        public float damagePerShot = 7f;
        public float burnPerStack = 5f;
        public int   maxStacks    = 6;
        public float burnSeconds  = 4f;
        public float push         = 0.5f;
        public Vector3 colour     = new Vector3(1f, 0.5f, 0.12f);

        private ParticleSystem jet;
        private Light glow;
        private float fireUntil;
        private AudioSource roar;

        /// <summary>
        /// The particle jet is built only when the fire style is not cel. The light is made either
        /// way, 1.2 units ahead of the muzzle, and stays dark until firing.
        /// </summary>
        protected override void Ready()
        {
            if (muzzle == null) return;
            if (!MC_FxStyle.IsCel(MC_FxStyle.Family.Fire))
                jet = MC_Guns2Fx.FlameJet(muzzle, C(colour, 1f), range, angle);

            var g = new GameObject("MC_FlameLight");
            g.transform.SetParent(muzzle, false);
            g.transform.localPosition = Vector3.forward * 1.2f;
            glow = g.AddComponent<Light>();
            glow.type      = LightType.Point;
            glow.color     = C(colour, 1f);
            glow.range     = 6f;
            glow.intensity = 0f;
            glow.shadows   = LightShadows.None;
        }

        protected override void OnShot()
        {
            // Firing lasts 1.8 cooldowns, and at least 0.2 s, so steady fire keeps the jet, light
            // and sound on between shots. For example, a 0.1 s cooldown gives 0.18, raised to 0.2.
            fireUntil = UnityEngine.Time.time + Mathf.Max(0.2f, (rw != null ? rw.internalCooldown : 0.1f) * 1.8f);
            Cone();

            // Cel: the jet body is not there, so the fire is made of the same
            // sprites bursting over the cone each shot.
            if (jet == null && Time.time >= nextCel && muzzle != null && MC_FxBudget.Allow())
            {
                nextCel = Time.time + 0.09f;
                // A random direction near forward, offset by the tangent of half of angle. The
                // sprite goes 1.2 to max(2, 0.8 × range) units along it, at most once every 0.09
                // s.
                var dir = (muzzle.forward + UnityEngine.Random.insideUnitSphere
                       * Mathf.Tan(angle * 0.5f * Mathf.Deg2Rad)).normalized;
                MC_FxStyle.Fire(muzzle.position + dir * UnityEngine.Random.Range(1.2f, Mathf.Max(2f, range * 0.8f)),
                                C(colour, 1f), UnityEngine.Random.Range(0.8f, 1.5f), 0.45f, MC_FxStyle.Family.Fire);
            }
        }

        /// <summary>
        /// Earliest time for the next cel fire burst.
        /// </summary>
        private float nextCel;

        private void Cone()
        {
            DataHandler o = Holder;
            if (o == null || muzzle == null) return;
            Vector3 at  = muzzle.position;
            Vector3 fwd = muzzle.forward;
            Unit by = o.unit;

            foreach (DataHandler h in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(h) || h == o) continue;
                if (h.team == o.team) continue;
                Vector3 to = h.mainRig.position - at;
                float d = to.magnitude;
                if (d > range + 0.9f) continue;
                // Within the cone, allowing the target's own size either way.
                float slop = d > 0.6f ? Mathf.Atan2(0.9f, d) * Mathf.Rad2Deg : 90f;
                if (Vector3.Angle(fwd, to) > angle + slop) continue;

                // Each target in the cone takes direct damage, an optional push along the muzzle's
                // forward and one more burn stack.
                MC_PFx.Damage(h, damagePerShot, fwd, by);
                if (push > 0f) MC_PB.Knock(h, fwd * push);
                MC_Guns2Burn.Add(h, by, burnPerStack, maxStacks, burnSeconds, C(colour, 1f));
            }
        }

        private void Update()
        {
            bool firing = Time.time < fireUntil;

            if (jet != null)
            {
                var em = jet.emission;
                // Emission runs only while firing, scaled by the global particle setting.
                em.rateOverTime = firing ? 160f * MC_CombatHooks.Particles : 0f;
            }
            if (glow != null)
                glow.intensity = firing
                    ? 2.2f + UnityEngine.Random.value * 0.8f
                    : Mathf.MoveTowards(glow.intensity, 0f, UnityEngine.Time.deltaTime * 8f);

            bool wanted = firing && SoundWanted;
            if (wanted && roar == null) roar = MC_Guns2Fx.Loop(gameObject, "whoosh", 20f);
            if (roar == null) return;
            if (wanted && !roar.isPlaying) roar.Play();
            // The roar fades in and out at 2.5 per second and stops only once silent.
            roar.volume = Mathf.MoveTowards(roar.volume, wanted ? 0.22f * MC_Guns2Fx.Volume : 0f,
                                            UnityEngine.Time.deltaTime * 2.5f);
            if (!wanted && roar.volume <= 0.001f && roar.isPlaying) roar.Stop();
        }

        private void OnDestroy()
        {
            // The jet and light sit on their own objects under the muzzle, so those objects are
            // destroyed with them.
            if (jet  != null) UnityEngine.Object.Destroy(jet.gameObject);
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
            if (roar != null) UnityEngine.Object.Destroy(roar);
        }
    }

    /// <summary>
    /// The burn: stacks of Burn a flame thrower puts on what it hits.
    /// Shared, keyed by target, ticking on its own — so it carries across
    /// guns and keeps going when the trigger comes up.
    /// </summary>
    public class MC_Guns2Burn : MonoBehaviour
    {
        private class State
        {
            /// <summary>
            /// One target's burn: stacks, expiry, damage per stack per second, source unit, next
            /// tick, when flames may next show, and colour.
            /// </summary>
            public int stacks;
            public float until, dps;
            public Unit by;
            public float next;
            public float flamesUntil;
            public Color colour;
        }

        private static MC_Guns2Burn instance;
        private static readonly Dictionary<DataHandler, State> burning
            = MC_BattleReset.Track(new Dictionary<DataHandler, State>());

        public static int Stacks(DataHandler d)
        {
            State s;
            // An expired entry still in the table reads as zero stacks.
            return (d != null && burning.TryGetValue(d, out s) && Time.time < s.until) ? s.stacks : 0;
        }

        public static void Add(DataHandler target, Unit by, float dps, int maxStacks,
                               float seconds, Color colour)
        {
            if (!MC_PFx.Alive(target)) return;
            // The ticking component is created on the first Add and serves every burn after that.
            if (instance == null)
            {
                var go = new GameObject("MC_GunBurn");
                instance = go.AddComponent<MC_Guns2Burn>();
            }
            State s;
            // An expired or new burn starts from zero stacks, with its first tick half a second
            // away; a live burn keeps its tick timing.
            if (!burning.TryGetValue(target, out s) || Time.time >= s.until)
            {
                s = new State { next = Time.time + 0.5f };
                burning[target] = s;
            }
            // Adds one stack, capped at maxStacks (at least 1), and resets the expiry to now plus
            // seconds (at least 0.5); damage, source and colour take the latest values.
            s.stacks = Mathf.Min(Mathf.Max(1, maxStacks), s.stacks + 1);
            s.until  = Time.time + Mathf.Max(0.5f, seconds);
            s.dps    = dps;
            s.by     = by;
            s.colour = colour;
        }

        private readonly List<DataHandler> scratch = new List<DataHandler>();

        private void Update()
        {
            if (burning.Count == 0) return;
            scratch.Clear();
            // Iterates a copy of the keys so entries can be removed inside the loop.
            scratch.AddRange(burning.Keys);
            foreach (DataHandler d in scratch)
            {
                State s = burning[d];
                if (d == null || !MC_PFx.Alive(d) || Time.time >= s.until) { burning.Remove(d); continue; }
                if (Time.time < s.next) continue;
                s.next = Time.time + 0.5f;

                // Ticks every 0.5 s for half the per-second rate: 3 stacks at 5 each deal 7.5 per
                // tick, or 15 a second.
                MC_PFx.Damage(d, s.stacks * s.dps * 0.5f, Vector3.up, s.by);

                if (Time.time >= s.flamesUntil && MC_FxBudget.Allow())
                {
                    // Flames show at most every 1.5 s per target, only when the budget allows, and
                    // grow with the stack count.
                    s.flamesUntil = Time.time + 1.5f;
                    // In a cel style the fire is that style's sprite, the
                    // same look as the flame thrower itself.
                    if (MC_FxStyle.IsCel(MC_FxStyle.Family.Fire))
                        MC_FxStyle.Fire(d.mainRig.position, s.colour,
                                        0.9f + 0.15f * s.stacks, 1.5f, MC_FxStyle.Family.Fire);
                    else
                        MC_FxPlus.Flames(d.mainRig.transform, s.colour, 1.5f,
                                         30f + 12f * s.stacks, 1.4f, 0.3f, 0.45f);
                }
            }
        }
    }
}
