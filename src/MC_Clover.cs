/*
 * Turns a named ability into timed spell effects for two casters, one with time-themed spells and
 * one with dark, soul-draining ones. Run matches the ability name against the string constants and
 * starts the matching coroutine on the shared runner R, so each spell plays out over later frames
 * after Run has returned. The coroutines all use the same small helpers for status effects (stun,
 * slow, silence, pinning) and for drawing (clock faces, glyphs, cuts, impacts), and most damage
 * goes through MC_AnimeKit.Hurt. The ward spell and WardAbsorbs share two static dictionaries
 * keyed by the warded unit. The ward coroutine writes those entries and removes them when it ends,
 * and WardAbsorbs reads them on each incoming hit, so hits are only undone while a ward coroutine
 * is running for that unit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Julius' time magic and the Lich's dark grimoire.
    // The game cannot freeze or reverse time, so these are stand-ins: Stasis holds
    // the foes in a glyph and pins them, Rewind sets bodies back to recorded snapshots.
    public static class MC_Clover
    {
        // ===== grimoire-wielder's time (Julius) =====
        public const string NJulius = "Wizard King's Grimoire";
        /// <summary>
        /// Each name constant is used both as the entry's name in Entries and as a case label in
        /// Run, so both sides stay in step when a string is edited; the same constant is also
        /// passed as the label for pose playback.
        /// </summary>
        public const string NRewind = "Time Rewind";
        public const string NStasis = "Chrono Stasis";
        public const string NWard = "Reversal Ward";
        public const string NAnomaly = "Chrono Anomaly";
        public const string NEchoes = "Echoes of the Past";
        public const string NDilation = "Time Dilation";
        public const string NBarrage = "Clockwork Barrage";
        public const string NWorld = "World Rewind";

        // ===== the Lich =====
        public const string NLich = "Undying Soul";
        /// <summary>
        /// The dark spells' names follow the same rule: they are keys for Run's switch and labels
        /// for pose playback, so each value must stay distinct from every other name here.
        /// </summary>
        public const string NDrain = "Soul Drain";
        public const string NZone = "Mana Zone";
        public const string NBone = "Bone Lance";
        public const string NDecay = "Curse of Decay";
        public const string NWraiths = "Reaper Wraiths";
        public const string NWave = "Death Wave";
        public const string NBind = "Soul Bind";
        public const string NDominion = "Dominion of the Dead";

        /// <summary>
        /// Gold and Chrono colour the time spells and Dark and Soul colour the dark ones; the same
        /// colour is passed to the grimoire cast in Run and to that spell's effects, and A()
        /// derives translucent versions from them.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.85f, 0.35f); // Julius
        internal static readonly Color Chrono = new Color(0.75f, 0.65f, 1f);
        internal static readonly Color Dark = new Color(0.42f, 0.12f, 0.62f); // the Lich
        internal static readonly Color Soul = new Color(0.45f, 1f, 0.6f);

        /// <summary>
        /// Every spell coroutine, and the extra coroutines those spells start, is run through this
        /// property, which forwards to MC_AbilityKit.Runner.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// This category string is shared by every entry except the two passives, which pass a
        /// different category literal.
        /// </summary>
        private const string BC = "Black Clover";

        /// <summary>
        /// Each entry gives a name, category, aim mode and description, then labelled values. The
        /// labels match the context fields the coroutines below read: damage goes with c.amount,
        /// radius or reach with c.radius, seconds with c.duration, and counts with c.count. A pair
        /// whose label is null goes unused. The drain entry's damage is spread so the total comes
        /// to roughly the listed 90 (see Drain).
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            MC_AnimeKit.A(NJulius, "Mob Psycho", AbAim.Self, "Passive for Julius: a golden grimoire floats at his side and opens with every spell. Once per battle a killing blow is undone: he rewinds a few seconds, back to where and how he was, and the battle goes on.", null, 0, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NRewind, BC, AbAim.Self, "Turns his own time back: he returns to where he stood, and with the health he had, a few seconds ago.", null, 0, null, 0f, "Back (s)", 4f, null, 0),
            MC_AnimeKit.A(NStasis, BC, AbAim.Aimed, "Stops time for the enemies around the target: they stand frozen in a clock glyph, then take a blow all at once when time moves again.", "Damage when it resumes", 70, "Radius (m)", 9f, "Frozen for (s)", 3.5f),
            MC_AnimeKit.A(NWard, BC, AbAim.Self, "A dome of reversed time: hits are undone before they land, and each one lashes the attacker with a short stasis. Breaks after a few hits.", null, 0, null, 0f, "Lasts (s)", 6f, "Hits it takes", 5),
            MC_AnimeKit.A(NAnomaly, BC, AbAim.Aimed, "Opens a field where time crawls: enemies inside move and strike at a fraction of their speed and are worn down.", "Damage per second", 14, "Radius (m)", 7f, "Lasts (s)", 6f),
            MC_AnimeKit.A(NEchoes, BC, AbAim.Aimed, "Past Julius flashes in: echoes of himself strike the target from every side, one after another.", "Damage per echo", 55, "Reach (m)", 14f, null, 0, "Echoes", 4),
            MC_AnimeKit.A(NDilation, BC, AbAim.Self, "Speeds his own time up: he moves and strikes much faster for a while, in a trail of gold afterimages.", null, 0, null, 0f, "Lasts (s)", 8f, null, 0),
            MC_AnimeKit.A(NBarrage, BC, AbAim.Aimed, "Rifts open in the air around the target and clock-hand spears of light fall through them.", "Damage per spear", 40, "Reach (m)", 18f, null, 0, "Spears", 7),
            MC_AnimeKit.A(NWorld, BC, AbAim.Self, "Rewinds the field: allies return to where they were and to the health they had, enemies are dragged back and held still for a moment.", "Damage to enemies", 40, "Radius (m)", 20f, "Back (s)", 5f),
            MC_AnimeKit.A(NLich, "Mob Psycho", AbAim.Self, "Passive for the Lich: a dark grimoire floats at his side. The first killing blow does not kill him: he falls apart, is reborn from his own soul, rises at half health and unleashes a wave of death. The battle goes on.", null, 0, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NDrain, BC, AbAim.Aimed, "A beam rips the soul out of the target: it takes damage over a few seconds and the Lich heals for all of it.", "Damage", 90, "Reach (m)", 12f, "Lasts (s)", 3f),
            MC_AnimeKit.A(NZone, BC, AbAim.Aimed, "Black mana pours over the ground: enemies in it rot and cannot use their abilities.", "Damage per second", 14, "Radius (m)", 7f, "Lasts (s)", 8f),
            MC_AnimeKit.A(NBone, BC, AbAim.Aimed, "A row of bone lances tears up out of the ground along the way to the target.", "Damage per lance", 70, "Reach (m)", 15f, null, 0, "Lances", 5),
            MC_AnimeKit.A(NDecay, BC, AbAim.Aimed, "Marks the target with decay: it rots harder every second, and when it dies the rot jumps to the nearest enemy.", "Damage per second", 9, "Reach (m)", 14f, "Lasts (s)", 8f),
            MC_AnimeKit.A(NWraiths, BC, AbAim.Self, "Calls reaper wraiths that circle him, then dart out and cut the nearest enemies with their scythes.", "Damage per cut", 40, "Reach (m)", 14f, "Lasts (s)", 6f, "Wraiths", 3),
            MC_AnimeKit.A(NWave, BC, AbAim.Self, "A ring of black mana bursts out of him: enemies are thrown back, hurt and silenced for a moment.", "Damage", 100, "Radius (m)", 10f, "Silence (s)", 1.5f),
            MC_AnimeKit.A(NBind, BC, AbAim.Aimed, "Binds the target's soul: it cannot move, then the Lich tears a piece out of it and heals.", "Damage", 90, "Reach (m)", 12f, "Bound for (s)", 3f),
            MC_AnimeKit.A(NDominion, BC, AbAim.Self, "The arena becomes his domain: souls rise from the ground, every enemy inside slows, rots and cannot cast, and he heals from their pain.", "Damage per second", 22, "Radius (m)", 14f, "Lasts (s)", 10f),
        };

        /// <summary>
        /// Both dictionaries are keyed by the warded unit's DataHandler, and both are handed to
        /// MC_BattleReset.Track when they are created. WardAbsorbs needs an entry in both
        /// dictionaries before it will undo a hit.
        /// </summary>
        private static readonly Dictionary<DataHandler, int> wardHits = MC_BattleReset.Track<DataHandler, int>(new Dictionary<DataHandler, int>());
        private static readonly Dictionary<DataHandler, float> wardUntil = MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Run returns false when the action or context is null, when the caster has no main rig,
        /// or when the name matches no case. Every recognised name returns true, even when an aimed
        /// spell has no living target and so starts no coroutine.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            // The target is read once from the caster's current targetData. Aimed spells check
            // hasFoe before they start, but the coroutines check liveness again themselves,
            // because the target can die during a wind-up.
            DataHandler foe = c.data.targetData; bool hasFoe = MC_PFx.Alive(foe);
            switch (a.Name)
            {
                // ---- passives ----
                case NJulius: MC_Undying.Wear(c, 2); return true;
                // The two passives only call MC_Undying.Wear, with a different integer argument
                // each, and start no coroutine of their own.
                case NLich: MC_Undying.Wear(c, 1); return true;

                // ---- rewind ----
                case NRewind: Cast(c, Chrono); R.StartCoroutine(RewindSelf(c)); return true;
                // For aimed spells the grimoire cast effect plays even when there is no living
                // foe; only the coroutine is skipped.
                case NStasis: Cast(c, Chrono); if (hasFoe) R.StartCoroutine(Stasis(c, foe)); return true;
                case NWard: Cast(c, Gold); R.StartCoroutine(Ward(c)); return true;
                case NAnomaly: Cast(c, Chrono); if (hasFoe) R.StartCoroutine(Anomaly(c, foe)); return true;
                case NEchoes: Cast(c, Gold); if (hasFoe) R.StartCoroutine(Echoes(c, foe)); return true;
                case NDilation: Cast(c, Gold); R.StartCoroutine(Dilation(c)); return true;
                case NBarrage: Cast(c, Chrono); if (hasFoe) R.StartCoroutine(Barrage(c, foe)); return true;
                case NWorld: Cast(c, Chrono); R.StartCoroutine(WorldRewind(c)); return true;

                // ---- dark ----
                case NDrain: Cast(c, Soul); if (hasFoe) R.StartCoroutine(Drain(c, foe)); return true;
                case NZone: Cast(c, Dark); if (hasFoe) R.StartCoroutine(Zone(c, foe)); return true;
                case NBone: Cast(c, Dark); if (hasFoe) R.StartCoroutine(Bone(c, foe)); return true;
                // Decay starts at depth 0. That depth gives it the pose and wind-up, and allows it
                // up to two further jumps to new hosts.
                case NDecay: Cast(c, Soul); if (hasFoe) R.StartCoroutine(Decay(c, foe, 0)); return true;
                case NWraiths: Cast(c, Dark); R.StartCoroutine(Wraiths(c)); return true;
                case NWave: Cast(c, Dark); R.StartCoroutine(Wave(c)); return true;
                case NBind: Cast(c, Soul); if (hasFoe) R.StartCoroutine(Bind(c, foe)); return true;
                case NDominion: Cast(c, Dark); R.StartCoroutine(Dominion(c)); return true;
            }
            // Any name outside these cases returns false and shows no effect.
            return false;
        }

        // the grimoire casts in the spell's colour
        private static void Cast(MC_AbilityCtx c, Color col) { MC_Grimoire.Cast(c.data, col); }

        /// <summary>
        /// Flattens a direction onto the ground plane and normalises it. When the horizontal part
        /// is almost zero (squared length under 0.001), it returns world forward instead, so
        /// knockback always has a usable direction. For example, (0.01, 5, 0.01) flattens to about
        /// 0.014 long, so the result is Vector3.forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
        }
        /// <summary>
        /// The chest point is taken as 0.25 above the main rig. It is the aim point for beams,
        /// streaks and hit effects on bodies.
        /// </summary>
        private static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.25f; }
        /// <summary>
        /// The floating grimoire's position is the start and end point for the dark spells' beams
        /// and lightning.
        /// </summary>
        private static Vector3 Book(MC_AbilityCtx c) { return MC_Grimoire.Pos(c.data); }
        /// <summary>
        /// Uses the right hand's position when the rig has one, and otherwise one unit above the
        /// caster's position, so beams always have a start point.
        /// </summary>
        private static Vector3 Hand(MC_AbilityCtx c)
        {
            Transform h = c.data.rightHand != null ? c.data.rightHand.transform : null;
            return h != null ? h.position : c.Pos + Vector3.up;
        }
        /// <summary>
        /// Returns the same colour with its alpha replaced. This is how the translucent ghosts and
        /// glows are made from the four base colours.
        /// </summary>
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Builds the shared post-process look for the rewind-style spells. Each caller keeps the
        /// returned object and must call End on it, or the look stays on.
        /// </summary>
        private static MC_PostFx Grey()
        {
            return MC_PostFx.Make("Rewind", -55f, new Color(0.85f, 0.88f, 1f), 10f, 0.35f, new Color(0.15f, 0.05f, 0.2f), 0.4f, 0.15f);
        }

        /// <summary>
        /// The stun is a timed buff under the key "mc_stun" with all three values at zero, lasting
        /// the given seconds. If MC_TimedBuff.For returns null, the call does nothing.
        /// </summary>
        private static void Stun(DataHandler d, float seconds)
        {
            MC_TimedBuff b = MC_TimedBuff.For(d);
            if (b != null) b.Set("mc_stun", 0f, 0f, 0f, seconds);
        }
        /// <summary>
        /// The slow is a timed buff under its own key. The area spells reapply it every 0.5 s with
        /// 0.6 to 0.7 s durations, so it keeps running while a foe stays inside and lapses shortly
        /// after the foe leaves.
        /// </summary>
        private static void Slow(DataHandler d, float seconds)
        {
            MC_TimedBuff b = MC_TimedBuff.For(d);
            if (b != null) b.Set("mc_clv_slow", 0.25f, -0.5f, 0f, seconds);
        }
        /// <summary>
        /// Reuses the unit's MC_Silenced component or adds one. The Max means a later, shorter
        /// silence never cuts an existing one short: with until at 10, the time at 8 and seconds at
        /// 1, until stays 10.
        /// </summary>
        private static void Silence(DataHandler d, float seconds)
        {
            if (d == null || d.unit == null) return;
            MC_Silenced s = d.unit.GetComponent<MC_Silenced>() ?? d.unit.gameObject.AddComponent<MC_Silenced>();
            s.until = Mathf.Max(s.until, Time.time + seconds);
        }
        // hold every rig still: the frozen look and feel of a stopped body
        private static void Pin(DataHandler d)
        {
            // Zeroes linear and angular velocity on every rig once. Stasis and Bind call this on
            // every frame of their loops, which is what keeps the body held in place.
            if (d == null || d.allRigs == null) return;
            foreach (Rigidbody r in d.allRigs.AllRigs)
                if (r != null) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
        }

        // a hit's impact: punch, light, burst
        private static void Smack(Vector3 at, Color col, float big)
        {
            // The strength value `big` scales every part of the impact. For example, big 0.8 gives
            // a 0.07 s hit stop, a shake of 0.08 over 0.216 s, and 14 streaks.
            MC_Vfx.HitStop(0.03f + 0.05f * big);
            MC_CamShake.Shake(0.1f * big, 0.12f + 0.12f * big);
            MC_FxPlus.Glow(at, Color.white, 0.8f + big * 1.2f, 0.12f, true);
            MC_FxPlus.Glow(at, col, 0.7f + big, 0.3f, false);
            // The streak count is rounded from 6 + 10 × big, so a stronger hit throws out more
            // streaks.
            MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(6f + 10f * big), 8f, 0.3f, 0.06f, 0.4f);
        }

        // a sword of light: a line plus two crossing streaks, fading fast
        private static void Cut(Vector3 at, Vector3 dir, Color col, float size)
        {
            // The across vector is the horizontal perpendicular to dir. The callers pass flat
            // directions, so it is always well defined. The first beam bends through a point just
            // ahead of the hit point, and the second is a thin white core along the same slash.
            Vector3 across = Vector3.Cross(Vector3.up, dir).normalized;
            MC_FxPlus.Beam(new[] { at + Vector3.up * size - across * size * 0.6f, at + dir * 0.2f, at - Vector3.up * size * 0.7f + across * size * 0.7f },
                col, 0.12f, 0.22f, 0.7f);
            MC_FxPlus.Beam(new[] { at + Vector3.up * size * 0.9f - across * size * 0.5f,
                at - Vector3.up * size * 0.6f + across * size * 0.6f }, Color.white, 0.04f, 0.15f, 0.7f);
        }

        // a clock face: a few ticks with two hands turning
        private static void Clock(Vector3 ground, float r, float turns, Color col, float life)
        {
            // The long hand turns a full circle for each unit of `turns`, and the short hand turns
            // 30° per unit, a twelfth of that speed. Each line lives only for `life` seconds, so
            // callers redraw the clock on every frame or tick to animate it; negative turns run
            // the hands backwards.
            Vector3 c = ground + Vector3.up * 0.08f;
            MC_FxPlus.Beam(new[] { c, c + Quaternion.Euler(0f, turns * 360f, 0f) * Vector3.forward * r * 0.85f },
                col, 0.09f, life, 0.7f);
            MC_FxPlus.Beam(new[] { c, c + Quaternion.Euler(0f, turns * 30f, 0f) * Vector3.forward * r * 0.55f },
                col, 0.13f, life, 0.7f);
            // Stepping by 3 out of 12 draws only four tick marks, at 0°, 90°, 180° and 270°.
            for (int i = 0; i < 12; i += 3)
            {
                Vector3 d = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                MC_FxPlus.Beam(new[] { c + d * r * 0.8f, c + d * r }, col, 0.07f, life, 0.7f);
            }
        }

        /// <summary>
        /// Draws twelve glows evenly around the ring, with each third one (four in all) drawn
        /// larger. It adds two lines out from the centre and an outward shockwave, all lasting
        /// `life` seconds.
        /// </summary>
        internal static void Glyph(Vector3 ground, Color col, float radius, float life)
        {
            for (int i = 0; i < 12; i++)
            {
                // Converts the index to an angle in radians: i = 3 gives a quarter turn, which is
                // π/2.
                float a = i / 12f * Mathf.PI * 2f;
                MC_FxPlus.Glow(ground + new Vector3(Mathf.Cos(a), 0.05f, Mathf.Sin(a)) * radius, col,
                    i % 3 == 0 ? 0.55f : 0.3f, life);
            }
            // two cut lines out of the centre
            MC_FxPlus.Beam(new[] { ground + Vector3.up * 0.05f, ground + new Vector3(0.2f, 0.05f, 0.9f) * radius * 0.8f }, col, 0.06f, life, 0.7f);
            MC_FxPlus.Beam(new[] { ground + Vector3.up * 0.05f, ground + new Vector3(-0.8f, 0.05f, -0.1f) * radius * 0.6f }, col, 0.08f, life, 0.7f);
            // The shockwave grows from a fifth of the radius out to the full radius, in step with
            // the glyph's own lifetime.
            MC_FxPlus.Shockwave(ground, radius * 0.2f, radius, col, life);
        }

        /// <summary>
        /// Calls MC_Rewind.Want, then plays a 0.35 s wind-up before Restore asks MC_Rewind for a
        /// snapshot from the past. The look is ended on every path through this coroutine, even
        /// when the caster died during the wind-up.
        /// </summary>
        private static System.Collections.IEnumerator RewindSelf(MC_AbilityCtx c)
        {
            MC_Rewind.Want();
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.1f, 1f, 0.4f, NRewind);
            MC_Banner.Show("TIME REWIND", Chrono);
            MC_PostFx look = Grey();
            float t0 = Time.time;
            // The clock runs backwards at 3 turns per second, so it turns about one full turn back
            // during the 0.35 s wind-up.
            while (Time.time < t0 + 0.35f)
            {
                Clock(c.Feet, 1.8f, -(Time.time - t0) * 3f, Chrono, 0.06f);
                yield return null;
            }
            if (MC_PFx.Alive(c.data))
            {
                // The rewind goes back by c.duration seconds, but never less than 0.5 s: 4 stays
                // 4, and 0.2 becomes 0.5. onlyIfBetter is true, so the caster's health can only go
                // up. Restore returns false when no snapshot exists, and the "nothing to undo"
                // text then shows instead of the effects.
                bool ok = Restore(c.data, Mathf.Max(0.5f, c.duration), true, true);
                MC_FloatText.Show(c.data.mainRig.transform, ok ? "rewound" : "nothing to undo", Chrono);
                if (ok) { MC_CamShake.FovPunch(-6f, 0.3f); Glyph(c.Feet, Chrono, 2f, 0.6f); }
            }
            // Holds the grey look for another 0.4 s before it fades out over 0.4 s.
            yield return new WaitForSeconds(0.4f);
            look.End(0.4f);
        }

        // sets the body back to where it stood `back` seconds ago, leaving a ghost
        // and a trail of light; with onlyIfBetter the health is only ever raised
        internal static bool Restore(DataHandler d, float back, bool health, bool onlyIfBetter)
        {
            // Returns false and shows nothing when no snapshot exists for that time or the body
            // has no rig list. Otherwise it always returns true, even when the rig count has
            // changed and the pose cannot be restored.
            MC_Rewind.Snap snap = MC_Rewind.At(d, back);
            if (snap == null || d.allRigs == null) return false;
            Rigidbody[] rigs = d.allRigs.AllRigs;
            Vector3 from = d.mainRig.position;
            // The ghost is spawned before anything moves, so it marks the pose the body is
            // leaving.
            if (d.unit != null) MC_FxPlus.GhostUnit(d.unit, Vector3.zero, A(Chrono, 0.55f), 0.6f);
            // Positions are only applied when the snapshot holds exactly as many rigs as the body
            // has now, because index i must refer to the same rig in both. Every restored rig also
            // has its velocities zeroed, so it does not keep flying from where it was.
            if (snap.pos.Length == rigs.Length)
                for (int i = 0; i < rigs.Length; i++)
                    if (rigs[i] != null) { rigs[i].position = snap.pos[i]; rigs[i].rotation = snap.rot[i]; rigs[i].velocity = Vector3.zero; rigs[i].angularVelocity = Vector3.zero; }
            // The health written back is capped at maxHealth and floored at 1, so a rewind can
            // never kill. With onlyIfBetter, a snapshot at 30 leaves a unit at 50 unchanged, while
            // a snapshot at 80 raises a unit at 50 to 80 (with maxHealth 100).
            if (health && (!onlyIfBetter || snap.health > d.health))
                d.health = Mathf.Min(d.maxHealth, Mathf.Max(1f, snap.health));
            Vector3 to = d.mainRig.position;
            // The trail has one glow per 0.8 m travelled, clamped to between 1 and 10 steps. A 4 m
            // jump gives 5 steps and so 6 glows; glows further along last slightly longer.
            int steps = Mathf.Clamp(Mathf.RoundToInt((to - from).magnitude / 0.8f), 1, 10);
            for (int i = 0; i <= steps; i++)
                MC_FxPlus.Glow(Vector3.Lerp(from, to, i / (float)steps) + Vector3.up * 0.6f, A(Chrono, 0.7f), 0.45f, 0.3f + i * 0.04f);
            MC_FxPlus.Beam(new[] { from + Vector3.up, to + Vector3.up }, A(Chrono, 0.5f), 0.12f, 0.5f);
            MC_FxPlus.Glow(to, Chrono, 2.2f, 0.4f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(to), 0.2f, 1.6f, Chrono, 0.35f);
            return true;
        }

        /// <summary>
        /// The foes are gathered once, after the charge, so units that enter the glyph later are
        /// not frozen. The radius is at least 3 m and the freeze lasts at least 1 s.
        /// </summary>
        private static System.Collections.IEnumerator Stasis(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.15f, 1f, 0.5f, NStasis);
            MC_AnimeKit.Root(c, 0.9f);
            Vector3 centre = MC_PFx.Ground(t.mainRig.position);
            float r = Mathf.Max(3f, c.radius);
            MC_FxPlus.Beam(new[] { Hand(c), centre + Vector3.up }, Chrono, 0.08f, 0.3f);
            Glyph(centre, Chrono, r, 0.5f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.35f));
            MC_Banner.Show("TIME STOP", Chrono);
            MC_Feel.PlayBass(c.Pos);
            MC_CamShake.FovPunch(-8f, 0.35f);
            MC_PostFx look = Grey();
            float secs = Mathf.Max(1f, c.duration);
            // Only the units in this list are pinned each frame and hit when time resumes.
            List<DataHandler> held = MC_AnimeKit.Foes(c, centre, r);
            foreach (DataHandler h in held)
            {
                Stun(h, secs);
                R.StartCoroutine(MC_FxPlus.TintBody(h.unit, new Color(0.8f, 0.78f, 0.95f), secs, 0.6f, 0f, 0.6f));
            }
            float t0 = Time.time; float until = t0 + secs;
            // The freeze ends early if the caster dies, but the blow on release is still dealt
            // below.
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                Clock(centre, r, (Time.time - t0) * 0.08f, Chrono, 0.06f);
                foreach (DataHandler h in held) if (MC_PFx.Alive(h)) Pin(h);
                yield return null;
            }
            look.End(0.3f);
            MC_FxPlus.Shockwave(centre, 0.5f, r, Chrono, 0.4f);
            // Only frozen units still alive at release are damaged.
            foreach (DataHandler h in held)
            {
                if (!MC_PFx.Alive(h)) continue;
                // Each unit is knocked outward from the centre at 4 units of force. A unit
                // standing exactly on the centre is pushed along world forward, because of Flat's
                // fallback.
                MC_AnimeKit.Hurt(c, h, c.amount, Flat(h.mainRig.position - centre) * 4f, 3f);
                MC_FxPlus.Streaks(Chest(h), Chrono, 10, 7f, 0.3f, 0.06f, 0.3f);
            }
            Smack(centre + Vector3.up, Chrono, 0.8f);
        }

        /// <summary>
        /// Calls MC_Undying.InstallDefence before writing the ward entries. Casting again while a
        /// ward is up overwrites both entries, which resets the hit count and the end time.
        /// </summary>
        private static System.Collections.IEnumerator Ward(MC_AbilityCtx c)
        {
            MC_Undying.InstallDefence();
            float secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ShieldSlam, 0.1f, 1f, 0.4f, NWard);
            DataHandler me = c.data;
            wardUntil[me] = Time.time + secs;
            // The ward always takes at least one hit, even if c.count is 0.
            wardHits[me] = Mathf.Max(1, c.count);
            MC_Banner.Show("REVERSAL WARD", Gold);
            // The shield visual closes as soon as the caster dies, the entry is removed, or the
            // hits run out, so it can close before `secs` has passed.
            R.StartCoroutine(MC_FxPlus.Shield(c.Feet, 2.4f, secs, Gold, () => !MC_PFx.Alive(me) || !wardHits.ContainsKey(me) || wardHits[me] <= 0, me.mainRig.transform));
            MC_FxPlus.Orbit(me.mainRig.transform, Chrono, secs, 4, 1.6f, 90f, false);
            float until = Time.time + secs;
            float t0 = Time.time;
            // Checks every 0.1 s. Once WardAbsorbs uses up the last hit, the loop exits within
            // about 0.1 s and the entries are removed.
            while (Time.time < until && MC_PFx.Alive(me) && wardHits.ContainsKey(me) && wardHits[me] > 0)
            {
                Clock(MC_PFx.Ground(me.mainRig.position), 2.4f, -(Time.time - t0) * 0.5f, A(Gold, 0.7f), 0.12f);
                yield return new WaitForSeconds(0.1f);
            }
            // The ward counts as spent when it broke on hits rather than timing out. That picks
            // the larger burst (30 particles against 14).
            bool spent = wardHits.ContainsKey(me) && wardHits[me] <= 0;
            wardHits.Remove(me); wardUntil.Remove(me);
            if (me != null && me.mainRig != null)
            {
                MC_Vfx.Burst(Chest(me), Gold, spent ? 30 : 14, 7f, 0.25f, 0.6f, 0.2f, 1.5f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position), 1f, 4f, Gold, 0.4f);
            }
        }

        // undoes a hit while the victim's ward holds, and stuns the attacker
        internal static bool WardAbsorbs(DataHandler victim, ref float damage, Landfall.TABS.Unit damager)
        {
            // WardAbsorbs returns false and leaves the damage untouched unless both entries exist,
            // the end time has not passed, at least one hit is left, and the damage is positive.
            // On success it sets the damage to zero through the ref and uses up one hit. With 5
            // hits, the fifth absorbed hit leaves 0, and the ward coroutine then ends.
            if (victim == null) return false;
            float until; if (!wardUntil.TryGetValue(victim, out until) || Time.time > until) return false;
            int hits; if (!wardHits.TryGetValue(victim, out hits) || hits <= 0 || damage <= 0f) return false;
            damage = 0f;
            wardHits[victim] = hits - 1;
            Vector3 at = Chest(victim);
            MC_FxPlus.Glow(at, Gold, 3f, 0.3f, true);
            MC_Waves.Ring(at, 3f, 0.4f, 0.06f);
            MC_FloatText.Show(victim.mainRig.transform, "undone", Gold);
            // The attacker is stunned for 0.8 s only when it is known, alive and not the warded
            // unit itself, so self-inflicted damage is undone without stunning the victim.
            if (damager != null && damager.data != null && MC_PFx.Alive(damager.data) && damager.data != victim)
            {
                Stun(damager.data, 0.8f);
                Vector3 du = Chest(damager.data);
                MC_FxPlus.Beam(new[] { at, du }, Chrono, 0.08f, 0.3f, 0.7f);
                MC_FxPlus.Glow(du, Chrono, 1.2f, 0.4f, true);
                if (damager.data.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(damager.data.unit, Chrono, 0.8f, 0.5f));
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the list of foes in range on each 0.5 s tick, so units that walk in or out are
        /// affected from the next tick. Each tick deals half of c.amount, which makes c.amount the
        /// damage per second: the entry's 14 gives 7 per tick.
        /// </summary>
        private static System.Collections.IEnumerator Anomaly(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.15f, 1f, 0.4f, NAnomaly);
            Vector3 centre = MC_PFx.Ground(t.mainRig.position);
            float r = Mathf.Max(3f, c.radius);
            float secs = Mathf.Max(1f, c.duration);
            MC_Banner.Show("CHRONO ANOMALY", Chrono);
            MC_FxPlus.Beam(new[] { Hand(c), centre + Vector3.up }, Chrono, 0.07f, 0.3f);
            Glyph(centre, Chrono, r, secs);
            HashSet<DataHandler> tinted = new HashSet<DataHandler>();
            float t0 = Time.time; float until = t0 + secs;
            // nextTick starts at the current time, so the first tick lands on the first frame.
            float nextTick = Time.time;
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                Clock(centre, r * 0.9f, (Time.time - t0) * 1.5f, A(Chrono, 0.6f), 0.06f);
                if (Time.time >= nextTick)
                {
                    nextTick = Time.time + 0.5f;
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, r))
                    {
                        // The 0.6 s slow is longer than the 0.5 s tick, so it stays on with no gap
                        // while a foe remains inside.
                        Slow(h, 0.6f);
                        MC_AnimeKit.Hurt(c, h, c.amount * 0.5f, Vector3.zero, 0f);
                        // A foe's first tick starts a tint that lasts for the rest of the field's
                        // time, with a stronger ghost. Later ticks only add a fainter ghost.
                        if (tinted.Add(h) && h.unit != null)
                        {
                            R.StartCoroutine(MC_FxPlus.TintBody(h.unit, Chrono, until - Time.time, 0.35f, 2f));
                            MC_FxPlus.GhostUnit(h.unit, Vector3.zero, A(Chrono, 0.4f), 0.8f);
                        }
                        else if (h.unit != null) MC_FxPlus.GhostUnit(h.unit, Vector3.zero, A(Chrono, 0.3f), 0.6f);
                    }
                }
                yield return null;
            }
            MC_FxPlus.Shockwave(centre, r, r * 0.2f, Chrono, 0.4f);
        }

        /// <summary>
        /// Deals at least two echoes. The loop stops as soon as the target or the caster dies.
        /// </summary>
        private static System.Collections.IEnumerator Echoes(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.DashStab, 0.1f, 1f, 0.4f, NEchoes);
            MC_Banner.Show("PAST JULIUS", Gold);
            int n = Mathf.Max(2, c.count);
            yield return new WaitForSeconds(0.15f);
            for (int i = 0; i < n && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                // The echoes are spaced evenly around the target, each jittered by ±20°. With 4
                // echoes the base angles are 0°, 90°, 180° and 270°.
                float a = (i * 360f / n + Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                Vector3 around = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 spot = MC_PFx.Ground(t.mainRig.position + around * 1.6f);
                Vector3 to = Chest(t);
                // The ghost's offset is the spot minus the caster's grounded position, so the copy
                // of the caster appears at the spot beside the target.
                if (c.data.unit != null) MC_FxPlus.GhostUnit(c.data.unit, spot - MC_PFx.Ground(c.Pos), A(Gold, 0.75f), 0.45f);
                MC_FxPlus.GroundGlow(null, spot, Gold, 1.4f, 0.4f);
                MC_Vfx.Flash(spot + Vector3.up, Gold, 5f, 3f, 0.12f);
                yield return new WaitForSeconds(0.1f);
                // The target can die during the 0.1 s before the strike; this check skips the cut
                // and damage in that case.
                if (!MC_PFx.Alive(t)) break;
                Cut(to, -around, Gold, 1.1f);
                MC_AnimeKit.Hurt(c, t, c.amount, -around * 3f, 1f);
                Smack(to, Gold, 0.45f);
                yield return new WaitForSeconds(0.14f);
            }
            if (MC_PFx.Alive(t)) MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.3f, 2.5f, Gold, 0.35f);
        }

        /// <summary>
        /// Runs for at least 1 s. Besides the aura, orbit and puffs, the loop leaves afterimages,
        /// and it ends early if the caster dies.
        /// </summary>
        private static System.Collections.IEnumerator Dilation(MC_AbilityCtx c)
        {
            float secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ComboFinisher, 0.1f, 1f, 0.4f, NDilation);
            MC_Banner.Show("TIME DILATION", Gold);
            MC_AnimeKit.Aura(c, secs, Gold, 1.7f, 0.6f);
            Glyph(c.Feet, Gold, 2f, 0.8f);
            MC_FxPlus.Orbit(c.data.mainRig.transform, Gold, secs, 3, 1f, 360f, true);
            MC_FxPlus.Puffs(c.data.mainRig.transform, A(Gold, 0.5f), secs, 10f, 0.5f, 0.8f);
            DataHandler me = c.data;
            float until = Time.time + secs;
            // Every 0.09 s, an afterimage is left only while the main rig is moving faster than 2
            // m/s, which is a squared speed above 4.
            while (Time.time < until && MC_PFx.Alive(me))
            {
                // the afterimages left behind as he moves
                if (me.unit != null && me.mainRig.velocity.sqrMagnitude > 4f)
                    MC_FxPlus.GhostUnit(me.unit, Vector3.zero, A(Gold, 0.45f), 0.35f);
                yield return new WaitForSeconds(0.09f);
            }
        }

        /// <summary>
        /// The spear travels from its rift to the ground spot in 0.14 s, drawing a 1.8 m streak
        /// behind its head. It then damages every foe within 2.2 m of the spot, so several spears
        /// can hit the same foe.
        /// </summary>
        private static System.Collections.IEnumerator Spear(MC_AbilityCtx c, Vector3 rift, Vector3 spot)
        {
            float t0 = Time.time; float fall = 0.14f;
            while (Time.time < t0 + fall)
            {
                Vector3 p = Vector3.Lerp(rift, spot, (Time.time - t0) / fall);
                MC_FxPlus.Beam(new[] { p + (rift - spot).normalized * 1.8f, p }, Gold, 0.18f, 0.05f);
                yield return null;
            }
            MC_FxPlus.Beam(new[] { spot + Vector3.up * 1.6f, spot - Vector3.up * 0.2f }, Gold, 0.16f, 0.6f);
            MC_FxPlus.Pillar(spot, Gold, 0.35f, 4f, 0.25f);
            MC_FxPlus.Shockwave(spot, 0.2f, 2.2f, Gold, 0.3f);
            MC_FxPlus.Streaks(spot + Vector3.up * 0.3f, Gold, 10, 6f, 0.3f, 0.05f, 1f);
            bool struck = false;
            foreach (DataHandler h in MC_AnimeKit.Foes(c, spot, 2.2f))
            {
                MC_AnimeKit.Hurt(c, h, c.amount, Vector3.up * 3f, 2f);
                struck = true;
            }
            // A full impact only plays when at least one foe was struck; a miss gives just a light
            // camera shake.
            if (struck) Smack(spot + Vector3.up, Gold, 0.35f); else MC_CamShake.Shake(0.08f, 0.12f);
        }

        private static System.Collections.IEnumerator Barrage(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.15f, 1f, 0.5f, NBarrage);
            MC_AnimeKit.Root(c, 1f);
            MC_Banner.Show("CLOCKWORK BARRAGE", Gold);
            int n = Mathf.Max(2, c.count);
            // The centre is fixed when the spell is cast: the target's position, or 6 m ahead of
            // the caster if the target is already dead.
            Vector3 centre = MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 6f;
            Vector3[] rifts = new Vector3[n];
            // the rifts open above the centre first, then the spears fall, one at a time
            for (int i = 0; i < n; i++)
            {
                // Each rift sits on an even angle around the centre, 2 to 3.5 m out and 5 to 7 m
                // up.
                rifts[i] = centre + Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * Random.Range(2f, 3.5f) + Vector3.up * Random.Range(5f, 7f);
                // The rift glows last 0.4 + 0.12·n seconds, so they stay lit through the whole
                // volley. With n = 7 they last 1.24 s, while the opening, pause and spears
                // together take about 0.28 + 0.2 + 0.63 s.
                MC_FxPlus.Glow(rifts[i], Chrono, 1.6f, 0.4f + n * 0.12f, true);
                MC_FxPlus.Glow(rifts[i], Color.white, 0.5f, 0.4f + n * 0.12f);
                yield return new WaitForSeconds(0.04f);
            }
            yield return new WaitForSeconds(0.2f);
            // Stops starting new spears if the caster dies; spears already falling finish on their
            // own coroutines.
            for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
            {
                // Each spear re-aims at the target's current position if it is still alive, and
                // otherwise at the fixed centre, with up to 1.2 m of random scatter before
                // grounding.
                Vector3 spot = MC_PFx.Ground((MC_PFx.Alive(t) ? t.mainRig.position : centre) + Random.insideUnitSphere * 1.2f);
                R.StartCoroutine(Spear(c, rifts[i], spot));
                yield return new WaitForSeconds(0.09f);
            }
        }

        private static System.Collections.IEnumerator WorldRewind(MC_AbilityCtx c)
        {
            MC_Rewind.Want();
            // Goes back at least 1 s over a radius of at least 5 m, and calls MC_Rewind.Want
            // before any snapshot is read.
            float back = Mathf.Max(1f, c.duration);
            float r = Mathf.Max(5f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ClashPush, 0.2f, 1f, 0.7f, NWorld);
            MC_AnimeKit.Root(c, 1.2f);
            MC_Banner.Show("WORLD REWIND", Chrono);
            MC_Feel.PlayBass(c.Pos);
            MC_PostFx look = Grey();
            MC_CamShake.FovPunch(-10f, 0.5f);
            float t0 = Time.time;
            float turns = 0f;
            // run the clock backwards, ever faster
            while (Time.time < t0 + 0.7f)
            {
                // The clock runs backwards faster and faster, from 0.5 to 4.5 turns per second
                // over 0.7 s, for about 1.75 turns in all.
                float e = (Time.time - t0) / 0.7f;
                turns -= Time.deltaTime * (0.5f + 4f * e);
                Clock(c.Feet, r, turns, Chrono, 0.05f);
                yield return null;
            }
            Glyph(c.Feet, Chrono, r, 0.8f);
            int hit = 0;
            // Every unit of every team within r, measured in 3D from the caster, is considered.
            foreach (DataHandler h in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(h) || (h.mainRig.position - c.Pos).magnitude > r) continue;
                bool friend = h.team == c.Team;
                // A unit without a usable snapshot is skipped and not counted in the "rewound"
                // total. Allies get their health back, but only when that raises it; foes only
                // have their position set back.
                if (!Restore(h, back, friend, true)) continue;
                hit++;
                // Foes that were set back are then stunned for 1.5 s and take c.amount damage.
                if (!friend) { Stun(h, 1.5f); MC_AnimeKit.Hurt(c, h, c.amount, Vector3.zero); }
            }
            MC_FloatText.Show(c.data.mainRig.transform, hit + " rewound", Chrono);
            Smack(c.Pos + Vector3.up, Chrono, 0.8f);
            yield return new WaitForSeconds(0.8f);
            look.End(0.5f);
        }

        // ============================ the Lich ================================

        private static System.Collections.IEnumerator Drain(MC_AbilityCtx c, DataHandler t)
        {
            // The caster is rooted for the whole drain plus 0.3 s. If the target dies during the
            // charge, the spell ends with no tint and no damage.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.HookGrab, 0.15f, 1f, 0.6f, NDrain);
            float secs = Mathf.Max(1f, c.duration);
            MC_AnimeKit.Root(c, secs + 0.3f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.25f));
            if (!MC_PFx.Alive(t)) yield break;
            R.StartCoroutine(MC_FxPlus.TintBody(t.unit, Soul, secs, 0.45f, 3f));
            float until = Time.time + secs;
            // The damage is spread over 0.2 s ticks so the total comes to about c.amount. With 90
            // over 3 s, each tick deals 6 and there are about 15 ticks. The caster is healed by
            // the same amount on each tick.
            float perTick = c.amount * 0.2f / secs;
            float nextTick = Time.time;
            // The loop ends as soon as the caster or the target dies; the end bursts below only
            // play for whichever is still alive.
            while (Time.time < until && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                Vector3 from = Chest(t), to = Book(c);
                if (Time.time >= nextTick)
                {
                    nextTick = Time.time + 0.2f;
                    MC_Vfx.Lightning(from, to, Soul, 0.1f, 0.25f, 8, 0.5f);
                    MC_AnimeKit.Hurt(c, t, perTick);
                    MC_PFx.Heal(c.data, perTick);
                    if (t.unit != null) MC_FxPlus.GhostUnit(t.unit, (to - from).normalized * 0.4f + Vector3.up * 0.2f, A(Soul, 0.5f), 0.35f);
                }
                // A glow runs along the beam from the target to the book, completing one pass
                // every 0.4 s.
                MC_FxPlus.Glow(Vector3.Lerp(from, to, (Time.time * 2.5f) % 1f), Soul, 0.5f, 0.12f, true);
                yield return null;
            }
            if (MC_PFx.Alive(t)) MC_Vfx.Burst(Chest(t), Soul, 20, 5f, 0.2f, 0.5f, -0.2f, 0.2f);
            if (MC_PFx.Alive(c.data)) MC_FxPlus.Glow(Book(c), Soul, 2f, 0.4f, true);
        }

        private static System.Collections.IEnumerator Zone(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.15f, 1f, 0.4f, NZone);
            Vector3 centre = MC_PFx.Ground(t.mainRig.position);
            // The field is placed at the target's ground position when cast and stays there. Its
            // radius is at least 3 m and it lasts at least 1 s.
            float r = Mathf.Max(3f, c.radius);
            float secs = Mathf.Max(1f, c.duration);
            MC_FxPlus.Beam(new[] { Book(c), centre }, Dark, 0.1f, 0.4f, 0.7f);
            MC_FxPlus.Shockwave(centre, 0.5f, r, Dark, 0.6f);
            MC_FxPlus.GroundGlow(null, centre, A(Dark, 0.7f), r * 2f, secs);
            MC_FxPlus.GroundGlow(null, centre, A(Soul, 0.25f), r * 1.2f, secs);
            HashSet<DataHandler> marked = new HashSet<DataHandler>();
            float until = Time.time + secs;
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                // Each 0.5 s pass deals half of c.amount to every foe inside, so the entry's 14 is
                // dealt per second. Silence (0.8 s) and slow (0.7 s) both outlast the pass, so
                // they hold without a break while a foe stays in the field.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, r))
                {
                    MC_AnimeKit.Hurt(c, h, c.amount * 0.5f);
                    Silence(h, 0.8f);
                    Slow(h, 0.7f);
                    if (marked.Add(h) && h.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(h.unit, Dark, until - Time.time, 0.5f, 1.5f));
                }
                // souls drifting up where the rot took hold
                for (int i = 0; i < 3; i++)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    MC_Vfx.Burst(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(0.3f, r),
                        i == 0 ? Soul : Dark, 2, 1.5f, 0.25f, 0.9f, -0.5f, 0.2f);
                }
                yield return new WaitForSeconds(0.5f);
            }
            MC_FxPlus.Shockwave(centre, r, r * 0.3f, Dark, 0.4f);
        }

        /// <summary>
        /// Builds a bone spike from a cube primitive. Its collider is destroyed at once, so it is
        /// only a visual and blocks nothing. It starts flat, tilts along `lean` with a random spin,
        /// is added to MC_UnitOps.world, and is animated and removed by GrowSpike.
        /// </summary>
        private static GameObject Spike(Vector3 ground, float height, float width, Vector3 lean)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(g.GetComponent<Collider>());
            g.GetComponent<Renderer>().sharedMaterial = MC_ModelKit.Mat(new Color(0.92f, 0.9f, 0.82f));
            g.transform.position = ground;
            // FromToRotation tilts the spike's up axis toward up + lean, and the random yaw turns
            // it about its own axis so spikes do not look alike.
            g.transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3.up + lean).normalized) * Quaternion.Euler(0f, Random.value * 360f, 0f);
            g.transform.localScale = new Vector3(width, 0.01f, width);
            MC_UnitOps.world.Add(g);
            R.StartCoroutine(GrowSpike(g, height, width));
            return g;
        }
        private static System.Collections.IEnumerator GrowSpike(GameObject g, float height, float width)
        {
            // The spike has three phases: it grows for 0.1 s, holds for 1.4 s, then sinks for 0.25
            // s and is destroyed. Every phase checks for null in case the object was destroyed
            // elsewhere.
            Vector3 bottom = g.transform.position;
            float t0 = Time.time;
            while (Time.time < t0 + 0.1f && g != null)
            {
                float a = height * (Time.time - t0) / 0.1f;
                // As height a grows, the width tapers to half at full height. The centre is placed
                // at a/2 along the tilted up axis so the base stays on the ground.
                g.transform.localScale = new Vector3(width * (1f - 0.5f * a / height), a, width * (1f - 0.5f * a / height));
                g.transform.position = bottom + g.transform.up * a * 0.5f;
                yield return null;
            }
            // Sets the exact final size after the loop, since the last frame of growth rarely
            // lands exactly at 0.1 s.
            if (g != null) { g.transform.localScale = new Vector3(width * 0.5f, height, width * 0.5f); g.transform.position = bottom + g.transform.up * height * 0.5f; }
            yield return new WaitForSeconds(1.4f);
            float s0 = Time.time;
            while (Time.time < s0 + 0.25f && g != null)
            {
                // The spike sinks at 1.5 heights per second for 0.25 s, which is about 0.375 of
                // its height, before the burst and Destroy.
                g.transform.position -= g.transform.up * height * Time.deltaTime * 1.5f;
                yield return null;
            }
            if (g != null) { MC_Vfx.Burst(bottom + Vector3.up * 0.3f, new Color(0.92f, 0.9f, 0.82f, 0.9f), 6, 3f, 0.15f, 0.5f, 1f, 0.4f); Object.Destroy(g); }
        }

        private static System.Collections.IEnumerator Bone(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.GroundSlam, 0.15f, 1f, 0.5f, NBone);
            MC_AnimeKit.Root(c, 0.8f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
            if (!MC_PFx.Alive(c.data)) yield break;
            // The line of lances is aimed once, flat toward the target, or straight ahead if the
            // target died during the charge.
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : c.Forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            int n = Mathf.Max(2, c.count);
            float reach = Mathf.Max(4f, c.radius);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.8f, Dark, 0.3f);
            for (int i = 1; i <= n; i++)
            {
                // Lances are spaced evenly, with the last one at full reach: 5 lances over 15 m
                // stand at 3, 6, 9, 12 and 15 m.
                Vector3 spot = MC_PFx.Ground(c.Feet + dir * reach * i / n);
                MC_FxPlus.GroundGlow(null, spot, A(Dark, 0.8f), 1.6f, 1.2f);
                MC_FxPlus.Streaks(spot, new Color(0.9f, 0.85f, 0.7f), 6, 5f, 0.4f, 0.06f, 1.5f);
                // The last lance is 1.5 times taller and wider.
                float big = i == n ? 1.5f : 1f;
                // a central spear, two smaller ones alongside
                Spike(spot, Random.Range(1.6f, 2.4f) * big, 0.45f * big, dir * 0.4f + side * Random.Range(-0.3f, 0.3f));
                Spike(spot + side * Random.Range(0.4f, 0.8f), 1.1f, 0.3f, side * 0.6f);
                Spike(spot - side * Random.Range(0.4f, 0.8f), 1.0f, 0.3f, -side * 0.6f);
                foreach (DataHandler h in MC_AnimeKit.Foes(c, spot, 1.6f))
                {
                    // The hit set means a foe caught by several lances is damaged only once per
                    // cast.
                    if (!hit.Add(h)) continue;
                    MC_AnimeKit.Hurt(c, h, c.amount, Vector3.up * 4f + dir * 2f, 3f);
                    Smack(Chest(h), new Color(0.92f, 0.9f, 0.82f), 0.4f);
                }
                MC_CamShake.Shake(0.06f, 0.1f);
                yield return new WaitForSeconds(0.07f);
            }
        }

        /// <summary>
        /// depth counts how many times the rot has jumped. Only the first cast plays the pose and
        /// wind-up; later hosts are struck at once, with lightning from above them instead of from
        /// the book.
        /// </summary>
        private static System.Collections.IEnumerator Decay(MC_AbilityCtx c, DataHandler t, int depth)
        {
            if (depth == 0)
            {
                MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.15f, 1f, 0.4f, NDecay);
                yield return new WaitForSeconds(0.15f);
                if (!MC_PFx.Alive(t)) yield break;
            }
            MC_Vfx.Lightning(depth == 0 ? Book(c) : Chest(t) + Vector3.up * 2f, Chest(t), Soul, 0.07f, 0.3f);
            // Jumped rot lasts 60% as long: a duration of 8 s gives 4.8 s on the next host.
            float secs = Mathf.Max(1f, c.duration) * (depth == 0 ? 1f : 0.6f);
            R.StartCoroutine(MC_FxPlus.TintBody(t.unit, new Color(0.45f, 0.7f, 0.35f), secs, 0.5f, 1f));
            MC_FxPlus.Puffs(t.mainRig.transform, A(new Color(0.35f, 0.5f, 0.25f), 0.6f), secs, 8f, 0.6f, 0.6f);
            MC_FloatText.Show(t.mainRig.transform, "DECAY", Soul);
            float until = Time.time + secs;
            float ramp = 1f;
            while (Time.time < until && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                // Each 0.5 s tick deals half of c.amount times a ramp that grows by 0.125 per
                // tick. With 9, the ticks deal 4.5, then about 5.06, then 5.63, and so on.
                MC_AnimeKit.Hurt(c, t, c.amount * ramp * 0.5f);
                MC_FxPlus.Streaks(Chest(t), A(Soul, 0.7f), 3, 1.5f, 0.5f, 0.05f, -0.4f);
                ramp += 0.125f;
                yield return new WaitForSeconds(0.5f);
            }
            // the rot is contagious: when the host falls it leaps to the nearest foe
            if (depth < 2 && t != null && t.mainRig != null && (t.Dead || !MC_PFx.Alive(t)) && MC_PFx.Alive(c.data))
            {
                // The rot only jumps when the host actually died while the caster lives, never
                // when it simply ran out. It passes to the nearest foe closer than 9 m to the
                // body, and depth < 2 allows at most two jumps.
                DataHandler next = null; float nd = 9f;
                foreach (DataHandler h in MC_AnimeKit.Foes(c, t.mainRig.position, 9f))
                {
                    float d = (h.mainRig.position - t.mainRig.position).magnitude;
                    if (d < nd) { nd = d; next = h; }
                }
                MC_Vfx.Burst(Chest(t), Soul, 16, 4f, 0.2f, 0.6f, -0.3f, 0.2f);
                if (next != null) R.StartCoroutine(Decay(c, next, depth + 1));
            }
        }

        private static System.Collections.IEnumerator Wraiths(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.BackDash, 0.15f, 1f, 0.5f, NWraiths);
            MC_Banner.Show("REAPER WRAITHS", Dark);
            // Summons at least one wraith, spawning them 0.15 s apart. Each runs its own
            // coroutine, and its index sets its starting angle and how late it makes its first
            // strike.
            int n = Mathf.Max(1, c.count);
            for (int i = 0; i < n; i++)
            {
                Vector3 spot = MC_PFx.Ground(c.Pos + Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * 1.5f);
                MC_FxPlus.Shockwave(spot, 0.1f, 1f, Dark, 0.4f);
                MC_Vfx.Burst(spot + Vector3.up * 0.3f, Dark, 8, 3f, 0.3f, 0.6f, -0.8f, 0.2f);
                R.StartCoroutine(Wraith(c, i, n));
                yield return new WaitForSeconds(0.15f);
            }
        }

        private static void DrawWraith(Vector3 p, Vector3 face, float swing)
        {
            // The swing angle turns the scythe about the across axis: -60° is at rest, and 110° is
            // the strike pose that Wraith moves toward after a hit.
            Vector3 across = Vector3.Cross(Vector3.up, face).normalized;
            // a hooded head, a body flaring out into tatters, and the scythe in hand
            MC_FxPlus.Glow(p, Dark, 1f, 0.06f);
            MC_FxPlus.Glow(p + Vector3.up * 0.45f, A(Dark, 0.9f), 0.7f, 0.06f, false);
            MC_FxPlus.Glow(p + Vector3.up * 0.42f + face * 0.25f + across * 0.08f, Soul, 0.14f, 0.06f, false);
            MC_FxPlus.Glow(p + Vector3.up * 0.42f + face * 0.25f - across * 0.08f, Soul, 0.14f, 0.06f, false);
            MC_FxPlus.Beam(new[] { p, p - Vector3.up * 0.6f - face * 0.3f, p - Vector3.up * 1.1f - face * 0.7f }, A(Dark, 0.5f), 0.25f, 0.06f, 0.7f);
            Vector3 grip = p + across * 0.4f;
            Vector3 tip = grip + Quaternion.AngleAxis(swing, across) * Vector3.up * 1.1f;
            Vector3 blade = Quaternion.AngleAxis(swing, across) * face;
            MC_FxPlus.Beam(new[] { grip - (tip - grip) * 0.4f, tip }, new Color(0.25f, 0.2f, 0.3f), 0.04f, 0.06f);
            MC_FxPlus.Beam(new[] { tip, tip + blade * 0.5f + Vector3.up * 0.1f, tip + blade * 0.8f - (tip - grip).normalized * 0.3f }, Soul, 0.05f, 0.06f);
        }

        private static System.Collections.IEnumerator Wraith(MC_AbilityCtx c, int index, int total)
        {
            // Each wraith lasts at least 2 s and dies with the caster. Its first strike is delayed
            // by 0.8 s plus 0.25 s per index, so the wraiths attack in turn.
            float secs = Mathf.Max(2f, c.duration);
            float until = Time.time + secs;
            Vector3 p = c.Pos + Vector3.up * 1.5f;
            float angle = index * 360f / Mathf.Max(1, total);
            float reach = Mathf.Max(4f, c.radius);
            DataHandler goal = null; float strikeAt = Time.time + 0.8f + index * 0.25f;
            float swing = -60f; float swingUntil = 0f;
            Vector3 face = Vector3.forward; float nextDraw = 0f;
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                // A goal that has died is dropped, and the wraith goes back to orbiting and picks
                // a new one.
                if (goal != null && !MC_PFx.Alive(goal)) goal = null;
                Vector3 dest;
                if (goal != null && Time.time > strikeAt)
                {
                    dest = Chest(goal) + Vector3.up * 0.4f;
                    // The wraith hits once it is within 1.4 m of a point just above the goal's
                    // chest. It then drops the goal, raises the swing for 0.2 s, and waits 0.9 s
                    // before choosing again.
                    if ((dest - p).magnitude < 1.4f)
                    {
                        Vector3 d = Flat(dest - p);
                        MC_AnimeKit.Hurt(c, goal, c.amount, d * 3f, 1f);
                        Cut(Chest(goal), d, Soul, 1f);
                        Smack(Chest(goal), Soul, 0.35f);
                        goal = null; swingUntil = Time.time + 0.2f; strikeAt = Time.time + 0.9f;
                    }
                }
                else
                {
                    angle += 140f * Time.deltaTime;
                    // While idle, the wraith circles 2.2 m around the caster's current position at
                    // 140° per second, bobbing up and down by 0.3 m.
                    dest = c.Pos + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 2.2f + Vector3.up * (1.6f + 0.3f * Mathf.Sin(Time.time * 3f + index));
                    if (Time.time > strikeAt)
                    {
                        // The goal is a random foe within reach of the caster, not of the wraith
                        // itself.
                        List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, reach);
                        if (foes.Count > 0) goal = foes[Random.Range(0, foes.Count)];
                    }
                }
                Vector3 mv = dest - p;
                if (mv.sqrMagnitude > 0.01f) face = Flat(mv);
                // The wraith moves at 16 m/s while chasing a goal and 9 m/s while circling.
                p = Vector3.MoveTowards(p, dest, (goal != null ? 16f : 9f) * Time.deltaTime);
                swing = Mathf.MoveTowards(swing, Time.time < swingUntil ? 110f : -60f, 900f * Time.deltaTime);
                // Drawing is throttled to every 0.05 s. Each drawn part lives 0.06 s, so
                // successive frames overlap and the figure looks continuous.
                if (Time.time >= nextDraw) { nextDraw = Time.time + 0.05f; DrawWraith(p, face, swing); }
                yield return null;
            }
            MC_Vfx.Burst(p, Dark, 14, 4f, 0.2f, 0.5f, -0.2f, 0.2f);
            MC_FxPlus.Streaks(p, Soul, 6, 3f, 0.4f, 0.05f, -0.5f);
        }

        private static System.Collections.IEnumerator Wave(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ClashPush, 0.15f, 1f, 0.5f, NWave);
            MC_AnimeKit.Root(c, 0.8f);
            // Before the charge, this shockwave shrinks inward from 0.6 of the radius, as a cue
            // that the blast is building.
            MC_FxPlus.Shockwave(c.Feet, Mathf.Max(3f, c.radius) * 0.6f, 0.3f, Dark, 0.3f);
            MC_FxPlus.Glow(Chest(c.data), Dark, 2.5f, 0.35f, false);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.3f));
            if (!MC_PFx.Alive(c.data)) yield break;
            // After the charge the caster must still be alive. The radius is at least 3 m and the
            // silence at least 0.3 s.
            DeathWave(c, c.Pos, Mathf.Max(3f, c.radius), c.amount, Mathf.Max(0.3f, c.duration));
        }

        // a burst of black mana thrown out from a point
        internal static void DeathWave(MC_AbilityCtx c, Vector3 at, float r, float damage, float silence)
        {
            // Every foe within r of the grounded point takes the damage, is thrown outward at 9
            // units of force, and is silenced. A foe standing on the centre is thrown along world
            // forward.
            Vector3 g = MC_PFx.Ground(at);
            MC_HeroFx.ImpactFrame(g + Vector3.up, Dark, 1f);
            MC_FxPlus.Shockwave(g, 0.5f, r, Dark, 0.6f);
            MC_FxPlus.Shockwave(g, 0.3f, r * 0.7f, Soul, 0.5f);
            MC_Waves.Ring(g + Vector3.up * 0.4f, r, 0.6f, 0.1f);
            MC_Vfx.Burst(g + Vector3.up, Dark, 50, 10f, 0.3f, 0.8f, -0.2f, 1f);
            MC_CamShake.Shake(0.45f, 0.4f);
            MC_Vfx.HitStop(0.08f);
            foreach (DataHandler h in MC_AnimeKit.Foes(c, g, r))
            {
                MC_AnimeKit.Hurt(c, h, damage, Flat(h.mainRig.position - g) * 9f, 4f);
                Silence(h, silence);
                MC_FxPlus.Streaks(Chest(h), Soul, 5, 4f, 0.3f, 0.05f, -0.3f);
            }
        }

        private static System.Collections.IEnumerator Bind(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.JumpImpact, 0.15f, 1f, 0.5f, NBind);
            // The target is stunned and pinned for at least 1 s, and the caster is rooted for that
            // time plus 0.3 s.
            float secs = Mathf.Max(1f, c.duration);
            MC_AnimeKit.Root(c, secs + 0.3f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
            if (!MC_PFx.Alive(t)) yield break;
            Stun(t, secs);
            R.StartCoroutine(MC_FxPlus.TintBody(t.unit, Soul, secs, 0.5f, 2f));
            MC_FxPlus.Orbit(t.mainRig.transform, Soul, secs, 3, 0.9f, 200f, true);
            Vector3 spot = MC_PFx.Ground(t.mainRig.position);
            MC_FxPlus.GroundGlow(null, spot, A(Soul, 0.6f), 2.4f, secs);
            // four chains reach in from the ground around the target
            Vector3[] anchors = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // The four chain anchors sit 1.4 m out at 45°, 135°, 225° and 315°, which are the
                // diagonals around the target.
                anchors[i] = spot + Quaternion.Euler(0f, i * 90f + 45f, 0f) * Vector3.forward * 1.4f;
                MC_FxPlus.Streaks(anchors[i], Soul, 4, 3f, 0.3f, 0.05f, -0.3f);
            }
            float until = Time.time + secs;
            float nextDraw = 0f;
            while (Time.time < until && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                Pin(t);
                // The chains are redrawn every 0.1 s with a 0.11 s lifetime, so they overlap with
                // no gaps. Their middle points jitter slightly on each redraw.
                if (Time.time >= nextDraw)
                {
                    nextDraw = Time.time + 0.1f;
                    Vector3 tip = Chest(t);
                    foreach (Vector3 a in anchors)
                        MC_FxPlus.Beam(new[] { a, Vector3.Lerp(a, tip, 0.5f) + Random.insideUnitSphere * 0.1f, tip }, Soul, 0.05f, 0.11f);
                    MC_FxPlus.Beam(new[] { Book(c), tip }, A(Soul, 0.5f), 0.04f, 0.11f);
                }
                yield return null;
            }
            // The final tear only happens if the target survived the bind. It deals c.amount and
            // heals the caster by half of that: 90 damage heals 45.
            if (MC_PFx.Alive(t))
            {
                if (t.unit != null) MC_FxPlus.GhostUnit(t.unit, Vector3.up * 0.5f, A(Soul, 0.7f), 0.5f);
                MC_AnimeKit.Hurt(c, t, c.amount, Vector3.up * 2f, 2f);
                MC_PFx.Heal(c.data, c.amount * 0.5f);
                Smack(Chest(t), Soul, 0.7f);
                MC_Vfx.Lightning(Chest(t), Book(c), Soul, 0.2f, 0.4f, 10, 0.6f);
                MC_FloatText.Show(c.data.mainRig.transform, "soul taken", Soul);
            }
        }

        private static System.Collections.IEnumerator Dominion(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ClashPush, 0.2f, 1f, 0.7f, NDominion);
            MC_Banner.Show("DOMINION OF THE DEAD", Dark);
            MC_Feel.PlayBass(c.Pos);
            // The field's radius is at least 5 m and it lasts at least 2 s. The centre is fixed at
            // the caster's ground position when cast.
            float r = Mathf.Max(5f, c.radius);
            float secs = Mathf.Max(2f, c.duration);
            MC_AnimeKit.Root(c, 0.8f);
            MC_PostFx look = MC_PostFx.Make("Dominion", -40f, new Color(0.75f, 0.8f, 0.85f), 14f, 0.45f, new Color(0.1f, 0f, 0.15f), 0.3f, 0.3f);
            Vector3 centre = MC_PFx.Ground(c.Pos);
            DataHandler me = c.data;
            // the field goes up all at once: a flash at the centre, then rings sweep out
            MC_FxPlus.Shockwave(centre, 0.5f, r, Dark, 0.8f);
            MC_Waves.Ring(centre + Vector3.up * 0.4f, r, 0.8f, 0.08f);
            MC_CamShake.FovPunch(-8f, 0.5f);
            // Damage only starts after a 0.6 s opening, while the rings sweep out.
            yield return new WaitForSeconds(0.6f);
            // The dome closes only when the caster dies; otherwise it runs for its full time.
            R.StartCoroutine(MC_FxPlus.Shield(centre, r, secs, Dark, () => !MC_PFx.Alive(me), null));
            MC_FxPlus.GroundGlow(null, centre, A(Dark, 0.6f), r * 2f, secs);
            MC_FxPlus.Puffs(me.mainRig.transform, A(Dark, 0.6f), secs, 12f, 1.2f, 1.5f);
            HashSet<DataHandler> marked = new HashSet<DataHandler>();
            float until = Time.time + secs;
            while (Time.time < until && MC_PFx.Alive(me))
            {
                // drained adds up the damage asked for on each tick, not the damage actually
                // taken.
                float drained = 0f;
                foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, r))
                {
                    // Each foe takes half of c.amount per 0.5 s tick, which matches the per-second
                    // figure in the entry. For example, 22 gives 11 per tick; three foes give 33
                    // in total, and the caster heals 40% of that, 13.2. With no foes the heal is
                    // zero.
                    float dmg = c.amount * 0.5f;
                    MC_AnimeKit.Hurt(c, h, dmg);
                    drained += dmg;
                    Slow(h, 0.7f);
                    Silence(h, 0.8f);
                    if (marked.Add(h) && h.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(h.unit, Dark, until - Time.time, 0.45f, 1.5f));
                    MC_Vfx.Lightning(Chest(h), Chest(me), A(Soul, 0.6f), 0.04f, 0.2f, 6, 0.4f);
                }
                // and the Lich drinks it in
                MC_PFx.Heal(me, drained * 0.4f);
                for (int i = 0; i < 4; i++)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    MC_FxPlus.Streaks(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(0.5f, r), Soul, 3, 2.5f, 1f, 0.07f, -1.2f);
                }
                yield return new WaitForSeconds(0.5f);
            }
            // The look is ended whether the field ran out or the caster died. The closing
            // shockwave only plays if the caster is alive.
            look.End(0.6f);
            if (MC_PFx.Alive(me)) MC_FxPlus.Shockwave(centre, r, r * 1.3f, Dark, 0.5f);
        }
    }
}
