/*
 * Runs scripted melee abilities as Unity coroutines. One is a timed erase phase that slows and
 * marks nearby foes, then resolves into cuts and a teleport behind a target for the finishing
 * blow. The others are close-range strikes, a chained combo, a delayed second hit, a position
 * swap, a single slash and a fan of flying cuts. Each ability takes an MC_AbilityCtx, picks a
 * target, may charge through FistCharge, moves the caster with Lunge or Teleport, spawns effects
 * and deals damage through MC_AnimeKit.Hurt. After each yield, caster and target liveness is
 * checked again because either may have died while the coroutine was suspended. Helper coroutines
 * are either yielded inline, so the caller waits, or started on MC_Redo.R, so they run on their
 * own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using HarmonyLib;
using GarneNo;

namespace GarneNo {
    public static partial class MC_Redo {

        private static partial class JoJo {
/// <summary>
/// Flags "t1" to "t6" switch optional parts on and "o1" to "o3" supply numbers, both read through B
/// and F from param. The erase phase lasts dur seconds, and the hits are applied only after it
/// ends.
/// </summary>
internal static IEnumerator KingCrimson(MC_AbilityCtx c, string param) {
    DataHandler data = c.data;
    float dur = Mathf.Max(0.4f, c.duration);
    MC_StandPreset pre = Pre(c, param, 5);
    Color col = pre.Colour;
    // The search radius is at least 8; with a radius of 3 it is 3 + 10 = 13.
    DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(8f, c.radius + 10f));

    MC_Banner.Show("KING CRIMSON", col);
    MC_PostFx fx = MC_PostFx.Make("Erase", -35f, new Color(0.72f, 0.55f, 0.62f), 22f, 0.5f,
        new Color(0.05f, 0f, 0.02f), 0.25f, 0.2f, new Color(0.75f, 0.35f, 0.4f));
    if (B(c, param, "t6")) {
        MC_CrackOverlay crack = MC_CrackOverlay.Make(col, 0.25f);
        // The check is repeated inside the callback because the overlay can be destroyed within
        // 0.18 s, and Unity's == then reports it as null.
        if (crack != null) MC_PQ.Later(0.18f, () => { if (crack != null) crack.Shatter(); });
    }
    // "o3" is read as a percentage, so 50 becomes 0.5 after clamping to 0..100.
    MC_EraseVoid erase = B(c, param, "t1") ? MC_EraseVoid.Make(Mathf.Clamp(F(c, param, "o3"), 0f, 100f) / 100f, col) : null;
    List<DataHandler> victims = MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(3f, c.radius));
    // Adding the chosen target means it also receives trails, erase marks and ghosts even when it
    // stands outside the foe radius.
    if (target != null && !victims.Contains(target)) victims.Add(target);
    MC_EraseTrails trails = B(c, param, "t5") ? MC_EraseTrails.Make(victims, col, dur) : null;
    ParticleSystem flame = MC_FxPlus.Flames(data.mainRig.transform, col, dur, 40f, 1.8f, 0.4f, 0.45f);
    // Each erase outlasts the loop by 0.3 s, so it still covers the first moments of the
    // resolution below.
    if (B(c, param, "t3")) foreach (DataHandler u in victims) MC_TimeStop.Erase(u, dur + 0.3f);
    // The value from "o2" is floored at 0.1, so a zero or negative option still gives a usable
    // buff.
    MC_TimedBuff.For(data)?.Set("mc_kc_speed", Mathf.Max(0.1f, F(c, param, "o2")), 0.3f, 0.6f, dur);
    float end = Time.time + dur;
    float nextGhost = 0f;
    bool reveal = B(c, param, "t2");
    // The loop also stops early if the caster dies; the cleanup after it runs in either case.
    while (Time.time < end && MC_PFx.Alive(data)) {
        // nextGhost starts at 0, so ghosts appear on the first frame and then every 0.25 s.
        if (reveal && Time.time >= nextGhost) {
            nextGhost = Time.time + 0.25f;
            foreach (DataHandler u in victims) {
                if (!MC_PFx.Alive(u) || u.unit == null) continue;
                // Drift is the horizontal velocity scaled by 0.7, so a foe moving at 2 units/s
                // gets a ghost offset of 1.4.
                Vector3 drift = u.mainRig.velocity * 0.7f;
                drift.y = 0f;
                // Below 0.6, for example a foe standing still, the ghost is pushed 0.8 along its
                // facing so it stays visible.
                if (drift.magnitude < 0.6f) drift = Flat(u.mainRig.transform.forward) * 0.8f;
                MC_FxPlus.GhostUnit(u.unit, drift, new Color(1f, 0.25f, 0.3f, 0.2f), 0.35f);
            }
        }
        yield return null;
    }
    if (B(c, param, "t6")) {
        MC_CrackOverlay crack = MC_CrackOverlay.Make(col, 0.2f);
        if (crack != null) crack.Shatter();
    }
    // Effects are torn down before the caster liveness check, so a dead caster does not leave them
    // running.
    if (erase != null) erase.End();
    if (trails != null) UnityEngine.Object.Destroy(trails.gameObject);
    if (flame != null) flame.Stop();
    fx.End(0.35f);
    MC_CombatHud.Flash(new Color(1f, 0.3f, 0.35f), 0.2f, 0.12f);
    if (!MC_PFx.Alive(data)) yield break;
    // The target is found again because the original may have died during the erase.
    if (target == null || !MC_PFx.Alive(target)) {
        target = MC_AnimeKit.Target(c, Mathf.Max(8f, c.radius + 10f));
    }
    // Every other victim still alive and within max(3, radius) of the caster's current position
    // takes 40% damage; those that walked out of range are skipped.
    foreach (DataHandler p in victims) {
        if (p == target || !MC_PFx.Alive(p)) continue;
        Vector3 offset = p.mainRig.position - data.mainRig.position;
        if (offset.magnitude > Mathf.Max(3f, c.radius)) continue;
        Vector3 at = p.mainRig.position;
        Slash(at, Flat(at - data.mainRig.position), col, 1.2f, SlashStyle.Crescent);
        MC_SeriesLook.Blood(at, 0.6f);
        MC_AnimeKit.Hurt(c, p, c.amount * 0.4f, Flat(at - data.mainRig.position) * 4f, 1f);
    }
    if (target == null) yield break;
    Vector3 tp = target.mainRig.position;
    // The landing spot is behind the target along its flattened facing, at least 0.5 away even if
    // "o1" is smaller.
    Vector3 back = tp - Flat(target.mainRig.transform.forward) * Mathf.Max(0.5f, F(c, param, "o1"));
    MC_FxPlus.Glow(data.mainRig.position, col, 2.5f, 0.3f, false);
    // Teleport takes an offset from the current position, not a destination, hence the
    // subtraction.
    MC_UnitOps.Teleport(data, back - data.mainRig.position);
    MC_StayUpright.For(data, 1f);
    MC_Stand stand = B(c, param, "t4") ? Call(c, pre, 1.15f, 1.3f) : null;
    // The stand is placed 40% of the flat direction toward the target, slightly above the caster,
    // and faces the target.
    if (stand != null) stand.Anchor(data.mainRig.position + Flat(target.mainRig.position - data.mainRig.position) * 0.4f + Vector3.up * 0.1f, target.mainRig.position);
    yield return new WaitForSeconds(0.1f);
    // The 0.1 s wait gives either unit time to die, so both are checked before the final hit.
    if (!MC_PFx.Alive(data) || !MC_PFx.Alive(target)) yield break;
    Vector3 behind = target.mainRig.position;
    Vector3 cutDir = Flat(behind - data.mainRig.position);
    if (stand != null) stand.Punch(behind + cutDir * 0.8f, 1, 0.18f);
    MC_Vfx.HitStop(0.14f);
    MC_HeroFx.ImpactFrame(behind, col, 1.2f);
    MC_FxPlus.Beam(new[] { behind - cutDir * 0.8f, behind + cutDir * 1.6f }, col, 0.35f, 0.4f, 0.7f);
    MC_FxPlus.Beam(new[] { behind - cutDir * 0.8f, behind + cutDir * 1.6f }, Color.white, 0.1f, 0.3f, 0.7f);
    Impact(behind + cutDir * 0.4f, col, 1.8f, ImpactStyle.Pierce);
    MC_SeriesLook.Blood(behind, 1.1f);
    MC_CamShake.ShakeDir(cutDir, 0.35f, 0.25f);
    // The finishing cut deals full damage with a push of eight times the cut direction.
    MC_AnimeKit.Hurt(c, target, c.amount, cutDir * 8f, 3f);
}
        }
        private static partial class JujutsuA {
internal const float Frame = 1f / 24f;
/// <summary>
/// Falls back to the body rig when the unit has no right hand.
/// </summary>
internal static Transform Hand(MC_AbilityCtx c) {
    return c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
}
internal static Transform HeadT(DataHandler d) {
    return d.head != null ? d.head : d.mainRig.transform;
}
internal static bool Ok(MC_AbilityCtx c) { return c != null && MC_PFx.Alive(c.data); }
/// <summary>
/// The glow is created at the transform's position and then set to follow it, so it stays attached
/// as the transform moves.
/// </summary>
internal static MC_FxAnim Hold(Transform t, Color col, float size, float life, bool star = false) {
    MC_FxAnim pc = MC_FxPlus.GlowPiece(t.position, col, size, life, star);
    pc.follow = t;
    return pc;
}
/// <summary>
/// The destination is gap units short of the target along the flat line from the caster. The caster
/// only teleports, with the offset passed through SafeOffset, when that spot is more than 1.2 away,
/// so at close range it just swings. For example, a target 5 away with gap 1.1 gives a 3.9 jump.
/// </summary>
internal static void Lunge(MC_AbilityCtx c, DataHandler t, Color col, float gap = 1.1f) {
    Vector3 from = c.Pos;
    Vector3 dir = Flat(t.mainRig.position - from);
    Vector3 to = t.mainRig.position - dir * gap;
    if ((to - from).magnitude > 1.2f) {
        MC_Redo.Streak(from, to, col, 0.8f);
        MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(from, to - from));
    }
    MC_StayUpright.For(c.data, 0.5f);
    MC_GameSwing.Toward(c.data, t, 0.25f);
}
internal static void BlackFlashFx(Vector3 at, Vector3 dir, float scale) {
    // Scale is clamped to 0.5..2.5, and every size below multiplies by it.
    scale = Mathf.Clamp(scale, 0.5f, 2.5f);
    // Hit stop grows with scale but is capped at 0.2 s; at scale 1.2 it is 0.09 + 0.048 = 0.138.
    MC_Vfx.HitStop(Mathf.Min(0.2f, 0.09f + 0.04f * scale));
    MC_InvertSphere.Make(at, CrossMax * scale, 0.05f, 0.22f);
    MC_HeroFx.ImpactFrame(at, Red, Mathf.Clamp(scale, 0.8f, 1.4f));
    MC_FxPlus.Glow(at, Black, 2.4f * scale, 0.35f, false);
    MC_FxPlus.Glow(at, Red, 3.6f * scale, 0.22f, true);
    MC_FxPlus.Glow(at, Color.white, 1.4f * scale, 0.1f, true);
    // At scale 1.2 this is round(10.6) = 11 bolts.
    int lines = Mathf.RoundToInt(7f + 3f * scale);
    for (int i = 0; i < lines; i++) {
        // Every third bolt goes in a random direction; the rest scatter around the hit direction.
        Vector3 d = i % 3 == 0 ? UnityEngine.Random.onUnitSphere : (dir + UnityEngine.Random.insideUnitSphere * 0.9f).normalized;
        Vector3 a = at + d * UnityEngine.Random.Range(1.6f, 3.4f) * scale;
        MC_Vfx.Lightning(at, a, Black, 0.17f * scale, 0.42f, 9, 0.55f);
        MC_Vfx.Lightning(at, a, Red, 0.05f * scale, 0.3f, 9, 0.55f);
    }
    MC_Waves.Ring(at, 4.5f * scale, 0.45f, 0.14f);
    Vector3 g = MC_PFx.Ground(at);
    MC_FxPlus.Shockwave(g, 0.3f, 3.5f * scale, Red, 0.4f);
    MC_FxPlus.Shockwave(g, 0.2f, 2.4f * scale, Black, 0.5f);
    MC_FxRework.Ring(at, dir, Red, 0.3f, 2.4f * scale, 0.3f);
    MC_FxPlus.Streaks(at, Red, Mathf.RoundToInt(18f * scale), 14f * scale, 0.3f, 0.08f, 0f);
    MC_CamShake.ShakeDir(dir, 0.35f * scale, 0.3f);
    MC_Feel.PlayBass(at);
    // Crackle runs on the shared runner, so the bolts continue after this method returns.
    MC_Redo.R.StartCoroutine(Crackle(at, 0.5f * scale, scale));
}
/// <summary>
/// Spawns a short random bolt of either colour every 0.06 s until seconds have passed, scattered
/// within 0.6 × scale of the point.
/// </summary>
internal static IEnumerator Crackle(Vector3 at, float seconds, float scale) {
    float end = Time.time + seconds;
    while (Time.time < end) {
        Vector3 a = at + UnityEngine.Random.insideUnitSphere * 0.6f * scale;
        MC_Vfx.Lightning(a, a + UnityEngine.Random.onUnitSphere * 0.9f * scale,
            UnityEngine.Random.value < 0.5f ? Black : Red, 0.06f, 0.15f, 5, 0.4f);
        yield return new WaitForSeconds(0.06f);
    }
}
internal static IEnumerator FistCharge(MC_AbilityCtx c, Color col, float seconds) {
    // Charge may change the wind-up time; a result of zero or less skips the charge entirely.
    seconds = MC_AnimeKit.Charge(c, seconds);
    if (seconds <= 0f) yield break;
    MC_AnimeKit.Root(c, seconds);
    Transform h = Hand(c);
    // The ball lives 0.05 s longer than the charge so it does not vanish before the strike.
    MC_FxAnim ball = Hold(h, col, 1.4f, seconds + 0.05f);
    ball.from = Vector3.one * 0.2f;
    ball.easePow = 1.5f;
    ball.pulse = 0.4f;
    ball.pulseSpeed = 30f;
    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(h, col, seconds, 0.05f, 0.5f));
    MC_FxPlus.Shockwave(c.Feet, 1.6f, 0.2f, col, seconds);
    // Callers yield this coroutine, so they resume only after the charge ends.
    yield return new WaitForSeconds(seconds);
}
internal static IEnumerator BlackFlash(MC_AbilityCtx c) {
    // Returns at once, with no charge or effects, when no target is found within radius + 4.
    DataHandler t = MC_AnimeKit.Target(c, c.radius + 4f);
    if (t == null) yield break;
    yield return FistCharge(c, CursedBlue, 0.25f);
    if (!Ok(c) || !MC_PFx.Alive(t)) yield break;
    Lunge(c, t, Black, 1.1f);
    Vector3 dir = Flat(t.mainRig.position - c.Pos);
    MC_FxPlus.Glow(Hand(c).position, Color.white, 1.5f, 0.06f, true);
    // After the 0.03 s flash the target may be gone, so it is checked again before the hit.
    yield return new WaitForSeconds(0.03f);
    if (!MC_PFx.Alive(t)) yield break;
    Vector3 at = t.mainRig.position;
    BlackFlashFx(at, dir, 1.2f);
    MC_AnimeKit.Hurt(c, t, c.amount, dir * 24f, 6f);
    MC_WorldText.Show(at + Vector3.up * 1.8f, "BLACK FLASH", Red, 1.2f, 1.1f, true);
    MC_HeroCore.EnterZone(c.data, 6f);
}
internal static IEnumerator BlackFlashChain(MC_AbilityCtx c) {
    // The hit count is clamped to 1..8 whatever the context holds.
    int count = Mathf.Clamp(c.count, 1, 8);
    List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, count, Mathf.Max(4f, c.radius));
    if (foes.Count == 0) yield break;
    yield return FistCharge(c, CursedBlue, 0.2f);
    for (int i = 0; i < count; i++) {
        if (!Ok(c)) yield break;
        // With fewer foes than hits, the modulo cycles through them; two foes and five hits go 0,
        // 1, 0, 1, 0.
        DataHandler t = foes[i % foes.Count];
        if (!MC_PFx.Alive(t)) {
            // A dead foe is swapped for the nearest live target, and the chain stops if none
            // remains.
            t = MC_AnimeKit.Target(c, Mathf.Max(4f, c.radius));
            if (t == null) yield break;
        }
        bool final = i == count - 1;
        Lunge(c, t, Black, 1.1f);
        Vector3 dir = Flat(t.mainRig.position - c.Pos);
        Vector3 at = t.mainRig.position;
        // Effects and damage ramp with each hit: at i = 4 the scale is 1.42 and damage is 2.4×
        // amount.
        BlackFlashFx(at, dir, 0.7f + 0.18f * i);
        // Only the final hit carries the large knockback; earlier hits barely push, so the target
        // stays in reach.
        MC_AnimeKit.Hurt(c, t, c.amount * (1f + 0.35f * i), dir * (final ? 26f : 6f), final ? 7f : 1.5f);
        if (final) {
            MC_WorldText.Show(at + Vector3.up * 2f, count > 1 ? "BLACK FLASH x" + count : "BLACK FLASH", Red, 1.3f, 1.2f, true);
        }
        // Gaps shorten by 0.02 s per hit, floored at 0.1 s; at i = 4 the gap is 0.14 s.
        yield return new WaitForSeconds(Mathf.Max(0.1f, 0.22f - i * 0.02f));
    }
    MC_HeroCore.EnterZone(c.data, 6f);
}
/// <summary>
/// A light hit is followed, after the DelayedEnergy build-up, by an energy hit at 1.3× damage on
/// the same target.
/// </summary>
internal static IEnumerator DivergentFist(MC_AbilityCtx c) {
    DataHandler t = MC_AnimeKit.Target(c, c.radius + 4f);
    if (t == null) yield break;
    Color blue = MC_AnimeKit.Col(c, CursedBlue);
    yield return FistCharge(c, blue, 0.15f);
    if (!Ok(c) || !MC_PFx.Alive(t)) yield break;
    Lunge(c, t, blue, 1.1f);
    Vector3 dir = Flat(t.mainRig.position - c.Pos);
    MC_Redo.Impact(t.mainRig.position, Color.white, 0.8f, ImpactStyle.Blunt);
    MC_AnimeKit.Hurt(c, t, c.amount, dir * 3f, 0.8f);
    yield return DelayedEnergy(t, blue, 0.32f);
    if (!MC_PFx.Alive(t) || !Ok(c)) yield break;
    Vector3 at = t.mainRig.position;
    MC_Redo.Impact(at, blue, 1.6f, ImpactStyle.Energy);
    MC_Fx3.Punch(at, dir, blue, 1.6f);
    MC_Waves.Ring(at, 3f, 0.35f, 0.08f);
    MC_FxRework.Ring(at, dir, blue, 0.2f, CrossMax, 0.3f);
    MC_CamShake.ShakeDir(dir, 0.25f, 0.25f);
    MC_AnimeKit.Hurt(c, t, c.amount * 1.3f, dir * 14f, 4f);
}
/// <summary>
/// A glow and a ring that shrinks from 2.4 to 0.3 follow the target's body while bolts spawn every
/// 0.05 s. The wait ends early if the target dies, and callers check liveness again afterwards.
/// </summary>
internal static IEnumerator DelayedEnergy(DataHandler t, Color col, float seconds) {
    Transform body = t.mainRig.transform;
    MC_FxAnim ball = Hold(body, col, 1.6f, seconds + 0.05f);
    ball.from = Vector3.one * 0.3f;
    ball.easePow = 1.2f;
    ball.pulse = 0.5f;
    ball.pulseSpeed = 40f;
    MC_FxAnim ring = MC_FxPlus.Piece("MC_DivergentRing", MC_FxPlus.Quad, MC_FxPlus.RingTex, col,
        body.position, Quaternion.identity, seconds);
    ring.follow = body;
    ring.billboard = true;
    ring.from = Vector3.one * 2.4f;
    ring.to = Vector3.one * 0.3f;
    ring.inFrac = 0.2f;
    ring.outFrac = 0.1f;
    ring.easePow = 2f;
    float end = Time.time + seconds;
    while (Time.time < end && MC_PFx.Alive(t)) {
        MC_Vfx.Lightning(body.position, body.position + UnityEngine.Random.onUnitSphere * 0.7f,
            col, 0.04f, 0.1f, 5, 0.3f);
        yield return new WaitForSeconds(0.05f);
    }
}
internal static IEnumerator DivergentBlackFlash(MC_AbilityCtx c) {
    // The reach here is at least 12, wider than the plain strike.
    DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(c.radius, 12f));
    if (t == null) yield break;
    yield return FistCharge(c, CursedBlue, 0.2f);
    if (!Ok(c) || !MC_PFx.Alive(t)) yield break;
    Lunge(c, t, Black, 1.1f);
    Vector3 dir = Flat(t.mainRig.position - c.Pos);
    MC_Redo.Impact(t.mainRig.position, CursedBlue, 1f, ImpactStyle.Blunt);
    // The first hit does 40% damage with little push, keeping the target in place for the delayed
    // flash.
    MC_AnimeKit.Hurt(c, t, c.amount * 0.4f, dir * 3f, 0.8f);
    yield return DelayedEnergy(t, CursedBlue, 0.22f);
    if (!MC_PFx.Alive(t) || !Ok(c)) yield break;
    Vector3 at = t.mainRig.position;
    BlackFlashFx(at, dir, 1.6f);
    MC_AnimeKit.Hurt(c, t, c.amount, dir * 28f, 7f);
    MC_WorldText.Show(at + Vector3.up * 2f, "BLACK FLASH", Red, 1.3f, 1.2f, true);
    MC_HeroCore.EnterZone(c.data, 6f);
}
internal static IEnumerator BoogieWoogie(MC_AbilityCtx c) {
    DataHandler t = MC_AnimeKit.Target(c, c.radius);
    if (t == null) yield break;
    Color gold = MC_AnimeKit.Col(c, new Color(0.85f, 0.92f, 1f));
    Vector3 clapAt = MC_HeroKits.Hands(c, 0.45f) + Vector3.up * 0.15f;
    MC_FxPlus.Glow(clapAt, Color.white, 1.8f, 0.15f, true);
    MC_FxRework.Ring(clapAt, c.Forward, Color.white, 0.15f, 2.4f, 0.25f);
    MC_FxRework.Ring(clapAt, Vector3.up, gold, 0.15f, 1.8f, 0.3f);
    MC_Waves.Ring(clapAt, 2.5f, 0.3f, 0.08f);
    MC_CamShake.Shake(0.1f, 0.12f);
    MC_Feel.PlayWords("clap", new[] { "clap", "slap", "punch" }, clapAt, 1f, 1.3f);
    // Both positions are captured before either teleport, so each unit moves by the opposite
    // offset and they swap places exactly.
    Vector3 mine = c.Pos;
    Vector3 theirs = t.mainRig.position;
    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, gold, 0.45f);
    if (t.unit != null) MC_FxPlus.GhostUnit(t.unit, Vector3.zero, gold, 0.45f);
    MC_UnitOps.Teleport(c.data, theirs - mine);
    MC_UnitOps.Teleport(t, mine - theirs);
    foreach (Vector3 at in new[] { mine, theirs }) {
        Vector3 g = MC_PFx.Ground(at);
        MC_FxPlus.Glow(at, Color.white, 2.2f, 0.15f, true);
        MC_FxPlus.Pillar(g, gold, 0.6f, CleaveMax, 0.3f);
        MC_FxPlus.Shockwave(g, 0.2f, 1.8f, gold, 0.3f);
    }
    Vector3[] pts = new Vector3[9];
    // The arc peaks at a quarter of the distance, clamped to 1..4; at 8 apart it reaches 2 + 0.5 =
    // 2.5 above the midpoint.
    float arc = Mathf.Clamp((theirs - mine).magnitude * 0.25f, 1f, 4f);
    for (int i = 0; i < pts.Length; i++) {
        float f = (float)i / (pts.Length - 1);
        pts[i] = Vector3.Lerp(mine, theirs, f) + Vector3.up * (Mathf.Sin(f * Mathf.PI) * arc + 0.5f);
    }
    MC_FxPlus.Beam(pts, gold, 0.12f, 0.35f, 0.7f);
    // The stun lasts at least 0.3 s, and it is only applied if the swapped target is still alive.
    float seconds = Mathf.Max(0.3f, c.duration);
    if (MC_PFx.Alive(t)) {
        MC_HeroKits.Stun(t, seconds);
        MC_FxPlus.Orbit(HeadT(t), new Color(1f, 0.9f, 0.35f), seconds, 3, 0.45f, 320f, false);
    }
    // There is no waiting; the yield break only makes this an iterator like the other abilities.
    yield break;
}
internal static IEnumerator Cleave(MC_AbilityCtx c) {
    DataHandler t = MC_AnimeKit.Target(c, c.radius);
    if (t == null) yield break;
    Color ink = MC_AnimeKit.Col(c, Ink);
    // When Charge returns zero, the wind-up glow and wait are skipped.
    float wind = MC_AnimeKit.Charge(c, 0.15f);
    if (wind > 0f) {
        MC_FxPlus.GlowPiece(Hand(c).position, Red, 0.9f, wind + 0.05f, true).follow = Hand(c);
        yield return new WaitForSeconds(wind);
    }
    if (!Ok(c) || !MC_PFx.Alive(t)) yield break;
    Vector3 at = t.mainRig.position;
    Vector3 dir = Flat(at - c.Pos);
    // This is the horizontal perpendicular to the attack direction; tilting it upward gives a
    // diagonal cut line.
    Vector3 side = Vector3.Cross(Vector3.up, dir);
    Vector3 cut = (side + Vector3.up * 0.8f).normalized;
    MC_FxPlus.Beam(new[] { at - cut * 1.4f, at + cut * 1.4f }, Color.white, 0.04f, 0.12f, 0.7f);
    // The thin white line telegraphs the cut for 0.07 s, and the target position is re-read
    // afterwards.
    yield return new WaitForSeconds(0.07f);
    if (!MC_PFx.Alive(t)) yield break;
    at = t.mainRig.position;
    // The slash tilt is random between 25 and 55 degrees, to either side.
    float angle = UnityEngine.Random.Range(25f, 55f) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
    MC_HeroKits.InkSlash(at, 4.2f, angle, ink, 0.5f);
    MC_HeroKits.InkSlash(at + Vector3.up * 0.2f, 2.2f, angle + 12f, new Color(1f, 0.2f, 0.2f, 0.8f), 0.25f);
    MC_SeriesLook.Blood(at, 1.3f);
    Vector3 grounded = MC_PFx.Ground(at);
    MC_HeroFx.Cut(grounded - side * 1.6f - dir * 0.4f, grounded + side * 1.6f + dir * 0.4f,
        new Color(0.3f, 0.02f, 0.03f, 0.9f), 0.22f);
    // Damage scales with the target's max health; amount 50 against 1000 max health gives 50 + 50
    // = 100.
    float dmg = c.amount + t.maxHealth * c.amount / 1000f;
    MC_AnimeKit.Hurt(c, t, dmg, cut * 3f, 1f);
    MC_Vfx.HitStop(0.06f);
    // Only hits of 150 damage or more add the impact frame.
    if (dmg >= 150f) MC_HeroFx.ImpactFrame(at, Red, 0.9f);
}
internal static IEnumerator Dismantle(MC_AbilityCtx c) {
    Color col = MC_AnimeKit.Col(c, new Color(1f, 0.3f, 0.3f));
    DataHandler hint = MC_AnimeKit.Target(c, c.radius + 5f);
    Vector3 dir = MC_AnimeKit.AimDir(c, hint);
    int cuts = Mathf.Clamp(c.count, 1, 12);
    float reach = Mathf.Max(3f, c.radius);
    // The fan widens by 10 degrees per extra cut, capped at 50; four cuts give 30, at -15, -5, 5
    // and 15 before ±3 jitter.
    float fan = Mathf.Min(50f, 10f * (cuts - 1));
    MC_SlashVary.Arc(MC_SlashVary.Look.Thin, c.data, c.Pos + Vector3.up * 0.3f,
        dir, Vector3.up, 1.6f, 160f, col, 0.25f, 0.25f);
    for (int i = 0; i < cuts; i++) {
        if (!Ok(c)) yield break;
        float ang = cuts == 1 ? 0f : Mathf.Lerp(-fan * 0.5f, fan * 0.5f, (float)i / (cuts - 1));
        Vector3 heading = Quaternion.AngleAxis(ang + UnityEngine.Random.Range(-3f, 3f), Vector3.up) * dir;
        // Each cut runs as its own coroutine, so the cuts are launched 0.035 s apart and fly at
        // the same time.
        MC_Redo.R.StartCoroutine(FlyingCut(c, c.Pos + Vector3.up * 0.2f, heading,
            reach, UnityEngine.Random.Range(-35f, 35f), col, c.amount));
        yield return new WaitForSeconds(0.035f);
    }
}
        }
    }
}
