using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JujutsuA
        {
            internal static IEnumerator FlashVoid(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.6f, 0.75f, 1f));
                float r = Mathf.Max(2f, c.radius);
                // For those with awareness of the domain, it is action from minus 0.2 seconds:
                // he readies the Infinity WELL BEFORE we see him move.
                float anticipation = MC_AnimeKit.Charge(c, 0.3f);
                // A charge time of zero skips the whole wind-up and flashes at once.
                if (anticipation > 0f)
                {
                    MC_AnimeKit.Root(c, anticipation);
                    // The hand glow outlasts the wait by 0.05 s, so it has not faded before the
                    // flash.
                    Hold(Hand(c), col, 1.2f, anticipation + 0.05f, true);
                    MC_FxPlus.Shockwave(c.Feet, r * 0.5f, 0.3f, col, anticipation);
                    yield return new WaitForSeconds(anticipation);
                }
                // Checked again after the wait, and the position is read only after it, because he
                // may have moved or died.
                if (!Ok(c)) yield break;
                Vector3 p = c.Pos;
                // A pale BOOM through his own domain — the warning after which there is nothing.
                MC_FxAnim domeWhite = MC_FxPlus.Piece("MC_VoidFlash", MC_FxPlus.Dome,
                    MC_HeroFx.Starfield, new Color(0.75f, 0.85f, 1f, 0.9f), MC_PFx.Ground(p), Quaternion.identity, 0.35f);
                // The dome grows from 30 percent to the full radius.
                domeWhite.from = Vector3.one * r * 0.3f; domeWhite.to = Vector3.one * r;
                domeWhite.inFrac = 0.1f; domeWhite.outFrac = 0.4f; domeWhite.easePow = 8f;
                MC_CombatHud.Flash(new Color(0.02f, 0.02f, 0.08f), 0.85f, 0.35f);
                MC_FxPlus.Glow(p + Vector3.up, new Color(0.9f, 0.95f, 1f), r * 2f, 0.3f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.5f, r, Color.white, 0.5f);
                MC_Waves.Ring(p, r, 0.5f, 0.1f);
                MC_WorldText.Show(p + Vector3.up * 3f, "0.2 SECONDS", col, 1.3f, 1.5f);
                float hold = Mathf.Max(0.5f, c.duration);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, p, r))
                {
                    MC_HeroKits.Stun(foe, hold);
                    // Held until an absolute time, matching the stun length; hold is at least 0.5
                    // s.
                    MC_Freeze.HoldUnit(foe, c, Time.time + hold, false);
                    MC_HeroKits.Overload(foe, hold);   // “action 0.2 seconds before” — cause runs ahead of effect
                }
            }

            internal static void SelfCost(MC_AbilityCtx c, float percent)
            {
                // Zero or negative percent, or a caster no longer valid, means no cost and no
                // blood.
                if (percent <= 0f || !Ok(c)) return;
                // Health is floored at 1, so the cost can never kill him. For example, max 200 at
                // 10 percent removes 20, and a caster at 15 health drops to 1.
                c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * percent / 100f);
                MC_SeriesLook.Blood(MC_HeroKits.Head(c.data), 0.5f);
            }

            internal static void Speech(MC_AbilityCtx c, int kind)
            {
                // Any kind other than 0 or 1 is treated as the explosion.
                Color col = MC_AnimeKit.Col(c, kind == 0 ? new Color(0.6f, 0.4f, 1f)
                    : kind == 1 ? new Color(0.65f, 0.35f, 0.95f) : new Color(1f, 0.5f, 0.2f));
                float range = Mathf.Max(2f, c.radius);
                Transform mouth = HeadT(c.data);
                // The voice travels outward from his head; whatever he says lands on each foe as it arrives.
                string said = kind == 0 ? "Get crushed." : kind == 1 ? "Don't move." : "Explode.";
                MC_HeroFx.Say(c.data, said, col, 1f, 1.3f);
                MC_SeriesLook.SpeechMark(c.data, col, range);   // the words already left him at his head
                Hold(mouth, col, 1.4f, 0.4f, true);
                // Three rings, each larger and fainter than the last (alpha 0.8, 0.6, 0.4).
                for (int i = 0; i < 3; i++)
                    MC_FxRework.Ring(mouth.position, Vector3.up, new Color(col.r, col.g, col.b, 0.8f - i * 0.2f),
                        0.4f + i * 0.3f, range * (0.7f + i * 0.15f), 0.45f + i * 0.12f);
                MC_Waves.Ring(mouth.position, range, 0.5f, 0.08f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, range, col, 0.5f);
                Vector3 from = c.Pos;
                // amount and secs are read once here, so every delayed hit uses the values from
                // the moment the words were spoken.
                float amount = c.amount, secs = Mathf.Max(0.3f, c.duration);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, from, range))
                {
                    DataHandler h = foe;
                    // The effect reaches each foe after its distance divided by 40: a foe 10 units
                    // away is hit 0.25 s later. Caster and foe can both die during that delay, so
                    // both are checked again inside.
                    MC_PQ.Later((h.mainRig.position - from).magnitude / 40f, delegate
                    {
                        if (!MC_PFx.Alive(h) || !MC_PFx.Alive(c.data)) return;
                        Vector3 p = h.mainRig.position;
                        Vector3 ground = MC_PFx.Ground(p);
                        if (kind == 0)
                        {   // Release — crushing pressure pressing it down
                            MC_SeriesLook.PressureSlab(ground, 1.2f);     // a crushing slab over it
                            MC_AnimeKit.Hurt(c, h, amount, Vector3.down * 10f, 0f);
                            MC_UnitOps.Impulse(h, Vector3.down * 12f);
                            MC_HeroKits.Stun(h, secs);
                            MC_HeroFx.Crater(ground, 1.3f, new Color(col.r, col.g, col.b, 0.6f));
                            Debris(ground, col, 0.8f);
                        }
                        else if (kind == 1)
                        {   // Restrictions — the “DON’T MOVE” that holds him in place
                            MC_HeroKits.Stun(h, secs);
                            MC_Freeze.HoldUnit(h, c, Time.time + secs, false);
                            MC_SeriesLook.GreyOut(h, secs);
                            // The two rings sit at 0.2 below and 0.3 above the body centre.
                            for (int i = 0; i < 2; i++)   // two heavy glyph rings weigh down on him
                            {
                                MC_FxAnim speech = MC_FxPlus.Piece("MC_SpeechBind", MC_FxPlus.Quad, MC_FxPlus.RingTex, col,
                                    p, Quaternion.Euler(90f, 0f, 0f), secs);
                                speech.follow = h.mainRig.transform; speech.offset = Vector3.up * (i * 0.5f - 0.2f);
                                speech.from = Vector3.one * 2.2f; speech.to = Vector3.one * 1.2f;
                                speech.inFrac = 0.05f; speech.outFrac = 0.15f; speech.easePow = 8f;
                            }
                        }
                        else
                        {   // Explosion — the target detonates where it stands: wind-up then an airburst
                            Hold(h.mainRig.transform, col, 1.8f, 0.14f, false);
                            // Fires 0.12 s into the 0.14 s wind-up glow, so the airburst lands
                            // just as the glow ends. Only the target is checked again here, not
                            // the caster.
                            MC_PQ.Later(0.12f, () =>
                            {
                                if (!MC_PFx.Alive(h)) return;
                                Vector3 at = h.mainRig.position;
                                MC_Fx3.Fireball(at, 1.6f, col);
                                Impact(at, col, 1.2f, ImpactStyle.Blast);
                                MC_AnimeKit.Hurt(c, h, amount, Flat(at - from) * 8f, 4f);
                            });
                        }
                    });
                }
                // Binding costs nothing; crush and explode each take c.count percent of max
                // health.
                if (kind != 1) SelfCost(c, c.count);   // each usage drains his own health
            }

            internal static IEnumerator Volcano(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.4f, 0.05f));
                DataHandler foe = MC_AnimeKit.Target(c, 30f);
                float anticipation = MC_AnimeKit.Charge(c, 0.6f);
                // Aims at where the target is expected to be once the charge ends; with no target
                // the eruption lands 8 units ahead.
                Vector3 at = MC_PFx.Ground(foe != null ? Lead(foe, anticipation) : c.Pos + c.Forward * 8f);
                float size = Mathf.Max(1.5f, c.radius);
                if (anticipation > 0f)
                {
                    // He draws it UP OUT OF THE GROUND: heat leaks, cracks answer him
                    MC_FxPlus.GroundGlow(null, at, fire, size * 2.2f, anticipation + 0.2f).pulse = 0.4f;
                    for (int i = 0; i < 7; i++)
                    {
                        // Seven cracks 51 degrees apart cover about 357 degrees, with up to 10
                        // degrees of jitter each.
                        Vector3 ang = Quaternion.AngleAxis(i * 51f + UnityEngine.Random.Range(-10f, 10f), Vector3.up) * Vector3.forward;
                        // The midpoint is pushed sideways by up to 0.4 units, so each crack is a
                        // bent three-point line.
                        Vector3 end = at + ang * size * 0.5f + Quaternion.AngleAxis(90f, Vector3.up) * ang * UnityEngine.Random.Range(-0.4f, 0.4f);
                        MC_FxPlus.Beam(new[] { at + Vector3.up * 0.05f, end + Vector3.up * 0.05f,
                            at + ang * size + Vector3.up * 0.05f }, fire, 0.15f, anticipation + 0.3f, 0.7f);
                    }
                    MC_Feel.RaiseDebris(at, 0.6f, anticipation);
                    MC_CamShake.Shake(0.1f, anticipation);
                    yield return new WaitForSeconds(anticipation);
                }
                // The caster can die or lose the cast during the charge.
                if (!Ok(c)) yield break;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                    MC_Fx3.RockSpike(at + dir * size * 0.65f, UnityEngine.Random.Range(1.4f, 2.4f), 0.9f, 2.5f);
                }
                MC_FxPlus.Glow(at + Vector3.up, Color.white, size * 1.6f, 0.2f, true);
                MC_FxPlus.Pillar(at, fire, size * 0.6f, 14f, 1.3f);
                // Eruption scale is half the radius, kept within 1 to 3: radius 8 gives 3.
                MC_FxPlus.Eruption(at, fire, Mathf.Clamp(size / 2f, 1f, 3f), true);   // a mushroom of fire
                MC_Fx3.FlameJet(at, Vector3.up, 9f, 40f, fire, 0.9f, 1.8f);
                MC_FxPlus.Streaks(at + Vector3.up, new Color(1f, 0.55f, 0.1f), 30, 14f, 1.2f, 0.18f, 3f);
                MC_FxPlus.Shockwave(at, 0.4f, size * 1.8f, fire, 0.5f);
                MC_Waves.Ring(at + Vector3.up, size * 1.5f, 0.5f, 0.1f);
                MC_Feel.Scar(at, size, MC_Element.Fire);
                MC_CamShake.Shake(0.4f, 0.4f);
                foreach (DataHandler f in MC_AnimeKit.Foes(c, at + Vector3.up, size))
                {
                    MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - at) * 4f, 14f);
                    MC_AnimeKit.Burn(c, f, 25f, Mathf.Max(0.5f, c.duration));
                }
            }

            internal static IEnumerator EmberInsects(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.5f, 0.15f));
                List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(3f, c.radius));
                // With no foe in range there are no insects and no flames.
                if (foes.Count == 0) yield break;
                int n = Mathf.Clamp(c.count, 1, 20);
                // every insect is born from one place on him: his IDLE FLAMES, his fingertip — twenty
                // independent things flying at a target is something that cannot be parried
                MC_FxPlus.Flames(c.data.mainRig.transform, fire, 0.6f, 60f, 2f, 0.5f, 0.4f);
                for (int i = 0; i < n; i++)
                {
                    // Stops launching the rest once the caster is no longer valid; insects already
                    // in flight keep going.
                    if (!Ok(c)) yield break;
                    Vector3 start = c.Pos - c.Forward * 0.4f + Vector3.up * UnityEngine.Random.Range(0.6f, 1.6f)
                        + UnityEngine.Random.insideUnitSphere * 0.7f;
                    // Targets are dealt out in turn from the list taken at cast time: 5 insects
                    // and 2 foes go 0,1,0,1,0.
                    R.StartCoroutine(Insect(c, foes[i % foes.Count], start, fire));
                    yield return new WaitForSeconds(0.06f);
                }
            }

            internal static IEnumerator Insect(MC_AbilityCtx c, DataHandler t, Vector3 start, Color fire)
            {
                GameObject bug = MC_Vfx.Orb(fire, 0.2f, true);
                bug.transform.position = start;
                MC_FxPlus.Flames(bug.transform, fire, 3f, 35f, 0.3f, 0.08f, 0.15f);  // it IS a living ember
                float phase = UnityEngine.Random.value * 6f;
                float speed = UnityEngine.Random.Range(12f, 16f);      // fast enough that SPEED is the weapon
                // With no target, the insect heads for a point 10 units ahead. The last known
                // position is kept, so if the target dies the insect still flies to where it was.
                Vector3 last = t != null ? t.mainRig.position : start + c.Forward * 10f;   // if it dies early, COMMIT
                float t0 = Time.time;
                Vector3 p = start;
                // Lifetime is capped at 2.5 s, about 30 to 40 units at 12 to 16 units per second.
                // On timeout it detonates wherever it is.
                while (bug != null && Time.time < t0 + 2.5f)
                {
                    if (MC_PFx.Alive(t)) last = t.mainRig.position;
                    Vector3 to = last - p;
                    if (to.magnitude < 0.7f) break;
                    Vector3 dir = to.normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                    float age = Time.time - t0;
                    // erratic in two planes — it never flies a straight line, which is what “insect” means
                    float wobble = Mathf.Clamp01(to.magnitude / 6f);
                    p += (dir + side * Mathf.Sin(age * 14f + phase) * 0.9f * wobble
                          + Vector3.up * Mathf.Cos(age * 11f + phase) * 0.5f * wobble) * speed * Time.deltaTime;
                    bug.transform.position = p;
                    yield return null;
                }
                if (bug != null) UnityEngine.Object.Destroy(bug);
                MC_Fx3.Fireball(p, 1.3f, fire);
                // The burst hits every foe within 1.6 of where the insect stopped, not only its
                // own target.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, p, 1.6f))
                {
                    MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - p) * 3f, 1f);
                    MC_AnimeKit.Burn(c, f, 10f, 2f);
                }
            }

            /// A spike of solid flesh that drives out, holds, and withdraws.
            internal static IEnumerator Spike(Vector3 from, Vector3 dir, float length, float thick, float hold)
            {
                GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed so the spike only shows and never pushes units; damage
                // comes from the caller.
                UnityEngine.Object.Destroy(obj.GetComponent<Collider>());
                obj.name = "MC_FleshSpike";
                MeshRenderer mr = obj.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                mpb.SetColor("_Color", Flesh);
                mr.SetPropertyBlock(mpb);
                // Growing takes 0.08 s and withdrawing 0.12 s, so the object lives 0.12 s longer
                // than needed. This backstop removes it even if the coroutine is stopped early.
                UnityEngine.Object.Destroy(obj, 0.12f + hold + 0.2f);
                // Turns the cylinder's up axis onto dir.
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir);
                float t = 0f;
                while (t < 0.08f && obj != null)   // drives OUT and is already black
                {
                    t += Time.deltaTime;
                    float l = length * Mathf.Clamp01(t / 0.08f);
                    // The primitive cylinder is 2 units tall and centred, so a Y scale of l*0.5
                    // gives length l, and centring at from+dir*l/2 keeps its base on from.
                    obj.transform.SetPositionAndRotation(from + dir * l * 0.5f, rot);
                    // The 0.01 floor avoids a zero scale on the first and last frames.
                    obj.transform.localScale = new Vector3(thick, Mathf.Max(0.01f, l * 0.5f), thick);
                    yield return null;
                }
                if (obj != null)   // its raw tip glows a dark red while it holds
                    MC_FxPlus.Glow(from + dir * length, new Color(0.45f, 0.02f, 0.05f, 0.9f), thick * 3f, hold, false);
                yield return new WaitForSeconds(hold);
                t = 0f;   // and withdraws — it does not linger as scenery
                while (t < 0.12f && obj != null)
                {
                    t += Time.deltaTime;
                    float l = length * (1f - Mathf.Clamp01(t / 0.12f));
                    obj.transform.SetPositionAndRotation(from + dir * l * 0.5f, rot);
                    obj.transform.localScale = new Vector3(thick, Mathf.Max(0.01f, l * 0.5f), thick);
                    yield return null;
                }
                if (obj != null) UnityEngine.Object.Destroy(obj);
            }

            internal static IEnumerator BodyRepel(MC_AbilityCtx c)
            {
                // FLESH SHOT OUT TOWARD WHAT HE AIMS AT (the nearest foe is only the fallback) — and a blow
                // that catches IN THE CONE HITS: he does not fire at the air in front of a running man
                float reach = Mathf.Max(2f, c.radius);
                // The aim target may be up to 3 units beyond the cone's reach, so the spikes can
                // point at a foe the cone does not catch.
                DataHandler near = MC_AnimeKit.Target(c, reach + 3f);
                Vector3 from = Hand(c).position, aim = near != null ? (near.mainRig.position - from).normalized : c.Forward;
                Vector3 flat = Flat(aim);
                int n = Mathf.Clamp(c.count, 3, 16);
                List<DataHandler> inCone = new List<DataHandler>();
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, c.Pos, reach + 0.5f))
                    if (Vector3.Angle(flat, Flat(foe.mainRig.position - c.Pos)) <= 50f) inCone.Add(foe);
                MC_HeroFx.Say(c.data, "Body Repel.", MC_HeroKits.SoulGrey, 0.8f, 1f);
                // his flesh HINGES OPEN at his hand, THEN fires — not a cone that simply exists
                MC_FxPlus.Glow(from, Flesh, 1.4f, 0.15f, true);
                MC_FxPlus.Streaks(from, new Color(0.6f, 0.08f, 0.12f), 16, 6f, 0.3f, 0.08f, 1f);
                for (int i = 0; i < n; i++)
                {   // shot forward in a tight cone: one per aimed target (the spikes seek them out), rest random
                    Vector3 d; float l;
                    if (i < inCone.Count && MC_PFx.Alive(inCone[i]))
                    {
                        // Adding 0.6 makes the aimed spike run through the target instead of
                        // stopping at its centre.
                        Vector3 to = inCone[i].mainRig.position - from; d = to.normalized; l = to.magnitude + 0.6f;
                    }
                    else
                    {
                        d = (Quaternion.AngleAxis(UnityEngine.Random.Range(-40f, 40f), Vector3.up)
                             * Quaternion.AngleAxis(UnityEngine.Random.Range(-15f, 15f), Vector3.Cross(Vector3.up, flat)) * aim).normalized;
                        l = reach * UnityEngine.Random.Range(0.6f, 1f);
                    }
                    R.StartCoroutine(Spike(from, d, l, UnityEngine.Random.Range(0.14f, 0.26f), 0.4f));
                    // One short pause at the halfway spike splits the volley in two bursts: with n
                    // = 8 the break comes after spike 4.
                    if (i == n / 2) yield return new WaitForSeconds(0.06f);
                }
                // once the spikes reach their peak, everything caught in the cone is hit and pinned
                yield return new WaitForSeconds(0.06f);
                // Every foe in the cone is hurt, even those beyond n that got no aimed spike.
                foreach (DataHandler f in inCone)
                    if (MC_PFx.Alive(f))
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f);
                        // The 0.35 s hold ends before the 0.4 s wait below, so the push lands once
                        // the foe is free to move.
                        MC_Freeze.HoldUnit(f, c, Time.time + 0.35f, false);
                        MC_SeriesLook.Blood(f.mainRig.position, 0.8f);   // what a Body Repel crush LOOKS like
                    }
                // …then flung hard away from the centre
                yield return new WaitForSeconds(0.4f);
                foreach (DataHandler f in inCone)
                    if (MC_PFx.Alive(f)) MC_UnitOps.Impulse(f, Flat(f.mainRig.position - c.Pos) * 8f + Vector3.up * 2f);
            }

            internal static IEnumerator IdleTransfiguration(MC_AbilityCtx c)
            {
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius) + 2f);
                if (t == null) yield break;
                Color soul = MC_AnimeKit.Col(c, new Color(0.45f, 0.6f, 0.75f));
                Lunge(c, t, soul, 0.9f);
                MC_FxPlus.Glow(Hand(c).position, soul, 1.6f, 0.3f, true);
                // The 0.7 s hold covers the 0.6 s exchange below.
                MC_Freeze.HoldUnit(t, c, Time.time + 0.7f, false);
                if (t.unit != null) MC_FxRework.Go(MC_FxPlus.TintBody(t.unit, new Color(0.4f, 0.5f, 0.65f), 1.5f, 0.6f, 10f, 0.4f));
                Transform body = t.mainRig.transform;
                for (int i = 0; i < 3; i++)      // a SLOW EXCHANGE: the soul goes OUT ...
                {
                    MC_FxAnim ring = MC_FxPlus.Piece("MC_SoulRing", MC_FxPlus.Quad, MC_FxPlus.RingTex, soul, body.position, Quaternion.identity, 0.6f);
                    ring.follow = body; ring.billboard = true;
                    // Rings start at 3, 4 and 5 units and shrink to 0.4, each appearing a little
                    // later than the one before.
                    ring.from = Vector3.one * (3f + i); ring.to = Vector3.one * 0.4f;
                    ring.inFrac = 0.15f + i * 0.1f; ring.outFrac = 0.1f; ring.easePow = 2f;
                }
                // … and a WRONG soul comes back IN, inverted against it, for the transfiguration to seat
                float end = Time.time + 0.6f;
                // About ten dark beams over 0.6 s, one every 0.06 s; stops early if the target
                // dies.
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    Vector3 p = body.position + UnityEngine.Random.insideUnitSphere * 0.5f;
                    Vector3 sd = UnityEngine.Random.onUnitSphere * 0.25f;
                    MC_FxPlus.Beam(new[] { p - sd, p + sd }, new Color(0.1f, 0.05f, 0.1f, 0.9f), 0.04f, 1.2f, 0.7f);
                    yield return new WaitForSeconds(0.06f);
                }
                // The transfiguration lands only if both are still valid after the exchange.
                if (!MC_PFx.Alive(t) || !Ok(c)) yield break;
                // the new soul is in, and the body changes:
                Vector3 p2 = t.mainRig.position;
                MC_ReshapeMoves.Victim(c, t, soul);
                MC_AnimeKit.Hurt(c, t, c.amount, Vector3.up * 2f, 2f);
                MC_SeriesLook.Blood(p2, 1.4f);
                MC_FxPlus.Glow(p2, soul, 3f, 0.3f, true);
                Impact(p2, soul, 1.2f, ImpactStyle.Dark);    // the transfiguration landing — folded in
                MC_HeroFx.ImpactFrame(p2, soul, 0.8f);
            }

            // Instant Spirit Body of Distorted Killing: after a short sealing charge, flesh spikes burst out
            // of him and around him, and he takes a stronger form with blades and spines jutting from his
            // body until the duration runs out.
            internal static IEnumerator SpiritBody(MC_AbilityCtx c)
            {
                float secs = Mathf.Max(1f, c.duration);
                Color col = MC_AnimeKit.Col(c, MC_HeroKits.SoulGrey);
                // the transformation has length: the body seals itself, SLOWLY, before the monster exists
                float charge = MC_AnimeKit.Charge(c, 0.4f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, Flesh, charge, 0.6f, 20f, 0.4f));
                    MC_FxPlus.Shockwave(c.Feet, 2.5f, 0.3f, col, charge);
                    yield return new WaitForSeconds(charge);
                }
                if (!Ok(c)) yield break;
                Vector3 p = c.Pos;
                // a birth, not a trick: spikes burst out of him in every direction, and a ring of flesh
                // spires erupts from the ground around him
                for (int i = 0; i < 10; i++)
                    R.StartCoroutine(Spike(p, UnityEngine.Random.onUnitSphere,
                        UnityEngine.Random.Range(1f, 1.8f), 0.14f, 0.2f));
                for (int i = 0; i < 8; i++)
                {
                    Vector3 dirA = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                    // The ring of spires stands 2.2 units out, inside the 2.8 burst radius.
                    Vector3 at = MC_PFx.Ground(p + dirA * 2.2f);
                    R.StartCoroutine(Spike(at, (Vector3.up + dirA * 0.3f).normalized,
                                           UnityEngine.Random.Range(1.2f, 2f), 0.22f, 0.5f));
                }
                // Foes in the burst take a fixed 40 whatever c.amount is.
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, p, 2.8f))
                    MC_AnimeKit.Hurt(c, foe, 40f, Flat(foe.mainRig.position - p) * 10f, 3f);
                MC_HeroFx.Say(c.data, "Instant Spirit Body of Distorted Killing.", col, 0.7f, 2f);
                MC_HeroFx.ImpactFrame(p, col, 1f);   // the single instant it happens
                MC_Waves.Ring(p, 5f, 0.5f, 0.1f);
                MC_FxPlus.Pillar(c.Feet, col, 1f, 7f, 0.8f);
                // a bigger-hitting state, with its own form look
                MC_AnimeKit.Aura(c, secs, col, 1.25f, c.amount / 100f);
                if (c.unit != null) MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Instant Spirit Body", col), secs);
                List<GameObject> parts = new List<GameObject>();
                Transform b = c.data.mainRig.transform;
                for (int i = 0; i < 4; i++)     // a spirit forming out of the body: blades and jutting spine
                {
                    // i = 0 and 1 are the two blades, i = 2 and 3 the two spines, with even
                    // indices on the left.
                    float side = i % 2 == 0 ? -1f : 1f;
                    bool blade = i < 2;
                    GameObject o = GameObject.CreatePrimitive(blade ? PrimitiveType.Cube : PrimitiveType.Cylinder);
                    UnityEngine.Object.Destroy(o.GetComponent<Collider>());
                    o.name = blade ? "MC_MahitoBlade" : "MC_MahitoSpine";
                    // Parented with local values, so the parts follow the body and their placement
                    // is relative to it.
                    o.transform.SetParent(b, false);
                    o.transform.localPosition = blade ? new Vector3(side * 0.6f, 0, 0.4f) : new Vector3(side * 0.35f, 0.55f, -0.1f);
                    o.transform.localRotation = blade ? Quaternion.Euler(75f, side * 15f, 0f) : Quaternion.Euler(-30f, 0f, side * 40f);
                    o.transform.localScale = blade ? new Vector3(0.05f, 1.2f, 0.22f) : new Vector3(0.1f, 0.3f, 0.1f);
                    MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                    mpb.SetColor("_Color", blade ? new Color(0.84f, 0.84f, 0.88f) : new Color(0.7f, 0.68f, 0.7f));
                    o.GetComponent<MeshRenderer>().SetPropertyBlock(mpb);
                    parts.Add(o);
                }
                MC_FxPlus.Puffs(b, new Color(0.4f, 0.45f, 0.55f, 0.45f), secs, 14f, 0.9f, 1f);
                float end = Time.time + secs;
                while (Time.time < end && Ok(c)) yield return new WaitForSeconds(0.25f);
                // The parts hang off the body and may already be gone with it.
                foreach (GameObject o in parts) if (o != null) UnityEngine.Object.Destroy(o);
            }

            internal static IEnumerator InvertedSpear(MC_AbilityCtx c)
            {
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius) + 3f);
                if (t == null) yield break;
                Color blade = MC_AnimeKit.Col(c, new Color(0.75f, 0.8f, 0.9f));
                Lunge(c, t, new Color(0.25f, 0.25f, 0.3f), 1.3f);
                if (!MC_PFx.Alive(t)) yield break;
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                Vector3 at = t.mainRig.position;
                // SIMULTANEOUS WITH IMPACT: the spear forms ON the strike and strikes DIRECTLY — there is no
                // window in which it could have been parried. The thrust line, a blade-white core, and the
                // label on the target the instant it lands
                Vector3 tip = at + Vector3.up * 0.2f, tail = at - dir * 1.8f + Vector3.up * 0.2f;
                MC_FxPlus.Beam(new[] { tail, tip + dir * 3f }, new Color(0.12f, 0.12f, 0.15f, 0.95f), 0.14f, 0.45f, 0.7f);
                MC_FxPlus.Beam(new[] { tail, tip + dir * 3f }, Color.white, 0.035f, 0.3f, 0.7f);
                MC_Redo.Slash(at, dir, blade, 2.5f, SlashStyle.Thrust);
                MC_FxPlus.Glow(at, Color.white, 2.5f, 0.2f, true);
                MC_ProjFx.Shards(at, new Vector3(1.6f, 1.8f, 1.6f), new Color(0.75f, 0.85f, 1f), 18, 6f);
                MC_ProjFx.Glass(at);
                MC_FxRework.Ring(at, dir, blade, 0.3f, 2f, 0.3f);
                MC_FxPlus.Streaks(at + dir * 0.5f, blade, 20, 12f, 0.3f, 0.07f, 0f);
                // IgnoreDefences is a shared static flag, so it is raised only around this one
                // Hurt call. The finally clears it even if Hurt throws; otherwise every later hit
                // in the game would skip defences.
                MC_CombatHooks.IgnoreDefences = true;    // a cursed spear — not a matter of defence
                try { MC_AnimeKit.Hurt(c, t, c.amount, dir * 6f, 1f); }
                finally { MC_CombatHooks.IgnoreDefences = false; }
                if (t.unit != null)
                {
                    // Reuses an existing MC_Silenced on the unit, so a second spear only pushes
                    // back its end time instead of adding another component.
                    MC_Silenced s = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                    s.until = Time.time + Mathf.Max(0.5f, c.duration);
                    MC_SeriesLook.GreyOut(t, Mathf.Max(0.5f, c.duration));
                }
                MC_WorldText.Show(at + Vector3.up * 1.8f, "TECHNIQUE NULLIFIED", blade, 0.9f, 1.1f);
                MC_Vfx.HitStop(0.08f); MC_CamShake.ShakeDir(dir, 0.25f, 0.2f);
                // Nothing above yields, so the whole strike runs in the first step of the
                // coroutine, in the same frame as the lunge call.
                yield break;
            }
        }
    }
}
