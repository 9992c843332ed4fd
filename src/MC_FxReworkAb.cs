/*
 * Adds visual effects to named abilities just before they fire. Before screens out incomplete or
 * dry-run contexts, then hands off to Dress. Dress poses the caster and then picks an effect by
 * the ability's exact name. Timed effects run as coroutines through MC_FxRework.Go, and most stop
 * early once MC_PFx.Alive reports the caster gone. Target returns null both when nothing is in
 * range and when the lookup throws, so each caller either skips its effect or falls back to a
 * point near or ahead of the caster.
 */
using System.Collections;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Dresses stock abilities before they fire: sets the pose, then draws the fitting effect.
    /// A failure is only logged as a warning.
    /// </summary>
    public static class MC_FxReworkAb
    {
        /// <summary>
        /// Entry point called with the ability's context and action; it draws nothing on a dry run
        /// and never lets an effect's exception reach the caller.
        /// </summary>
        public static void Before(MC_AbilityCtx c, AbAction a)
        {
            // Nearly every effect reads c.data.mainRig, so a missing rig ends the call here
            // instead of failing partway through the switch.
            if (c == null || a == null || c.data == null || c.data.mainRig == null || c.dry) return;
            // Any exception from Dress is caught and logged, so the ability itself carries on;
            // effects already spawned before the throw stay in the scene.
            try { Dress(c, a); }
            catch (System.Exception ex) { Debug.LogWarning("UC++ : look for '" + (a?.Name) + "' failed: " + ex.Message); }
        }

        /// <summary>
        /// Wraps MC_AbilityKit.PickTarget with the nearest-target rule and turns any exception into
        /// null, so callers cannot tell "no enemy in range" from "lookup failed".
        /// </summary>
        static DataHandler Target(MC_AbilityCtx c, float range)
        {
            try { return MC_AbilityKit.PickTarget(c, AbAim.Nearest, range); } catch (System.Exception) { return null; }
        }

        static void Dress(MC_AbilityCtx c, AbAction a)
        {
            Color colour = c.colour;
            Vector3 pos = c.Pos;
            Vector3 ground = c.Feet;
            // Floors the effect time at 0.3 s, so an ability with duration 0 still gets a 0.3 s
            // effect wherever dur is used.
            float dur = Mathf.Max(0.3f, c.duration);

            // Posing happens before the MC_Redo check, so abilities that skip the effects below
            // are still posed.
            MC_AutoPose.For(c, a);

            // Susanoo is let through even when MC_Redo lists it, so it reaches its own case below.
            if (MC_Redo.Has(a.Name) && a.Name != "Susanoo") return;   // those already have a real effect
            // Names are matched exactly and case-sensitively; an unlisted name gets only the pose
            // from above.
            switch (a.Name)
            {
                // --- heals and buffs ---
                case "Heal burst":
                    // Area effects floor the radius, here at 2, so a zero-radius ability still
                    // draws a visible ring.
                    HealFx(c, ground, Mathf.Max(2f, c.radius)); break;
                case "Shield allies":
                    ShieldFx(c, ground, Mathf.Max(2f, c.radius), dur); break;
                case "War cry":
                    WarCryFx(c, ground, Mathf.Max(2f, c.radius)); break;
                case "Rage":
                    RageFx(c, dur); break;
                case "Revive":
                case "Raise fallen enemies":
                    // Both names share one effect; the flag is true only for raising enemies and
                    // switches ReviveFx to its dark look and foe filter.
                    ReviveFx(c, ground, Mathf.Max(3f, c.radius), a.Name == "Raise fallen enemies"); break;

                // --- movement ---
                case "Teleport behind":
                case "Swap places":
                    // Fades the caster out at once and fades them back in 0.02 s later, but only
                    // if they are still alive when the delayed call runs.
                    MC_FxRework.BlinkOut(c.data, colour);
                    MC_PQ.Later(0.02f, () => { if (MC_PFx.Alive(c.data)) MC_FxRework.BlinkIn(c.data, colour); }); break;
                case "Dash at enemy":
                case "Charge":
                    // Charge leaves a 1.2 s trail and afterimages; a dash leaves 0.6 s.
                    DashFx(c, colour, a.Name == "Charge" ? 1.2f : 0.6f); break;
                case "Leap":
                    LeapFx(c, colour); break;
                case "Retreat":
                    // A fixed 2-unit dust ring at the feet plus a short trail on the body; the
                    // ability's radius is not used.
                    MC_FxPlus.Shockwave(ground, 0.2f, 2f, new Color(0.8f, 0.75f, 0.65f, 0.7f), 0.4f);
                    MC_Vfx.Trail(c.data.mainRig.transform, colour, 0.35f, 0.25f, 0.6f); break;

                // --- pick an enemy ---
                case "Lightning strike":
                { var e = Target(c, 40f); if (e != null) MC_FxRework.Strike(MC_PFx.Ground(e.mainRig.position), Color.Lerp(colour, new Color(0.75f, 0.85f, 1f), 0.5f), 1f); break; }
                // Needs no target lookup; the crackle starts from the hand that Hand returns for
                // true and is tinted halfway toward pale blue.
                case "Chain lightning":
                    MC_FxRework.Go(MC_FxRework.Crackle(c.data, MC_FxRework.Hand(c.data, true), Color.Lerp(colour, new Color(0.7f, 0.8f, 1f), 0.5f), 0.5f)); break;
                // The meteor is drawn only if an enemy is found within 50 units; its fall time is
                // the ability duration floored at 0.2 s, which also keeps MeteorFx from dividing
                // by zero.
                case "Meteor":
                { var e = Target(c, 50f); if (e != null) MC_FxRework.Go(MeteorFx(c, MC_PFx.Ground(e.mainRig.position), Mathf.Max(0.2f, c.duration), Mathf.Max(2f, c.radius), colour)); break; }
                case "Fire nova":
                    // The nova is centred on the caster's feet, not on a target.
                    MC_FxRework.FireNova(c.Feet, Mathf.Max(2f, c.radius), Color.Lerp(colour, new Color(1f, 0.4f, 0.05f), 0.5f)); break;
                case "Poison cloud":
                { var e = Target(c, 40f);
                    // With no enemy in range, the cloud is placed on the ground 5 units ahead of
                    // the caster.
                    MC_FxRework.PoisonFx(MC_PFx.Ground(e != null ? e.mainRig.position : pos + c.Forward * 5f),
                        Mathf.Max(2f, c.radius), dur, Color.Lerp(colour, new Color(0.45f, 0.9f, 0.2f), 0.5f)); break; }
                case "Freeze":
                    // The frost wave is centred on the caster's feet and needs no target.
                    MC_FxRework.FrostWave(c.Feet, Mathf.Max(2f, c.radius)); break;
                case "Spawn wall":
                { var e = Target(c, 40f); Vector3 dir = MC_FxRework.Flat((e != null ? e.mainRig.position : pos + c.Forward) - pos);
                    MC_FxRework.WallRise(ground + dir * 3f, dir, colour); break; }

                // --- bodies ---
                case "Clone":
                case "Shadow Clone Jutsu":
                case "Shadow Clones (with abilities)":
                {
                    // The count is clamped to 1..8 puffs, so a count of 0 still gives one puff,
                    // placed straight ahead at angle 0.
                    for (int i = 0; i < Mathf.Clamp(c.count, 1, 8); i++)
                    {
                        // Each puff sits 1.8 units from the caster at an even angle step; for
                        // example, count 4 gives steps of 90°, at 0°, 90°, 180° and 270°.
                        Vector3 at = pos + (Quaternion.AngleAxis(i * 360f / Mathf.Max(1, c.count), Vector3.up) * Vector3.forward) * 1.8f;
                        MC_FxRework.Poof(at, 1.1f);
                    }
                    // A larger puff at the caster's own spot after the ring of puffs.
                    MC_FxRework.Poof(pos, 1.3f); break;
                }

                // --- energy and jutsu ---
                case "Spirit Bomb":
                    // Runs for dur seconds, drawing beams that converge over the caster's head
                    // until time runs out or the caster dies.
                    MC_FxRework.Go(SpiritGather(c, dur)); break;
                case "Big Bang Attack":
                    // Glow at the hand plus a ground shockwave, both in fixed blues that ignore
                    // the caster's colour.
                    MC_FxPlus.Glow(MC_FxRework.Hand(c.data, true).position, new Color(0.6f, 0.85f, 1f), 3f, 0.4f, true);
                    MC_FxPlus.Shockwave(ground, 0.3f, 3f, new Color(0.5f, 0.8f, 1f), 0.4f); break;
                case "Destructo Disc":
                    MC_FxPlus.Glow(MC_FxRework.Hand(c.data, true).position + Vector3.up * 0.6f, new Color(1f, 0.85f, 0.4f), 2.5f, 0.4f, true); break;
                case "Hinokami Kagura":
                    // The fire colour goes through MC_AnimeKit.Col with an orange default and is
                    // passed in once, so every ribbon in the dance uses the same tint.
                    MC_FxRework.Go(FireDance(c, dur, MC_AnimeKit.Col(c, new Color(1f, 0.4f, 0.1f)))); break;
                case "Rasengan":
                    // Rasengan and Rasenshuriken share HandSphere and differ only in colour, size
                    // and how long the sphere lasts.
                    HandSphere(c, new Color(0.4f, 0.75f, 1f), 0.55f, 0.7f); break;
                case "Rasenshuriken":
                    HandSphere(c, new Color(0.6f, 0.9f, 1f), 0.7f, 0.5f); break;
                case "Chidori":
                {
                    // One colour is computed once so the crackle and the glow match.
                    Color lit = MC_AnimeKit.Col(c, new Color(0.6f, 0.8f, 1f));
                    // The crackle coroutine and the glow both anchor on the same hand, and they
                    // start in the same frame.
                    MC_FxRework.Go(MC_FxRework.Crackle(c.data, MC_FxRework.Hand(c.data, true), lit, 0.7f));
                    MC_FxPlus.Glow(MC_FxRework.Hand(c.data, true).position, lit, 1.8f, 0.6f, true);
                    MC_Feel.PlayWords("chidori", new[] { "electric", "zap", "spark" }, pos, 0.7f, 1.4f); break;
                }
                case "Kirin":
                    // The storm is centred on the ground below the caster, not on a target.
                    MC_FxRework.Go(MC_FxRework.StormSky(MC_PFx.Ground(pos), 1.3f)); break;
                case "Susanoo":
                    // Gets an effect here even though MC_Redo may list it, because of the
                    // exception in the check above.
                    MC_SusanooFx.Make(c.data, MC_AnimeKit.Col(c, new Color(0.6f, 0.3f, 1f)), dur); break;
                case "Kamui":
                { var e = Target(c, Mathf.Max(5f, c.radius));
                    // The vortex needs a target within at least 5 units, but the eye glow below is
                    // drawn either way.
                    if (e != null) MC_FxRework.Vortex(e.mainRig.position, new Color(0.35f, 0.15f, 0.55f), 1.6f, 0.6f, true);
                    MC_Vfx.GlowEyes(c.unit, new Color(0.9f, 0.1f, 0.15f), 0.8f); break; }
                case "Chibaku Tensei":
                { var e = Target(c, 40f);
                    // Falls back to the ground 6 units ahead when no enemy is found; its size is
                    // the radius floored at 3.
                    MC_FxRework.Go(MC_FxRework.ChibakuFx(MC_PFx.Ground(e != null ? e.mainRig.position : pos + c.Forward * 6f), Mathf.Max(3f, c.radius), dur)); break; }
                case "Almighty Push":
                    // A ring on an upward axis at the caster, growing to the radius floored at 2.
                    MC_FxRework.Ring(pos, Vector3.up, new Color(0.9f, 0.9f, 1f), 0.5f, Mathf.Max(2f, c.radius), 0.4f);
                    MC_Vfx.GlowEyes(c.unit, new Color(0.7f, 0.6f, 1f), 0.6f); break;
                case "Senbonzakura":
                { var e = Target(c, 40f);
                    // Unlike most cases, the fallback with no target is the caster's own position
                    // rather than a point ahead.
                    MC_FxRework.Petals(e != null ? e.mainRig.position : pos, Mathf.Max(2f, c.radius), dur, MC_AnimeKit.Col(c, new Color(1f, 0.55f, 0.75f))); break; }
                case "Raikoho Storm":
                case "Raikoho":
                { var e = Target(c, 40f);
                    // Both names share one effect at the target's ground point, or 6 units ahead
                    // when there is none.
                    MC_FxRework.Raikoho(MC_PFx.Ground(e != null ? e.mainRig.position : pos + c.Forward * 6f), Mathf.Max(2f, c.radius), MC_AnimeKit.Col(c, new Color(1f, 0.95f, 0.4f))); break; }
                case "Byakurai":
                    MC_FxPlus.Glow(MC_FxRework.Hand(c.data, true).position, new Color(0.9f, 0.95f, 1f), 1.2f, 0.3f, true); break;
                case "Blue":
                { var e = Target(c, 40f);
                    // The vortex radius is 0.6 times the ability radius, floored at 1.5; for
                    // example, radius 5 gives 3, and radius 1 gives 1.5.
                    MC_FxRework.Vortex((e != null ? e.mainRig.position : pos + c.Forward * 6f) + Vector3.up * 0.5f,
                        MC_AnimeKit.Col(c, new Color(0.25f, 0.45f, 1f)), Mathf.Max(1.5f, c.radius * 0.6f), dur, true); break; }
                case "Red":
                    // A small red sphere plus a ring aimed along c.Forward from the same hand.
                    HandSphere(c, MC_AnimeKit.Col(c, new Color(1f, 0.15f, 0.15f)), 0.4f, 0.35f);
                    MC_FxRework.Ring(MC_FxRework.Hand(c.data, true).position, c.Forward, new Color(1f, 0.3f, 0.3f), 0.2f, 2.5f, 0.35f); break;
                case "Hollow Purple":
                    // Two orbs circle inward for 0.45 s and then burst.
                    MC_FxRework.Go(PurpleMerge(c)); break;
                case "Cleave":
                { var e = Target(c, Mathf.Max(3f, c.radius));
                    // Draws nothing without a target within max(3, radius); the slash is aimed
                    // along the flattened line from caster to target.
                    if (e != null) MC_FxRework.CleaveFx(e, MC_FxRework.Flat(e.mainRig.position - pos), MC_AnimeKit.Col(c, new Color(0.9f, 0.1f, 0.1f))); break; }
                case "Dismantle":
                { var e = Target(c, Mathf.Max(3f, c.radius) + 5f);
                    Vector3 towards = MC_FxRework.Flat((e != null ? e.mainRig.position : pos + c.Forward) - pos);
                    MC_FxRework.Go(MC_FxRework.DismantleFx(pos, towards, Mathf.Max(3f, c.radius), Mathf.Clamp(c.count, 1, 12), MC_AnimeKit.Col(c, new Color(0.9f, 0.1f, 0.1f)))); break; }
                case "World-Cutting Slash":
                { var e = Target(c, c.radius + 5f);
                    Vector3 towards = MC_FxRework.Flat((e != null ? e.mainRig.position : pos + c.Forward) - pos);
                    MC_FxRework.Go(MC_FxRework.WorldSlashFx(pos, towards, Mathf.Max(8f, c.radius))); break; }
                case "Fuga":
                    // The whole bow is drawn in one step inside FireBow.
                    MC_FxRework.Go(FireBow(c)); break;
                case "Room - Shambles":
                    // The dome radius is floored at 3 and is also the range for marking foes.
                    RoomFx(c, ground, Mathf.Max(3f, c.radius)); break;
                case "Three-Sword Tornado":
                    // Three green orbiters circle the body for 0.6 s.
                    MC_FxPlus.Orbit(c.data.mainRig.transform, new Color(0.5f, 1f, 0.6f), 0.6f, 3, 1.2f, 720f, true); break;
                case "Diable Jambe":
                {
                    Color flame = MC_AnimeKit.Col(c, new Color(1f, 0.4f, 0.1f));
                    // Falls back to the root rig when the unit has no right-foot transform.
                    Transform foot = c.data.footRight != null ? c.data.footRight : c.data.mainRig.transform;
                    // The flames are attached to the foot transform, so they follow the kick.
                    MC_FxPlus.Flames(foot, flame, 1.2f, 90f, 1.2f, 0.25f, 0.4f);
                    MC_FxPlus.Glow(foot.position, flame, 2f, 0.5f, false);
                    MC_SlashVary.Arc(MC_SlashVary.Look.Fire, c.data, pos + Vector3.up * 0.4f, c.Forward, Vector3.Cross(c.Forward, Vector3.up), 1.6f, 200f, flame, 0.35f, 0.5f);
                    break;
                }
                case "Heat Vision":
                    // The eyes glow 0.4 s longer than the ability, with its duration floored at
                    // 0.5 s.
                    MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.15f, 0.05f), Mathf.Max(0.5f, c.duration) + 0.4f);
                    // The red glow sits at the head position at cast time and does not follow it.
                    MC_FxPlus.Glow(MC_FxRework.Head(c.data), new Color(1f, 0.2f, 0.05f), 1.4f, 0.4f, true); break;
                case "Force Lightning":
                {
                    Color zap = MC_AnimeKit.Col(c, new Color(0.55f, 0.6f, 1f));
                    // Both hands crackle for the same floored duration that the eye glow uses
                    // below.
                    MC_FxRework.Go(MC_FxRework.Crackle(c.data, MC_FxRework.Hand(c.data, true), zap, Mathf.Max(0.5f, c.duration)));
                    MC_FxRework.Go(MC_FxRework.Crackle(c.data, MC_FxRework.Hand(c.data, false), zap, Mathf.Max(0.5f, c.duration)));
                    MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.75f, 0.1f), Mathf.Max(0.5f, c.duration)); break;
                }
                case "Force Choke":
                { var e = Target(c, Mathf.Max(5f, c.radius));
                    // The choke effect is drawn only when a target is found within at least 5
                    // units.
                    if (e != null) MC_FxRework.ChokeFx(e, Mathf.Max(0.5f, c.duration)); break; }
                case "Force Push":
                    MC_FxRework.Ring(MC_FxRework.Hand(c.data, true).position, c.Forward, new Color(0.8f, 0.85f, 1f, 0.6f), 0.3f, 4f, 0.45f); break;
                case "Avatar State":
                    AvatarFx(c, dur); break;
                case "Earthbending Pillar":
                    // Debris rises 2 units ahead of the feet.
                    MC_Feel.RaiseDebris(ground + c.Forward * 2f, 1f, 1.2f, 10); break;
                case "Airbending Tornado":
                    // The tornado sits 3 units ahead of the caster, built with false where Blue
                    // passes true.
                    MC_FxRework.Vortex(pos + c.Forward * 3f, new Color(0.9f, 0.95f, 1f, 0.6f), 2.5f, dur, false); break;
                case "Titan Shift":
                    // A gold strike plus steam at the feet; Titan Shift's steam lasts a fixed 2.5
                    // s, while Colossal Steam uses dur.
                    MC_FxRework.Strike(ground, new Color(1f, 0.85f, 0.35f), 2.2f);
                    MC_FxRework.Steam(ground, 3f, 2.5f); break;
                case "Titan Hardening":
                    MC_FxRework.Hardening(c.data, dur); break;
                case "Colossal Steam":
                    MC_FxRework.Steam(ground, 4f, dur); break;
                case "ODM Gear":
                    // A puff of white smoke at the caster's position.
                    MC_FxRework.Smoke(pos, new Color(0.95f, 0.95f, 0.95f, 0.6f), 0.4f, 0.7f, 60f); break;
                case "Speed Tornado":
                case "Phasing":
                case "Lightning Throw":
                case "Speed Force":
                case "Speed Blitz":
                case "Speed Steal":
                case "Speed Mirage":
                case "Infinite Mass Punch":
                    // Every speedster name shares this effect; only Speed Force lasts dur, and the
                    // rest last 1 s.
                    MC_FxRework.Go(MC_FxRework.Speedster(c.data, a.Name == "Speed Force" ? dur : 1f, MC_AnimeKit.Col(c, new Color(1f, 0.8f, 0.1f)))); break;
                case "Sword Rain":
                case "Spectral Blades":
                    // Glow and ring hover 3 units above the caster, the glow tinted 40% toward
                    // white.
                    MC_FxPlus.Glow(pos + Vector3.up * 3f, Color.Lerp(colour, Color.white, 0.4f), 4f, 0.6f, true);
                    MC_FxRework.Ring(pos + Vector3.up * 3f, Vector3.up, colour, 0.5f, 3f, 0.6f); break;
            }
        }

        // ---------------------------------------------------------------- big effects

        static IEnumerator FireDance(MC_AbilityCtx c, float seconds, Color colour)
        {
            // End time is fixed at the start; the loop below also ends early if the caster dies.
            float end = Time.time + seconds;
            float spin = 0f;
            // Each pass recomputes the arc from the caster's current position, so the ribbons
            // follow them.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // 70° per pass at 0.25 s per pass turns the arc about 280° each second.
                spin += 70f;
                // The arc radius is 0.6 times the ability radius, floored at 1.2; for example,
                // radius 5 gives 3.
                Vector3 at = c.Pos; float rad = Mathf.Max(1.2f, c.radius * 0.6f);
                Vector3 outer = Quaternion.AngleAxis(spin, Vector3.up) * Vector3.forward;
                // Gives a horizontal direction at right angles to outer; the next line tilts it
                // upward by 0.4 and normalizes it.
                Vector3 plane = Vector3.Cross(Vector3.up, outer);
                Vector3[] arc = MC_FxRework.Arc(at + Vector3.up * 0.2f, outer, (plane + Vector3.up * 0.4f).normalized, rad, 0f, 300f, 22);
                // The caster-tinted ribbon.
                MC_FxRework.Ribbon(arc, colour, 0.6f, 0.45f);
                // A second ribbon on the same points in a fixed gold.
                MC_FxRework.Ribbon(arc, new Color(1f, 0.85f, 0.35f), 0.2f, 0.35f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>A sphere held in the hand: an orb with two swirls, gone after the given seconds.</summary>
        public static void HandSphere(MC_AbilityCtx c, Color colour, float size, float seconds)
        {
            // The hand is looked up once, so both the orb and the swirls attach to the same
            // transform.
            Transform hand = MC_FxRework.Hand(c.data, true);
            GameObject orb = MC_Vfx.Orb(colour, size * 0.6f, false);
            // Passing false makes the orb take its transform as local values under the hand; the
            // next lines then set its position and scale.
            orb.transform.SetParent(hand, false);
            orb.transform.localPosition = Vector3.zero;
            // Dividing by the hand's world scale keeps the orb's world size at size × 0.6; for
            // example, size 0.55 on a hand scaled 0.5 gives local scale 0.66. The floor of 0.1
            // guards against a zero scale.
            orb.transform.localScale = Vector3.one * size * 0.6f / Mathf.Max(0.1f, hand.lossyScale.x);
            if (orb.transform.childCount > 1) orb.transform.GetChild(1).gameObject.SetActive(false);  // has a VFX rig
            // Two swirls spin in opposite directions at different speeds and radii around the
            // hand.
            MC_FxSwirl.Make(hand, colour, size * 0.6f, size * 0.6f, seconds, 8, 1300f, default);
            MC_FxSwirl.Make(hand, Color.Lerp(colour, Color.white, 0.5f), size * 0.4f, size * 0.4f, seconds, 5, -1700f, default);
            // Only the orb is destroyed here, after seconds; the swirls are given the same
            // lifetime as an argument.
            Object.Destroy(orb, seconds);
        }

        static IEnumerator SpiritGather(MC_AbilityCtx c, float seconds)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.5f, 0.85f, 1f));
            float end = Time.time + seconds;
            // The gather size is 0.6 times the radius, floored at 1.5, and it sets both the swirl
            // size and the height of the point above the caster.
            float size = Mathf.Max(1.5f, c.radius * 0.6f);
            // The swirl is made with no parent, so the loop has to move it to the caster's new
            // position itself.
            MC_FxSwirl loose = MC_FxSwirl.Make(null, col, size * 0.3f, size * 0.7f, seconds, 6, 300f, c.Pos + Vector3.up * (3f + size * 0.6f));
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // The point sits 3 + 0.6 × size above the caster; at the minimum size of 1.5, that
                // is 3.9 units.
                Vector3 pole = c.Pos + Vector3.up * (3f + size * 0.6f);
                loose.transform.position = pole;
                // A random start point, pushed sideways by a flattened random direction times
                // 12–30 and moved vertically by −3 to +8.
                Vector3 far = pole + MC_FxRework.Flat(Random.onUnitSphere) * Random.Range(12f, 30f) + Vector3.up * Random.Range(-3f, 8f);
                // The three-point beam's middle point is lifted 3 units, so each strand bows
                // upward on its way to the point above the caster.
                MC_FxPlus.Beam(new[] { far, Vector3.Lerp(far, pole, 0.5f) + Vector3.up * 3f, pole }, new Color(col.r, col.g, col.b, 0.6f), 0.08f, 0.35f, 0.7f);
                // About 30% of the strands also get a glow at their far end.
                if (Random.value < 0.3f) MC_FxPlus.Glow(far, col, 0.8f, 0.4f, false);
                // A new strand every 0.04 s, roughly 25 per second, while the gather lasts.
                yield return new WaitForSeconds(0.04f);
            }
        }

        static IEnumerator PurpleMerge(MC_AbilityCtx c)
        {
            Color blue = new Color(0.25f, 0.45f, 1f), red = new Color(1f, 0.15f, 0.15f);
            // side is horizontal and at right angles to facing; the orbs circle in the plane it
            // makes with up.
            Vector3 fwd = c.Forward; Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            GameObject a = MC_Vfx.Orb(blue, 0.6f, true), b = MC_Vfx.Orb(red, 0.6f, true);
            float t0 = Time.time;
            while (Time.time < t0 + 0.45f && MC_PFx.Alive(c.data))
            {
                // f runs from 0 to 1 across the 0.45 s merge.
                float f = (Time.time - t0) / 0.45f;
                Vector3 here = c.Pos + fwd * 2f + Vector3.up * 0.5f;
                // Squaring f keeps the orbs apart early and closes them fast; at f = 0.5 they are
                // still 1.2 units from the centre.
                float spread = Mathf.Lerp(1.6f, 0f, f * f);
                // The orbs turn 300° in total during the merge.
                float ang = f * 300f * Mathf.Deg2Rad;
                // Opposite signs place the blue and red orbs mirrored through the centre point.
                a.transform.position = here + (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang) * 0.5f) * -spread;
                b.transform.position = here + (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang) * 0.5f) * spread;
                yield return null;
            }
            // The burst is placed at the blue orb's last position, which with spread near 0 is the
            // centre; if the caster died early, it is wherever the orbs had reached.
            Vector3 centre = a != null ? a.transform.position : c.Pos;
            Object.Destroy(a); Object.Destroy(b);
            MC_FxPlus.Glow(centre, new Color(0.7f, 0.3f, 1f), 7f, 0.5f, true);
            MC_FxRework.Ring(centre, fwd, new Color(0.8f, 0.4f, 1f), 0.5f, 5f, 0.5f);
            MC_Vfx.Flash(centre, new Color(0.6f, 0.2f, 1f), 16f, 8f, 0.4f);
            // Runs after the loop, so the burst and shake happen even when the caster dies
            // mid-merge.
            MC_CamShake.Shake(0.3f, 0.4f);
        }

        static IEnumerator MeteorFx(MC_AbilityCtx c, Vector3 at, float warn, float radius, Color colour)
        {
            // The rock starts 30 units above the impact point with up to 8 units of random
            // sideways offset.
            Vector3 sky = at + new Vector3(Random.Range(-8f, 8f), 30f, Random.Range(-8f, 8f));
            GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider means the falling rock has no physical collisions.
            Object.Destroy(rock.GetComponent<Collider>());
            rock.GetComponent<MeshRenderer>().sharedMaterial = MC_Debris.RockMat;
            // The rock's scale is half the radius, clamped to 0.8..4; for example, radius 2 gives
            // 1, and radius 10 gives 4.
            rock.transform.localScale = Vector3.one * Mathf.Clamp(radius * 0.5f, 0.8f, 4f);
            rock.transform.position = sky;
            // The flames, puffs and trail are given 0.2–0.3 s more than the fall, so they are
            // still running at impact.
            MC_FxPlus.Flames(rock.transform, new Color(1f, 0.45f, 0.1f), warn + 0.2f, 120f, 1.6f, rock.transform.localScale.x * 0.6f, rock.transform.localScale.x);
            MC_FxPlus.Puffs(rock.transform, new Color(0.25f, 0.22f, 0.2f, 0.8f), warn + 0.2f, 30f, rock.transform.localScale.x * 1.5f, 0.2f);
            MC_Vfx.Trail(rock.transform, new Color(1f, 0.5f, 0.15f), rock.transform.localScale.x, 0.5f, warn + 0.3f);
            float t0 = Time.time;
            // The fall does not check whether the caster is alive, so a meteor that has started
            // always lands.
            while (Time.time < t0 + warn)
            {
                float f = (Time.time - t0) / warn;
                // f squared makes the rock speed up as it falls.
                rock.transform.position = Vector3.Lerp(sky, at, f * f);
                rock.transform.Rotate(200f * Time.deltaTime, 90f * Time.deltaTime, 0f);
                yield return null;
            }
            // At impact the rock is removed and replaced by the fireball, eruption, ground scar
            // and embers.
            Object.Destroy(rock);
            MC_Fx3.Fireball(at + Vector3.up * 0.3f, radius, new Color(1f, 0.5f, 0.15f));
            // The eruption size is radius / 3, clamped to 0.6..3.
            MC_FxPlus.Eruption(at, new Color(1f, 0.45f, 0.1f), Mathf.Clamp(radius / 3f, 0.6f, 3f), true);
            MC_Feel.Scar(at, radius * 0.7f, MC_Element.Fire);
            MC_Feel.Embers(at, radius, 2.5f);
        }

        static IEnumerator FireBow(MC_AbilityCtx c)
        {
            Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.4f, 0.05f));
            Vector3 fwd = c.Forward; Vector3 up = Vector3.up; Vector3 side = Vector3.Cross(up, fwd).normalized;
            // The bow is centred 0.9 units ahead of and 0.4 units above the caster.
            Vector3 org = c.Pos + fwd * 0.9f + up * 0.4f;
            // Builds 16 arc points, so indexes 0 and 15 are the two tips of the bow.
            Vector3[] bow = MC_FxRework.Arc(org - fwd * 0.6f, fwd, up, 1.1f, -70f, 70f, 16);
            MC_FxPlus.Beam(bow, fire, 0.25f, 0.6f, 0.7f);
            MC_FxPlus.Beam(bow, new Color(1f, 0.9f, 0.5f), 0.08f, 0.6f, 0.7f);
            // The string runs from tip to tip through a point pulled back behind the bow's centre.
            MC_FxPlus.Beam(new[] { bow[0], org - fwd * 1.1f, bow[0 + 15] }, new Color(1f, 0.85f, 0.4f), 0.04f, 0.5f, 0.7f);
            MC_FxPlus.Glow(org, fire, 2.5f, 0.6f, true);
            MC_FxPlus.Flames(c.data.mainRig.transform, fire, 0.6f, 60f, 1.5f, 0.4f, 0.4f);
            MC_Feel.PlayWords("fuga", new[] { "fire", "flame", "whoosh" }, c.Pos, 0.7f, 0.8f);
            // Everything is drawn in the first step; the single yield only makes this a coroutine
            // for Go.
            yield return null;
        }

        public static void RoomFx(MC_AbilityCtx c, Vector3 ground, float radius)
        {
            Color blue = MC_AnimeKit.Col(c, new Color(0.5f, 0.8f, 1f));
            // The dome's colour is the Col-adjusted blue at half alpha.
            MC_FxRework.Go(MC_FxPlus.Shield(ground, radius, 1.4f, new Color(blue.r, blue.g, blue.b, 0.5f)));
            MC_FloatText.Show(c.data.mainRig.transform, "ROOM", blue);
            // Each foe inside the radius around the caster gets a cube drawn at its position when
            // the room opens.
            foreach (DataHandler u in MC_AnimeKit.Foes(c, c.Pos, radius))
                MC_FxRework.Cube(u.mainRig.position, 0.8f, blue, 0.5f);
        }

        // ---------------------------------------------------------------- support effects

        public static void HealFx(MC_AbilityCtx c, Vector3 ground, float radius)
        {
            // The heal colour is the caster's colour blended halfway to green.
            Color green = Color.Lerp(c.colour, new Color(0.4f, 1f, 0.5f), 0.5f);
            MC_FxPlus.Shockwave(ground, 0.3f, radius, green, 0.6f);
            MC_FxPlus.GroundGlow(null, ground, green, radius * 2f, 0.8f);
            // Effects go only to living units on the caster's team whose 3D distance from the
            // caster is within radius.
            foreach (DataHandler u in MC_PFx.Units())
                if (MC_PFx.Alive(u) && u.team == c.Team && (u.mainRig.position - c.Pos).magnitude <= radius)
                {
                    MC_FxPlus.Pillar(MC_PFx.Ground(u.mainRig.position), green, 0.5f, 3f, 0.7f);
                    MC_FxRework.Go(MC_FxRework.Rising(u.mainRig.transform, green, 0.8f, true));
                }
        }

        public static void ShieldFx(MC_AbilityCtx c, Vector3 ground, float radius, float seconds)
        {
            Color gold = Color.Lerp(c.colour, new Color(1f, 0.85f, 0.4f), 0.4f);
            MC_FxPlus.Shockwave(ground, 0.3f, radius, gold, 0.5f);
            foreach (DataHandler u in MC_PFx.Units())
                if (MC_PFx.Alive(u) && u.team == c.Team && (u.mainRig.position - c.Pos).magnitude <= radius)
                {
                    // The orbit time is capped at 6 s however long the shield lasts, and the orbit
                    // size follows each unit's scale.
                    MC_FxPlus.Orbit(u.mainRig.transform, new Color(gold.r, gold.g, gold.b, 0.6f),
                        Mathf.Min(seconds, 6f), 3, 0.9f * MC_FxRework.Scale(u), 110f, true);
                    MC_FxPlus.Glow(u.mainRig.position, gold, 1.6f * MC_FxRework.Scale(u), 0.35f, true);
                }
        }

        public static void WarCryFx(MC_AbilityCtx c, Vector3 ground, float radius)
        {
            Color red = Color.Lerp(c.colour, new Color(1f, 0.35f, 0.2f), 0.4f);
            // The head position is taken once, so the delayed rings appear where the head was at
            // cast time.
            Vector3 mouth = MC_FxRework.Head(c.data);
            for (int i = 0; i < 3; i++)
            {
                // Copying i is needed because the lambdas capture one loop variable that would
                // read 3 by the time they run.
                int k = i;
                // Three rings at 0, 0.1 and 0.2 s grow to 0.5, 0.75 and 1.0 times the radius.
                MC_PQ.Later(i * 0.1f, () =>
                    MC_FxRework.Ring(mouth, Vector3.up, red, 0.3f, radius * (0.5f + k * 0.25f), 0.5f));
            }
            MC_FxPlus.Shockwave(ground, 0.3f, radius, red, 0.5f);
            MC_CamShake.Shake(0.15f, 0.3f);
            // Every living ally within radius gets flames for 1.2 s.
            foreach (DataHandler u in MC_PFx.Units())
                if (MC_PFx.Alive(u) && u.team == c.Team && (u.mainRig.position - c.Pos).magnitude <= radius)
                    MC_FxPlus.Flames(u.mainRig.transform, red, 1.2f, 30f, 1.4f, 0.4f, 0.4f);
        }

        public static void RageFx(MC_AbilityCtx c, float seconds)
        {
            // The rage colour is the caster's colour blended halfway to red; the eyes, form look,
            // flames and shockwave all use it.
            Color red = Color.Lerp(c.colour, new Color(1f, 0.15f, 0.1f), 0.5f);
            MC_Vfx.GlowEyes(c.unit, red, seconds);
            // The form look is started with MC_FormLook's "Rage" preset for the same seconds as
            // the glow.
            MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Rage", red), seconds);
            MC_FxPlus.Flames(c.data.mainRig.transform, red, seconds, 50f, 1.8f, 0.45f, 0.5f);
            MC_FxRework.Smoke(MC_FxRework.Head(c.data), new Color(0.9f, 0.9f, 0.9f, 0.5f), 0.4f, 0.5f, 40f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, red, 0.4f);
        }

        public static void ReviveFx(MC_AbilityCtx c, Vector3 ground, float radius, bool dark)
        {
            // The dark version uses a fixed purple that ignores the caster's colour.
            Color mark = dark ? new Color(0.35f, 0.15f, 0.6f) : Color.Lerp(c.colour, new Color(1f, 0.95f, 0.7f), 0.5f);
            MC_FxPlus.Shockwave(ground, 0.3f, radius, mark, 0.7f);
            foreach (DataHandler u in MC_PFx.Units())
            {
                // Only dead units that still have a rig are considered.
                if (u == null || !u.Dead || u.mainRig == null) continue;
                if ((u.mainRig.position - c.Pos).magnitude > radius) continue;
                // For a raise (dark true), allies are skipped; for a revive (dark false), foes are
                // skipped.
                if (dark == (u.team == c.Team)) continue;       // revive friends / raise foes
                Vector3 where = MC_PFx.Ground(u.mainRig.position);
                // Raised foes get the Arise effect at the body; revived allies get a tall pillar
                // and a white glow 2 units up.
                if (dark) MC_FxRework.Arise(u.mainRig.position, mark);
                else { MC_FxPlus.Pillar(where, mark, 0.7f, 12f, 1.2f); MC_FxPlus.Glow(where + Vector3.up * 2f, Color.white, 3f, 0.6f, true); }
            }
        }

        // ---------------------------------------------------------------- generic moves

        public static void DashFx(MC_AbilityCtx c, Color colour, float seconds)
        {
            // A fixed dust ring at the feet and a white ring facing forward.
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 2f, new Color(0.85f, 0.8f, 0.7f, 0.7f), 0.35f);
            MC_FxRework.Ring(c.Pos, c.Forward, new Color(1f, 1f, 1f, 0.6f), 0.4f, 1.6f, 0.25f);
            MC_Vfx.Trail(c.data.mainRig.transform, colour, 0.5f, 0.3f, seconds);
            // Afterimages are spawned every 0.07 s for the dash's seconds.
            MC_FxRework.Go(MC_FxRework.Afterimages(c.data, colour, seconds, 0.07f));
        }
        public static void LeapFx(MC_AbilityCtx c, Color colour)
        {
            // Leap has no duration input, so its trail lasts a fixed 1.2 s.
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 2.5f, new Color(0.85f, 0.8f, 0.7f, 0.8f), 0.4f);
            // Six pieces of debris rise at the feet.
            MC_Feel.RaiseDebris(c.Feet, 0.6f, 0.5f, 6);
            MC_Vfx.Trail(c.data.mainRig.transform, colour, 0.5f, 0.4f, 1.2f);
        }

        /// <summary>Avatar State: glowing eyes, four elemental orbits around a big column.</summary>
        public static void AvatarFx(MC_AbilityCtx c, float seconds)
        {
            Color eyes = new Color(0.75f, 0.95f, 1f);
            // The eyes and the form look both last the full seconds.
            MC_Vfx.GlowEyes(c.unit, eyes, seconds);
            MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Avatar State", eyes), seconds);
            Transform t = c.data.mainRig.transform;
            // The four orbits use growing radii of 1.4 to 1.7 and alternating spin directions, so
            // their paths do not overlap.
            MC_FxPlus.Orbit(t, new Color(1f, 0.4f, 0.1f), seconds, 1, 1.4f, 160f, false);     // fire
            MC_FxPlus.Orbit(t, new Color(0.3f, 0.6f, 1f), seconds, 1, 1.5f, -150f, false);    // water
            MC_FxPlus.Orbit(t, new Color(0.6f, 0.5f, 0.35f), seconds, 1, 1.6f, 140f, false);  // earth
            MC_FxPlus.Orbit(t, new Color(0.95f, 0.95f, 1f), seconds, 1, 1.7f, -170f, true);   // air, with a trail
            MC_FxPlus.Pillar(c.Feet, eyes, 1f, 10f, 0.8f);
            // The vortex is capped at 2 s even when the state lasts longer.
            MC_FxRework.Vortex(c.Pos, new Color(0.9f, 0.95f, 1f, 0.5f), 2.5f, Mathf.Min(seconds, 2f), false);
        }
    }
}
