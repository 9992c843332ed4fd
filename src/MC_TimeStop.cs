/*
 * Runs two timed abilities as coroutines: a Time Stop that freezes units, shots and particle
 * effects near its user, and King Crimson, which erases time for a few seconds and then moves its
 * user behind a target. Run builds a Stop and plays the intro. It adds the Stop to Active, freezes
 * units once, then sweeps shots, particles and speedsters every 0.1 s until the duration ends.
 * After that, Resume hands every held object back through MC_Freeze. Intercept shares the erased
 * and zero tables with Erase and Protect, and it decides whether an incoming hit is cancelled
 * before it lands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// "ZA WARUDO". Time Stop freezes units, shots and effects around the user while the user
    /// keeps moving. King Crimson erases time around the user.
    /// </summary>
    public static class MC_TimeStop
    {
        /// <summary>
        /// Unscaled-time gate for the "MISSED" text. It is shared by every erased attacker, so the
        /// text shows at most once per 0.3 s in total.
        /// </summary>
        private static float nextMissText;
        /// <summary>
        /// Time.time gate for the speedster drain. It is shared by all stops, so only the
        /// Speedsters call that first passes it in each half second drains.
        /// </summary>
        private static float nextDrain;

        /// <summary>
        /// Stops whose freezing has begun. Run adds a stop only after its intro, and Run and Resume
        /// both remove it. StopBy searches this list.
        /// </summary>
        public static readonly List<Stop> Active = new List<Stop>();

        /// <summary>
        /// Snapshot of one rigidbody's kinematic flag, velocity and angular velocity. Stop.shotRigs
        /// stores these per rigidbody.
        /// </summary>
        public class Frozen { public Rigidbody rig; public bool kinematic; public Vector3 vel, ang; }

        /// <summary>
        /// One unit's stored damage, push and attacker. LandHeld multiplies the damage by heldMult
        /// and uses the push for direction and impulse.
        /// </summary>
        public class Held { public float damage; public Vector3 push; public Unit by; }

        /// <summary>
        /// Everything one time stop owns: its settings, the objects it has caught, and the knives
        /// to release when it ends.
        /// </summary>
        public class Stop
        {
            /// <summary>
            /// The stopper. It is never frozen, and its own shots get a 0.25 s grace before they
            /// freeze.
            /// </summary>
            public DataHandler user;
            public Team team;
            /// <summary>
            /// Fixed at c.Pos when the stop is built. Units are measured against it on the ground
            /// plane, while shots and particles use full 3D distance within radius × 1.5.
            /// </summary>
            public Vector3 centre;
            public float radius;
            /// <summary>
            /// Passed to MC_Freeze.HoldUnit together with heldMult on every hold.
            /// </summary>
            public bool holdDamage;
            /// <summary>
            /// Run overwrites this default with Mathf.Max(0, o4), so zero disables the held damage
            /// and negative values clamp to zero.
            /// </summary>
            public float heldMult = 1.25f;
            public bool freezeShots;
            /// <summary>
            /// When set, units on the user's team are skipped entirely.
            /// </summary>
            public bool alliesMove;
            /// <summary>
            /// When set, units whose blueprint has an enabled Time Stop ability are skipped and
            /// never added to units.
            /// </summary>
            public bool stoppersMove;
            public bool running;
            /// <summary>
            /// Used as a set: every value stored here is null. Speeding units are added too, so
            /// that Speedsters can hold them later.
            /// </summary>
            public readonly Dictionary<DataHandler, List<Frozen>> units = new Dictionary<DataHandler, List<Frozen>>();
            // Real hits taken under Time Stop wait here and land when it lets go.
            public readonly Dictionary<DataHandler, Held> held = new Dictionary<DataHandler, Held>();
            /// <summary>
            /// Set of shot objects already held by this stop, so each shot is held only once.
            /// </summary>
            public readonly Dictionary<GameObject, List<Behaviour>> shots = new Dictionary<GameObject, List<Behaviour>>();
            /// <summary>
            /// Time.time at which each shot was first noticed. FreezeShots measures the user's 0.25
            /// s grace from this value.
            /// </summary>
            public readonly Dictionary<GameObject, float> seen = new Dictionary<GameObject, float>();
            public readonly Dictionary<Rigidbody, Frozen> shotRigs = new Dictionary<Rigidbody, Frozen>();
            public readonly Dictionary<TrailRenderer, float> trails = new Dictionary<TrailRenderer, float>();
            public readonly List<ParticleSystem> paused = new List<ParticleSystem>();
            /// <summary>
            /// Knives thrown during this stop. Resume calls Release on each one that still exists.
            /// </summary>
            public readonly List<MC_Knife> knives = new List<MC_Knife>();
        }

        /// <summary>
        /// Delegates to MC_Freeze, so it reports a frozen state from any stop, not only one in
        /// Active.
        /// </summary>
        public static bool IsFrozen(DataHandler d) { return MC_Freeze.IsFrozen(d); }
        public static Stop StopBy(DataHandler user)
        {
            // Returns the first running stop owned by this user, or null.
            foreach (Stop s in Active) if (s.user == user) return s;
            return null;
        }

        // ---------- Erased and protected ---------- //

        private static readonly Dictionary<DataHandler, float> erased =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// Maps each protected victim to its Zero record. The erased table above maps each attacker
        /// to the Time.time until which all of that attacker's hits miss.
        /// </summary>
        private static readonly Dictionary<DataHandler, Zero> zero =
            MC_BattleReset.Track(new Dictionary<DataHandler, Zero>());

        /// <summary>
        /// Protection state: protector, expiry time, remaining blocked hits, and whether blocked
        /// blows are thrown back.
        /// </summary>
        private class Zero { public DataHandler protector; public float until; public int left; public bool throwBack; }

        public static void Erase(DataHandler d, float seconds)
        {
            // Overwrites any earlier expiry. For example, Erase(d, 3) at time 10 makes every hit
            // by d miss until time 13.
            if (d != null) erased[d] = Time.time + seconds;
        }

        public static void Protect(DataHandler d, DataHandler protector, float seconds, int hits, bool throwBack)
        {
            // A null victim is ignored.
            if (d == null) return;
            // A hit count of zero or less becomes int.MaxValue, so only the time limit ends the
            // protection. A new call replaces the earlier record.
            zero[d] = new Zero { protector = protector, until = Time.time + seconds,
                left = hits <= 0 ? int.MaxValue : hits, throwBack = throwBack };
        }

        /// <summary>
        /// Return true to make the damage never happen.
        /// </summary>
        public static bool Intercept(DataHandler victim, ref float damage, Unit damager)
        {
            // The checks run in a fixed order: frozen attacker, erased attacker, Zero protection,
            // KQ bomb touch, then MC_Freeze. The first check that cancels returns true.
            if (victim == null) return false;
            // With a null damager, the attacker checks are skipped and only the victim-side checks
            // apply.
            DataHandler by = damager != null ? damager.data : null;
            // A frozen attacker cannot hurt anyone who is still moving.
            if (by != null && by != victim && MC_Freeze.IsFrozen(by) && !MC_Freeze.IsFrozen(victim)) return true;

            float untilErased;
            // An expired entry is removed only here, lazily, the next time that attacker hits.
            if (by != null && erased.TryGetValue(by, out untilErased))
            {
                if (Time.time < untilErased)
                {
                    // This uses unscaled time, so the text limit still works during hit-stop. The
                    // hit is cancelled even when the text is skipped.
                    if (Time.unscaledTime > nextMissText && victim.mainRig != null)
                    {
                        nextMissText = Time.unscaledTime + 0.3f;
                        MC_FloatText.Show(victim.mainRig.transform, "MISSED", new Color(1f, 0.3f, 0.35f));
                    }
                    return true;
                }
                erased.Remove(by);
            }

            Zero z;
            // Each blocked hit uses up one of left. For example, with Protect(d, p, 5, 2, false),
            // the first two hits in 5 s are blocked. On the third, left is 0, so the record is
            // removed and the hit falls through.
            if (zero.TryGetValue(victim, out z))
            {
                if (Time.time < z.until && z.left > 0)
                {
                    z.left--;
                    if (victim.mainRig != null)
                    {
                        MC_FloatText.Show(victim.mainRig.transform, "ZERO", new Color(1f, 0.9f, 0.5f));
                        MC_FxPlus.Glow(victim.mainRig.position, new Color(1f, 0.9f, 0.5f), 2f, 0.3f, true);
                    }
                    // ZeroPlus: the blow goes back where it came from.
                    if (z.throwBack && by != null && by.mainRig != null && victim.mainRig != null && by.team != victim.team)
                    {
                        // A flattened direction from the victim toward the attacker. The attacker
                        // is pushed along it at 10 with 4 upward.
                        Vector3 away = MC_AnimeKit.Flat(by.mainRig.position - victim.mainRig.position);
                        MC_UnitOps.Impulse(by, away * 10f + Vector3.up * 4f);
                        // Throwback needs both rigs present and the two units on different teams.
                        // Only enemies are pushed back.
                        MC_TimedBuff.For(by)?.Set("mc_ger", 0.3f, -0.6f, 0f, 1.2f);
                        MC_FxPlus.Beam(new[] { victim.mainRig.position, by.mainRig.position },
                            new Color(1f, 0.9f, 0.5f, 0.7f), 0.15f, 0.4f, 0.7f);
                    }
                    return true;
                }
                zero.Remove(victim);
            }

            // KQ's Bomb waits for someone to touch it. A blow counts as a touch.
            if (damager != null)
            {
                // Only a blow from the bomb's owner detonates it, and only while onTouch is set.
                // The hit itself still goes on through the remaining checks.
                MC_KQBomb bomb = victim.unit != null ? victim.unit.GetComponent<MC_KQBomb>() : null;
                if (bomb != null && bomb.owner == by && bomb.onTouch) bomb.Detonate();
            }

            // damage is passed on by value, and nothing in this method changes the caller's
            // amount.
            if (MC_Freeze.Intercept(victim, damage, damager)) return true;
            return false;
        }

        // ---------- Starting one stop ---------- //

        /// <summary>Whether the blueprint has an enabled Time Stop ability.</summary>
        private static bool HasTimeStop(UnitBlueprint bp)
        {
            // Scans ability slots 1 to 32 using keys such as "ab3.enabled" and "ab3.action". It
            // returns true at the first enabled slot whose catalog action is named "Time Stop".
            if (bp == null) return false;
            for (int i = 1; i <= 32; i++)
            {
                string a = "ab" + i + ".";
                if (!MC_UnitPowerStore.B(bp, a + "enabled")) continue;
                if (MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, a + "action")).Name == "Time Stop")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Run calls this only once, so units that enter the radius later are not frozen. Only
        /// shots and particles are swept again.
        /// </summary>
        private static void FreezeUnits(Stop stop)
        {
            foreach (DataHandler d in MC_PFx.Units())
            {
                // Skips dead units, the user, units with no Unit, and units already caught.
                if (!MC_PFx.Alive(d) || d == stop.user || d.unit == null || stop.units.ContainsKey(d)) continue;
                if (stop.alliesMove && d.team == stop.team) continue;
                // Distance is taken on the ground plane, so height is ignored. For example, an
                // offset of (3, 10, 4) counts as 5.
                if (Vector3.ProjectOnPlane(d.mainRig.position - stop.centre, Vector3.up).magnitude > stop.radius) continue;

                if (MC_Speedster.Speeding(d))
                {
                    MC_FloatText.Show(d.mainRig.transform, "IN THE SPEED FORCE", new Color(1f, 0.85f, 0.2f));
                    // Recorded but not held, so Speedsters can freeze this unit once it stops
                    // speeding.
                    stop.units[d] = null;
                    continue;
                }
                // Toggle off leaves the stoppers ordinary. Their own Time Stop still works.
                if (stop.stoppersMove && HasTimeStop(d.unit.unitBlueprint))
                {
                    MC_FloatText.Show(d.mainRig.transform, "IT CAN MOVE TOO!", new Color(1f, 0.85f, 0.3f));
                    continue;
                }
                // float.MaxValue makes the hold last until the stop's release.
                MC_Freeze.HoldUnit(d, stop, float.MaxValue, stop.holdDamage, stop.heldMult);
                stop.units[d] = null;
            }
        }

        private static void Speedsters(Stop stop)
        {
            bool drain = Time.time >= nextDrain;
            if (drain) nextDrain = Time.time + 0.5f;

            // Iterates over a copy of the keys, so the loop is unaffected if the dictionary
            // changes while it runs.
            foreach (DataHandler d in new List<DataHandler>(stop.units.Keys))
            {
                if (!MC_PFx.Alive(d) || d == stop.user) continue;
                bool frozen = MC_Freeze.IsFrozen(d);
                if (MC_Speedster.Speeding(d))
                {
                    if (frozen)
                    {
                        // A speedster caught earlier is released as soon as it starts speeding.
                        MC_Freeze.ReleaseUnit(d, stop);
                        MC_FloatText.Show(d.mainRig.transform, "BREAKING THROUGH!", new Color(1f, 0.85f, 0.2f));
                    }
                    if (drain && d.maxHealth > 0f)
                    {
                        // One percent of max health per half second. For example, maxHealth 500
                        // loses 5 every 0.5 s.
                        MC_PFx.Damage(d, d.maxHealth * 0.01f, Vector3.up, null);
                        MC_Vfx.Lightning(d.mainRig.position, d.mainRig.position + UnityEngine.Random.onUnitSphere * 0.8f,
                            new Color(1f, 0.3f, 0.2f), 0.04f, 0.12f, 5, 0.3f);
                    }
                }
                else if (!frozen && !MC_Speedster.Breaking(d))
                {
                    // No longer speeding: hold them again.
                    MC_Freeze.HoldUnit(d, stop, float.MaxValue, stop.holdDamage, stop.heldMult);
                }
            }
        }

        /// <summary>
        /// Called every sweep while freezeShots is set. Shots within radius × 1.5 in 3D are held.
        /// For example, radius 6 reaches 9.
        /// </summary>
        private static void FreezeShots(Stop stop)
        {
            Unit user = stop.user != null ? stop.user.unit : null;
            foreach (MC_Shot ms in MC_SceneCache.AllShots())
            {
                GameObject go = ms.Alive ? ms.gameObject : null;
                if (go == null || stop.shots.ContainsKey(go)) continue;
                if ((go.transform.position - stop.centre).magnitude > stop.radius * 1.5f) continue;

                TeamHolder own = go.GetComponent<TeamHolder>();
                // A shot counts as the user's when its TeamHolder spawner is the user's game
                // object.
                bool mine = own != null && user != null && own.spawner == user.gameObject;

                // The user's own shots get a moment to leave before they freeze.
                float was;
                // The first sighting is recorded for every shot, including other units' shots.
                if (!stop.seen.TryGetValue(go, out was)) { was = Time.time; stop.seen[go] = was; }
                // Sweeps run every 0.1 s, so the user's shot freezes on the first sweep at least
                // 0.25 s after it was first seen.
                if (mine && Time.time - was < 0.25f) continue;

                MC_Freeze.HoldShot(go, stop);
                stop.shots[go] = null;
            }
        }

        /// <summary>
        /// Holds playing particle systems within radius × 1.5. Systems under the user, under the
        /// summoned stand, or under roots named MC_TS* (such as the runner) or MC_Knife* are
        /// excluded.
        /// </summary>
        private static void PauseParticles(Stop stop, MC_Stand stand)
        {
            Transform userRoot = stop.user != null && stop.user.unit != null ? stop.user.unit.transform : null;
            foreach (ParticleSystem ps in MC_SceneCache.Particles())
            {
                if (ps == null || !ps.isPlaying) continue;
                Transform t = ps.transform;
                if (userRoot != null && t.IsChildOf(userRoot)) continue;
                if (stand != null && t.IsChildOf(stand.transform)) continue;
                if (t.root.name.StartsWith("MC_TS") || t.root.name.StartsWith("MC_Knife")) continue;
                // Only effects whose owner allows it are frozen.
                if (!MC_FxFreeze.ShouldFreeze(MC_FxFreeze.OwnerOf(ps.gameObject), t.position, t)) continue;
                if ((t.position - stop.centre).magnitude > stop.radius * 1.5f) continue;
                // This runs on every sweep, so systems that start playing later are also caught.
                MC_Freeze.HoldParticles(ps, stop);
            }
        }

        // ---------- Resume ---------- //

        public static void Resume(Stop stop)
        {
            // Run already removes the stop and clears running before calling this. Calling
            // List.Remove again just returns false.
            Active.Remove(stop);
            stop.running = false;
            MC_Freeze.ReleaseAll(stop);
            foreach (MC_Knife k in stop.knives) if (k != null) k.Release();
        }

        /// <summary>
        /// Lands each held hit in turn, 0.03 s apart, working from a copy of held. For example, a
        /// held damage of 40 with heldMult 1.25 deals 50.
        /// </summary>
        private static IEnumerator LandHeld(Stop stop)
        {
            MC_Vfx.HitStop(0.12f);
            MC_CamShake.Shake(0.25f, 0.35f);
            foreach (KeyValuePair<DataHandler, Held> kv in new List<KeyValuePair<DataHandler, Held>>(stop.held))
            {
                DataHandler d = kv.Key;
                if (!MC_PFx.Alive(d) || d.healthHandler == null) continue;
                Vector3 at = d.mainRig.position;
                MC_FxPlus.Glow(at, Color.white, 3f, 0.3f, true);
                MC_FxPlus.Streaks(at, new Color(1f, 0.9f, 0.6f), 24, 9f, 0.4f, 0.1f, 0.6f);
                MC_Vfx.Burst(at, new Color(1f, 0.85f, 0.5f), 30, 6f, 0.3f, 0.5f, 0.3f, 0.2f);
                // A push of length 0.1 or less falls back to straight up as the hit direction.
                d.healthHandler.TakeDamage(kv.Value.damage * stop.heldMult,
                    kv.Value.push.sqrMagnitude > 0.01f ? kv.Value.push.normalized : Vector3.up, kv.Value.by);
                if (kv.Value.push.sqrMagnitude > 0.01f)
                    MC_UnitOps.Impulse(d, Vector3.ClampMagnitude(kv.Value.push, 14f) + Vector3.up * 3f);
                yield return new WaitForSeconds(0.03f);
            }
        }

        // ---------- Knives ---------- //

        public static void ThrowKnives(MC_AbilityCtx c, DataHandler user, int count, float spreadDeg,
            float speed, float damage, float range, bool homing, Stop stop)
        {
            // The foe search and aim both use at least 8 range, even when range is smaller.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, user.mainRig.position, Mathf.Max(8f, range));
            Vector3 aim = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, Mathf.Max(8f, range)));
            Vector3 from = user.mainRig.position + Vector3.up * 0.5f;
            // Clamped to between 1 and 40 knives.
            count = Mathf.Clamp(count, 1, 40);
            for (int i = 0; i < count; i++)
            {
                // Angles are spread evenly across the arc. For example, 5 knives over 40° fly at
                // −20, −10, 0, 10 and 20 degrees.
                float ang = count == 1 ? 0f : Mathf.Lerp(-spreadDeg * 0.5f, spreadDeg * 0.5f, i / (float)(count - 1));
                Vector3 dir = (Quaternion.AngleAxis(ang, Vector3.up) * aim + Vector3.up * UnityEngine.Random.Range(-0.05f, 0.08f)).normalized;
                // Targets are assigned round-robin over the foes found. With no foes, the target
                // is null.
                DataHandler tgt = foes.Count > 0 ? foes[i % foes.Count] : null;
                MC_Knife k = MC_Knife.Make(c, from + dir * 0.5f, dir, speed, damage, tgt, homing);
                if (stop != null)
                {
                    // Freezes are staggered by 0.015 s per knife. Listing the knife lets Resume
                    // release it when time moves again.
                    k.FreezeAfter(0.22f + i * 0.015f);
                    stop.knives.Add(k);
                }
            }
            MC_Feel.PlayWords("knife", new[] { "throw", "whoosh", "knife", "swing" }, from, 0.8f, 1.2f);
        }

        // =============================================================== //
        // King Crimson
        // =============================================================== //

        public static IEnumerator KingCrimson(MC_AbilityCtx c, string action)
        {
            DataHandler f = c.data;
            Func<string, float> O = k => MC_AbilityOptions.F(c, action, k);
            Func<string, bool> T = k => MC_AbilityOptions.B(c, action, k);
            // The erasure lasts at least 0.4 s.
            float dur = Mathf.Max(0.4f, c.duration);
            MC_StandPreset stand = MC_StandsAb.Resolve(MC_AbilityOptions.I(c, action, "stand"), 5, c);
            Color col = stand.Colour;

            // The target is chosen before the erasure and chosen again afterwards if it has died.
            DataHandler foe = MC_AnimeKit.Target(c, 30f);
            MC_Banner.Show("KING CRIMSON", col);

            MC_PostFx pf = MC_PostFx.Make("Erase", -35f, new Color(0.72f, 0.55f, 0.62f), 22f, 0.5f,
                new Color(0.05f, 0f, 0.02f), 0.25f, 0.2f, new Color(0.75f, 0.35f, 0.4f));
            MC_CrackOverlay cracks = T("t6") ? MC_CrackOverlay.Make(col, 0.25f) : null;
            // The local copy cr is what the delayed call captures. The shatter fires 0.18 s later.
            if (cracks != null) { MC_CrackOverlay cr = cracks; MC_PQ.Later(0.18f, () => { if (cr != null) cr.Shatter(); }); }
            // o3 is read as a percentage, clamped to 0–100, and passed as a fraction from 0 to 1.
            MC_EraseVoid op = T("t1") ? MC_EraseVoid.Make(Mathf.Clamp(O("o3"), 0f, 100f) / 100f, col) : null;

            // The caught list is fixed at the start. Only these foes get trails, erasure and
            // afterimages.
            List<DataHandler> caught = MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(3f, c.radius));
            MC_EraseTrails trails = T("t5") ? MC_EraseTrails.Make(caught, col, dur) : null;
            ParticleSystem flare = MC_FxPlus.Flames(f.mainRig.transform, col, dur, 40f, 1.8f, 0.4f, 0.45f);
            // Through Erase, every hit by these foes misses in Intercept for dur seconds.
            if (T("t3")) foreach (DataHandler d in caught) Erase(d, dur);

            MC_TimedBuff.For(f)?.Set("mc_kc_speed", Mathf.Max(0.1f, O("o2")), 0.3f, 0.6f, dur);

            float start = Time.time;
            float trick = 0f;
            // The loop ends early if the user dies. The cleanup below still runs.
            while (Time.time < start + dur && MC_PFx.Alive(f))
            {
                // Afterimages show where each caught foe is heading.
                if (T("t2") && Time.time >= trick)
                {
                    trick = Time.time + 0.25f;
                    foreach (DataHandler d in caught)
                    {
                        if (!MC_PFx.Alive(d) || d.unit == null) continue;
                        // A slow foe gets its facing direction instead. For example, a velocity of
                        // (0.5, 0, 0.3) scales to about 0.41, which is below 0.6, so the
                        // afterimage uses the facing direction × 0.8.
                        Vector3 v = d.mainRig.velocity * 0.7f; v.y = 0f;
                        if (v.magnitude < 0.6f) v = MC_AnimeKit.Flat(d.mainRig.transform.forward) * 0.8f;
                        MC_FxPlus.GhostUnit(d.unit, v, new Color(1f, 0.25f, 0.3f, 0.2f), 0.35f);
                    }
                }
                yield return null;
            }

            if (T("t6"))
            {
                MC_CrackOverlay c2 = MC_CrackOverlay.Make(col, 0.2f);
                if (c2 != null) c2.Shatter();
            }
            if (op != null) op.End();
            if (trails != null) UnityEngine.Object.Destroy(trails.gameObject);
            if (flare != null) flare.Stop();
            pf.End(0.35f);
            MC_Banner.Show("TIME ERASED", col);
            MC_CombatHud.Flash(new Color(1f, 0.3f, 0.35f), 0.18f, 0.12f);

            // Effects are already cleared, so a dead user only skips the teleport and strike.
            if (!MC_PFx.Alive(f)) yield break;
            // Skip to just behind the target.
            if (foe == null || !MC_PFx.Alive(foe)) foe = MC_AnimeKit.Target(c, 30f);
            if (foe != null)
            {
                // A point behind the foe along its flattened facing, at least 0.5 away.
                Vector3 place = foe.mainRig.position - MC_AnimeKit.Flat(foe.mainRig.transform.forward) * Mathf.Max(0.5f, O("o1"));
                MC_FxPlus.Glow(f.mainRig.position, col, 2.5f, 0.3f, false);
                // Teleport takes an offset, not a target position.
                MC_UnitOps.Teleport(f, place - f.mainRig.position);
                MC_StayUpright.For(f, 1f);
                MC_Stand knife = T("t4") ? MC_Stand.Summon(f, stand, 1.1f, 1.2f) : null;
                // Anchors the stand 40% of the way from the user toward the foe.
                if (knife != null) knife.Anchor(f.mainRig.position + MC_AnimeKit.Flat(foe.mainRig.position - f.mainRig.position) * 0.4f + Vector3.up * 0.1f, foe.mainRig.position);
                yield return new WaitForSeconds(0.12f);
                // The foe is checked again after the 0.12 s pause.
                if (MC_PFx.Alive(foe))
                {
                    Vector3 p = foe.mainRig.position;
                    Vector3 away = MC_AnimeKit.Flat(p - f.mainRig.position);
                    if (knife != null) knife.Punch(p, 1, 0.15f);
                    Vector3 up = (Vector3.Cross(Vector3.up, away) + Vector3.up).normalized;
                    MC_SlashVary.Arc((MC_SlashVary.Look)3, c.data, p - away * 0.8f, up, Vector3.Cross(away, up).normalized, 1.6f, 140f, col, 0.45f, 0.45f);
                    MC_FxPlus.Glow(p, col, 4f, 0.35f, true);
                    // Deals c.amount and knocks the foe away from the user at 8.
                    MC_AnimeKit.Hurt(c, foe, c.amount, away * 8f, 3f);
                    MC_Vfx.HitStop(0.12f);
                    MC_CamShake.ShakeDir(away, 0.3f, 0.25f);
                }
            }
        }

        // =============================================================== //
        // Za Warudo
        // =============================================================== //

        public static IEnumerator Run(MC_AbilityCtx c, string action)
        {
            DataHandler f = c.data;
            Func<string, float> O = k => MC_AbilityOptions.F(c, action, k);
            Func<string, bool> T = k => MC_AbilityOptions.B(c, action, k);
            // The stop lasts at least 0.5 s.
            float dur = Mathf.Max(0.5f, c.duration);

            MC_StandPreset stand = MC_StandsAb.Resolve(MC_AbilityOptions.I(c, action, "stand"), 0, c);
            // Gold is the colour used when no stand resolves.
            Color col = stand != null ? stand.Colour : new Color(1f, 0.85f, 0.3f);
            string shout = c.S("shout");
            if (string.IsNullOrEmpty(shout)) shout = "ZA WARUDO!";

            // The radius is at least 3. The centre is fixed at c.Pos and does not follow the user.
            Stop stop = new Stop
            {
                user = f, team = c.Team, centre = c.Pos, radius = Mathf.Max(3f, c.radius),
                holdDamage = T("t2"), heldMult = Mathf.Max(0f, O("o4")),
                freezeShots = T("t1"), alliesMove = T("t3"), stoppersMove = T("t6"),
            };

            // The stand stays out for the whole stop.
            MC_Stand held = stand != null ? MC_Stand.Summon(f, stand, 1.15f, dur + 1.5f) : null;
            if (stand == null || stand.Hidden) col = stand != null ? stand.Colour : new Color(1f, 0.85f, 0.3f);

            MC_Banner.Show(shout, col);
            MC_Feel.PlayBass(c.Pos);
            MC_Feel.PlayWords("clock", new[] { "clock", "tick", "bell", "gong", "chime" }, c.Pos, 1f, 0.8f);
            MC_TimedBuff.For(f)?.Set("mc_ts_pose", 0.05f, 0f, 0f, 0.6f);
            MC_StayUpright.For(f, dur + 1f);

            // Read once, so the setting cannot change partway through the stop.
            bool lookOn = MC_FrameCfg.TimeStopLookOn;
            yield return new WaitForSeconds(0.25f);
            // Exiting here is harmless because nothing has been registered or frozen yet.
            if (!MC_PFx.Alive(f)) yield break;
            if (lookOn)
            {
                MC_FxPlus.Glow(f.mainRig.position, Color.white, 3f, 0.25f, true);
                MC_Vfx.HitStop(0.18f);
                // The real-time waits are not stretched by the hit-stop.
                yield return new WaitForSecondsRealtime(0.2f);
            }

            // The visual sphere's radius is at least 5. It is separate from the freeze radius.
            float sphere = Mathf.Max(5f, O("o3"));
            MC_InvertSphere.Make(f.mainRig.position, sphere, 0.45f, 0.35f);
            MC_CamShake.FovPunch(-10f, 0.5f);
            yield return new WaitForSecondsRealtime(0.55f);

            MC_PostFx pf = T("t4") ? MC_PostFx.Make("TimeStop", -85f, new Color(0.88f, 0.86f, 1f),
                18f, 0.35f, new Color(0.1f, 0.05f, 0.15f), 0.15f, 0.3f, new Color(0.7f, 0.68f, 0.82f)) : null;
            // Registered only once the intro ends, so StopBy finds the stop only from here on.
            Active.Add(stop);
            stop.running = true;

            FreezeUnits(stop);
            MC_TimedBuff.For(f)?.Set("mc_ts_speed", Mathf.Max(0.1f, O("o2")), 0.3f, 0f, dur);

            // The runner object carries the stop to MC_TimeStopRunner. Its name starts with MC_TS,
            // so PauseParticles never pauses effects under it.
            GameObject ticker = new GameObject("MC_TS_Runner");
            ticker.AddComponent<MC_TimeStopRunner>().stop = stop;
            MC_TSHush hush = lookOn ? ticker.AddComponent<MC_TSHush>() : null;

            // o1 is rounded to a knife count. Zero or less throws none. o5 gives each knife's
            // damage.
            int loose = Mathf.RoundToInt(O("o1"));
            if (loose > 0) ThrowKnives(c, f, loose, 40f, 30f, O("o5"), c.radius, false, stop);

            float start = Time.time;
            float nextSweep = 0f;
            int words = 0, count = 0;
            // The loop also ends when no battle is running, unless MC_Feel.TryActive is set.
            while (Time.time < start + dur && MC_PFx.Alive(f) && (MC_Battle.InBattleNow() || MC_Feel.TryActive))
            {
                // The shot, particle and speedster sweeps run every 0.1 s, not every frame.
                if (Time.time >= nextSweep)
                {
                    nextSweep = Time.time + 0.1f;
                    if (stop.freezeShots) FreezeShots(stop);
                    PauseParticles(stop, held);
                    Speedsters(stop);
                }
                // sec is the number of whole seconds elapsed. A tick plays once per new second.
                int sec = Mathf.FloorToInt(Time.time - start);
                if (lookOn && sec > count)
                {
                    count = sec;
                    MC_Feel.PlayWords("tick", new[] { "tick", "clock", "click" }, f.mainRig.position, 1f, 1f);
                }
                // Skipped in the last 0.3 s. For example, with dur 3 the messages appear at 1 s
                // and at 2 s only.
                if (T("t5") && sec > words && Time.time < start + dur - 0.3f)
                {
                    words = sec;
                    MC_WorldText.Show(f.mainRig.position + Vector3.up * 2.2f,
                        words == 1 ? "1 second has passed..." : words + " seconds have passed...", col, 0.7f, 1.2f);
                }
                yield return null;
            }

            MC_Banner.Show("TIME RESUMES", Color.white);
            stop.running = false;
            Active.Remove(stop);
            if (pf != null) pf.End(0.35f);
            if (held != null) held.Dismiss();
            // Releases every unit, shot and particle system held by the stop, along with its
            // knives.
            Resume(stop);
            if (lookOn && MC_PFx.Alive(f))
            {
                Vector3 at = MC_PFx.Ground(f.mainRig.position);
                MC_FxPlus.Shockwave(at, 0.5f, Mathf.Max(8f, stop.radius), col, 0.6f);
                MC_FxPlus.Shockwave(at, 0.3f, Mathf.Max(5f, stop.radius * 0.6f), Color.white, 0.45f);
                MC_CamShake.FovPunch(5f, 0.35f);
            }
            // The hush is released first, and the ticker is destroyed 0.6 s later. Without a hush,
            // the ticker is destroyed at once.
            if (hush != null)
            {
                hush.Release();
                UnityEngine.Object.Destroy(ticker, 0.6f);
            }
            else UnityEngine.Object.Destroy(ticker);
        }
    }
}
