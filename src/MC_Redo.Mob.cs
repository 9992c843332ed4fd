/*
 * Holds eight crowd and ally abilities, each reading its tuning from MC_AbilityCtx and running as
 * a coroutine, apart from Inspire, which finishes in one call. Spirals and Vortex hand each
 * projectile to its own coroutine started on MC_Redo.R (Helix and Blade), so the launching routine
 * can end or move on while projectiles keep flying. Vortex shares its blade list with PlaceBlades
 * and passes a start index, so blades already launched are no longer placed in the orbit. The
 * timed loops check MC_PFx.Alive on the caster, and on the target or allies where there is one,
 * and stop early when a check fails.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
  // =====================================================================
  //  MC_Redo.Mob — Sphere, Spirals, Vortex, Flurry, BodyClub, Inspire, Lend,
  //  Flex.
  //
  //  Every effect here runs on a throwaway object that is destroyed on a
  //  timer or when it lands.
  // =====================================================================
  public static partial class MC_Redo
  {
    private static partial class Mob
    {
      // Sphere — an orb charges above the caster, fed by six ground chunks,
      // then arcs toward the led target and bursts on contact.
      internal static IEnumerator Sphere(MC_AbilityCtx c)
      {
        Color col = Psy(c);
        bool prism = Prism(c);
        float dmg = Def(c.amount, 280f) * Boost(c);
        float rad = Def(c.radius, 6f);
        // The charge time never drops below 0.4 s, whatever Charge returns.
        float charge = Mathf.Max(0.4f, MC_AnimeKit.Charge(c, Def(c.duration, 1.5f)));
        // With radius 6 the orb grows to 6 * 0.45 = 2.7; small radii give at least 1.2 and large
        // ones at most 4.
        float size = Mathf.Clamp(rad * 0.45f, 1.2f, 4f);

        GameObject orb = MC_Vfx.Orb(col, 0.4f, true);
        // This is only a backstop timer: charge + 6 s outlasts the charge loop and the flight,
        // which is clamped to at most 1.2 s.
        Object.Destroy(orb, charge + 6f);
        MC_FxRework.SwirlOn(orb, col, size, 6);
        MC_FxPlus.GlowPiece(c.Pos + Vector3.up * 4f, new Color(col.r, col.g, col.b, 0.35f), size * 2.4f, charge + 0.2f, false).follow = orb.transform;
        MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, charge + 0.3f, 1.1f, prism, c.data, null, null));
        MC_FxSwirl.Make((Transform)null, col, size * 2f, 0.2f, charge, 3, 7f, c.Pos + Vector3.up * 4f);

        List<GameObject> feed = new List<GameObject>();
        for (int i = 0; i < 6; i++)
        {
          // Six ground spots at 60° steps on a 3 m circle around the caster, which become the
          // chunks that feed the orb.
          Vector3 spot = MC_PFx.Ground(c.Pos + Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * 3f);
          feed.Add(Chunk(spot, Random.Range(0.25f, 0.45f), col, charge + 2f));
        }

        float t0 = Time.time;
        float nextRing = 0f;
        // Charging ends early if the orb object is gone or the caster dies; both cases are handled
        // after the loop.
        while (orb != null && Time.time < t0 + charge && MC_PFx.Alive(c.data))
        {
          float k = (Time.time - t0) / charge;
          // The hold point is recomputed every frame so the orb follows the caster; with size 2.7
          // it sits 4.85 m above c.Pos.
          Vector3 hold = c.Pos + Vector3.up * (3.5f + size * 0.5f);
          orb.transform.position = hold;
          orb.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, size, k);
          foreach (GameObject chunk in feed)
          {
            if (chunk != null)
            {
              // The pull rate rises from deltaTime * 1 to deltaTime * 4 as k goes from 0 to 1, so
              // the chunks close in faster near the end while shrinking.
              chunk.transform.position = Vector3.Lerp(chunk.transform.position, hold, Time.deltaTime * (1f + k * 3f));
              chunk.transform.localScale *= 1f - Time.deltaTime * 0.6f;
            }
          }
          if (Time.time >= nextRing)
          {
            // Rings and, with prism, rainbow bolts fire at most once every 0.18 s rather than
            // every frame.
            nextRing = Time.time + 0.18f;
            MC_FxRework.Ring(hold, Random.onUnitSphere, new Color(col.r, col.g, col.b, 0.6f), size * 1.6f, size * 0.6f, 0.25f);
            if (prism)
              MC_MobKit.RainbowBolt(hold, hold + Random.onUnitSphere * size * 1.3f, 0.06f);
          }
          yield return null;
        }

        // The feeding chunks are removed on every path, including the early exit below.
        foreach (GameObject chunk in feed)
        {
          if (chunk != null)
            Object.Destroy(chunk);
        }

        // A lost orb or a dead caster cancels the attack before any damage is dealt.
        if (orb == null || !MC_PFx.Alive(c.data))
        {
          if (orb != null)
            Object.Destroy(orb);
          yield break;
        }

        DataHandler target = MC_AnimeKit.Target(c, 50f);
        Vector3 from = orb.transform.position;
        // Without a target the orb aims at the ground 12 m ahead of the caster.
        Vector3 aim = target != null ? MC_PFx.Ground(Lead(target, 0.5f)) : MC_PFx.Ground(c.Pos + c.Forward * 12f);
        // Flight time is distance / 24 clamped to 0.3 to 1.2 s; an 18 m throw takes 0.75 s.
        float flight = Mathf.Clamp((aim - from).magnitude / 24f, 0.3f, 1.2f);
        // The aim is computed again with the real flight time as Lead's argument instead of the
        // first guess of 0.5.
        if (target != null)
          aim = MC_PFx.Ground(Lead(target, flight));

        float t1 = Time.time;
        while (orb != null && Time.time < t1 + flight)
        {
          float k = (Time.time - t1) / flight;
          // The sine term adds an arc that is 0 at both ends and peaks 3 m up at the midpoint.
          Vector3 pos = Vector3.Lerp(from, aim, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 3f;
          orb.transform.position = pos;
          // Any foe within size * 0.5 + 0.5 of the orb ends the flight at the current position.
          if (MC_AnimeKit.Foes(c, pos, size * 0.5f + 0.5f).Count > 0)
          {
            aim = pos;
            break;
          }
          yield return null;
        }

        // If the orb was destroyed during flight, the blast still happens at the planned aim
        // point.
        Vector3 hit = orb != null ? orb.transform.position : aim;
        if (orb != null)
          Object.Destroy(orb);
        Vector3 ground = MC_PFx.Ground(hit);

        MC_AnimeKit.Explode(c, hit, dmg, rad, 600f);
        MC_Redo.Impact(hit, col, rad * 0.6f, MC_Redo.ImpactStyle.Energy);
        MC_FxPlus.Glow(hit, Color.white, rad * 1.4f, 0.3f, true);
        MC_FxPlus.Shockwave(ground, 0.5f, rad * 1.5f, col, 0.6f);
        MC_Vfx.Crater(ground, rad * 0.4f);
        for (int i = 0; i < 6; i++)
        {
          // Six thrown chunks start on a ring of radius rad * 0.4 around the ground point.
          Thrown(MC_PFx.Ground(ground + Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * rad * 0.4f), ground, Random.Range(0.3f, 0.5f), col, 8f);
        }
        MC_SeriesLook.Ultimate(hit, col, false);
        if (prism)
          MC_MobKit.Watercolour(hit + Vector3.up, rad * 0.6f, 1.5f);
      }

      // Spirals — a short charge, then several fireballs wind toward the target
      // in a shrinking helix.
      internal static IEnumerator Spirals(MC_AbilityCtx c)
      {
        Color col = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.2f));
        float dmg = Def(c.amount, 40f) * Boost(c);
        float rad = Def(c.radius, 2.5f);
        // DefI is given a default of 4 here; the result is clamped to 1 to 12 orbs.
        int n = Mathf.Clamp(DefI(c.count, 4), 1, 12);
        DataHandler t = MC_AnimeKit.Target(c, 40f);
        Vector3 from = c.Pos + Vector3.up * 0.8f + c.Forward * 0.6f;
        // The charge effect and wait happen only when Charge returns a positive time.
        float charge = MC_AnimeKit.Charge(c, 0.25f);
        if (charge > 0f)
        {
          MC_SeriesLook.Charge(c, from, col, charge, MC_Element.Fire);
          yield return new WaitForSeconds(charge);
        }
        if (!MC_PFx.Alive(c.data))
          yield break;

        // The launch point is taken again because the caster may have moved during the charge.
        from = c.Pos + Vector3.up * 0.8f + c.Forward * 0.6f;
        Vector3 fallback = c.Pos + c.Forward * 15f;
        for (int i = 0; i < n; i++)
        {
          // Each helix gets a phase of i * 360 / n degrees; with four orbs that is 0, 90, 180 and
          // 270, so they wind around each other.
          MC_Redo.R.StartCoroutine(Helix(c, from, t, fallback, i * 360f / n, col, dmg, rad));
        }
        MC_FxPlus.Glow(from, Color.white, 1.5f, 0.2f, true);
        // A backward impulse on the caster after launch.
        MC_UnitOps.Impulse(c.data, -c.Forward * 2f);
      }

      private static IEnumerator Helix(MC_AbilityCtx c, Vector3 from, DataHandler t, Vector3 fallback, float phase, Color col, float dmg, float rad)
      {
        GameObject orb = MC_Vfx.Orb(col, 0.35f, true);
        // The 5 s destroy timer outlasts the longest flight of 2 s.
        Object.Destroy(orb, 5f);
        MC_Vfx.Trail(orb.transform, new Color(col.r, col.g, col.b, 0.8f), 0.18f, 0.35f, 3f);
        Vector3 to = t != null ? t.mainRig.position : fallback;
        // Flight time is distance / 16 clamped to 0.35 to 2 s; a 16 m shot takes 1 s.
        float secs = Mathf.Clamp((to - from).magnitude / 16f, 0.35f, 2f);
        float t0 = Time.time;
        while (orb != null && Time.time < t0 + secs)
        {
          float k = (Time.time - t0) / secs;
          // The destination tracks the target only while it lives and during the first 80% of the
          // flight; the final stretch flies to the last value of to.
          if (t != null && MC_PFx.Alive(t) && k < 0.8f)
            to = Lead(t, (1f - k) * secs);
          Vector3 fwd = (to - from).normalized;
          Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
          Vector3 up = Vector3.Cross(fwd, side);
          // Over the flight the angle turns 5π radians, two and a half turns, starting from the
          // orb's phase.
          float ang = phase * Mathf.Deg2Rad + k * Mathf.PI * 5f;
          // The offset around the line starts at 1 m and shrinks with 1 - k, so every orb meets
          // the destination at k = 1.
          orb.transform.position = Vector3.Lerp(from, to, k) + (side * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * (1f - k);
          yield return null;
        }

        Vector3 hit = orb != null ? orb.transform.position : to;
        if (orb != null)
          Object.Destroy(orb);
        // Damage is only applied on arrival, to every foe within rad of the end point; knockback
        // runs flat away from the caster.
        foreach (DataHandler foe in MC_AnimeKit.Foes(c, hit, rad))
        {
          MC_AnimeKit.Hurt(c, foe, dmg, MC_Redo.Flat(foe.mainRig.position - c.Pos) * 6f, 3f);
        }
        MC_Fx3.Fireball(hit, rad * 0.5f, col);
        MC_Redo.Impact(hit, col, rad * 0.5f, MC_Redo.ImpactStyle.Blast);
        MC_FxRework.SpiralHit(hit, (hit - from).normalized, col);
      }

      // Vortex — blades spin in around the caster, then fly out one by one at
      // the nearest foe.
      internal static IEnumerator Vortex(MC_AbilityCtx c)
      {
        Color col = Psy(c);
        bool prism = Prism(c);
        // DefI is given a default of 6 here; the result is clamped to 1 to 16 blades.
        int count = Mathf.Clamp(DefI(c.count, 6), 1, 16);
        float range = Def(c.radius, 20f);
        float dmg = Def(c.amount, 35f) * Boost(c);
        // Spin-up time is never below 0.4 s.
        float spin = Mathf.Max(0.4f, MC_AnimeKit.Charge(c, 0.8f));

        List<GameObject> blades = new List<GameObject>();
        for (int i = 0; i < count; i++)
        {
          GameObject blade = new GameObject("MC_MobBlade");
          // Lifetime is spin + count * 0.15 + 3 s, matching the 0.15 s stagger between launches;
          // with six blades and a 0.8 s spin that is 4.7 s.
          Object.Destroy(blade, spin + count * 0.15f + 3f);
          Part(blade.transform, PrimitiveType.Cube, Color.Lerp(col, Color.white, 0.5f), Vector3.zero, new Vector3(0.05f, 0.03f, 0.9f), true);
          MC_FxPlus.GlowPiece(blade.transform.position, new Color(col.r, col.g, col.b, 0.5f), 1f, spin + count * 0.15f + 2f, false).follow = blade.transform;
          MC_Vfx.Trail(blade.transform, new Color(col.r, col.g, col.b, 0.6f), 0.25f, 0.25f, spin + count * 0.15f + 2f);
          blade.transform.position = c.Pos;
          blades.Add(blade);
        }

        MC_FxRework.Vortex(c.Pos, col, 3f, spin, true);
        MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, spin + count * 0.15f, 1f, prism, c.data, null, null));

        float t0 = Time.time;
        while (Time.time < t0 + spin && MC_PFx.Alive(c.data))
        {
          float k = (Time.time - t0) / spin;
          // During spin-up the orbit tightens from 2.8 to 1.6 m while rising from height 0.2 to
          // 1.4.
          PlaceBlades(c, blades, 0, Mathf.Lerp(2.8f, 1.6f, k), Mathf.Lerp(0.2f, 1.4f, k));
          yield return null;
        }

        // A target is chosen again for every blade, so several blades can go at the same foe; with
        // a dead caster or no target the blade is removed without waiting.
        for (int i = 0; i < blades.Count; i++)
        {
          GameObject blade = blades[i];
          if (blade == null)
            continue;
          DataHandler target = MC_PFx.Alive(c.data) ? MC_AnimeKit.Target(c, range) : null;
          if (target == null)
          {
            Object.Destroy(blade);
          }
          else
          {
            // From here the Blade coroutine moves the blade; it stays in the list, but PlaceBlades
            // starts at i + 1 so it is no longer moved here.
            MC_Redo.R.StartCoroutine(Blade(c, blade, target, dmg, col));
            // The remaining blades keep orbiting at the final radius and height during the 0.15 s
            // gap before the next launch.
            float next = Time.time + 0.15f;
            while (Time.time < next)
            {
              PlaceBlades(c, blades, i + 1, 1.6f, 1.4f);
              yield return null;
            }
          }
        }
      }

      private static void PlaceBlades(MC_AbilityCtx c, List<GameObject> blades, int from, float r, float h)
      {
        if (!MC_PFx.Alive(c.data))
          return;
        // count is the full list size, so blade spacing stays fixed as earlier blades leave the
        // orbit.
        for (int count = blades.Count, i = from; i < count; i++)
        {
          if (blades[i] != null)
          {
            // The ring turns at 420° per second, and blade i sits i * 360 / count degrees ahead of
            // blade 0.
            Vector3 dir = Quaternion.AngleAxis(Time.time * 420f + i * 360f / count, Vector3.up) * Vector3.forward;
            // Odd blades sit 0.3 higher; with h = 1.4 even blades are 0.8 and odd ones 1.1 above
            // c.Pos.
            blades[i].transform.position = c.Pos + dir * r + Vector3.up * (h + i % 2 * 0.3f - 0.6f);
            // Each blade faces along the orbit's tangent, tilted 20° around its length.
            blades[i].transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir), Vector3.up) * Quaternion.Euler(0f, 0f, 20f);
          }
        }
      }

      private static IEnumerator Blade(MC_AbilityCtx c, GameObject blade, DataHandler t, float dmg, Color col)
      {
        Vector3 from = blade.transform.position;
        // Flight time is distance / 34 clamped to 0.1 to 0.8 s.
        float flight = Mathf.Clamp((t.mainRig.position - from).magnitude / 34f, 0.1f, 0.8f);
        float t0 = Time.time;
        Vector3 to = Lead(t, flight);
        while (blade != null && Time.time < t0 + flight)
        {
          if (MC_PFx.Alive(t))
            to = Vector3.Lerp(to, Lead(t, t0 + flight - Time.time), 0.2f);
          float k = (Time.time - t0) / flight;
          Vector3 pos = Vector3.Lerp(from, to, k);
          // The blade points along the flight line and rolls 900° per second around it.
          blade.transform.rotation = Quaternion.LookRotation((to - from).normalized) * Quaternion.Euler(0f, 0f, Time.time * 900f);
          blade.transform.position = pos;
          yield return null;
        }
        // A blade removed by its timer mid-flight deals no hit.
        if (blade == null)
          yield break;

        Vector3 hit = blade.transform.position;
        Vector3 dir = MC_Redo.Flat(to - from);
        Object.Destroy(blade);
        MC_Redo.Slash(hit, dir, col, 1.4f, MC_Redo.SlashStyle.Crescent);
        MC_Vfx.Burst(hit, Color.white, 10, 5f, 0.1f, 0.2f, 0f, 0.2f);
        // Every foe within 1.3 of the landing point is hurt, not only the chosen target.
        foreach (DataHandler foe in MC_AnimeKit.Foes(c, hit, 1.3f))
        {
          MC_AnimeKit.Hurt(c, foe, dmg, dir * 4f, 1f);
        }
      }

      // Flurry — blinks around the target, striking from a new angle each time;
      // the last strike hits twice as hard and knocks it away.
      internal static IEnumerator Flurry(MC_AbilityCtx c)
      {
        // c.radius is used here as the search range; with no target the ability does nothing.
        DataHandler t = MC_AnimeKit.Target(c, Def(c.radius, 15f));
        if (t == null)
          yield break;

        Color col = MC_AnimeKit.Col(c, new Color(0.85f, 0.85f, 1f));
        int n = Mathf.Clamp(DefI(c.count, 6), 1, 20);
        float dmg = Def(c.amount, 30f) * Boost(c);
        // The buff lasts n * 0.12 + 0.3 s, longer than the n * 0.11 s of waits in the loop; six
        // strikes give 1.02 s.
        MC_TimedBuff.For(c.data)?.Set("mc_flurry", 1f, 0f, 0.5f, n * 0.12f + 0.3f);
        float baseAng = Random.value * 360f;

        // The strikes stop as soon as the target or the caster dies.
        for (int i = 0; i < n && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
        {
          bool last = i == n - 1;
          // Steps of 137.5° keep successive angles from lining up soon; strikes 0, 1 and 2 come
          // from base, base + 137.5 and base + 275.
          Vector3 side = Quaternion.AngleAxis(baseAng + i * 137.5f, Vector3.up) * Vector3.forward;
          Vector3 start = c.Pos;
          Vector3 spot = t.mainRig.position + side * 1.3f;
          MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(col.r, col.g, col.b, 0.5f), 0.35f);
          MC_FxRework.BlinkOut(c.data, col);
          // start is saved before the teleport so the streak below runs from the old position to
          // the new c.Pos.
          MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(start, spot - start));
          MC_FxRework.BlinkIn(c.data, col);
          MC_Redo.Streak(start, c.Pos, col, 0.6f);
          // The caster stands on the side offset, so the negative side pushes the target away from
          // the caster.
          Vector3 push = -side;
          MC_Fx3.Punch(t.mainRig.position, push, col, last ? 1.6f : 1f);
          MC_Redo.Impact(t.mainRig.position, col, last ? 1.4f : 0.7f, last ? MC_Redo.ImpactStyle.Blast : MC_Redo.ImpactStyle.Energy);
          if (last)
          {
            // The last strike deals double damage with a push of 12 instead of 2.
            MC_AnimeKit.Hurt(c, t, dmg * 2f, push * 12f, 5f);
            MC_CamShake.PunchToward(t.mainRig.position, 0.3f, 0.2f);
          }
          else
          {
            MC_AnimeKit.Hurt(c, t, dmg, push * 2f, 0.5f);
            Stun(t, 0.25f);
          }
          yield return new WaitForSeconds(0.11f);
        }
      }

      // BodyClub — a sweaty training buff: stays upright, heals a little each
      // tick and kicks up dust while moving.
      internal static IEnumerator BodyClub(MC_AbilityCtx c)
      {
        DataHandler me = c.data;
        float duration = Def(c.duration, 8f);
        float amount = Def(c.amount, 30f);
        Color col = MC_AnimeKit.Col(c, new Color(1f, 0.75f, 0.45f));
        Color sweat = new Color(0.75f, 0.9f, 1f, 0.9f);
        // amount / 100 is clamped to 0 to 1, so the default 30 passes 0.3.
        MC_TimedBuff.For(me)?.Set("mc_bodyclub", 1.45f, 0.15f, Mathf.Clamp01(amount / 100f), duration);
        MC_StayUpright.For(me, duration);
        MC_HeroFx.Say(me, "FIGHT-O! FIGHT-O!", col, 0.9f, 1.6f);

        Transform body = me.mainRig.transform;
        MC_Vfx.Burst(body.position + Vector3.up * 0.4f, sweat, 24, 4f, 0.08f, 0.6f, 1.2f, 0.3f);
        MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f, col, 0.35f);
        MC_FxPlus.Puffs(body, new Color(0.95f, 0.95f, 0.95f, 0.5f), duration, 9f, 0.6f, 1.6f);
        MC_FxPlus.Flames(body, col, duration, 14f * MC_CombatHooks.Quality, 2f, 0.45f, 0.35f);

        Vector3 last = c.Pos;
        float end = Time.time + duration;
        while (Time.time < end && MC_PFx.Alive(me))
        {
          Vector3 pos = me.mainRig.position;
          // 0.25% of max health per 0.25 s tick gives 1% per second, 8% over the default 8 s.
          MC_PFx.Heal(me, me.maxHealth * 0.01f * 0.25f);
          MC_FxPlus.Streaks(pos + Vector3.up * 0.6f, sweat, 2, 2.5f, 0.4f, 0.04f, 1.5f);
          // A squared distance above 0.3 means the body moved about 0.55 m or more since the last
          // tick.
          if ((pos - last).sqrMagnitude > 0.3f)
          {
            MC_FxPlus.Shockwave(MC_PFx.Ground(pos), 0.1f, 0.9f, Dust, 0.3f);
            MC_Redo.Streak(last, pos, new Color(1f, 1f, 1f, 0.5f), 0.3f);
          }
          last = pos;
          yield return new WaitForSeconds(0.25f);
        }
      }

      // Inspire — cleanses, heals and buffs every ally in range.
      internal static void Inspire(MC_AbilityCtx c)
      {
        Color col = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.35f));
        // The amount is read as a percent: 20 gives 0.2 and a buff factor of 1.2.
        float boost = Def(c.amount, 20f) / 100f;
        float radius = Def(c.radius, 10f);
        float duration = Def(c.duration, 6f);
        Vector3 chest = c.Pos + Vector3.up * 0.5f;

        MC_HeroFx.Say(c.data, "WITH ME!", col, 0.9f, 1.6f);
        MC_FxPlus.Pillar(c.Feet, col, 1.2f, 9f, 0.8f);
        MC_FxPlus.Glow(chest, col, 3.5f, 0.5f, true);
        MC_FxPlus.Shockwave(c.Feet, 0.3f, radius, col, 0.6f);
        MC_FxRework.Ring(c.Feet + Vector3.up * 0.1f, Vector3.up, col, 0.5f, radius, 0.7f);

        // The caster can be in this list, as the check below shows; it gets the buff, heal and
        // mark but no ribbon.
        foreach (DataHandler ally in MC_AbilityKit.Near(c, c.Pos, radius, true))
        {
          MC_TimedBuff buff = MC_TimedBuff.For(ally);
          if (buff != null)
          {
            // Debuffs are cleared before the new buff is set.
            buff.ClearDebuffs();
            buff.Set("mc_inspire", 1f + boost, boost, 0f, duration);
          }
          MC_PFx.Heal(ally, ally.maxHealth * 0.1f);
          MC_StatusRunner.Mark(ally, duration, col);
          MC_FxPlus.Flames(ally.mainRig.transform, col, duration, 10f * MC_CombatHooks.Quality, 1.8f, 0.4f, 0.3f);
          MC_Redo.R.StartCoroutine(Outline(ally.mainRig.transform, col, 1.4f, 0.9f, false, ally, null, null));
          if (ally != c.data)
          {
            MC_FxRework.Ribbon(new Vector3[] { chest, ally.mainRig.position }, new Color(col.r, col.g, col.b, 0.7f), 0.12f, 0.5f);
            MC_FxPlus.Glow(ally.mainRig.position, col, 1.6f, 0.3f, true);
          }
        }
      }

      // Lend — shares strength with up to twelve nearby allies, who then shove
      // away foes that come close.
      internal static IEnumerator Lend(MC_AbilityCtx c)
      {
        Color col = MC_AnimeKit.Col(c, new Color(0.4f, 0.7f, 1f));
        // The default 40 gives a share of 0.4 and a buff factor of 1 + 0.4 * 0.4 = 1.16.
        float share = Def(c.amount, 40f) / 100f;
        float radius = Def(c.radius, 8f);
        float duration = Def(c.duration, 8f);
        MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, 1.2f, 1.3f, Prism(c), c.data, null, null));
        MC_FxPlus.Shockwave(c.Feet, 0.3f, radius, col, 0.5f);

        List<DataHandler> allies = new List<DataHandler>();
        foreach (DataHandler ally in MC_AbilityKit.Near(c, c.Pos, radius, true))
        {
          // The caster is skipped, and once twelve allies are taken the rest of the enumeration is
          // passed over.
          if (ally == c.data || allies.Count >= 12)
            continue;
          allies.Add(ally);
          MC_TimedBuff.For(ally)?.Set("mc_lend", 1f + share * 0.4f, share, 0f, duration);
          MC_Redo.R.StartCoroutine(Outline(ally.mainRig.transform, col, duration, 0.85f, false, ally, null, null));
          MC_Redo.Streak(c.Pos + Vector3.up * 0.5f, ally.mainRig.position, col, 0.5f);
          MC_Vfx.Lightning(c.Pos + Vector3.up * 0.5f, ally.mainRig.position, col, 0.05f, 0.3f, 8, 0.3f);
          MC_FxPlus.Glow(ally.mainRig.position, col, 1.8f, 0.3f, true);
        }
        if (allies.Count == 0)
          yield break;

        float end = Time.time + duration;
        // The guard stops at the duration or once every tracked ally has died.
        while (Time.time < end && allies.Count > 0)
        {
          // Iterating backward lets RemoveAt drop dead allies without skipping the next entry.
          for (int i = allies.Count - 1; i >= 0; i--)
          {
            DataHandler ally = allies[i];
            if (!MC_PFx.Alive(ally))
            {
              allies.RemoveAt(i);
              continue;
            }
            // Every 0.8 s, foes within 2.2 m of an ally are shoved flat away from it with extra
            // upward lift.
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, ally.mainRig.position, 2.2f))
            {
              Vector3 away = MC_Redo.Flat(foe.mainRig.position - ally.mainRig.position);
              MC_UnitOps.Impulse(foe, away * 7f + Vector3.up * 2f);
              MC_FxRework.Ring(ally.mainRig.position + away, away, col, 0.2f, 1.2f, 0.3f);
            }
          }
          yield return new WaitForSeconds(0.8f);
        }
      }

      // Flex — a tough stance that glints on random limbs and pulls nearby
      // foes in.
      internal static IEnumerator Flex(MC_AbilityCtx c)
      {
        DataHandler me = c.data;
        Color col = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.4f));
        float duration = Def(c.duration, 5f);
        float r = Def(c.radius, 8f);
        float amount = Def(c.amount, 50f);
        MC_TimedBuff.For(me)?.Set("mc_flex", 0.8f, 0f, Mathf.Clamp01(amount / 100f), duration);
        MC_StayUpright.For(me, duration);
        MC_HeroFx.ImpactFrame(me.mainRig.position, col, 0.6f);
        MC_FormLook.Begin(me, c.bp, MC_FormLook.Simple(col, false, 0.8f), duration);
        MC_FxPlus.Shockwave(c.Feet, 0.3f, r, col, 0.4f);

        List<Transform> limbs = new List<Transform>();
        // Limbs are gathered once when the stance starts; null rigidbodies are skipped.
        if (me.allRigs != null)
        {
          foreach (Rigidbody rig in me.allRigs.AllRigs)
          {
            if (rig != null)
              limbs.Add(rig.transform);
          }
        }

        float end = Time.time + duration;
        float nextPulse = 0f;
        while (Time.time < end && MC_PFx.Alive(me))
        {
          Vector3 pos = me.mainRig.position;
          // A 50% chance per 0.1 s tick gives about five glints a second.
          if (limbs.Count > 0 && Random.value < 0.5f)
          {
            Transform limb = limbs[Random.Range(0, limbs.Count)];
            if (limb != null)
              MC_FxPlus.GlowPiece(limb.position, Color.white, 0.5f, 0.2f, true).follow = limb;
          }
          // The visual pulse repeats every 0.7 s, while the pull below runs on every tick.
          bool pulse = Time.time >= nextPulse;
          if (pulse)
          {
            nextPulse = Time.time + 0.7f;
            MC_FxPlus.Shockwave(MC_PFx.Ground(pos), 0.3f, r, new Color(col.r, col.g, col.b, 0.6f), 0.5f);
            MC_Waves.Ring(pos, r * 0.6f, 0.3f, 0.04f);
          }
          foreach (DataHandler foe in MC_AnimeKit.Foes(c, pos, r))
          {
            // Each 0.1 s tick, every foe within r is pushed flat toward the caster, scaled by 12.
            MC_PFx.Push(foe, MC_Redo.Flat(pos - foe.mainRig.position) * 12f);
            if (pulse)
              MC_FxRework.Ring(foe.mainRig.position, MC_Redo.Flat(pos - foe.mainRig.position), new Color(col.r, col.g, col.b, 0.6f), 0.2f, 0.9f, 0.3f);
          }
          yield return new WaitForSeconds(0.1f);
        }
      }
    }
  }
}
