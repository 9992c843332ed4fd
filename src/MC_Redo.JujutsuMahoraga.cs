/*
 * Coroutines for a set of abilities, each driven by an MC_AbilityCtx whose duration, radius,
 * amount and count fields it reads, builds primitive props and effects, and advances frame by
 * frame with yield return null or timed waits. After each wind-up most of them re-check Ok(c), and
 * the target's liveness where there is one, before dealing damage or summoning. If that check
 * fails they destroy their props with Kill and stop. Nail and StrawDoll build the small models
 * that Resonance and Hairpin place. Mahoraga adds MC_MahoragaWheel to summoned units, and Wheel
 * looks for that component so it doesn't draw a second wheel model.
 */
using Landfall.TABS;
using GarneNo.Database;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        static partial class JujutsuB
        {
            // A swarm of rabbits hops around the caster while nearby foes are slowed and the
            // caster turns invisible; the rabbits vanish in a puff at the end.
            internal static IEnumerator Rabbits(MC_AbilityCtx c)
            {
                // Duration is floored at 0.5 seconds and radius at 2 units, so a zero context
                // still gives a visible effect.
                float secs = Mathf.Max(0.5f, c.duration);
                float rad = Mathf.Max(2f, c.radius);
                // The slow factor is 1 minus amount percent, clamped to 0..1: amount 30 gives 0.7,
                // and any amount of 100 or more gives 0.
                float frac = Mathf.Clamp01(1f - c.amount / 100f);
                Vector3 home = c.Feet;
                MC_SeriesLook.InkPuddle(home, 3f, secs);
                MC_HeroFx.Say(c.data, "Rabbit Escape.", Color.white, 0.8f, 1f);
                // Invisibility needs a host and runs as its own coroutine on it, in parallel with
                // this one.
                if (c.host != null)
                    c.host.StartCoroutine(c.host.Invisible(secs, Color.white));
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, c.Pos, rad))
                {
                    // Every foe inside rad of the caster gets the same buff key, lasting secs.
                    MC_TimedBuff.For(foe)?.Set("mc_rabbits", frac, -0.5f, 0f, secs);
                    MC_FxPlus.Glow(foe.mainRig.position + Vector3.up, Color.white, 0.8f, 0.4f, true);
                }
                // the pests themselves
                int n = Mathf.Clamp(Mathf.RoundToInt(rad * 4f), 12, 28);
                // Three parallel lists indexed by rabbit: its transform, its current goal point
                // and a random phase in 0..1.
                List<Transform> buns = new List<Transform>();
                List<Vector3> goal = new List<Vector3>();
                List<float> phase = new List<float>();
                for (int i = 0; i < n; i++)
                {
                    // Each rabbit is made with a life one second longer than the loop, and the end
                    // of the coroutine destroys whatever is left.
                    GameObject go = Rabbit(secs + 1f);
                    go.transform.position = home;
                    buns.Add(go.transform);
                    // The first goal lies in a random direction passed through Flat, 1 to rad
                    // units from home.
                    goal.Add(home + MC_AnimeKit.Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(1f, rad));
                    phase.Add(UnityEngine.Random.value);
                }
                // New goals are considered every 0.6 seconds, starting 0.6 seconds in.
                float t0 = Time.time, end = t0 + secs, nextGoal = t0 + 0.6f;
                while (Time.time < end)
                {
                    // pick is true on at most one frame per 0.6 seconds; on that frame each rabbit
                    // has a 50% chance of a new goal 0.5 to rad units out.
                    bool pick = Time.time >= nextGoal;
                    if (pick) nextGoal = Time.time + 0.6f;
                    for (int i = 0; i < buns.Count; i++)
                    {
                        // Destroyed rabbits compare equal to null in Unity and are skipped.
                        if (buns[i] == null) continue;
                        if (pick && UnityEngine.Random.value < 0.5f)
                            goal[i] = home + MC_AnimeKit.Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(0.5f, rad);
                        Vector3 p = buns[i].position;
                        Vector3 step = MC_AnimeKit.Flat(goal[i] - p);
                        // Each frame moves by five times the remaining offset per second, so a
                        // rabbit slows as it nears its goal; the result is then passed through
                        // Ground.
                        Vector3 g = MC_PFx.Ground(p + step * Time.deltaTime * 5f);
                        // The hop height is |sin(10t + 6·phase)|·0.35, bouncing between 0 and 0.35
                        // about every 0.31 seconds, and the phase keeps the rabbits out of step.
                        float hop = Mathf.Abs(Mathf.Sin((Time.time - t0) * 10f + phase[i] * 6f)) * 0.35f;
                        buns[i].position = g + Vector3.up * hop;
                        buns[i].rotation = Quaternion.LookRotation(step);
                    }
                    yield return null;
                }
                // Rabbits still alive when time runs out each get a puff and are destroyed.
                foreach (Transform bun in buns)
                    if (bun != null)
                    {
                        MC_FxRework.Poof(bun.position, 0.5f);
                        UnityEngine.Object.Destroy(bun.gameObject);
                    }
            }

            // A wheel descends over the summoning circle, clanging at each notch, and then
            // Mahoraga is summoned and given the adaptation wheel.
            internal static IEnumerator Mahoraga(MC_AbilityCtx c, bool ritual)
            {
                // Without a host nothing runs, not even the chant.
                if (c.host == null) yield break;
                Color gold = new Color(1f, 0.85f, 0.4f);
                // The circle, the wheel and the summons all sit 3 units in front of the caster.
                Vector3 at = c.Pos + c.Forward * 3f;
                Vector3 g = MC_PFx.Ground(at);
                MC_HeroFx.Say(c.data, "With this treasure I summon...", new Color(0.95f, 0.95f, 0.9f), 0.85f, 2f);
                MC_SeriesLook.InkPuddle(g, 6f, 2.5f);
                MC_FxForms.Circle(g, gold, 5f, 2f);
                GameObject wheel = WheelModel(1.8f, 3f);
                wheel.transform.position = g + Vector3.up * 9f;
                // The descent time comes from Charge and is at least 0.3 seconds.
                float secs = Mathf.Max(0.3f, MC_AnimeKit.Charge(c, 0.9f));
                float t0 = Time.time;
                int notch = 0;
                while (Time.time < t0 + secs && wheel != null)
                {
                    float f = (Time.time - t0) / secs;
                    // Ease-out from 9 to 4 units above the ground: at f 0.5 the factor is 0.75, so
                    // the wheel is at 9 − 3.75 = 5.25.
                    wheel.transform.position = Vector3.Lerp(g + Vector3.up * 9f, g + Vector3.up * 4f, 1f - (1f - f) * (1f - f));
                    // tok runs 0..3 inside the loop, so clangs fire at f 0.25, 0.5 and 0.75: three
                    // notches.
                    int tok = Mathf.FloorToInt(f * 4f);
                    if (tok > notch)
                    {
                        notch = tok;
                        MC_FxPlus.Glow(wheel.transform.position, gold, 3f, 0.25f, true);
                        MC_Feel.PlayWords("clang", new[] { "clang", "metal", "anvil" }, wheel.transform.position, 0.6f, 0.8f);
                    }
                    // The yaw chases notch·45° at 400° per second, so the wheel clicks round 45°
                    // per clang, up to 135°.
                    wheel.transform.rotation = Quaternion.Euler(0f, Mathf.MoveTowards(wheel.transform.eulerAngles.y, notch * 45f, Time.deltaTime * 400f), 0f);
                    yield return null;
                }
                // If the caster fails Ok after the descent, the wheel is removed and nothing is
                // summoned.
                if (!Ok(c)) { Kill(wheel); yield break;
                }
                MC_Banner.Show("EIGHT-HANDLED SWORD DIVERGENT SILA DIVINE GENERAL MAHORAGA", gold);
                MC_SeriesLook.Ultimate(c.Pos, gold, false);
                MC_FxPlus.Pillar(g, Color.white, 2.2f, 14f, 1.2f);
                MC_Vfx.Flash(g + Vector3.up * 2f, gold, 16f, 6f, 0.5f);
                MC_FxPlus.Shockwave(g, 0.5f, 7f, gold, 0.7f);
                MC_CamShake.Shake(0.45f, 0.6f);
                Kill(wheel);
                // The Mahoraga blueprint is looked up by name only when the context has no "unit"
                // string; otherwise it stays null.
                UnitBlueprint mahoraga = string.IsNullOrEmpty(c.S("unit")) ? MC_DatabaseMaster._instance?.GetOwnItemByName("Mahoraga") as UnitBlueprint : null;
                // When the caster's own blueprint is named Mahoraga, the lookup is dropped, so the
                // fallback body and the costume paths below are used instead.
                if (mahoraga != null && c.bp != null && c.bp.Name == "Mahoraga") mahoraga = null;
                List<DataHandler> heads;
                if (ritual)
                {
                    if (c.amount > 0f)
                    {
                        // The ritual costs amount percent of max health but never drops health
                        // below 1: max 200 with amount 25 costs 50.
                        c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * c.amount / 100f);
                        MC_SeriesLook.Blood(c.Pos, 1f);
                    }
                    // The ritual summons at least one unit at the fixed value 100, using the
                    // looked-up blueprint, which may be null.
                    heads = SummonHere(c, Mathf.Max(1, c.count), at, 100f, gold, mahoraga);
                }
                else
                {
                    // The non-ritual cast falls back to the first template found among the listed
                    // premade names.
                    UnitBlueprint body = mahoraga ?? MC_Premades.Template("super boxer", "giant", "ogre", "mammoth");
                    // An empty list means nothing to summon: no "unit" string and no body;
                    // otherwise amount is clamped to 10..100 for the summon.
                    heads = string.IsNullOrEmpty(c.S("unit")) && body == null
                        ? new List<DataHandler>()
                        : SummonHere(c, Mathf.Max(1, c.count), at, Mathf.Clamp(c.amount, 10f, 100f), gold, body);
                }
                // Only living units with a unit component and no wheel yet get one, so units that
                // already have one are skipped.
                foreach (DataHandler head in heads)
                    if (MC_PFx.Alive(head) && head.unit != null && head.unit.GetComponent<MC_MahoragaWheel>() == null)
                    {
                        // A ritual wheel gets 0; otherwise it gets the amount above 100, so amount
                        // 150 gives 50. The third argument and the costume both depend on whether
                        // a real Mahoraga blueprint was found.
                        MC_MahoragaWheel.Add(head, ritual ? 0f : Mathf.Max(0f, c.amount - 100f), mahoraga == null);
                        if (mahoraga == null) MC_Costume.Apply(head, "Mahoraga");
                    }
            }

            // Adaptation for the duration; the wheel over the head turns faster the higher the amount.
            internal static IEnumerator Wheel(MC_AbilityCtx c)
            {
                // This works on the caster's unit, so it needs one.
                if (c.unit == null) yield break;
                Color gold = new Color(1f, 0.82f, 0.35f);
                float secs = Mathf.Max(1f, c.duration);
                MC_Adaptation a = MC_Adaptation.Add(c.unit);
                // The adaptation window only extends: an existing later expiry is kept.
                a.tempUntil = Mathf.Max(a.tempUntil, Time.time + secs);
                // Speed is overwritten rather than maxed, with a floor of 1.
                a.tempSpeed = Mathf.Max(1f, c.amount);
                a.TurnAll(6f);
                MC_FloatText.Show(c.data.mainRig.transform, "ADAPTED", gold);
                // A unit that already carries MC_MahoragaWheel gets no extra model, but the clangs
                // and rings below still play.
                bool mine = c.unit.GetComponent<MC_MahoragaWheel>() == null;
                GameObject wheel = mine ? WheelModel(0.9f, secs + 1f) : null;
                MC_FxPlus.Pillar(c.Feet, gold, 1f, 6f, 0.6f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, gold, 0.5f);
                MC_Vfx.Flash(c.Pos + Vector3.up, gold, 10f, 5f, 0.4f);
                // nextTurn starts at 0, so the first turn fires on the first frame.
                float end = Time.time + secs, nextTurn = 0f, angle = 0f, shown = 0f;
                while (Time.time < end && Ok(c))
                {
                    if (Time.time >= nextTurn)
                    {
                        // The turn interval is 2.4 / amount, clamped to 0.3..2: amount 1 gives 2
                        // seconds, amount 4 gives 0.6, amount 10 gives 0.24, raised to 0.3.
                        nextTurn = Time.time + Mathf.Clamp(2.4f / Mathf.Max(1f, c.amount), 0.3f, 2f);
                        // angle adds 45° per turn while shown chases it at 360° per second, so
                        // each 45° step takes 0.125 seconds, within the shortest interval.
                        angle += 45f;
                        Vector3 head = MC_HeroKits.Head(c.data) + Vector3.up * 0.9f;
                        MC_FxPlus.Glow(head, gold, 2.2f, 0.25f, true);
                        MC_FxRework.Ring(head, Vector3.up, gold, 0.4f, 1.6f, 0.3f);
                        MC_Feel.PlayWords("clang", new[] { "clang", "metal", "anvil" }, head, 0.5f, 0.9f);
                    }
                    if (wheel != null)
                    {
                        shown = Mathf.MoveTowards(shown, angle, Time.deltaTime * 360f);
                        // The model follows the head 0.9 units above it every frame.
                        wheel.transform.SetPositionAndRotation(MC_HeroKits.Head(c.data) + Vector3.up * 0.9f, Quaternion.Euler(0f, shown, 0f));
                    }
                    yield return null;
                }
                // The loop ends on timeout or when Ok fails, and either way the wheel is removed.
                Kill(wheel);
            }

            // A steel nail pointing along its local forward axis.
            internal static GameObject Nail(float len, float life)
            {
                // The root starts at the origin with its life handed to Root; callers then place
                // it.
                GameObject root = Root("MC_JJBNail", Vector3.zero, Quaternion.identity, life);
                Transform t = root.transform;
                Color steel = new Color(0.7f, 0.72f, 0.78f);
                // The shaft is a cylinder turned 90° on x so its height lies along z; Unity's
                // 2-unit cylinder at 0.5 scale spans z −0.5 to 0.5.
                Part(t, PrimitiveType.Cylinder, steel, Vector3.zero, new Vector3(0.06f, 0.5f, 0.06f), new Vector3(90f, 0f, 0f));
                // A flat disc at the back end forms the head.
                Part(t, PrimitiveType.Cylinder, steel, new Vector3(0f, 0f, -0.5f), new Vector3(0.2f, 0.025f, 0.2f), new Vector3(90f, 0f, 0f));
                // A small cube rolled 45° just past the front end makes the point.
                Part(t, PrimitiveType.Cube, steel, new Vector3(0f, 0f, 0.55f), new Vector3(0.04f, 0.04f, 0.15f), new Vector3(0f, 0f, 45f));
                // Uniform scale makes len the overall size: len 2.4 gives a 2.4-unit shaft.
                t.localScale = Vector3.one * len;
                return root;
            }

            // A small straw doll with a red band.
            internal static GameObject StrawDoll(float size, float life)
            {
                GameObject root = Root("MC_JJBDoll", Vector3.zero, Quaternion.identity, life);
                Transform t = root.transform;
                Color straw = new Color(0.85f, 0.72f, 0.4f);
                // The doll is a capsule body, a sphere head, a cube crossbar for arms and a red
                // cube band, all scaled uniformly by size.
                Part(t, PrimitiveType.Capsule, straw, Vector3.zero, new Vector3(0.22f, 0.3f, 0.22f), Vector3.zero);
                Part(t, PrimitiveType.Sphere, straw, new Vector3(0f, 0.42f, 0f), Vector3.one * 0.22f, Vector3.zero);
                Part(t, PrimitiveType.Cube, straw, new Vector3(0f, 0.12f, 0f), new Vector3(0.6f, 0.06f, 0.06f), Vector3.zero);
                Part(t, PrimitiveType.Cube, new Color(0.6f, 0.15f, 0.15f), new Vector3(0f, 0.25f, 0f), new Vector3(0.24f, 0.04f, 0.24f), Vector3.zero);
                t.localScale = Vector3.one * size;
                return root;
            }

            // The hammer strikes a doll in hand; a nail hits the target and the blow jumps
            // on to every foe around it, nearest first.
            internal static IEnumerator Resonance(MC_AbilityCtx c)
            {
                // The target is searched within 40 units; without one nothing is shown.
                DataHandler target = MC_AnimeKit.Target(c, 40f);
                if (target == null) yield break;
                Color col = MC_AnimeKit.Col(c, new Color(0.45f, 0.65f, 1f));
                // This flat direction orients the doll, the hammer's swing, the nail and the main
                // knockback.
                Vector3 dir = MC_AnimeKit.Flat(target.mainRig.position - c.Pos);
                MC_HeroFx.Say(c.data, "Resonance.", col, 0.8f, 1.1f);
                Vector3 hold = Hand(c, 0.7f);
                GameObject doll = StrawDoll(0.9f, 1.2f);
                doll.transform.SetPositionAndRotation(hold, Quaternion.LookRotation(dir));
                GameObject hammer = MC_SeriesLook.Model.Hammer(new Color(0.55f, 0.55f, 0.6f), 0.35f, 1f);
                // The swing time comes from Charge, with a floor of 0.12 seconds.
                float swing = Mathf.Max(0.12f, MC_AnimeKit.Charge(c, 0.3f));
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                float t0 = Time.time;
                while (Time.time < t0 + swing && hammer != null)
                {
                    float f = (Time.time - t0) / swing;
                    hammer.transform.position = hold + side * 0.3f + Vector3.up * 0.1f;
                    // The hammer rolls from −120° to 40° on f², so it speeds up into the strike.
                    hammer.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, Mathf.Lerp(-120f, 40f, f * f));
                    yield return null;
                }
                // If the caster fails Ok or the target died during the swing, both props are
                // removed and no damage is dealt.
                if (!Ok(c) || !MC_PFx.Alive(target))
                {
                    Kill(doll);
                    Kill(hammer);
                    yield break;
                }
                MC_FxPlus.Glow(hold, Color.white, 1.6f, 0.15f, true);
                MC_FxPlus.Streaks(hold, col, 20, 8f, 0.25f, 0.06f, 0f);
                MC_Feel.PlayWords("clang", new[] { "clang", "metal", "anvil" }, hold, 0.7f, 1.1f);
                MC_Vfx.HitStop(0.06f);
                Kill(hammer);
                Kill(doll);
                Vector3 p = target.mainRig.position + Vector3.up * 0.2f;
                Nail(2.4f, 0.6f).transform.SetPositionAndRotation(p + dir * 0.4f, Quaternion.LookRotation(dir));
                MC_FxPlus.Glow(p, col, 4f, 0.4f, false);
                MC_FxPlus.Glow(p + dir * 1.2f, Color.white, 2.2f, 0.18f, true);
                MC_FxRework.Ring(p, dir, col, 0.3f, 2.4f, 0.35f);
                MC_FxPlus.Streaks(p + dir * 0.6f, col, 40, 14f, 0.35f, 0.08f, 0f);
                // The main hit deals the full amount with a push of 3 along dir.
                MC_AnimeKit.Hurt(c, target, c.amount, dir * 3f, 1f);
                MC_HeroFx.ImpactFrame(p, col, 0.7f);
                MC_CamShake.Shake(0.2f, 0.25f);
                // The chain radius is at least 1.5 units around the struck point.
                float r = Mathf.Max(1.5f, c.radius);
                MC_Waves.Ring(p, r, 0.4f, 0.1f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.3f, r, col, 0.45f);
                yield return Wait(0.08f);
                List<DataHandler> near = MC_AnimeKit.Foes(c, p, r);
                // Sorting by squared distance, ascending, hits nearer foes first.
                near.Sort((x, y) => (x.mainRig.position - p).sqrMagnitude.CompareTo((y.mainRig.position - p).sqrMagnitude));
                foreach (DataHandler foe in near)
                {
                    // The target is already hit; foes that died since the search are skipped.
                    if (foe == target || !MC_PFx.Alive(foe)) continue;
                    Vector3 q = foe.mainRig.position + Vector3.up * 0.2f;
                    MC_Redo.Bolt(p, q, col, 0.06f);
                    Nail(1.3f, 0.45f).transform.SetPositionAndRotation(q, Quaternion.LookRotation((q - p).normalized));
                    MC_FxPlus.Glow(q, col, 2f, 0.25f, true);
                    // Each jump deals 70% of amount with no push, 0.05 seconds apart, so later
                    // foes can die before their turn and are then skipped.
                    MC_AnimeKit.Hurt(c, foe, c.amount * 0.7f, Vector3.zero, 1f);
                    yield return Wait(0.05f);
                }
            }

            // Nails fly out, stick in the foes around the target and then burst together.
            internal static IEnumerator Hairpin(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.35f, 0.55f, 1f));
                DataHandler target = MC_AnimeKit.Target(c, 25f);
                // Without a target the nails aim at a point 6 units ahead.
                Vector3 centre = target != null ? target.mainRig.position : c.Pos + c.Forward * 6f;
                List<DataHandler> foes = MC_AnimeKit.Foes(c, centre, Mathf.Max(1f, c.radius));
                // At least 1 and at most 16 nails fly.
                int n = Mathf.Clamp(c.count, 1, 16);
                Vector3 hand = Hand(c, 0.6f);
                List<GameObject> nails = new List<GameObject>();
                List<DataHandler> on = new List<DataHandler>();
                List<Vector3> offs = new List<Vector3>();
                List<Vector3> from = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    // Nails go to foes round-robin: 3 foes and 5 nails give foes 0,1,2,0,1; with
                    // no foes each nail's foe is null.
                    DataHandler foe = foes.Count > 0 ? foes[i % foes.Count] : null;
                    GameObject nail = Nail(0.6f, 6f);
                    nail.transform.position = hand;
                    MC_Vfx.Trail(nail.transform, col, 0.08f, 0.15f, 1f);
                    nails.Add(nail);
                    on.Add(foe);
                    offs.Add(UnityEngine.Random.insideUnitSphere * 0.35f);
                    // Start points fan out sideways by (i − (n−1)/2)·0.25: n 5 gives −0.5, −0.25,
                    // 0, 0.25, 0.5, plus a random lift of 0 to 0.4.
                    from.Add(hand + Vector3.Cross(Vector3.up, c.Forward) * ((i - (n - 1) * 0.5f) * 0.25f) + Vector3.up * UnityEngine.Random.Range(0f, 0.4f));
                }
                MC_FxPlus.Glow(hand, col, 1.2f, 0.2f, true);
                float t0 = Time.time;
                while (Time.time < t0 + 0.35f)
                {
                    float f = (Time.time - t0) / 0.35f;
                    for (int i = 0; i < nails.Count; i++)
                    {
                        if (nails[i] == null) continue;
                        // A nail tracks its living foe plus a small offset; otherwise it heads
                        // near centre, with the offset scaled by 6 (up to 2.1 units).
                        Vector3 aim = on[i] != null && MC_PFx.Alive(on[i]) ? on[i].mainRig.position + offs[i] : centre + offs[i] * 6f;
                        // Travel accelerates on f² and arcs up to 0.8 units at mid-flight over a
                        // fixed 0.35 seconds.
                        Vector3 pos = Vector3.Lerp(from[i], aim, f * f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.8f;
                        Vector3 look = aim - pos;
                        nails[i].transform.position = pos;
                        // Rotation only updates while the nail is more than 0.1 units from its
                        // aim.
                        if (look.sqrMagnitude > 0.01f)
                            nails[i].transform.rotation = Quaternion.LookRotation(look);
                    }
                    yield return null;
                }
                for (int i = 0; i < nails.Count; i++)
                {
                    if (nails[i] == null) continue;
                    if (on[i] != null && MC_PFx.Alive(on[i]))
                        nails[i].transform.SetParent(on[i].mainRig.transform, true);
                    MC_FxPlus.Glow(nails[i].transform.position, col, 0.6f, 0.4f, true);
                }
                MC_HeroFx.Say(c.data, "Hairpin.", col, 0.9f, 1f);
                yield return Wait(0.35f);
                HashSet<DataHandler> pushed = new HashSet<DataHandler>();
                // Each nail bursts on its own, so a foe with two nails takes amount twice.
                for (int i = 0; i < nails.Count; i++)
                {
                    if (nails[i] == null) continue;
                    Vector3 w = nails[i].transform.position;
                    UnityEngine.Object.Destroy(nails[i]);
                    MC_FxPlus.Glow(w, Color.white, 1.4f, 0.12f, true);
                    MC_FxPlus.Glow(w, col, 2.4f, 0.35f, false);
                    MC_Vfx.Burst(w, col, 18, 7f, 0.25f, 0.4f, 0.2f, 0.2f);
                    MC_FxRework.Ring(w, UnityEngine.Random.onUnitSphere, col, 0.2f, 1.4f, 0.3f);
                    DataHandler foe = on[i];
                    if (foe != null && MC_PFx.Alive(foe))
                        MC_AnimeKit.Hurt(c, foe, c.amount, pushed.Add(foe) ? MC_AnimeKit.Flat(foe.mainRig.position - c.Pos) * 4f : Vector3.zero, 2f);
                }
                MC_CamShake.Shake(0.2f, 0.25f);
            }

            // A ruler marks the target's weak point at seven to three, then a dash and one cut there.
            internal static IEnumerator Ratio(MC_AbilityCtx c)
            {
                // The search range is the radius, floored at 2, plus 3.
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius) + 3f);
                if (target == null) yield break;
                Color gold = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.3f));
                Color weakCol = new Color(1f, 0.25f, 0.2f);
                Vector3 dir = MC_AnimeKit.Flat(target.mainRig.position - c.Pos);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                Vector3 o = target.mainRig.position;
                // The ruler runs from 1.1 above to 0.9 below the target's rig, pulled 0.5 back
                // toward the caster.
                Vector3 top = o + Vector3.up * 1.1f - dir * 0.5f;
                Vector3 bottom = o - Vector3.up * 0.9f - dir * 0.5f;
                // 70% down the 2-unit ruler puts the weak point 0.3 below the rig: 1.1 − 1.4.
                Vector3 weak = Vector3.Lerp(top, bottom, 0.7f);
                float wait = Mathf.Max(0.15f, MC_AnimeKit.Charge(c, 0.35f));
                MC_FxPlus.Beam(new[] { top, bottom }, gold, 0.05f, wait + 0.3f, 0.7f);
                for (int k = 0; k <= 10; k++)
                {
                    Vector3 l = Vector3.Lerp(top, bottom, k / 10f);
                    // Tick half-widths: mark 7 is the red weak mark at 0.6, marks 0, 5 and 10 are
                    // 0.3, and the rest are 0.15.
                    float m = k == 7 ? 0.6f : k % 5 == 0 ? 0.3f : 0.15f;
                    MC_FxPlus.Beam(new[] { l - side * m, l + side * m }, k == 7 ? weakCol : gold, k == 7 ? 0.07f : 0.03f, wait + 0.3f, 0.7f);
                }
                MC_FxPlus.Glow(weak, weakCol, 0.9f, wait + 0.2f, true);
                MC_FxRework.Ring(weak, dir, weakCol, 0.6f, 0.25f, wait + 0.1f);
                MC_WorldText.Show(top + Vector3.up * 0.4f, "7 : 3", gold, 1f, wait + 0.4f, true, default(Vector3));
                yield return Wait(wait);
                // If the target died or the caster fails Ok, the ruler is left to expire and no
                // dash happens.
                if (!MC_PFx.Alive(target) || !Ok(c)) yield break;
                // The stand point is 1.1 units from the target on the caster's side; the teleport,
                // given as an offset, happens only when that is more than 0.8 away.
                Vector3 stand = target.mainRig.position - MC_AnimeKit.Flat(target.mainRig.position - c.Pos) * 1.1f;
                if ((stand - c.Pos).magnitude > 0.8f)
                {
                    MC_Redo.Streak(c.Pos, stand, gold, 0.6f);
                    MC_UnitOps.Teleport(c.data, stand - c.Pos);
                }
                MC_GameSwing.Toward(c.data, target, 0.25f);
                // The direction is recomputed because the caster may have just moved.
                dir = MC_AnimeKit.Flat(target.mainRig.position - c.Pos);
                side = Vector3.Cross(Vector3.up, dir);
                Vector3 hit = target.mainRig.position - Vector3.up * 0.35f;
                MC_Redo.Slash(hit, dir, gold, 1.6f, MC_Redo.SlashStyle.Crescent);
                MC_HeroFx.Cut(hit - side * 1.1f + Vector3.up * 0.15f, hit + side * 1.1f - Vector3.up * 0.15f, weakCol, 0.18f);
                MC_Redo.Impact(hit, gold, 1.6f, MC_Redo.ImpactStyle.Blunt);
                MC_FxPlus.Glow(hit, Color.white, 2.5f, 0.15f, true);
                // count multiplies the damage, at least once: count 3 deals triple amount, with a
                // push of 12.
                float mult = Mathf.Max(1, c.count);
                MC_AnimeKit.Hurt(c, target, c.amount * mult, dir * 12f, 3f);
                MC_WorldText.Show(hit + Vector3.up * 1.4f, "CRITICAL", weakCol, 1.1f, 0.9f, true, default(Vector3));
                MC_HeroFx.ImpactFrame(hit, gold, 0.8f);
                MC_Vfx.HitStop(0.12f);
                MC_CamShake.ShakeDir(dir, 0.3f, 0.3f);
            }

            // A clock face winds round under the caster, then a golden aura powers them up.
            internal static IEnumerator Overtime(MC_AbilityCtx c)
            {
                Color gold = MC_AnimeKit.Col(c, new Color(1f, 0.8f, 0.3f));
                float secs = Mathf.Max(0.5f, c.duration);
                Vector3 g = c.Feet;
                MC_HeroFx.Say(c.data, "Overtime.", gold, 0.9f, 1.3f);
                // The clock face has a 2.4-unit radius, which also sizes the later shockwave at
                // 4.32.
                float r = 2.4f;
                MC_FxRework.Ring(g + Vector3.up * 0.06f, Vector3.up, gold, r, r, 1.2f);
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 30f, Vector3.up) * Vector3.forward;
                    // Twelve marks every 30° run from 0.8r to r; marks 0, 3, 6 and 9 are drawn
                    // twice as thick.
                    MC_FxPlus.Beam(new[] { g + dir * r * 0.8f + Vector3.up * 0.08f, g + dir * r + Vector3.up * 0.08f }, gold, i % 3 == 0 ? 0.1f : 0.05f, 1.2f, 0.7f);
                }
                float wind = Mathf.Max(0.2f, MC_AnimeKit.Charge(c, 0.5f));
                float t0 = Time.time;
                int lastTick = -1;
                while (Time.time < t0 + wind && Ok(c))
                {
                    // tick runs 0..11 across the wind-up; each new tick draws a hand that lasts
                    // one tick plus 0.02 seconds, so consecutive hands overlap slightly.
                    int tick = Mathf.FloorToInt((Time.time - t0) / wind * 12f);
                    if (tick != lastTick)
                    {
                        lastTick = tick;
                        Vector3 hand = Quaternion.AngleAxis(tick * 30f, Vector3.up) * Vector3.forward;
                        MC_FxPlus.Beam(new[] { g + Vector3.up * 0.1f, g + hand * r * 0.85f + Vector3.up * 0.1f }, Color.white, 0.07f, wind / 12f + 0.02f, 0.7f);
                    }
                    yield return null;
                }
                // The power-up only happens if the caster still passes Ok after the wind-up.
                if (!Ok(c)) yield break;
                // amount is passed as a fraction: 50 gives 0.5.
                MC_AnimeKit.Aura(c, secs, gold, 1.25f, c.amount / 100f, 0.15f, 0f, 0f, null, 1f);
                MC_FxPlus.Pillar(c.Feet, gold, 1f, 6f, 0.6f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, r * 1.8f, gold, 0.5f);
                MC_Vfx.Flash(c.Pos, gold, 10f, 5f, 0.35f);
                MC_Redo.AuraBurst(c.data.mainRig.transform, gold, secs);
                MC_CamShake.FovPunch(5f, 0.3f);
                // Each hand that exists gets its own held glow for secs, with pulse set on the
                // returned object.
                if (c.data.rightHand != null)
                    Held(c.data.rightHand, c.data.rightHand.position, new Color(gold.r, gold.g, gold.b, 0.7f), 0.7f, secs, false).pulse = 0.3f;
                if (c.data.leftHand != null)
                    Held(c.data.leftHand, c.data.leftHand.position, new Color(gold.r, gold.g, gold.b, 0.7f), 0.7f, secs, false).pulse = 0.3f;
            }
        }
    }
}
