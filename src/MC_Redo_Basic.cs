/*
 * Keeps a table of reworked abilities, keyed by ability name, and runs the matching routine in
 * place of the stock one. The table and the set of generic names are built once, on the first call
 * to Has, Run or RunGeneric, by invoking every Register method found on MC_Redo. Run and
 * RunGeneric share one lookup in Go. A name in the generic set can only be run through RunGeneric,
 * and any other name only through Run. The nested Basic class holds small helpers and four
 * coroutine abilities, each of which waits out a charge time before it lands its hit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GarneNo
{
    // MC_Redo -- reworked abilities, registered by name and run in place of the stock ones.
    // Basic holds the shockwave, the ground slam, the fire nova and the volley. Each takes up the
    // card's own charge time first, then lands its hit with its own effects.
    public static partial class MC_Redo
    {
        /// <summary>
        /// Init finds this method by its Register prefix, its empty parameter list and its void
        /// return, so it runs on its own during the first build. Each line pairs an ability name
        /// with its routine, and the pairs from Armament Haki onward go through the second helper.
        /// </summary>
        static void RegisterOnePiece()
        {
            OnePiece.Luffy("Gum-Gum Pistol", OnePiece.Pistol);
            OnePiece.Luffy("Gum-Gum Gatling", OnePiece.Gatling);
            OnePiece.Luffy("Gum-Gum Whip", OnePiece.Whip);
            OnePiece.Luffy("Gum-Gum Rocket", OnePiece.Rocket);
            OnePiece.Luffy("Gum-Gum Bazooka", OnePiece.Bazooka);
            OnePiece.Luffy("Gum-Gum Balloon", OnePiece.Balloon);
            OnePiece.Luffy("Gum-Gum Stamp", OnePiece.Stamp);
            OnePiece.Luffy("Gum-Gum Spear", OnePiece.Spear);
            OnePiece.Luffy("Jet Pistol", OnePiece.JetPistol);
            OnePiece.Luffy("Jet Gatling", OnePiece.JetGatling);
            OnePiece.Luffy("Jet Bazooka", OnePiece.JetBazooka);
            OnePiece.Luffy("Jet Stamp", OnePiece.JetStamp);
            OnePiece.Luffy("Red Hawk", OnePiece.RedHawk);
            OnePiece.Luffy("Jet Whip", OnePiece.JetWhip);
            OnePiece.Luffy("Gum-Gum Elephant Gun", OnePiece.ElephantGun);
            OnePiece.Luffy("Gum-Gum Elephant Gatling", OnePiece.ElephantGatling);
            OnePiece.Luffy("Gum-Gum Giant Rifle", OnePiece.GiantRifle);
            OnePiece.Luffy("Gum-Gum Giant Axe", OnePiece.GiantAxe);
            OnePiece.Luffy("Gum-Gum Grizzly Magnum", OnePiece.Grizzly);
            OnePiece.Luffy("Gigant Balloon", OnePiece.GigantBalloon);
            OnePiece.Luffy("Kong Gun", OnePiece.KongGun);
            OnePiece.Luffy("Rhino Schneider", OnePiece.Rhino);
            OnePiece.Luffy("Culverin", OnePiece.Culverin);
            OnePiece.Luffy("Kong Organ", OnePiece.KongOrgan);
            OnePiece.Luffy("King Kong Gun", OnePiece.KingKong);
            OnePiece.Luffy("Leo Bazooka", OnePiece.Leo);
            OnePiece.Luffy("Gum-Gum Dawn Whip", OnePiece.DawnWhip);
            OnePiece.Luffy("Lightning Grab", OnePiece.LightningGrab);
            OnePiece.Luffy("Bajrang Gun", OnePiece.Bajrang);
            OnePiece.Luffy("Giant Nika", OnePiece.GiantNika);
            OnePiece.Luffy("Rubber World", OnePiece.RubberWorld);
            OnePiece.Luffy("Dawn Rocket", OnePiece.DawnRocket);
            OnePiece.Luffy("Luffy's Gears", OnePiece.Gears);
            OnePiece.Go("Armament Haki", OnePiece.Armament);
            OnePiece.Go("Conqueror's Haki", OnePiece.Conqueror);
            OnePiece.Go("Diable Jambe", OnePiece.DiableJambe);
            OnePiece.Go("Gear Second", OnePiece.GearSecond);
            OnePiece.Go("Gear Fourth", OnePiece.GearFourth);
            OnePiece.Go("Gear Fifth", OnePiece.GearFifth);
            OnePiece.Go("Room - Shambles", OnePiece.Shambles);
            OnePiece.Go("Seismic Quake", OnePiece.SeismicQuake);
            OnePiece.Go("Three-Sword Tornado", OnePiece.SwordTornado);
            OnePiece.Go("Airbending Tornado", OnePiece.AirTornado);
            OnePiece.Go("Avatar State", OnePiece.AvatarState);
            OnePiece.Go("Earthbending Pillar", OnePiece.EarthPillar);
            OnePiece.Go("Firebending Blast", OnePiece.FireBlast);
            OnePiece.Go("Waterbending Whip", OnePiece.WaterWhip);
        }

        /// <summary>
        /// Assigning through the indexer overwrites an earlier entry, so when a name is registered
        /// twice the last registration wins.
        /// </summary>
        static void Add(string name, System.Action<MC_AbilityCtx, AbAction> run)
        {
            moves[name] = run;
        }

        /// <summary>
        /// The name also goes into the generic set, so Go refuses it from Run and accepts it only
        /// from RunGeneric. A second Add of the same name to the set does nothing.
        /// </summary>
        static void AddGeneric(string name, System.Action<MC_AbilityCtx, AbAction> run)
        {
            moves[name] = run;
            generic.Add(name);
        }

        // Built on the first ability use: every parameterless static Register* method adds its moves.
        static void Init()
        {
            // A null table means the table has not been built yet. The table is assigned before
            // any registrar runs, so a call that reaches Init during registration returns at once
            // and sees a partly filled table.
            if (moves != null)
                return;
            double started = MC_LoadTiming.Now;
            moves = new Dictionary<string, System.Action<MC_AbilityCtx, AbAction>>();
            generic = new HashSet<string>();
            // Only static methods declared on MC_Redo itself are scanned, across all its partial
            // parts. Methods of nested classes such as Basic are on another type and are left out.
            // GetMethods returns methods in no fixed order, so when two registrars add the same
            // name, which one wins is not settled.
            foreach (MethodInfo m in typeof(MC_Redo).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name.StartsWith("Register", System.StringComparison.Ordinal) && m.GetParameters().Length == 0 && m.ReturnType == typeof(void))
                {
                    try
                    {
                        // MethodInfo.Invoke wraps anything the registrar throws in a
                        // TargetInvocationException, and the warning unwraps it to log the real
                        // message. One failing registrar is logged and the scan goes on, and any
                        // moves it added before it threw stay in the table.
                        m.Invoke(null, null);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning("UC++ : reworked abilities " + m.Name + ": " + (e.InnerException ?? e).Message);
                    }
                }
            }
            // The count is the number of distinct names in the table, so overwritten duplicates
            // are counted once.
            MC_Log.Info("UC++ : " + moves.Count + " reworked abilities (registered in " + MC_LoadTiming.Ms(started) + ", on the first ability use)");
        }

        public static bool On
        {
            // The flag is read again on every Has and Go call, so turning the hook off takes
            // effect on the next call without rebuilding the table.
            get { return MC_CombatHooks.On(MC_CombatHooks.ReworkedMoves, true); }
        }

        public static bool Has(string name)
        {
            // Init runs before the flag check, so the table is built even while the rework is off.
            // Names in the generic set also count here.
            Init();
            return On && name != null && moves.ContainsKey(name);
        }

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            return Go(c, a, false);
        }

        public static bool RunGeneric(MC_AbilityCtx c, AbAction a)
        {
            return Go(c, a, true);
        }

        static bool Go(MC_AbilityCtx c, AbAction a, bool wantGeneric)
        {
            // Both checks come before Init, so a null action or a disabled rework returns false
            // without building the table.
            if (a == null || !On)
                return false;
            Init();
            System.Action<MC_AbilityCtx, AbAction> run;
            // This rejects a mismatch in either direction: a generic name passed to Run gives true
            // != false, and a plain name passed to RunGeneric gives false != true. In both cases
            // the result is false, just as for an unknown name.
            if (generic.Contains(a.Name) != wantGeneric || !moves.TryGetValue(a.Name, out run))
                return false;
            try
            {
                run(c, a);
            }
            catch (System.Exception e)
            {
                // The exception is logged and swallowed, and true is still returned below. A
                // caller therefore gets the same result from a routine that threw as from one that
                // finished.
                Debug.LogWarning("UC++ : reworked ability '" + a.Name + "' failed: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Keyframes are (time, value) pairs. Taper falls straight from 1 to 0. Spike starts at
        /// 0.15, peaks at 1 a quarter of the way in, then falls to 0. SpearCurve peaks late, at
        /// 0.82. StreakCurve rises from 0 to 1 at 0.8 and ends at 0.5. FissureCurve holds near its
        /// top between 0.3 and 0.75. Grow rises from 0.5 to 1.6, and Shrink falls from 1 to 0.1.
        /// </summary>
        internal static readonly AnimationCurve Taper = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        internal static readonly AnimationCurve Spike = new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0f));
        internal static readonly AnimationCurve SpearCurve = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.82f, 1f), new Keyframe(1f, 0f));
        internal static readonly AnimationCurve StreakCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0.5f));
        internal static readonly AnimationCurve FissureCurve = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.3f, 1f), new Keyframe(0.75f, 0.9f), new Keyframe(1f, 0f));
        internal static readonly AnimationCurve Grow = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.6f));
        internal static readonly AnimationCurve Shrink = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.1f));

        static partial class Basic
        {
            static GameObject fallbackArrow;

            /// <summary>
            /// These short wrappers forward to MC_AnimeKit and MC_AbilityKit so the routines below
            /// stay compact. The routines treat a Ch result of zero as no wind-up and skip their
            /// charge branch.
            /// </summary>
            static Color Col(MC_AbilityCtx c, Color def)
            {
                return MC_AnimeKit.Col(c, def);
            }

            static float Ch(MC_AbilityCtx c, float seconds)
            {
                return MC_AnimeKit.Charge(c, seconds);
            }

            static Vector3 Fl(Vector3 v)
            {
                return MC_AnimeKit.Flat(v);
            }

            static DataHandler Pick(MC_AbilityCtx c, float range)
            {
                return MC_AbilityKit.PickTarget(c, AbAim.Nearest, range);
            }

            /// <summary>
            /// The last argument picks allies (true) or opponents (false) around the point.
            /// </summary>
            static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r)
            {
                return MC_AbilityKit.Near(c, at, r, false);
            }

            static List<DataHandler> Friends(MC_AbilityCtx c, Vector3 at, float r)
            {
                return MC_AbilityKit.Near(c, at, r, true);
            }

            static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
            {
                MC_AnimeKit.Hurt(c, d, dmg, push, up);
            }

            /// <summary>
            /// Height is ignored, so a unit thrown upward still counts as in range while its ground
            /// spot is inside. For example, (0,5,3) and (0,0,0) are 3 apart.
            /// </summary>
            static float FlatDist(Vector3 a, Vector3 b)
            {
                a.y = 0f;
                b.y = 0f;
                return (a - b).magnitude;
            }

            static float Height(MC_AbilityCtx c)
            {
                // The rig's height above the feet point. GroundSlam uses it to wait until the unit
                // has come back down near the ground.
                return c.Pos.y - c.Feet.y;
            }

            // Where the target will be after the given seconds, its flat speed capped at 9.
            static Vector3 Lead(DataHandler t, float seconds)
            {
                Vector3 v = t.mainRig.velocity;
                v.y = 0f;
                // For example, a velocity of (12,3,0) flattens to (12,0,0), whose length of 12 is
                // capped to (9,0,0). After 0.5 seconds the predicted point is 4.5 units along x.
                if (v.magnitude > 9f)
                    v = v.normalized * 9f;
                return t.mainRig.position + v * seconds;
            }

            static Vector3 Centre(MC_AbilityCtx c, AbAction a)
            {
                // With no chosen target and an aim other than Nearest, the blast centres on the
                // caster. Nearest aim always searches within 40 units, and any other aim uses the
                // chosen target. If the search finds nothing, the centre falls back to the caster.
                if (c.target <= 0 && a.Aim != AbAim.Nearest)
                    return c.Pos;
                DataHandler t = MC_AbilityKit.PickTarget(c, a.Aim == AbAim.Nearest ? AbAim.Nearest : AbAim.Target, 40f);
                if (t == null)
                    return c.Pos;
                return t.mainRig.position;
            }

            static void Launch(DataHandler d, Vector3 velocity)
            {
                if (d == null || d.allRigs == null || d.allRigs.AllRigs == null)
                    return;
                // Every rig gets the same velocity, which replaces its old one rather than adding
                // to it, so the whole body moves as one piece.
                foreach (Rigidbody rig in d.allRigs.AllRigs)
                    if (rig != null)
                        rig.velocity = velocity;
            }

            // Start velocity that carries a body from one point to another in the given seconds.
            static Vector3 Arc(Vector3 from, Vector3 to, float seconds)
            {
                // This solves to = from + v·t + ½·g·t² for v. For example, going from the origin
                // to (10,0,0) in 1 second under gravity (0,−9.81,0) gives v = (10, 4.905, 0).
                return (to - from) / seconds - 0.5f * Physics.gravity * seconds;
            }

            // The card's chosen status effect, else the first whose name holds one of the words.
            static UnitEffectBase Effect(MC_AbilityCtx c, params string[] names)
            {
                List<UnitEffectBase> all = MC_ProjectileBehaviours.StatusEffects();
                // The stored choice is one-based, and the subtraction turns it into a list index.
                // A stored 3 picks all[2], while 0 gives −1 and falls through to the name search,
                // as does any index past the end.
                int chosen = MC_UnitPowerStore.I(c.bp, c.slot + ".effect") - 1;
                if (chosen >= 0 && chosen < all.Count)
                    return all[chosen];
                // The words are tried in the order given, so the first word wins over list order.
                // Effect(c, "fire", "burn") takes any effect with "fire" in its name before any
                // with "burn". Names are lowercased first, so the words must be lowercase to
                // match.
                foreach (string name in names)
                    foreach (UnitEffectBase e in all)
                        if (e != null && e.gameObject.name.ToLowerInvariant().Contains(name))
                            return e;
                return null;
            }

            // -- 47  Shockwave ----------------------------------------------------------
            // An AOE that detonates out of its own body: a flash, an opening ring and a blast wave,
            // and everyone the widening band reaches is hurt and thrown clear. The card's charge
            // time is held first with a glow at the feet.
            internal static IEnumerator Shockwave(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.55f, 0.8f, 1f));
                float r = Mathf.Max(2f, c.radius);
                float prep = Ch(c, 0.35f);
                if (prep > 0f)
                {
                    // The root lasts 0.1 seconds longer than the wait, so the unit is still held
                    // when the blast fires.
                    MC_AnimeKit.Root(c, prep + 0.1f);
                    MC_SeriesLook.Charge(c, c.Pos, col, prep);
                    MC_FxPlus.GroundGlow(c.data.mainRig.transform, c.Feet, col, 2.5f, prep + 0.1f);
                    yield return new WaitForSeconds(prep);
                }
                // The caster may have died during the charge, and then nothing fires.
                if (!MC_PFx.Alive(c.data))
                    yield break;
                Vector3 p = c.Pos, g = MC_PFx.Ground(p);
                MC_FxPlus.Glow(p, MC_FxPlus.Hot(col, 0.6f), CleaveMax, 0.25f, true);
                MC_FxRework.Ring(p, Vector3.up, col, 0.5f, r, 0.4f);
                MC_FxPlus.Shockwave(g, 0.3f, r * 1.1f, col, 0.45f);
                MC_FxPlus.Shockwave(g, 0.3f, r * 0.8f, Color.white, 0.3f);
                MC_Waves.Ring(p, r, 0.45f, 0.2f);
                MC_Feel.PlayBass(p);
                MC_Feel.Scar(g, r * 0.35f, MC_Element.Neutral);
                MC_CamShake.Shake(0.25f, 0.35f);
                MC_Vfx.HitStop(0.05f);
                // Targets are gathered once, half a unit beyond the radius. A unit that walks in
                // after this point is never hit, and the hit set stops anyone from being hurt
                // twice.
                var foes = Foes(c, p, r + 0.5f);
                var hit = new HashSet<DataHandler>();
                // t adds up real frame time, one frame per step, until 0.4 seconds have passed.
                for (float t = 0f; t <= 0.4f; t += Time.deltaTime)
                {
                    // The band grows from 1 to r + 0.5 over 0.35 seconds, then holds for the last
                    // 0.05 seconds. With r = 4 at t = 0.175, the band is 0.5 + 3.5 × 0.5 + 0.5 =
                    // 2.75.
                    float band = Mathf.Lerp(0.5f, r, Mathf.Clamp01(t / 0.35f)) + 0.5f;
                    foreach (DataHandler d in foes)
                        if (MC_PFx.Alive(d) && !hit.Contains(d) && FlatDist(d.mainRig.position, p) <= band)
                        {
                            hit.Add(d);
                            // The push scales with damage: amount 100 gives a factor of 6 + 5 =
                            // 11. The upward part is a fixed 4.
                            Hurt(c, d, c.amount, Fl(d.mainRig.position - p) * (6f + c.amount * 0.05f), 4f);
                            // Impact effects are spawned only for the first eight units hit.
                            // Damage still reaches everyone.
                            if (hit.Count <= 8)
                                Impact(d.mainRig.position, col, 0.7f, ImpactStyle.Blunt);
                        }
                    yield return null;
                }
                MC_Feel.RaiseDebris(g, 0.6f, 0.8f, 8);
            }

            // -- 52  Ground Slam --------------------------------------------------------
            // A hop up on the card's charge time and a hammer-down at the feet: a crater and
            // debris, rock spikes on a ring around the blast, and everyone inside hurt and thrown,
            // harder near the centre.
            internal static IEnumerator GroundSlam(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.95f, 0.7f, 0.4f));
                // With no charge time, the hop is skipped and the slam lands at once at the feet.
                float up = 9f, r = Mathf.Max(2f, c.radius);
                float wind = Ch(c, 0.45f);
                if (wind > 0f)
                {
                    MC_StayUpright.For(c.data, wind + 0.6f);
                    MC_UnitOps.Impulse(c.data, Vector3.up * up);
                    MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.8f, Dust, 0.3f);
                    MC_FxPlus.Glow(c.Pos, col, 1.6f, wind, false);
                    float t0 = Time.time;
                    // The hop ends when the charge time runs out or the unit dies. It also ends
                    // once the unit starts falling, but only after the first 0.2 seconds, which
                    // gives the upward impulse time to act.
                    while (Time.time < t0 + wind && MC_PFx.Alive(c.data))
                    {
                        if (Time.time > t0 + 0.2f && c.data.mainRig.velocity.y < 0f)
                            break;
                        yield return null;
                    }
                    if (!MC_PFx.Alive(c.data))
                        yield break;
                    // The downward impulse of 22 is larger than the upward 9, which drives the
                    // unit back to the ground quickly.
                    MC_UnitOps.Impulse(c.data, Vector3.down * (up + 13f));
                    MC_Vfx.Trail(c.data.mainRig.transform, col, 0.5f, 0.2f, 0.4f);
                    t0 = Time.time;
                    // This waits at most 0.35 seconds for the unit to come within 1.3 of the
                    // ground. If it is still higher, the slam lands anyway.
                    while (Time.time < t0 + 0.35f && MC_PFx.Alive(c.data) && Height(c) > 1.3f)
                        yield return null;
                }
                if (!MC_PFx.Alive(c.data))
                    yield break;
                Vector3 at = c.Feet;
                // The spike scale follows the radius: r = 5 gives 1, and the result is held
                // between 0.6 and 1.8.
                float sc = Mathf.Clamp(r / 5f, 0.6f, 1.8f);
                Impact(at + Vector3.up * 0.3f, col, r * 0.5f, ImpactStyle.Ground);
                MC_HeroFx.Crater(at, r * 0.45f, col, -1f);
                Debris(at, col, Mathf.Clamp(r * 0.4f, 1f, 3f));
                // There are two spikes per unit of radius, kept between 6 and 14: r = 4 gives 8,
                // and r = 10 gives 14. Each spike gets ±12° of jitter and sits at 55–95% of the
                // radius, snapped to the ground.
                int n = Mathf.Clamp(Mathf.RoundToInt(r * 2f), 6, 14);
                for (int i = 0; i < n; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 360f / n + Random.Range(-12f, 12f), Vector3.up) * Vector3.forward;
                    MC_Fx3.RockSpike(MC_PFx.Ground(at + dir * r * Random.Range(0.55f, 0.95f)), Random.Range(0.8f, 1.6f) * sc, 0.5f * sc, 1.4f);
                }
                MC_FxPlus.Shockwave(at, 0.3f, r * 1.25f, Dust, 0.6f);
                MC_Feel.PlayBass(at);
                MC_CamShake.Shake(0.35f, 0.4f);
                MC_Vfx.HitStop(0.06f);
                foreach (DataHandler f in Foes(c, at, r))
                {
                    // near is 1 at the centre and 0 at the rim or beyond. Damage runs from 70% to
                    // 100% of amount, and lift from 9 to 14. A unit halfway out takes 85% of
                    // amount and a lift of 11.5.
                    float near = 1f - Mathf.Clamp01(FlatDist(f.mainRig.position, at) / r);
                    Hurt(c, f, c.amount * (0.7f + 0.3f * near), Fl(f.mainRig.position - at) * 3f, 9f + near * 5f);
                }
                MC_SeriesLook.Aftermath(at, r * 0.6f, MC_Element.Neutral, col);
            }

            // -- 84  Fire Nova ----------------------------------------------------------
            // Flames and a vortex at the unit while it charges, then a pillar of fire at the centre
            // and a ring of glows widening to the full radius; everyone the ring reaches is hurt and
            // set burning with the card's effect, and flames roar up all round the rim.
            internal static IEnumerator FireNova(MC_AbilityCtx c, AbAction a)
            {
                Color col = Col(c, new Color(1f, 0.45f, 0.1f));
                Color hot = MC_FxPlus.Hot(col, 0.6f);
                float r = Mathf.Max(2f, c.radius), prep = Ch(c, 0.4f);
                if (prep > 0f)
                {
                    MC_FxPlus.Flames(c.data.mainRig.transform, col, prep + 0.2f, 90f, 2.4f, 0.5f, 0.55f);
                    MC_FxRework.Vortex(c.Pos, col, 2.5f, prep, true);
                    MC_SeriesLook.Charge(c, c.Pos, col, prep, MC_Element.Fire);
                    yield return new WaitForSeconds(prep);
                }
                if (!MC_PFx.Alive(c.data))
                    yield break;
                // The centre is chosen after the charge, so a target that moved during the wind-up
                // is followed.
                Vector3 toC = Centre(c, a), g = MC_PFx.Ground(toC);
                MC_FxPlus.Glow(toC, hot, 4f, 0.3f, true);
                MC_Fx3.FlameJet(g + Vector3.up * 0.2f, Vector3.up, 4f, 50f, col, 0.4f, 1.2f);
                MC_FxPlus.Shockwave(g, 0.3f, r * 1.15f, col, 0.5f);
                MC_FxPlus.Shockwave(g, 0.3f, r * 0.9f, hot, 0.35f);
                MC_Waves.Ring(toC, r, 0.5f, 0.15f);
                MC_Feel.PlayHit(MC_Element.Fire, toC, 0.9f);
                MC_CamShake.Shake(0.2f, 0.35f);
                // The effect is resolved once, before the ring starts, and the same one is applied
                // to everyone hit.
                UnitEffectBase burn = Effect(c, "fire", "burn");
                var foes = Foes(c, toC, r + 0.5f);
                var hit = new HashSet<DataHandler>();
                float nextGlow = 0f;
                for (float t = 0f; t <= 0.45f; t += Time.deltaTime)
                {
                    // The ring reaches the full radius at 0.405 seconds and holds there until the
                    // loop ends at 0.45 seconds. Units count as reached within half a unit outside
                    // the ring.
                    float ring = Mathf.Lerp(0.5f, r, Mathf.Clamp01(t / (0.45f * 0.9f)));
                    if (t >= nextGlow)
                    {
                        // A new ring of glows is spawned about every 0.08 seconds. There are 1.6
                        // glows per unit of ring radius, kept between 4 and 12. A random starting
                        // angle keeps successive rings from lining up, and the glows alternate
                        // between the base and hot colours.
                        nextGlow = t + 0.08f;
                        int glows = Mathf.Clamp(Mathf.RoundToInt(ring * 1.6f), 4, 12);
                        float start = Random.value * 360f;
                        for (int i = 0; i < glows; i++)
                            MC_FxPlus.Glow(g + Quaternion.AngleAxis(start + i * 360f / glows, Vector3.up) * Vector3.forward * ring + Vector3.up * 0.5f,
                                i % 2 == 0 ? col : hot, 1.6f, 0.4f, false);
                    }
                    foreach (DataHandler d in foes)
                        if (MC_PFx.Alive(d) && !hit.Contains(d) && FlatDist(d.mainRig.position, toC) <= ring + 0.5f)
                        {
                            hit.Add(d);
                            Hurt(c, d, c.amount, Fl(d.mainRig.position - toC) * 5f, 2.5f);
                            if (burn != null)
                                MC_PFx.ApplyEffect(burn, d, c.unit);
                            else
                                MC_AnimeKit.Burn(c, d, Mathf.Max(5f, c.amount * 0.25f), 3f);
                        }
                    yield return null;
                }
                // There are 1.5 jets per unit of radius, kept between 6 and 14. They are spaced
                // evenly on the exact rim and snapped to the ground.
                int jets = Mathf.Clamp(Mathf.RoundToInt(r * 1.5f), 6, 14);
                for (int i = 0; i < jets; i++)
                    MC_Fx3.FlameJet(MC_PFx.Ground(g + Quaternion.AngleAxis(i * 360f / jets, Vector3.up) * Vector3.forward * r) + Vector3.up * 0.1f,
                        Vector3.up, 2.2f, 35f, col, 0.35f, 0.8f);
                MC_Feel.Scar(g, r * 0.6f, MC_Element.Fire);
                MC_Feel.Embers(g, r, 2f);
            }

            // -- 45  Fire Volley --------------------------------------------------------
            // A spread of shots from orbs above and behind the shoulders, fanned across the card's
            // angle toward the nearest foe; fired with the volley's projectile, or a plain bolt
            // when there is none.
            internal static IEnumerator Volley(MC_AbilityCtx c)
            {
                GameObject proj = VolleyProjectile(c);
                Color col = Col(c, new Color(1f, 0.9f, 0.6f));
                // The card's amount serves as the fan angle in degrees, kept between 0 and 180,
                // not as damage. The shot count is kept between 1 and 20.
                int n = Mathf.Clamp(c.count, 1, 20);
                float spread = Mathf.Clamp(c.amount, 0f, 180f);
                DataHandler tgt = Pick(c, 60f);
                Vector3 baseDir = tgt != null ? Fl(tgt.mainRig.position - c.Pos) : c.Forward;
                // side is horizontal and at right angles to the aim, so the orbs fan out across
                // it.
                Vector3 side = Vector3.Cross(Vector3.up, baseDir).normalized;
                // The orbs spread sideways with the shot count, capped at CrossMax.
                float cross = Mathf.Min(CrossMax, 0.4f * n);
                Vector3[] offs = new Vector3[n];
                float prep = Ch(c, 0.35f);
                for (int i = 0; i < n; i++)
                {
                    // f runs evenly from −1 to 1 across the shots. The middle orb sits highest, at
                    // 1.8, and the end orbs sit at 1.3, all 0.4 behind the unit. With n = 5, f is
                    // −1, −0.5, 0, 0.5 and 1.
                    float f = n == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (float)(n - 1));
                    offs[i] = Vector3.up * (1.3f + 0.5f * (1f - Mathf.Abs(f))) - baseDir * 0.4f + side * f * cross;
                    Vector3 opos = c.Pos + offs[i];
                    // Each glow lasts 0.04 seconds longer than the one before. This matches the
                    // gap between shots, so each orb stays lit until its shot fires.
                    MC_FxPlus.Glow(opos, col, 0.7f, prep + 0.15f + i * 0.04f, false);
                    MC_FxRework.Ring(opos, baseDir, col, 0.1f, 0.45f, prep + 0.15f);
                }
                if (prep > 0f)
                    yield return new WaitForSeconds(prep);
                for (int i = 0; i < n; i++)
                {
                    if (!MC_PFx.Alive(c.data))
                        yield break;
                    // The offsets are added to the unit's position at firing time, so the orbs
                    // follow a unit that moved during the charge.
                    Vector3 at = c.Pos + offs[i];
                    // If the target has died, a new nearest foe is picked within 60 units. With
                    // none left, shots aim 15 units straight ahead.
                    if (!MC_PFx.Alive(tgt))
                        tgt = Pick(c, 60f);
                    // The fan angle here is in degrees, not the −1 to 1 used for placement: three
                    // shots over 30° go out at −15°, 0° and 15°.
                    float f = n == 1 ? 0f : Mathf.Lerp(-spread / 2f, spread / 2f, i / (float)(n - 1));
                    Vector3 toward = tgt != null ? tgt.mainRig.position : at + baseDir * 15f;
                    if (proj != null)
                        FireOne(c, proj, at, toward, tgt, f, col);
                    else
                    {
                        Vector3 dir = Quaternion.AngleAxis(f, Vector3.up) * (toward - at).normalized;
                        R.StartCoroutine(Shot(c, at, dir, 35f, 40f, 0.3f, col, ShotStyle.Bolt,
                            d => Hurt(c, d, 25f, dir * 3f, 1f), null, 1));
                    }
                    MC_FxPlus.Glow(at, Color.white, 0.9f, 0.12f, true);
                    MC_FxPlus.Streaks(at, col, 6, 8f, 0.2f, 0.06f, 0f);
                    // Shots are 0.04 seconds apart, so a full volley of 20 takes about 0.8
                    // seconds.
                    yield return new WaitForSeconds(0.04f);
                }
            }
        }
    }
}
