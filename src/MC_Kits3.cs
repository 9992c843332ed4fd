/*
 * Provides nine abilities in two themed sets, plus the lookup hooks the wider ability system calls
 * about them. Run checks that an action is one of Entries and starts the matching coroutine on the
 * shared kit runner; Breath Switch is the exception and applies at once. Breath Switch writes a
 * per-caster Fire record into the fire dictionary. FireOn reads that record, and FormCol, Cut,
 * WaterArc, WaterRibbon and FormName use it, so later breath forms draw in sun-fire colours, show
 * fire names and add burn to each cut while it lasts. Options, WindFamily and WindColour key off
 * the same name constants that label Entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Anime kit III: One Punch Man (four) and Demon Slayer (five).
    /// </summary>
    public static class MC_Kits3
    {
        /// <summary>
        /// Category strings passed to A for the two sets of Entries.
        /// </summary>
        private const string DS = "Demon Slayer";
        private const string OPM = "One Punch Man";
        /// <summary>
        /// Each of these nine strings equals, word for word, the Name of one Entries action, which
        /// lets Run, Options, WindFamily and WindColour switch on them. If one is renamed here but
        /// not in the table, Run finds no case for that action and does nothing.
        /// </summary>
        public const string NNormal = "Normal Punch";
        public const string NSerious = "Serious Series: Serious Punch";
        public const string NHops = "Serious Side Hops";
        public const string NBored = "Hero for Fun";
        public const string NSurface = "Water Breathing - Water Surface Slash";
        public const string NDance = "Water Breathing - Flowing Dance";
        public const string NWhirl = "Water Breathing - Twisting Whirlpool";
        public const string NCalm = "Water Breathing - Dead Calm";
        public const string NSwitch = "Hinokami Kagura - Breath Switch";
        private const MC_FxStyle.Family PunchFx = MC_FxStyle.Family.Blast;
        private const MC_FxStyle.Family BreathFx = MC_FxStyle.Family.Slash;

        /// <summary>
        /// Reads MC_AbilityKit.Runner each time it is used, so nothing is cached here.
        /// </summary>
        internal static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Forwards all twelve arguments unchanged to MC_AnimeKit.A. The label/value pairs are
        /// optional, so Entries can stop after the pairs it uses.
        /// </summary>
        private static AbAction A(string name, string cat, AbAim aim, string desc,
            string amountLabel = null, float amount = 0f, string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        { return MC_AnimeKit.A(name, cat, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count); }

        // ------------------------------------------------------------ options

        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Assigning by key replaces any earlier list for the same action. Only four of the
            // nine actions get options, and Opt reads the keys back as t1 or t2 under the same
            // action name.
            reg[NNormal] = new[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Takes its time (slow comic wind-up)", Default = true, Tip = "Off: the punch comes at once." },
                new MC_AbilityOptions.Opt { Key = "t2", Label = "The target twinkles in the sky", Default = true }};
            reg[NSerious] = new[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Splits the sky", Default = true }};
            reg[NBored] = new[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Yawns now and then", Default = true }};
            reg[NSwitch] = new[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Older water moves turn to fire too (Water Wheel, Constant Flux)", Default = true }};
        }

        // --------------------------------------------------------------- run

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Returns false only for null input or for an action not found in Entries, which
            // leaves actions from elsewhere unclaimed.
            if (c == null || a == null || Array.IndexOf(Entries, a) < 0) return false;
            // A dead caster still returns true: the action is claimed, but nothing runs.
            if (!MC_PFx.Alive(c.data)) return true;
            switch (a.Name)
            {
                // Every form here except Breath Switch is a coroutine that spans several frames
                // and checks Alive again itself after its waits.
                case NNormal: R.StartCoroutine(NormalPunch(c)); break;
                case NSerious: R.StartCoroutine(SeriousLine(c)); break;
                case NHops: R.StartCoroutine(SideHops(c)); break;
                case NBored: R.StartCoroutine(HeroForFun(c)); break;
                case NSurface: R.StartCoroutine(SurfaceSlash(c)); break;
                case NDance: R.StartCoroutine(FlowingDance(c)); break;
                case NWhirl: R.StartCoroutine(Whirlpool(c)); break;
                case NCalm: R.StartCoroutine(DeadCalm(c)); break;
                // Breath Switch only sets state and starts effects, so it runs straight away with
                // no coroutine.
                case NSwitch: BreathSwitch(c); break;
            }
            return true;
        }

        /// <summary>While the breath is fire (and the option allows it), the
        /// older water moves take on the sun-fire colour and name.</summary>
        public static void Note(MC_AbilityCtx c, AbAction a)
        {
            // Only the two named older water moves are changed below; every other action passes
            // through untouched.
            if (c == null || a == null || c.data == null) return;
            try
            {
                if (a.Name == "Water Wheel" || a.Name == "Constant Flux")
                {
                    // Both conditions must hold. Fire must be on with the older flag from Breath
                    // Switch's t1 option, and MC_AnimeKit.Col given a clear fallback must return
                    // clear; any colour it reports instead is kept.
                    if (FireOn(c.data, true) && MC_AnimeKit.Col(c, Color.clear) == Color.clear)
                    {
                        c.colour = SunFire;
                        MC_FloatText.Show(c.data.mainRig.transform, a.Name == "Water Wheel" ? "FIRE WHEEL!" : "SUN HALO DRAGON!", SunFire);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged with its message and swallowed, so a failure here never
                // stops the caller.
                MC_Log.Info("UC++ : kits3 note: " + e.Message);
            }
        }

        /// <summary>
        /// The four One Punch Man names map to the heavy wind-up and the five breath names to the
        /// breathing one. Null means none of this kit's names matched.
        /// </summary>
        public static MC_WindUps.Family? WindFamily(string name)
        {
            switch (name)
            {
                case NNormal:
                case NBored:
                case NSerious:
                case NHops:
                    return MC_WindUps.Family.Heavy;
                case NSurface:
                case NDance:
                case NSwitch:
                case NWhirl:
                case NCalm:
                    return MC_WindUps.Family.Breathing;
                default:
                    return null;
            }
        }

        /// <summary>
        /// For this kit's nine names it sets colour and returns true; for any other name it returns
        /// false and leaves colour as passed. Breath Switch winds up in sun-fire, while the four
        /// water forms always use Water, even when fire is active.
        /// </summary>
        public static bool WindColour(string name, ref Color colour)
        {
            switch (name)
            {
                case NNormal:
                case NBored:
                case NSerious:
                case NHops:
                    colour = new Color(1f, 0.95f, 0.8f);
                    return true;
                case NSurface:
                case NDance:
                case NWhirl:
                case NCalm:
                    colour = Water;
                    return true;
                case NSwitch:
                    colour = SunFire;
                    return true;
                default:
                    return false;
            }
        }

        // ----------------------------------------------------------- colours

        internal static readonly Color Water = new Color(0.25f, 0.62f, 1f);
        /// <summary>
        /// Foam is the core and burst colour of the water forms, and SunCore takes its place while
        /// fire is on.
        /// </summary>
        internal static readonly Color Foam = new Color(0.88f, 0.96f, 1f, 0.95f);
        internal static readonly Color SunFire = new Color(1f, 0.45f, 0.08f);
        internal static readonly Color SunCore = new Color(1f, 0.9f, 0.45f);
        internal static readonly Color Punch = new Color(1f, 0.96f, 0.85f);

        /// <summary>
        /// The per-caster breath state that BreathSwitch writes and FireOn reads.
        /// </summary>
        private class Fire
        {
            /// <summary>
            /// An absolute Time.time; FireOn treats the breath as fire only before it.
            /// </summary>
            public float until;
            /// <summary>
            /// Passed to MC_AnimeKit.Burn on each Cut while fire is on.
            /// </summary>
            public float burn;
            /// <summary>
            /// Copied from the Breath Switch t1 option; Note restyles Water Wheel and Constant Flux
            /// only when it is set.
            /// </summary>
            public bool older;
        }

        /// <summary>
        /// Keyed by caster. BreathSwitch overwrites the entry on each cast and nothing here removes
        /// one, so an expired entry stays put while FireOn ignores it by time. The stored value is
        /// whatever MC_BattleReset.Track returns for the new dictionary.
        /// </summary>
        private static readonly Dictionary<DataHandler, Fire> fire = MC_BattleReset.Track(new Dictionary<DataHandler, Fire>());

        /// <summary>
        /// These one-line helpers forward to MC_PFx, MC_AnimeKit and MC_Kits2 without changing any
        /// argument.
        /// </summary>
        internal static bool Alive(DataHandler d) { return MC_PFx.Alive(d); }
        internal static DataHandler T(MC_AbilityCtx c, float range) { return MC_AnimeKit.Target(c, range); }
        internal static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
        { MC_AnimeKit.Hurt(c, d, dmg, push, up); }
        /// <summary>
        /// Returns MC_AnimeKit.Charge's wind-up time. The forms treat zero or less as no wind-up
        /// and skip its effects.
        /// </summary>
        internal static float W(MC_AbilityCtx c, float seconds) { return MC_AnimeKit.Charge(c, seconds); }
        internal static Vector3 Fl(Vector3 v) { return MC_Kits2.Fl(v); }
        internal static Vector3 Side(Vector3 dir) { return MC_Kits2.Side(dir); }
        internal static IEnumerator Wait(float seconds)
        {
            // Polls Time.time once a frame, so a slowed timescale stretches the wait in real time.
            // A wait of zero or less ends without yielding, and any positive wait lasts at least
            // one frame.
            float end = Time.time + seconds;
            while (Time.time < end) yield return null;
        }

        internal static Vector3 HandPos(MC_AbilityCtx c, bool right = true) { return MC_Kits2.HandPos(c, right); }

        /// <summary>The far end of a committed dash: straight on, unless solid
        /// ground is in the way, in which case it stops just short of the wall.</summary>
        internal static Vector3 DashEnd(Vector3 from, Vector3 dir, float dist)
        {
            RaycastHit hit;
            // Casts only against the Map layer, so units in the way do not shorten the dash. On a
            // hit the end is pulled back 0.8 along dir: with dir of unit length, dist 7 and a wall
            // at 5, the dash ends at 4.2.
            if (Physics.Raycast(from, dir, out hit, dist, LayerMask.GetMask("Map")))
                return hit.point - dir * 0.8f;
            return from + dir * dist;
        }

        internal static IEnumerator DashTo(DataHandler d, Vector3 to, float seconds)
        {
            // from is read once, when the coroutine first runs, so the path is fixed from that
            // start point.
            Vector3 from = d.mainRig.position;
            // The k*k*(3-2k) curve eases in and out: k of 0.25 gives about 0.156, and 0.5 gives
            // exactly 0.5.
            yield return MC_Kits2.Carry(d, delegate (float k) { return Vector3.Lerp(from, to, k * k * (3f - 2f * k)); }, seconds);
        }

        /// <summary>Points along the edge of a circle, for the arcs the breath
        /// forms draw in the sky.</summary>
        internal static Vector3[] Arc(Vector3 centre, Vector3 a, Vector3 b, float r, float fromDeg, float toDeg, int n)
        {
            var pts = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Angles are spread evenly, so the first point falls on fromDeg and the last on
                // toDeg; callers pass 16 or 18 points. Angle zero lies along a and ninety along b,
                // so a perpendicular pair gives a true circle.
                float ang = Mathf.Lerp(fromDeg, toDeg, (float)i / (n - 1)) * Mathf.Deg2Rad;
                // For Arc(c, fwd, side, r, -80, 80), the middle point is c + fwd*r and the two
                // ends swing 80 degrees toward -side and +side.
                pts[i] = centre + (a * Mathf.Cos(ang) + b * Mathf.Sin(ang)) * r;
            }
            return pts;
        }

        internal static void Stun(DataHandler d, float seconds)
        {
            var t = MC_TimedBuff.For(d);
            // The stun is the timed buff mc_stun, and its length never drops below 0.1 s: Stun(d,
            // 0.02) lasts 0.1, while Stun(d, 0.3) keeps 0.3. If MC_TimedBuff.For returns null, the
            // stun is skipped.
            if (t != null) t.Set("mc_stun", 0.05f, -0.95f, 0f, Mathf.Max(0.1f, seconds));
        }

        /// <summary>
        /// Reads a boolean option by action name and key, matching the keys registered in Options.
        /// </summary>
        internal static bool Opt(MC_AbilityCtx c, string action, string key) { return MC_AbilityOptions.B(c, action, key); }

        // ----------------------------------------------------- One Punch Man

        internal static IEnumerator NormalPunch(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage falls back to 600 when amount is zero or less, and the target search reaches
            // at least 5, however small radius is.
            float dmg = c.amount > 0f ? c.amount : 600f;
            DataHandler t = T(c, Mathf.Max(5f, c.radius));
            if (!Alive(t)) yield break;
            // The slow wind-up needs the t1 option on and MC_AnimeKit.WindOff false.
            bool slow = Opt(c, NNormal, "t1") && !MC_AnimeKit.WindOff(c);
            // It walks, if the target is not close enough to touch.
            Vector3 spot = t.mainRig.position - Fl(t.mainRig.position - c.Pos) * 1.1f;
            // The walk-up runs only when the stand spot is more than 1.2 from the caster. It takes
            // 0.7 s in the slow version and 0.15 s otherwise.
            if ((spot - c.Pos).magnitude > 1.2f) yield return DashTo(me, spot, slow ? 0.7f : 0.15f);
            // Either side may die during the dash, so both are checked again before each stage.
            if (!Alive(me) || !Alive(t)) yield break;
            if (slow)
            {
                // The comic wind-up: pausing, setting its feet, drawing the
                // fist back slowly, while the target just stands there waiting.
                MC_AnimeKit.Root(c, 1.5f);
                // Root and stun both last 1.5 s, which covers the 1.2 s draw loop plus the 0.15 s
                // pause after it.
                Stun(t, 1.5f);
                MC_FloatText.Show(me.mainRig.transform, "...", Color.white);
                // Falls back to the body when there is no right hand, so the glow always has a
                // transform to follow.
                Transform draw = me.rightHand != null ? me.rightHand : me.mainRig.transform;
                MC_FxPlus.GlowPiece(draw.position, Punch, 0.25f, 1.3f).follow = draw;
                float t0 = Time.time;
                // Runs about four passes. Each nudges the caster away from the target and waits
                // 0.3 s, and the loop ends early if the caster dies.
                while (Time.time < t0 + 1.2f && Alive(me))
                {
                    Vector3 away = -Fl(t.mainRig.position - c.Pos);
                    MC_UnitOps.Impulse(me, away * 0.15f);
                    yield return Wait(0.3f);
                }
                MC_FloatText.Show(t.mainRig.transform, "?!", new Color(1f, 0.6f, 0.5f));
                yield return Wait(0.15f);
            }
            if (!Alive(me) || !Alive(t)) yield break;
            // Direction and impact point are read after the wind-up, because the target may have
            // shifted during it.
            Vector3 dir = Fl(t.mainRig.position - c.Pos);
            Vector3 at = t.mainRig.position;
            MC_GameSwing.Toward(me, t, 0.25f);
            // This is the largest push in the kit: 70 along dir and 30 up.
            Hurt(c, t, dmg, dir * 70f, 30f);
            MC_FxStyle.Impact(at, Punch, 1.6f, dir, MC_FxStyle.Family.Blast);
            MC_FxStyle.Shockwave(MC_PFx.Ground(at), Punch, 3f, 0.4f, MC_FxStyle.Family.Blast);
            MC_HeroFx.ImpactFrame(at, Punch, 0.9f);
            MC_CamShake.PunchToward(at, 0.35f, 0.3f);
            MC_Feel.PlayBass(at);
            // "OK." over the caster's head, and the twinkle where the target
            // went.
            MC_WorldText.Show(c.Pos + Vector3.up * 2.4f, "OK.", Color.white, 1.2f, 1.6f);
            if (Opt(c, NNormal, "t2"))
            {
                // With t2 on, the twinkle comes 1.3 s after the hit, 6 above wherever the target
                // is by then.
                yield return Wait(1.3f);
                // If the target object is gone by then, the twinkle is placed 30 along dir and 20
                // up from the impact point, and the same 6 is added on top.
                Vector3 sky = (t != null && t.mainRig != null ? t.mainRig.position : at + dir * 30f + Vector3.up * 20f) + Vector3.up * 6f;
                MC_FxPlus.Glow(sky, Color.white, 2.2f, 0.5f, true);
                MC_FxPlus.Glow(sky, Punch, 4f, 0.3f, false);
            }
        }

        /// <summary>Serious Punch: one straight line scoured across the whole
        /// field, the ground cut open along it and the sky behind, the way the
        /// comic draws it. Everything on the line takes it; other lines are
        /// untouched.</summary>
        internal static IEnumerator SeriousLine(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage defaults to 5000. Width comes from radius only when radius is above 0.3,
            // otherwise it is 3, and either way it is clamped to 1 to 10.
            float dmg = c.amount > 0f ? c.amount : 5000f;
            float width = Mathf.Clamp(c.radius > 0.3f ? c.radius : 3f, 1f, 10f);
            // Length is count times 10, clamped to 20 to 200: count 8 gives 80, and count 0 gives
            // 20.
            float length = Mathf.Clamp(c.count * 10f, 20f, 200f);
            // The target is searched over the whole line length and is used only to set the
            // direction.
            DataHandler t = T(c, length);
            MC_AnimeKit.Root(c, 1.1f);
            // With no wind-up, the glow, tint and wait are all skipped and the punch fires in the
            // same frame.
            float wind = W(c, 0.6f);
            if (wind > 0f)
            {
                MC_FloatText.Show(me.mainRig.transform, "SERIOUS SERIES...", Punch);
                Transform fist = me.rightHand != null ? me.rightHand : me.mainRig.transform;
                MC_FxPlus.GlowPiece(fist.position, Color.white, 0.9f, wind + 0.1f, true).follow = fist;
                MC_CombatHud.Tint(new Color(0f, 0f, 0f, 0.35f), wind + 0.2f);
                yield return Wait(wind);
            }
            if (!Alive(me)) yield break;
            // Without a live target, the line follows c.Forward.
            Vector3 dir = Alive(t) ? Fl(t.mainRig.position - c.Pos) : c.Forward;
            Vector3 origin = c.Pos + dir * 0.6f;
            Vector3 end = origin + dir * length;
            Vector3 ground0 = c.Feet;
            MC_FloatText.Show(me.mainRig.transform, "SERIOUS PUNCH.", Color.white);
            MC_HeroFx.ImpactFrame(origin, Punch, 1.8f);
            MC_CombatHud.Flash(Color.white, 0.85f, 0.35f);
            // Slow motion runs only when MC_CombatHooks.On reports the SlowMotion hook as on.
            if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion, true)) MC_Vfx.SlowMo(0.25f, 0.5f);
            MC_CamShake.Shake(0.9f, 1f);
            MC_CamShake.FovPunch(18f, 1f);
            MC_Feel.PlayBass(origin);
            // The ground cut open along the line, so the trench is drawn up
            // front while the wave travels it.
            MC_HeroFx.Trench(ground0 + dir, MC_PFx.Ground(ground0 + dir * length), width, Punch);
            // Consecutive segments share endpoints, so a unit near a boundary can fall in two of
            // them; the set keeps each unit to one hit along the whole line.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float step = 3f;
            // Steps of 3 starting at 1: for length 80 that is d = 1, 4, ..., 79, which makes
            // twenty-seven steps.
            for (float d = 1f; d <= length; d += step)
            {
                Vector3 mid = origin + dir * d + Vector3.up * 0.6f;
                MC_FxRework.Ring(mid, dir, new Color(1f, 1f, 1f, 0.75f), width * 0.4f, width * 1.1f, 0.4f);
                Vector3 g = MC_PFx.Ground(ground0 + dir * d);
                // (int)(d/3) gives 0, 1, 2, ... for d = 1, 4, 7, ..., so rocks and cracks fall on
                // every other step.
                if ((int)(d / step) % 2 == 0)
                {
                    MC_Rocks.Burst(g, 3, 12f, 0.25f);
                    MC_FxStyle.Crack(g, width, Punch, 6f, MC_FxStyle.Family.Blast);
                }
                // Each step checks the segment of length 3 that ends at mid, at the line's width.
                foreach (DataHandler h in MC_Kits2.OnLine(c, mid - dir * step, mid, width))
                    if (hit.Add(h))
                    {
                        Hurt(c, h, dmg, dir * 45f, 12f);
                        MC_FxPlus.Glow(h.mainRig.position, Color.white, 1.8f, 0.2f, true);
                    }
                // Only steps with d under 30 wait a frame. For length 80, the first ten steps
                // spread over ten frames and the other seventeen all land in the next frame.
                if (d < 30f) yield return null;
            }
            MC_FxPlus.Beam(new[] { origin + Vector3.up * 0.8f, (origin + end) * 0.5f + Vector3.up * 0.8f, end + Vector3.up * 0.8f },
                new Color(1f, 1f, 1f, 0.9f), width * 0.9f, 0.6f, 0.6f);
            // SkySplit is yielded, so this coroutine ends only after the sky effect finishes.
            if (Opt(c, NSerious, "t1")) yield return SkySplit(origin, dir, length);
        }

        /// <summary>The sky split along the punch line: a white crack lengthens
        /// until it spans the line, then clouds part on both sides of it.</summary>
        private static IEnumerator SkySplit(Vector3 origin, Vector3 dir, float length)
        {
            // Everything in the sky effect is drawn 28 above origin.
            float h = 28f;
            Vector3 side = Side(dir);
            float t0 = Time.time;
            float done = 0f;
            while (done < 1f)
            {
                // done climbs from 0 to 1 over 0.6 s. The loop redraws a longer crack about every
                // 0.1 s and stops after the pass on which done reaches 1.
                done = Mathf.Clamp01((Time.time - t0) / 0.6f);
                Vector3 a = origin + Vector3.up * h;
                // The crack grows to 1.4 times the punch length, so it runs past the end of the
                // ground line.
                Vector3 b = a + dir * length * 1.4f * done;
                MC_FxPlus.Beam(new[] { a, b }, new Color(1f, 1f, 1f, 0.9f), 0.8f, 1.6f, 0.8f);
                yield return Wait(0.1f);
            }
            for (int i = 0; i < 10; i++)
            {
                // Ten puffs sit at the midpoints of ten equal parts of that 1.4-length span, each
                // with smoke 6 to either side.
                Vector3 m = origin + dir * length * 1.4f * (i + 0.5f) / 10f + Vector3.up * h;
                for (int s = -1; s <= 1; s += 2)
                    MC_FxStyle.Smoke(m + side * s * 6f, new Color(0.95f, 0.97f, 1f, 0.7f), 2.5f, 6f, MC_FxStyle.Family.Sky);
                MC_FxPlus.Glow(m, new Color(0.85f, 0.92f, 1f, 0.6f), 10f, 1.2f);
            }
            MC_CombatHud.Tint(new Color(0.9f, 0.95f, 1f, 0.15f), 1.2f);
        }

        /// <summary>Side Hops: the comic's running gag. Sideways from one
        /// afterimage to the next, then it is at the nearest enemy's back and
        /// punches it.</summary>
        internal static IEnumerator SideHops(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage defaults to 180 and width to 3, clamped to 1 to 8. The number of afterimages
            // is count clamped to 4 to 20.
            float dmg = c.amount > 0f ? c.amount : 180f;
            float wide = Mathf.Clamp(c.radius > 0.3f ? c.radius : 3f, 1f, 8f);
            int ghosts = Mathf.Clamp(c.count, 4, 20);
            // This first target only sets the hop direction.
            DataHandler t = T(c, 20f);
            // The hops go crosswise to the line at the target.
            Vector3 dir = Alive(t) ? Fl(t.mainRig.position - c.Pos) : c.Forward;
            Vector3 side = Side(dir);
            Vector3 home = c.Pos;
            MC_FloatText.Show(me.mainRig.transform, "SERIOUS SIDE HOPS", Punch);
            for (int i = 0; i < ghosts && Alive(me); i++)
            {
                // Signs alternate while the sizes cycle through 0.4, 0.7, 1.0, 0.55 and 0.85 of
                // wide. With wide 3 the offsets run 1.2, -2.1, 3, -1.65, 2.55, then -1.2, and so
                // on: sizes repeat every five hops, but the signs keep alternating.
                float off = (i % 2 == 0 ? 1f : -1f) * wide * (0.4f + 0.6f * ((i * 7) % 5) / 4f);
                // Only afterimages are placed at the offsets; the caster does not move during the
                // hops. Each later ghost lasts 0.04 s longer than the one before.
                MC_FxPlus.GhostUnit(me.unit, side * off, new Color(1f, 0.95f, 0.75f, 0.55f), 0.9f + i * 0.04f);
                // Dust rises on every third hop, on the ground under home plus the offset.
                if (i % 3 == 0) MC_FxStyle.Smoke(MC_PFx.Ground(home + side * off), new Color(0.8f, 0.75f, 0.65f, 0.6f), 0.5f, 0.8f, MC_FxStyle.Family.Blast);
                yield return Wait(0.03f);
            }
            if (!Alive(me)) yield break;
            // Behind the nearest enemy, a body length back along its line.
            t = T(c, 20f);
            if (!Alive(t)) yield break;
            // behind lies on the far side of the target from the caster, 1.2 times Fl of their
            // separation past it.
            Vector3 behind = t.mainRig.position + Fl(t.mainRig.position - c.Pos) * 1.2f;
            MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(c.Pos, behind - c.Pos));
            // One frame passes between the move and the punch, and the target is checked again
            // after it.
            yield return null;
            // The punch, at its back.
            if (!Alive(t)) yield break;
            Vector3 out_ = Fl(t.mainRig.position - c.Pos);
            MC_GameSwing.Toward(me, t, 0.25f);
            Hurt(c, t, dmg, out_ * 18f, 5f);
            MC_FxStyle.Impact(t.mainRig.position, Punch, 1f, out_, MC_FxStyle.Family.Blast);
        }

        /// <summary>Hero for Fun: from battle start it takes less damage, shows
        /// a blank "?" when a big hit lands and now and then yawns, until the
        /// timer runs out.</summary>
        internal static IEnumerator HeroForFun(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Reduction is amount percent, 60 by default, clamped to 0 to 90 and divided by 100:
            // 60 becomes 0.6, and 150 becomes 0.9.
            float reduce = Mathf.Clamp(c.amount > 0f ? c.amount : 60f, 0f, 90f) / 100f;
            // Lasts 600 s unless duration is above 0.1.
            float lasts = c.duration > 0.1f ? c.duration : 600f;
            var timed = MC_TimedBuff.For(me);
            // The reduction is the timed buff k3_bored. If there is no buff holder it is skipped,
            // but the loop below still shows its text.
            if (timed != null) timed.Set("k3_bored", 1f, 0f, reduce, lasts);
            bool yawns = Opt(c, NBored, "t1");
            float end = Time.time + lasts;
            // A negative starting health is taken as zero.
            float lastHealth = me.health > 0f ? me.health : 0f;
            // The first yawn comes after 6 to 12 s, and later ones every 10 to 18 s.
            float nextYawn = Time.time + UnityEngine.Random.Range(6f, 12f);
            while (Time.time < end && Alive(me))
            {
                float hp = me.health;
                // A hit that would have hurt is shrugged off with a blank face.
                if (lastHealth - hp > me.maxHealth * 0.04f)
                    MC_FloatText.Show(me.mainRig.transform, "?", Color.white);
                // Because the baseline moves to each new reading, healing resets it and only drops
                // are counted.
                lastHealth = hp;
                if (yawns && Time.time >= nextYawn)
                {
                    nextYawn = Time.time + UnityEngine.Random.Range(10f, 18f);
                    MC_FloatText.Show(me.mainRig.transform, UnityEngine.Random.value < 0.5f ? "*yawn*" : "...", new Color(0.85f, 0.85f, 0.9f));
                }
                yield return Wait(0.5f);
            }
        }

        // ----------------------------------------------------- Demon Slayer

        internal static bool FireOn(DataHandler d, bool older = false)
        {
            Fire f;
            // False for a null caster, for a caster with no entry, once until has passed, and,
            // when older is asked for, when the t1 flag was off.
            return d != null && fire.TryGetValue(d, out f) && Time.time < f.until && (!older || f.older);
        }

        /// <summary>
        /// Fire overrides any custom colour; otherwise MC_AnimeKit.Col chooses the colour, with
        /// Water as the fallback.
        /// </summary>
        private static Color FormCol(MC_AbilityCtx c) { return FireOn(c.data) ? SunFire : MC_AnimeKit.Col(c, Water); }

        /// <summary>
        /// Every breath-form hit goes through Cut, so burn is added in this one place.
        /// </summary>
        private static void Cut(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up)
        {
            Hurt(c, d, dmg, push, up);
            Fire f;
            // Burn uses the caster's own fire record and is applied only while fire is on.
            if (FireOn(c.data) && fire.TryGetValue(c.data, out f)) MC_AnimeKit.Burn(c, d, f.burn, 3f);
        }

        /// <summary>One form swing: the slash itself, plus the breath's core
        /// arc in foam or sun-fire, and a burst of foam or fire at its tip.</summary>
        internal static void WaterArc(MC_AbilityCtx c, Vector3 centre, Vector3 fwd, Vector3 normal, float r, float deg)
        {
            // Inside this method, fire is this bool holding the caster's fire state, not the
            // dictionary.
            bool fire = FireOn(c.data);
            Color col = FormCol(c);
            fwd = fwd.normalized;
            // side is perpendicular to both normal and fwd, so the core arc lies in the slash
            // plane.
            Vector3 side = Vector3.Cross(normal, fwd).normalized;
            MC_FxStyle.Slash(centre, fwd, normal, r, deg, col, 0.45f, -1f, MC_FxStyle.Family.Slash);
            Color core = fire ? SunCore : Foam;
            // The core covers the middle 80% of deg at 1.08 r, using 16 points: for deg 200 it
            // runs from -80 to 80 degrees around fwd.
            MC_FxPlus.Beam(Arc(centre, fwd, side, r * 1.08f, -deg * 0.4f, deg * 0.4f, 16),
                core, r * 0.07f, 0.4f, 0.75f);
            // The tip effect sits r along fwd: fire while the breath is fire, and a foam burst
            // otherwise.
            if (fire) MC_FxStyle.Fire(centre + fwd * r, SunFire, r * 0.4f, 0.4f, MC_FxStyle.Family.Slash);
            else MC_Vfx.Burst(centre + fwd * r, Foam, 16, 5f, 0.16f, 0.6f, 1.4f, 0.4f);
        }

        /// <summary>A trail of water (or fire) left behind a dashing form, with
        /// the breath's own core.</summary>
        internal static void WaterRibbon(MC_AbilityCtx c, Vector3[] pts, float width, float life)
        {
            // With fewer than two points, nothing is drawn.
            if (pts == null || pts.Length < 2) return;
            Color col = FormCol(c);
            // The outer ribbon uses the form colour at alpha 0.45. The inner core is a quarter as
            // wide and fades a little sooner.
            MC_FxPlus.Beam(pts, new Color(col.r, col.g, col.b, 0.45f), width, life, 0.75f);
            MC_FxPlus.Beam(pts, FireOn(c.data) ? SunCore : Foam, width * 0.25f, life * 0.8f, 0.75f);
        }

        /// <summary>
        /// Shows the fire name while fire is on, with the text colour taken from FormCol.
        /// </summary>
        private static void FormName(MC_AbilityCtx c, string water, string sun)
        { MC_FloatText.Show(c.data.mainRig.transform, FireOn(c.data) ? sun : water, FormCol(c)); }

        /// <summary>First Form: Water Surface Slash. One flat crescent from full
        /// height to the surface, everything in front cut down.</summary>
        internal static IEnumerator SurfaceSlash(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage defaults to 90. Range is radius, at least 2, and the target search reaches 4
            // beyond it.
            float dmg = c.amount > 0f ? c.amount : 90f;
            float range = Mathf.Max(2f, c.radius);
            DataHandler t = T(c, range + 4f);
            Vector3 dir = Alive(t) ? Fl(t.mainRig.position - c.Pos) : c.Forward;
            FormName(c, "FIRST FORM: WATER SURFACE SLASH!", "HINOKAMI KAGURA: CLEAR BLUE SKY!");
            float wind = W(c, 0.2f);
            if (wind > 0f)
            {
                MC_AnimeKit.Root(c, wind);
                // During the wind-up the caster is rooted while a ribbon circles 300 degrees
                // around its feet, 1.2 out.
                WaterRibbon(c, Arc(c.Feet + Vector3.up * 0.3f, dir, Side(dir), 1.2f, 0f, 300f, 18), 0.3f, wind + 0.1f);
                yield return Wait(wind);
            }
            if (!Alive(me)) yield break;
            // The cut committed where the opponent was when it started.
            float near = Alive(t) ? Mathf.Clamp((t.mainRig.position - c.Pos).magnitude - 1.3f, 0f, range) : 0f;
            if (near > 0.5f)
            {
                // DashEnd keeps the dash short of any Map wall along dir.
                Vector3 hit = DashEnd(c.Pos, dir, near);
                WaterRibbon(c, new[] { c.Pos, hit }, 0.5f, 0.4f);
                yield return DashTo(me, hit, 0.12f);
            }
            if (!Alive(me)) yield break;
            Vector3 at = c.Pos + Vector3.up * 0.4f;
            // A flat crescent: the arc lies along the swing direction near the
            // surface, so the whole width reads as one cut at water level.
            WaterArc(c, at, dir, Vector3.up, 2.6f, 200f);
            MC_FxStyle.Shockwave(c.Feet, FormCol(c), 3f, 0.4f, MC_FxStyle.Family.Slash);
            // Cuts each unit MC_Kits2.InCone returns within 3.2 and 170 degrees of dir, measured
            // from wherever the dash ended.
            foreach (DataHandler d in MC_Kits2.InCone(c, c.Pos, dir, 3.2f, 170f))
            {
                Cut(c, d, dmg, dir * 6f, 2f);
                MC_SeriesLook.Blood(d.mainRig.position, 0.4f);
            }
            MC_Feel.PlayWords("water", new[] { "water", "splash", "wave" }, at, 1f, 1f);
        }

        /// <summary>The Flowing Dance: runs a wide ribbon between every nearby
        /// enemy and slashes each one it reaches, the ribbon hanging in the air
        /// behind it.</summary>
        internal static IEnumerator FlowingDance(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage defaults to 60 and reach is at least 3. The number of visits is count clamped
            // to 1 to 12.
            float dmg = c.amount > 0f ? c.amount : 60f;
            float reach = Mathf.Max(3f, c.radius);
            int n = Mathf.Clamp(c.count, 1, 12);
            FormName(c, "THIRD FORM: FLOWING DANCE!", "HINOKAMI KAGURA: DANCE!");
            // Each enemy is visited at most once.
            HashSet<DataHandler> done = new HashSet<DataHandler>();
            for (int i = 0; i < n && Alive(me); i++)
            {
                DataHandler next = null;
                float best = float.MaxValue;
                // Greedy: each pass picks the closest unvisited unit from MC_AnimeKit.Foes within
                // reach of where the caster now stands. The run therefore hops from neighbour to
                // neighbour and ends early when none is left.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, reach))
                {
                    float sq = (d.mainRig.position - c.Pos).sqrMagnitude;
                    if (!done.Contains(d) && sq < best) { best = sq; next = d; }
                }
                if (next == null) break;
                done.Add(next);
                Vector3 from = c.Pos;
                Vector3 dir = Fl(next.mainRig.position - from);
                // side flips on each visit, so the run bows one way and then the other.
                Vector3 side = Side(dir) * (i % 2 == 0 ? 1f : -1f);
                // The run ends 1 to the side of the target and 0.3 short of it along dir.
                Vector3 to = next.mainRig.position + side * 1f - dir * 0.3f;
                // The path is drawn first (a bowed ribbon), then the run is
                // committed along it.
                var pts = new Vector3[10];
                for (int k = 0; k < pts.Length; k++)
                {
                    float f = (float)k / (pts.Length - 1);
                    // The ribbon follows the same curve as the run below, a sine bow peaking at
                    // 0.9 halfway, only raised 0.3.
                    pts[k] = Vector3.Lerp(from, to, f) + side * Mathf.Sin(f * Mathf.PI) * 0.9f + Vector3.up * 0.3f;
                }
                WaterRibbon(c, pts, 0.55f, 0.7f);
                yield return MC_Kits2.Carry(me, delegate (float f) { return Vector3.Lerp(from, to, f) + side * Mathf.Sin(f * Mathf.PI) * 0.9f; }, 0.14f);
                // A target that died during the run is not cut, but it still counts as visited.
                if (Alive(next))
                {
                    MC_GameSwing.Toward(me, next, 0.25f);
                    // The slash plane is tilted 35 degrees about dir, with the tilt alternating in
                    // step with side.
                    WaterArc(c, next.mainRig.position, dir, Quaternion.AngleAxis(35f * (i % 2 == 0 ? 1f : -1f), dir) * Vector3.up, 1.3f, 160f);
                    Cut(c, next, dmg, dir * 4f, 1.5f);
                    MC_SeriesLook.Blood(next.mainRig.position, 0.4f);
                }
                yield return Wait(0.05f);
            }
        }

        /// <summary>The Whirlpool: twists about its own axis laying turns of
        /// water around itself while it cuts what is close and pulls in what
        /// is a little further out.</summary>
        internal static IEnumerator Whirlpool(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage per turn defaults to 25 and the radius is at least 1.5. Duration defaults to
            // 1.6 s, clamped to 0.4 to 8.
            float dmg = c.amount > 0f ? c.amount : 25f;
            float r = Mathf.Max(1.5f, c.radius);
            float lasts = Mathf.Clamp(c.duration > 0.1f ? c.duration : 1.6f, 0.4f, 8f);
            FormName(c, "SIXTH FORM: TWISTING WHIRLPOOL!", "HINOKAMI KAGURA: FIRE WHEEL WHIRL!");
            MC_AnimeKit.Root(c, lasts);
            // The upright hold lasts 0.3 s past the root.
            MC_StayUpright.For(me, lasts + 0.3f);
            float end = Time.time + lasts;
            int turn = 0;
            // Each turn takes at least 0.2 s, so a 1.6 s whirlpool makes about eight turns.
            while (Time.time < end && Alive(me))
            {
                Vector3 ground = c.Feet;
                float spin = turn * 47f;
                for (int i = 0; i < 3; i++)
                {
                    // Three rings, at radii 0.45, 0.7 and 0.95 of r and heights 0.3, 0.85 and 1.4.
                    // Each is offset 60 degrees and spans 250 degrees, and spin turns all of them
                    // 47 degrees further each turn.
                    float rr = r * (0.45f + 0.25f * i);
                    Vector3 cc = ground + Vector3.up * (0.3f + i * 0.55f);
                    Vector3 a0 = Quaternion.AngleAxis(spin + i * 60f, Vector3.up) * Vector3.forward;
                    WaterRibbon(c, Arc(cc, a0, Vector3.Cross(Vector3.up, a0), rr, 0f, 250f, 18), 0.35f + 0.1f * i, 0.35f);
                }
                // The shockwave fires on even turns only.
                if (turn % 2 == 0) MC_FxStyle.Shockwave(ground, FormCol(c), r, 0.35f, MC_FxStyle.Family.Slash);
                // Every foe within r is cut each turn, so at default duration one standing inside
                // the whole time takes about eight cuts. The pull below reaches only foes between
                // r and 1.8r: with r 4, that is from 4 to 7.2.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r))
                {
                    Vector3 toward = Fl(c.Pos - d.mainRig.position);
                    // The turning of the body draws it in and across at once.
                    Cut(c, d, dmg, toward * 3f + Vector3.Cross(Vector3.up, toward) * 3f, 0.6f);
                }
                // The pull reaches a little past the blades.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r * 1.8f))
                    if ((d.mainRig.position - c.Pos).magnitude > r)
                        MC_UnitOps.Impulse(d, Fl(c.Pos - d.mainRig.position) * 3f);
                turn++;
                yield return Wait(0.2f);
            }
        }

        /// <summary>Dead Calm: stands in a ring of calm water and cuts whatever
        /// steps into it, each enemy at most once every 0.6 seconds.</summary>
        internal static IEnumerator DeadCalm(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Damage defaults to 70 and the radius is at least 1.2. Duration defaults to 3 s,
            // clamped to 0.5 to 12.
            float dmg = c.amount > 0f ? c.amount : 70f;
            float r = Mathf.Max(1.2f, c.radius);
            float lasts = Mathf.Clamp(c.duration > 0.1f ? c.duration : 3f, 0.5f, 12f);
            FormName(c, "ELEVENTH FORM: DEAD CALM", "HINOKAMI KAGURA: SETTING SUN TRANSFORMATION");
            MC_AnimeKit.Root(c, lasts);
            // Holds, for each enemy, the earliest time it may be cut again.
            Dictionary<DataHandler, float> next = new Dictionary<DataHandler, float>();
            float end = Time.time + lasts;
            // ring starts at 0, so the first ring is drawn on the first pass and then every 0.6 s.
            float ring = 0f;
            while (Time.time < end && Alive(me))
            {
                if (Time.time >= ring)
                {
                    ring = Time.time + 0.6f;
                    // The ring uses the form colour at alpha 0.4 and spans from 0.95r to r.
                    MC_FxPlus.Shockwave(c.Feet + Vector3.up * 0.05f, r * 0.95f, r, new Color(FormCol(c).r, FormCol(c).g, FormCol(c).b, 0.4f), 0.7f);
                }
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r))
                {
                    float at;
                    // An enemy still inside its 0.6 s window is skipped; one entering for the
                    // first time is cut at once.
                    if (next.TryGetValue(d, out at) && Time.time < at) continue;
                    next[d] = Time.time + 0.6f;
                    Vector3 toward = Fl(d.mainRig.position - c.Pos);
                    MC_GameSwing.Toward(me, d, 0.25f);
                    // The arc is drawn 60% of the way from the caster to the enemy.
                    WaterArc(c, Vector3.Lerp(c.Pos, d.mainRig.position, 0.6f), toward, Side(toward), 1.1f, 140f);
                    Cut(c, d, dmg, toward * 7f, 2f);
                    // Each cut also stuns for 0.3 s, half of the 0.6 s cooldown.
                    Stun(d, 0.3f);
                }
                // The ring is polled every 0.08 s, so a new arrival waits at most about that long
                // before the cut.
                yield return Wait(0.08f);
            }
        }

        /// <summary>Hinokami Kagura: the breath turns to fire for a while, the
        /// body burning, striking faster, and every water form cutting with
        /// sun-fire that burns.</summary>
        internal static void BreathSwitch(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Lasts 15 s unless duration is above 0.1.
            float lasts = c.duration > 0.1f ? c.duration : 15f;
            // Speed is amount percent, clamped to 0 to 200 and divided by 100: the default 30
            // becomes 0.3.
            float speed = Mathf.Clamp(c.amount > 0f ? c.amount : 30f, 0f, 200f) / 100f;
            // Recasting replaces the record, which restarts the timer and takes the new burn and
            // option values. Burn comes from radius when it is above 0.3, otherwise it is 12.
            fire[me] = new Fire { until = Time.time + lasts, burn = c.radius > 0.3f ? c.radius : 12f,
                older = Opt(c, NSwitch, "t1") };
            var t = MC_TimedBuff.For(me);
            // The speed is the timed buff k3_hinokami. If there is no buff holder it is skipped,
            // while the fire state above still applies.
            if (t != null) t.Set("k3_hinokami", 1.1f, speed, 0f, lasts);
            Transform body = me.mainRig.transform;
            // The flames and aura last as long as the fire state.
            MC_FxPlus.Flames(body, SunFire, lasts, 60f, 2.2f, 0.45f, 0.5f);
            MC_FxStyle.Aura(body, SunFire, lasts, MC_FxStyle.Family.Slash);
            MC_FxStyle.Fire(c.Pos, SunFire, 1.4f, 0.6f, MC_FxStyle.Family.Slash);
            MC_FxStyle.Shockwave(c.Feet, SunFire, 3.5f, 0.5f, MC_FxStyle.Family.Slash);
            MC_FloatText.Show(body, "HINOKAMI KAGURA!", SunFire);
            MC_Feel.PlayHit(MC_Element.Fire, c.Pos, 0.8f);
        }

        // ------------------------------------------------------------- table

        public static readonly AbAction[] Entries = {
            A("Normal Punch", OPM, AbAim.One,
                "Strolls up to the target, takes its time, draws its fist back far too slowly... then one ordinary punch sends the target flying off the field until it twinkles in the sky. \"OK.\"",
                "Damage", 600, "Range (m)", 14),
            A("Serious Series: Serious Punch", OPM, AbAim.One,
                "Serious Series. It plants its feet, and one punch wipes a straight line across the whole battlefield: everything on the line is obliterated, the ground is torn open and the sky above splits in two.",
                "Damage", 5000, "Line width (m)", 3, null, 0f, "Line length (m) x10", 8),
            A("Serious Side Hops", OPM, AbAim.Passive,
                "Serious Series: hops from side to side so fast it leaves a crowd of afterimages, then pops up behind the nearest enemy and punches it.",
                "Punch damage", 180, "Hop width (m)", 3, null, 0f, "Afterimages", 14),
            A("Hero for Fun", OPM, AbAim.Passive,
                "Battle start: too strong to care. It takes far less damage, shrugs off big hits with a blank \"?\", and now and then yawns in the middle of the fight.",
                "Damage reduction %", 60, null, 0f, "Lasts (s)", 600f),
            A("Water Breathing - Water Surface Slash", DS, AbAim.One,
                "First Form: dashes in and cuts one wide, flat crescent of water through everyone in front of it. In Hinokami Kagura it is a sweeping arc of sun-fire that burns.",
                "Damage", 90, "Dash range (m)", 7),
            A("Water Breathing - Flowing Dance", DS, AbAim.One,
                "Third Form: weaves through the enemy like flowing water, slicing each one it passes, a ribbon of water trailing behind. In Hinokami Kagura the ribbon is fire.",
                "Damage per enemy", 60, "Reach (m)", 8, null, 0f, "Enemies", 5),
            A("Water Breathing - Twisting Whirlpool", DS, AbAim.Passive,
                "Sixth Form: twists its whole body into a whirlpool of water that drags nearby enemies in and cuts them again and again. In Hinokami Kagura the whirlpool burns.",
                "Damage per turn", 25, "Radius (m)", 4, "Lasts (s)", 1.6f),
            A("Water Breathing - Dead Calm", DS, AbAim.Passive,
                "Eleventh Form: it stands perfectly still on a ring of calm water; anything that steps into the ring is cut down before it can strike.",
                "Damage per cut", 70, "Radius (m)", 2.8f, "Lasts (s)", 3f),
            A("Hinokami Kagura - Breath Switch", DS, AbAim.Passive,
                "Switches from Water Breathing to the Dance of the Fire God: its body burns, it strikes faster, and while it lasts every water form (and Water Wheel and Constant Flux) becomes a sun-fire form that burns what it cuts.",
                "Attack speed %", 30, "Burn damage per s", 12, "Lasts (s)", 15f)
        };
    }
}
