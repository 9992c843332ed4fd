using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using GarneNo.Database;

namespace GarneNo
{
    // Unique shooting, sound and tuning for every weapon model.
    // The models are already imbued;
    // these reshape HOW each one fires, how long it takes, and what it sounds like .
    public static class MC_Guns2Fx
    {
        /// <summary>
        /// Sample rate of every synthesised clip. Sample counts and the t values in Make are all
        /// measured against it.
        /// </summary>
        private const int Rate = 22050;

        // ---- how a shot reads ( muzzle flash · impact sparks ) ---------------
        //   One small, player-scaled burst—never enough to drown a fight
        public static void Muzzle(Vector3 at, Vector3 dir, Color colour, float size)
        {
            // When the budget refuses, the whole burst is skipped, including the light flash.
            if (!MC_FxBudget.Allow()) return;
            if (MC_FxStyle.IsCel(MC_FxStyle.Family.Gun))
                MC_FxStyle.Impact(at, colour, size * 0.6f, dir, MC_FxStyle.Family.Gun);  // pop + forward ring
            else
            {
                MC_FxPlus.Glow(at, MC_FxPlus.Hot(colour, 0.5f), size * 0.55f, 0.08f, true);
                MC_FxPlus.Streaks(at + dir * 0.1f, colour,
                    Mathf.RoundToInt(4f * size * MC_CombatHooks.Particles), 9f * size, 0.16f, 0.05f * size, 0.3f);
            }
            MC_Vfx.Flash(at, colour, 4f * size, 2.5f * size, 0.08f);
        }

        public static void Sparks(Vector3 at, Color colour, int count)
        {
            // At least one streak always shows, however low the particle setting.
            MC_FxPlus.Streaks(at, colour, Mathf.Max(1, Mathf.RoundToInt(count * MC_CombatHooks.Particles)),
                5f, 0.25f, 0.035f, 1.5f);
        }

        // a pistol "warning shot" of light before you let fly ( charges + lightning )
        public static void ChargeGlow(Vector3 at, Color colour, float k)
        {
            if (!MC_FxBudget.Allow()) return;
            // As k goes 0..1, alpha rises from 0.35 to 0.85 and size from 0.12 to 0.67.
            MC_FxPlus.Glow(at, new Color(colour.r, colour.g, colour.b, 0.35f + 0.5f * k),
                0.12f + 0.55f * k, 0.12f, k > 0.6f);
            // Lightning is a per-call chance: 50% at full charge and none at zero.
            if (UnityEngine.Random.value < 0.5f * k)
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * (0.25f + 0.45f * k), colour,
                    0.02f, 0.08f, 4, 0.1f);
        }

        // ---- generic hitscan beams --------------------------------------------
        public static void Beam(Vector3 from, Vector3 to, Color colour, float width)
        {
            MC_CelBeam cel = MC_FxStyle.Beam(colour, width, MC_FxStyle.Family.Gun);    // cel: ribbon + beads
            // Without a cel beam, two line beams are drawn instead: the colour, with a white core
            // at 35% width.
            if (cel != null)
                MC_KitRunner.Instance.StartCoroutine(CelBeamRun(cel, from, to));
            else
            {
                MC_FxPlus.Beam(new[] { from, to }, colour, width, 0.28f, 0.7f);
                MC_FxPlus.Beam(new[] { from, to }, Color.white, width * 0.35f, 0.18f, 0.7f);
            }
            MC_FxPlus.Glow(to, MC_FxPlus.Hot(colour, 0.5f), 1.1f, 0.3f, true);
            MC_Vfx.Flash(from, colour, 9f, 4f, 0.15f);
        }

        private static IEnumerator CelBeamRun(MC_CelBeam beam, Vector3 from, Vector3 to)
        {
            const float life = 0.3f;
            float t = 0f;
            while (t < life)
            {
                t += Time.deltaTime;
                beam.Tick(from, to, 1f);
                // t can overshoot life on the last frame, so the fade is clamped to 1.
                beam.Fade(Mathf.Clamp01(t / life));
                yield return null;
            }
            beam.Done();
        }

