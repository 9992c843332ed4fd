/*
 * Runs a timed tug-of-war between opposing beams that have met, and decides the result when it
 * starts. Start builds a match, rolls the winner in Decide from power, element and shape,
 * registers it in live and fires the opening effects. Every frame, Step advances the elapsed time
 * through four phases (wind-up, contested, last stand, power-up) that steer tug toward a target,
 * slides the meeting point between the two sides' casters and redraws the effects through Ball and
 * Dress. Join and player mashing can reroll or flip the outcome partway through. Finish then tears
 * the effects down and hands out victory, loss, backlash and blast damage, or sends a stalemate to
 * both sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // A live struggle between two (or more) beams. The players can mash to tip the balance.
    // The outcome is decided by damage, shape and the elements involved, and the casters are
    // continually pushed back from the meeting point, the losing side the hardest.
    public class MC_ClashMatch
    {
        // ---------------------------------------------------------------- registry

        internal static readonly List<MC_ClashMatch> live = new List<MC_ClashMatch>();
        /// <summary>
        /// Beam names that always count as piercing in Pierces, whatever their per-slot setting;
        /// the lookup matches exactly and is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> Piercers = new HashSet<string>
        {
            "Special Beam Cannon", "Star Finger", "Hollow Purple", "Cero", "Byakurai", "Heat Vision",
            "Lance", "Psychic Lance"
        };

        /// <summary>
        /// The team of the first beam passed to Start; Join puts a newcomer on side A only when its
        /// team equals this, and every other team goes to side B.
        /// </summary>
        internal Team teamA;
        /// <summary>
        /// Index 0 of each side list is the lead beam: Decide, ShapeFinish and the colour and name
        /// properties read only that entry.
        /// </summary>
        internal readonly List<MC_BeamClash> sideA = new List<MC_BeamClash>();
        internal readonly List<MC_BeamClash> sideB = new List<MC_BeamClash>();

        /// <summary>
        /// Recomputed each Step as a point on the line between the two sides' mean origins, so it
        /// follows the casters as they move.
        /// </summary>
        internal Vector3 point;         // where the two beams meet this very moment
        /// <summary>
        /// Steered each frame by MoveTowards and clamped to [-1, 1]; a positive value slides point
        /// toward side B's casters, and Lead reports it from side A's point of view.
        /// </summary>
        internal float tug = 0f;        // -1 = side A lost, 1 = side B lost
        /// <summary>
        /// Elapsed struggle time in seconds. It advances only while no time stop is active, so the
        /// phases and the final blast scale with time actually fought.
        /// </summary>
        internal float t = 0f;
        /// <summary>
        /// Planned duration; Step's phase thresholds are fractions of it. ShapeFinish can shorten
        /// it and Mash can lengthen it.
        /// </summary>
        internal float length;
        /// <summary>
        /// Rolled by Decide and rerolled by Join; Mash can overwrite it with the mashing side.
        /// </summary>
        internal int outcome = 0;       // 0 undecided, 1 side A, 2 side B, 3 stalemate
        internal bool ended = false;
        internal string caption = "";
        internal float captionUntil = 0f;   // optional quick text over the bar
        /// <summary>
        /// Time.time when the match was created.
        /// </summary>
        internal float born;
        /// <summary>
        /// A random phase offset in [0, 10) for the contested-phase sine waves, so each clash sways
        /// differently.
        /// </summary>
        private float seed;

        // surge events -------------------------------------------------------
        private float nextSurge;
        /// <summary>
        /// While Time.time is below this, the contested phase adds surgeTug to the target and
        /// swings faster.
        /// </summary>
        private float surgeUntil = 0f;
        private float surgeTug = 0f;
        /// <summary>
        /// Which side the current surge favours: 1 for A, 2 for B.
        /// </summary>
        private int surgeSide = 0;
        /// <summary>
        /// One-shot flags so each phase caption or effect fires once per match.
        /// </summary>
        private bool lastStandShown = false;
        private bool powerUpShown = false;
        private bool finaleShown = false;

        // constant effects ---------------------------------------------------
        private float nextSpray, nextArc, nextRing, nextRumble, nextDust;
        private Vector3 lastScar;
        private MC_FxAnim coreGlow;
        private MC_FxAnim halfA, halfB;
        private MC_FxAnim haze;
        private GameObject lightGo;
        private GameObject trench;
        private GameObject ball;

        // ---------------------------------------------------------------- life

        public static void Start(MC_BeamClash x, MC_BeamClash y, Vector3 at)
        {
            // Built in full before live.Add, so any code that walks live never sees a half-set
            // match.
            MC_ClashMatch m = new MC_ClashMatch();
            // Only x's team is stored; y is side B because it was added there, not because of its
            // team.
            m.teamA = x.team;
            m.sideA.Add(x);
            m.sideB.Add(y);
            m.point = at;
            m.born = Time.time;
            m.seed = UnityEngine.Random.value * 10f;
            x.match = m;
            y.match = m;
            m.lastScar = at;

            // How long the struggle lasts is configurable; each clash gets a little extra so
            // not every fight ends on the same second.
            m.length = UnityEngine.Random.Range(4f, 6.5f) * Mathf.Clamp(MC_CombatHooks.ClashLength, 0.3f, 3f);
            // Decide must run before Begin: ShapeFinish may shorten length, and Begin reads length
            // for the caster flames.
            m.Decide();
            // The first surge can come no sooner than 0.9 s in. Later surges are timed in Step
            // only during the contested phase.
            m.nextSurge = Time.time + UnityEngine.Random.Range(0.9f, 1.4f);

            live.Add(m);
            MC_ClashHud.Ensure();
            m.Begin();
        }

        // The combined power of one side, used to decide who pushes harder.
        internal static float Power(List<MC_BeamClash> side)
        {
            // Beams that are null or already marked lost add nothing, so a side whose beams are
            // all lost has zero power.
            float total = 0f;
            foreach (MC_BeamClash b in side)
            {
                if (b != null && !b.lost) total += b.dps;
            }
            return total;
        }

        // Element matchups: some elements overpower others.
        private static float Edge(MC_BeamClash x, MC_BeamClash y)
        {
            // Factors multiply, starting from 1. Example: a Water beam against Fire, both with no
            // special name, gives 1.25; Kamehameha against Galick Gun with no element match gives
            // 1.10.
            float edge = 1f;
            MC_Element a = x.element, b = y.element;
            // Water douses fire, fire melts ice, lightning and ice both master water,
            // wind snuffs fire, light overpowers darkness and darkness swallows the plain.
            if ((a == MC_Element.Water && b == MC_Element.Fire) ||
                (a == MC_Element.Fire && b == MC_Element.Ice) ||
                (a == MC_Element.Electric && b == MC_Element.Water) ||
                (a == MC_Element.Ice && b == MC_Element.Water) ||
                (a == MC_Element.Wind && b == MC_Element.Fire) ||
                (a == MC_Element.Light && b == MC_Element.Dark) ||
                (a == MC_Element.Dark && b == MC_Element.Physical))
            {
                edge *= 1.25f;
            }
            // Null names become empty strings so the comparisons below never throw. The name
            // bonuses depend only on x's name, except Kamehameha, which also needs a Galick Gun
            // opponent.
            string nx = x.name ?? "", ny = y.name ?? "";
            if (nx == "Kamehameha" && ny == "Galick Gun") edge *= 1.10f;   // the tide that never ends
            if (nx == "Final Flash") edge *= 1.10f;                        // patience
            if (nx == "Hollow Purple" || nx == "Spirit Bomb") edge *= 1.2f;
            return edge;
        }

        // Does this clash's beam reach the hilt of what is in front of it?
        internal static bool Pierces(MC_BeamClash e)
        {
            // A beam counts as piercing either by name or by a true "<slot>.modPierce" flag in its
            // caster's power store; a missing caster, store or slot means not piercing.
            if (e == null) return false;
            if (Piercers.Contains(e.name ?? "")) return true;
            return e.c != null && e.c.bp != null && !string.IsNullOrEmpty(e.c.slot)
                   && MC_UnitPowerStore.B(e.c.bp, e.c.slot + ".modPierce");
        }

        /// <summary>
        /// Treats the caster radius as the beam's width, with a floor of 0.3. A beam without a
        /// caster counts as width 1.
        /// </summary>
        internal static float Width(MC_BeamClash e)
        {
            return (e != null && e.c != null) ? Mathf.Max(0.3f, e.c.radius) : 1f;
        }

        // A thin piercing beam beats a wide slow one head-on; a much wider beam simply swallows
        // the thinner one.
        private static float Shape(MC_BeamClash x, MC_BeamClash y)
        {
            // Both bonuses can stack. Example: a piercing beam of radius 2 against a non-piercing
            // beam of radius 1 gets 1.3 × 1.25 = 1.625.
            float m = 1f;
            if (Pierces(x) && !Pierces(y)) m *= 1.3f;
            if (Width(x) >= Width(y) * 1.5f) m *= 1.25f;
            return m;
        }

        private int shapeSide = 0;
        private string shapeHow = null;

        /// <summary>
        /// Rerolls the outcome from scratch. It reads sideA[0] and sideB[0], so it needs both sides
        /// non-empty, which Start guarantees and Join keeps because it returns once the match has
        /// ended.
        /// </summary>
        private void Decide()
        {
            float a = Power(sideA) * Edge(sideA[0], sideB[0]) * Shape(sideA[0], sideB[0]);
            float b = Power(sideB) * Edge(sideB[0], sideA[0]) * Shape(sideB[0], sideA[0]);
            // The 0.01 floor avoids dividing by zero. When both powers are zero, pA is 0, so side
            // B wins unless the stalemate share comes up.
            float pA = a / Mathf.Max(0.01f, a + b);

            // Win chances scale with power, but never to certainty - a smaller beam can still
            // get lucky. The stalemate chance is configurable and simply takes a share of it.
            float winA = pA * pA;
            float winB = (1f - pA) * (1f - pA);
            float stale = Mathf.Clamp01(MC_CombatHooks.StalemateChance / 100f);
            // Despite its name, this is the upper roll bound for a side A win: rolls below it go
            // to A, rolls from it up to 1 - stale go to B, and the rest are stalemates. Example: a
            // = 300 and b = 100 give pA = 0.75, winA = 0.5625 and winB = 0.0625, a ratio of 0.9;
            // with a 10% stalemate chance A wins 81%, B 9% and stalemate 10%.
            float stalemate = (1f - stale) * winA / Mathf.Max(0.0001f, winA + winB);
            float roll = UnityEngine.Random.value;
            outcome = roll < stalemate ? 1 : (roll < 1f - stale ? 2 : 3);
            ShapeFinish();
        }

        // Notes how the shape decided the fight so the outcome can wear it.
        private void ShapeFinish()
        {
            // Both fields reset first, so a reroll that gives a stalemate, or a win without a
            // shape advantage, leaves no leftover shape label.
            shapeSide = 0;
            shapeHow = null;
            if ((outcome != 1 && outcome != 2) || sideA.Count == 0 || sideB.Count == 0) return;
            MC_BeamClash w = outcome == 1 ? sideA[0] : sideB[0];
            MC_BeamClash o = outcome == 1 ? sideB[0] : sideA[0];
            // Piercing takes priority over width; a winner that both pierces and is wider is
            // labelled PIERCED THROUGH.
            if (Pierces(w) && !Pierces(o))
            {
                shapeSide = outcome; shapeHow = "PIERCED THROUGH";
                // Example: a length of 5 becomes 3, and 3 becomes 2.2 because of the floor. Each
                // reroll that lands on a piercing win shortens it again by the same rule.
                length = Mathf.Max(2.2f, length * 0.6f);   // a beam that reaches the hilt settles fast
            }
            else if (Width(w) >= Width(o) * 1.5f)
            {
                shapeSide = outcome; shapeHow = "SWALLOWED";
            }
        }

        /// <summary>
        /// Added to the target tug in Step; positive favours side A. It stays within ±0.6 and
        /// decays toward 0.
        /// </summary>
        private float mashBias = 0f;    // player button mashing pushes this
        private int presses = 0;
        private bool mashHintShown = false;

        // Possessed units may mash to hold - or push back against - their struggle.
        private int PossessedSide()
        {
            // Side A is checked first, so if both sides hold a possessed unit, the mashing counts
            // for side A.
            foreach (MC_BeamClash b in sideA)
                if (b != null && b.c?.unit != null && MC_PossessKeys.IsPossessed(b.c.unit)) return 1;
            foreach (MC_BeamClash b in sideB)
                if (b != null && b.c?.unit != null && MC_PossessKeys.IsPossessed(b.c.unit)) return 2;
            return 0;
        }

        /// <summary>
        /// Does nothing while frozen, including the decay, so a time stop also holds the mash bias
        /// where it is.
        /// </summary>
        private void Mash(float dt, bool frozen)
        {
            if (frozen) return;
            int side = PossessedSide();
            if (side != 0)
            {
                if (!mashHintShown) { mashHintShown = true; Say("MASH SPACE OR CLICK!", 1.6f); }
                if (Input.GetKeyDown(KeyCode.Space) || Input.GetMouseButtonDown(0))
                {
                    presses++;
                    // Each press is worth 0.07 of tug, so about 9 presses reach the 0.6 cap.
                    mashBias = Mathf.Clamp(mashBias + (side == 1 ? 0.07f : -0.07f), -0.6f, 0.6f);
                    Color c = side == 1 ? ColA : ColB;
                    MC_FxRework.Ring(point, Axis(), c, 0.15f, 2.2f, 0.2f);
                    MC_FxPlus.Streaks(point, c, 6, 6f, 0.2f, 0.06f, 0.1f);
                    if (presses % 4 == 0) MC_CamShake.Shake(0.100f, 0.15f);
                }
                // Enough furious mashing early enough wins the struggle outright.
                float leadPct = t / Mathf.Max(0.5f, length);
                // The flip is allowed only in the first 70% of the struggle and only if this side
                // is not already the winner; a rolled stalemate (3) can also be flipped.
                if (presses >= 18 && leadPct < 0.7f && outcome != side)
                {
                    // Resetting presses means a further flip needs another 18 presses. ShapeFinish
                    // reruns so the shape label matches the new winner.
                    outcome = side; presses = 0;
                    ShapeFinish();
                    // Pushing length out keeps the match from ending at once. Example: t = 3 and
                    // length = 5 give length 5.5, so progress drops to about 0.55 and the fight
                    // replays the later phases.
                    length = Mathf.Max(length, t + 2.5f);
                    Say("PUSHED BACK!", 1.3f);
                    Surge(side);
                }
            }
            // The decay runs on every unfrozen frame, even with nobody possessed, at 0.35 per
            // second, so a full 0.6 bias fades in about 1.7 s without pressing.
            mashBias = Mathf.MoveTowards(mashBias, 0f, dt * 0.35f);
        }

        /// <summary>
        /// Lazily creates the orb at the meeting point, then each frame moves it, scales it and
        /// recolours it.
        /// </summary>
        private void Ball()
        {
            if (ball == null) ball = MC_Vfx.Orb(Color.Lerp(ColA, ColB, 0.5f), 0.5f, false);
            // Grows with time fought, from 0.6 to 3.1 at 10 s, then stops growing.
            float size = 0.6f + Mathf.Min(t, 10f) * 0.25f;
            float flutter = 1f + 0.08f * Mathf.Sin(Time.time * 18f) + 0.04f * Mathf.Sin(Time.time * 41f);
            ball.transform.position = point;
            ball.transform.localScale = Vector3.one * size * flutter;
            // At tug 0 the hue is an even mix; at +1 it is fully side A's colour, so the orb takes
            // on the colour of the side that is pushing forward.
            Color hue = Color.Lerp(ColB, ColA, 0.5f + 0.5f * tug);
            foreach (Renderer r in ball.GetComponentsInChildren<Renderer>())
            {
                // Only renderers whose material exposes _TintColor are recoloured; others keep
                // their original look.
                if (r != null && r.material != null && r.material.HasProperty("_TintColor"))
                    r.material.SetColor("_TintColor", Color.Lerp(hue, Color.white, 0.35f));
            }
        }

        /// <summary>
        /// Returns tug from e's side: positive means e's side is pushing forward. A beam in neither
        /// list gets the side B view.
        /// </summary>
        internal float Lead(MC_BeamClash e)
        {
            return sideA.Contains(e) ? tug : -tug;
        }

        // ---------------------------------------------------------------- sides

        private Color ColA { get { return sideA.Count > 0 && sideA[0] != null ? sideA[0].colour : Color.white; } }
        /// <summary>
        /// Both colour properties fall back to white when the side is empty or its lead entry is
        /// null.
        /// </summary>
        private Color ColB { get { return sideB.Count > 0 && sideB[0] != null ? sideB[0].colour : Color.white; } }
        internal string NameA { get { return sideA.Count > 0 && sideA[0] != null ? sideA[0].name : ""; } }
        internal string NameB { get { return sideB.Count > 0 && sideB[0] != null ? sideB[0].name : ""; } }

        internal Color ColourA { get { return ColA; } }
        internal Color ColourB { get { return ColB; } }

        // The mean of the remaining beams on a side - more than one once a comrade has joined.
        private Vector3 Origin(List<MC_BeamClash> side)
        {
            // Averages b.a over beams that are present and not lost. With none left it returns the
            // current meeting point, so the Axis and Lerp calls still get a finite position.
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (MC_BeamClash b in side)
            {
                if (b == null || b.lost) continue;
                sum += b.a; n++;
            }
            return n > 0 ? sum / n : point;
        }

        // A short message over the bar, timed in real time so slow motion doesn't stretch it.
        private void Say(string text, float seconds = 1.2f)
        {
            // Overwrites any earlier caption, so the latest call wins.
            caption = text;
            captionUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Spawns the persistent glows and light that Dress moves each frame and Cleanup destroys,
        /// plus the one-off opening flash, shake, sound and banner.
        /// </summary>
        private void Begin()
        {
            Color mix = Color.Lerp(ColA, ColB, 0.5f);

            coreGlow = MC_FxPlus.GlowPiece(point, Color.white, 1.4f, 120f, true);
            coreGlow.inFrac = 0.01f; coreGlow.outFrac = 0.01f; coreGlow.pulse = 0.30f; coreGlow.pulseSpeed = 22f;
            halfA = MC_FxPlus.GlowPiece(point, ColA, 2.6f, 120f, false);
            halfA.inFrac = 0.01f; halfA.outFrac = 0.01f; halfA.pulse = 0.20f;
            halfB = MC_FxPlus.GlowPiece(point, ColB, 2.6f, 120f, false);
            halfB.inFrac = 0.01f; halfB.outFrac = 0.01f; halfB.pulse = 0.20f;
            haze = MC_FxPlus.GlowPiece(point, new Color(mix.r, mix.g, mix.b, 0.35f), 6f, 120f, false);
            haze.inFrac = 0.01f; haze.outFrac = 0.01f; haze.pulse = 0.15f; haze.pulseSpeed = 6f;

            lightGo = new GameObject("MC_ClashLight");
            lightGo.transform.position = point;
            Light l = lightGo.AddComponent<Light>();
            l.color = mix;
            l.range = 18f;
            l.intensity = 5f;
            l.shadows = LightShadows.None;

            MC_Vfx.Flash(point, Color.white, 20f, 10f, 0.4f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(point), 0.5f, 9f, mix, 0.6f);
            MC_FxRework.Ring(point, Axis(), Color.white, 0.4f, 5f, 0.45f);
            MC_Feel.RaiseDebris(MC_PFx.Ground(point), 1.2f, 1.5f, 16);
            MC_CamShake.PunchToward(point, 1.5f, 0.5f);
            MC_CamShake.FovPunch(10f, 0.8f);
            MC_CamShake.Shake(0.3f, 0.4f);
            if (MC_CombatHooks.On(MC_CombatHooks.ClashSlowMo, true)) MC_Vfx.SlowMo(0.35f, 0.7f);
            MC_Feel.PlayWords("beamclash", new[] { "energy", "electric", "explosion", "rumble" }, point, 1.0f, 0.75f);
            MC_Feel.PlayBass(point);
            MC_Banner.Show("BEAM STRUGGLE", mix);
            Say("VS", 1.4f);
            MC_Rivalry.BeamStart(this);

            // Every caster in the struggle is wreathed in flames of its own colour.
            foreach (MC_BeamClash b in Everyone())
            {
                Note(b, 0);
                if (b.c != null && b.c.data != null && b.c.data.mainRig != null)
                    MC_FxPlus.Flames(b.c.data.mainRig.transform, b.colour, length + 2f, 50f, 1.8f, 0.45f, 0.45f);
            }
        }

        /// <summary>
        /// Iterates over array copies so that Leave or Join changing the side lists during a loop
        /// cannot break the enumeration; null entries are skipped.
        /// </summary>
        private IEnumerable<MC_BeamClash> Everyone()
        {
            foreach (MC_BeamClash b in sideA.ToArray()) if (b != null) yield return b;
            foreach (MC_BeamClash b in sideB.ToArray()) if (b != null) yield return b;
        }

        /// <summary>
        /// Kind 0 is used on entry, 1 for winners and 2 for losers and stalemates. Any exception
        /// from the host is swallowed so one bad caster cannot interrupt the resolution in
        /// progress.
        /// </summary>
        private static void Note(MC_BeamClash e, int kind)
        {
            try { if (e != null && e.c != null && e.c.host != null) e.c.host.NoteClash(kind); }
            catch { }
        }

        /// <summary>
        /// Unit direction from side A's mean origin to side B's. When the origins coincide (less
        /// than about 0.03 apart), it falls back to world forward so Normalize never sees a zero
        /// vector.
        /// </summary>
        private Vector3 Axis()
        {
            Vector3 ax = Origin(sideB) - Origin(sideA);
            return ax.sqrMagnitude > 0.001f ? ax.normalized : Vector3.forward;
        }

        /// <summary>
        /// Adds a beam to an ongoing match. A call on an ended match, a null beam or a beam already
        /// on its side does nothing.
        /// </summary>
        public void Join(MC_BeamClash e, Vector3 at)
        {
            if (ended || e == null) return;
            List<MC_BeamClash> side = e.team == teamA ? sideA : sideB;
            if (side.Contains(e)) return;
            side.Add(e);
            e.match = this;
            Note(e, 0);
            // A late addition can turn a settled struggle around.
            if (t < length * 0.7f) Decide();
            Say("ALLY ASSIST", 1.4f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(point), 0.5f, 6f, e.colour, 0.5f);
            MC_Vfx.Flash(point, e.colour, 14f, 6f, 0.3f);
            MC_CamShake.FovPunch(6f, 0.5f);
        }

        // Called when a beam is spent or its caster is gone: the struggle ends there and
        // then rather than leaving a ghost clash with one side fighting forever.
        public void Leave(MC_BeamClash e)
        {
            // The beam is removed from both lists because the caller need not know its side.
            sideA.Remove(e);
            sideB.Remove(e);
            // Ends quietly with no winner when either side is left without a living beam; a match
            // that has already ended is left alone.
            if (!ended && (Alive(sideA) == 0 || Alive(sideB) == 0)) Finish(true);
        }

        /// <summary>
        /// A beam counts only if it is present, not lost, has a caster and that caster's unit is
        /// still alive.
        /// </summary>
        private static int Alive(List<MC_BeamClash> side)
        {
            int n = 0;
            foreach (MC_BeamClash b in side)
                if (b != null && !b.lost && b.c != null && MC_PFx.Alive(b.c.data)) n++;
            return n;
        }

        /// <summary>
        /// Frame guard: several beams may call Step in the same frame, and only the first call
        /// advances the match.
        /// </summary>
        private int stepFrame = -1;
        public void Step()
        {
            if (ended || stepFrame == Time.frameCount) return;
            stepFrame = Time.frameCount;
            // A side emptied without Leave being called, for example because a caster died, still
            // ends the match here, quietly.
            if (Alive(sideA) == 0 || Alive(sideB) == 0) { Finish(true); return; }

            float dt = Time.deltaTime;

            // Time stop freezes the fight entirely; it neither advances nor tips over.
            bool frozen = MC_TimeStop.Active.Count > 0;
            if (!frozen) t += dt;
            Mash(dt, frozen);

            // Progress through the planned length. The 0.5 floor keeps the division safe. Example:
            // with length 5, wind-up lasts until t = 0.6, the contest until 2.75, the last stand
            // until 3.8, then the power-up.
            float p = t / Mathf.Max(0.5f, length);
            // sgn is the direction tug must end at for the decided winner: +1 for side A, -1 for
            // side B, 0 for a stalemate.
            float sgn = outcome == 1 ? 1f : (outcome == 2 ? -1f : 0f);

            // What the central tug should be doing at this moment of the struggle.
            float want;
            // Passed to MoveTowards as tug units per second, so at 1.4 a full swing from 0 to 1
            // takes about 0.7 s.
            float rate = 1.4f;   // how briskly it swings towards that
            if (p < 0.12f)
            {
                // Wind-up: the two beams are simply pushing against each other.
                want = 0f;
            }
            else if (outcome == 3 || p < 0.55f)
            {
                // Contested: genuine back and forth, with sudden surges either way.
                want = 0.30f * Mathf.Sin(t * 1.6f + seed) + 0.15f * Mathf.Sin(t * 3.7f + seed * 2f);
                // The two sine waves give a target within ±0.45. Surges are rolled only in this
                // phase and only when not frozen, every 0.8 to 1.5 s, each favouring a random
                // side.
                if (Time.time >= nextSurge && !frozen)
                {
                    nextSurge = Time.time + UnityEngine.Random.Range(0.8f, 1.5f);
                    surgeUntil = Time.time + 0.4f;
                    surgeSide = UnityEngine.Random.value < 0.5f ? 1 : 2;
                    surgeTug = surgeSide == 1 ? 0.35f : -0.35f;
                    Surge(surgeSide);
                }
                // A surge adds ±0.35 to the target for 0.4 s and makes the swing faster.
                if (Time.time < surgeUntil) { want += surgeTug; rate = 3f; }
                // A stalemate stays in the contested branch for the whole length and resolves
                // through Finish(false), which goes on to Stalemate.
                if (outcome == 3 && p >= 1f) { Finish(false); return; }
            }
            else if (p < 0.76f)
            {
                // Last stand: the loser digs in hard, and looks like it is winning again.
                want = -sgn * 0.72f;
                rate = 1.1f;
                // Fires once tug comes within 0.2 of that target. The NOT YET text appears over
                // the eventual winner's casters, who are the ones being pushed back here.
                if (!lastStandShown && Mathf.Abs(tug + sgn * 0.72f) < 0.2f)
                {
                    lastStandShown = true;
                    Say("LAST STAND", 1.3f);
                    foreach (MC_BeamClash b in (sgn > 0 ? sideA : sideB))
                        if (b != null && b.c?.data != null)
                            MC_FloatText.Show(b.c.data.mainRig.transform, "NOT YET...!", b.colour);
                }
            }
            else
            {
                // Power up: the eventual winner surges, and the end is decisive.
                if (!powerUpShown) { powerUpShown = true; PowerUp(sgn > 0 ? sideA : sideB); }
                // A target of 1.1 lies beyond the clamp, so tug can reach ±1 despite small
                // opposing mash. A large opposing bias (down to 0.5) holds it below 0.98 and
                // delays the finish until the bias decays.
                want = sgn * 1.1f;
                rate = 2.6f;
                if (!finaleShown && p > 0.85f)
                {
                    finaleShown = true;
                    if (MC_CombatHooks.On(MC_CombatHooks.ClashSlowMo, true)) MC_Vfx.SlowMo(0.3f, 0.6f);
                }
                // The win resolves only when tug reaches the winner's end; with sgn 0 this cannot
                // happen, because stalemates exit earlier.
                if (sgn * tug >= 0.98f) { Finish(false); return; }
            }

            // The mash bias moves the target, not tug directly, so mashing also obeys the phase's
            // rate.
            if (!frozen) tug = Mathf.Clamp(Mathf.MoveTowards(tug, want + mashBias, dt * rate), -1f, 1f);

            // The two origins: the points of the two casting stacks. With several mages on a
            // side the effect is drawn from the mean of their positions, not just the lead caster.
            Vector3 oA = Origin(sideA);
            Vector3 oB = Origin(sideB);

            // The meeting point slides along the line between the two sides as the tug swings.
            point = Vector3.Lerp(oA, oB, 0.5f + 0.47f * tug);

            Ball();
            Dress(dt, frozen, oA, oB);
        }

        /// <summary>
        /// Widens the favoured side's beams to 1.55×; Dress eases them back to about 1× at 2.5 per
        /// second, so the swell fades in roughly 0.2 s.
        /// </summary>
        private void Surge(int side)
        {
            foreach (MC_BeamClash b in (side == 1 ? sideA : sideB))
                if (b != null) b.WidthMul = 1.55f;
            Color c = side == 1 ? ColA : ColB;
            MC_FxRework.Ring(point, Axis(), c, 0.3f, 4f, 0.35f);
            MC_FxPlus.Streaks(point, c, 25, 12f, 0.35f, 0.1f, 0.2f);
            MC_CamShake.FovPunch(4f, 0.3f);
            MC_CamShake.ShakeDir(Axis() * (side == 1 ? 1f : -1f), 0.25f, 0.3f);
            MC_Feel.PlayWords("beamsurge", new[] { "energy", "whoosh", "electric" }, point, 0.6f, 1.1f);
            MC_Rivalry.BeamSurge(this, side);
        }

        /// <summary>
        /// Widens the winners' beams to 1.9×, which Dress eases back over about 0.36 s, and plays
        /// the rising effects on each winner's rig.
        /// </summary>
        private void PowerUp(List<MC_BeamClash> winners)
        {
            MC_Rivalry.BeamPowerUp(this, winners);

            Say("POWER UP!", 1.3f);
            foreach (MC_BeamClash b in winners)
            {
                if (b == null) continue;
                b.WidthMul = 1.9f;
                if (b.c?.data != null)
                {
                    Vector3 mid = b.c.data.mainRig.position;
                    MC_FxPlus.Glow(mid, Color.Lerp(b.colour, Color.white, 0.5f), 5f, 0.35f, true);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(mid), 0.4f, 6f, b.colour, 0.5f);
                    MC_FxPlus.Pillar(MC_PFx.Ground(mid), b.colour, 1.2f, 12f, 0.6f);
                    MC_FloatText.Show(b.c.data.mainRig.transform, "HAAAAA!!", b.colour);
                }
            }
            MC_Vfx.Flash(point, Color.white, 24f, 10f, 0.4f);
            MC_CamShake.Shake(0.35f, 0.5f);
            MC_Feel.PlayBass(point);
        }

        // ---------------------------------------------------------------- ongoing

        private void Dress(float dt, bool frozen, Vector3 oA, Vector3 oB)
        {
            // Positions update even while frozen so the effects stay on the meeting point; the
            // timed effects and the push-back below run only when not frozen.
            Vector3 a = Axis();
            Vector3 perp = Vector3.Cross(a, Vector3.up).normalized;
            // The two coloured halves sit 0.45 either side of the point and spread to 0.63 as tug
            // reaches ±1.
            float half = 1f + Mathf.Abs(tug) * 0.4f;

            // The glows move with the meeting point.
            if (coreGlow != null) coreGlow.transform.position = point;
            if (halfA != null) halfA.transform.position = point - a * 0.45f * half;
            if (halfB != null) halfB.transform.position = point + a * 0.45f * half;
            if (haze != null) haze.transform.position = point;
            if (lightGo != null) lightGo.transform.position = point;
            if (trench != null) trench.transform.position = MC_PFx.Ground(point);

            if (frozen) return;

            // Energy spray off the meeting point.
            if (Time.time >= nextSpray)
            {
                // Each effect keeps its own Time.time timer. They start at 0, so every effect
                // fires on the first unfrozen Dress call: spray every 0.06 s, arcs every 0.12 s,
                // rings every 0.45 s, rumble every 1.1 s and dust every 0.5 s.
                nextSpray = Time.time + 0.06f;
                Vector3 sprayDir = (perp * (UnityEngine.Random.value < 0.5f ? 1f : -1f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.6f)).normalized;
                MC_FxPlus.Streaks(point + sprayDir * 0.4f,
                    UnityEngine.Random.value < 0.5f ? ColA : ColB, 5, 11f, 0.30f, 0.08f, 0.4f);
            }
            // Stray arcs off the meeting point.
            if (Time.time >= nextArc)
            {
                nextArc = Time.time + 0.12f;
                MC_Vfx.Lightning(point, point + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.5f, 3.5f),
                    Color.Lerp(UnityEngine.Random.value < 0.5f ? ColA : ColB, Color.white, 0.4f), 0.05f, 0.12f, 6, 0.4f);
            }
            // Expanding shockwaves off the meeting point.
            if (Time.time >= nextRing)
            {
                nextRing = Time.time + 0.45f;
                MC_FxRework.Ring(point, a, new Color(1f, 1f, 1f, 0.5f), 0.4f, 3.2f, 0.4f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(point), 0.3f, 3.5f, Color.Lerp(ColA, ColB, 0.5f), 0.4f);
            }
            if (Time.time >= nextRumble)
            {
                nextRumble = Time.time + 1.1f;
                MC_Feel.PlayWords("beamrumble", new[] { "rumble", "energy", "electric" }, point, 0.55f, 0.7f);
            }
            // A light shake every frame, growing with how lopsided the tug is.
            MC_CamShake.Shake(0.035f + Mathf.Abs(tug) * 0.04f, 0.10f);

            // The casters being pushed back, the losing side the hardest.
            foreach (MC_BeamClash b in Everyone())
            {
                if (b.c?.data?.mainRig == null) continue;
                // Ranges from 0 (even or leading) to 1 (fully pushed back), so the horizontal push
                // runs from 6 to 32 per second squared, scaled by the frame share.
                float losing = Mathf.Max(0f, -Lead(b));
                Vector3 away = b.a - point;
                // Zeroing y keeps the push horizontal. Beams within 0.1 of the point are skipped
                // to avoid normalising a near-zero vector.
                away.y = 0f;
                if (away.sqrMagnitude > 0.01f)
                    b.c.data.mainRig.AddForce(away.normalized * (6f + 26f * losing) * MC_FxLease.FrameShare(), ForceMode.Acceleration);
                // Smoke appears on about 8% of frames per caster, and grows larger for the losing
                // side.
                if (UnityEngine.Random.value < 0.08f)
                    MC_FxRework.Smoke(MC_PFx.Ground(b.c.data.mainRig.position),
                        new Color(0.7f, 0.63f, 0.55f, 0.5f), 0.3f, 0.5f + losing * 0.5f, 25f);
                // Drifts each beam's width toward a flicker of ±0.12 around 1. The phase is offset
                // by dps so beams of different strength pulse out of step.
                b.WidthMul = Mathf.MoveTowards(b.WidthMul, 1f + 0.12f * Mathf.Sin(Time.time * 20f + b.dps), dt * 2.5f);
            }
            if (Time.time >= nextDust) { nextDust = Time.time + 0.5f; MC_Feel.RaiseDebris(MC_PFx.Ground(point), 0.6f, 0.8f, 5); }
        }

        // ---------------------------------------------------------------- resolution

        private void Finish(bool quiet)
        {
            // The ended flag makes the resolution run once; Leave, Step and Join all check it.
            if (ended) return;
            ended = true;
            live.Remove(this);
            Cleanup();

            if (quiet)
            {
                // A quiet finish gives no winner. Whichever list is called survivors, both sides
                // are only detached from the match.
                List<MC_BeamClash> survivors = Alive(sideA) > 0 ? sideA : sideB;
                List<MC_BeamClash> cast = Alive(sideA) > 0 ? sideB : sideA;
                foreach (MC_BeamClash b in survivors) if (b != null) b.match = null;
                foreach (MC_BeamClash b in cast) if (b != null) b.match = null;
                return;
            }

            Vector3 at = point;
            if (outcome == 3) { Stalemate(at); return; }

            List<MC_BeamClash> winners = outcome == 1 ? sideA : sideB;
            List<MC_BeamClash> losers = outcome == 1 ? sideB : sideA;

            // Taken from the winners only, who are not marked lost, and used both for blast damage
            // and for the losers' backlash.
            float total = Power(winners);
            MC_BeamClash lead = winners.Count > 0 ? winners[0] : null;
            Vector3 losersAt = Origin(losers);

            MC_Rivalry.BeamEnd(this, winners, losersAt);

            // Elemental flavour for the detonation.
            int roll = UnityEngine.Random.Range(0, 100);
            string caught;
            if (lead != null && lead.element == MC_Element.Fire) caught = "INCINERATED";
            else if (lead != null && lead.element == MC_Element.Electric) caught = "OVERLOADED";
            else if (lead != null && lead.element == MC_Element.Ice) caught = "FROZEN SOLID";
            else if (lead != null && lead.element == MC_Element.Dark) caught = "CONSUMED";
            else caught = roll < 65 ? "OVERPOWERED" : (roll < 82 ? "DEFLECTED" : "SHATTERED");

            // A piercing or much wider beam wins by its shape.
            if (shapeHow != null && shapeSide == outcome) caught = shapeHow;

            // Time fought, capped at 10. Example: t = 5 gives a blast radius of 6, a burst of 80
            // particles and debris count 22.
            float power = Mathf.Min(t, 10f);
            float radius = 2.5f + power * 0.7f;
            Color wc = lead != null ? lead.colour : Color.white;

            // A detonation on the losing side, scaled to how long the fight ran.
            MC_FxPlus.Glow(losersAt + Vector3.up, Color.Lerp(wc, Color.white, 0.4f), radius * 1.4f, 0.6f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(losersAt), 0.5f, radius * 2f, wc, 0.7f);
            MC_Vfx.Burst(losersAt, wc, 40 + (int)(power * 8f), radius * 2f, 0.5f, 0.9f, 0.3f, 0.6f);
            MC_Feel.RaiseDebris(MC_PFx.Ground(losersAt), Mathf.Clamp(radius * 0.4f, 1f, 4f), 2f, 12 + (int)power * 2);

            {
                if (lead != null && lead.c?.data != null)
                {
                    Team resp = lead.team;
                    // Damage to every enemy in the blast; a struggle that runs longer hits harder.
                    float dmg = total * 0.08f * power;
                    foreach (global::DataHandler h in MC_PFx.Units())
                        if (MC_PFx.Alive(h) && h.team != resp && (h.mainRig.position - losersAt).magnitude <= radius)
                            MC_PFx.Damage(h, dmg, (h.mainRig.position - losersAt).normalized + Vector3.up * 0.5f, lead.c.unit);
                }

                foreach (MC_BeamClash b in winners)
                {
                    if (b == null) continue;
                    b.match = null;
                    b.ExtendUntil = Time.time + 1f;   // winners keep firing for a beat
                    // Deflected winners are not steered onto the losers' position; every other
                    // label sends their beams there.
                    if (caught != "DEFLECTED") { b.driveTo = losersAt; b.driveStart = Time.time; }
                    Note(b, 1);
                    if (b.c?.data != null)
                    {
                        MC_TimedBuff.For(b.c.data)?.Set("mc_clashwin", 1.2f, 0.30f, 0.15f, 4f);
                        MC_FloatText.Show(b.c.data.mainRig.transform, "VICTORY", b.colour);
                    }
                }
                foreach (MC_BeamClash b in losers)
                {
                    if (b == null) continue;
                    b.match = null;
                    b.lost = true;
                    b.LossText = caught;
                    // A long, overpowering struggle really can kill its own caster.
                    b.backlash = (caught == "DEFLECTED" ? total * 0.5f : total * 1.5f) * (1f + power * 0.06f);
                    Note(b, 2);
                    if (b.c?.data != null)
                        MC_TimedBuff.For(b.c.data)?.Set("mc_stun", 0.1f, -0.9f, 0f, caught == "DEFLECTED" ? 0.6f : 1.4f);
                }

                Color wch = lead != null ? lead.colour : Color.white;
                Color lsc = losers.Count > 0 && losers[0] != null ? losers[0].colour : Color.white;
                MC_Banner.Show((lead != null ? lead.name : "") + "  WINS", wch);
                MC_Vfx.Flash(at, wch, 26f, 12f, 0.5f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, 10f, wch, 0.6f);
                MC_CamShake.Shake(0.40f, 0.5f);
                MC_CamShake.FovPunch(12f, 0.7f);
                MC_Feel.PlayBass(at);

                // Each label adds its own finishing effect. PIERCED THROUGH and SWALLOWED can only
                // come from the shape override above.
                switch (caught)
                {
                    case "DEFLECTED":
                    {
                        // The losing beam is flung skywards.
                        Vector3 up = Vector3.up * 2f + UnityEngine.Random.onUnitSphere;
                        Vector3 udir = up.normalized;
                        MC_FxPlus.Beam(new[] { at, at + udir * 40f }, lsc, 1.2f, 0.6f, 0.7f);
                        MC_FxPlus.Beam(new[] { at, at + udir * 40f }, Color.white, 0.4f, 0.5f, 0.7f);
                        MC_FxPlus.Glow(at + udir * 40f, lsc, 10f, 0.6f, true);
                        break;
                    }
                    case "SHATTERED":
                    case "FROZEN SOLID":
                    {
                        Color c = caught == "FROZEN SOLID" ? new Color(0.75f, 0.95f, 1f) : lsc;
                        for (int i = 0; i < 5; i++) MC_ProjFx.Shards(Vector3.Lerp(at, losersAt, i / 5f), Vector3.one * 1.4f, c, 14, 6f);
                        MC_ProjFx.Glass(at);
                        break;
                    }
                    case "INCINERATED":
                        MC_FxPlus.Pillar(MC_PFx.Ground(losersAt), wch, 2.5f, 14f, 0.8f);
                        MC_Feel.Embers(MC_PFx.Ground(losersAt), 3f, 2f);
                        break;
                    case "OVERLOADED":
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 sp = Vector3.Lerp(at, losersAt, UnityEngine.Random.value);
                            MC_Vfx.Lightning(sp + Vector3.up * 15f, sp, Color.Lerp(wch, Color.white, 0.5f), 0.20f, 0.35f, 12, 1f);
                        }
                        break;
                    case "CONSUMED":
                        // The losing beam is ripped apart from the inside.
                        MC_FxRework.Vortex(losersAt, new Color(0.2f, 0.05f, 0.3f), 3f, 1.2f, true);
                        break;
                    case "PIERCED THROUGH":
                    {
                        // The piercing beam carries on past the losers.
                        MC_FxPlus.Beam(new[] { at, losersAt + (losersAt - at).normalized * 12f }, Color.white, 0.25f, 0.5f, 0.7f);
                        MC_FxPlus.Beam(new[] { at, losersAt + (losersAt - at).normalized * 12f }, wch, 0.6f, 0.45f, 0.7f);
                        MC_FxRework.Ring(Vector3.Lerp(at, losersAt, 0.5f), Axis(), wch, 0.3f, 3f, 0.3f);
                        break;
                    }
                    case "SWALLOWED":
                        MC_FxPlus.Glow(losersAt, wch, 16f, 0.7f, false);
                        MC_FxRework.Ring(at, Axis(), wch, 0.6f, 10f, 0.5f);
                        break;
                    default:
                        MC_FxRework.Ring(at, Axis(), Color.white, 0.5f, 7f, 0.5f);
                        MC_FxPlus.Streaks(at, wch, 60, 16f, 0.45f, 0.12f, 0.3f);
                        break;
                }
            }
        }

        // Neither side could finish the other off: both bursts are spent and both casters
        // suffer the backlash of the other side's power.
        private void Stalemate(Vector3 at)
        {
            // Both sides lose: all beams detonate at the meeting point, and each caster takes
            // backlash from the opposing side.
            Color mix = Color.Lerp(ColA, ColB, 0.5f);
            MC_Banner.Show("STALEMATE", mix);

            // Both beams detonate where they met.
            MC_FxPlus.Glow(at, Color.white, 14f, 0.5f, true);
            MC_FxPlus.Glow(at, mix, 22f, 0.9f, false);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, 16f, mix, 0.8f);
            MC_FxRework.Ring(at, Vector3.up, Color.white, 0.5f, 12f, 0.6f);
            MC_Vfx.Burst(at, ColA, 80, 18f, 0.5f, 0.9f, 0.3f, 0.6f);
            MC_Vfx.Burst(at, ColB, 80, 18f, 0.5f, 0.9f, 0.3f, 0.6f);
            MC_Vfx.Flash(at, Color.white, 30f, 14f, 0.6f);
            MC_Feel.Scar(MC_PFx.Ground(at), 4f, MC_Element.Energy);
            MC_Feel.RaiseDebris(MC_PFx.Ground(at), 2f, 2f, 24);
            MC_CamShake.Shake(0.6f, 0.7f);
            MC_CamShake.FovPunch(16f, 0.9f);
            MC_Feel.PlayBass(at);
            MC_Feel.PlayWords("beamboom", new[] { "explosion", "boom", "blast" }, at, 1.0f, 0.7f);

            // Both powers must be read before the loop, because the loop marks beams as lost and
            // Power skips lost beams; read later, the second side would take zero.
            float pwrA = Power(sideA), pwrB = Power(sideB);
            foreach (MC_BeamClash b in Everyone())
            {
                b.match = null;
                b.lost = true;
                b.LossText = "STALEMATE";
                // Example: side A at 200 dps and side B at 100 give each side A beam 60 backlash
                // and each side B beam 120.
                b.backlash = (sideA.Contains(b) ? pwrB : pwrA) * 0.6f;
                Note(b, 2);
            }
        }

        /// <summary>
        /// Destroys the objects that Begin and Ball created.
        /// </summary>
        private void Cleanup()
        {
            if (ball != null) UnityEngine.Object.Destroy(ball);
            foreach (MC_FxAnim a in new[] { coreGlow, halfA, halfB, haze })
                if (a != null) UnityEngine.Object.Destroy(a.gameObject);
            if (lightGo != null) UnityEngine.Object.Destroy(lightGo);
            if (trench != null) UnityEngine.Object.Destroy(trench, 0.1f);
        }

        // Closest points between two segments (both ends considered).
        internal static void ClosestPoints(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            // s is the fraction along the first segment and t2 along the second. Example: (0,0,0)
            // to (2,0,0) against (1,1,0) to (1,-1,0) gives s = t2 = 0.5, and both points are
            // (1,0,0).
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t2;
            // When both segments are points, or only one is, the closest point on the other
            // segment is found by clamped projection alone.
            if (a <= 1e-6f && e <= 1e-6f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-6f) { s = 0f; t2 = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-6f) { t2 = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    // A denominator of 0 means parallel segments: s starts at 0 and t2 is then
                    // projected from there.
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t2 = (b * s + f) / e;
                    // When t2 falls outside [0, 1], it is clamped and s is projected again onto
                    // the first segment from that end.
                    if (t2 < 0f) { t2 = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t2 > 1f) { t2 = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t2;
        }
    }
}
