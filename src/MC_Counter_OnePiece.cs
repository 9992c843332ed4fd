/*
 * Plays a set of stretching-limb abilities as coroutines: most look up a target with Tgt and end
 * at once if there is none, then shout, build Limb objects, move them frame by frame and deal
 * damage through Hit and Near. The Core methods hold the shared logic, and the plain and jet entry
 * points only pass different timings, power and shouts into them. Each method that builds limbs
 * creates them before its try block and kills them in finally, so the limbs are removed when the
 * loops end, including when the caster dies part-way. Balloon needs no target, and Spear falls
 * back to the caster's forward direction.
 */
namespace GarneNo
{
 using System.Collections;
 using System.Collections.Generic;
 using UnityEngine;
 public static partial class MC_Redo
 {
 private static partial class OnePiece
 {
 /// <summary>Both hands grab past the target, then the body slings in after them.</summary>
 internal static IEnumerator Rocket(MC_AbilityCtx c)
 {
 // A null result means no target within c.radius, so the ability ends before any shout or limb
 // appears.
 DataHandler src = Tgt(c, c.radius);
 if (src == null) { yield break; }
 Say(c, "GUM-GUM... ROCKET!", Color.white);
 Color gum = ArmOf(c);
 // dir0 is taken once from the caster-to-target vector and reused for the grab point, landing
 // offset, impact point and cleave centre.
 Vector3 dir0 = Fl(src.mainRig.position - c.Pos);
 // Crossing up with the direction gives a horizontal perpendicular: for dir0 = (0,0,1), side is
 // (0.6,0,0), so the hands grab at plus and minus 0.6 beside the grab point.
 Vector3 side = Vector3.Cross(Vector3.up, dir0) * 0.6f;
 // The grab point lies 3 units beyond the target, snapped to ground and then raised 1.2.
 Vector3 grab = MC_PFx.Ground(src.mainRig.position + dir0 * 3f) + Vector3.up * 1.2f;
 // Both limbs exist before the try so that finally can always kill them.
 MC_Redo.OnePiece.Limb l = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.15f, 0.36f, MC_Redo.OnePiece.Tip.Palm, 3f);
 MC_Redo.OnePiece.Limb r = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.15f, 0.36f, MC_Redo.OnePiece.Tip.Palm, 3f);
 Vector3 from = c.Pos;
 try
 {
 // Reach phase: over 0.16 s the eased k moves each hand's tip from the hand to its grab point; it
 // stops early if the caster dies.
 float t0 = Time.time;
 while (Time.time < t0 + 0.16f && Alive(c.data)) { float k = EaseOut((Time.time - t0) / 0.16f);
 l.Set(HandT(c, true).position, Vector3.Lerp(HandT(c, true).position, grab - side, k), 0f, 0f, 0f);
 r.Set(HandT(c, false).position, Vector3.Lerp(HandT(c, false).position, grab + side, k), 0f, 0f, 0f); yield return null; }
 MC_Vfx.Burst(grab, new Color(0.8f, 0.75f, 0.65f), 10, 3f, 0.25f, 0.4f, 0.5f, 0.2f);
 // Taut phase: tips stay pinned for Wait(c, 0.15) while opposite-signed sine values make the two
 // arms wobble against each other.
 t0 = Time.time; float taut = Wait(c, 0.15f);
 while (Time.time < t0 + taut && Alive(c.data)) { l.Set(HandT(c, true).position, grab - side, 0f, Mathf.Sin(Time.time * 60f) * 0.15f, 0f);
 r.Set(HandT(c, false).position, grab + side, 0f, -Mathf.Sin(Time.time * 60f) * 0.15f, 0f); yield return null; }
 // The landing point is re-read from the target if it still lives, otherwise the grab point is
 // used, and it stops 0.8 short along dir0.
 from = c.Pos; Vector3 land = (Alive(src) ? src.mainRig.position : grab) - dir0 * 0.8f;
 MC_StayUpright.For(c.data, 0.6f);
 MC_Redo.Streak(from, land, Color.white, 1f);
 t0 = Time.time;
 while (Time.time < t0 + 0.22f && Alive(c.data)) { float k = (Time.time - t0) / 0.22f;
 Vector3 p = Vector3.Lerp(from, land, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
 // Teleport takes an offset, so subtracting c.Pos turns the wanted position p into a relative
 // move.
 MC_UnitOps.Teleport(c.data, p - c.Pos);
 // Hands stay pinned to the grab points while the body flies, so the arms shorten as it closes in.
 l.Set(HandT(c, true).position, grab - side, 0f, 0f, 0f);
 r.Set(HandT(c, false).position, grab + side, 0f, 0f, 0f); yield return null; }
 }
 finally { l.Kill(); r.Kill(); }
 // If the caster died, the limbs are already gone and no impact happens.
 if (!Alive(c.data)) { yield break; }
 Vector3 pos = c.Pos;
 Pow(pos + dir0, dir0, Color.white, 1.6f, MC_Redo.ImpactStyle.Blunt);
 MC_Redo.Shockwave(MC_PFx.Ground(pos), Color.white, 4f, 0.45f); MC_Vfx.HitStop(0.05f);
 // Every unit near pos + dir0, the target included, takes full damage, knocked away from the
 // launch point from and scaled by 14.
 foreach (DataHandler h in Near(c, pos + dir0, CleaveMax)) { Hit(c, h, c.amount, Fl(h.mainRig.position - from) * 14f, 5f); }
 }

