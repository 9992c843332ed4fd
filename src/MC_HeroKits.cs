/*
 * Runs the hero-kit abilities listed in Entries. Run accepts only those entries and passes the
 * action through the series switches (RunGojo, RunSukuna, RunMahito, RunGon, RunDeku, RunSaiyan,
 * RunPiccolo) until one claims its name, and most cases start a coroutine on the shared runner R.
 * Before is a separate hook: it applies form looks through After, then, for moves with a lead-in,
 * plays the wind-up and runs the move afterwards in ThenRun, guarded by the inner flag, ending
 * with Landed. Per-battle state sits in senzuEaten and forms, which ClearBattle empties. Options
 * registers the toggles that the moves read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using GarneNo.Database;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GarneNo
{
    /// <summary>
    /// The anime kits - Jujutsu Kaisen, Dragon Ball, My Hero Academia, Hunter x Hunter - and Piccolo.
    /// </summary>
    public static class MC_HeroKits
    {
        /// <summary>
        /// Short forms of the series category labels. The Entries table spells the same labels out
        /// as literals, so editing these constants changes no entry.
        /// </summary>
        const string JJ = "Jujutsu Kaisen", DB = "Dragon Ball", HA = "My Hero Academia", HX = "Hunter x Hunter";

        /// <summary>
        /// True only while ThenRun is inside its MC_AnimeKit.Run call. Before checks it first, so a
        /// Before reached during that call returns false and the lead-in is not started a second
        /// time. The flag is static, so every caster shares it.
        /// </summary>
        static bool inner;

        #region Dragon Ball and the others

        /// <summary>
        /// Switches on the action name. Each case does its work or starts a coroutine and returns
        /// true. An unknown name returns false, so Run can try the next series switch.
        /// </summary>
        static bool RunSaiyan(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Saiyan Blood":
                {
                    // Ensure can return null, hence the check. The tint is fixed here and does not
                    // go through Col.
                    var p = MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Saiyan, new Color(0.4f, 1f, 0.5f));
                    if (p != null)
                    {
                        // Option t1 is registered in Options as the pride bonus and defaults to
                        // on.
                        p.optionA = MC_AbilityOptions.B(c, a.Name, "t1");
                        // Here the amount is the base power level, 3000 in the entry.
                        p.value = c.amount;
                        // With the boosts option t2 switched off, stacks is preset to 3, the most
                        // the entry text allows for boosts.
                        if (!MC_AbilityOptions.B(c, a.Name, "t2"))
                            p.stacks = 3;
                    }

                    return true;
                }
                // All five forms share SaiyanForm, which picks colour, look and extras by the
                // name.
                case "Majin Vegeta":
                case "Super Saiyan 2":
                case "Super Saiyan 3":
                case "Super Saiyan Blue":
                case "Ultra Ego":
                    SaiyanForm(c, a.Name);
                    return true;
                case "Great Ape":
                    R.StartCoroutine(GreatApe(c));
                    return true;
                case "Instant Kamehameha":
                    R.StartCoroutine(InstantKamehameha(c));
                    return true;
                case "Dragon Fist":
                    R.StartCoroutine(DragonFist(c));
                    return true;
                case "Meteor Combo":
                    R.StartCoroutine(MeteorCombo(c));
                    return true;
                case "Power Pole Extend":
                    R.StartCoroutine(PowerPole(c));
                    return true;
                case "Flying Nimbus":
                    R.StartCoroutine(Nimbus(c));
                    return true;
                case "Senzu Bean":
                    // senzuEaten.Add returns false for a unit already in the set, so each unit
                    // eats at most one bean until ClearBattle empties the set. A null unit gets
                    // nothing, but the case still returns true.
                    if (c.data != null && senzuEaten.Add(c.data))
                    {
                        // The heal is a share of max health, with the percent clamped to 1..100.
                        // Max health 500 with amount 100 heals 500, and amount 0 still heals 5.
                        MC_PFx.Heal(c.data, c.data.maxHealth * Mathf.Clamp(c.amount, 1f, 100f) / 100f);
                        MC_FloatText.Show(c.data.mainRig.transform, "SENZU BEAN!", new Color(0.5f, 1f, 0.5f));
                        MC_FxPlus.Pillar(c.Feet, new Color(0.5f, 1f, 0.5f), 0.8f, 4f, 0.6f);
                        MC_FxPlus.Streaks(c.Pos, new Color(0.6f, 1f, 0.6f), 30, 4f, 0.6f, 0.08f, -1f);
                        // The host's energy is refilled to the full 100 as well.
                        if (c.host != null) c.host.energy = 100f;
                    }

                    return true;
                case "Gamma Burst Flash":
                {
                    // Aims at a foe within 60 m, which may be none; t is passed to AimDir as
                    // found. Beam length is at least 5 m and beam time at least 0.3 s, so a zero
                    // radius or duration still fires a beam.
                    var t = Target(c, 60f);
                    R.StartCoroutine(MC_AnimeKit.Beam(c, MC_AnimeKit.AimDir(c, t), Mathf.Max(5f, c.radius),
                        2.6f, c.amount, 0.1f, Mathf.Max(0.3f, c.duration), Col(c, new Color(0.5f, 0.85f, 1f)), 14f));
                    return true;
                }
                case "Final Explosion": R.StartCoroutine(FinalExplosion(c)); return true;
                case "Hakai": R.StartCoroutine(Hakai(c)); return true;
            }

            // Not one of these names, so Run goes on to the next switch.
            return false;
        }

        /// <summary>
        /// Gives every form the aura, the eruption and an impact frame, then the look and extras
        /// for its name. The hair and form multiplier are not set here: FormLook, reached through
        /// After in Before, sets them for these same names.
        /// </summary>
        static void SaiyanForm(MC_AbilityCtx c, string name)
        {
            // Duration is at least 1 s. Amount is a percent turned into a fraction, so Power 90
            // gives amt 0.9.
            float secs = Mathf.Max(1f, c.duration), amt = c.amount / 100f;
            var body = c.data.mainRig.transform;
            var feet = c.Feet;
            // Blue and Ultra Ego each get their own base colour. Every other name, Majin Vegeta
            // included, uses SsjGold. Every choice passes through Col.
            Color col = name == "Super Saiyan Blue" ? Col(c, SsbBlue)
                : name == "Ultra Ego" ? Col(c, EgoPurple) : Col(c, SsjGold);
            // Only the Majin Vegeta form passes a non-zero eye value to Aura.
            float eyes = name == "Majin Vegeta" ? 1.2f : 0f;
            // With amt 0.9 this passes a scale of 1.27 and a third figure of min(0.5, 0.225) =
            // 0.225. The min holds that figure at 0.5 from amt 2 upward.
            MC_AnimeKit.Aura(c, secs, col, 1f + amt * 0.3f, amt, Mathf.Min(0.5f, amt * 0.25f), 0f, eyes);
            MC_FxPlus.Eruption(feet, col, 1.2f, true);
            MC_HeroFx.ImpactFrame(c.Pos, col, 0.8f);
            // Ultra Ego skips MC_FormLook. It gets two flame layers, a pulsing ground glow and
            // haze instead.
            if (name == "Ultra Ego")
            {
                MC_FxPlus.Flames(body, col, secs, 110f, 2.8f, 0.5f, 0.55f);
                MC_FxPlus.Flames(body, MC_FxPlus.Hot(col, 0.7f), secs, 45f, 3.4f, 0.25f, 0.3f);
                var g = MC_FxPlus.GroundGlow(body, feet, col, 3.5f, secs);
                g.pulse = 0.3f;
                MC_Feel.Haze(body, col, secs, 2.6f);
            }
            else if (name != "Majin Vegeta")
            {
                // The three remaining names use the look built from the name and colour. Majin
                // Vegeta gets its preset look further down, and only when a unit is placed.
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Saiyan(name, col), secs);
            }

            // Super Saiyan Blue has no case here, so it gets only the shared effects above.
            switch (name)
            {
                case "Super Saiyan 2":
                    MC_HeroFx.Say(c.data, "HAAAAA!!", col, 1.1f, 1.2f);
                    break;
                case "Super Saiyan 3":
                    R.StartCoroutine(MC_HeroFx.Gather(body, col, Mathf.Min(secs, 3f), 1.4f));
                    // The form burns 6 energy per second for its whole duration, through Drain.
                    R.StartCoroutine(Drain(c, secs, 6f));
                    MC_HeroFx.Say(c.data, "THIS... IS... SUPER SAIYAN 3!", col, 0.9f, 2f);
                    break;
                case "Ultra Ego":
                    // The damage-to-power buff runs as its own coroutine for the same seconds.
                    R.StartCoroutine(UltraEgo(c, secs));
                    MC_HeroFx.Say(c.data, "Ultra Ego.", col, 1f, 1.5f);
                    break;
                case "Majin Vegeta":
                {
                    // The mark, a veined forehead.
                    var mark = MC_FxPlus.GlowPiece(Head(c.data) + c.Forward * 0.2f,
                        new Color(0.25f, 0.02f, 0.05f, 0.95f), 0.5f, secs, false);
                    // Placed from Head, which falls back to the rig when there is no head bone.
                    // The mark is then set to follow the head transform, 0.12 m up.
                    mark.follow = c.data.head;
                    mark.offset = Vector3.up * 0.12f;
                    R.StartCoroutine(MC_FxPlus.Crackle(body, new Color(0.3f, 0.05f, 0.1f), secs, 0.1f, 1f));
                    // Without a placed unit the mark and the crackle still show, but the preset
                    // look is skipped.
                    if (c.unit != null)
                        MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Majin Vegeta", col), secs);
                    break;
                }
            }
        }

        /// <summary>
        /// Drains the host's energy in quarter-second steps of perSecond * 0.25, so 6 per second
        /// removes 1.5 per step and 60 over 10 s. Energy never goes below 0. The loop ends early if
        /// the caster dies or has no host.
        /// </summary>
        static IEnumerator Drain(MC_AbilityCtx c, float secs, float perSecond)
        {
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data) && c.host != null)
            {
                c.host.energy = Mathf.Max(0f, c.host.energy - perSecond * 0.25f);
                yield return Wait(0.25f);
            }
        }

        /// <summary>
        /// Small streaks under the body every 0.12 s, until the time runs out or the unit dies.
        /// </summary>
        static IEnumerator Sparkles(MC_AbilityCtx c, float secs, Color col)
        {
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                MC_FxPlus.Streaks(c.Pos + Vector3.down * 0.4f, col, 4, 2.5f, 0.6f, 0.05f, -2f);
                yield return Wait(0.12f);
            }
        }

        /// <summary>Ultra Ego: damage taken powers the next hits.</summary>
        static IEnumerator UltraEgo(MC_AbilityCtx c, float secs)
        {
            // Compares health each frame with the previous frame's value. Only losses count, and
            // after a heal the higher value becomes the new baseline.
            float end = Time.time + secs, lastHp = c.data.health, bonus = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                float taken = lastHp - c.data.health;
                lastHp = c.data.health;
                if (taken > 0f)
                {
                    // The bonus grows by three times the fraction of max health lost and is capped
                    // at 1.5. With 1000 max health a 100-point hit adds 0.3, so five such hits
                    // reach the cap. Max health below 1 is read as 1.
                    bonus = Mathf.Min(1.5f, bonus + taken / Mathf.Max(1f, c.data.maxHealth) * 3f);
                    var tb = MC_TimedBuff.For(c.data);
                    // The same buff key is set again with the grown bonus and the seconds left, so
                    // it always ends with the form.
                    tb?.Set("mc_ultraego", 1f, bonus, 0f, end - Time.time);
                    // The text and glow show only for a loss above 5% of max health within one
                    // frame. Smaller hits raise the bonus silently.
                    if (taken > c.data.maxHealth * 0.05f)
                    {
                        MC_FloatText.Show(c.data.mainRig.transform, "EGO +" + Mathf.RoundToInt(bonus * 100f) + "%", EgoPurple);
                        MC_FxPlus.Glow(c.Pos, EgoPurple, 3f, 0.3f);
                    }
                }

                // Resumes every frame, so health is sampled once per frame.
                yield return null;
            }
        }

        static IEnumerator GreatApe(MC_AbilityCtx c)
        {
            // The form lasts at least 2 s.
            float secs = Mathf.Max(2f, c.duration);
            var moon = new Color(0.95f, 0.97f, 1f);
            var ball = MC_Vfx.Orb(moon, 0.4f, true);
            // The ball starts half a metre above the hands point.
            Vector3 from = Hands(c, 0.5f) + Vector3.up * 0.5f;
            float t0 = Time.time;
            // Rises 14 m over 0.8 s by linear interpolation. The climb does not check whether the
            // caster is alive.
            while (Time.time < t0 + 0.8f)
            {
                ball.transform.position = Vector3.Lerp(from, from + Vector3.up * 14f, (Time.time - t0) / 0.8f);
                yield return null;
            }

            // The orb is replaced by a glowing moon at the top of its climb, which lasts the whole
            // form.
            Vector3 high = ball.transform.position;
            Object.Destroy(ball);
            var p = MC_FxPlus.GlowPiece(high, moon, 5f, secs, false);
            p.inFrac = 0.05f;
            p.outFrac = 0.1f;
            MC_FxPlus.Glow(high, Color.white, 12f, 0.4f);
            // A caster who died during the climb ends the move here, after the moon but before any
            // change.
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_HeroFx.Say(c.data, "RAAAAAARGH!!", new Color(1f, 0.5f, 0.3f), 1.4f, 2f);
            MC_AnimeKit.Aura(c, secs, new Color(1f, 0.3f, 0.2f), 1f, c.amount / 100f, 0.3f, 0f, 0f);
            if (c.unit != null)
                MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(0.45f, 0.28f, 0.15f), secs, 0.85f, 0f, 0.4f));
            // Giant is not started again on a host that is already giant.
            if (c.host != null && !c.host.giant)
                c.host.StartCoroutine(c.host.Giant(2.2f, secs));
            MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.15f, 0.1f), secs);
            MC_CamShake.Shake(0.4f, 0.8f);
            // The first mouth blast comes 1.2 s in, then one every 2.2 s. The loop wakes every 0.2
            // s, so a blast can fire up to 0.2 s late.
            float end = Time.time + secs, nextBlast = Time.time + 1.2f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                if (Time.time >= nextBlast)
                {
                    nextBlast = Time.time + 2.2f;
                    // Each blast looks for a foe within 40 m. With none, no blast fires and the
                    // next try is still 2.2 s away.
                    var t = Target(c, 40f);
                    if (t != null)
                    {
                        var blast = MC_Vfx.Orb(new Color(1f, 0.6f, 0.3f), 0.6f, true);
                        // Damage is 1.2 times the amount, 120 for the default 100. It is fixed at
                        // launch and dealt by the explosion at the landing point, with a 3.5 m
                        // radius.
                        float dmg = c.amount * 1.2f;
                        // The orb flies at speed 24 from in front of the head toward the target,
                        // with a point 20 m ahead as the fallback.
                        R.StartCoroutine(MC_AnimeKit.Fly(c, blast, Head(c.data) + c.Forward * 0.8f, t,
                            c.Pos + c.Forward * 20f, 24f, at => MC_AnimeKit.Explode(c, at, dmg, 3.5f, 600f)));
                    }
                }

                yield return Wait(0.2f);
            }
        }

        /// <summary>Leave a point, come back behind/beside the target, strike point-blank. The signature.</summary>
        static IEnumerator InstantKamehameha(MC_AbilityCtx c)
        {
            // With no foe within 60 m nothing happens, not even the chant.
            var t = Target(c, 60f);
            if (t == null) yield break;
            var col = Col(c, new Color(0.35f, 0.7f, 1f));
            MC_FxPlus.Glow(Head(c.data) + c.Forward * 0.2f, Color.white, 1f, 0.2f);
            MC_HeroFx.Say(c.data, "KAMEHAME...", col, 0.9f, 0.8f);
            yield return Wait(0.2f);
            // Cross(up, flat direction) is horizontal and at right angles to the caster-target
            // line. The caster reappears to one side of the target, left or right at random, with
            // the offset scaled by 3.
            var behind = Vector3.Cross(Vector3.up, Flat(t.mainRig.position - c.Pos)) *
                         (UnityEngine.Random.value < 0.5f ? 3f : -3f);
            Blink(c, t.mainRig.position + behind, Color.white);
            yield return Wait(0.12f);
            // Only the caster is checked after the blink. The target's state matters only for the
            // aim.
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_HeroFx.Say(c.data, "HA!!", col, 1.4f, 1f);
            // Aimed from the new position, since the caster has moved. A dead target leaves the
            // caster's forward.
            var dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : c.Forward;
            // Beam length is at least 5 m (default 20), and the beam carries the move's full
            // amount.
            R.StartCoroutine(MC_AnimeKit.Beam(c, dir, Mathf.Max(5f, c.radius), 1.4f, c.amount, 0.05f, 1f, col, 18f));
        }

        static IEnumerator DragonFist(MC_AbilityCtx c)
        {
            // Range is at least 5 m.
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var gold = Col(c, SsjGold);
            // Roots the caster for the 0.4 s wind-up that follows.
            Hold(c, 0.4f);
            MC_HeroFx.Say(c.data, "DRAGON FIST!!", gold, 1.2f, 1.4f);
            MC_FxPlus.Glow(Hands(c, 0.6f), gold, 2f, 0.4f);
            yield return Wait(0.4f);
            // Either side dying during the wind-up cancels the move.
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // Beside without the behind flag puts the caster 1 m short of the target, on the
            // caster's side.
            Blink(c, Beside(c, t, 1f), gold);
            Vector3 at = t.mainRig.position;
            // The first hit deals 60% of the amount and the dragon's bite later deals another 60%.
            // When both land that is 1.2 times, 384 for the default 320.
            Strike(c, t, c.amount * 0.6f, Vector3.up * 10f, 6f, gold, MC_Element.Light, true);

            // The dragon, coiling up out of the hit.
            var pts = new Vector3[40];
            // Builds a 40-point spiral for the dragon's body.
            for (int i = 0; i < pts.Length; i++)
            {
                // u runs 0..1 over the points, and the angle makes three full turns (6π).
                float u = i / (float)(pts.Length - 1), ang = u * Mathf.PI * 6f;
                // The coil narrows from 2.2 m to 0.9 m as it climbs 9 m. Point 0 sits 2.2 m out at
                // ground level and point 39 sits 9 m up, 0.9 m out.
                float rad = Mathf.Lerp(2.2f, 0.9f, u);
                // Built round the ground point under the position recorded before the strike, so
                // the spiral stays there even if the target is thrown.
                pts[i] = MC_PFx.Ground(at) + new Vector3(Mathf.Cos(ang) * rad, u * 9f, Mathf.Sin(ang) * rad);
            }

            // A wide gold stroke and a thin white core run along the same points.
            MC_FxPlus.Beam(pts, gold, 0.55f, 1.4f, 0.6f);
            MC_FxPlus.Beam(pts, Color.white, 0.18f, 1.2f, 0.6f);
            // The head glow sits on the last, highest point.
            MC_FxPlus.GlowPiece(pts[pts.Length - 1], gold, 4f, 1.4f, true).pulse = 0.3f;
            MC_FxPlus.Pillar(MC_PFx.Ground(at), gold, 2.4f, 10f, 1f);
            yield return Wait(0.5f);
            // The second hit needs the target still alive. The caster is not checked again.
            if (MC_PFx.Alive(t)) Hurt(c, t, c.amount * 0.6f, Vector3.up * 4f, 12f);
            MC_FxPlus.Glow(pts[pts.Length - 1], Color.white, 8f, 0.3f);
        }

        static IEnumerator MeteorCombo(MC_AbilityCtx c)
        {
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var col = Col(c, new Color(1f, 0.9f, 0.6f));
            // At least 3 hits; the default is 8.
            int hits = Mathf.Max(3, c.count);
            // Stops early if either side dies.
            for (int i = 0; i < hits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                // Each hit comes from a random compass direction 1.1 m out, from 0.2 m below to 1
                // m above the target's centre.
                var off = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward *
                          1.1f + Vector3.up * UnityEngine.Random.Range(-0.2f, 1f);
                Blink(c, t.mainRig.position + off, col);
                // The push runs from the blink spot through the target, plus some lift. Each hit
                // deals the plain amount, so 8 hits at 25 make 200 before the finisher.
                Strike(c, t, c.amount, -off.normalized * 4f + Vector3.up * 3f, 2f, col, MC_Element.Earth, false);
                yield return Wait(0.08f);
            }

            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The finisher blinks 2.5 m above the target and drives it down for three times the
            // amount, 75 at the default.
            Blink(c, t.mainRig.position + Vector3.up * 2.5f, col);
            Strike(c, t, c.amount * 3f, Vector3.down * 30f, 0f, col, MC_Element.Earth, true);
            MC_HeroFx.Crater(t.mainRig.position, 2.2f, new Color(1f, 0.85f, 0.5f, 0.5f));
        }

        static IEnumerator PowerPole(MC_AbilityCtx c)
        {
            // Looks 5 m past the radius, and at least 5 m.
            var t = Target(c, Mathf.Max(5f, c.radius + 5f));
            // Aims from the hands at the target, or straight ahead when there is none. The
            // direction then stays fixed for the whole swing.
            var dir = t != null ? (t.mainRig.position - Hands(c, 0.4f)).normalized : c.Forward;
            var red = new Color(0.8f, 0.12f, 0.08f);
            MC_HeroFx.Say(c.data, "EXTEND, POWER POLE!", new Color(1f, 0.6f, 0.2f), 0.9f, 1.2f);
            // A Unity cylinder primitive is 2 units tall, which is why the y scale below is half
            // the wanted length.
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // With the collider removed the pole pushes nothing physically. Hits come only from
            // the distance test.
            Object.Destroy(pole.GetComponent<Collider>());
            pole.name = "MC_PowerPole";
            // A property block recolours this renderer without creating a new material.
            var b = new MaterialPropertyBlock();
            b.SetColor("_Color", red);
            pole.GetComponent<MeshRenderer>().SetPropertyBlock(b);
            // Length is at least 4 m; the entry default is 25.
            float len = Mathf.Max(4f, c.radius);
            // Each foe is hit once per swing, however many frames it stays on the pole.
            var hit = new HashSet<DataHandler>();
            float t0 = Time.time;
            // Shoots out, holds a beat, retracts.
            while (Time.time < t0 + 0.55f && MC_PFx.Alive(c.data))
            {
                // u is the fraction of the 0.55 s swing that has passed.
                var u = ((Time.time - t0) / 0.55f);
                // The pole extends over the first 30%, holds until 65% and retracts over the last
                // 35%. With length 25, u 0.15 gives 12.5 and u 0.8 gives 25 * (1 - 0.15/0.35) ≈
                // 14.3.
                float cur = len * (u < 0.3f ? u / 0.3f : u < 0.65f ? 1f : 1f - (u - 0.65f) / 0.35f);
                // The base follows the hands each frame, so a moving caster carries the pole with
                // it.
                var from = Hands(c, 0.4f);
                var end = from + dir * Mathf.Max(0.05f, cur);
                // The cylinder is centred between base and tip and turned from its own up axis
                // onto the aim.
                pole.transform.SetPositionAndRotation((from + end) * 0.5f, Quaternion.FromToRotation(Vector3.up, dir));
                pole.transform.localScale = new Vector3(0.12f, Mathf.Max(0.02f, cur * 0.5f), 0.12f);
                // A coarse sphere of half the length plus 1 m round the midpoint gathers
                // candidates. Then a distance to the pole segment under 1.1 m decides each hit.
                foreach (var d in Foes(c, (from + end) * 0.5f, cur * 0.5f + 1f))
                {
                    if (MC_AnimeKit.SegDist(d.mainRig.position, from, end) < 1.1f && hit.Add(d))
                    {
                        Hurt(c, d, c.amount, dir * 22f, 4f);
                        MC_ImpactKit.Hit(d, d.mainRig.position, dir, 0.5f, MC_Element.Earth,
                            new Color(1f, 0.7f, 0.3f));
                    }
                }

                yield return null;
            }

            // Also reached when the caster dies, since death ends the loop.
            Object.Destroy(pole);
        }

        static IEnumerator Nimbus(MC_AbilityCtx c)
        {
            // With no foe in range the move ends at once.
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var cloud = new Color(1f, 0.92f, 0.45f, 0.75f);
            MC_HeroFx.Say(c.data, "NIMBUS!", cloud, 1f, 1f);
            MC_FxPlus.Puffs(c.data.mainRig.transform, cloud, 1.2f, 40f, 1f, -0.3f);
            var start = c.Pos;
            float t0 = Time.time;
            // The ride lasts 0.5 s and stops if either side dies.
            while (Time.time < t0 + 0.5f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - t0) / 0.5f;
                // The destination is recomputed next to the target every frame, so the ride
                // follows it. A sine hop peaks 1.5 m up halfway.
                var dest = Beside(c, t, 1.2f) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 1.5f;
                var at = Vector3.Lerp(start, dest, u);
                // Teleport takes an offset, so the difference from the current position is passed.
                MC_UnitOps.Teleport(c.data, at - c.Pos);
                MC_FxPlus.Glow(MC_PFx.Ground(c.Pos) + Vector3.up * 0.3f, cloud, 1.6f, 0.4f, false);
                yield return null;
            }

            // Only the target's state is checked here. The push runs from the starting point
            // through the target.
            if (MC_PFx.Alive(t))
                Strike(c, t, c.amount, Flat(t.mainRig.position - start) * 16f, 4f, cloud, MC_Element.Air, false);
        }

        static IEnumerator FinalExplosion(MC_AbilityCtx c)
        {
            var gold = Col(c, new Color(1f, 0.85f, 0.4f));
            // The charge lasts 1.2 s, and the caster is held 0.5 s longer so the blast goes off
            // while still rooted.
            float secs = 1.2f;
            Hold(c, secs + 0.5f);
            MC_HeroFx.Say(c.data, "...Farewell.", gold, 1f, 1.6f);
            MC_FxPlus.Flames(c.data.mainRig.transform, gold, secs, 120f, 3f, 0.6f, 0.6f);
            R.StartCoroutine(MC_HeroFx.Gather(c.data.mainRig.transform, gold, secs, 1.6f));
            float start = Time.time;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                // A new short glow each frame, growing from 2 to about 9.2 over the charge.
                MC_FxPlus.Glow(c.Pos, gold, 2f + (Time.time - start) * 6f, 0.1f, false);
                yield return null;
            }

            // Dying during the charge cancels the blast entirely.
            if (!MC_PFx.Alive(c.data)) yield break;
            var at = c.Pos;
            MC_HeroFx.ImpactFrame(at, gold, 1.5f);
            MC_FxPlus.Glow(at, Color.white, c.radius * 2.5f, 0.6f);
            var boom = MC_FxPlus.GlowPiece(at, gold, c.radius * 3f, 1.4f, false);
            boom.inFrac = 0.1f;
            MC_FxPlus.Pillar(MC_PFx.Ground(at), gold, c.radius * 0.5f, 30f, 1.4f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 1f, c.radius * 1.6f, gold, 1f);
            MC_Waves.Ring(at, c.radius * 1.5f, 0.8f, 0.15f);
            MC_Feel.RaiseDebris(MC_PFx.Ground(at), 2.5f, 3f, 40);
            MC_HeroFx.Crater(at, c.radius * 0.7f, new Color(1f, 0.6f, 0.2f, 0.7f), -1f);
            // Every foe in the radius takes the full amount, pushed away from the centre.
            foreach (var d in Foes(c, at, c.radius))
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 30f, 12f);
            // With option t1 on (the default) the caster kills itself with damage of its health
            // plus 99999, sent through its own health handler. A dry context or a missing handler
            // skips this.
            if (MC_AbilityOptions.B(c, "Final Explosion", "t1") && c.data.healthHandler != null && !c.dry)
                c.data.healthHandler.TakeDamage(c.data.health + 99999f, Vector3.up, (Unit)null, default(DamageType));
        }

        /// <summary>Kills anything not too much stronger: weaker foes break apart, strong ones are hurt badly.</summary>
        static IEnumerator Hakai(MC_AbilityCtx c)
        {
            // Range is at least 5 m.
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var col = Col(c, new Color(0.5f, 0.15f, 0.85f));
            Hold(c, 0.4f);
            MC_FxPlus.GlowPiece(Hands(c, 0.6f) + Vector3.up * 0.3f, col, 1.4f, 0.6f, true).pulse = 0.4f;
            MC_HeroFx.Say(c.data, "Hakai.", col, 1.1f, 1.4f);
            yield return Wait(0.4f);
            // After the 0.4 s wind-up a dead target cancels the move; the caster is not checked.
            if (!MC_PFx.Alive(t)) yield break;
            var at = t.mainRig.position;
            MC_FxPlus.Glow(at, col, 3f, 0.8f, false);
            MC_FxPlus.Streaks(at, new Color(0.65f, 0.6f, 0.7f), 50, 2f, 1.2f, 0.06f, -0.6f);
            // Compares the target's max health, not its current health, with the amount. At 300, a
            // foe with 250 max health takes its health plus 9999 and breaks. A foe with 800 max
            // health instead takes a strike of count damage, 300 by default and at least 1.
            if (t.maxHealth <= c.amount)
            {
                // Breaks apart on the spot, so the verdict has to be plain.
                MC_WorldText.Show(at + Vector3.up * 1.5f, "DESTROYED", col, 1.1f, 1.4f);
                Hurt(c, t, t.health + 9999f, Vector3.up);
            }
            else
                Strike(c, t, Mathf.Max(1, c.count), Vector3.up, 2f, col, MC_Element.Dark, true);
        }

        #endregion

        #region Piccolo

        /// <summary>
        /// Same contract as RunSaiyan, for its own names.
        /// </summary>
        static bool RunPiccolo(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Namekian Body":
                    MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Namekian, NamekGreen);
                    return true;
                case "Weighted Clothing Drop":
                    WeightsOff(c);
                    return true;
                case "Hellzone Grenade":
                    R.StartCoroutine(Hellzone(c));
                    return true;
                case "Light Grenade":
                {
                    // Fixed 40 m range.
                    var t = Target(c, 40f);
                    if (t != null)
                    {
                        var col = Col(c, new Color(0.55f, 1f, 0.5f));
                        MC_HeroFx.Say(c.data, "LIGHT GRENADE!", col, 1f, 1.2f);
                        var ball = MC_Vfx.Orb(col, 0.8f, true);
                        // The orb flies from the hands at speed 22, falling back to a point 20 m
                        // ahead if the target is gone. The lambda runs at the landing point.
                        R.StartCoroutine(MC_AnimeKit.Fly(c, ball, Hands(c, 0.8f), t, c.Pos + c.Forward * 20f, 22f, at =>
                        {
                            // Every effect and the damage area scale with the radius, default 5 m.
                            MC_FxPlus.GlowPiece(at, col, c.radius * 3f, 0.8f, false).inFrac = 0.1f;
                            MC_FxPlus.Glow(at, Color.white, c.radius * 1.4f, 0.3f);
                            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, c.radius * 1.4f, col, 0.6f);
                            foreach (var d in Foes(c, at, c.radius))
                                Hurt(c, d, c.amount, (d.mainRig.position - at).normalized * 20f, 6f);
                            MC_HeroFx.ImpactFrame(at, col, 1f);
                            MC_HeroFx.Crater(at, c.radius * 0.5f, new Color(0.5f, 1f, 0.5f, 0.6f), -1f);
                        }));
                    }

                    return true;
                }
                case "Stretch Arm Grab":
                    R.StartCoroutine(StretchGrab(c));
                    return true;
                case "Multiform":
                    // Needs a host. Without one nothing happens, but the case still returns true.
                    if (c.host != null)
                    {
                        // At least one copy, each with its health share clamped to 5..100 percent.
                        c.host.SummonCopies(c.bp, Mathf.Max(1, c.count), c.Pos,
                            Mathf.Clamp(c.amount, 5f, 100f), NamekGreen, 0f);
                        MC_HeroFx.Say(c.data, "MULTIFORM!", NamekGreen, 1f, 1.2f);
                        MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.9f, 0.9f, 0.95f, 0.6f), 0.6f, 60f, 1.2f, 0.5f);
                    }

                    return true;
                case "Orange Piccolo":
                {
                    // The form lasts at least 2 s.
                    float secs = Mathf.Max(2f, c.duration);
                    var col = Col(c, new Color(1f, 0.5f, 0.15f));
                    MC_HeroFx.Say(c.data, "HAAAAA!!", col, 1.3f, 1.4f);
                    MC_AnimeKit.Aura(c, secs, col, 1f, c.amount / 100f, 0.35f, 0f, 0f);
                    MC_HeroFx.ImpactFrame(c.Pos, col, 1.1f);
                    MC_FxPlus.Eruption(c.Feet, col, 1.6f, true);
                    if (c.unit != null)
                        MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(1f, 0.5f, 0.2f), secs, 0.9f, 0f, 0.4f));
                    // Giant at 2x, unless the host is already giant.
                    if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(2f, secs));
                    return true;
                }
                case "Eye Beams":
                {
                    // Range is at least 5 m.
                    var t = Target(c, Mathf.Max(5f, c.radius));
                    if (t != null)
                    {
                        var col = Col(c, new Color(1f, 0.35f, 0.55f));
                        // The eyes sit 0.15 m in front of the head and 0.08 m to either side,
                        // along the horizontal at right angles to forward.
                        var eyeL = Head(c.data) + c.Forward * 0.15f - Vector3.Cross(Vector3.up, c.Forward) * 0.08f;
                        var eyeR = Head(c.data) + c.Forward * 0.15f + Vector3.Cross(Vector3.up, c.Forward) * 0.08f;
                        MC_FxPlus.Beam(new[] { eyeL, t.mainRig.position }, col, 0.1f, 0.35f, 0.6f);
                        MC_FxPlus.Beam(new[] { eyeR, t.mainRig.position }, col, 0.1f, 0.35f, 0.6f);
                        MC_FxPlus.Glow(t.mainRig.position, col, 1.6f, 0.3f);
                        // Damage is dealt at once; the beams are only drawn.
                        Hurt(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 6f, 1f);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>Throws off the weighted cape and turban: faster, stronger, and the ground shows it.</summary>
        static void WeightsOff(MC_AbilityCtx c)
        {
            // A caster that already has the weights buff gets nothing more. The buff is set for
            // 99999 s, so in a normal battle a second use finds it and stops here.
            if (MC_TimedBuff.For(c.data) != null && MC_TimedBuff.For(c.data).Has("mc_weights")) return;
            // Cape, turban and cloak renderers, found by Worn, are hidden only outside a dry
            // context.
            if (!c.dry)
                foreach (var r in Worn(c, "cape", "turban", "cloak"))
                    r.enabled = false;
            // Power % as a fraction, with a negative amount read as 0. The default 35 gives 1.35
            // and 0.35 in the buff.
            float amt = Mathf.Max(0f, c.amount) / 100f;
            MC_TimedBuff.For(c.data)?.Set("mc_weights", 1f + amt, amt, 0f, 99999f);
            var feet = c.Feet;
            MC_WorldText.Show(feet + Vector3.up * 0.5f, "THUD", new Color(0.8f, 0.8f, 0.75f), 1f, 1.2f);
            // Two craters, one in front of the feet and one behind, where the clothing lands.
            MC_HeroFx.Crater(feet + c.Forward * 0.8f, 1f, new Color(0, 0, 0, 0));
            MC_HeroFx.Crater(feet - c.Forward * 0.8f, 1.2f, new Color(0, 0, 0, 0));
            MC_Feel.RaiseDebris(feet, 1f, 1.2f, 16);
            MC_CamShake.Shake(0.25f, 0.4f);
            MC_HeroFx.Say(c.data, "Much better.", NamekGreen, 0.8f, 1.5f);
        }

        static IEnumerator Hellzone(MC_AbilityCtx c)
        {
            // 40 m range. Without a target the cage centres 8 m ahead.
            var t = Target(c, 40f);
            Vector3 centre = t != null ? t.mainRig.position : c.Pos + c.Forward * 8f;
            var col = Col(c, new Color(1f, 0.85f, 0.35f));
            MC_HeroFx.Say(c.data, "HELLZONE GRENADE!", col, 1f, 1.4f);
            // At least 4 blasts; the default is 16.
            int n = Mathf.Max(4, c.count);
            var orbs = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                // Spread evenly round a circle of the radius with ±10° jitter and a random height
                // of 0.3..3.5 m. With 16 blasts the base angles are 22.5° apart.
                var at = centre + Quaternion.AngleAxis(i * 360f / n + UnityEngine.Random.Range(-10f, 10f), Vector3.up) *
                    Vector3.forward * c.radius + Vector3.up * UnityEngine.Random.Range(0.3f, 3.5f);
                var o = MC_Vfx.Orb(col, 0.25f, false);
                o.transform.position = at;
                orbs.Add(o);
                // A thin line from the hands to each orb as it appears.
                MC_FxPlus.Beam(new[] { Hands(c, 0.6f), at }, col, 0.03f, 0.2f, 0.9f);
                // Pauses after every third orb, so 16 orbs take six 0.04 s pauses.
                if (i % 3 == 0) yield return Wait(0.04f);
            }

            yield return Wait(0.7f);
            // Follows a moving target, then all close at once.
            if (t != null && MC_PFx.Alive(t)) centre = t.mainRig.position;
            // The closing starts 0.7 s after the last orb.
            float t0 = Time.time;
            // Start points are captured once. An orb destroyed meanwhile starts at the centre.
            var starts = orbs.ConvertAll(o => o != null ? o.transform.position : centre).ToArray();
            while (Time.time < t0 + 0.3f)
            {
                // Eased with u² over 0.3 s, slow at first and fast at the end.
                float u = (Time.time - t0) / 0.3f;
                for (int i = 0; i < orbs.Count; i++)
                    if (orbs[i] != null)
                        orbs[i].transform.position = Vector3.Lerp(starts[i], centre, u * u);
                yield return null;
            }

            // The orbs are only visual and are removed before the damage.
            foreach (var o in orbs)
                if (o != null) Object.Destroy(o);
            MC_FxPlus.Glow(centre, Color.white, 6f, 0.3f);
            MC_FxPlus.GlowPiece(centre, col, c.radius * 2.2f, 0.8f, false).inFrac = 0.1f;
            MC_FxPlus.Shockwave(MC_PFx.Ground(centre), 0.5f, c.radius * 1.5f, col, 0.6f);
            // Only foes near the centre are hit, within 60% of the radius and at least 2.5 m. Each
            // takes half of every blast's damage in one hit: 25 * 16 * 0.5 = 200 at the defaults.
            foreach (var d in Foes(c, centre, Mathf.Max(2.5f, c.radius * 0.6f)))
                Hurt(c, d, c.amount * n * 0.5f, (d.mainRig.position - centre).normalized * 18f, 8f);
            MC_HeroFx.ImpactFrame(centre, col, 1f);
            MC_HeroFx.Crater(centre, 2f, new Color(1f, 0.8f, 0.3f, 0.5f));
        }

        static IEnumerator StretchGrab(MC_AbilityCtx c)
        {
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var col = new Color(0.4f, 0.75f, 0.35f);
            // A two-point line renderer draws the arm.
            var arm = MC_Vfx.Line("MC_StretchArm", col, 0.16f, 2);
            float t0 = Time.time;
            // The arm reaches the target over 0.25 s, re-aimed each frame as both sides move.
            while (Time.time < t0 + 0.25f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                var from = Hands(c, 0.4f);
                arm.SetPosition(0, from);
                arm.SetPosition(1, Vector3.Lerp(from, t.mainRig.position, (Time.time - t0) / 0.25f));
                yield return null;
            }

            // A dead target or caster at the reach skips the lift and the slam; the arm is still
            // removed.
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                // Throws the target up with force 14, then keeps the line on it for 0.35 s.
                MC_UnitOps.Impulse(t, Vector3.up * 14f);
                float t1 = Time.time;
                while (Time.time < t1 + 0.35f && MC_PFx.Alive(t))
                {
                    arm.SetPosition(0, Hands(c, 0.4f));
                    arm.SetPosition(1, t.mainRig.position);
                    yield return null;
                }

                if (MC_PFx.Alive(t))
                {
                    // The slam pushes straight down, with no extra lift and no impact frame.
                    Strike(c, t, c.amount, Vector3.down * 26f, 0f, NamekGreen, MC_Element.Earth, false);
                    MC_HeroFx.Crater(t.mainRig.position, 1.2f, new Color(0, 0, 0, 0));
                }
            }

            // Reached on every path that passes the first target check.
            if (arm != null) Object.Destroy(arm.gameObject);
        }

        #endregion

        /// <summary>
        /// Empties the per-battle Senzu record and the form multipliers. Both collections are also
        /// handed to MC_BattleReset.Track when they are created.
        /// </summary>
        public static void ClearBattle()
        {
            senzuEaten.Clear();
            forms.Clear();
        }

        #region Hunter x Hunter

        /// <summary>
        /// Same contract as RunSaiyan, for its own names.
        /// </summary>
        static bool RunGon(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Nen - Ten and Ren":
                    MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Nen, Col(c, NenGold));
                    return true;
                case "Jajanken - First Comes Rock":
                    R.StartCoroutine(FirstComesRock(c));
                    return true;
                case "Fishing Rod Cast":
                    R.StartCoroutine(FishingRod(c));
                    return true;
                case "Zetsu Ambush":
                    R.StartCoroutine(Zetsu(c));
                    return true;
                case "Gon-san (Adult Form)":
                    R.StartCoroutine(GonSan(c));
                    return true;
                case "Gon-san Rock":
                    R.StartCoroutine(GonSanRock(c));
                    return true;
            }

            return false;
        }

        /// <summary>Roots itself, chants, and winds one fist up over the chant. Damage taken breaks the chant.</summary>
        static IEnumerator FirstComesRock(MC_AbilityCtx c)
        {
            // The chant lasts 0.6..5 s.
            float secs = Mathf.Clamp(c.duration, 0.6f, 5f);
            var col = Col(c, NenGold);
            // The caster stays rooted for the whole chant.
            Hold(c, secs);
            var body = c.data.mainRig.transform;
            var words = new[] { "First comes rock...", "Jan...", "Ken...", "ROCK!!" };
            // Four words over three gaps. With 2.2 s each gap is about 0.73 s, and the last word
            // lands as the chant ends.
            R.StartCoroutine(MC_HeroFx.Chant(c.data, words, secs / (words.Length - 1), col, 0.9f));
            // A small orb at the hands stands for the fist; it grows from 0.3 to 1.3 scale over
            // the chant.
            var fist = MC_Vfx.Orb(col, 0.2f, false);
            MC_FxPlus.Flames(body, col, secs, 60f, 2.4f, 0.45f, 0.5f);
            // lastHp holds the previous frame's health for the break test.
            float start = Time.time, lastHp = c.data.health;
            bool broken = false;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - start) / secs;
                if (fist != null)
                {
                    fist.transform.position = Hands(c, 0.55f) + Vector3.up * 0.1f;
                    fist.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.3f, u);
                }

                // About three frames in ten draw a thread of aura into the fist.
                if (UnityEngine.Random.value < 0.3f)
                    MC_FxPlus.Beam(
                        new[] { c.Pos + UnityEngine.Random.onUnitSphere * 1.6f, Hands(c, 0.55f) },
                        col, 0.05f, 0.15f, 0.9f);
                // Only a loss above 10% of max health within one frame breaks the chant. Chip
                // damage spread over several frames does not.
                if (lastHp - c.data.health > c.data.maxHealth * 0.1f)
                {
                    broken = true;
                    MC_FloatText.Show(body, "CHANT BROKEN", Color.grey);
                    break;
                }

                // The baseline moves to this frame's health, so each frame's loss is measured on
                // its own.
                lastHp = c.data.health;
                yield return null;
            }

            // The share of the chant finished, 0..1, whether it ended early or ran in full.
            float chant = Mathf.Clamp01((Time.time - start) / secs);
            if (fist != null) Object.Destroy(fist);
            // A Nen passive's meter is spent whole on this punch and reset to 0. Any other passive
            // gives no boost.
            var p = MC_HeroPassive.Of(c.data);
            float boost = 0f;
            if (p != null && p.kind == MC_HeroPassive.Kind.Nen)
            {
                boost = p.value;
                p.value = 0f;
            }

            // Range is at least 10 m. The target is looked up after the chant, so it can be a
            // different foe than at the start.
            var t = Target(c, Mathf.Max(c.radius, 10f));
            if (t == null || !MC_PFx.Alive(c.data)) yield break;
            Blink(c, Beside(c, t, 1f), col);
            // Damage runs from 35% of the amount at no chant to 100% at a full one, times 1 plus
            // the spent meter. A full chant at 260 with a meter of 0.5 gives 390. A chant broken
            // at 40% with no meter gives 260 * 0.61 = 158.6.
            float dmg = c.amount * Mathf.Lerp(0.35f, 1f, chant) * (1f + boost);
            var dir = Flat(t.mainRig.position - c.Pos);
            // Push and lift grow with the chant. The impact frame shows only past 60%, and only if
            // the chant was not broken.
            Strike(c, t, dmg, dir * (18f + chant * 20f), 5f + chant * 6f, col, MC_Element.Earth,
                chant > 0.6f && !broken);
            MC_FxPlus.Glow(t.mainRig.position, col, 4f + chant * 5f, 0.35f);
            // Foes near the target take part of the blow.
            foreach (var d in Foes(c, t.mainRig.position, 2.5f + chant * 2f))
                if (d != t) Hurt(c, d, dmg * 0.35f, Flat(d.mainRig.position - t.mainRig.position) * 10f, 3f);
            // The crater needs only the 60% mark, broken or not.
            if (chant > 0.6f)
                MC_HeroFx.Crater(t.mainRig.position, 1.5f + chant * 1.5f, new Color(1f, 0.85f, 0.35f, 0.5f));
        }

        static IEnumerator FishingRod(MC_AbilityCtx c)
        {
            // Range is at least 5 m.
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var rod = new Color(0.9f, 0.9f, 0.85f);
            MC_HeroFx.Say(c.data, "Got you!", NenGold, 0.8f, 1f);
            // The fishing line runs from a rod tip 0.6 m above the head to the hook orb.
            var hook = MC_Vfx.Line("MC_FishingLine", rod, 0.03f, 2);
            var ball = MC_Vfx.Orb(new Color(0.85f, 0.85f, 0.9f), 0.12f, true);
            float t0 = Time.time;
            // The cast takes 0.3 s and arcs 2.5 m up at its middle.
            while (Time.time < t0 + 0.3f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - t0) / 0.3f;
                var rodTip = Head(c.data) + Vector3.up * 0.6f;
                var at = Vector3.Lerp(rodTip, t.mainRig.position, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 2.5f;
                ball.transform.position = at;
                hook.SetPosition(0, rodTip);
                hook.SetPosition(1, at);
                yield return null;
            }

            float t1 = Time.time;
            // Reels for 0.5 s, pushing the target each frame toward a point 1.2 m in front of the
            // caster.
            while (Time.time < t1 + 0.5f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                var rodTip = Head(c.data) + Vector3.up * 0.6f;
                ball.transform.position = t.mainRig.position;
                hook.SetPosition(0, rodTip);
                hook.SetPosition(1, t.mainRig.position);
                var towards = c.Pos + c.Forward * 1.2f - t.mainRig.position;
                // The pull is 6 per metre of distance, capped at 30, times deltaTime * 4, plus a
                // small lift. At 10 m the cap already applies, giving 120 * deltaTime per frame.
                MC_UnitOps.Impulse(t, towards.normalized *
                    Mathf.Min(towards.magnitude * 6f, 30f) * Time.deltaTime * 4f + Vector3.up * Time.deltaTime * 8f);
                yield return null;
            }

            // Line and hook are removed whether or not the reel finished.
            if (hook != null) Object.Destroy(hook.gameObject);
            if (ball != null) Object.Destroy(ball);
            // The punch lands only if both sides are still alive.
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                Strike(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 14f, 4f, NenGold, MC_Element.Earth, false);
        }

        static IEnumerator Zetsu(MC_AbilityCtx c)
        {
            var t = Target(c, Mathf.Max(5f, c.radius));
            // Needs both a target and a host, since the hiding runs on the host.
            if (t == null || c.host == null) yield break;
            // Hidden for 0.3..4 s.
            float secs = Mathf.Clamp(c.duration, 0.3f, 4f);
            MC_FloatText.Show(c.data.mainRig.transform, "ZETSU", new Color(0.6f, 0.6f, 0.65f));
            // Invisibility lasts 0.1 s longer than the wait, so it ends just after the strike.
            c.host.StartCoroutine(c.host.Invisible(secs + 0.1f, new Color(0.6f, 0.6f, 0.65f)));
            yield return Wait(secs);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // Behind it, since it can't be seen coming.
            Blink(c, Beside(c, t, 1f, behind: true), NenGold);
            MC_FxPlus.Glow(c.Pos, NenGold, 2.5f, 0.25f);
            // Impact frame only for an amount of 150 or more.
            Strike(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 16f, 5f,
                Col(c, NenGold), MC_Element.Earth, c.amount >= 150f);
        }

        static IEnumerator GonSan(MC_AbilityCtx c)
        {
            // The form lasts at least 2 s.
            float secs = Mathf.Max(2f, c.duration);
            var dark = new Color(0.12f, 0.1f, 0.08f);
            var aura = Col(c, new Color(1f, 0.75f, 0.25f));
            var body = c.data.mainRig.transform;
            MC_HeroFx.Say(c.data, "...This is all I need.", aura, 0.9f, 2f);
            MC_HeroFx.ImpactFrame(c.Pos, aura, 1.2f);
            MC_FxPlus.Eruption(c.Feet, aura, 1.5f, true);
            // Aura: the colour inside the body, black flame over it.
            MC_AnimeKit.Aura(c, secs, aura, 1.2f, c.amount / 100f, 0.35f, 0f, 0f);
            MC_FxPlus.Flames(body, dark, secs, 80f, 3.6f, 0.7f, 0.8f);
            MC_FxPlus.Puffs(body, new Color(0.15f, 0.12f, 0.1f, 0.5f), secs, 15f, 1.2f, 1.5f);
            // Giant at 1.35x, unless the host is already giant.
            if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(1.35f, secs));
            // Stage is raised to at least 1, never lowered here.
            if (c.host != null) c.host.stage = Mathf.Max(c.host.stage, 1);
            // The gathering lasts 1.2 s, however long the form runs.
            R.StartCoroutine(MC_HeroFx.Gather(body, aura, 1.2f, 1.5f));
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data)) yield return Wait(0.5f);
            // Stage drops back to 0 only if it is still exactly 1, so a higher stage reached
            // meanwhile is kept.
            if (c.host != null && c.host.stage == 1) c.host.stage = 0;
            // With option t1 on, a surviving caster is drained for 10 s: its buff gets 0.6 and
            // -0.4 and the body is tinted grey.
            if (MC_PFx.Alive(c.data) && MC_AbilityOptions.B(c, "Gon-san (Adult Form)", "t1"))
            {
                MC_FloatText.Show(body, "DRAINED", Color.grey);
                MC_TimedBuff.For(c.data)?.Set("mc_drained", 0.6f, -0.4f, 0f, 10f);
                if (c.unit != null)
                    MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(0.55f, 0.55f, 0.55f), 10f, 0.5f, 0f, 0.4f));
            }
        }

        static IEnumerator GonSanRock(MC_AbilityCtx c)
        {
            // Fixed 30 m range.
            var t = Target(c, 30f);
            if (t == null) yield break;
            var aura = Col(c, new Color(1f, 0.75f, 0.25f));
            // Rooted for the 0.6 s wind-up while the two-word chant plays 0.5 s apart.
            Hold(c, 0.6f);
            R.StartCoroutine(MC_HeroFx.Chant(c.data, new[] { "Jan... Ken...", "ROCK!!!" }, 0.5f, aura, 1.1f));
            var fist = MC_Vfx.Orb(aura, 1f, false);
            float start = Time.time;
            // The fist orb grows from 0.5 to 2.2 scale over 0.6 s, 0.4 m above the hands.
            while (Time.time < start + 0.6f && MC_PFx.Alive(c.data))
            {
                fist.transform.position = Hands(c, 0.7f) + Vector3.up * 0.4f;
                fist.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.2f, (Time.time - start) / 0.6f);
                yield return null;
            }

            Object.Destroy(fist);
            // The fist is always removed. The strike needs both sides alive.
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            Blink(c, Beside(c, t, 1.4f), aura);
            var at = t.mainRig.position;
            // The main hit drives the target down and outward at once.
            Strike(c, t, c.amount, Vector3.down * 20f + Flat(at - c.Pos) * 10f, 0f, aura, MC_Element.Earth, true);
            MC_FxPlus.Glow(at, Color.white, c.radius * 2f, 0.3f);
            MC_FxPlus.Glow(at, aura, c.radius * 3f, 0.7f, false);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 1f, c.radius * 1.8f, aura, 0.8f);
            MC_Feel.RaiseDebris(MC_PFx.Ground(at), 2f, 2.5f, 30);
            MC_HeroFx.Crater(at, c.radius, new Color(1f, 0.6f, 0.2f, 0.7f));
            // Every other foe in the radius takes 40% of the amount. The struck target is skipped
            // so it is not hit twice.
            foreach (var d in Foes(c, at, c.radius))
                if (d != t) Hurt(c, d, c.amount * 0.4f, Flat(d.mainRig.position - at) * 22f, 10f);
        }

        #endregion

        #region My Hero Academia

        /// <summary>
        /// Same contract as RunSaiyan, for its own names.
        /// </summary>
        static bool RunDeku(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "One For All - Full Cowl":
                    R.StartCoroutine(FullCowl(c));
                    return true;
                case "Danger Sense: Foresight":
                {
                    // Reach is the radius clamped to 0..90; the entry labels it dodge chance %.
                    var p = OfaPassive(c);
                    if (p != null) p.reach = Mathf.Clamp(c.radius, 0f, 90f);
                    return true;
                }
                case "Air Force":
                    R.StartCoroutine(AirForce(c));
                    return true;
                case "Fa Jin":
                    FaJin(c);
                    return true;
                case "Gearshift Rush":
                    R.StartCoroutine(Gearshift(c));
                    return true;
                case "Float Smash":
                    R.StartCoroutine(FloatSmash(c));
                    return true;
                case "Shoot Style - Smash":
                {
                    // The leg smash: in, kick.
                    var t = Target(c, Mathf.Max(4f, c.radius + 4f));
                    // Nothing happens without a target within the radius plus 4 m, at least 4 m.
                    if (t != null)
                    {
                        var col = Col(c, OfaGreen);
                        Blink(c, Beside(c, t, 1f), col);
                        var dir = Flat(t.mainRig.position - c.Pos);
                        // A ring-shaped arc swept through 300° near the caster's feet, in the kick
                        // direction.
                        MC_SlashVary.Arc(MC_SlashVary.Look.Ring, c.data, c.Pos + Vector3.up * 0.2f, dir,
                            Vector3.up, 1.4f, 300f, col, 0.3f, 0.3f);
                        MC_HeroFx.Say(c.data, "ST. LOUIS SMASH!", col, 0.8f, 1f);
                        // Strong lift of 12, and an impact frame at 150 or more.
                        Strike(c, t, c.amount, dir * 12f, 12f, col, MC_Element.Air, c.amount >= 150f);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>The One For All passive, keeping its reach and meter.</summary>
        static MC_HeroPassive OfaPassive(MC_AbilityCtx c)
        {
            // Reach and meter are read before Ensure and written back after it, so they carry
            // over. A missing passive, or one of another kind, starts with reach 0 and meter 5.
            var extra = MC_HeroPassive.Of(c.data);
            float reach = extra != null && extra.kind == MC_HeroPassive.Kind.OneForAll ? extra.reach : 0f;
            float meter = extra != null && extra.kind == MC_HeroPassive.Kind.OneForAll ? extra.value : 5f;
            extra = MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.OneForAll, Col(c, OfaGreen));
            if (extra != null)
            {
                extra.reach = reach;
                extra.value = meter;
            }

            // Null when Ensure returns null.
            return extra;
        }

        /// <summary>Spread another notch, and for a while.</summary>
        static IEnumerator FullCowl(MC_AbilityCtx c)
        {
            // p is the One For All passive, whose value holds the meter.
            var p = OfaPassive(c);
            if (p == null) yield break;
            // The cap is the entry's Max %, clamped to 5..100.
            float cap = Mathf.Clamp(c.amount, 5f, 100f);
            float next = cap;
            // Takes the first of OfaSteps more than half a point above the meter, limited by the
            // cap. So 5 goes to 20, 20 to 45 and 45 to 100. With a cap of 30 the meter goes from
            // 20 to 30 and then stays at 30. At 100 no step is higher, so next is the cap.
            foreach (var step in OfaSteps)
                if (step > p.value + 0.5f)
                {
                    next = Mathf.Min(step, cap);
                    break;
                }

            // DekuArmCost and the text read this new meter.
            p.value = next;
            float secs = Mathf.Max(1f, c.duration);
            // At 45%, part is 0.45 and the buff gets 1.27, 0.36 and 0.09.
            float part = p.value / 100f;
            // At 100% the move adds the banner, a red crackle and the vein look.
            bool hundred = p.value >= 100f;
            var col = hundred ? new Color(0.5f, 1f, 0.55f) : Col(c, OfaGreen);
            MC_TimedBuff.For(c.data)?.Set("mc_fullcowl", 1f + part * 0.6f, part * 0.8f, part * 0.2f, secs);
            MC_FxPlus.Flames(c.data.mainRig.transform, col, secs, 30f + part * 60f, 2f, 0.35f, 0.35f);
            // The crackle interval shrinks from 0.2 s at 0% toward 0.05 s at 100%.
            R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, col, secs, Mathf.Lerp(0.2f, 0.05f, part), 0.9f));
            MC_WorldText.Show(Head(c.data) + Vector3.up, "FULL COWL " + Mathf.RoundToInt(p.value) + "%", col, 1f, 1.5f);
            if (hundred)
            {
                MC_Banner.Show("ONE FOR ALL 100%", col);
                MC_HeroFx.ImpactFrame(c.Pos, col, 1f);
                R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, new Color(1f, 0.2f, 0.15f), secs, 0.1f, 0.8f));
                // Red veins where the colour gives out.
                if (c.unit != null)
                    MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("One For All 100%", col), secs);
            }

            // The ring widens with the meter, from 4 m at 0% to 10 m at 100%.
            MC_Waves.Ring(c.Pos, 4f + part * 6f, 0.4f, 0.05f + part * 0.07f);
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data)) yield return Wait(0.5f);
            // The meter drops back to 5 only if no later use changed it, so a newer Full Cowl
            // keeps its own level.
            if (p != null && p.value == next) p.value = 5f;
        }

        /// <summary>After Smash: a smash past 45% costs its arm for a while.</summary>
        static void DekuArmCost(MC_AbilityCtx c)
        {
            // Applies only to a One For All passive at 45% or more.
            var p = MC_HeroPassive.Of(c.data);
            if (p == null || p.kind != MC_HeroPassive.Kind.OneForAll || p.value < 45f) return;
            // Also needs Full Cowl's option t1, which is on by default.
            if (!MC_AbilityOptions.B(c, "One For All - Full Cowl", "t1")) return;
            // Costs 10% of max health at 100%, and 5% from 45% up to 100%.
            float cost = p.value >= 100f ? 0.1f : 0.05f;
            // Health is written directly and floored at 1, so this cost alone never kills.
            c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * cost);
            MC_FloatText.Show(c.data.mainRig.transform,
                p.value >= 100f ? "ARMS SHATTERED" : "ARM BROKEN", new Color(0.9f, 0.3f, 0.3f));
            MC_FxPlus.Streaks(c.Pos, new Color(0.6f, 0.05f, 0.08f), 14, 4f, 0.4f, 0.07f, 1f);
            // For six seconds the broken arm puts -0.2 in the buff's second figure.
            MC_TimedBuff.For(c.data)?.Set("mc_arms", 1f, -0.2f, 0f, 6f);
        }

        static IEnumerator AirForce(MC_AbilityCtx c)
        {
            var air = new Color(0.85f, 1f, 0.9f, 0.85f);
            // At least one shot; the default is 3.
            int shots = Mathf.Max(1, c.count);
            MC_HeroFx.Say(c.data, "AIR FORCE!", Col(c, OfaGreen), 0.8f, 1f);
            // Stops if the caster dies between shots.
            for (int i = 0; i < shots && MC_PFx.Alive(c.data); i++)
            {
                // A new target is picked for every shot. With none, the whole volley ends.
                var t = Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                var from = Hands(c, 0.6f) + Vector3.up * 0.2f;
                MC_FxPlus.Glow(from, Col(c, OfaGreen), 0.8f, 0.15f);
                MC_Waves.Ring(from, 1.2f, 0.25f, 0.06f);
                var ball = MC_Vfx.Orb(air, 0.2f, true);
                var aim = t;
                // Speed 40, falling back to a point the radius straight ahead. The lambda hurts
                // this shot's own target when the ball lands, if it is still alive.
                R.StartCoroutine(MC_AnimeKit.Fly(c, ball, from, aim, c.Pos + c.Forward * c.radius, 40f, at =>
                {
                    MC_Waves.Ring(at, 2f, 0.3f, 0.08f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, 2f, air, 0.3f);
                    if (MC_PFx.Alive(aim))
                        Hurt(c, aim, c.amount, Flat(aim.mainRig.position - c.Pos) * 16f, 3f);
                }));
                // 0.18 s between shots.
                yield return Wait(0.18f);
            }
        }

        /// <summary>The charge: damage grows with the kinetic energy it has stored by moving.</summary>
        static void FaJin(MC_AbilityCtx c)
        {
            // Range is the radius plus 6 m, at least 4 m.
            var t = Target(c, Mathf.Max(4f, c.radius + 6f));
            if (t == null) return;
            // The distance moved is read from whatever passive the caster has and reset to zero,
            // so the stored energy is spent once.
            var p = MC_HeroPassive.Of(c.data);
            float moved = p != null ? p.Moved : 0f;
            if (p != null) p.Moved = 0f;
            // 2x around 30 m, 3x past 60.
            float mult = 1f + Mathf.Min(moved, 60f) / 30f;
            // A colour 40% of the way from the series green to pale yellow.
            var impact = Color.Lerp(Col(c, OfaGreen), new Color(1f, 0.95f, 0.4f), 0.4f);
            Blink(c, Beside(c, t, 1f), impact);
            // Three rings at the caster's feet, reaching 1.5 m, 2.5 m and 3.5 m, after the blink.
            for (int i = 0; i < 3; i++)
                MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.2f, 1.5f + i, impact, 0.3f + i * 0.1f);
            MC_WorldText.Show(Head(c.data) + Vector3.up, "FA JIN x" + mult.ToString("0.0"), impact, 0.9f, 1.2f);
            // With the default 120, no movement deals 120 and 60 m or more deals 360. The push
            // factor grows from 20 to 32.
            Strike(c, t, c.amount * mult, Flat(t.mainRig.position - c.Pos) * (14f + mult * 6f), 4f,
                impact, MC_Element.Earth, mult >= 2f);
        }

        /// <summary>Rapid gear shifts: a flurry that gets faster as it goes, ending in a harder hit.</summary>
        static IEnumerator Gearshift(MC_AbilityCtx c)
        {
            // Range is at least 5 m.
            var t = Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            var col = Col(c, OfaGreen);
            MC_HeroFx.Say(c.data, "GEARSHIFT!", col, 0.8f, 1f);
            // At least 2 hits; the default is 6.
            int hits = Mathf.Max(2, c.count);
            for (int i = 0; i < hits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                // The gaps between darts shrink as it goes; the last hit lands hardest.
                var off = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward * 1.1f;
                Blink(c, t.mainRig.position + off, col);
                // fifth is true on the last hit, whatever the count.
                bool fifth = i == hits - 1;
                // The last hit deals double, pushes harder, lifts 6 and shows the impact frame.
                Strike(c, t, c.amount * (fifth ? 2f : 1f), -off.normalized * (fifth ? 18f : 4f),
                    fifth ? 6f : 1f, col, MC_Element.Air, fifth);
                // With 6 hits the waits are 0.14, 0.125, 0.11, 0.095, 0.08 and 0.065 s; they never
                // quite reach 0.05.
                yield return Wait(Mathf.Lerp(0.14f, 0.05f, i / (float)hits));
            }
        }

        static IEnumerator FloatSmash(MC_AbilityCtx c)
        {
            // Fixed 30 m range.
            var t = Target(c, 30f);
            if (t == null) yield break;
            var col = Col(c, OfaGreen);
            // Launches the caster upward, then gives the rise 0.6 s.
            MC_UnitOps.Impulse(c.data, Vector3.up * 14f);
            MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.9f, 0.9f, 0.95f, 0.4f), 0.8f, 20f, 0.8f, -0.5f);
            yield return Wait(0.6f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // Blinks 5 m above the target, wherever it now stands.
            var at = t.mainRig.position + Vector3.up * 5f;
            Blink(c, at, col);
            MC_HeroFx.Say(c.data, "SMAAASH!", col, 1f, 1f);
            // The caster is then thrown downward, and the strike waits 0.18 s for the fall.
            MC_UnitOps.Impulse(c.data, Vector3.down * 30f);
            yield return Wait(0.18f);
            // The spot is read after the fall. It is used for the splash and the marks even if the
            // strike throws the target.
            var spot = t.mainRig.position;
            Strike(c, t, c.amount, Vector3.down * 20f, 0f, col, MC_Element.Earth, true);
            // Other foes in the radius take half the amount.
            foreach (var d in Foes(c, spot, c.radius))
                if (d != t) Hurt(c, d, c.amount * 0.5f, Flat(d.mainRig.position - spot) * 14f, 6f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(spot), 0.5f, c.radius * 1.5f, col, 0.5f);
            MC_HeroFx.Crater(spot, c.radius * 0.6f, new Color(0.3f, 1f, 0.4f, 0.5f));
            // The arm cost comes last, after all the damage.
            DekuArmCost(c);
        }

        #endregion

        #region Gojo

        /// <summary>
        /// Same contract as RunSaiyan, for its own names.
        /// </summary>
        static bool RunGojo(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Six Eyes and Infinity":
                    // The eye glow and the INFINITY text need both the passive and a placed unit.
                    if (MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.SixEyes, new Color(0.55f, 0.85f, 1f)) != null)
                        if (c.unit != null)
                        {
                            MC_Vfx.GlowEyes(c.unit, new Color(0.35f, 0.85f, 1f), 99999f);
                            MC_FloatText.Show(c.data.mainRig.transform, "INFINITY", new Color(0.7f, 0.85f, 1f));
                        }
                    return true;
                case "Lapse Blue Rush": R.StartCoroutine(BlueRush(c)); return true;
                case "Reversal Red - Point Blank": R.StartCoroutine(PointBlankRed(c)); return true;
                case "Hollow Purple 200%": R.StartCoroutine(Purple200(c)); return true;
                case "Infinite Void - 0.2 Seconds": FlashVoid(c); return true;
                case "Maximum Output Blue": R.StartCoroutine(MaxBlue(c)); return true;
                case "Blindfold Off": R.StartCoroutine(Blindfold(c)); return true;
                case "Blue Teleport Strike":
                {
                    var t = Target(c, Mathf.Max(5f, c.radius));
                    if (t != null)
                    {
                        var col = Col(c, GojoBlue);
                        MC_FxPlus.Glow(c.Pos, col, 2.5f, 0.3f);
                        Blink(c, Beside(c, t, 1.1f), col);
                        MC_Waves.Ring(t.mainRig.position, 3f, 0.4f, 0.08f);
                        // Impact frame only at 150 or more.
                        Strike(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 18f, 4f, col,
                            MC_Element.Earth, c.amount >= 150f);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a Blue orb with a dark halo and a spinning ring, both parented to the orb.
        /// Destroying the returned orb removes all three, since Unity destroys children with their
        /// parent.
        /// </summary>
        static GameObject BlueBall(Vector3 at, Color col, float size)
        {
            var orb = MC_Vfx.Orb(col, size, false);
            orb.transform.position = at;
            // Lives 99 s, so its owner ends it by destroying the orb.
            var halo = MC_FxPlus.GlowPiece(at, new Color(0.02f, 0.03f, 0.1f, 0.9f), size * 1.1f, 99f, false);
            halo.follow = orb.transform;
            halo.pulse = 0.2f;
            var ring = MC_FxPlus.Piece("MC_BlueRing", MC_FxPlus.Quad, MC_FxPlus.RingTex, col, at,
                Quaternion.identity, 99f);
            ring.follow = orb.transform;
            ring.billboard = true;
            // The same start and end size keeps the ring at three times the orb size. The
            // near-zero fade fractions make it appear and vanish at once.
            ring.from = ring.to = Vector3.one * size * 3f;
            ring.spin = 240f;
            ring.inFrac = ring.outFrac = 0.001f;
            // Parented with the world position kept, so the pieces stay where they are and go when
            // the orb goes.
            halo.transform.SetParent(orb.transform, true);
            ring.transform.SetParent(orb.transform, true);
            return orb;
        }

        /// <summary>
        /// A point of Blue over the target drags the enemies into a knot, then
        /// the caster blinks from knot to knot striking each one point-blank.
        /// </summary>
        static IEnumerator BlueRush(MC_AbilityCtx c)
        {
            // 40 m range.
            var t = Target(c, 40f);
            if (t == null) yield break;
            var col = Col(c, GojoBlue);
            // The point is fixed 1.2 m above the target at cast time and does not follow it.
            var centre = t.mainRig.position + Vector3.up * 1.2f;
            var orb = BlueBall(centre, col, 0.6f);
            MC_HeroFx.Say(c.data, "Cursed Technique Lapse: Blue.", col, 0.7f, 1.4f);
            // Gathers the nearest enemies into a knot at the point.
            float end = Time.time + 0.9f;
            // Pulls for 0.9 s, stopping early only if the caster dies.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                foreach (var d in Foes(c, centre, c.radius))
                {
                    var pull = centre - d.mainRig.position;
                    // Strength grows with distance up to 4 m and stays flat beyond it, at most 4 *
                    // 3 * 10 = 120 times deltaTime per frame.
                    MC_UnitOps.Impulse(d,
                        pull.normalized * Mathf.Min(pull.magnitude, 4f) * 3f * Time.deltaTime * 10f);
                }

                // Trembling threads from out there into the point.
                var at = centre + UnityEngine.Random.onUnitSphere * c.radius;
                // A three-point thread from a random spot on the radius sphere, wobbling through
                // its middle, into the centre.
                MC_FxPlus.Beam(new[] { at, Vector3.Lerp(at, centre, 0.5f) + UnityEngine.Random.insideUnitSphere, centre },
                    col, 0.06f, 0.25f, 0.9f);
                yield return null;
            }

            if (orb != null) Object.Destroy(orb);
            MC_FxPlus.Glow(centre, Color.white, 3f, 0.2f);
            // Point-blank hits: blink in, fire, next.
            var knot = Foes(c, centre, Mathf.Max(3f, c.radius * 0.6f));
            // At least one strike; the default is 4.
            int strikes = Mathf.Max(1, c.count);
            // The knot list is taken once, after the pull, and strikes cycle through it. Four
            // strikes on three foes hit the first, second, third and first again.
            for (int i = 0; i < strikes && knot.Count > 0; i++)
            {
                var d = knot[i % knot.Count];
                // A foe that has died still uses up its strike.
                if (!MC_PFx.Alive(d)) continue;
                // Odd strikes come from behind the foe, even ones from the caster's side.
                Blink(c, Beside(c, d, 1f, i % 2 == 1), col);
                // The push is random. Only the last strike gets an impact frame.
                Strike(c, d, c.amount, UnityEngine.Random.onUnitSphere * 10f + Vector3.up * 2f, 3f, col,
                    MC_Element.Earth, i == strikes - 1);
                yield return Wait(0.12f);
            }
        }

        /// <summary>Blinks up to the target and sets off Red point-blank: a blast outward from its hands.</summary>
        static IEnumerator PointBlankRed(MC_AbilityCtx c)
        {
            // 35 m range.
            var t = Target(c, 35f);
            if (t == null) yield break;
            var col = Col(c, GojoRed);
            // Blinks up close, so close it's visible on its face.
            Blink(c, Beside(c, t, 1.4f), new Color(0.6f, 0.75f, 1f));
            // After the blink, the hands point is taken from the new position.
            MC_FxPlus.Glow(Hands(c, 0.7f), col, 1.5f, 0.25f);
            MC_HeroFx.Say(c.data, "Reversal: Red.", col, 0.8f, 1.2f);
            // A 0.2 s beat before the blast; a dead caster cancels it.
            yield return Wait(0.2f);
            if (!MC_PFx.Alive(c.data)) yield break;
            // The blast centre is 0.9 m in front of the caster. At a blink distance of 1.4 m that
            // is about 0.5 m short of the target.
            var at = Hands(c, 0.9f);
            MC_FxPlus.Glow(at, Color.white, c.radius * 1.2f, 0.25f);
            MC_FxPlus.Glow(at, col, c.radius * 2f, 0.6f, false);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, c.radius * 1.4f, col, 0.5f);
            MC_FxRework.Ring(at, c.Forward, col, 0.3f, c.radius, 0.4f);
            MC_Waves.Ring(at, c.radius, 0.5f, 0.12f);
            MC_FxPlus.Streaks(at, col, 50, 22f, 0.4f, 0.12f, 0f);
            // Every foe in the radius (default 6 m) takes the full amount, pushed away from the
            // blast centre with force 34.
            foreach (var d in Foes(c, at, c.radius))
                Hurt(c, d, c.amount, (d.mainRig.position - at).normalized * 34f, 8f);
            MC_HeroFx.ImpactFrame(at, col, 1f);
            MC_HeroFx.Crater(at + c.Forward, 2f, new Color(1f, 0.2f, 0.2f, 0.5f));
        }

        /// <summary>
        /// The Hollow Purple incantation: Blue and Red circle each other in the hands,
        /// drawn together over time, and join.
        /// </summary>
        internal static IEnumerator GojoPurpleLeadIn(MC_AbilityCtx c, float seconds, bool full)
        {
            // The full incantation, or the short one.
            string[] words = full
                ? new[] { "Nine Ropes.", "Polarized Light.", "Crow and Declaration.", "Between Front and Back.", "Hollow Technique: Purple." }
                : new[] { "Cursed Technique Lapse: Blue.", "Reversal: Red.", "Hollow Technique: Purple." };
            // The incantation lasts at least 0.6 s, and the caster is held 0.2 s longer so the
            // join finishes while rooted.
            float secs = Mathf.Max(0.6f, seconds);
            Hold(c, secs + 0.2f);
            var blue = Col(c, GojoBlue);
            // Words are spaced evenly over the whole time. The full five words over 2.2 s come
            // 0.44 s apart.
            R.StartCoroutine(MC_HeroFx.Chant(c.data, words, secs / words.Length, new Color(0.85f, 0.8f, 1f), 0.75f));

            // Blue and Red circle each other in the hands, closing in as the incantation runs.
            GameObject b = BlueBall(c.Pos, blue, 0.3f), r = MC_Vfx.Orb(GojoRed, 0.3f, false);
            // The horizontal at right angles to forward, the axis the two orbs spread along.
            var side = Vector3.Cross(Vector3.up, c.Forward);
            float start = Time.time;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                // u is the fraction of the incantation done.
                float u = (Time.time - start) / secs;
                // Squaring u makes the spin speed up: four full turns in all, only one of them by
                // the halfway point.
                float turn = u * u * 1440f;
                var at = Hands(c, 0.9f) + Vector3.up * 0.3f;
                // The gap shrinks from 0.9 m to 0.05 m, also on u², so most of the closing comes
                // near the end.
                float spread = Mathf.Lerp(0.9f, 0.05f, u * u);
                // The offset turns round the forward axis, so the pair circle in the plane facing
                // the caster's front.
                var off = Quaternion.AngleAxis(turn, c.Forward) * side * spread;
                if (b != null) b.transform.position = at - off;
                if (r != null) r.transform.position = at + off;
                // Arcs between them.
                if (UnityEngine.Random.value < 0.3f)
                    MC_Vfx.Lightning(at - off, at + off, Color.Lerp(blue, GojoRed, UnityEngine.Random.value), 0.04f, 0.1f, 5, 0.3f);
                yield return null;
            }

            // Both orbs are removed and the join flash plays even if the caster died mid-chant.
            if (b != null) Object.Destroy(b);
            if (r != null) Object.Destroy(r);
            var joined = Hands(c, 0.9f) + Vector3.up * 0.3f;
            MC_FxPlus.Glow(joined, Color.white, 4f, 0.3f);
            MC_FxPlus.Glow(joined, GojoPurple, 6f, 0.5f, false);
            MC_Waves.Ring(joined, 6f, 0.5f, 0.1f);
            MC_CamShake.FovPunch(12f, 0.6f);
        }

        static IEnumerator Purple200(MC_AbilityCtx c)
        {
            // Runs the full lead-in as a nested coroutine and resumes when it ends.
            yield return GojoPurpleLeadIn(c, c.duration, true);
            if (!MC_PFx.Alive(c.data)) yield break;
            // 80 m range. Without a target the mass flies straight ahead.
            var t = Target(c, 80f);
            var dir = t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
            var col = Col(c, GojoPurple);
            var start = Hands(c, 1.2f) + Vector3.up * 0.4f;
            // The line is at least 10 m long (default 45), with a fixed 3.5 m hit radius along it.
            float length = Mathf.Max(10f, c.radius), width = 3.5f;
            // The mass flies down the line; everything it passes is hit once.
            var orb = MC_Vfx.Orb(col, 2.2f, false);
            // Two glow layers ride with the orb, each given 3 s of life.
            var halo = MC_FxPlus.GlowPiece(start, new Color(0.9f, 0.85f, 1f, 0.8f), 7f, 3f, false);
            var dark = MC_FxPlus.GlowPiece(start, new Color(0.15f, 0.02f, 0.3f, 0.9f), 4.5f, 3f, false);
            halo.pulse = 0.3f;
            halo.pulseSpeed = 14f;
            MC_HeroFx.ImpactFrame(start, col, 1.3f);
            // Each foe is hit at most once over the whole line.
            var hit = new HashSet<DataHandler>();
            float travel = 0f;
            var last = start;
            // The mass moves 32 m a second, so 45 m takes about 1.4 s. The caster's death does not
            // stop it.
            while (travel < length)
            {
                travel += Time.deltaTime * 32f;
                var at = start + dir * travel;
                if (orb != null) orb.transform.position = at;
                halo.transform.position = at;
                dark.transform.position = at;
                // Ground effects and shake come once every 2 m of travel.
                if ((at - last).magnitude > 2f)
                {
                    last = at;
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, width * 1.4f, col, 0.5f);
                    MC_Feel.RaiseDebris(MC_PFx.Ground(at), 1.2f, 1.2f, 10);
                    MC_CamShake.Shake(0.15f, 0.2f);
                }

                // Hits foes within the width of the mass's current point.
                foreach (var d in Foes(c, at, width))
                {
                    if (hit.Add(d))
                    {
                        Hurt(c, d, c.amount, dir * 30f + Vector3.up * 6f, 8f);
                        MC_FxPlus.Streaks(d.mainRig.position, col, 25, 12f, 0.4f, 0.1f, 0f);
                    }
                }

                yield return null;
            }

            if (orb != null) Object.Destroy(orb);
            // Each glow's life is set to its current age plus 0.3, so it fades out now instead of
            // at the set 3 s.
            halo.life = halo.age + 0.3f;
            dark.life = dark.age + 0.3f;
            // The end point comes from the full length, not from the last frame's position.
            var end = start + dir * length;
            MC_FxPlus.Glow(end, Color.white, 10f, 0.4f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(end), 1f, 12f, col, 0.8f);
            // The trench it leaves behind.
            MC_HeroFx.Trench(start, end, 2.6f, new Color(0.7f, 0.3f, 1f, 0.8f));
        }

        /// <summary>
        /// The domain acts in one frame, stunning and overloading every foe in the radius for the
        /// frozen time.
        /// </summary>
        static void FlashVoid(MC_AbilityCtx c)
        {
            var col = Col(c, new Color(0.6f, 0.75f, 1f));
            var feet = c.Feet;
            MC_HeroFx.Say(c.data, "DOMAIN EXPANSION", Color.white, 1f, 1.2f);
            MC_CombatHud.Flash(new Color(0.02f, 0.02f, 0.08f), 0.85f, 0.6f);
            MC_FxPlus.Glow(c.Pos + Vector3.up, new Color(0.9f, 0.95f, 1f), c.radius * 2.5f, 0.35f);
            MC_FxPlus.Shockwave(feet, 0.5f, c.radius, Color.white, 0.5f);
            MC_Waves.Ring(c.Pos, c.radius, 0.5f, 0.1f);
            // The vision it washes over.
            MC_FxPlus.Glow(c.Pos + Vector3.up * 2f, new Color(0.6f, 0.7f, 1f, 0.7f), 3f, 0.6f);
            MC_WorldText.Show(c.Pos + Vector3.up * 3f, "0.2 SECONDS", col, 1.3f, 1.5f);
            // Frozen for at least 0.5 s.
            float secs = Mathf.Max(0.5f, c.duration);
            foreach (var d in Foes(c, c.Pos, c.radius))
            {
                // The stun and the overload look run for the same seconds.
                Stun(d, secs);
                Overload(d, secs);
            }
        }

        /// <summary>The look of a unit flooded with information: a glow on its head, white eyes, threads.</summary>
        internal static void Overload(DataHandler d, float secs)
        {
            // Dead or missing units get nothing.
            if (!MC_PFx.Alive(d)) return;
            // Falls back to the rig when there is no head bone.
            var head = d.head != null ? d.head : d.mainRig.transform;
            var p = MC_FxPlus.GlowPiece(head.position, new Color(0.8f, 0.88f, 1f, 0.35f), 0.9f, secs, false);
            p.follow = head;
            p.pulse = 0.25f;
            p.pulseSpeed = 6f;
            // White eyes only when the unit is there.
            if (d.unit != null) MC_Vfx.GlowEyes(d.unit, Color.white, secs);
            // Faint threads from the head into the air.
            R.StartCoroutine(Threads(d, head, secs));
        }

        static IEnumerator Threads(DataHandler d, Transform head, float secs)
        {
            // Two faint threads every 0.08 s, until the time runs out, the unit dies or the head
            // transform is gone.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(d) && head != null)
            {
                var at = head.position;
                for (int i = 0; i < 2; i++)
                {
                    // Each thread starts on a 0.9 m sphere raised 1.2 m above the head and runs
                    // 90% of the way in, so it stops short of the head.
                    var f = at + (UnityEngine.Random.onUnitSphere * 0.9f + Vector3.up * 1.2f);
                    MC_FxPlus.Beam(new[] { f, Vector3.Lerp(f, at, 0.9f) }, new Color(0.85f, 0.92f, 1f, 0.45f), 0.015f, 0.18f, 0.6f);
                }

                yield return new WaitForSeconds(0.08f);
            }
        }

        /// <summary>
        /// Maximum Output: all of Blue at once. A swelling sphere drags in everything near it,
        /// crushes it and tears up the ground, and leaves a crater.
        /// </summary>
        static IEnumerator MaxBlue(MC_AbilityCtx c)
        {
            var t = Target(c, 40f);
            // The centre is 2.5 m above the target, or above a point 8 m ahead.
            var centre = (t != null ? t.mainRig.position : c.Pos + c.Forward * 8f) + Vector3.up * 2.5f;
            var col = Col(c, GojoBlue);
            MC_HeroFx.Say(c.data, "MAXIMUM OUTPUT.", col, 1f, 1.5f);
            var orb = BlueBall(centre, col, 1.2f);
            // Lasts at least 0.5 s.
            float secs = Mathf.Max(0.5f, c.duration);
            float end = Time.time + secs;
            // Both timers start at 0, so the first damage tick and the first rocks come on the
            // first frame.
            float nextTick = 0f, nextRocks = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // u runs 0..1 over the duration; the sphere swells from 1 to 2.4 times its size.
                float u = 1f - (end - Time.time) / secs;
                if (orb != null) orb.transform.localScale = Vector3.one * Mathf.Lerp(1f, 2.4f, u);
                // Drags everything nearby toward the centre.
                foreach (var d in Foes(c, centre, c.radius))
                {
                    var pull = centre - d.mainRig.position;
                    // The farther a foe is, the harder it is pulled: 12 plus 2 per metre, times 3
                    // and deltaTime, with a little lift. At 10 m that is 96 times deltaTime per
                    // frame.
                    MC_UnitOps.Impulse(d, pull.normalized * (12f + pull.magnitude * 2f) * Time.deltaTime * 3f +
                                          Vector3.up * Time.deltaTime * 6f);
                }

                // Damage comes every 0.25 s at a quarter of the amount, which makes the amount a
                // per-second figure: 70 per second at the default.
                if (Time.time >= nextTick)
                {
                    nextTick = Time.time + 0.25f;
                    // Only foes in the inner core take damage, within 35% of the radius and at
                    // least 2.5 m. The rest are only pulled.
                    foreach (var d in Foes(c, centre, Mathf.Max(2.5f, c.radius * 0.35f)))
                        Hurt(c, d, c.amount * 0.25f, Vector3.zero);
                    MC_CamShake.Shake(0.12f, 0.25f);
                }

                // Rocks lifted off the ground into the sphere.
                if (Time.time >= nextRocks)
                {
                    // A rock burst every 0.15 s at a random spot 1 m to the radius from the
                    // centre, with a thread up into the sphere.
                    nextRocks = Time.time + 0.15f;
                    var start = MC_PFx.Ground(centre) + Flat(UnityEngine.Random.onUnitSphere) *
                        UnityEngine.Random.Range(1f, c.radius);
                    MC_Feel.RaiseDebris(start, 0.8f, 1f, 6);
                    MC_FxPlus.Beam(new[] { start, Vector3.Lerp(start, centre, 0.5f) + UnityEngine.Random.insideUnitSphere * 1.5f, centre },
                        col, 0.08f, 0.3f, 0.9f);
                }

                yield return null;
            }

            // The crater is half the radius.
            if (orb != null) Object.Destroy(orb);
            MC_FxPlus.Glow(centre, Color.white, 6f, 0.3f);
            MC_Waves.Ring(centre, c.radius, 0.6f, 0.12f);
            MC_HeroFx.Crater(MC_PFx.Ground(centre), c.radius * 0.5f, new Color(0.3f, 0.6f, 1f, 0.6f));
        }

        /// <summary>Blindfold off: the Six Eyes blaze and its cooldowns run faster.</summary>
        static IEnumerator Blindfold(MC_AbilityCtx c)
        {
            // Lasts at least 1 s.
            float secs = Mathf.Max(1f, c.duration);
            var col = new Color(0.35f, 0.85f, 1f);
            // Hides the worn blindfold for the duration.
            var off = new List<Renderer>();
            // Only renderers that were showing are hidden and recorded, so the end turns back on
            // exactly those.
            foreach (var r in Worn(c, "glass", "blindfold", "bandage", "mask"))
                if (r.enabled)
                {
                    r.enabled = false;
                    off.Add(r);
                }

            // raised records whether this use lifted the stage from below 1.
            bool raised = c.host != null && c.host.stage < 1;
            if (c.host != null) c.host.stage = Mathf.Max(c.host.stage, 1);
            MC_Vfx.GlowEyes(c.unit, col, secs);
            var p = MC_FxPlus.GlowPiece(Head(c.data), col, 1.4f, secs, true);
            p.follow = c.data.head;
            p.pulse = 0.3f;
            MC_HeroFx.Say(c.data, "I'll take this seriously.", col, 0.8f, 1.8f);
            MC_Waves.Ring(c.Pos, 6f, 0.5f, 0.06f);
            // The buff gets 1.1 and 0.2 for the duration.
            MC_TimedBuff.For(c.data)?.Set("mc_sixeyes", 1.1f, 0.2f, 0f, secs);
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Every 0.5 s the cooldowns are cut by amount/100 * 0.5. The default 40 gives 0.2
                // per tick, 0.4 per second. A null host skips this.
                c.host?.ReduceCooldowns(Mathf.Max(0f, c.amount) / 100f * 0.5f);
                yield return Wait(0.5f);
            }

            // Drops back only if this raised it and stage is still 1, so a higher stage is kept.
            if (raised && c.host != null && c.host.stage == 1) c.host.stage = 0;
            // Renderers destroyed meanwhile are skipped.
            foreach (var r in off)
                if (r != null) r.enabled = true;
        }

        #endregion

        #region Sukuna

        /// <summary>
        /// Finds the renderers on the placed unit that draw a blueprint prop whose name contains
        /// any of the words. Returns an empty list when no unit is placed.
        /// </summary>
        internal static List<Renderer> Worn(MC_AbilityCtx c, params string[] words)
        {
            var found = new List<Renderer>();
            if (c.unit == null) return found;
            // The model meshes from the blueprint's own props.
            var meshes = new HashSet<Mesh>();
            // Props come from the blueprint's m_props list. A missing blueprint or list finds
            // nothing.
            if (c.bp != null && c.bp.m_props != null)
                foreach (var prop in c.bp.m_props)
                {
                    if (prop == null) continue;
                    // The name is lowercased, so the words must be given in lower case to match.
                    var name = prop.name.ToLowerInvariant();
                    bool match = false;
                    // Any one word is enough for a match.
                    foreach (var w in words) match |= name.Contains(w);
                    if (!match) continue;
                    // Inactive children of the prop are included.
                    foreach (var r in prop.GetComponentsInChildren<Renderer>(true))
                    {
                        // A skinned renderer gives its shared mesh, any other renderer the mesh of
                        // its MeshFilter. Renderers with neither are ignored.
                        Mesh mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                        if (mesh != null) meshes.Add(mesh);
                    }
                }

            // Renderers on the placed unit that use one of them.
            foreach (var r in c.unit.GetComponentsInChildren<Renderer>())
            {
                // Only active renderers on the unit are searched. Matching is by shared mesh, so
                // any renderer there drawing the same mesh is returned too.
                Mesh mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh != null && meshes.Contains(mesh)) found.Add(r);
            }

            return found;
        }

        /// <summary>
        /// Same contract as RunSaiyan, for its own names.
        /// </summary>
        static bool RunSukuna(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "King of Curses":
                {
                    // When Ensure returns null nothing more happens.
                    var p = MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Fingers, CurseRed);
                    if (p != null)
                    {
                        // Starts from the picked count of fingers.
                        p.value = Mathf.Clamp(c.count, 1, 20);
                        // One stage per 5 fingers: 10 gives stage 2 and 20 gives stage 4, while 4
                        // or fewer give none.
                        int stage = Mathf.FloorToInt(p.value / 5f);
                        // Only the stage reached is played, so starting at 15 runs stage 3 alone,
                        // without the stage 2 flames.
                        if (stage > 0) SukunaStage(p, stage);
                        // Red eyes from the start.
                        MC_Vfx.GlowEyes(c.unit, CurseRed, 99999f);
                    }

                    return true;
                }
                case "Dismantle Storm": R.StartCoroutine(DismantleStorm(c)); return true;
                case "Kamutoke": R.StartCoroutine(Kamutoke(c)); return true;
                case "Summon Mahoraga": SummonMahoraga(c); return true;
                case "Divergent Black Flash": R.StartCoroutine(DivergentFlash(c)); return true;
            }

            return false;
        }

        internal static void InkSlash(Vector3 at, float length, float angle, Color colour, float life = 0.35f)
        {
            // A billboard brush quad that grows from 30% to full length and fades over most of its
            // life.
            var p = MC_FxPlus.Piece("MC_InkSlash", MC_FxPlus.Quad, MC_HeroFx.Brush, colour, at, Quaternion.identity, life);
            p.billboard = true;
            p.angle = angle;
            p.from = new Vector3(length * 0.3f, length * 0.12f, 1f);
            p.to = new Vector3(length, length * 0.22f, 1f);
            p.inFrac = 0.05f;
            p.outFrac = 0.7f;
            p.easePow = 6f;
            // Blood edge trailing the ink
            var edge = MC_FxPlus.Piece("MC_InkSlashEdge", MC_FxPlus.Quad, MC_HeroFx.Brush,
                new Color(1f, 0.25f, 0.25f, 0.8f), at, Quaternion.identity, life * 0.6f);
            // The edge is thinner, ends a little longer and lives 60% as long, so it fades before
            // the ink.
            edge.billboard = true;
            edge.angle = angle;
            edge.from = new Vector3(length * 0.3f, length * 0.04f, 1f);
            edge.to = new Vector3(length * 1.05f, length * 0.06f, 1f);
            edge.inFrac = 0.05f;
            edge.outFrac = 0.6f;
        }

        /// <summary>Dismantle: a cone of close-range slashes that cut everything ahead. The ground reads the cuts.</summary>
        static IEnumerator DismantleStorm(MC_AbilityCtx c)
        {
            // Range is the radius plus 4 m, at least 6 m.
            var t = Target(c, Mathf.Max(6f, c.radius + 4f));
            // The slashes head for the target, or straight ahead.
            var dir = t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
            var ink = Col(c, new Color(0.08f, 0.02f, 0.03f, 0.95f));
            MC_HeroFx.Say(c.data, "Dismantle.", CurseRed, 0.8f, 1.2f);
            // At least 3 slashes; the default 14 take about 0.63 s at 0.045 s apart.
            int cuts = Mathf.Max(3, c.count);
            for (int i = 0; i < cuts && MC_PFx.Alive(c.data); i++)
            {
                // Each cut leans up to 35° to either side of the main direction, which makes the
                // cone.
                var off = Quaternion.AngleAxis(UnityEngine.Random.Range(-35f, 35f), Vector3.up) * dir;
                // Each cut lies between 2 m and the radius out, from 0.2 m below to 1.6 m above
                // the caster's position.
                var at = c.Pos + off * UnityEngine.Random.Range(2f, c.radius) + Vector3.up * UnityEngine.Random.Range(-0.2f, 1.6f);
                // Odd slashes are turned 180°, so the strokes alternate.
                float ang = UnityEngine.Random.Range(-70f, 70f) + (i % 2 == 0 ? 0f : 180f);
                InkSlash(at, UnityEngine.Random.Range(2.2f, 3.6f), ang, ink);
                MC_SlashVary.Arc(MC_SlashVary.Look.Thin, c.data, at - off * 0.5f, off, Vector3.Cross(off, Vector3.up).normalized, 1.6f, 100f, CurseRed, 0.25f, 0.18f);
                // Foes within 1.8 m of a cut take the full amount. One foe can be caught by
                // several cuts.
                foreach (var d in Foes(c, at, 1.8f))
                {
                    Hurt(c, d, c.amount, off * 6f, 1f);
                    MC_FxPlus.Streaks(d.mainRig.position, new Color(0.7f, 0f, 0.05f), 10, 5f, 0.35f, 0.08f, 1f);
                }

                // Every third slash scores the ground itself.
                if (i % 3 == 0)
                {
                    var gAt = MC_PFx.Ground(at);
                    // The ground scar crosses the slash direction, reaching 0.8..1.6 m to each
                    // side.
                    var gPer = Vector3.Cross(off, Vector3.up) * UnityEngine.Random.Range(0.8f, 1.6f);
                    MC_HeroFx.Cut(gAt - gPer, gAt + gPer, new Color(0.25f, 0.02f, 0.03f, 0.9f),
                        0.2f);
                }

                yield return Wait(0.045f);
            }
        }

        /// <summary>Kamutoke: winds its hand up, a bolt drops on the target, and the bolt arcs into everything near it.</summary>
        static IEnumerator Kamutoke(MC_AbilityCtx c)
        {
            // 45 m range.
            var t = Target(c, 45f);
            if (t == null) yield break;
            var bolt = Col(c, new Color(0.85f, 0.9f, 1f));
            Hold(c, 0.5f);
            // The raised hand is 0.9 m over the head.
            var hand = Head(c.data) + Vector3.up * 0.9f;
            MC_FxPlus.Glow(hand, bolt, 1.6f, 0.5f);
            R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, bolt, 0.5f, 0.05f, 1.2f));
            // A 30 m bolt goes up at once; the strike follows 0.45 s later.
            MC_Vfx.Lightning(hand, hand + Vector3.up * 30f, bolt, 0.15f, 0.4f, 12, 1f);
            MC_CombatHud.Flash(new Color(0.75f, 0.8f, 1f), 0.25f, 0.2f);
            yield return Wait(0.45f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            var at = t.mainRig.position;
            // Four bolts from 26 m up, with up to 1.2 m of jitter. The first is white, and each is
            // thinner than the last: 0.3, 0.25, 0.2, 0.15.
            for (int i = 0; i < 4; i++)
                MC_PFx.Bolt(at + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 26f, UnityEngine.Random.Range(-1.2f, 1.2f)),
                    at, i == 0 ? Color.white : bolt, 0.3f - i * 0.05f, 0.45f);
            Strike(c, t, c.amount, Vector3.down * 4f, 2f, bolt, MC_Element.Lightning, true);
            // The target is stunned for 0.8 s and the others for 0.5 s.
            Stun(t, 0.8f);
            // Every other foe in the radius gets an arc, half the amount and a stun.
            foreach (var d in Foes(c, at, c.radius))
            {
                if (d == t) continue;
                MC_Vfx.Lightning(at, d.mainRig.position, bolt, 0.08f, 0.3f, 8, 0.6f);
                Hurt(c, d, c.amount * 0.5f, Flat(d.mainRig.position - at) * 6f, 2f);
                Stun(d, 0.5f);
            }

            MC_HeroFx.Crater(at, 2f, new Color(0.7f, 0.8f, 1f, 0.7f));
        }

        /// <summary>
        /// Summon Mahoraga: calls its Mahoraga (the chosen unit, the loaded one, or a themed
        /// template) under the Wheel, and the Wheel does the rest.
        /// </summary>
        static void SummonMahoraga(MC_AbilityCtx c)
        {
            // Needs a host, which does the summoning.
            if (c.host == null) return;
            var gold = new Color(1f, 0.85f, 0.4f);
            var at = c.Pos + c.Forward * 3f;
            // The count before summoning, so only entries added after it get a Wheel. The health
            // share for the copies is clamped to 10..100, so the entry's 120 becomes 100.
            int before = c.host.summoned.Count;
            // The chosen Mahoraga unit if one is set ("unit"), else the loaded Mahoraga unless the
            // caster is one itself, else a themed template.
            var bp = MC_UnitPowerStore.UnitById(c.S("unit"));
            bool ownCopy = false;
            // The loaded Mahoraga is skipped when the caster's own blueprint is named Mahoraga.
            if (bp == null && (c.bp == null || c.bp.Name != "Mahoraga"))
            {
                // Both the database instance and the cast can yield null, and then the template is
                // tried next.
                bp = MC_DatabaseMaster._instance?.GetOwnItemByName("Mahoraga", AssetType.Blueprint) as UnitBlueprint;
                // ownCopy records that the loaded blueprint was used; the Wheel is given the
                // opposite flag.
                ownCopy = bp != null;
            }
            if (bp == null) bp = MC_Premades.Template("super boxer", "giant", "ogre", "mammoth");
            // With no chosen unit, loaded copy or template, nothing is summoned.
            if (bp == null) return;
            // The generals come in at the set share of health.
            c.host.SummonCopies(bp, Mathf.Max(1, c.count), at, Mathf.Clamp(c.amount, 10f, 100f), gold, 0f);
            MC_HeroFx.Say(c.data, "With this treasure I summon...", new Color(0.95f, 0.95f, 0.9f), 0.8f, 2f);
            MC_FxForms.Circle(MC_PFx.Ground(at), gold, 5f, 2f);
            MC_FxPlus.Pillar(MC_PFx.Ground(at), Color.white, 2f, 12f, 1f);
            MC_CamShake.Shake(0.3f, 0.5f);
            // Dead summons are skipped. The Wheel's figure is the amount above 100, floored at 0,
            // so the entry's 120 gives 20.
            for (int i = before; i < c.host.summoned.Count; i++)
            {
                var d = c.host.summoned[i];
                if (!MC_PFx.Alive(d)) continue;
                // Each summoned general gets its Wheel.
                MC_MahoragaWheel.Add(d, Mathf.Max(0f, c.amount - 100f), !ownCopy);
            }
        }

        /// <summary>Divergent Black Flash: ~half up front, then a heartbeat later the cursed
        /// energy from the hit lands - a second brighter flash, black lightning bursting off
        /// the target, and the Zone opens.</summary>
        static IEnumerator DivergentFlash(MC_AbilityCtx c)
        {
            // Range is at least 12 m.
            var t = Target(c, Mathf.Max(c.radius, 12f));
            if (t == null) yield break;
            Color red = new Color(0.95f, 0.08f, 0.12f), black = new Color(0.05f, 0.02f, 0.04f);
            // Blinks in for the first hit, like any Black Flash.
            Blink(c, Beside(c, t, 1.1f), black);
            // The direction is taken after the blink.
            var dir = Flat(t.mainRig.position - c.Pos);
            // The first hit is 40% of the amount, with no impact frame.
            Strike(c, t, c.amount * 0.4f, dir * 6f, 1f, red, MC_Element.Dark, false);
            yield return Wait(0.22f);
            // A target killed by the first hit ends the move, so the second hit and the Zone need
            // it alive.
            if (!MC_PFx.Alive(t)) yield break;
            var at = t.mainRig.position;
            // The second impact - the "divergence" - bursts off the target rather than where the
            // Sukuna is, so the blast lands on the hit it is attached to.
            MC_SeriesLook.BlackFlash(at, dir);
            // The second hit deals the full amount, so together the hits deal 1.4 times: 280 for
            // the default 200.
            Strike(c, t, c.amount, dir * 26f, 6f, red, MC_Element.Dark, true);
            // Black and red lightning bursting off the target into the air around it.
            for (int i = 0; i < 6; i++)
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 2.2f,
                    i % 2 == 0 ? black : red, 0.07f, 0.25f, 7, 0.5f);
            MC_WorldText.Show(at + Vector3.up * 1.8f, "BLACK FLASH", red, 1.2f, 1.2f);
            // Enters the Zone with the figure 6, as BlackFlashLater does.
            MC_HeroCore.EnterZone(c.data, 6f);
        }

        #endregion

        #region Body windups
        // Each move's body reacts over its charge - the part of the act that reads.

        /// <summary>The chant, with ink slashes appearing around it.</summary>
        static IEnumerator WorldSlashLeadIn(MC_AbilityCtx c)
        {
            // The lead-in lasts 1.1 s, rooted throughout.
            float secs = 1.1f;
            Hold(c, secs);
            // Three words 0.38 s apart, so the last comes at about 0.76 s.
            R.StartCoroutine(MC_HeroFx.Chant(c.data, new[] { "Dragon Scale.", "Recoil.", "Twin Meteors." }, 0.38f, CurseRed, 0.8f));
            float start = Time.time;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                // Cuts that appear around it, not one mark.
                var at = c.Pos + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f) + UnityEngine.Random.insideUnitSphere * 2.5f;
                // About one frame in four adds a faint slash within 2.5 m of a point 0.5..2.5 m
                // above the caster.
                if (UnityEngine.Random.value < 0.25f)
                    InkSlash(at, UnityEngine.Random.Range(1f, 2f), UnityEngine.Random.value * 360f,
                        new Color(0.1f, 0.02f, 0.03f, 0.6f), 0.25f);
                yield return null;
            }

            // A dark red screen flash as the lead-in ends.
            MC_CombatHud.Flash(new Color(0.4f, 0f, 0.02f), 0.4f, 0.3f);
        }

        /// <summary>A fan of flame opening out in front.</summary>
        static IEnumerator FugaLeadIn(MC_AbilityCtx c)
        {
            // The lead-in lasts 0.7 s.
            float secs = 0.7f;
            Hold(c, secs);
            var fire = Col(c, new Color(1f, 0.45f, 0.1f));
            MC_HeroFx.Say(c.data, "Open.", fire, 1.2f, 1.4f);
            // A fan out in front, opening toward the target.
            var side = Vector3.Cross(Vector3.up, c.Forward);
            var at = Hands(c, 0.8f) + Vector3.up * 0.3f;
            // Nine points across the fan.
            var pts = new Vector3[9];
            for (int i = 0; i < pts.Length; i++)
            {
                // u runs from -1 to 1 across the points.
                float u = i / (float)(pts.Length - 1) * 2f - 1f;
                // Sideways by 1.1 u and forward by 0.45 (1 - u²). The ends sit 1.1 m to each side
                // and the middle point 0.45 m ahead.
                pts[i] = at + side * u * 1.1f + c.Forward * (1f - u * u) * 0.45f;
            }

            // The flame curve outlasts the lead-in by 0.3 s.
            MC_FxPlus.Beam(pts, fire, 0.12f, secs + 0.3f, 0.3f);
            // A straight bright chord joins the two ends.
            MC_FxPlus.Beam(new[] { pts[0], pts[pts.Length - 1] }, new Color(1f, 0.85f, 0.5f), 0.04f, secs + 0.2f, 0.3f);
            MC_FxPlus.Flames(c.data.mainRig.transform, fire, secs + 0.3f, 50f, 1.8f, 0.4f, 0.4f);
            yield return Wait(secs);
        }

        #endregion

        #region Curse Apprentice

        /// <summary>
        /// Same contract as RunSaiyan, for its own names.
        /// </summary>
        static bool RunMahito(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Soul Body":
                    MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.SoulBody, SoulGrey);
                    return true;
                case "Body Repel": R.StartCoroutine(BodyRepel(c)); return true;
                case "Transfigured Humans": Transfigured(c); return true;
                case "Polymorphic Soul Isomer": R.StartCoroutine(Isomer(c)); return true;
                case "Many-Soul Shield":
                {
                    // The shield lasts at least 0.5 s.
                    float secs = Mathf.Max(0.5f, c.duration);
                    var tb = MC_TimedBuff.For(c.data);
                    // Amount 70 gives 0.7 in the third figure, the one this entry labels damage
                    // reduction, alongside 0.8 in the first.
                    if (tb != null) tb.Set("mc_soulshield", 0.8f, 0f, Mathf.Clamp01(c.amount / 100f), secs);
                    // The shield visual follows the body transform.
                    R.StartCoroutine(MC_FxPlus.Shield(c.Feet, 1.6f, secs,
                        new Color(0.75f, 0.55f, 0.6f, 0.8f), null, c.data.mainRig.transform));
                    // Souls turning inside it.
                    MC_FxPlus.Orbit(c.data.mainRig.transform, new Color(0.8f, 0.6f, 0.65f), secs, 10, 1.3f,
                        1.2f, false);
                    MC_HeroFx.Say(c.data, "Many-Soul Shield.", SoulGrey, 0.8f, 1.2f);
                    return true;
                }
                case "Instant Spirit Body of Distorted Killing":
                    R.StartCoroutine(TrueForm(c));
                    return true;
            }

            return false;
        }

        /// <summary>One spike that shoots out, holds, and pulls back in.</summary>
        static IEnumerator Spike(Vector3 from, Vector3 dir, float length, float thick, Color flesh, float hold)
        {
            // A Unity capsule primitive is 2 units tall, so the y scale is half the wanted length.
            var s = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Object.Destroy(s.GetComponent<Collider>());
            s.name = "MC_FleshSpike";
            var r = s.GetComponent<MeshRenderer>();
            // The spike casts no shadow.
            r.shadowCastingMode = ShadowCastingMode.Off;
            var b = new MaterialPropertyBlock();
            b.SetColor("_Color", flesh);
            r.SetPropertyBlock(b);
            // The rotation turns the capsule's up axis onto the spike's direction.
            var rot = Quaternion.FromToRotation(Vector3.up, dir);
            float t = 0f;
            // Extends over 0.12 s, timed by adding deltaTime rather than reading Time.time.
            while (t < 0.12f)
            {
                t += Time.deltaTime;
                // Length grows with time, and the centre sits halfway along it.
                float cur = length * (t / 0.12f);
                s.transform.SetPositionAndRotation(from + dir * cur * 0.5f, rot);
                s.transform.localScale = new Vector3(thick, cur * 0.5f, thick);
                yield return null;
            }

            // Holds at full length.
            yield return Wait(hold);
            // Pulls back in.
            t = 0f;
            // Retracts over 0.15 s, stopping if the spike object was destroyed meanwhile.
            while (t < 0.15f && s != null)
            {
                t += Time.deltaTime;
                float cur = length * (1f - t / 0.15f);
                s.transform.SetPositionAndRotation(from + dir * cur * 0.5f, rot);
                // Scale never drops below 0.01.
                s.transform.localScale = new Vector3(thick, Mathf.Max(0.01f, cur * 0.5f), thick);
                yield return null;
            }

            if (s != null) Object.Destroy(s);
        }

        static IEnumerator BodyRepel(MC_AbilityCtx c)
        {
            // Range is the radius plus 3 m, at least 6 m.
            var t = Target(c, Mathf.Max(6f, c.radius + 3f));
            // Aimed from the hands at the target, or straight ahead.
            var dir = t != null ? (t.mainRig.position - Hands(c, 0.5f)).normalized : c.Forward;
            var flesh = new Color(0.78f, 0.66f, 0.62f);
            var at = Hands(c, 0.5f);
            MC_HeroFx.Say(c.data, "Body Repel.", SoulGrey, 0.8f, 1f);
            // At least 3 spikes; the default is 7.
            int spikes = Mathf.Max(3, c.count);
            for (int i = 0; i < spikes; i++)
            {
                // A cone into the target with each of them scattering along its own path.
                var d = Quaternion.AngleAxis(UnityEngine.Random.Range(-25f, 25f), Vector3.up) *
                        Quaternion.AngleAxis(UnityEngine.Random.Range(-12f, 12f), Vector3.Cross(Vector3.up, dir)) * dir;
                // Each spike is 70% to 105% of the radius long and 0.12 to 0.22 thick, and holds
                // for 0.35 s. The spikes deal no damage themselves.
                R.StartCoroutine(Spike(at, d, c.radius * UnityEngine.Random.Range(0.7f, 1.05f), UnityEngine.Random.Range(0.12f, 0.22f),
                    flesh, 0.35f));
            }

            MC_FxPlus.Streaks(at, new Color(0.6f, 0.1f, 0.15f), 14, 6f, 0.3f, 0.07f, 1f);
            // Damage comes 0.1 s after the spikes start, through MC_AnimeKit.Cone along the
            // flattened aim with the radius and the amount.
            yield return Wait(0.1f);
            MC_AnimeKit.Cone(c, Flat(dir), c.radius, 50f, c.amount, 8f, 2f,
                new Color(0.7f, 0.2f, 0.25f));
        }

        /// <summary>Reshape a nearby enemy into a deformed, reduced copy of itself that fights for it.</summary>
        static void Transfigured(MC_AbilityCtx c)
        {
            // Needs a host to summon.
            if (c.host == null) return;
            // Up to count nearest foes within the range, at least 5 m.
            var foes = MC_AnimeKit.NearestFoes(c, Mathf.Max(1, c.count), Mathf.Max(5f, c.radius));
            // With no foes, no copies are made.
            if (foes.Count == 0) return;
            MC_HeroFx.Say(c.data, "Let me show you something.", SoulGrey, 0.8f, 1.5f);
            // Loops count times, cycling through the foes. Three copies from two foes copy the
            // first, the second and the first again.
            for (int i = 0; i < Mathf.Max(1, c.count); i++)
            {
                var t = foes[i % foes.Count];
                // Foes without a unit blueprint are skipped.
                var bp = t.unit != null ? t.unit.unitBlueprint : null;
                if (bp == null) continue;
                // Records the count so only copies added by this call are deformed.
                int before = c.host.summoned.Count;
                // Spots 2 m out at 120° steps from forward, so a fourth copy lands on the first
                // spot again.
                var at = c.Pos + Quaternion.AngleAxis(i * 120f, Vector3.up) * c.Forward * 2f;
                // One copy each, with the health share clamped to 5..100 percent.
                c.host.SummonCopies(bp, 1, at, Mathf.Clamp(c.amount, 5f, 100f), SoulGrey, 0f);
                for (int s = before; s < c.host.summoned.Count; s++)
                    Deform(c.host.summoned[s]);
            }
        }

        /// <summary>Turns a unit into a shrunken, deformed, greyed-out thing.</summary>
        internal static void Deform(DataHandler d)
        {
            // Dead units are left alone.
            if (!MC_PFx.Alive(d)) return;
            // The deform status for as good as the whole battle, and a greyed body.
            MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Deform, 9999f, 0.45f, d.mainRig.position,
                new Color(0.6f, 0.6f, 0.7f, 0f), Team.Red);
            // A grey tint lasting 9999 s.
            if (d.unit != null) MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.55f, 0.55f, 0.62f), 9999f, 0.75f, 0f, 0f));
            // Grey streaks burst off the body.
            MC_FxPlus.Streaks(d.mainRig.position, SoulGrey, 16, 3f, 0.4f, 0.08f, 0.5f);
            // Keeps the deformed look as well.
            MC_ReshapeMoves.Deformed(d);
        }

        static IEnumerator Isomer(MC_AbilityCtx c)
        {
            var t = Target(c, 30f);
            if (t == null) yield break;
            var flesh = new Color(0.75f, 0.6f, 0.6f);
            MC_HeroFx.Say(c.data, "Polymorphic Soul Isomer.", SoulGrey, 0.8f, 1.4f);
            var orb = MC_Vfx.Orb(flesh, 0.7f, true);
            MC_FxPlus.Orbit(orb.transform, new Color(0.6f, 0.65f, 0.75f), 3f, 8, 0.6f, 3f, false);
            // The landing lambda sets arrived and where.
            bool arrived = false;
            // Defaults to the target's position at the throw.
            Vector3 where = t.mainRig.position;
            // Speed 18, falling back to a point 15 m ahead.
            R.StartCoroutine(MC_AnimeKit.Fly(c, orb, Hands(c, 0.8f), t, c.Pos + c.Forward * 15f, 18f, at =>
            {
                arrived = true;
                where = at;
            }));
            // Waits up to 4 s for the landing. If it never comes, the burst goes off where the
            // target stood at the throw.
            float give = Time.time + 4f;
            while (!arrived && Time.time < give) yield return null;
            MC_FxPlus.Glow(where, flesh, c.radius * 1.5f, 0.4f, false);
            MC_FxPlus.Streaks(where, new Color(0.6f, 0.05f, 0.1f), 40, 10f, 0.6f, 0.12f, 1.5f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(where), 0.3f, c.radius, SoulGrey, 0.5f);
            // Every foe in the blast radius takes the full amount.
            foreach (var d in Foes(c, where, c.radius))
                Hurt(c, d, c.amount, (d.mainRig.position - where).normalized * 14f, 4f);
            MC_Decals.Place(MC_PFx.Ground(where), "blood", new Color(0.35f, 0.05f, 0.08f, 0.9f), c.radius * 1.5f,
                MC_HeroFx.ScarLife);
        }

        static IEnumerator TrueForm(MC_AbilityCtx c)
        {
            // Boosts itself, grows blades for arms and shows the marks of what it is.
            float d = Mathf.Max(1f, c.duration);
            // d is the form's duration, at least 1 s.
            var col = Col(c, SoulGrey);
            MC_AnimeKit.Aura(c, d, col, 1.25f, c.amount / 100f, 0.35f, 0f, 0f);
            MC_HeroFx.Say(c.data, "Instant Spirit Body of Distorted Killing.", col, 0.7f, 2f);
            MC_HeroFx.ImpactFrame(c.Pos, col, 1f);
            // The form look needs a placed unit.
            if (c.unit != null)
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Instant Spirit Body", col), d);
            // Two pale blades.
            var parts = new List<GameObject>();
            // The two blades are parented to the body rig, so they move with it.
            var bodyT = c.data.mainRig.transform;
            for (int i = 0; i < 2; i++)
            {
                // side -1 is the left blade and +1 the right; their position and tilt mirror each
                // other.
                float side = i == 0 ? -1f : 1f;
                var arm = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(arm.GetComponent<Collider>());
                arm.name = "MC_MahitoBlade";
                arm.transform.SetParent(bodyT, false);
                // Set 0.55 m out to each side and slightly forward, tilted 70° about x.
                arm.transform.localPosition = new Vector3(side * 0.55f, 0.1f, 0.35f);
                arm.transform.localRotation = Quaternion.Euler(70f, side * 15f, 0f);
                arm.transform.localScale = new Vector3(0.05f, 0.9f, 0.18f);
                var b = new MaterialPropertyBlock();
                b.SetColor("_Color", new Color(0.82f, 0.82f, 0.86f));
                arm.GetComponent<MeshRenderer>().SetPropertyBlock(b);
                parts.Add(arm);
            }

            MC_FxPlus.Puffs(bodyT, new Color(0.4f, 0.45f, 0.55f, 0.4f), d, 12f, 0.9f, 0.8f);
            // Waits the duration, then removes the blades; ones already destroyed are skipped.
            yield return Wait(d);
            foreach (var p in parts)
                if (p != null) Object.Destroy(p);
        }

        #endregion

        /// <summary>
        /// The runner that every coroutine in this class is started on.
        /// </summary>
        internal static MC_KitRunner R
        {
            get { return MC_AbilityKit.Runner; }
        }

        /// <summary>
        /// Forwards to MC_AnimeKit.A, so each entry below reads as one call.
        /// </summary>
        static AbAction A(string name, string cat, AbAim aim, string desc,
            string amountLabel = null, float amount = 0f, string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        {
            return MC_AnimeKit.A(name, cat, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);
        }

        /// <summary>
        /// Per-ability options.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Keys t1 and t2 are read back by MC_AbilityOptions.B under the same ability name.
            // Saiyan Blood reads both, Gon-san reads t1 when the form ends, DekuArmCost reads Full
            // Cowl's t1 and Final Explosion reads its own t1.
            reg["Saiyan Blood"] = new[]
            {
                new MC_AbilityOptions.Opt {Key = "t1", Label = "Saiyan pride (+15% against bigger foes)", Default = true},
                new MC_AbilityOptions.Opt {Key = "t2", Label = "Zenkai boosts", Default = true}
            };
            reg["Gon-san (Adult Form)"] = new[]
                {new MC_AbilityOptions.Opt {Key = "t1", Label = "Drained (slow and weak) when it ends", Default = true}};
            reg["One For All - Full Cowl"] = new[]
            {
                new MC_AbilityOptions.Opt
                    {Key = "t1", Label = "Smashes above 45% hurt its arms", Default = true}
            };
            reg["Final Explosion"] = new[]
                {new MC_AbilityOptions.Opt {Key = "t1", Label = "It dies in the blast", Default = true}};
        }

        /// <summary>
        /// Only actions found in Entries go on. Array.IndexOf finds them by Equals.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Only the anime kits' own abilities, so this is safe to try first.
            if (Array.IndexOf(Entries, a) < 0) return false;
            // The switches are tried in this order, and the first that knows the name wins.
            if (RunGojo(c, a) || RunSukuna(c, a) || RunMahito(c, a) || RunGon(c, a) || RunDeku(c, a) ||
                RunSaiyan(c, a) || RunPiccolo(c, a))
                return true;
            // The charge has no series switch, so it is handled here.
            if (a.Name == "Power Up (charge)")
                R.StartCoroutine(PowerUp(c));
            // Every entry is reported as handled, even one that no switch starts.
            return true;
        }

        #region Entries

        /// <summary>
        /// Series colours shared by several moves, mostly passed through Col.
        /// </summary>
        internal readonly static Color SsjGold = new Color(1f, 0.85f, 0.25f),
            SsbBlue = new Color(0.25f, 0.7f, 1f),
            EgoPurple = new Color(0.6f, 0.2f, 0.9f),
            NamekGreen = new Color(0.45f, 0.95f, 0.45f);

        /// <summary>
        /// Units that have eaten a Senzu Bean this battle.
        /// </summary>
        static readonly HashSet<DataHandler> senzuEaten = MC_BattleReset.Track(new HashSet<DataHandler>());
        internal readonly static Color NenGold = new Color(1f, 0.85f, 0.35f),
            OfaGreen = new Color(0.35f, 1f, 0.45f);

        /// <summary>
        /// Must stay in rising order: FullCowl takes the first step above the meter.
        /// </summary>
        static readonly float[] OfaSteps = {5f, 20f, 45f, 100f};
        internal readonly static Color GojoBlue = new Color(0.3f, 0.6f, 1f),
            GojoRed = new Color(1f, 0.12f, 0.15f),
            GojoPurple = new Color(0.65f, 0.3f, 1f);
        internal readonly static Color CurseRed = new Color(0.85f, 0.06f, 0.1f), SoulGrey = new Color(0.55f, 0.65f, 0.8f);

        /// <summary>
        /// Each entry carries a name, a category, an aim, a description, and a label and default
        /// for amount, radius, duration and count, the four fields the handlers read from
        /// MC_AbilityCtx. Run uses this array as its list of accepted actions.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            A("Power Up (charge)", "Transform", AbAim.Self,
                "Stands its ground and powers up in surges, taking half damage, then bursts out pushing enemies back. " +
                "Fills its energy; its next ability is stronger the longer it charged.",
                "Energy gained", 40f, null, 0f, "Charge time (s)", 2f),
            // ----------------------------------------------------- Jujutsu Kaisen
            A("Six Eyes and Infinity", "Jujutsu Kaisen", AbAim.Self,
                "Battle start: Infinity wraps it (fists, blades and shots slow to a stop just short of it; Domain Amplification and sure-hits get through) " +
                "and the Six Eyes keep refilling its cursed energy. Shows a meter.",
                "Physical damage blocked %", 85f, "Infinity reach (m)", 2.2f),
            A("Lapse Blue Rush", "Jujutsu Kaisen", AbAim.Foe, "A point of Blue drags the enemies into a knot, then it blinks into the knot and strikes each of them.",
                "Damage per strike", 60f, "Pull radius (m)", 9f, null, 0f, "Strikes", 4),
            A("Reversal Red - Point Blank", "Jujutsu Kaisen", AbAim.Foe, "Blinks up to the target and sets off Red right in its face: a huge outward blast, and a cone of force hits whatever stands behind.",
                "Damage", 220f, "Blast radius (m)", 6f),
            A("Hollow Purple 200%", "Jujutsu Kaisen", AbAim.Foe, "The full incantation, Blue and Red orbiting and merging, then a vast imaginary mass that erases a wide line and leaves a trench.",
                "Damage", 900f, "Length (m)", 45f, "Incantation (s)", 2.2f),
            A("Infinite Void - 0.2 Seconds", "Jujutsu Kaisen", AbAim.Self, "A domain opened for a fraction of a second: everyone around is flooded with information and stands frozen for a few seconds.",
                null, 0f, "Radius (m)", 12f, "Frozen for (s)", 3f),
            A("Maximum Output Blue", "Jujutsu Kaisen", AbAim.Ground, "A colossal Blue: the ground is torn up into it and every enemy nearby is dragged in and crushed, and it collapses with a final crushing blow.",
                "Damage per second", 70f, "Radius (m)", 10f, "Lasts (s)", 3f),
            A("Blindfold Off", "Jujutsu Kaisen", AbAim.Self, "Takes the blindfold off: the Six Eyes blaze, its cooldowns run faster and it reaches stage 1 for a while.",
                "Cooldowns faster %", 40f, null, 0f, "Lasts (s)", 20f),
            A("Blue Teleport Strike", "Jujutsu Kaisen", AbAim.Foe, "Folds space with Blue to appear beside the target and hits it hard.", "Damage", 110f,
                "Range (m)", 40f),

            A("King of Curses", "Jujutsu Kaisen", AbAim.Self, "Battle start: counts its fingers (Count at the start). Every kill adds one; every 5 fingers is a new stage: stronger and tougher, four arms at 15, its true form at 20. Shows a meter.", null, 0f,
                null, 0f, null, 0f, "Fingers at the start", 10),
            A("Dismantle Storm", "Jujutsu Kaisen", AbAim.Foe, "A cone of ink-black slashes that cuts everything ahead and scores the ground.", "Damage per slash", 40f,
                "Reach (m)", 12f, null, 0f, "Slashes", 14),
            A("Kamutoke", "Jujutsu Kaisen", AbAim.Foe, "Raises the lightning weapon and brings a bolt down on the target that arcs into everyone near it.",
                "Damage", 180f, "Arc radius (m)", 5f),
            MC_AbilityCatalog.Make("Summon Mahoraga", "Jujutsu Kaisen", AbAim.Self, "Calls the Divine General Mahoraga (the chosen unit, or a pale giant copy of itself) under its wheel: it adapts to whatever hurts it.",
                AbUse.Summon, "Health %", 120f, null, 0f, null, 0f, "Generals", 1),
            A("Divergent Black Flash", "Jujutsu Kaisen", AbAim.Foe, "A Black Flash whose cursed energy lands a heartbeat later: two impacts, black lightning, and the Zone.", "Damage", 200f,
                "Range (m)", 6f),
            A("Soul Body", "Jujutsu Kaisen", AbAim.Self, "Battle start: hits that don't touch its soul only reshape its body (most of the damage is ignored). Black Flash, domains and soul-aware attacks hurt it for real.",
                "Physical damage ignored %", 70f),
            A("Body Repel", "Jujutsu Kaisen", AbAim.Foe, "Its arm bursts into blades and spikes that skewer everything in front of it.", "Damage", 90f,
                "Reach (m)", 6f, null, 0f, "Spikes", 7),
            A("Transfigured Humans", "Jujutsu Kaisen", AbAim.Self, "Brings out people it has reshaped: small, deformed copies of nearby enemies that fight for it.",
                "Health %", 30f, "Range (m)", 15f, null, 0f, "Humans", 3),
            A("Polymorphic Soul Isomer", "Jujutsu Kaisen", AbAim.Foe, "Throws a writhing mass of transfigured humans that bursts on the target.", "Damage", 160f,
                "Blast radius (m)", 4.5f, null, 0f, "Bodies", 3),
            A("Many-Soul Shield", "Jujutsu Kaisen", AbAim.Self, "Reshapes souls into a wall of flesh around itself that soaks up most damage for a while.",
                "Damage reduction %", 70f, null, 0f, "Lasts (s)", 4f),
            A("Instant Spirit Body of Distorted Killing", "Jujutsu Kaisen", AbAim.Self, "Its true form: armoured, blades for arms, far stronger and tougher for a while.",
                "Power %", 80f, null, 0f, "Lasts (s)", 12f),

            // -------------------------------------------------- Hunter x Hunter

            A("Nen - Ten and Ren", "Hunter x Hunter", AbAim.Self, "Battle start: its aura (Ten) takes the edge off every hit, and the Jajanken meter fills as it fights. Shows a meter.",
                "Meter per hit landed %", 10f),
            A("Jajanken - First Comes Rock", "Hunter x Hunter", AbAim.Foe, "Roots itself and chants, gathering all its aura into one fist (the more of the chant it finishes, the harder), then punches with everything.",
                "Damage", 260f, "Range (m)", 8f, "Chant (s)", 2.2f),
            A("Fishing Rod Cast", "Hunter x Hunter", AbAim.Foe, "Casts its fishing rod: the hook snags the target and reels it in for a punch.", "Damage", 70f,
                "Range (m)", 18f),
            A("Zetsu Ambush", "Hunter x Hunter", AbAim.Foe, "Hides its aura and vanishes, then appears behind the target with a surprise strike.", "Damage", 120f,
                "Range (m)", 25f, "Hidden for (s)", 1.5f),
            A("Gon-san (Adult Form)", "Hunter x Hunter", AbAim.Self,
                "Forces itself into adulthood: a burst of dark aura shoves enemies back, then it is huge, long-haired and monstrously strong (stage 1). When it ends it is drained.",
                "Power %", 150f, null, 0f, "Lasts (s)", 14f),
            A("Gon-san Rock", "Hunter x Hunter", AbAim.Foe, "A Rock thrown with everything Gon-san has: the ground under the target becomes a crater.",
                "Damage", 600f, "Crater radius (m)", 7f),

            // ------------------------------------------ My Hero Academia

            A("One For All - Full Cowl", "My Hero Academia", AbAim.Self,
                "Spreads One For All through its body. Each use raises the % (5, 20, 45, 100): faster, stronger, green lightning, red veins at 100%. Smashes above 45% hurt its own arms. Shows a meter.",
                "Max %", 100f, null, 0f, "Lasts (s)", 15f),
            A("Danger Sense: Foresight", "My Hero Academia", AbAim.Self, "Battle start: a chance to sense an attack coming and already be out of its way: melee hits miss and shots it sees coming are sidestepped (abilities can't be dodged like this).",
                null, 0f, "Dodge chance %", 25f),
            A("Air Force", "My Hero Academia", AbAim.Foe, "Flicks bullets of compressed air from its fingers: shots of wind that knock enemies back.",
                "Damage per shot", 45f, "Range (m)", 25f, null, 0f, "Shots", 3),
            A("Fa Jin", "My Hero Academia", AbAim.Foe, "Lets go of the kinetic energy it has stored by moving: the farther it has run (or the faster it is going), the harder the strike.", "Damage", 120f,
                "Range (m)", 8f),
            A("Gearshift Rush", "My Hero Academia", AbAim.Foe, "Shifts its speed up through the gears and blitzes the target from every side.", "Damage per hit", 30f,
                "Range (m)", 20f, null, 0f, "Hits", 6),
            A("Float Smash", "My Hero Academia", AbAim.Foe, "Floats high above the target, then drops on it in a smash.", "Damage", 180f,
                "Blast radius (m)", 4f),
            A("Shoot Style - Smash", "My Hero Academia", AbAim.Foe, "One For All through the legs: it closes in with a spinning kick that hits hard and launches the target into the air.", "Damage", 110f,
                "Range (m)", 6f),

            // ------------------------------------------------ Dragon Ball

            A("Saiyan Blood", "Dragon Ball", AbAim.Self,
                "Battle start: a scouter reads its power level. Surviving a big hit gives a Zenkai boost (up to 3); Saiyan pride makes it hit harder against bigger foes. Shows a meter.",
                "Base power level", 3000f),
            A("Super Saiyan 2", "Dragon Ball", AbAim.Self, "Golden hair standing taller, lightning crackling in the aura that zaps enemies who get close: much stronger, faster and tougher for a while.",
                "Power %", 90f, null, 0f, "Lasts (s)", 12f),
            A("Super Saiyan 3", "Dragon Ball", AbAim.Self, "Long golden hair down its back, no eyebrows, a roaring aura: enormous power, but it burns energy fast.",
                "Power %", 130f, null, 0f, "Lasts (s)", 10f),
            A("Super Saiyan Blue", "Dragon Ball", AbAim.Self, "A god's ki: blue hair and a calm, blazing blue aura. The strongest form.",
                "Power %", 170f, null, 0f, "Lasts (s)", 12f),
            A("Ultra Ego", "Dragon Ball", AbAim.Self, "The way of destruction: purple hair and aura, and the more it is hurt, the harder it hits.",
                "Power %", 100f, null, 0f, "Lasts (s)", 15f),
            A("Majin Vegeta", "Dragon Ball", AbAim.Self, "Lets Babidi's mark take hold: a burst of power that hurts everything near it, then veins, an M on its forehead, much stronger, but its own health drains.",
                "Power %", 120f, null, 0f, "Lasts (s)", 12f),
            A("Great Ape", "Dragon Ball", AbAim.Self, "Throws up a Power Ball, stares at it and turns into a giant ape: huge, strong, blasting from its mouth and stomping the ground.",
                "Power %", 100f, null, 0f, "Lasts (s)", 14f),
            A("Instant Kamehameha", "Dragon Ball", AbAim.Foe, "Instant Transmission right next to the target, then a point-blank Kamehameha.", "Damage", 260f,
                "Beam length (m)", 20f),
            A("Dragon Fist", "Dragon Ball", AbAim.Foe, "Drives through the target with a punch that becomes a golden dragon coiling round it.", "Damage", 320f,
                "Range (m)", 20f),
            A("Meteor Combo", "Dragon Ball", AbAim.Foe, "A blur of strikes from every side, ending in a hammer blow into the ground.", "Damage per hit", 25f,
                "Range (m)", 15f, null, 0f, "Hits", 8),
            A("Power Pole Extend", "Dragon Ball", AbAim.Foe, "The Power Pole shoots out to a huge length and slams everything in a line.", "Damage", 120f,
                "Length (m)", 25f),
            A("Flying Nimbus", "Dragon Ball", AbAim.Foe, "Calls the Flying Nimbus and rides it straight at the target, crashing in.", "Damage", 60f,
                "Range (m)", 40f),
            A("Senzu Bean", "Dragon Ball", AbAim.Self, "Eats a Senzu Bean and is back on its feet: heals the set share of its max health. Only one bean per battle.", "Heal % of max health", 100f),
            A("Gamma Burst Flash", "Dragon Ball", AbAim.Foe, "The Gammas' finishing move: both hands forward, a wide golden-blue blast that hurts everything along its length.", "Damage", 380f,
                "Beam length (m)", 30f, "Beam time (s)", 1.8f),
            A("Final Explosion", "Dragon Ball", AbAim.Self, "Everything in one last blast: a golden explosion that consumes itself.", "Damage", 900f,
                "Radius (m)", 12f),
            A("Hakai", "Dragon Ball", AbAim.Foe, "Destruction: weaker enemies crumble to dust, bigger ones take huge damage.", "Erases up to max health", 300f,
                "Range (m)", 10f, null, 0f, "Damage to the rest", 300),
            A("Namekian Body", "Dragon Ball", AbAim.Self, "Battle start: whenever it hasn't been hit for 2 s it regenerates (Amount % of its max health per second). Shows a meter.", "Regeneration % per second", 2f),
            A("Weighted Clothing Drop", "Dragon Ball", AbAim.Self, "Throws off its weighted cape and turban (they crater the ground): faster and stronger for the rest of the battle.",
                "Power %", 35f),
            A("Hellzone Grenade", "Dragon Ball", AbAim.Ground,
                "Dozens of ki blasts hang in a cage round the target, following it, then all close in at once; enemies at the centre take every blast.", "Damage per blast",
                25f, "Radius (m)", 6f, null, 0f, "Blasts", 16),
            A("Light Grenade", "Dragon Ball", AbAim.Foe, "A sphere of green light fired from both hands that bursts into a dome.", "Damage", 220f,
                "Blast radius (m)", 5f),
            A("Stretch Arm Grab", "Dragon Ball", AbAim.Foe, "Its arm stretches out, grabs the target and slams it down.", "Damage", 90f,
                "Reach (m)", 15f),
            A("Multiform", "Dragon Ball", AbAim.Self, "Splits into several copies of itself that fight together. Each copy has part of its health (Copy health %).", "Copy health %", 35f, null, 0f,
                null, 0f, "Copies", 3),
            A("Orange Piccolo", "Dragon Ball", AbAim.Self, "Turns orange and giant: enormous and far stronger for a while; its stomps shake the ground and hurt enemies underfoot.", "Power %", 120f,
                null, 0f, "Lasts (s)", 14f),
            A("Eye Beams", "Dragon Ball", AbAim.Foe, "Twin beams fire from its eyes straight at the target, hitting it from far away.", "Damage", 90f,
                "Range (m)", 25f)
        };

        #endregion

        #region Helpers

        /// <summary>
        /// For each unit, the form's end time (Key) and its multiplier (Value).
        /// </summary>
        static readonly Dictionary<DataHandler, KeyValuePair<float, float>> forms = MC_BattleReset.Track(new Dictionary<DataHandler, KeyValuePair<float, float>>());

        internal static Color Col(MC_AbilityCtx c, Color series)
        {
            return MC_AnimeKit.Col(c, series);
        }

        internal static DataHandler Target(MC_AbilityCtx c, float range)
        {
            return MC_AnimeKit.Target(c, range);
        }

        internal static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r)
        {
            return MC_AnimeKit.Foes(c, at, r);
        }

        internal static Vector3 Flat(Vector3 v)
        {
            return MC_AnimeKit.Flat(v);
        }

        internal static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
        {
            MC_AnimeKit.Hurt(c, d, dmg, push, up);
        }

        internal static Vector3 Head(DataHandler d)
        {
            // Without a head bone, the point 0.6 m above the rig.
            return d.head != null ? d.head.position : d.mainRig.position + Vector3.up * 0.6f;
        }

        internal static Vector3 Hands(MC_AbilityCtx c, float forward = 0.6f)
        {
            // 0.25 m up from the caster's position and the given distance forward, 0.6 m by
            // default.
            return c.Pos + Vector3.up * 0.25f + c.Forward * forward;
        }

        internal static void Stun(DataHandler d, float seconds)
        {
            // A stun is a timed buff under the key mc_stun, with 0.05 in the first figure and
            // -0.95 in the second.
            MC_TimedBuff.For(d)?.Set("mc_stun", 0.05f, -0.95f, 0f, seconds);
        }

        internal static void Blink(MC_AbilityCtx c, Vector3 to, Color colour)
        {
            // The start is read before the teleport, so the effect spans the old and new spots.
            var from = c.Pos;
            MC_FxForms.Blink(c.data, from, to, colour);
            // Teleport takes the offset, not the destination.
            MC_UnitOps.Teleport(c.data, to - from);
        }

        internal static Vector3 Beside(MC_AbilityCtx c, DataHandler t, float dist, bool behind = false)
        {
            // dir points from the caster to the target.
            var dir = Flat(t.mainRig.position - c.Pos);
            // By default the point is dist short of the target, on the caster's side. With behind
            // set it is dist past the target, on the far side.
            return t.mainRig.position + (behind ? dir : -dir) * dist;
        }

        /// <summary>A hit with its swing, impact and shockwave, and an impact frame when asked.</summary>
        internal static void Strike(MC_AbilityCtx c, DataHandler t, float dmg, Vector3 push, float up, Color colour,
            MC_Element e, bool frame)
        {
            // A dead target gets nothing, not even the effects.
            if (!MC_PFx.Alive(t)) return;
            var at = t.mainRig.position;
            // A push under 0.1 in squared length counts as none, and the direction falls back to
            // caster-to-target.
            var dir = push.sqrMagnitude > 0.01f ? push.normalized : Flat(at - c.Pos);
            // The body swing plays only within 4 m.
            if ((at - c.Pos).magnitude < 4f)
                MC_GameSwing.Toward(c.data, t, 0.25f);
            Hurt(c, t, dmg, push, up);
            // Impact strength is the damage over 220, capped at 1, so 110 gives 0.5.
            MC_ImpactKit.Hit(t, at, dir, Mathf.Clamp01(dmg / 220f), e, colour);
            // Shockwave radius is 2 m plus 1 m per 120 damage, so 240 gives 4 m.
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 2f + dmg / 120f, colour, 0.4f);
            // Frame size is the damage over 250, kept within 0.5..1.3: 100 gives 0.5 and 600 gives
            // 1.3.
            if (frame)
                MC_HeroFx.ImpactFrame(at, colour, Mathf.Clamp(dmg / 250f, 0.5f, 1.3f));
        }

        /// <summary>
        /// Waits on scaled game time. A zero or negative time finishes at once, without waiting a
        /// frame.
        /// </summary>
        internal static IEnumerator Wait(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end) yield return null;
        }

        internal static void SetForm(DataHandler d, float multiplier, float seconds)
        {
            // A null unit is ignored. A new form replaces the old multiplier and end time.
            if (d != null)
                forms[d] = new KeyValuePair<float, float>(Time.time + seconds, multiplier);
        }

        public static float FormMultiplier(DataHandler d)
        {
            KeyValuePair<float, float> form;
            // Expired entries stay in the dictionary until ClearBattle but read as 1.
            if (d != null && forms.TryGetValue(d, out form) && Time.time < form.Key)
                return form.Value;
            return 1f;
        }

        /// <summary>Hair and the power multiplier for the transformation moves.</summary>
        internal static void FormLook(MC_AbilityCtx c, string name, float secs)
        {
            // Each name sets hair where it has one and a form multiplier for secs. Names that
            // Entries does not list are covered too, since After runs for any move that Before is
            // given.
            switch (name)
            {
                case "Super Saiyan":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(1f, 0.82f, 0.18f), secs, 0.6f, 0.15f);
                    SetForm(c.data, 50f, secs);
                    break;
                case "Super Saiyan 2":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(1f, 0.88f, 0.3f), secs, 0.8f, 0.25f);
                    SetForm(c.data, 100f, secs);
                    break;
                case "Super Saiyan 3":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(1f, 0.85f, 0.25f), secs, 0.8f, 1.2f);
                    SetForm(c.data, 400f, secs);
                    break;
                case "Super Saiyan Blue":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(0.25f, 0.75f, 1f), secs, 0.8f, 0.15f);
                    SetForm(c.data, 2000f, secs);
                    break;
                case "Ultra Instinct":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(0.85f, 0.88f, 0.96f), secs, 0.6f, 0f);
                    SetForm(c.data, 5000f, secs);
                    break;
                case "Ultra Ego":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(0.55f, 0.2f, 0.85f), secs, 0.6f, 0.1f);
                    SetForm(c.data, 4000f, secs);
                    break;
                case "Kaioken":
                    // 1 plus a quarter of the amount, with the amount at least 20: 20 gives 6 and
                    // 100 gives 26.
                    SetForm(c.data, 1f + Mathf.Max(20f, c.amount) / 4f, secs);
                    break;
                case "Majin Vegeta":
                    SetForm(c.data, 150f, secs);
                    break;
                case "Great Ape":
                    SetForm(c.data, 10f, secs);
                    break;
                // This form gets hair only, with no multiplier.
                case "Gon-san (Adult Form)":
                    MC_HeroFx.Hair(c.data, c.bp, new Color(0.06f, 0.06f, 0.07f), secs, 0f, 1.5f);
                    break;
            }
        }

        #endregion

        #region Lead-ins

        /// <summary>
        /// Before hook: starts the move's lead-in and runs the move after it (returns true),
        /// or returns false so the move runs as usual.
        /// </summary>
        public static bool Before(MC_AbilityCtx c, AbAction a)
        {
            // Returns false for a missing context or action, a dead caster, or a call made from
            // inside ThenRun.
            if (inner || c == null || a == null || !MC_PFx.Alive(c.data)) return false;
            // The form look applies whether or not a lead-in follows.
            After(c, a);
            // When MC_AnimeKit.WindOff is true, the move runs without a lead-in.
            if (MC_AnimeKit.WindOff(c)) return false;
            var lead = LeadIn(c, a);
            if (lead == null) return false;
            // Returning true leaves the run to ThenRun, after the lead-in.
            R.StartCoroutine(ThenRun(c, a, lead));
            return true;
        }

        static IEnumerator ThenRun(MC_AbilityCtx c, AbAction a, IEnumerator lead)
        {
            // The lead-in runs nested, and its Hold keeps the caster in place meanwhile.
            yield return lead;
            // A caster killed during the lead-in never fires the move.
            if (!MC_PFx.Alive(c.data)) yield break;
            inner = true;
            // The slot's run has put the previous ability name back by now, so the move is
            // named again for what it starts (a beam reads it in its first step).
            string was = MC_CombatHooks.CurrentAbility;
            // The current ability name is restored in finally, even if the run throws.
            MC_CombatHooks.CurrentAbility = a.Name;
            try
            {
                MC_AnimeKit.Run(c, a);
            }
            finally
            {
                inner = false;
                MC_CombatHooks.CurrentAbility = was;
            }
            // The marks the move leaves where it landed.
            Landed(c, a);
        }

        /// <summary>Stand and chant, so the move can be read coming rather than arriving already cast.</summary>
        static void Hold(MC_AbilityCtx c, float seconds)
        {
            // Roots 0.05 s past the time and keeps the caster upright 0.3 s past it, so it is
            // still steady as the move starts.
            MC_AnimeKit.Root(c, seconds + 0.05f);
            MC_StayUpright.For(c.data, seconds + 0.3f);
        }

        /// <summary>
        /// Returns a lead-in for the named move, not yet started, or null when there is none.
        /// </summary>
        static IEnumerator LeadIn(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Kamehameha":
                {
                    var col = Col(c, new Color(0.35f, 0.7f, 1f));
                    // Five words 0.24 s apart.
                    return Cupped(c, a.Name, col, new[] {"KA...", "ME...", "HA...", "ME...", "HA!!"}, 0.24f);
                }
                case "Final Flash":
                {
                    var col = Col(c, new Color(1f, 0.9f, 0.35f));
                    return Cupped(c, a.Name, col, new[] {"FINAL...", "FLASH!!"}, 0.5f);
                }
                case "Galick Gun":
                {
                    var col = Col(c, new Color(0.65f, 0.3f, 1f));
                    return Cupped(c, a.Name, col, new[] {"GALICK GUN...", "FIRE!!"}, 0.45f);
                }
                case "Gamma Burst Flash":
                {
                    var col = Col(c, new Color(0.5f, 0.85f, 1f));
                    return Cupped(c, a.Name, col, new[] {"GAMMA BURST...", "FLASH!!"}, 0.45f);
                }
                case "Special Beam Cannon":
                    return Forehead(c);
                case "Spirit Bomb":
                    return SpiritCall(c);
                case "Hollow Purple": return GojoPurpleLeadIn(c, 1.2f, false);
                case "World-Cutting Slash": return WorldSlashLeadIn(c);
                case "Fuga": return FugaLeadIn(c);
                case "Detroit Smash":
                case "United States of Smash":
                case "Manchester Smash":
                case "St. Louis Smash":
                case "Delaware Smash":
                    return SmashLeadIn(c, a.Name);
                case "Malevolent Shrine":
                case "Infinite Void":
                case "Self-Embodiment of Perfection":
                    return DomainLeadIn(c, a.Name);
            }

            return null;
        }

        /// <summary>Form looks and frames that start as any move is used.</summary>
        static void After(MC_AbilityCtx c, AbAction a)
        {
            // The form time is the duration, or 10 s when the duration is 0.1 or less, and never
            // under 0.5 s. So 0 gives 10 and 0.3 gives 0.5.
            float secs = Mathf.Max(0.5f, c.duration > 0.1f ? c.duration : 10f);
            FormLook(c, a.Name, secs);
            // Serious Punch gets a pale frame 0.45 s in.
            if (a.Name == "Serious Punch")
                R.StartCoroutine(FrameLater(c, 0.45f, new Color(1f, 0.95f, 0.8f)));
        }

        /// <summary>Marks left on the ground after the move lands.</summary>
        static void Landed(MC_AbilityCtx c, AbAction a)
        {
            // Called from ThenRun after the move, so only moves with a lead-in get these marks.
            switch (a.Name)
            {
                case "Hollow Purple":
                {
                    // The target is looked up again, after the move.
                    var t = Target(c, 60f);
                    var dir = t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
                    // A trench from 2 m out to the radius, at least 10 m.
                    MC_HeroFx.Trench(c.Pos + dir * 2f, c.Pos + dir * Mathf.Max(10f, c.radius),
                        1.6f, new Color(0.7f, 0.3f, 1f, 0.8f));
                    MC_HeroFx.ImpactFrame(c.Pos + dir * 6f, new Color(0.7f, 0.3f, 1f), 1.2f);
                    break;
                }
                case "World-Cutting Slash":
                {
                    var t = Target(c, 60f);
                    var dir = t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
                    // The cut runs across the aim, 14 m to each side of a point 8 m ahead.
                    var per = Vector3.Cross(Vector3.up, dir);
                    var at = c.Pos + dir * 8f;
                    MC_HeroFx.Cut(at - per * 14f, at + per * 14f, new Color(0.6f, 0.02f, 0.05f, 0.95f), 0.5f);
                    // The flare where the split opens.
                    MC_HeroFx.ImpactFrame(at, new Color(0.95f, 0.1f, 0.12f), 1.3f);
                    break;
                }
                case "Detroit Smash":
                case "United States of Smash":
                case "Manchester Smash":
                    // These three get a green frame 0.25 s later and a crater 3 m ahead; St. Louis
                    // and Delaware get neither.
                    R.StartCoroutine(FrameLater(c, 0.25f, new Color(0.4f, 1f, 0.5f)));
                    MC_HeroFx.Crater(c.Pos + c.Forward * 3f, 2.5f, new Color(0.3f, 1f, 0.4f, 0.6f));
                    break;
                case "Kamehameha":
                case "Galick Gun":
                case "Final Flash":
                case "Gamma Burst Flash":
                {
                    var t = Target(c, 60f);
                    var dir = t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
                    // A trench from 3 m out to 80% of the radius, at least 8 m, in the beam
                    // colour.
                    var start = c.Pos + dir * 3f;
                    MC_HeroFx.Trench(start, c.Pos + dir * Mathf.Max(8f, c.radius * 0.8f), 0.9f,
                        Col(c, new Color(0.35f, 0.7f, 1f)));
                    break;
                }
            }
        }

        /// <summary>A flare on the impact a beat after the move starts.</summary>
        static IEnumerator FrameLater(MC_AbilityCtx c, float delay, Color colour)
        {
            yield return Wait(delay);
            if (MC_PFx.Alive(c.data))
            {
                // The flare lands on the nearest foe within 8 m, or 2 m ahead.
                var t = Target(c, 8f);
                MC_HeroFx.ImpactFrame(t != null ? t.mainRig.position : c.Pos + c.Forward * 2f, colour, 1f);
            }
        }

        /// <summary>
        /// Like FrameLater but red and larger, and it also enters the Zone with the figure 6.
        /// </summary>
        static IEnumerator BlackFlashLater(MC_AbilityCtx c, float delay)
        {
            yield return Wait(delay);
            if (MC_PFx.Alive(c.data))
            {
                var t = Target(c, 8f);
                MC_HeroFx.ImpactFrame(t != null ? t.mainRig.position : c.Pos + c.Forward * 2f,
                    new Color(0.95f, 0.08f, 0.1f), 1.2f);
                MC_HeroCore.EnterZone(c.data, 6f);
            }
        }

        /// <summary>The energy drawing in, between the cupped hands.</summary>
        static IEnumerator Cupped(MC_AbilityCtx c, string move, Color col, string[] words, float gap)
        {
            // The chant plus 0.2 s: five words 0.24 s apart give 1.16 s.
            float secs = gap * (words.Length - 1) + 0.2f;
            Hold(c, secs);
            var body = c.data.mainRig.transform;
            // A point 0.45 m to the caster's left and 0.15 m back, where the hands cup.
            var side = -Vector3.Cross(Vector3.up, c.Forward) * 0.45f - c.Forward * 0.15f;
            var ball = MC_Vfx.Orb(col, 0.15f, false);
            R.StartCoroutine(MC_HeroFx.Chant(c.data, words, gap, MC_FxPlus.Hot(col, 0.4f), 1.1f));
            R.StartCoroutine(MC_HeroFx.Gather(body, col, secs, 0.8f));
            MC_FxPlus.Flames(body, col, secs + 0.4f, 60f, 2.2f, 0.4f, 0.45f);
            // MC_WindUps adds its own wind-up for the move alongside this one.
            MC_WindUps.CuppedLeadIn(c, move, col, secs);
            float start = Time.time;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                // The orb grows from 0.2 to 0.9 scale across the chant.
                float u = (Time.time - start) / secs;
                if (ball != null)
                {
                    ball.transform.position = c.Pos + side + Vector3.up * 0.1f;
                    ball.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 0.9f, u);
                }

                // About four frames in ten draw a thread into the hands.
                if (UnityEngine.Random.value < 0.4f)
                {
                    var at = c.Pos + side;
                    MC_FxPlus.Beam(new[] {at + UnityEngine.Random.onUnitSphere * 1.5f, at}, col, 0.04f, 0.15f, 0.9f);
                }

                yield return null;
            }

            // The orb gives way to a flash as the lead-in ends.
            if (ball != null) Object.Destroy(ball);
            MC_Vfx.Flash(c.Pos, col, 10f, 6f, 0.3f);
        }

        static IEnumerator Forehead(MC_AbilityCtx c)
        {
            var col = Col(c, new Color(1f, 0.85f, 0.35f));
            // 1.2 s, with the two words 1 s apart.
            float secs = 1.2f;
            Hold(c, secs);
            R.StartCoroutine(MC_HeroFx.Chant(c.data, new[] {"SPECIAL BEAM...", "CANNON!!"}, 1f, col, 1.1f));
            float start = Time.time;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                var at = Head(c.data) + c.Forward * 0.25f + Vector3.up * 0.1f;
                // The forehead glow grows by 1 per second from 0.5.
                MC_FxPlus.Glow(at, col, 0.5f + (Time.time - start), 0.1f);
                if (UnityEngine.Random.value < 0.5f)
                    MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.6f, new Color(1f, 0.95f, 0.6f),
                        0.03f, 0.1f, 4, 0.2f);
                yield return null;
            }
        }

        static IEnumerator SpiritCall(MC_AbilityCtx c)
        {
            var col = Col(c, new Color(0.55f, 0.85f, 1f));
            float secs = 1f;
            Hold(c, secs);
            MC_HeroFx.Say(c.data, "LEND ME YOUR ENERGY!", col, 1f, 2f);
            // The gathering point is 5 m over the caster.
            var sky = c.Pos + Vector3.up * 5f;
            foreach (var d in MC_PFx.Units())
            {
                // Every living ally except the caster sends a beam.
                if (!MC_PFx.Alive(d) || d.team != c.Team || d == c.data) continue;
                // Each beam bends up 4 m over its midpoint on the way.
                MC_FxPlus.Beam(new[] {d.mainRig.position, Vector3.Lerp(d.mainRig.position, sky, 0.5f) + Vector3.up * 4f, sky},
                    col, 0.08f, 1.2f, 0.6f);
            }

            yield return Wait(secs);
        }

        static IEnumerator SmashLeadIn(MC_AbilityCtx c, string name)
        {
            var col = Col(c, new Color(0.35f, 1f, 0.45f));
            float secs = 0.5f;
            Hold(c, secs);
            // "Detroit Smash" gives DETROIT, and "United States of Smash" gives UNITED STATES OF.
            string word = name.Replace(" Smash", "").ToUpperInvariant();
            R.StartCoroutine(MC_HeroFx.Chant(c.data, new[] {word + "...", "SMASH!!"}, 0.4f, col, 1.1f));
            R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, col, secs + 0.3f, 0.05f, 0.9f));
            yield return Wait(secs);
            // The arm cost is paid as the lead-in ends, before the move itself runs.
            DekuArmCost(c);
        }

        static IEnumerator DomainLeadIn(MC_AbilityCtx c, string name)
        {
            // The colour comes from the domain's name.
            var col = MC_DomainHeroLook.Colour(name);
            float secs = 0.8f;
            // Held for 1.7 s while the lead-in lasts 0.8 s, so the caster stays rooted about 0.9 s
            // into the domain.
            Hold(c, secs + 0.9f);
            MC_HeroFx.Say(c.data, "DOMAIN EXPANSION", Color.white, 1f, 1.2f);
            var glow = MC_FxPlus.GlowPiece(Hands(c, 0.4f), col, 1.2f, secs, true);
            glow.pulse = 0.4f;
            yield return Wait(0.5f);
            MC_HeroFx.Say(c.data, name.ToUpperInvariant(), col, 1.4f, 1.6f);
            // A screen flash at 30% of the domain colour.
            MC_CombatHud.Flash(new Color(col.r * 0.3f, col.g * 0.3f, col.b * 0.3f), 0.5f, 0.4f);
            yield return Wait(0.3f);
        }

        #endregion

        static IEnumerator PowerUp(MC_AbilityCtx c)
        {
            var col = Col(c, new Color(1f, 0.85f, 0.4f));
            // The charge lasts 0.5..6 s.
            float secs = Mathf.Clamp(c.duration, 0.5f, 6f);
            Hold(c, secs);
            var body = c.data.mainRig.transform;
            MC_HeroFx.Say(c.data, "HAAAAAAAA!!", col, 1.1f, secs);
            MC_FxPlus.Flames(body, col, secs, 110f, 3f, 0.55f, 0.6f);
            MC_FxPlus.Flames(body, MC_FxPlus.Hot(col, 0.7f), secs, 40f, 3.6f, 0.3f, 0.3f);
            MC_Feel.Haze(body, col, secs, 2.6f);
            R.StartCoroutine(MC_HeroFx.Gather(body, col, secs, 1.1f));
            R.StartCoroutine(MC_FxPlus.Crackle(body, MC_FxPlus.Hot(col, 0.5f), secs, 0.12f, 1f));
            float start = Time.time, lastHp = c.data.health;
            while (Time.time < start + secs && MC_PFx.Alive(c.data))
            {
                // Losing more than 12% of max health in one frame ends the charge early; the burst
                // still plays.
                if (lastHp - c.data.health > c.data.maxHealth * 0.12f)
                {
                    MC_FloatText.Show(body, "INTERRUPTED", Color.grey);
                    break;
                }
                lastHp = c.data.health;
                // Fills energy and charge over the wind-up.
                if (c.host != null)
                    c.host.energy = Mathf.Min(100f, c.host.energy + c.amount * Time.deltaTime / secs);
                // Energy rises by the full amount over the whole charge, capped at 100, so 40 over
                // 2 s is 20 a second. Charge rises by a quarter per second, reaching 0.5 after 2
                // s.
                MC_HeroCore.AddCharge(c.data, Time.deltaTime / 4f);
                yield return null;
            }

            MC_FxPlus.Eruption(MC_PFx.Ground(c.Pos), col, 1f, true);
            // Shows the stored charge as a percent.
            MC_FloatText.Show(body, "CHARGED " + Mathf.RoundToInt(MC_HeroCore.ChargeOf(c.data) * 100f) + "%", col);
        }

        #region Sukuna cores

        /// <summary>Each new finger stage: stronger and tougher, with a bigger show.</summary>
        public static void SukunaStage(MC_HeroPassive p, int stage)
        {
            // Dead or missing units do nothing.
            if (p == null || !MC_PFx.Alive(p.data)) return;
            // The host stage is raised to the stage, capped at 4, and never lowered.
            if (p.host != null) p.host.stage = Mathf.Max(p.host.stage, Mathf.Min(stage, 4));
            var red = new Color(0.9f, 0.08f, 0.12f);
            var at = MC_PFx.Ground(p.data.mainRig.position);
            // The buff grows with the stage. Stage 4 gives 1.24, 0.4 and min(0.4, 0.32) = 0.32,
            // set for 99999 s.
            MC_TimedBuff.For(p.data)?.Set("mc_fingers", 1f + stage * 0.06f, stage * 0.1f, Mathf.Min(0.4f, stage * 0.08f), 99999f);
            MC_FxPlus.Pillar(at, red, 1.2f, 10f, 0.9f);
            MC_FxPlus.Shockwave(at, 0.5f, 8f, red, 0.6f);
            MC_Vfx.GlowEyes(p.data.unit, red, 99999f);
            switch (stage)
            {
                case 1:
                    MC_Banner.Show("FIVE FINGERS", red);
                    break;
                case 2:
                    MC_Banner.Show("TEN FINGERS", red);
                    MC_FxPlus.Flames(p.data.mainRig.transform, new Color(0.5f, 0.02f, 0.05f), 99999f, 30f, 2.4f,
                        0.4f, 0.45f);
                    break;
                case 3:
                    MC_Banner.Show("FIFTEEN FINGERS - FOUR ARMS", red);
                    FourArms(p);
                    break;
                // Stage 4 and any higher stage take this case.
                default:
                    MC_Banner.Show("ALL TWENTY FINGERS", red);
                    MC_HeroFx.ImpactFrame(p.data.mainRig.position, red, 1.3f);
                    MC_FxPlus.Flames(p.data.mainRig.transform, red, 99999f, 60f, 3.2f, 0.6f, 0.6f);
                    MC_HeroFx.Say(p.data, "KNOW YOUR PLACE.", red, 1.2f, 2f);
                    break;
            }
        }

        /// <summary>Two extra arms, growing out of the shoulders.</summary>
        static void FourArms(MC_HeroPassive p)
        {
            var body = p.data.mainRig.transform;
            Material mat = null;
            // Borrows the first skin material on the unit that is not under a CharacterItem, so
            // the arms match the body rather than the gear. With none, the capsules keep their
            // default material.
            foreach (var r in p.data.unit.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (r != null && r.GetComponentInParent<CharacterItem>() == null && r.sharedMaterial != null)
                {
                    mat = r.sharedMaterial;
                    break;
                }

            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f;
                var arm = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                Object.Destroy(arm.GetComponent<Collider>());
                arm.name = "MC_SukunaArm";
                arm.transform.SetParent(body, false);
                // Mirrored 0.32 m to each side near the shoulders and rolled 125° outward.
                arm.transform.localPosition = new Vector3(s * 0.32f, 0.15f, 0.05f);
                arm.transform.localRotation = Quaternion.Euler(0f, 0f, s * 125f);
                arm.transform.localScale = new Vector3(0.13f, 0.32f, 0.13f);
                if (mat != null) arm.GetComponent<MeshRenderer>().sharedMaterial = mat;
                // Added to the passive's extras list.
                p.extras.Add(arm);
                MC_FxPlus.Glow(arm.transform.position, new Color(0.9f, 0.1f, 0.12f), 1.4f, 0.4f);
            }
        }

        #endregion
    }
}
