/*
 * Runs five named combat abilities for a unit, and provides two health helpers. Run checks the
 * context, matches the action name and starts one coroutine on the shared kit runner. Each
 * coroutine reads count, amount, radius and duration from the context, plays a pose, waits,
 * rechecks that the caster lives, then draws effects and calls Hurt on foes found near chosen
 * points. The Crescents setting picks the look of every cut: red crescent waves, or thin white
 * seams that Open turns into red wounds after a short wait. It also sets how fast a flying cut
 * travels. Shrine ends by chaining into Fuga when a foe remains in range. MC_Survive caps a lethal
 * hit or raises health to a share of its maximum.
 */
using System.Collections;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Sukuna's toolkit, run from KITS lines by action name.
    /// 
    ///   Dismantle(count:12,radius:18)                 a fan of flying cuts
    ///   Cleave(amount:800,radius:30)                  fast strike, then 3 to 8 crossing cuts that open at once
    ///   Dismantle Storm(count:18,amount:120,radius:22)
    ///   Fuga(amount:900,radius:7,duration:6)          fire arrow at the target, or straight ahead without one
    ///   Malevolent Shrine(radius:12,duration:5,amount:45,color:0.9 0.05 0.05)
    /// </summary>
    public static class MC_Sukuna
    {
        /// <summary>
        /// Run compares these exactly against the action name, so case and spacing must match the
        /// KITS line; NFuga also labels the Fuga pose.
        /// </summary>
        const string NDismantle = "Dismantle";
        const string NCleave = "Cleave";
        const string NStorm = "Dismantle Storm";
        const string NFuga = "Fuga";
        const string NShrine = "Malevolent Shrine";

        /// <summary>
        /// Shared palette: Score is the ground scar colour at alpha 0.9, and Shimmer is the faint
        /// line a flying cut trails in seam mode.
        /// </summary>
        internal static readonly Color Red = new Color(0.92f, 0.05f, 0.1f);
        internal static readonly Color Blood = new Color(0.6f, 0f, 0.04f);
        internal static readonly Color Score = new Color(0.25f, 0.02f, 0.03f, 0.9f);
        internal static readonly Color Shimmer = new Color(1f, 0.92f, 0.92f, 0.22f);
        internal static readonly Color FireCol = new Color(1f, 0.45f, 0.08f);

        // crescents = visible red wave cuts; off = thin seams that open
        static BepInEx.Configuration.ConfigEntry<bool> crescents;
        /// <summary>
        /// Binds the config entry on first read and caches it, defaulting to off (seams). If
        /// binding throws, this returns false and the field stays null, so the next read tries
        /// again.
        /// </summary>
        public static bool Crescents
        {
            get
            {
                if (crescents == null)
                {
                    try
                    {
                        crescents = MC_Cfg.File.Bind("Effects", "SukunaCrescents", false,
                            "Sukuna's Dismantle, Cleave, Dismantle Storm and Malevolent Shrine: off = anime thin cuts (nearly invisible, then the cut opens), on = big visible red crescent waves.");
                    }
                    catch { return false; }
                }
                return crescents.Value;
            }
        }

        /// <summary>
        /// Every coroutine here runs on this runner, not on the caster, so loops that must stop
        /// when the caster dies check Ok(c) themselves.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Returns true only when the name is one of the five and its coroutine was started. A null
        /// action, context, data or main rig returns false, and so does an unknown name.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            switch (a.Name)
            {
                case NDismantle: R.StartCoroutine(Dismantle(c)); return true;
                case NCleave: R.StartCoroutine(Cleave(c)); return true;
                case NStorm: R.StartCoroutine(Storm(c)); return true;
                // A Fuga from a KITS line has no explicit point, and radius and burn are floored:
                // a radius of 0 becomes 1.5 and a duration of 0 becomes 0.5 seconds.
                case NFuga: R.StartCoroutine(Fuga(c, null, c.amount, Mathf.Max(1.5f, c.radius), Mathf.Max(0.5f, c.duration))); return true;
                case NShrine: R.StartCoroutine(Shrine(c)); return true;
            }
            return false;
        }

        /// <summary>
        /// Drops height and normalizes. A vertical or zero vector (squared length up to 0.001)
        /// falls back to world forward, so later Cross and AngleAxis calls still get a usable
        /// direction.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }
        static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.2f; }
        /// <summary>
        /// Without a right hand, it uses a point 0.5 ahead of the caster and 0.3 up.
        /// </summary>
        static Vector3 Hand(MC_AbilityCtx c) { return c.data.rightHand != null ? c.data.rightHand.position : c.Pos + c.Forward * 0.5f + Vector3.up * 0.3f; }
        static bool Ok(MC_AbilityCtx c) { return MC_PFx.Alive(c.data); }

        /// <summary>
        /// Returns the colour with its alpha replaced.
        /// </summary>
        static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        // one slash: a thin white line that opens into a red wound after a short wait
        internal static void Seam(Vector3 a, Vector3 b, float open = 0.06f, bool blood = true)
        {
            // The white line lives open + 0.05 seconds, so it still shows when Open draws the red
            // wound over it.
            MC_FxPlus.Beam(new Vector3[] { a, b }, Color.white, 0.018f, open + 0.05f);
            R.StartCoroutine(Open(a, b, open, blood));
        }

        static IEnumerator Open(Vector3 a, Vector3 b, float wait, bool blood)
        {
            yield return new WaitForSeconds(wait);
            // The offset runs across the cut and across up. For a vertical cut that cross product
            // is zero, so it falls back to world right.
            Vector3 mid = (a + b) * 0.5f, n = Vector3.Cross((b - a).normalized, Vector3.up);
            if (n.sqrMagnitude < 0.01f) n = Vector3.right;
            n = n.normalized * 0.02f;
            MC_FxPlus.Beam(new Vector3[] { a + n, b + n }, Red, 0.05f, 0.35f);
            MC_FxPlus.Beam(new Vector3[] { a - n, b - n }, Red, 0.05f, 0.35f);
            MC_FxPlus.Beam(new Vector3[] { a, b }, new Color(0.04f, 0f, 0.02f, 1f), 0.03f, 0.45f);
            if (blood) { MC_FxPlus.Streaks(mid, Blood, 8, 4f, 0.35f, 0.06f, 1.4f); MC_SeriesLook.Blood(mid, 0.6f); }
        }

        // a red crescent wave with a white core. Visual only
        internal static void Crescent(Vector3 at, Vector3 dir, float tilt, float size, float life)
        {
            // The crescent's long axis is the horizontal side of dir, turned by tilt around dir: a
            // tilt of 0 lies flat and a tilt of 90 stands upright.
            Vector3 axis = Quaternion.AngleAxis(tilt, dir) * Vector3.Cross(Vector3.up, dir).normalized;
            Vector3[] outer = new Vector3[9], inner = new Vector3[9];
            for (int i = 0; i < 9; i++)
            {
                // u runs from -1 to 1 in nine steps. The bulge (1 - u²) is 0 at both ends and
                // peaks at the middle: i = 4 gives u = 0, so that point sits 0.45·size ahead along
                // dir, bowing the arc forward.
                float u = i / 8f * 2f - 1f;
                Vector3 p = at + axis * u * size + dir * (1f - u * u) * size * 0.45f;
                outer[i] = p;
                // The white core is pushed 5% of size forward, onto the leading edge.
                inner[i] = p + dir * 0.05f * size;
            }
            MC_FxPlus.Beam(outer, Red, 0.22f * size, life);
            MC_FxPlus.Beam(inner, Color.white, 0.06f * size, life);
        }

        // one cut on a unit and the damage it deals
        static void CutUnit(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0.3f)
        {
            // Each cut lands at a random point within 0.25 of the chest, so repeated cuts do not
            // stack on one spot.
            Vector3 p = Chest(d) + Random.insideUnitSphere * 0.25f;
            if (Crescents) { Crescent(p - push.normalized * 0.4f, Flat(push), Random.Range(-60f, 60f), 0.9f, 0.18f); MC_FxPlus.Streaks(p, Blood, 8, 4f, 0.3f, 0.06f, 1.2f); }
            else { Vector3 o = Quaternion.AngleAxis(Random.Range(0f, 180f), Flat(push)) * Vector3.up * Random.Range(0.55f, 0.85f); Seam(p - o, p + o); }
            // The damage is dealt whichever look is chosen.
            MC_AnimeKit.Hurt(c, d, dmg, push, up);
        }

        // the slash left on the ground: a dark bar, plus a thin white line in seam mode
        static void Scar(Vector3 a, Vector3 b)
        {
            // Both ends are dropped to the ground and lifted 0.03, so the mark does not sink into
            // it.
            Vector3 ga = MC_PFx.Ground(a) + Vector3.up * 0.03f, gb = MC_PFx.Ground(b) + Vector3.up * 0.03f;
            // Crescent mode draws a wide bar (0.22). Seam mode draws a narrow bar (0.07) with a
            // white line on top.
            if (Crescents) MC_HeroFx.Cut(ga, gb, Score, 0.22f);
            else { MC_HeroFx.Cut(ga, gb, Score, 0.07f); MC_FxPlus.Beam(new Vector3[] { ga, gb }, A(Color.white, 0.7f), 0.015f, 0.12f); }
        }

        // Dismantle: a fan of up to 12 flying cuts, launched one after another
        static IEnumerator Dismantle(MC_AbilityCtx c)
        {
            // v may be null; it is used only to pick the aim direction.
            DataHandler v = MC_AnimeKit.Target(c, c.radius + 5f);
            Vector3 dir = Flat(MC_AnimeKit.AimDir(c, v)), rt = Vector3.Cross(Vector3.up, dir);
            // The fan widens 10° per extra cut, capped at 50°. For n = 4 the fan is 30°, giving
            // angles -15, -5, 5 and 15; for n = 12 it is 50°.
            int n = Mathf.Clamp(c.count, 1, 12);
            float reach = Mathf.Max(3f, c.radius), fan = Mathf.Min(50f, 10f * (n - 1));
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slash, 0.12f, 1f, 0.35f, "Sukuna Dismantle");
            // Waits out the pose windup before checking that the caster still lives.
            yield return new WaitForSeconds(0.12f);
            if (!Ok(c)) yield break;
            MC_FxPlus.Beam(new Vector3[] { Hand(c) - c.Forward * 0.2f + Vector3.up * 0.3f, Hand(c), Hand(c) + rt * 0.5f }, A(Color.white, 0.6f), 0.02f, 0.1f);
            for (int i = 0; i < n; i++)
            {
                if (!Ok(c)) yield break;
                // Each angle is spread evenly across the fan, plus up to 3° of jitter. With n = 1
                // the angle is 0, which avoids dividing by zero.
                Vector3 d = Quaternion.AngleAxis((n == 1 ? 0f : Mathf.Lerp(-fan * 0.5f, fan * 0.5f, i / (n - 1f))) + Random.Range(-3f, 3f), Vector3.up) * dir;
                // Each cut is its own coroutine, starting 0.25 above the caster's position at that
                // moment. Cuts already launched keep flying even if this loop stops.
                R.StartCoroutine(Fly(c, c.Pos + Vector3.up * 0.25f, d, reach, Random.Range(-35f, 35f), c.amount));
                // 0.03 seconds between launches, so 12 cuts take about 0.36 seconds.
                yield return new WaitForSeconds(0.03f);
            }
        }

        // one flying cut. Marks the ground it passes and cuts every body it reaches once
        static IEnumerator Fly(MC_AbilityCtx c, Vector3 from, Vector3 dir, float reach, float tilt, float dmg)
        {
            // The look is read once, so a cut never changes style mid-flight. Crescents fly at 40
            // units per second and seams at 75.
            bool cres = Crescents;
            float speed = cres ? 40f : 75f;
            // Each flight has its own set, so a body is cut once per flying cut, but it can be cut
            // once by each cut of the fan.
            var hit = new System.Collections.Generic.HashSet<DataHandler>();
            Vector3 side = Quaternion.AngleAxis(tilt, dir) * Vector3.Cross(Vector3.up, dir).normalized;
            // gone is the distance flown and scored is where the last scar ended. Starting scored
            // at 1 leaves the first unit in front of the start unmarked.
            float gone = 0f, scored = 1f;
            while (gone < reach)
            {
                // The distance is clamped to reach, so the last step lands exactly on reach and
                // the loop ends.
                gone = Mathf.Min(reach, gone + speed * Time.deltaTime);
                Vector3 at = from + dir * gone;
                if (cres) Crescent(at, dir, tilt, 0.9f, 0.05f);
                else MC_FxPlus.Beam(new Vector3[] { at - side * 0.8f, at + side * 0.8f }, Shimmer, 0.02f, 0.04f);
                // Scars are laid in pieces of at least 1.2, plus a last piece at the end. At 75
                // units per second and 60 frames per second a step is 1.25, so a scar is laid
                // every frame.
                if (gone - scored >= 1.2f || gone >= reach) { Scar(from + dir * scored, at); scored = gone; }
                // Cuts foes within 1.4 of the current point. Add returns false for a body already
                // in the set, so it is skipped.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 1.4f)) if (hit.Add(d)) CutUnit(c, d, dmg, dir * 2f);
                yield return null;
            }
        }

        // Cleave: a fast strike, then 3 to 8 crossing cuts that all open at once with blood.
        // The damage is amount plus amount per mille of the target's max health.
        static IEnumerator Cleave(MC_AbilityCtx c)
        {
            // With no target in radius, nothing happens: no pose and no effects.
            DataHandler v = MC_AnimeKit.Target(c, c.radius);
            if (v == null) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Sweep, 0.15f, 1f, 0.35f, "Sukuna Cleave");
            // The glow lasts 0.05 seconds longer than the charge wait, so it covers the whole
            // windup.
            float wait = MC_AnimeKit.Charge(c, 0.15f);
            MC_FxPlus.Glow(Hand(c), Red, 0.6f, wait + 0.05f);
            yield return new WaitForSeconds(wait);
            // Aborts if either the caster or the target has died during the windup.
            if (!Ok(c) || !MC_PFx.Alive(v)) yield break;
            // For example, amount 800 and max health 2000 gives 800 + 2000 × 800 / 1000 = 2400.
            float total = c.amount + v.maxHealth * c.amount / 1000f;
            Vector3 dir = Flat(v.mainRig.position - c.Pos), side = Vector3.Cross(Vector3.up, dir);
            // Crescent mode shows two crescents crossed at ±45° and lands one hit and one scar,
            // then ends without the seam sequence.
            if (Crescents)
            {
                Vector3 x = Chest(v) - dir * 0.3f;
                Crescent(x, dir, 45f, 1.6f, 0.3f);
                Crescent(x, dir, -45f, 1.6f, 0.3f);
                MC_FxPlus.Streaks(x, Blood, 16, 5f, 0.4f, 0.07f, 1.2f);
                MC_SeriesLook.Blood(x, 1.2f);
                MC_AnimeKit.Hurt(c, v, total, dir * 3f, 1f);
                MC_Vfx.HitStop(0.06f);
                Scar(v.mainRig.position - side * 1.6f, v.mainRig.position + side * 1.6f);
                yield break;
            }
            // For example, max health 1200 gives 3 + 2 = 5 cuts, and 3000 gives 8 after the clamp.
            int cuts = Mathf.Clamp(3 + Mathf.RoundToInt(v.maxHealth / 600f), 3, 8);
            // The first phase draws the thin lines one at a time, 0.03 seconds apart, and stops
            // early if the target dies. Each later line lives 0.02 seconds less.
            for (int i = 0; i < cuts && MC_PFx.Alive(v); i++)
            {
                Vector3 p = Chest(v) + Vector3.up * Random.Range(-0.3f, 0.4f);
                // The angle alternates +40 and -40 and adds 50 on every third line, plus up to 10°
                // of jitter: i = 0 gives 40, i = 1 gives -40, i = 2 gives 90, i = 3 gives -40.
                Vector3 o = Quaternion.AngleAxis((i % 2 == 0 ? 40f : -40f) + (i % 3 == 2 ? 50f : 0f) + Random.Range(-10f, 10f), dir) * side * 0.8f;
                MC_FxPlus.Beam(new Vector3[] { p - o, p + o }, Color.white, 0.018f, 0.3f - i * 0.02f);
                MC_FxPlus.Glow(p, Color.white, 0.25f, 0.04f);
                yield return new WaitForSeconds(0.03f);
            }
            yield return new WaitForSeconds(0.1f);
            if (!MC_PFx.Alive(v)) yield break;
            Vector3 m = Chest(v);
            // The second phase opens every wound in the same frame with no wait, using the same
            // angle pattern without jitter and at fresh heights. Only the first wound sprays
            // blood.
            for (int i = 0; i < cuts; i++)
            {
                Vector3 o = Quaternion.AngleAxis((i % 2 == 0 ? 40f : -40f) + (i % 3 == 2 ? 50f : 0f), dir) * side * 0.8f;
                Vector3 p = m + Vector3.up * Random.Range(-0.3f, 0.4f);
                R.StartCoroutine(Open(p - o, p + o, 0f, i == 0));
            }
            MC_FxPlus.Streaks(m, Blood, 20, 6f, 0.4f, 0.07f, 1.4f);
            MC_SeriesLook.Blood(m, 1.4f);
            Scar(v.mainRig.position - side * 1.8f - dir * 0.4f, v.mainRig.position + side * 1.8f + dir * 0.4f);
            // The full total is dealt as a single hit after the wounds open.
            MC_AnimeKit.Hurt(c, v, total, dir * 3f, 1f);
            MC_Vfx.HitStop(0.07f);
            MC_CamShake.Shake(0.12f, 0.15f);
            // The impact frame plays only when the hit is at least 150.
            if (total >= 150f) MC_HeroFx.ImpactFrame(m, Red, 0.9f);
        }

        // Storm: a run of cut clusters marching out along the aim, every other one leaving a ground scar,
        // then a final crossing pair of big slashes
        static IEnumerator Storm(MC_AbilityCtx c)
        {
            // The target search reaches at least 6 and 4 past radius.
            DataHandler v = MC_AnimeKit.Target(c, Mathf.Max(6f, c.radius + 4f));
            Vector3 dir = Flat(MC_AnimeKit.AimDir(c, v));
            float reach = Mathf.Max(4f, c.radius);
            // The pose length and root time grow by 0.04 per cluster, the same as the wait between
            // clusters.
            int n = Mathf.Clamp(c.count, 3, 30);
            // The origin is fixed at cast time, so clusters march out from where the cast began.
            Vector3 origin = c.Pos;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spin, 0.15f, 1f, 0.04f * n + 0.3f, "Dismantle Storm");
            MC_HeroFx.Say(c.data, "Dismantle.", Red, 0.8f, 1f);
            MC_AnimeKit.Root(c, 0.2f + 0.04f * n);
            yield return new WaitForSeconds(0.15f);
            bool cres = Crescents;
            for (int i = 0; i < n; i++)
            {
                if (!Ok(c)) yield break;
                // k centres each cluster in its slice of the run. With n = 4, k is 0.125, 0.375,
                // 0.625 and 0.875, and the distance lerps from 2 to reach.
                float k = (i + 0.5f) / n;
                Vector3 d = Quaternion.AngleAxis(Random.Range(-35f, 35f), Vector3.up) * dir;
                Vector3 at = origin + d * Mathf.Lerp(2f, reach, k) + Vector3.up * Random.Range(0.1f, 1.6f);
                // Clusters 0, 3, 6 and so on get three lines; the others get two.
                int lines = i % 3 == 0 ? 3 : 2;
                for (int l = 0; l < lines; l++)
                {
                    Vector3 p = at + Random.insideUnitSphere * 0.8f;
                    Vector3 o = Quaternion.AngleAxis(Random.Range(0f, 180f), d) * Vector3.up * Random.Range(1f, 2.2f);
                    // The seam wait grows 0.02 per line, so a cluster opens in a ripple, without
                    // blood.
                    if (cres) Crescent(p, d, Random.Range(-80f, 80f), 1.3f, 0.25f); else Seam(p - o, p + o, 0.05f + l * 0.02f, false);
                }
                // There is no hit set here, so a foe within 2 of several clusters is cut by each
                // of them.
                foreach (DataHandler t in MC_AnimeKit.Foes(c, at, 2f)) CutUnit(c, t, c.amount, d * 3f, 0.5f);
                if (i % 2 == 0)
                {
                    Vector3 p = at;
                    Vector3 o = Quaternion.AngleAxis(Random.Range(-60f, 60f), Vector3.up) * Vector3.Cross(d, Vector3.up) * Random.Range(1f, 2.2f);
                    Scar(p - o, p + o);
                }
                yield return new WaitForSeconds(0.04f);
            }
            if (!Ok(c)) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slash, 0.02f, 1f, 0.3f);
            // The finisher is centred 60% of reach along the aim, one unit up.
            Vector3 mid = origin + dir * reach * 0.6f + Vector3.up;
            // to and td are 4-long diagonals, one rising and one falling across the aim, which
            // form an X.
            Vector3 sd = Vector3.Cross(Vector3.up, dir), to = (sd + Vector3.up * 0.7f).normalized * 4f, td = (sd - Vector3.up * 0.7f).normalized * 4f;
            if (cres) { Crescent(mid, dir, 40f, 3.5f, 0.5f); Crescent(mid, dir, -40f, 3.5f, 0.5f); }
            else { Seam(mid - to, mid + to, 0.12f); Seam(mid - td, mid + td, 0.12f); }
            // In seam mode, waits for the two seams to open before the impact.
            yield return new WaitForSeconds(cres ? 0f : 0.12f);
            // The two scars cross in an X, each 8 wide and slanted 1.5 along the aim in opposite
            // ways.
            Scar(mid - sd * 4f - dir * 1.5f, mid + sd * 4f + dir * 1.5f);
            Scar(mid - sd * 4f + dir * 1.5f, mid + sd * 4f - dir * 1.5f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(mid), 0.4f, 4f, Red, 0.45f);
            MC_CamShake.ShakeDir(dir, 0.3f, 0.3f);
            MC_Vfx.HitStop(0.06f);
            // Foes within 3.2 of the centre take 1.5 times amount, pushed 8 along the aim and 2
            // up.
            foreach (DataHandler t in MC_AnimeKit.Foes(c, mid, 3.2f)) { MC_AnimeKit.Hurt(c, t, c.amount * 1.5f, dir * 8f, 2f); MC_SeriesLook.Blood(t.mainRig.position, 0.8f); }
        }

        // Fuga: a flame arrow drawn at the caster and flown into the target, exploding where it lands and
        // leaving fires behind. With no target it flies to an explicit point or straight ahead.
        internal static IEnumerator Fuga(MC_AbilityCtx c, Vector3? at, float dmg, float rad, float burn)
        {
            // Damage, radius and burn come from the arguments, not the context, so Shrine can call
            // this with its own values.
            DataHandler v = MC_AnimeKit.Target(c, 50f);
            Color fire = MC_AnimeKit.Col(c, FireCol);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Drop, 0.5f, 1f, 0.4f, NFuga);
            MC_AnimeKit.Root(c, 0.9f);
            MC_HeroFx.Say(c.data, "Open.", fire, 1f, 1.2f);
            float t0 = Time.time;
            // A 0.55-second draw, redrawn every frame with short-lived beams, that stops early if
            // the caster dies.
            while (Time.time < t0 + 0.55f && Ok(c))
            {
                // ease in on the arrow, then pin it forward for the release
                float k = (Time.time - t0) / 0.55f;
                // The aim follows a living target each frame; otherwise it uses the caster's
                // forward.
                Vector3 e = v != null && MC_PFx.Alive(v) ? (Chest(v) - c.Pos).normalized : c.Forward;
                Vector3 rt = Vector3.Cross(Vector3.up, Flat(e));
                Vector3 back = c.Pos + Vector3.up * 0.45f + Flat(e) * 0.7f;
                // a bow of flame with a drawn string and the arrow nocked on it
                Vector3 tipA = back + Vector3.up * 0.9f - Flat(e) * 0.25f, tipB = back - Vector3.up * 0.9f - Flat(e) * 0.25f;
                // As k goes from 0 to 1, the nock pulls back from 0.25 to 0.85 behind the bow
                // centre.
                Vector3 tip = back - Flat(e) * (0.25f + 0.6f * k);
                Vector3[] coil = new Vector3[7];
                for (int i = 0; i < 7; i++)
                {
                    float j = i / 6f;
                    // A sine bends the bow so its middle bulges 0.35 forward while its tips stay
                    // in place.
                    coil[i] = Vector3.Lerp(tipA, tipB, j) + Flat(e) * Mathf.Sin(j * Mathf.PI) * 0.35f + rt * 0.05f;
                }
                MC_FxPlus.Beam(coil, fire, 0.08f, 0.05f);
                MC_FxPlus.Beam(new Vector3[] { tipA, tip, tipB }, A(Color.white, 0.8f), 0.02f, 0.05f);
                MC_FxPlus.Beam(new Vector3[] { tip, back + Flat(e) * 0.6f }, Color.Lerp(fire, Color.white, k), 0.06f + 0.05f * k, 0.05f);
                MC_FxPlus.Glow(back, fire, 0.8f + k, 0.06f, false);
                if (Random.value < 0.4f) MC_FxPlus.Streaks(back + Random.onUnitSphere, fire, 1, -4f, 0.15f, 0.04f, 0f);
                yield return null;
            }
            if (!Ok(c)) yield break;
            // the arrow: a stretched orb with flames and a glow that follow it
            GameObject arrow = MC_Vfx.Orb(fire, 0.45f, true);
            // Stretched along local z, so LookRotation below points its long side along the
            // flight.
            arrow.transform.localScale = new Vector3(0.3f, 0.3f, 2.2f);
            MC_FxPlus.Flames(arrow.transform, fire, 3f, 90f, 0.6f, 0.25f, 0.35f);
            MC_FxAnim halo = MC_FxPlus.GlowPiece(arrow.transform.position, new Color(1f, 0.85f, 0.5f), 1.6f, 3f, false);
            halo.follow = arrow.transform;
            Vector3 start = c.Pos + Vector3.up * 0.45f + c.Forward * 0.9f;
            // The fallback is the explicit point, or else a point 25 ahead of the caster at
            // release.
            Vector3 fallback = at ?? c.Pos + c.Forward * 25f;
            bool landed = false; Vector3 where = fallback;
            MC_FxPlus.Glow(start, Color.white, 2.2f, 0.15f);
            MC_CamShake.ShakeDir(c.Forward, 0.15f, 0.15f);
            // Clearing v makes both Fly and the turning loop aim at the fallback.
            if (at != null) v = null;    // an explicit point wins over the target
            // The callback sets landed and where, which the loop below reads through the closure.
            R.StartCoroutine(MC_AnimeKit.Fly(c, arrow, start, v, fallback, 48f, delegate (Vector3 p) { landed = true; where = p; }));
            // Waits up to 2 seconds for a landing. If there is none, the arrow is destroyed and
            // there is no blast and no damage.
            float give = Time.time + 2f;
            while (!landed && Time.time < give)
            {
                if (arrow != null)
                {
                    // This only turns the arrow to face its goal; Fly does the moving.
                    Vector3 to = (v != null && MC_PFx.Alive(v) ? v.mainRig.position : fallback) - arrow.transform.position;
                    if (to.sqrMagnitude > 0.01f) arrow.transform.rotation = Quaternion.LookRotation(to);
                }
                yield return null;
            }
            if (halo != null) Object.Destroy(halo.gameObject);
            if (!landed) { if (arrow != null) Object.Destroy(arrow); yield break; }
            // the blast
            Vector3 g = MC_PFx.Ground(where);
            MC_FxPlus.Glow(where, Color.white, rad * 1.6f, 0.2f);
            MC_Vfx.HitStop(0.1f);
            MC_Fx3.Fireball(where, rad, fire);
            MC_FxPlus.Pillar(g, fire, rad * 0.55f, rad * 4f, 1.3f);
            MC_FxPlus.Eruption(g, fire, Mathf.Clamp(rad / 3f, 0.6f, 3f));
            // Eight jets are placed every 45° at half the radius and tilted up: 1.5 up for each 1
            // out.
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                Vector3 vel = d + Vector3.up * 1.5f;
                MC_Fx3.FlameJet(g + d * rad * 0.5f, vel.normalized, rad * 0.9f, 25f, fire, 0.6f, 1f);
            }
            MC_FxPlus.Shockwave(g, 0.5f, rad * 1.6f, fire, 0.6f);
            MC_Waves.Ring(where, rad * 1.4f, 0.5f, 0.12f);
            MC_HeroFx.ImpactFrame(where, fire, 1.1f);
            MC_CamShake.Shake(0.45f, 0.5f);
            MC_Feel.Scar(g, rad, MC_Element.Fire);
            // Six fires are placed near every 60°, with up to 20° of jitter, at 0.3 to 0.8 of the
            // radius and set on the ground. Each fire object is destroyed 1.5 seconds after its
            // flames end.
            for (int i = 0; i < 6; i++)
            {
                Vector3 fp = MC_PFx.Ground(g + Quaternion.AngleAxis(i * 60f + Random.Range(-20f, 20f), Vector3.up) * Vector3.forward * rad * Random.Range(0.3f, 0.8f));
                GameObject f = new GameObject("MC_FugaBurn");
                f.transform.position = fp;
                MC_UnitOps.world.Add(f);
                MC_FxPlus.Flames(f.transform, fire, burn, 40f, Random.Range(1.5f, 2.5f), 0.5f, 0.5f);
                Object.Destroy(f, burn + 1.5f);
            }
            // Every foe within rad takes dmg, pushed flat away from the blast at 14 and 7 up, and
            // gets Burn with 20 for burn seconds.
            foreach (DataHandler t in MC_AnimeKit.Foes(c, where, rad))
            {
                MC_AnimeKit.Hurt(c, t, dmg, Flat(t.mainRig.position - where) * 14f, 7f);
                MC_AnimeKit.Burn(c, t, 20f, burn);
            }
        }

        // Malevolent Shrine: the domain closes, the screen darkens and cuts fill the area on every tick.
        // At the end, if a foe is still in range, a Fuga follows.
        static IEnumerator Shrine(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.8f, 0.05f, 0.05f));
            // The radius is at least 3 and the duration at least 0.5 seconds.
            float radius = Mathf.Max(3f, c.radius), secs = Mathf.Max(0.5f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.6f, 1f, 0.8f, "Sukuna Shrine");
            MC_AnimeKit.Root(c, 0.9f);
            MC_HeroFx.Say(c.data, "Domain Expansion...", col, 1f, 1.4f);
            MC_Feel.PlayBass(c.Pos);
            MC_CombatHud.Tint(new Color(0.3f, 0.02f, 0.03f), 0.8f);
            yield return new WaitForSeconds(0.6f);
            if (!Ok(c)) yield break;
            MC_Banner.Show("MALEVOLENT SHRINE", Red);
            // The centre, damage and look are fixed when the domain opens, even if the caster
            // moves later.
            Vector3 centre = c.Pos;
            float dmg = c.amount;
            bool cres = Crescents;
            int ticks = 0;
            // yield return waits for the whole domain, so the code below runs only after it ends.
            // The callback counts its calls in ticks.
            yield return MC_AnimeKit.Domain(c, centre, radius, secs, col, 0.12f, delegate (System.Collections.Generic.List<DataHandler> list)
            {
                ticks++;
                foreach (DataHandler d in list)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    // Every living unit in the list is cut on every tick for the full dmg, with a
                    // small random push.
                    CutUnit(c, d, dmg, Random.onUnitSphere * 0.5f, 0.1f);
                    // Every third tick adds an extra cut on each unit.
                    if (ticks % 3 == 0)
                    {
                        Vector3 p = Chest(d), o = Random.onUnitSphere * 0.9f;
                        if (cres) Crescent(p, Random.onUnitSphere, Random.Range(0f, 180f), 1f, 0.15f);
                        else Seam(p - o, p + o, 0.04f, false);
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    // The square root of a random value spreads points evenly over the disc's area
                    // instead of bunching them at the centre. Heights range from 0.3 to 3.
                    Vector3 at = centre + Quaternion.AngleAxis(Random.value * 360f, Vector3.up) * Vector3.forward * radius * Mathf.Sqrt(Random.value) + Vector3.up * Random.Range(0.3f, 3f);
                    Vector3 o = Random.onUnitSphere * Random.Range(.8f, 2f);
                    if (cres) Crescent(at, Random.onUnitSphere, Random.Range(0f, 180f), 1.2f, 0.15f); else Seam(at - o, at + o, 0.05f, false);
                }
                if (ticks % 2 == 0)
                {
                    Vector3 at = centre + Quaternion.AngleAxis(Random.value * 360f, Vector3.up) * Vector3.forward * radius * Mathf.Sqrt(Random.value);
                    Vector3 o = Quaternion.AngleAxis(Random.value * 360f, Vector3.up) * Vector3.forward * Random.Range(1f, 2.5f);
                    Scar(at - o, at + o);
                }
                // A light camera shake every eighth tick.
                if (ticks % 8 == 0) MC_CamShake.Shake(0.05f, 0.08f);
            });
            if (!Ok(c)) yield break;
            DataHandler boss = null;
            // The first foe within radius + 2 only tests that someone remains; Fuga makes its own
            // target search.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, centre, radius + 2f)) { boss = d; break; }
            // The follow-up Fuga deals 10 times dmg, with its radius at 0.4 of the domain clamped
            // to 3–7 (radius 12 gives 4.8), and burns for 3 seconds.
            if (boss != null) yield return Fuga(c, null, dmg * 10f, Mathf.Clamp(radius * 0.4f, 3f, 7f), 3f);
        }
    }

    /// <summary>
    /// Health helpers: capping a hit so it cannot kill, and raising health to a share of its maximum.
    /// </summary>
    public static class MC_Survive
    {
        /// <summary>Caps a lethal hit so it leaves the victim at its last point; returns whether the damage was capped.</summary>
        public static bool Cheat(DataHandler victim, ref float damage)
        {
            // Returns false for a null or dead victim, for zero or negative damage, and for any
            // hit below current health.
            if (victim == null || victim.Dead || damage <= 0f) return false;
            // A hit exactly equal to current health counts as lethal and is capped.
            if (damage < victim.health) return false;
            // Leaves the victim at 1 health: health 40 and damage 100 become 39 damage. If health
            // is already at 1 or below, the damage becomes 0.
            damage = Mathf.Max(0f, victim.health - 1f);
            return true;
        }

        /// <summary>Raises a living unit's health to at least the given share of its max health.</summary>
        public static void Mend(DataHandler d, float share)
        {
            if (d == null || d.Dead) return;
            // Never lowers health. A share of 0.5 on max health 1000 raises 300 to 500 and leaves
            // 700 as it is.
            d.health = Mathf.Max(d.health, d.maxHealth * share);
        }
    }
}
