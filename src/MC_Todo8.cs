/*
 * Runs nine named abilities for one unit: Run picks one by name, shifts the unit's half-and-half
 * balance through Tip, and starts a coroutine on the shared kit runner. The coroutines raise ice
 * shards, freeze foes with a timed "mc_stun" buff, and deal damage and burns through the kit
 * helpers. Shards are cubes with no collider and one lazily built shared material; they grow over
 * 0.12 s and are removed by Shatter. Two per-unit end-time dictionaries link the parts: phosphor
 * blocks ice tips inside Tip, and armored is read by a defence hook that Frost Armor installs the
 * first time it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    /// <summary>Todoroki from My Hero Academia. Ice moves tip his
    /// half-and-half balance one way, fire moves the other. Phosphor keeps
    /// his ice moves from tipping him while it lasts and recentres the
    /// balance; Thermal Shock freezes the target, then blasts it with fire.</summary>
    public static class MC_Todo8
    {
        /// <summary>
        /// Run switches on these constants, and each Entries item is built from the same constant,
        /// so an ability's name and its case always match.
        /// </summary>
        public const string NSpikes = "Ice Spike Line", NPrison = "Ice Prison", NRamp = "Ice Ramp",
            NArmor = "Frost Armor", NFlameDash = "Flame Jet Dash", NPincer = "Fire and Ice Pincer",
            NShock = "Thermal Shock", NPhosphor = "Phosphor", NFlashfire = "Flashfire Fist";
        const string HA = "My Hero Academia";
        /// <summary>
        /// Ice is shared with other classes for lightning, text and tints; IceSolid, with alpha
        /// 0.85, is used only for the shard material.
        /// </summary>
        internal static readonly Color Ice = new Color(0.65f, 0.88f, 1f);
        static readonly Color IceSolid = new Color(0.72f, 0.9f, 1f, 0.85f);
        internal static readonly Color Fire = new Color(1f, 0.42f, 0.08f);
        /// <summary>
        /// Only Frost Armor and Phosphor use AbAim.SelfOK; all the others use AbAim.None.
        /// </summary>
        public static readonly AbAction[] Entries = {
            MC_AnimeKit.A(NSpikes, HA, AbAim.None,
                "Todoroki: stamps his right foot and a line of ice spikes races along the ground, freezing whoever it reaches in place.", "Damage", 70, "Length (m)", 14, "Frozen for (s)", 1.5f),
            MC_AnimeKit.A(NPrison, HA, AbAim.None,
                "Seals the target in a block of ice: it can't move or attack until the ice breaks.", "Damage when it shatters", 60, "Reach (m)", 10, "Frozen for (s)", 2f),
            MC_AnimeKit.A(NRamp, HA, AbAim.None,
                "Builds a ramp of ice under himself and slides up and over to the target.", "Landing damage", 50, "Distance (m)", 12),
            MC_AnimeKit.A(NArmor, HA, AbAim.SelfOK,
                "Coats himself in a shell of frost: takes much less damage until it cracks away.", null, 0, null, 0, "Lasts (s)", 5),
            MC_AnimeKit.A(NFlameDash, HA, AbAim.None,
                "Fire from his left side throws him forward, scorching a line behind him.", "Damage", 60, "Dash (m)", 9, "Burn time (s)", 2),
            MC_AnimeKit.A(NPincer, HA, AbAim.None,
                "Ice closes in from one side and fire from the other, crushing the enemies between them.", "Damage", 130, "Width (m)", 6),
            MC_AnimeKit.A(NShock, HA, AbAim.None,
                "Freezes the target, then blasts it with fire: the sudden heat cracks it for big damage.", "Damage", 150, "Reach (m)", 10),
            MC_AnimeKit.A(NPhosphor, HA, AbAim.SelfOK,
                "Heats his body from the inside while using ice: for a while his ice moves don't push him toward freezing, he moves faster and his left side glows red-hot.", null, 0, null, 0, "Lasts (s)", 10),
            MC_AnimeKit.A(NFlashfire, HA, AbAim.None,
                "His father's technique: a single blazing fist of compressed fire launched like a missile.", "Damage", 180, "Range (m)", 16, "Burn time (s)", 3),
        };
        /// <summary>
        /// Every coroutine here runs on this one runner rather than on the unit's own components.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>While Phosphor runs his ice moves don't tip him.
        /// data -> the phosphor end time.</summary>
        static readonly Dictionary<DataHandler, float> phosphor =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>Frost Armor: victim -> the end time which the
        /// mitigation hook reads.</summary>
        static readonly Dictionary<DataHandler, float> armored =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Static and never set back to false, so ArmorBlock is added to MC_Hooks.Defences at most
        /// once.
        /// </summary>
        static bool armorInstalled;

        /// <summary>
        /// Returns false for null input or an unknown name, and true otherwise, even when the
        /// target is dead and no coroutine starts. The balance tip happens before the foe check, so
        /// a cast at a dead target still shifts the balance.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            DataHandler t = c.data.targetData;
            // Liveness is checked once here; each coroutine checks it again after its own waits.
            bool foe = MC_PFx.Alive(t);
            switch (a.Name)
            {
                case NSpikes: Tip(c, -1); R.StartCoroutine(Spikes(c, t)); return true;
                case NPrison: Tip(c, -1); if (foe) R.StartCoroutine(Prison(c, t)); return true;
                case NRamp: Tip(c, -1); if (foe) R.StartCoroutine(Ramp(c, t)); return true;
                case NArmor: Tip(c, -1); R.StartCoroutine(Armor(c)); return true;
                case NFlameDash: Tip(c, +1); R.StartCoroutine(FlameDash(c, t)); return true;
                // Ice then fire; while Phosphor is active the -1 call is dropped, so only the +1
                // reaches h.Tip.
                case NPincer: Tip(c, -1); Tip(c, +1); if (foe) R.StartCoroutine(Pincer(c, t)); return true;
                case NShock: Tip(c, -1); Tip(c, +1); if (foe) R.StartCoroutine(Shock(c, t)); return true;
                // Phosphor is the only ability that does not tip the balance.
                case NPhosphor: R.StartCoroutine(Phosphor(c)); return true;
                case NFlashfire: Tip(c, +1); R.StartCoroutine(Flashfire(c, t)); return true;
            }
            return false;
        }

        // ---------- vocabulary ----------------------------------------

        static void Tip(MC_AbilityCtx c, int sign)
        {
            // Units without an MC_HalfHalf component are skipped entirely.
            MC_HalfHalf h = MC_HalfHalf.Of(c.data);
            if (h == null) return;
            // Only negative (ice) tips are blocked, and only before the stored end time; the entry
            // stays in the dictionary after it expires and is simply ignored.
            if (sign < 0 && phosphor.TryGetValue(c.data, out float until)
                && UnityEngine.Time.time < until) return; // phosphor keeps him warm
            h.Tip(sign);
        }

        /// <summary>
        /// Drops the vertical part and normalizes. A near-zero result (sqrMagnitude 0.001 or less,
        /// e.g. a target straight overhead) falls back to world forward, so callers never get a
        /// zero or NaN direction.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }

        static Vector3 Chest(DataHandler d)
        { return d.mainRig.position + Vector3.up * 0.25f; }

        /// <summary>
        /// When the hand bone is missing, falls back to 0.4 m along the rig's right axis from the
        /// chest point; LeftHand mirrors this.
        /// </summary>
        static Vector3 RightHand(DataHandler d)
        { return d.rightHand != null ? d.rightHand.position
            : Chest(d) + d.mainRig.transform.right * 0.4f; }

        static Vector3 LeftHand(DataHandler d)
        { return d.leftHand != null ? d.leftHand.position
            : Chest(d) - d.mainRig.transform.right * 0.4f; }

        /// <summary>
        /// Built once and assigned as sharedMaterial, so every shard shares one material instead of
        /// getting a copy.
        /// </summary>
        static Material iceMat;
        static Material IceMat()
        {
            if (iceMat == null)
            {
                // For the Standard shader, setting _Mode alone does not change blending at
                // runtime. The blend factors, disabled depth write, premultiply keyword and queue
                // 3000 together make the material render as transparent.
                iceMat = new Material(Shader.Find("Standard"));
                iceMat.color = IceSolid;
                iceMat.SetFloat("_Glossiness", 0.95f);
                iceMat.SetFloat("_Mode", 3);
                iceMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                iceMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                iceMat.SetInt("_ZWrite", 0);
                iceMat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                iceMat.renderQueue = 3000;
            }
            return iceMat;
        }

        /// <summary>
        /// The cube starts 0.01 tall and Grow raises it. It is added to MC_UnitOps.world, and the
        /// caller keeps the returned object so it can pass it to Shatter later.
        /// </summary>
        internal static GameObject Shard(Vector3 ground, float height, float width, Vector3 lean)
        {
            GameObject s = GameObject.CreatePrimitive(PrimitiveType.Cube); // ice blade
            // Without this the ice would be solid and push units around; the shards are visual
            // only.
            UnityEngine.Object.Destroy(s.GetComponent<Collider>());
            s.GetComponent<Renderer>().sharedMaterial = IceMat();
            s.transform.position = ground;
            // Tilts the up axis toward up + lean, then spins it randomly about its own axis. For
            // example, a lean of dir*0.5 tilts the shard about 26.6 degrees toward dir.
            s.transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3.up + lean).normalized)
                * Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            s.transform.localScale = new Vector3(width, 0.01f, width);
            MC_UnitOps.world.Add(s);
            R.StartCoroutine(Grow(s, height, width));
            return s;
        }

        /// <summary>
        /// Height grows linearly over 0.12 s, and the centre moves along the shard's own up axis by
        /// half the height, so the base stays on the ground point. At 0.06 s, h is height/2.
        /// </summary>
        static IEnumerator Grow(GameObject g, float height, float width)
        {
            Vector3 bottom = g.transform.position;
            float t0 = UnityEngine.Time.time;
            while (UnityEngine.Time.time < t0 + 0.12f && g != null)
            {
                float h = height * (UnityEngine.Time.time - t0) / 0.12f;
                g.transform.localScale = new Vector3(width, h, width);
                g.transform.position = bottom + g.transform.up * h * 0.5f;
                yield return null;
            }
            // Snaps to full size, since the last frame of the loop usually stops short of 0.12 s.
            if (g != null)
            {
                g.transform.localScale = new Vector3(width, height, width);
                g.transform.position = bottom + g.transform.up * height * 0.5f;
            }
        }

        /// <summary>
        /// Shards already destroyed are skipped; each burst scales with the shard's height (0.3 of
        /// it).
        /// </summary>
        internal static void Shatter(IEnumerable<GameObject> shards)
        {
            foreach (GameObject s in shards)
                if (s != null)
                {
                    MC_Vfx.Burst(s.transform.position, new Color(0.85f, 0.95f, 1f, 0.9f),
                        8, 4f, 0.15f, 0.6f, 1f, s.transform.localScale.y * 0.3f);
                    UnityEngine.Object.Destroy(s);
                }
        }

        static IEnumerator ShatterLater(List<GameObject> shards, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Shatter(shards);
        }

        /// <summary>
        /// The visual burst plays even when the unit has no MC_TimedBuff and so gets no stun.
        /// </summary>
        static void Freeze(MC_AbilityCtx c, DataHandler d, float seconds)
        {
            MC_TimedBuff tb = MC_TimedBuff.For(d);
            if (tb != null) tb.Set("mc_stun", 0f, 0f, 0f, seconds);
            MC_Vfx.Burst(Chest(d), new Color(0.85f, 0.95f, 1f, 0.8f), 10, 2f, 0.2f, 0.6f, 0.3f, 0.4f);
        }

        // ---------- ice techniques ------------------------------------

        static IEnumerator Spikes(MC_AbilityCtx c, DataHandler t)
        {
            // Aims at a live target; otherwise the line runs the way the caster faces.
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
            float len = Mathf.Max(3f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.StanceWide, 0.15f, 1f, 0.5f, NSpikes);
            MC_AnimeKit.Root(c, 0.6f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            if (!MC_PFx.Alive(c.data)) yield break;
            List<GameObject> shards = new List<GameObject>();
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            Vector3 start = c.Feet;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // One point every 0.8 m, clamped to 3–40. With a length of 14: 17.5 rounds to 18
            // points, 36 shards, placed 0.025 s apart, so the line takes about 0.45 s to run.
            int steps = Mathf.Clamp(Mathf.RoundToInt(len / 0.8f), 3, 40);
            for (int i = 1; i <= steps; i++)
            {
                float f = (float)i / steps;
                Vector3 at = MC_PFx.Ground(start + dir * (len * f));
                // two alternating rows, rising spikes
                float h = Mathf.Lerp(0.6f, 2f, f);
                // A tall blade leaning forward, with a shorter, thinner one beside it scattered
                // sideways.
                shards.Add(Shard(at, h, 0.35f, dir * 0.5f + side * UnityEngine.Random.Range(-0.4f, 0.4f)));
                shards.Add(Shard(at + side * UnityEngine.Random.Range(-0.5f, 0.5f), h * 0.6f, 0.25f,
                    dir * 0.3f + side * UnityEngine.Random.Range(-0.8f, 0.8f)));
                MC_Vfx.Burst(at, new Color(0.85f, 0.95f, 1f, 0.7f), 4, 2f, 0.3f, 0.6f, 0.2f, 0.3f);
                foreach (DataHandler v in MC_AnimeKit.Foes(c, at, 1.3f))
                {
                    // A foe within 1.3 m of several points is hurt and frozen only the first time.
                    if (!hit.Add(v)) continue;
                    MC_AnimeKit.Hurt(c, v, c.amount, Vector3.up * 2f);
                    Freeze(c, v, Mathf.Max(0.3f, c.duration));
                }
                yield return new WaitForSeconds(0.025f);
            }
            MC_CamShake.Shake(0.2f, 0.25f);
            // The shards outlast the freeze (at least 1 s) by 0.5 s. Yielding the nested coroutine
            // means Spikes ends only after they shatter.
            yield return ShatterLater(shards, Mathf.Max(1f, c.duration) + 0.5f);
        }

        static IEnumerator Prison(MC_AbilityCtx c, DataHandler t)
        {
            // The range is max(3, radius) plus 2 m of slack. Beyond it nothing happens, though Run
            // has already tipped the balance.
            if ((t.mainRig.position - c.Pos).magnitude > Mathf.Max(3f, c.radius) + 2f) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.StretchedArmUp, 0.15f, 1f, 0.4f, NPrison);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            // The target may die during the charge wait.
            if (!MC_PFx.Alive(t)) yield break;
            MC_Vfx.Lightning(RightHand(c.data), Chest(t), Ice, 0.06f, 0.2f, 6, 0.2f);
            float seconds = Mathf.Max(0.5f, c.duration);
            Freeze(c, t, seconds);
            List<GameObject> shards = new List<GameObject>();
            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            // Eight shards at 45 degree steps on a 0.55 m circle, each leaning inward toward the
            // target.
            for (int i = 0; i < 8; i++)
            {
                Vector3 off = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 0.55f;
                shards.Add(Shard(g + off, 2.2f, 0.4f, -off * 0.5f));
            }
            MC_Waves.Ring(g, 1.5f, 0.2f, 0.4f);
            float until = UnityEngine.Time.time + seconds;
            // The rig's velocity is zeroed every frame to hold the unit. The loop ends early if
            // the target dies.
            while (UnityEngine.Time.time < until && MC_PFx.Alive(t))
            {
                t.mainRig.velocity = Vector3.zero; // locked in place
                yield return null;
            }
            Shatter(shards);
            // Shatter damage lands only if the target is still alive when the ice breaks.
            if (MC_PFx.Alive(t)) MC_AnimeKit.Hurt(c, t, c.amount, Vector3.up * 3f);
        }

        static IEnumerator Ramp(MC_AbilityCtx c, DataHandler t)
        {
            // The slide never overshoots the target: with radius 12 and a target 5 m away, dist is
            // 5.
            float dist = Mathf.Min(Mathf.Max(3f, c.radius), (t.mainRig.position - c.Pos).magnitude);
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            Vector3 from = c.Pos;
            Vector3 to = MC_PFx.Ground(from + dir * dist) + Vector3.up; // onto the target
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.SlowLiftingTruck, 0.05f, 1f, 0.6f, NRamp);
            List<GameObject> shards = new List<GameObject>();
            float secs = 0.5f, t0 = UnityEngine.Time.time, nextShard = 0f;
            while (UnityEngine.Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                float f = (UnityEngine.Time.time - t0) / secs;
                // A straight line plus a sine hump that peaks 3 m up at the halfway point (f =
                // 0.5).
                Vector3 to2 = Vector3.Lerp(from, to, f) + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 3f);
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, to2 - c.Pos));
                // Shards are added only in the first 60% of the slide, one every 0.04 s (about 8
                // in 0.3 s). Each reaches from the ground to 0.4 m below the unit, with a minimum
                // of 0.3 m, so they form the ramp under him.
                if (UnityEngine.Time.time > nextShard && f < 0.6f)
                {
                    nextShard = UnityEngine.Time.time + 0.04f;
                    Vector3 g = MC_PFx.Ground(c.Pos);
                    shards.Add(Shard(g, Mathf.Max(0.3f, c.Pos.y - g.y - 0.4f), 0.6f, -dir * 0.3f));
                }
                yield return null;
            }
            if (MC_PFx.Alive(c.data))
            {
                Vector3 g = c.Feet;
                MC_Vfx.Burst(g, new Color(0.85f, 0.95f, 1f, 0.8f), 14, 4f, 0.2f, 0.6f, 0.5f, 0.6f);
                // Landing hits foes within 2 m of his feet and knocks them outward at 8.
                foreach (DataHandler v in MC_AnimeKit.Foes(c, g, 2f))
                    MC_AnimeKit.Hurt(c, v, c.amount, Flat(v.mainRig.position - g) * 8f, 3f);
            }
            // Also runs when he died mid-slide, so the shards are cleaned up either way.
            yield return ShatterLater(shards, 2f); // the ramp melts away
        }

        /// <summary>
        /// Cuts incoming damage to 40% while the victim's end time is in the future; for example,
        /// 100 becomes 40.
        /// </summary>
        static bool ArmorBlock(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            if (victim != null && armored.TryGetValue(victim, out float until)
                && UnityEngine.Time.time < until) damage *= 0.4f;
            return false; // mitigation only
        }

        static IEnumerator Armor(MC_AbilityCtx c)
        {
            // The hook is installed lazily on the first cast, not at startup.
            if (!armorInstalled) { armorInstalled = true; MC_Hooks.Defences.Add(ArmorBlock); }
            float seconds = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.OStance, 0.1f, 1f, 0.4f, NArmor);
            // Recasting overwrites the end time, which refreshes the armor rather than stacking
            // it.
            armored[c.data] = UnityEngine.Time.time + seconds;
            MC_FloatText.Show(c.data.mainRig.transform, "FROST", Ice);
            // TintBody may return null, hence the guarded start.
            StartCoroutineSafe(MC_FxPlus.TintBody(c.data.unit, Ice, seconds, 0.5f, 0f, 0.4f));
            float until = UnityEngine.Time.time + seconds;
            while (UnityEngine.Time.time < until && MC_PFx.Alive(c.data))
            {
                MC_Vfx.Burst(c.Pos + UnityEngine.Random.insideUnitSphere * 0.5f,
                    new Color(0.85f, 0.95f, 1f, 0.7f), 1, 0.5f, 0.12f, 0.6f, 0.2f, 0.05f);
                yield return new WaitForSeconds(0.1f);
            }
            // Checks for null rather than liveness, so the cracking burst also plays if he died.
            if (c.data != null && c.data.mainRig != null)
                MC_Vfx.Burst(Chest(c.data), new Color(0.85f, 0.95f, 1f, 0.9f), 20, 4f, 0.15f, 0.6f, 1f, 0.5f); // cracks
        }

        static void StartCoroutineSafe(IEnumerator e) { if (e != null) R.StartCoroutine(e); }

        // ---------- fire techniques (the other side of him) -----------

        static IEnumerator FlameDash(MC_AbilityCtx c, DataHandler t)
        {
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
            // At least 2 m, and never more than 1.5 m past a live target. With radius 9 and a
            // target 4 m away, the dash is 5.5 m.
            float dash = Mathf.Max(2f, c.radius);
            if (MC_PFx.Alive(t)) dash = Mathf.Min(dash, (t.mainRig.position - c.Pos).magnitude + 1.5f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.CrucifiedHand, 0.08f, 1f, 0.3f, NFlameDash);
            Vector3 s0 = c.Pos;
            // The jet points backward (-dir), the way the thrust would push him.
            MC_Fx3.FlameJet(LeftHand(c.data), -dir, 3f, 30f, Fire, 0.3f, 1.2f);
            yield return new WaitForSeconds(0.06f);
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_UnitOps.Teleport(c.data, dir * dash);
            // Read after the teleport, so the real end point is used for the ribbon and the hits.
            Vector3 s1 = c.Pos;
            MC_FxRework.FireRibbon(s0, s1, Vector3.up * 0.4f, Fire);
            MC_Feel.Scar(MC_PFx.Ground((s0 + s1) * 0.5f), dash * 0.3f, MC_Element.Fire);
            // A broad query around the midpoint, narrowed to foes within 1.4 m of the actual dash
            // segment.
            foreach (DataHandler v in MC_AnimeKit.Foes(c, (s0 + s1) * 0.5f, dash * 0.5f + 1f))
            {
                if (MC_AnimeKit.SegDist(v.mainRig.position, s0, s1) >= 1.4f) continue;
                MC_AnimeKit.Hurt(c, v, c.amount, dir * 8f, 3f);
                MC_AnimeKit.Burn(c, v, 15f, Mathf.Max(0.5f, c.duration));
            }
        }

        static IEnumerator Pincer(MC_AbilityCtx c, DataHandler t)
        {
            // The ground point and axes are fixed at cast time, so the jaws close on where the
            // target stood.
            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float w = Mathf.Max(2f, c.radius);
            // ice on one side, fire on the other
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.FansleyneLieGround, 0.2f, 1f, 0.6f, NPincer);
            MC_AnimeKit.Root(c, 0.8f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
            List<GameObject> shards = new List<GameObject>();
            float secs = 0.45f, t0 = UnityEngine.Time.time, next = 0f;
            while (UnityEngine.Time.time < t0 + secs && c.data != null)
            {
                float f = (UnityEngine.Time.time - t0) / secs;
                float across = Mathf.Lerp(w * 0.5f, 0.3f, f); // the jaws close
                // Every 0.05 s (about 9 times in 0.45 s): a shard on the +side leaning inward, and
                // a flame jet on the -side aimed across, both at the same closing distance.
                if (UnityEngine.Time.time > next)
                {
                    next = UnityEngine.Time.time + 0.05f;
                    Vector3 at = MC_PFx.Ground(g + side * across + dir * UnityEngine.Random.Range(-1f, 1f));
                    shards.Add(Shard(at, UnityEngine.Random.Range(1f, 1.8f), 0.3f, -side * 0.6f));
                    Vector3 f2 = g - side * across + Vector3.up * 0.5f;
                    MC_Fx3.FlameJet(f2, side, 1.5f, 25f, Fire, 0.15f, 0.9f);
                    MC_Fx3.Fireball(f2, 0.6f, Fire);
                }
                yield return null;
            }
            MC_HeroFx.ImpactFrame(g + Vector3.up, Ice, 1f);
            MC_Vfx.Burst(g + Vector3.up * 0.6f, new Color(0.95f, 0.95f, 1f, 0.8f), 30, 5f, 0.6f, 1.2f, -0.2f, 0.8f);
            MC_CamShake.Shake(0.35f, 0.3f);
            // Hits foes within 2 m of the closing point, with a fixed 2 s burn.
            foreach (DataHandler v in MC_AnimeKit.Foes(c, g, 2f))
            {
                MC_AnimeKit.Hurt(c, v, c.amount, Vector3.up * 6f, 4f);
                MC_AnimeKit.Burn(c, v, 15f, 2f);
            }
            yield return ShatterLater(shards, 0.8f);
        }

        static IEnumerator Shock(MC_AbilityCtx c, DataHandler t)
        {
            // Same range rule as Prison.
            if ((t.mainRig.position - c.Pos).magnitude > Mathf.Max(3f, c.radius) + 2f) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.StretchedArmUp, 0.1f, 1f, 0.3f, NShock);
            MC_Vfx.Lightning(RightHand(c.data), Chest(t), Ice, 0.06f, 0.2f, 6, 0.2f);
            // The 1.2 s freeze outlasts the 0.8 s before the blast.
            Freeze(c, t, 1.2f);
            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            List<GameObject> shards = new List<GameObject>();
            // Six shards at 60 degree steps on a 0.45 m circle.
            for (int i = 0; i < 6; i++)
            {
                Vector3 off = Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 0.45f;
                shards.Add(Shard(g + off, 1.8f, 0.35f, -off * 0.4f));
            }
            yield return new WaitForSeconds(0.7f); // the freeze sets
            // If either unit died while the ice set, the shards are removed and no blast follows.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) { Shatter(shards); yield break; }
            // the blast cracks it
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.CastingMagic, 0.05f, 1f, 0.3f);
            // The jet is 1 m longer than the distance to the target, so it reaches through it.
            MC_Fx3.FlameJet(LeftHand(c.data), Flat(t.mainRig.position - c.Pos),
                (t.mainRig.position - c.Pos).magnitude + 1f, 15f, Fire, 0.25f, 1.2f);
            yield return new WaitForSeconds(0.1f);
            Shatter(shards);
            // Liveness is checked again after the 0.1 s flame travel.
            if (!MC_PFx.Alive(t)) yield break;
            MC_Vfx.Burst(Chest(t), new Color(0.95f, 0.95f, 0.97f, 0.7f), 40, 3f, 0.9f, 1.6f, -0.3f, 0.6f);
            MC_Fx3.Fireball(Chest(t), 1.4f, Fire);
            MC_Vfx.HitStop(0.06f);
            MC_CamShake.Shake(0.3f, 0.25f);
            MC_AnimeKit.Hurt(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 12f, 4f);
        }

        // ---------- himself-only techniques ---------------------------

        static IEnumerator Phosphor(MC_AbilityCtx c)
        {
            // Lasts at least 1 s.
            float seconds = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.SyryniaNeedProp, 0.25f, 1f, 0.6f, NPhosphor);
            MC_FloatText.Show(c.data.mainRig.transform, "PHOSPHOR", new Color(1f, 0.5f, 0.3f));
            // Tip reads this end time to ignore ice tips.
            phosphor[c.data] = UnityEngine.Time.time + seconds;
            MC_TimedBuff tb = MC_TimedBuff.For(c.data);
            if (tb != null) tb.Set("todo_phosphor", 1.25f, 0.2f, 0f, seconds);
            MC_HalfHalf h = MC_HalfHalf.Of(c.data);
            // Recentred once at the start; fire tips during Phosphor still move the value.
            if (h != null) h.value = 0f; // his half and half recentres
            MC_Feel.Haze(c.data.mainRig.transform, Fire, seconds, 1.5f); // warm air
            float until = UnityEngine.Time.time + seconds;
            // The visuals stop if he dies, but the phosphor entry stays until its time runs out.
            while (UnityEngine.Time.time < until && MC_PFx.Alive(c.data))
            {
                MC_FxPlus.Glow(LeftHand(c.data), new Color(1f, 0.3f, 0.1f, 0.5f), 0.5f, 0.15f, false);
                MC_Vfx.Burst(RightHand(c.data), new Color(0.85f, 0.95f, 1f, 0.5f), 1, 0.6f, 0.2f, 0.6f, -0.1f, 0.05f); // frost melting
                yield return new WaitForSeconds(0.12f);
            }
        }

        static IEnumerator Flashfire(MC_AbilityCtx c, DataHandler t)
        {
            // At least 4 m of flight.
            float range = Mathf.Max(4f, c.radius);
            // charge: the left hand heats
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.CastingMagic, 0.4f, 1f, 0.4f, NFlashfire);
            MC_AnimeKit.Root(c, 0.6f);
            float w = MC_AnimeKit.Charge(c, 0.4f);
            float t0 = UnityEngine.Time.time;
            while (UnityEngine.Time.time < t0 + w && MC_PFx.Alive(c.data))
            {
                // f goes from 0 to 1 over the charge; Max guards against dividing by zero when the
                // charge time is 0. The lightning sources shrink from 1.2 m to 0.2 m from the
                // hand, so they close in.
                float f = (UnityEngine.Time.time - t0) / Mathf.Max(0.01f, w);
                Vector3 h = LeftHand(c.data);
                MC_Vfx.Lightning(h + UnityEngine.Random.onUnitSphere * (1.2f - f), h, Fire, 0.05f, 0.08f, 4, 0.1f);
                MC_FxPlus.Glow(h, Color.Lerp(Fire, new Color(1f, 0.9f, 0.7f), f), 0.3f + f * 0.6f, 0.08f, true); // heats white
                yield return new WaitForSeconds(0.04f);
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            // aim at the current target as it's fired
            t = c.data.targetData;
            Vector3 from = LeftHand(c.data);
            // Aims in 3D at the chest; with no live target it flies the way he faces.
            Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - from).normalized : c.data.mainRig.transform.forward;
            GameObject orb = MC_Vfx.Orb(Fire, 0.6f, true);
            orb.transform.position = from;
            float travel = 0f;
            // the fist flies until it reaches a foe or its range
            while (orb != null && travel < range)
            {
                // 30 m/s scaled by frame time. A 16 m range takes about 0.53 s; the last step can
                // pass the range slightly.
                float step = 30f * UnityEngine.Time.deltaTime;
                travel += step;
                orb.transform.position += dir * step;
                MC_Fx3.Fireball(orb.transform.position, 0.45f, Fire);
                bool hitFoe = false;
                // Stops at the first foe within 1 m. That foe takes no separate hit; all damage
                // comes from the blast below.
                foreach (DataHandler v in MC_AnimeKit.Foes(c, orb.transform.position, 1f))
                { hitFoe = true; break; }
                if (hitFoe) break;
                yield return null;
            }
            // The orb may have been destroyed elsewhere, in which case there is no blast.
            if (orb == null) yield break;
            Vector3 boom = orb.transform.position;
            UnityEngine.Object.Destroy(orb);
            // the blast
            MC_Fx3.Fireball(boom, 2f, Fire);
            MC_FxPlus.Glow(boom, new Color(1f, 0.9f, 0.7f), 2.4f, 0.15f, true);
            MC_Feel.Scar(MC_PFx.Ground(boom), 1.2f, MC_Element.Fire);
            MC_CamShake.Shake(0.3f, 0.25f);
            // The blast hits foes within 2.2 m, knocks them outward at 12 and burns for 20.
            foreach (DataHandler v in MC_AnimeKit.Foes(c, boom, 2.2f))
            {
                MC_AnimeKit.Hurt(c, v, c.amount, Flat(v.mainRig.position - boom) * 12f, 4f);
                MC_AnimeKit.Burn(c, v, 20f, Mathf.Max(0.5f, c.duration));
            }
        }
    }
}
