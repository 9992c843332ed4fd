/*
 * Coroutine abilities for the Mixed set, each driven by an MC_AbilityCtx that supplies amount,
 * radius, duration, count, colour and the caster. Most follow the same path: find a target or aim
 * point, play a wind-up while checking each frame that the caster and usually the target are still
 * alive, then apply damage, knockback and effects in one burst or a timed series. Side effects
 * that outlive the ability's own frame run as coroutines on MC_Redo.R, and the small Drop and
 * AuraFist helpers are shared between abilities. FirstComesRock reads and empties the value of a
 * Nen-kind passive, the same kind TenAndRen asks for. SkillHunter uses the shared hunting counter
 * so that firing a stolen ability cannot start it again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Mixed
        {
            // ----- Crossovers -----

            internal static IEnumerator GonSanRock(MC_AbilityCtx c)
            {
                // Gon-style rock punch: nothing happens without a target within 30 units, so no
                // charge is spent on an empty field.
                DataHandler target = MC_AnimeKit.Target(c, 30f);
                if (target == null) { yield break; }
                Color col = Col(c, new Color(1f, 0.75f, 0.25f));
                // Charge returns the wind-up time, and zero skips the whole charge block, so the
                // punch lands at once.
                float wind = Charge(c, 0.6f);
                float dmg = c.amount;
                // The blast radius never drops below 2, so the splash and crater stay visible even
                // when the context radius is 0.
                float rad = Mathf.Max(2f, c.radius);

                if (wind > 0f)
                {
                    // the clenched fist gathers overhead
                    GameObject fist = MC_Vfx.Orb(col, 1f, false);
                    // Timed destroy as a backup: if the coroutine stops early, the fist orb still
                    // disappears one second after the charge would have ended.
                    UnityEngine.Object.Destroy(fist, wind + 1f);
                    MC_AnimeKit.Root(c, wind);
                    // Staying upright is held 0.3 s past the root so the caster is not knocked
                    // over at the moment it ends.
                    MC_StayUpright.For(c.data, wind + 0.3f);
                    MC_Redo.R.StartCoroutine(MC_HeroFx.Chant(c.data, new string[]
                        { "Jan... Ken...", "ROCK!!!" }, wind * 0.8f, col, 1.1f));
                    MC_Redo.R.StartCoroutine(MC_HeroFx.Inflow(c.data.mainRig.transform,
                        c.Forward * 0.7f, col, wind, 4f));
                    MC_FxPlus.Flames(c.data.mainRig.transform, col, wind, 90f, 3f, 0.6f, 0.6f);
                    float t0 = Time.time;
                    // Ends early if the caster dies or the fist is destroyed elsewhere; the null
                    // check also keeps the transform writes below from touching a destroyed
                    // object.
                    while (Time.time < t0 + wind && MC_PFx.Alive(c.data) && fist != null)
                    {
                        fist.transform.position = MC_HeroKits.Hands(c, 0.7f) + Up * 0.4f;
                        // The fist grows linearly over the charge: with wind 0.6, at 0.3 s the
                        // scale is halfway, 1.45.
                        fist.transform.localScale = Vector3.one *
                            Mathf.Lerp(0.5f, 2.4f, (Time.time - t0) / wind);
                        yield return null;
                    }
                    if (fist != null) { UnityEngine.Object.Destroy(fist); }
                }

                // Both sides are checked again because either can die during the wind-up.
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data)) { yield break; }
                MC_HeroKits.Blink(c, MC_HeroKits.Beside(c, target, 1.4f, false), col);
                // The target's position is read after the blink, and all splash and effects centre
                // on it.
                Vector3 tp = target.mainRig.position;
                Vector3 ground = MC_PFx.Ground(tp);
                // Knockback drives down hard (20) plus 10 along the flat line from caster to
                // target.
                MC_HeroKits.Strike(c, target, dmg, Vector3.down * 20f + Flat(tp - c.Pos) * 10f,
                    0f, col, MC_Element.Physical, true);
                MC_FxPlus.Glow(tp, Color.white, rad * 2f, 0.3f, true);
                MC_FxPlus.Glow(tp, col, rad * 3f, 0.7f, false);
                MC_FxPlus.Pillar(ground, col, rad * 0.5f, 18f, 0.9f);
                MC_FxPlus.Shockwave(ground, 1f, rad * 1.8f, col, 0.8f);
                MC_FxPlus.Shockwave(ground, 0.5f, rad * 1.2f, Color.white, 0.5f);
                MC_Feel.RaiseDebris(ground, 2f, 2.5f, 30);
                MC_HeroFx.Crater(tp, rad, new Color(1f, 0.6f, 0.2f, 0.7f), -1f);
                MC_Feel.Scar(ground, rad, MC_Element.Physical);
                MC_Vfx.HitStop(0.1f);
                MC_CamShake.Shake(0.6f, 0.6f);
                // Splash hits other foes within the radius for 40% damage, pushed flat outward
                // from the impact.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, tp, rad))
                {
                    // The main target already took the full Strike, so it is skipped here to avoid
                    // a second hit.
                    if (f == target)
                    {
                        continue;
                    }
                    Hurt(c, f, dmg * 0.4f, Flat(f.mainRig.position - tp) * 22f, 10f);
                }
            }

            // Hundred-type Guanyin - a statue rises behind, and its hands drop one by one
            // on the foes around the aim point.
            internal static IEnumerator Guanyin(MC_AbilityCtx c)
            {
                Color gold = Col(c, new Color(1f, 0.82f, 0.3f));
                // Hand count is kept between 1 and 40; it sets both the prepare time and how many
                // drops follow.
                int n = Mathf.Clamp(c.count, 1, 40);
                float r = Mathf.Max(2f, c.radius);
                // The statue stands 4 units behind the caster's feet and 7 up, so the hands fall
                // forward over the caster.
                Vector3 platform = c.Feet - c.Forward * 4f;
                Vector3 statueAt = platform + Up * 7f;
                Vector3 fwd = c.Forward;
                // Prepare time grows with the count: with 10 hands it is 1.2 + 1.3 = 2.5 s, the
                // life of the pillar, statue, ring and glow.
                float prepare = 1.2f + n * 0.13f;
                MC_Banner.Show("HUNDRED-TYPE GUANYIN BODHISATTVA", gold);
                MC_FxPlus.Pillar(platform, gold, 3f, 16f, prepare);
                // the statue itself - golden praying hands hanging above, and its nimbus
                GameObject statue = MC_SeriesLook.Model.PrayingHands(gold, 5f, prepare);
                statue.transform.position = statueAt;
                statue.transform.rotation = Quaternion.LookRotation(fwd);
                MC_FxRework.Ring(statueAt + Up * 2f - fwd * 0.5f, fwd, gold, 4f, 4.4f, prepare);
                MC_FxPlus.Glow(statueAt, gold, 12f, prepare, false);
                MC_SeriesLook.Ultimate(c.Pos, gold, false);
                MC_Feel.PlayBass(c.Pos);
                DataHandler lead;
                // AimPoint gives the centre for the drops and returns the locked foe in lead,
                // which can be null.
                Vector3 centre = AimPoint(c, 40f, out lead);
                float wind = Charge(c, 0.5f);
                if (wind > 0f)
                {
                    MC_AnimeKit.Root(c, wind);
                    yield return Wait(wind);
                }
                // One hand per step, 0.12 s apart, so 10 hands land over about 1.2 s after the
                // wind-up.
                for (int s = 0; s < n; s++)
                {
                    if (!MC_PFx.Alive(c.data)) { yield break; }
                    // While the lead foe lives, the drop area follows it; once it dies, the last
                    // known centre stays.
                    if (lead != null && MC_PFx.Alive(lead))
                    {
                        centre = lead.mainRig.position;
                    }
                    List<DataHandler> area = MC_AnimeKit.Foes(c, centre, r);
                    // A drop aims at a random foe in the area, and when none is there at a random
                    // flat point within the radius, so every step lands somewhere.
                    Vector3 spot = MC_PFx.Ground(area.Count > 0
                        ? area[UnityEngine.Random.Range(0, area.Count)].mainRig.position
                        : centre + Flat(UnityEngine.Random.insideUnitSphere) * r);
                    // Ribbons start from alternating sides of the statue, even steps on one side,
                    // odd steps on the other.
                    Vector3 from = statueAt + Side(fwd) * (s % 2 == 0 ? 4f : -4f) + Up * 2f;
                    Ribbon(new Vector3[] { from, Vector3.Lerp(from, spot, 0.5f) + Up * 3f, spot + Up },
                        new Color(gold.r, gold.g, gold.b, 0.6f), 0.8f, 0.35f);
                    GameObject hand = MC_SeriesLook.Model.Hand(gold, 2.4f, 0.7f, false);
                    hand.transform.rotation = Quaternion.Euler(90f, UnityEngine.Random.Range(0f, 360f), 0f);
                    // The hand falls 7 units in 0.1 s; damage below is applied at once and does
                    // not wait for the fall.
                    MC_Redo.R.StartCoroutine(Drop(hand.transform, spot + Up * 7f, spot + Up * 0.4f, 0.1f));
                    MC_FxPlus.Shockwave(spot, 0.3f, CrossMax, gold, 0.4f);
                    MC_FxPlus.Glow(spot + Up * 0.4f, gold, 3f, 0.25f, true);
                    MC_Vfx.Burst(spot, new Color(0.6f, 0.5f, 0.35f), 12, 4f, 0.2f, 0.5f, 1f, 0.2f);
                    // Only foes within 2 units of the landing spot take damage, each the full
                    // amount, pushed straight down.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, spot + Up * 0.5f, 2f))
                    {
                        Hurt(c, f, c.amount, Vector3.down * 10f, 0f);
                    }
                    MC_CamShake.Shake(0.15f, 0.15f);
                    MC_Feel.PlayHit(MC_Element.Physical, spot, 0.7f);
                    yield return new WaitForSeconds(0.12f);
                }
            }

            /// <summary>
            /// Moves a transform from one point to another over the given seconds with an ease-in:
            /// the fraction is squared, so at half time it has covered a quarter of the way.
            /// </summary>
            private static IEnumerator Drop(Transform tr, Vector3 from, Vector3 to, float seconds)
            {
                float t0 = Time.time;
                // Stops if the transform is destroyed in flight, so objects with a short life can
                // be dropped safely.
                while (tr != null && Time.time < t0 + seconds)
                {
                    float f = (Time.time - t0) / seconds;
                    tr.position = Vector3.Lerp(from, to, f * f);
                    yield return null;
                }
                // The last frame may stop short of the end point, so the position is set exactly
                // to the target afterwards.
                if (tr != null)
                {
                    tr.position = to;
                }
            }

            // ----- Nen cards -----

            // a burst of aura where the fist lands, so the Nen flair reads in the
            // punch itself.
            private static void AuraFist(Vector3 at, Color col, float size)
            {
                // A white core glow, then a coloured glow 1.8 times larger and longer, then
                // streaks whose count scales with size: size 3 gives 30.
                MC_FxPlus.Glow(at, Color.white, size, 0.25f, true);
                MC_FxPlus.Glow(at, col, size * 1.8f, 0.45f, false);
                MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(10f * size), 9f, 0.35f, 0.08f, 0.3f);
            }

            // Jajanken rock. A chant roots you while the fist charges; a heavy hit taken
            // during it breaks the chant. The blow scales with how far the charge got
            // and with the stored Nen, which it spends.
            internal static IEnumerator FirstComesRock(MC_AbilityCtx c)
            {
                // The chant lasts 0.6 to 5 s; with the wind-up turned off it is zero and the whole
                // chant block is skipped.
                float secs = Mathf.Clamp(c.duration, 0.6f, 5f);
                if (MC_AnimeKit.WindOff(c))
                {
                    secs = 0f;
                }
                Color col = Col(c, NenGold);
                Transform body = c.data.mainRig.transform;
                float start = Time.time;
                bool broken = false;
                if (secs > 0f)
                {
                    // The root runs 0.05 s past the chant so the caster cannot slip out on the
                    // final frame.
                    MC_AnimeKit.Root(c, secs + 0.05f);
                    MC_StayUpright.For(c.data, secs + 0.3f);
                    string[] words = { "First comes rock...", "Jan...", "Ken...", "ROCK!!" };
                    // The chant duration is split over the three gaps between the four lines: with
                    // secs 3, each gap is 1 s.
                    MC_Redo.R.StartCoroutine(MC_HeroFx.Chant(c.data, words, secs / (words.Length - 1), col, 0.9f));
                    MC_Redo.R.StartCoroutine(MC_HeroFx.Inflow(body, c.Forward * 0.55f,
                        col, secs, 3.5f));
                    MC_FxPlus.Flames(body, col, secs, 70f, CrossMax, 0.5f, 0.5f);
                    MC_FxPlus.GroundGlow(body, c.Feet, col, 3f, secs).pulse = 0.5f;
                    GameObject fist = MC_Vfx.Orb(col, 0.2f, false);
                    UnityEngine.Object.Destroy(fist, secs + 1f);
                    // Health is sampled every frame, so the break test below looks at one frame's
                    // loss, not a running total.
                    float lastHp = c.data.health;
                    while (Time.time < start + secs && MC_PFx.Alive(c.data))
                    {
                        float f = (Time.time - start) / secs;
                        if (fist != null)
                        {
                            fist.transform.position = MC_HeroKits.Hands(c, 0.55f) + Up * 0.1f;
                            fist.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.5f, f);
                        }
                        // taking a real hit breaks the commitment
                        if (lastHp - c.data.health > c.data.maxHealth * 0.1f)
                        {
                            broken = true;
                            MC_FloatText.Show(body, "CHANT BROKEN", Color.grey);
                            break;
                        }
                        lastHp = c.data.health;
                        yield return null;
                    }
                    if (fist != null)
                    {
                        UnityEngine.Object.Destroy(fist);
                    }
                }
                // Charge is the fraction of the chant that actually passed, so a broken chant
                // gives a weaker blow; with no chant it is fixed at 0.6.
                float charge = secs > 0f
                    ? Mathf.Clamp01((Time.time - start) / secs) : 0.6f;
                MC_HeroPassive p = MC_HeroPassive.Of(c.data);
                // stored Nen adds to the blow and is spent by it
                float nenBonus = 0f;
                // Stored Nen is spent only from a Nen-kind passive, and the store is set to zero
                // so the bonus is used once.
                if (p != null && p.kind == MC_HeroPassive.Kind.Nen)
                {
                    nenBonus = p.value;
                    p.value = 0f;
                }
                // Searches at least 10 units out; with no target the stored Nen is already spent.
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(c.radius, 10f));
                if (target == null || !MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                MC_HeroKits.Blink(c, MC_HeroKits.Beside(c, target, 1f, false), col);
                // Damage goes from 35% to 100% of the amount with the charge, times one plus the
                // Nen bonus: at charge 0.6 and bonus 0.5, that is 0.74 × 1.5 = 1.11 times the
                // amount.
                float dmg = c.amount * Mathf.Lerp(0.35f, 1f, charge) * (1f + nenBonus);
                Vector3 tp = target.mainRig.position;
                Vector3 along = Flat(tp - c.Pos);
                // The heavy finish needs more than 0.6 charge and an unbroken chant, so the
                // no-chant path (exactly 0.6) never reaches it.
                bool snap = charge > 0.6f && !broken;
                MC_HeroKits.Strike(c, target, dmg, along * (18f + charge * 20f),
                    5f + charge * 6f, col, MC_Element.Physical, snap);
                AuraFist(tp, col, 3f + charge * 4f);
                MC_Fx3.AirBlast(tp - along * 0.5f, along, 4f + charge * 4f, 35f,
                    col, 0.6f + charge);
                MC_FxPlus.Shockwave(MC_PFx.Ground(tp), 0.3f, 2.5f + charge * 3f, col, 0.5f);
                // Foes within 2.5 to 4.5 units by charge, other than the main target, take 35%
                // splash damage.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, tp, 2.5f + charge * 2f))
                {
                    if (f == target)
                    {
                        continue;
                    }
                    Hurt(c, f, dmg * 0.35f, Flat(f.mainRig.position - tp) * 10f, 3f);
                }
                if (snap)
                {
                    MC_HeroFx.Crater(tp, 1.5f + charge * 1.5f, new Color(1f, 0.85f, 0.35f, 0.5f), -1f);
                    MC_CamShake.Shake(0.35f, 0.4f);
                }
            }

            // Jajanken paper: an orb of aura charged in the hand, thrown at the target
            // and exploding where it lands.
            internal static IEnumerator Paper(MC_AbilityCtx c)
            {
                Color gold = Col(c, new Color(1f, 0.9f, 0.4f));
                MC_HeroFx.Say(c.data, "PAPER!", gold, 0.9f, 1.6f);
                GameObject orb = MC_AnimeKit.Orb(gold, 0.2f);
                MC_FxRework.SwirlOn(orb, gold, 0.6f, 4);
                // The charge is at least 0.15 s, so the orb is always seen growing in the hand
                // before it flies.
                float wind = Mathf.Max(0.15f, Charge(c, 0.35f));
                float t0 = Time.time;
                while (orb != null && Time.time < t0 + wind && MC_PFx.Alive(c.data))
                {
                    orb.transform.position = Hand(c, true) + c.Forward * 0.5f;
                    orb.transform.localScale = Vector3.one *
                        Mathf.Lerp(0.2f, 1.1f, (Time.time - t0) / wind);
                    // About 30% of frames throw a short spark from the orb.
                    if (UnityEngine.Random.value < 0.3f)
                    {
                        MC_Vfx.Lightning(orb.transform.position,
                            orb.transform.position + UnityEngine.Random.onUnitSphere * 0.8f,
                            gold, 0.03f, 0.1f, 5, 0.2f);
                    }
                    yield return null;
                }
                // If the orb was destroyed or the caster died during the charge, whatever orb
                // remains is cleaned up and nothing is thrown.
                if (orb == null || !MC_PFx.Alive(c.data))
                {
                    if (orb != null)
                    {
                        UnityEngine.Object.Destroy(orb);
                    }
                    yield break;
                }
                // Damage and radius are read before the throw and captured by the impact callback,
                // so it uses the values from the moment of release.
                float dmg = c.amount;
                float rad = Mathf.Max(1f, c.radius);
                // Flies toward a target within 40 units, or toward a point 20 units ahead when
                // there is none; the callback runs the explosion at the landing point.
                MC_Redo.R.StartCoroutine(MC_AnimeKit.Fly(c, orb, orb.transform.position,
                    MC_AnimeKit.Target(c, 40f), c.Pos + c.Forward * 20f, 26f,
                    delegate (Vector3 at)
                    {
                        MC_AnimeKit.Explode(c, at, dmg, rad, 600f);
                        MC_FxPlus.Eruption(MC_PFx.Ground(at), gold, rad / 3f, true);
                        MC_Redo.Impact(at, gold, rad, MC_Redo.ImpactStyle.Energy);
                        MC_FxRework.Ring(at, Up, gold, 0.3f, rad * 1.2f, 0.4f);
                        MC_CamShake.Shake(0.25f, 0.25f);
                    }, false, 0f, 40f));
            }

            // Jajanken scissors: an aura blade grows in the hand, then cuts along a
            // line - the hit is instant along it, the way a cut is.
            internal static IEnumerator Scissors(MC_AbilityCtx c)
            {
                Color gold = Col(c, new Color(1f, 0.9f, 0.4f));
                // The cut reaches at least 3 units, set by the radius.
                float len = Mathf.Max(3f, c.radius);
                DataHandler lead;
                // Aims a little past the blade length, so a foe just out of reach can still set
                // the direction.
                Vector3 point = AimPoint(c, len + 5f, out lead);
                Vector3 dir = Flat(point - c.Pos);
                MC_HeroFx.Say(c.data, "SCISSORS!", gold, 0.9f, 1.6f);
                // the blade: a line of it held in the hand while it charges.
                LineRenderer blade = MC_Vfx.Line("MC_ScissorBlade", gold, 0.3f, 2);
                // Timed destroy as a backup in case the coroutine stops before the explicit
                // destroy below.
                UnityEngine.Object.Destroy(blade.gameObject, 1f);
                blade.widthCurve = new AnimationCurve(new Keyframe(0, 1f), new Keyframe(1, 0.15f));
                // The charge is at least 0.12 s so the blade has time to be seen.
                float wind = Mathf.Max(0.12f, Charge(c, 0.25f));
                float t0 = Time.time;
                while (Time.time < t0 + wind && MC_PFx.Alive(c.data))
                {
                    // While the locked foe lives, the cut direction follows it each frame; the
                    // final direction is the one used for the cut.
                    if (lead != null && MC_PFx.Alive(lead))
                    {
                        dir = Flat(lead.mainRig.position - c.Pos);
                    }
                    float f = (Time.time - t0) / wind;
                    Vector3 hand = Hand(c, true);
                    blade.SetPosition(0, hand);
                    // The blade is angled off the cut line by a sideways offset and grows from 0.2
                    // to 2.2 units over the charge.
                    blade.SetPosition(1, hand + (dir + Side(dir) * -0.8f).normalized
                        * Mathf.Lerp(0.2f, 2.2f, f));
                    yield return null;
                }
                UnityEngine.Object.Destroy(blade.gameObject);
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                // The cut starts 0.3 units up from the caster and runs the full length along the
                // last aimed direction.
                Vector3 start = c.Pos + Up * 0.3f;
                Vector3 end = start + dir * len;
                Crescent(c.Pos + Up * 0.3f + dir * 0.8f, dir, Vector3.up, CrossMax, 160f, gold, 0.4f);
                MC_HeroFx.Cut(start, end, gold, 0.35f);
                Ribbon(new Vector3[] { start, end }, new Color(gold.r, gold.g, gold.b, 0.35f),
                    1.2f, 0.35f);
                MC_Vfx.Flash(c.Pos + dir, gold, 7f, 4f, 0.15f);
                MC_Feel.PlayWords("scissors", new string[] { "slash", "swoosh", "sword" },
                    start, 1f, 1.1f);
                // Every foe within 1.6 units of the line is hit at once for the full amount, with
                // a small push along the cut.
                foreach (DataHandler f in OnLine(c, start, end, 1.6f))
                {
                    Hurt(c, f, c.amount, dir * 6f, 2f);
                    MC_Redo.Slash(f.mainRig.position, dir, gold, 1.2f, MC_Redo.SlashStyle.Thrust);
                    MC_SeriesLook.Blood(f.mainRig.position, 0.8f);
                }
            }

            // A needle to the head: once it lands the target is sealed for the
            // duration, with a dark aura and glowing eyes while it holds.
            internal static IEnumerator NeedleControl(MC_AbilityCtx c)
            {
                // Range is at least 3 units; with no target in reach the needle is never thrown.
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (target == null)
                {
                    yield break;
                }
                Color col = Col(c, new Color(0.6f, 0.3f, 0.9f));
                Vector3 landFrom = Hand(c, true);
                // Flight time is the distance over a speed of 60, clamped to 0.05–0.3 s: a target
                // 12 units away is reached in 0.2 s.
                float fly = Mathf.Clamp((target.mainRig.position - landFrom).magnitude / 60f,
                    0.05f, 0.3f);
                // wait for the needle in flight before it lands
                float land0 = Time.time;
                // Only the target's life is watched in flight; if it dies before landing, nothing
                // is applied.
                while (Time.time < land0 + fly && MC_PFx.Alive(target))
                {
                    yield return null;
                }
                if (!MC_PFx.Alive(target))
                {
                    yield break;
                }
                Vector3 at = MC_HeroKits.Head(target);
                Ribbon(new Vector3[] { landFrom, at }, new Color(0.9f, 0.9f, 1f), 0.04f, 0.25f);
                MC_FxPlus.Glow(at, Color.white, 0.8f, 0.2f, true);
                // The seal lasts at least 0.5 s, and the strands and aura below are capped shorter
                // than long seals.
                float secs = Mathf.Max(0.5f, c.duration);
                MC_StatusRunner.Apply(target, MC_StatusRunner.Kind.Sealed, secs, 0f, c.Pos, col, c.Team);
                // dark strands breaking off the top of the head
                for (int i = 0; i < 6; i++)
                {
                    Vector3 dir = (Up + UnityEngine.Random.insideUnitSphere * 0.8f).normalized;
                    Ribbon(new Vector3[] { at, at + dir * UnityEngine.Random.Range(0.4f, 0.7f) },
                        new Color(0.2f, 0.15f, 0.25f), 0.05f, Mathf.Min(secs, 2f));
                }
                MC_SeriesLook.NenAura(target, col, Mathf.Min(secs, 3f));
                // Glowing eyes need the target's unit; without one the seal and other effects
                // still apply.
                if (target.unit != null)
                {
                    MC_Vfx.GlowEyes(target.unit, col, secs);
                }
                MC_FxRework.Ring(at + Up * 0.3f, Up, col, 0.3f, 1.2f, 0.4f);
            }

            // Ten and Ren: the aura flares up and pushes nearby foes away.
            internal static IEnumerator TenAndRen(MC_AbilityCtx c)
            {
                Color col = Col(c, NenGold);
                // Asks for a Nen-kind passive on the caster; FirstComesRock spends stored Nen only
                // from a passive of that kind.
                MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Nen, col);
                MC_FxPlus.Pillar(c.Feet, col, 1.4f, 8f, 0.8f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 5f, col, 0.6f);
                MC_SeriesLook.NenAura(c.data, col, 1.5f);
                MC_FxPlus.Flames(c.data.mainRig.transform, col, 1.5f, 80f, 2.8f, 0.6f, 0.55f);
                // Foes within 4 units are pushed flat away from the caster; no damage is dealt.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 4f))
                {
                    MC_UnitOps.Impulse(f, Flat(f.mainRig.position - c.Pos) * 4f);
                }
                yield break;
            }

            // Skill Hunter: finds a nearby foe's strongest enabled ability, seals it on
            // them and fires it once as your own.
            internal static IEnumerator SkillHunter(MC_AbilityCtx c)
            {
                // Skips while a stolen ability is being fired through this method, so a stolen
                // Skill Hunter cannot chain into itself.
                if (hunting > 0)
                {
                    yield break;
                }
                Color col = Col(c, new Color(0.55f, 0.3f, 0.85f));
                float range = Mathf.Max(3f, c.radius);
                DataHandler victim = null;
                MC_UnitPowers vp = null;
                int pick = 0;
                // Checks up to the 6 nearest foes in range; the first one with any enabled ability
                // slot becomes the victim and the search stops.
                foreach (DataHandler f in MC_AnimeKit.NearestFoes(c, 6, range))
                {
                    MC_UnitPowers powers = f.unit != null ? f.unit.GetComponent<MC_UnitPowers>() : null;
                    if (powers == null || powers.Blueprint == null)
                    {
                        continue;
                    }
                    // Starting at -1 lets an enabled slot with amount 0 still qualify; the strict
                    // comparison keeps the lowest slot on ties.
                    float best = -1f;
                    int bestSlot = 0;
                    // Slots are numbered 1 to 32 and read by key from the blueprint, so 0 means no
                    // slot was found.
                    for (int n = 1; n <= 32; n++)
                    {
                        if (!MC_UnitPowerStore.B(powers.Blueprint, "ab" + n + ".enabled"))
                        {
                            continue;
                        }
                        float amount = MC_UnitPowerStore.F(powers.Blueprint, "ab" + n + ".amount");
                        if (amount > best)
                        {
                            best = amount;
                            bestSlot = n;
                        }
                    }
                    if (bestSlot > 0)
                    {
                        victim = f;
                        vp = powers;
                        pick = bestSlot;
                        break;
                    }
                }
                // the book, held open in the off hand
                GameObject book = MC_SeriesLook.Model.Box(new Color(0.22f, 0.1f, 0.3f),
                    new Vector3(0.55f, 0.08f, 0.4f), 2f);
                // The book is created before the victim check, so it shows even when nothing is
                // taken.
                book.transform.position = Hand(c, false) + Up * 0.3f + c.Forward * 0.3f;
                MC_FxPlus.GlowPiece(book.transform.position, col, 1.4f, 2f, true).follow = book.transform;
                if (victim == null)
                {
                    MC_FloatText.Show(c.data.mainRig.transform, "NOTHING TO TAKE", col);
                    yield break;
                }
                // The ability name comes from the action id stored in the chosen slot.
                string taken = MC_AbilityCatalog.Action(
                    MC_UnitPowerStore.I(vp.Blueprint, "ab" + pick + ".action")).Name;
                Vector3 from = c.Pos;
                Vector3 dir = Flat(victim.mainRig.position - from);
                // Moves the caster to 1.1 units short of the victim, then draws a trail from the
                // old spot to the new one.
                MoveTo(c, victim.mainRig.position - dir * 1.1f);
                Ribbon(Serpent(from + Up * 0.4f, c.Pos + Up * 0.4f, 0.4f, 1f, 0f, 10),
                    new Color(col.r, col.g, col.b, 0.6f), 0.4f, 0.4f);
                if (book != null)
                {
                    book.transform.position = Hand(c, false) + Up * 0.3f + dir * 0.3f;
                }
                MC_FxPlus.Glow(victim.mainRig.position, col, 2f, 0.3f, true);
                Ribbon(new Vector3[] { victim.mainRig.position, c.Pos + Up * 0.4f }, col, 0.15f, 0.5f);
                // loose pages scattering from the book
                for (int p = 0; p < 6; p++)
                {
                    GameObject page = MC_SeriesLook.Model.Box(new Color(0.95f, 0.92f, 0.85f),
                        new Vector3(0.2f, 0.01f, 0.26f), 0.8f);
                    page.transform.position = c.Pos + Up * 0.6f;
                    page.transform.rotation = UnityEngine.Random.rotation;
                    MC_Redo.R.StartCoroutine(Drop(page.transform, page.transform.position,
                        c.Pos + UnityEngine.Random.onUnitSphere * 1.5f + Up * 1.2f, 0.6f));
                }
                MC_FloatText.Show(c.data.mainRig.transform, "SKILL HUNTER: " + taken.ToUpperInvariant(), col);
                // The slot is sealed on the victim for 120 s before it is fired by the caster.
                vp.Seal(pick, 120f);
                if (victim.unit != null)
                {
                    MC_FxRework.Go(MC_FxPlus.TintBody(victim.unit, new Color(0.4f, 0.4f, 0.45f),
                        2f, 0.5f, 0f, 0.4f));
                }
                yield return new WaitForSeconds(0.35f);
                // After the short pause the caster, host and blueprint are checked again, since
                // the victim's powers may be gone by then.
                if (!MC_PFx.Alive(c.data) || c.host == null || vp == null || vp.Blueprint == null)
                {
                    yield break;
                }
                // The counter is raised only around Fire, and the finally block lowers it even if
                // Fire throws, so a failure cannot block Skill Hunter for good.
                hunting++;
                try
                {
                    // The stolen ability fires from the victim's blueprint with a scale of the
                    // amount over 100, at least 0.1: an amount of 250 gives 2.5.
                    MC_AbilityKit.Fire(c.host, pick, false, Mathf.Max(0.1f, c.amount / 100f), vp.Blueprint);
                }
                finally
                {
                    hunting--;
                }
            }

            // Zetsu: the aura vanishes and you with it, then you reappear beside the
            // target and strike.
            internal static IEnumerator Zetsu(MC_AbilityCtx c)
            {
                // Needs both a target (at least 5 units of reach) and a host, since the vanish
                // runs on the host.
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
                if (target == null || c.host == null)
                {
                    yield break;
                }
                Color gold = Col(c, NenGold);
                Color grey = new Color(0.55f, 0.55f, 0.6f);
                // Hiding lasts 0.3 to 4 s; with the wind-up turned off it uses the 0.3 s floor.
                float hide = Mathf.Clamp(c.duration, 0.3f, 4f);
                if (MC_AnimeKit.WindOff(c))
                {
                    hide = 0.3f;
                }
                MC_FxPlus.Shockwave(c.Feet, 2.5f, 0.3f, grey, 0.35f);
                MC_FxPlus.Glow(c.Pos, new Color(0.05f, 0.05f, 0.08f, 0.8f), 2.5f, 0.4f, false);
                MC_FxRework.Poof(c.Pos, 0.8f);
                // Invisibility runs 0.1 s past the wait so the caster is still hidden when the
                // blink happens.
                c.host.StartCoroutine(c.host.Invisible(hide + 0.1f, grey));
                yield return MC_HeroKits.Wait(hide);
                // Either side may die while hidden; if so the strike is dropped.
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                MC_HeroKits.Blink(c, MC_HeroKits.Beside(c, target, 1f, true), gold);
                MC_FxPlus.Glow(c.Pos, gold, 3f, 0.3f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, gold, 0.4f);
                MC_SeriesLook.NenAura(c.data, gold, 0.8f);
                Vector3 dir = Flat(target.mainRig.position - c.Pos);
                // The heavy finish flag turns on when the amount is 150 or more.
                MC_HeroKits.Strike(c, target, c.amount, dir * 16f, 5f, gold, MC_Element.Physical,
                    c.amount >= 150f);
                MC_Redo.Slash(target.mainRig.position, dir, gold, 1.4f, MC_Redo.SlashStyle.Cross);
                MC_Vfx.HitStop(0.05f);
            }

            private static MC_FxAnim RingPiece(Vector3 at, Quaternion rot, Color col,
                float size, float life, float spin)
            {
                // Builds a ring quad that spins while it lives; setting from and to to the same
                // size keeps its scale fixed, and inFrac and outFrac set the fade-in and fade-out
                // shares of its life.
                MC_FxAnim a = MC_FxPlus.Piece("MC_RedoRing", MC_FxPlus.Quad, MC_FxPlus.RingTex, col, at, rot, life);
                a.from = a.to = Vector3.one * size;
                a.spin = spin;
                a.inFrac = 0.08f;
                a.outFrac = 0.12f;
                return a;
            }
        }
    }
}
