using System.Collections;
using UnityEngine;
namespace GarneNo;
public static class MC_Lucius
{
    internal static readonly Color Soul = new Color(0.7f, 0.5f, 1f);
    internal static readonly Color Chrono = new Color(0.8f, 0.7f, 1f);
    internal static readonly Color Grav = new Color(0.45f, 0.2f, 0.7f);
    internal static readonly Color Blood = new Color(0.8f, 0.08f, 0.12f);
    internal static readonly Color Bone = new Color(0.93f, 0.9f, 0.8f);
    internal static readonly Color Holy = new Color(1f, 0.97f, 0.85f);
    internal static readonly Color Dark = new Color(0.12f, 0.1f, 0.16f);
    public const string NPassive = "Foresight";
    public const string NSoul = "Soul Touch";
    public const string NPurify = "Purified Devil Power";
    public const string NStop = "Time Restraint";
    public const string NAge = "Rapid Aging";
    public const string NGravity = "Gravity Crush";
    public const string NFist = "Gravity Fist";
    public const string NClones = "Blood Clones";
    public const string NBullets = "Blood and Bone Bullets";
    public const string NEmperor = "United Forces";
    private const string BC = "Black Clover";
    /// <summary>
    /// Every coroutine here, nested ones included, is started on this one runner.
    /// </summary>
    private static MC_KitRunner R => MC_AbilityKit.Runner;
    /// <summary>Lucius's abilities. Returns false for names it doesn't own.</summary>
    public static bool Run(MC_AbilityCtx c, AbAction a)
    {
        // Returns false only for a missing context or rig, or an unknown name. Known names return
        // true even when the target is dead and nothing is started.
        if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
        DataHandler t = c.data.targetData;
        // Checked once here. Target abilities with a dead target still play the cast flash but
        // start no coroutine.
        bool tOk = MC_PFx.Alive(t);
        switch (a.Name)
        {
            case NPassive: MC_Grimoire.Wear(c.data, Dark); MC_Foresight.Wear(c); return true;
            case NSoul:
                Begin(c, Soul);
                if (tOk) R.StartCoroutine(SoulTouch(c, t));
                return true;
            case NPurify: Begin(c, Holy); R.StartCoroutine(Purify(c)); return true;
            case NStop:
                Begin(c, Chrono);
                if (tOk) R.StartCoroutine(Restraint(c, t));
                return true;
            case NAge:
                Begin(c, Chrono);
                if (tOk) R.StartCoroutine(Aging(c, t));
                return true;
            case NGravity:
                Begin(c, Grav);
                if (tOk) R.StartCoroutine(Gravity(c, t));
                return true;
            case NFist:
                Begin(c, Grav);
                if (tOk) R.StartCoroutine(Fist(c, t));
                return true;
            case NClones: Begin(c, Blood); R.StartCoroutine(Clones(c)); return true;
            case NBullets:
                Begin(c, Blood);
                if (tOk) R.StartCoroutine(Bullets(c, t));
                return true;
            case NEmperor: Begin(c, Holy); R.StartCoroutine(Emperor(c)); return true;
        }
        return false;
    }
    // -------- shared plumbing ----------------------------------------------
    private static void Begin(MC_AbilityCtx c, Color col)
        => MC_Grimoire.Cast(c.data, MC_Foresight.Purified(c.data) ? Holy : col);
    /// <summary>
    /// A hit through Lucius's lens: Foresight and the Purified form amplify
    /// it, and while purified it heals him a little from what it deals.
    /// </summary>
    private static void Hit(MC_AbilityCtx c, DataHandler d, float damage,
        Vector3 push, float up = 0f)
    {
        MC_AnimeKit.Hurt(c, d, damage * MC_Foresight.Mult(c.data), push, up);
        // The heal is 15% of the raw damage, taken before Foresight's multiplier. Example: a
        // 100-damage hit heals 15, however much the multiplier raises the hit.
        if (MC_Foresight.Purified(c.data)) MC_PFx.Heal(c.data, damage * 0.15f);
    }
    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // A near-vertical or zero vector (length under about 0.03) falls back to world forward, so
        // knockbacks never get NaN from normalizing.
        return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
    }
    private static Vector3 Chest(DataHandler d) => d.mainRig.position + Vector3.up * 0.25f;
    private static Vector3 Hand(MC_AbilityCtx c, bool left = false)
    {
        Transform h = left
            ? (c.data.leftHand != null ? c.data.leftHand.transform : null)
            : (c.data.rightHand != null ? c.data.rightHand.transform : null);
        // Without a hand transform, effects come from one metre above his position.
        return h != null ? h.position : c.Pos + Vector3.up;
    }
    private static Color A(Color c, float a) => new Color(c.r, c.g, c.b, a);
    /// <summary>Latches a stun on the target for the given seconds.</summary>
    private static void Stun(DataHandler d, float seconds)
        => MC_TimedBuff.For(d)?.Set("mc_stun", 0f, 0f, 0f, seconds);
    /// <summary>
    /// Keeps the target from using its abilities for a while.
    /// </summary>
    private static void Silence(DataHandler d, float seconds)
    {
        if (d == null || d.unit == null) return;
        MC_Silenced s = d.unit.GetComponent<MC_Silenced>()
                        ?? d.unit.gameObject.AddComponent<MC_Silenced>();
        // Max keeps the later end time. A shorter Silence never cuts an existing longer one short.
        s.until = Mathf.Max(s.until, Time.time + seconds);
    }
    /// <summary>An impact: hit-stop, a jolt and a streak of light at a point.</summary>
    private static void Smack(Vector3 at, Vector3 dir, Color col, float big)
    {
        // These grow with big. Example: big 1 gives a 0.08 s hit-stop, a 0.1 shake over 0.24 s and
        // 16 streaks. Big 0.4 gives 10 streaks.
        MC_Vfx.HitStop(0.03f + 0.05f * big);
        MC_CamShake.Shake(0.1f * big, 0.12f + 0.12f * big);
        MC_FxPlus.Glow(at, Color.white, 0.8f + big * 1.2f, 0.12f);
        MC_FxPlus.Glow(at, col, 0.7f + big, 0.3f, false);
        MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(6f + 10f * big), 8f, 0.3f, 0.06f, 0.4f);
    }
    /// <summary>
    /// His Chrono Magic folds him up and across: a step that visibly skips
    /// space, leaving afterimages along the way.
    /// </summary>
    private static IEnumerator Fold(MC_AbilityCtx c, Vector3 offset, int steps, Color col)
    {
        // Max(1, steps) avoids dividing by zero. With steps at 0 the loop never runs and he does
        // not move.
        Vector3 step = offset / Mathf.Max(1, steps);
        for (int i = 0; i < steps && MC_PFx.Alive(c.data); i++)
        {
            if (c.data.unit != null)
                MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(col, 0.45f), 0.4f);
            // Each step moves from his current position, one step per frame. A blocked step is not
            // made up later.
            MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, step));
            yield return null;
        }
    }
    /// <summary>
    /// A time-magic clock glyph: four ticks, a long narrow hand and a short
    /// wide one.
    /// </summary>
    private static void Clock(Vector3 ground, float r, float turns, Color col, float life)
    {
        Vector3 c = ground + Vector3.up * 0.08f;
        // The short hand turns a twelfth as fast as the long one. Example: 3 turns puts the long
        // hand at 1080° and the short hand at 90°.
        float deg = turns * 360f, deg2 = turns * 30f;
        MC_FxPlus.Beam(new[] { c, c + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * r * 0.85f },
            col, 0.09f, life);
        MC_FxPlus.Beam(new[] { c, c + Quaternion.Euler(0f, deg2, 0f) * Vector3.forward * r * 0.55f },
            col, 0.13f, life);
        // k = 0, 3, 6, 9 gives ticks at 0°, 90°, 180° and 270°.
        for (int k = 0; k < 12; k += 3)
        {
            Vector3 dir = Quaternion.Euler(0f, k * 30f, 0f) * Vector3.forward;
            MC_FxPlus.Beam(new[] { c + dir * r * 0.8f, c + dir * r }, col, 0.07f, life);
        }
    }
    // -------- Soul Touch ------------------------------------------------------
    /// <summary>
    /// He slips in with Chrono Magic and lays a hand on the target's head,
    /// a lightning bolt running down the arm. It is hurt, dazed and
    /// silenced for a while, and a ghost of it staggers away.
    /// </summary>
    private static IEnumerator SoulTouch(MC_AbilityCtx c, DataHandler t)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ChronoStep, 0.08f, 1f, 0.25f, "Chrono Step");
        // A point 1.1 m short of the target, on his side, along the flat line between them.
        Vector3 behind = t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1.1f;
        MC_FxPlus.Glow(c.Pos + Vector3.up, Soul, 1.6f, 0.3f);
        // Waiting on the nested coroutine holds the touch until the fold finishes or he dies.
        yield return R.StartCoroutine(Fold(c, behind - c.Pos, 4, Chrono));
        if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
        // A duration under 1 s is raised to 1 s for both the silence and the daze.
        float secs = Mathf.Max(1f, c.duration);
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.TouchHead, 0.1f, 1f, 0.7f, NSoul);
        Stun(t, 1f);
        MC_AnimeKit.Root(c, 0.9f);
        Vector3 head = t.mainRig.position + Vector3.up * 0.9f;
        MC_FxPlus.Glow(head, Color.white, 1f, 0.15f);
        MC_CamShake.Shake(0.1f, 0.1f);
        // The soul being watched with his hand on its head: the bolt flickers
        // and a ghost of the body keeps staggering away above it.
        for (int i = 0; i < 8 && MC_PFx.Alive(t); i++)
        {
            // The ghost rises 0, 0.2, 0.4, 0.6, 0.8, then sinks back 0.9, 0.6, 0.3. Eight beats at
            // 0.09 s is about 0.72 s.
            float rise = i < 5 ? i * 0.2f : (8 - i) * 0.3f;
            if (t.unit != null)
                MC_FxPlus.GhostUnit(t.unit, Vector3.up * rise, A(Soul, 0.55f), 0.25f);
            MC_Vfx.Lightning(Hand(c), head + Vector3.up * rise, Soul, 0.04f, 0.15f, 5, 0.25f);
            yield return new WaitForSeconds(0.09f);
        }
        // The target can die during the flicker. Damage and silence are only applied if it lives.
        if (!MC_PFx.Alive(t)) yield break;
        Hit(c, t, c.amount, Vector3.up * 2f, 1f);
        Smack(head, Vector3.down, Soul, 0.8f);
        MC_HeroFx.ImpactFrame(head, Soul, 0.9f);
        Silence(t, secs);
        MC_TimedBuff.For(t)?.Set("mc_luc_daze", 0.5f, -0.4f, 0f, secs);
        R.StartCoroutine(MC_FxPlus.TintBody(t.unit, Soul, secs, 0.5f, 4f, 0.4f));
        MC_FloatText.Show(t.mainRig.transform, "soul altered", Soul);
    }
    // -------- purify ---------------------------------------------------------
    /// <summary>
    /// The grimoire's cover turns white and a holy mark comes out on him:
    /// Foresight's Purified Devil Power, timed to its cap.
    /// </summary>
    private static IEnumerator Purify(MC_AbilityCtx c)
    {
        // Purification always lasts at least 2 s.
        float secs = Mathf.Max(2f, c.duration);
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Incantation, 0.4f, 1f, 0.6f, NPurify);
        MC_AnimeKit.Root(c, 1f);
        for (int k = 0; k < 5; k++)
        {
            // The colour goes from Dark at k = 0 to full Holy at k = 4. Only the last glow gets
            // the true flag.
            MC_FxPlus.Glow(MC_Grimoire.Pos(c.data), Color.Lerp(Dark, Holy, k / 4f),
                           0.6f + k * 0.2f, 0.2f, k == 4);
            yield return new WaitForSeconds(0.08f);
        }
        if (!MC_PFx.Alive(c.data)) yield break;
        MC_Banner.Show("PURIFIED DEVIL POWER", Holy);
        MC_Foresight.Purify(c.data, secs);
        MC_Grimoire.Wear(c.data, Holy);
        MC_Vfx.Flash(c.Pos + Vector3.up, Holy, 10f, 5f, 0.3f);
        MC_FxPlus.Shockwave(c.Feet, 0.5f, 5f, Holy, 0.6f);
        MC_FxPlus.Streaks(c.Pos + Vector3.up, Holy, 30, 9f, 0.6f, 0.08f, -0.4f);
        MC_FxPlus.Pillar(MC_PFx.Ground(c.Pos), Holy, 0.5f, 6f, 0.8f);
        MC_CamShake.FovPunch(-4f, 0.3f);
        // Lucius's own form while the light holds: his body lit white, a
        // faint glow rolling off him, motes rising and orbs swinging round.
        MC_AnimeKit.Aura(c, secs, Holy, 1.15f, 0.2f, 0.3f, 0f, 0f, null, 1f);
        if (c.data.mainRig != null)
        {
            MC_FxPlus.Puffs(c.data.mainRig.transform, A(Holy, 0.35f),
                            secs, 10f, 0.6f, 1.5f);
            MC_FxPlus.Orbit(c.data.mainRig.transform, Holy, secs, 6, 0.4f, 160f, false);
        }
        float until = Time.time + secs;
        // Checked every 0.25 s, so the cover can turn back up to a quarter second after the timer
        // ends.
        while (Time.time < until && MC_PFx.Alive(c.data))
            yield return new WaitForSeconds(0.25f);
        // The cover returns to Dark after the timer or his death, whether or not purification is
        // still on.
        if (c.data != null) MC_Grimoire.Wear(c.data, Dark);
    }
    // -------- the Chrono bundle ------------------------------------------
    /// <summary>
    /// Time Magic: the target is pinned in place inside a clock glyph for a
    /// while, then takes the blow plus half of the damage it suffered while
    /// frozen.
    /// </summary>
    private static IEnumerator Restraint(MC_AbilityCtx c, DataHandler t)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.TimeConjure, 0.3f, 1f, 0.6f, NStop);
        MC_AnimeKit.Root(c, 0.9f);
        Vector3 ground = MC_PFx.Ground(t.mainRig.position);
        MC_Clover.Glyph(ground, Chrono, 2.6f, 1f);
        // winding: the clock spins up over the ground under the target.
        float t0 = Time.time, wind = MC_AnimeKit.Charge(c, 0.35f);
        while (Time.time < t0 + wind && MC_PFx.Alive(t))
        {
            float p = (Time.time - t0) / wind;
            // Squared progress makes the spin accelerate. It ends at 3 turns, matching the held
            // clock at 271, so there is no jump.
            Clock(MC_PFx.Ground(t.mainRig.position), 2.2f, p * p * 3f, Chrono, 0.06f);
            yield return new WaitForSeconds(0.04f);
        }
        if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
        MC_Banner.Show("TIME STOP", Chrono);
        MC_Feel.PlayBass(c.Pos);
        MC_Vfx.HitStop(0.08f);
        MC_PostFx look = MC_PostFx.Make("Rewind", -55f,
            new Color(0.85f, 0.88f, 1f), 10f, 0.35f,
            new Color(0.15f, 0.05f, 0.2f), 0.4f, 0.15f);
        float until = Mathf.Max(1f, c.duration);
        // This is a length in seconds, not an end time. The extra 0.2 s covers the last 0.2 s tick
        // of the hold loop.
        Stun(t, until + 0.2f);
        R.StartCoroutine(MC_FxPlus.TintBody(t.unit,
            new Color(0.8f, 0.78f, 0.95f), until, 0.65f, 0f, 0.4f));
        MC_FxPlus.Beam(new[] { MC_Grimoire.Pos(c.data), Chest(t) }, Chrono, 0.08f, 0.4f);
        // The freeze, held to its cap: the target is pulled back to where it
        // was pinned and the clock keeps turning under it, while the health
        // it had at the start is remembered.
        Vector3 pinned = t.mainRig.position;
        // Health is sampled once, after the stun and tint start. Damage taken before this point
        // never counts toward the bonus.
        float frozenHp = t.health;
        float end = Time.time + until;
        while (Time.time < end && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
        {
            Vector3 drift = pinned - t.mainRig.position;
            // Only drift beyond 0.2 m (0.04 squared) is pulled back. Velocity is still zeroed on
            // every tick.
            if (drift.sqrMagnitude > 0.04f) MC_UnitOps.Move(t, drift);
            t.mainRig.velocity = Vector3.zero;
            Clock(MC_PFx.Ground(pinned), 2.2f, 3f, Chrono, 0.22f);
            yield return new WaitForSeconds(0.2f);
        }
        // Ended before the target check, so the screen effect clears even if the target died.
        look.End(0.3f);
        if (!MC_PFx.Alive(t)) yield break;
        // Half of the health lost while frozen is added to the blow. Lost health is clamped at
        // zero, so healing during the freeze never lowers the hit. Example: 500 down to 380 gives
        // 60 extra, so the default hit is 110 + 60 = 170.
        float spared = Mathf.Max(0f, frozenHp - t.health) * 0.5f;
        Vector3 dir = Flat(t.mainRig.position - c.Pos);
        // Four white clocks unwinding: 3, 2.4, 1.8 and 1.2 turns.
        for (int k = 0; k < 4; k++)
            Clock(MC_PFx.Ground(t.mainRig.position), 2.2f, 3f - k * 0.6f,
                  Color.white, 0.06f);
        Hit(c, t, c.amount + spared, dir * 5f, 3f);
        Smack(Chest(t), dir, Chrono, 1f);
        MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.3f, 3f, Chrono, 0.4f);
        if (spared > 1f)
            MC_FloatText.Show(t.mainRig.transform, "time resumes", Chrono);
    }
    /// <summary>
    /// The aged one visibly runs down: a clock spins ever faster under it,
    /// its body turns grey and slows, and washed-out motes climb off it.
    /// Each beat of the decay lands as a wound that grows over time.
    /// </summary>
    private static IEnumerator Aging(MC_AbilityCtx c, DataHandler t)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.TimeConjure, 0.3f, 1f, 0.5f, NAge);
        MC_AnimeKit.Root(c, 0.6f);
        yield return new WaitForSeconds(0.25f);
        if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
        MC_FxPlus.Beam(new[] { MC_Grimoire.Pos(c.data), Chest(t) }, Chrono, 0.12f, 0.4f);
        MC_Banner.Show("RAPID AGING", Chrono);
        float tl = Mathf.Max(1f, c.duration);
        Color grey = new Color(0.62f, 0.58f, 0.52f);
        R.StartCoroutine(MC_FxPlus.TintBody(t.unit, grey, tl, 0.6f, 0f, 0.4f));
        // Washed-out motes climbing off it, the life coming off.
        if (t.mainRig != null)
            MC_FxPlus.Puffs(t.mainRig.transform, new Color(0.72f, 0.68f, 0.6f, 0.45f),
                            tl, 8f, 0.5f, -0.4f);
        // nextHit starts at now, so the first wound lands on the first tick.
        float until = Time.time + tl, ramp = 1f, turns = 0f, nextHit = Time.time;
        while (Time.time < until && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
        {
            // The spin rate follows ramp, so the clock only speeds up as hits land.
            turns += 0.15f * ramp; // the clock winds tighter as the decay runs
            Clock(MC_PFx.Ground(t.mainRig.position), 1.3f, turns,
                  A(Chrono, 0.8f), 0.12f);
            if (Time.time >= nextHit)
            {
                nextHit = Time.time + 0.5f;
                // A hit every 0.5 s at half the amount is the configured rate per second while
                // ramp is 1. Ramp then grows 0.15 per hit. Example with 12: 6, 6.9, 7.8, and the
                // twelfth hit of a 6 s run is 6 × 2.65 = 15.9.
                Hit(c, t, c.amount * ramp * 0.5f, Vector3.zero);
                MC_TimedBuff.For(t)?.Set("mc_luc_age",
                    Mathf.Max(0.25f, 1f - 0.12f * ramp), -0.1f * ramp, 0f, 0.7f);
                // The spell lands as the body nearest crumbling: a ghost
                // and a puff off it, the hit obvious.
                if (t.unit != null)
                    MC_FxPlus.GhostUnit(t.unit, Vector3.zero,
                        new Color(0.75f, 0.7f, 0.6f, 0.4f), 0.6f);
                MC_Vfx.Burst(Chest(t), new Color(0.75f, 0.7f, 0.6f), 5,
                             1.5f, 0.2f, 0.7f, 0.4f, 0.2f);
                ramp += 0.15f;
            }
            yield return new WaitForSeconds(0.1f);
        }
    }
    /// <summary>
    /// Gravity from Lucifero's heart: the ground around the target goes
    /// dark and sinks, a crush ring pinning everything inside it into the
    /// earth.
    /// </summary>
    private static IEnumerator Gravity(MC_AbilityCtx c, DataHandler t)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.TimeConjure, 0.3f, 1f, 0.6f, NGravity);
        MC_AnimeKit.Root(c, 1.3f);
        Vector3 centre = MC_PFx.Ground(t.mainRig.position);
        // The radius is at least 3 m. The centre is fixed at cast time, so a target that walks
        // away leaves the crush behind.
        float r = Mathf.Max(3f, c.radius);
        MC_FxPlus.Beam(new[] { MC_Grimoire.Pos(c.data), centre + Vector3.up * 2f },
            Grav, 0.1f, 0.4f);
        MC_Clover.Glyph(centre, Grav, r, 1.2f);
        // The winding up: his circle sinks under the crush, everything
        // inside it pinned into the earth, the glyph turning underneath.
        float charge = Time.time, wind = MC_AnimeKit.Charge(c, 0.7f);
        // Only his death ends the wind-up. A dead target does not stop the crush.
        while (Time.time < charge + wind && MC_PFx.Alive(c.data))
        {
            float cp = (Time.time - charge) / wind;
            MC_FxPlus.Shockwave(centre, r, r * 0.2f, A(Grav, 0.5f + 0.4f * cp), 0.35f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, r))
            {
                // The downward push grows from 2 to 6 with charge. The 0.3 s buff is refreshed
                // every 0.12 s, so it holds for the whole wind-up.
                MC_UnitOps.Impulse(f, Vector3.down * (2f + 4f * cp));
                MC_TimedBuff.For(f)?.Set("mc_luc_grav", 0.4f, 0f, 0f, 0.3f);
            }
            MC_CamShake.Shake(0.04f + 0.1f * cp, 0.15f);
            yield return new WaitForSeconds(0.12f);
        }
        if (!MC_PFx.Alive(c.data)) yield break;
        // The crush: the whole circle slams down a beat after the cast.
        MC_HeroFx.ImpactFrame(centre + Vector3.up, Grav, 1f);
        MC_InvertSphere.Make(centre + Vector3.up * 0.5f, r * 0.5f, 0.08f, 0.25f);
        MC_Waves.Ring(centre + Vector3.up * 0.2f, r, 0.5f, 0.1f);
        MC_FxPlus.Shockwave(centre, 0.5f, r, Grav, 0.5f);
        // Debris flung outward from the centre.
        MC_FxPlus.Streaks(centre + Vector3.up * 0.3f, new Color(0.35f, 0.3f, 0.3f),
                          30, 8f, 0.6f, 0.1f, 2f);
        MC_Feel.Scar(centre, r * 0.4f);
        MC_CamShake.Shake(0.5f, 0.4f);
        MC_CamShake.FovPunch(-6f, 0.35f);
        // Foes are gathered again at the slam, so anything that entered during the wind-up is hit
        // too.
        foreach (DataHandler d in MC_AnimeKit.Foes(c, centre, r))
        {
            MC_UnitOps.Impulse(d, Vector3.down * 14f);
            Hit(c, d, c.amount, Vector3.zero);
            Stun(d, 1f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 1.5f,
                                A(Grav, 0.8f), 0.4f);
        }
    }
    /// <summary>
    /// He folds space with Chrono Magic and punches with gravity behind
    /// the target, hard enough to snap it.
    /// </summary>
    private static IEnumerator Fist(MC_AbilityCtx c, DataHandler t)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ChronoStep, 0.08f, 1f, 0.3f, "Chrono Step");
        MC_FxPlus.Glow(c.Pos + Vector3.up, Chrono, 2f, 0.3f);
        if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
        // Uses the target's facing, so he lands 1.4 m behind its back rather than on his own side.
        Vector3 behind = t.mainRig.position
                         - Flat(t.mainRig.transform.forward) * 1.4f;
        yield return R.StartCoroutine(Fold(c, behind - c.Pos, 4, Chrono));
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.PhysicalStrike, 0.12f, 1f, 0.4f, NFist);
        // the gravity gathering into his fist during the wind-up
        for (int k = 0; k < 3; k++)
        {
            Vector3 fist = Hand(c);
            MC_FxPlus.Glow(fist, Grav, 0.5f + k * 0.3f, 0.12f);
            MC_FxPlus.Beam(new[] { fist + Random.onUnitSphere, fist },
                           A(Grav, 0.7f), 0.04f, 0.1f);
            yield return new WaitForSeconds(0.04f);
        }
        // The fold and wind-up take time. Both are checked again before the blow.
        if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
        // The direction is taken after the fold, so the knockback drives the target away from
        // where he now stands.
        Vector3 dir = Flat(t.mainRig.position - c.Pos);
        Vector3 at = Chest(t);
        Hit(c, t, c.amount, dir * 12f, 3f);
        MC_Fx3.Punch(at, dir, Grav, 1.1f);
        MC_Fx3.AirBlast(at, dir, 6f, 14f, Grav, 0.9f);
        MC_HeroFx.ImpactFrame(at, Grav, 1.1f);
        MC_Waves.Ring(at, 3f, 0.35f, 0.08f);
        MC_Feel.Scar(MC_PFx.Ground(at), 1.5f);
        Smack(at, dir, Grav, 1f);
    }
    // -------- blood and bone -----------------------------------------------
    /// <summary>
    /// Bodies rise out of blood and bone around him, each lunging at the
    /// nearest enemy in turn, then fall apart.
    /// </summary>
    private static IEnumerator Clones(MC_AbilityCtx c)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Summon, 0.3f, 1f, 0.6f, NClones);
        MC_AnimeKit.Root(c, 0.7f);
        MC_Banner.Show("CLONES", Blood);
        // Between 1 and 8 clones, spread evenly on a 1.6 m circle around him.
        int n = Mathf.Clamp(c.count, 1, 8);
        float secs = Mathf.Max(2f, c.duration);
        float reach = Mathf.Max(4f, c.radius);
        CloneState[] cl = new CloneState[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 at = MC_PFx.Ground(c.Pos
                         + Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * 1.6f);
            // Staggered first strikes: 0.6 s, 0.8 s, 1.0 s, and so on after each clone appears.
            cl[i] = new CloneState { p = at, strikeAt = Time.time + 0.6f + i * 0.2f };
            MC_FxPlus.Shockwave(at, 0.1f, 1.2f, Blood, 0.5f);
            MC_FxPlus.Streaks(at + Vector3.up * 0.2f, Bone, 8, 4f, 0.4f, 0.06f, -0.5f);
            MC_Vfx.Burst(at + Vector3.up * 0.5f, Blood, 10, 3f, 0.25f, 0.5f, 0.6f, 0.2f);
            // Spawning takes 0.15 s per clone. The lifetime below only starts counting after all
            // have risen.
            yield return new WaitForSeconds(0.15f);
        }
        float until = Time.time + secs;
        int frame = 0;
        while (Time.time < until && MC_PFx.Alive(c.data))
        {
            // each clone either closes on its foe or circles him
            for (int i = 0; i < n; i++)
            {
                // CloneState is a class, so changes to cs write straight into cl[i]. As a struct
                // it would need writing back.
                CloneState cs = cl[i];
                if (cs.goal != null && !MC_PFx.Alive(cs.goal)) cs.goal = null;
                Vector3 goal;
                if (cs.goal != null && Time.time > cs.strikeAt)
                {
                    goal = cs.goal.mainRig.position; // leap, then cut
                    // The range check ignores height, so a foe above or below within 1.5 m flat
                    // still gets cut.
                    if (Vector3.ProjectOnPlane(goal - cs.p, Vector3.up).magnitude < 1.5f)
                    {
                        Vector3 dir = Flat(goal - cs.p);
                        Hit(c, cs.goal, c.amount, dir * 4f, 1f);
                        Vector3 at = Chest(cs.goal);
                        // A cut across the body along the strike direction,
                        // bone streaked off it.
                        MC_FxPlus.Beam(new[] { at + Vector3.up * 0.8f - dir * 0.6f,
                                               at + dir * 0.2f,
                                               at - Vector3.up * 0.5f + dir * 0.7f },
                            Blood, 0.14f, 0.2f, 0.7f);
                        Smack(at, dir, Blood, 0.4f);
                        MC_FxPlus.Streaks(at, Bone, 6, 5f, 0.4f, 0.05f, 1f);
                        cs.goal = null;
                        // After a cut a clone drops its foe and waits 0.8 s before choosing again.
                        cs.strikeAt = Time.time + 0.8f;
                    }
                }
                else
                {
                    // The idle ring has a 2 m radius and turns at 40° per second.
                    goal = c.Pos + Quaternion.Euler(0f, i * 360f / n + Time.time * 40f, 0f)
                                   * Vector3.forward * 2f; // circling him until one picks a foe
                    if (Time.time > cs.strikeAt)
                    {
                        // Foes are searched around him, not around the clone, and one is picked at
                        // random. Several clones can pick the same foe.
                        var foes = MC_AnimeKit.Foes(c, c.Pos, reach);
                        if (foes.Count > 0) cs.goal = foes[Random.Range(0, foes.Count)];
                    }
                }
                cs.p = Vector3.MoveTowards(cs.p, MC_PFx.Ground(goal),
                    (cs.goal != null ? 13f : 6f) * Time.deltaTime);
                MC_FxPlus.GroundGlow(null, cs.p, A(Blood, 0.5f), 0.9f, 0.1f);
            }
            // one fresh afterimage of him each frame, cycled across them
            CloneState showing = cl[frame % n];
            if (c.data.unit != null)
                MC_FxPlus.GhostUnit(c.data.unit, showing.p - MC_PFx.Ground(c.Pos),
                    new Color(0.75f, 0.08f, 0.1f, 0.6f), 0.08f * n + 0.1f);
            frame++;
            yield return null;
        }
        // - they come apart -
        foreach (CloneState cs in cl)
        {
            MC_Vfx.Burst(cs.p + Vector3.up, Blood, 18, 6f, 0.25f, 0.6f, 0.8f, 0.2f);
            MC_FxPlus.Streaks(cs.p + Vector3.up, Bone, 8, 5f, 0.5f, 0.06f, 1.2f);
        }
    }
    /// <summary>One blood and bone bullet: scans as it flies.</summary>
    private static IEnumerator Bullet(MC_AbilityCtx c, Vector3 from, Vector3 dir,
                                      float reach, bool blood)
    {
        Color col = blood ? Blood : Bone;
        float speed = 45f, done = 0f;
        // Speed is fixed, so flight time is reach / 45. Example: 18 m takes 0.4 s.
        while (done < reach)
        {
            float step = speed * Time.deltaTime;
            Vector3 a = from + dir * done, b = from + dir * Mathf.Min(reach, done + step);
            MC_FxPlus.Beam(new[] { a - dir * 0.6f, b }, col, blood ? 0.09f : 0.06f, 0.06f, 0.7f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, b, 1.2f))
            {
                // Foes are gathered near the segment's end, then tested against the whole a-to-b
                // segment. At 45 m/s a bullet travels most of a metre per frame, and a point test
                // could skip past a body.
                if (MC_AnimeKit.SegDist(Chest(f), a, b) < 0.7f)
                {
                    Hit(c, f, c.amount, dir * 2f);
                    if (blood) MC_AnimeKit.Burn(c, f, 4f, 3f);
                    MC_Vfx.Burst(Chest(f), col, 5, 4f, 0.15f, 0.4f, 0.6f, 0.2f);
                    MC_Vfx.HitStop(0.015f);
                    // A bullet stops at its first hit, so it damages at most one foe.
                    yield break;
                }
            }
            done += step;
            yield return null;
        }
    }
    /// <summary>
    /// A spray of blood and bone bullets from his hands, each finding the
    /// target or wherever it ends up, the blood ones leaving it bleeding.
    /// </summary>
    private static IEnumerator Bullets(MC_AbilityCtx c, DataHandler t)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.TimeConjure, 0.2f, 1f, 0.6f, NBullets);
        // At least 3 bullets, with no upper limit. The root time grows 0.06 s per bullet to match
        // the firing gap. Example: 14 bullets root him for 1.14 s.
        int n = Mathf.Max(3, c.count);
        MC_AnimeKit.Root(c, 0.3f + n * 0.06f);
        float reach = Mathf.Max(4f, c.radius);
        yield return new WaitForSeconds(0.2f);
        for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
        {
            // Even shots come from the right hand, odd shots from the left.
            bool left = i % 2 == 1;
            Vector3 from = Hand(c, left);
            // Aim is taken again for each shot at the target's current chest. It falls back to his
            // facing once the target is dead.
            Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - from).normalized : c.Forward;
            // Up to 5° of random pitch and 7° of yaw per shot.
            dir = Quaternion.Euler(Random.Range(-5f, 5f), Random.Range(-7f, 7f), 0f) * dir;
            // Every third shot, starting with the first, is bone. The rest are blood, and only
            // blood ones burn (541 uses the same test).
            MC_FxPlus.Glow(from, i % 3 == 0 ? Bone : Blood, 0.5f, 0.08f);
            R.StartCoroutine(Bullet(c, from, dir, reach, i % 3 != 0));
            MC_CamShake.Shake(0.03f, 0.05f);
            yield return new WaitForSeconds(0.06f);
        }
    }
    // -------- Emperor Advent: all his magic at once --------------------------
    /// <summary>
    /// He calls on every magic he carries: lightning, fire, ice and water in
    /// turn, each on a random foe, then the Wizard Emperor advent proper: a
    /// sphere of all his magics grows above the arena and drops onto the
    /// ground, striking every foe around it.
    /// </summary>
    private static IEnumerator Emperor(MC_AbilityCtx c)
    {
        MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cataclysm, 0.4f, 1f, 0.8f, NEmperor);
        // At least 1 s. It sets both the orb's charge time and part of the root.
        float charge = Mathf.Max(1f, c.duration);
        // The fixed waits add up to about 2.65 s plus charge: 0.6 + 4 × 0.3 + 0.25 + 0.6.
        MC_AnimeKit.Root(c, 2.6f + charge);
        MC_Banner.Show("WIZARD EMPEROR ADVENT", Holy);
        MC_Feel.PlayBass(c.Pos);
        float r = Mathf.Max(5f, c.radius);
        Vector3 centre = MC_PFx.Ground(c.Pos);
        MC_PostFx look = MC_PostFx.Make("Emperor", -30f,
            new Color(1f, 0.95f, 0.92f), 14f, 0.4f,
            new Color(0.12f, 0f, 0.18f), 0.3f, 0.3f);
        MC_Grimoire.Wear(c.data, Holy);
        MC_Clover.Glyph(centre, Holy, 5f, 2f);
        MC_FxPlus.Shockwave(centre, 0.5f, r, Holy, 1f);
        yield return new WaitForSeconds(0.6f);
        // The order lightning, fire, ice, water matches the switch cases and the spell order.
        Color[] attr = { new Color(1f, 0.95f, 0.4f), new Color(1f, 0.4f, 0.1f),
                         new Color(0.6f, 0.9f, 1f), new Color(0.2f, 0.5f, 1f) };
        for (int k = 0; k < attr.Length && MC_PFx.Alive(c.data); k++)
        {
            // each blow picks a random foe (fixed spot when there is none)
            var foes = MC_AnimeKit.Foes(c, centre, r);
            // A random foe within r of the cast point. With none, the blow lands 6 m ahead of him.
            DataHandler pick = foes.Count > 0 ? foes[Random.Range(0, foes.Count)] : null;
            Vector3 spot = pick != null
                ? MC_PFx.Ground(pick.mainRig.position) : MC_PFx.Ground(c.Pos + c.Forward * 6f);
            MC_FxPlus.GroundGlow(null, spot, attr[k], 3f, 0.3f);
            MC_FxPlus.Beam(new[] { MC_Grimoire.Pos(c.data), spot + Vector3.up * 8f },
                           attr[k], 0.1f, 0.3f);
            yield return new WaitForSeconds(0.18f);
            switch (k)
            {
                case 0: // lightning, three bolts
                    for (int i = 0; i < 3; i++)
                        MC_Vfx.Lightning(spot + Vector3.up * 12f + Random.insideUnitSphere,
                                         spot, attr[0], 0.15f, 0.35f, 12, 1f);
                    MC_Vfx.Flash(spot + Vector3.up, attr[0], 10f, 5f, 0.2f);
                    break;
                case 1: MC_Fx3.Fireball(spot + Vector3.up * 0.5f, 2.5f, attr[1]); break;
                case 2: MC_Fx3.IceCluster(spot, 1.2f, 2f, 0f); break;
                default: // water: a pillar rising from the spot
                    MC_FxPlus.Pillar(spot, attr[3], 1f, 6f, 0.6f);
                    MC_FxPlus.Streaks(spot + Vector3.up * 2f, attr[3], 30, 9f, 0.6f, 0.1f, 2f);
                    break;
            }
            MC_FxPlus.Shockwave(spot, 0.3f, 3f, attr[k], 0.4f);
            MC_CamShake.Shake(0.25f, 0.2f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, spot, 3f))
            {
                // Each of the four blows deals 15% of the amount within 3 m. With the default 220
                // that is 33 per blow, and only the ice blow stuns.
                Hit(c, f, c.amount * 0.15f, Flat(f.mainRig.position - spot) * 4f, 2f);
                if (k == 2) Stun(f, 1f);
            }
            yield return new WaitForSeconds(0.12f);
        }
        // - the advent: one sphere of every magic pinned over the ground -
        Vector3 top = centre + Vector3.up * 9f;
        MC_FxAnim orb = MC_FxPlus.Piece("MC_LuciusOrb", MC_Stands.Sphere,
            MC_FxPlus.GlowTex, Holy, top, Quaternion.identity, charge + 1f);
        orb.from = Vector3.one * 0.3f;
        orb.to = Vector3.one * 5f;
        orb.easePow = 1.5f;
        orb.pulse = 0.4f;
        float charged = Time.time;
        while (Time.time < charged + charge && MC_PFx.Alive(c.data))
        {
            float p = (Time.time - charged) / charge; // it grows as the casting lasts
            for (int i = 0; i < 4; i++)
            {
                // Feeder beams start 4 m out and close to 2 m as the charge completes.
                Vector3 from = top + Random.onUnitSphere * (4f - 2f * p);
                MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, top, 0.7f) },
                               attr[i], 0.08f, 0.15f);
            }
            // his own magic streaming up into it
            MC_FxPlus.Beam(new[] { MC_Grimoire.Pos(c.data), top },
                           A(Holy, 0.5f), 0.08f, 0.15f);
            MC_CamShake.Shake(0.03f + 0.07f * p, 0.15f);
            yield return new WaitForSeconds(0.1f);
        }
        // The final strike only happens if he is alive when the charge ends. Otherwise the orb is
        // just removed.
        if (MC_PFx.Alive(c.data))
        {
            // the pin: the sphere drops from above onto the ground point
            float fall = Time.time;
            // The squared lerp makes the orb fall faster as it drops. Unity's null check stops the
            // loop if the orb is already gone.
            while (Time.time < fall + 0.25f && orb != null)
            {
                float q = (Time.time - fall) / 0.25f;
                orb.transform.position = Vector3.Lerp(top, centre + Vector3.up, q * q);
                yield return null;
            }
            if (orb != null) Object.Destroy(orb.gameObject);
            MC_HeroFx.ImpactFrame(centre + Vector3.up * 2f, Holy, 1.6f);
            MC_InvertSphere.Make(centre + Vector3.up, r * 0.6f, 0.12f, 0.35f);
            MC_Waves.Ring(centre + Vector3.up * 0.5f, r, 0.8f, 0.12f);
            MC_FxPlus.Shockwave(centre, 0.5f, r, Holy, 0.8f);
            MC_Fx3.Fireball(centre + Vector3.up, r * 0.4f, attr[1]);
            MC_CamShake.Shake(0.8f, 0.6f);
            MC_CamShake.FovPunch(-8f, 0.4f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, r))
            {
                MC_FxPlus.Pillar(MC_PFx.Ground(f.mainRig.position), Holy, 1f, 12f, 0.7f);
                Hit(c, f, c.amount, Flat(f.mainRig.position - centre) * 7f, 6f);
                Smack(Chest(f), Vector3.up, Holy, 0.5f);
            }
        }
        else if (orb != null)
        {
            Object.Destroy(orb.gameObject);
        }
        yield return new WaitForSeconds(0.6f);
        look.End(0.6f);
        if (c.data != null)
            MC_Grimoire.Wear(c.data, MC_Foresight.Purified(c.data) ? Holy : Dark);
    }
    /// <summary>One clone body and its fight: where it stands, who it has found.</summary>
    private class CloneState
    {
        public Vector3 p;
        public DataHandler goal;
        public float strikeAt;
        public bool alive = true;
    }
    /// <summary>
    /// Run dispatches on Name, so each entry must use the same N* constant as its case label. A
    /// renamed string would make Run return false.
    /// </summary>
    public static readonly AbAction[] Entries =
    {
        MC_AnimeKit.A(NPassive, "Mob Psycho", AbAim.Self,
            "Passive for Lucius: his black grimoire floats at his side, and his " +
            "Chrono Magic shows him the blow before it lands: one hit in four " +
            "simply misses him, leaving a trail of afterimages.",
            durationLabel: "Lasts (s)", duration: 999f),
        MC_AnimeKit.A(NSoul, BC, AbAim.Enemy,
            "Soul Magic: he steps in and lays a hand on the target's head and " +
            "alters its soul. It is hurt from within, dazed and cannot use its " +
            "abilities for a while.",
            "Damage", 100f, "Reach (m)", 14f, "Dazed for (s)", 3f),
        MC_AnimeKit.A(NPurify, BC, AbAim.Self,
            "He purifies Astaroth's power: the grimoire's cover turns white and " +
            "a holy light surrounds him. For a while he hits harder, takes less " +
            "damage and heals from what he deals.",
            durationLabel: "Lasts (s)", duration: 10f),
        MC_AnimeKit.A(NStop, BC, AbAim.Enemy,
            "Time Magic: he slows time to a halt for the target. It hangs frozen " +
            "in a restraining clock glyph, then takes all the damage it was " +
            "spared in one blow.",
            "Damage when it resumes", 110f, "Reach (m)", 16f,
            "Frozen for (s)", 3f),
        MC_AnimeKit.A(NAge, BC, AbAim.Enemy,
            "Time Magic speeds the target's time up: it withers, slows and is " +
            "eaten away faster and faster.",
            "Damage per second", 12f, "Reach (m)", 16f, "Lasts (s)", 6f),
        MC_AnimeKit.A(NGravity, BC, AbAim.Enemy,
            "Gravity Magic from Lucifero's heart: the ground around the target " +
            "sinks under crushing weight and everything in it is slammed down.",
            "Damage", 130f, "Radius (m)", 7f),
        MC_AnimeKit.A(NFist, BC, AbAim.Enemy,
            "Folds himself behind the target with Chrono Magic and punches with " +
            "gravity behind it, hard enough to break stone.",
            "Damage", 110f, "Reach (m)", 16f),
        MC_AnimeKit.A(NClones, BC, AbAim.Self,
            "Body, Blood and Bone Magic: copies of himself rise out of blood and " +
            "bone and attack the enemies around him one after another, then " +
            "fall apart.",
            "Damage per cut", 45f, "Reach (m)", 14f,
            "Lasts (s)", 6f, "Clones", 3),
        MC_AnimeKit.A(NBullets, BC, AbAim.Enemy,
            "Jets of blood and bone bullets fire from his hands in a spray, " +
            "leaving the target bleeding.",
            "Damage per bullet", 14f, "Reach (m)", 18f, null, 0f, "Bullets", 14),
        MC_AnimeKit.A(NEmperor, BC, AbAim.Self,
            "As the Wizard Emperor, he calls on every magic he has taken: " +
            "lightning, fire, ice and water in turn, then the ultimate spell, a " +
            "sphere of all of them that falls on the whole arena.",
            "Damage", 220f, "Radius (m)", 16f, "Lasts (s)", 3f),
    };
}
