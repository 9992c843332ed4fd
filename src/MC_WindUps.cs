/*
 * Picks and plays the short visual and physical wind-up shown before an ability releases. FamilyOf
 * sorts an AbAction into a Family from kit tables, its category and keywords in its name, and
 * caches the result by name. Choose, ChooseShared and CuppedLeadIn turn a family into a Look
 * through Pick, which remembers each unit's last two looks so back-to-back casts vary. Play
 * renders a look as particles, rings, beams, camera shake and sound, mostly from timed Tick
 * coroutines, and Pose nudges limb rigidbodies to match. Colour, BreathColour and GenericTint
 * supply the tint, and Timing gives each family's hold length.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Holds no instance state; the only shared state is the static per-unit memory, the reusable
    /// candidate list and the family cache by name.
    /// </summary>
    public static class MC_WindUps
    {
        /// <summary>
        /// Generic and None have no case of their own in any switch here, so both take the default
        /// branch: the summon or style pool, no signature look, the generic effect family, a timing
        /// of 1, the default colour, and nothing drawn by Play(Family) or Pose(Family).
        /// </summary>
        public enum Family { Generic, Ki, Jujutsu, Force, Haki, Breathing, Chakra, Psychic, Tech, Heavy, None }

        /// <summary>
        /// Ki through Heavy, plus Cupped and Conqueror, are drawn by the family renderers. Coil
        /// through LightBurst each have their own renderer and limb push. None, Style, KitLightning
        /// and KitDomain have no case in Play(Look) and are skipped by Pose(Look), so they draw
        /// nothing here.
        /// </summary>
        public enum Look
        {
            None, Style, Ki, Cupped, Jujutsu, Force, Haki, Conqueror,
            Breathing, Chakra, Psychic, Tech, Heavy, KitLightning, KitDomain,
            Coil, SpinUp, Stomp, HandsTogether, PalmGather, CrackAura, OrbitSparks,
            LeanBlur, Afterimage, HandSign, ChantRing, Sigil, PowerFlare, DustKick, LightBurst
        }

        /// <summary>
        /// Per-unit memory that Pick reads and updates: the last look chosen, the distinct look
        /// before it, and the move name of the last pick.
        /// </summary>
        class Seen
        {
            public Look last;
            public Look prev;
            /// <summary>
            /// Lets a unit that casts the same move again keep that move's own look, even though
            /// that look is also the last one shown.
            /// </summary>
            public string move;
        }

        /// <summary>
        /// Keyed by the unit's DataHandler. The dictionary is passed through MC_BattleReset.Track,
        /// and the returned dictionary is the one kept. Pick adds an entry the first time it sees a
        /// unit.
        /// </summary>
        static readonly Dictionary<DataHandler, Seen> seen = MC_BattleReset.Track(new Dictionary<DataHandler, Seen>());
        /// <summary>
        /// Scratch list shared by every Pick call. It is cleared at the start of each draw, so
        /// nothing carries over between calls.
        /// </summary>
        static readonly List<Look> candidates = new List<Look>();

        /// <summary>
        /// Each family pool starts with that family's signature look and follows it with lead-in
        /// looks. Pick falls back to the first entry only when every entry equals the unit's last
        /// look.
        /// </summary>
        static readonly Look[] KiPool = {
            Look.Ki, Look.HandsTogether, Look.PalmGather, Look.CrackAura, Look.OrbitSparks
        };
        static readonly Look[] HeavyPool = {
            Look.Heavy, Look.Coil, Look.SpinUp, Look.Stomp
        };
        /// <summary>
        /// Jujutsu, Force, Haki, Conqueror, Breathing, Chakra, Psychic and Tech pools follow the
        /// same rule: the signature look first, then two or three lead-ins that suit it.
        /// </summary>
        static readonly Look[] JujutsuPool = { Look.Jujutsu, Look.CrackAura, Look.ChantRing };
        static readonly Look[] ForcePool = { Look.Force, Look.PalmGather, Look.OrbitSparks };
        static readonly Look[] HakiPool = { Look.Haki, Look.Coil, Look.Stomp };
        static readonly Look[] ConquerorPool = { Look.Conqueror, Look.CrackAura, Look.PowerFlare };
        static readonly Look[] BreathingPool = { Look.Breathing, Look.Coil, Look.LeanBlur };
        static readonly Look[] ChakraPool = { Look.Chakra, Look.HandSign, Look.HandsTogether, Look.OrbitSparks };
        static readonly Look[] PsychicPool = { Look.Psychic, Look.PalmGather, Look.OrbitSparks, Look.CrackAura };
        static readonly Look[] TechPool = { Look.Tech, Look.Afterimage, Look.LightBurst };
        /// <summary>
        /// The style pools serve moves with no family pool and no summon match. Each one starts
        /// with Style, which draws nothing here, so a plain move sometimes gets no extra lead-in.
        /// </summary>
        static readonly Look[] SpeedPool = { Look.Style, Look.LeanBlur, Look.Afterimage, Look.DustKick };
        /// <summary>
        /// Used for any move flagged as a summon or whose lowercase name contains one of the
        /// summon-like keywords, whatever its wind style.
        /// </summary>
        static readonly Look[] SummonPool = { Look.HandSign, Look.ChantRing, Look.Sigil };
        static readonly Look[] StrikePool = { Look.Style, Look.Coil, Look.SpinUp, Look.Stomp, Look.DustKick };
        static readonly Look[] GroundPool = { Look.Style, Look.Stomp, Look.ChantRing, Look.DustKick };
        static readonly Look[] AuraPool = { Look.Style, Look.PowerFlare, Look.LightBurst, Look.DustKick };
        static readonly Look[] FocusPool = { Look.Style, Look.PalmGather, Look.LightBurst, Look.PowerFlare };
        /// <summary>
        /// Alternates for ChooseShared's lightning marker. Neither the lightning nor the domain
        /// pool contains the marker look, so the marker can only come back from Pick's own-look
        /// branch.
        /// </summary>
        static readonly Look[] LightningAlt = { Look.LeanBlur, Look.Afterimage };
        static readonly Look[] DomainAlt = { Look.HandSign, Look.ChantRing };
        /// <summary>
        /// Alternates CuppedLeadIn may show instead of the cupped extras.
        /// </summary>
        static readonly Look[] LeadInAlt = { Look.CrackAura, Look.OrbitSparks, Look.PowerFlare };
        /// <summary>
        /// Dust tint shared by the ground looks. Several callers rebuild it with a different alpha
        /// and keep its RGB.
        /// </summary>
        static readonly Color Dust = new Color(0.75f, 0.68f, 0.55f, 0.6f);

        /// <summary>
        /// Chooses the pool in three steps. A family with its own pool wins first. Otherwise a
        /// summon flag or keyword selects SummonPool. Otherwise the wind style decides. Haki
        /// switches to ConquerorPool when the raw name contains "Conqueror" (case-sensitive). For
        /// example, a Generic move named "Shadow Clone" lowercases to contain "clone" and gets
        /// SummonPool.
        /// </summary>
        static Look[] Pool(Family f, AbAction a, MC_Feel.WindStyle style)
        {
            // A null action and a null name both become an empty string, so the Contains tests
            // below never see null.
            string n = (a == null ? "" : a.Name) ?? "";
            switch (f)
            {
                case Family.Ki: return KiPool;
                case Family.Heavy: return HeavyPool;
                case Family.Jujutsu: return JujutsuPool;
                case Family.Force: return ForcePool;
                case Family.Haki: return n.Contains("Conqueror") ? ConquerorPool : HakiPool;
                case Family.Breathing: return BreathingPool;
                case Family.Chakra: return ChakraPool;
                case Family.Psychic: return PsychicPool;
                case Family.Tech: return TechPool;
            }
            // The summon keywords are matched against the lowercased name, so case is ignored
            // here, unlike the "Conqueror" test above.
            if (a != null && (a.Uses_(AbUse.Summon) || Has(n.ToLowerInvariant(), "summon", "clone", "domain", "barrier", "seal", "arise", "familiar")))
                return SummonPool;
            switch (style)
            {
                case MC_Feel.WindStyle.Speed: return SpeedPool;
                case MC_Feel.WindStyle.Strike: return StrikePool;
                case MC_Feel.WindStyle.Ground: return GroundPool;
                case MC_Feel.WindStyle.Aura: return AuraPool;
                // Focus and any style not listed above share FocusPool.
                default: return FocusPool;
            }
        }

        /// <summary>
        /// Maps a family to its own look. Ki becomes Cupped for names on IsCupped's exact list, and
        /// Haki becomes Conqueror when the name contains "Conqueror". Generic and None give
        /// Look.None, which Pick treats as having no own look.
        /// </summary>
        static Look Signature(Family f, string n)
        {
            switch (f)
            {
                case Family.Ki: return IsCupped(n) ? Look.Cupped : Look.Ki;
                case Family.Jujutsu: return Look.Jujutsu;
                case Family.Force: return Look.Force;
                case Family.Haki: return n.Contains("Conqueror") ? Look.Conqueror : Look.Haki;
                case Family.Breathing: return Look.Breathing;
                case Family.Chakra: return Look.Chakra;
                case Family.Psychic: return Look.Psychic;
                case Family.Tech: return Look.Tech;
                case Family.Heavy: return Look.Heavy;
            }
            return Look.None;
        }

        /// <summary>
        /// True when any of the three kit tables returns a family for this exact name. Choose uses
        /// it to decide whether a move earns its family's signature look.
        /// </summary>
        static bool KitMove(string n)
        {
            return MC_Kits2.WindFamily(n).HasValue || MC_Kits3.WindFamily(n).HasValue
                || MC_Kits4.WindFamily(n).HasValue;
        }

        /// <summary>
        /// Only two kinds of move get an own look: cupped Ki names, and moves a kit table knows
        /// whose family isn't Generic. Everything else has Look.None and is drawn from the pool.
        /// For example, a kit-listed Haki move gets own Haki. Pick keeps Haki unless the unit's
        /// last look was Haki from a different move.
        /// </summary>
        public static Look Choose(MC_AbilityCtx c, AbAction a, Family f, MC_Feel.WindStyle style)
        {
            string n = (a == null ? "" : a.Name) ?? "";
            Look own = Look.None;
            if (f == Family.Ki && IsCupped(n)) own = Look.Cupped;
            else if (f != Family.Generic && KitMove(n)) own = Signature(f, n);
            return Pick(c, n, own, Pool(f, a, style));
        }

        /// <summary>
        /// Returns Style when Pick keeps the marker look (KitDomain or KitLightning), otherwise one
        /// of the two alternates. Seen stores the marker itself, not Style, so on the next call a
        /// repeat of the same move keeps the marker and a different move draws an alternate.
        /// </summary>
        internal static Look ChooseShared(MC_AbilityCtx c, AbAction a, bool domain)
        {
            Look own = domain ? Look.KitDomain : Look.KitLightning;
            Look k = Pick(c, a != null ? a.Name : "", own, domain ? DomainAlt : LightningAlt);
            return k == own ? Look.Style : k;
        }

        /// <summary>
        /// The own look wins when it differs from the last look or the same move is being cast
        /// again. Otherwise the draw excludes last, prev and own; if that leaves nothing it
        /// excludes only last; if that is empty too it takes pool[0]. With no context or
        /// DataHandler, s stays null, last and prev read None, and nothing is remembered.
        /// </summary>
        static Look Pick(MC_AbilityCtx c, string move, Look own, Look[] pool)
        {
            Seen s = null;
            // First sight of a unit creates its Seen, so from then on every call for that unit
            // reads and writes the same record.
            if (c != null && c.data != null && !seen.TryGetValue(c.data, out s))
            {
                s = new Seen();
                seen[c.data] = s;
            }
            Look last = s == null ? Look.None : s.last;
            Look prev = s == null ? Look.None : s.prev;

            Look got;
            // Worked case: a unit casts move A, whose own look is Ki, and gets Ki. Casting A again
            // keeps Ki because s.move matches. Casting move B, which also owns Ki, sees last == Ki
            // with a different move and falls through to the pool.
            if (own != Look.None && (own != last || (s != null && s.move == move))) got = own;
            else
            {
                candidates.Clear();
                foreach (Look x in pool)
                    if (x != last && x != prev && x != own) candidates.Add(x);
                if (candidates.Count == 0)
                    foreach (Look x in pool) if (x != last) candidates.Add(x);
                // Random.Range with int bounds excludes the upper bound, so every index into
                // candidates is valid. pool[0] is reached only when every pool entry equals last.
                got = candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : pool[0];
            }
            if (s != null)
            {
                // prev moves only when the look changes. Repeating the same look keeps prev
                // pointing at the older, different look, so the next draw still avoids both.
                if (got != s.last) s.prev = s.last;
                s.last = got;
                s.move = move;
            }
            return got;
        }

        /// <summary>
        /// Does nothing unless Enabled and the unit has a main rig. Pick runs with Cupped as the
        /// own look against LeadInAlt. If Cupped is kept, only CuppedExtras plays (crackle,
        /// build-up shake and flicker). Otherwise the alternate plays as a Ki-family look tinted
        /// with col.
        /// </summary>
        internal static void CuppedLeadIn(MC_AbilityCtx c, string move, Color col, float s)
        {
            if (!Enabled || c == null || c.data == null || c.data.mainRig == null) return;
            Look l = Pick(c, move ?? "", Look.Cupped, LeadInAlt);
            if (l == Look.Cupped)
            {
                CuppedExtras(c, col, s);
                return;
            }
            // The action is null here, so the tint is what gets past Play's guard and supplies the
            // colour. Size comes from MC_FeelAb.Size with no action.
            Play(l, Family.Ki, c, null, s, MC_FeelAb.Size(c, null), col);
        }

        // ---- the looks themselves ------------------------------------------------
        public static void Play(Look l, Family f, MC_AbilityCtx c, AbAction a, float seconds, float size,
            System.Nullable<Color> tint = null)
        {
            // Colour reads a.Name, so a call with no action must bring a tint or it returns at
            // once.
            if (c == null || c.data == null || c.data.mainRig == null || (a == null && tint == null)) return;
            // Size is clamped to 0..1, and seconds is kept at 0.15 or more so Tick's progress
            // division never uses zero or a negative length.
            size = Mathf.Clamp01(size);
            seconds = Mathf.Max(0.15f, seconds);
            // Priority is the tint, then the element wash for Generic, then the family colour. A
            // None family without a tint goes through Colour and takes its default warm white.
            Color col = tint ?? (f == Family.Generic ? GenericTint(c, MC_FeelAb.ElementOf(c, a)) : Colour(f, c, a));
            // Computed once and passed to the lead-in renderers that take a style family. The
            // family renderers pick their own effects.
            MC_FxStyle.Family fx = Fx(f);
            try
            {
                // None, Style, KitLightning and KitDomain have no case, so Play returns without
                // drawing anything for them.
                switch (l)
                {
                    case Look.Ki: PlayKi(c, a, seconds, size, col, false); break;
                    case Look.Cupped: PlayKi(c, a, seconds, size, col, true); break;
                    case Look.Jujutsu: PlayJujutsu(c, seconds, size, col); break;
                    case Look.Force: PlayForce(c, seconds, size, col); break;
                    case Look.Haki: PlayHaki(c, a, seconds, size, col, false); break;
                    case Look.Conqueror: PlayHaki(c, a, seconds, size, col, true); break;
                    case Look.Breathing: PlayBreathing(c, seconds, size, col); break;
                    case Look.Chakra: PlayChakra(c, seconds, size, col); break;
                    case Look.Psychic: PlayPsychic(c, seconds, size, col); break;
                    case Look.Tech: PlayTech(c, seconds, size, col); break;
                    case Look.Heavy: PlayHeavy(c, seconds, size, col); break;
                    case Look.Coil: PlayCoil(c, a, seconds, size, col, fx); break;
                    case Look.SpinUp: PlaySpin(c, a, seconds, size, col, fx); break;
                    case Look.Stomp: PlayStomp(c, a, seconds, size, col, fx); break;
                    case Look.HandsTogether: PlayHandsTogether(c, a, seconds, size, col, fx); break;
                    case Look.PalmGather: PlayPalm(c, a, seconds, size, col, fx); break;
                    case Look.CrackAura: PlayCrackAura(c, a, seconds, size, col, fx); break;
                    case Look.OrbitSparks: PlayOrbit(c, a, seconds, size, col, fx); break;
                    case Look.LeanBlur: PlayLean(c, a, seconds, size, col, fx); break;
                    case Look.Afterimage: PlayAfterimage(c, a, seconds, size, col, fx); break;
                    case Look.HandSign: PlayHandSign(c, a, seconds, size, col, fx); break;
                    case Look.ChantRing: PlayChantRing(c, a, seconds, size, col, fx); break;
                    case Look.Sigil: PlaySigil(c, a, seconds, size, col, fx); break;
                    case Look.PowerFlare: PlayFlare(c, a, seconds, size, col, fx); break;
                    case Look.DustKick: PlayDustKick(c, a, seconds, size, col, fx); break;
                    case Look.LightBurst: PlayLightBurst(c, a, seconds, size, col, fx); break;
                }
            }
            catch (System.Exception e) { Debug.LogWarning("UC++ : wind-up look failed: " + e.Message); }
        }

        /// <summary>
        /// One-to-one mapping onto MC_FxStyle's families. Generic, None and anything else fall to
        /// MC_FxStyle.Family.Generic.
        /// </summary>
        static MC_FxStyle.Family Fx(Family f)
        {
            switch (f)
            {
                case Family.Ki: return MC_FxStyle.Family.Ki;
                case Family.Jujutsu: return MC_FxStyle.Family.Jujutsu;
                case Family.Force: return MC_FxStyle.Family.Force;
                case Family.Haki: return MC_FxStyle.Family.Haki;
                case Family.Breathing: return MC_FxStyle.Family.Breathing;
                case Family.Chakra: return MC_FxStyle.Family.Chakra;
                case Family.Psychic: return MC_FxStyle.Family.Psychic;
                case Family.Tech: return MC_FxStyle.Family.Tech;
                case Family.Heavy: return MC_FxStyle.Family.Heavy;
                default: return MC_FxStyle.Family.Generic;
            }
        }

        // ---- body parts move with the lead-in ------------------------------------
        static Rigidbody Body(Transform t)
        {
            // A missing transform gives a null body, and Push and Toward both ignore null, so
            // absent limbs are skipped.
            return t != null ? t.GetComponent<Rigidbody>() : null;
        }

        static void Push(Rigidbody rb, Vector3 accel)
        {
            // ForceMode.Acceleration ignores mass, so light and heavy limbs get the same change in
            // speed from the same vector.
            if (rb != null) rb.AddForce(accel, ForceMode.Acceleration);
        }

        // Spring back towards a point instead of flying off to it.
        static void Toward(Rigidbody rb, Vector3 at, float strength)
        {
            // The pull is four times the offset, capped at length 1, times strength. A hand 0.1
            // away gets 0.4 × strength. Anything 0.25 away or more gets the full strength, so far
            // limbs are not yanked harder.
            if (rb == null) return;
            Vector3 d = at - rb.position;
            Push(rb, Vector3.ClampMagnitude(d * 4f, 1f) * strength);
        }

        // The no-ability version of the read: the same limbs move, on no particles and no sound.
        public static void Pose(Look l, MC_AbilityCtx c, float size, float scale, float k)
        {
            // Skipped while MC_Pose.IsPlaying reports a pose for this unit. Signature looks hand
            // off to Pose(Family): Cupped uses the Ki push and Conqueror the Haki push, and k is
            // ignored for them. The four no-draw looks do nothing.
            if (c == null || c.data == null || c.data.mainRig == null || MC_Pose.IsPlaying(c.data)) return;
            switch (l)
            {
                case Look.None:
                case Look.Style:
                case Look.KitLightning:
                case Look.KitDomain:
                    return;
                case Look.Ki:
                case Look.Cupped: Pose(Family.Ki, c, size, scale); return;
                case Look.Jujutsu: Pose(Family.Jujutsu, c, size, scale); return;
                case Look.Force: Pose(Family.Force, c, size, scale); return;
                case Look.Haki:
                case Look.Conqueror: Pose(Family.Haki, c, size, scale); return;
                case Look.Breathing: Pose(Family.Breathing, c, size, scale); return;
                case Look.Chakra: Pose(Family.Chakra, c, size, scale); return;
                case Look.Psychic: Pose(Family.Psychic, c, size, scale); return;
                case Look.Tech: Pose(Family.Tech, c, size, scale); return;
                case Look.Heavy: Pose(Family.Heavy, c, size, scale); return;
            }
            DataHandler d = c.data;
            Transform body = d.mainRig.transform;
            // Limbs without a Rigidbody come back null and are skipped by Push and Toward.
            Rigidbody head = Body(d.head), chest = Body(d.torso), rHand = Body(d.rightHand),
                lHand = Body(d.leftHand), rFoot = Body(d.footRight), lFoot = Body(d.footLeft);
            Vector3 fwd = MC_AnimeKit.Flat(body.forward);
            // In Unity's left-handed axes, Cross(up, forward) points to the unit's right, so side
            // is its right and -side its left.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // Without a torso, the chest point is taken 0.4 above the rig's position.
            Vector3 chestAt = d.torso != null ? d.torso.position : body.position + Vector3.up * 0.4f;
            // Weight runs from 0.4 at size 0 to 1 at size 1, times scale. For example, size 0.5
            // and scale 1 give 0.7, which multiplies every push below.
            float w = Mathf.Lerp(0.4f, 1f, size) * scale;
            switch (l)
            {
                case Look.Coil:
                    Push(head, Vector3.down * 40f * w);
                    Push(chest, (Vector3.down * 25f - fwd * 6f) * w);
                    Push(rHand, (-fwd * 28f + Vector3.down * 14f + side * 6f) * w);
                    Push(lHand, (-fwd * 22f + Vector3.down * 14f + side * 4f) * w);
                    break;
                case Look.SpinUp:
                    // The spin torque grows from 12 to 35 with k, so repeated calls whip harder as
                    // the wind-up goes on.
                    if (chest != null) chest.AddTorque(Vector3.up * Mathf.Lerp(12f, 35f, k) * w, ForceMode.Acceleration);
                    if (rHand != null)
                    {
                        // Cross(up, o) is the horizontal tangent to the hand's offset from the
                        // body. The tangential push sweeps the hand around the body, and the
                        // smaller o term flings it outward.
                        Vector3 o = MC_AnimeKit.Flat(rHand.position - body.position);
                        Push(rHand, (Vector3.Cross(Vector3.up, o) * 30f + o * 15f) * w);
                    }
                    if (lHand != null)
                    {
                        Vector3 o = MC_AnimeKit.Flat(lHand.position - body.position);
                        Push(lHand, (Vector3.Cross(Vector3.up, o) * 30f + o * 15f) * w);
                    }
                    break;
                case Look.Stomp:
                    // Three phases by k. Below 0.55 the right foot lifts and the arms spread; from
                    // 0.55 to 0.75 the foot drives down at 140 and the head dips; after that the
                    // head and chest settle.
                    if (k < 0.55f)
                    {
                        Push(rFoot, (Vector3.up * 55f + fwd * 8f) * w);
                        Push(head, Vector3.up * 6f * w);
                        Push(rHand, (side * 15f + Vector3.up * 10f) * w);
                        Push(lHand, (-side * 15f + Vector3.up * 10f) * w);
                    }
                    else if (k < 0.75f) { Push(rFoot, Vector3.down * 140f * w); Push(head, Vector3.down * 25f * w); }
                    else { Push(head, Vector3.down * 15f * w); Push(chest, Vector3.down * 15f * w); }
                    break;
                case Look.HandsTogether:
                    {
                        // Both hands are pulled to one point 0.45 in front of the chest, so they
                        // meet there.
                        Vector3 mid = chestAt + fwd * 0.45f;
                        Toward(rHand, mid, 45f * w);
                        Toward(lHand, mid, 45f * w);
                        Push(head, Vector3.down * 6f * w);
                    }
                    break;
                case Look.PalmGather:
                    Push(rHand, (Vector3.up * 48f + fwd * 6f) * w);
                    Push(lHand, (Vector3.down * 10f - side * 12f) * w);
                    Push(head, Vector3.up * 10f * w);
                    break;
                case Look.CrackAura:
                    Push(rHand, (side * 22f + Vector3.down * 22f) * w);
                    Push(lHand, (-side * 22f + Vector3.down * 22f) * w);
                    Push(head, (Vector3.up * 12f - fwd * 8f) * w);
                    Push(chest, Vector3.down * 10f * w);
                    break;
                case Look.OrbitSparks:
                    Push(rHand, (side * 16f + Vector3.up * 14f) * w);
                    Push(lHand, (-side * 16f + Vector3.up * 14f) * w);
                    break;
                case Look.LeanBlur:
                    Push(head, (fwd * 28f + Vector3.down * 22f) * w);
                    Push(chest, (fwd * 14f + Vector3.down * 6f) * w);
                    Push(rHand, (-fwd * 32f + Vector3.up * 6f) * w);
                    Push(lHand, (-fwd * 32f + Vector3.up * 6f) * w);
                    break;
                case Look.Afterimage:
                    {
                        // The sign of sin(time × 22) flips about every 0.14 seconds, so successive
                        // calls sway the body to alternating sides, with the hand pushed the
                        // opposite way.
                        float side2 = Mathf.Sign(Mathf.Sin(Time.time * 22f));
                        Push(chest, side * side2 * 18f * w);
                        Push(head, side * side2 * 14f * w);
                        Push(rHand, -side * side2 * 10f * w);
                    }
                    break;
                case Look.HandSign:
                    {
                        // The sign point is 0.35 ahead of and 0.1 below the head. Without a head
                        // it is taken 0.4 above the chest point.
                        Vector3 mid = (d.head != null ? d.head.position : chestAt + Vector3.up * 0.4f)
                            + fwd * 0.35f - Vector3.up * 0.1f;
                        Toward(rHand, mid, 50f * w);
                        Toward(lHand, mid, 50f * w);
                        Push(head, Vector3.down * 6f * w);
                    }
                    break;
                case Look.ChantRing:
                    Push(rHand, (side * 22f + Vector3.up * 22f) * w);
                    Push(lHand, (-side * 22f + Vector3.up * 22f) * w);
                    Push(head, Vector3.up * 12f * w);
                    break;
                case Look.Sigil:
                    Push(rHand, (fwd * 16f + Vector3.down * 26f) * w);
                    Push(head, (Vector3.down * 14f + fwd * 4f) * w);
                    break;
                case Look.PowerFlare:
                    Push(rHand, (side * 26f + Vector3.down * 16f) * w);
                    Push(lHand, (-side * 26f + Vector3.down * 16f) * w);
                    Push(head, (Vector3.up * 26f - fwd * 6f) * w);
                    Push(chest, Vector3.down * 8f * w);
                    break;
                case Look.DustKick:
                    // The kicking foot follows the sign of sin(time × 14), which switches feet
                    // roughly every 0.22 seconds, and kicks backward.
                    Push(Mathf.Sin(Time.time * 14f) > 0 ? rFoot : lFoot, (-fwd * 45f + Vector3.up * 8f) * w);
                    Push(head, (Vector3.down * 16f + fwd * 8f) * w);
                    break;
                case Look.LightBurst:
                    // Both hands are drawn to a point just 0.2 ahead of the chest, closer in than
                    // HandsTogether's meeting point.
                    Toward(rHand, chestAt + fwd * 0.2f, 35f * w);
                    Toward(lHand, chestAt + fwd * 0.2f, 35f * w);
                    Push(head, Vector3.down * 18f * w);
                    break;
            }
        }

        static Vector3 Chest(MC_AbilityCtx c)
        {
            // Same fallback as Pose: the torso's position, or 0.4 above the context position when
            // there is no torso.
            return c.data.torso != null ? c.data.torso.position : c.Pos + Vector3.up * 0.4f;
        }

        /// <summary>
        /// The two ground rings use r from 1.6 at size 0 to 3.0 at size 1 (the inner ring at 0.7 of
        /// that), with a vortex at the body. Every 0.07 seconds dust may puff at the feet, with a
        /// chance rising from 0.35 to 0.75. One spring shockwave and chest glow fire late in the
        /// wind-up.
        /// </summary>
        static void PlayCoil(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            // The feet position is read once, so the dust and shockwave stay where the unit stood
            // at the start.
            Vector3 feet = c.Feet;
            float r = 1.6f + size * 1.4f;
            MC_FxRework.Ring(feet + Vector3.up * 0.05f, Vector3.up, Dust, r, 0.3f, s * 0.8f);
            MC_FxRework.Ring(feet + Vector3.up * 0.05f, Vector3.up, new Color(col.r, col.g, col.b, 0.5f), r * 0.7f, 0.2f, s);
            MC_FxRework.Vortex(c.Pos, col, 0.9f + size * 0.6f, s, true);
            bool sprung = false;
            // sprung is captured by the step closure, so the shockwave fires once per call, at the
            // first step with k past 0.8.
            MC_FxRework.Go(Tick(c, s, 0.07f, delegate(float k)
            {
                if (Random.value < 0.35f + 0.4f * k) MC_Vfx.Burst(feet + Random.insideUnitSphere * 0.3f, Dust, 2, 1.5f, 0.2f, 0.4f, 0.4f, 0.2f);
                if (!sprung && k > 0.8f)
                {
                    sprung = true;
                    MC_FxStyle.Shockwave(feet, new Color(Dust.r, Dust.g, Dust.b, 0.75f), 1.2f + size * 1.2f, 0.3f, fx);
                    MC_FxPlus.Glow(Chest(c), MC_FxPlus.Hot(col, 0.6f), 0.8f + size * 0.6f, 0.15f, true);
                }
            }));
            Sound(c, a, "windcoil", new[] { "creak", "stretch", "grunt", "swing" }, 0.5f, 0.8f);
        }

        /// <summary>
        /// Draws a swirl, then circling slash arcs spaced from 0.3 down to 0.08 seconds apart, each
        /// turning 70 to 140 degrees further round. Example at k 0.5: the next slash is 0.19
        /// seconds away, the angle moves 105 degrees and the arc sweeps 155 degrees.
        /// </summary>
        static void PlaySpin(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform body = c.data.mainRig.transform;
            MC_FxSwirl.Make(body, new Color(Dust.r, Dust.g, Dust.b, 0.45f), 1.4f + size * 0.6f, 0.8f, s, 3, 8f);
            float next = 0f;
            float angle = Random.value * 360f;
            MC_FxRework.Go(Tick(c, s, 0.05f, delegate(float k)
            {
                // next starts at 0, so the first step always draws a slash. Later steps wait until
                // the gap has passed, even though Tick runs every 0.05 seconds.
                if (Time.time < next) return;
                next = Time.time + Mathf.Lerp(0.3f, 0.08f, k);
                angle += Mathf.Lerp(70f, 140f, k);
                Vector3 d = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                Color arc = new Color(col.r, col.g, col.b, Mathf.Lerp(0.35f, 0.85f, k));
                MC_FxStyle.Slash(body.position + Vector3.up * 0.1f, d, Vector3.up,
                    1f + size * 0.6f + k * 0.3f, Mathf.Lerp(90f, 220f, k), arc, 0.2f, -1f, fx);
                MC_Feel.PlayWords("windspin", new[] { "whoosh", "swing", "swoosh" }, c.Pos,
                    0.3f + 0.2f * k, Mathf.Lerp(0.8f, 1.3f, k));
            }));
            MC_FxRework.Smoke(c.Feet, Dust, s * 0.8f, 0.6f + size * 0.3f, 20f);
        }

        static void PlayStomp(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Vector3 feet = c.Feet;
            // Falls back to the rig's transform when there is no right foot. foot.position is read
            // on each step, so the dust follows the foot as it lifts.
            Transform foot = c.data.footRight != null ? c.data.footRight : c.data.mainRig.transform;
            bool slammed = false;
            // For the first 60% of the time only small dust at the foot. The first step past 0.6
            // slams once: shockwave, crack, 5 to 11 debris pieces depending on size, and a camera
            // shake scaled by MC_Feel.Near. Later steps scatter dust 1 + size out from the feet.
            MC_FxRework.Go(Tick(c, s, 0.05f, delegate(float k)
            {
                if (k < 0.6f)
                {
                    if (Random.value < 0.3f) MC_Vfx.Burst(foot.position, Dust, 2, 0.6f, 0.15f, 0.4f, 1f, 0.1f);
                    return;
                }
                if (!slammed)
                {
                    slammed = true;
                    Vector3 at = MC_PFx.Ground(foot.position);
                    MC_FxStyle.Shockwave(at, new Color(Dust.r, Dust.g, Dust.b, 0.8f), 2.2f + size * 2.5f, 0.45f, fx);
                    MC_FxStyle.Crack(at, 1.4f + size * 1.4f, col, 2.5f, fx);
                    MC_Feel.RaiseDebris(at, 0.5f + size * 0.5f, 0.7f, 5 + Mathf.RoundToInt(size * 6f));
                    MC_CamShake.Shake((0.05f + 0.08f * size) * MC_Feel.Near(at), 0.25f);
                    MC_Feel.PlayWords("windstomp", new[] { "stomp", "impact", "thud", "boom" }, at, 0.7f, 0.75f);
                }
                else if (Random.value < 0.4f)
                {
                    MC_Vfx.Burst(feet + MC_AnimeKit.Flat(Random.onUnitSphere) * (1f + size), Dust, 2, 1f, 0.2f, 0.4f, 0.5f, 0.2f);
                }
            }));
        }

        /// <summary>
        /// The ball grows from near nothing to 0.5 + 0.6 × size (0.5 to 1.1), with a hotter core
        /// half that size, both pulsing around a vortex. Each step re-centres both on the hands'
        /// current midpoint and may arc lightning between the hands, with a chance rising from 0.25
        /// to 0.65.
        /// </summary>
        static void PlayHandsTogether(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform h1 = Hand(c, true), h2 = Hand(c, false);
            Vector3 mid = (h1.position + h2.position) * 0.5f;
            float size2 = 0.5f + size * 0.6f;
            MC_FxAnim ball = MC_FxPlus.GlowPiece(mid, col, size2, s + 0.05f, true);
            ball.from = Vector3.one * 0.05f; ball.to = Vector3.one * size2; ball.easePow = 1.4f;
            ball.inFrac = 0.05f; ball.outFrac = 0.06f; ball.pulse = 0.2f; ball.pulseSpeed = 16f;
            MC_FxAnim core = MC_FxPlus.GlowPiece(mid, MC_FxPlus.Hot(col, 0.8f), size2 * 0.5f, s + 0.05f, false);
            core.from = Vector3.one * 0.03f; core.to = Vector3.one * size2 * 0.5f;
            core.inFrac = 0.05f; core.outFrac = 0.06f;
            MC_FxRework.Vortex(mid, col, 0.8f + size * 0.5f, s, true);
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                Vector3 m = (h1.position + h2.position) * 0.5f;
                if (ball != null) ball.transform.position = m;
                if (core != null) core.transform.position = m;
                if (Random.value < 0.25f + 0.4f * k)
                    MC_FxStyle.Lightning(h1.position, h2.position, col, 0.03f + 0.03f * k, fx);
            }));
            Sound(c, a, "windhands", new[] { "charge", "electric", "energy", "hum" }, 0.55f, 1f);
        }

        /// <summary>
        /// The ball follows the right hand 0.3 above it and spins. The ring is laid at the reach
        /// radius, 2.2 to 4.0 by size. Each step draws bent beams from random ground points inside
        /// the reach up to the ball, each with a glow where it starts.
        /// </summary>
        static void PlayPalm(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform hand = Hand(c, true);
            Vector3 feet = c.Feet;
            float size2 = 0.6f + size * 0.7f;
            MC_FxAnim ball = MC_FxPlus.GlowPiece(hand.position + Vector3.up * 0.3f, col, size2, s + 0.05f, true);
            ball.from = Vector3.one * 0.08f; ball.to = Vector3.one * size2; ball.easePow = 1.3f;
            ball.outFrac = 0.06f; ball.spin = 50f; ball.follow = hand; ball.offset = Vector3.up * 0.3f;

            float reach = 2.2f + size * 1.8f;
            MC_FxRework.Ring(feet + Vector3.up * 0.05f, Vector3.up, new Color(col.r, col.g, col.b, 0.5f), reach, 0.5f, s);
            MC_FxRework.Go(Tick(c, s, 0.05f, delegate(float k)
            {
                Vector3 from = hand.position + Vector3.up * 0.3f;
                // One beam at k 0, two at k 0.5, three near the end, so the draw thickens as the
                // wind-up builds.
                int n = 1 + Mathf.RoundToInt(k * 2f);
                for (int i = 0; i < n; i++)
                {
                    Vector3 to = feet + MC_AnimeKit.Flat(Random.onUnitSphere) * Random.Range(0.8f, reach);
                    // The bend point is the beam's midpoint raised 0.4, which makes each beam arc
                    // upward instead of running straight.
                    Vector3 bend = Vector3.Lerp(to, from, 0.5f) + Vector3.up * 0.4f;
                    MC_FxPlus.Beam(new[] { to, bend, from }, col, 0.03f + 0.02f * k, 0.16f, 0.6f);
                    MC_FxPlus.Glow(to + Vector3.up * 0.05f, col, 0.3f, 0.15f, false);
                }
            }));
            Sound(c, a, "windpalm", new[] { "magic", "charge", "chime", "energy" }, 0.5f, 1.05f);
        }

        /// <summary>
        /// An aura on the body, three crack stages widening at the feet, a debris lift every 0.35
        /// seconds, random short upward lightning inside a ring that grows with k, plus a building
        /// camera shake.
        /// </summary>
        static void PlayCrackAura(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform body = c.data.mainRig.transform;
            Vector3 feet = c.Feet;
            MC_FxStyle.Aura(body, col, s + 0.1f, fx);
            int stage = 0;
            float nextRock = 0f;
            MC_FxRework.Go(Tick(c, s, 0.06f, delegate(float k)
            {
                // Stages open at k 0.05, 0.38 and 0.71, at most one per step. stage is raised
                // before use, so the crack radius is 1.1 + n × (0.7 + 0.6 × size) for stages 1 to
                // 3; at size 0 that is 1.8, 2.5 and 3.2.
                if (stage < 3 && k > stage * 0.33f + 0.05f)
                {
                    stage++;
                    MC_FxStyle.Crack(feet, 1.1f + stage * (0.7f + size * 0.6f), col, s + 1.5f, fx);
                    MC_Vfx.Burst(feet, Dust, 6, 2f, 0.25f, 0.5f, 0.5f, 0.6f);
                }
                if (Time.time >= nextRock)
                {
                    nextRock = Time.time + 0.35f;
                    MC_Feel.RaiseDebris(feet, 0.35f + k * 0.4f, 0.8f, 2 + Mathf.RoundToInt(size * 3f));
                }
                if (Random.value < 0.25f)
                {
                    Vector3 p = feet + MC_AnimeKit.Flat(Random.onUnitSphere) * (0.6f + k * 1.5f);
                    MC_FxStyle.Lightning(p, p + Vector3.up * (0.6f + k), col, 0.04f, fx);
                }
            }));
            ShakeBuild(c, s, size);
            Sound(c, a, "windcrack", new[] { "rumble", "earth", "rock", "crack" }, 0.6f, 0.8f);
        }

        /// <summary>
        /// Three to five sparks are spaced evenly round the chest and turn in a random direction,
        /// faster as k grows. Each spark is drawn as a glow plus a beam from where it was on the
        /// last step, so the sparks leave trails. A single impact fires at the chest once past
        /// 0.92.
        /// </summary>
        static void PlayOrbit(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            int n = 3 + Mathf.RoundToInt(size * 2f);
            Vector3[] was = new Vector3[n];
            bool first = true;
            bool met = false;
            float turn = Random.value * 6.28f;
            float spinDir = Random.value < 0.5f ? -1f : 1f;
            MC_FxRework.Go(Tick(c, s, 0.03f, delegate(float k)
            {
                Vector3 chest = Chest(c);
                // The orbit radius shrinks with k squared, so the sparks close in late. At size 0
                // it is 1.4 at the start, about 1.14 at k 0.5 and 0.35 at the end.
                float r = Mathf.Lerp(1.4f + size * 0.6f, 0.35f, k * k);
                turn += spinDir * Mathf.Lerp(0.15f, 0.55f, k);
                for (int i = 0; i < n; i++)
                {
                    float th = turn + i * 6.283f / n;
                    // Each spark bobs vertically by 0.25 × sin(2θ + i), so the ring isn't flat and
                    // neighbouring sparks bob out of step.
                    Vector3 p = chest + new Vector3(Mathf.Cos(th), 0.25f * Mathf.Sin(th * 2 + i), Mathf.Sin(th)) * r;
                    MC_FxPlus.Glow(p, MC_FxPlus.Hot(col, 0.5f), 0.22f + 0.15f * k, 0.07f, true);
                    // was holds nothing on the first step, so trails start from the second step.
                    if (!first) MC_FxPlus.Beam(new[] { was[i], p }, col, 0.035f, 0.16f, 0.6f);
                    was[i] = p;
                }
                first = false;
                if (!met && k > 0.92f) { met = true; MC_FxStyle.Impact(chest, col, 0.5f + size * 0.4f, Vector3.up, fx); }
            }));
            Sound(c, a, "windorbit", new[] { "hum", "magic", "energy", "chime" }, 0.45f, 1.2f);
        }

        // Boost streaks: lines trailing behind the body, facing away.
        static void PlayLean(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            // Smoke 0.6 behind the feet and trails on both feet if present. Each step then casts
            // one to three streaks from random points around the body, each pointing backward, 0.8
            // long at the start and up to 2.4 at the end, about half of them white.
            Transform body = c.data.mainRig.transform;
            Vector3 back = -MC_AnimeKit.Flat(body.forward);
            MC_FxStyle.Smoke(c.Feet + back * 0.6f, Dust, s, 0.5f + size * 0.3f, fx);
            if (c.data.footLeft != null)
                MC_Vfx.Trail(c.data.footLeft, new Color(col.r, col.g, col.b, 0.5f), 0.08f, 0.12f, s + 0.1f);
            if (c.data.footRight != null)
                MC_Vfx.Trail(c.data.footRight, new Color(col.r, col.g, col.b, 0.5f), 0.08f, 0.12f, s + 0.1f);
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                // The backward direction is recomputed every step, so the streaks follow the body
                // as it turns.
                Vector3 dir = -MC_AnimeKit.Flat(body.forward);
                int n = 1 + Mathf.RoundToInt(k * 2f);
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = body.position + new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.6f, 1f), Random.Range(-0.5f, 0.5f));
                    Color line = Random.value < 0.5f ? new Color(1f, 1f, 1f, 0.6f) : col;
                    MC_FxPlus.Beam(new[] { p, p + dir * (0.8f + k * 1.6f) }, line, 0.025f, 0.1f, 0.5f);
                }
                if (Random.value < 0.5f) MC_Vfx.Burst(c.Feet + dir * 0.3f, Dust, 3, 3f, 0.2f, 0.4f, 0.4f, 0.2f);
            }));
            Sound(c, a, "windlean", new[] { "whoosh", "wind", "swoosh" }, 0.5f, 1.1f);
        }

        /// <summary>
        /// Spawns a ghost of the unit behind it, 0.3 to 0.9 back and up to 0.5 to either side, at
        /// gaps shrinking from 0.2 to 0.07 seconds, each with a whoosh rising in pitch. The steps
        /// draw nothing when the context has no unit, but the stream over the body still plays.
        /// </summary>
        static void PlayAfterimage(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform body = c.data.mainRig.transform;
            float next = 0f;
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                if (Time.time < next || c.unit == null) return;
                next = Time.time + Mathf.Lerp(0.2f, 0.07f, k);
                Vector3 fwd = MC_AnimeKit.Flat(body.forward);
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                Vector3 off = -fwd * Random.Range(0.3f, 0.9f) + side * Random.Range(-0.5f, 0.5f);
                MC_FxPlus.GhostUnit(c.unit, off, new Color(col.r, col.g, col.b, 0.4f), 0.25f);
                if (Random.value < 0.35f)
                    MC_FxPlus.Glow(body.position + off + Vector3.up * 0.3f, new Color(1f, 1f, 1f, 0.6f), 0.9f, 0.06f, false);
                MC_Feel.PlayWords("windghost", new[] { "whoosh", "swoosh", "woosh" }, c.Pos, 0.25f, Mathf.Lerp(1f, 1.5f, k));
            }));
            MC_Vfx.Stream(body, new Color(col.r, col.g, col.b, 0.5f), 15f + 20f * size, s, 0.08f, 1f, 0f, 0.5f);
        }

        /// <summary>
        /// Every step draws a short bright beam rising from between the hands, 0.4 tall at the
        /// start and 0.8 at the end. Rings facing the unit's forward pulse out from there at gaps
        /// shrinking from 0.25 to 0.12 seconds, and one shockwave fires at the starting feet
        /// position past k 0.85.
        /// </summary>
        static void PlayHandSign(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform h1 = Hand(c, true), h2 = Hand(c, false);
            Vector3 feet = c.Feet;
            float next = 0f;
            bool pulsed = false;
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                Vector3 mid = (h1.position + h2.position) * 0.5f;
                Vector3 fwd = MC_AnimeKit.Flat(c.data.mainRig.transform.forward);
                MC_FxPlus.Beam(new[] { mid, mid + Vector3.up * (0.4f + 0.4f * k) },
                    MC_FxPlus.Hot(col, 0.5f), 0.03f, 0.08f, 0.5f);
                if (Time.time >= next)
                {
                    next = Time.time + Mathf.Lerp(0.25f, 0.12f, k);
                    MC_FxRework.Ring(mid, fwd, col, 0.1f, 0.5f + size * 0.4f + k * 0.3f, 0.22f);
                    MC_FxPlus.Glow(mid, Color.white, 0.4f + 0.3f * k, 0.1f, true);
                }
                if (!pulsed && k > 0.85f)
                {
                    pulsed = true;
                    MC_FxStyle.Shockwave(feet, new Color(col.r, col.g, col.b, 0.7f), 2f + size * 2f, 0.4f, fx);
                }
            }));
            Sound(c, a, "windsign", new[] { "chime", "magic", "spell", "bell" }, 0.5f, 1f);
        }

        /// <summary>
        /// Stacks up to three rings above the feet, at heights 0.2, 0.8 and 1.4, added at k 0, 0.3
        /// and 0.6, each 0.1 narrower than the one below. Every step also turns three glows per
        /// ring, 120 degrees apart. One soft shockwave fires when the call starts.
        /// </summary>
        static void PlayChantRing(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Vector3 feet = c.Feet;
            float r = 0.9f + size * 0.6f;
            int rings = 0;
            float turn = 0f;
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                // Time left in the wind-up, at least 0.1, so every ring fades about when the
                // wind-up ends. For example, s 1 at k 0.3 gives 0.7.
                float outrun = Mathf.Max(0.1f, s * (1f - k));
                if (rings < 3 && k >= rings * 0.3f)
                {
                    float lift = 0.2f + rings * 0.6f;
                    MC_FxRework.Ring(feet + Vector3.up * lift, Vector3.up,
                        new Color(col.r, col.g, col.b, 0.75f), r * 1.6f, r - rings * 0.1f, Mathf.Min(0.4f, outrun));
                    MC_FxRework.Ring(feet + Vector3.up * lift, Vector3.up,
                        new Color(col.r, col.g, col.b, 0.55f), r - rings * 0.1f, r - rings * 0.1f, outrun + 0.05f);
                    rings++;
                }
                turn += 0.25f;
                for (int rg = 0; rg < rings; rg++)
                {
                    // Neighbours counter-rotate, so the rings read as rows of
                    // fire turning against each other.
                    float dir = rg % 2 == 0 ? 1f : -1f;
                    float rad = r - rg * 0.1f;
                    for (int i = 0; i < 3; i++)
                    {
                        // 2.094 is a third of a turn. Adding rg shifts each ring's glows by rg
                        // radians, so the rows don't line up.
                        float th = dir * turn + i * 2.094f + rg;
                        Vector3 p = feet + Vector3.up * (0.2f + rg * 0.6f)
                            + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * rad;
                        MC_FxPlus.Glow(p, MC_FxPlus.Hot(col, 0.4f), 0.2f, 0.06f, true);
                    }
                }
            }));
            MC_FxStyle.Shockwave(feet, new Color(col.r, col.g, col.b, 0.4f), 1.5f + size, 0.5f, fx);
            Sound(c, a, "windchant", new[] { "chant", "choir", "spell", "magic" }, 0.5f, 0.9f);
        }

        /// <summary>
        /// Five points sit on a circle of radius 1.4 to 2.8 round the feet, at 72-degree steps from
        /// a random start. Lines join every second point, drawing a five-pointed star one stroke at
        /// a time, and a pillar of light rises once past k 0.85.
        /// </summary>
        static void PlaySigil(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Vector3 feet = c.Feet;
            float r = 1.4f + size * 1.4f;
            MC_FxStyle.Portal(feet, col, r, fx);
            Vector3[] pts = new Vector3[5];
            float rot = Random.value * 72f;
            for (int i = 0; i < 5; i++)
                pts[i] = feet + Quaternion.Euler(0f, rot + i * 72f, 0f) * Vector3.forward * r + Vector3.up * 0.06f;
            int drawn = 0;
            bool risen = false;
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                float life = Mathf.Max(0.2f, s * (1f - k));
                // A new stroke is allowed at each sixth of the time. For example, k 0.5 gives
                // floor(3) = 3 strokes, and the fifth appears from k 5/6. The while loop catches
                // up if a step skipped a threshold.
                int want = Mathf.Min(5, Mathf.FloorToInt(k * 6f));
                while (drawn < want)
                {
                    // Skipping two points each stroke visits 0→2, 2→4, 4→1, 1→3, 3→0, closing the
                    // star. Each stroke lasts for the remaining time plus 0.2.
                    Vector3 fromP = pts[(drawn * 2) % 5];
                    Vector3 toP = pts[(drawn * 2 + 2) % 5];
                    MC_FxPlus.Beam(new[] { fromP, toP }, col, 0.05f + size * 0.03f, life + 0.2f, 0.3f);
                    MC_FxPlus.Glow(fromP, MC_FxPlus.Hot(col, 0.6f), 0.4f, 0.2f, true);
                    drawn++;
                }
                if (!risen && k > 0.85f)
                {
                    risen = true;
                    MC_FxPlus.Beam(new[] { feet, feet + Vector3.up * (2.5f + size * 2f) },
                        new Color(col.r, col.g, col.b, 0.6f), 0.25f + size * 0.2f, 0.3f, 0.5f);
                    MC_Vfx.Flash(feet + Vector3.up, col, 5f, 2f, 0.2f);
                }
            }));
            Sound(c, a, "windsigil", new[] { "magic", "spell", "summon", "portal" }, 0.55f, 0.85f);
        }

        /// <summary>
        /// An aura on the body, then pulses at gaps shrinking from 0.4 to 0.15 seconds. Each pulse
        /// lays a shockwave at the starting feet position whose radius grows by 2 × k, plus a chest
        /// glow and four to ten streaks, together with a building camera shake.
        /// </summary>
        static void PlayFlare(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform body = c.data.mainRig.transform;
            Vector3 feet = c.Feet;
            MC_FxStyle.Aura(body, col, s + 0.1f, fx);
            float next = 0f;
            MC_FxRework.Go(Tick(c, s, 0.05f, delegate(float k)
            {
                if (Time.time < next) return;
                next = Time.time + Mathf.Lerp(0.4f, 0.15f, k);
                MC_FxStyle.Shockwave(feet, new Color(col.r, col.g, col.b, 0.6f),
                    1.4f + size * 1.5f + k * 2f, 0.35f, fx);
                Vector3 chest = Chest(c);
                MC_FxPlus.Glow(chest, MC_FxPlus.Hot(col, 0.5f), 1f + size * 0.8f + k, 0.12f, true);
                MC_FxPlus.Streaks(chest, col, 4 + Mathf.RoundToInt(6f * k), 5f + 4f * k, 0.25f, 0.08f);
            }));
            ShakeBuild(c, s, size);
            Sound(c, a, "windflare", new[] { "power", "charge", "roar", "energy" }, 0.6f, 0.9f);
        }

        static void PlayDustKick(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            Transform body = c.data.mainRig.transform;
            // Flipped before use, so the first step kicks from the right foot, and feet alternate
            // every 0.1 seconds. A missing foot falls back to the feet position.
            bool rightFoot = false;
            bool rung = false;
            // Grit is a darker, more opaque brown than Dust, used for the streaks thrown back from
            // each kick.
            Color grit = new Color(0.45f, 0.38f, 0.3f, 0.9f);
            MC_FxRework.Go(Tick(c, s, 0.1f, delegate(float k)
            {
                rightFoot = !rightFoot;
                Transform foot = rightFoot ? c.data.footRight : c.data.footLeft;
                Vector3 at = foot != null ? foot.position : c.Feet;
                Vector3 back = -MC_AnimeKit.Flat(body.forward);
                MC_Vfx.Burst(at + back * 0.2f, Dust, 5, 3f, 0.25f, 0.5f, 0.6f, 0.15f);
                MC_FxPlus.Streaks(at + back * 0.2f + Vector3.up * 0.1f, grit, 3, 4f, 0.3f, 0.05f, 2f);
                // One-off finish past k 0.75: smoke and a dust shockwave at the feet and a glow in
                // the right hand.
                if (!rung && k > 0.75f)
                {
                    rung = true;
                    MC_FxStyle.Smoke(c.Feet, Dust, 0.6f, 0.6f + size * 0.4f, fx);
                    MC_FxStyle.Shockwave(c.Feet, new Color(Dust.r, Dust.g, Dust.b, 0.6f),
                        1.4f + size * 1.2f, 0.35f, fx);
                    MC_FxPlus.Glow(Hand(c, true).position, col, 0.5f + size * 0.3f, 0.15f, true);
                }
            }));
            Sound(c, a, "winddust", new[] { "scrape", "step", "dirt", "footstep" }, 0.5f, 0.9f);
        }

        static void PlayLightBurst(MC_AbilityCtx c, AbAction a, float s, float size, Color col, MC_FxStyle.Family fx)
        {
            // Anchored on the torso, or on the rig when there is no torso. The hot ball follows
            // the anchor as it moves.
            Transform anchor = c.data.torso != null ? c.data.torso : c.data.mainRig.transform;
            float size2 = 0.6f + size * 0.7f;
            MC_FxAnim ball = MC_FxPlus.GlowPiece(anchor.position, MC_FxPlus.Hot(col, 0.7f), size2, s + 0.05f, false);
            ball.from = Vector3.one * 0.05f; ball.to = Vector3.one * size2; ball.easePow = 1.6f;
            ball.outFrac = 0.05f; ball.follow = anchor;
            bool burst = false;
            MC_FxRework.Go(Tick(c, s, 0.05f, delegate(float k)
            {
                Vector3 at = anchor.position;
                // Rays per step go from one at the start to five near the end, in random
                // directions. Each is 0.6 + 1.8 × k + size long.
                int n = 1 + Mathf.RoundToInt(k * 4f);
                for (int i = 0; i < n; i++)
                {
                    Vector3 dir = Random.onUnitSphere;
                    MC_FxPlus.Beam(new[] { at, at + dir * (0.6f + k * 1.8f + size) }, col, 0.02f + 0.03f * k, 0.08f, 0.5f);
                }
                // One impact facing the unit's flat forward, plus a flash, once past k 0.9.
                if (!burst && k > 0.9f)
                {
                    burst = true;
                    MC_FxStyle.Impact(at, col, 0.7f + size * 0.6f,
                        MC_AnimeKit.Flat(c.data.mainRig.transform.forward), fx);
                    MC_Vfx.Flash(at, col, 6f, 3f, 0.15f);
                }
            }));
            Sound(c, a, "windlight", new[] { "shine", "chime", "holy", "charge" }, 0.5f, 1.1f);
        }

        public static bool Enabled
        {
            // Read fresh on every access from MC_CombatHooks.UniqueWindups. Here only CuppedLeadIn
            // and CuppedExtras check it; Play and Pose do not.
            get { return MC_CombatHooks.UniqueWindups; }
        }

        static bool Has(string t, params string[] words)
        {
            // Plain substring test, case-sensitive, so callers lowercase the text first. Returns
            // true on the first word found and false when no words are given.
            foreach (string w in words) if (t.Contains(w)) return true;
            return false;
        }

        // ---- which family a move belongs to -------------------------------------
        // A visual read for the move in flight, never part of what it does. Cached per name.
        static readonly Dictionary<string, Family> cache = new Dictionary<string, Family>();

        /// <summary>
        /// A null action or empty name gives Generic and is not cached. Otherwise the first result
        /// for a name is stored and returned for every later action with the same name, whatever
        /// its category.
        /// </summary>
        public static Family FamilyOf(AbAction a)
        {
            if (a == null || string.IsNullOrEmpty(a.Name)) return Family.Generic;
            Family f;
            if (cache.TryGetValue(a.Name, out f)) return f;
            f = Work(a);
            cache[a.Name] = f;
            return f;
        }

        /// <summary>
        /// Rules run in a fixed order and the first match wins. Kit tables come before every other
        /// rule, and some category and keyword tests sit deliberately ahead of others. For example,
        /// a lowercase name containing both "haki" and "punch" returns Haki, because the Haki test
        /// runs before the heavy keywords.
        /// </summary>
        static Family Work(AbAction a)
        {
            string name = a.Name;
            // Keywords are matched on the lowercased name, but categories are compared with exact,
            // case-sensitive equality. A null category becomes an empty string and matches no
            // category rule.
            string n = name.ToLowerInvariant();
            string cat = a.Category ?? "";

            // Each kit table is asked twice, once for HasValue and once for Value.
            if (MC_Kits2.WindFamily(name).HasValue) return MC_Kits2.WindFamily(name).Value;
            if (MC_Kits3.WindFamily(name).HasValue) return MC_Kits3.WindFamily(name).Value;
            if (MC_Kits4.WindFamily(name).HasValue) return MC_Kits4.WindFamily(name).Value;

            // Cyberpunk before the haki test.
            if (cat == "Cyberpunk" || Has(n, "sandevistan", "kerenzikov", "cyber", "synap", "frame",
                "fps", "projection", "rule breaker", "rule enforcement", "planned dodge"))
                return Family.Tech;
            if (Has(n, "haki")) return Family.Haki;
            if (cat == "Star Wars" || n.StartsWith("force ") || n.Contains("lightsaber")) return Family.Force;
            // Mob Psycho's whole roster moves things without touching them.
            if (cat == "Mob Psycho" || Has(n, "psychic", "telekinetic", "levitation", "spoon",
                "ruler's authority", "mob 100", "???%"))
            {
                // Inside this rule, names with the muscle-flex or body-improvement phrases count
                // as Heavy. Every other match counts as Psychic.
                if (!Has(n, "muscle flex", "body improvement")) return Family.Psychic;
                return Family.Heavy;
            }
            if (Has(n, "hamon")) return Family.Breathing;
            if (cat == "Demon Slayer")
            {
                // Three listed phrases in this category fall back to Generic. Every other move in
                // it is Breathing.
                if (!Has(n, "exploding blood", "demon regeneration", "obscuring clouds"))
                    return Family.Breathing;
                return Family.Generic;
            }
            if (cat == "Naruto") return Family.Chakra;
            if (cat == "Jujutsu Kaisen") return Family.Jujutsu;
            // Heavy keywords are tested before the ki categories, so a move in one of those
            // categories whose name contains "kick" is Heavy, not Ki. Names in HasOwnLeadIn that
            // end in Smash also land here unless an earlier rule claims them.
            if (Has(n, "smash", "punch", "slam", "stomp", "hammer", "kick", "gatling", "table flip")) return Family.Heavy;
            if (cat == "Dragon Ball" || cat == "Bleach" || cat == "Black Clover" || cat == "Hunter x Hunter"
                || Has(n, "one for all", "full cowl", "jajanken"))
                return Family.Ki;
            if (cat == "One Piece")
            {
                // Heavy unless the action aims as a sweep or its name contains "room" or "world",
                // which stay Generic.
                if (a.Aim != AbAim.Sweep && !Has(n, "room", "world")) return Family.Heavy;
                return Family.Generic;
            }
            // Last resort: a move whose wind style is Strike reads as Heavy. Anything left is
            // Generic.
            if (MC_FeelAb.StyleOf(a) == MC_Feel.WindStyle.Strike) return Family.Heavy;
            return Family.Generic;
        }

        // ---- who keeps their own signature look -----------------------------------
        // These already wind up in their own way.
        public static bool HasOwnLeadIn(string name)
        {
            // Exact, case-sensitive match against eleven fixed names; any other spelling returns
            // false.
            switch (name)
            {
                case "Kamehameha": case "Galick Gun": case "Final Flash": case "Spirit Bomb":
                case "Gamma Burst Flash": case "Special Beam Cannon": case "World-Cutting Slash":
                case "United States of Smash": case "Manchester Smash": case "St. Louis Smash":
                case "Delaware Smash":
                    return true;
            }
            return false;
        }

        static bool IsCupped(string name)
        {
            // Exact match on five names. Choose, Signature and Play(Family) use it to choose the
            // cupped orb over the plain Ki look.
            return name == "Kamehameha" || name == "Instant Kamehameha" || name == "Final Flash"
                || name == "Galick Gun" || name == "Gamma Burst Flash";
        }

        // How long the family's castings are held.
        public static float Timing(Family f)
        {
            // Hold length per family, from 0.6 for Tech to 1.3 for Ki. Generic, None and any other
            // value give 1.
            switch (f)
            {
                case Family.Ki: return 1.3f;
                case Family.Haki: return 1.25f;
                case Family.Psychic: return 1.1f;
                case Family.Jujutsu:
                case Family.Chakra: return 1f;
                case Family.Breathing:
                case Family.Heavy: return 0.9f;
                case Family.Force: return 0.8f;
                case Family.Tech: return 0.6f;
                default: return 1f;
            }
        }

        // Colour first, from the move's name, then the kits' overrides, so a Galick Gun still
        // reads purple.
        static Color Colour(Family f, MC_AbilityCtx c, AbAction a)
        {
            // Needs a non-null action, because the name is read at once. Each family builds its
            // base colour from the name or category. The three kit tables may then overwrite it by
            // reference, in order, so the last table to write wins. MC_AnimeKit.Col adjusts the
            // result with the context.
            string n = a.Name;
            Color col;
            switch (f)
            {
                case Family.Ki:
                    // The first test uses Contains while the others use exact names, so any name
                    // that includes that word also takes the blue.
                    if (n.Contains("Kamehameha")) col = new Color(0.35f, 0.7f, 1f);
                    else if (n == "Galick Gun") col = new Color(0.65f, 0.3f, 1f);
                    else if (n == "Gamma Burst Flash") col = new Color(0.5f, 0.85f, 1f);
                    else if (a.Category == "Bleach" || a.Category == "Black Clover") col = new Color(0.95f, 0.3f, 0.35f);
                    else if (a.Category == "Hunter x Hunter") col = new Color(1f, 0.95f, 0.7f);
                    else col = new Color(1f, 0.85f, 0.3f);
                    break;
                case Family.Jujutsu: col = new Color(0.35f, 0.4f, 1f); break;
                case Family.Force:
                    col = n.Contains("Lightning") || n.Contains("Choke") ? new Color(0.65f, 0.45f, 1f) : new Color(0.55f, 0.8f, 1f);
                    break;
                case Family.Haki: col = n.Contains("Conqueror") ? new Color(0.9f, 0.1f, 0.15f) : new Color(0.2f, 0.2f, 0.28f); break;
                case Family.Breathing: col = BreathColour(n); break;
                case Family.Chakra: col = n.Contains("Chidori") || n.Contains("Kirin") ? new Color(0.7f, 0.85f, 1f) : new Color(0.35f, 0.65f, 1f); break;
                case Family.Psychic: col = new Color(0.8f, 0.4f, 1f); break;
                case Family.Tech: col = new Color(0.2f, 0.95f, 1f); break;
                default: col = new Color(1f, 0.92f, 0.75f); break;
            }
            MC_Kits2.WindColour(n, ref col);
            MC_Kits3.WindColour(n, ref col);
            MC_Kits4.WindColour(n, ref col);
            return MC_AnimeKit.Col(c, col);
        }

        /// <summary>
        /// Tests are case-insensitive and run in order, and the first match wins. For example, a
        /// name with both "sun" and "flame" gets the flame orange, because flame is tested first.
        /// Anything unmatched gets pale blue.
        /// </summary>
        static Color BreathColour(string n)
        {
            string l = n.ToLowerInvariant();
            if (Has(l, "water", "flux")) return new Color(0.3f, 0.6f, 1f);
            if (Has(l, "flame", "rengoku", "hinokami", "kagura")) return new Color(1f, 0.45f, 0.1f);
            if (Has(l, "sun")) return new Color(1f, 0.75f, 0.2f);
            if (Has(l, "thunder")) return new Color(1f, 0.9f, 0.3f);
            if (Has(l, "moon")) return new Color(0.6f, 0.6f, 1f);
            if (Has(l, "butterfly", "insect")) return new Color(0.8f, 0.5f, 1f);
            if (Has(l, "hamon")) return new Color(1f, 0.85f, 0.3f);
            return new Color(0.55f, 0.85f, 1f);
        }

        // A move without a family of its own is washed in its element's colour; any other
        // element keeps the unit's colour.
        public static Color GenericTint(MC_AbilityCtx c, MC_Element e)
        {
            // Listed elements get a wash that goes through MC_AnimeKit.Col. Any other element
            // returns c.colour as it is, without that adjustment.
            Color wash;
            switch (e)
            {
                case MC_Element.Fire: wash = new Color(1f, 0.5f, 0.12f); break;
                case MC_Element.Ice: wash = new Color(0.65f, 0.85f, 1f); break;
                case MC_Element.Lightning: wash = new Color(0.7f, 0.92f, 1f); break;
                case MC_Element.Air: wash = new Color(0.3f, 0.65f, 1f); break;
                case MC_Element.Dark: wash = new Color(0.5f, 0.25f, 0.9f); break;
                case MC_Element.Light: wash = new Color(1f, 0.95f, 0.7f); break;
                case MC_Element.Poison: wash = new Color(0.75f, 0.95f, 0.9f); break;
                case MC_Element.Earth: wash = new Color(0.9f, 0.7f, 0.45f); break;
                default: return c.colour;
            }
            return MC_AnimeKit.Col(c, wash);
        }

        // One ground glow under the whole move, ringed in the theme's glow with its core inside.
        public static void GenericGround(MC_AbilityCtx c, MC_Feel.Theme th, Transform body, Vector3 feet, float seconds)
        {
            // The ability radius is clamped to 1.5..14. A radius of 0.5 gives 1.5, so the glow
            // spans 3 and the outer ring reaches 1.5. The halo uses the theme glow at 75% of its
            // alpha.
            float r = Mathf.Clamp(c.radius, 1.5f, 14f);
            Color halo = th.glow; halo.a *= 0.75f;
            MC_FxPlus.GroundGlow(body, feet, halo, r * 2f, seconds + 0.1f);
            MC_FxRework.Ring(feet + Vector3.up * 0.05f, Vector3.up, th.glow, 0.3f, r, seconds + 0.15f);
            MC_FxRework.Ring(feet + Vector3.up * 0.05f, Vector3.up, th.core, r * 0.9f, 0.2f, seconds);
        }

        // size runs 0 .. 1. Everything here is scaled by it.
        public static void Play(Family f, MC_AbilityCtx c, AbAction a, float seconds, float size)
        {
            // Unlike Play(Look) there is no tint parameter, so an action is required. The cupped
            // and Conqueror variants are decided from the name. Generic and None have no case and
            // draw nothing.
            if (c == null || c.data == null || c.data.mainRig == null || a == null) return;
            size = Mathf.Clamp01(size);
            seconds = Mathf.Max(0.15f, seconds);
            Color col = Colour(f, c, a);

            try
            {
                switch (f)
                {
                    case Family.Ki: PlayKi(c, a, seconds, size, col, IsCupped(a.Name)); break;
                    case Family.Jujutsu: PlayJujutsu(c, seconds, size, col); break;
                    case Family.Force: PlayForce(c, seconds, size, col); break;
                    case Family.Haki: PlayHaki(c, a, seconds, size, col, a.Name.Contains("Conqueror")); break;
                    case Family.Breathing: PlayBreathing(c, seconds, size, col); break;
                    case Family.Chakra: PlayChakra(c, seconds, size, col); break;
                    case Family.Psychic: PlayPsychic(c, seconds, size, col); break;
                    case Family.Tech: PlayTech(c, seconds, size, col); break;
                    case Family.Heavy: PlayHeavy(c, seconds, size, col); break;
                }
            }
            catch (System.Exception e) { Debug.LogWarning("UC++ : wind-up look failed: " + e.Message); }
        }

        // ---- shared pieces ------------------------------------------------------
        // A timer that stops when the unit dies or the host interrupts it, so nothing keeps
        // spawning into a battle that has ended. `step` runs every `every` seconds with 0..1
        // progress.

        static IEnumerator Tick(MC_AbilityCtx c, float seconds, float every, System.Action<float> step)
        {
            // One WaitForSeconds is reused for every wait. The loop checks the host's interrupt
            // and, unless the context is dry, whether the unit is alive before each step. Progress
            // stays below 1 inside the loop, so a short wind-up can end before late one-off steps
            // fire: with seconds 0.15 and every 0.03, the last step sees k of about 0.8.
            WaitForSeconds wait = new WaitForSeconds(every);
            float start = Time.time;
            while (Time.time < start + seconds)
            {
                // The start time is passed to the host, so the check can tell whether the
                // interrupt came after this wind-up began.
                if (c.host != null && c.host.Interrupted(start)) yield break;
                if (!c.dry && !MC_PFx.Alive(c.data)) yield break;
                step(Mathf.Clamp01((Time.time - start) / seconds));
                yield return wait;
            }
        }

        // A tagged charge sound or a chosen sound set silences these.
        static void Sound(MC_AbilityCtx c, AbAction a, string key, string[] words, float volume, float pitch)
        {
            // Either store value found for this slot stops the sound entirely. No words play and
            // there is no element fallback.
            if (c.bp != null && !string.IsNullOrEmpty(MC_UnitPowerStore.S(c.bp, c.slot + ".chargeSound")))
                return;
            if (c.bp != null && MC_UnitPowerStore.I(c.bp, c.slot + ".soundSet") == 1)
                return;
            Vector3 at = c.Pos;
            MC_Feel.PlayWords(key, words, at, volume, pitch);
            // The bank picked nothing for this key: the element's charge sound plays instead.
            List<string> picks;
            // The fallback fires only when the picks table has an entry for "w/" plus the key and
            // that entry is empty. A missing entry plays nothing extra.
            if (MC_Feel.picks.TryGetValue("w/" + key, out picks) && picks.Count == 0)
                MC_FeelAb.PlayElement(c, MC_FeelAb.ElementOf(c, a), "charge", at, volume, pitch);
        }

        static Transform Hand(MC_AbilityCtx c, bool right)
        {
            // Every renderer gets its hands through here, so the hand fallback rules are wherever
            // MC_FxRework.Hand defines them.
            return MC_FxRework.Hand(c.data, right);
        }

        // ---- Ki -----------------------------------------------------------------
        // Flames and gathering light on the body, and at the cupped casts an orb held beside it.
        static void PlayKi(MC_AbilityCtx c, AbAction a, float s, float size, Color col, bool cupped)
        {
            // Flames scale from 30 to 90 with size, plus a gather effect and crackle on the body.
            // Cupped casts add the side-held orb. The charge sound plays at once and again at 55%
            // of the time, louder and higher. The second sound waits on Later, which has none of
            // Tick's interrupt or death checks.
            Transform body = c.data.mainRig.transform;
            MC_FxPlus.Flames(body, col, s + 0.1f, Mathf.Lerp(30f, 90f, size), 1.5f + size, 0.4f, 0.4f);
            MC_FxRework.Go(MC_HeroFx.Gather(body, col, s, 0.6f + size * 0.6f));
            MC_FxRework.Go(MC_FxPlus.Crackle(body, MC_FxPlus.Hot(col, 0.5f), s, 0.07f, 0.8f + size * 0.6f));
            if (cupped) CuppedOrb(c, col, s, size);
            ShakeBuild(c, s, size);
            Sound(c, a, "windki", new[] { "charge", "energy", "power", "laser", "beam" }, 0.65f, 0.85f);
            MC_FxRework.Go(Later(s * 0.55f, delegate
            {
                Sound(c, a, "windki", new[] { "charge", "energy", "power", "laser", "beam" }, 0.75f, 1.1f);
            }));
        }

        // Camera shake that starts small and grows, scaled by size and backed off by
        // range, so the screen builds towards the release rather than holding flat.
        static void ShakeBuild(MC_AbilityCtx c, float s, float size)
        {
            // The distance factor is read once at the start. Amplitude is (0.012 + 0.06 × k × (0.5
            // + size)) × near. For example, at size 1 and k 0.9 it is about 0.093 × near, against
            // 0.012 × near at the first step.
            float near = MC_Feel.Near(c.Pos);
            MC_FxRework.Go(Tick(c, s, 0.1f, delegate(float k)
            {
                MC_CamShake.Shake((0.012f + 0.06f * k * (0.5f + size)) * near, 0.14f);
            }));
        }

        // Waits out part of a beam's lead-in before playing something of its own.
        static IEnumerator Later(float seconds, System.Action act)
        {
            // Runs the action once after the delay, with no other condition.
            yield return new WaitForSeconds(seconds);
            act();
        }

        // The energy held in the hands, gathering until it is let go: an orb that swells
        // while spinning, a bright core inside it, two glows in the palms, and an
        // inward vortex. Shared by every cupped beam.
        internal static void CuppedOrb(MC_AbilityCtx c, Color col, float s, float size)
        {
            // -Cross(up, forward) is the unit's left, so the orb sits 0.45 to the left, 0.15 back
            // and 0.1 up. Three layered glows share that offset and follow the body. The outer
            // pale glow grows to 1.9 × size2, the core to 0.8 × size2, and the spinning shell to
            // 1.4 × size2; size2 runs from 0.7 to 1.6.
            Transform body = c.data.mainRig.transform;
            Vector3 side = -Vector3.Cross(Vector3.up, c.Forward) * 0.45f - c.Forward * 0.15f + Vector3.up * 0.1f;
            Vector3 at = c.Pos + side;
            float size2 = 0.7f + size * 0.9f;
            Color pale = col; pale.a = 0.7f;
            MC_FxAnim ball = MC_FxPlus.GlowPiece(at, pale, size2 * 1.9f, s + 0.05f, false);
            ball.from = Vector3.one * 0.2f; ball.to = Vector3.one * size2 * 1.9f; ball.easePow = 1.3f;
            ball.inFrac = 0.04f; ball.outFrac = 0.06f; ball.pulse = 0.25f; ball.pulseSpeed = 14f;
            ball.follow = body; ball.offset = side;
            MC_FxAnim core = MC_FxPlus.GlowPiece(at, MC_FxPlus.Hot(col, 0.85f), size2, s + 0.05f, false);
            core.from = Vector3.one * 0.08f; core.to = Vector3.one * size2 * 0.8f; core.easePow = 1.5f;
            core.inFrac = 0.04f; core.outFrac = 0.06f; core.follow = body; core.offset = side;
            MC_FxAnim shell = MC_FxPlus.GlowPiece(at, MC_FxPlus.Hot(col, 0.6f), size2 * 1.4f, s + 0.05f, true);
            shell.from = Vector3.one * 0.05f; shell.to = Vector3.one * size2 * 1.4f; shell.easePow = 2f;
            shell.inFrac = 0.1f; shell.outFrac = 0.06f; shell.spin = 70f;
            shell.follow = body; shell.offset = side;
            // Index 0 is the right hand and index 1 the left. Each palm glow follows its hand.
            for (int h = 0; h < 2; h++)
            {
                Transform hand = Hand(c, h == 0);
                MC_FxAnim palm = MC_FxPlus.GlowPiece(hand.position, col, 0.5f + size * 0.3f, s, false);
                palm.from = Vector3.one * 0.15f; palm.to = Vector3.one * (0.5f + size * 0.3f);
                palm.follow = hand; palm.outFrac = 0.1f;
            }
            MC_FxRework.Vortex(at, col, 1f + size * 0.6f, s, true);
            MC_Feel.Flicker(at, col, false, s, 4f + size * 3f);
        }

        // The extras a cupped cast always carries, whatever pose is drawn around it.
        internal static void CuppedExtras(MC_AbilityCtx c, Color col, float s)
        {
            // Same gate as CuppedLeadIn. Size comes from MC_FeelAb.Size with no action, clamped to
            // 0..1. It repeats PlayKi's crackle, shake and flicker without the orb, flames or
            // sound.
            if (!Enabled || c == null || c.data == null || c.data.mainRig == null) return;
            float size = Mathf.Clamp01(MC_FeelAb.Size(c, null));
            MC_FxRework.Go(MC_FxPlus.Crackle(c.data.mainRig.transform,
                MC_FxPlus.Hot(col, 0.5f), s, 0.07f, 0.8f + size * 0.6f));
            ShakeBuild(c, s, size);
            MC_Feel.Flicker(c.Pos, col, false, s, 4f + size * 3f);
        }

        // ---- Reiryoku / Domain Expansion ----------------------------------------
        static void PlayJujutsu(MC_AbilityCtx c, float s, float size, Color col)
        {
            // Dark ink and coloured streams rise off the body with dark puffs, and a ball grows on
            // the right hand. Each 0.06-second step may throw ink blots or lightning off the hand.
            // Cracks open at the feet at k 0.15, 0.5 and 0.8, each wider than the last.
            Transform body = c.data.mainRig.transform;
            Transform hand = Hand(c, true);
            Vector3 feet = c.Feet;
            Color ink = new Color(0.04f, 0.03f, 0.1f, 0.85f);

            MC_Vfx.Stream(body, ink, Mathf.Lerp(25f, 70f, size), s, 0.35f, 1.4f, -0.3f, 0.7f);
            MC_Vfx.Stream(body, col, Mathf.Lerp(15f, 45f, size), s, 0.1f, 2.2f, -0.2f, 0.5f);
            MC_FxPlus.Puffs(body, new Color(0.06f, 0.05f, 0.14f, 0.45f), s, 10f + 20f * size, 0.8f, 1.2f);

            MC_FxAnim ball = MC_FxPlus.GlowPiece(hand.position, col, 0.7f + size * 0.5f, s, true);
            ball.from = Vector3.one * 0.2f; ball.to = Vector3.one * (0.7f + size * 0.5f); ball.easePow = 1.5f;
            ball.outFrac = 0.08f; ball.follow = hand;

            bool crack1 = false, crack2 = false, crack3 = false;
            MC_FxRework.Go(Tick(c, s, 0.06f, delegate(float k)
            {
                Vector3 h = hand.position;
                // malevolent ink snapping off the hand
                if (Random.value < 0.45f)
                {
                    Vector3 to = h + Random.onUnitSphere * (0.3f + size * 0.4f);
                    if (Random.value < 0.5f) MC_FxPlus.Glow(to, ink, 0.5f + size * 0.5f, 0.12f, false);
                    else MC_Vfx.Lightning(h, to, col, 0.03f, 0.09f, 4, 0.2f);
                }
                // domain cracks opening at the feet
                if (!crack1 && k > 0.15f) { crack1 = true; Crack(feet, 1.6f + size * 1.2f, ink, col); }
                if (!crack2 && k > 0.5f) { crack2 = true; Crack(feet, 2.6f + size * 1.8f, ink, col); }
                if (!crack3 && k > 0.8f) { crack3 = true; Crack(feet, 3.6f + size * 2.4f, ink, col); }
            }));
            MC_Feel.Flicker(c.Pos, col, true, s, 3f + size * 2f);
            // Passed no action, so if the sound bank has nothing for this key the element is
            // looked up without one.
            Sound(c, null, "windjjk", new[] { "curse", "dark", "evil", "ghost", "whisper" }, 0.6f, 0.8f);
        }

        static void Crack(Vector3 feet, float size, Color ink, Color glow)
        {
            // Two crack decals at the same spot: a dark one, and a glowing one at 70% size.
            MC_Decals.Place(feet, "crack", new Color(ink.r, ink.g, ink.b, 0.9f), size, 6f, false);
            MC_Decals.Place(feet, "crack", glow, size * 0.7f, 2.5f, true);
            MC_FxPlus.Shockwave(feet, 0.3f, size * 0.6f, new Color(ink.r, ink.g, ink.b, 0.5f), 0.4f);
        }

        // ---- The Force ----------------------------------------------------------
        static void PlayForce(MC_AbilityCtx c, float s, float size, Color col)
        {
            // Targets the enemy found by MC_AnimeKit.Target within 40. Without one, it aims at a
            // point 4 ahead. The point is fixed at the start. Every 0.3 seconds a ring facing the
            // aim direction, a wave and a little debris appear on the ground below it, while a
            // sphere grows on the right hand.
            Transform body = c.data.mainRig.transform;
            Transform hand = Hand(c, true);
            DataHandler foe = MC_AnimeKit.Target(c, 40f);
            Vector3 toward = MC_AnimeKit.Flat(foe != null ? foe.mainRig.position - c.Pos : c.Forward);
            // Both the direction and the point are captured once, so the rings stay where the
            // target stood when the wind-up began.
            Vector3 at = foe != null ? foe.mainRig.position : c.Pos + toward * 4f;

            MC_FxAnim sphere = MC_FxPlus.GlowPiece(hand.position, col, 0.5f + size * 0.4f, s, true);
            sphere.from = Vector3.one * 0.15f; sphere.to = Vector3.one * (0.5f + size * 0.4f); sphere.outFrac = 0.1f;
            sphere.follow = hand;

            MC_Vfx.Stream(hand, new Color(0.85f, 0.92f, 1f, 0.5f), 22f, s, 0.07f, 2f, 0f, 0.3f);
            MC_Feel.RaiseDebris(c.Feet, 0.4f + size * 0.4f, s + 0.2f, 4 + Mathf.RoundToInt(size * 6f));

            float next = 0f;
            MC_FxRework.Go(Tick(c, s, 0.12f, delegate(float k)
            {
                if (Time.time >= next)
                {
                    next = Time.time + 0.3f;
                    Vector3 grip = MC_PFx.Ground(at);
                    MC_FxRework.Ring(grip + Vector3.up * 0.5f, toward, new Color(col.r, col.g, col.b, 0.45f), 0.3f, 1.2f + size + k * 0.8f, 0.5f);
                    MC_Waves.Ring(grip + Vector3.up * 0.6f, 1.2f + size, 0.5f, 0.02f + 0.03f * k);
                    MC_Feel.RaiseDebris(grip, 0.25f + k * 0.25f, 0.6f, 3);
                }
            }));
            Sound(c, null, "windforce", new[] { "wind", "whoosh", "air", "swoosh" }, 0.55f, 0.7f);
        }

        // ---- Haki ---------------------------------------------------------------
        static void PlayHaki(MC_AbilityCtx c, AbAction a, float s, float size, Color col, bool conqueror)
        {
            // Two separate looks. Conqueror streams dark red, cracks red lightning off the chest,
            // pulses widening shockwaves and returns early. Otherwise the right arm darkens with a
            // stream, trail and dark glow, the body is tinted, and pale sparks start after 30% of
            // the time.
            Transform body = c.data.mainRig.transform;
            Transform hand = Hand(c, true);

            if (conqueror)
            {
                // Conqueror's Haki cracks the air before it ever strikes.
                Color red = col;
                MC_Vfx.Stream(body, new Color(0.15f, 0.02f, 0.04f, 0.8f), 40f, s, 0.4f, 1.2f, -0.2f, 0.8f);

                float next = 0f;
                Vector3 feet = c.Feet;
                MC_FxRework.Go(Tick(c, s, 0.05f, delegate(float k)
                {
                    // Fixed 0.5 above the rig's position, not Chest's torso lookup.
                    Vector3 chest = body.position + Vector3.up * 0.5f;
                    // a crack of red lightning off the chest
                    if (Random.value < 0.5f)
                        MC_Vfx.Lightning(chest, chest + Random.onUnitSphere * (1.2f + k * 2.5f), red, 0.04f, 0.1f, 5, 0.3f);

                    if (Time.time >= next)
                    {
                        // Shockwave gaps shrink from 0.4 to 0.15 seconds, and the radius grows by
                        // 3 × k on top of 2.5 + 3 × size.
                        next = Time.time + Mathf.Lerp(0.4f, 0.15f, k);
                        MC_FxPlus.Shockwave(feet, 0.4f, 2.5f + size * 3f + k * 3f, new Color(red.r, red.g, red.b, 0.7f), 0.5f);
                    }
                }));
                ShakeBuild(c, s, size);
                MC_Feel.Flicker(c.Pos, red, true, s, 5f + size * 3f);
                Sound(c, a, "windhaki", new[] { "thunder", "rumble", "boom", "lightning" }, 0.7f, 0.7f);
                return;
            }

            // Armament Haki: the arm hardens dark.
            MC_Vfx.Stream(hand, new Color(0.04f, 0.04f, 0.07f, 0.9f), 60f, s, 0.22f, 1f, -0.1f, 0.25f);
            MC_Vfx.Trail(hand, new Color(0.15f, 0.15f, 0.22f), 0.22f + size * 0.1f, 0.25f, s + 0.2f);

            MC_FxAnim metal = MC_FxPlus.GlowPiece(hand.position, new Color(0.05f, 0.05f, 0.08f, 0.85f), 0.7f + size * 0.4f, s, false);
            metal.from = Vector3.one * 0.2f; metal.to = Vector3.one * (0.7f + size * 0.4f); metal.outFrac = 0.1f;
            metal.follow = hand;

            // Busoshoku pools on the skin itself
            if (c.unit != null)
                MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(0.25f, 0.25f, 0.3f), s + 0.1f, 0.3f, 0f, 0f));

            // Observation sparks across the hand
            MC_FxRework.Go(Tick(c, s, 0.1f, delegate(float k)
            {
                if (k > 0.3f) MC_FxPlus.Glow(hand.position + Random.insideUnitSphere * 0.2f, new Color(0.75f, 0.8f, 0.9f), 0.25f + k * 0.2f, 0.12f, true);
            }));
            Sound(c, a, "windhaki2", new[] { "metal", "iron", "steel", "clang" }, 0.5f, 0.8f);
        }

        // ---- Breathing and Hamon ------------------------------------------------
        static void PlayBreathing(MC_AbilityCtx c, float s, float size, Color col)
        {
            Transform body = c.data.mainRig.transform;
            Transform mouth = c.data.head != null ? c.data.head : body;
            Transform hand = Hand(c, true);

            // Two streams from the head (or from the body when there is no head): pale breath and
            // a coloured one.
            MC_Vfx.Stream(mouth, new Color(0.92f, 0.96f, 1f, 0.6f), 45f, s, 0.3f, 1.5f, -0.15f, 0.12f);
            MC_Vfx.Stream(mouth, col, 18f, s, 0.14f, 1.2f, -0.1f, 0.15f);

            // A breath drawn through the mouth coils out from the hand as a turning helix.
            const float turns = 9f;
            float width = 0.05f + size * 0.04f;
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                // The helix axis is the unit's flat forward tilted 0.25 upward. u and v are two
                // axes at right angles to it, so the points circle round the axis.
                Vector3 fwd = (MC_AnimeKit.Flat(body.forward) + Vector3.up * 0.25f).normalized;
                Vector3 u = Vector3.Cross(fwd, Vector3.up).normalized;
                Vector3 v = Vector3.Cross(fwd, u);
                float length = 0.8f + k * 0.5f;
                float t0 = Time.time * 14f;

                const int segs = 10;
                Vector3[] pts = new Vector3[segs];
                for (int i = 0; i < segs; i++)
                {
                    // Ten points run from the hand to the tip over 9 radians of turn, widening
                    // from 0.12 to 0.18. The phase advances with Time.time × 14, so the coil
                    // appears to spin. The tip reaches 0.8 at the start and 1.3 at the end.
                    float f = (float)i / (segs - 1);
                    float ang = t0 + f * turns;
                    float rr = 0.12f + 0.06f * f;
                    pts[i] = hand.position + fwd * (length * f)
                        + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * rr;
                }
                MC_FxPlus.Beam(pts, col, width, 0.12f, 0.5f);
                if (k > 0.7f && Random.value < 0.4f)
                    MC_FxPlus.Glow(hand.position + fwd * length, MC_FxPlus.Hot(col, 0.7f), 0.3f + k * 0.3f, 0.1f, true);
            }));
            Sound(c, null, "windbreath", new[] { "wind", "breath", "whoosh", "air" }, 0.5f, 0.9f);
        }

        // ---- Chakra -------------------------------------------------------------
        static void PlayChakra(MC_AbilityCtx c, float s, float size, Color col)
        {
            // A swirl and a stream sit on the right hand. Each 0.12-second step alternates a white
            // and a coloured glow between the hands, growing with k, and sometimes a small ring.
            Transform r = Hand(c, true), l = Hand(c, false);
            MC_FxSwirl.Make(r, col, 0.5f + size * 0.4f, 0.12f, s, 3, 9f);
            MC_Vfx.Stream(r, col, 40f, s, 0.1f, -1.5f, 0f, 0.6f);

            bool white = false;
            MC_FxRework.Go(Tick(c, s, 0.12f, delegate(float k)
            {
                white = !white;
                Vector3 mid = (r.position + l.position) * 0.5f;
                MC_FxPlus.Glow(mid, white ? Color.white : col, 0.5f + k * 0.5f + size * 0.3f, 0.14f, true);
                if (Random.value < 0.4f)
                {
                    // The ring faces the main camera when there is one, otherwise it lies flat
                    // facing up.
                    Vector3 aim = Camera.main != null ? -Camera.main.transform.forward : Vector3.up;
                    MC_FxRework.Ring(mid, aim, col, 0.15f, 0.9f, 0.18f);
                }
            }));
            Sound(c, null, "windchakra", new[] { "electric", "wind", "charge", "magic" }, 0.5f, 1.1f);
        }

        // ---- Psychic ------------------------------------------------------------
        // Nothing touches anything: debris rises softly around a calm aura of the move's
        // own colour.
        static void PlayPsychic(MC_AbilityCtx c, float s, float size, Color col)
        {
            // The halo's from and to sizes are equal, so it stays a fixed 2.4 to 3.9 across and
            // only pulses, following the body 0.4 up. Soft puffs, a stream from the head and up to
            // 18 debris pieces rise, and a non-hitting shockwave repeats every 0.3 seconds.
            Transform body = c.data.mainRig.transform;
            Transform head = c.data.head != null ? c.data.head : body;
            Color soft = col;
            soft.a = 0.4f;
            MC_FxAnim halo = MC_FxPlus.GlowPiece(body.position + Vector3.up * 0.4f, soft,
                2.4f + size * 1.5f, s + 0.2f, false);
            halo.from = halo.to = Vector3.one * (2.4f + size * 1.5f);
            halo.follow = body; halo.offset = Vector3.up * 0.4f;
            halo.pulse = 0.5f; halo.pulseSpeed = 9f; halo.inFrac = 0.15f; halo.outFrac = 0.15f;
            MC_FxPlus.Puffs(body, new Color(col.r, col.g, col.b, 0.3f), s, 12f + 14f * size, 0.8f, 1.2f);
            MC_Vfx.Stream(head, MC_FxPlus.Hot(col, 0.5f), 30f, s, 0.12f, 1.8f, -0.8f, 0.25f);
            MC_Feel.RaiseDebris(c.Feet, 0.8f + size * 0.8f, s + 0.8f, 8 + Mathf.RoundToInt(size * 10f));

            // a hitless shockwave for space to be bent
            MC_FxRework.Go(Tick(c, s, 0.3f, delegate(float k)
            {
                MC_FxPlus.ShockwavePiece(c.Feet, 0.4f, 2f + size * 2f + k * 1.5f,
                    new Color(col.r, col.g, col.b, 0.45f), 0.5f);
            }));
            Sound(c, null, "windpsy", new[] { "magic", "energy", "hum", "spell" }, 0.5f, 0.8f);
        }

        // ---- Cyber --------------------------------------------------------------
        // Overclock and Rule Breaker. The screen glitches, coloured lines blink around the
        // body, cyan and magenta ghosts split off to either side and a ticking count quickens.
        static void PlayTech(MC_AbilityCtx c, float s, float size, Color col)
        {
            Transform body = c.data.mainRig.transform;
            Color cyan = new Color(0.2f, 0.95f, 1f);
            Color magenta = new Color(1f, 0.25f, 0.65f);
            Color yellow = new Color(0.98f, 0.93f, 0.2f);

            // Glitch strength falls with distance from the combat camera. It is full (clamped to
            // 1) within 6 units and reaches 0 at 36. With no camera the distance is 0, so the
            // strength is full.
            float amt = Mathf.Clamp01(1.2f - Vector3.Distance(c.Pos,
                MC_CombatHud.Cam() != null ? MC_CombatHud.Cam().transform.position : c.Pos) / 30f);
            MC_GlitchScreen.Show(s, 0.5f * amt);

            float nextGhost = 0f;
            float nextTick = 0f;
            MC_FxRework.Go(Tick(c, s, 0.04f, delegate(float k)
            {
                // blinking lines on either side of the body
                Vector3 at = body.position + new Vector3(Random.Range(-1f, 1f), Random.Range(-0.4f, 1.6f), Random.Range(-1f, 1f));
                Vector3 side = Vector3.Cross(Vector3.up, MC_AnimeKit.Flat(body.forward)) * Random.Range(0.3f, 0.9f);
                float pick = Random.value;
                // The blinking lines are cyan about 40% of the time, magenta 35% and yellow 25%.
                Color line = pick < 0.4f ? cyan : pick < 0.75f ? magenta : yellow;
                MC_FxPlus.Beam(new[] { at - side, at + side }, line, 0.03f, 0.08f, 0.4f);

                // ghosts split off to either side
                if (k > 0.25f && Time.time >= nextGhost && c.unit != null)
                {
                    nextGhost = Time.time + 0.2f;
                    Vector3 along = Vector3.Cross(Vector3.up, MC_AnimeKit.Flat(body.forward)) * (0.08f + 0.12f * k);
                    MC_FxPlus.GhostUnit(c.unit, along, new Color(cyan.r, cyan.g, cyan.b, 0.35f), 0.2f);
                    MC_FxPlus.GhostUnit(c.unit, -along, new Color(magenta.r, magenta.g, magenta.b, 0.35f), 0.2f);
                }

                // the ticking count, quickening towards the end
                if (Time.time >= nextTick)
                {
                    // The tick gap shrinks from 0.22 to 0.07 seconds while the pitch rises from
                    // 0.9 to 1.5.
                    nextTick = Time.time + Mathf.Lerp(0.22f, 0.07f, k);
                    MC_Feel.PlayWords("windtick", new[] { "tick", "click", "clock", "beep" }, c.Pos, 0.35f,
                        Mathf.Lerp(0.9f, 1.5f, k));
                }
            }));
            MC_Vfx.Stream(body, cyan, 20f + 40f * size, s, 0.06f, 1.5f, 0f, 0.6f);
        }

        // ---- Heavy --------------------------------------------------------------
        static void PlayHeavy(MC_AbilityCtx c, float s, float size, Color col)
        {
            // A trail on the right hand, smoke and dust at the starting feet position, and a
            // white-hot point in the fist after halfway. A single bright flash fires past k 0.85,
            // and one shockwave whose radius runs from 1.2 to 2.4 with size is laid when the call
            // starts.
            Transform body = c.data.mainRig.transform;
            Transform hand = Hand(c, true);
            Vector3 feet = c.Feet;
            Color dust = new Color(0.75f, 0.68f, 0.55f, 0.6f);

            MC_Vfx.Trail(hand, col, 0.12f + size * 0.12f, 0.15f, s + 0.2f);
            MC_FxRework.Smoke(feet, dust, s * 0.7f, 0.5f + size * 0.4f, 25f);

            bool flashed = false;
            MC_FxRework.Go(Tick(c, s, 0.08f, delegate(float k)
            {
                if (Random.value < 0.5f)
                    MC_Vfx.Burst(feet + MC_AnimeKit.Flat(body.forward) * 0.3f, dust, 3, 2f, 0.25f, 0.5f, 0.3f, 0.3f);
                // a white hot point in the fist as it gathers
                if (k > 0.5f) MC_FxPlus.Glow(hand.position + Random.insideUnitSphere * 0.15f, Color.white, 0.2f + k * 0.5f, 0.1f, true);
                if (!flashed && k > 0.85f)
                {
                    flashed = true;
                    MC_FxPlus.Glow(hand.position, MC_FxPlus.Hot(col, 0.7f), 0.9f + size * 0.5f, 0.2f, true);
                    MC_Vfx.Flash(hand.position, col, 4f, 2f, 0.12f);
                }
            }));
            MC_FxPlus.Shockwave(feet, 0.2f, Mathf.Lerp(1.2f, 2.4f, size), dust, s * 0.6f);
            Sound(c, null, "windheavy", new[] { "swing", "whoosh", "metal", "sword", "punch" }, 0.55f, 0.75f);
        }

        // ---- the body's own read of it ------------------------------------------
        // Short pushes on the limbs rather than a held posture, so the unit reads as winding
        // up rather than frozen.
        public static void Pose(Family f, MC_AbilityCtx c, float size, float scale = 1f)
        {
            // One set of pushes per call, weighted from 0.4 to 1 by size, times scale. For
            // example, size 0 and scale 0.5 give 0.2. Only the head and both hands are moved.
            // Generic and None have no case and do nothing.
            if (c == null || c.data == null || c.data.mainRig == null || MC_Pose.IsPlaying(c.data)) return;
            Rigidbody head = c.data.head != null ? c.data.head.GetComponent<Rigidbody>() : null;
            Rigidbody rHand = c.data.rightHand != null ? c.data.rightHand.GetComponent<Rigidbody>() : null;
            Rigidbody lHand = c.data.leftHand != null ? c.data.leftHand.GetComponent<Rigidbody>() : null;
            Vector3 fwd = MC_AnimeKit.Flat(c.data.mainRig.transform.forward);
            float k = Mathf.Lerp(0.4f, 1f, size) * scale;
            switch (f)
            {
                case Family.Ki:
                    rHand?.AddForce((-fwd * 20f + Vector3.down * 8f) * k, ForceMode.Acceleration);
                    if (lHand != null) lHand.AddForce((-fwd * 20f + Vector3.down * 8f) * k, ForceMode.Acceleration);
                    break;
                case Family.Jujutsu:
                    // The right hand is raised. The left is then pulled toward wherever the right
                    // hand is now, only when both hands have rigidbodies.
                    rHand?.AddForce((fwd * 12f + Vector3.up * 28f) * k, ForceMode.Acceleration);
                    // and the other hand follows it up
                    if (lHand != null && rHand != null)
                        lHand.AddForce((rHand.position - lHand.position).normalized * 25f * k, ForceMode.Acceleration);
                    break;
                case Family.Force:
                    // reach out and push the palm forward
                    rHand?.AddForce((fwd * 45f + Vector3.up * 8f) * k, ForceMode.Acceleration);
                    break;
                case Family.Haki:
                    // the hand drawn up and back, the head lowered
                    rHand?.AddForce((fwd * -10f + Vector3.up * 25f) * k, ForceMode.Acceleration);
                    head?.AddForce(Vector3.down * 10f * k, ForceMode.Acceleration);
                    break;
                case Family.Breathing:
                    rHand?.AddForce((-fwd * 40f + Vector3.up * 10f) * k, ForceMode.Acceleration);
                    head?.AddForce(Vector3.down * 8f * k, ForceMode.Acceleration);
                    break;
                case Family.Chakra:
                    rHand?.AddForce((fwd * 20f + Vector3.up * 15f) * k, ForceMode.Acceleration);
                    // the other hand converges on the palm
                    if (lHand != null && rHand != null)
                        lHand.AddForce((rHand.position - lHand.position).normalized * 28f * k, ForceMode.Acceleration);
                    break;
                case Family.Psychic:
                    // hands rise with things that are never touched
                    head?.AddForce(Vector3.up * 20f * k, ForceMode.Acceleration);
                    rHand?.AddForce(Vector3.up * 15f * k, ForceMode.Acceleration);
                    lHand?.AddForce(Vector3.up * 15f * k, ForceMode.Acceleration);
                    break;
                case Family.Tech:
                    // a glitch: a short random shiver
                    rHand?.AddForce(Random.insideUnitSphere * 15f * k, ForceMode.Acceleration);
                    head?.AddForce(Random.insideUnitSphere * 8f * k, ForceMode.Acceleration);
                    break;
                case Family.Heavy:
                    rHand?.AddForce((-fwd * 40f + Vector3.up * 8f) * k, ForceMode.Acceleration);
                    head?.AddForce(Vector3.down * 30f * k, ForceMode.Acceleration);
                    break;
            }
        }
    }
}
