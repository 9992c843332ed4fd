/*
 * Defines two Anime Gear abilities, a volley of weapons from the sky and a delayed kill by written
 * name, along with their options, and runs each one as a coroutine on a shared runner. Entries
 * holds the descriptors. Run checks the caster and the action, then dispatches by name to Gate or
 * Note. Gate opens portals behind the caster and flies weapons from them to random ground points
 * around a target, hurting enemies near each landing. Note picks a victim, animates writing for
 * 2.4 seconds, counts down, then deals overwhelming damage with defences ignored. The shared
 * marked set stops a unit from being written by two Notes at once.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    // Fourth weapons batch, Anime Gear: Gate of Babylon, Death Note.
    public static class MC_Weapons4Ab
    {
        public const string AG = "Anime Gear";

        /// <summary>
        /// Fills in the AG series for every entry, so each ability here is filed under Anime Gear;
        /// unused labels stay null and their values zero.
        /// </summary>
        private static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0f,
            string radiusLabel = null, float radius = 0f, string durationLabel = null, float duration = 0f,
            string countLabel = null, int count = 0)
        {
            return MC_AnimeKit.A(name, AG, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration,
                countLabel, count);
        }

        public const string NGate = "Gate of Babylon";
        public const string NNote = "Death Note";

        public static readonly string[] Series = { AG };

        /// <summary>
        /// Gate reads its damage, reach, volley time and weapon count back through c.amount,
        /// c.radius, c.duration and c.count. Note reads only c.radius and c.duration, which is why
        /// its amount and count slots are empty.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            A(NGate, AbAim.Self, "Golden ripples open in the sky behind the caster and rain a volley of ancient weapons (swords, spears, axes, glaives, maces) onto the target area. Each one explodes into gold sparks where it lands.",
                "Damage per weapon", 55f, "Reach (m)", 30f, "Volley time (s)", 2.5f, "Weapons", 18),
            A(NNote, AbAim.Self, "Writes a name in the Death Note: red eyes, a scribbling pen, a floating countdown. When it runs out the target's heart stops, wherever it stands and whatever its health, unless the writer falls first.",
                null, 0f, "Reach (m)", 80f, "Heart stops after (s)", 40f, null, 0),
        };

        /// <summary>
        /// Options are stored under the ability name, and assigning replaces any earlier entry.
        /// Gate reads "o1" as an index from 0 to 3 at the weapon-kind choice. Note reads "t1" and
        /// "t2" as booleans.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            reg[NGate] = new[]
            {
                MC_AbilityOptions.Choice("o1", "Weapons", 0, new[] { "Mixed", "Swords and daggers", "Spears and glaives", "Axes and maces" })
            };
            reg[NNote] = new[]
            {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "The curse ends if the writer dies", Default = true },
                new MC_AbilityOptions.Opt { Key = "t2", Label = "Writes the strongest enemy (off: the nearest)", Default = true }
            };
        }

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // The action must match one of this class's own Entries through Array.IndexOf, and the
            // caster must be alive. Otherwise false reports that nothing was started.
            if (c == null || a == null || !MC_PFx.Alive(c.data) || System.Array.IndexOf(Entries, a) < 0)
                return false;
            switch (a.Name)
            {
                // Both coroutines run on MC_AbilityKit.Runner, so they continue over later frames
                // after Run has already returned true.
                case NGate: MC_AbilityKit.Runner.StartCoroutine(Gate(c)); return true;
                case NNote: MC_AbilityKit.Runner.StartCoroutine(Note(c)); return true;
            }

            return false;
        }

        /// <summary>
        /// Holds the units currently written by a Note. Note adds the victim before writing and
        /// removes it on every exit path, and PickVictim skips any unit in the set.
        /// </summary>
        private static readonly HashSet<DataHandler> marked = MC_BattleReset.Track(new HashSet<DataHandler>());

        /// <summary>
        /// Keeps the enemy with the highest health or the shortest distance, and a tie keeps
        /// whichever came first. The strongest score starts at 0, so a unit with health 0 or less
        /// is never picked in that mode. Example: enemies at 5 m with 300 health and at 8 m with
        /// 500 health give the 500 one when strongest and the 5 m one otherwise.
        /// </summary>
        private static DataHandler PickVictim(MC_AbilityCtx c, float reach, bool strongest)
        {
            // The strongest (most health) or the nearest living enemy in reach that is not already written.
            DataHandler best = null;
            float score = strongest ? 0f : float.MaxValue;
            foreach (var e in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(e) || e.team == c.Team || marked.Contains(e)) continue;
                float dist = (e.mainRig.position - c.Pos).magnitude;
                if (dist > reach) continue;
                if (strongest ? e.health > score : dist < score)
                {
                    score = strongest ? e.health : dist;
                    best = e;
                }
            }

            return best;
        }

        private static GameObject Notebook()
        {
            // Two halves, each a dark cover with a pale page on it, turned slightly toward each other over a spine.
            var book = new GameObject("MC_DeathNote");
            var page = new Color(0.95f, 0.94f, 0.88f);
            var cover = new Color(0.05f, 0.05f, 0.06f);
            // The side loop runs for -1 and +1 only, mirroring each half 0.17 to one side and
            // yawing the two halves 10 degrees in opposite directions.
            for (int side = -1; side <= 1; side += 2)
            {
                var half = new GameObject("MC_NoteHalf").transform;
                half.SetParent(book.transform, false);
                half.localRotation = Quaternion.Euler(0f, -side * 10f, 0f);
                MC_ModelKit.Part(half, MC_ModelKit.Box(new Vector3(side * 0.17f, 0f, 0.012f), new Vector3(0.32f, 0.44f, 0.02f)), cover, false);
                MC_ModelKit.Part(half, MC_ModelKit.Box(new Vector3(side * 0.17f, 0f, -0.002f), new Vector3(0.29f, 0.41f, 0.012f)), page, false);
            }

            // The thin spine box sits at the centre, shared by both halves.
            MC_ModelKit.Part(book.transform, MC_ModelKit.Box(new Vector3(0f, 0f, 0.01f), new Vector3(0.03f, 0.44f, 0.03f)), cover, false);
            return book;
        }

        private static IEnumerator Gate(MC_AbilityCtx c)
        {
            // A volley of weapons out of the sky, each flying toward the target area, each bursting into gold
            // sparks where it lands.
            var me = c.data;
            // Searches at least 10 m for a target. With none found, the volley aims 14 m ahead of
            // the caster.
            var foe = MC_AnimeKit.Target(c, Mathf.Max(10f, c.radius));
            var at = foe != null ? foe.mainRig.position : c.Pos + c.Forward * 14f;
            var toward = MC_UnitOps.Flat(at - c.Pos);
            // A target almost straight above or below gives a near-zero flat vector, so forward is
            // used instead of normalizing it.
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : c.Forward;
            var side = Vector3.Cross(Vector3.up, toward);
            var col = MC_Weapons4Fx.Gold;
            // The count is clamped to 4..40 and the duration to at least 0.8 s. Doors are half the
            // count, clamped to 3..9, so 18 weapons give 9 doors and 4 give 3.
            int n = Mathf.Clamp(c.count, 4, 40);
            float secs = Mathf.Max(0.8f, c.duration);
            int cvar = MC_AbilityOptions.I(c, NGate, "o1");
            int doors = Mathf.Clamp(n / 2, 3, 9);
            var portal = new Vector3[doors];
            var aim = new Vector3[doors];
            // The portal row is centred 2 m behind the caster and 6.5 m up.
            var origin = c.Pos - toward * 2f + Vector3.up * 6.5f;
            MC_FloatText.Show(me.mainRig.transform, "GATE OF BABYLON", col);
            MC_Vfx.GlowEyes(me.unit, col, 2.5f);
            // Openings in the sky behind the caster, each facing the target.
            for (int d = 0; d < doors; d++)
            {
                // k runs from -0.5 to 0.5 across the doors, spreading them 15 m sideways. Height
                // is 1.5 - 12k², so the middle sits 1.5 m above the origin and the ends 1.5 m
                // below it, an arch with jitter.
                float k = doors > 1 ? d / (doors - 1f) - 0.5f : 0f;
                portal[d] = origin + side * k * 15f + Vector3.up * (1.5f - k * k * 12f + UnityEngine.Random.Range(-0.6f, 0.6f));
                aim[d] = ((at + Vector3.up * 0.5f) - portal[d]).normalized;
                // Each portal lives secs + 1.1 s, so it outlasts the volley that fires from it.
                MC_Weapons4Fx.Gate(portal[d], aim[d], col, UnityEngine.Random.Range(1.4f, 2.1f), secs + 1.1f);
                // If the caster dies while the portals open, the coroutine stops before any weapon
                // flies.
                if (!MC_PFx.Alive(me)) yield break;
                yield return new WaitForSeconds(0.06f);
            }

            yield return new WaitForSeconds(0.3f);
            // The volley itself.
            var obj = new GameObject[n];
            var dirs = new Vector3[n];
            var tgts = new Vector3[n];
            var start = new float[n];
            var phase = new int[n];
            // The landing scatter radius grows with count: 18 weapons give 3 + 1.08 = 4.08 m. The
            // spawn gap spreads launches evenly, 2.5 s / 18 ≈ 0.14 s apart.
            float spread = 3f + n * 0.06f;
            float t0 = Time.time;
            float gap = secs / n;
            int spawned = 0, live = 0;
            float up = 0f;
            // The loop ends only once every weapon has launched and every launched one has landed
            // or vanished.
            while (spawned < n || live > 0)
            {
                // A long frame can release several weapons at once, because each spawn time is
                // measured from t0.
                while (spawned < n && Time.time >= t0 + spawned * gap)
                {
                    // Weapons cycle through the doors in turn, i modulo doors.
                    int i = spawned++, d = i % doors;
                    // Option 1 gives kind 0 70% of the time, else kind 4; option 2 gives 1 or 3 at
                    // 60/40; option 3 gives 2 or 5 evenly. Any other value picks uniformly from
                    // 0..5.
                    int kind = cvar == 1 ? (UnityEngine.Random.value < 0.7f ? 0 : 4) : cvar == 2 ? (UnityEngine.Random.value < 0.6f ? 1 : 3) : cvar == 3 ? (UnityEngine.Random.value < 0.5f ? 2 : 5) : UnityEngine.Random.Range(0, 6);
                    obj[i] = MC_Weapons4Model.GateWeapon(kind, col);
                    var off = UnityEngine.Random.insideUnitCircle * spread;
                    var drop = MC_PFx.Ground(at + new Vector3(off.x, 0f, off.y));
                    tgts[i] = drop;
                    dirs[i] = (drop - portal[d]).normalized;
                    obj[i].transform.position = portal[d];
                    // The extra 90-degree turn about X lays the model's local +Y axis along the
                    // flight direction.
                    obj[i].transform.rotation = Quaternion.LookRotation(dirs[i]) * Quaternion.Euler(90f, 0f, 0f);
                    obj[i].transform.localScale = Vector3.one * UnityEngine.Random.Range(0.85f, 1.15f);
                    var tr = obj[i].AddComponent<TrailRenderer>();
                    tr.time = 0.25f;
                    tr.widthMultiplier = 0.2f;
                    tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                    tr.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, true);
                    tr.startColor = new Color(col.r, col.g, col.b, 0.8f);
                    tr.endColor = new Color(1f, 1f, 1f, 0f);
                    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    MC_Tools2.Keep(obj[i], 6f);
                    start[i] = Time.time;
                    phase[i] = 1;
                    live++;
                    MC_FxPlus.Glow(portal[d], col, 1.6f, 0.2f, true);
                }

                for (int i = 0; i < spawned; i++)
                {
                    // A weapon destroyed elsewhere (null under Unity's check) is counted as
                    // finished once, so live still reaches zero and the loop can end.
                    if (phase[i] == 0 || obj[i] == null) { if (phase[i] != 0) { phase[i] = 0; live--; } continue; }
                    float t = Time.time - start[i];
                    var tf = obj[i].transform;
                    // A weapon hovers at 4 m/s for 0.3 s, then accelerates at 160 m/s² to a 50 m/s
                    // cap. At t = 0.5 it moves at 36 m/s, and it reaches the cap near t = 0.59.
                    float speed = t < 0.3f ? 4f : Mathf.Min(50f, 4f + (t - 0.3f) * 160f);
                    var step = dirs[i] * speed * Time.deltaTime;
                    float left = (tgts[i] - (tf.position + step)).sqrMagnitude;
                    // A weapon lands when under about 1.22 steps remain, when it has passed the
                    // target point, or after 3 s in flight.
                    if (left >= step.sqrMagnitude * 1.5f && Vector3.Dot(tgts[i] - tf.position, dirs[i]) > 0f && t <= 3f)
                        tf.position += step;
                    else
                    {
                        // The weapon is parked 0.4 m short of the point along its path, so it
                        // rests partly sunk. Trail emission stops and the object is destroyed 1.3
                        // s later, letting the trail fade.
                        tf.position = tgts[i] - dirs[i] * 0.4f;
                        phase[i] = 0;
                        live--;
                        var tr = obj[i].GetComponent<TrailRenderer>();
                        if (tr != null) tr.emitting = false;
                        Object.Destroy(obj[i], 1.3f);
                        MC_Weapons4Fx.GoldImpact(tgts[i], col);
                        foreach (var other in MC_PFx.Units())
                        {
                            if (!MC_PFx.Alive(other) || other.team == c.Team) continue;
                            // Every enemy within 2.3 m of each landing takes c.amount, so one unit
                            // can be hit by several weapons. A unit exactly on the point gets a
                            // zero kick, because a zero vector normalizes to zero.
                            if ((other.mainRig.position - tgts[i]).magnitude >= 2.3f) continue;
                            var away = MC_UnitOps.Flat(other.mainRig.position - tgts[i]);
                            var kick = away.normalized * 3f;
                            MC_AnimeKit.Hurt(c, other, c.amount, kick);
                        }

                        if (UnityEngine.Random.value < 0.3f) MC_CamShake.Shake(0.08f, 0.1f);
                    }
                }

                // While the volley runs, one random portal ripples every 0.3 s.
                if (Time.time >= up && doors > 0)
                {
                    up = Time.time + 0.3f;
                    int d = UnityEngine.Random.Range(0, doors);
                    MC_Weapons4Fx.GateRipple(portal[d], aim[d], col, 1.6f);
                }

                yield return null;
            }
        }

        private static IEnumerator Note(MC_AbilityCtx c)
        {
            // The written name: a dark notebook in front of the writer, red eyes, a pen still scratching, a
            // number counting down over the target. When it reaches zero the target's heart stops, wherever
            // it stands and however much health it has, unless the writer fell.
            var me = c.data;
            bool needsWriter = MC_AbilityOptions.B(c, NNote, "t1");
            bool strongest = MC_AbilityOptions.B(c, NNote, "t2");
            var t = PickVictim(c, Mathf.Max(10f, c.radius), strongest);
            // With no enemy in reach, the ability ends without any effect.
            if (t == null) yield break;
            // The victim is marked before the writing starts, so a second Note cast meanwhile
            // picks someone else.
            marked.Add(t);
            float secs = Mathf.Max(5f, c.duration);
            var red = new Color(0.95f, 0.1f, 0.12f);
            string who = MC_CombatHooks.UnitName(t.unit);
            // S scales every prop to the caster's height, never below 0.6.
            float S = Mathf.Max(0.6f, me.mainRig.transform.lossyScale.y);
            MC_TimedBuff.For(me)?.Set("mc_w4_note", 0.05f, 0f, 0.3f, 2.4f);
            MC_Vfx.GlowEyes(me.unit, red, 3f);
            MC_FloatText.Show(me.mainRig.transform, "Writes: " + who, red);
            // The notebook: two pages off a shared cover, held out in front, an apple beside it, a pen with
            // a red nib still writing where the name was.
            var book = Notebook();
            book.transform.localScale = Vector3.one * 1.3f * S;
            var apple = new GameObject("MC_Apple");
            apple.AddComponent<MeshFilter>().sharedMesh = MC_Stands.Sphere;
            apple.AddComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(new Color(0.8f, 0.05f, 0.05f), false);
            apple.transform.localScale = Vector3.one * 0.16f * S;
            var pen = new GameObject("MC_NotePen");
            MC_ModelKit.Part(pen.transform, MC_ModelKit.Box(new Vector3(0f, 0.09f, 0f), new Vector3(0.012f, 0.18f, 0.012f)), new Color(0.05f, 0.05f, 0.05f), false);
            MC_ModelKit.Part(pen.transform, MC_ModelKit.Box(new Vector3(0f, 0.005f, 0f), new Vector3(0.009f, 0.02f, 0.009f)), red, true);
            pen.transform.localScale = Vector3.one * 1.3f * S;
            var ink = MC_Vfx.Line("MC_NoteInk", new Color(0.1f, 0.02f, 0.02f), 0.01f * S, 60);
            ink.sharedMaterial = MC_Stands.Solid;
            ink.useWorldSpace = true;
            ink.positionCount = 2;
            MC_Tools2.Keep(book, 6f);
            MC_Tools2.Keep(apple, 6f);
            MC_Tools2.Keep(pen, 6f);
            MC_Tools2.Keep(ink.gameObject, 6f);
            float w0 = Time.time;
            // Writing lasts 2.4 s, or ends early if the writer dies. The countdown still follows
            // either way; the death is caught there when "t1" is on.
            while (Time.time < w0 + 2.4f && MC_PFx.Alive(me))
            {
                float pg = (Time.time - w0) / 2.4f;
                var fwd = MC_UnitOps.Flat(me.mainRig.transform.forward);
                var chest = MC_GrappleKit.Chest(me);
                var at = chest + fwd * 0.75f * S + Vector3.up * (0.15f * S + Mathf.Sin(Time.time * 2f) * 0.03f);
                var tt = book.transform;
                tt.position = at;
                tt.rotation = Quaternion.LookRotation(-fwd, Vector3.up) * Quaternion.Euler(-30f, 0f, 0f);
                apple.transform.position = chest + me.mainRig.transform.right * 0.7f * S + Vector3.up * (0.5f * S + Mathf.Sin(Time.time * 3f) * 0.08f);
                // The ink grows from 2 to 48 points with progress, so halfway shows 24 points, two
                // rows.
                int drawn = Mathf.Clamp(Mathf.FloorToInt(pg * 48f), 2, 48);
                if (ink.positionCount != drawn) ink.positionCount = drawn;
                Vector3 nib = at;
                for (int k = 0; k < drawn; k++)
                {
                    // A short block of characters: rows walk across the page, left to right and back.
                    int row = k / 12, col2 = k % 12;
                    float x = 0.04f + 0.24f * (row % 2 == 0 ? col2 : 11 - col2) / 11f;
                    float y = 0.15f - row * 0.07f + Mathf.Sin(k * 2.3f) * 0.014f;
                    // Points are placed in the book's local space, so the ink follows the book's
                    // bobbing, tilt and scale.
                    nib = tt.TransformPoint(new Vector3(x, y, -0.012f));
                    ink.SetPosition(k, nib);
                }

                // The pen tip sits on the newest ink point.
                pen.transform.position = nib;
                pen.transform.rotation = tt.rotation * Quaternion.Euler(0f, 0f, -25f);
                if (Random.value < 0.15f) MC_FxPlus.Glow(nib, red, 0.25f, 0.2f, false);
                yield return null;
            }

            Object.Destroy(book);
            Object.Destroy(apple);
            Object.Destroy(pen);
            Object.Destroy(ink.gameObject);
            // If the victim died during the writing, it is unmarked and nothing further happens.
            if (!MC_PFx.Alive(t))
            {
                marked.Remove(t);
                yield break;
            }
            // The seal places it: a red ring burns in around the named one.
            MC_StatusRunner.Mark(t, secs, red);
            MC_FxRework.Ring(MC_GrappleKit.Chest(t), Vector3.up, red, 0.5f, 2.2f, 0.5f);
            MC_FxStyle.Impact(MC_GrappleKit.Chest(t), red, 1f, Vector3.up, MC_FxStyle.Family.Divine);
            float end = Time.time + secs;
            int lastShown = -1;
            while (Time.time < end)
            {
                if (!MC_PFx.Alive(t))
                {
                    marked.Remove(t);
                    yield break;
                }

                if (needsWriter && !MC_PFx.Alive(me))
                {
                    MC_WorldText.Show(t.mainRig.position + Vector3.up * 2.4f, "THE WRITER FELL", new Color(0.7f, 0.7f, 0.7f), 0.8f, 1.5f);
                    marked.Remove(t);
                    yield break;
                }

                // Rounding up means 12.3 s left shows 13. A number appears only when it changes,
                // and only at multiples of 5 or at 10 and below. With 40 s that is 40, 35, ...,
                // 10, 9, ..., 1, larger from 5 down.
                int seconds = Mathf.CeilToInt(end - Time.time);
                if (seconds != lastShown && (seconds <= 10 || seconds % 5 == 0))
                {
                    lastShown = seconds;
                    MC_WorldText.Show((t.head != null ? t.head.position : t.mainRig.position + Vector3.up * 1.6f) + Vector3.up * 0.9f,
                        who + "  " + seconds, red, seconds <= 5 ? 1.1f : 0.8f, 1.1f, seconds <= 5);
                }

                yield return null;
            }

            // The victim is unmarked before the kill, so it can be picked again if it survives.
            marked.Remove(t);
            if (!MC_PFx.Alive(t)) yield break;
            // Its heart stops, whatever health it had.
            MC_HeroKits.Stun(t, 1.5f);
            var at2 = MC_GrappleKit.Chest(t);
            MC_WorldText.Show(at2 + Vector3.up * 1.2f, "HEART ATTACK", red, 1f, 1.4f, true);
            MC_FxRework.Ring(at2, Vector3.up, red, 0.3f, 2f, 0.4f);
            // The stun runs first, then a 1.1 s pause with another alive check before the damage.
            yield return new WaitForSeconds(1.1f);
            if (!MC_PFx.Alive(t)) yield break;
            // The current ability is swapped to Note and defences are switched off only around
            // this one Damage call. The finally block restores both even if Damage throws.
            var why = MC_CombatHooks.CurrentAbility;
            MC_CombatHooks.CurrentAbility = NNote;
            MC_CombatHooks.IgnoreDefences = true;
            try
            {
                // Damage is five times the larger of max and current health plus 1000, so 300 max
                // health gives 2500. The writer is credited as source even when dead, as long as
                // its data is not null.
                MC_PFx.Damage(t, Mathf.Max(t.maxHealth, t.health) * 5f + 1000f, Vector3.zero, me != null ? me.unit : null);
            }
            finally
            {
                MC_CombatHooks.IgnoreDefences = false;
                MC_CombatHooks.CurrentAbility = why;
            }

            MC_Vfx.Burst(at2, red, 18, 4f, 0.3f, 0.9f, -0.2f, 0.3f);
            MC_FxStyle.Burst(at2, red, 0.8f, MC_FxStyle.Family.Divine);
            MC_Vfx.HitStop(0.05f);
        }
    }
}