        // screen flash for a Summoning ability ( rate-limited )
        private static float lastScreenFlash;
        public static void ScreenFlash(Color colour, float alpha, float seconds)
        {
            // Unscaled time keeps the limit working under slow motion or pause. Flashes within 0.4
            // s are dropped, not queued.
            if (Time.unscaledTime - lastScreenFlash < 0.4f) return;
            lastScreenFlash = Time.unscaledTime;
            MC_CombatHud.Flash(colour, alpha, seconds);
        }

        // ---- a live cone of flame  ( Flamethrower is held to FIRE ) -----------
        //   One burst of living fire dragging in a true cone ahead of the muzzle
        public static ParticleSystem FlameJet(Transform muzzle, Color colour, float range, float halfAngle)
        {
            GameObject go = new GameObject("MC_FlameJet");
            // Parenting with local values kept, then zeroing, sets the jet exactly on the muzzle
            // and along its forward.
            go.transform.SetParent(muzzle, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Starts from a stopped, empty system so it first runs with the settings below when
            // Play is called.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            float life = 0.55f;
            var m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life);
            // The speed is tied to the lifetime so a flame travels roughly the range before dying.
            // Example: range 5 over 0.55 s gives 7.3 to 9.5 m/s.
            m.startSpeed = new ParticleSystem.MinMaxCurve(range / life * 0.8f, range / life * 1.05f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            m.startColor = new ParticleSystem.MinMaxGradient(MC_FxPlus.Hot(colour, 0.5f), colour);
            m.gravityModifier = -0.15f;                       // flame rises a touch as it burns
            // World space leaves flames already emitted behind when the muzzle swings, so the jet
            // drags.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 220;

            var em = ps.emission;
            // Play emits nothing at this rate. Particles only come once the caller raises the rate
            // or emits them itself.
            em.rateOverTime = 0f;

            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            // The cone is narrower than the given half-angle and held to 2°–40°. Example: 30 gives
            // 21.
            sh.angle = Mathf.Clamp(halfAngle * 0.7f, 2f, 40f);
            sh.radius = 0.05f;

            var col = ps.colorOverLifetime;                    // white-hot → embers → dies out
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.95f, 0.7f), 0f),
                        new GradientColorKey(Color.white, 0.4f),
                        new GradientColorKey(new Color(0.9f, 0.4f, 0.2f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            var sz = ps.sizeOverLifetime;                      // grows as it travels
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.5f, 1.0f), new Keyframe(1f, 1.9f)));

            var nz = ps.noise;                                 // it licks and whirls as it travels
            nz.enabled = true;
            nz.strength = 0.5f;
            nz.frequency = 1.4f;
            nz.scrollSpeed = 1.6f;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            if (MC_FxMat.Has("flame"))
            {
                pr.renderMode = ParticleSystemRenderMode.Billboard;   // camera-facing sprite
                MC_FxMat.Flipbook(ps, MC_FxMat.Kind.Flame, "flame");
                m.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            }
            else
            {
                pr.renderMode = ParticleSystemRenderMode.Stretch;     // soft sparks dragged by the cone
                pr.velocityScale = 0.1f;
                pr.lengthScale = 1.3f;
                pr.material = MC_Vfx.Additive;
            }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            ps.Play();
            return ps;
        }

        // ---- gunshot sound, synthesised once and cached --------------------
        //   "boom"  percussive crack + low thump ( revolver / shotgun )
        //   "crack" the same, cut short           ( railgun / overture )
        //   "whoosh" noisy airy swoosh            ( grenade / gravity )
        //   "whirr" rotor + noise                 ( minigun spin-up / loop )
        //   "whine" high warbling whine           ( plasma / tesla charge )
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        public static float Volume
        {
            // No volume setting means full volume. The setting is a percent.
            get { return MC_CombatHooks.AbilitySoundVolume == null ? 1f
                    : MC_CombatHooks.AbilitySoundVolume.Value / 100f; }
        }

        public static bool SoundOn { get { return MC_CombatHooks.On(MC_CombatHooks.AbilitySounds, true); } }

        public static AudioClip Clip(string type)
        {
            AudioClip c;
            // A Unity object that has been destroyed compares equal to null, so a lost clip is
            // built again instead of being handed back dead.
            if (clips.TryGetValue(type, out c) && c != null) return c;
            c = Make(type);
            clips[type] = c;
            return c;
        }

        private static AudioClip Make(string type)
        {
            // "crack" is 0.7 s, which is 15435 samples. Every other type is one second, 22050
            // samples.
            int n = type == "crack" ? Mathf.RoundToInt(Rate * 0.7f) : Rate;
            var data = new float[n];
            // The noise generator is seeded from the type name, so each sound type gets its own
            // noise, and the cache means this runs once per type.
            var rnd = new System.Random(type.GetHashCode());
            float lp = 0f, lp2 = 0f;                         // one-pole low-pass states
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)(rnd.NextDouble() * 2 - 1); // raw noise, roughly -1..1
                float s;
                switch (type)
                {
                    case "whirr":                            // spinning rotor over a steady hiss
                        s = Mathf.Sin(2f * Mathf.PI * 90f * t) * 0.45f
                          + Mathf.Sin(2f * Mathf.PI * 180f * t) * 0.25f
                          + Mathf.Sin(2f * Mathf.PI * 270f * t) * 0.12f;
                        // Mathf.Sign gives +1 or −1, so the gain jumps between 1.0 and 0.4 at 24
                        // Hz.
                        s *= 0.7f + 0.3f * Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 24f * t));  // blade flutter
                        lp += (w - lp) * 0.2f;
                        s += lp * 0.08f;                                       // faint hiss of many barrels
                        break;
                    case "whoosh":                           // air being pushed by a heavy miss
                        lp += (w - lp) * 0.12f;
                        lp2 += (lp - lp2) * 0.3f;                              // two-stage low-pass = breathy
                        float whoosh = lp2 * 2.2f * (0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * 5f * t));
                        // and a rare crackle of grit
                        float zing = (rnd.NextDouble() < 0.002) ? w * 0.5f : 0f;
                        s = whoosh + zing;
                        break;
                    case "whine":                            // high warbling whine (plasma / tesla)
                        // The phase is the integral of 600 + 40·cos(6πt), so the pitch warbles
                        // between 560 and 640 Hz three times a second.
                        s = Mathf.Sin(2f * Mathf.PI * (600f * t + 40f * Mathf.Sin(6f * Mathf.PI * t) / (6f * Mathf.PI))) * 0.4f
                          + Mathf.Sin(2f * Mathf.PI * 1200f * t) * 0.12f;
                        break;
                    default:
                    // "boom": a sharp noise burst for the crack, a falling low sine for the body
                    {
                        // At 50 ms the crack is already down to exp(−3), about 5%, which is what
                        // makes it sharp.
                        float clickEnv = Mathf.Exp(-t * 60f);
                        float click = w * clickEnv;                              // the sharp "crack"
                        // The instantaneous pitch is 140 − 180t Hz: 140 Hz at the start and near 0
                        // by about 0.78 s. By then exp(−7t) has already faded the body to about
                        // 0.4%.
                        float thump = Mathf.Sin(2f * Mathf.PI * (140f - 90f * t) * t) * Mathf.Exp(-t * 7f); // the low "boom"
                        lp += (w - lp) * 0.3f;                                   // a little air noise to fill it out
                        s = click * 0.9f + thump * 0.7f + lp * Mathf.Exp(-t * 7f) * 0.4f;
                        break;
                    }
                }
                // The clamp keeps the summed layers inside −1..1, and the 0.6 leaves headroom, so
                // no sample goes past 0.6.
                data[i] = Mathf.Clamp(s, -1f, 1f) * 0.6f;    // amplitude normalisation
            }
            var clip = AudioClip.Create("MC_Gun_" + type, n, 1, Rate, false);
            clip.SetData(data, 0);
            // HideAndDontSave keeps the cached clip alive across scene loads and out of
            // unused-asset unloading, so the cache keeps pointing at a live clip.
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        // a looping, positional source held by a gun while it works
        //   ( e.g. "whirr" spinning up )
        public static AudioSource Loop(GameObject on, string type, float maxDistance)
        {
            AudioSource s = on.AddComponent<AudioSource>();
            s.clip = Clip(type);
            s.loop = true;
            s.spatialBlend = 1f;                             // 3D : panned by where it is
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 2f;
            s.maxDistance = maxDistance;
            s.playOnAwake = false;
            // The caller must call Play and raise the volume for this to be heard.
            s.volume = 0f;                                   // idles silent until something works it
            return s;
        }

        // a one-off shot sound at a spot
        public static void OneShot(string type, Vector3 at, float volume)
        {
            if (!SoundOn) return;
            // The clamp keeps a volume setting above 100 from going past 1.
            AudioSource.PlayClipAtPoint(Clip(type), at, Mathf.Clamp01(volume * Volume));
        }
    }

    // ---- shared base: grab the weapon out , plus combat-only gating ---------------
    public abstract class MC_GunBase : MonoBehaviour
    {
        protected RangeWeapon rw;
        protected Transform muzzle;
        protected ShootPosition shootPosition;

        /// <summary>
        /// Any exception while reading the holder counts as no holder.
        /// </summary>
        protected DataHandler Holder { get { try { return rw != null ? rw.connectedData : null; } catch (Exception) { return null; } } }

        protected virtual void Start()
        {
            rw = GetComponentInChildren<RangeWeapon>(true);
            if (rw != null)
            {
                shootPosition = rw.GetComponentInChildren<ShootPosition>(true);
                muzzle = shootPosition != null ? shootPosition.transform : rw.transform;
                // These are registered before Ready, so overrides of Ready already see rw and
                // muzzle.
                rw.AddShootAction(ShotCalled);                 // fires on every shot , ability or not
                rw.getAttackCallEvent.AddListener(CallCalled);// and on charging , alt-fire too
            }
            // Runs even with no RangeWeapon, leaving rw and muzzle null.
            Ready();
        }

        protected virtual void Ready() { }

        /// <summary>
        /// The shot and call actions stay registered on the weapon, so this check keeps a destroyed
        /// or disabled component from reacting to them.
        /// </summary>
        private void ShotCalled() { if (this != null && isActiveAndEnabled) OnShot(); }
        private void CallCalled() { if (this != null && isActiveAndEnabled) OnCall(); }
        protected virtual void OnShot() { }
        protected virtual void OnCall() { }

        protected static Color C(Vector3 v, float a = 1f) { return new Color(v.x, v.y, v.z, a); }

        // sounds only play in a battle
        protected static bool SoundWanted { get { return MC_Guns2Fx.SoundOn && MC_Battle.InBattleNow(); } }
    }

    // ========================================================================
    //   MODELS
    //   A gun becomes its real 3D shape when created — scaled to its mesh, gripped
    //   at the hand, and its shoot point moved onto the model's muzzle
    // ========================================================================

    // One script builds every imbued model, pieces named so they can move as it fires
    // ( pump kick · cylinder and drum turn · spin rotor · coils breathe )
    public class MC_GunModel : MC_GunBase
    {
        /// <summary>
        /// Order is the model index. Visual and Flash are read by the same index, so a new name
        /// needs an entry at the same place in both arrays.
        /// </summary>
        public static readonly string[] Names = {
            "Revolver","Shotgun","Minigun","Flamethrower","Railgun","Grenade Launcher","Quincy Reishi Bow",
            "Malorian Pistol","Smart Pistol","Satara Dual Pistols","Overture Sniper","Arc Rifle",
            "Gravity Gun","Plasma Rifle","Tesla Coil Gun","Gauss Pistol","Repeater Crossbow",
            "Longbow","Flintlock Pistol","Harpoon Gun","Throwing Knives","Chakram Thrower","Shuriken Gauntlet",
            "Kunai Belt","Blast Bow","Rocket Launcher","Ki Blaster","Frost Crossbow",
            "Blowgun","Vampire Revolver","Senbon Launcher","Storm Javelin Thrower","Meteor Mortar",
            "Executioner Rifle","Bone Boomerang","Grenade Chucker"
        };
        // how big each one reads in the hand
        private static readonly float[] Visual = { 0.62f,1.25f,1.2f,1.3f,1.65f,1.15f,0.9f,0.55f,0.5f,0.5f,1.7f,1.4f,1.25f,1.3f,
            1.4f,0.6f,0.9f,1.6f,0.6f,1.5f,0.4f,0.6f,0.5f,0.45f,0.9f,1.7f,0.55f,1.0f,
            1.5f,0.55f,0.55f,1.5f,1.3f,1.7f,0.6f,0.6f};
        private static readonly Color[] Flash = {
            new Color(1f,0.82f,0.45f), new Color(1f,0.7f,0.35f), new Color(1f,0.8f,0.4f), new Color(1f,0.5f,0.15f),
            new Color(0.3f,0.9f,1f), new Color(1f,0.6f,0.2f), new Color(0.5f,0.85f,1f), new Color(1f,0.4f,0.3f),
            new Color(0.4f,0.95f,1f), new Color(1f,0.85f,0.4f), new Color(1f,0.75f,0.3f), new Color(0.5f,0.7f,1f),
            new Color(0.65f,0.4f,1f), new Color(0.4f,1f,0.45f), new Color(0.55f,0.7f,1f), new Color(0.6f,0.8f,1f),
            new Color(1f,0.8f,0.5f),new Color(0.8f,0.8f,0.7f),new Color(1f,0.8f,0.5f),new Color(0.7f,0.8f,0.9f),new Color(0.9f,0.9f,0.95f),
            new Color(0.8f,0.85f,1f),new Color(0.8f,0.8f,0.85f),new Color(0.9f,0.4f,0.4f),
            new Color(1f,0.6f,0.25f),new Color(1f,0.6f,0.25f),new Color(1f,0.9f,0.4f),new Color(0.6f,0.9f,1f),new Color(0.5f,0.8f,0.4f),new Color(0.9f,0.2f,0.25f),
            new Color(0.9f,0.9f,0.95f),new Color(0.6f,0.75f,1f),new Color(1f,0.55f,0.2f),new Color(0.9f,0.3f,0.3f),
            new Color(0.95f,0.92f,0.85f),new Color(1f,0.6f,0.25f)
        };
        // held one-handed ( the rest grip with both )
        private static readonly string[] OneHanded = { "Quincy Reishi Bow","Malorian Pistol","Smart Pistol","Satara Dual Pistols",
            "Gauss Pistol","Longbow","Flintlock Pistol","Throwing Knives","Chakram Thrower","Shuriken Gauntlet","Kunai Belt",
            "Blast Bow","Ki Blaster","Vampire Revolver","Senbon Launcher","Bone Boomerang",
            "Grenade Chucker" };

        public int model;                           // index into Names
        public float grip;                          // how far along the barrel the model sits ahead of the hand
        public Vector3 angle;                       // model's own roll , before its grip direction maps onto the muzzle ( Vector.zero on them = the identity )
        public Vector3 colour = Vector3.zero;       // override the glow ( zero = the mesh's own )
        public Vector3 tint = Vector3.one;          // the body's colour ( separate from the glow , above )
        public bool effects = true;                 // false for the shop preview
        public float size = 100f;                   // the player's Gun size slider for THIS one weapon ( percent )
        public float Spin01;                        // how fast the rotor turns ( 0..1 )
        public float Charge01;                      // how far the charge has built ( 0..1 )

        private Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
        private Dictionary<string, Vector3> partBase = new Dictionary<string, Vector3>();
        private Transform built;
        private Vector3 basePos, muzzleLocal, foregripLocal;
        private Quaternion rot = Quaternion.identity;
        private bool twoHanded;
        private int anchors;
        private float nextAnchor;
        private float kick, cylinderTarget, cylinderAngle;
        private float spinAngle;
        private int shots;
        private float shotTime = -99f;              // when the last shot fired
        private float rootScale = 1;
        float scaleLocal = 1.0f;

        /// <summary>
        /// An unknown name gives −1, which is clamped to 0, so it falls back to the Revolver.
        /// </summary>
        public static int Index(string name) { return Mathf.Max(0, Array.IndexOf(Names, name)); }

        public string ModelName { get { return Names[Mathf.Clamp(model, 0, Names.Length - 1)]; } }

        // the weapon's own glow — null when it has none , so the caller keeps its default
        public Color? GlowOverride
        {
            get
            {
                // A near-zero colour means no override, so the mesh keeps its own glow.
                return colour.sqrMagnitude > 0.001f ? (Color?)new Color(colour.x, colour.y, colour.z) : null;
            }
        }

        protected override void Ready()
        {
            try { Build(); }
            catch (Exception e) { Debug.LogWarning("UC++ : gun model " + ModelName + ": " + e.Message); }
        }

        // the prefab's own scale — read off the stored prefab when there is one ,
        // otherwise off this object
        private float PrefabScale()
        {
            try
            {
                WeaponItem w = GetComponent<WeaponItem>();
                if (w != null && w.Entity != null)
                {
                    GameObject prefab = MC_DatabaseMaster._instance.GetItemByGUID(w.Entity.GUID, AssetType.WeaponItem) as GameObject;
                    // The absolute value and the 0.01 floor keep the later divisions away from
                    // zero and negative scales.
                    if (prefab != null) return Mathf.Max(0.01f, Mathf.Abs(prefab.transform.lossyScale.x));
                }
            }
            catch (Exception) { }
            return Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.x));
        }

        private void Build()
        {
            // When the child already exists nothing is built and built stays null, so Update does
            // nothing for this component.
            if (transform.Find("MC_GunModel") != null) return;   // already built
            //   the gun's old shape (bar its trails , lines and particles)
            List<Renderer> old = new List<Renderer>();
            // The old renderers are gathered before the new root exists, so the new model is never
            // hidden with them.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer)) old.Add(r);
            // The bounds are measured while the old renderers are still enabled.
            Bounds ob = LocalBounds(old);

            foreach (Renderer r in old) r.enabled = false;       // hide the OLD shape only

            GameObject root = new GameObject("MC_GunModel");
            root.transform.SetParent(transform, false);
            built = root.transform;

            //   FROM THE GUN ITSELF : its own firing axis and its own up , in this
            //   weapon's local space
            Vector3 axis = Vector3.forward, up = Vector3.up;
            if (shootPosition != null)
            {
                axis = transform.InverseTransformDirection(shootPosition.transform.forward).normalized;
                up = transform.InverseTransformDirection(shootPosition.transform.up);
            }
            // Only the part of up that is square to the axis is kept, so LookRotation gets a valid
            // up.
            up = Vector3.ProjectOnPlane(up, axis);      // any roll comes from angle , NOT from leaning
            // When the barrel points along the up vector, world up is tried, then world right, as
            // the roll reference.
            if (up.sqrMagnitude < 0.01f)                // pointing straight up/down : any perpendicular will do
            {
                up = Vector3.ProjectOnPlane(Vector3.up, axis);
                if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(Vector3.right, axis);
            }
            rot = Quaternion.LookRotation(axis, up.normalized) * Quaternion.Euler(angle);     // the angle from the editor

            Color body = new Color(tint.x, tint.y, tint.z);
            float length;
            parts = MC_Guns2Mesh.Build(ModelName, built, body, GlowOverride, out muzzleLocal, out foregripLocal, out length);

            //   every named piece remembers where the mesh puts it
            foreach (var kv in parts) partBase[kv.Key] = kv.Value.localPosition;

            scaleLocal = PrefabScale();
            // The slider is a percent, and anything at or below 1 counts as 100%. Example: Shotgun
            // 1.25 at size 150 gives 1.875.
            float visual = Visual[Mathf.Clamp(model, 0, Visual.Length - 1)] * (size > 1f ? size / 100f : 1f);
            // This divides by the mesh length (floored at 0.05) and by the prefab scale. Example:
            // visual 1.875, length 2.5, prefab scale 0.5 gives a root scale of 1.5.
            rootScale = visual / Mathf.Max(0.05f, length) / scaleLocal;

            built.localRotation = rot;
            built.localScale = Vector3.one * rootScale;

            //   placed at the right hand ( or the old shape's centre ) , then pushed along the barrel by grip
            Holdable holdable = GetComponentInChildren<Holdable>(true);
            Transform hand = holdable != null && holdable.holdableData != null ? holdable.holdableData.rightHand : null;
            Vector3 handLocal = hand != null ? transform.InverseTransformPoint(hand.position) : ob.center;
            // Grip is divided by the prefab scale so it reads the same on any prefab. Example:
            // grip 0.2 at scale 0.5 gives 0.4 in local units.
            basePos = handLocal + rot * Vector3.forward * (grip / scaleLocal);
            built.localPosition = basePos;

            // The Revolver counts as one-handed even though it is not listed in OneHanded.
            twoHanded = ModelName != "Revolver" && Array.IndexOf(OneHanded, ModelName) < 0;
            PlaceHands(holdable);
            // Must come after rotation, scale and position are set, because it reads the built
            // transform.
            PlaceMuzzle();
        }

        // the old shape's box in this weapon's own space ( a thin upright stick when there is none )
        private Bounds LocalBounds(List<Renderer> rs)
        {
            bool any = false;
            Bounds b = new Bounds(Vector3.zero, Vector3.one * 0.1f);
            foreach (Renderer r in rs)
            {
                Bounds wb = r.bounds;
                Vector3 c = wb.center, ex = wb.extents;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose −/+ on x, y and z, which walks all eight
                    // box corners.
                    Vector3 p = c + new Vector3((corner & 1) == 0 ? -ex.x : ex.x,
                                                (corner & 2) == 0 ? -ex.y : ex.y,
                                                (corner & 4) == 0 ? -ex.z : ex.z);
                    Vector3 local = transform.InverseTransformPoint(p);
                    if (!any) { b = new Bounds(local, Vector3.zero); any = true; }
                    else b.Encapsulate(local);
                }
            }
            // With nothing measured, or a box smaller than 0.05 across, a 0.1 × 1 × 0.1 stick is
            // used, standing from y 0 to y 1.
            if (!any || b.size.magnitude < 0.05f)
                b = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.1f, 1f, 0.1f));
            return b;
        }

        // the shoot point follows the model's own muzzle
        private void PlaceMuzzle()
        {
            if (shootPosition != null && built != null)
                shootPosition.transform.position = built.TransformPoint(muzzleLocal);
        }

        // two-handed guns put the left hand on the model's foregrip
        private void PlaceHands(Holdable holdable)
        {
            if (!twoHanded || holdable == null || holdable.holdableData == null || built == null) return;
            Transform left = holdable.holdableData.leftHand;
            Transform right = holdable.holdableData.rightHand;
            // When both hands share one transform, moving the left would drag the right as well.
            if (left != null && left != right)
                left.position = built.TransformPoint(foregripLocal);
        }

        // once held , the model is re-anchored to whichever hand actually holds it ( a few tries , spaced out )
        private void FitHand()
        {
            DataHandler h = Holder;
            // At most four successful re-anchors, at least 0.4 s apart. A try that finds no hand
            // in reach does not count towards the four.
            if (built == null || h == null || anchors >= 4 || Time.time < nextAnchor) return;
            nextAnchor = Time.time + 0.4f;
            Vector3 here = built.position;                   // the mesh's ACTUAL position ( not the muzzle )
            Transform mine = null;                           // which of OUR hands is the weapon in
            // Reach is 0.9 of the rig's height scale, with the scale floored at 0.5, so the reach
            // is never under 0.45.
            float best = 0.9f * Mathf.Max(0.5f, h.mainRig.transform.lossyScale.y);
            foreach (Transform t in new[] { h.rightHand, h.leftHand })
                if (t != null && (t.position - here).magnitude < best) { best = (t.position - here).magnitude; mine = t; }
            if (mine == null) return;
            anchors++;
            // Same placement as Build, but measured from the hand that actually holds the weapon.
            basePos = transform.InverseTransformPoint(mine.position) + rot * Vector3.forward * (grip / scaleLocal);

            built.localPosition = basePos;
            Holdable hh = GetComponentInChildren<Holdable>(true);
            PlaceHands(hh);
            PlaceMuzzle();                       // the muzzle lives on the MESH now — follow it
        }

        protected override void OnShot()
        {
            shots++;
            kick = 1f;
            shotTime = Time.time;
            // 60° per shot means six chambers per full turn.
            cylinderTarget += 60f;             // one chamber per shot  (revolver)
            if (!effects || built == null || muzzle == null) return;
            string n = ModelName;
            // these guns carry their own shot effects
            if (n == "Flamethrower" || n == "Railgun" || n == "Overture Sniper" ||
                n == "Tesla Coil Gun" || n == "Gauss Pistol" || n == "Quincy Reishi Bow" ||
                 n == "Longbow" || n == "Throwing Knives" || n == "Chakram Thrower" || n == "Shuriken Gauntlet" || n == "Kunai Belt" ||
                  n == "Blast Bow" || n == "Frost Crossbow" || n == "Blowgun" || n == "Bone Boomerang") return;
            // shots is bumped before this check, so odd-numbered shots are skipped and the Minigun
            // flashes on the 2nd, 4th, and so on.
            if (n == "Minigun" && (shots & 1) == 1) return;   // flash every other shot
            // The player's glow colour wins over the per-model flash table.
            Color fl = GlowOverride ?? Flash[Mathf.Clamp(model, 0, Flash.Length - 1)];
            float k = n == "Shotgun" ? 1.5f : n == "Grenade Launcher" ? 1.7f : n == "Minigun" ? 0.8f : 1;
            MC_Guns2Fx.Muzzle(muzzle.position, muzzle.forward, fl, k);
            if (n == "Shotgun") MC_Guns2Fx.Sparks(muzzle.position, fl, 5);
        }

        void Update()
        {
            if (built == null) return;
            FitHand();
            float dt = Time.deltaTime;
            // Kick drops from 1 to 0 in 1/7 s, about 0.14 s. Squaring it makes the model snap back
            // fast at first.
            kick = Mathf.MoveTowards(kick, 0, dt * 7f);
            float kk = kick * kick * (ModelName == "Shotgun" || ModelName == "Grenade Launcher" ? 0.12f : 0.05f) / scaleLocal;
            // Recoil is recomputed from basePos every frame, so offsets never pile up.
            built.localPosition = basePos - rot * Vector3.forward * kk;                  // snaps back as it settles

            // ---- MOMENTUM : the named pieces move with the firing ----
            Transform t;
            if (parts.TryGetValue("pump", out t))        // shotgun slides BACK each shot , then forward
            {
                // The pump starts 0.25 s after a shot and lasts 0.4 s, peaking 0.14 back at 0.45
                // s. The −99 start value keeps it still before any shot.
                float age = Time.time - shotTime - 0.25f;
                float pull = age > 0 && age < 0.4f ? Mathf.Sin(age / 0.4f * Mathf.PI) : 0;
                t.localPosition = partBase["pump"] + Vector3.back * pull * 0.14f;
            }

            //   a shot advances the chamber one position ; an empty magazine just keeps it spinning
            if (rw != null && rw.magSize > 1 && rw.GetAmmo() <= 0)
            {
                cylinderTarget += 540f * dt;
                cylinderAngle = cylinderTarget;
            }
            else cylinderAngle = Mathf.MoveTowards(cylinderAngle, cylinderTarget, 700f * dt);
            if (parts.TryGetValue("cylinder", out t)) t.localRotation = Quaternion.Euler(0, 0, cylinderAngle);

            if (parts.TryGetValue("drum", out t)) t.localRotation = Quaternion.Euler(0, 0, cylinderAngle);   // minigun barrels
            if (parts.TryGetValue("spin", out t))       // turns as fast as Spin01 says
            {
                // At Spin01 = 1 this is 1500°/s, about 4.2 turns a second.
                spinAngle += Spin01 * 1500f * dt;
                t.localRotation = Quaternion.Euler(0, 0, spinAngle);
            }
            if (parts.TryGetValue("coils", out t))      // a charging BREATH : builds with the charge
            {
                // This pulses x and z by up to ±22% at 40 rad/s, about 6.4 Hz, and stays still
                // with no charge.
                float b = 1 + Charge01 * 0.22f * Mathf.Sin(Time.time * 40f);
                t.localScale = new Vector3(b, 1f, b);
            }
        }
    }
}
