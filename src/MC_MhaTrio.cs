/*
 * Dispatches named battle abilities. Run matches an action's name, tips the caster's hot/cold
 * balance for the ice and fire moves, notes the use on the heat gauge, and starts the matching
 * coroutine on the shared runner R. The coroutines are built from a few shared pieces: Blast for
 * explosions, Needle for the travelling shot, Shard, Cluster and Freeze for ice, Burner for
 * standing flames, and PalmPop and Smack for effects. Most damage is scaled by Power, which reads
 * the caster's MC_SweatBuild and the Plus Ultra window that PlusUltra writes into MC_HeatGauge.
 * Casts share two pieces of static state: the lazily built ice material and shard meshes, and the
 * phosphor map that Phosphor writes and Tip reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Todoroki, Endeavor and Dynamight abilities, built on the shared kit.
    public static class MC_MhaTrio
    {
        /// <summary>
        /// Run compares AbAction.Name against these strings exactly, with case and spacing counted.
        /// Each string is also passed to Pose as the pose name and to MC_HeatGauge.Note, so
        /// changing one changes which action starts the ability.
        /// </summary>
        private const string NPunches = "Explosion Punches";
        private const string NAp = "AP Shot";
        private const string NAuto = "AP Shot: Auto Cannon";
        private const string NPropel = "Explosion Propulsion";
        private const string NRam = "Explode Kill";
        private const string NBlastRush = "Blast Rush";
        private const string NStun = "Stun Grenade";
        private const string NCluster = "Cluster";
        private const string NBarrage = "Cluster Barrage";
        private const string NHowitzer = "Howitzer Impact";
        private const string NGauntlet = "Grenade Gauntlet";
        private const string NHellflame = "Hellflame";
        private const string NJet = "Jet Burn";
        private const string NSpider = "Hell Spider";
        private const string NLance = "Hell Spider Lance";
        private const string NWall = "Fire Wall";
        private const string NVanish = "Vanishing Fist";
        private const string NFlight = "Flame Flight";
        private const string NPlus = "Plus Ultra Burn";
        private const string NProminence = "Prominence Burn";
        private const string NSpikes = "Ice Spike Line";
        private const string NIceWall = "Ice Wall";
        private const string NGlacier = "Heaven-Piercing Ice Wall";
        private const string NPrison = "Ice Prison";
        private const string NRamp = "Ice Ramp";
        private const string NSlide = "Ice Slide";
        private const string NFlameDash = "Flame Jet Dash";
        private const string NFlashfire = "Flashfire Fist";
        private const string NPincer = "Fire and Ice Pincer";
        private const string NShock = "Thermal Shock";
        private const string NArmor = "Frost Armor";
        private const string NPhosphor = "Phosphor";
        private const string NHeatwave = "Flashfreeze Heatwave";

        /// <summary>
        /// Both are built on first use by IceMat and Shards. Every later shard and frost plate then
        /// reuses them.
        /// </summary>
        private static Material iceMat;
        private static Mesh[] shards;

        /// <summary>
        /// Every coroutine in this class runs on MC_AbilityKit.Runner, including each shard's
        /// growth and each auto-cannon needle. The runner is read anew on each access.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Shared palette for the effects. Smoke and Steam carry their own alpha, and the helper A
        /// returns a copy of any colour with a different alpha for one call.
        /// </summary>
        internal static readonly Color Boom = new Color(1.0f, 0.58f, 0.14f);
        internal static readonly Color Core = new Color(1.0f, 0.95f, 0.78f);
        internal static readonly Color Smoke = new Color(0.16f, 0.15f, 0.15f, 0.75f);
        internal static readonly Color Fire = new Color(1.0f, 0.42f, 0.08f);
        internal static readonly Color Blue = new Color(0.35f, 0.65f, 1.0f);
        internal static readonly Color Ice = new Color(0.68f, 0.90f, 1.0f);
        internal static readonly Color Steam = new Color(0.92f, 0.94f, 0.96f, 0.6f);

        /// <summary>
        /// Maps a caster to the Time.time at which their Phosphor ends. Phosphor writes it and Tip
        /// reads it to skip cold tips. The dictionary is registered with MC_BattleReset.Track when
        /// the class is initialised. A recast overwrites the entry, and an entry is not removed on
        /// expiry: an expired one simply fails the time test in Tip.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<DataHandler, float> phosphor =
            MC_BattleReset.Track<DataHandler, float>(new System.Collections.Generic.Dictionary<DataHandler, float>());

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // A null action, context, data or main rig returns false before any name is matched.
            // The helpers below can therefore assume c.data.mainRig exists.
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            DataHandler t = c.data.targetData;
            // foe is checked once here. Abilities that need a live target get a null fibre when it
            // is false. The others still receive t, and fall back to c.Forward or a point ahead
            // when it is dead or null.
            bool foe = MC_PFx.Alive(t);
            IEnumerator fibre;
            switch (a.Name)
            {
                case NPunches: fibre = Punches(c); break;
                case NAp: fibre = foe ? ApShot(c, t) : null; break;
                case NAuto: fibre = foe ? Auto(c, t) : null; break;
                case NPropel: fibre = Propel(c, t); break;
                case NRam: fibre = foe ? Ram(c, t) : null; break;
                case NBlastRush: fibre = foe ? BlastRush(c, t) : null; break;
                case NStun: fibre = StunGrenade(c, t); break;
                case NCluster: fibre = foe ? Cluster(c, t) : null; break;
                case NBarrage: fibre = foe ? Barrage(c, t) : null; break;
                case NHowitzer: fibre = foe ? Howitzer(c, t, true) : null; break;
                case NGauntlet: fibre = Gauntlet(c, t); break;
                case NHellflame: fibre = Hellflame(c, t); break;
                case NJet: fibre = foe ? JetBurn(c, t) : null; break;
                case NSpider: fibre = Spider(c, t); break;
                case NLance: fibre = Lance(c, t); break;
                case NWall: fibre = FireWall(c, t); break;
                case NVanish: fibre = foe ? Vanish(c, t) : null; break;
                case NFlight: fibre = foe ? Flight(c, t) : null; break;
                case NPlus: fibre = PlusUltra(c); break;
                case NProminence: fibre = Prominence(c, t); break;
                // Tip runs at once, before any coroutine starts and whether or not a foe exists.
                // So Ice Prison and Ice Ramp still tip the balance cold when they get no fibre,
                // and Pincer and Thermal Shock tip both ways in one call, cold first.
                case NSpikes: Tip(c, -1); fibre = Spikes(c, t); break;
                case NIceWall: fibre = IceWall(c, t, false); break;
                case NGlacier: fibre = IceWall(c, t, true); break;
                case NPrison: Tip(c, -1); fibre = foe ? Prison(c, t) : null; break;
                case NRamp: Tip(c, -1); fibre = foe ? Ramp(c, t, false) : null; break;
                case NSlide: fibre = foe ? Ramp(c, t, true) : null; break;
                case NFlameDash: Tip(c, +1); fibre = FlameDash(c, t); break;
                case NFlashfire: Tip(c, +1); fibre = Flashfire(c, t); break;
                case NPincer: Tip(c, -1); Tip(c, +1); fibre = foe ? Pincer(c, t) : null; break;
                case NShock: Tip(c, -1); Tip(c, +1); fibre = foe ? Shock(c, t) : null; break;
                case NArmor: Tip(c, -1); fibre = Armor(c); break;
                case NPhosphor: fibre = Phosphor(c); break;
                case NHeatwave: fibre = Heatwave(c, t); break;
                // An unknown name returns false without touching the heat gauge.
                default: return false;
            }
            // This is reached for every matched name. A foe-only ability cast with no live target
            // is still noted on the heat gauge, and Run still returns true, even though nothing
            // starts.
            MC_HeatGauge.Note(c, a.Name);
            // The coroutine runs on the shared runner rather than on the caster, so it outlives
            // this call; each ability checks the caster's life itself.
            if (fibre != null) R.StartCoroutine(fibre);
            return true;
        }

        /// <summary>
        /// Gives a horizontal unit direction. A vector shorter than about 0.03 once y is dropped
        /// (squared length at most 0.001) gives Vector3.forward instead of a normalised zero. For
        /// example, (0, 5, 0) becomes (0, 0, 1).
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// Aim point for hits, beams and glows: 0.25 above the main rig.
        /// </summary>
        private static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.25f; }
        /// <summary>
        /// With no right hand, this returns a point 0.4 to the rig's right of the chest, so effects
        /// still have an origin. LHand mirrors this to the left.
        /// </summary>
        private static Vector3 RHand(DataHandler d)
        {
            return d.rightHand != null ? d.rightHand.position : Chest(d) + d.mainRig.transform.right * 0.4f;
        }
        private static Vector3 LHand(DataHandler d)
        {
            return d.leftHand != null ? d.leftHand.position : Chest(d) - d.mainRig.transform.right * 0.4f;
        }
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
        /// <summary>
        /// Returns the horizontal direction from the caster to a live target, otherwise the
        /// context's forward. The abilities that steer call it again every frame.
        /// </summary>
        private static Vector3 Aim(MC_AbilityCtx c, DataHandler t)
        {
            return MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : c.Forward;
        }
        /// <summary>
        /// Plays the archetype with the fourth MC_PoseLib.Play argument fixed at 1.0. Follow-up
        /// poses inside an ability pass a null name.
        /// </summary>
        private static void Pose(MC_AbilityCtx c, MC_PoseLib.Arch arch, float wind, float hold, string name)
        {
            MC_PoseLib.Play(c.data, arch, wind, 1.0f, hold, name);
        }
        /// <summary>
        /// Damage multiplier that starts at 1. The unit's MC_SweatBuild.Power multiplies in when
        /// present, and a further 1.5 applies while Time.time is before the gauge's plusUntil. For
        /// example, Power 1.2 during Plus Ultra gives 1.2 × 1.5 = 1.8, and a unit with neither
        /// component gets 1.
        /// </summary>
        private static float Power(MC_AbilityCtx c)
        {
            float p = 1.0f;
            if (c.data.unit != null)
            {
                MC_SweatBuild sw = c.data.unit.GetComponent<MC_SweatBuild>();
                if (sw != null) p *= sw.Power;
                MC_HeatGauge heat = c.data.unit.GetComponent<MC_HeatGauge>();
                if (heat != null && Time.time < heat.plusUntil) p *= 1.5f;
            }
            return p;
        }

        // A hit stop, a camera kick, and a white flash with streaks.
        private static void Smack(Vector3 at, Color col, float big)
        {
            // Every value scales linearly with big. At big 1 the hit stop is 0.09 s, the shake
            // gets 0.1 and 0.27, the glow size is 2.2 and there are 6 + 12 = 18 streaks; at big
            // 0.5 there are 12. It only makes effects and damages no one.
            MC_Vfx.HitStop(0.03f + 0.06f * big);
            MC_CamShake.Shake(0.1f * big, 0.12f + 0.15f * big);
            MC_FxPlus.Glow(at, Color.white, 0.8f + big * 1.4f, 0.12f, true);
            MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(6 + 12 * big), 9, 0.3f, 0.06f, 0.4f);
        }
        private static void Stun(DataHandler d, float s)
        {
            // Sets the "mc_stun" timed buff for s seconds with its other three values at zero. A
            // unit for which MC_TimedBuff.For returns null is not stunned.
            MC_TimedBuff b = MC_TimedBuff.For(d);
            if (b != null) b.Set("mc_stun", 0, 0, 0, s);
        }
        // Zero every rig's velocity so the unit stays put.
        private static void Pin(DataHandler d)
        {
            // Returns at once for a null handler or a missing rig list, and skips null
            // rigidbodies. One zeroing lasts only until physics moves the rigs again, so Hold
            // calls this on every physics step.
            if (d == null || d.allRigs == null) return;
            Rigidbody[] rbs = d.allRigs.AllRigs;
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] == null) continue;
                rbs[i].velocity = Vector3.zero;
                rbs[i].angularVelocity = Vector3.zero;
            }
        }

        // The shared explosion: fireball, shockwave, smoke, scorch and damage around the point.
        internal static void Blast(MC_AbilityCtx c, Vector3 at, float size, float dmg, float push,
            float big = 0f, DataHandler skip = null)
        {
            // Effect sizes grow with size. At size 0.8 there are round(5 + 4.8) = 10 smoke puffs
            // and round(6 + 4.8) = 11 streaks, and the scorch size is 0.4. The damage radius is
            // size + 0.5, so 1.3 at size 0.8.
            MC_FxPlus.Glow(at, Core, size * 1.4f, 0.1f, true);
            MC_Fx3.Fireball(at, size, Boom);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, size * 1.8f, A(Boom, 0.8f), 0.3f);
            MC_Vfx.Burst(at + Vector3.up * size * 0.3f, Smoke, Mathf.RoundToInt(5 + 6 * size),
                1.6f, 0.7f + 0.2f * size, 1.4f, -0.35f, size * 0.6f);
            MC_FxPlus.Streaks(at, Boom, Mathf.RoundToInt(6 + 6 * size), 10f, 0.3f, 0.06f, 0.6f);
            MC_Feel.Scar(MC_PFx.Ground(at), size * 0.5f, MC_Element.Fire);
            // A big above zero adds an impact frame, a longer hit stop, a heavier shake and a
            // flash on top; big 0 keeps the blast local.
            if (big > 0f)
            {
                MC_HeroFx.ImpactFrame(at, Boom, big);
                MC_Vfx.HitStop(0.04f + 0.08f * big);
                MC_CamShake.Shake(0.15f + 0.3f * big, 0.2f + 0.3f * big);
                MC_Vfx.Flash(at, Boom, 6f + 6f * big, 4f, 0.2f);
            }
            // Each foe in range except skip takes dmg once. He is knocked horizontally away from
            // the centre with strength push, and push × 0.4 is passed as Hurt's last value. A foe
            // standing exactly over the centre is pushed along world forward, because Flat falls
            // back to it.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, at, size + 0.5f))
            {
                if (f == skip) continue;
                MC_AnimeKit.Hurt(c, f, dmg, Flat(f.mainRig.position - at) * push, push * 0.4f);
            }
        }

        // A palm bursting in the blaster's own light.
        private static void PalmPop(Vector3 at, Vector3 dir, float size)
        {
            // Makes effects only: a glow, an air blast along dir and three smoke puffs, all scaled
            // by size. It shows recoil and thrust but deals no damage.
            MC_FxPlus.Glow(at, Core, 0.6f * size, 0.08f, true);
            MC_Fx3.AirBlast(at, dir, 1.2f * size, 35f, Boom, 0.4f * size);
            MC_Vfx.Burst(at, Smoke, 3, 1.0f, 0.4f * size, 0.8f, -0.3f, 0.1f);
        }

        // A standing flame on the ground that burns out on its own.
        private static void Burner(Vector3 ground, float seconds, float height, float width)
        {
            // Creates an empty object at ground, registers it with MC_UnitOps.world and runs
            // MC_FxPlus.Flames on it. The object is destroyed 1.5 s after the flames' stated
            // lifetime. The burner deals no damage; abilities that place burners hurt foes
            // separately.
            GameObject burner = new GameObject("MC_Burner");
            burner.transform.position = ground;
            MC_UnitOps.world.Add(burner);
            MC_FxPlus.Flames(burner.transform, Fire, seconds, 40f, height, width, 0.5f);
            UnityEngine.Object.Destroy(burner, seconds + 1.5f);
        }

        // Tips the hot/cold balance; while Phosphor lasts the cold side doesn't tip it.
        private static void Tip(MC_AbilityCtx c, int sign)
        {
            // Returns without tipping when the caster has no MC_HalfHalf. A negative (cold) sign
            // is also dropped while phosphor holds a future end time for this caster. A positive
            // sign always reaches half.Tip when the component exists.
            MC_HalfHalf half = MC_HalfHalf.Of(c.data);
            float until;
            if (half == null || (sign < 0 && phosphor.TryGetValue(c.data, out until) && Time.time < until)) return;
            half.Tip(sign);
        }

        // =============== ICE BUILDING BLOCKS
        private static Material IceMat()
        {
            // Built once from the Standard shader: an icy tint, high gloss, the transparent mode,
            // blend and depth-write properties with the premultiply keyword, a faint blue
            // emission, and render queue 3000. Every shard and frost plate shares this one
            // material, so changing it changes all the ice.
            if (iceMat == null)
            {
                iceMat = new Material(Shader.Find("Standard"));
                iceMat.color = new Color(0.74f, 0.9f, 1f, 0.82f);
                iceMat.SetFloat("_Glossiness", 0.96f);
                iceMat.SetFloat("_Metallic", 0.1f);
                iceMat.SetFloat("_Mode", 3f);
                iceMat.SetInt("_SrcBlend", 1);
                iceMat.SetInt("_DstBlend", 10);
                iceMat.SetInt("_ZWrite", 0);
                iceMat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                iceMat.EnableKeyword("_EMISSION");
                iceMat.SetColor("_EmissionColor", new Color(0.12f, 0.25f, 0.4f));
                iceMat.renderQueue = 3000;
            }
            return iceMat;
        }

        // Ten jagged crystal meshes, built once from a fixed seed.
        private static Mesh[] Shards()
        {
            // After the first call this returns the cached array. The fixed seed gives the same
            // ten shapes each time they are built. Shard and Armor add variety by picking one at
            // random and scaling it.
            if (shards != null) return shards;
            System.Random rng = new System.Random(4242);
            shards = new Mesh[10];
            for (int s = 0; s < shards.Length; s++)
            {
                // Side counts cycle through 4, 5, 6 and 7 as s rises. s % 5 == 3 makes shards 3
                // and 8 blunt, capped at height 0.82 instead of coming to a point at height 1.
                int sides = 4 + s % 4;
                float shoulder = 0.45f + (float)rng.NextDouble() * 0.35f;
                float taper = 0.55f + (float)rng.NextDouble() * 0.4f;
                Vector3 tip = new Vector3(((float)rng.NextDouble() - 0.5f) * 0.35f, 1f, ((float)rng.NextDouble() - 0.5f) * 0.35f);
                bool blunt = s % 5 == 3;
                List<Vector3> verts = new List<Vector3>();
                List<int> tris = new List<int>();
                Vector3[] bottom = new Vector3[sides];
                Vector3[] top = new Vector3[sides];
                for (int k = 0; k < sides; k++)
                {
                    // Each corner sits at its even share of the circle plus up to 0.3 of a step of
                    // jitter. Its radius is 0.85 to 1.15, halved, so the base spans roughly one
                    // unit before Shard scales it.
                    float ang = (k + (float)rng.NextDouble() * 0.3f) / sides * Mathf.PI * 2f;
                    float rad = 0.85f + (float)rng.NextDouble() * 0.3f;
                    bottom[k] = new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad) * 0.5f;
                    // The top ring shrinks the base by taper, is pulled a quarter of the way
                    // toward the tip's column, and is lifted to the shoulder height of 0.45 to
                    // 0.8. The result is a prism that leans toward the off-centre tip.
                    top[k] = Vector3.Lerp(bottom[k] * taper, new Vector3(tip.x, 0f, tip.z), 0.25f) + Vector3.up * shoulder;
                }
                Vector3 peak = blunt ? new Vector3(tip.x, 0.82f, tip.z) : tip;
                // Each side gets a wall quad from the base to the top ring, a triangle from the
                // top edge to the peak, and a base triangle to the origin, which closes the mesh.
                // Local y runs from 0 to about 1, so the object's y scale sets the shard's height.
                for (int k = 0; k < sides; k++)
                {
                    int next = (k + 1) % sides;
                    Quad(verts, tris, bottom[k], bottom[next], top[next], top[k]);
                    Tri(verts, tris, top[k], top[next], peak);
                    Tri(verts, tris, bottom[next], bottom[k], Vector3.zero);
                }
                Mesh mesh = new Mesh();
                mesh.SetVertices(verts);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                shards[s] = mesh;
            }
            return shards;
        }

        private static void Tri(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c)
        {
            // Each triangle gets three new vertices, with none shared, so RecalculateNormals gives
            // every face its own flat normal and the ice looks faceted. The corners are stored as
            // a, c, b, the reverse of the argument order; this sets which side Unity treats as the
            // front of the face. All wall, cap and base faces go through here, so they share that
            // convention.
            int first = verts.Count;
            verts.Add(a);
            verts.Add(c);
            verts.Add(b);
            tris.Add(first);
            tris.Add(first + 1);
            tris.Add(first + 2);
        }

        private static void Quad(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Splits the quad along the a–c diagonal into a, b, c and a, c, d. The corner order is
            // kept, so both halves face the same way.
            Tri(verts, tris, a, b, c);
            Tri(verts, tris, a, c, d);
        }

        // One ice shard that grows out of the ground, lasts, then shatters.
        internal static GameObject Shard(Vector3 ground, float height, float width, Vector3 lean, float life,
            bool solid = false, float grow = 0.12f)
        {
            // Returns the object at once while growth runs in its own coroutine. The shard is sunk
            // 0.05 below the ground point, tilted toward up + lean and spun to a random yaw. Its
            // width varies by 0.8 to 1.2 on each horizontal axis independently.
            Mesh[] bits = Shards();
            GameObject shard = new GameObject("MC_IceShard");
            shard.AddComponent<MeshFilter>().sharedMesh = bits[UnityEngine.Random.Range(0, bits.Length)];
            MeshRenderer mr = shard.AddComponent<MeshRenderer>();
            mr.sharedMaterial = IceMat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shard.transform.position = ground - Vector3.up * 0.05f;
            shard.transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3.up + lean).normalized)
                * Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            Vector3 size = new Vector3(width * UnityEngine.Random.Range(0.8f, 1.2f), height, width * UnityEngine.Random.Range(0.8f, 1.2f));
            // Starts almost flat, at y scale 0.01, and GrowShard raises it to the height kept in
            // size.
            shard.transform.localScale = new Vector3(size.x, 0.01f, size.z);
            MC_UnitOps.world.Add(shard);
            R.StartCoroutine(GrowShard(shard, size, life, solid, grow));
            return shard;
        }

        private static IEnumerator GrowShard(GameObject g, Vector3 size, float life, bool solid, float grow)
        {
            float t0 = Time.time;
            // Grows with an ease-out over grow seconds: f = 1 - (1 - f)², so halfway through the
            // time the shard is at 0.75 of its height. This loop and the later checks stop quietly
            // if the object has already been destroyed.
            while (g != null && Time.time < t0 + grow)
            {
                float f = (Time.time - t0) / grow;
                f = 1f - (1f - f) * (1f - f);
                g.transform.localScale = new Vector3(size.x, size.y * Mathf.Max(0.01f, f), size.z);
                yield return null;
            }
            if (g == null) yield break;
            g.transform.localScale = size;
            // a solid shard only gets a collider when no unit stands inside it
            if (solid && MC_PQ.Nearest(g.transform.position + Vector3.up * size.y * 0.5f, Mathf.Max(0.8f, size.x),
                false, Landfall.TABS.Team.Red, false) == null)
            {
                // The box is in the mesh's local space: a 0.8 cube centred at height 0.4. It
                // therefore scales with the transform to roughly the shard's width and height. The
                // nearby-unit test before it uses a radius of at least 0.8 around the shard's
                // middle.
                BoxCollider box = g.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.4f, 0f);
                box.size = new Vector3(0.8f, 0.8f, 0.8f);
            }
            // The wait subtracts the growth time, so the whole life stays close to life, and the
            // shard always stands at least 0.1 s. For example, life 1.6 with grow 0.12 leaves 1.48
            // s.
            yield return new WaitForSeconds(Mathf.Max(0.1f, life - grow));
            if (g == null) yield break;
            // The shatter burst is centred halfway up the shard along its own tilted up axis.
            // Taller shards give more particles: height 2 gives round(5 + 6) = 11.
            Vector3 mid = g.transform.position + g.transform.up * size.y * 0.5f;
            MC_Vfx.Burst(mid, A(Ice, 0.9f), Mathf.RoundToInt(5f + size.y * 3f), 4f, 0.15f, 0.6f, 1.2f, size.x * 0.5f);
            MC_FxPlus.Streaks(mid, Color.white, 4, 5f, 0.3f, 0.04f, 1.5f);
            UnityEngine.Object.Destroy(g);
        }

        // A clump of shards: one tall centre spike and smaller ones leaning out.
        internal static void Cluster(Vector3 ground, float scale, float life, Vector3 lean, bool solid = false,
            int min = 3, int max = 6)
        {
            // Random.Range with ints leaves out its upper bound, which is why max + 1 is passed.
            // min 3 and max 6 give 3 to 6 shards.
            int n = UnityEngine.Random.Range(min, max + 1);
            float spin = UnityEngine.Random.value * 360f;
            for (int i = 0; i < n; i++)
            {
                // Shards spread evenly around a random start angle with ±25° of jitter. Index 0 is
                // the centre spike: no offset, 1.1 to 1.5 × scale tall, barely leaning, and the
                // only one that may be solid. The others sit 0.3 to 0.85 × scale out, shorter, and
                // lean outward by 0.25 to 0.6. Each life varies by -0.15 to +0.25 around life.
                Vector3 v = Quaternion.Euler(0f, spin + i * 360f / n + UnityEngine.Random.Range(-25f, 25f), 0f) * Vector3.forward;
                float off = i == 0 ? 0f : UnityEngine.Random.Range(0.3f, 0.85f) * scale;
                float h = (i == 0 ? UnityEngine.Random.Range(1.1f, 1.5f) : UnityEngine.Random.Range(0.45f, 1f)) * scale;
                Shard(MC_PFx.Ground(ground + v * off), h, UnityEngine.Random.Range(0.35f, 0.6f) * scale,
                    lean + v * (i == 0 ? 0.1f : UnityEngine.Random.Range(0.25f, 0.6f)),
                    life + UnityEngine.Random.Range(-0.15f, 0.25f), solid && i == 0, 0.1f + UnityEngine.Random.value * 0.06f);
            }
            MC_FxPlus.GroundGlow(null, ground, A(Ice, 0.5f), 1.6f * scale, life);
            MC_Vfx.Burst(ground + Vector3.up * 0.2f, A(Color.white, 0.7f), 5, 2.5f, 0.2f, 0.5f, -0.2f, 0.4f * scale);
        }

        // Stun, tint icy, and hold the unit still for the duration.
        private static void Freeze(MC_AbilityCtx c, DataHandler d, float seconds)
        {
            // Stun, body tint and pinning all last seconds. The tint is skipped when the handler
            // has no unit, but the stun and the pin still apply.
            Stun(d, seconds);
            if (d.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(d.unit, new Color(0.7f, 0.88f, 1f), seconds, 0.7f, 0f, 0.5f));
            R.StartCoroutine(Hold(d, seconds));
        }

        private static IEnumerator Hold(DataHandler d, float seconds)
        {
            // Zeroes the rigs once per physics step until the time runs out or the unit dies.
            // Yielding WaitForFixedUpdate ties the pin to physics steps rather than to the frame
            // rate.
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                Pin(d);
                yield return new WaitForFixedUpdate();
            }
        }

        // =============== EXPLOSION
        private static IEnumerator Punches(MC_AbilityCtx c)
        {
            // Lasts at least 1 s and searches at least 1.5 ahead. Each pass looks for the nearest
            // unit around a point half the reach in front. A find brings a blast, a small backward
            // recoil and a 0.45 s wait; no find means another look after 0.15 s. The glove puffs
            // run for the same life.
            float life = Mathf.Max(1, c.duration);
            float reach = Mathf.Max(1.5f, c.radius);
            MC_Banner.Show("EXPLOSION PUNCHES", Boom);
            Pose(c, MC_PoseLib.Arch.Cradle, 0.1f, 0.3f, NPunches);
            PalmPop(RHand(c.data), Vector3.up, 1.0f);
            PalmPop(LHand(c.data), Vector3.up, 1.0f);
            // smoke at the gloves while the blowups chain
            if (c.data.rightHand != null) MC_FxPlus.Puffs(c.data.rightHand, A(Smoke, 0.5f), life, 8, 0.4f, 1.0f);
            if (c.data.leftHand != null) MC_FxPlus.Puffs(c.data.leftHand, A(Smoke, 0.5f), life, 8, 0.4f, 1.0f);
            float end = Time.time + life;
            int n = 0;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                DataHandler pick = MC_PQ.Nearest(c.Pos + c.Forward * reach * 0.5f, reach, true, c.Team, false);
                if (pick != null)
                {
                    Vector3 dir = Flat(pick.mainRig.position - c.Pos);
                    // n counts blows that landed, so every third one (n = 2, 5, 8, and so on) is
                    // an uppercut with big 0.3. The rest are plain jabs.
                    Pose(c, (n % 3 == 2) ? MC_PoseLib.Arch.Uppercut : MC_PoseLib.Arch.Jab, 0.04f, 0.1f, null);
                    // The blast sits 0.2 short of the target's chest, on the caster's side. Its
                    // damage radius of 1.3 also reaches foes standing close to the target.
                    Vector3 p = Chest(pick) - dir * 0.2f;
                    Blast(c, p, 0.8f, c.amount * Power(c), 4f, (n % 3 == 2) ? 0.3f : 0f);
                    MC_UnitOps.Impulse(c.data, -dir * 1.5f);
                    n++;
                    yield return new WaitForSeconds(0.45f);
                }
                else yield return new WaitForSeconds(0.15f);
            }
        }

        // =============== AP SHOT
        private static IEnumerator ApShot(MC_AbilityCtx c, DataHandler t)
        {
            // Roots the caster for 0.6 s and charges for 0.28 s. It then fires one non-piercing
            // Needle and waits for that needle to finish before ending.
            Pose(c, MC_PoseLib.Arch.Palm, 0.25f, 0.4f, NAp);
            MC_AnimeKit.Root(c, 0.6f);
            // the palm charges a white bead ...
            float t0 = Time.time;
            while (Time.time < t0 + 0.28f && MC_PFx.Alive(c.data))
            {
                Vector3 h = RHand(c.data);
                // The bead's size starts at 0.4 and grows by 2 per second, reaching about 0.96 by
                // the end of the charge. Each frame one streak spawns at a random point 0.6 from
                // the hand.
                MC_FxPlus.Glow(h, Core, 0.4f + (Time.time - t0) * 2f, 0.06f, true);
                MC_FxPlus.Streaks(h + UnityEngine.Random.onUnitSphere * 0.6f, Boom, 1, -4f, 0.15f, 0.03f, 0f);
                yield return null;
            }
            // If either side dies during the charge, the shot is cancelled with no recoil.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
            // ... fires, and the hand re-ignites with the recoil
            Vector3 from = RHand(c.data);
            Vector3 dir = (Chest(t) - from).normalized;
            PalmPop(from, dir, 1.4f);
            MC_UnitOps.Impulse(c.data, -Flat(dir) * 6f + Vector3.up);
            MC_CamShake.ShakeDir(dir, 0.12f, 0.15f);
            // The needle's range is the distance to the target's chest plus 4, never below 8: a
            // chest 6 away gives 10. The shot carries amount × Power, a blast size of at least 1.5
            // and big 0.6.
            yield return Needle(c, from, dir, Mathf.Max(8f, (Chest(t) - from).magnitude + 4f), 0.12f,
                c.amount * Power(c), Mathf.Max(1.5f, c.radius), 0.6f, false);
        }

        // A needle of white fire: the path hurts as it goes, and where it stops
        // it erupts in a blast.
        private static IEnumerator Needle(MC_AbilityCtx c, Vector3 from, Vector3 dir, float reach,
            float width, float dmg, float blast, float big, bool pierce = false)
        {
            // The needle moves 70 units a second, one frame's step at a time, so a 10-long needle
            // takes about 0.14 s. The loop never checks the caster, so a shot in flight still
            // finishes if he dies.
            float speed = 70f;
            float done = 0f;
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            while (done < reach)
            {
                float step = speed * Time.deltaTime;
                Vector3 seg0 = from + dir * done;
                Vector3 seg1 = from + dir * Mathf.Min(reach, done + step);
                // Two beams are drawn each frame: a wide orange one trailing 1.2 behind the
                // segment start, and a thin core trailing 0.4.
                MC_FxPlus.Beam(new Vector3[] { seg0 - dir * 1.2f, seg1 }, Boom, width, 0.08f, 0.7f);
                MC_FxPlus.Beam(new Vector3[] { seg0 - dir * 0.4f, seg1 }, Core, width * 0.45f, 0.06f, 0.7f);
                // Foes are gathered near the segment's far end, then kept only if their chest lies
                // under 0.6 from this frame's segment. The hit set stops a piercing needle from
                // striking the same foe again on later frames.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, seg1, 1.5f))
                {
                    if (hit.Contains(f)) continue;
                    if (MC_AnimeKit.SegDist(Chest(f), seg0, seg1) >= 0.6f) continue;
                    hit.Add(f);
                    if (pierce)
                    {
                        MC_AnimeKit.Hurt(c, f, dmg, dir * 2f, 0f);
                        MC_FxPlus.Glow(Chest(f), Core, 0.7f, 0.08f, true);
                        MC_Fx3.Punch(Chest(f), dir, Boom, 0.3f);
                    }
                    else
                    {
                        // A non-piercing needle is spent on the first foe it meets. A full blast
                        // goes off at his chest, which also catches anyone within blast + 0.5 of
                        // it, and the coroutine ends.
                        Blast(c, Chest(f), blast, dmg, 7f, big);
                        yield break;
                    }
                }
                done += step;
                yield return null;
            }
            // A non-piercing needle that reaches full range without a hit still erupts, at 0.7 of
            // the blast size and half the damage. A piercing needle simply stops there.
            if (!pierce) Blast(c, from + dir * reach, blast * 0.7f, dmg * 0.5f, 5f);
        }

        // =============== AP SHOT: AUTO CANNON (machine gun form)
        private static IEnumerator Auto(MC_AbilityCtx c, DataHandler t)
        {
            // Fires at least 2 shots, 0.09 s apart. The pose hold and the root both grow by 0.09 s
            // per shot, so 5 shots hold the pose 0.7 s and root him 0.85 s.
            int n = Mathf.Max(2, c.count);
            Pose(c, MC_PoseLib.Arch.Palm, 0.2f, 0.25f + n * 0.09f, NAuto);
            MC_AnimeKit.Root(c, 0.4f + n * 0.09f);
            yield return new WaitForSeconds(0.2f);
            float reach = Mathf.Max(6f, c.radius);
            int i = 0;
            while (i < n && MC_PFx.Alive(c.data))
            {
                Vector3 from = RHand(c.data);
                // Each shot re-aims at the target's chest while the target lives, otherwise along
                // forward. It then scatters by up to 2° of pitch and 3° of yaw.
                Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - from).normalized : c.Forward;
                dir = (Quaternion.Euler(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-3f, 3f), 0f) * dir);
                PalmPop(from, dir, 0.8f);
                MC_UnitOps.Impulse(c.data, -Flat(dir) * 1.2f);
                MC_CamShake.Shake(0.04f, 0.06f);
                // Each needle runs in its own coroutine, so shots overlap in flight rather than
                // waiting for one another. They pierce, with blast and big at zero, and strike
                // each foe at most once per shot.
                R.StartCoroutine(Needle(c, from, dir, reach, 0.07f, c.amount * Power(c), 0f, 0f, true));
                yield return new WaitForSeconds(0.09f);
                i++;
            }
        }

        // Explosion Propulsion: blast off along the aim toward the nemesis and land in a blast.
        private static IEnumerator Propel(MC_AbilityCtx c, DataHandler t)
        {
            // Works without a foe. With none, or with one closer than 3, he blasts the ground just
            // ahead for half damage and is thrown back and up instead of leaping.
            bool foe = MC_PFx.Alive(t);
            Vector3 dir = Aim(c, t);
            float range = foe ? (t.mainRig.position - c.Pos).magnitude : 0f;
            Pose(c, MC_PoseLib.Arch.Handstand, 0.1f, 0.6f, NPropel);
            MC_StayUpright.For(c.data, 1.2f);
            // no nemesis, or too close: the palms blast ahead and kick him back
            if (!foe || range < 3f)
            {
                for (int k = 0; k < 2; k++)
                {
                    PalmPop(RHand(c.data), dir, 1.3f);
                    PalmPop(LHand(c.data), dir, 1.3f);
                }
                Blast(c, c.Pos + dir * 0.8f, 1.0f, c.amount * 0.5f * Power(c), 6f);
                MC_UnitOps.Impulse(c.data, -dir * 11f + Vector3.up * 6f);
                yield break;
            }
            // The leap is the radius (at least 3), capped by the distance to the foe. With radius
            // 5 and the foe 8 away, the leap is 5 and lands 5 along the aim. With the foe 4 away,
            // it is 4 and lands 0.8 short of him. Either goal is 0.9 above the ground.
            float leap = Mathf.Min(Mathf.Max(3f, c.radius), range);
            Vector3 start = c.Pos;
            Vector3 goal = MC_PFx.Ground(t.mainRig.position - dir * 0.8f) + Vector3.up * 0.9f;
            if (range > leap) goal = MC_PFx.Ground(start + dir * leap) + Vector3.up * 0.9f;
            // both palms pop backwards and a blast marks the take-off
            PalmPop(RHand(c.data), -dir, 1.4f);
            PalmPop(LHand(c.data), -dir, 1.4f);
            // This take-off blast has zero damage and zero push, so it is effects only; foes
            // inside still get a Hurt call carrying zero.
            Blast(c, MC_PFx.Ground(start) + Vector3.up * 0.3f - dir * 0.5f, 0.8f, 0f, 0f);
            // Flight time and arc height grow with the leap. A leap of 5 takes 0.475 s and peaks
            // 1.95 above the straight line.
            float secs = 0.35f + leap * 0.025f;
            float t0 = Time.time;
            Vector3 prev = start;
            float nextPop = 0f;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / secs;
                Vector3 p = Vector3.Lerp(start, goal, f)
                    + Vector3.up * Mathf.Sin(f * Mathf.PI) * (1.2f + leap * 0.15f);
                // Each frame he is moved by the gap between his current position and the arc
                // point, passed through SafeOffset. The next frame measures the gap again, so
                // drift from one frame is taken up by the next.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, p - c.Pos));
                // A palm pop fires every 0.07 s, pointing backward along the last frame's path.
                if (Time.time > nextPop)
                {
                    nextPop = Time.time + 0.07f;
                    PalmPop(RHand(c.data), -(p - prev).normalized, 0.8f);
                }
                prev = p;
                yield return null;
            }
            Pose(c, MC_PoseLib.Arch.Land, 0.02f, 0.2f, null);
            // The landing blast goes 0.6 ahead of where he actually ended, not at the planned
            // goal. It has size 1.6 and big 0.5.
            Blast(c, MC_PFx.Ground(c.Pos) + Vector3.up * 0.4f + dir * 0.6f, 1.6f, c.amount * Power(c), 8f, 0.5f);
        }

        // "Explode Kill": palms blast him forward into the nemesis, then a big blast on contact.
        private static IEnumerator Ram(MC_AbilityCtx c, DataHandler t)
        {
            // Two backward palm pops start the rush. After 0.1 s he is moved toward the target's
            // chest for up to 0.7 s.
            Pose(c, MC_PoseLib.Arch.Guard, 0.12f, 0.5f, NRam);
            MC_StayUpright.For(c.data, 1.0f);
            PalmPop(RHand(c.data), -c.Forward, 1.5f);
            PalmPop(LHand(c.data), -c.Forward, 1.5f);
            yield return new WaitForSeconds(0.1f);
            float t0 = Time.time;
            while (Time.time < t0 + 0.7f && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                Vector3 d = Chest(t) - c.Pos;
                if (d.magnitude < 1.2f) break;
                // He moves 28 a second, and a step is capped so it never goes closer than 1.0 to
                // the chest. The loop breaks once he is within 1.2. For example, at 1.5 away the
                // step is min(0.5, 28 × deltaTime).
                Vector3 step = d.normalized * Mathf.Min(d.magnitude - 1.0f, 28f * Time.deltaTime);
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, step));
                // smoke and glow trail behind him
                MC_Vfx.Burst(c.Pos - d.normalized * 0.5f, Smoke, 2, 1f, 0.5f, 0.7f, -0.2f, 0.1f);
                MC_FxPlus.Glow(c.Pos - d.normalized * 0.6f, Boom, 0.9f, 0.08f, false);
                yield return null;
            }
            // The blast fires whenever the target still lives, even if the 0.7 s ran out before
            // contact. It has size at least 1.2 and big 0.9, and the recoil throws him back, away
            // from the target.
            if (MC_PFx.Alive(t))
            {
                Vector3 hit = Chest(t);
                Blast(c, hit, Mathf.Max(1.2f, c.radius), c.amount * Power(c), 10f, 0.9f);
                MC_UnitOps.Impulse(c.data, -Flat(t.mainRig.position - c.Pos) * 5f + Vector3.up * 3f);
            }
        }

        // "Blast Rush": a string of close palm blasts that pins the nemesis,
        // then a last blast from below that launches him.
        private static IEnumerator BlastRush(MC_AbilityCtx c, DataHandler t)
        {
            // At least 2 hits, 0.15 s apart. StayUpright covers 0.3 s plus 0.16 s per hit, so 4
            // hits give 0.94 s.
            int n = Mathf.Max(2, c.count);
            Pose(c, MC_PoseLib.Arch.HeroWalk, 0.1f, 0.15f * n, NBlastRush);
            MC_StayUpright.For(c.data, 0.3f + n * 0.16f);
            for (int i = 0; i < n && MC_PFx.Alive(c.data) && MC_PFx.Alive(t); i++)
            {
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                float gap = (t.mainRig.position - c.Pos).magnitude;
                // When the gap is over 1.4 he closes in, stopping 1.2 short and moving at most 2.5
                // per hit.
                if (gap > 1.4f)
                {
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, dir * Mathf.Min(gap - 1.2f, 2.5f)));
                }
                PalmPop(i % 2 == 0 ? RHand(c.data) : LHand(c.data), -dir, 0.7f);
                // Each hit blasts just in front of the target's chest. "mc_rush_pin" is set again
                // on every hit with a 0.25 s duration, longer than the 0.15 s gap between hits.
                Blast(c, Chest(t) - dir * 0.15f, 0.9f, c.amount * Power(c), 2f, 0.15f);
                MC_TimedBuff tb = MC_TimedBuff.For(t);
                if (tb != null) tb.Set("mc_rush_pin", 0.1f, -0.9f, 0f, 0.25f);
                yield return new WaitForSeconds(0.15f);
            }
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                // The finisher deals 2.5 × amount × Power at 0.3 below the chest. It then launches
                // the target with an upward impulse of 12 plus 3 away from the caster.
                Pose(c, MC_PoseLib.Arch.Uppercut, 0.05f, 0.3f, null);
                yield return new WaitForSeconds(0.06f);
                Vector3 at = Chest(t) - Vector3.up * 0.3f;
                Blast(c, at, 1.8f, c.amount * 2.5f * Power(c), 3f, 0.8f);
                MC_UnitOps.Impulse(t, Vector3.up * 12f + Flat(t.mainRig.position - c.Pos) * 3f);
                MC_FxPlus.Pillar(MC_PFx.Ground(at), Boom, 0.6f, 4f, 0.3f);
            }
        }

        // Stun Grenade: if a nemesis stands within throw reach, the grenade drops
        // on him; otherwise it lands just ahead on the ground.
        // Flare + shock ring + vision flicker, and they stop dead.
        private static IEnumerator StunGrenade(MC_AbilityCtx c, DataHandler t)
        {
            // The landing spot is chosen before the wind-up and is not updated, so a target that
            // moves during the charge can leave it. The spot is the target if within radius + 3,
            // otherwise 2 ahead; radius 2 reaches targets up to 5 away.
            Pose(c, MC_PoseLib.Arch.Overhead, 0.25f, 0.3f, NStun);
            Vector3 at = (MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < c.radius + 3f)
                ? t.mainRig.position : c.Pos + c.Forward * 2f;
            // The wait comes from MC_AnimeKit.Charge with base 0.25. Only the caster's death
            // cancels the flash.
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.25f));
            if (!MC_PFx.Alive(c.data)) yield break;
            float r = Mathf.Max(2f, c.radius);
            MC_Vfx.Flash(at + Vector3.up, Color.white, r * 3f, 8f, 0.6f);
            MC_FxPlus.Glow(at + Vector3.up, Color.white, r * 1.8f, 0.4f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, r * 1.2f, Color.white, 0.35f);
            MC_CamShake.FovPunch(8f, 0.3f);
            MC_PostFx.Make("Stun", 0, Color.white, 0f, 0f, Color.white, 0.6f, 0.1f).End(0.5f);
            // Every foe within r (at least 2) is hurt, pushed lightly outward, stunned for at
            // least 0.3 s and given a floating label.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, at, r))
            {
                MC_AnimeKit.Hurt(c, f, c.amount * Power(c), Flat(f.mainRig.position - at) * 2f, 0f);
                Stun(f, Mathf.Max(0.3f, c.duration));
                MC_FloatText.Show(f.mainRig.transform, "STUNNED", Color.white);
            }
        }

        // Cluster: a line of blasts walking out along the aim, growing as they go.
        private static IEnumerator Cluster(MC_AbilityCtx c, DataHandler t)
        {
            // Shares its name with the ice Cluster; C# picks between them by argument list. The
            // ability takes a context and a target, and the ice clump takes a ground point and a
            // scale.
            Pose(c, MC_PoseLib.Arch.Land, 0.15f, 0.4f, NCluster);
            MC_AnimeKit.Root(c, 0.5f);
            yield return new WaitForSeconds(0.15f);
            int n = Mathf.Max(2, c.count);
            Vector3 dir = Aim(c, t);
            // The line's length is the radius, shortened to the distance to a live target plus 1,
            // and never below 4. Radius 10 with a target 5 away gives 6.
            float len = Mathf.Max(4f, Mathf.Min(c.radius, MC_PFx.Alive(t)
                ? (t.mainRig.position - c.Pos).magnitude + 1f : c.radius));
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            for (int i = 1; i <= n && MC_PFx.Alive(c.data); i++)
            {
                float f = (float)i / n;
                // Blast i sits at i/n along the line, 0.4 above the ground, swinging up to 0.5
                // sideways by sin(i × 1.7). Size grows from 0.7 + 0.8/n up to 1.5 and push from 4
                // + 3/n up to 7, and only the last blast gets big 0.6. There is no hit set, so one
                // foe can be hit by several blasts.
                Vector3 at = MC_PFx.Ground(c.Feet + dir * len * f + side * Mathf.Sin(i * 1.7f) * 0.5f) + Vector3.up * 0.4f;
                Blast(c, at, 0.7f + 0.8f * f, c.amount * Power(c), 4f + 3f * f, i == n ? 0.6f : 0f);
                yield return new WaitForSeconds(0.07f);
            }
        }

        // Cluster Barrage: launch up, rain blasts across an area around the
        // nemesis, then finish with a Howitzer Impact.
        private static IEnumerator Barrage(MC_AbilityCtx c, DataHandler t)
        {
            // An upward impulse of 11 launches him. After 0.3 s blasts rain around a centre that
            // moves 30% of the way toward the target before each blast.
            Pose(c, MC_PoseLib.Arch.Handstand, 0.1f, 0.6f, NBarrage);
            MC_StayUpright.For(c.data, 3.0f);
            PalmPop(RHand(c.data), Vector3.down, 1.5f);
            PalmPop(LHand(c.data), Vector3.down, 1.5f);
            MC_UnitOps.Impulse(c.data, Vector3.up * 11f);
            yield return new WaitForSeconds(0.3f);
            Vector3 centre = t.mainRig.position;
            float r = Mathf.Max(2f, c.radius);
            int n = Mathf.Max(3, c.count);
            // The gap spreads the duration (at least 0.5 s) over n blasts, never below 0.04 s.
            // Duration 2 with 8 blasts gives 0.25 s each.
            float gap = Mathf.Max(0.04f, Mathf.Max(0.5f, c.duration) / n);
            for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
            {
                if (MC_PFx.Alive(t)) centre = Vector3.Lerp(centre, t.mainRig.position, 0.3f);
                // The points follow a spiral. Each turns 2.39996 radians past the last while the
                // radius grows with the square root of (i + 0.5)/n, so they fill the disc rather
                // than a ring. With r 2 and n 5 the radii run from about 0.63 to 1.90.
                float a = i * 2.39996f, rr = r * Mathf.Sqrt((i + 0.5f) / n);
                Vector3 at = MC_PFx.Ground(centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr)
                    + Vector3.up * UnityEngine.Random.Range(0.4f, 1.2f);
                MC_FxPlus.Beam(new Vector3[] { RHand(c.data), at }, A(Boom, 0.5f), 0.05f, 0.08f, 0.7f);
                Blast(c, at, 1.0f, c.amount * Power(c), 4f);
                // Each blast adds a small upward impulse to the caster.
                MC_UnitOps.Impulse(c.data, Vector3.up * 0.6f);
                yield return new WaitForSeconds(gap);
            }
            // then the finisher: the Howitzer, without a second launch
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data)) yield return Howitzer(c, t, false);
        }

        // Howitzer Impact: spin in the air wreathed in smoke, then drop onto the
        // nemesis in a big blast. With launch, the palms first rocket him upward.
        private static IEnumerator Howitzer(MC_AbilityCtx c, DataHandler t, bool launch)
        {
            // launch adds two downward palm pops and an impulse up and along the aim, then waits
            // 0.25 s before the spin.
            Pose(c, MC_PoseLib.Arch.Stomp, 0.1f, 0.9f, NHowitzer);
            MC_Banner.Show("HOWITZER IMPACT!", Boom);
            MC_StayUpright.For(c.data, 1.6f);
            if (launch)
            {
                PalmPop(RHand(c.data), Vector3.down, 1.6f);
                PalmPop(LHand(c.data), Vector3.down, 1.6f);
                MC_UnitOps.Impulse(c.data, Vector3.up * 10f + Aim(c, t) * 3f);
                yield return new WaitForSeconds(0.25f);
            }
            float t0 = Time.time;
            float spin = 0f;
            while (Time.time < t0 + 0.55f && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / 0.55f;
                // Over the 0.55 s the spin rate ramps from 900 to 2300 degrees a second. Two
                // opposite glows orbit at a radius shrinking from 1.3 to 0.8, moving from 0.3
                // above his centre to 0.3 below.
                spin += Time.deltaTime * (900f + 1400f * f);
                for (int k = 0; k < 2; k++)
                {
                    Vector3 dv = Quaternion.Euler(0f, spin + k * 180f, 0f) * Vector3.forward * (1.3f - 0.5f * f);
                    MC_FxPlus.Glow(c.Pos + dv + Vector3.up * (0.3f - 0.6f * f), k == 0 ? Boom : Core, 0.7f, 0.12f, false);
                }
                if (UnityEngine.Random.value < 0.4f) MC_Vfx.Burst(c.Pos, Smoke, 2, 2f, 0.5f, 0.8f, -0.2f, 0.6f);
                // Each frame adds an upward impulse of 9.81 × deltaTime, one frame of Earth
                // gravity, while he spins.
                MC_UnitOps.Impulse(c.data, Vector3.up * 9.81f * Time.deltaTime);
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            // The drop point is fixed here: the target's position, or the ground below him if the
            // target is dead. He is moved to 0.8 above it over 0.12 s.
            Vector3 goal = MC_PFx.Alive(t) ? t.mainRig.position : MC_PFx.Ground(c.Pos);
            Vector3 from = c.Pos;
            float d0 = Time.time;
            while (Time.time < d0 + 0.12f && MC_PFx.Alive(c.data))
            {
                Vector3 p = Vector3.Lerp(from, goal + Vector3.up * 0.8f, (Time.time - d0) / 0.12f);
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, p - c.Pos));
                MC_FxPlus.Glow(c.Pos, Boom, 1.2f, 0.1f, false);
                yield return null;
            }
            Vector3 p2 = MC_PFx.Ground(goal) + Vector3.up * 0.6f;
            float r = Mathf.Max(2f, c.radius);
            // Here the radius is at least 2 and the main blast has 0.7 of it as its size, so foes
            // within 0.7r + 0.5 are hurt once. The fireball, shockwave, pillar and smoke after it
            // are effects only.
            Blast(c, p2, r * 0.7f, c.amount * Power(c), 12f, 1f);
            MC_Fx3.Fireball(p2 + Vector3.up * 0.5f, r * 0.9f, Boom);
            MC_FxPlus.Shockwave(MC_PFx.Ground(p2), 0.5f, r * 2f, Boom, 0.5f);
            MC_FxPlus.Pillar(MC_PFx.Ground(p2), Boom, r * 0.4f, 6f, 0.4f);
            MC_Vfx.Burst(p2 + Vector3.up, Smoke, 30, 3f, 1.2f, 2f, -0.4f, r * 0.5f);
            MC_CamShake.FovPunch(10f, 0.4f);
        }

        // Grenade Gauntlet: the gauntlet clicks, charges, and fires a huge
        // cone of explosions down the aim that widens as it travels.
        private static IEnumerator Gauntlet(MC_AbilityCtx c, DataHandler t)
        {
            // The charge goes through MC_AnimeKit.Charge with base 0.35. The cone fires only if
            // the caster still lives, and the hand position is read again after the wait.
            Pose(c, MC_PoseLib.Arch.Palm, 0.35f, 0.6f, NGauntlet);
            MC_AnimeKit.Root(c, 1f);
            Vector3 hand = RHand(c.data);
            MC_FxPlus.Glow(hand, Core, 0.4f, 0.4f, true);
            MC_FloatText.Show(c.data.mainRig.transform, "*click*", Color.white);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.35f));
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 dir = Aim(c, t);
            float len = Mathf.Max(4f, c.radius);
            hand = RHand(c.data);
            MC_Fx3.FlameJet(hand, dir, len, 30f, Boom, 0.4f, 2.5f);
            MC_UnitOps.Impulse(c.data, -dir * 9f + Vector3.up * 2f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Six steps, 0.03 s apart, run along the aim. With length 8 the size is 0.8 + 2 × i/6,
            // from about 1.13 to 2.8; it sets both the effect scale and the hit radius. Unlike
            // Blast there is no scorch, and the hit set lets the whole cone damage each foe only
            // once.
            for (int i = 1; i <= 6; i++)
            {
                float f = i / 6f;
                Vector3 at = hand + dir * len * f;
                float size = 0.8f + len * 0.25f * f;
                MC_FxPlus.Glow(at, Core, size, 0.12f, i == 1);
                MC_Fx3.Fireball(at, size * 0.8f, Boom);
                MC_Vfx.Burst(at, Smoke, 6, 2f, 1f, 1.5f, -0.3f, size * 0.4f);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, at, size))
                {
                    if (hit.Add(foe)) MC_AnimeKit.Hurt(c, foe, c.amount * Power(c), dir * 14f, 4f);
                }
                if (i == 1)
                {
                    // Only the first step adds the hit stop, flash and impact frame, just past the
                    // hand.
                    Smack(hand + dir, Boom, 1f);
                    MC_HeroFx.ImpactFrame(hand + dir * 2f, Boom, 1f);
                }
                yield return new WaitForSeconds(0.03f);
            }
            MC_CamShake.ShakeDir(dir, 0.5f, 0.4f);
        }

        // Hellflame: a charge, then a sweeping arc of flame across the aim.
        private static IEnumerator Hellflame(MC_AbilityCtx c, DataHandler t)
        {
            // After the charge, the aim sweeps from -35° to +35° over 0.7 s. Flame jets and scorch
            // marks spawn every 0.08 s, while hits are checked every frame.
            Pose(c, MC_PoseLib.Arch.Firepal, 0.2f, 0.8f, NHellflame);
            MC_AnimeKit.Root(c, 1.0f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
            Vector3 dir = Aim(c, t);
            float reach = Mathf.Max(3f, c.radius);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float t0 = Time.time;
            float next = 0f;
            while (Time.time < t0 + 0.7f && MC_PFx.Alive(c.data))
            {
                float p = (Time.time - t0) / 0.7f;
                Vector3 d = Quaternion.Euler(0f, Mathf.Lerp(-35f, 35f, p), 0f) * dir;
                if (Time.time > next)
                {
                    next = Time.time + 0.08f;
                    MC_Fx3.FlameJet(RHand(c.data), d, reach, 14f, Fire, 0.25f, 1.2f);
                    MC_Feel.Scar(MC_PFx.Ground(c.Pos + d * reach * 0.7f), 0.6f, MC_Element.Fire);
                }
                foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos + d * reach * 0.5f, reach * 0.6f))
                {
                    Vector3 rel = f.mainRig.position - c.Pos;
                    // A foe is struck once per cast if his horizontal direction is within 18° of
                    // the current sweep angle and he is within reach. The burn is half the hit's
                    // strength and lasts at least 0.5 s.
                    if (Vector3.Angle(Flat(rel), d) < 18f && rel.magnitude < reach && hit.Add(f))
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount * Power(c), d * 4f, 1f);
                        MC_AnimeKit.Burn(c, f, c.amount * 0.5f * Power(c), Mathf.Max(0.5f, c.duration));
                    }
                }
                yield return null;
            }
        }

        // "Jet Burn": a rocket run at the nemesis, then a flaming strike on arrival.
        private static IEnumerator JetBurn(MC_AbilityCtx c, DataHandler t)
        {
            // Flame blasts out behind his feet. After 0.1 s he rockets toward the target at 26 a
            // second for up to 0.6 s.
            Pose(c, MC_PoseLib.Arch.Guard, 0.1f, 0.5f, NJet);
            MC_StayUpright.For(c.data, 1.0f);
            MC_Fx3.FlameJet(c.Feet, -c.Forward + Vector3.down * 0.3f, 3f, 25f, Fire, 0.3f, 1.2f);
            yield return new WaitForSeconds(0.1f);
            float t0 = Time.time;
            float range = Mathf.Max(3f, c.radius);
            Vector3 start = c.Pos;
            while (Time.time < t0 + 0.6f && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                Vector3 rel = t.mainRig.position - c.Pos;
                // The run stops when he is horizontally within 1.3 of the target, or once he is
                // more than the range (at least 3) from where he started.
                if (Vector3.ProjectOnPlane(rel, Vector3.up).magnitude < 1.3f) break;
                if ((c.Pos - start).magnitude > range) break;
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, Flat(rel) * 26f * Time.deltaTime));
                MC_FxPlus.Glow(c.Feet + Vector3.up * 0.3f, Fire, 1.2f, 0.12f, false);
                MC_Vfx.Burst(c.Feet + Vector3.up * 0.3f, Fire, 3, 3f, 0.3f, 0.4f, -0.3f, 0.2f);
                yield return null;
            }
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                // The strike lands only if he ended within 3 of the target. A run that stopped at
                // the range limit, or timed out farther away, ends with no damage.
                if ((t.mainRig.position - c.Pos).magnitude < 3f)
                {
                    Pose(c, MC_PoseLib.Arch.Jab, 0.02f, 0.25f, null);
                    Vector3 d = Flat(t.mainRig.position - c.Pos);
                    MC_AnimeKit.Hurt(c, t, c.amount * Power(c), d * 12f, 3f);
                    MC_AnimeKit.Burn(c, t, c.amount * 0.15f * Power(c), Mathf.Max(0.5f, c.duration));
                    MC_Fx3.Punch(Chest(t), d, Fire, 1.2f);
                    MC_Fx3.FlameJet(Chest(t) - d * 0.3f, d, 4f, 20f, Fire, 0.3f, 1.4f);
                    Smack(Chest(t), Fire, 0.8f);
                }
            }
        }

        // Hell Spider Lance: spinning rings close in on the hand while it charges,
        // then one thick beam of fire wrapped in three twisting strands.
        private static IEnumerator Lance(MC_AbilityCtx c, DataHandler t)
        {
            // Roots him for 0.9 s. During the 0.3 s charge, five short beams run from points
            // circling the aim axis into the hand. The points sit 72° apart, turn a further 400°
            // over the charge and close in from 1.2 to zero.
            Pose(c, MC_PoseLib.Arch.Donder, 0.3f, 0.5f, NLance);
            MC_AnimeKit.Root(c, 0.9f);
            Vector3 dir = Aim(c, t);
            float len = Mathf.Max(4f, c.radius);
            float t0 = Time.time;
            while (Time.time < t0 + 0.3f && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / 0.3f;
                Vector3 hand = RHand(c.data);
                for (int k = 0; k < 5; k++)
                {
                    Vector3 ho = Quaternion.AngleAxis(k * 72f + f * 400f, dir) * Vector3.up * (1.2f * (1f - f));
                    MC_FxPlus.Beam(new Vector3[] { hand + ho + dir * 0.5f, hand }, Fire, 0.04f, 0.05f, 0.7f);
                }
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 a = RHand(c.data);
            // The beam follows the horizontal aim, tilted toward the target's chest by a y
            // component clamped to ±0.3 before normalising, so it never points steeply. Its length
            // is the radius, at least 4.
            Vector3 b = a + new Vector3(dir.x, MC_PFx.Alive(t) ? Mathf.Clamp((Chest(t) - a).normalized.y, -0.3f, 0.3f) : 0f, dir.z).normalized * len;
            MC_FxPlus.Beam(new Vector3[] { a, b }, Fire, 0.35f, 0.35f, 0.7f);
            MC_FxPlus.Beam(new Vector3[] { a, b }, Core, 0.12f, 0.3f, 0.7f);
            for (int k = 0; k < 3; k++)
            {
                Vector3[] pts = new Vector3[12];
                // Three strands of 12 points wind around the beam at radius 0.25. Each turns 60°
                // per point and the strands are offset 120° from each other, so each strand turns
                // 660° over the length.
                for (int m = 0; m < 12; m++) pts[m] = Vector3.Lerp(a, b, m / 11f) + Quaternion.AngleAxis(m * 60f + k * 120f, dir) * Vector3.up * 0.25f;
                MC_FxPlus.Beam(pts, Fire, 0.05f, 0.3f, 0.7f);
            }
            Smack(a + dir, Fire, 0.6f);
            // Hits are instant and once per cast, on foes whose chest is under 0.9 from the beam.
            // The search radius of len × 0.6 around the midpoint is larger than half the beam's
            // length.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, (a + b) * 0.5f, len * 0.6f))
            {
                if (MC_AnimeKit.SegDist(Chest(f), a, b) >= 0.9f) continue;
                MC_AnimeKit.Hurt(c, f, c.amount * Power(c), dir * 6f, 1f);
                MC_AnimeKit.Burn(c, f, c.amount * 0.1f, Mathf.Max(0.5f, c.duration));
                MC_FxPlus.Glow(Chest(f), Core, 1.2f, 0.12f, true);
            }
        }

        // Hell Spider: thin lines of fire fan out from the hand and sweep down
        // across the ground ahead, hurting and burning whatever they cross.
        private static IEnumerator Spider(MC_AbilityCtx c, DataHandler t)
        {
            // Fires at least two lines of fire from one hand, spread evenly across 0.6 of the
            // reach sideways. Over 0.35 s their far ends sweep from 4 above the caster's height to
            // 0.5 below it.
            Pose(c, MC_PoseLib.Arch.Gun, 0.2f, 0.6f, NSpider);
            MC_AnimeKit.Root(c, 0.8f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
            int n = Mathf.Max(2, c.count);
            float reach = Mathf.Max(4f, c.radius);
            Vector3 dir = Aim(c, t);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float t0 = Time.time;
            while (Time.time < t0 + 0.35f && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / 0.35f;
                // The left hand fires when it exists and the caster has an MC_HalfHalf. Otherwise
                // RHand is used, with its chest-side fallback point.
                Vector3 hand = (c.data.leftHand != null && MC_HalfHalf.Of(c.data) != null) ? LHand(c.data) : RHand(c.data);
                for (int i = 0; i < n; i++)
                {
                    // u spreads the lines from -0.5 to 0.5; three lines give -0.5, 0 and 0.5.
                    float u = (i - (n - 1) * 0.5f) / Mathf.Max(1f, n - 1);
                    Vector3 far = c.Pos + dir * reach + side * u * reach * 0.6f + Vector3.up * Mathf.Lerp(4f, -0.5f, f);
                    MC_FxPlus.Beam(new Vector3[] { hand, far }, Fire, 0.05f, 0.06f, 0.7f);
                    MC_FxPlus.Beam(new Vector3[] { hand, far }, Core, 0.02f, 0.05f, 0.7f);
                    foreach (DataHandler ft in MC_AnimeKit.Foes(c, (hand + far) * 0.5f, reach * 0.6f))
                    {
                        // One hit set serves every line, so a foe crossed by several lines is hurt
                        // and burned only once.
                        if (MC_AnimeKit.SegDist(Chest(ft), hand, far) >= 0.6f || !hit.Add(ft)) continue;
                        MC_AnimeKit.Hurt(c, ft, c.amount * Power(c), Vector3.down * 2f, 0f);
                        MC_AnimeKit.Burn(c, ft, c.amount * 0.3f, Mathf.Max(0.5f, c.duration));
                        MC_FxPlus.Streaks(Chest(ft), Fire, 6, 5f, 0.3f, 0.05f, 0.5f);
                    }
                }
                yield return null;
            }
            // Afterwards each line leaves a scorch at 0.8 of the reach, spread across 0.5 of the
            // reach, slightly narrower than the lines.
            for (int i = 0; i < n; i++)
            {
                float u = (i - (n - 1) * 0.5f) / Mathf.Max(1f, n - 1);
                MC_Feel.Scar(MC_PFx.Ground(c.Pos + dir * reach * 0.8f + side * u * reach * 0.5f), 0.4f, MC_Element.Fire);
            }
        }

        // =============== FIRE WALL
        // A line of standing flames across the aim that burns anyone inside it.
        private static IEnumerator FireWall(MC_AbilityCtx c, DataHandler t)
        {
            // The wall is centred 70% of the way to a live target, otherwise 4 ahead, and lies
            // across the aim.
            Pose(c, MC_PoseLib.Arch.Land, 0.2f, 0.4f, NWall);
            yield return new WaitForSeconds(0.2f);
            Vector3 dir = Aim(c, t);
            Vector3 centre = MC_PFx.Alive(t)
                ? MC_PFx.Ground(Vector3.Lerp(c.Pos, t.mainRig.position, 0.7f)) : MC_PFx.Ground(c.Pos + dir * 4f);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float len = Mathf.Max(3f, c.radius);
            float secs = Mathf.Max(1f, c.duration);
            // There is one burner per 1.1 of length, clamped to 3..16. Length 6 gives round(5.45)
            // = 5 burners at -0.5, -0.25, 0, 0.25 and 0.5 of the length. Since n is at least 3,
            // the n - 1 divisor is never zero.
            int n = Mathf.Clamp(Mathf.RoundToInt(len / 1.1f), 3, 16);
            for (int i = 0; i < n; i++)
            {
                Vector3 at = MC_PFx.Ground(centre + side * ((float)i / (n - 1) - 0.5f) * len);
                Burner(at, secs, UnityEngine.Random.Range(2f, 3f), 0.6f);
                MC_Feel.Scar(at, 0.5f, MC_Element.Fire);
                if (i % 2 == 0) MC_Vfx.Burst(at + Vector3.up * 0.3f, Fire, 6, 4f, 0.3f, 0.5f, -0.6f, 0.2f);
                yield return new WaitForSeconds(0.02f);
            }
            float end = Time.time + secs;
            // Damage ticks every 0.5 s, on anyone within 1 of the wall's line, raised 1 off the ground. The ticks stop
            // early if the caster dies, but the flames keep burning.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // There is no hit set, so every foe inside the band takes half damage and a short
                // burn on each tick.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, len * 0.6f))
                {
                    if (MC_AnimeKit.SegDist(f.mainRig.position, centre + Vector3.up - side * len * 0.5f, centre + Vector3.up + side * len * 0.5f) >= 1f) continue;
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.5f * Power(c), dir * 2f, 0f);
                    MC_AnimeKit.Burn(c, f, c.amount * 0.2f, 1f);
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        // Fire and Ice Pincer: ice clumps close in from one side and flame jets
        // from the other, meeting at the nemesis in a burst of steam.
        private static IEnumerator Pincer(MC_AbilityCtx c, DataHandler t)
        {
            // Six steps run 0.06 s apart. At step i, u = i/5 brings an ice clump in from +side and
            // a flame jet in from -side, each w(1 - u) from the target, and they meet at him on
            // the last step. The centre follows the target while it lives.
            Pose(c, MC_PoseLib.Arch.Overhead, 0.25f, 0.8f, NPincer);
            MC_AnimeKit.Root(c, 1.0f);
            yield return new WaitForSeconds(0.2f);
            Vector3 centre = t.mainRig.position;
            Vector3 dir = Aim(c, t);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float w = Mathf.Max(2f, c.radius);
            int k = 6;
            for (int i = 0; i < k && MC_PFx.Alive(c.data); i++)
            {
                float u = (float)i / (k - 1);
                if (MC_PFx.Alive(t)) centre = t.mainRig.position;
                // The ice clumps grow from scale 0.7 to 1.0, lean toward the target, last 1.6 s
                // and are never solid.
                Cluster(MC_PFx.Ground(centre + side * w * (1f - u)), 0.7f + 0.3f * u, 1.6f, -side * 0.4f, false, 2, 3);
                Vector3 g = MC_PFx.Ground(centre - side * w * (1f - u));
                MC_Fx3.FlameJet(g + Vector3.up * 0.5f, side, 1.5f, 25f, Fire, 0.2f, 1.0f);
                MC_FxPlus.Glow(g + Vector3.up * 0.5f, Fire, 1.4f, 0.15f, false);
                yield return new WaitForSeconds(0.06f);
            }
            Vector3 p = MC_PFx.Ground(centre) + Vector3.up;
            MC_Vfx.Burst(p, Steam, 40, 5f, 1.0f, 1.6f, -0.3f, 1f);
            MC_FxPlus.Glow(p, Color.white, 3f, 0.2f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.4f, w, Ice, 0.4f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.3f, w * 0.8f, Fire, 0.4f);
            Smack(p, Color.white, 0.9f);
            // The final hit lands at wherever the centre last was, on foes within max(2, w/2),
            // lifting them. It uses c.amount as is.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, p, Mathf.Max(2f, w * 0.5f)))
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.up * 5f, 3f);
        }

        // Thermal Shock: a bolt of cold freezes the nemesis inside rising ice,
        // then a jet of flame bursts him out of it.
        private static IEnumerator Shock(MC_AbilityCtx c, DataHandler t)
        {
            // The cold half comes first. After 0.15 s, a lightning bolt and Freeze hold the target
            // for 0.8 s while six shards rise around him. 0.6 s later the left hand's flame jet
            // reaches his chest, and the hit lands 0.1 s after that.
            Pose(c, MC_PoseLib.Arch.Palm, 0.2f, 1.0f, NShock);
            MC_AnimeKit.Root(c, 1.2f);
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(t)) yield break;
            Vector3 at = MC_PFx.Ground(t.mainRig.position);
            MC_Vfx.Lightning(RHand(c.data), Chest(t), Ice, 0.06f, 0.2f, 6, 0.3f);
            Freeze(c, t, 0.8f);
            // ice shards rise around him before the shock lands
            for (int k = 0; k < 6; k++)
            {
                Vector3 v = Quaternion.Euler(0f, k * 60f + UnityEngine.Random.Range(-15f, 15f), 0f) * Vector3.forward;
                // The shards stand 0.6 out at roughly 60° steps and lean back in over him. They
                // live 0.9 s, slightly longer than the 0.7 s until the hit.
                Shard(MC_PFx.Ground(at + v * 0.6f), UnityEngine.Random.Range(1.4f, 2.2f), UnityEngine.Random.Range(0.45f, 0.7f), -v * 0.35f, 0.9f, false, 0.1f);
            }
            yield return new WaitForSeconds(0.6f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            Pose(c, MC_PoseLib.Arch.Jab, 0.04f, 0.3f, null);
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            // The jet's length is the distance from the left hand to the chest plus 1.
            MC_Fx3.FlameJet(LHand(c.data), (Chest(t) - LHand(c.data)).normalized, (Chest(t) - LHand(c.data)).magnitude + 1f, 12f, Fire, 0.3f, 1.6f);
            yield return new WaitForSeconds(0.1f);
            if (MC_PFx.Alive(t))
            {
                MC_AnimeKit.Hurt(c, t, c.amount, dir * 8f + Vector3.up * 3f, 3f);
                // the ice cracks off and the fire bursts through it from the inside
                MC_Vfx.Burst(Chest(t), Steam, 40, 4f, 1f, 1.5f, -0.3f, 0.8f);
                MC_Vfx.Burst(Chest(t), A(Ice, 0.9f), 30, 8f, 0.2f, 0.7f, 1.2f, 0.6f);
                MC_HeroFx.ImpactFrame(Chest(t), Fire, 0.8f);
                Smack(Chest(t), Color.white, 1.0f);
            }
        }

        // =============== VANISHING FIST
        private static IEnumerator Vanish(MC_AbilityCtx c, DataHandler t)
        {
            // He leaves a fiery afterimage and a backward jet. After 0.08 s he teleports through
            // the target.
            Pose(c, MC_PoseLib.Arch.PointBlade, 0.05f, 0.3f, NVanish);
            if (c.data.unit != null) MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(Fire, 0.6f), 0.5f);
            MC_Fx3.FlameJet(c.Feet, -c.Forward, 3f, 30f, Fire, 0.25f, 1.2f);
            MC_FxPlus.Glow(c.Pos, Fire, 2f, 0.2f, false);
            yield return new WaitForSeconds(0.08f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The landing point is 1.2 past the target on the far side: with the caster at the
            // origin and the target at (3, 0, 0), it is (4.2, 0, 0). The offset passes through
            // SafeOffset, and the trail beam is drawn to where he actually ended.
            Vector3 onto = t.mainRig.position + Flat(t.mainRig.position - c.Pos) * 1.2f;
            Vector3 was = c.Pos;
            MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, onto - c.Pos));
            MC_FxPlus.Beam(new Vector3[] { was, c.Pos }, A(Fire, 0.6f), 0.3f, 0.2f, 0.7f);
            MC_FxPlus.Glow(c.Pos, Fire, 2f, 0.2f, false);
            Pose(c, MC_PoseLib.Arch.Jab, 0.04f, 0.3f, null);
            yield return new WaitForSeconds(0.06f);
            if (MC_PFx.Alive(t))
            {
                Vector3 d = Flat(t.mainRig.position - c.Pos);
                MC_AnimeKit.Hurt(c, t, c.amount * Power(c), d * 12f, 3f);
                MC_AnimeKit.Burn(c, t, c.amount * 0.1f, 2f);
                MC_Fx3.Punch(Chest(t), d, Fire, 1.2f);
                Smack(Chest(t), Fire, 0.9f);
            }
        }

        // =============== FLAME FLIGHT
        private static IEnumerator Flight(MC_AbilityCtx c, DataHandler t)
        {
            // He flies along Aim at 13 a second for up to 1.1 s, or until he is the radius (at
            // least 3) from the start. He re-aims every frame, and after an upward kick of 5 he
            // gets one frame's gravity worth of upward impulse each frame.
            Pose(c, MC_PoseLib.Arch.Flight, 0.1f, 1.0f, NFlight);
            MC_StayUpright.For(c.data, 1.4f);
            float dist = Mathf.Max(3f, c.radius);
            Vector3 start = c.Pos;
            MC_UnitOps.Impulse(c.data, Vector3.up * 5f);
            float t0 = Time.time;
            float tick = 0f;
            while (Time.time < t0 + 1.1f && MC_PFx.Alive(c.data) && (c.Pos - start).magnitude < dist)
            {
                Vector3 d = Aim(c, t);
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, d * 13f * Time.deltaTime));
                MC_UnitOps.Impulse(c.data, Vector3.up * 9.81f * Time.deltaTime);
                MC_FxPlus.Glow(c.Feet, Fire, 1.4f, 0.1f, false);
                MC_Vfx.Burst(c.Feet, Fire, 2, 4f, 0.35f, 0.4f, 0.4f, 0.2f);
                if (Time.time > tick)
                {
                    // Every 0.2 s the ground under him is scorched, and foes within 2 take 0.2 ×
                    // amount × Power plus a burn. There is no hit set, so a foe that stays under
                    // him is hit on each tick.
                    tick = Time.time + 0.2f;
                    Vector3 g = MC_PFx.Ground(c.Pos);
                    MC_Feel.Scar(g, 0.6f, MC_Element.Fire);
                    MC_FxPlus.Shockwave(g, 0.2f, 1.5f, A(Fire, 0.6f), 0.25f);
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, g, 2f))
                        { MC_AnimeKit.Hurt(c, f, c.amount * 0.2f * Power(c), Vector3.zero, 0f); MC_AnimeKit.Burn(c, f, c.amount * 0.3f, 1.5f); }
                }
                yield return null;
            }
        }

        // =============== PLUS ULTRA BURN
        private static IEnumerator PlusUltra(MC_AbilityCtx c)
        {
            // Sets everything up and returns at once. The gauge's plusUntil, the body tint, the
            // flames and the "endeavor_plus" buff all last life (at least 1 s). Power reads
            // plusUntil from the unit's MC_HeatGauge to apply its 1.5 multiplier. Casting again
            // restarts the window from now.
            float life = Mathf.Max(1, c.duration);
            Pose(c, MC_PoseLib.Arch.Cradle, 0.4f, 0.5f, NPlus);
            MC_AnimeKit.Root(c, 0.6f);
            MC_Banner.Show("PLUS ULTRA!", Fire);
            MC_HeatGauge heat = MC_HeatGauge.Wear(c.data);
            if (heat != null) heat.plusUntil = Time.time + life;
            MC_FxPlus.Pillar(c.Feet, Fire, 1f, 5f, 0.6f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, Fire, 0.5f);
            MC_FxPlus.Flames(c.data.mainRig.transform, Fire, life, 60f, 2.6f, 0.7f, 0.6f);
            if (c.data.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(1f, 0.55f, 0.2f), life, 0.3f, 2f, 0.6f));
            MC_TimedBuff b = MC_TimedBuff.For(c.data);
            if (b != null) b.Set("endeavor_plus", 1.2f, 0.35f, 0.15f, life);
            MC_CamShake.Shake(0.2f, 0.4f);
            yield break;
        }

        // =============== PROMINENCE BURN
        // A charge that brightens from orange to white, then a huge beam of
        // flame from the chest that follows the aim for "Duration".
        private static IEnumerator Prominence(MC_AbilityCtx c, DataHandler t)
        {
            // A 0.6 s charge brightens from orange to near-white. A beam then fires from the chest
            // and re-aims every frame for the duration (at least 0.3 s). The root lasts 2.2 s in
            // all.
            Pose(c, MC_PoseLib.Arch.Firepal, 0.6f, 1.6f, NProminence);
            MC_AnimeKit.Root(c, 2.2f);
            MC_Banner.Show("PROMINENCE BURN", Core);
            MC_Feel.PlayBass(c.Pos);
            if (c.data.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, Core, 2f, 0.6f, 4f, 1f));
            float t0 = Time.time;
            while (Time.time < t0 + 0.6f && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / 0.6f;
                MC_FxPlus.Glow(Chest(c.data), Color.Lerp(Fire, Core, f), 1.5f + 2f * f, 0.08f, false);
                MC_FxPlus.Streaks(Chest(c.data) + UnityEngine.Random.onUnitSphere * 2.5f, Fire, 1, -6f, 0.2f, 0.05f, 0f);
                MC_CamShake.Shake(0.02f + 0.08f * f, 0.05f);
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            float len = Mathf.Max(5f, c.radius);
            float secs = Mathf.Max(0.3f, c.duration);
            // The post effect starts before the beam and is ended after it. Death mid-beam only
            // exits the loop, so End is still reached.
            MC_PostFx look = MC_PostFx.Make("Prominence", 10f, new Color(1f, 0.9f, 0.75f), 0f, 0f, new Color(1f, 0.6f, 0.2f), 0.4f, 0.1f);
            MC_HeroFx.ImpactFrame(Chest(c.data) + c.Forward * 2f, Fire, 1f);
            MC_CamShake.FovPunch(10f, 0.5f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float b0 = Time.time;
            float next = 0f;
            while (Time.time < b0 + secs && MC_PFx.Alive(c.data))
            {
                Vector3 dir = Aim(c, t);
                Vector3 a = Chest(c.data) + dir * 0.5f;
                Vector3 b = a + dir * len;
                // Three beams of width 2.2, 1.0 and 0.35 are stacked each frame, with fire on the
                // outside and white at the core. Every 0.1 s a flame jet, a shake and a scorch at
                // a random point along the length are added.
                MC_FxPlus.Beam(new Vector3[] { a, b }, Fire, 2.2f, 0.06f, 0.7f);
                MC_FxPlus.Beam(new Vector3[] { a, b }, Core, 1.0f, 0.06f, 0.7f);
                MC_FxPlus.Beam(new Vector3[] { a, b }, Color.white, 0.35f, 0.06f, 0.7f);
                if (Time.time > next)
                {
                    next = Time.time + 0.1f;
                    MC_Fx3.FlameJet(a, dir, len, 10f, Fire, 0.2f, 2f);
                    MC_Feel.Scar(MC_PFx.Ground(a + dir * len * UnityEngine.Random.value), 1f, MC_Element.Fire);
                    MC_CamShake.Shake(0.15f, 0.12f);
                }
                foreach (DataHandler f in MC_AnimeKit.Foes(c, (a + b) * 0.5f, len * 0.6f))
                {
                    // Foes whose chest comes within 1.6 of the beam are hit once per cast, with
                    // push 16. The beam turns with the aim, so anyone it sweeps over is caught.
                    if (MC_AnimeKit.SegDist(Chest(f), a, b) >= 1.6f || !hit.Add(f)) continue;
                    MC_AnimeKit.Hurt(c, f, c.amount * Power(c), dir * 16f, 5f);
                    MC_AnimeKit.Burn(c, f, c.amount * 0.05f, 4f);
                }
                yield return null;
            }
            look.End(0.5f);
            if (MC_PFx.Alive(c.data))
                MC_Vfx.Burst(Chest(c.data), Steam, 30, 2f, 0.9f, 2f, -0.4f, 0.8f);
        }

        // =============== ICE SPIKE LINE
        private static IEnumerator Spikes(MC_AbilityCtx c, DataHandler t)
        {
            // Roots him for 0.7 s. After 0.18 s, clumps are planted along the aim every 0.04 s.
            Pose(c, MC_PoseLib.Arch.Land, 0.2f, 0.5f, NSpikes);
            MC_AnimeKit.Root(c, 0.7f);
            yield return new WaitForSeconds(0.18f);
            Vector3 dir = Aim(c, t);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float len = Mathf.Max(4f, c.radius);
            // The clump count is len/1.6 rounded and clamped to 3..14. Length 8 gives 5 clumps,
            // 1.6 apart, swinging sideways by sin(i × 2.1) × 0.7 and growing from scale 0.8 to
            // 1.2.
            int n = Mathf.Clamp(Mathf.RoundToInt(len / 1.6f), 3, 14);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.5f, Ice, 0.3f);
            for (int i = 1; i <= n && MC_PFx.Alive(c.data); i++)
            {
                float f = (float)i / n;
                Vector3 at = MC_PFx.Ground(c.Feet + dir * len * f + side * Mathf.Sin(i * 2.1f) * 0.7f);
                Cluster(at, 0.7f + 0.5f * f, 2.2f + f, dir * 0.3f, false, 2, 4);
                // A foe within 1.6 of a clump is hurt, frozen for at least 0.3 s and encased by a
                // clump that lasts 0.3 s beyond the freeze. The hit set stops later clumps from
                // hitting him again.
                foreach (DataHandler ft in MC_AnimeKit.Foes(c, at, 1.6f))
                {
                    if (!hit.Add(ft)) continue;
                    MC_AnimeKit.Hurt(c, ft, c.amount, Vector3.up * 2f, 0f);
                    Freeze(c, ft, Mathf.Max(0.3f, c.duration));
                    Cluster(MC_PFx.Ground(ft.mainRig.position), 1.1f, Mathf.Max(0.5f, c.duration) + 0.3f, Vector3.zero, false, 3, 5);
                }
                yield return new WaitForSeconds(0.04f);
            }
        }

        // =============== ICE WALL (Heaven-Piercing)
        private static IEnumerator IceWall(MC_AbilityCtx c, DataHandler t, bool glacier)
        {
            // glacier selects the Heaven-Piercing form. It adds a longer charge and root and a
            // banner, and builds widening rows of tall solid shards that last 6 s instead of 3,
            // with stronger lift and a shake per row. Both forms share the same row loop.
            Pose(c, glacier ? MC_PoseLib.Arch.Crouch : MC_PoseLib.Arch.Land, glacier ? 0.4f : 0.2f, 0.6f, glacier ? NGlacier : NIceWall);
            MC_AnimeKit.Root(c, glacier ? 1.2f : 0.7f);
            if (glacier) { MC_Banner.Show("HEAVEN-PIERCING ICE WALL", Ice); MC_Feel.PlayBass(c.Pos); }
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, glacier ? 0.35f : 0.18f));
            Vector3 dir = Aim(c, t);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float len = Mathf.Max(4f, c.radius);
            float freeze = Mathf.Max(0.3f, c.duration);
            // One row per 1.4 of length, clamped to 3..16; length 7 gives 5 rows.
            int rows = Mathf.Clamp(Mathf.RoundToInt(len / 1.4f), 3, 16);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float life = glacier ? 6f : 3f;
            for (int i = 1; i <= rows && MC_PFx.Alive(c.data); i++)
            {
                float f = (float)i / rows;
                // The plain wall keeps width 2.5 with two clumps per row. The glacier widens from
                // 1.5 to 6.5 along its length, with round(w / 1.3) shards across clamped to 2..7,
                // so the last row at w 6.5 has 5. off runs from -0.5 to 0.5 across the row.
                float w = glacier ? 1.5f + 5f * f : 2.5f;
                int across = glacier ? Mathf.Clamp(Mathf.RoundToInt(w / 1.3f), 2, 7) : 2;
                for (int k = 0; k < across; k++)
                {
                    float off = across == 1 ? 0f : (float)k / (across - 1) - 0.5f;
                    Vector3 at = MC_PFx.Ground(c.Feet + dir * len * f + side * off * w + dir * UnityEngine.Random.Range(-0.4f, 0.4f));
                    if (glacier)
                    {
                        float h = UnityEngine.Random.Range(2.5f, 4.5f) * (0.6f + 0.6f * f);
                        // Each glacier spot gets a solid main shard leaning forward and outward,
                        // and 60% of the time a shorter shard nearby. The plain wall places solid
                        // clumps, where only the centre spike can get a collider.
                        Shard(at, h, UnityEngine.Random.Range(1.0f, 1.6f), dir * 0.35f + side * off * 0.4f, life + UnityEngine.Random.Range(0f, 1f), true, 0.15f);
                        if (UnityEngine.Random.value < 0.6f)
                            Shard(MC_PFx.Ground(at + UnityEngine.Random.insideUnitSphere * 0.9f), h * UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(0.6f, 1.0f), UnityEngine.Random.insideUnitSphere * 0.4f, life, false, 0.15f);
                    }
                    else Cluster(at, UnityEngine.Random.Range(0.9f, 1.3f), life, dir * 0.25f, true, 2, 4);
                }
                Vector3 row = MC_PFx.Ground(c.Feet + dir * len * f);
                // Foes within w × 0.6 + 1 of the row's centre point are hurt and frozen once per
                // cast.
                foreach (DataHandler ft in MC_AnimeKit.Foes(c, row, w * 0.6f + 1f))
                {
                    if (!hit.Add(ft)) continue;
                    MC_AnimeKit.Hurt(c, ft, c.amount, Vector3.up * (glacier ? 4f : 2f), 0f);
                    Freeze(c, ft, freeze);
                }
                if (glacier) MC_CamShake.Shake(0.12f, 0.1f);
                yield return new WaitForSeconds(glacier ? 0.05f : 0.035f);
            }
            MC_Vfx.Burst(c.Feet + dir * len * 0.5f + Vector3.up, A(Color.white, 0.6f), glacier ? 40 : 15, 3f, 0.6f, 1.2f, -0.2f, len * 0.3f);
        }

        // =============== ICE PRISON
        // A trail of ice crawls to the nemesis; where it reaches him a ring of tall shards cages him.
        private static IEnumerator Prison(MC_AbilityCtx c, DataHandler t)
        {
            // A trail of small shards leads from his feet toward the target. The target is then
            // frozen inside a ring of tall shards and, if still alive when the freeze ends, takes
            // a shattering hit.
            Pose(c, MC_PoseLib.Arch.Palm, 0.2f, 0.6f, NPrison);
            MC_AnimeKit.Root(c, 0.8f);
            Vector3 from = c.Feet;
            float dist = (t.mainRig.position - c.Pos).magnitude;
            // There is one trail shard per 1.2 of distance, clamped to 2..10, placed at i/trail
            // for i from 1 to trail - 1, so the trail stops short of the target. Distance 6 gives
            // 5, and 4 shards at 20% to 80% of the way.
            int trail = Mathf.Clamp(Mathf.RoundToInt(dist / 1.2f), 2, 10);
            for (int i = 1; i < trail && MC_PFx.Alive(t); i++)
            {
                Vector3 at = MC_PFx.Ground(Vector3.Lerp(from, t.mainRig.position, (float)i / trail));
                Shard(at, UnityEngine.Random.Range(0.25f, 0.5f), UnityEngine.Random.Range(0.25f, 0.4f), UnityEngine.Random.insideUnitSphere * 0.4f, 1.5f, false, 0.08f);
                MC_FxPlus.GroundGlow(null, at, A(Ice, 0.5f), 1.0f, 1.5f);
                yield return new WaitForSeconds(0.03f);
            }
            if (!MC_PFx.Alive(t)) yield break;
            float freeze = Mathf.Max(0.5f, c.duration);
            Vector3 p = MC_PFx.Ground(t.mainRig.position);
            Freeze(c, t, freeze);
            // The int Range leaves out 9, so the cage has 6 to 8 shards. They lean inward and last
            // exactly the freeze, at least 0.5 s.
            int n = UnityEngine.Random.Range(6, 9);
            for (int i = 0; i < n; i++)
            {
                Vector3 v = Quaternion.Euler(0f, i * 360f / n + UnityEngine.Random.Range(-12f, 12f), 0f) * Vector3.forward;
                Shard(MC_PFx.Ground(p + v * UnityEngine.Random.Range(0.55f, 0.8f)), UnityEngine.Random.Range(1.8f, 2.6f), UnityEngine.Random.Range(0.5f, 0.75f), -v * UnityEngine.Random.Range(0.25f, 0.45f), freeze, false, 0.12f);
            }
            Cluster(p, 0.6f, freeze, Vector3.zero, false, 3, 4);
            MC_FxPlus.Glow(p + Vector3.up, Ice, 2.5f, 0.3f, true);
            Smack(p + Vector3.up, Ice, 0.4f);
            float end = Time.time + freeze;
            while (Time.time < end && MC_PFx.Alive(t)) yield return null;
            // The closing hit comes only after the full freeze, polled every frame, and is skipped
            // if the target died.
            if (MC_PFx.Alive(t))
            {
                MC_AnimeKit.Hurt(c, t, c.amount, Vector3.up * 3f, 2f);
                MC_Vfx.Burst(Chest(t), A(Ice, 0.9f), 30, 7f, 0.2f, 0.7f, 1.2f, 0.8f);
                Smack(Chest(t), Ice, 0.6f);
            }
        }

        // =============== ICE RAMP / ICE SLIDE
        private static IEnumerator Ramp(MC_AbilityCtx c, DataHandler t, bool slide)
        {
            // Both forms arc him toward the target while shards rise beneath him. Ice Slide also
            // freezes foes along the path and keeps its shards 2.5 s instead of 1.8.
            Pose(c, MC_PoseLib.Arch.PointBlade, 0.1f, 1.0f, slide ? NSlide : NRamp);
            MC_StayUpright.For(c.data, 1.6f);
            float span = Mathf.Max(3f, c.radius);
            Vector3 dir = Aim(c, t);
            Vector3 start = c.Pos;
            // Travel is the horizontal distance to the target minus 1, capped at span (the radius,
            // at least 3) and at least 2. Flight takes 0.4 s plus 0.035 s per unit, so 6 units
            // take 0.61 s.
            float dist = Mathf.Min(span, Vector3.ProjectOnPlane(t.mainRig.position - c.Pos, Vector3.up).magnitude - 1f);
            dist = Mathf.Max(2f, dist);
            float secs = 0.4f + dist * 0.035f;
            float t0 = Time.time;
            float nextIce = 0f;
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / secs;
                // An arc: up off the ground, over, and back down onto the foe.
                float lift = Mathf.Sin(f * Mathf.PI) * (1.0f + dist * 0.12f);
                Vector3 d = start + dir * dist * f + Vector3.up * lift;
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, d - c.Pos));
                if (Time.time > nextIce)
                {
                    nextIce = Time.time + 0.035f;
                    Vector3 g = MC_PFx.Ground(c.Pos);
                    // A shard grows under him every 0.035 s, with a height that follows the
                    // current lift (at least 0.4). The shards therefore rise and fall with the
                    // arc, forming the ramp.
                    Shard(g, Mathf.Max(0.4f, lift + 0.4f), UnityEngine.Random.Range(0.7f, 1.1f), dir * 0.35f, slide ? 2.5f : 1.8f, false, 0.06f);
                    MC_Vfx.Burst(c.Feet, A(Color.white, 0.8f), 2, 3f, 0.2f, 0.4f, 0.4f, 0.2f);
                    if (slide)
                    {
                        // Ice Slide: any foe his path crosses over the ground is frozen solid.
                        foreach (DataHandler f2 in MC_AnimeKit.Foes(c, g, 2.2f))
                        {
                            // Each foe near the path is frozen once per cast and encased in a
                            // clump that lasts 0.3 s longer than the freeze.
                            if (!hit.Add(f2)) continue;
                            MC_AnimeKit.Hurt(c, f2, c.amount, Vector3.up * 2f, 0f);
                            Freeze(c, f2, Mathf.Max(0.3f, c.duration));
                            Cluster(MC_PFx.Ground(f2.mainRig.position), 1.0f, Mathf.Max(0.5f, c.duration) + 0.3f, Vector3.zero, false, 3, 4);
                        }
                    }
                }
                yield return null;
            }
            if (MC_PFx.Alive(c.data))
            {
                Pose(c, MC_PoseLib.Arch.Land, 0.02f, 0.2f, null);
                Vector3 g = MC_PFx.Ground(c.Pos);
                Cluster(g + dir, 1.2f, 2f, dir * 0.3f, false, 4, 6);
                MC_FxPlus.Shockwave(g, 0.3f, 3f, Ice, 0.4f);
                foreach (DataHandler f in MC_AnimeKit.Foes(c, g, 3f))
                {
                    MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - g) * 5f, 2f);
                    MC_TimedBuff cb = MC_TimedBuff.For(f); if (cb != null) cb.Set("todo_chill", 0.5f, -0.3f, 0f, 1.5f);
                }
                Smack(g + Vector3.up, Ice, 0.4f);
            }
        }

        // =============== FLAME JET DASH
        // A rocket dash along the aim, leaving burning flames on the ground behind.
        private static IEnumerator FlameDash(MC_AbilityCtx c, DataHandler t)
        {
            // Tries to cover span (the radius, at least 2) in 0.35 s; the per-frame offset is span
            // / 0.35 × deltaTime, so span 3 is about 8.6 a second. A jet from the left hand points
            // backward.
            Pose(c, MC_PoseLib.Arch.PointBlade, 0.08f, 0.4f, NFlameDash);
            MC_StayUpright.For(c.data, 0.8f);
            Vector3 dir = Aim(c, t);
            float span = Mathf.Max(2f, c.radius);
            MC_Fx3.FlameJet(LHand(c.data), -dir, 3.5f, 25f, Fire, 0.3f, 1.4f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float t0 = Time.time;
            float nextFire = 0f;
            while (Time.time < t0 + 0.35f && MC_PFx.Alive(c.data))
            {
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, dir * span / 0.35f * Time.deltaTime));
                MC_FxPlus.Glow(LHand(c.data), Fire, 1.2f, 0.08f, false);
                if (Time.time > nextFire)
                {
                    // A short burner is dropped 0.6 behind him every 0.06 s, each lasting the
                    // duration (at least 0.5 s). They are effects only; the damage comes from the
                    // contact check below.
                    nextFire = Time.time + 0.06f;
                    Burner(MC_PFx.Ground(c.Pos - dir * 0.6f), Mathf.Max(0.5f, c.duration), 1.2f, 0.4f);
                }
                foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 1.6f))
                {
                    if (!hit.Add(f)) continue;
                    MC_AnimeKit.Hurt(c, f, c.amount, dir * 6f + Vector3.up * 2f, 0f);
                    MC_AnimeKit.Burn(c, f, c.amount * 0.15f, Mathf.Max(0.5f, c.duration));
                    Smack(Chest(f), Fire, 0.3f);
                }
                yield return null;
            }
        }

        // =============== FLASHFIRE FIST
        // A white-cored fireball thrown at the nemesis; it homes a little and
        // explodes on the first foe it meets or at the end of its range.
        private static IEnumerator Flashfire(MC_AbilityCtx c, DataHandler t)
        {
            // Charges for 0.3 s with a left-hand glow shifting from orange to white, then throws
            // one ball and detonates it.
            Pose(c, MC_PoseLib.Arch.Jab, 0.3f, 0.4f, NFlashfire);
            MC_AnimeKit.Root(c, 0.7f);
            float t0 = Time.time;
            while (Time.time < t0 + 0.3f && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / 0.3f;
                MC_FxPlus.Glow(LHand(c.data), Color.Lerp(Fire, Core, f), 0.5f + f, 0.06f, false);
                MC_FxPlus.Streaks(LHand(c.data) + UnityEngine.Random.onUnitSphere, Fire, 1, -5f, 0.15f, 0.04f, 0f);
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 from = LHand(c.data);
            Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - from).normalized : c.Forward;
            float range = Mathf.Max(4f, c.radius);
            MC_UnitOps.Impulse(c.data, -Flat(dir) * 3f);
            // The ball: homes a little as it travels, glowing white cored in fire.
            float done = 0f;
            Vector3 p = from;
            while (done < range)
            {
                // Each frame the ball turns toward the target's chest by a slerp of 6 × deltaTime,
                // and it moves 32 a second. The loop never checks the caster, so the ball keeps
                // flying if he dies.
                if (MC_PFx.Alive(t)) dir = Vector3.Slerp(dir, (Chest(t) - p).normalized, 6f * Time.deltaTime);
                float step = 32f * Time.deltaTime;
                Vector3 seg = p + dir * step;
                MC_FxPlus.Glow(seg, Core, 0.9f, 0.06f, true);
                MC_FxPlus.Glow(seg, Fire, 1.6f, 0.1f, false);
                MC_FxPlus.Beam(new Vector3[] { seg - dir * 1.5f, seg }, Fire, 0.35f, 0.15f, 0.7f);
                MC_Vfx.Burst(seg, Fire, 2, 2f, 0.3f, 0.4f, -0.3f, 0.2f);
                DataHandler hitBy = null;
                // Any foe within 1.4 of the ball stops it. The loop breaks only after moving, so p
                // is the point where contact was found.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, seg, 1.4f)) { hitBy = f; break; }
                p = seg; done += step;
                if (hitBy != null) break;
                yield return null;
            }
            // DETONATE
            MC_Fx3.Fireball(p, 2f, Fire);
            MC_FxPlus.Glow(p, Core, 3f, 0.15f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.3f, 3.5f, Fire, 0.4f);
            MC_Feel.Scar(MC_PFx.Ground(p), 1.2f, MC_Element.Fire);
            Smack(p, Fire, 0.9f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, p, 2.2f))
            {
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - p) * 9f, 3f);
                MC_AnimeKit.Burn(c, f, c.amount * 0.1f, Mathf.Max(0.5f, c.duration));
            }
        }

        // =============== FROST ARMOUR
        // A shell of jagged ice plates around the body for the duration.
        private static IEnumerator Armor(MC_AbilityCtx c)
        {
            // Builds nine plates, 40° apart in yaw with random pitch, parented to the main rig so
            // they move with it. They are kept until the duration ends or he dies.
            float life = Mathf.Max(1f, c.duration);
            Pose(c, MC_PoseLib.Arch.FistSide, 0.2f, 0.4f, NArmor);
            // The ?. skips the buff when For returns null; the plates are still built.
            MC_TimedBuff.For(c.data)?.Set("todo_frost_armor", 0.9f, 0f, 0.6f, life);
            List<GameObject> shell = new List<GameObject>();
            Transform shield = c.data.mainRig.transform;
            Mesh[] bits = Shards();
            for (int i = 0; i < 9; i++)
            {
                GameObject p = new GameObject("MC_FrostPlate");
                p.AddComponent<MeshFilter>().sharedMesh = bits[UnityEngine.Random.Range(0, bits.Length)];
                MeshRenderer mr = p.AddComponent<MeshRenderer>();
                mr.sharedMaterial = IceMat(); mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                p.transform.SetParent(shield, false);
                Vector3 v = Quaternion.Euler(UnityEngine.Random.Range(-40f, 40f), i * 40f, 0f) * Vector3.forward;
                // Plates sit 0.25 out from the rig's centre, at a random height from -0.3 to 0.35.
                // They point outward and slightly up, at a quarter of a shard's width.
                p.transform.localPosition = v * 0.25f + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.35f);
                p.transform.localRotation = Quaternion.FromToRotation(Vector3.up, v + Vector3.up * 0.3f);
                p.transform.localScale = new Vector3(0.25f, UnityEngine.Random.Range(0.25f, 0.45f), 0.25f);
                MC_UnitOps.world.Add(p);
                shell.Add(p);
            }
            MC_FxPlus.Puffs(shield, A(Color.white, 0.4f), life, 6f, 0.5f, -0.2f);
            MC_Vfx.Burst(Chest(c.data), A(Ice, 0.8f), 20, 3f, 0.2f, 0.5f, -0.2f, 0.6f);
            float end = Time.time + life;
            while (Time.time < end && MC_PFx.Alive(c.data)) yield return new WaitForSeconds(0.2f);
            // The wait polls every 0.2 s, so the shell can outlast the duration or his death by up
            // to that long. Plates already destroyed are skipped as null.
            foreach (GameObject p in shell)
            {
                if (p == null) continue;
                MC_Vfx.Burst(p.transform.position, A(Ice, 0.9f), 4, 4f, 0.15f, 0.5f, 1.2f, 0.1f);
                UnityEngine.Object.Destroy(p);
            }
        }

        // =============== PHOSPHOR
        // Flame on one hand, frost on the other; while it lasts cold abilities don't tip the balance.
        private static IEnumerator Phosphor(MC_AbilityCtx c)
        {
            // Sets the phosphor end time that Tip checks. It then adds the buff and hand effects
            // for the same life (at least 1 s) and returns at once.
            float life = Mathf.Max(1f, c.duration);
            Pose(c, MC_PoseLib.Arch.Cradle, 0.3f, 0.4f, NPhosphor);
            // This is an indexer assignment, so a recast replaces the earlier end time rather than
            // throwing on a duplicate key.
            phosphor[c.data] = Time.time + life;
            MC_Banner.Show("PHOSPHOR", Fire);
            MC_TimedBuff.For(c.data)?.Set("todo_phosphor", 1.3f, 0.25f, 0f, life);
            if (c.data.leftHand != null) MC_FxPlus.Flames(c.data.leftHand, Fire, life, 25f, 0.8f, 0.2f, 0.3f);
            if (c.data.rightHand != null) MC_FxPlus.Puffs(c.data.rightHand, A(Color.white, 0.5f), life, 8f, 0.4f, -0.3f);
            if (c.data.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(1f, 0.6f, 0.45f), life, 0.2f, 1.5f, 0.4f));
            MC_Vfx.Burst(Chest(c.data), Steam, 25, 2f, 0.8f, 1.5f, -0.4f, 0.5f);
            yield break;
        }

        // =============== FLASHFREEZE HEATWAVE
        private static IEnumerator Heatwave(MC_AbilityCtx c, DataHandler t)
        {
            // Hits one zone cold, then hot: clumps and a 0.9 s freeze, then 0.75 s later a fire
            // burst that hurts everyone inside.
            Pose(c, MC_PoseLib.Arch.Overhead, 0.4f, 1.2f, NHeatwave);
            MC_AnimeKit.Root(c, 1.5f);
            MC_Banner.Show("FLASHFREEZE HEATWAVE", new Color(0.85f, 0.75f, 0.9f));
            // Centred on the nemesis when he is near enough, otherwise just ahead.
            float r = Mathf.Max(2f, c.radius);
            // The zone centres on the target when the target is within r + 8, otherwise it sits r
            // ahead. r is at least 2, so radius 2 reaches targets up to 10 away.
            Vector3 centre = (MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < r + 8f)
                ? MC_PFx.Ground(t.mainRig.position) : MC_PFx.Ground(c.Pos + c.Forward * r);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.25f));
            // Only foes inside at the end of the charge are frozen. The later damage uses a fresh
            // search at r + 0.5.
            List<DataHandler> caught = MC_AnimeKit.Foes(c, centre, r);
            // The ice races out across the whole zone first ...
            int n = Mathf.Clamp(Mathf.RoundToInt(r * 1.6f), 5, 14);
            for (int i = 0; i < n; i++)
            {
                float a = i * 2.39996f, rr = r * Mathf.Sqrt((i + 0.5f) / n);
                Vector3 at = MC_PFx.Ground(centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr);
                Cluster(at, UnityEngine.Random.Range(0.8f, 1.3f), 1f, Vector3.zero, false, 2, 4);
            }
            // The freeze lasts 0.9 s, so it ends shortly after the 0.75 s wait, around when the
            // fire lands.
            foreach (DataHandler f in caught) Freeze(c, f, 0.9f);
            MC_FxPlus.Shockwave(centre, 0.3f, r, Ice, 0.4f);
            yield return new WaitForSeconds(0.75f);
            if (!MC_PFx.Alive(c.data)) yield break;
            // ... then the hot half: white flame blooms through it and the ice bursts.
            MC_HeroFx.ImpactFrame(centre + Vector3.up, Fire, 1f);
            MC_Fx3.Fireball(centre + Vector3.up, r * 0.8f, Fire);
            MC_FxPlus.Glow(centre + Vector3.up, Core, r * 1.6f, 0.2f, true);
            MC_FxPlus.Shockwave(centre, 0.5f, r * 1.4f, Fire, 0.5f);
            MC_Vfx.Burst(centre + Vector3.up, Steam, 60, 5f, 1.2f, 2f, -0.3f, r * 0.5f);
            MC_Vfx.Burst(centre + Vector3.up, A(Ice, 0.9f), 40, 10f, 0.2f, 0.8f, 1.2f, r * 0.4f);
            MC_Vfx.HitStop(0.12f);
            MC_CamShake.Shake(0.5f, 0.5f);
            MC_CamShake.FovPunch(10f, 0.4f);
            // Damage uses c.amount as is, with push 10 outward from the centre and a 2 s burn.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, r + 0.5f))
            {
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - centre) * 10f, 5f);
                MC_AnimeKit.Burn(c, f, c.amount * 0.05f, 2f);
            }
        }
    }
}