 /// <summary>Both palms pull back, then fire into the target together.</summary>
 internal static IEnumerator Bazooka(MC_AbilityCtx c) { yield return BazookaCore(c, "GUM-GUM... BAZOOKA!", Wait(c, 0.3f), 1f, false); }

 /// <summary>
 /// wind sets the pull-back time, power scales the limb size, impact, blast and knockback, and
 /// blink teleports the caster beside the target first.
 /// </summary>
 internal static IEnumerator BazookaCore(MC_AbilityCtx c, string shout, float wind, float power, bool blink)
 {
 DataHandler src = Tgt(c, c.radius);
 if (src == null) { yield break; }
 Say(c, shout, Color.white);
 if (blink)
 {
 // The blink spot lies 2.2 units from the target on the caster's side; SafeOffset then adjusts the
 // move before it is applied.
 Vector3 o = c.Pos; Vector3 s = src.mainRig.position - Fl(src.mainRig.position - o) * 2.2f;
 s = o + MC_UnitOps.SafeOffset(o, s - o);
 MC_Vfx.Burst(o, SteamCol, 18, 3f, 0.45f, 0.6f, -0.5f);
 MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(1f, 0.6f, 0.65f, 0.45f), 0.3f);
 MC_Redo.Streak(o, s, Pink, 1f);
 MC_UnitOps.Teleport(c.data, s - o);
 // One frame passes after the teleport before dir is computed from c.Pos.
 yield return null;
 }
 Color gum = ArmOf(c);
 Vector3 dir = Fl(src.mainRig.position - c.Pos);
 Vector3 side = Vector3.Cross(Vector3.up, dir) * 0.4f;
 MC_Redo.OnePiece.Limb l = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.17f, 0.5f * power, MC_Redo.OnePiece.Tip.Palm, 3f);
 MC_Redo.OnePiece.Limb r = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.17f, 0.5f * power, MC_Redo.OnePiece.Tip.Palm, 3f);
 // Rooting lasts wind + 0.4, which covers the wind, the 0.09 s release and the 0.15 s recoil.
 MC_AnimeKit.Root(c, wind + 0.4f);
 try
 {
 // wind: both palms pull back behind the body
 float t0 = Time.time;
 while (Time.time < t0 + wind && Alive(c.data)) { float k = EaseOut((Time.time - t0) / wind);
 Vector3 pull = c.Pos - dir * CrossMax * k + Vector3.up * 0.3f;
 l.Set(HandT(c, true).position, pull - side, 0f, 0.4f * k, 0f);
 r.Set(HandT(c, false).position, pull + side, 0f, -0.4f * k, 0f); yield return null; }
 // release: palms fly at it
 Vector3 fired = c.Pos - dir * (wind > 0f ? CrossMax : 0f) + Vector3.up * 0.3f;
 t0 = Time.time;
 while (Time.time < t0 + 0.09f && Alive(c.data)) { float k = EaseOut((Time.time - t0) / 0.09f);
 // The destination is re-read every frame so the palms follow a moving target, falling back to 4
 // units ahead.
 Vector3 to = Alive(src) ? src.mainRig.position : c.Pos + dir * 4f;
 l.Set(HandT(c, true).position, Vector3.Lerp(fired - side, to - dir * 0.3f - side * 0.6f, k), 0f, 0f, 0f);
 r.Set(HandT(c, false).position, Vector3.Lerp(fired + side, to - dir * 0.3f + side * 0.6f, k), 0f, 0f, 0f); yield return null; }
 // Impact needs both alive: the target takes full damage, and other units within 1.8 of a point
 // 1.5 past it take 40%.
 if (Alive(src) && Alive(c.data))
 {
 Vector3 at = src.mainRig.position; dir = Fl(at - c.Pos);
 MC_Vfx.HitStop(0.07f); Pow(at, dir, Color.white, 1.8f * power, MC_Redo.ImpactStyle.Blunt);
 MC_Fx3.AirBlast(at, dir, 5f * power, 30f, Color.white, power);
 MC_FxRework.Ring(at + dir, dir, Color.white, 0.4f, 2.4f * power, 0.3f);
 Hit(c, src, c.amount, dir * 30f, 8f * power);
 foreach (DataHandler h in Near(c, at + dir * 1.5f, 1.8f)) { if (h != src) { Hit(c, h, c.amount * 0.4f, dir * 16f, 4f); } }
 }
 Vector3 held = Alive(src) ? src.mainRig.position : c.Pos + dir * 4f;
 t0 = Time.time;
 while (Time.time < t0 + 0.15f && Alive(c.data)) { float k = 1f - (Time.time - t0) / 0.15f;
 l.Set(HandT(c, true).position, Vector3.Lerp(HandT(c, true).position, held - side, k), 0f, 0f, 0f);
 r.Set(HandT(c, false).position, Vector3.Lerp(HandT(c, false).position, held + side, k), 0f, 0f, 0f); yield return null; }
 }
 finally { l.Kill(); r.Kill(); }
 }

 /// <summary>Swells into a ball that bounces incoming shots back.</summary>
 internal static IEnumerator Balloon(MC_AbilityCtx c) { yield return BalloonCore(c, 1.6f, Mathf.Max(0.5f, c.duration), Mathf.Clamp01(c.amount / 100f), 2.8f, false); }

 /// <summary>
 /// Balloon passes cut as amount/100 clamped to 0..1 (amount 40 gives 0.4) and secs of at least
 /// 0.5; front pushes the ball ahead of the caster.
 /// </summary>
 internal static IEnumerator BalloonCore(MC_AbilityCtx c, float size, float secs, float cut, float reach, bool front)
 {
 float s = Sz(c);
 Say(c, front ? "GIGANT BALLOON!" : "GUM-GUM BALLOON!", Color.white);
 // The buff is set only when For returns a non-null buff.
 MC_TimedBuff bf = MC_TimedBuff.For(c.data); bf?.Set("mc_balloon", 0.3f, -0.5f, cut, secs);
 GameObject ball = new GameObject("MC_OP_Balloon");
 // A timed destroy at secs + 1 acts as a fallback; finally normally destroys the ball sooner.
 Object.Destroy(ball, secs + 1f);
 Color gum = ArmOf(c);
 Part(ball.transform, PrimitiveType.Sphere, Mat(gum), Vector3.zero, Vector3.one);
 Part(ball.transform, PrimitiveType.Sphere, Mat(new Color(0.8f, 0.12f, 0.12f)), new Vector3(0f, 0.12f, -0.02f), new Vector3(1.02f, 0.5f, 0.98f));
 Part(ball.transform, PrimitiveType.Sphere, Mat(new Color(0.15f, 0.3f, 0.7f)), new Vector3(0f, -0.3f, 0f), new Vector3(1.01f, 0.42f, 1.01f));
 GameObject hat = Hat(1f, secs + 1f);
 Vector3 face = c.Forward;
 MC_Vfx.Burst(c.Pos, Color.white, 16, 3f, 0.3f, 0.4f, 0f, 0.5f);
 float t0 = Time.time, end = t0 + secs, nextWord = 0f;
 try
 {
 while (Time.time < end && Alive(c.data) && ball != null)
 {
 // k reaches 1 after 0.3 s; pulse peaks at 1.25 when k is 0.5 and falls back to 1, so the ball
 // overshoots and then settles.
 float k = Mathf.Clamp01((Time.time - t0) / 0.3f);
 float pulse = 1f + Mathf.Sin(k * Mathf.PI) * 0.25f;
 float jig = Mathf.Sin(Time.time * 11f) * 0.05f;
 float diam = size * s * k * pulse;
 Vector3 cen = c.Pos + Vector3.up * (0.3f + diam * 0.2f) + (front ? face * diam * 0.55f : Vector3.zero);
 ball.transform.position = cen;
 ball.transform.rotation = Quaternion.LookRotation(face);
 // jig widens the ball while it lowers the height, giving a wobble that alternates between squash
 // and stretch.
 ball.transform.localScale = new Vector3(diam * (1f + jig), diam * (0.92f - jig), diam * (1f + jig));
 hat.transform.position = cen + Vector3.up * diam * 0.47f; hat.transform.localScale = Vector3.one * diam * 0.55f;
 // The catch radius is reach or 0.7 of the diameter, whichever is larger.
 foreach (MC_Shot sh in MC_ShotGuard.Coming(cen, Mathf.Max(reach, diam * 0.7f), c.Team, 0.12f))
 {
 // Only shots that exist, are alive and accept the new owner get reversed.
 if (sh == null || !sh.Alive || !sh.SetOwner(c.Team, c.unit.gameObject)) { continue; }
 sh.Reverse(); MC_FxRework.Ring(sh.position, sh.velocity.normalized, Color.white, 0.2f, 1.2f, 0.2f);
 // nextWord limits the BOING text to one every 0.4 s.
 if (Time.time > nextWord) { nextWord = Time.time + 0.4f; MC_WorldText.Show(sh.position + Vector3.up * 0.5f, "BOING", Color.white, 0.6f, 0.6f, true); }
 }
 yield return null;
 }
 }
 finally
 {
 // The pop burst and a shockwave sized size * s * 1.5 play only if the ball object still exists.
 if (ball != null) { Vector3 pos = ball.transform.position; MC_Vfx.Burst(pos, Color.white, 24, 5f, 0.25f, 0.35f, 0f, 0.6f);
 MC_Redo.Shockwave(MC_PFx.Ground(pos), Color.white, size * s * 1.5f, 0.45f); Object.Destroy(ball); }
 if (hat != null) { Object.Destroy(hat); }
 }
 }

 /// <summary>The big foot: the leg shoots up, the sole comes down.</summary>
 internal static IEnumerator Stamp(MC_AbilityCtx c) { yield return StampCore(c, "GUM-GUM STAMP!", false); }

 internal static IEnumerator StampCore(MC_AbilityCtx c, string shout, bool jet)
 {
 DataHandler src = Tgt(c, c.radius);
 if (src == null) { yield break; }
 Say(c, shout, Color.white);
 if (jet)
 {
 // The jet start point is 2.5 units from the target on the caster's side and 3 up, then passed
 // through SafeOffset.
 Vector3 o = c.Pos; Vector3 s = src.mainRig.position - Fl(src.mainRig.position - o) * 2.5f + Vector3.up * 3f;
 s = o + MC_UnitOps.SafeOffset(o, s - o);
 MC_Vfx.Burst(o, SteamCol, 18, 3f, 0.45f, 0.6f, -0.5f);
 MC_Redo.Streak(o, s, Pink, 1f); MC_UnitOps.Teleport(c.data, s - o);
 MC_StayUpright.For(c.data, 0.8f); yield return null;
 }
 Color gum = ArmOf(c);
 MC_Redo.OnePiece.Limb l = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.22f, jet ? 0.75f : 0.6f, MC_Redo.OnePiece.Tip.Sole, 3f);
 MC_Vfx.Trail(l.tip, jet ? Pink : Color.white, 0.6f, 0.15f, 1.5f);
 Transform foot = FootT(c);
 float dmg = c.amount;
 // Track returns a delegate, so the point above the target is recomputed each time the stretch
 // calls it.
 var above = Track(c, src, 4f);
 yield return Stretch(c, l, () => foot.position, () => above() + Vector3.up * 0.4f,
 jet ? 0.08f : 0.16f, 0.08f, 0.18f,
 (at) => { if (Alive(src)) { Hit(c, src, dmg, Vector3.down * 4f); MC_UnitOps.Impulse(src, Vector3.down * 9f); }
 Vector3 g = MC_PFx.Ground(at);
 Pow(at, Vector3.down, Color.white, jet ? 1.4f : 1.1f, MC_Redo.ImpactStyle.Ground);
 MC_Redo.Debris(g, Color.white, jet ? 1.3f : 1f); MC_Decals.Place(g, "crack", new Color(0.12f, 0.1f, 0.08f, 0.85f), jet ? 3f : 2.2f, 8f, false);
 // Splash around the ground point skips the target and deals 40% damage, pushed outward.
 foreach (DataHandler h in Near(c, g + Vector3.up * 0.5f, jet ? 2.2f : 1.6f)) { if (h != src) { Hit(c, h, dmg * 0.4f, Fl(h.mainRig.position - g) * 6f, 2f); } } },
 jet ? 2f : 4f, 0f, null, jet ? 0f : Wait(c, 0.1f), 0.6f);
 }

 /// <summary>Both feet thrust out side by side, a line through the mob.</summary>
 internal static IEnumerator Spear(MC_AbilityCtx c)
 {
 // Length is at least 3, and the aim search reaches 5 beyond it; with no target the thrust goes
 // along c.Forward.
 float len = Mathf.Max(3f, c.radius);
 DataHandler aim = Tgt(c, len + 5f);
 Vector3 dir = aim != null ? Fl(aim.mainRig.position - c.Pos) : c.Forward;
 Say(c, "GUM-GUM SPEAR!", Color.white);
 Color gum = ArmOf(c);
 Vector3 side = Vector3.Cross(Vector3.up, dir) * 0.14f;
 Transform foot = FootT(c);
 Vector3 to = c.Pos + dir * len;
 MC_Redo.OnePiece.Limb l1 = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.19f, 0.42f, MC_Redo.OnePiece.Tip.Toes, 3f);
 MC_Redo.OnePiece.Limb l2 = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.19f, 0.42f, MC_Redo.OnePiece.Tip.Toes, 3f);
 MC_Vfx.Trail(l1.tip, Color.white, 0.5f, 0.12f, 1.5f);
 // The hit set keeps each unit to one hit, even though the tip callback fires repeatedly.
 HashSet<DataHandler> hit = new HashSet<DataHandler>(); float dmg = c.amount;
 // The second foot runs as its own coroutine on MC_Redo.R alongside the first and carries no
 // callbacks.
 MC_Redo.R.StartCoroutine(Stretch(c, l2, () => foot.position - side, () => to - side, 0.12f, 0.1f, 0.16f, null, 0f, 0f, null, 0f, 0f, 900f));
 // Only the first foot's stretch carries the slash and ring at the end and the per-tip damage.
 yield return Stretch(c, l1, () => foot.position + side, () => to + side, 0.12f, 0.1f, 0.16f,
 (end) => { MC_Redo.Slash(c.Pos + dir * len * 0.5f, dir, Color.white, len * 0.5f, MC_Redo.SlashStyle.Thrust);
 MC_FxRework.Ring(end, dir, Color.white, 0.2f, 1.4f, 0.25f); },
 0f, 0f,
 (tip) => { foreach (DataHandler h in Near(c, tip, 1.3f)) { if (hit.Add(h)) { Hit(c, h, dmg, dir * 11f, 2f);
 Pow(h.mainRig.position, dir, Color.white, 0.9f, MC_Redo.ImpactStyle.Pierce); } } },
 0f, 0f, -900f);
 }
 // ---------------- JET VARIANTS ----------------
 internal static IEnumerator JetPistol(MC_AbilityCtx c)
 {
 DataHandler src = Tgt(c, c.radius);
 if (src == null) { yield break; }
 Say(c, "JET PISTOL!", Pink);
 MC_Vfx.Burst(c.Pos, SteamCol, 16, 3f, 0.45f, 0.6f, -0.6f, 0.4f);
 Color gum = ArmOf(c);
 var l = new MC_Redo.OnePiece.Limb(c, gum, gum, 0.16f, 0.42f, MC_Redo.OnePiece.Tip.Fist, 6f);
 MC_Vfx.Trail(l.tip, Pink, 0.45f, 0.1f, 1.5f);
 Transform fist = HandT(c, false);
 float dmg = c.amount;
 // The Track delegate is passed directly, so the fist aims at the target's current position.
 yield return Stretch(c, l, () => fist.position, Track(c, src, c.radius), 0.04f, 0.1f, 0.12f,
 (at) => { Vector3 d2 = Fl(at - c.Pos);
 MC_Redo.Streak(fist.position, at, Pink, 0.8f);
 // Rings start 2 units out and repeat every 2.5: a reach of 8 gives rings at 2, 4.5 and 7.
 for (float d = 2f; d < (at - c.Pos).magnitude; d += 2.5f) { MC_FxRework.Ring(c.Pos + d2 * d, d2, new Color(1, 1, 1, 0.7f), 0.2f, 0.9f, 0.2f); }
 if (Alive(src)) { Hit(c, src, dmg, d2 * 18f, 4f); Pow(at, d2, Pink, 1.4f, MC_Redo.ImpactStyle.Pierce);
 MC_Vfx.Burst(at, SteamCol, 10, 3f, 0.3f, 0.4f, -0.5f, 0.2f); } });
 }

 /// <summary>Jet rate of fire, the gum rig.</summary>
 internal static IEnumerator JetGatling(MC_AbilityCtx c) { yield return GatlingCore(c, "JET GATLING!", ArmOf(c), 0.15f, 0.4f, 0.03f, FireCol, true, false); }

 /// <summary>
 /// Compared with Bazooka, the wind is shorter (Wait(c, 0.12)), power is 1.3 and the blink is on.
 /// </summary>
 internal static IEnumerator JetBazooka(MC_AbilityCtx c) { yield return BazookaCore(c, "JET BAZOOKA!", Wait(c, 0.12f), 1.3f, true); }

 internal static IEnumerator JetStamp(MC_AbilityCtx c) { yield return StampCore(c, "JET STAMP!", true); }

 internal static IEnumerator JetWhip(MC_AbilityCtx c) { yield return WhipCore(c, 360f, 0.28f, "JET WHIP!"); }

 /// <summary>Fire fist: a burning punch that scorches the ground on its way in.</summary>
 internal static IEnumerator RedHawk(MC_AbilityCtx c)
 {
 DataHandler src = Tgt(c, c.radius);
 if (src == null) { yield break; }
 Say(c, "RED HAWK!", FireCol, 1f);
 Transform fist = HandT(c, false);
 var l = new MC_Redo.OnePiece.Limb(c, HakiBlack, HakiBlack, 0.19f, 0.5f, MC_Redo.OnePiece.Tip.Fist, 6f);
 MC_FxPlus.Flames(l.tip, FireCol, 1.5f, 90f, 0.9f, 0.25f, 0.4f);
 MC_Vfx.Trail(l.tip, FireCol, 0.7f, 0.25f, 1.5f);
 Crackle(fist.position, 0.6f, 3);
 // burn comes from c.duration, with a floor of 0.5.
 float dmg = c.amount, burn = Mathf.Max(0.5f, c.duration);
 yield return Stretch(c, l, () => fist.position, Track(c, src, c.radius), 0.1f, 0.12f, 0.18f,
 (at) => { Vector3 d = Fl(at - c.Pos);
 // Scorch decals are placed every 0.9 from 0.8 out: a reach of 3 places them at 0.8, 1.7 and 2.6.
 for (float s2 = (at - c.Pos).magnitude, dd = 0.8f; dd < s2; dd += 0.9f) { MC_Decals.Place(MC_PFx.Ground(c.Pos + d * dd), "crack",
 new Color(1f, 0.4f, 0.1f, 0.85f), 1f, 6f, true); }
 MC_Vfx.HitStop(0.07f); MC_Fx3.Fireball(at, 3f, FireCol);
 MC_FxRework.FireNova(MC_PFx.Ground(at), 4f, FireCol); MC_Redo.Impact(at, FireCol, 2.5f, MC_Redo.ImpactStyle.Blast);
 MC_CamShake.Shake(0.3f, 0.3f);
 // Every unit within 3.5 is hit, the target at full damage and the others at 40%, and each also
 // gets Burn with 10% of dmg for burn.
 foreach (DataHandler h in Near(c, at, 3.5f)) { Hit(c, h, h == src ? dmg : dmg * 0.4f, Fl(h.mainRig.position - c.Pos) * 15f, 5f);
 MC_AnimeKit.Burn(c, h, dmg * 0.1f, burn); } },
 0f, 0f, null, Wait(c, 0.15f), 1.2f);
 }
 }
 }
}
