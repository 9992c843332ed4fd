/*
 * Carries out a villain's moveset of illusion, binding, beam and area attacks plus two
 * regenerating passives. Run is the only entry point: it matches a move by name and starts the
 * matching coroutine on the shared kit runner, so the caller never waits for the effect.
 * Per-caster flags such as the release, the false image, the cocoon shell and hypnosis sit in
 * MC_AizenState; the coroutines set and read them, and every hit goes through Hit, which scales
 * damage by MC_AizenState.Mult. Most coroutines check MC_PFx.Alive after each wait and stop early
 * once the caster or target has died.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Aizen's moveset: the Kyoka Suigetsu illusions, the kido spells, Shunpo, the Hogyoku
    // passives and techniques, and the reiatsu moves. Run starts each one as a coroutine on
    // the ability kit's runner.
    public static class MC_AizenKit
    {
        public const string NHypno = "Complete Hypnosis";
        public const string NShatter = "Shatter, Kyoka Suigetsu";
        public const string NFalse = "False Image";
        public const string NPerfect = "Perfect Illusion";
        public const string NBind = "Rikujokoro";
        public const string NBlue = "Sokatsui";
        public const string NThunder = "Raikoho";
        public const string NCoffin = "Kurohitsugi";
        public const string NShunpo = "Shunpo Cut";
        public const string NPressure = "Reiatsu Pressure";
        public const string NRegen = "Hogyoku Regeneration";
        public const string NTrans = "Transcendence";
        public const string NCocoon = "Chrysalis Cocoon";
        public const string NWings = "Reiatsu Wings";
        public const string NPulse = "Hogyoku Pulse";
        public const string NOverload = "Reiatsu Overload";
        /// <summary>
        /// Palette shared by the moves: Mist is the illusion colour, Kido the spell-name text,
        /// Reiatsu the purple of the pressure moves, Gold the cocoon and pulse, and Black the
        /// coffin moves.
        /// </summary>
        internal static readonly Color Mist = new Color(0.82f, 0.76f, 1f);
        internal static readonly Color Kido = new Color(0.5f, 0.6f, 1f);
        internal static readonly Color Reiatsu = new Color(0.62f, 0.32f, 0.92f);
        internal static readonly Color Gold = new Color(1f, 0.85f, 0.5f);
        internal static readonly Color Black = new Color(0.1f, 0.05f, 0.16f);

        public const string NChaos = "Chaos Collapse";

        /// <summary>
        /// Category string given to most entries; the two passives use a different category.
        /// </summary>
        private const string BL = "Bleach";

        /// <summary>
        /// Each entry pairs a name constant with a category, an aim mode, a description and
        /// label/value pairs. Run matches on the same name constants, so renaming one here without
        /// its case in Run leaves the move unhandled, and two equal constants would be rejected as
        /// duplicate case labels.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            MC_AnimeKit.A(NHypno, BL, AbAim.Target,
                "Kyoka Suigetsu: the target sees him where he is not. For a while it stumbles about, strikes slowly, and every blow it aims at him lands on an illusion and cuts the attacker instead. After the Shatter release it works on everyone near the target.",
                null, 0f, "Reach (m)", 14f, "Lasts (s)", 6f),
            MC_AnimeKit.A(NShatter, BL, AbAim.Self,
                "\"Shatter, Kyoka Suigetsu\": the release. Mist rolls out and for 10 seconds his spells hit 30% harder, one blow in three misses him, and Complete Hypnosis takes in every enemy around its target.",
                null, 0f, null, 0f, "Lasts (s)", 10f),
            MC_AnimeKit.A(NFalse, BL, AbAim.Self,
                "He leaves a false image of himself standing there and slips away. Hits land on the image instead; when it has taken enough, or time runs out, it shatters and he steps out behind the nearest enemy with a cut.",
                "Damage of the cut", 90f, null, 0f, "Image lasts (s)", 4f, "Hits it takes", 3),
            MC_AnimeKit.A(NPerfect, BL, AbAim.Self,
                "Perfect Hypnosis: every enemy in the arena is caught by Kyoka Suigetsu. They stagger, miss, and cut each other and themselves while the world around them warps.",
                "Damage per second", 18f, "Radius (m)", 18f, "Lasts (s)", 8f),
            MC_AnimeKit.A(NBind, BL, AbAim.Target,
                "Bakudo 61, Six-Rod Prison Light: six bars of light strike the target's body and pin it where it stands.",
                "Damage", 60f, "Reach (m)", 16f, "Held for (s)", 3f),
            MC_AnimeKit.A(NBlue, BL, AbAim.Target,
                "Hado 33, Sokatsui: a wave of blue fire from his palm that burns the target.",
                "Damage", 90f, "Reach (m)", 18f, "Burn time (s)", 3f),
            MC_AnimeKit.A(NThunder, BL, AbAim.Target,
                "Hado 63, Raikoho: a thick cannon of lightning through everything in front of him.",
                "Damage", 130f, "Reach (m)", 22f),
            MC_AnimeKit.A(NCoffin, BL, AbAim.Target,
                "Hado 90, Kurohitsugi: black planes close round the target into a coffin, then a thousand blades of gravity strike from every side.",
                "Damage", 170f, "Radius (m)", 5f, "Held for (s)", 1.5f),
            MC_AnimeKit.A(NShunpo, BL, AbAim.Target,
                "Flash step: he is behind the target before it has turned, and cuts.",
                "Damage", 90f, "Reach (m)", 16f),
            MC_AnimeKit.A(NPressure, BL, AbAim.Self,
                "He lets his reiatsu out: a wave that presses on everyone near him, slowing them and shaking them where they stand.",
                "Damage", 50f, "Radius (m)", 9f, "Slowed for (s)", 3f),
            MC_AnimeKit.A(NRegen, "Mob Psycho", AbAim.Self,
                "Passive for Hogyoku Aizen: the Hogyoku glows in his chest and heals him a little every second. The first killing blow does not kill him: the wound closes at once and he rises with a flash at 60% health. The battle goes on.",
                null, 0f, null, 0f, "Lasts (s)", 999f),
            MC_AnimeKit.A(NTrans, "Mob Psycho", AbAim.Self,
                "Passive for Aizen's final form: he heals steadily and can no longer be killed by a single blow: every 25 seconds a killing blow leaves him at 1 health and he mends himself back to 60%. The battle goes on.",
                null, 0f, null, 0f, "Lasts (s)", 999f),
            MC_AnimeKit.A(NCocoon, BL, AbAim.Self,
                "The Hogyoku wraps him in a cocoon of light: he takes very little damage for a few seconds and mends quickly inside it, then it breaks open in a burst.",
                "Burst damage", 70f, "Radius (m)", 7f, "Lasts (s)", 5f),
            MC_AnimeKit.A(NWings, BL, AbAim.Target,
                "Wings of reiatsu unfold and sweep the ground in front of him, cutting everything they touch.",
                "Damage", 120f, "Reach (m)", 10f),
            MC_AnimeKit.A(NPulse, BL, AbAim.Self,
                "The Hogyoku pulses: a golden shock rolls out of his chest, hurting and throwing back everything near him, and he feeds on it.",
                "Damage", 100f, "Radius (m)", 10f),
            MC_AnimeKit.A(NOverload, BL, AbAim.Self,
                "He lets all his reiatsu go at once: purple light floods the arena and pillars of it fall on every enemy in turn.",
                "Damage", 220f, "Radius (m)", 16f, "Lasts (s)", 3f),
            MC_AnimeKit.A(NChaos, BL, AbAim.Self,
                "The final Kurohitsugi: a coffin of black planes closes round the whole arena and crushes everything inside it.",
                "Damage", 280f, "Radius (m)", 18f, "Lasts (s)", 3f),
        };

        /// <summary>
        /// Every coroutine in this class is started on this runner, so they all live and stop with
        /// that one MonoBehaviour rather than with the caster.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Returns false only for a null action or context, a context with no data or no main rig,
        /// or a name with no case. For a targeted move it still returns true when the target is
        /// already dead, but then starts nothing.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) { return false; }
            // The target is read and checked once here; the coroutines receive this handle and
            // check it again after each wait.
            DataHandler t = c.data.targetData;
            bool gotT = MC_PFx.Alive(t);
            switch (a.Name)
            {
                // The passives run no coroutine: Wear and Regen are called at once, tier 1 with
                // 0.008 for the Hogyoku form and tier 2 with 0.012 for the final form.
                case NRegen:
                    MC_AizenState.Wear(c);
                    MC_AizenState.Regen(c.data, 1, 0.008f);
                    return true;
                case NTrans:
                    MC_AizenState.Wear(c);
                    MC_AizenState.Regen(c.data, 2, 0.012f);
                    return true;
                // Only the illusion moves and the passives call Wear before they start; the kido
                // and reiatsu moves leave it out.
                case NShatter: MC_AizenState.Wear(c); R.StartCoroutine(Shatter(c)); return true;
                case NFalse:   MC_AizenState.Wear(c); R.StartCoroutine(FalseImage(c)); return true;
                case NHypno:
                    MC_AizenState.Wear(c);
                    // Hypnosis needs a live target; without one Wear has already run but nothing
                    // else happens.
                    if (gotT) { R.StartCoroutine(Hypnosis(c, t)); }
                    return true;
                case NPerfect: MC_AizenState.Wear(c); R.StartCoroutine(Perfect(c)); return true;
                case NBind:    if (gotT) { R.StartCoroutine(Bind(c, t)); } return true;
                case NBlue:    if (gotT) { R.StartCoroutine(Blue(c, t)); } return true;
                case NThunder: if (gotT) { R.StartCoroutine(Thunder(c, t)); } return true;
                case NCoffin:  if (gotT) { R.StartCoroutine(Coffin(c, t)); } return true;
                case NShunpo:  if (gotT) { R.StartCoroutine(Shunpo(c, t)); } return true;
                // Self-centred moves start even when there is no target, since they search for
                // foes themselves.
                case NPressure: R.StartCoroutine(Pressure(c)); return true;
                case NCocoon:   R.StartCoroutine(Cocoon(c)); return true;
                case NWings:    if (gotT) { R.StartCoroutine(Wings(c, t)); } return true;
                case NPulse:    R.StartCoroutine(Pulse(c)); return true;
                case NOverload: R.StartCoroutine(Overload(c)); return true;
                case NChaos:    R.StartCoroutine(Chaos(c)); return true;
            }
            return false;
        }

        // ---- hypnosis marker ------------------------------------------------
        // Three small mist motes orbit above a target that is caught in the illusion.
        internal static void Marker(DataHandler d)
        {
            if (d == null || d.mainRig == null) { return; }
            // The motes circle 1.7 m above the rig's position.
            Vector3 c = d.mainRig.position + Vector3.up * 1.7f;
            for (int k = 0; k < 3; k++)
            {
                // The orbit turns at 220 degrees per second, with the three motes 120 degrees
                // apart. At Time.time = 1 they sit at 220, 340 and 100 degrees on a 0.45 m circle.
                float a = (Time.time * 220f + k * 120f) * Mathf.Deg2Rad;
                MC_FxPlus.Glow(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.45f,
                    Mist, 0.3f, 0.45f, k == 0);
            }
        }

        // ---- shared bits ----
        private static void Hit(MC_AbilityCtx c, DataHandler d, float damage, Vector3 push, float up = 0f)
        {
            MC_AnimeKit.Hurt(c, d, damage * MC_AizenState.Mult(c.data), push, up);
        }

        /// <summary>
        /// Drops the vertical part and normalises. A vector that is almost straight up or down, or
        /// zero, has nothing left once flattened, so it falls back to world forward. For example
        /// (0, 5, 0) gives (0, 0, 1).
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// Aim point for hits and effects, 0.25 m above the rig's position.
        /// </summary>
        private static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.25f; }

        private static Vector3 Hand(MC_AbilityCtx c)
        {
            // Falls back to a point one metre above the caster's position when there is no right
            // hand; OffHand does the same for the left hand.
            return c.data.rightHand != null ? c.data.rightHand.position : (c.Pos + Vector3.up);
        }

        private static Vector3 OffHand(MC_AbilityCtx c)
        {
            return c.data.leftHand != null ? c.data.leftHand.position : (c.Pos + Vector3.up);
        }

        /// <summary>
        /// Uses the "mc_stun" key. Passing zeros for the other values means only the time counts;
        /// the meaning of those values belongs to MC_TimedBuff.
        /// </summary>
        private static void Stun(DataHandler d, float seconds)
        {
            MC_TimedBuff b = MC_TimedBuff.For(d);
            if (b != null) { b.Set("mc_stun", 0f, 0f, 0f, seconds); }
        }

        /// <summary>
        /// Copies a colour with only its alpha replaced, so the palette colours can be drawn
        /// see-through.
        /// </summary>
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        // A small smack of light where a hit lands.
        private static void Smack(Vector3 at, Vector3 dir, Color col, float big)
        {
            // The dir argument is not used by any of the calls below.
            MC_Vfx.HitStop(0.03f + 0.05f * big);
            MC_CamShake.Shake(0.10f * big, 0.12f + 0.12f * big);
            MC_FxPlus.Glow(at, Color.white, 0.8f + big * 1.2f, 0.12f, true);
            MC_FxPlus.Glow(at, col, 0.7f + big, 0.3f, false);
            MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(6f + 10f * big), 8f, 0.3f, 0.06f, 0.3f);
        }

        // A short cut across the body: an arc of beam at the spot.
        private static void Slash(Vector3 centre, Vector3 dir, Vector3 tilt, float r, Color col)
        {
            // Cross(up, dir) is the horizontal side of dir. When dir is vertical this is zero and
            // only tilt.y's upward part is left.
            Vector3 up = Vector3.Cross(Vector3.up, dir);
            up = up.normalized * tilt.x + Vector3.up * tilt.y;
            Vector3 side = up.normalized;
            // Nine points from -70 to +70 degrees in steps of 17.5, swung about the axis at right
            // angles to both the cut direction and dir, and placed r from the centre.
            Vector3[] pts = new Vector3[9];
            for (int i = 0; i < 9; i++)
            {
                float ang = Mathf.Lerp(-70f, 70f, i / 8f);
                pts[i] = centre + Quaternion.AngleAxis(ang, Vector3.Cross(side, dir)) * side * r;
            }
            // A thick coloured arc with a thin white core drawn over the same points.
            MC_FxPlus.Beam(pts, col, 0.22f, 0.22f, 0.7f);
            MC_FxPlus.Beam(pts, Color.white, 0.07f, 0.18f, 0.7f);
        }

        // ---- dash: flash-step travel, leaving an afterimage at every step ----
        private static IEnumerator Dash(MC_AbilityCtx c, Vector3 offset, int steps, Color col)
        {
            Vector3 step = offset / Mathf.Max(1, steps);
            for (int i = 0; i < steps && MC_PFx.Alive(c.data); i++)
            {
                // The ghost is left at the position held before the step, so the trail marks each
                // spot he passed through.
                if (c.data.unit != null) { MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(col, 0.45f), 0.35f); }
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, step));
                yield return null;
            }
        }

        // An afterimage of him in mist at a given spot.
        private static void Mirage(MC_AbilityCtx c, Vector3 at, float life)
        {
            // GhostUnit takes an offset from the caster's current position, so the world point is
            // turned into at - c.Pos here.
            if (c.data.unit != null) { MC_FxPlus.GhostUnit(c.data.unit, at - c.Pos, A(Mist, 0.5f), life); }
        }

        // A flat quad of light facing one way, sized w by h.
        private static MC_FxAnim Plane(Vector3 pos, Vector3 facing, Vector3 up, float w, float h, Color col, float life)
        {
            // LookRotation cannot use an up vector parallel to the facing, so a perpendicular is
            // used in that case. This matters for the top coffin wall and for bars placed with
            // facing up.
            if (Vector3.Cross(facing, up).sqrMagnitude < 0.001f) { up = Vector3.Cross(facing, Vector3.right); }
            MC_FxAnim p = MC_FxPlus.Piece("MC_AizenPlane", MC_FxPlus.Quad, Texture2D.whiteTexture, col, pos,
                Quaternion.LookRotation(facing, up), life);
            Vector3 size = new Vector3(w, h, 1f);
            p.from = size;
            p.to = size;
            p.inFrac = 0.04f;
            p.outFrac = 0.15f;
            p.easePow = 1f;
            return p;
        }

        // ------------------------------------------------------------------ false image
        private static IEnumerator FalseImage(MC_AbilityCtx c)
        {
            // At least one second, and at least one hit through Max(1, c.count), whatever the
            // entry's values are.
            float secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Iai, 0.1f, 1f, 0.3f, NFalse);
            Vector3 spot = c.Pos;
            MC_Banner.Show("FALSE IMAGE", Mist);
            // The image is registered at the starting spot before he moves, so hits from this
            // point on land on the image rather than on him.
            MC_AizenState.Hide(c.data, secs, Mathf.Max(1, c.count), spot);
            Vector3 to = MC_PFx.Alive(c.data.targetData) ? c.data.targetData.mainRig.position : c.Pos + c.Forward;
            Vector3 away = Flat(c.Pos - to);
            // He slips away from the target at 60 degrees to one side or the other, picked at
            // random, for 4 m over five frames.
            away = Quaternion.Euler(0f, Random.value < 0.5f ? 60f : -60f, 0f) * away;
            yield return R.StartCoroutine(Dash(c, away * 4f, 5, Mist));
            if (c.data.unit != null) { R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, Mist, secs, 0.35f, 0f, 0.4f)); }
            float end = Time.time + secs;
            // The wait ends on the timer, on the caster's death, or once MC_AizenState no longer
            // reports him hidden.
            while (Time.time < end && MC_PFx.Alive(c.data) && MC_AizenState.Hidden(c.data))
            {
                Mirage(c, spot, 0.35f);
                yield return new WaitForSeconds(0.15f);
            }
            // Read before Reveal clears it. It is true only when the timer, not the state, ended
            // the wait, and it decides the float text at the end.
            bool wasHidden = MC_AizenState.Hidden(c.data);
            MC_AizenState.Reveal(c.data);
            // A dead caster still gets Reveal so the state does not stay set, but no burst or
            // counter-cut follows.
            if (!MC_PFx.Alive(c.data)) { yield break; }
            MC_FxPlus.Streaks(spot + Vector3.up, Color.white, 24, 9f, 0.45f, 0.08f, 0.8f);
            MC_Vfx.Burst(spot + Vector3.up, Mist, 24, 6f, 0.25f, 0.6f, 0.2f, 0.8f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(spot), 0.3f, 3f, Mist, 0.4f);
            MC_CamShake.Shake(0.15f, 0.2f);
            // Nearest foe within 20 m. bd starts at 20, so a foe at exactly 20 m is never picked.
            DataHandler near = null;
            float bd = 20f;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 20f))
            {
                float d = (f.mainRig.position - c.Pos).magnitude;
                if (d < bd) { bd = d; near = f; }
            }
            if (near != null)
            {
                // 1.4 m behind the foe by its own flattened facing, so the cut comes from its back
                // whichever way it stands.
                Vector3 behind = near.mainRig.position - Flat(near.mainRig.transform.forward) * 1.4f;
                yield return R.StartCoroutine(Dash(c, behind - c.Pos, 4, Mist));
                MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cut, 0.05f, 1f, 0.3f, "Aizen Slash");
                yield return new WaitForSeconds(0.06f);
                // The foe is checked again after the four-frame dash and the 0.06 s wind-up, since
                // it can die in that time.
                if (MC_PFx.Alive(near))
                {
                    Vector3 d = Flat(near.mainRig.position - c.Pos);
                    Hit(c, near, c.amount, d * 6f, 2f);
                    Slash(Chest(near), d, new Vector3(1f, 1f, 0f), 1.2f, Mist);
                    Smack(Chest(near), d, Mist, 0.7f);
                }
            }
            // The text shows only when the state ended the wait before the timer did.
            if (!wasHidden) { MC_FloatText.Show(c.data.mainRig.transform, "it was an image", Mist); }
        }

        // ------------------------------------------------------------------ hypnosis
        private static void Daze(MC_AbilityCtx c, DataHandler d, float slow, float weak, bool image)
        {
            // A random point 1.8 to 3 m away, brought to the caster's height so the push is mostly
            // sideways. Flat then makes the push a fixed 2.5 whatever the distance.
            Vector3 away = d.mainRig.position + Quaternion.Euler(0f, Random.value * 360f, 0f)
                * Vector3.forward * Random.Range(1.8f, 3f);
            away.y = c.Pos.y;
            MC_UnitOps.Impulse(d, Flat(away - d.mainRig.position) * 2.5f);
            MC_TimedBuff b = MC_TimedBuff.For(d);
            if (b != null) { b.Set("mc_aiz_daze", slow, weak, 0f, 0.6f); }
            Marker(d);
            if (image) { Mirage(c, away, 0.45f); }
        }

        /// <summary>
        /// Hypnotises the target for the move's duration (at least 1 s), then keeps dazing the
        /// victims and showing fake images of him near them until time runs out.
        /// </summary>
        private static IEnumerator Hypnosis(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Stab, 0.3f, 1f, 0.5f, NHypno);
            MC_AnimeKit.Root(c, 0.6f);
            // A 0.3 s charge: five glows rising 0.2 m each above the hand.
            for (int k = 0; k < 5; k++)
            {
                MC_FxPlus.Glow(Hand(c) + Vector3.up * (0.2f * k), Mist, 0.4f, 0.25f, false);
                yield return new WaitForSeconds(0.06f);
            }
            // Both sides are checked after the charge; either death cancels the move before anyone
            // is hypnotised.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) { yield break; }
            float secs = Mathf.Max(1f, c.duration);
            List<DataHandler> who = new List<DataHandler>();
            who.Add(t);
            // After the shikai release the illusion goes wild on everything near its target.
            bool wild = MC_AizenState.Shikai(c.data);
            // Once the release is active the single target is swapped for every foe within 12 m of
            // it. If that search is empty the loop below ends at once.
            if (wild) { who = MC_AnimeKit.Foes(c, t.mainRig.position, 12f); }
            foreach (DataHandler d in who)
            {
                MC_AizenState.Hypnotise(d, secs);
                MC_FloatText.Show(d.mainRig.transform, "complete hypnosis", Mist);
                Vector3 p = d.mainRig.position + Vector3.up * 0.9f;
                MC_FxPlus.Beam(new Vector3[] { Hand(c), Vector3.Lerp(Hand(c), p, 0.5f) + Vector3.up * 0.6f, p },
                    Mist, 0.08f, 0.45f, 0.7f);
                MC_FxPlus.Glow(p, Color.white, 0.7f, 0.2f, true);
                // The tint lasts the whole hypnosis, even if the loop below ends early.
                R.StartCoroutine(MC_FxPlus.TintBody(d.unit, Mist, secs, 0.45f, 3f, 0.4f));
            }
            float end = Time.time + secs;
            int tick = 0;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Dead victims are dropped before each tick so the round robin below never indexes
                // a dead one, and the move ends when none are left.
                who.RemoveAll(d => !MC_PFx.Alive(d));
                if (who.Count == 0) { break; }
                // A daze every fourth 0.1 s tick, about every 0.4 s. The buff lasts 0.6 s, so each
                // one overlaps the next and the slow holds the whole time.
                if (tick % 4 == 0)
                {
                    foreach (DataHandler d in who) { Daze(c, d, 0.6f, -0.5f, false); }
                }
                // One fake image per tick, turning through the victims. With three victims the
                // ticks pick them as 0, 1, 2, 0, 1, ...
                DataHandler who2 = who[tick % who.Count];
                Vector3 fake = who2.mainRig.position + Quaternion.Euler(0f, Random.value * 360f, 0f)
                    * Vector3.forward * 2.2f;
                fake.y = c.Pos.y;
                Mirage(c, fake, 0.45f);
                tick++;
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// An arena-wide version of hypnosis that also deals damage. Foes are searched again every
        /// tick, so any that walk into the radius later are caught as well.
        /// </summary>
        private static IEnumerator Perfect(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spear, 0.4f, 1f, 0.8f, NPerfect);
            MC_AnimeKit.Root(c, 1.2f);
            // At least 2 s and a 5 m radius, whatever the entry's values are.
            float secs = Mathf.Max(2f, c.duration);
            float reach = Mathf.Max(5f, c.radius);
            Vector3 centre = MC_PFx.Ground(c.Pos);
            yield return new WaitForSeconds(0.4f);
            if (!MC_PFx.Alive(c.data)) { yield break; }
            MC_Banner.Show("PERFECT HYPNOSIS", Mist);
            MC_Feel.PlayBass(c.Pos);
            MC_InvertSphere.Make(centre + Vector3.up, reach * 0.6f, 0.15f, 0.35f);
            MC_CrackOverlay crack = MC_CrackOverlay.Make(Mist, 0.3f);
            if (crack != null) { MC_PQ.Later(0.2f, crack.Shatter); }
            // The screen look is made here and released with End at the end. The only early exit
            // is before it is made, so End is reached whether the loop stops on time or on the
            // caster's death.
            MC_PostFx look = MC_PostFx.Make("Hypnosis", -35f, new Color(0.88f, 0.84f, 1f), 12f,
                0.4f, new Color(0.18f, 0.08f, 0.30f), 0.5f, 0.3f);
            MC_FxPlus.Shockwave(centre, 0.5f, reach, Mist, 0.8f);
            MC_Waves.Ring(centre + Vector3.up * 0.4f, reach, 0.8f, 0.08f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, reach))
            {
                MC_AizenState.Hypnotise(f, secs);
                R.StartCoroutine(MC_FxPlus.TintBody(f.unit, Mist, secs, 0.5f, 3f, 0.4f));
            }
            float end = Time.time + secs;
            int tick = 0;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                List<DataHandler> foes = MC_AnimeKit.Foes(c, centre, reach);
                if (foes.Count > 0)
                {
                    DataHandler f = foes[tick % foes.Count];
                    Vector3 fake = f.mainRig.position + Quaternion.Euler(0f, Random.value * 360f, 0f)
                        * Vector3.forward * 2.2f;
                    fake.y = c.Pos.y;
                    Mirage(c, fake, 0.5f);
                }
                // Every fifth 0.1 s tick, each foe's hypnosis is renewed for 1 s and it is dazed
                // and hit for half the amount. That is two hits a second, so an amount of 18 gives
                // 18 per second per foe.
                if (tick % 5 == 0)
                {
                    foreach (DataHandler f in foes)
                    {
                        MC_AizenState.Hypnotise(f, 1f);
                        Daze(c, f, 0.5f, -0.6f, false);
                        Hit(c, f, c.amount * 0.5f, Vector3.zero);
                    }
                    // Two foes are picked at random with replacement. When both picks are the same
                    // foe that round has no cross-cut; otherwise v takes a further 0.4 of the
                    // amount, as if cut by u.
                    if (foes.Count >= 2)
                    {
                        DataHandler u = foes[Random.Range(0, foes.Count)], v = foes[Random.Range(0, foes.Count)];
                        if (u != v && MC_PFx.Alive(u) && MC_PFx.Alive(v))
                        {
                            Vector3 d = Flat(v.mainRig.position - u.mainRig.position);
                            MC_FxPlus.Beam(new Vector3[] { Chest(u), Chest(v) }, Mist, 0.06f, 0.2f, 0.7f);
                            Slash(Chest(v), d, new Vector3(1f, -0.6f, 0f), 0.9f, Mist);
                            MC_FloatText.Show(v.mainRig.transform, "illusion", Mist);
                            Hit(c, v, c.amount * 0.4f, d * 3f, 0f);
                        }
                    }
                }
                tick++;
                yield return new WaitForSeconds(0.1f);
            }
            look.End(0.6f);
        }

        // ------------------------------------------------------------ shatter
        // "Shatter, Kyoka Suigetsu": the release. The blade gathers mist for a moment, then it
        // bursts out and stays with him for the whole duration.
        private static IEnumerator Shatter(MC_AbilityCtx c)
        {
            float secs = Mathf.Max(2f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cut, 0.4f, 1f, 0.6f, NShatter);
            MC_AnimeKit.Root(c, 1f);
            float t0 = Time.time;
            // A 0.4 s charge drawing a 1.1 m white ray up from the hand every 0.05 s.
            while (Time.time < t0 + 0.4f && MC_PFx.Alive(c.data))
            {
                // The katana picking up mist: white rays running down the blade.
                Vector3 blade = Hand(c);
                MC_FxPlus.Beam(new Vector3[] { blade, blade + Vector3.up * 1.1f },
                    new Color(1f, 1f, 1f, 0.7f), 0.05f, 0.08f, 0.7f);
                MC_FxPlus.Glow(blade + Vector3.up * Random.value * 1.1f, Mist, 0.35f, 0.3f, false);
                yield return new WaitForSeconds(0.05f);
            }
            if (!MC_PFx.Alive(c.data)) { yield break; }
            MC_Banner.Show("SHATTER, KYOKA SUIGETSU", Mist);
            MC_Feel.PlayBass(c.Pos);
            MC_Vfx.HitStop(0.08f);
            MC_CrackOverlay crack = MC_CrackOverlay.Make(Mist, 0.3f);
            if (crack != null) { MC_PQ.Later(0.15f, crack.Shatter); }
            Vector3 from = Hand(c) + Vector3.up * 0.5f;
            MC_FxPlus.Streaks(from, Color.white, 30, 12f, 0.5f, 0.08f, 0.6f);
            MC_Vfx.Burst(from, Mist, 40, 9f, 0.25f, 0.8f, 0.4f, 0.6f);
            MC_FxPlus.Shockwave(c.Feet, 0.5f, 7f, Mist, 0.8f);
            MC_Waves.Ring(c.Pos + Vector3.up * 0.4f, 7f, 0.7f, 0.06f);
            MC_CamShake.FovPunch(-6f, 0.4f);
            // The release starts only after the charge finishes with him alive; a death during the
            // charge leaves it unset.
            MC_AizenState.Shatter(c.data, secs);
            // The mist stays with him for the whole thing.
            MC_AnimeKit.Aura(c, secs, Mist, 1.1f, 0.2f);
            if (c.data.mainRig != null) { MC_FxPlus.Puffs(c.data.mainRig.transform, A(Mist, 0.45f), secs, 16f, 1.4f, 0.4f); }
        }

        // ------------------------------------------------------------ chaos collapse
        // The final Kurohitsugi: the coffin closes round the whole arena rather than round
        // one target, and it stays shut for every blow of the gravity.
        private static IEnumerator Chaos(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spear, 0.3f, 1f, 0.8f, NChaos);
            // The charge is the duration, at least 1.5 s. He is rooted 1.4 s longer than that to
            // cover the 0.4 s lead-in and the 0.6 s blade volley.
            float charge = Mathf.Max(1.5f, c.duration);
            MC_AnimeKit.Root(c, charge + 1.4f);
            MC_Banner.Show("CHAOS COLLAPSE", Black);
            MC_Feel.PlayBass(c.Pos);
            float reach = Mathf.Max(6f, c.radius);
            // The box is centred 3 m above the ground so its walls surround bodies standing on it.
            Vector3 centre = MC_PFx.Ground(c.Pos) + Vector3.up * 3f;
            MC_PostFx look = MC_PostFx.Make("Chaos", -50f, new Color(0.8f, 0.78f, 0.9f), 16f,
                0.55f, new Color(0.05f, 0f, 0.1f), 0.4f, 0.3f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.5f, reach, Black, 1f);
            yield return new WaitForSeconds(0.4f);
            // With a reach of 18 the half size is 9.9. Coffin first places the walls 29.7 m out,
            // and the first Box call pulls them to 21.78 m, from where they close to 9.9 m.
            float half = reach * 0.55f;
            // The walls live charge + 1 s. Smash destroys them earlier on both paths below.
            MC_FxAnim[] walls = Coffin(centre, half, new Color(0.04f, 0.01f, 0.07f, 0.85f), charge + 1f);
            float t0 = Time.time;
            while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - t0) / charge;
                Box(walls, centre, Mathf.Lerp(half * 2.2f, half, u));
                // Everything inside is held and drawn in towards him.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, MC_PFx.Ground(c.Pos), reach))
                {
                    MC_TimedBuff b = MC_TimedBuff.For(d);
                    // Uses the same buff key as Reiatsu Pressure, so the two set the same entry.
                    if (b != null) { b.Set("mc_aiz_press", 0.3f, -0.3f, 0f, 0.5f); }
                    MC_UnitOps.Impulse(d, Flat(c.Pos - d.mainRig.position) * 0.4f);
                }
                yield return new WaitForSeconds(0.05f);
            }
            // On the caster's death the walls break and the look fades, with no damage.
            if (!MC_PFx.Alive(c.data))
            {
                Smash(walls);
                yield return new WaitForSeconds(0.6f);
                look.End(0.6f);
                yield break;
            }
            MC_CamShake.Shake(0.4f, 0.3f);
            // 24 blades 0.025 s apart, about 0.6 s, each from a random side. Sides pointing well
            // below the horizon are flipped up so blades never come up from under the floor.
            for (int i = 0; i < 24; i++)
            {
                Vector3 side = Random.onUnitSphere;
                if (side.y < -0.2f) { side.y = -side.y; }
                MC_FxPlus.Beam(new Vector3[] { centre + side * half * 1.4f, centre - side * half * 0.2f },
                    new Color(0.75f, 0.5f, 1f), 0.15f, 0.2f, 0.7f);
                if (i % 6 == 0) { MC_CamShake.Shake(0.15f, 0.1f); }
                yield return new WaitForSeconds(0.025f);
            }
            Smash(walls);
            MC_CrackOverlay burst = MC_CrackOverlay.Make(Reiatsu, 0.3f);
            if (burst != null) { MC_PQ.Later(0.12f, burst.Shatter); }
            MC_HeroFx.ImpactFrame(centre, Black, 1.6f);
            MC_InvertSphere.Make(centre, half, 0.12f, 0.35f);
            MC_Waves.Ring(MC_PFx.Ground(c.Pos) + Vector3.up * 0.5f, reach, 0.8f, 0.12f);
            MC_CamShake.Shake(0.9f, 0.6f);
            // Foes are searched again at the moment of impact, so only those still in reach are
            // hit.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, MC_PFx.Ground(c.Pos), reach))
            {
                MC_Vfx.Burst(Chest(d), Reiatsu, 20, 9f, 0.3f, 0.7f, 0.3f, 1f);
                Hit(c, d, c.amount, Vector3.up * 6f, 6f);
            }
            yield return new WaitForSeconds(0.6f);
            look.End(0.6f);
        }

        // ---- the charge every kido spell makes before it fires ----
        // Motes circle the casting hand in the spell's colour while the hand glows brighter.
        private static IEnumerator Chant(MC_AbilityCtx c, float seconds, Color col, bool offHand)
        {
            float t0 = Time.time;
            while (Time.time < t0 + seconds && MC_PFx.Alive(c.data))
            {
                // u goes from 0 to 1 over the chant. It shrinks the orbit from 0.5 m to 0.25 m and
                // grows both the motes and the hand glow.
                float u = (Time.time - t0) / seconds;
                Vector3 at = offHand ? OffHand(c) : Hand(c);
                // The motes circle in the upright plane across his facing, at 360 degrees per
                // second and 120 degrees apart.
                Vector3 across = Vector3.Cross(Vector3.up, c.Forward);
                for (int k = 0; k < 3; k++)
                {
                    float a = (Time.time * 360f + k * 120f) * Mathf.Deg2Rad;
                    Vector3 orbit = (across * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * (0.5f - 0.25f * u);
                    MC_FxPlus.Glow(at + orbit, col, 0.25f + 0.2f * u, 0.12f, k == 0);
                }
                MC_FxPlus.Glow(at, col, 0.4f + 0.8f * u, 0.1f, false);
                yield return new WaitForSeconds(0.04f);
            }
        }

        // ------------------------------------------------------------------ Rikujokoro
        private static IEnumerator Bind(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Stab, 0.3f, 1f, 0.5f, NBind);
            MC_AnimeKit.Root(c, 0.9f);
            MC_FloatText.Show(c.data.mainRig.transform, "Bakudo 61: Rikujokoro", Kido);
            Color light = new Color(1f, 0.95f, 0.6f);
            yield return R.StartCoroutine(Chant(c, 0.3f, light, false));
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) { yield break; }
            float secs = Mathf.Max(1f, c.duration);
            // The stun runs 0.4 s longer than the hold, which covers the 0.36 s it takes to place
            // the six bars.
            Stun(t, secs + 0.4f);
            // The spot he is pinned to is taken before the bars land, so being pushed during the
            // casting is undone later.
            Vector3 pinned = t.mainRig.position;
            // Six bars of light, one at a time, from six sides.
            for (int i = 0; i < 6 && MC_PFx.Alive(t); i++)
            {
                // Six bars, 60 degrees apart with up to 10 degrees of random swing, tipped a
                // little up or down.
                Vector3 from = Quaternion.Euler(0f, i * 60f + Random.Range(-10f, 10f), 0f) * Vector3.forward;
                Vector3 dir = (from + Vector3.up * Random.Range(-0.15f, 0.25f)).normalized;
                Vector3 at = Chest(t);
                MC_FxPlus.Beam(new Vector3[] { at + dir * 5f, at + dir * 0.6f }, A(light, 0.8f), 0.18f, 0.12f, 0.7f);
                // Each bar follows the target's rig with a fixed offset and lasts as long as the
                // hold plus 0.3 s.
                MC_FxAnim bar = Plane(at + dir * 0.75f, Vector3.up, dir, 0.35f, 1.5f, light, secs + 0.3f);
                bar.follow = t.mainRig.transform;
                bar.offset = dir * 0.75f + Vector3.up * 0.25f;
                MC_FxPlus.Glow(at + dir * 0.3f, Color.white, 0.8f, 0.15f, true);
                MC_CamShake.Shake(0.08f, 0.1f);
                yield return new WaitForSeconds(0.06f);
            }
            if (!MC_PFx.Alive(t)) { yield break; }
            // One hit for the full amount, after all six bars; nothing is dealt if the target dies
            // while they land.
            Hit(c, t, c.amount, Vector3.zero);
            Smack(Chest(t), c.Forward, light, 0.6f);
            // Held where it stood.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                // Every 0.1 s a target that has drifted more than 0.3 m sideways (0.09 squared) is
                // moved back and has its velocity cleared. Height is left free.
                Vector3 d = pinned - t.mainRig.position;
                d.y = 0f;
                if (d.sqrMagnitude > 0.09f) { MC_UnitOps.Move(t, d); }
                t.mainRig.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.1f);
            }
        }

        // ------------------------------------------------------------------ Sokatsui
        private static List<KeyValuePair<float, DataHandler>> OnLine(MC_AbilityCtx c, Vector3 from, Vector3 dir, float len, float width)
        {
            List<KeyValuePair<float, DataHandler>> hits = new List<KeyValuePair<float, DataHandler>>();
            Vector3 to = from + dir * len;
            // The search sphere is centred on the middle of the segment and reaches half its
            // length plus the width plus a metre, so it covers both ends. For len 18 and width 1.6
            // the radius is 11.6.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, (from + to) * 0.5f, len * 0.5f + width + 1f))
            {
                if (MC_AnimeKit.SegDist(Chest(f), from, to) < width)
                {
                    // The key is the projection onto dir. It can be a little below zero or above
                    // len for a chest just past an end but still within width.
                    hits.Add(new KeyValuePair<float, DataHandler>(
                        Vector3.Dot(Chest(f) - from, dir), f));
                }
            }
            hits.Sort(delegate(KeyValuePair<float, DataHandler> a, KeyValuePair<float, DataHandler> b)
            { return a.Key.CompareTo(b.Key); });
            return hits;
        }

        /// <summary>
        /// A cone of blue fire whose front moves down the line, so foes further away are hit later.
        /// </summary>
        private static IEnumerator Blue(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.3f, 1f, 0.5f, NBlue);
            MC_AnimeKit.Root(c, 1.1f);
            MC_FloatText.Show(c.data.mainRig.transform, "Hado 33: Sokatsui", Kido);
            Color blue = new Color(0.35f, 0.65f, 1f);
            yield return R.StartCoroutine(Chant(c, 0.3f, blue, false));
            if (!MC_PFx.Alive(c.data)) { yield break; }
            Vector3 from = Hand(c);
            // He aims at the target's chest if it still lives after the chant, and otherwise
            // straight ahead.
            Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - from).normalized : c.Forward;
            float len = Mathf.Max(5f, c.radius);
            MC_Fx3.FlameJet(from, dir, len, 14f, blue, 0.45f, 1f);
            MC_FxPlus.Glow(from, Color.white, 1.4f, 0.15f, true);
            MC_Waves.Ring(from, 1.5f, 0.3f, 0.04f);
            // A small backward recoil on him, away from the flattened firing direction.
            MC_UnitOps.Impulse(c.data, -Flat(dir) * 2f);
            List<KeyValuePair<float, DataHandler>> hits = OnLine(c, from, dir, len, 1.6f);
            // The front covers the whole length in 0.3 s. With len 18 it moves at 60 m/s, so a foe
            // 6 m along is hit about 0.1 s after the cast; any with a key of zero or less are hit
            // on the first frame.
            float speed = len / 0.3f;
            float t0 = Time.time;
            int next = 0;
            // Runs until every foe found on the line has had its turn. With no foes the loop is
            // skipped and the end burst shows at once.
            while (next < hits.Count)
            {
                float along = (Time.time - t0) * speed;
                while (next < hits.Count && hits[next].Key <= along)
                {
                    DataHandler f = hits[next].Value;
                    // A foe that died before the front reached it is skipped but still counted, so
                    // the loop moves on.
                    if (MC_PFx.Alive(f))
                    {
                        Hit(c, f, c.amount, dir * 6f, 2f);
                        // Burn uses a fixed 12 and the move's duration (at least 1 s); the entry's
                        // damage goes only to the direct hit.
                        MC_AnimeKit.Burn(c, f, 12f, Mathf.Max(1f, c.duration));
                        Smack(Chest(f), dir, blue, 0.5f);
                        R.StartCoroutine(MC_FxPlus.TintBody(f.unit, blue, Mathf.Max(1f, c.duration), 0.4f, 6f, 0.6f));
                    }
                    next++;
                }
                yield return null;
            }
            MC_Vfx.Burst(from + dir * len, blue, 20, 6f, 0.3f, 0.6f, -0.2f, 1f);
        }

        // ------------------------------------------------------------------ Raikoho
        private static IEnumerator Thunder(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.4f, 1f, 0.6f, NThunder);
            MC_AnimeKit.Root(c, 1.4f);
            MC_FloatText.Show(c.data.mainRig.transform, "Hado 63: Raikoho", Kido);
            Color gold = new Color(1f, 0.92f, 0.4f);
            // A charge of about 0.39 s: six rounds of forking lightning, growing from 0.8 m to
            // 1.55 m, with the glow on the hand getting brighter.
            for (int i = 0; i < 6; i++)
            {
                // Branches forking up out of the palms as the spell charges.
                MC_Vfx.Lightning(Hand(c), Hand(c) + Random.onUnitSphere * (0.8f + i * 0.15f), gold, 0.05f, 0.15f, 5, 0.3f);
                MC_Vfx.Lightning(OffHand(c), Hand(c), gold, 0.04f, 0.12f, 4, 0.2f);
                MC_FxPlus.Glow(Hand(c), gold, 0.5f + i * 0.25f, 0.15f, true);
                yield return new WaitForSeconds(0.065f);
            }
            if (!MC_PFx.Alive(c.data)) { yield break; }
            Vector3 from = Hand(c);
            Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - from).normalized : c.Forward;
            float len = Mathf.Max(5f, c.radius);
            Vector3 end = from + dir * len;
            // The bolt: a bright core, a white hot centre and four lightning passes along it.
            MC_FxPlus.Beam(new Vector3[] { from, end }, gold, 1.1f, 0.5f, 0.7f);
            MC_FxPlus.Beam(new Vector3[] { from, end }, Color.white, 0.35f, 0.55f, 0.7f);
            for (int i = 0; i < 4; i++)
            {
                MC_Vfx.Lightning(from, end, gold, 0.12f, 0.35f + i * 0.08f, 14, 0.9f);
            }
            MC_Fx3.AirBlast(from, dir, len, 8f, gold, 1f);
            MC_Waves.Ring(from, 3f, 0.4f, 0.06f);
            MC_Vfx.Flash(from, gold, 10f, 5f, 0.25f);
            MC_CamShake.Shake(0.45f, 0.4f);
            MC_CamShake.FovPunch(-5f, 0.3f);
            // Twice Sokatsui's recoil.
            MC_UnitOps.Impulse(c.data, -Flat(dir) * 4f);
            foreach (KeyValuePair<float, DataHandler> h in OnLine(c, from, dir, len, 1.7f))
            {
                DataHandler f = h.Value;
                Hit(c, f, c.amount, dir * 10f, 3f);
                Smack(Chest(f), dir, gold, 0.8f);
                R.StartCoroutine(MC_FxPlus.Crackle(f.mainRig.transform, gold, 0.6f, 0.08f, 0.9f));
            }
        }

        // ------------------------------------------------------------------ Kurohitsugi
        // A box of five planes around a centre.
        private static MC_FxAnim[] Coffin(Vector3 centre, float half, Color col, float life)
        {
            Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up };
            MC_FxAnim[] walls = new MC_FxAnim[dirs.Length];
            for (int i = 0; i < dirs.Length; i++)
            {
                // The roof faces straight up, so it is given forward as its up vector instead.
                Vector3 up = i == 4 ? Vector3.forward : Vector3.up;
                walls[i] = Plane(centre + dirs[i] * half * 3f, dirs[i], up, half * 2f, half * 2f, col, life);
            }
            return walls;
        }

        /// <summary>
        /// Moves each wall to dist from the centre along its own direction. The null check skips
        /// any wall whose piece is already gone.
        /// </summary>
        private static void Box(MC_FxAnim[] walls, Vector3 centre, float dist)
        {
            Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up };
            for (int i = 0; i < walls.Length; i++)
            {
                if (walls[i] != null) { walls[i].transform.position = centre + dirs[i] * dist; }
            }
        }

        /// <summary>
        /// Destroys the walls with a burst of dark streaks at each one. Walls that are already gone
        /// compare equal to null in Unity and are skipped.
        /// </summary>
        private static void Smash(MC_FxAnim[] walls)
        {
            foreach (MC_FxAnim w in walls)
            {
                if (w != null)
                {
                    MC_FxPlus.Streaks(w.transform.position, new Color(0.15f, 0.05f, 0.25f), 10, 7f, 0.5f, 0.12f, 0.8f);
                    Object.Destroy(w.gameObject);
                }
            }
        }

        /// <summary>
        /// Boxes the target's area, holds everyone inside it, closes the walls, then strikes with
        /// sixteen blades and hits those caught.
        /// </summary>
        private static IEnumerator Coffin(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Stab, 0.35f, 1f, 0.8f, NCoffin);
            MC_AnimeKit.Root(c, 2f);
            MC_FloatText.Show(c.data.mainRig.transform, "Hado 90: Kurohitsugi", Black);
            // If the target has died the coffin goes 6 m in front of him. It is moved onto the
            // target's chest again after the chant, in case the target moved.
            Vector3 centre = MC_PFx.Alive(t) ? Chest(t) : c.Pos + c.Forward * 6f;
            float r = Mathf.Max(2.5f, c.radius);
            // The wall half size is a third of the radius held between 1.1 and 2.5 m. r = 5 gives
            // 1.75, and r = 10 gives 2.5.
            float half = Mathf.Clamp(r * 0.35f, 1.1f, 2.5f);
            MC_FxPlus.GroundGlow(null, MC_PFx.Ground(centre), Reiatsu, r * 2f, 0.9f);
            yield return R.StartCoroutine(Chant(c, MC_AnimeKit.Charge(c, 0.35f), Reiatsu, false));
            if (!MC_PFx.Alive(c.data)) { yield break; }
            if (MC_PFx.Alive(t)) { centre = Chest(t); }
            // Who is inside is fixed here. Only these foes are pulled, and only these are hit at
            // the end, even if they later leave the box or others enter.
            List<DataHandler> inside = MC_AnimeKit.Foes(c, centre, r);
            // Stun of 1.2 s plus the duration, at least 0.5 s. A duration of 1.5 gives 2.7 s,
            // which outlasts the close and the blades.
            foreach (DataHandler f in inside) { Stun(f, 1.2f + Mathf.Max(0.5f, c.duration)); }
            MC_FxAnim[] walls = Coffin(centre, half, new Color(0.05f, 0.02f, 0.09f, 0.95f), 2.5f);
            // The walls close in over 0.4 seconds.
            float t0 = Time.time;
            while (Time.time < t0 + 0.4f)
            {
                float u = (Time.time - t0) / 0.4f;
                // Squared easing, so the walls start slowly and close fast, from 3 × half to half
                // over 0.4 s.
                Box(walls, centre, Mathf.Lerp(half * 3f, half, u * u));
                foreach (DataHandler f in inside)
                {
                    if (MC_PFx.Alive(f)) { MC_UnitOps.Impulse(f, Flat(centre - f.mainRig.position) * 3f); }
                }
                yield return null;
            }
            // Snaps the walls to their final distance, since the last frame of the loop can stop
            // short of u = 1.
            Box(walls, centre, half);
            MC_CamShake.Shake(0.3f, 0.2f);
            MC_Vfx.HitStop(0.06f);
            // Planes from every side: sixteen lines of light, one after another.
            for (int i = 0; i < 16; i++)
            {
                Vector3 side = Random.onUnitSphere;
                if (side.y < -0.2f) { side.y = -side.y; }
                MC_FxPlus.Beam(new Vector3[] { centre + side * half * 2.4f, centre - side * half * 0.4f },
                    new Color(0.75f, 0.5f, 1f), 0.09f, 0.18f, 0.7f);
                MC_FxPlus.Glow(centre + side * half, Reiatsu, 0.6f, 0.15f, true);
                if (i % 4 == 0) { MC_CamShake.Shake(0.1f, 0.08f); }
                yield return new WaitForSeconds(0.035f);
            }
            Smash(walls);
            MC_HeroFx.ImpactFrame(centre, Black, 1.2f);
            MC_InvertSphere.Make(centre, half * 1.8f, 0.08f, 0.25f);
            MC_Vfx.Burst(centre, Reiatsu, 30, 9f, 0.3f, 0.7f, 0.2f, half);
            MC_CamShake.Shake(0.4f, 0.4f);
            foreach (DataHandler f in inside)
            {
                if (MC_PFx.Alive(f))
                {
                    Hit(c, f, c.amount, Vector3.up * 4f, 3f);
                    R.StartCoroutine(MC_FxPlus.TintBody(f.unit, Reiatsu, 0.8f, 0.5f, 0f, 0.4f));
                }
            }
        }

        // ------------------------------------------------------------------ Shunpo Cut
        private static IEnumerator Shunpo(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Flash, 0.1f, 1f, 0.35f, NShunpo);
            Vector3 before = c.Pos;
            MC_Vfx.Burst(before + Vector3.up, Mist, 10, 5f, 0.2f, 0.4f, 0.1f, 0.2f);
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.6f, Color.white, 0.25f);
            // The burst at the start spot shows even when the move stops here because the caster
            // or target has died.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) { yield break; }
            // 1.4 m behind the target by its flattened facing, reached in three frames.
            Vector3 behind = t.mainRig.position - Flat(t.mainRig.transform.forward) * 1.4f;
            yield return R.StartCoroutine(Dash(c, behind - c.Pos, 3, Color.white));
            // A faint line from where he stood to where he is now, drawn after the dash so it
            // spans the whole jump.
            MC_FxPlus.Beam(new Vector3[] { before + Vector3.up, c.Pos + Vector3.up },
                new Color(1f, 1f, 1f, 0.45f), 0.15f, 0.25f, 0.7f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cut, 0.05f, 1f, 0.3f, "Aizen Slash");
            yield return new WaitForSeconds(0.08f);
            if (MC_PFx.Alive(t))
            {
                Vector3 d = Flat(t.mainRig.position - c.Pos);
                Hit(c, t, c.amount, d * 5f, 2f);
                Slash(Chest(t), d, new Vector3(1f, 1.2f, 0f), 1.3f, Mist);
                Smack(Chest(t), d, Mist, 0.8f);
                MC_HeroFx.ImpactFrame(Chest(t), Mist, 0.7f);
            }
        }

        // ------------------------------------------------------------------ Reiatsu
        private static IEnumerator Pressure(MC_AbilityCtx c)
        {
            // MC_Shape.Cast runs the casting pose and banner. Radius and duration are held to at
            // least 3 m and 1 s.
            MC_Shape.Cast(c, MC_PoseLib.Arch.Iai, 0.7f, NPressure, "REIATSU", Reiatsu);
            float r = Mathf.Max(3f, c.radius);
            float secs = Mathf.Max(1f, c.duration);
            MC_FxPlus.Pillar(c.Feet, Reiatsu, 0.9f, 7f, 0.9f);
            MC_Shape.Release(c.Pos, r, Reiatsu, 1.2f);
            MC_CamShake.FovPunch(-5f, 0.35f);
            yield return new WaitForSeconds(0.15f);
            // The victims are fixed after a 0.15 s pause. Only these are pressed for the rest of
            // the move, even if they leave the radius.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, r);
            foreach (DataHandler d in foes)
            {
                Hit(c, d, c.amount, Vector3.zero);
                MC_TimedBuff b = MC_TimedBuff.For(d);
                // A slow on the shared "mc_aiz_press" key for the whole duration, plus a 0.5 s
                // stun and a downward shove.
                if (b != null) { b.Set("mc_aiz_press", 0.3f, -0.3f, 0f, secs); }
                MC_UnitOps.Impulse(d, Vector3.down * 5f);
                Stun(d, 0.5f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 1.4f, new Color(0.2f, 0.08f, 0.3f, 0.8f), 0.5f);
            }
            float end = Time.time + secs;
            // Every 0.4 s each live victim gets another downward push with random jitter, which
            // makes them shake in place.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                foreach (DataHandler d in foes)
                {
                    if (MC_PFx.Alive(d))
                    {
                        MC_UnitOps.Impulse(d, Vector3.down * 1.5f + Random.insideUnitSphere * 0.6f);
                        MC_FxPlus.GroundGlow(null, MC_PFx.Ground(d.mainRig.position), Reiatsu, 1.4f, 0.5f);
                    }
                }
                yield return new WaitForSeconds(0.4f);
            }
        }

        // ------------------------------------------------------------------ Chrysalis Cocoon
        private static IEnumerator Cocoon(MC_AbilityCtx c)
        {
            // The shell and root last the duration, at least 2 s. While the shell is set,
            // MC_AizenState decides how damage to him is reduced.
            float secs = Mathf.Max(2f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Kamehame, 0.2f, 1f, 0.4f, NCocoon);
            MC_AnimeKit.Root(c, secs);
            MC_Banner.Show("CHRYSALIS", Gold);
            MC_AizenState.Shell(c.data, secs);
            MC_FxAnim shell = MC_FxPlus.Piece("MC_AizenCocoon", MC_Stands.Sphere, MC_FxPlus.HexTex,
                A(Gold, 0.5f), c.Pos + Vector3.up * 0.3f, Quaternion.identity, secs + 0.1f);
            // The sphere grows from 0.5 to 2.6 with a strong ease, follows his rig, pulses and
            // spins. It lives 0.1 s past the shell, but is destroyed below when the loop ends.
            shell.from = Vector3.one * 0.5f;
            shell.to = Vector3.one * 2.6f;
            shell.easePow = 8f;
            shell.follow = c.data.mainRig.transform;
            shell.offset = Vector3.up * 0.3f;
            shell.pulse = 0.3f;
            shell.spin = 25f;
            float t0 = Time.time;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - t0) / secs;
                // The number of cracks per tick grows from 1 at the start to 5 at the end as the
                // cocoon nears bursting.
                int n = 1 + Mathf.RoundToInt(u * 4f);
                for (int k = 0; k < n; k++)
                {
                    Vector3 a = Random.onUnitSphere, b = (a + Random.insideUnitSphere * 0.35f).normalized;
                    Vector3 mid = c.Pos + Vector3.up * 0.3f;
                    MC_FxPlus.Beam(new Vector3[] { mid + a * 1.3f, mid + b * 1.3f },
                        Color.white, 0.03f + 0.03f * u, 0.15f, 0.7f);
                }
                // Heals 0.0288 of max health each 0.12 s tick, about 0.24 of max health per second
                // if the ticks keep time.
                MC_PFx.Heal(c.data, c.data.maxHealth * 0.03f * 0.12f * 8f);
                yield return new WaitForSeconds(0.12f);
            }
            // The shell is cleared after the loop whether he lived or died, so the damage
            // reduction never outlasts the cocoon.
            MC_AizenState.Shell(c.data, 0f);
            if (shell != null) { Object.Destroy(shell.gameObject); }
            // It opens rather than fading out: the whole outside catches it.
            if (MC_PFx.Alive(c.data))
            {
                float reach = Mathf.Max(3f, c.radius);
                MC_HeroFx.ImpactFrame(c.Pos + Vector3.up, Gold, 1.1f);
                MC_FxPlus.Streaks(c.Pos + Vector3.up, Gold, 40, 12f, 0.6f, 0.1f, 0.8f);
                MC_FxPlus.Shockwave(c.Feet, 0.5f, reach, Gold, 0.6f);
                MC_Vfx.Flash(c.Pos + Vector3.up, Gold, 10f, 5f, 0.3f);
                MC_CamShake.Shake(0.4f, 0.4f);
                foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, reach))
                {
                    Hit(c, f, c.amount, Flat(f.mainRig.position - c.Pos) * 8f, 4f);
                }
            }
        }

        // ------------------------------------------------------------------ Reiatsu Wings
        private static IEnumerator Wings(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cut, 0.4f, 1f, 0.5f, NWings);
            MC_AnimeKit.Root(c, 1.1f);
            // Uses the target directly. Run starts this only with a live target, and nothing waits
            // before this line.
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Transform body = c.data.mainRig.transform;
            // The wing root sits 0.9 m up and 0.35 m behind him along the facing.
            Vector3 rootOff = Vector3.up * 0.9f - dir * 0.35f;
            // Five shards a side flare out and up behind him.
            for (int i = 0; i < 5; i++)
            {
                // u runs 0 to 1 over the five pairs. Lower shards spread out sideways and longer
                // (2.4 m); higher ones point more upward and are shorter (1.8 m).
                float u = i / 4f;
                foreach (float sgn in new float[] { -1f, 1f })
                {
                    Vector3 d = (side * sgn * (1f - u * 0.5f) + Vector3.up * (0.25f + u * 0.9f) - dir * 0.3f).normalized;
                    float len = 2.4f - u * 0.6f;
                    MC_FxAnim wing = Plane(c.Pos + rootOff + d * len * 0.5f, dir, d, 0.35f, len,
                        A(Reiatsu, 0.85f), 0.75f);
                    // Each shard follows his rig with the same offset it was placed at, so the
                    // wings move with him for their 0.75 s.
                    wing.follow = body;
                    wing.offset = rootOff + d * len * 0.5f;
                    MC_FxPlus.Glow(c.Pos + rootOff + d * len, Color.white, 0.4f, 0.4f, true);
                }
                yield return new WaitForSeconds(0.06f);
            }
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(c.data)) { yield break; }
            // The sweep: a fan of blades left to right.
            float reach = Mathf.Max(3f, c.radius);
            // The foes are fixed once, with a set so each is hit at most once over the seven
            // steps.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, reach);
            HashSet<DataHandler> done = new HashSet<DataHandler>();
            MC_CamShake.Shake(0.3f, 0.3f);
            for (int k = 0; k <= 6; k++)
            {
                // Seven steps from -80 to +80 degrees, about 26.7 degrees apart and 0.03 s each.
                float ang = Mathf.Lerp(-80f, 80f, k / 6f);
                Vector3 d = Quaternion.Euler(0f, ang, 0f) * dir;
                // d2 trails the blade by 27 degrees and draws the arc of the fan behind it.
                Vector3 d2 = Quaternion.Euler(0f, ang - 27f, 0f) * dir;
                Vector3 at = c.Pos + Vector3.up * 0.6f;
                MC_FxPlus.Beam(new Vector3[] { at + d2 * reach * 0.95f, at + Vector3.Slerp(d2, d, 0.5f) * reach, at + d * reach * 0.95f },
                    Reiatsu, 0.5f, 0.25f, 0.7f);
                MC_FxPlus.Beam(new Vector3[] { at + d * 0.6f, at + d * reach }, A(Color.white, 0.7f), 0.12f, 0.15f, 0.7f);
                foreach (DataHandler f in foes)
                {
                    if (done.Contains(f) || !MC_PFx.Alive(f)) { continue; }
                    Vector3 fl = Flat(f.mainRig.position - c.Pos);
                    float a = Vector3.SignedAngle(dir, fl, Vector3.up);
                    // A foe is hit on the first step whose angle has passed its own bearing. A foe
                    // at -10 degrees is skipped at -26.7 and hit at 0. Foes more than 80 degrees
                    // off his facing are never hit, even within reach.
                    if (a <= ang && a >= -80f && a <= 80f)
                    {
                        done.Add(f);
                        Hit(c, f, c.amount, (fl + d) * 4f, 3f);
                        Smack(Chest(f), d, Reiatsu, 0.6f);
                    }
                }
                yield return new WaitForSeconds(0.03f);
            }
            MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos + dir * reach * 0.5f), 0.5f, reach * 0.6f, Reiatsu, 0.4f);
        }

        // ------------------------------------------------------------------ Hogyoku Pulse
        private static IEnumerator Pulse(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Iai, 0.3f, 1f, 0.4f, NPulse);
            MC_AnimeKit.Root(c, 1f);
            float reach = Mathf.Max(3f, c.radius);
            // Two beats: the Hogyoku flares, then the ring goes out.
            for (int k = 0; k < 2; k++)
            {
                Vector3 h = c.Pos + Vector3.up * 0.3f;
                MC_FxPlus.Glow(h, Gold, 0.9f + k * 0.4f, 0.2f, true);
                MC_Waves.Ring(h, 1.2f + k * 0.6f, 0.3f, 0.03f);
                MC_CamShake.Shake(0.08f, 0.1f);
                yield return new WaitForSeconds(0.17f);
            }
            if (!MC_PFx.Alive(c.data)) { yield break; }
            Vector3 at = c.Pos + Vector3.up * 0.3f;
            MC_HeroFx.ImpactFrame(at, Gold, 1.2f);
            MC_InvertSphere.Make(at, reach * 0.5f, 0.1f, 0.25f);
            MC_FxPlus.Shockwave(c.Feet, 0.5f, reach, Gold, 0.6f);
            MC_Waves.Ring(at, reach, 0.7f, 0.1f);
            MC_CamShake.Shake(0.45f, 0.4f);
            // Adds up the base amount for each foe hit, before Hit applies Mult.
            float spent = 0f;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, reach))
            {
                Hit(c, f, c.amount, Flat(f.mainRig.position - c.Pos) * 10f, 4f);
                spent += c.amount;
                Smack(Chest(f), Flat(f.mainRig.position - c.Pos), Gold, 0.4f);
                MC_FxPlus.Beam(new Vector3[] { Chest(f), at }, A(Gold, 0.5f), 0.08f, 0.4f, 0.7f);
            }
            // He feeds back on what he spent.
            MC_PFx.Heal(c.data, spent * 0.15f);
        }

        // ------------------------------------------------------------------ Reiatsu Overload
        private static IEnumerator Overload(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spear, 0.3f, 1f, 0.8f, NOverload);
            float reach = Mathf.Max(5f, c.radius);
            // The charge is the duration, at least 1 s. The root adds 1.5 s to cover the strikes
            // that follow.
            float charge = Mathf.Max(1f, c.duration);
            Vector3 centre = MC_PFx.Ground(c.Pos);
            MC_AnimeKit.Root(c, charge + 1.5f);
            MC_Banner.Show("REIATSU OVERLOAD", Reiatsu);
            MC_Feel.PlayBass(c.Pos);
            MC_PostFx look = MC_PostFx.Make("Overload", -25f, new Color(0.95f, 0.9f, 1f), 14f,
                0.45f, new Color(0.2f, 0.05f, 0.35f), 0.35f, 0.3f);
            MC_FxPlus.Shockwave(centre, 0.5f, reach, Reiatsu, 1f);
            // The pillar on him lasts the charge plus 0.3 s.
            MC_FxPlus.Pillar(centre, Reiatsu, 1.2f, 14f, charge + 0.3f);
            // The charge: streaks drawn in to him and the ground lit under every enemy.
            float t0 = Time.time;
            while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - t0) / charge;
                for (int k = 0; k < 3; k++)
                {
                    // Streaks start from random points around him that get closer as the charge
                    // builds (3 m down to 1 m), and each reaches 60% of the way to his chest.
                    Vector3 from = c.Pos + Random.insideUnitSphere * (3f - 2f * u) + Vector3.up;
                    MC_FxPlus.Beam(new Vector3[] { from, Vector3.Lerp(from, c.Pos + Vector3.up, 0.6f) },
                        A(Reiatsu, 0.7f), 0.05f, 0.15f, 0.7f);
                }
                foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, reach))
                {
                    // The ground glow under each foe brightens (alpha 0.3 to 0.9) and widens as
                    // the charge builds.
                    MC_FxPlus.GroundGlow(null, MC_PFx.Ground(f.mainRig.position), A(Reiatsu, 0.3f + 0.6f * u), 1.2f + u, 0.2f);
                }
                MC_CamShake.Shake(0.04f + 0.08f * u, 0.15f);
                yield return new WaitForSeconds(0.15f);
            }
            // After a death during the charge there are no strikes, but the wait and the look's
            // End below still run.
            if (MC_PFx.Alive(c.data))
            {
                // Then it comes down: a pillar on each one in turn.
                MC_HeroFx.ImpactFrame(centre + Vector3.up * 2f, Reiatsu, 1.4f);
                MC_Waves.Ring(centre + Vector3.up * 0.5f, reach, 0.8f, 0.12f);
                // Foes are sorted by squared distance from the centre, so pillars fall nearest
                // first. Foes at 3 m and 5 m are struck in that order.
                List<DataHandler> foes = MC_AnimeKit.Foes(c, centre, reach);
                foes.Sort(delegate(DataHandler a, DataHandler b)
                {
                    return (a.mainRig.position - centre).sqrMagnitude.CompareTo(
                        (b.mainRig.position - centre).sqrMagnitude);
                });
                foreach (DataHandler f in foes)
                {
                    // Foes and the caster are checked at each strike. A skipped foe also skips the
                    // 0.08 s gap, so after his death the rest go by in the same frame.
                    if (MC_PFx.Alive(f) && MC_PFx.Alive(c.data))
                    {
                        Vector3 p = MC_PFx.Ground(f.mainRig.position);
                        MC_FxPlus.Pillar(p, Reiatsu, 1f, 12f, 0.7f);
                        MC_FxPlus.Pillar(p, Color.white, 0.35f, 12f, 0.5f);
                        MC_FxPlus.Shockwave(p, 0.3f, 2.5f, Reiatsu, 0.4f);
                        Hit(c, f, c.amount, Flat(f.mainRig.position - centre) * 7f, 6f);
                        Smack(Chest(f), Vector3.down, Reiatsu, 0.6f);
                        yield return new WaitForSeconds(0.08f);
                    }
                }
            }
            // Reached on every path, so the screen look made at the start is always released.
            yield return new WaitForSeconds(0.5f);
            look.End(0.6f);
        }
    }
}
