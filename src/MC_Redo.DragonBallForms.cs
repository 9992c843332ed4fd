/*
 * Holds the coroutine and one-shot bodies for transformation abilities, each driven by an
 * MC_AbilityCtx that supplies the caster's data, unit, host, position, facing, colour and the
 * tuned duration, amount, radius and count. Most forms follow one pattern: resolve a colour with
 * Col, play a burst and aura, apply a look or a string-keyed timed buff, then loop on Time.time
 * until the deadline passes or the caster dies. Inside that loop they do periodic work such as
 * draining, striking or stomping. Effects that must outlive the routine are started as separate
 * coroutines on MC_Redo.R or on the host.
 */
namespace GarneNo
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using Landfall.TABS;
    using Landfall.TABS.AI;
    using Landfall.TABS.GameMode;
    using Landfall.TABS.BodyPartEffects;
    using Landfall.TABS.Effect;
    using Landfall.TABS.GameState;
    using Landfall.TABS.Projectiles;

    public static partial class MC_Redo
    {
        private static partial class DragonBall
        {
            /// <summary>
            /// Duration is floored at one second and amount is read as a percentage, so amount 40
            /// gives bonus 0.4 and an aura scale of 1 + 0.4 * 0.35 = 1.14.
            /// </summary>
            internal static IEnumerator SuperSaiyan3(MC_AbilityCtx c)
            {
                Color gold = Col(c, MC_HeroKits.SsjGold); float dur = Mathf.Max(1f, c.duration); float bonus = c.amount / 100f;
                MC_HeroFx.Say(c.data, "THIS... IS... SUPER SAIYAN 3!", gold, 0.9f, 2f);
                FormBurst(c, gold, 1.5f, "SUPER SAIYAN 3"); Debris(c.Feet, gold, 1.5f);
                MC_AnimeKit.Aura(c, dur, gold, 1f + bonus * 0.35f, bonus, 0.4f);
                FormStay(c, gold, dur, MC_FormLook.Saiyan("Super Saiyan 3", gold), 1.5f);
                MC_Feel.RaiseDebris(c.Feet, 1.6f, dur, 20);
                // Each one-second tick drains 6 host energy, clamped at zero, and pulses a
                // shockwave and camera shake; a 5-second form pulses at elapsed 0 through 4, fewer
                // if the caster dies.
                float end = Time.time + dur;
                while (Time.time < end && Alive(c.data)) { if (c.host != null) c.host.energy = Mathf.Max(0f, c.host.energy - 6f);
                    MC_FxPlus.Shockwave(c.Feet, 0.5f, 3.5f, new Color(gold.r, gold.g, gold.b, 0.6f), 0.5f);
                    MC_CamShake.Shake(0.06f, 0.3f); yield return Wait(1f); }
            }

            /// <summary>
            /// All setup happens in the first step; the yield break only keeps the signature an
            /// IEnumerator so it is started like the other forms.
            /// </summary>
            internal static IEnumerator SuperSaiyanBlue(MC_AbilityCtx c)
            {
                Color blue = Col(c, MC_HeroKits.SsbBlue); float dur = Mathf.Max(1f, c.duration); float bonus = c.amount / 100f;
                MC_FxPlus.Glow(c.Pos, Color.white, 6f, 0.4f, true);
                FormBurst(c, blue, 1.2f, "SUPER SAIYAN BLUE");
                // The extra Aura argument here is 1.5 percent of the caster's max health, so a
                // 400-health unit passes 6.
                MC_AnimeKit.Aura(c, dur, blue, 1f + bonus * 0.3f, bonus, 0.5f, c.data.maxHealth * 0.015f);
                FormStay(c, blue, dur, MC_FormLook.Saiyan("Super Saiyan Blue", blue), 0.8f);
                yield break;
            }

            internal static IEnumerator UltraEgo(MC_AbilityCtx c)
            {
                Color purple = Col(c, MC_HeroKits.EgoPurple); float dur = Mathf.Max(1f, c.duration); float bonus = c.amount / 100f;
                MC_HeroFx.Say(c.data, "Ultra Ego.", purple, 1f, 1.5f);
                FormBurst(c, purple, 1.2f, "ULTRA EGO");
                MC_AnimeKit.Aura(c, dur, purple, 1f + bonus * 0.25f, bonus, 0.25f);
                FormStay(c, purple, dur, MC_FormLook.Simple(purple, true, 1.0f), 1.0f);
                MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.3f, 0.1f, 0.4f, 0.5f), dur, 15f, 1f, 1.5f);
                float end = Time.time + dur;
                // Damage is detected by comparing health with the previous frame, so healing
                // between frames shows as negative loss and is ignored rather than reducing
                // stacks.
                float lastHp = c.data.health;
                float stacks = 0f;
                while (Time.time < end && Alive(c.data))
                {
                    float lost = lastHp - c.data.health;
                    lastHp = c.data.health;
                    if (lost > 0f)
                    {
                        // Stacks grow by three times the fraction of max health lost and cap at
                        // 1.5; losing 50 of 500 health adds 0.1 * 3 = 0.3. The buff is set again
                        // on each hit with the remaining time, so it ends with the form.
                        stacks = Mathf.Min(1.5f, stacks + lost / Mathf.Max(1f, c.data.maxHealth) * 3f);
                        MC_TimedBuff.For(c.data)?.Set("mc_ultraego", 1f, stacks, 0f, end - Time.time);
                        // Only a single-frame loss above 5 percent of max health triggers the glow
                        // and shockwave, whose size grows with the current stacks.
                        if (lost > c.data.maxHealth * 0.05f)
                        {
                            MC_FxPlus.Glow(c.Pos, purple, 3f + stacks * 2f, 0.3f, true);
                            MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f + stacks * 2f, purple, 0.35f);
                        }
                    }
                    yield return null;
                }
            }

            internal static IEnumerator UltraInstinct(MC_AbilityCtx c)
            {
                Color silver = Col(c, new Color(0.85f, 0.9f, 1f)); float dur = Mathf.Max(1f, c.duration);
                // The raw amount becomes the dodge bonus, with an absolute expiry time rather than
                // a countdown.
                if (c.host != null) { c.host.dodgeBonus = c.amount; c.host.dodgeBonusUntil = Time.time + dur; }
                MC_FxPlus.Glow(c.Pos, Color.white, 7f, 0.4f, true);
                FormBurst(c, silver, 1.1f, "ULTRA INSTINCT");
                MC_AnimeKit.Aura(c, dur, silver, 1.35f, 0.3f, 0f);
                FormStay(c, silver, dur, NoHair(MC_FormLook.Preset("Ultra Instinct", silver)), 0.6f);
                float end = Time.time + dur;
                while (Time.time < end && Alive(c.data))
                {
                    yield return Wait(0.6f);
                    if (!Alive(c.data)) yield break;
                    // Because of the break, only the first foe returned is handled, giving one
                    // blink strike per 0.6-second tick.
                    foreach (DataHandler foe in Foes(c, c.Pos, CrossMax))
                    {
                        Vector3 anchor = c.Pos;
                        // The offset is perpendicular to the flattened line to the foe, 1.3 units
                        // to a random side, so the caster reappears beside the target rather than
                        // on it.
                        Vector3 side = Vector3.Cross(Vector3.up, Flat(foe.mainRig.position - anchor)) * (UnityEngine.Random.value < 0.5f ? 1.3f : -1.3f);
                        MC_FxPlus.GhostUnit(c.unit, Vector3.zero, silver, 0.3f);
                        // Teleport is given a displacement, not a position, here routed through
                        // SafeOffset from the current anchor.
                        MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(anchor, foe.mainRig.position + side - anchor));
                        MC_HeroKits.Strike(c, foe, 45f, Flat(foe.mainRig.position - c.Pos) * 8f, 3f, silver, MC_Element.Physical, false);
                        MC_Redo.Impact(foe.mainRig.position, silver, 0.9f, MC_Redo.ImpactStyle.Pierce); break;
                    }
                }
            }

            internal static IEnumerator Kaioken(MC_AbilityCtx c)
            {
                // Bonus has a floor of 0.2 even when amount is zero or negative, so every stage
                // still grants some speed and attack.
                Color red = Col(c, new Color(1f, 0.15f, 0.12f)); float secs = Mathf.Max(1f, c.duration); float bonus = Mathf.Max(0.2f, c.amount / 100f);
                MC_AnimeKit.Aura(c, secs, red, 1f);
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Kaioken", red), secs);
                string[] names = new string[] { "KAIOKEN!", "KAIOKEN TIMES THREE!", "KAIOKEN TIMES TEN!" };
                float[] move = new float[] { 1f + 0.3f * bonus, 1f + 0.5f * bonus, 1f + 0.8f * bonus };
                float[] attack = new float[] { 0.6f * bonus, 1f * bonus, 1.8f * bonus };
                float[] burn = new float[] { 1f, 2.5f, 5f };
                float start = Time.time;
                int level = -1;
                while (Time.time < start + secs && Alive(c.data))
                {
                    // The stage index splits the duration into thirds: with secs 9, elapsed 4
                    // gives (int)(4 / 9 * 3) = 1; Min keeps the index within the three-entry
                    // arrays.
                    int now = Mathf.Min(2, (int)((Time.time - start) / secs * 3f));
                    // The buff and effects are reapplied only on a stage change, using the
                    // remaining time as duration so each stage's buff ends at the same moment.
                    if (now != level)
                    {
                        level = now;
                        float left = start + secs - Time.time;
                        MC_TimedBuff.For(c.data)?.Set("mc_kaioken", move[level], attack[level], 0f, left);
                        MC_HeroFx.Say(c.data, names[level], red, 0.9f + level * 0.15f, 1.6f);
                        FormBurst(c, red, 0.8f + level * 0.35f, null);
                        MC_CombatHud.Flash(new Color(1f, 0.15f, 0.1f), 0.2f + level * 0.1f, 0.15f);
                        if (level == 2) { MC_Feel.RaiseDebris(c.Feet, 1.2f, left, 14); MC_Vfx.HitStop(0.06f); }
                    }
                    // Health burns by burn[level] percent of max health per second, scaled by
                    // deltaTime so frame rate does not matter, but only while above 10 percent;
                    // with 1000 max health, the third stage drains 50 per second.
                    if (c.data.health > c.data.maxHealth * 0.1f)
                        c.data.health -= c.data.maxHealth * burn[level] / 100f * Time.deltaTime;
                    yield return null;
                }
                // A surviving caster gets a short strain buff afterwards, with a 0.6 move value
                // and a negative attack value for 2.5 seconds.
                if (Alive(c.data))
                {
                    MC_TimedBuff.For(c.data)?.Set("mc_kaiostrain", 0.6f, -0.3f, 0f, 2.5f);
                    MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.85f, 0.85f, 0.85f, 0.5f), 2.5f, 12f, 0.7f, 1.4f);
                }
            }

            internal static IEnumerator MajinVegeta(MC_AbilityCtx c)
            {
                Color gold = Col(c, MC_HeroKits.SsjGold); Color purple = new Color(0.3f, 0.05f, 0.1f);
                float dur = Mathf.Max(1f, c.duration); float bonus = c.amount / 100f;
                MC_HeroFx.Say(c.data, "RAAAAAH!!", gold, 1.2f, 1.2f);
                FormBurst(c, gold, 1.3f, "MAJIN VEGETA");
                Dome(c.Pos, gold, 4f, 0.6f, 0.55f);
                // The opening blast's damage scales with amount: amount 50 gives 30 + 20 = 50
                // damage within radius 5.
                Blast(c, c.Pos, 5f, 30f + c.amount * 0.4f, 14f, 5f);
                MC_AnimeKit.Aura(c, dur, gold, 1f + bonus * 0.3f, bonus, Mathf.Min(0.5f, bonus * 0.25f), 0f, 1.2f);
                FormStay(c, gold, dur, MC_FormLook.Preset("Majin Vegeta", gold), 1.1f);
                if (c.data.head != null)
                {
                    // The face piece follows the head with an offset, so it tracks the head
                    // through the form; it is skipped when the unit has no head.
                    MC_FxAnim f = MC_FxPlus.GlowPiece(Head(c.data) + c.Forward * 0.2f, new Color(0.25f, 0.02f, 0.05f, 0.95f), 0.5f, dur, false);
                    f.follow = c.data.head; f.offset = Vector3.up * 0.12f + c.Forward * 0.15f;
                }
                // Crackle runs on MC_Redo.R, so it continues for the full duration after this
                // coroutine ends on the next line.
                MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, purple, dur, 0.1f, 1f));
                yield break;
            }

            internal static IEnumerator OrangePiccolo(MC_AbilityCtx c)
            {
                // Duration has a two-second floor here, unlike the one second used by most forms,
                // and amount becomes the aura's guard value as a fraction.
                Color orange = Col(c, new Color(1f, 0.5f, 0.15f)); float dur = Mathf.Max(2f, c.duration); float guard = c.amount / 100f;
                MC_HeroFx.Say(c.data, "HAAAAA!!", orange, 1.3f, 1.4f);
                FormBurst(c, orange, 1.5f, "ORANGE PICCOLO");
                MC_AnimeKit.Aura(c, dur, orange, 1f, guard, 0.35f);
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(orange, false, 0.8f), dur);
                if (c.unit != null) MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(1f, 0.5f, 0.2f), dur, 0.9f, 0f, 0.4f));
                // Giant growth is skipped when the host is already giant.
                if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(2f, dur));
                float end = Time.time + dur;
                float stomp = 20f + c.amount * 0.2f;
                while (Time.time < end && Alive(c.data))
                {
                    // The first stomp comes only after a 1.6-second wait, and the alive check
                    // after each wait keeps a dead caster from stomping; damage is 20 + amount *
                    // 0.2, e.g. 30 for amount 50, within radius 4.
                    yield return Wait(1.6f);
                    if (!Alive(c.data)) yield break;
                    Vector3 at = c.Feet;
                    MC_Redo.Impact(at, orange, 1.5f, MC_Redo.ImpactStyle.Ground);
                    MC_CamShake.Shake(0.12f, 0.2f);
                    foreach (DataHandler foe in Foes(c, at, 4f))
                        Hurt(c, foe, stomp, Flat(foe.mainRig.position - at) * 6f, 4f);
                }
            }


            /// <summary>
            /// Runs once rather than as a coroutine: it ensures the Namekian passive exists, then
            /// plays a one-off inflow, pillar and shockwave.
            /// </summary>
            internal static void NamekianBody(MC_AbilityCtx c)
            {
                MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Namekian, MC_HeroKits.NamekGreen);
                Color green = Col(c, MC_HeroKits.NamekGreen);
                MC_Redo.R.StartCoroutine(MC_HeroFx.Inflow(c.data.mainRig.transform, Vector3.zero, green, 0.8f, 2.5f));
                MC_FxPlus.Pillar(c.Feet, green, 0.8f, 3.5f, 0.7f);
                MC_Redo.Shockwave(c.Feet, green, 2.5f, 0.45f);
            }


            internal static void SaiyanBlood(MC_AbilityCtx c, AbAction a)
            {
                // The passive is configured only when Ensure returns one: option t1 feeds optionA,
                // amount becomes its value, and stacks are set to 3 when option t2 is off.
                MC_HeroPassive p = MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Saiyan, new Color(0.4f, 1f, 0.5f));
                if (p != null)
                {
                    p.optionA = MC_AbilityOptions.B(c, a.Name, "t1");
                    p.value = c.amount;
                    if (!MC_AbilityOptions.B(c, a.Name, "t2")) p.stacks = 3;
                }
                Color greenTail = new Color(0.4f, 1f, 0.5f);
                // The green glow follows the head for 1.2 seconds, offset forward from it.
                MC_FxAnim tail = MC_FxPlus.GlowPiece(Head(c.data) + c.Forward * 0.2f, greenTail, 0.6f, 1.2f, true);
                tail.follow = c.data.head; tail.offset = c.Forward * 0.15f;
                MC_FxPlus.Shockwave(c.Feet, 0.5f, 12f, new Color(greenTail.r, greenTail.g, greenTail.b, 0.5f), 0.9f);
            }

            internal static IEnumerator GreatApe(MC_AbilityCtx c)
            {
                // The local named transform is the form's duration in seconds, floored at two, not
                // a Transform.
                float transform = Mathf.Max(2f, c.duration);
                Color moon = new Color(0.95f, 0.97f, 1f);
                Color fur = new Color(1f, 0.35f, 0.20f);
                // Wind-up lasts the charge time with a 0.3-second floor, and the caster is held
                // 0.4 seconds longer than the moon takes to rise.
                float rise = Mathf.Max(0.3f, Charge(c, 0.8f));
                Hold(c, rise + 0.4f);
                GameObject ball = MC_Vfx.Orb(moon, 0.45f, true);
                Vector3 from = Hands(c, 0.5f) + Vector3.up * 0.5f;
                float t0 = Time.time;
                while (Time.time < t0 + rise && ball != null)
                {
                    float u = (Time.time - t0) / rise;
                    // The moon orb rises 14 units with ease-out 1 - (1 - u)^2, so halfway through
                    // the rise it is already 0.75 of the way up, at 10.5 units.
                    ball.transform.position = Vector3.Lerp(from, from + Vector3.up * 14f, 1f - (1f - u) * (1f - u));
                    yield return null;
                }
                // If the orb was destroyed early, the moon is placed at the full height instead.
                Vector3 high = ball != null ? ball.transform.position : from + Vector3.up * 14f;
                if (ball != null) UnityEngine.Object.Destroy(ball);
                MC_FxAnim orb = MC_FxPlus.GlowPiece(high, moon, 6f, transform, false);
                orb.inFrac = 0.05f; orb.outFrac = 0.1f;
                MC_FxPlus.Glow(high, Color.white, 14f, 0.4f, true);
                MC_Vfx.Flash(high, moon, 30f, 5f, 0.6f);
                // The moon visuals play even if the caster died during the rise; only the
                // transformation itself is cancelled.
                if (!Alive(c.data)) yield break;
                MC_HeroFx.Say(c.data, "RAAAAAARGH!!", fur, 1.4f, 2f);
                FormBurst(c, fur, 1.6f, "GREAT APE");
                MC_AnimeKit.Aura(c, transform, fur, 1f, c.amount / 100f, 0.3f);
                if (c.unit != null) MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(0.45f, 0.28f, 0.15f), transform, 0.85f, 0f, 0.4f));
                if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(2.2f, transform));
                MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.15f, 0.1f), transform);
                MC_CamShake.Shake(0.4f, 0.8f);
                float end = Time.time + transform;
                float nextBlast = Time.time + 1.2f;
                float nextStomp = Time.time + 2f;
                float blastDamage = c.amount * 1.2f;
                // The loop polls every 0.2 seconds, so the 2.2-second blast timer and the 3-second
                // stomp timer can fire up to that much late; each timer restarts from when it
                // fired.
                while (Time.time < end && Alive(c.data))
                {
                    if (Time.time >= nextBlast)
                    {
                        nextBlast = Time.time + 2.2f;
                        // A failed target search still uses up the blast slot, since nextBlast was
                        // already advanced.
                        DataHandler target = Target(c, 40f);
                        if (target != null)
                        {
                            Vector3 mouth = Head(c.data) + c.Forward * 0.8f;
                            MC_FxPlus.Glow(mouth, fur, 2f, 0.2f, true);
                            GameObject orbBall = MC_Vfx.Orb(new Color(1f, 0.6f, 0.3f), 0.8f, true);
                            // The shot aims at a lead position computed with the same 26 passed to
                            // KiShot, and on impact the callback deals an area blast of 1.2 times
                            // amount in radius 3.5.
                            MC_Redo.R.StartCoroutine(KiShot(c, orbBall, mouth, (Lead(target, mouth, 26f) - mouth), target, 26f, 45f, 30f, 0.8f, delegate(Vector3 at, DataHandler hit)
                            {
                                MC_Redo.Impact(at, fur, 2f, MC_Redo.ImpactStyle.Blast);
                                Dome(at, new Color(1f, 0.6f, 0.3f), 2.5f, 0.5f, 0.55f);
                                Blast(c, at, 3.5f, blastDamage, 14f, 5f);
                            }));
                        }
                    }
                    if (Time.time >= nextStomp)
                    {
                        nextStomp = Time.time + 3f;
                        Vector3 at = c.Feet;
                        MC_Redo.Impact(at, fur, 2f, MC_Redo.ImpactStyle.Ground);
                        MC_CamShake.Shake(0.15f, 0.25f);
                        foreach (DataHandler foe in Foes(c, at, 4.5f))
                            Hurt(c, foe, 30f, Flat(foe.mainRig.position - at) * 8f, 5f);
                    }
                    yield return Wait(0.2f);
                }
            }

            internal static IEnumerator Fusion(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.85f, 0.2f));
                if (c.host == null) yield break;
                // The search starts with a radius of at least 2 and shrinks best to each closer
                // candidate, so the nearest unit other than the caster wins; with radius 1,
                // candidates up to 2 away still qualify.
                DataHandler ally = null; float best = Mathf.Max(2f, c.radius);
                foreach (DataHandler cand in MC_AbilityKit.Near(c, c.Pos, best, true))
                {
                    float gap = (cand.mainRig.position - c.Pos).magnitude;
                    if (cand != c.data && cand.unit != null && gap <= best) { best = gap; ally = cand; }
                }
                // Without a partner the ability shows floating text and ends before any effect.
                if (ally == null) { MC_FloatText.Show(c.data.mainRig.transform, "NO FUSION PARTNER", col); yield break; }
                float dur = Mathf.Max(0.5f, c.duration);
                float dance = Mathf.Max(0.2f, Charge(c, 0.75f));
                Hold(c, dance + 0.2f);
                // The partner is stunned for the same span the caster is held, so neither moves
                // off during the dance.
                MC_HeroKits.Stun(ally, dance + 0.2f);
                MC_Redo.R.StartCoroutine(MC_HeroFx.Chant(c.data, new[] { "FU...", "SION...", "HA!!" }, dance / 2f, col, 1.1f));
                Vector3 side = Vector3.Cross(Vector3.up, c.Forward);
                float t0 = Time.time;
                while (Time.time < t0 + dance && Alive(c.data) && Alive(ally))
                {
                    float k = (Time.time - t0) / dance;
                    Vector3 goal = c.Pos + side * Mathf.Lerp(1.6f, 0.6f, k);
                    // Each 0.05-second step moves the partner a fifth of the remaining gap toward
                    // a point beside the caster, a point that closes from 1.6 to 0.6 units away.
                    MC_UnitOps.Teleport(ally, (goal - ally.mainRig.position) * 0.2f);
                    if (UnityEngine.Random.value < 0.4f) MC_Vfx.Lightning(c.Pos, ally.mainRig.position, col, 0.06f, 0.15f, 8, 0.3f);
                    MC_FxPlus.Glow((c.Pos + ally.mainRig.position) * 0.5f, col, 1f + k * 2f, 0.1f, true);
                    yield return Wait(0.05f);
                }
                // Fusion aborts if either dancer died or the partner lost its unit during the
                // dance.
                if (!Alive(c.data) || !Alive(ally) || ally.unit == null) yield break;
                MC_FxPlus.GhostUnit(ally.unit, Vector3.zero, col, 0.4f);
                MC_CombatHud.Flash(Color.white, 0.55f, 0.3f);
                MC_FxPlus.Glow(c.Pos, Color.white, 10f, 0.5f, true);
                Dome(c.Pos, Color.white, 2.5f, 0.6f, 0.7f);
                GameObject partner = ally.unit.gameObject;
                // The partner is hidden by deactivating its GameObject rather than destroyed, so
                // it can come back when the form ends.
                partner.SetActive(false);
                FormBurst(c, col, 1.4f, "FUSION");
                // The fused caster is healed by half of max health.
                MC_PFx.Heal(c.data, c.data.maxHealth * 0.5f);
                float bonus = Mathf.Max(0f, c.amount) / 100f;
                if (!c.host.giant) c.host.StartCoroutine(c.host.Giant(1.3f, dur));
                MC_AnimeKit.Aura(c, dur, col, 1f + bonus * 0.5f, bonus, Mathf.Min(0.6f, bonus * 0.3f));
                FormStay(c, col, dur, MC_FormLook.Simple(col, true, 1f), 1f);
                float end = Time.time + dur;
                while (Time.time < end && Alive(c.data)) yield return Wait(0.25f);
                // If the partner object was destroyed in the meantime, there is nothing to
                // restore.
                if (partner == null) yield break;
                partner.SetActive(true);
                Unit back = partner.GetComponent<Unit>();
                if (back != null && back.data != null && back.data.mainRig != null)
                {
                    // A surviving caster places the partner 1.5 units to its side; if the caster
                    // died, the restored partner takes damage above its health plus 99999 so it
                    // falls with the fusion.
                    if (Alive(c.data))
                    {
                        Vector3 at = c.Pos + Vector3.Cross(Vector3.up, c.Forward) * 1.5f;
                        MC_UnitOps.Teleport(back.data, at - back.data.mainRig.position);
                        MC_FxPlus.Glow(at, Color.white, 4f, 0.3f, true);
                        MC_Redo.Shockwave(MC_PFx.Ground(at), col, 3f, 0.45f);
                    }
                    else MC_PFx.Damage(back.data, back.data.health + 99999f, Vector3.up);
                }
            }


            internal static IEnumerator Multiform(MC_AbilityCtx c)
            {
                if (c.host == null) yield break;
                Color green = Col(c, MC_HeroKits.NamekGreen); int n = Mathf.Max(1, c.count);
                float charge = Charge(c, 0.3f); Hold(c, charge + 0.1f);
                MC_HeroFx.Say(c.data, "MULTIFORM!", green, 1f, 1.2f);
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, green, charge + 0.3f);
                Vector3 at = c.Pos;
                for (int i = 0; i < n; i++)
                {
                    // Copies are spread evenly around the caster, starting 90 degrees from facing:
                    // with n = 3 the angles are 90, 210 and 330 degrees at 1.8 units.
                    Vector3 side = Quaternion.AngleAxis(i * 360f / n + 90f, Vector3.up) * c.Forward * 1.8f;
                    MC_Redo.Streak(at, at + side, green, 0.6f);
                    MC_FxPlus.Glow(at + side, green, 2.2f, charge + 0.3f, false);
                }
                if (charge > 0f) yield return Wait(charge);
                if (!Alive(c.data)) yield break;
                // The amount passed to SummonCopies is clamped to 5 through 100, and the alive
                // check before it means the caster's death during the charge cancels the summon.
                c.host.SummonCopies(c.bp, n, c.Pos, Mathf.Clamp(c.amount, 5f, 100f), MC_HeroKits.NamekGreen);
                MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.9f, 0.9f, 0.95f, 0.6f), 0.6f, 60f, 1.2f, 0.5f);
                MC_FxPlus.Glow(c.Pos, Color.white, 4f, 0.25f, true);
                MC_Redo.Shockwave(c.Feet, green, 3f, 0.45f);
            }

            internal static IEnumerator WeightsOff(MC_AbilityCtx c)
            {
                MC_TimedBuff t = MC_TimedBuff.For(c.data);
                // An existing mc_weights buff makes the ability do nothing, so it runs once per
                // unit while that buff lasts; when there is no MC_TimedBuff the check is skipped
                // and no buff is set.
                if (t != null && t.Has("mc_weights")) yield break;
                // Worn cape, turban and cloak renderers are hidden unless c.dry is set.
                if (!c.dry) foreach (Renderer piece in MC_HeroKits.Worn(c, new[] { "cape", "turban", "cloak" })) piece.enabled = false;
                float relief = Mathf.Max(0f, c.amount) / 100f;
                // Amount 30 gives relief 0.3, so the buff values are 1.3 and 0.3, lasting 99999
                // seconds.
                t?.Set("mc_weights", 1f + relief, relief, 0f, 99999f);
                Color cloth = new Color(0.92f, 0.92f, 0.88f);
                GameObject cape = Prop(null, PrimitiveType.Cube, cloth, c.Pos + Vector3.up * 0.3f - c.Forward * 0.4f, new Vector3(0.9f, 1.1f, 0.12f));
                GameObject turban = Prop(null, PrimitiveType.Cylinder, cloth, Head(c.data) + Vector3.up * 0.1f, new Vector3(0.45f, 0.16f, 0.45f));
                // The props destroy themselves after five seconds, and the null checks in the fall
                // loop cover any earlier removal.
                UnityEngine.Object.Destroy(cape, 5f); UnityEngine.Object.Destroy(turban, 5f);
                Vector3 capeLand = c.Feet - c.Forward * 0.9f;
                Vector3 turbanLand = c.Feet + Vector3.Cross(Vector3.up, c.Forward) * 0.9f;
                Vector3 f1 = cape.transform.position, f2 = turban.transform.position;
                float t0 = Time.time;
                while (Time.time < t0 + 0.3f)
                {
                    // Squaring u gives ease-in, so the props fall slowly and then fast over 0.3
                    // seconds, with the cape tipping to 90 degrees as it lands.
                    float u = (Time.time - t0) / 0.3f; u *= u;
                    if (cape != null) { cape.transform.position = Vector3.Lerp(f1, capeLand + Vector3.up * 0.06f, u); cape.transform.rotation = Quaternion.Euler(Mathf.Lerp(0f, 90f, u), 0f, 0f) * Quaternion.LookRotation(c.Forward); }
                    if (turban != null) turban.transform.position = Vector3.Lerp(f2, turbanLand + Vector3.up * 0.08f, u);
                    yield return null;
                }
                // Craters and debris play at both landing spots even if the caster died during the
                // fall; only the closing glow and line need a living caster.
                foreach (Vector3 land in new[] { capeLand, turbanLand })
                {
                    MC_HeroFx.Crater(land, 1.1f, new Color(0f, 0f, 0f, 0f), -1f);
                    Debris(land, cloth, 0.8f);
                }
                MC_WorldText.Show(c.Feet + Vector3.up * 0.5f, "THUD", new Color(0.8f, 0.8f, 0.75f), 1f, 1.2f);
                MC_Feel.RaiseDebris(c.Feet, 1f, 1.2f, 16);
                MC_CamShake.Shake(0.30f, 0.40f);
                if (Alive(c.data))
                {
                    Color green = Col(c, MC_HeroKits.NamekGreen);
                    MC_FxPlus.Glow(c.Pos, green, 3f, 0.3f, true);
                    MC_Redo.Shockwave(c.Feet, green, 3f, 0.45f);
                    MC_Redo.AuraBurst(c.data.mainRig.transform, green, 0.8f);
                    MC_HeroFx.Say(c.data, "Much better.", green, 0.8f, 1.5f);
                }
            }
        }
    }
}
