/*
 * Runs a set of decay-themed abilities, chosen by action name, as coroutines on a shared kit
 * runner. Most of them play a pose-timed windup and then apply ground cracks, ash particles,
 * damage, stuns and a lasting decay mark to enemies. Run is the entry point: it checks the
 * context, reads the current target once and starts the matching routine, while Hand Collection,
 * Danger Sense and Hollow Body only set state on a per-unit MC_ShigaPassive component. Power reads
 * that component's power value to scale decay damage. Shared helpers build the visuals, such as
 * crack webs, cube spires that rise and crumble, and ash and impact bursts, and Front is the
 * expanding damage ring that Decay, Wave and Flick reuse. Danger Sense adds a static damage hook
 * once, and afterwards that hook dodges heavy hits for any unit whose passive has the flag set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    //Shiga Kyouya: Decay, Dust Storm, Catastrophe Walk, Hand Collection, Rage Scratch,
    //Air Walk, Overhaul Merge, Hollow Body, Demon Lord.
    public static class MC_Shiga8
    {
        #region ability identity and context
        /// <summary>
        /// Run compares these strings with the action's Name, the Entries below are built from
        /// them, and most are also passed as pose labels, so editing one changes routing, entry
        /// name and pose tag together.
        /// </summary>
        public const string NDecay  = "Decay";
        public const string NWave   = "Decay Wave";
        public const string NGrab   = "Decay Grab";
        public const string NChain  = "Chain Decay";
        public const string NShield = "Decay Shield";
        public const string NFingers = "Fingertip Spears";
        public const string NDecayCannon = "Decay Air Cannon";
        public const string NPillars = "Decay Pillars";
        public const string NCollapse = "Collapse";
        public const string NSink   = "Sinkhole";
        public const string NDust   = "Dust Storm";
        public const string NFlick  = "Decay Flick";
        public const string NWalk   = "Catastrophe Walk";
        public const string NHands  = "Hand Collection";
        public const string NRage   = "Rage Scratch";
        public const string NAirWalk = "Air Walk";
        public const string NKinetic = "Kinetic Boost Dash";
        public const string NWhip    = "Black Whip Tendrils";
        public const string NDanger  = "Danger Sense";
        public const string NMerge   = "Overhaul Merge";
        public const string NHollow  = "Hollow Body";
        public const string NDemon   = "Demon Lord";
        const string HA = "My Hero Academia";
        /// <summary>
        /// Static, so it is shared by every unit in the process: after the first Danger Sense cast,
        /// Sense stays in MC_Hooks.Defences and later casts only set the per-unit flag.
        /// </summary>
        static bool installed;

        /// <summary>
        /// Every coroutine here is started on this one runner rather than on the caster, so a
        /// routine keeps running after its caster or target dies; that is why nearly every loop and
        /// wait is followed by an Alive recheck.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Returns false only for a missing action, context, data or main rig, or for a name
            // not listed below. Every recognised name returns true even when the foe check keeps
            // its routine from starting, so the result says whether the name is handled, not
            // whether anything began.
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            // The target is read once here; each routine that takes t keeps this DataHandler even
            // if the caster's target changes while it runs.
            DataHandler t = c.data.targetData;
            // foe gates every targeted case below except Demon Lord; without a living target those
            // cases start nothing but still return true.
            bool foe = MC_PFx.Alive(t);
            switch (a.Name)
            {
                case NDecay:
                    R.StartCoroutine(Decay(c));
                    return true;
                case NWave:
                    R.StartCoroutine(Wave(c, 1f));
                    return true;
                case NGrab:
                    if (foe) R.StartCoroutine(Grab(c, t));
                    return true;
                case NChain:
                    if (foe) R.StartCoroutine(ChainDecay(c, t));
                    return true;
                case NShield:
                    R.StartCoroutine(Shield(c));
                    return true;
                case NFingers:
                    if (foe) R.StartCoroutine(Fingers(c, t));
                    return true;
                case NDecayCannon:
                    if (foe) R.StartCoroutine(DecayCannon(c, t));
                    return true;
                case NPillars:
                    if (foe) R.StartCoroutine(Pillars(c, t));
                    return true;
                case NCollapse:
                    if (foe) R.StartCoroutine(Collapse(c, t));
                    return true;
                case NSink:
                    if (foe) R.StartCoroutine(Sink(c, t));
                    return true;
                case NDust:
                    if (foe) R.StartCoroutine(Dust(c, t));
                    return true;
                case NFlick:
                    if (foe) R.StartCoroutine(Flick(c, t));
                    return true;
                case NWalk:
                    R.StartCoroutine(Walk(c));
                    return true;
                case NHands:
                    // Starts no coroutine: Passive creates or reuses the component, and WearHand
                    // is called on it.
                    Passive(c.data).WearHand();
                    return true;
                case NRage:
                    R.StartCoroutine(Rage(c));
                    return true;
                case NAirWalk:
                    if (foe) R.StartCoroutine(AirWalk(c, t));
                    return true;
                case NKinetic:
                    if (foe) R.StartCoroutine(Kinetic(c, t));
                    return true;
                case NWhip:
                    if (foe) R.StartCoroutine(Whip(c, t));
                    return true;
                case NDanger:
                    // Sense is only consulted after it has been added to MC_Hooks.Defences, so
                    // Install runs before the flag is set; it adds the hook at most once.
                    Install();
                    Passive(c.data).danger = true;
                    return true;
                case NMerge:
                    if (foe) R.StartCoroutine(Merge(c, t));
                    return true;
                case NHollow:
                    // Only sets a flag on the passive component; no routine is started.
                    Passive(c.data).hollow = true;
                    return true;
                case NDemon:
                    // The only case that passes t without the foe check; Demon itself rechecks the
                    // caster and, before the stolen attacks, the caster's current target.
                    R.StartCoroutine(Demon(c, t));
                    return true;
            }
            return false;
        }
        #endregion

        #region danger sense (MC_Hooks.Defences)
        static void Install()
        {
            // The static flag makes repeated calls harmless: the second and later casts return
            // here without adding Sense again.
            if (installed) return;
            installed = true;
            MC_Hooks.Defences.Add(Sense);
        }

        static bool Sense(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            // Only hits of 80 damage or more are considered; smaller hits and victims without a
            // unit fall through with false and the damage left as it was.
            if (victim == null || victim.unit == null || damage < 80f) return false;
            MC_ShigaPassive p = victim.unit.GetComponent<MC_ShigaPassive>();
            // The cooldown is per unit: dangerReady on that unit's passive holds the earliest
            // Time.time at which another dodge may fire.
            if (p == null || !p.danger || Time.time < p.dangerReady) return false;
            // The cooldown is set before the dodge plays. Example: a qualifying hit at 30 s is
            // dodged, and any further one before 42 s goes through.
            p.dangerReady = Time.time + 12f;
            // Cross(up, forward) points to the unit's right, and a coin flip picks +1.3 or -1.3,
            // so the unit hops about 1.3 m to a random side; a forward that tilts up or down makes
            // the step shorter.
            Vector3 step = Vector3.Cross(Vector3.up, victim.mainRig.transform.forward)
                * (UnityEngine.Random.value < 0.5f ? 1.3f : -1.3f);
            MC_FxPlus.Glow(victim.mainRig.position, new Color(0.8f, 0.8f, 0.85f, 0.6f), 1.2f, 0.15f, false);
            MC_FxPlus.GhostUnit(victim.unit, Vector3.zero, new Color(0.7f, 0.7f, 0.75f, 0.4f), 0.4f);
            // damage is passed by ref but never changed here; returning true is the only signal to
            // the hook that this hit was dodged.
            MC_UnitOps.Teleport(victim, step);
            return true;
        }
        #endregion

        #region shared helpers
        internal static MC_ShigaPassive Passive(DataHandler d)
        {
            // Attaches the component lazily on first use and sets data only at creation, so later
            // calls return the same component without touching its fields.
            MC_ShigaPassive p = d.unit.GetComponent<MC_ShigaPassive>();
            if (p == null)
            {
                p = d.unit.gameObject.AddComponent<MC_ShigaPassive>();
                p.data = d;
            }
            return p;
        }

        internal static float Power(MC_AbilityCtx c)
        {
            // Unlike Passive this never adds the component: a caster with no passive gets a
            // multiplier of 1, so Mark, Front, Dust, Decay Air Cannon and Walk deal their base
            // values.
            MC_ShigaPassive p = c.data != null && c.data.unit != null
                ? c.data.unit.GetComponent<MC_ShigaPassive>() : null;
            return p != null ? p.power : 1f;
        }

        /// <summary>
        /// Drops the vertical part and normalises; a nearly vertical or zero vector (squared length
        /// 0.001 or less) becomes world forward, so Flat((0, 5, 0)) returns (0, 0, 1) rather than
        /// NaN.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }

        static Vector3 Hand(DataHandler d)
        {
            // Falls back to a point half a metre in front of and 0.3 m above the main rig when the
            // unit has no right hand.
            return d.rightHand != null ? d.rightHand.position
                : d.mainRig.position + d.mainRig.transform.forward * 0.5f + Vector3.up * 0.3f;
        }

        /// <summary>
        /// A quarter metre above the main rig; used as the aim point for spears, cracks, lightning
        /// and glows on bodies.
        /// </summary>
        static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.25f; }

        /// <summary>
        /// Ash colours most particle bursts, Crack the dark crack lines, Rot the body tint and
        /// falling slab, RedCrack the Demon Lord and Overhaul Merge accents.
        /// </summary>
        internal static readonly Color Ash = new Color(0.62f, 0.6f, 0.58f, 0.9f);
        internal static readonly Color Crack = new Color(0.08f, 0.07f, 0.07f, 0.95f);
        internal static readonly Color Rot = new Color(0.45f, 0.42f, 0.4f);
        static readonly Color RedCrack = new Color(0.9f, 0.08f, 0.1f);

        //a small module-owned line renderer
        internal static LineRenderer Line(Color a, Color b, float w0, float w1, int points)
        {
            // Each call creates a new GameObject; callers destroy their lines themselves once done
            // with them.
            GameObject go = new GameObject("UCPP_ShigaLine");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // Web and Whip later set their own point positions each frame, and Web also changes
            // positionCount as its cracks grow.
            lr.positionCount = points;
            lr.startWidth = w0;
            lr.endWidth = w1;
            // One material is created lazily and shared by every line from this helper; colours
            // are set per renderer through start and end colour, not on the material.
            if (lineMat == null) lineMat = new Material(Shader.Find("Sprites/Default"));
            lr.sharedMaterial = lineMat;
            lr.startColor = a;
            lr.endColor = b;
            // Every line is also added to MC_UnitOps.world alongside the spires from Spire.
            MC_UnitOps.world.Add(go);
            return lr;
        }
        static Material lineMat;

        //the decay debuff (optionally a chain mark)
        internal static void Mark(MC_AbilityCtx c, DataHandler d, float dps, float seconds, bool chain = false, int gen = 0)
        {
            // Skips dead or unit-less targets and zero or negative dps, so callers can pass scaled
            // amounts without checking them.
            if (!MC_PFx.Alive(d) || d.unit == null || dps <= 0f) return;
            // A unit carries at most one MC_DecayMark: a new mark calls Set on the existing
            // component, and how it merges with an older mark is decided there.
            MC_DecayMark m = d.unit.GetComponent<MC_DecayMark>();
            if (m == null) m = d.unit.gameObject.AddComponent<MC_DecayMark>();
            // The rate is scaled by the caster's Power at the moment of marking; chain and gen are
            // passed through unchanged, gen defaulting to 0.
            m.Set(c, d, dps * Power(c), seconds, chain, gen);
        }

        #endregion

        #region crack web
        //a flat web of cracks spreading outward from a point over the given seconds, fading after
        internal static IEnumerator Web(Vector3 g, float radius, float seconds, Color col, int branches = 10)
        {
            // lines[i] and paths[i] stay index-aligned: each branch keeps its full precomputed
            // path and only the number of points shown grows.
            List<LineRenderer> lines = new List<LineRenderer>();
            List<Vector3[]> paths = new List<Vector3[]>();
            for (int i = 0; i < branches; i++)
            {
                Vector3[] path = new Vector3[9];
                // Branches are spaced evenly round the circle with up to 15 degrees of jitter; 10
                // branches start about 36 degrees apart.
                float ang = i * 360f / branches + UnityEngine.Random.Range(-15f, 15f);
                Vector3 p = g;
                for (int k = 0; k < 9; k++)
                {
                    // Each point is snapped to the ground and lifted 4 cm so the crack lies on the
                    // surface rather than inside it.
                    path[k] = MC_PFx.Ground(p) + Vector3.up * 0.04f;
                    // The heading wanders up to 25 degrees per step, and each step is radius/8
                    // times 0.7 to 1.2, so the eight steps between the nine points end roughly 0.7
                    // to 1.2 radius from the centre.
                    ang += UnityEngine.Random.Range(-25f, 25f);
                    p += Quaternion.Euler(0f, ang, 0f) * Vector3.forward * (radius / 8f) * UnityEngine.Random.Range(0.7f, 1.2f);
                }
                paths.Add(path);
                // Created with only 2 points; the loop below resizes it every frame.
                LineRenderer lr = Line(col, new Color(col.r, col.g, col.b, 0.5f), 0.12f, 0.03f, 2);
                lines.Add(lr);
            }
            // The web grows for seconds and then fades for 2 more before its lines are destroyed.
            float t0 = Time.time, life = seconds + 2f;
            while (Time.time < t0 + life)
            {
                // The 0.05 floor keeps a zero seconds value from dividing by zero, so such a web
                // appears fully grown at once.
                float grow = Mathf.Clamp01((Time.time - t0) / Mathf.Max(0.05f, seconds));
                // fade stays 1 while growing and then falls linearly to 0 over the 2 s tail.
                float fade = 1f - Mathf.Clamp01((Time.time - t0 - seconds) / 2f);
                for (int i = 0; i < lines.Count; i++)
                {
                    LineRenderer lr = lines[i];
                    if (lr == null) continue;
                    Vector3[] path = paths[i];
                    // With 9 points: grow 0 shows 2 points, grow 0.5 shows ceil(4)+1 = 5, grow 1
                    // shows all 9; the floor of 2 keeps the renderer drawing a segment.
                    int shown = Mathf.Max(2, Mathf.CeilToInt(grow * (path.Length - 1)) + 1);
                    lr.positionCount = shown;
                    for (int k = 0; k < shown; k++) lr.SetPosition(k, path[k]);
                    lr.startColor = new Color(col.r, col.g, col.b, col.a * fade);
                    lr.endColor = new Color(col.r, col.g, col.b, 0.5f * fade);
                }
                yield return null;
            }
            // Only the lines are destroyed here; the paths list needs no cleanup.
            foreach (LineRenderer lr in lines) if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
        }

        //ground decay burst: growing rings of crumble splay outward from a point, hitting
        //and marking whoever is caught in it; shared by the decay abilities
        static IEnumerator Front(MC_AbilityCtx c, Vector3 g, float radius, float seconds,
            float dps, bool dustWall)
        {
            // The web runs as its own coroutine with its branch count tied to the radius: radius
            // 30 gives round(30) clamped to 24 branches, radius 3 gives the minimum of 8.
            R.StartCoroutine(Web(g, radius, seconds, Crack, Mathf.Clamp(Mathf.RoundToInt(radius), 8, 24)));
            // Each foe is marked and hurt at most once per Front, however many later rings still
            // contain it.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float t0 = Time.time, nextRing = 0f;
            while (Time.time < t0 + seconds)
            {
                float k = (Time.time - t0) / seconds;
                // reach grows linearly from 0.5 m to radius over seconds; radius 30 over 4 s is
                // about 15 m after 2 s.
                float reach = Mathf.Lerp(0.5f, radius, k);     //the ring front, not a static disc
                if (Time.time > nextRing)
                {
                    // Effects and hits fire on ring ticks 0.12 s apart, not every frame; the first
                    // tick fires at once because nextRing starts at 0.
                    nextRing = Time.time + 0.12f;
                    // The ring gets about 1.2 bursts per metre of reach, kept between 6 and 36:
                    // reach 10 gives 12 bursts, reach 30 gives 36.
                    int seg = Mathf.Clamp(Mathf.RoundToInt(reach * 1.2f), 6, 36);
                    for (int i = 0; i < seg; i++)
                    {
                        // Adding k*40 degrees rotates the ring pattern by up to 40 degrees over
                        // the spread, so later rings do not reuse the same spots.
                        float ang = i * 360f / seg + k * 40f;
                        Vector3 p = g + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * reach;
                        // dustWall, set by Wave, gives taller and denser bursts: 4 particles at
                        // 2.5 instead of 2 at 1.2.
                        MC_Vfx.Burst(MC_PFx.Ground(p) + Vector3.up * 0.1f, Ash,
                            dustWall ? 4 : 2, dustWall ? 2.5f : 1.2f, dustWall ? 0.7f : 0.4f, 1f, -0.3f, 0.3f);
                    }
                    // The crack decal is placed again on every tick at the current ring diameter
                    // and lives for seconds + 4.
                    MC_Decals.Place(g, "crack", new Color(0.18f, 0.16f, 0.15f, 0.85f), reach * 2f, seconds + 4f, false, -1f);
                    // The ground keeps decaying at 40% of dps times Power for 4 s over the current
                    // reach, on every tick; foes entering later are damaged by that rather than by
                    // the ring.
                    MC_GroundDecay.Add(c, g, reach, dps * 0.4f * Power(c), 4f);
                    MC_MapScar.Decay(g, reach);
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, g, reach))
                    {
                        // HashSet.Add returns false for a foe already hit, which skips it.
                        if (!hit.Add(d)) continue;
                        // Mark applies Power itself; the direct hit on the next line is half of
                        // dps with no Power scaling and no knockback.
                        Mark(c, d, dps, 4f);
                        MC_AnimeKit.Hurt(c, d, dps * 0.5f, Vector3.zero, 0f);
                    }
                }
                yield return null;
            }
        }
        #endregion

        #region Overhaul (merge) transfer
        static void Stolen(MC_AbilityCtx c, string name)
        {
            // Runs the first catalog action whose name matches, through MC_AFO8 with the context
            // switched to that action by With; with no match nothing happens.
            foreach (AbAction a in MC_AbilityCatalog.Actions)
                if (a != null && a.Name == name) { MC_AFO8.Run(c.With(a), a); return; }
        }
        #endregion

        #region impact verbs
        static void Smack(Vector3 at, float big)
        {
            // Everything scales with big. At big = 1: hit stop 0.08 s, shake 0.1 for 0.24 s, glow
            // size 1.8, 30 ash particles with spread 0.5 and 16 streaks.
            MC_Vfx.HitStop(0.03f + 0.05f * big);
            MC_CamShake.Shake(0.1f * big, 0.12f + 0.12f * big);
            MC_FxPlus.Glow(at, new Color(0.85f, 0.82f, 0.8f, 0.8f), 0.8f + big, 0.15f, true);
            AshPuff(at, Mathf.RoundToInt(10f + 20f * big), 0.2f + 0.3f * big);
            MC_FxPlus.Streaks(at, new Color(0.35f, 0.32f, 0.3f), Mathf.RoundToInt(6f + 10f * big), 6f, 0.35f, 0.06f, 0.5f);
        }

        static void AshPuff(Vector3 at, int n, float spread)
        {
            // Only puffs of 8 or more particles also get the MC_SigFx ash effect, sized spread*1.5
            // but at least 0.6.
            if (n >= 8) MC_SigFx.Ash(at, Mathf.Max(0.6f, spread * 1.5f));
            MC_Vfx.Burst(at, Ash, n, 1.4f, 0.35f, 1.1f, -0.25f, spread);
            // The darker second burst has a third as many particles, rounded down but never fewer
            // than 1.
            MC_Vfx.Burst(at, new Color(0.3f, 0.28f, 0.27f, 0.8f), Mathf.Max(1, n / 3), 0.6f, 0.5f, 1.3f, -0.15f, spread);
        }

        //the hand glows and draws in dark streaks while charging
        static IEnumerator Charge(DataHandler d, float seconds, Color glow)
        {
            float t0 = Time.time;
            // Ticks every 0.04 s and stops early if the charger dies; the glow grows from 0.5 to
            // 1.1 over the charge.
            while (Time.time < t0 + seconds && MC_PFx.Alive(d))
            {
                Vector3 h = Hand(d);
                MC_FxPlus.Glow(h, glow, 0.5f + (Time.time - t0) / seconds * 0.6f, 0.1f, false);
                // Each tick draws one short dark streak from a random point 1.1 m out, seventy
                // percent of the way toward the hand, so the streaks read as being pulled in.
                Vector3 edge = h + UnityEngine.Random.onUnitSphere * 1.1f;
                MC_FxPlus.Beam(new[] { edge, Vector3.Lerp(edge, h, 0.7f) },
                    new Color(0.2f, 0.18f, 0.18f, 0.6f), 0.025f, 0.12f, 0.7f);
                yield return new WaitForSeconds(0.04f);
            }
        }

        static void Rot2(DataHandler d, float seconds)
        {
            // Starts a Rot tint on the unit's body for seconds; null data or a missing unit is
            // ignored.
            if (d != null && d.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(d.unit, Rot, seconds, 0.45f, 0f, 0f));
        }
        #endregion

        #region Demon mode
        static IEnumerator Demon(MC_AbilityCtx c, DataHandler t)
        {
            // The sequence is banner, bass and rage pose, a 1 s root, then a 6 s red tint.
            MC_Banner.Show("I'LL DESTROY EVERYTHING", RedCrack);
            MC_Feel.PlayBass(c.Pos);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Rage, 0.5f, 1f, 0.8f);
            MC_AnimeKit.Root(c, 1f);
            if (c.data.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, RedCrack, 6f, 0.25f, 4f, 0.3f));
            float t0 = Time.time;
            // An aura of red sparks at the chest every 0.06 s for 0.8 s, cut short if the caster
            // dies.
            while (Time.time < t0 + 0.8f && MC_PFx.Alive(c.data))
            {
                Vector3 edge = Chest(c.data) + UnityEngine.Random.insideUnitSphere * 0.35f;
                MC_Vfx.Lightning(edge, edge + UnityEngine.Random.onUnitSphere * 0.4f, RedCrack, 0.04f, 0.3f, 4, 0.15f);
                MC_FxPlus.Glow(Chest(c.data), new Color(1f, 0.1f, 0.12f, 0.35f), 1.6f, 0.12f, false);
                MC_CamShake.Shake(0.05f, 0.1f);
                yield return new WaitForSeconds(0.06f);
            }
            // A caster that died during the aura ends here with no wave and no stolen attacks.
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 5f, RedCrack, 0.4f);
            // Wave runs as a separate coroutine with scale 1.3, so this routine continues while it
            // plays; with the entry's 40 m reach the wave covers clamp(40, 6, 60) * 1.3 = 52 m.
            R.StartCoroutine(Wave(c, 1.3f));   //the giant decay wave fires alongside
            // The 1.1 s wait puts the stolen attacks after Wave's own 0.58 s windup.
            yield return new WaitForSeconds(1.1f);
            // Checks the caster's current target, not the t captured by Run, so a retarget before
            // this point aims the stolen attacks at the new one.
            if (MC_PFx.Alive(c.data) && MC_PFx.Alive(c.data.targetData))
            {
                // These three are looked up by name in MC_AbilityCatalog and fired 0.2 s apart;
                // any name missing from the catalog is skipped.
                Stolen(c, "Air Cannon");
                yield return new WaitForSeconds(0.2f);
                Stolen(c, "Spearhead Fingers");
                yield return new WaitForSeconds(0.2f);
                Stolen(c, "Black Lightning Chain");
            }
        }
        #endregion

        /// <summary>
        /// Each entry pairs a name constant with its aim kind, description and labelled default
        /// values; a null label goes with a 0 value. Run dispatches on the same names, so an entry
        /// only works while its name matches a case in Run.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            MC_AnimeKit.A(NWave,   HA, AbAim.Field, "Jaku City: five fingers on the ground and decay floods outward across the arena; everything the front reaches crumbles.", "Damage per second", 40f, "Reach (m)", 30f, "Spreads for (s)", 4f, null, 0),
            MC_AnimeKit.A(NGrab,   HA, AbAim.Point, "Grabs with all five fingers: the target turns to ash from the hand outward and the decay jumps to anyone touching it.", "Damage per second", 70f, "Reach (m)", 3f, "Decays for (s)", 4f, null, 0),
            MC_AnimeKit.A(NChain, HA, AbAim.Point, "Marks the target with decay that passes to the nearest enemy when it dies, again and again.", "Damage per second", 35f, "Jump range (m)", 5f, "Lasts (s)", 6f, null, 0),
            MC_AnimeKit.A(NShield, HA, AbAim.Field, "Swipes the air: shots that come near him crumble to dust.", null, 0f, "Radius (m)", 3.5f, "Lasts (s)", 3f, null, 0),
            MC_AnimeKit.A(NFingers, HA, AbAim.Point, "Long bone-white finger spears shoot out and skewer the target and those near it.", "Damage", 90f, "Reach (m)", 16f, null, 0f, "Spears", 5),
            MC_AnimeKit.A(NDecayCannon, HA, AbAim.Point, "An Air Cannon that carries the decay: everything in the blast starts crumbling.", "Damage", 110f, "Length (m)", 14f, "Decays for (s)", 3f, null, 0),
            MC_AnimeKit.A(NPillars, HA, AbAim.Point, "Slaps the ground: jagged ash spires crumble upward under the enemies, launching them, then collapse.", "Damage", 90f, "Radius (m)", 7f, null, 0f, "Spires", 5),
            MC_AnimeKit.A(NCollapse, HA, AbAim.Point, "Decays a prop near the target so it falls on the enemies around it, with a rain of rubble.", "Damage", 130f, "Reach for props (m)", 10f, null, 0f, null, 0),
            MC_AnimeKit.A(NSink,   HA, AbAim.Point, "The floor under a group decays away: they drop into a pit of ash and are stuck for a moment.", "Damage", 60f, "Radius (m)", 4f, "Stuck for (s)", 1.5f, null, 0),
            MC_AnimeKit.A(NDust,   HA, AbAim.Point, "A cloud of grey dust around the target: enemies inside move slower and attack slower.", null, 0f, "Radius (m)", 5f, "Lasts (s)", 6f, null, 0),
            MC_AnimeKit.A(NFlick,  HA, AbAim.Point, "Flicks a spark of decay that cracks the ground wherever it lands.", "Damage per second", 30f, "Spread (m)", 3f, "Lasts (s)", 4f, null, 0),
            MC_AnimeKit.A(NWalk,   HA, AbAim.Field, "Walks forward slowly while everything around his feet keeps crumbling.", "Damage per second", 25f, "Aura (m)", 2.5f, "Lasts (s)", 6f, null, 0),
            MC_AnimeKit.A(NHands,  HA, AbAim.Field, "Wears the hand on his face; at low health he tears it off and his decay grows stronger.", null, 0f, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NRage,   HA, AbAim.Field, "Scratches his neck in fury: attacks faster but takes more damage.", null, 0f, null, 0f, "Lasts (s)", 8f, null, 0),
            MC_AnimeKit.A(NAirWalk, HA, AbAim.Point, "Steps on the air: a few hops through the sky toward the target.", null, 0f, "Hop length (m)", 4f, null, 0f, "Hops", 3),
            MC_AnimeKit.A(NKinetic, HA, AbAim.Point, "Charges his body with kinetic energy and bursts through a line of enemies.", "Damage", 140f, "Dash (m)", 12f, null, 0f, null, 0),
            MC_AnimeKit.A(NWhip, HA, AbAim.Point, "Black tendrils whip out and drag one enemy in.", "Damage", 60f, "Reach (m)", 14f, null, 0f, null, 0),
            MC_AnimeKit.A(NDanger, HA, AbAim.Field, "Senses danger: the first big hit every 12 seconds misses him (a flicker to the side).", null, 0f, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NMerge, HA, AbAim.Point, "Decay plus Overhaul: the ground breaks down and re-forms into spikes under the enemies.", "Damage", 100f, "Radius (m)", 6f, null, 0f, "Spikes", 8),
            MC_AnimeKit.A(NHollow, HA, AbAim.Field, "Once he is down to half health his body cracks and he shrugs off stuns and slows.", null, 0f, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NDemon, HA, AbAim.Point, "The demon lord: red cracks spread through his skin, a giant wave of decay rolls out and three stolen quirks fire at once.", "Damage per second", 60f, "Reach (m)", 40f, "Spreads for (s)", 4f, null, 0),
        };

        #region abilities: new ground (reuses only)
        //a downed prop turns to dust and falls on whoever is under it
        static IEnumerator Collapse(MC_AbilityCtx c, DataHandler t)
        {
            // The pose and a 0.2 s wait come first, and the target is rechecked afterwards,
            // because it may have died during the windup.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.2f, 1f, 0.5f, NCollapse);
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(t)) yield break;
            // g is the target's rig position and ground is the ground below it; the drop starts
            // from g and the damage lands at ground.
            Vector3 g = t.mainRig.position, ground = MC_PFx.Ground(g);
            MC_Decals.Place(ground, "crack", new Color(0.05f, 0.05f, 0.05f, 0.7f), 3.5f, 2f, false, -1f);
            Bounds box = default(Bounds);
            // Looks for a loose prop within c.radius of the target, at least 3 m; box receives its
            // bounds.
            Rigidbody prop = MC_Impact.TakeProp(g, Mathf.Max(3f, c.radius), ref box);
            GameObject dust = null;
            if (prop != null)
            {
                AshPuff(box.center, 30, box.extents.magnitude * 0.5f);
                R.StartCoroutine(Web(MC_PFx.Ground(box.center), box.extents.magnitude + 1f, 0.3f, Crack, 8));
                // The found prop is lifted 5 m plus its half-height above the target and thrown
                // down at 8 m/s with a random spin; it falls under physics from there.
                prop.transform.position = g + Vector3.up * (5f + box.extents.y);
                prop.velocity = Vector3.down * 8f;
                prop.AddTorque(UnityEngine.Random.onUnitSphere * 10f, ForceMode.VelocityChange);
            }
            else
            {
                // With no prop nearby, a flat Rot-coloured slab made by Spire stands in as the
                // falling mass, starting 7 m above the target.
                dust = Spire(g + Vector3.up * 7f, 1.2f, 2.6f, Rot, 15f);
                dust.transform.localScale = new Vector3(2.6f, 0.7f, 2.2f);
            }
            float t0 = Time.time;
            int plops = 0;
            // Both the slab fall and the rubble last exactly 0.42 s, the time at which the damage
            // below lands.
            while (Time.time < t0 + 0.42f)
            {
                if (dust != null)
                {
                    float k = (Time.time - t0) / 0.42f;
                    // k*k eases in, so the slab falls slowly at first and fastest at the end, like
                    // a drop: at half time it has covered a quarter of the way.
                    dust.transform.position = Vector3.Lerp(g + Vector3.up * 7f, ground + Vector3.up * 0.4f, k * k);
                    dust.transform.Rotate(Vector3.right, 90f * Time.deltaTime);
                    if (UnityEngine.Random.value < 0.5f) AshPuff(dust.transform.position, 3, 0.8f);
                }
                // Six rubble bursts are spread over the fall, one per 0.06 s from 0 to 0.30 s,
                // each about 2 m around a point 5 m above the target.
                if (plops < 6 && Time.time > t0 + plops * 0.06f)
                {
                    MC_Rocks.Burst(g + Vector3.up * 5f + MC_ShigaExt.Flat(UnityEngine.Random.insideUnitSphere) * 2f, 4, 2f, 0.2f);
                    plops++;
                }
                yield return null;
            }
            // Damage depends only on time, not on where a real prop landed: foes within 3 m of the
            // impact point are hit for c.amount, pushed outward at 6 and stunned 0.6 s.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, ground, 3f))
            {
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - ground) * 6f, 2f);
                MC_HeroKits.Stun(f, 0.6f);
            }
            Smack(ground + Vector3.up * 0.3f, 1f);
            MC_FxPlus.Shockwave(ground, 0.3f, 4f, new Color(0.35f, 0.33f, 0.3f), 0.4f);
            MC_Rocks.Burst(ground + Vector3.up * 0.3f, 10, 6f, 0.2f);
            AshPuff(ground + Vector3.up * 0.2f, 40, 1.8f);
            // A height of 0 makes the rise a no-op, so the slab stays where it landed for 0.5 s
            // and then thins and crumbles away.
            if (dust != null) R.StartCoroutine(RiseAndCrumble(dust, 0f, 0.5f, 0.01f));
        }

        //the floor under the target cracks to nothing and she drops in
        static IEnumerator Sink(MC_AbilityCtx c, DataHandler t)
        {
            // The caster slams, and after 0.28 s the target is rechecked before the floor gives
            // way.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.28f, 1f, 0.5f, NSink);
            yield return new WaitForSeconds(0.28f);
            if (!MC_PFx.Alive(t)) yield break;
            Smack(MC_PFx.Ground(Hand(c.data)) + Vector3.up * 0.1f, 0.4f);
            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            // The pit radius is kept between 1.5 and 8 m, and the crack web spreads to 1.4 times
            // that.
            float r = Mathf.Clamp(c.radius, 1.5f, 8f);
            R.StartCoroutine(Web(g, r * 1.4f, 0.25f, Crack, 12));
            MC_Crush2.Rip(g, r);
            MC_Decals.Place(g, "crack", new Color(0.04f, 0.03f, 0.03f, 0.95f), r * 2.4f, 8f, false, -1f);
            // 16 puffs 22.5 degrees apart form a full ring at 0.8 of the pit radius.
            for (int i = 0; i < 16; i++) AshPuff(g + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * r * 0.8f, 6, 0.4f);
            MC_FxPlus.Shockwave(g, r, 0.3f, new Color(0.2f, 0.18f, 0.17f), 0.4f);
            // stuck is at least 0.3 s and sets the stun, the length of the hold-down loop, and,
            // with 1 s added, the decay mark and tint.
            float stuck = Mathf.Max(0.3f, c.duration);
            // caught is taken once at impact; foes that walk in later are neither stunned nor held
            // down.
            List<DataHandler> caught = MC_AnimeKit.Foes(c, g, r);
            foreach (DataHandler f in caught)
            {
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.down * 6f, 0f);
                MC_HeroKits.Stun(f, stuck);
                // The pit adds a light decay mark at 20% of the impact damage.
                Mark(c, f, c.amount * 0.2f, stuck + 1f);
                Rot2(f, stuck + 1f);
            }
            MC_Vfx.HitStop(0.05f);
            MC_CamShake.Shake(0.3f, 0.35f);
            float t0 = Time.time;
            while (Time.time < t0 + stuck)
            {
                // Every 0.1 s any caught unit rising faster than 0.5 m/s is pushed down at 2,
                // which keeps launched units in the pit while stuck lasts.
                foreach (DataHandler f in caught) if (MC_PFx.Alive(f) && f.mainRig.velocity.y > 0.5f) MC_UnitOps.Impulse(f, Vector3.down * 2f);
                if (UnityEngine.Random.value < 0.5f) AshPuff(g + MC_ShigaExt.Flat(UnityEngine.Random.insideUnitSphere) * r, 3, 0.3f);
                yield return new WaitForSeconds(0.1f);
            }
            AshPuff(g + Vector3.up * 0.3f, 30, r * 0.6f);
        }

        //a slow cloud of grey dust around the target that slows the enemies inside
        static IEnumerator Dust(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Notice, 0.2f, 1f, 0.4f, NDust);
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(t)) yield break;
            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            // The cloud's radius is at least 1.5 m and its lifetime at least 1 s.
            float r = Mathf.Max(1.5f, c.radius);
            Vector3 a = Hand(c.data);
            // Six bursts step evenly from the hand to a metre above the target (i/5 runs 0 to 1),
            // drawing the dust across.
            for (int i = 0; i < 6; i++) MC_Vfx.Burst(Vector3.Lerp(a, g + Vector3.up, i / 5f),
                new Color(0.6f, 0.58f, 0.55f, 0.6f), 6, 1.5f, 0.7f, 1.2f, -0.05f, 0.4f);
            MC_FxPlus.Shockwave(g, 0.5f, r, new Color(0.55f, 0.53f, 0.5f), 0.5f);
            // The cloud stays at the ground point chosen at cast time even if the target walks
            // out.
            float until = Time.time + Mathf.Max(1f, c.duration);
            while (Time.time < until)
            {
                for (int i = 0; i < 6; i++) MC_Vfx.Burst(g + MC_ShigaExt.Flat(UnityEngine.Random.insideUnitSphere) * r
                    + Vector3.up * UnityEngine.Random.Range(0.3f, 2.2f), new Color(0.6f, 0.58f, 0.55f, 0.55f),
                    3, 0.6f, 1f, 1.5f, -0.05f, 0.6f);
                foreach (DataHandler f in MC_AnimeKit.Foes(c, g, r))
                {
                    // Refreshed every 0.25 s with 0.6 in the slot where Rage and Walk pass their
                    // duration, so the slow holds while a foe stays inside and lapses shortly
                    // after it leaves.
                    MC_TimedBuff.For(f)?.Set("shiga_dust", 0.6f, -0.35f, 0f, 0.6f);
                    // A small tick of 2 times Power every 0.25 s, 8 per second at Power 1.
                    MC_AnimeKit.Hurt(c, f, 2f * Power(c), Vector3.zero, 0f);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        //a spark of decay skims to the target's feet and cracks the ground there
        static IEnumerator Flick(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.15f, 1f, 0.3f, NFlick);
            MC_FxPlus.Glow(Hand(c.data), new Color(0.8f, 0.78f, 0.75f, 0.7f), 0.5f, 0.15f, false);
            yield return new WaitForSeconds(0.15f);
            // Both ends are fixed when the spark leaves; the spark lands where the target's feet
            // were, not where the target moves.
            Vector3 from = Hand(c.data), to = MC_PFx.Ground(t.mainRig.position);
            float t0 = Time.time;
            Vector3 last = from;
            while (Time.time < t0 + 0.4f)
            {
                float k = (Time.time - t0) / 0.4f;
                // A sine arc adds a hop that peaks 1.5 m up halfway through the 0.4 s flight.
                Vector3 p = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.5f;
                MC_FxPlus.Glow(p, new Color(0.8f, 0.78f, 0.75f, 0.9f), 0.4f, 0.12f, true);
                // Each frame draws a beam from the previous position, so the trail follows the
                // curve.
                MC_FxPlus.Beam(new[] { last, p }, new Color(0.3f, 0.28f, 0.27f, 0.7f), 0.05f, 0.25f, 0.7f);
                MC_Vfx.Burst(p, Ash, 2, 0.3f, 0.2f, 0.5f, 0f, 0.05f);
                last = p;
                yield return null;
            }
            Smack(to + Vector3.up * 0.1f, 0.5f);
            MC_FxPlus.Shockwave(to, 0.2f, Mathf.Max(1f, c.radius), new Color(0.3f, 0.28f, 0.27f), 0.3f);
            // Yielding Front runs the decay ring inside this coroutine: 0.8 s of spread at
            // c.amount dps over c.radius, at least 1 m, without the dust wall.
            yield return Front(c, to, Mathf.Max(1f, c.radius), 0.8f, c.amount, false);
        }

        //scratching in fury: a timed buff, a red tint and red sparks at his neck
        static IEnumerator Rage(MC_AbilityCtx c)
        {
            // The duration is at least 1 s and drives the buff, the tint and the spark loop
            // together.
            float secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Rage, 0.1f, 1f, 1f, NRage);
            // Starts the timed rage buff on the caster; the null-conditional skips it when For
            // returns null.
            MC_TimedBuff.For(c.data)?.Set("shiga_rage", 1.1f, 0.4f, -0.2f, secs);
            MC_FloatText.Show(c.data.mainRig.transform, "*scratch scratch*", new Color(0.85f, 0.2f, 0.2f));
            if (c.data.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(0.7f, 0.1f, 0.1f), secs, 0.2f, 3f, 0.15f));
            float t0 = Time.time;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                // The neck point is 15 cm below the head, or half a metre above the main rig when
                // there is no head.
                Vector3 neck = c.data.head != null ? c.data.head.position - Vector3.up * 0.15f : c.data.mainRig.position + Vector3.up * 0.5f;
                MC_Vfx.Burst(neck, new Color(0.7f, 0.05f, 0.08f, 0.9f), 3, 1.2f, 0.06f, 0.4f, 0.6f, 0.05f);
                // Each 0.25 s tick has a 30% chance of a small red arc as well as the blood-red
                // burst.
                if (UnityEngine.Random.value < 0.3f) MC_Vfx.Lightning(neck, neck + UnityEngine.Random.onUnitSphere * 0.2f, new Color(0.6f, 0.05f, 0.05f), 0.02f, 0.2f, 3, 0.05f);
                yield return new WaitForSeconds(0.25f);
            }
        }
        #endregion

        #region ability behaviors
        static IEnumerator Decay(MC_AbilityCtx c)
        {
            // The plain Decay cast uses the Wave pose label but a shorter windup and a 0.6 s root.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.3f, 1f, 0.6f, NWave);
            MC_AnimeKit.Root(c, 0.6f);
            // The 0.3 s charge runs alongside, and the wait of 0.32 s lets it finish before the
            // hand hits the ground.
            R.StartCoroutine(Charge(c.data, 0.3f, new Color(0.8f, 0.78f, 0.75f, 0.5f)));
            yield return new WaitForSeconds(0.32f);
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 g = MC_PFx.Ground(Hand(c.data));
            Smack(g + Vector3.up * 0.1f, 0.5f);
            MC_FxPlus.Shockwave(g, 0.2f, 2f, new Color(0.3f, 0.28f, 0.27f), 0.3f);
            // Radius is clamped to 2 to 20 m, spread time to 0.6 to 4 s and dps to at least 5, so
            // a zero amount still decays.
            yield return Front(c, g, Mathf.Clamp(c.radius, 2f, 20f), Mathf.Clamp(c.duration, 0.6f, 4f), Mathf.Max(5f, c.amount), false);
        }

        static IEnumerator Wave(MC_AbilityCtx c, float scale)
        {
            // scale is 1 from Run and 1.3 from Demon; it multiplies the impact, shake,
            // field-of-view punch, shockwave and wave radius.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.55f, 1f, 1.4f, NWave);
            MC_AnimeKit.Root(c, 1.8f);
            MC_FloatText.Show(c.data.mainRig.transform, "DECAY", Rot);
            R.StartCoroutine(Charge(c.data, 0.55f, new Color(0.85f, 0.82f, 0.8f, 0.6f)));
            yield return new WaitForSeconds(0.58f);
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 g = MC_PFx.Ground(Hand(c.data));
            Smack(g + Vector3.up * 0.1f, 1.2f * scale);
            MC_CamShake.Shake(0.35f * scale, 1.4f);
            MC_CamShake.FovPunch(-6f * scale, 0.4f);
            MC_Waves.Ring(g, 4f, 0.5f, 0.8f);
            MC_FxPlus.Shockwave(g, 0.3f, 6f * scale, new Color(0.25f, 0.23f, 0.22f), 0.5f);
            MC_Crush2.Rip(g, 1.5f);
            // The radius is kept between 6 and 60 m before scaling: an entry reach of 30 gives 30
            // m at scale 1, and 60 at scale 1.3 gives 78.
            float r = Mathf.Clamp(c.radius, 6f, 60f) * scale;
            // Prop toppling runs in parallel over the same stretch of time, at least 1 s.
            R.StartCoroutine(Topple(g, r, Mathf.Max(1f, c.duration)));
            // The spread time is kept between 1 and 8 s and the dps at least 5; dustWall true
            // gives the taller crumbling front.
            yield return Front(c, g, r, Mathf.Clamp(c.duration, 1f, 8f), Mathf.Max(5f, c.amount), true);
        }

        static IEnumerator Grab(MC_AbilityCtx c, DataHandler t)
        {
            // The grab reaches at least 1.5 m; targets up to 4 m beyond that are closed in on, and
            // targets farther away end the routine with nothing shown.
            float reach = Mathf.Max(1.5f, c.radius);
            float d = (t.mainRig.position - c.Pos).magnitude;
            if (d > reach + 4f) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Grab, 0.18f, 1f, 1.2f, NGrab);
            if (d > reach)   //the "teleports" are quick dashes toward the grab
            {
                // The gap beyond reach plus 0.6 m is split over six frames: reach 3 and distance 6
                // moves 0.6 m per frame, 3.6 m in all, which ends 2.4 m from a target that stood
                // still.
                Vector3 step = Flat(t.mainRig.position - c.Pos) * ((d - reach + 0.6f) / 6f);
                for (int i = 0; i < 6 && MC_PFx.Alive(c.data); i++)
                {
                    MC_UnitOps.Move(c.data, step);
                    if (i % 2 == 0) AshPuff(c.Feet + Vector3.up * 0.1f, 3, 0.2f);
                    yield return null;
                }
            }
            yield return new WaitForSeconds(0.12f);
            // After a 0.12 s pause the target must still live and be within reach + 1.2 m,
            // otherwise an ash puff shows the missed grab and the routine ends.
            if (!MC_PFx.Alive(t) || (t.mainRig.position - c.Pos).magnitude > reach + 1.2f)
            { AshPuff(Hand(c.data) + c.data.mainRig.transform.forward * 0.5f, 10, 0.3f); yield break; }
            float secs = Mathf.Max(1f, c.duration);
            // The stun is capped at 1.5 s even when the decay lasts longer.
            MC_HeroKits.Stun(t, Mathf.Min(1.5f, secs));          //held, not launched: the grab reads
            Vector3 chest = Chest(t);
            Smack(chest, 0.8f);
            MC_Vfx.Lightning(Hand(c.data), chest, Crack, 0.06f, 0.3f, 5, 0.1f);
            // Eight crack lines grow across the target's body, each in its own coroutine for 1.4
            // s.
            for (int i = 0; i < 8; i++) R.StartCoroutine(BodyCrack(t, UnityEngine.Random.onUnitSphere * 0.7f));
            Rot2(t, secs);
            Mark(c, t, c.amount, secs);
            R.StartCoroutine(AshStream(t, secs));
            // Foes within 1.6 m of the target catch the spread: 60% of the decay rate for 70% of
            // the time, drawn with a crack arc from chest to chest.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, t.mainRig.position, 1.6f))
            {
                if (f == t) continue;
                Mark(c, f, c.amount * 0.6f, secs * 0.7f);
                Rot2(f, secs * 0.7f);
                MC_Vfx.Lightning(chest, Chest(f), Crack, 0.05f, 0.4f, 6, 0.3f);
            }
        }

        //the decay stream runs while the grabbed one lives, then it scatters
        static IEnumerator AshStream(DataHandler d, float seconds)
        {
            // Every 0.1 s ash trickles off the held unit for seconds; if it dies first, a large
            // final burst marks the crumble and the stream stops.
            float t0 = Time.time;
            while (Time.time < t0 + seconds)
            {
                if (!MC_PFx.Alive(d))
                {
                    // Death is judged by the Alive check, but the burst still needs the rig to
                    // exist to find its position.
                    if (d != null && d.mainRig != null)
                    {
                        Vector3 at = d.mainRig.position;
                        AshPuff(at, 45, 0.6f);
                        MC_Vfx.Burst(at, Ash, 25, 2.5f, 0.5f, 1.6f, -0.1f, 0.5f);
                    }
                    yield break;
                }
                MC_Vfx.Burst(d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.4f,
                    Ash, 3, 0.9f, 0.18f, 1f, -0.2f, 0.15f);
                yield return new WaitForSeconds(0.1f);
            }
        }

        //a crack of decay into the target; the chain mark holds it after
        static IEnumerator ChainDecay(MC_AbilityCtx c, DataHandler t)
        {
            // After a 0.2 s point and glow the target is rechecked, then struck with two lightning
            // arcs, four body cracks and the tint.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.2f, 1f, 0.4f, NChain);
            MC_FxPlus.Glow(Hand(c.data), new Color(0.8f, 0.78f, 0.75f, 0.6f), 0.6f, 0.2f, false);
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(t)) yield break;
            Vector3 chest = Chest(t);
            MC_Vfx.Lightning(Hand(c.data), chest, Crack, 0.07f, 0.4f, 9, 0.35f);
            MC_Vfx.Lightning(Hand(c.data), chest, new Color(0.75f, 0.72f, 0.7f, 0.7f), 0.03f, 0.3f, 9, 0.25f);
            Smack(chest, 0.4f);
            for (int i = 0; i < 4; i++) R.StartCoroutine(BodyCrack(t, UnityEngine.Random.onUnitSphere * 0.6f));
            Rot2(t, Mathf.Max(1f, c.duration));
            // The only Mark call here that sets chain to true; the decay mark component carries
            // the chain from there, with gen left at 0.
            Mark(c, t, c.amount, Mathf.Max(1f, c.duration), true);
        }

        //an arc of ash in front of him; enemy shots that come near crumble to dust
        static IEnumerator Shield(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Guard, 0.1f, 1f, 0.3f, NShield);
            yield return new WaitForSeconds(0.1f);
            // The shield radius is at least 1.5 m and it lasts at least 0.5 s.
            float r = Mathf.Max(1.5f, c.radius);
            float until = Time.time + Mathf.Max(0.5f, c.duration);
            // The facing is captured once, so the drawn arc stays where it was cast while the
            // catch radius follows the caster.
            Vector3 face = c.data.mainRig.transform.forward;
            Vector3[] arc = new Vector3[9];
            for (int i = 0; i < arc.Length; i++)
            {
                // Nine points spread from -70 to +70 degrees (steps of 17.5) around the chest, at
                // the radius but no farther than 1.6 m.
                arc[i] = Chest(c.data) + Quaternion.Euler(0f, -70f + i * 140f / (arc.Length - 1), 0f) * Flat(face) * Mathf.Min(r, 1.6f);
                AshPuff(arc[i], 4, 0.15f);
            }
            MC_FxPlus.Beam(arc, new Color(0.7f, 0.68f, 0.66f, 0.7f), 0.18f, 0.3f, 0.7f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, r, new Color(0.4f, 0.38f, 0.36f), 0.3f);
            float nextRing = 0f;
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                if (Time.time > nextRing)   //a slow drift of ash rings
                {
                    nextRing = Time.time + 0.5f;
                    // Every 0.5 s ten puffs sit 36 degrees apart on the radius, and the ring turns
                    // 60 degrees per second, so it drifts.
                    for (int i = 0; i < 10; i++) MC_Vfx.Burst(c.Pos + Quaternion.Euler(0f, i * 36f + Time.time * 60f, 0f) * Vector3.forward * r
                        + Vector3.up * UnityEngine.Random.Range(-0.3f, 1f), new Color(0.62f, 0.6f, 0.58f, 0.4f), 1, 0.3f, 0.3f, 0.6f, -0.1f, 0.1f);
                }
                // Every frame, enemy projectiles within r of the caster are removed with a puff
                // and a flash; the caster's own object is passed so its own shots are left alone.
                foreach (ProjectileHit h in MC_PQ2.EnemyShots(c.Pos, r, c.data.unit.gameObject))
                {
                    if (h == null) continue;
                    Vector3 at = h.transform.position;
                    AshPuff(at, 14, 0.2f);
                    MC_FxPlus.Glow(at, new Color(0.8f, 0.78f, 0.75f, 0.7f), 0.6f, 0.12f, true);
                    UnityEngine.Object.Destroy(h.gameObject);
                }
                yield return null;
            }
        }

        //Fingertip Spears: long bone-white fingers flick out and skewer the target and the
        //enemies around it
        static IEnumerator Fingers(MC_AbilityCtx c, DataHandler t)
        {
            // The target must be within the spear reach, at least 4 m, or nothing happens.
            float reach = Mathf.Max(4f, c.radius);
            if ((t.mainRig.position - c.Pos).magnitude > reach) yield break;
            List<DataHandler> foes = new List<DataHandler> { t };
            // The target always comes first, and other foes within 4 m of it fill up to count
            // spears in all; count below 1 still allows the target's spear.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, t.mainRig.position, 4f))
                if (foes.Count < Mathf.Max(1, c.count) && f != t) foes.Add(f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.22f, 1f, 0.7f, NFingers);
            yield return new WaitForSeconds(0.22f);
            Color bone = new Color(0.93f, 0.9f, 0.84f);
            List<LineRenderer> spears = new List<LineRenderer>();
            List<Vector3> bend = new List<Vector3>();
            for (int i = 0; i < foes.Count; i++)
            {
                spears.Add(Line(bone, new Color(0.85f, 0.8f, 0.72f), 0.09f, 0.015f, 3));
                bend.Add(UnityEngine.Random.insideUnitSphere * 0.6f);
            }
            bool[] hit = new bool[foes.Count];
            Vector3[] stuck = new Vector3[foes.Count];
            float t0 = Time.time;
            while (Time.time < t0 + 0.6f && MC_PFx.Alive(c.data))
            {
                float k = Time.time - t0;   //0.12s out, 0.35s held, 0.13s back
                // The tip goes out over 0.12 s, holds until 0.47 s and retracts by 0.6 s: ext is
                // 0.5 at 0.06 s, 1 at 0.3 s, and 0 at 0.6 s.
                float ext = k < 0.12f ? k / 0.12f : k < 0.47f ? 1f : 1f - (k - 0.47f) / 0.13f;
                ext = Mathf.Clamp01(ext);
                Vector3 from = Hand(c.data);
                for (int i = 0; i < foes.Count; i++)
                {
                    if (spears[i] == null) continue;
                    DataHandler f = foes[i];
                    bool alive = f != null && f.mainRig != null;
                    // Until it hits, a spear tracks the foe's chest, or stays at the hand if the
                    // rig is gone. After the hit it follows a living foe, or stays on the point
                    // where it struck.
                    Vector3 aim = hit[i] ? (MC_PFx.Alive(f) ? Chest(f) : stuck[i]) : alive ? Chest(f) : from;
                    Vector3 tip = Vector3.Lerp(from, aim, ext);
                    spears[i].SetPosition(0, from);
                    // The middle point is bent by a fixed random offset scaled with sin(ext*PI),
                    // so spears curve most when half out and run straight when fully out or in.
                    spears[i].SetPosition(1, Vector3.Lerp(from, tip, 0.5f) + bend[i] * Mathf.Sin(ext * Mathf.PI) * 0.5f);
                    spears[i].SetPosition(2, tip);
                    // A hit registers only when a spear is fully out and its foe still lives, and
                    // hit[i] keeps it to once per spear.
                    if (ext >= 0.99f && !hit[i] && f != null && MC_PFx.Alive(f))
                    {
                        hit[i] = true;
                        stuck[i] = aim;
                        MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - c.Pos) * 2f, 0f);
                        MC_HeroKits.Stun(f, 0.35f);
                        MC_Vfx.Burst(aim, new Color(0.6f, 0.02f, 0.05f), 12, 3.5f, 0.12f, 0.45f, 0.5f, 0.1f);
                        MC_SeriesLook.Blood(aim, 0.7f);
                        MC_FxPlus.Glow(aim, Color.white, 0.8f, 0.1f, true);
                        // Only the first spear, the target's, triggers hit stop and screen shake,
                        // so several spears do not stack them.
                        if (i == 0) { MC_Vfx.HitStop(0.06f); MC_CamShake.Shake(0.15f, 0.2f); }
                    }
                }
                yield return null;
            }
            // When the spears pull back, every skewered foe still alive gets a tug of 3 toward the
            // caster plus 1 upward.
            for (int i = 0; i < foes.Count; i++) if (hit[i] && MC_PFx.Alive(foes[i])) MC_UnitOps.Impulse(foes[i], Flat(c.Pos - foes[i].mainRig.position) * 3f + Vector3.up);
            foreach (LineRenderer lr in spears) if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
        }

        //Decay Air Cannon: a widening run of ash rings from the hand toward the target;
        //everything it passes through is hit, marked and starts crumbling
        static IEnumerator DecayCannon(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Hold, 0.4f, 1f, 0.5f, NDecayCannon);
            MC_AnimeKit.Root(c, 0.8f);
            R.StartCoroutine(Charge(c.data, 0.4f, new Color(0.8f, 0.78f, 0.75f, 0.6f)));
            yield return new WaitForSeconds(0.4f);
            if (!MC_PFx.Alive(c.data)) yield break;
            // Aims at the target when it still lives after the charge, otherwise along the
            // caster's flat facing.
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
            Vector3 o = Hand(c.data);
            // The blast length is at least 5 m and is walked in ten equal steps.
            float len = Mathf.Max(5f, c.radius);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            MC_Waves.Ring(o, 2.5f, 0.4f, 0.8f);
            Smack(o, 0.7f);
            MC_CamShake.Shake(0.3f, 0.4f);
            MC_CamShake.FovPunch(-5f, 0.3f);
            for (int i = 1; i <= 10; i++)
            {
                // Ring i sits at len*i/10 and its radius grows with distance: with length 14, ring
                // 1 is at 1.4 m with radius 1.19, ring 10 at 14 m with radius 4.72.
                float f = len * i / 10f;
                float r = 0.8f + f * 0.28f;
                Vector3 p = o + dir * f;
                MC_FxPlus.Glow(p, new Color(0.75f, 0.72f, 0.7f, 0.4f), r * 1.6f, 0.3f, false);
                Vector3[] ring = new Vector3[13];
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                for (int k = 0; k < ring.Length; k++)
                {
                    // Thirteen points over a full turn: the last angle equals 2*PI, so the final
                    // point closes the loop on the first.
                    float a = k * Mathf.PI * 2f / (ring.Length - 1);
                    ring[k] = p + (side * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * r * 0.7f;
                }
                MC_FxPlus.Beam(ring, new Color(0.85f, 0.82f, 0.8f, 0.45f), 0.08f, 0.25f, 0.7f);
                AshPuff(p, 12, r * 0.5f);
                Vector3 g = MC_PFx.Ground(p);
                // Each ring leaves 3 s of ground decay at 15% of the damage times Power, and every
                // second ring places a crack decal.
                MC_GroundDecay.Add(c, g, r * 0.6f, c.amount * 0.15f * Power(c), 3f);
                if (i % 2 == 0) MC_Decals.Place(g, "crack", new Color(0.18f, 0.16f, 0.15f, 0.85f), r * 1.6f, 5f, false, -1f);
                foreach (DataHandler f2 in MC_AnimeKit.Foes(c, p, r))
                {
                    // The shared hit set limits each foe to one hit across all ten rings.
                    if (!hit.Add(f2)) continue;
                    MC_AnimeKit.Hurt(c, f2, c.amount, dir * 14f, 4f);
                    Mark(c, f2, c.amount * 0.25f, Mathf.Max(1f, c.duration));
                    Rot2(f2, Mathf.Max(1f, c.duration));
                    AshPuff(Chest(f2), 14, 0.3f);
                }
                // The ten rings fire 0.025 s apart, so the whole blast runs about a quarter of a
                // second.
                yield return new WaitForSeconds(0.025f);
            }
        }

        //Decay Pillars: fists slammed into the ground and sharp ash spires of
        //crumbling rock erupt under the foes, launch them and burst apart
        static IEnumerator Pillars(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.3f, 1f, 0.6f, NPillars);
            yield return new WaitForSeconds(0.3f);
            if (!MC_PFx.Alive(c.data)) yield break;
            Smack(MC_PFx.Ground(Hand(c.data)) + Vector3.up * 0.1f, 0.5f);
            List<DataHandler> foes = new List<DataHandler>();
            // Spires are raised only when the target is still alive after the slam; then it comes
            // first and nearby foes fill up to count in all.
            if (MC_PFx.Alive(t))
            {
                foes.Add(t);
                foreach (DataHandler f in MC_AnimeKit.Foes(c, t.mainRig.position, Mathf.Max(2f, c.radius)))
                    if (foes.Count < Mathf.Max(1, c.count) && f != t) foes.Add(f);
            }
            List<Vector3> spots = new List<Vector3>();
            foreach (DataHandler f in foes)
            {
                Vector3 g = MC_PFx.Ground(f.mainRig.position);
                // Ground spots are saved at the telegraph so a foe who dies before eruption still
                // gets spires at the marked place.
                spots.Add(g);
                R.StartCoroutine(Web(g, 1.6f, 0.25f, Crack, 6));
                MC_Decals.Place(g, "crack", new Color(0.1f, 0.09f, 0.09f, 0.9f), 2.4f, 4f, false, -1f);
                MC_Vfx.Lightning(MC_PFx.Ground(Hand(c.data)), g, Crack, 0.06f, 0.3f, 8, 0.4f);
            }
            // The 0.28 s gap between the crack telegraph and the eruption lets the cracks read
            // before the spires rise.
            yield return new WaitForSeconds(0.28f);
            for (int i = 0; i < foes.Count; i++)
            {
                DataHandler f = foes[i];
                Vector3 g = MC_PFx.Alive(f) ? MC_PFx.Ground(f.mainRig.position) : spots[i];
                // Four spires per foe, 1.6 to 3 m tall, rise in 0.12 s, stand 0.8 s and then
                // crumble.
                for (int k = 0; k < 4; k++)
                {
                    float h = UnityEngine.Random.Range(1.6f, 3f);
                    GameObject spire = Spire(g + MC_ShigaExt.Flat(UnityEngine.Random.insideUnitSphere) * 0.6f, h,
                        UnityEngine.Random.Range(0.25f, 0.5f), Color.Lerp(Rot, Crack, UnityEngine.Random.value * 0.4f), 20f);
                    R.StartCoroutine(RiseAndCrumble(spire, h, 0.8f, 0.12f));
                }
                MC_Rocks.Burst(g + Vector3.up * 0.2f, 6, 5f, 0.18f);
                AshPuff(g, 20, 0.7f);
                // Only foes still alive at eruption take damage and a decay mark of 20% for 3 s.
                if (MC_PFx.Alive(f))
                {
                    MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 11f);
                    Mark(c, f, c.amount * 0.2f, 3f);
                }
            }
            if (foes.Count > 0) MC_Vfx.HitStop(0.06f);
            MC_CamShake.Shake(0.3f, 0.3f);
        }

        //Kinetic Boost Dash: charges kinetic energy through the body (gathering glow),
        //then blasts forward, throwing the enemies in the line aside
        static IEnumerator Kinetic(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Launch, 0.45f, 1f, 0.3f, NKinetic);
            MC_AnimeKit.Root(c, 0.5f);
            Color charge = new Color(0.55f, 0.3f, 0.9f);
            float t0 = Time.time;
            // The 0.45 s charge ticks every 0.04 s; the arcs reach from 0.6 m out to 1.2 m as k
            // goes from 0 to 1.
            while (Time.time < t0 + 0.45f && MC_PFx.Alive(c.data))
            {
                float k = (Time.time - t0) / 0.45f;
                MC_Vfx.Lightning(Chest(c.data), Chest(c.data) + UnityEngine.Random.onUnitSphere * (0.6f + k * 0.6f), charge, 0.04f, 0.1f, 4, 0.3f);
                MC_FxPlus.Glow(Chest(c.data), new Color(charge.r, charge.g, charge.b, 0.3f + k * 0.3f), 1.2f + k, 0.1f, false);
                yield return new WaitForSeconds(0.04f);
            }
            // The dash needs both caster and target alive after the charge.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            // The dash is the longer of c.radius and 2 m, but at most 2 m past the target: radius
            // 12 with the target 5 m away gives 7 m.
            float len = Mathf.Min(Mathf.Max(2f, c.radius), (t.mainRig.position - c.Pos).magnitude + 2f);
            Vector3 from = c.Pos;
            MC_Waves.Ring(from, 2f, 0.3f, 0.6f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(from), 0.2f, 2.5f, charge, 0.3f);
            MC_CamShake.FovPunch(5f, 0.25f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // The dash is cut into eight equal moves, one every 0.02 s, each passed through
            // SafeOffset before moving the caster.
            Vector3 step = dir * (len / 8f);
            LineRenderer trail = Line(new Color(charge.r, charge.g, charge.b, 0.8f),
                new Color(1f, 1f, 1f, 0f), 0.6f, 0.1f, 2);
            for (int i = 0; i < 8 && MC_PFx.Alive(c.data); i++)
            {
                Vector3 before = c.Pos;
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(before, step));
                if (c.data.unit != null && i % 2 == 0)
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, new Color(charge.r, charge.g, charge.b, 0.4f), 0.3f);
                trail.SetPosition(0, from + Vector3.up * 0.3f);
                // The trail runs from the start point to the caster's current position, so it
                // lengthens with each move.
                trail.SetPosition(1, c.Pos + Vector3.up * 0.3f);
                foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 1.6f))
                {
                    // Foes within 1.6 m of each new position are hit once; the knockback is
                    // forward with a random sideways part of up to half, normalised and scaled to
                    // 16.
                    if (!hit.Add(f)) continue;
                    MC_AnimeKit.Hurt(c, f, c.amount, (dir + Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value - 0.5f)).normalized * 16f, 6f);
                    MC_FxPlus.Glow(Chest(f), charge, 1.4f, 0.15f, true);
                    MC_FxPlus.Streaks(Chest(f), charge, 12, 8f, 0.3f, 0.07f, 0.3f);
                    MC_Vfx.HitStop(0.04f);
                }
                yield return new WaitForSeconds(0.02f);
            }
            // The trail is destroyed 0.3 s later so it lingers briefly after the dash.
            UnityEngine.Object.Destroy(trail.gameObject, 0.3f);
            MC_Waves.Ring(c.Pos, 2f, 0.3f, 0.7f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.3f, 3f, charge, 0.35f);
            MC_CamShake.Shake(0.25f, 0.25f);
        }

        //Black Whip Tendrils: black tendrils whip out from the hand, catch one foe
        //and drag it in while the caster stays put
        static IEnumerator Whip(MC_AbilityCtx c, DataHandler t)
        {
            // The whip reaches at least 3 m; farther targets end the routine at once.
            if ((t.mainRig.position - c.Pos).magnitude > Mathf.Max(3f, c.radius)) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.12f, 1f, 0.7f, NWhip);
            yield return new WaitForSeconds(0.1f);
            List<LineRenderer> ls = new List<LineRenderer>();
            for (int i = 0; i < 4; i++)
                ls.Add(Line(new Color(0.03f, 0.03f, 0.04f), new Color(0.2f, 0.1f, 0.3f, 0.8f), 0.1f - i * 0.015f, 0.02f, 12));
            float t0 = Time.time;
            float hitAt = -1f;
            while (Time.time < t0 + 0.9f && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                // The tendrils grow toward the target over 0.15 s; the whole routine lasts at most
                // 0.9 s and ends if either side dies.
                float grow = Mathf.Clamp01((Time.time - t0) / 0.15f);
                Vector3 from = Hand(c.data), to = Chest(t);
                Vector3 side = Vector3.Cross(Flat(to - from), Vector3.up);
                for (int l = 0; l < ls.Count; l++)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        float k = i / 11f * grow;
                        // The wobble is multiplied by sin(k*PI), so it is zero at the hand and at
                        // the chest and largest midway, and each tendril has its own phase from l.
                        Vector3 p = Vector3.Lerp(from, to, k) + (side * Mathf.Sin(k * 10f + Time.time * 20f + l * 1.7f) + Vector3.up * Mathf.Cos(k * 8f + l)) * 0.25f * Mathf.Sin(k * Mathf.PI);
                        ls[l].SetPosition(i, p);
                    }
                }
                // The hit lands once, at the frame the tendrils reach full length.
                if (grow >= 1f && hitAt < 0f)
                {
                    hitAt = Time.time;
                    MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
                    MC_HeroKits.Stun(t, 0.7f);
                    MC_FxPlus.Glow(to, new Color(0.4f, 0.2f, 0.6f, 0.8f), 1f, 0.15f, true);
                    MC_Vfx.HitStop(0.04f);
                }
                // The drag starts 0.1 s after the hit; hitAt stays -1 until then, which blocks it.
                if (hitAt > 0f && Time.time > hitAt + 0.1f)   //the body tightens against it, then the drag in
                {
                    Vector3 towards = c.Pos - t.mainRig.position;
                    if (towards.magnitude < 1.4f) break;
                    // Drags at 22 m/s toward the caster, clamped so the foe stops 1.2 m short, and
                    // the loop breaks once closer than 1.4 m.
                    MC_UnitOps.Move(t, Vector3.ClampMagnitude(Flat(towards) * 22f * Time.deltaTime, towards.magnitude - 1.2f));
                }
                yield return null;
            }
            foreach (LineRenderer lr in ls) if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
            // Only a foe pulled within 2 m gets the finisher: a grab pose, an impact and a decay
            // mark of at least 20 dps for 2 s.
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data) && (t.mainRig.position - c.Pos).magnitude < 2f)
            {
                MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Grab, 0.05f, 1f, 0.4f, NGrab);
                Smack(Chest(t), 0.6f);
                Mark(c, t, Mathf.Max(20f, c.amount * 0.5f), 2f);
                Rot2(t, 2f);
            }
        }

        //Overhaul Merge: decay plus Overhaul together; the ground crumbles, then the
        //rubble rises as spires under the enemies and skewers them
        static IEnumerator Merge(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.3f, 1f, 0.6f, NMerge);
            yield return new WaitForSeconds(0.3f);
            if (!MC_PFx.Alive(t)) yield break;
            Smack(MC_PFx.Ground(Hand(c.data)) + Vector3.up * 0.1f, 0.4f);
            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            // The merge radius is at least 2 m; the target's position fixes the centre.
            float r = Mathf.Max(2f, c.radius);
            R.StartCoroutine(Web(g, r, 0.35f, Crack, 14));
            MC_Decals.Place(g, "crack", new Color(0.18f, 0.16f, 0.15f, 0.85f), r * 2f, 6f, false, -1f);
            for (int i = 0; i < 12; i++)   //the ground giving in
                AshPuff(g + MC_ShigaExt.Flat(UnityEngine.Random.insideUnitSphere) * r, 6, 0.4f);
            // Three beats: crumbling ground, then 0.3 s later the red Overhaul web, then 0.2 s
            // later the spikes.
            yield return new WaitForSeconds(0.3f);
            R.StartCoroutine(Web(g, r, 0.2f, RedCrack, 10));
            MC_FxPlus.Shockwave(g, r, 0.4f, RedCrack, 0.3f);
            yield return new WaitForSeconds(0.2f);
            // Spike count is kept between 3 and 16; the entry's 8 gives eight.
            int n = Mathf.Clamp(c.count, 3, 16);
            // Foes are read once, after the delays, at the ground centre.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, g, r);
            for (int i = 0; i < n; i++)   //a forest of rock spikes under the fight
            {
                // The first spikes go under the foes in list order; any left over scatter at
                // random within the radius.
                Vector3 spot = i < foes.Count && MC_PFx.Alive(foes[i])
                    ? MC_PFx.Ground(foes[i].mainRig.position) : g + MC_ShigaExt.Flat(UnityEngine.Random.insideUnitSphere) * r;
                float h = UnityEngine.Random.Range(1.8f, 3.4f);
                GameObject spire = Spire(spot, h, UnityEngine.Random.Range(0.18f, 0.3f),
                    new Color(0.5f, 0.47f, 0.44f), 30f);
                // Spikes rise in 0.08 s and stand 2.5 s before crumbling.
                R.StartCoroutine(RiseAndCrumble(spire, h, 2.5f, 0.08f));
                MC_Rocks.Burst(spot + Vector3.up * 0.2f, 4, 4f, 0.15f);
            }
            // Every foe in the radius is hurt, bled and stunned even when there are fewer spikes
            // than foes.
            foreach (DataHandler f in foes)
            {
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - g) * 4f, 9f);
                MC_SeriesLook.Blood(Chest(f), 0.6f);
                MC_HeroKits.Stun(f, 0.6f);
            }
            if (foes.Count > 0) MC_Vfx.HitStop(0.07f);
            MC_CamShake.Shake(0.3f, 0.35f);
        }

        //a crack line growing out across the body
        static IEnumerator BodyCrack(DataHandler d, Vector3 dir)
        {
            LineRenderer lr = Line(Crack, new Color(0.3f, 0.28f, 0.27f, 0.6f), 0.05f, 0.02f, 4);
            float t0 = Time.time;
            // Two fixed jitter offsets bend the crack at its 0.35 and 0.7 points, so it stays the
            // same shape while the body moves.
            Vector3 j1 = UnityEngine.Random.insideUnitSphere * 0.15f, j2 = UnityEngine.Random.insideUnitSphere * 0.15f;
            // Grows over 0.5 s, follows the chest each frame and ends after 1.4 s, or early if the
            // unit or its rig is gone.
            while (Time.time < t0 + 1.4f && lr != null && d != null && d.mainRig != null)
            {
                float grow = Mathf.Clamp01((Time.time - t0) / 0.5f);
                Vector3 start = Chest(d);
                lr.SetPosition(0, start);
                lr.SetPosition(1, start + (dir * 0.35f + j1) * grow);
                lr.SetPosition(2, start + (dir * 0.7f + j2) * grow);
                lr.SetPosition(3, start + dir * grow);
                yield return null;
            }
            if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
        }

        //a tinted, tilted cube buried in the ground that rises as a spire
        static GameObject Spire(Vector3 ground, float height, float width, Color col, float tilt)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the spire is only visual and does not block units or
            // props.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            Renderer rr = g.GetComponent<Renderer>();
            // One Standard material is shared by all spires; each colour comes from a per-renderer
            // property block, so different colours do not create new materials.
            if (spireMat == null) spireMat = new Material(Shader.Find("Standard"));
            rr.sharedMaterial = spireMat;
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            b.SetColor("_Color", col);
            rr.SetPropertyBlock(b);
            // A unit cube is centred on its pivot, so lowering it by half its height leaves it
            // buried with its top at ground level before the tilt.
            g.transform.position = ground - Vector3.up * height * 0.5f;   //buried until it rises
            // Random tilt of up to tilt degrees on x and z, a random yaw, then a further 45 degree
            // yaw.
            g.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-tilt, tilt), UnityEngine.Random.value * 360f, UnityEngine.Random.Range(-tilt, tilt))
                * Quaternion.Euler(0f, 45f, 0f);
            // The depth is 0.7 times the width, giving a flattened spire rather than a square
            // post.
            g.transform.localScale = new Vector3(width, height, width * 0.7f);
            MC_UnitOps.world.Add(g);
            return g;
        }
        static Material spireMat;

        static IEnumerator RiseAndCrumble(GameObject g, float height, float stand, float rise = 0.12f)
        {
            // The spire rises along its own tilted up axis, so a tilted spire also ends offset
            // sideways.
            Vector3 bottom = g.transform.position, top = bottom + g.transform.up * height;
            float t0 = Time.time;
            while (Time.time < t0 + rise && g != null)
            {
                float k = (Time.time - t0) / rise;
                // The curve is 1-(1-k)^2(1-2.2k): 0 at k = 0, about 1.025 at 0.5, 1.049 at 0.7 and
                // 1 at 1. LerpUnclamped keeps the overshoot past the top.
                g.transform.position = Vector3.LerpUnclamped(bottom, top, 1f - (1f - k) * (1f - k) * (1f - 2.2f * k));  //a burst with a slight overshoot
                yield return null;
            }
            // Snaps exactly to the top, since the last frame of the rise rarely lands on k = 1.
            if (g != null) g.transform.position = top;
            yield return new WaitForSeconds(stand);
            // The null check covers a spire destroyed elsewhere during the stand.
            if (g == null) yield break;
            Vector3 c0 = g.transform.position; Vector3 s0 = g.transform.localScale;
            t0 = Time.time;
            while (Time.time < t0 + 0.6f && g != null)
            {
                float k = (Time.time - t0) / 0.6f;  //thins and sinks back down while crumbling
                // Over 0.6 s the height shrinks to 0 and the width to half.
                g.transform.localScale = new Vector3(s0.x * (1f - k * 0.5f), s0.y * (1f - k), s0.z * (1f - k * 0.5f));
                // The centre sinks by half the height lost, which keeps the base in place while
                // the top comes down.
                g.transform.position = c0 - Vector3.up * s0.y * k * 0.5f;
                if (UnityEngine.Random.value < 0.4f) AshPuff(c0 + UnityEngine.Random.insideUnitSphere * s0.y * 0.4f, 4, 0.2f);
                yield return null;
            }
            if (g != null) UnityEngine.Object.Destroy(g);
        }

        //Wave aftermath: props within the wave crumble and tumble, one after another
        static IEnumerator Topple(Vector3 g, float r, float seconds)
        {
            // Six props are tried, one every seconds/6, at search points stepping outward: with r
            // 30 and 4 s, every 0.67 s at 5, 10, up to 30 m on random bearings.
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForSeconds(seconds / 6f);
                Bounds box = default(Bounds);
                // Each search takes a prop within 6 m of its point; when none is found, that step
                // does nothing.
                Rigidbody prop = MC_Impact.TakeProp(g + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (r * (i + 1) / 6f), 6f, ref box);
                if (prop != null)
                {
                    AshPuff(box.center, 30, box.extents.magnitude * 0.6f);
                    prop.AddTorque(UnityEngine.Random.onUnitSphere * 30f, ForceMode.VelocityChange);
                }
            }
        }
        #endregion

        #region abilities 2: movement
        //decay walker: steps forward, his feet leaving crumbling ground behind him
        static IEnumerator Walk(MC_AbilityCtx c)
        {
            // The walk lasts at least 1 s, and its aura radius is at least 1 m.
            float secs = Mathf.Max(1f, c.duration), until = Time.time + secs;
            float r = Mathf.Max(1f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Forward, 0.4f, 0.7f, secs, NWalk);
            // The same duration drives the pose and the timed walk buff.
            MC_TimedBuff.For(c.data)?.Set("shiga_walk", 0.7f, 0f, 0.1f, secs);
            MC_FloatText.Show(c.data.mainRig.transform, "...", Rot);
            // Ticks every 0.35 s; a 6 s walk gives about 17 ticks and stops early if the caster
            // dies.
            for (int i = 0; Time.time < until && MC_PFx.Alive(c.data); i++)
            {
                Vector3 g = c.Feet;
                // Crack webs and decals are placed only on every second tick, about every 0.7 s.
                if (i % 2 == 0)
                {
                    R.StartCoroutine(Web(g, r, 0.3f, Crack, 6));
                    MC_Decals.Place(g, "crack", new Color(0.18f, 0.16f, 0.15f, 0.85f), r * 2f, 5f, false, -1f);
                }
                // Eight puffs 45 degrees apart circle the feet at 0.8 of the radius and turn 90
                // degrees per second.
                for (int k = 0; k < 8; k++) AshPuff(g + Quaternion.Euler(0f, k * 45f + Time.time * 90f, 0f) * Vector3.forward * r * 0.8f, 3, 0.3f);
                MC_Vfx.Burst(c.data.mainRig.position, Ash, 2, 0.6f, 0.25f, 1.2f, -0.3f, 0.3f);
                // Each tick leaves 3 s of ground decay at half the amount times Power where the
                // feet are, which makes a trail of decay behind him.
                MC_GroundDecay.Add(c, g, r, c.amount * 0.5f * Power(c), 3f);
                // Foes in the aura are marked at the full amount for 2 s on each tick, so the mark
                // is renewed while they stay close.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, g, r)) Mark(c, f, c.amount, 2f);
                // Ticks 0, 6, 12 and so on, about every 2.1 s, knock over a prop within the radius
                // plus 1.5 m.
                if (i % 6 == 0)   //now and then a loose prop near his feet
                {
                    Bounds box = default(Bounds);
                    Rigidbody prop = MC_Impact.TakeProp(g, r + 1.5f, ref box);
                    if (prop != null) { AshPuff(box.center, 20, box.extents.magnitude * 0.5f); prop.AddTorque(UnityEngine.Random.onUnitSphere * 20f, ForceMode.VelocityChange); }
                }
                yield return new WaitForSeconds(0.35f);
            }
        }

        //Air Walk: steps on the air: a few short hops up and to the foe, burst on each plant
        static IEnumerator AirWalk(MC_AbilityCtx c, DataHandler t)
        {
            // Hops are kept between 1 and 6, and the hop length is at least 1 m.
            int hops = Mathf.Clamp(c.count, 1, 6);
            float len = Mathf.Max(1f, c.radius);
            for (int i = 0; i < hops && MC_PFx.Alive(c.data) && MC_PFx.Alive(t); i++)
            {
                // The direction is taken again before every hop, so the hops follow a moving
                // target.
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                Vector3 plant = c.data.mainRig.position - Vector3.up * 0.6f;
                MC_PFx.Pulse(plant, 0.1f, 1.2f, new Color(1f, 1f, 1f, 0.6f), 0.06f, 0.3f);
                MC_Waves.Ring(plant, 1f, 0.2f, 0.5f);
                MC_FxPlus.Glow(plant, new Color(0.85f, 0.9f, 1f, 0.5f), 1f, 0.15f, true);
                // The push is the desired hop minus the rig's current velocity, so each hop starts
                // from the same aim of length*2.2 forward and 6 up: a 4 m hop means 8.8 forward.
                MC_UnitOps.Impulse(c.data, dir * len * 2.2f + Vector3.up * 6f - c.data.mainRig.velocity);
                MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cancel, 0.02f, 1f, 0.2f);
                // Hops are 0.35 s apart and stop if either side dies.
                yield return new WaitForSeconds(0.35f);
            }
            // The landing finisher needs the target within 3 m after the last hop.
            if (MC_PFx.Alive(c.data) && MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < 3f)
            {
                MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Grab, 0.05f, 1f, 0.4f, NGrab);
                // Aims a dive toward the target, 4 forward and 8 down, again with the current
                // velocity subtracted.
                MC_UnitOps.Impulse(c.data, Flat(t.mainRig.position - c.Pos) * 4f + Vector3.down * 8f - c.data.mainRig.velocity);
                yield return new WaitForSeconds(0.15f);
                if (MC_PFx.Alive(t))
                {
                    Smack(Chest(t), 0.6f);
                    // The finisher's decay mark is at least 20 dps and lasts 2 s.
                    Mark(c, t, Mathf.Max(20f, c.amount), 2f);
                    Rot2(t, 2f);
                }
            }
        }
        #endregion
    }
}
