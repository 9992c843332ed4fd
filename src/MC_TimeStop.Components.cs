/*
 * Provides runtime pieces for stopped time and bombs: a runner whose destruction resumes a stop, a
 * damper for listener volume, a self-moving knife and a timed bomb. MC_TimeStopRunner ties a
 * Stop's lifetime to a GameObject, so destroying that object ends the stop unless it was already
 * resumed. MC_Knife and MC_KQBomb search MC_PFx.Units() for targets and deal damage through
 * MC_AnimeKit.Hurt with the MC_AbilityCtx they were given; without a ctx they hurt no one. The
 * bomb's blast runs as a coroutine on MC_AbilityKit.Runner, so it continues after the bomb
 * component removes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    /// <summary>A stopped-time effect has this mono attached to it; destroying the effect resumes time.</summary>
    public class MC_TimeStopRunner : MonoBehaviour
    {
        public MC_TimeStop.Stop stop;

        private void OnDestroy()
        {
            // Checking Active first keeps a Stop that was already resumed elsewhere from being
            // resumed a second time.
            if (this.stop != null && MC_TimeStop.Active.Contains(this.stop))
            {
                MC_TimeStop.Resume(this.stop);
            }
        }
    }

    /// <summary>Lowers the listener volume while time is stopped; Release eases it back up.</summary>
    public class MC_TSHush : MonoBehaviour
    {
        /// <summary>
        /// -1 marks that Start has not captured the volume yet; Update and OnDestroy leave the
        /// listener alone until then.
        /// </summary>
        private float saved = -1f;
        private float target;
        public void Release() { this.target = this.saved; }
        /// <summary>
        /// Aims for 18% of the starting volume, so a volume of 1.0 eases toward 0.18.
        /// </summary>
        private void Start() { this.saved = AudioListener.volume; this.target = this.saved * 0.18f; }
        private void Update()
        {
            // The unscaled delta keeps the fade moving even when timeScale is lowered. The rate
            // covers a full 0-to-1 volume change in 0.4 s, so going from 1.0 to 0.18 takes about
            // 0.33 s.
            if (this.saved >= 0f) AudioListener.volume = Mathf.MoveTowards(AudioListener.volume, this.target, Time.unscaledDeltaTime / 0.4f);
        }
        /// <summary>
        /// Restores the captured volume at once, whether or not Release has finished easing it
        /// back.
        /// </summary>
        private void OnDestroy() { if (this.saved >= 0f) AudioListener.volume = this.saved; }
    }

    /// <summary>
    /// A throwing knife. Motion is Unity-time; it can freeze in place until released,
    /// and it homes on its target when asked. Damage goes through the wired Hurt.
    /// </summary>
    public class MC_Knife : MonoBehaviour
    {
        private MC_AbilityCtx c;
        private Vector3 dir;
        private float speed;
        private float damage;
        private DataHandler target;
        private bool homing;
        private bool frozen;
        private float freezeAt = -1f;
        private float age;
        private Vector3 shake;

        /// <summary>
        /// Builds the visible knife from three cube parts and a short trail, then attaches the
        /// moving component. Speed is floored at 5, and the object is destroyed after 8 seconds
        /// whatever its own state.
        /// </summary>
        public static MC_Knife Make(MC_AbilityCtx c, Vector3 at, Vector3 dir, float speed, float damage, DataHandler target, bool homing)
        {
            GameObject go = new GameObject("MC_Knife");
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(dir);
            MC_Stands.Part(go.transform, MC_Stands.Cube, MC_Stands.Solid, new Color(0.85f, 0.88f, 0.92f), new Vector3(0, 0, 0.18f), new Vector3(0.05f, 0.012f, 0.36f), default(Vector3), true);
            MC_Stands.Part(go.transform, MC_Stands.Cube, MC_Stands.Solid, new Color(0.2f, 0.15f, 0.12f), new Vector3(0, 0, -0.08f), new Vector3(0.035f, 0.03f, 0.16f), default(Vector3), true);
            MC_Stands.Part(go.transform, MC_Stands.Cube, MC_Stands.Solid, new Color(0.75f, 0.65f, 0.30f), new Vector3(0, 0, 0), new Vector3(0.12f, 0.025f, 0.025f), default(Vector3), true);
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.SoftLine, true);
            tr.time = 0.12f;
            tr.widthMultiplier = 0.06f;
            tr.startColor = new Color(0.9f, 0.95f, 1f, 0.8f);
            tr.endColor = new Color(0.9f, 0.95f, 1f, 0f);
            MC_Knife k = go.AddComponent<MC_Knife>();
            k.c = c; k.dir = dir; k.speed = Mathf.Max(5f, speed); k.damage = damage; k.target = target; k.homing = homing;
            UnityEngine.Object.Destroy(go, 8f);
            return k;
        }

        /// <summary>
        /// The delay is compared with age, so it counts from spawn or from the last Release.
        /// </summary>
        public void FreezeAfter(float seconds) { this.freezeAt = seconds; }

        /// <summary>Unfreezes the knife; it homes in again and its lifetime restarts.</summary>
        public void Release()
        {
            // Resetting age restarts the 3-second flight limit in Update, while the 8-second
            // destroy set in Make keeps running.
            this.frozen = false; this.freezeAt = -1f; this.homing = true; this.age = 0f;
        }

        private void Update()
        {
            this.age += Time.deltaTime;
            // Freezing happens once per FreezeAfter call; clearing freezeAt stops it from
            // triggering again.
            if (this.freezeAt >= 0f && this.age >= this.freezeAt && !this.frozen)
            {
                this.frozen = true;
                this.freezeAt = -1f;
                MC_FxPlus.Glow(transform.position, new Color(0.9f, 0.95f, 1f), 0.6f, 0.2f, false);
            }

            if (this.frozen)
            {
                // The jitter is added to the current position every frame rather than around a
                // fixed point, so a frozen knife drifts slightly in a random walk.
                this.shake = UnityEngine.Random.insideUnitSphere * 0.004f;
                transform.position += this.shake;
                return;
            }
            if (this.homing && this.target != null && MC_PFx.Alive(this.target))
            {
                Vector3 want = (this.target.mainRig.position - transform.position).normalized;
                // Turns at most 6 radians per second toward the target, so the path curves rather
                // than snapping onto it.
                this.dir = Vector3.RotateTowards(this.dir, want, 6f * Time.deltaTime, 0f).normalized;
            }
            transform.position += this.dir * this.speed * Time.deltaTime;
            transform.rotation = Quaternion.LookRotation(this.dir);

            foreach (DataHandler u in MC_PFx.Units())
            {
                // Only living units off the ctx's team are hit. The first one within 0.7 units of
                // its main rig takes the damage and ends the knife.
                if (!MC_PFx.Alive(u) || this.c == null || u.team == this.c.Team)
                {
                    continue;
                }
                if ((u.mainRig.position - transform.position).magnitude < 0.7f)
                {
                    MC_AnimeKit.Hurt(this.c, u, this.damage, this.dir * 2f, 0.5f);
                    MC_FxPlus.Streaks(transform.position, new Color(0.9f, 0.95f, 1f), 8, 5f, 0.20f, 0.06f, 0.6f);
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
            }

            // A frozen knife returns before this check, so it is not removed here while frozen,
            // and Release resets age before it moves again.
            if (this.age > 3f)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// A bomb attached to a unit. It pulses until its fuse runs out or the unit dies, then
    /// the owner's stand says *click* and it detonates, hurting its carrier and nearby enemies.
    /// </summary>
    public class MC_KQBomb : MonoBehaviour
    {
        public DataHandler owner;     // whose stand sets it off
        public DataHandler data;      // the unit carrying the bomb
        public MC_AbilityCtx ctx;
        public float until;
        public float damage;
        public float selfMult = 2f;
        public float radius = 3f;
        public bool chain;            // close enemies caught in the blast get a bomb of their own
        public bool onTouch = true;
        public Color colour = new Color(0.95f, 0.7f, 0.85f);
        private float nextPulse;
        private bool done;

        private void Update()
        {
            // A carrier that died or disappeared sets the bomb off at once, but only if the
            // carrier reference remains. The component then removes itself, and Boom carries on
            // because it runs on another object.
            if (this.data == null || this.data.Dead)
            {
                if (!this.done && this.data != null) Detonate();
                UnityEngine.Object.Destroy(this);
                return;
            }
            if (Time.time >= this.nextPulse && this.data.mainRig != null)
            {
                this.nextPulse = Time.time + 0.35f;
                MC_FxPlus.Glow(this.data.mainRig.position, this.colour, 1.6f, 0.30f, false);
            }
            if (Time.time >= this.until)
            {
                Detonate();
            }
        }

        public void Detonate()
        {
            // The done flag lets the bomb blast only once, whether Detonate comes from Update's
            // death path, the fuse or an outside call.
            if (this.done) return;
            this.done = true;
            MC_AbilityKit.Runner.StartCoroutine(Boom());
        }

        private IEnumerator Boom()
        {
            if (this.owner != null && this.owner.mainRig != null)
            {
                MC_WorldText.Show(this.owner.mainRig.position + Vector3.up * 1.6f, "*click*",
                    this.colour, 0.9f, 0.8f, true, default(Vector3));
                MC_Stand.Summon(this.owner, MC_StandsAb.Get(6, this.ctx), 1.0f, 0.8f);
            }
            // The 0.15 s pause separates the owner's cue from the blast; if the carrier is gone by
            // then, nothing explodes.
            yield return new WaitForSeconds(0.15f);
            if (this.data == null || this.data.mainRig == null)
            {
                UnityEngine.Object.Destroy(this);
                yield break;
            }
            Vector3 at = this.data.mainRig.position;
            MC_FxPlus.Glow(at, Color.white, 4f, 0.2f, true);
            MC_FxPlus.Glow(at, this.colour, 6f, 0.45f, false);
            MC_FxPlus.Streaks(at, new Color(1f, 0.6f, 0.3f), 40, 12f, 0.5f, 0.14f, 0.6f);
            MC_Vfx.Burst(at, new Color(1f, 0.55f, 0.25f), 70, 9f, 0.5f, 0.7f, 0.4f, 0.4f);
            MC_Feel.Aftermath(at, this.radius, new Color(1f, 0.55f, 0.25f));
            MC_CamShake.Shake(0.25f, 0.35f);

            if (this.ctx != null && MC_PFx.Alive(this.data))
            {
                // The carrier takes damage times selfMult (twice by default) and a push straight
                // up.
                MC_AnimeKit.Hurt(this.ctx, this.data, this.damage * this.selfMult, Vector3.up, 8f);
            }
            foreach (DataHandler u in MC_PFx.Units())
            {
                // The carrier is skipped here because it was already hurt above.
                if (this.ctx == null || !MC_PFx.Alive(u) || u == this.data || u.team == this.ctx.Team)
                {
                    continue;
                }
                Vector3 d = u.mainRig.position - at;
                float dist = d.magnitude;
                if (dist <= this.radius)
                {
                    MC_AnimeKit.Hurt(this.ctx, u, this.damage, MC_AnimeKit.Flat(u.mainRig.position - at) * 8f, 4f);
                    // Chaining goes one level deep, because the new bomb's chain stays false. With
                    // damage 100 and radius 3, an enemy within 1.5 gets a bomb that blows 0.4 s
                    // later for 60 damage with radius 2.4 and selfMult 1.
                    if (this.chain && dist < 1.5f && u.unit != null && u.unit.GetComponent<MC_KQBomb>() == null)
                    {
                        MC_KQBomb b = u.unit.gameObject.AddComponent<MC_KQBomb>();
                        b.owner = this.owner; b.data = u; b.ctx = this.ctx;
                        b.until = Time.time + 0.4f; b.damage = this.damage * 0.6f; b.radius = this.radius * 0.8f;
                        b.selfMult = 1f;
                    }
                }
            }
            UnityEngine.Object.Destroy(this);
        }
    }
}
