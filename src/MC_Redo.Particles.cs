/*
 * Builds short-lived particle effects and registers the named abilities with their handlers. Ps
 * creates a stopped, non-looping, world-space particle system with a fade, an optional size curve
 * and a material picked from a texture name. StretchRender and Dampen can then adjust that system,
 * and Fire emits it as a single burst, tracks it and schedules its destruction. Cone builds a
 * shared mesh once and caches it in the cone field. RegisterMixed and RegisterMob pass each
 * display name and a handler to Add, and most handlers start a coroutine from Mixed or Mob.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        /// <summary>
        /// Returns a configured system that is not playing. Particles come only from the burst Fire
        /// sets later, so the caller must call Fire on it.
        /// </summary>
        static UnityEngine.ParticleSystem Ps(string name, Vector3 at, Color a, Color b, float lifeMin,
            float lifeMax, float speedMin, float speedMax, float sizeMin, float sizeMax, float gravity,
            string tex, bool additive, AnimationCurve sizeCurve)
        {
            var go = new GameObject(name);
            // The hook is optional; when it is unset, tagging is skipped.
            MC_Hooks.TagFx?.Invoke(go);
            go.transform.position = at;
            var ps = go.AddComponent<UnityEngine.ParticleSystem>();
            // Unity only lets duration be changed while the system is stopped, so the system is
            // stopped and cleared before the main module is edited.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            // A 0.2 second run is enough because the only emission is a burst at time 0.
            main.duration = 0.2f;
            main.playOnAwake = false;
            // Each pair of constants makes Unity pick a per-particle value between min and max,
            // and the same applies to speed, size and rotation below.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // Rotation is in radians, so each particle starts at a random angle on the full
            // circle.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // This matches the upper clamp in Fire, so a full burst is never cut short by the
            // particle cap.
            main.maxParticles = 300;
            var em = ps.emission;
            // A rate of zero turns off continuous emission, leaving bursts as the only source of
            // particles.
            em.rateOverTime = 0;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Colour over lifetime multiplies the start colour. The gradient is white, so only its
            // alpha changes the result.
            col.color = new ParticleSystem.MinMaxGradient(FadeGradient());
            if (sizeCurve != null)
            {
                var sz = ps.sizeOverLifetime;
                sz.enabled = true;
                // A multiplier of 1 means the curve value is used as the size factor unchanged.
                sz.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
            }
            var rend = go.GetComponent<ParticleSystemRenderer>();
            var kind = additive ? MC_FxMat.Kind.Additive : MC_FxMat.Kind.AlphaBlend;
            // These two texture names go to Flipbook instead of using one shared material from
            // Get.
            if (tex == "smoke" || tex == "flame")
                MC_FxMat.Flipbook(ps, kind, tex);
            else
                rend.sharedMaterial = MC_FxMat.Get(kind, tex);
            // Shadows are turned off on both sides, so the effect neither casts nor receives them.
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Worked example: count 40 with a multiplier of 0.5 gives 20, which is passed to the
        /// budget with the effect's position. The result is clamped to 1..300, so even a budget of
        /// 0 still emits one particle, and the short cast cannot overflow. maxLife should cover the
        /// longest particle lifetime, or particles are destroyed while still visible.
        /// </summary>
        static void Fire(UnityEngine.ParticleSystem ps, int count, float maxLife)
        {
            int n = Mathf.Clamp(MC_FxBudget.Particles(
                Mathf.RoundToInt(count * MC_CombatHooks.Particles), ps.transform.position), 1, 300);
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
            ps.Play();
            MC_FxBudget.Track(ps.gameObject);
            // The 0.6 second margin after maxLife lets the last particles finish fading before the
            // object is removed.
            UnityEngine.Object.Destroy(ps.gameObject, maxLife + 0.6f);
        }

        // Velocity-stretched into a streak along its direction.
        static void StretchRender(UnityEngine.ParticleSystem ps, float velocityScale, float lengthScale)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // In stretch mode, streak length grows with speed times velocityScale, plus
            // lengthScale times the particle size.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = velocityScale;
            r.lengthScale = lengthScale;
        }

        /// <summary>
        /// Any particle speed above the limit is cut by the dampen fraction each frame.
        /// </summary>
        static void Dampen(UnityEngine.ParticleSystem ps, float limit, float dampen)
        {
            var lv = ps.limitVelocityOverLifetime;
            lv.enabled = true;
            // The limit is floored at 0.05, so a zero or negative value still gives a tiny allowed
            // speed.
            lv.limit = new ParticleSystem.MinMaxCurve(Mathf.Max(0.05f, limit));
            lv.dampen = dampen;
        }

        /// <summary>
        /// Alpha keys are 0 at birth, 1 at 6% of lifetime, 0.75 at half and 0 at death: a fast
        /// pop-in followed by a slow fade-out.
        /// </summary>
        static Gradient FadeGradient()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.06f),
                        new GradientAlphaKey(0.75f, 0.5f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Alpha rises from 0 to 0.9 at 70% of lifetime and ends at 0.2, so particles fade in late
        /// and are still faintly visible when they die.
        /// </summary>
        static Gradient FadeInGradient()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.7f),
                        new GradientAlphaKey(0.2f, 1f) });
            return g;
        }

        // A long cone, narrow at its origin and wide at the far end, fading in along its length.
        internal static Mesh Cone
        {
            get
            {
                // The mesh is built on the first read only; every later read returns the same
                // cached instance.
                if (cone == null)
                {
                    var v = new List<Vector3>(); var u = new List<Vector2>(); var ca = new List<Color>();
                    var tr = new List<int>();
                    // Five rings of 25 vertices give 125 vertices. The last vertex in each ring
                    // sits at the same position as the first, which lets the UVs wrap without a
                    // seam jump.
                    const int rings = 4, seg = 24;
                    for (int i = 0; i <= rings; i++)
                    {
                        float t = i / (float)rings;
                        for (int j = 0; j <= seg; j++)
                        {
                            float a = j / (float)seg * Mathf.PI * 2f;
                            // Radius and depth both equal t, so the apex is at the origin and the
                            // cone opens along negative Z to radius 1 at z = -1.
                            v.Add(new Vector3(Mathf.Cos(a) * t, Mathf.Sin(a) * t, -t));
                            // U runs along the length, and V wraps around the circumference three
                            // times.
                            u.Add(new Vector2(t, j / (float)seg * 3f));
                            // Alpha is t^1.5 × (1 − 0.6·t^8). It is 0 at the apex, about 0.35 at t
                            // = 0.5 and 0.61 at t = 0.75, then drops to 0.4 at the rim.
                            ca.Add(new Color(1f, 1f, 1f, Mathf.Pow(t, 1.5f) * (1f - Mathf.Pow(t, 8f) * 0.6f)));
                        }
                    }
                    for (int i = 0; i < rings; i++)
                        for (int j = 0; j < seg; j++)
                        {
                            // a is segment j on ring i, and b is the same segment on the next
                            // ring. For i = 0 and j = 0 this gives triangles (0,25,1) and
                            // (1,25,26), for 192 triangles in total.
                            int a = i * (seg + 1) + j, b = a + seg + 1;
                            tr.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                        }
                    cone = new Mesh
                    {
                        name = "MC_LookCone"
                    };
                    cone.SetVertices(v);
                    cone.SetUVs(0, u);
                    cone.SetColors(ca);
                    cone.SetTriangles(tr, 0);
                    // The vertices are set by hand, so the bounds must be recalculated for culling
                    // to work.
                    cone.RecalculateBounds();
                    // These flags keep the mesh out of the hierarchy and out of saved scenes, and
                    // stop scene unloads from destroying it, so the cached reference stays valid.
                    cone.hideFlags = HideFlags.HideAndDontSave;
                }
                return cone;
            }
        }

        // ======================================================================= mixed / unsorted

        static void RegisterMixed()
        {
            // Each display name is paired with a lambda that passes the context to a Mixed
            // coroutine. The second lambda parameter is not used by any entry here.
            Add("Water Wheel", (c, a) => R.StartCoroutine(Mixed.WaterWheel(c)));
            Add("Constant Flux", (c, a) => R.StartCoroutine(Mixed.ConstantFlux(c)));
            Add("Thunderclap - Sixfold", (c, a) => R.StartCoroutine(Mixed.Sixfold(c)));
            Add("Flame Breathing - Rengoku", (c, a) => R.StartCoroutine(Mixed.Rengoku(c)));
            Add("Hinokami Kagura", (c, a) => R.StartCoroutine(Mixed.Kagura(c)));
            Add("Sun Breathing - Thirteenth Form", (c, a) => R.StartCoroutine(Mixed.SunThirteen(c)));
            Add("Moon Breathing", (c, a) => R.StartCoroutine(Mixed.MoonBreathing(c)));
            Add("Butterfly Sting", (c, a) => R.StartCoroutine(Mixed.ButterflySting(c)));
            Add("Crazy Cutting", (c, a) => R.StartCoroutine(Mixed.CrazyCutting(c)));
            Add("Exploding Blood", (c, a) => R.StartCoroutine(Mixed.ExplodingBlood(c)));
            Add("Obscuring Clouds", (c, a) => R.StartCoroutine(Mixed.ObscuringClouds(c)));
            Add("Chainsaw Dash", (c, a) => R.StartCoroutine(Mixed.ChainsawDash(c)));
            Add("Chainsaw Form", (c, a) => R.StartCoroutine(Mixed.ChainsawForm(c)));
            Add("Blood Rush", (c, a) => R.StartCoroutine(Mixed.BloodRush(c)));
            Add("Blood Hammer", (c, a) => R.StartCoroutine(Mixed.BloodHammer(c)));
            Add("Blood Spear", (c, a) => R.StartCoroutine(Mixed.BloodSpear(c)));
            Add("Bang", (c, a) => R.StartCoroutine(Mixed.Bang(c)));
            Add("Control", (c, a) => R.StartCoroutine(Mixed.Control(c)));
            Add("Future Devil", (c, a) => R.StartCoroutine(Mixed.FutureDevil(c)));
            Add("Fox Devil", (c, a) => R.StartCoroutine(Mixed.FoxDevil(c)));
            Add("Gun Devil", (c, a) => R.StartCoroutine(Mixed.GunDevil(c)));
            Add("Devil Contract", (c, a) => R.StartCoroutine(Mixed.DevilContract(c)));
            Add("Bungee Gum", (c, a) => R.StartCoroutine(Mixed.BungeeGum(c)));
            Add("Chain Jail", (c, a) => R.StartCoroutine(Mixed.ChainJail(c)));
            Add("Emperor Time", (c, a) => R.StartCoroutine(Mixed.EmperorTime(c)));
            Add("Fishing Rod Cast", (c, a) => R.StartCoroutine(Mixed.FishingRod(c)));
            Add("Gon-san (Adult Form)", (c, a) => R.StartCoroutine(Mixed.GonSan(c)));
            Add("Gon-san Rock", (c, a) => R.StartCoroutine(Mixed.GonSanRock(c)));
            Add("Hundred-Type Guanyin", (c, a) => R.StartCoroutine(Mixed.Guanyin(c)));
            Add("Jajanken - First Comes Rock", (c, a) => R.StartCoroutine(Mixed.FirstComesRock(c)));
            Add("Jajanken - Paper", (c, a) => R.StartCoroutine(Mixed.Paper(c)));
            Add("Jajanken - Scissors", (c, a) => R.StartCoroutine(Mixed.Scissors(c)));
            Add("Needle Control", (c, a) => R.StartCoroutine(Mixed.NeedleControl(c)));
            Add("Nen - Ten and Ren", (c, a) => R.StartCoroutine(Mixed.TenAndRen(c)));
            Add("Skill Hunter", (c, a) => R.StartCoroutine(Mixed.SkillHunter(c)));
            Add("Zetsu Ambush", (c, a) => R.StartCoroutine(Mixed.Zetsu(c)));
            Add("Black Hole", (c, a) => R.StartCoroutine(Mixed.BlackHole(c)));
            Add("Blood Moon", (c, a) => R.StartCoroutine(Mixed.BloodMoon(c)));
            Add("Chrono Rift", (c, a) => R.StartCoroutine(Mixed.ChronoRift(c)));
            Add("Crystal Prison", (c, a) => R.StartCoroutine(Mixed.CrystalPrison(c)));
            Add("Dragon Spirit", (c, a) => R.StartCoroutine(Mixed.DragonSpirit(c)));
            Add("Earthquake Fissure", (c, a) => R.StartCoroutine(Mixed.Fissure(c)));
            Add("Meteor Shower", (c, a) => R.StartCoroutine(Mixed.MeteorShower(c)));
            Add("Phoenix Rebirth", (c, a) => R.StartCoroutine(Mixed.PhoenixRebirth(c)));
            Add("Soul Harvest", (c, a) => R.StartCoroutine(Mixed.SoulHarvest(c)));
            Add("Starfall Blade", (c, a) => R.StartCoroutine(Mixed.StarfallBlade(c)));
            Add("Stellar Detonation", (c, a) => R.StartCoroutine(Mixed.StellarDetonation(c)));
            Add("Void Rift", (c, a) => R.StartCoroutine(Mixed.VoidRift(c)));
        }

        // ========================================================================= mob abilities

        static void RegisterMob()
        {
            // Entries follow the same pattern as RegisterMixed, except for Dimple, Inspire and
            // Salt Splash, which call their methods directly instead of starting a coroutine.
            Add("Debris Storm", (c, a) => R.StartCoroutine(Mob.DebrisStorm(c)));
            Add("Psychic Lance", (c, a) => R.StartCoroutine(Mob.Lance(c)));
            Add("Psychic Barrier", (c, a) => R.StartCoroutine(Mob.Barrier(c)));
            Add("Telekinetic Throw", (c, a) => R.StartCoroutine(Mob.Throw(c)));
            Add("Crushing Pressure", (c, a) => R.StartCoroutine(Mob.Pressure(c)));
            Add("Psychic Grasp", (c, a) => R.StartCoroutine(Mob.Grasp(c)));
            Add("Psychic Hold", (c, a) => R.StartCoroutine(Mob.Hold(c)));
            Add("Spoon Bend", (c, a) => R.StartCoroutine(Mob.SpoonBend(c)));
            Add("Colossal Steam", (c, a) => R.StartCoroutine(Mob.Steam(c)));
            Add("ODM Gear", (c, a) => R.StartCoroutine(Mob.Odm(c)));
            Add("Titan Hardening", (c, a) => R.StartCoroutine(Mob.Hardening(c)));
            Add("Jajanken - Rock", (c, a) => R.StartCoroutine(Mob.JajankenRock(c)));
            Add("Serious Punch", (c, a) => R.StartCoroutine(Mob.SeriousPunch(c)));
            Add("Titan Shift", (c, a) => R.StartCoroutine(Mob.TitanShift(c)));
            Add("Body Improvement Club", (c, a) => R.StartCoroutine(Mob.BodyClub(c)));
            Add("Dimple", (c, a) => Mob.DimpleSpirit.Summon(c));
            Add("Inspire", (c, a) => Mob.Inspire(c));
            Add("Lend Power", (c, a) => R.StartCoroutine(Mob.Lend(c)));
            Add("Muscle Flex", (c, a) => R.StartCoroutine(Mob.Flex(c)));
            Add("Possession", (c, a) => R.StartCoroutine(Mob.Possess(c)));
            Add("Power Steal", (c, a) => R.StartCoroutine(Mob.Steal(c)));
            Add("Salt Splash", (c, a) => Mob.Salt(c));
            Add("Spirit Absorption", (c, a) => R.StartCoroutine(Mob.Absorb(c)));
            Add("Spirit World", (c, a) => R.StartCoroutine(Mob.SpiritWorld(c)));
            Add("Talk Down", (c, a) => R.StartCoroutine(Mob.TalkDown(c)));
            Add("???%", (c, a) => R.StartCoroutine(Mob.Unknown(c)));
            // Classic also receives the same string it is registered under.
            Add("Mob 100% (Classic)", (c, a) => R.StartCoroutine(Mob.Classic(c, "Mob 100% (Classic)")));
            Add("Psychic Catch", (c, a) => R.StartCoroutine(Mob.Catch(c)));
            Add("Energy Sphere", (c, a) => R.StartCoroutine(Mob.Sphere(c)));
            Add("Explosive Spirals", (c, a) => R.StartCoroutine(Mob.Spirals(c)));
            Add("Psychic Vortex", (c, a) => R.StartCoroutine(Mob.Vortex(c)));
            Add("Teleport Flurry", (c, a) => R.StartCoroutine(Mob.Flurry(c)));
        }

        /// <summary>
        /// Lets other code start Classic under any name, not only the one registered above.
        /// </summary>
        internal static void MobClassic(MC_AbilityCtx c, string n) => R.StartCoroutine(Mob.Classic(c, n));
    }
}
