/*
 * Turns named ability actions into coroutines that script effects, movement and damage over time.
 * Run checks the context, matches the action name against the name constants and starts the
 * matching coroutine on the shared kit runner. Most coroutines follow the same order: find a
 * target, play a pose, wait out a charge, then run a per-frame loop that keeps going while the
 * caster is alive and pulls, moves or hurts foes through MC_AnimeKit. The Orb class wraps a core
 * object and two glows that follow it; coroutines create orbs, move and resize them each frame,
 * and must Kill them. Some coroutines start others on the same runner and share state with them
 * through closures, as Void does with the open flag read by VoidStrikes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo {
  // Gojo's Limitless techniques. Colour and choreography are the point: Blue for
  // pull, Red for force, Purple as the fusion of both, the Void for everything.
  public static class MC_Gojo {
    /// <summary>
    /// Palette with full alpha; A() copies a colour with a new alpha when an effect needs it
    /// translucent.
    /// </summary>
    internal static readonly Color BlueCol = new Color(0.25f, 0.5f, 1f);
    internal static readonly Color BlueDeep = new Color(0.05f, 0.1f, 0.45f);
    internal static readonly Color RedCol = new Color(1f, 0.12f, 0.15f);
    internal static readonly Color Purple = new Color(0.62f, 0.2f, 1f);
    internal static readonly Color PurpleDeep = new Color(0.18f, 0f, 0.3f);
    internal static readonly Color VoidCol = new Color(0.4f, 0.7f, 1f);

    /// <summary>
    /// Run compares these with AbAction.Name using a string switch, so an action only fires if its
    /// name matches exactly, case included.
    /// </summary>
    const string NBlue = "Blue", NBlueRush = "Lapse Blue Rush", NMaxBlue = "Maximum Output Blue",
      NBlink = "Blue Teleport Strike";
    const string NRed = "Red", NPointBlank = "Reversal Red - Point Blank";
    const string NPurple = "Hollow Purple", NPurple200 = "Hollow Purple 200%";
    const string NVoid = "Infinite Void";

    /// <summary>
    /// Every coroutine here runs on this runner, so its lifetime follows the runner rather than the
    /// caster.
    /// </summary>
    static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

    /// <summary>
    /// Returns false for null inputs, a missing main rig or an unknown name. True only means a
    /// coroutine was started; it may still end at once, for example when no target is found.
    /// </summary>
    public static bool Run(MC_AbilityCtx c, AbAction a) {
      if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
      switch (a.Name) {
        case NBlue: R.StartCoroutine(Blue(c)); break;
        case NBlueRush: R.StartCoroutine(BlueRush(c)); break;
        case NMaxBlue: R.StartCoroutine(MaxBlue(c)); break;
        case NBlink: R.StartCoroutine(Blink(c)); break;
        case NRed: R.StartCoroutine(Red(c)); break;
        case NPointBlank: R.StartCoroutine(PointBlank(c)); break;
        case NPurple: R.StartCoroutine(HollowPurple(c, false)); break;
        case NPurple200: R.StartCoroutine(HollowPurple(c, true)); break;
        case NVoid: R.StartCoroutine(Void(c)); break;
        default: return false;
      }
      return true;
    }

    /// <summary>
    /// Drops the height and normalises. Vectors shorter than about 0.03 fall back to world forward,
    /// so callers always get a usable unit direction; (0, 5, 0) becomes (0, 0, 1).
    /// </summary>
    static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }
    static Vector3 Chest(global::DataHandler d) { return d.mainRig.position + Vector3.up * 0.2f; }
    /// <summary>
    /// With no right hand assigned, it falls back to a point 0.4 to the rig's right and 0.3 ahead
    /// of the chest; LHand mirrors this to the left.
    /// </summary>
    static Vector3 RHand(global::DataHandler d) {
      return d.rightHand != null ? d.rightHand.position
        : Chest(d) + d.mainRig.transform.right * 0.4f + d.mainRig.transform.forward * 0.3f;
    }
    static Vector3 LHand(global::DataHandler d) {
      return d.leftHand != null ? d.leftHand.position
        : Chest(d) - d.mainRig.transform.right * 0.4f + d.mainRig.transform.forward * 0.3f;
    }
    /// <summary>
    /// Caster liveness check; every loop and most waits test it so a technique stops once its
    /// caster is gone.
    /// </summary>
    static bool Ok(MC_AbilityCtx c) { return MC_PFx.Alive(c.data); }
    static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

    // Held stance with a wind-up and a hold.
    static void Pose(MC_AbilityCtx c, MC_PoseLib.Arch arch, float wind, float hold, string name) {
      MC_PoseLib.Play(c.data, arch, wind, 1f, hold, name);
    }

    // One frame of Blue: short beams drawn in toward the point, the odd ground ring and spark.
    // Called every frame.
    static void BlueFrame(Vector3 at, float r, float k) {
      // Per call there is an 80% chance of one beam, starting on a sphere of radius 0.6r to r and
      // reaching 35% of the way in. There is a 15% chance of a ground ring and a 10% chance of a
      // white spark.
      if (Random.value < 0.8f) {
        Vector3 a = at + Random.onUnitSphere * r * Random.Range(0.6f, 1f);
        MC_FxPlus.Beam(new Vector3[] { a, Vector3.Lerp(a, at, 0.35f) }, A(BlueCol, 0.7f), 0.03f, 0.08f, 0.7f);
      }
      if (Random.value < 0.15f) MC_FxPlus.Shockwave(MC_PFx.Ground(at), r * 0.9f, 0.2f, A(BlueCol, 0.5f), 0.3f);
      if (Random.value < 0.1f) MC_Vfx.Lightning(at, at + Random.onUnitSphere * 0.8f, Color.white, 0.03f, 0.08f, 4, 0.2f);
    }

    // Pulls the foe toward a point, weaker up close and damped by its own velocity.
    static void Pull(global::DataHandler d, Vector3 at, float strength) {
      // Foes within 0.3 are left alone. k scales strength by distance up to 3 units: at 1.5 units
      // with strength 26 and a 0.016 s frame, the pull is 26 × 0.5 × 0.016 ≈ 0.21, minus 8% of the
      // rig's velocity as damping.
      Vector3 to = at - d.mainRig.position; float dist = to.magnitude;
      if (dist < 0.3f) return;
      float k = Mathf.Clamp01(dist / 3f);
      MC_UnitOps.Impulse(d, (to / dist) * strength * k * Time.deltaTime - d.mainRig.velocity * 0.08f);
    }

    /// <summary>
    /// big runs from 0 to 1 and scales everything. At 0.6 the hit stop is 0.072 s and
    /// RoundToInt(14.4) gives 14 streaks. The impact frame only appears from 0.7 up.
    /// </summary>
    static void Smack(Vector3 at, Color col, float big) {
      MC_Vfx.HitStop(0.03f + 0.07f * big); MC_CamShake.Shake(0.1f + 0.25f * big, 0.15f + 0.2f * big);
      MC_FxPlus.Glow(at, Color.white, 1f + big * 2f, 0.12f, true); MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(6 + 14 * big), 9f, 0.3f, 0.06f, 0.3f);
      if (big >= 0.7f) MC_HeroFx.ImpactFrame(at, col, big);
    }

    // ---- Blue: a point of attraction -------------------------------------------------------
    static IEnumerator Blue(MC_AbilityCtx c) {
      // Aims just above the chest of a target within 40 units, or else at a point 5 ahead and 1
      // up.
      global::DataHandler t = MC_AnimeKit.Target(c, 40f);
      Vector3 at = t != null ? Chest(t) + Vector3.up * 0.4f : c.Pos + c.Forward * 5f + Vector3.up;
      // Radius is at least 2 and duration at least 0.5; the pose holds for 60% of the duration.
      float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(0.5f, c.duration);
      Pose(c, MC_PoseLib.Arch.Throw, 0.2f, secs * 0.6f, "Gojo Blue");
      MC_HeroFx.Say(c.data, "Cursed Technique Lapse... Blue.", BlueCol, 0.8f, 1.2f);
      yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
      if (!Ok(c)) yield break;
      // Yielding the enumerator runs the knot nested inside this coroutine, so Blue ends when the
      // knot ends.
      yield return BlueKnot(c, at, r, secs, 0.5f, c.amount, 26f);
    }

    /// <summary>
    /// Per frame the orb grows to full size in the first sixth of secs, with a ±15% wobble, and
    /// every foe in radius r is pulled. When the loop ends there is a burst, and foes within max(2,
    /// r/2) take the full dmg with a downward push.
    /// </summary>
    static IEnumerator BlueKnot(MC_AbilityCtx c, Vector3 at, float r, float secs, float size, float dmg, float pull) {
      Orb o = new Orb(at, BlueCol, BlueDeep, 0.05f);
      MC_FxPlus.Glow(at, Color.white, size * 3f, 0.1f, true); MC_CamShake.FovPunch(-4f, 0.25f);
      HashSet<global::DataHandler> caught = new HashSet<global::DataHandler>();
      // tick starts at 0, so the first frame already deals a damage tick.
      float t0 = Time.time, tick = 0f;
      while (Time.time < t0 + secs && Ok(c)) {
        float f = (Time.time - t0) / secs;
        o.Resize(size * Mathf.Min(1f, f * 6f) * (1f + 0.15f * Mathf.Sin(Time.time * 30f)));
        BlueFrame(at, r, f);
        // The set keeps each foe once and remembers it even after it leaves the radius.
        foreach (global::DataHandler d in MC_AnimeKit.Foes(c, at, r)) { caught.Add(d); Pull(d, at, pull); }
        if (Time.time > tick) {
          tick = Time.time + 0.25f;
          // Every 0.25 s, remembered foes that are alive and within 1.6 of the centre take 10% of
          // dmg; foes that drifted further away are skipped but stay in the set.
          foreach (global::DataHandler d in caught) if (MC_PFx.Alive(d))
            if ((d.mainRig.position - at).magnitude < 1.6f) {
              MC_AnimeKit.Hurt(c, d, dmg * 0.1f, Vector3.zero, 0f);
              MC_FxPlus.Streaks(Chest(d), BlueCol, 3, 3f, 0.2f, 0.04f, 0f);
            }
        }
        yield return null;
      }
      // This finale runs whether the loop ended on time or because Ok failed.
      o.Kill();
      MC_FxPlus.Glow(at, Color.white, size * 5f, 0.15f, true);
      MC_FxPlus.Shockwave(MC_PFx.Ground(at), r, 0.2f, BlueCol, 0.3f);
      MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, r * 0.6f, A(Color.white, 0.6f), 0.25f);
      MC_Vfx.Burst(at, A(BlueCol, 0.9f), 20, 6f, 0.2f, 0.5f, 0f, 0.3f);
      Smack(at, BlueCol, 0.6f);
      foreach (global::DataHandler d in MC_AnimeKit.Foes(c, at, Mathf.Max(2f, r * 0.5f)))
        MC_AnimeKit.Hurt(c, d, dmg, Vector3.down * 4f, 0f);
    }

    // ---- Lapse Blue Rush: a knot, then blink strikes from all sides ------------------------
    static IEnumerator BlueRush(MC_AbilityCtx c) {
      global::DataHandler t0 = MC_AnimeKit.Target(c, 40f);
      // Rush needs a target; without one nothing is posed or spawned.
      if (t0 == null) yield break;
      Vector3 at = Chest(t0) + Vector3.up * 0.3f; float r = Mathf.Max(3f, c.radius);
      Pose(c, MC_PoseLib.Arch.Throw, 0.15f, 0.8f, "Gojo Blue");
      yield return new WaitForSeconds(0.15f);
      // Started separately rather than yielded, so the knot (0.9 s, half damage, pull 30) keeps
      // pulling for about 0.3 s after the strikes begin at 0.6 s.
      R.StartCoroutine(BlueKnot(c, at, r, 0.9f, 0.4f, c.amount * 0.5f, 30f));
      yield return new WaitForSeconds(0.6f);
      // At least one strike.
      int n = Mathf.Max(1, c.count);
      for (int i = 0; i < n && Ok(c); i++) {
        // Foes are searched again each strike around the knot's fixed point, and i cycles through
        // them: 3 foes and 5 strikes hit foes 0, 1, 2, 0, 1. The rush stops once no foe remains.
        global::DataHandler t = null; List<global::DataHandler> foes = MC_AnimeKit.Foes(c, at, r);
        if (foes.Count > 0) t = foes[i % foes.Count];
        if (t == null) break;
        // Lands at a random point on a 1.1-unit ring around the target.
        Vector3 to = t.mainRig.position + Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * 1.1f;
        BlinkTo(c, to);
        Pose(c, i % 2 == 0 ? MC_PoseLib.Arch.Lunge : MC_PoseLib.Arch.Lust, 0.02f, 0.15f, null);
        yield return new WaitForSeconds(0.05f);
        if (MC_PFx.Alive(t)) {
          // The hit direction is taken after the blink, from the caster's new position.
          Vector3 f = Flat(t.mainRig.position - c.Pos);
          MC_AnimeKit.Hurt(c, t, c.amount, f * 6f, 1.5f);
          MC_Fx3.Punch(Chest(t), f, BlueCol, 0.6f);
          // Only the last strike uses 0.8, which crosses Smack's 0.7 impact-frame threshold.
          Smack(Chest(t), BlueCol, i == n - 1 ? 0.8f : 0.3f);
        }
        yield return new WaitForSeconds(0.14f);
      }
    }

    // ---- Maximum Output Blue: a massive lapse body that pulls everything in ----------------
    static IEnumerator MaxBlue(MC_AbilityCtx c) {
      global::DataHandler t0 = MC_AnimeKit.Target(c, 40f);
      // Ground point under the target, or 6 ahead of the caster; the orb hangs 3 units above it.
      Vector3 ground = MC_PFx.Ground(t0 != null ? t0.mainRig.position : c.Pos + c.Forward * 6f);
      Vector3 at = ground + Vector3.up * 3f; float r = Mathf.Max(3f, c.radius), secs = Mathf.Max(1f, c.duration);
      Pose(c, MC_PoseLib.Arch.Casting, 0.35f, secs, "Gojo Max Blue");
      // Roots the caster for 60% of the effect time.
      MC_AnimeKit.Root(c, secs * 0.6f);
      MC_Banner.Show("MAXIMUM OUTPUT: BLUE", BlueCol); MC_Feel.PlayBass(c.Pos);
      yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.35f));
      if (!Ok(c)) yield break;
      Orb o = new Orb(at, BlueCol, BlueDeep, 0.1f);
      MC_CombatHud.Tint(new Color(0.1f, 0.2f, 0.5f), secs);
      // Three clocks: the start time, the damage tick every 0.25 s and the debris tick every 0.05
      // s.
      float t0t = Time.time, tick = 0f, rock = 0f;
      while (Time.time < t0t + secs && Ok(c)) {
        float f = (Time.time - t0t) / secs;
        // The size goes from 0.6 to 1.8 over the first third of the duration, with an ±8% wobble.
        o.Resize(Mathf.Lerp(0.6f, 1.8f, Mathf.Min(1f, f * 3f)) * (1f + 0.08f * Mathf.Sin(Time.time * 25f)));
        BlueFrame(at, r, f);
        BlueFrame(at, r * 0.6f, f);
        if (Time.time > rock) {
          rock = Time.time + 0.05f;
          // Debris rises from a random grounded point between 0.3r and r from the centre, with a
          // beam halfway up to the orb.
          Vector3 ppos = MC_PFx.Ground(ground + Quaternion.AngleAxis(Random.value * 360f, Vector3.up) * Vector3.forward * r * Random.Range(0.3f, 1f));
          MC_Vfx.Burst(ppos, new Color(0.35f, 0.3f, 0.25f, 0.9f), 3, 3f, 0.25f, 0.6f, -1.5f, 0.2f);
          MC_FxPlus.Beam(new Vector3[] { ppos, Vector3.Lerp(ppos, at, 0.5f) }, A(BlueCol, 0.4f), 0.06f, 0.1f, 0.7f);
        }
        // Foes are found around the ground point but pulled toward the raised orb; unlike
        // BlueKnot, nobody is remembered.
        foreach (global::DataHandler d in MC_AnimeKit.Foes(c, ground, r)) Pull(d, at, 34f);
        if (Time.time > tick) {
          tick = Time.time + 0.25f;
          MC_CamShake.Shake(0.08f, 0.2f);
          // Only foes within 2.5 of the orb take a quarter of amount per tick.
          foreach (global::DataHandler d in MC_AnimeKit.Foes(c, at, 2.5f))
            MC_AnimeKit.Hurt(c, d, c.amount * 0.25f, Vector3.zero, 0f);
        }
        yield return null;
      }
      o.Kill();
      MC_FxPlus.Glow(at, Color.white, 8f, 0.2f, true); MC_FxPlus.Shockwave(ground, r * 1.2f, 0.3f, BlueCol, 0.35f);
      MC_FxPlus.Shockwave(ground, 0.3f, r, A(Color.white, 0.7f), 0.4f);
      MC_HeroFx.Crater(ground, r * 0.35f, A(BlueCol, 0.6f), -1f);
      Smack(at, BlueCol, 1f); MC_CamShake.FovPunch(10f, 0.4f);
      // Final crush: twice amount within 3.5, pushed down.
      foreach (global::DataHandler d in MC_AnimeKit.Foes(c, at, 3.5f))
        MC_AnimeKit.Hurt(c, d, c.amount * 2f, Vector3.down * 10f, 0f);
    }

    // Blink: an afterimage and a ring where the caster stood, a ring and a glow where it arrives.
    static void BlinkTo(MC_AbilityCtx c, Vector3 to) {
      // The ghost and the from point are taken before the teleport, so they mark the old spot, and
      // c.Pos read afterwards gives the arrival. The offset goes through SafeOffset, so the
      // landing can differ from `to`.
      if (c.data.unit != null) MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(BlueCol, 0.5f), 0.35f);
      Vector3 from = c.Pos;
      MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, to - c.Pos));
      MC_FxPlus.Shockwave(MC_PFx.Ground(from), 1f, 0.1f, A(BlueCol, 0.7f), 0.2f);
      MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.1f, 1.4f, A(BlueCol, 0.7f), 0.2f);
      MC_FxPlus.Glow(c.Pos, BlueCol, 1.4f, 0.12f, false);
    }

    static IEnumerator Blink(MC_AbilityCtx c) {
      // Range is at least 5.
      global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
      if (t == null) yield break;
      Pose(c, MC_PoseLib.Arch.Throw, 0.08f, 0.2f, "Gojo Blue");
      // A horizontal direction at right angles to the caster-target line, with a random sign, so
      // the strike comes from one side or the other.
      Vector3 side = Vector3.Cross(Vector3.up, Flat(t.mainRig.position - c.Pos))
        * (Random.value < 0.5f ? 1f : -1f);
      Vector3 behind = t.mainRig.position + side * 1.1f;
      // A 0.12 s orb marks the landing spot before the blink.
      Orb o = new Orb(behind + Vector3.up * 0.3f, BlueCol, BlueDeep, 0.3f);
      yield return new WaitForSeconds(0.12f);
      o.Kill();
      if (!Ok(c) || !MC_PFx.Alive(t)) yield break;
      // The spot is recomputed from the target's current position, keeping the same side.
      BlinkTo(c, t.mainRig.position + side * 1.1f);
      Pose(c, MC_PoseLib.Arch.Lunge, 0.02f, 0.25f, null);
      yield return new WaitForSeconds(0.05f);
      if (MC_PFx.Alive(t)) {
        Vector3 f = Flat(t.mainRig.position - c.Pos);
        MC_AnimeKit.Hurt(c, t, c.amount, f * 10f, 2.5f);
        MC_Fx3.Punch(Chest(t), f, BlueCol, 1f);
        MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.2f, 2f, BlueCol, 0.25f);
        Smack(Chest(t), BlueCol, 0.7f);
      }
    }

    // ---- Red: a mass of negative energy launched like a bullet -----------------------------
    static IEnumerator Red(MC_AbilityCtx c) {
      global::DataHandler t = MC_AnimeKit.Target(c, 30f);
      if (t == null) yield break;
      Pose(c, MC_PoseLib.Arch.Throw, 0.35f, 0.4f, "Gojo Red");
      MC_AnimeKit.Root(c, 0.6f);
      MC_HeroFx.Say(c.data, "Reversal... Red.", RedCol, 0.8f, 1.2f);
      // The charge time also drives the orb's growth at the hand, from 0.12 to 0.37.
      float wait = MC_AnimeKit.Charge(c, 0.35f);
      Orb o = new Orb(RHand(c.data), RedCol, new Color(0.4f, 0f, 0f), 0.05f);
      float t0 = Time.time;
      while (Time.time < t0 + wait && Ok(c)) {
        // Max guards the division when Charge returns zero.
        float f = (Time.time - t0) / Mathf.Max(0.01f, wait);
        o.Move(RHand(c.data) + c.Forward * 0.15f); o.Resize(0.12f + 0.25f * f);
        if (Random.value < 0.5f) MC_FxPlus.Streaks(o.Pos, RedCol, 1, 6f, 0.15f, 0.04f, 0f);
        yield return null;
      }
      // The orb is killed before leaving so it does not linger.
      if (!Ok(c) || !MC_PFx.Alive(t)) { o.Kill(); yield break; }
      Vector3 from = o.Pos, to = Chest(t); float f0 = Time.time;
      // Flight time is distance / 60, clamped to 0.04–0.3 s: 12 units take 0.2 s, and 30 units
      // would take 0.5 s but are capped at 0.3 s.
      float travel = Mathf.Clamp((to - from).magnitude / 60f, 0.04f, 0.3f);
      // Recoil pushes the caster opposite to the shot.
      MC_UnitOps.Impulse(c.data, -Flat(to - from) * 3f);
      // The flight does not check Ok. It homes on the target's chest while the target lives, and
      // Lerp clamps the last frame's overshoot to the end point.
      while (Time.time < f0 + travel) {
        if (MC_PFx.Alive(t)) to = Chest(t);
        Vector3 at = Vector3.Lerp(from, to, (Time.time - f0) / travel);
        o.Move(at); MC_FxPlus.Beam(new Vector3[] { from, at }, A(RedCol, 0.6f), 0.12f, 0.1f, 0.7f);
        yield return null;
      }
      o.Kill();
      RedBlast(c, to, Mathf.Max(2f, c.radius), c.amount, Flat(to - c.Pos));
    }

    // The impact shared by Red and Point Blank.
    static void RedBlast(MC_AbilityCtx c, Vector3 at, float r, float dmg, Vector3 dir) {
      MC_FxPlus.Glow(at, Color.white, r * 1.2f, 0.12f, true);
      MC_FxPlus.Glow(at, RedCol, r * 1.8f, 0.3f, false);
      MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, r * 1.6f, RedCol, 0.35f);
      MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, r, A(Color.white, 0.8f), 0.25f);
      MC_Fx3.AirBlast(at - dir * 0.5f, dir, r * 1.6f, 40f, RedCol, 1.5f);
      MC_Vfx.Burst(at, A(RedCol, 0.9f), 25, 12f, 0.25f, 0.4f, 0f, 0.3f);
      MC_Vfx.Flash(at, RedCol, r * 3f, 5f, 0.25f); MC_Waves.Ring(at, r * 1.5f, 0.4f, 0.12f);
      Smack(at, RedCol, 0.9f);
      foreach (global::DataHandler d in MC_AnimeKit.Foes(c, at, r)) {
        Vector3 away = Flat(d.mainRig.position - at);
        // Within 0.5 of the centre the outward direction is unreliable, so the shot direction is
        // used instead of Flat's forward fallback.
        if ((d.mainRig.position - at).sqrMagnitude < 0.25f) away = dir;
        MC_AnimeKit.Hurt(c, d, dmg, away * 22f, 6f);
      }
    }

    // Point Blank Range: a blink up close to the foe, a near-point blast straight ahead, and a
    // forward cone that takes everyone caught in the bloom.
    static IEnumerator PointBlank(MC_AbilityCtx c) {
      global::DataHandler t = MC_AnimeKit.Target(c, 30f);
      if (t == null) yield break;
      Vector3 toT = Flat(t.mainRig.position - c.Pos);
      // Lands 1.2 short of the target on the caster-target line.
      BlinkTo(c, t.mainRig.position - toT * 1.2f);
      Pose(c, MC_PoseLib.Arch.Throw, 0.05f, 0.4f, "Gojo Red");
      Orb o = new Orb(RHand(c.data) + toT * 0.2f, RedCol, new Color(0.4f, 0f, 0f), 0.25f);
      MC_HeroFx.Say(c.data, "Red.", RedCol, 0.9f, 0.8f);
      yield return new WaitForSeconds(0.18f);
      o.Kill();
      if (!Ok(c) || !MC_PFx.Alive(t)) yield break;
      Vector3 dir = Flat(t.mainRig.position - c.Pos);
      float r = Mathf.Max(2f, c.radius);
      // The blast uses 60% of the radius.
      RedBlast(c, Chest(t), r * 0.6f, c.amount, dir);
      // Seeding the set with the target keeps the cone from hitting it a second time.
      HashSet<global::DataHandler> hit = new HashSet<global::DataHandler>(); hit.Add(t);
      // Searches a circle of radius r centred r beyond the target and keeps foes within 30° of the
      // shot direction as seen from the caster; they take half damage.
      foreach (global::DataHandler d in MC_AnimeKit.Foes(c, t.mainRig.position + dir * r, r)) {
        if (hit.Contains(d)) continue;
        Vector3 to = Flat(d.mainRig.position - c.Pos);
        if (Vector3.Angle(to, dir) < 30f) { hit.Add(d); MC_AnimeKit.Hurt(c, d, c.amount * 0.5f, dir * 16f, 4f); }
      }
      MC_Fx3.AirBlast(Chest(t), dir, r * 2f, 30f, RedCol, 2f);
      MC_UnitOps.Impulse(c.data, -dir * 4f);
    }

    // ---- Hollow Purple: Blue and Red fused into a mass, erasing a stretch of earth --------
    static IEnumerator HollowPurple(MC_AbilityCtx c, bool full) {
      global::DataHandler t = MC_AnimeKit.Target(c, 60f);
      // The path is at least 8 long; the full version uses a bigger mass and a longer chant of at
      // least 1 s.
      float len = Mathf.Max(8f, c.radius); float size = full ? 2.6f : 1.6f;
      float chant = full ? Mathf.Max(1f, c.duration) : 0.9f;
      Pose(c, MC_PoseLib.Arch.Channel, 0.3f, chant + 0.4f, "Gojo Purple");
      MC_AnimeKit.Root(c, chant + 0.5f); MC_Feel.PlayBass(c.Pos);
      if (full) {
        MC_Banner.Show("HOLLOW TECHNIQUE: PURPLE", Purple);
        MC_CombatHud.Tint(new Color(0.2f, 0.05f, 0.3f), chant + 0.6f);
      }
      // Word i appears once f reaches i / count, so the four full lines come at 0, 0.25, 0.5 and
      // 0.75. The colour moves from blue to red by i / (count - 1), and Max(1, …) guards the
      // single-word case.
      string[] words = full
        ? new string[] { "Phase... Twilight.", "Paramita...", "Pillars of light...", "Hollow Technique... Purple." }
        : new string[] { "Hollow Purple." };
      Orb blue = new Orb(LHand(c.data), BlueCol, BlueDeep, 0.2f);
      Orb red = new Orb(RHand(c.data), RedCol, new Color(0.4f, 0f, 0f), 0.2f);
      // meet is updated each frame and stays at the caster's position if the chant loop never
      // runs.
      float t0 = Time.time; int said = 0; Vector3 meet = c.Pos;
      while (Time.time < t0 + chant && Ok(c)) {
        float f = (Time.time - t0) / chant;
        if (said < words.Length && f >= (float)said / words.Length) {
          MC_HeroFx.Say(c.data, words[said], Color.Lerp(BlueCol, RedCol, (float)said / Mathf.Max(1, words.Length - 1)),
            0.8f, chant / words.Length + 0.3f);
          said++;
        }
        Vector3 d = t != null && MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : c.Forward;
        meet = c.Pos + Vector3.up * 0.4f + d * 1.1f;
        Vector3 bp, rp;
        // Full: for the first 70% the orbs circle on opposite sides at 400°/s, rising as the
        // radius shrinks from 2.2 to 1.2. After that, and in the short version from f = 0.4, they
        // ease from the hands to meet with k squared; full at f = 0.85 gives k = 0.5, eased to
        // 0.25.
        if (full && f < 0.7f) {
          float a = Time.time * 400f, spin = Mathf.Lerp(2.2f, 1.2f, f / 0.7f);
          bp = c.Pos + Vector3.up * (0.5f + f) + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * spin;
          rp = c.Pos + Vector3.up * (0.5f + f) + Quaternion.AngleAxis(a + 180f, Vector3.up) * Vector3.forward * spin;
        } else {
          float k = full ? (f - 0.7f) / 0.3f : Mathf.Clamp01((f - 0.4f) / 0.6f);
          k = k * k;
          bp = Vector3.Lerp(LHand(c.data), meet, k);
          rp = Vector3.Lerp(RHand(c.data), meet, k);
        }
        blue.Move(bp); red.Move(rp);
        blue.Resize(0.25f + f * 0.2f * size); red.Resize(0.25f + f * 0.2f * size);
        MC_FxPlus.Beam(new Vector3[] { bp, rp }, A(Purple, 0.15f + 0.4f * f), 0.04f, 0.05f, 0.7f);
        if (Random.value < 0.3f) MC_Vfx.Lightning(bp, rp, Purple, 0.03f, 0.06f, 5, 0.3f);
        MC_CamShake.Shake(0.01f + 0.05f * f, 0.05f);
        yield return null;
      }
      // The orbs are killed before the check so none are left behind.
      blue.Kill(); red.Kill();
      if (!Ok(c)) yield break;

      Vector3 dir = t != null && MC_PFx.Alive(t) ? (Chest(t) - meet).normalized : c.Forward;
      // The pitch is clamped to ±0.25 in y and renormalised, so the mass stays close to level.
      dir.y = Mathf.Clamp(dir.y, -0.25f, 0.25f); dir.Normalize();
      MC_FxPlus.Glow(meet, Color.white, size * 3f, 0.2f, true);
      MC_Vfx.Flash(meet, Purple, 20f, 8f, 0.4f);
      MC_HeroFx.ImpactFrame(meet, Purple, 1f); MC_Vfx.HitStop(full ? 0.2f : 0.12f);
      MC_CamShake.FovPunch(full ? 14f : 9f, 0.5f);
      yield return new WaitForSeconds(0.08f);

      Orb mass = new Orb(meet, Purple, PurpleDeep, size);
      HashSet<global::DataHandler> erased = new HashSet<global::DataHandler>();
      // Speed 38 for full and 48 otherwise; an 8-unit path at 48 takes about 0.17 s.
      float speed = full ? 38f : 48f, gone = 0f; Vector3 start = meet;
      float ground = 0f;
      // This loop has no Ok check, so a launched mass finishes its path.
      while (gone < len) {
        gone = Mathf.Min(len, gone + speed * Time.deltaTime);
        Vector3 at = start + dir * gone;
        mass.Move(at); mass.Resize(size * (1f + 0.1f * Mathf.Sin(Time.time * 40f)));
        for (int i = 0; i < 2; i++) MC_Vfx.Lightning(at + Random.onUnitSphere * size * 0.6f,
          at + Random.onUnitSphere * size * 1.2f, i == 0 ? Purple : Color.white, 0.04f, 0.08f, 4, 0.3f);
        MC_FxPlus.Beam(new Vector3[] { start, at }, A(Purple, 0.35f), size * 1.2f, 0.12f, 0.7f);
        MC_FxPlus.Beam(new Vector3[] { start, at }, A(PurpleDeep, 0.6f), size * 0.5f, 0.12f, 0.7f);
        MC_Vfx.Burst(at, A(Purple, 0.8f), 3, 4f, 0.25f, 0.4f, 0f, size * 0.6f);
        // Just the earth under it, a few times along the way; the air stays empty.
        if (gone - ground > 1.5f) {
          // ground remembers the distance of the last scar, giving a scar about every 1.5 units.
          ground = gone;
          MC_Feel.Scar(MC_PFx.Ground(at), size * 0.6f, MC_Element.Shadow);
          MC_CamShake.Shake(0.08f, 0.08f);
        }
        // Add returns false for a foe already in the set, so each foe is hurt once per cast within
        // size + 1 of the mass.
        foreach (global::DataHandler d in MC_AnimeKit.Foes(c, at, size + 1f))
          if (erased.Add(d)) {
            MC_AnimeKit.Hurt(c, d, c.amount, dir * 14f, 4f);
            MC_FxPlus.Glow(Chest(d), Color.white, 2f, 0.1f, true);
            MC_Vfx.Burst(Chest(d), A(Purple, 0.9f), 20, 7f, 0.25f, 0.6f, 0f, 0.4f);
          }
        yield return null;
      }
      Vector3 end = start + dir * len;
      mass.Kill();
      MC_FxPlus.Glow(end, Purple, size * 4f, 0.3f, true); MC_FxPlus.Shockwave(MC_PFx.Ground(end), 0.3f, size * 3f, Purple, 0.5f);
      // The trench starts 1.5 along the path and runs to its end.
      MC_HeroFx.Trench(MC_PFx.Ground(start + dir * 1.5f), MC_PFx.Ground(end), size * 0.8f, A(Purple, 0.9f));
      MC_Vfx.Burst(end, A(Purple, 0.9f), 40, 8f, 0.4f, 1f, -0.2f, size);
    }

    // ---- Infinite Void: the domain -----------------------------------------------------------
    static IEnumerator Void(MC_AbilityCtx c) {
      float radius = Mathf.Max(3f, c.radius), secs = Mathf.Max(0.5f, c.duration);
      Color col = MC_AnimeKit.Col(c, VoidCol);
      Pose(c, MC_PoseLib.Arch.Invoke, 0.5f, 0.6f, NVoid);
      MC_AnimeKit.Root(c, 0.7f);
      MC_HeroFx.Say(c.data, "Domain Expansion...", col, 1f, 1.4f);
      MC_Feel.PlayBass(c.Pos); yield return new WaitForSeconds(0.5f);
      if (!Ok(c)) yield break;
      MC_Banner.Show("UNLIMITED VOID", col);
      Vector3 centre = c.Pos;
      // Damage is at least 15; each callback pass deals half of it.
      float dot = Mathf.Max(15f, c.amount); bool open = true;
      // For each live foe the callback passes in, it holds the foe for 0.7 s and reuses or adds an
      // MC_Vulnerable marked 0.5 extra until then, credited to the caster. It then deals half of
      // dot and starts a 0.5 s overload effect.
      IEnumerator domain = MC_AnimeKit.Domain(c, centre, radius, secs, col, 0.5f, delegate(List<global::DataHandler> list) {
        foreach (global::DataHandler d in list) if (MC_PFx.Alive(d)) {
          MC_Freeze.HoldUnit(d, c, Time.time + 0.7f, false, 1f);
          MC_Vulnerable vul = d.unit.GetComponent<MC_Vulnerable>() ?? d.unit.gameObject.AddComponent<MC_Vulnerable>();
          vul.extra = 0.5f; vul.until = Time.time + 0.7f; vul.by = c.unit;
          MC_AnimeKit.Hurt(c, d, dot * 0.5f, Vector3.zero, 0f);
          R.StartCoroutine(Overload(d, 0.5f));
        }
      });
      // open is captured by the closure; VoidStrikes polls it, so strikes stop once it turns
      // false.
      R.StartCoroutine(VoidStrikes(c, centre, radius, delegate { return open; }));
      // Nested, so open is cleared only after the domain enumerator finishes.
      yield return domain;
      open = false;
    }

    // The fatal feeling once someone is caught: all senses in at once, then it stops.
    static IEnumerator Overload(global::DataHandler d, float secs) {
      // Every 0.05 s it draws two inward beams and a glow at mid-height, stopping at secs or when
      // the foe dies.
      float end = Time.time + secs;
      while (Time.time < end && MC_PFx.Alive(d)) {
        Vector3 at = d.mainRig.position + Vector3.up * 0.75f;
        for (int i = 0; i < 2; i++) {
          Vector3 o = at + Random.onUnitSphere * Random.Range(0.6f, 1.4f);
          MC_FxPlus.Beam(new Vector3[] { o, Vector3.Lerp(o, at, 0.6f) },
            Random.value < 0.5f ? Color.white : VoidCol, 0.015f, 0.12f, 0.7f);
        }
        MC_FxPlus.Glow(at, Color.white, 0.35f, 0.06f, true);
        yield return new WaitForSeconds(0.05f);
      }
    }

    // Slow strikes while the lock holds: an endless feeling of opening attacks.
    static IEnumerator VoidStrikes(MC_AbilityCtx c, Vector3 centre, float radius, System.Func<bool> open) {
      // The first strike waits 0.6 s after the domain starts.
      yield return new WaitForSeconds(0.6f);
      int n = 0;
      while (open() && Ok(c)) {
        List<global::DataHandler> foes = MC_AnimeKit.Foes(c, centre, radius);
        // With nobody inside, it retries every 0.3 s while the domain stays open.
        if (foes.Count == 0) { yield return new WaitForSeconds(0.3f); continue; }
        // n cycles through the freshly searched list, and it counts up even when the approach is
        // cut short.
        global::DataHandler d = foes[n % foes.Count]; n++;
        Vector3 dir = Flat(d.mainRig.position - c.Pos);
        Vector3 goal = d.mainRig.position - dir * 1.1f;
        float g0 = Time.time;
        while (Time.time < g0 + 0.25f && Ok(c) && MC_PFx.Alive(d)) {
          // Each frame covers a 12 × deltaTime share of the remaining gap, for up to 0.25 s. At 60
          // fps that is 0.2 per frame, leaving about 0.8^15 ≈ 3.5% of the gap after 15 frames.
          MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, (goal - c.Pos) * Mathf.Min(1f, Time.deltaTime * 12f)));
          yield return null;
        }
        if (Ok(c) && MC_PFx.Alive(d)) {
          // Every third strike, counted after the increment, uses the other pose.
          Pose(c, n % 3 == 0 ? MC_PoseLib.Arch.Lust : MC_PoseLib.Arch.Lunge, 0.04f, 0.2f, null);
          yield return new WaitForSeconds(0.06f);
          if (MC_PFx.Alive(d)) {
            // A flat 60 plus amount, then 0.35 s before the next target, about 0.66 s per strike
            // in all.
            MC_AnimeKit.Hurt(c, d, 60f + c.amount, dir * 3f, 1f);
            MC_Fx3.Punch(Chest(d), dir, VoidCol, 0.6f);
            Smack(Chest(d), VoidCol, 0.4f);
          }
          yield return new WaitForSeconds(0.35f);
        }
      }
    }

    // ---- shared effects --------------------------------------------------------------------
    sealed class Orb {
      /// <summary>
      /// The core carries the position; glow and star follow it, so Move only has to set the core.
      /// </summary>
      public GameObject core; public MC_FxAnim glow, star; public Color col; public float size;
      public Orb(Vector3 at, Color col, Color deep, float size) {
        this.col = col; this.size = size;
        // The glow is 2.2× and the star 0.9× the given size; Resize keeps these ratios.
        core = MC_Vfx.Orb(deep, size * 0.5f, true);
        core.transform.position = at;
        MC_SigFx.Dress(core.transform, col, 1.7f, MC_SigFx.Shot.Energy, 30f, MC_FxStyle.Family.Crystal);
        glow = MC_FxPlus.GlowPiece(at, col, size * 2.2f, 30f, false);
        glow.follow = core.transform; glow.pulse = 0.2f; glow.pulseSpeed = 9f;
        // A white star rides on top, so the orb keeps a bright point inside its glow.
        star = MC_FxPlus.GlowPiece(at, Color.white, size * 0.9f, 30f, false);
        star.follow = core.transform; star.pulse = 0.35f; star.pulseSpeed = 14f;
      }
      /// <summary>
      /// Returns zero when the core is missing.
      /// </summary>
      public Vector3 Pos { get { return core != null ? core.transform.position : Vector3.zero; } }
      public void Move(Vector3 at) { if (core != null) core.transform.position = at; }
      public void Resize(float s) {
        size = s; if (core != null) core.transform.localScale = Vector3.one * s;
        // Sets both from and to to the same scale, keeping the constructor's 2.2 and 0.9 ratios to
        // the core.
        if (glow != null) glow.from = glow.to = Vector3.one * s * 2.2f;
        if (star != null) star.from = star.to = Vector3.one * s * 0.9f;
      }
      public void Kill() {
        // Destroys all three objects; each coroutine must call this on every exit path or the
        // pieces stay in the scene.
        if (core != null) Object.Destroy(core);
        if (glow != null) Object.Destroy(glow.gameObject);
        if (star != null) Object.Destroy(star.gameObject);
      }
    }
  }
}
