/*
 * Rubber-limb attack routines, each run as a Unity coroutine on an MC_AbilityCtx. GiantCore holds
 * the shared three-phase sequence: inflate a Limb in the air, drive it to the target, apply area
 * damage with impact effects, then deflate it back. ElephantGun, GiantAxe, Grizzly and KingKong
 * call it with different tips, sizes and offsets. The other attacks build their own Limb objects
 * and move them with Stretch or per-frame Set calls. Several attacks start extra coroutines
 * through R.StartCoroutine without waiting, so those limbs play on after the calling routine has
 * moved on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GarneNo
{
    // Rubber-limb ability set: each attack grows a giant limb out of the caster's hand or foot,
    // drives it into the foe and detonates on contact, with steam and crimson lightning.
    public static partial class MC_Redo
    {
        private static partial class OnePiece
        {
            // ===== 1. GIANT LIMB CORE — shared inflate / strike / shrink =====
            // The limb swells while held (overhead when striking from the sky, wound back
            // otherwise), drives into the target, detonates, then deflates back to the body.
            internal static IEnumerator GiantCore(MC_AbilityCtx c, DataHandler t, string shout, Color arm, Tip kind,
                float tipFinal, float swell, bool fromSky, float blast, float dmg, Vector3 sideOff,
                bool loud = true, Action<Vector3> onHit = null)
            {
                // With no target the routine ends before anything is shown, so there is no shout,
                // no limb and no root.
                if (t == null) yield break;
                float s = Sz(c);
                // The shout is red when the arm colour is HakiBlack and white for any other
                // colour.
                if (loud) Say(c, shout, arm == HakiBlack ? HakiRed : Color.white, 1f);
                // Sole and Toes tips grow from the foot; every other tip grows from a hand, and
                // the sign of sideOff.x picks which hand. This lets Grizzly's two opposite offsets
                // come from different hands.
                Transform from = kind == Tip.Sole || kind == Tip.Toes ? FootT(c) : HandT(c, sideOff.x < 0f);
                var limb = new Limb(c, arm, arm, .24f * s, .4f, kind, 5f);
                // dir is first taken toward the target at cast time; it is recomputed from the
                // actual hit point after the strike.
                Vector3 dir = Fl(t.mainRig.position - c.Pos);
                MC_Vfx.Burst(from.position, SteamCol, 14, 2.5f, .35f, .5f, -.4f, .3f);
                MC_AnimeKit.Root(c, .9f);
                // The finally block kills the limb however the try block is left, so a coroutine
                // that ends early does not leave a swollen limb behind.
                try
                {
                    // inflate: the limb swells while held in place
                    float t0 = Time.time, inflate = Mathf.Max(.12f, Wait(c, .4f));
                    Vector3 held = Vector3.zero;
                    while (Time.time < t0 + inflate && Alive(c.data))
                    {
                        float k = EaseOut((Time.time - t0) / inflate);
                        // From the sky the tip rises from 3·s to 9·s above the caster and sits one
                        // unit behind. Otherwise it pulls back 2.2 units along -dir and rises 2·s.
                        // Both poses scale with the eased k.
                        held = fromSky
                            ? c.Pos + Vector3.up * (3f + 6f * k) * s - dir + sideOff
                            : c.Pos - dir * 2.2f * k + Vector3.up * 2f * k * s + sideOff;
                        // The tip grows from 0.4 to tipFinal·s, with a ±4% wobble at 25 rad/s. For
                        // example, tipFinal 2.2 and s 1 give about 1.3 at k = 0.5 before the
                        // wobble.
                        limb.tipSize = Mathf.Lerp(.4f, tipFinal * s, k) * (1f + Mathf.Sin(Time.time * 25f) * .04f);
                        limb.swell = swell * k;
                        limb.Set(from.position, held, 0f, .3f * k, 0f);
                        // Steam is added on every sixth frame only, and its spread follows the
                        // current k.
                        if (Time.frameCount % 6 == 0)
                            MC_Vfx.Burst(limb.End, SteamCol, 3, 1.5f, .4f * k + .2f, .5f, -.4f, .4f * tipFinal * k);
                        yield return null;
                    }

                    // strike: drive the swollen tip into the target
                    float outT = fromSky ? .2f : .16f;
                    t0 = Time.time;
                    // If the target is already dead, the strike aims six units ahead of the caster
                    // along dir.
                    Vector3 aim = Alive(t) ? t.mainRig.position : c.Pos + dir * 6f;
                    while (Time.time < t0 + outT && Alive(c.data))
                    {
                        float k = EaseOut((Time.time - t0) / outT);
                        // aim follows the live target each frame. If the target dies mid-strike,
                        // the last tracked position stays as the impact point.
                        if (Alive(t)) aim = t.mainRig.position;
                        // The tip centre stops 0.3 of the tip size short of aim: above it when
                        // striking from the sky, on the caster's side otherwise. That offset is
                        // not part of hitAt.
                        Vector3 end = aim + (fromSky ? Vector3.up * tipFinal * s * .3f : -dir * tipFinal * s * .3f) + sideOff * .6f;
                        // Only the ground strike passes a bend-like value, 0.8 fading to 0 as k
                        // reaches 1. The sky strike passes zero.
                        limb.Set(from.position, Vector3.Lerp(held, end, k), fromSky ? 0f : .8f * (1f - k), 0f, 0f);
                        yield return null;
                    }
                    Vector3 hitAt = aim + sideOff * .6f;
                    Vector3 gp = MC_PFx.Ground(hitAt);
                    // Knockback direction is recomputed from the caster to the real impact point,
                    // because aim may have moved since the cast.
                    dir = Fl(hitAt - c.Pos);
                    MC_Vfx.HitStop(.08f);
                    Impact(hitAt, Color.white, blast * .7f, fromSky ? ImpactStyle.Ground : ImpactStyle.Blunt);
                    Shockwave(gp, Color.white, blast * 1.6f, .45f);
                    MC_Vfx.Crater(gp, blast * .45f);
                    Debris(gp, Color.white, blast * .5f);
                    MC_Feel.PlayBass(hitAt);
                    MC_CamShake.Shake(.35f, .4f);
                    if (arm == HakiBlack) Crackle(hitAt, 1.2f, 5);
                    // Every unit within blast of the impact is hit. The locked target takes full
                    // dmg and others take 60%, so dmg 100 gives 60 to bystanders. Sky strikes add
                    // a downward push and pass 0 instead of 6 as the last argument.
                    foreach (var v in Near(c, hitAt, blast))
                        Hit(c, v, v == t ? dmg : dmg * .6f,
                            dir * 16f + (fromSky ? Vector3.down * 6f : Vector3.zero), fromSky ? 0f : 6f);
                    // onHit runs after the standard damage and effects, so callers can only add to
                    // the impact, not replace it.
                    onHit?.Invoke(hitAt);

                    // shrink: hold briefly, then deflate back to the body
                    t0 = Time.time;
                    // The shrink starts from wherever the strike left the tip, so a moved target
                    // changes where the deflate begins.
                    Vector3 rest = limb.End;
                    float big = limb.tipSize;
                    while (Time.time < t0 + .4f && Alive(c.data))
                    {
                        float e = Time.time - t0;
                        // k holds at 1 for the first 0.15s, then falls linearly to 0 over the
                        // remaining 0.25s. At e = 0.275, k is 0.5, so the tip is halfway back to
                        // the body.
                        float k = e < .15f ? 1f : 1f - (e - .15f) / .25f;
                        limb.tipSize = Mathf.Lerp(.4f, big, k);
                        limb.swell = swell * k;
                        limb.Set(from.position, Vector3.Lerp(from.position, rest, k), 0f, 0f, 0f);
                        yield return null;
                    }
                    // The closing steam puff runs even when the shrink loop ended early because
                    // the caster died.
                    MC_FxPlus.Puffs(c.data.mainRig.transform, SteamCol, .6f, 30f, .8f, 1.5f);
                }
                finally { limb.Kill(); }
            }

            // ===== 2. GIANT ELEPHANT GUN — slam =====
            // A black arm winds back, swells, then drives forward into the lock.
            internal static IEnumerator ElephantGun(MC_AbilityCtx c)
            {
                // Tgt may return null, in which case GiantCore ends at once. The blast radius is
                // count but never below 2.
                yield return OnePiece.GiantCore(c, Tgt(c, c.radius), "ELEPHANT GUN!", OnePiece.HakiBlack,
                    OnePiece.Tip.Fist, CrossMax, 2.5f, false, Mathf.Max(2, c.count), c.amount, Vector3.zero);
            }

            // ===== 3. GIANT AXE — wide cleave =====
            // A giant foot swings down from above. Ends with a cleave.
            internal static IEnumerator GiantAxe(MC_AbilityCtx c)
            {
                // This routine checks the target itself because it needs dir for the cleave that
                // follows the core.
                var t = Tgt(c, c.radius);
                if (t == null) yield break;
                // dir is captured before the slam, so the closing cleave uses the approach
                // direction from cast time even if the target moved.
                Vector3 dir = Fl(t.mainRig.position - c.Pos);
                yield return OnePiece.GiantCore(c, t, "GIANT AXE!", OnePiece.ArmOf(c), OnePiece.Tip.Sole,
                    2.8f, 2.5f, true, Mathf.Max(2, c.count), c.amount, Vector3.zero);
                // The cleave plays only if the target survived the slam.
                if (Alive(t)) Slash(t.mainRig.position, dir, Color.white, 3f, SlashStyle.Cleave);
            }

            // ===== 4. GRIZZLY MAGNUM — massive punch =====
            // Two giant fists, one from each side, land together; only the second shouts and
            // deals damage. A big air blast follows.
            internal static IEnumerator Grizzly(MC_AbilityCtx c)
            {
                var t = Tgt(c, c.radius);
                if (t == null) yield break;
                // aim is a sideways vector, perpendicular to the line to the target and 1.3·Sz
                // long. The two fists use +aim and -aim to come in from opposite sides.
                Vector3 aim = Vector3.Cross(Vector3.up, Fl(t.mainRig.position - c.Pos)) * 1.3f * OnePiece.Sz(c);
                float blast = Mathf.Max(2, c.count);
                // The mirror fist is started without waiting. It is silent, deals 0 damage and
                // uses half the blast, so it adds impact effects and knockback-free visuals. Both
                // cores use the same timings, so they land together.
                R.StartCoroutine(OnePiece.GiantCore(c, t, "", OnePiece.ArmOf(c), OnePiece.Tip.Fist,
                    2.2f, 2f, false, blast * .5f, 0f, -aim, false));
                // Only this second fist is awaited, so the air blast below waits for its full
                // strike and shrink.
                yield return OnePiece.GiantCore(c, t, "GRIZZLY MAGNUM!", OnePiece.ArmOf(c), OnePiece.Tip.Fist,
                    2.2f, 2f, false, blast, c.amount, aim);
                // The follow-up air blast needs a living target. Its size is twice blast.
                if (Alive(t)) MC_Fx3.AirBlast(t.mainRig.position, Fl(t.mainRig.position - c.Pos), blast * 2f, 50f, Color.white, 2f);
            }

            // ===== 5. ELEPHANT GATLING — combo =====
            // Up to 30 swollen fists, alternating arms, hammer random foes around the lock -
            // or random ground spots when nobody is near.
            internal static IEnumerator ElephantGatling(MC_AbilityCtx c)
            {
                // The lock is searched within a fixed 25 units, not c.radius. Without a lock
                // nothing happens.
                var t = Tgt(c, 25f);
                if (t == null) yield break;
                float reach = Mathf.Max(2f, c.radius);
                // centre is the lock's position at cast time and does not follow it. Every fist
                // searches around this fixed point.
                Vector3 centre = t.mainRig.position;
                // count is clamped to 2..30 fists. The root lasts n·0.13 + 0.6 seconds, covering
                // the 0.13s spacing plus a margin; 30 fists give 3.9s of firing and a 4.5s root.
                int n = Mathf.Clamp(c.count, 2, 30);
                float s = OnePiece.Sz(c), dmg = c.amount;
                OnePiece.Say(c, "ELEPHANT GATLING!", OnePiece.HakiRed);
                MC_AnimeKit.Root(c, n * .13f + .6f);
                MC_Vfx.Burst(c.Pos, SteamCol, 20, 3f, .45f, .6f, -.5f, .5f);
                yield return new WaitForSeconds(OnePiece.Wait(c, .2f));
                for (int i = 0; i < n && Alive(c.data); i++)
                {
                    // Foes are re-queried for each fist, so units that enter or leave the area are
                    // picked up. A random pick means one foe can take several fists.
                    var near = Near(c, centre, reach);
                    var foe = near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : null;
                    Vector3 spot = foe != null ? foe.mainRig.position
                        : centre + Fl(UnityEngine.Random.insideUnitSphere) * UnityEngine.Random.Range(0f, reach);
                    var limb = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .24f * s, 1.7f * s, OnePiece.Tip.Fist, 2f);
                    limb.swell = 2f;
                    // left, spot and to are declared inside the loop, so each lambda captures that
                    // iteration's own values rather than the last one.
                    bool left = i % 2 == 0;
                    // A chosen foe is tracked while the fist travels; an empty spot uses a fixed
                    // point.
                    var to = foe != null ? Track(c, foe, 0f) : (Func<Vector3>)(() => spot);
                    R.StartCoroutine(Stretch(c, limb, () => OnePiece.HandT(c, left).position,
                        () => to() + Vector3.up * .6f * s, .13f, .05f, .16f, at =>
                    {
                        Vector3 gp = MC_PFx.Ground(at);
                        Shockwave(gp, Color.white, 2.8f, .45f);
                        MC_Rocks.Burst(gp, 5, 6f, .18f);
                        MC_Decals.Place(gp, "crack", new Color(.1f, .08f, .06f, .85f), 2f, 6f, false, -1f);
                        MC_CamShake.Shake(.12f, .1f);
                        // Every unit within 2.4 of each impact takes full dmg. There is no hit
                        // set, so overlapping fists stack damage on the same foe.
                        foreach (var v in Near(c, at, 2.4f))
                            Hit(c, v, dmg, Fl(v.mainRig.position - c.Pos) * 7f + Vector3.down * 2f, 2f);
                    }, 3f, left ? 1.5f : -1.5f));
                    // Fists are started 0.13s apart and are not awaited, so several limbs are in
                    // flight at once.
                    yield return new WaitForSeconds(.13f);
                }
            }

            // ===== 6. GIANT RIFLE — piercing lane punch =====
            // A swollen fist drives straight down a lane, ringing and cracking the ground and
            // piercing every foe it passes once.
            internal static IEnumerator GiantRifle(MC_AbilityCtx c)
            {
                // The lane is at least 4 units long. The direction comes from a lock up to 5 units
                // past the lane, or from the caster's facing when there is none.
                float range = Mathf.Max(4f, c.radius);
                var pre = Tgt(c, range + 5f);
                Vector3 dir = pre != null ? Fl(pre.mainRig.position - c.Pos) : c.Forward;
                float s = OnePiece.Sz(c);
                OnePiece.Say(c, "GIANT RIFLE!", Color.white);
                MC_Vfx.Burst(OnePiece.HandT(c, false).position, SteamCol, 12, 2f, .35f, .5f, -.4f, .2f);
                Color arm = OnePiece.ArmOf(c);
                var limb = new OnePiece.Limb(c, arm, arm, .26f * s, 2f * s, OnePiece.Tip.Fist, 4f);
                limb.swell = 2.2f;
                // The end point is fixed at cast time; the fist does not follow anyone.
                Vector3 to = c.Pos + dir * range;
                // The hit set gives each foe damage only once over the whole stretch, however many
                // tip updates it stays near.
                var hit = new HashSet<DataHandler>();
                float dmg = c.amount;
                int frame = 0;
                // The hand transform is fetched once and read live by the closure, so the limb
                // root follows the hand as it moves.
                var hand = OnePiece.HandT(c, false);
                yield return Stretch(c, limb, () => hand.position, () => to, .38f, .12f, .3f, end =>
                 {
                     MC_FxRework.Ring(end, dir, Color.white, .5f, 3f, .35f);
                     MC_CamShake.ShakeDir(dir, .3f, .3f);
                 }, 0f, 0f, tip =>
                 {
                     // Rings and ground cracks are placed on every third tip callback only,
                     // spacing them along the lane.
                     if (++frame % 3 == 0)
                     {
                         MC_FxRework.Ring(tip - dir * .5f, dir, new Color(1, 1, 1, .75f), .4f, 1.8f * s, .25f);
                         MC_Decals.Place(MC_PFx.Ground(tip), "crack", new Color(.1f, .08f, .06f, .85f), 2f, 10f, false, -1f);
                     }
                     foreach (var v in Near(c, tip, 2f * s))
                     {
                         if (!hit.Add(v)) continue;
                         // Knockback pushes forward along the lane plus a fixed sideways shove.
                         Hit(c, v, dmg, dir * 14f + Vector3.Cross(Vector3.up, dir) * 5f, 4f);
                         Pow(v.mainRig.position, dir, Color.white, 1.2f, ImpactStyle.Pierce);
                     }
                 }, OnePiece.Wait(c, .25f), 1.5f, 1440f);
            }

            // ===== 7. GIGANT BALLOON =====
            internal static IEnumerator GigantBalloon(MC_AbilityCtx c)
            {
                // Duration is at least 0.5s and radius at least 2; the remaining arguments go to
                // BalloonCore unchanged.
                yield return BalloonCore(c, 3.8f, Mathf.Max(.5f, c.duration), .5f, Mathf.Max(2f, c.radius), true);
            }

            // ===== 8. KONG GUN — charged snap punch =====
            // A black fist charges at point-blank, then snaps out to the target and blasts it.
            internal static IEnumerator KongGun(MC_AbilityCtx c)
            {
                var t = Tgt(c, c.radius);
                if (t == null) yield break;
                float s = OnePiece.Sz(c);
                OnePiece.Say(c, "KONG GUN!", OnePiece.HakiRed);
                MC_AnimeKit.Root(c, .7f);
                var hand = OnePiece.HandT(c, false);
                var limb = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .3f * s, .6f * s, OnePiece.Tip.Fist, 4f);
                // The dark flames are attached to the limb's tip object, so they follow the fist
                // through the charge and the snap.
                MC_FxPlus.Flames(limb.tip, new Color(.05f, .02f, .03f, .9f), 1.2f, 60f, .8f, .3f, .45f);
                // brief point-blank charge - the fist grows in over .45s
                float t0 = Time.time, wind = Mathf.Max(.1f, OnePiece.Wait(c, .45f));
                while (Time.time < t0 + wind && Alive(c.data) && Alive(t))
                {
                    float k = OnePiece.EaseOut((Time.time - t0) / wind);
                    Vector3 toT = Fl(t.mainRig.position - c.Pos);
                    // The fist grows from 0.6·s to 1.5·s. The pulse amplitude scales with k, so
                    // the throb builds as the charge fills.
                    limb.tipSize = Mathf.Lerp(.6f, 1.5f, k) * s * (1f + Mathf.Sin(Time.time * 40f) * .05f * k);
                    // The fist is held just behind the caster, on the side away from the target,
                    // and 0.4 up.
                    limb.Set(hand.position, c.Pos - toT * .3f + Vector3.up * .4f);
                    if (Time.frameCount % 4 == 0) Crackle(limb.End, .5f * k + .2f);
                    yield return null;
                }
                MC_FxPlus.Glow(limb.End, OnePiece.HakiRed, 2.5f, .2f, true);
                MC_Vfx.Trail(limb.tip, OnePiece.HakiRed, 1f, .2f, 1.5f);
                float dmg = c.amount;
                // The snap runs even if the charge loop ended because the target died; Track is
                // called with that same target.
                yield return Stretch(c, limb, () => hand.position, Track(c, t, c.radius), .07f, .15f, .25f, at =>
                 {
                     Vector3 d = Fl(at - c.Pos);
                     MC_Vfx.HitStop(.1f);
                     MC_HeroFx.ImpactFrame(at, OnePiece.HakiRed, 1.2f);
                     MC_Fx3.AirBlast(at, d, 9f, 40f, OnePiece.HakiRed, 2f);
                     Pow(at, d, OnePiece.HakiRed, 2f, ImpactStyle.Dark);
                     Crackle(at, 1.3f, 6);
                     MC_CamShake.Shake(.4f, .35f);
                     // Every unit within CleaveMax of the impact is hit. The target takes full dmg
                     // and others half, with a strong push of d·30.
                     foreach (var v in Near(c, at, CleaveMax))
                         Hit(c, v, v == t ? dmg : dmg * .5f, d * 30f, 8f);
                 });
            }

            // ===== 9. RHINO SCHNEIDER - knee dash =====
            // A raised double knee, then a dash through the target that hits everything
            // along the run.
            internal static IEnumerator Rhino(MC_AbilityCtx c)
            {
                var t = Tgt(c, c.radius);
                if (t == null) yield break;
                OnePiece.Say(c, "RHINO SCHNEIDER!", OnePiece.HakiRed);
                Vector3 from = c.Pos, dir = Fl(t.mainRig.position - from);
                // side spreads the two toe limbs 0.18 apart on either side of one knee point, so
                // both come from the same foot.
                Vector3 side = Vector3.Cross(Vector3.up, dir) * .18f;
                // The dash aims 3.5 units past the target. The offset goes through SafeOffset
                // before being added to the start point.
                Vector3 to = from + MC_UnitOps.SafeOffset(from,
                    t.mainRig.position + dir * 3.5f - from);
                var foot = OnePiece.FootT(c);
                var a = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .24f, .5f, OnePiece.Tip.Toes, 3f);
                var b = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .24f, .5f, OnePiece.Tip.Toes, 3f);
                MC_Vfx.Trail(a.tip, OnePiece.HakiRed, .9f, .25f, 1.5f);
                MC_StayUpright.For(c.data, .8f);
                // Each unit is damaged at most once during the dash, even though it is checked
                // every frame.
                var hit = new HashSet<DataHandler>();
                float dmg = c.amount;
                try
                {
                    // wind-up: high knee on the lifting side
                    float t0 = Time.time, wind = Mathf.Max(.06f, OnePiece.Wait(c, .15f));
                    while (Time.time < t0 + wind && Alive(c.data))
                    {
                        float k = OnePiece.EaseOut((Time.time - t0) / wind);
                        Vector3 knee = foot.position + dir * 2f * k + Vector3.up * .6f * k;
                        a.Set(foot.position, knee + side);
                        b.Set(foot.position, knee - side);
                        yield return null;
                    }
                    MC_Redo.Streak(from, to, OnePiece.HakiRed, 1.3f);
                    t0 = Time.time;
                    // The dash takes 0.2s regardless of distance, so a longer run means a faster
                    // move.
                    while (Time.time < t0 + .2f && Alive(c.data))
                    {
                        float k = (Time.time - t0) / .2f;
                        // Teleport receives the change from the current position to the
                        // interpolated point, lifted 0.6. Each frame therefore sets the caster
                        // onto the line rather than adding up drift.
                        MC_UnitOps.Teleport(c.data, Vector3.Lerp(from, to, k) + Vector3.up * .6f - c.Pos);
                        Vector3 knee = foot.position + dir * 2f + Vector3.up * .3f;
                        a.Set(foot.position, knee + side);
                        b.Set(foot.position, knee - side);
                        if (Time.frameCount % 2 == 0)
                            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(.15f, .03f, .05f, .45f), .25f);
                        foreach (var v in Near(c, a.End, 1.8f))
                            if (hit.Add(v))
                            {
                                // Hit stop is applied for each new victim, so a crowd gives
                                // several short freezes.
                                MC_Vfx.HitStop(.06f);
                                Hit(c, v, v == t ? dmg : dmg * .6f, dir * 28f, 8f);
                                Pow(v.mainRig.position, dir, OnePiece.HakiRed, 2f, ImpactStyle.Pierce);
                                Crackle(v.mainRig.position, 1f, 4);
                            }
                        yield return null;
                    }
                }
                finally { a.Kill(); b.Kill(); }
                // The landing ring and shockwave play only if the caster survived the dash. The
                // limbs are already gone.
                if (Alive(c.data))
                {
                    MC_FxRework.Ring(c.Pos, dir, OnePiece.HakiRed, .5f, 3f, .3f);
                    Shockwave(c.Feet, OnePiece.HakiRed, 3f, .45f);
                }
            }

            // ===== 10. GIANT GUN CULVERIN - staggered curving shots =====
            // Up to 10 fists on the nearest foes, alternating arms, each curling on a different
            // bend and fired a beat apart.
            internal static IEnumerator Culverin(MC_AbilityCtx c)
            {
                // Between 1 and 10 fists are fired. Searched foes are capped at that count within
                // at least 3 units.
                int n = Mathf.Clamp(c.count, 1, 10);

                var foes = MC_AnimeKit.NearestFoes(c, n, Mathf.Max(3f, c.radius));
                if (foes.Count == 0) yield break;
                OnePiece.Say(c, "CULVERIN!", OnePiece.HakiRed);
                float dmg = c.amount;
                for (int i = 0; i < n && Alive(c.data); i++)
                {
                    // With fewer foes than fists, targets wrap around: 5 fists on 2 foes go 0, 1,
                    // 0, 1, 0.
                    var t = foes[i % foes.Count];
                    bool left = i % 2 == 0;
                    // The bend sign follows the firing hand and its size is random between 3 and
                    // 5.5, so the curves differ.
                    float bend = (left ? 1f : -1f) * UnityEngine.Random.Range(3f, 5.5f);
                    var limb = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .2f, .55f, OnePiece.Tip.Fist, 3f);
                    MC_Vfx.Trail(limb.tip, OnePiece.HakiRed, .6f, .3f, 1.5f);
                    var hand = OnePiece.HandT(c, left);
                    R.StartCoroutine(Stretch(c, limb, () => hand.position,
                        Track(c, t, 5f), .3f, .08f, .25f, at =>
                        {
                            // Only the assigned foe is damaged, and only if it is still alive when
                            // the fist arrives. Others near the impact take nothing.
                            if (Alive(t))
                            {
                                Vector3 d = Fl(at - c.Pos);
                                Hit(c, t, dmg, d * 10f, 3f);
                                Pow(at, d, OnePiece.HakiRed, 1.3f, ImpactStyle.Dark);
                                Crackle(at, .7f, 3);
                            }
                        }, 2f, bend));
                    // Fists are started 0.12s apart and not awaited, so the routine ends while the
                    // last ones are still travelling.
                    yield return new WaitForSeconds(.12f);
                }
            }

            // ===== 11. KONG ORGAN - black Gatling =====
            // The Gatling run in black with crimson accents.
            internal static IEnumerator KongOrgan(MC_AbilityCtx c)
            {
                // The title, colours, timings and flags are passed straight to GatlingCore.
                yield return GatlingCore(c, "KONG ORGAN!", OnePiece.HakiBlack, .22f, .75f, .05f,
                    OnePiece.HakiRed, false, true);
            }

            // ===== 12. KING KONG GUN - sky slam =====
            // The caster hops up in a cloud of steam and drops a huge black fist from the sky -
            // crimson lightning, a wide shockwave, rocks and a heavy camera shake.
            internal static IEnumerator KingKong(MC_AbilityCtx c)
            {
                var t = Tgt(c, c.radius);
                if (t == null) yield break;
                float blast = Mathf.Max(2, c.count);
                // The upward impulse is applied before the core, so the caster is already rising
                // while the sky fist inflates.
                MC_UnitOps.Impulse(c.data, Vector3.up * 7f);
                MC_StayUpright.For(c.data, 1.5f);
                MC_FxPlus.Puffs(c.data.mainRig.transform, SteamCol, 1f, 60f, 1.6f, 2f);
                // The sky slam uses a tip of 5.5 and the standard damage from GiantCore. The
                // callback only adds extra effects at the impact point.
                yield return GiantCore(c, t, "KING KONG GUN!!", OnePiece.HakiBlack, OnePiece.Tip.Fist,
                    5.5f, 3f, true, blast, c.amount, Vector3.zero, true, at =>
                    {
                        Vector3 gp = MC_PFx.Ground(at);
                        MC_Vfx.HitStop(.14f);
                        MC_HeroFx.ImpactFrame(at, OnePiece.HakiRed, 1.6f);
                        // The extra shockwave is twice blast wide, larger than the core's 1.6×
                        // white one.
                        Shockwave(gp, OnePiece.HakiRed, blast * 2f, .7f);
                        MC_Rocks.Burst(gp, 24, 14f, .35f);
                        MC_SeriesLook.Aftermath(gp, blast, MC_Element.Lightning, OnePiece.HakiRed);
                        Crackle(at, 2.2f, 8);
                        MC_CamShake.Shake(.7f, .6f);
                    });
            }

            // ===== 13. LEO BAZOOKA - braced crimson thrust =====
            // Palms come together in front, then a braced piercing thrust down a lane.
            internal static IEnumerator Leo(MC_AbilityCtx c)
            {
                // The lane is at least 4 units. Direction comes from a lock within the lane plus
                // 5, or from the caster's facing.
                float len = Mathf.Max(4f, c.radius);

                var pre = Tgt(c, len + 5f);
                Vector3 dir = pre != null ? Fl(pre.mainRig.position - c.Pos) : c.Forward;
                // side is 0.4 sideways from the lane; the palms sit on either side of it and close
                // to half that gap at the thrust.
                Vector3 side = Vector3.Cross(Vector3.up, dir) * .4f;
                OnePiece.Say(c, "LEO BAZOOKA!", OnePiece.HakiRed);
                MC_AnimeKit.Root(c, .8f);
                var l = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .25f, .8f, OnePiece.Tip.Palm, 3f);
                var r = new OnePiece.Limb(c, OnePiece.HakiBlack, OnePiece.HakiBlack, .25f, .8f, OnePiece.Tip.Palm, 3f);
                try
                {
                    // palms come together in front - quick compress-and-flare
                    float t0 = Time.time, wind = Mathf.Max(.08f, OnePiece.Wait(c, .35f));
                    while (Time.time < t0 + wind && Alive(c.data))
                    {
                        float k = OnePiece.EaseOut((Time.time - t0) / wind);
                        Vector3 mid = c.Pos + dir * Mathf.Lerp(.8f, .2f, k);
                        l.tipSize = r.tipSize = Mathf.Lerp(.6f, 1.1f, k);
                        l.Set(OnePiece.HandT(c, true).position, mid - side);
                        r.Set(OnePiece.HandT(c, false).position, mid + side);
                        if (Time.frameCount % 5 == 0) Crackle(mid, .5f);
                        yield return null;
                    }
                    t0 = Time.time;
                    // A 0.07s snap pushes the palms out to 2.2 units, where the thrust starts.
                    while (Time.time < t0 + .07f && Alive(c.data))
                    {
                        float k = OnePiece.EaseOut((Time.time - t0) / .07f);
                        Vector3 mid = c.Pos + dir * Mathf.Lerp(.2f, 2.2f, k);
                        l.Set(OnePiece.HandT(c, true).position, mid - side * .5f);
                        r.Set(OnePiece.HandT(c, false).position, mid + side * .5f);
                        yield return null;
                    }
                    // If the caster died during the wind-up, the routine ends here and the finally
                    // still kills both palms.
                    if (!Alive(c.data)) yield break;
                    Vector3 palm = c.Pos + dir * 2.2f;
                    Pow(palm, dir, OnePiece.HakiRed, 2.2f, ImpactStyle.Dark);
                    MC_Vfx.HitStop(.08f);

                    // a braced piercing thrust down the lane
                    var hit = new HashSet<DataHandler>();
                    float dmg = c.amount;
                    // The lane is sampled from 2 units out in 1.6-unit steps. With len 8 the
                    // points are 2, 3.6, 5.2 and 6.8; 8.4 is past the end.
                    for (float s = 2f; s <= len && Alive(c.data); s += 1.6f)
                    {
                        Vector3 at = c.Pos + dir * s;
                        l.Set(OnePiece.HandT(c, true).position, palm - side * .5f);
                        r.Set(OnePiece.HandT(c, false).position, palm + side * .5f);
                        // A ring is red when s mod CleaveMax is below one step, and white
                        // otherwise. Ring size grows with distance.
                        MC_FxRework.Ring(at, dir, s % CleaveMax < 1.6f ? OnePiece.HakiRed : Color.white, .6f, 1.6f + s * .12f, .35f);
                        MC_Decals.Place(MC_PFx.Ground(at), "crack", new Color(.1f, .05f, .05f, .85f), 2f, 10f, false, -1f);
                        foreach (var v in Near(c, at, 2.4f))
                            if (hit.Add(v))
                            {
                                // Damage falls from full toward 60% along the lane. With len 8, a
                                // foe at s = 2 takes 0.9·dmg and one at 6.8 takes 0.66·dmg. Each
                                // foe is hit once.
                                Hit(c, v, dmg * Mathf.Lerp(1f, .6f, s / len), dir * 26f, 5f);
                                Crackle(v.mainRig.position, .8f, 2);
                            }
                        // Samples are 0.025s apart, so the thrust sweeps the lane quickly instead
                        // of hitting it all in one frame.
                        yield return new WaitForSeconds(.025f);
                    }
                    // The closing air blast is as long as the lane and starts from the palms.
                    MC_Fx3.AirBlast(palm, dir, len, 25f, OnePiece.HakiRed, 1.5f);
                    MC_CamShake.ShakeDir(dir, .4f, .35f);
                    yield return new WaitForSeconds(.1f);
                }
                finally { l.Kill(); r.Kill(); }
            }
        }
    }
}
