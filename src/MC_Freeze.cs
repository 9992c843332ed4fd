using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // The one time slowdown. Anything that wants to freeze a unit or a projectile asks here.
    // Units are held with held position and rotation instead of motion, with their damage taken
    // while held and released together as one hit and one push. A projectile is paused as it was.
    public static class MC_Freeze
    {
        /// <summary>
        /// Only these two maps are registered with MC_BattleReset.Track. The rest are emptied by
        /// Tick outside battle.
        /// </summary>
        private static readonly Dictionary<DataHandler, UnitEntry> units = MC_BattleReset.Track(new Dictionary<DataHandler, UnitEntry>());
        private static readonly Dictionary<GameObject, ShotEntry> shots = MC_BattleReset.Track(new Dictionary<GameObject, ShotEntry>());
        private static readonly Dictionary<ParticleSystem, HashSet<object>> effects = new Dictionary<ParticleSystem, HashSet<object>>();
        private static readonly Dictionary<ParticleSystem, SlowFx> slowFx = new Dictionary<ParticleSystem, SlowFx>();
        private static float nextScan;
        private static bool wasSlow;
        private static readonly Dictionary<object, float> holderRate = new Dictionary<object, float>();
        private static readonly Dictionary<object, float> holderSeen = new Dictionary<object, float>();
        private static readonly Dictionary<int, Scaled> scaled = new Dictionary<int, Scaled>();
        private static readonly List<TrailEase> easing = new List<TrailEase>();
        private static MC_FreezeRunner runner;
        private static bool installed;

        /// <summary>
        /// kTrailLong caps slowed trails, kTrailHeld freezes held ones, and kTrailEase is the ease
        /// time in seconds.
        /// </summary>
        private const float kTrailLong = 1000f;
        private const float kTrailHeld = 100000f;
        private const float kTrailEase = 0.4f;

        class UnitEntry
        {
            public DataHandler d;
            public readonly List<MC_TimeStop.Frozen> rigs = new List<MC_TimeStop.Frozen>();
            /// <summary>
            /// Maps each holder to the time its hold expires.
            /// </summary>
            public readonly Dictionary<object, float> holders = new Dictionary<object, float>();
            public bool holdDamage;
            public float damage, mult = 1f;
            public Vector3 push;
            public float pushMax;
            public Unit by;
            // Where a crawl has carried them. What it started from is kept, so only what
            // the crawl added goes on top of the held motion when they are let go.
            public bool driftInit;
            public Vector3 drift, drift0;
            public float clear, groundY, nextGround;
        }
        class ShotEntry
        {
            public readonly List<Behaviour> off = new List<Behaviour>();
            public readonly List<MC_TimeStop.Frozen> rigs = new List<MC_TimeStop.Frozen>();
            public readonly Dictionary<TrailRenderer, float> trails = new Dictionary<TrailRenderer, float>();
            public readonly List<ParticleSystem> particles = new List<ParticleSystem>();
            public readonly HashSet<object> holders = new HashSet<object>();
            public float since;
        }
        class SlowFx
        {
            public float speed;
            public readonly HashSet<object> holders = new HashSet<object>();
        }
        class Scaled { public Animator anim; public TrailRenderer trail; public float orig, since; }
        class TrailEase { public TrailRenderer tr; public float from, to, t0; }

        // What the running frame said, applied once the frame has reached us.
        static void EnsureRunner()
        {
            // The runner is created once. The rate provider is set again on every call.
            if (runner == null) runner = new GameObject("MC_TS_FreezeRunner").AddComponent<MC_FreezeRunner>();
            MC_ShotClock.RateProvider = RateFor;
        }
        static float KeysRate(IEnumerable<object> keys)
        {
            var min = 1f;
            // A holder with no written rate counts as 0, so it stops the thing outright. With no
            // keys the result is 1. Example: rates 0.5 and 0.2 give 0.2.
            foreach (var c in keys) min = Mathf.Min(min, holderRate.TryGetValue(c, out var r) ? r : 0f);
            return min;
        }
        // The rate a hand is moving at, for the player. 1 when nothing is.
        public static float UnitRate(DataHandler d)
        {
            if (d == null || !units.TryGetValue(d, out var e) || e.holders.Count == 0) return 1f;
            return KeysRate(e.holders.Keys);
        }
        // What a thing passes through to the world around it at. Through any of the anime's time
        // this is passed through, so whatever it shook loose does not stand still.
        static float LooseRate(Vector3 pos)
        {
            // Anything within 1.5 times the radius of an active stop is halted. Example: a radius
            // of 10 reaches 15.
            foreach (var s in MC_TimeStop.Active)
                if (s != null && (pos - s.centre).magnitude <= s.radius * 1.5f) return 0f;
            var r = 1f;
            // Away from every stop, loose things run at the slowest crawl rate anywhere, or at 1
            // when there is none.
            foreach (var c in holderRate.Values) r = Mathf.Min(r, c);
            return r;
        }
        static float RateFor(Component c)
        {
            var go = c.transform.root.gameObject;
            var u = go.GetComponent<Unit>();
            if (u != null) return UnitRate(u.data);
            // The shot is looked up both by its root and by its own object.
            if (shots.TryGetValue(go, out var s) || shots.TryGetValue(c.gameObject, out s)) return KeysRate(s.holders);
            if (go.name.StartsWith("MC_")) return 1f;
            // What a weapon throws is reported by the weapon. Its pieces are not.
            var th = c.GetComponentInParent<TeamHolder>();
            if (th != null && th.spawner != null)
            {
                var wu = th.spawner.transform.root.GetComponent<Unit>();
                // A weapon's output follows its unit only while that unit is alive. Otherwise it
                // falls to LooseRate.
                if (wu != null && wu.data != null && !wu.data.Dead) return UnitRate(wu.data);
            }
            return LooseRate(c.transform.position);
        }

        // Runs once per frame, not once per player update. So it always runs after combat's.
        static void TickWorld()
        {
            if (holderRate.Count > 0)
            {
                List<object> stale = null;
                // Holders whose rate has not been written by Crawl for 1.5 s of unscaled time are
                // released entirely. Unscaled time means a stopped time scale cannot keep them
                // alive.
                foreach (var c in holderRate.Keys)
                    if (!holderSeen.TryGetValue(c, out var t) || Time.unscaledTime - t > 1.5f)
                        (stale ?? (stale = new List<object>())).Add(c);
                if (stale != null) foreach (var c in stale) ReleaseAll(c);
            }
            var slow = units.Count > 0 || shots.Count > 0 || holderRate.Count > 0 || MC_TimeStop.Active.Count > 0;
            MC_ShotClock.WorldSlow = slow;
            if (!slow)
            {
                // Animators and trails are restored once, on the step from slow to not slow.
                if (wasSlow)
                {
                    wasSlow = false;
                    MC_ShotClock.ClearSlices();
                    RestoreScaled();
                }
                // Anything still easing owns a time. Stopping this for a frame snaps it to an end.
                TickEasing();
                return;
            }
            wasSlow = true;
            // Fire, rubble and lights come up while they are being slowed.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 0.25f; Scan(); }
            List<int> drop = null;
            foreach (var kv in scaled)
            {
                var s = kv.Value;
                var c = (Component)s.anim ?? s.trail;
                if (c == null) { (drop ?? (drop = new List<int>())).Add(kv.Key); continue; }
                var rate = MC_ShotClock.RateOf(c);
                if (s.anim != null) s.anim.speed = s.orig * rate;
                else
                {
                    // Trail time is read from before the simulation, so it cannot be move to set straight.
                    if (rate >= 0.999f) { Ease(s.trail, Time.time - s.since + s.orig, s.orig); (drop ?? (drop = new List<int>())).Add(kv.Key); continue; }
                    // Trail length grows as the rate falls, capped at kTrailLong. Example: 0.5 s
                    // at rate 0.1 becomes 5 s. At rate 0 the 0.01 floor gives 50 s.
                    s.trail.time = Mathf.Min(kTrailLong, s.orig / Mathf.Max(0.01f, rate));
                }
                if (s.anim != null && rate >= 0.999f) { s.anim.speed = s.orig; (drop ?? (drop = new List<int>())).Add(kv.Key); }
            }
            if (drop != null) foreach (var k in drop) scaled.Remove(k);
            foreach (var kv in slowFx)
                if (kv.Key != null && !effects.ContainsKey(kv.Key))
                { var m = kv.Key.main; m.simulationSpeed = kv.Value.speed * KeysRate(kv.Value.holders); }
            TickEasing();
        }
        static void Scan()
        {
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Animator>())
            {
                if (a == null || !a.isActiveAndEnabled || scaled.ContainsKey(a.GetInstanceID()) || a.transform.root.name.StartsWith("MC_")) continue;
                // Only things that are currently slowed get recorded, and their speed is captured
                // at first sight.
                if (MC_ShotClock.RateOf(a) >= 0.999f) continue;
                scaled[a.GetInstanceID()] = new Scaled { anim = a, orig = a.speed, since = Time.time };
            }
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TrailRenderer>())
            {
                // The 999 cut skips trails stretched by HoldShot (kTrailHeld) and ones already at
                // the kTrailLong cap.
                if (t == null || !t.enabled || scaled.ContainsKey(t.GetInstanceID()) || t.time > 999f || t.transform.root.name.StartsWith("MC_")) continue;
                // Belongs to something being held. As it was left, so that letting go puts it back as it was.
                if (InHeldShot(t.transform)) continue;
                if (MC_ShotClock.RateOf(t) >= 0.999f) continue;
                scaled[t.GetInstanceID()] = new Scaled { trail = t, orig = t.time, since = Time.time };
            }
        }
        static bool InHeldShot(Transform t)
        {
            foreach (var g in shots.Keys)
                if (g != null && t.IsChildOf(g.transform)) return true;
            return false;
        }
        static void RestoreScaled()
        {
            foreach (var s in scaled.Values)
            {
                if (s.anim != null) s.anim.speed = s.orig;
                else if (s.trail != null) Ease(s.trail, Time.time - s.since + s.orig, s.orig);
            }
            scaled.Clear();
        }
        static void Ease(TrailRenderer tr, float from, float to)
        {
            if (tr == null) return;
            // Snapping held the whole time back. As time ran on, the stale points kept showing
            // at full length. From what it has since reached, so only the old points shorten.
            tr.time = Mathf.Max(to, from);
            easing.Add(new TrailEase { tr = tr, from = Mathf.Max(to, from), to = to, t0 = Time.time });
        }
        static void TickEasing()
        {
            // Walks backward so RemoveAt does not skip entries.
            for (var i = easing.Count - 1; i >= 0; i--)
            {
                var e = easing[i];
                var t = Mathf.Clamp01((Time.time - e.t0) / kTrailEase);
                if (e.tr == null || t >= 1f)
                {
                    if (e.tr != null) e.tr.time = e.to;
                    easing.RemoveAt(i);
                }
                else e.tr.time = Mathf.Lerp(e.from, e.to, t * t);
            }
        }

        // True while something is holding them. Their own moves must not be resting against that.
        public static bool IsFrozen(DataHandler d) { return d != null && units.ContainsKey(d); }

        public static bool IsShotFrozen(GameObject go) { return go != null && shots.ContainsKey(go); }

        public static void HoldUnit(DataHandler d, object key, float until, bool holdDamage = false, float mult = 1f)
        {
            if (!MC_PFx.Alive(d) || d.unit == null) return;
            // The scale only means something when there is something to scale.
            if (!holdDamage) mult = 1f;
            mult = Mathf.Max(1f, mult);
            EnsureRunner();
            UnitEntry e;
            if (!units.TryGetValue(d, out e))
            {
                e = new UnitEntry { d = d };
                // Rigidbodies are captured only on the first hold, so a later holder cannot record
                // the frozen kinematic state as original.
                foreach (var rb in d.unit.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null) continue;
                    e.rigs.Add(new MC_TimeStop.Frozen
                    {
                        rig = rb, kinematic = rb.isKinematic,
                        vel = rb.isKinematic ? Vector3.zero : rb.velocity,
                        ang = rb.isKinematic ? Vector3.zero : rb.angularVelocity,
                    });
                    rb.isKinematic = true;
                }
                units[d] = e;
                // A frozen body keeps standing at full weight. This makes everything standing
                // or chasing in it stop treating it as something that can still answer for itself.
                var b = MC_TimedBuff.For(d);
                if (b != null) b.Set("mc_frozen", 0.02f, -0.95f, 0f, 600f);
            }
            float cur;
            // Each holder keeps the later of its old and new expiry, so a shorter re-hold never
            // cuts one short.
            e.holders[key] = Mathf.Max(e.holders.TryGetValue(key, out cur) ? cur : 0f, until);
            if (holdDamage)
            {
                e.holdDamage = true;
                // The highest multiplier from any holder wins, and it is applied to the whole
                // banked total on release.
                e.mult = Mathf.Max(e.mult, mult);
            }
        }
        public static void ReleaseUnit(DataHandler d, object key)
        {
            UnitEntry e;
            // Marks the expiry in the past. The unit is let go on the next Tick, not here.
            if (d != null && units.TryGetValue(d, out e) && e.holders.ContainsKey(key)) e.holders[key] = -1f;
        }
        // Takes a strike at someone being held instead. Their life does not go down while they are
        // frozen because it cannot be reached by anything. It is held and let go as one. Returns
        // true when nothing but the record takes it, so the real hit has to be kept from landing too.
        public static bool Intercept(DataHandler victim, float damage, Unit damager)
        {
            UnitEntry e;
            // Returns false when the unit is not held or is not banking, so the ordinary hit goes
            // through.
            if (victim == null || !units.TryGetValue(victim, out e) || !e.holdDamage) return false;
            e.damage += damage;
            if (damager != null) e.by = damager;
            MC_ProjFrame.TryBreakOut(victim, damage);
            // Every strike moves them, so there is no moment where nothing is taking place. Small
            // hits nudge them, a hit that would have killed them moves them. And it builds up, so
            // a long thing caught between two things does not get pushed a little and sit there.
            var od = damager != null ? damager.data : null;
            if (od != null && od.mainRig != null && victim.mainRig != null)
            {
                var dir = MC_AnimeKit.Flat(victim.mainRig.position - od.mainRig.position);
                // Push size is damage / 30, kept between 0.5 and 8. Example: 15 gives 0.5, 90
                // gives 3, 600 gives 8.
                var v = dir * Mathf.Clamp(damage / 30f, 0.5f, 8f);
                e.push += v;
                // The largest single push is kept apart from the sum for the release cap.
                e.pushMax = Mathf.Max(e.pushMax, v.magnitude);
            }
            if (victim.mainRig != null)
            {
                MC_FxPlus.Streaks(victim.mainRig.position, new Color(0.85f, 0.85f, 0.9f), 6, 3f, 0.25f, 0.06f, 0f);
                MC_FxPlus.Glow(victim.mainRig.position, new Color(1f, 1f, 1f, 0.6f), 0.8f, 0.12f, true);
            }
            return true;
        }
        // Felt for as long as the unit stays held. Combat calls this each frame, once per
        // time stop covering the wearer. Nothing it takes is ordinary damage while held.
        public static bool AddImpulse(DataHandler d, Vector3 velocityChange)
        {
            UnitEntry e;
            // Returns false when the unit is not held, so the caller applies the impulse normally.
            if (d == null || !units.TryGetValue(d, out e)) return false;
            e.push += velocityChange;
            e.pushMax = Mathf.Max(e.pushMax, velocityChange.magnitude);
            return true;
        }

        static void Unfreeze(UnitEntry e)
        {
            // Removed before anything else, so IsFrozen and Intercept already treat the unit as
            // free when the banked damage is applied below.
            units.Remove(e.d);
            // Held movement is set back as it was. A movement that crawled is added on top.
            var add = e.driftInit ? e.drift - e.drift0 : Vector3.zero;
            foreach (var f in e.rigs)
            {
                if (f.rig == null) continue;
                f.rig.isKinematic = f.kinematic;
                if (!f.kinematic)
                {
                    // Restored velocity is capped at 25 so a long crawl cannot fling the body on
                    // release.
                    f.rig.velocity = Vector3.ClampMagnitude(f.vel + add, 25f);
                    f.rig.angularVelocity = f.ang;
                }
            }
            // Rigs are restored even when the handler is gone. Only the rest needs it.
            if (e.d == null) return;
            // No longer rooted for being too far up. No landing force, which is what the press does.
            Settle(e);
            // It stands to fight once nothing is holding it.
            var b = MC_TimedBuff.For(e.d);
            if (b != null) b.Set("mc_frozen", 1f, 0f, 0f, 0.01f);
            if (!MC_PFx.Alive(e.d)) return;
            var p = e.d.mainRig.position;
            if (e.damage > 0f && e.d.healthHandler != null)
            {
                MC_FxPlus.Glow(p, Color.white, 3f, 0.3f, true);
                MC_FxPlus.Streaks(p, new Color(1f, 0.9f, 0.6f), 24, 9f, 0.4f, 0.1f, 0.6f);
                MC_Vfx.Burst(p, new Color(1f, 0.85f, 0.5f), 30, 6f, 0.3f, 0.5f, 0.3f, 0.2f);
                var dir = e.push.sqrMagnitude > 0.01f ? e.push.normalized : Vector3.up;
                // The direction comes from the banked push, or straight up when the push is too
                // small to trust.
                e.d.healthHandler.TakeDamage(e.damage * e.mult, dir, e.by, default(DamageType));
            }
            // What the strikes built up over: held for as long as it lasted, then moved once.
            // Most of it is lost so being pounded around far has a ceiling.
            if (e.push.sqrMagnitude > 0.01f && e.d != null && e.d.allRigs != null && e.d.allRigs.AllRigs != null)
            {
                // Banked push is capped so repeated hits do not stack into a huge launch: the
                // largest single push counts in full, the rest adds only 15%, with a ceiling of
                // 14. Example: three pushes of 3 in one direction give a total of 9, so n = 3 + 6
                // * 0.15 = 3.9, and the upward part is min(3, 0.975) = 0.975.
                var n = Mathf.Min(14f, e.pushMax + Mathf.Max(0f, e.push.magnitude - e.pushMax) * 0.15f);
                var kick = e.push.normalized * n + Vector3.up * Mathf.Min(3f, n * 0.25f);
                // Every rig gets the same velocity change, so the body moves as one.
                foreach (var rb in e.d.allRigs.AllRigs) if (rb != null) rb.AddForce(kick, ForceMode.VelocityChange);
            }
        }
        // Exit from the frames combat has already run. Before that, godfall's own fupdate
        // sends the velocity left behind while thrown back up to the unit.
        static void Settle(UnitEntry e)
        {
            // Found in play. Godfall's ground there ended up below the pit, so every settle
            // this mod did rooted the unit against the pit wall.
            var d = e.d;
            if (d == null || d.Dead || d.mainRig == null) return;
            try
            {
                var low = float.MaxValue;
                foreach (var f in e.rigs)
                    if (f.rig != null && !f.kinematic) low = Mathf.Min(low, f.rig.position.y);
                // Only where a foot is actually close under them. This is not called each
                // frame. The scan checks the feet, which tested inside a bone and worked.
                var floor = MC_PFx.Ground(d.mainRig.position).y;
                // Counts as grounded only with a free rig within 0.35 of the ground under the main
                // rig.
                var onGround = low < float.MaxValue && low - floor < 0.35f;
                // Rooted is not what grounded is. These checks read grounded instead, which
                // stayed clear until godfall's own ripple had run. Set them as well.
                d.sinceGrounded = 0f;
                if (onGround) d.isGrounded = true;
                d.lastPos = d.mainRig.position;
                // A fall does not resume while the thrown recovery is still going.
                if (onGround && e.pushMax < 4f) d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.75f);
            }
            catch (Exception ex) { MC_PFx.Note("freeze settle: " + ex.Message); }
        }

        public static void HoldShot(GameObject go, object key)
        {
            if (go == null) return;
            EnsureRunner();
            ShotEntry e;
            if (!shots.TryGetValue(go, out e))
            {
                e = new ShotEntry();
                // Colliders are left on. Turning them off made one move the shot's collider to
                // match the unit, so the hit it is frozen for could never land.
                foreach (var b in go.GetComponentsInChildren<MonoBehaviour>())
                {
                    if (b == null || !b.enabled || b is MC_Glow || b is MC_HoldGlow || b is MC_ProjectileTrail) continue;
                    // Only components that were enabled are recorded, so release never switches on
                    // one that was already off.
                    b.enabled = false; e.off.Add(b);
                }
                foreach (var rb in go.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null) continue;
                    e.rigs.Add(new MC_TimeStop.Frozen { rig = rb, kinematic = rb.isKinematic,
                        vel = rb.isKinematic ? Vector3.zero : rb.velocity, ang = rb.isKinematic ? Vector3.zero : rb.angularVelocity });
                    rb.isKinematic = true;
                }
                // Their points clear at the trail's length, so a frozen one would keep its liveliness.
                foreach (var tr in go.GetComponentsInChildren<TrailRenderer>())
                {
                    if (tr == null) continue;
                    // A trail already stretched past 999 is restored to 0.5, not to its stretched
                    // length.
                    e.trails[tr] = tr.time > 999f ? 0.5f : tr.time;
                    tr.time = kTrailHeld;
                }
                e.since = Time.time;
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
                    if (ps != null && ps.isPlaying) { ps.Pause(false); e.particles.Add(ps); }
                shots[go] = e;
                // Godfall sets the nearest things animating each frame, their own animator included.
                MC_ShotClock.Pin(go);
            }
            // A set, so the same holder adding twice still needs only one release.
            e.holders.Add(key);
        }

        // Stopped from the start rather than waiting for where it is seen, so a regrow is caught.
        public static void HoldParticles(ParticleSystem ps, object key)
        {
            if (ps == null) return;
            HashSet<object> w;
            if (!effects.TryGetValue(ps, out w))
            {
                // One that has played out has things in it a stopped emitter holds the way it was.
                if (!ps.isPlaying || ps.isPaused) return;
                w = new HashSet<object>(); effects[ps] = w;
                ps.Pause(false);
            }
            w.Add(key);
        }
        // Slowed instead of stopped.
        public static void SlowParticles(ParticleSystem ps, object key)
        {
            if (ps == null) return;
            EnsureRunner();
            SlowFx e;
            if (!slowFx.TryGetValue(ps, out e))
            {
                if (!ps.isPlaying) return;
                e = new SlowFx { speed = ps.main.simulationSpeed };
                slowFx[ps] = e;
            }
            e.holders.Add(key);
            // A new holder starts at rate 0 until Crawl writes it, and the seen time starts the
            // 1.5 s stale timer.
            if (!holderRate.ContainsKey(key)) { holderRate[key] = 0f; holderSeen[key] = Time.unscaledTime; }
        }

        // Put back as it was held. One that was put away in the meantime gets no motion back
        // and its trail is cleared rather than eased.
        static void ReleaseShot(GameObject go, ShotEntry e)
        {
            shots.Remove(go);
            MC_ShotClock.Unpin(go);
            // A shot put away while held gets no velocity back, and its trails are cleared at
            // their held length.
            var gone = !go.activeInHierarchy;
            foreach (var b in e.off) if (b != null) b.enabled = true;
            foreach (var f in e.rigs)
            {
                if (f.rig == null) continue;
                f.rig.isKinematic = f.kinematic;
                if (!f.kinematic && !gone) { f.rig.velocity = f.vel; f.rig.angularVelocity = f.ang; }
            }
            foreach (var kv in e.trails)
            {
                if (kv.Key == null) continue;
                if (gone) { kv.Key.time = kv.Value; kv.Key.Clear(); }
                else Ease(kv.Key, Time.time - e.since + kv.Value, kv.Value);
            }
            foreach (var ps in e.particles) if (ps != null) ps.Play(false);
        }

        // Units drift rather than hold. Measured in game. Godfall's own unit ripple stays clear
        // of them and there is no trap to find. Their velocity is brought back to zero
        // instead, a little each frame and ending at the rate. The wearer's own body is skipped
        // because its hand is animator driven already. Driving it the same way makes it crawl.
        public static void Crawl(object key, float rate, float dt)
        {
            EnsureRunner();
            holderRate[key] = Mathf.Clamp01(rate);
            holderSeen[key] = Time.unscaledTime;
            // A zero rate still refreshes the holder's seen time above, but moves nothing.
            var k = rate * dt;
            if (k <= 0f) return;
            foreach (var e in units.Values)
            {
                if (!e.holders.ContainsKey(key)) continue;
                // Written once and then carried, so the drift rests where it was left rather
                // than restarting each frame from whatever the bodies are doing.
                if (!e.driftInit)
                {
                    var v = Vector3.zero; var m = 0f; var low = float.MaxValue;
                    foreach (var f in e.rigs)
                        if (f.rig != null && !f.kinematic)
                        {
                            // Drift starts from the mass-weighted average of the held velocities.
                            // Each weight is at least 0.01, so massless rigs still count.
                            var w = Mathf.Max(0.01f, f.rig.mass);
                            v += f.vel * w; m += w; low = Mathf.Min(low, f.rig.position.y);
                        }
                    if (m <= 0f || e.d == null || e.d.mainRig == null) continue;
                    e.driftInit = true;
                    e.drift = Vector3.ClampMagnitude(v / m, 6f);
                    e.drift0 = e.drift;
                    e.groundY = MC_PFx.Ground(e.d.mainRig.position).y - 0.05f;
                    e.nextGround = Time.time + 0.2f;
                    // Gap kept above the found ground, between 0.03 and 0.15.
                    e.clear = Mathf.Clamp(low - e.groundY, 0.03f, 0.15f);
                }
                // Godfall's ripple knows nothing of this and pushes them back down each frame.
                e.drift += Physics.gravity * k;
                var d = e.drift * k;
                // Above where the ground was found, even though they are mid air. Stopping at a
                // raw rest contact against whatever topmost is falls short of the ground.
                var hip = float.MaxValue;
                foreach (var f in e.rigs)
                    if (f.rig != null && !f.kinematic) hip = Mathf.Min(hip, f.rig.position.y);
                // Ground is sampled again every 0.2 s, at the spot the horizontal step is heading
                // to.
                if (Time.time >= e.nextGround && e.d != null && e.d.mainRig != null)
                {
                    e.nextGround = Time.time + 0.2f;
                    e.groundY = MC_PFx.Ground(e.d.mainRig.position + new Vector3(d.x, 0f, d.z)).y - 0.05f;
                }
                var floor = e.groundY + e.clear;
                if (hip < float.MaxValue && hip + d.y < floor)
                {
                    // Downward motion stops at the floor, and this never lifts a body that is
                    // already below it. Example: hip 1.0, floor 0.9, d.y -0.3 gives d.y = -0.1.
                    d.y = Mathf.Max(d.y, Mathf.Min(0f, floor - hip));
                    if (e.drift.y < 0f) e.drift.y = 0f;
                    // Where they have gone to is memory rather than raycast, so there is
                    // nothing to firm against. It clears before a step there is known to be.
                    var damp = Mathf.Exp(-2.5f * k);
                    e.drift.x *= damp; e.drift.z *= damp;
                }
                foreach (var f in e.rigs)
                    if (f.rig != null && !f.kinematic) f.rig.position += d;
            }
            foreach (var kv in shots)
            {
                if (kv.Key == null || !kv.Value.holders.Contains(key)) continue;
                // What moved it is asked rather than assumed, since it is what held it too.
                var m = kv.Key.GetComponent<MoveTransform>();
                if (m != null)
                {
                    m.velocity += Vector3.down * (m.gravity * k);
                    kv.Key.transform.position += m.velocity * k;
                    if (m.rotationFollowVelocity && m.velocity.sqrMagnitude > 0.0001f) kv.Key.transform.rotation = Quaternion.LookRotation(m.velocity);
                }
                else foreach (var f in kv.Value.rigs) if (f.rig != null && !f.kinematic) f.rig.transform.position += f.vel * k;
            }
        }

        // One thing finished with one world does not let go of anything belonging to another.
        // What holds a unit is named per world. A thing left holding one would run far long past its own time belonging to another.
        public static void ReleaseAll(object key)
        {
            holderRate.Remove(key); holderSeen.Remove(key);
            // Copies are iterated because the releases below change the collections.
            foreach (var kv in new List<KeyValuePair<ParticleSystem, SlowFx>>(slowFx))
                if (kv.Value.holders.Remove(key) && kv.Value.holders.Count == 0)
                {
                    // The whole world this one is. Not just the stop its own teardown removed.
                    slowFx.Remove(kv.Key);
                    if (kv.Key != null) { var m = kv.Key.main; m.simulationSpeed = kv.Value.speed; }
                }
            foreach (var e in new List<UnitEntry>(units.Values))
                if (e.holders.Remove(key) && e.holders.Count == 0) Unfreeze(e);
            foreach (var kv in new List<KeyValuePair<GameObject, ShotEntry>>(shots))
                if (kv.Value.holders.Remove(key) && kv.Value.holders.Count == 0) ReleaseShot(kv.Key, kv.Value);
            foreach (var kv in new List<KeyValuePair<ParticleSystem, HashSet<object>>>(effects))
                if (kv.Value.Remove(key) && kv.Value.Count == 0)
                {
                    effects.Remove(kv.Key);
                    if (kv.Key != null) kv.Key.Play(false);
                }
        }

        // Run from inside the running world once a frame, as a registered task.
        internal static void Tick()
        {
            // A hold has an expiry. Charm and possession write theirs in the past when they let go.
            var t = Time.time;
            foreach (var e in new List<UnitEntry>(units.Values))
            {
                if (e.d == null) { units.Remove(e.d); continue; }
                List<object> lapsed = null;
                foreach (var kv in e.holders)
                    if (kv.Value < t) (lapsed ?? (lapsed = new List<object>())).Add(kv.Key);
                if (lapsed != null) foreach (var k in lapsed) e.holders.Remove(k);
                // Their own speed is theirs whatever reaches them, so a slow that has passed
                // them does not take it away. A world halt always does.
                if (MC_Speedster.Speeding(e.d))
                {
                    List<object> halts = null;
                    foreach (var k in e.holders.Keys)
                        if (k is MC_TimeStop.Stop) (halts ?? (halts = new List<object>())).Add(k);
                    if (halts != null) foreach (var k in halts) e.holders.Remove(k);
                }
                // Leaving battle releases everything unless MC_Feel.TryActive.
                if (e.holders.Count == 0 || (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)) Unfreeze(e);
            }
            foreach (var kv in new List<KeyValuePair<GameObject, ShotEntry>>(shots))
            {
                if (kv.Key == null) { shots.Remove(kv.Key); continue; }
                // A projectile pools and breaks between battles, so the only safe thing to do
                // with one still frozen at the end is to let it go.
                if (!kv.Key.activeInHierarchy || (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)) ReleaseShot(kv.Key, kv.Value);
            }
            foreach (var kv in new List<KeyValuePair<ParticleSystem, HashSet<object>>>(effects))
            {
                if (kv.Key == null) { effects.Remove(kv.Key); continue; }
                if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive) { effects.Remove(kv.Key); kv.Key.Play(false); }
            }
            if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)
            {
                foreach (var kv in slowFx)
                    if (kv.Key != null) { var m = kv.Key.main; m.simulationSpeed = kv.Value.speed; }
                slowFx.Clear();
                // Nothing is holding anything past the end of a battle, so nothing is slowing it.
                holderRate.Clear(); holderSeen.Clear();
            }
            else foreach (var kv in new List<KeyValuePair<ParticleSystem, SlowFx>>(slowFx))
                if (kv.Key == null) slowFx.Remove(kv.Key);
            // Runs after the expiries above, so released things are restored in the same frame.
            TickWorld();
        }

        // A frozen unit does not get to attack while it is held.
        public static void Install(Harmony h)
        {
            // Patching is done once, whatever the number of calls.
            if (installed) return;
            installed = true;
            var m = AccessTools.Method(typeof(Unit), "Attack", new Type[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3) });
            // If the method is not found, no patch is made and attacks are never blocked.
            if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MC_Freeze), "BlockAttack"));
        }
        static bool BlockAttack(Unit __instance)
        {
            // Returning false skips Unit.Attack. On an exception the attack is allowed.
            try { return __instance == null || !IsFrozen(__instance.data); }
            catch (Exception ex) { MC_PatchGuard.Fail("MC_Freeze.BlockAttack", ex); return true; }
        }
    }
}
