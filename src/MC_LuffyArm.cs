using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace GarneNo
{
    /// <summary>
    /// Gum-gum arms and legs: rubber limbs drawn in world space that stretch
    /// from you to the target. `Limb` builds an arm with a fist; `Punch`
    /// stretches it out, holds, and snaps back.
    /// </summary>
    public static class MC_LuffyArm
    {
        /// <summary>One elastic limb: a LineRenderer with enough points and
        /// a sphere Fist child; a colored arm reads better as rubber than as a pipe.</summary>
        public static GameObject Limb(Color arm, Color fist, float thickness, float fistScale)
        {
            var go = new GameObject("MC_RubberLimb");
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = MC_Stands.Solid;
            lr.positionCount = 14;
            lr.widthMultiplier = thickness;
            lr.numCapVertices = 4;
            lr.startColor = lr.endColor = arm;
            lr.useWorldSpace = true;
            var f = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The fist has no collider, so it cannot hit or block anything itself.
            Object.Destroy(f.GetComponent<Collider>());
            f.name = "Fist";
            f.transform.SetParent(go.transform, false);
            f.transform.localScale = Vector3.one * thickness * 2.2f * fistScale;
            f.GetComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(fist, false);
            return go;
        }

        /// <summary>Stretch a limb from a to b with a wobble; `arc` lifts the middle, `bend` sways it sideways (playable arm-curve spells).</summary>
        public static void Set(GameObject limb, Vector3 a, Vector3 b,
            float arc = 0f, float bend = 0f, float wobble = 1f)
        {
            if (limb == null) return;
            var lr = limb.GetComponent<LineRenderer>();
            var dir = b - a;
            var side = Vector3.Cross(dir.normalized, Vector3.up);
            // A vertical or zero-length arm gives no sideways direction from a cross with up, so
            // world right is used.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            for (int i = 0; i < lr.positionCount; i++)
            {
                // Needs at least two points. h is zero at both ends, so arc, bend and wobble never
                // move the start or the fist point.
                float t = (float)i / (lr.positionCount - 1);
                float h = Mathf.Sin(t * Mathf.PI); // strongest in the middle
                var p = Vector3.Lerp(a, b, t)
                      + Vector3.up * arc * h
                      + side * (bend * h + Mathf.Sin(t * Mathf.PI * 2f
                        + Time.time * 30f) * 0.06f * wobble * h);
                lr.SetPosition(i, p);
            }
            var fist = limb.transform.Find("Fist");
            // The fist sits on the last point, so it follows the wobble too.
            if (fist != null) fist.position = lr.GetPosition(lr.positionCount - 1);
        }

        private static IEnumerator RealPunch(MC_LuffyRig.Stretch real,
            DataHandler owner, Transform from, System.Func<Vector3> to,
            Color arm, Color fist, float thickness, float fistScale,
            float outT, float holdT, float backT, System.Action<Vector3> onReach,
            float arc, float bend, float spin, Color? trail, System.Action<Vector3> onTravel)
        {
            real.armCol = arm;
            real.endCol = fist;
            // The stretch is drawn at the source's scale, so divide it out;
            // a punch thrown from a giant lands the same size as one from a
            // normal unit.
            float src = Mathf.Clamp(owner.mainRig.transform.lossyScale.y, 0.6f, 3f);
            // Example: thickness 0.1 on an arm of a normal-size unit (src 1) gives 0.1 / 0.17 ≈
            // 0.59; a unit twice as big gives about 0.29. Legs divide by 0.2 instead.
            real.thick = thickness / ((real.IsLeg ? 0.2f : 0.17f) * src);
            real.tipWorld = thickness * 2.2f * fistScale;
            GameObject tip = null;
            if (trail != null)
            {
                tip = new GameObject("MC_LuffyTip");
                tip.transform.position = from.position;
                MC_Vfx.Trail(tip.transform, trail.Value, thickness * 2f, 0.2f,
                    outT + holdT + backT + 0.1f);
            }
            float t0 = Time.time;
            bool reached = false;
            float roll = 0f;
            try
            {
                while (from != null && real.Alive && Time.time < t0 + outT + holdT + backT)
                {
                    float t = Time.time - t0;
                    float e = t < outT ? t / outT
                        : t < outT + holdT ? 1f : 1f - (t - outT - holdT) / Mathf.Max(0.01f, backT);
                    var a = from.position;
                    var target = to();
                    // Smoothstep easing: e = 0.25 gives 0.156 of the way, e = 0.5 gives 0.5, so
                    // the limb starts and stops gently.
                    var b = Vector3.Lerp(a, target, e * e * (3f - 2f * e));
                    roll += spin * Time.deltaTime;
                    real.Set(b, arc * e, bend * e, roll);
                    if (tip != null) tip.transform.position = real.End;
                    if (t < outT) onTravel?.Invoke(real.End);
                    // onReach fires once, on the first frame at or after outT, with that frame's
                    // target. If the loop ends earlier, it never fires: the source is gone, the
                    // limb dies, or holdT and backT are both zero.
                    if (!reached && t >= outT) { reached = true; onReach?.Invoke(target); }
                    yield return null;
                }
            }
            finally
            {
                // Hands the limb back however the loop ends, including when the source is
                // destroyed or the limb dies mid-punch.
                real.Release();
                if (tip != null) Object.Destroy(tip, 0.3f);
            }
        }

        /// <summary>Stretch a limb from here to wherever `to` returns, hold
        /// it, snap back. By default it goes out in a straight line;
        /// `arc` lifts the middle for a lob and `bend` sways it sideways (the
        /// playable arm-curve spells), `spin` rolls it the way throws do, and
        /// `onTravel` runs for each point it reaches while travelling. When the
        /// unit has a rubber rig, its own arm or leg is stretched instead of a
        /// drawn limb.</summary>
        public static IEnumerator Punch(Transform from, System.Func<Vector3> to,
            Color arm, Color fist, float thickness, float fistScale,
            float outT, float holdT, float backT, System.Action<Vector3> onReach = null,
            float arc = 0f, float bend = 0f, float spin = 0f, Color? trail = null,
            System.Action<Vector3> onTravel = null)
        {
            if (from == null) yield break;
            var owner = from.GetComponentInParent<DataHandler>();
            var mr = MC_LuffyRig.For(owner);
            if (mr != null)
            {
                // A limb counts as a leg if it is one of the unit's legs or
                // feet, or if it sits low on the body; a hand held up is still
                // clearly not in the foot range.
                bool isLeg = from == owner.footLeft || from == owner.footRight
                    || from == owner.legLeft || from == owner.legRight
                    || from.position.y < owner.mainRig.position.y - 0.4f
                        * Mathf.Max(0.5f, owner.mainRig.transform.lossyScale.y);
                // A source scaled 2 counts as low below 0.8 under the rig centre; scale is floored
                // at 0.5, so the line is never above 0.2. If no limb can be claimed, a drawn limb
                // is used.
                var real = mr.Claim(isLeg, from.position, true);
                if (real != null)
                {
                    yield return RealPunch(real, owner, from, to, arm, fist,
                        thickness, fistScale, outT, holdT, backT, onReach,
                        arc, bend, spin, trail, onTravel);
                    // Returning here keeps a drawn limb from also being made.
                    yield break;
                }
            }
            var limb = Limb(arm, fist, thickness, fistScale);
            var f = limb.transform.Find("Fist");
            if (trail != null && f != null)
                MC_Vfx.Trail(f, trail.Value, thickness * 2f, 0.2f,
                    outT + holdT + backT + 0.1f);
            float t0 = Time.time;
            bool reached = false;
            try
            {
                while (from != null && Time.time < t0 + outT + holdT + backT)
                {
                    float t = Time.time - t0;
                    float e = t < outT ? t / outT
                        : t < outT + holdT ? 1f : 1f - (t - outT - holdT) / backT;
                    var a = from.position;
                    var target = to();
                    var b = Vector3.Lerp(a, target, e * e * (3f - 2f * e));
                    // Wobble is full at rest and halves at full reach.
                    Set(limb, a, b, arc * e, bend * e, 1f - e * 0.5f);
                    // A spinning fist rolls around the direction of the arm.
                    if (f != null && spin != 0f)
                        f.Rotate(b - a, spin * Time.deltaTime, Space.World);
                    // Here onTravel gets the moving end point b.
                    if (t < outT) onTravel?.Invoke(b);
                    if (!reached && t >= outT) { reached = true; onReach?.Invoke(target); }
                    yield return null;
                }
            }
            finally { Object.Destroy(limb); }
        }
    }

    /// <summary>Luffy's Gears: climbs from Second to Fourth over time, can
    /// awaken Fifth at low health, and leaves him spent afterwards.</summary>
    public class MC_LuffyGear : MonoBehaviour
    {
        public DataHandler data;
        public MC_AbilityCtx ctx;
        public int gear;
        public float power = 0.6f;
        public float length = 1f;
        public float moveEvery = 4f;
        public bool allowFifth = true;
        public bool spentAfter = true;
        public bool banners = true;

        private float progress, heat, nextMove, nextLook, nextCrew;
        private bool fifthUsed, ended, busy;

        // How long each Gear lasts before moving on, in seconds.
        private static readonly float[] Seconds = { 12f, 15f, 15f, 15f, 20f };

        public bool Active => !ended && MC_PFx.Alive(data);

        public static void Begin(MC_AbilityCtx c, string action)
        {
            var old = c.data.unit.GetComponent<MC_LuffyGear>();
            // A live form keeps running; a finished one is replaced, so flags and timers start
            // fresh.
            if (old != null && old.Active) return; // he is already there
            if (old != null) Object.Destroy(old);
            var g = c.data.unit.gameObject.AddComponent<MC_LuffyGear>();
            g.data = c.data; g.ctx = c;
            g.power = Mathf.Max(0.1f, c.amount / 100f);
            // amount 100 gives power 1. o1 of 100 and a duration of 15 give length 1, so each Gear
            // lasts its Seconds entry; each factor is floored.
            g.length = Mathf.Max(0.2f, MC_AbilityOptions.F(c, action, "o1") / 100f)
                * Mathf.Max(0.3f, c.duration / 15f);
            // Zero or less turns gear moves off; positive values are raised to at least 1.5 s in
            // Update.
            g.moveEvery = MC_AbilityOptions.F(c, action, "o2");
            g.allowFifth = MC_AbilityOptions.B(c, action, "t1");
            g.spentAfter = MC_AbilityOptions.B(c, action, "t2");
            g.banners = MC_AbilityOptions.B(c, action, "t3");
            // The first move comes two seconds in.
            g.nextMove = Time.time + 2f;
            MC_FloatText.Show(c.data.mainRig.transform, "SHISHISHI!", Color.white);
        }

        // Fighting heats him up, which speeds up the climb through the Gears.
        public void Fought(float damage)
        {
            // Heat fills against half of max health, never less than 200. At 1000 max health, 500
            // damage fills it, and it is capped at 1.
            heat = Mathf.Min(1f, heat + damage / Mathf.Max(200f, data.maxHealth * 0.5f));
        }

        void Update()
        {
            if (!Active)
            { if (!ended && !MC_PFx.Alive(data)) ended = true; return; }
            // Outside a battle or a try-out the form ends, so it doesn't carry over.
            if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)
            { ended = true; Destroy(this); return; }
            // Mirrored before the busy check, so the host still sees the current gear during a
            // transformation.
            if (ctx != null && ctx.host != null) ctx.host.stage = gear;
            if (busy) return; // mid-transformation
            float dt = Time.deltaTime;
            heat = Mathf.Max(0f, heat - 0.2f * dt);
            // Heat of 1 triples the climb rate. With length 1, Gear Second's 15 s drops to 5 s at
            // full heat; heat falls 0.2 per second, so full heat is gone in 5 s.
            progress += dt / (Seconds[gear] * length) * (1f + heat * 2f);
            // This is checked before progress, so low health wins over a pending shift. fifthUsed
            // allows Fifth once per component, and gear 4 never triggers it again.
            if (allowFifth && !fifthUsed && gear < 4 && data.health < data.maxHealth * 0.25f)
            { fifthUsed = true; StartCoroutine(Awaken()); return; }
            if (progress >= 1f)
            {
                // Gear indexes Seconds and GearNames: 0 base, 1 Second, 2 Third, 3 Fourth, 4
                // Fifth. Gears 0 to 2 climb one step; Fourth and Fifth go to Spent, which drops
                // him to 0 to climb again.
                if (gear < 3) { StartCoroutine(Shift(gear + 1)); return; }
                StartCoroutine(Spent());
                return;
            }
            // Buffs last 0.3 s and are renewed every frame. They lapse shortly after Update stops
            // calling here: busy, ended, or gear 0.
            Buff();
            // Looks last 2.5 s and are renewed every 2 s, so they overlap with no gap.
            if (Time.time >= nextLook) { nextLook = Time.time + 2f; Look(); }
            if (moveEvery > 0f && Time.time >= nextMove)
            {
                // Intervals vary by ±20%, so moves don't fall on a fixed beat.
                nextMove = Time.time + Mathf.Max(1.5f, moveEvery) * Random.Range(0.8f, 1.2f);
                MC_Luffy.GearMove(ctx, gear);
            }
            if (Time.time >= nextCrew)
            { nextCrew = Time.time + 1f; Crew(); }
        }

        // Each Gear hits harder than the last.
        private void Buff()
        {
            // Gear 0 has no case, so the base form gets no buff.
            switch (gear)
            {
                case 1: MC_TimedBuff.For(data)?.Set("mc_gear", 1.6f, 0.3f * power, 0f, 0.3f); break;
                case 2: MC_TimedBuff.For(data)?.Set("mc_gear", 0.9f, 0.7f * power, 0.15f, 0.3f); break;
                case 3: MC_TimedBuff.For(data)?.Set("mc_gear", 1.2f, 1f * power, 0.35f, 0.3f); break;
                case 4: MC_TimedBuff.For(data)?.Set("mc_gear", 1.3f, 1.2f * power, 0.4f, 0.3f); break;
            }
        }

        // Steam and hair come from their own effects, so these body looks
        // leave them clear.
        static MC_FormLook.Look Without(MC_FormLook.Look l)
        { l.steam = Color.clear; l.hair = Color.clear; return l; }
        private static readonly MC_FormLook.Look GearTwoLook = Without(MC_FormLook.Preset("Gear Second", Color.white));
        private static readonly MC_FormLook.Look NikaMeterLook = Without(MC_FormLook.Preset("Gear Fifth", Color.white));

        private void Look()
        {
            var f = data.mainRig.transform;
            switch (gear)
            {
                case 1:
                    MC_FxPlus.Puffs(f, MC_Luffy.Steam, 2.2f, 22f, 0.8f, 2.4f);
                    MC_FormLook.Begin(data, null, GearTwoLook, 2.5f);
                    MC_LuffyRig.GearTwoBody(data, 2.5f);
                    break;
                case 2:
                    MC_FxPlus.Puffs(f, MC_Luffy.Steam, 2.2f, 6f, 1f, 1.5f); break;
                case 3:
                    MC_FxPlus.Flames(f, new Color(0.04f, 0.02f, 0.03f, 0.9f), 2.2f, 40f, 2.2f, 0.5f, 0.5f);
                    MC_FxPlus.Puffs(f, MC_Luffy.Steam, 2.2f, 10f, 1.2f, 1.6f);
                    MC_UnitOps.Impulse(data, Vector3.up * 3f);
                    break;
                case 4:
                    MC_FxPlus.Puffs(f, new Color(1f, 1f, 1f, 0.5f), 2.2f, 14f, 1.4f, 1.2f);
                    MC_FormLook.Begin(data, null, NikaMeterLook, 2.5f);
                    if (Random.value < 0.4f) MC_WorldText.Show(data.mainRig.position + Vector3.up * 2.4f,
                        "HAHAHA!", Color.white, 0.6f, 1.2f);
                    break;
            }
        }

        // Nearby teammates recognised as his crew by name get a small boost.
        private void Crew()
        {
            var pos = data.mainRig.position;
            foreach (var u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u == data || u.team != data.team || u.unit == null) continue;
                if ((u.mainRig.position - pos).magnitude > 20f) continue;
                var n = MC_CombatHooks.UnitName(u.unit);
                if (n != null && (n.Contains("Zoro") || n.Contains("Law")))
                {
                    MC_TimedBuff.For(u)?.Set("mc_crew", 1.1f, 0.25f, 0.1f, 1.2f);
                    if (Random.value < 0.05f)
                        MC_PFx.Bolt(pos + Vector3.up, u.mainRig.position + Vector3.up,
                            new Color(1f, 0.85f, 0.4f), 0.03f, 0.3f);
                }
            }
        }

        private IEnumerator Shift(int to)
        {
            // busy freezes progress, the Fifth check and buffs for the 0.5 s wind-up; progress
            // restarts at zero for the new gear.
            busy = true; progress = 0f;
            var pos = data.mainRig.position;
            var f = data.mainRig.transform;
            switch (to)
            {
                case 1:
                    MC_FxPlus.Puffs(f, MC_Luffy.Steam, 0.6f, 120f, 1.6f, 2.4f);
                    MC_HeroFx.Say(data, "GEAR... SECOND!", new Color(1f, 0.6f, 0.7f)); break;
                case 2:
                    MC_HeroFx.Say(data, "GEAR THIRD!", Color.white);
                    MC_Vfx.Burst(pos, MC_Luffy.Steam, 30, 3f, 0.4f, 0.6f, -0.3f, 0.5f); break;
                case 3:
                    MC_HeroFx.Say(data, "GEAR FOURTH!!", MC_Luffy.Red, 1.1f, 1.6f);
                    MC_FxPlus.Puffs(f, MC_Luffy.Steam, 0.8f, 150f, 2.4f, 2.4f); break;
            }
            yield return new WaitForSeconds(0.5f); // the grab and the wind-up
            busy = false;
            // If he died or the form ended during the wind-up, the gear stays where it was.
            if (!Active) yield break;
            gear = to;
            if (banners) MC_Banner.Show(MC_Luffy.GearNames[to],
                to == 3 ? MC_Luffy.Red : Color.white);
            MC_Vfx.HitStop(0.06f);
            // Ring radius grows with the gear, 6 for Second and 10 for Fourth; the shake is 0.23
            // for Second and 0.39 for Fourth.
            MC_FxPlus.Shockwave(MC_PFx.Ground(data.mainRig.position), 0.3f,
                4f + to * 2f, to == 1 ? new Color(1f, 0.6f, 0.7f)
                    : (to == 3 ? MC_Luffy.Red : Color.white), 0.5f);
            MC_CamShake.Shake(0.15f + to * 0.08f, 0.35f);
            // Clearing nextLook shows the new gear's look on the next free frame instead of up to
            // 2 s later.
            nextMove = Time.time + 1f; nextLook = 0f;
            if (to == 3 && ctx != null)
                StartCoroutine(MC_Luffy.Boundman(ctx, Seconds[3] * length, power));
        }

        private IEnumerator Spent()
        {
            busy = true;
            int was = gear;
            // Dropping to 0 at once stops the gear buffs; busy then holds the climb for the whole
            // debuff.
            gear = 0;
            progress = 0f;
            if (spentAfter)
            {
                float secs = was == 4 ? 5f : 6f;
                // A timed debuff for the whole time he is spent.
                MC_TimedBuff.For(data)?.Set("mc_gear_spent", 0.35f, -0.6f, -0.2f, secs);
                MC_FxPlus.Puffs(data.mainRig.transform, MC_Luffy.Steam, secs, 30f, 1f, 2f);
                if (was == 4)
                {
                    // After Fifth he shrivels into an old man; the colour drains too.
                    MC_FxRework.Go(MC_FxPlus.TintBody(data.unit, new Color(0.7f, 0.68f, 0.65f), secs, 0.5f, 0f, 0.4f));
                    MC_FloatText.Show(data.mainRig.transform, "*wheeze*... old man mode", Color.white);
                }
                else MC_FloatText.Show(data.mainRig.transform, "out of Haki...", Color.white);
                yield return new WaitForSeconds(secs);
            }
            // With spentAfter off there is no yield, so busy clears in the same frame and the
            // climb from 0 restarts at once.
            busy = false;
        }

        private IEnumerator Awaken()
        {
            busy = true;
            // busy keeps Update from advancing or re-triggering while the drums play.
            yield return Drums(data, 2f);
            busy = false;
            if (!Active) yield break;
            gear = 4;
            progress = 0f;
            // Heals half of max health, so from under 25% he comes back to under 75%.
            MC_PFx.Heal(data, data.maxHealth * 0.5f);
            if (ctx != null) NikaLook(ctx, Seconds[4] * length);
            nextMove = Time.time + 1f;
        }

        /// <summary>The drums before Gear Fifth: a few heavy beats with a
        /// flash, a shockwave and a "DUM" each.</summary>
        public static IEnumerator Drums(DataHandler d, float seconds)
        {
            // Letterbox and upright hold run past the last beat so it is covered.
            if (MC_SeriesLook.Cinematic) MC_Letterbox.Show(seconds + 0.5f);
            // Keep him upright while the drums play.
            MC_StayUpright.For(d, seconds + 1f);
            // At least 3 beats; 2 s gives 5 beats, one every 0.4 s.
            int beats = Mathf.Max(3, Mathf.RoundToInt(seconds * 2.5f));
            // Stops early if he dies, skipping the remaining beats.
            for (int i = 0; i < beats && MC_PFx.Alive(d); i++)
            {
                var c = d.mainRig.position;
                MC_Feel.PlayBass(c);
                MC_CombatHud.Flash(Color.white, 0.12f + i * 0.02f, 0.12f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(c), 0.3f, 2f + i, new Color(1f, 1f, 1f, 0.5f), 0.3f);
                MC_WorldText.Show(c + Vector3.up * 2.4f + Random.insideUnitSphere * 0.5f,
                    "DUM", Color.white, 0.6f + i * 0.05f, 0.6f);
                yield return new WaitForSeconds(seconds / beats);
            }
        }

        /// <summary>The Gear Fifth entrance: banner, laughter, flash, pillar
        /// and the white form for `secs` seconds.</summary>
        public static void NikaLook(MC_AbilityCtx c, float secs)
        {
            MC_Banner.Show("GEAR FIFTH", MC_Luffy.Nika);
            MC_WorldText.Show(c.Pos + Vector3.up * 2.6f, "HAHAHAHA!", Color.white, 1f, 1.6f, true);
            MC_CombatHud.Flash(Color.white, 0.6f, 0.4f);
            MC_FxPlus.Pillar(c.Feet, Color.white, 1.6f, 20f, 1.2f);
            MC_FxPlus.Shockwave(c.Feet, 0.4f, 10f, Color.white, 0.8f);
            // Cartoon look, white hair and the Fifth body for the whole form.
            MC_SeriesLook.Cartoon(c.data, secs);
            MC_HeroFx.Hair(c.data, c.bp, Color.white, secs, 0.6f, 0.3f);
            MC_FxPlus.Orbit(c.data.mainRig.transform, Color.white, secs, 10, 1.3f, 1.2f, false);
            MC_FormLook.Begin(c.data, null, MC_FormLook.Preset("Gear Fifth", MC_Luffy.Nika), secs);
            MC_LuffyRig.NikaBody(c.data, secs);
        }

        private void OnDestroy()
        {
            // Clears the stage only if it still holds his gear, so a value set since by something
            // else is left alone.
            if (ctx != null && ctx.host != null && ctx.host.stage == gear) ctx.host.stage = 0;
        }
    }
}
