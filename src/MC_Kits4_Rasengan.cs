/*
 * Plays the Giant Rasengan in three phases: a rooted charge that grows a sphere in front of the
 * hand next to a clone, a Carry dash that stops short of the target with the sphere held ahead,
 * and a short grinding hold before a radial blast. The sphere object is created before the try and
 * destroyed in finally, so it goes away on every exit, including when no target is left after the
 * charge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Kits4
    {
        // ---- Giant Rasengan: a clone helps it shape a Rasengan big as itself, which it rushes in with and grinds ----
        private static IEnumerator GiantRasengan(MC_AbilityCtx c)
        {
            Color g = Col(c, RasenBlue);
            // The blast radius is clamped to 1.5-12 m, and a target must be within 30 m at cast.
            float boom = Mathf.Clamp(c.radius, 1.5f, 12f);
            DataHandler t = T(c, 30f);
            if (t == null) yield break;
            float s = Scale(c.data);
            float w = W(c, 0.9f);
            Vector3 kneel = Side(c.Forward);
            Clone(c, c.Pos + kneel * 1.1f, w + 0.2f);
            GameObject ball = MC_Kits4Fx.Sphere(g, 0.2f);
            try
            {
                MC_AnimeKit.Root(c, w + 0.05f);
                float t0 = Time.time, puff = 0f;
                while (Time.time < t0 + w && Alive(c.data))
                {
                    // k runs from 0 to 1 over the charge, and the sphere grows from 0.2 to 1.3
                    // times the caster's scale while drifting forward.
                    float k = (Time.time - t0) / Mathf.Max(0.01f, w);
                    ball.transform.position = HandPos(c, true) + c.Forward * (0.4f + 0.6f * k * s) + kneel * 0.5f;
                    ball.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 1.3f * s, k);
                    if (Time.time >= puff) { puff = Time.time + 0.06f; MC_Kits4Fx.SphereTick(ball.transform.position, g, ball.transform.localScale.x); }
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                ball.transform.localScale = Vector3.one * 1.3f * s;
                // If the first target died during the charge, a new one is picked.
                t = Alive(t) ? t : T(c, 30f);
                if (t == null) yield break;
                MC_HeroFx.Say(c.data, "GIANT RASENGAN!", g, 1.2f, 1.4f);
                MC_GameSwing.Toward(c.data, t, 0.25f);
                Vector3 from = c.Pos, lastAt = t.mainRig.position;
                // Dash time is distance/28 clamped to 0.12-0.8 s; the stop point keeps 0.9 + 0.6
                // times scale metres short of the target, 1.5 m for scale 1.
                float dur = Mathf.Clamp(MC_UnitOps.Flat(lastAt - from).magnitude / 28f, 0.12f, 0.8f);
                yield return Step(Carry(c.data, k =>
                {
                    if (Alive(t)) lastAt = t.mainRig.position;
                    Vector3 stop = lastAt - Fl(lastAt - from) * (0.9f + 0.6f * s);
                    if (ball != null) ball.transform.position = c.Pos + Fl(lastAt - c.Pos) * (0.8f * s) + Vector3.up * 0.2f;
                    return Vector3.Lerp(from, stop, k);
                }, dur));
                if (!Alive(c.data)) yield break;
                // the grinding burst
                Vector3 at = Alive(t) ? MC_GrappleKit.Chest(t) : lastAt;
                if (ball != null) ball.transform.position = at;
                float until = Time.time + 0.35f;
                // The grind ticks every 0.05 s for 0.35 s, each tick pushing the target down.
                while (Time.time < until && Alive(c.data)) { MC_Kits4Fx.SphereTick(at, g, 1.3f * s); if (Alive(t)) MC_UnitOps.Impulse(t, Vector3.down * 2f); yield return Wait(0.05f); }
                MC_Kits4Fx.SphereBlast(at, g, boom);
                MC_CamShake.PunchToward(at, 0.45f, 0.35f);
                MC_HeroFx.ImpactFrame(at, g, 1.1f);
                // The main target takes the full amount and others in the radius 60% of it: 280
                // and 168.
                foreach (DataHandler f in Foes(c, at, boom)) { float m = (f == t) ? 1f : 0.6f; Hurt(c, f, c.amount * m, Fl(f.mainRig.position - at) * 14f, 5f); }
            }
            finally { if (ball != null) UnityEngine.Object.Destroy(ball); }
        }
    }
}
