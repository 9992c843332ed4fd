/*
 * Defines the Tools series of twelve abilities: Entries lists each action with its default
 * numbers, Options adds per-slot settings, and Run dispatches by name, starting a coroutine on the
 * kit's shared runner or, for traps and turrets, a plain method that starts one coroutine per
 * prop. Props are assembled from cached primitive meshes through Part and Glowy, and their roots
 * pass through Keep, so the static Live list holds them until Clear destroys what is left.
 * Register must run once to hook Clear to the battle-end event. The coroutines poll units from
 * MC_PFx.Units and shots from MC_SceneCache.AllShots, either each frame or on the shared 0.1 s and
 * 0.2 s waits. The dome, bear trap, caltrops, turret and totem loops also stop once their root is
 * gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    /// <summary>
    /// The Tools series: utility gadgets, clever movement, and traps. Most abilities look for an enemy in
    /// range and fall back to a spot ahead of the caster when there is none, then do their thing:
    ///
    ///   Grappling Hook    a rope whips out; the enemy is reeled in, the user is reeled in to an enemy or
    ///                     a wall, or the user swings from a wall.
    ///   Smoke Bomb        an arc-thrown canister, then a cloud: allies inside it vanish from sight and take
    ///                     less damage, enemies are slowed, half-blind and shoved about, and enemy shots
    ///                     flying through it are knocked sideways.
    ///   Bear Traps        steel traps are tossed down on the way to the enemy and arm: the next enemy to
    ///                     step on one takes the bite and is rooted there.
    ///   Caltrops          a scatter of caltrops hits the ground, any foe walking through it takes damage
    ///                     and is slowed.
    ///   Deploy Turret     a small turret lands, scans and shoots the nearest enemy with tracers until it
    ///                     burns out.
    ///   Healing Totem     a totem rises, spins a cross of light, pulses a healing ring; allies near it get
    ///                     healed until it ends.
    ///   Jetpack           a jetpack straps on and flies the unit up and over the target with jet flames;
    ///                     a switch adds a dive bomb at the end.
    ///   Portal Pair       two glowing portals go up, units and shots walking into one come out of the
    ///                     other.
    ///   Decoy Hologram    flickering hologram copies of the caster with low health appear toward the
    ///                     target.
    ///   Shield Generator  a little tower raises a dome that stops enemy shots at its edge until its
    ///                     strength (the damage amount) is used up, then collapses with a shockwave.
    ///   Flash/EMP Grenade stuns everyone near a detonation point; the EMP version also silences their
    ///                     abilities (see MC_Silenced) and shorts out nearby enemy shots.
    ///   Net Launcher      fires a weighted net that spreads out in flight, then tangles, slows and weakens
    ///                     everyone caught under it.
    /// </summary>
    public static class MC_Tools2
    {
        /// <summary>The series name used for the abilities' Group tags (options, cooldowns, the page).</summary>
        public const string TL = "Tools";

        /// <summary>The "Grappling Hook" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NGrapple = "Grappling Hook";

        /// <summary>The "Smoke Bomb" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NSmoke = "Smoke Bomb";

        /// <summary>The "Bear Trap" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NTrap = "Bear Trap";

        /// <summary>The "Caltrops" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NCaltrops = "Caltrops";

        /// <summary>The "Deploy Turret" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NTurret = "Deploy Turret";

        /// <summary>The "Healing Totem" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NTotem = "Healing Totem";

        /// <summary>The "Jetpack" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NJetpack = "Jetpack";

        /// <summary>The "Portal Pair" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NPortal = "Portal Pair";

        /// <summary>The "Decoy Hologram" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NDecoy = "Decoy Hologram";

        /// <summary>The "Shield Generator" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NDome = "Shield Generator";

        /// <summary>The "Flash/EMP Grenade" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NFlash = "Flash and EMP Grenade";

        /// <summary>The "Net Launcher" ability's name (its Entries index, options, cooldowns).</summary>
        public const string NNet = "Net Launcher";

        /// <summary>Live props we built, cleaned up when the battle ends.</summary>
        internal static readonly System.Collections.Generic.List<GameObject> Live = MC_BattleReset.Track(new System.Collections.Generic.List<GameObject>());

        /// <summary>Shared waits for the slower polling loops.</summary>
        internal static readonly WaitForSeconds Wait01 = new WaitForSeconds(0.1f);
        internal static readonly WaitForSeconds Wait02 = new WaitForSeconds(0.2f);

        /// <summary>Cached primitive meshes, so a pile of traps costs nothing to build.</summary>
        static readonly Dictionary<PrimitiveType, Mesh> shapeMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>The series' prop colours.</summary>
        internal static readonly Color Steel = new Color(0.56f, 0.59f, 0.64f);
        internal static readonly Color DarkSteel = new Color(0.22f, 0.24f, 0.28f);
        internal static readonly Color Rust = new Color(0.5f, 0.3f, 0.18f);
        internal static readonly Color Olive = new Color(0.36f, 0.42f, 0.28f);
        internal static readonly Color Hazard = new Color(1f, 0.62f, 0.12f);

        /// <summary>The kit's coroutine runner.</summary>
        internal static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>Shorthand for MC_AnimeKit.A with this series filled in.</summary>
        static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0f, string radiusLabel = null, float radius = 0f, string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        {
            // Every entry is built through here, so its Group tag is always TL; label/value pairs
            // an ability lacks stay null or 0, as Portal Pair's amount and Decoy Hologram's radius
            // do.
            return MC_AnimeKit.A(name, TL, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);
        }

        /// <summary>
        /// The one series name this class contributes, TL.
        /// </summary>
        public static readonly string[] Series = { TL };

        /// <summary>
        /// Run finds an action by its Name and checks that it is in this array, so the order here
        /// is not read anywhere. The labels match how each coroutine reads the context: GrappleMove
        /// uses c.radius as its range and c.duration as its longest reel, BearTraps and Turrets
        /// read c.count, and so on.
        /// </summary>
        public static readonly AbAction[] Entries = {
            A(NGrapple, AbAim.Enemy, "Fires a grappling hook on a rope. Pulls the enemy in, pulls itself to the enemy, pulls itself to a wall or the ground ahead, or swings from a wall (pick the mode in the slot's options).", "Damage when the hook lands", 15f, "Range (m)", 22f, "Longest reel (s)", 1.5f),
            A(NSmoke, AbAim.Ground, "Throws a smoke bomb: allies inside the cloud vanish and take less damage, enemies inside stumble about slowed and half-blind, and shots flying through the smoke are thrown off line.", "Enemy slow %", 40f, "Smoke radius (m)", 6f, "Lasts (s)", 7f),
            A(NTrap, AbAim.Enemy, "Sets steel bear traps on the way to the enemy. The first enemy to step on one is bitten and rooted to the spot.", "Bite damage", 60f, "Trigger radius (m)", 1.3f, "Rooted for (s)", 3f, "Traps", 1),
            A(NCaltrops, AbAim.Ground, "Scatters a patch of caltrops: enemies walking over them take damage with every step and are slowed.", "Damage per step", 6f, "Radius (m)", 4f, "Lasts (s)", 10f),
            A(NTurret, AbAim.Self, "Drops a mini turret that swings round and shoots the nearest enemies for a while, then burns out.", "Damage per shot", 10f, "Range (m)", 20f, "Lasts (s)", 10f, "Turrets", 1),
            A(NTotem, AbAim.Self, "Plants a healing totem: allies standing near it are healed every second for as long as it lasts.", "Heal per second", 20f, "Healing radius (m)", 6f, "Lasts (s)", 8f),
            A(NJetpack, AbAim.Enemy, "Straps on a jetpack and flies up and over the enemy for a short flight, then (if switched on in the options) dive-bombs onto them with an explosion.", "Dive-bomb damage", 90f, "Blast radius (m)", 4f, "Flight time (s)", 2.5f),
            A(NPortal, AbAim.Enemy, "Opens a pair of portals, one beside it and one by the enemy. Any unit or shot walking into one comes out of the other.", null, 0f, "Range to the far portal (m)", 14f, "Lasts (s)", 12f),
            A(NDecoy, AbAim.Self, "Projects a flickering hologram copy of itself toward the enemy. It fights with low health and draws the enemies' attention until it is cut down or fades.", "Decoy health %", 40f, null, 0f, "Lasts (s)", 8f, "Decoys", 1),
            A(NDome, AbAim.Self, "Sets up a shield generator that raises a dome: enemy shots that reach it are stopped until the dome's strength is used up.", "Dome strength", 400f, "Dome radius (m)", 6f, "Lasts (s)", 10f),
            A(NFlash, AbAim.Ground, "Throws a grenade that goes off after a short fuse: a flashbang stuns and blinds everyone near, or an EMP stuns, silences their abilities and shorts out enemy shots (pick in the options).", "Damage", 10f, "Radius (m)", 7f, "Stunned for (s)", 2f),
            A(NNet, AbAim.Enemy, "Fires a weighted net that spreads out in flight. Enemies it covers are tangled up, slowed to a crawl and hit weaker.", "Damage", 10f, "Net radius (m)", 3f, "Tangled for (s)", 3.5f),
        };

        /// <summary>
        /// Adds per-slot settings keyed by ability name. Smoke Bomb, Healing Totem, Portal Pair,
        /// Decoy Hologram and Net Launcher get none and read only the context values. Each key is
        /// read back with MC_AbilityOptions.I, F or B using the same ability name and key.
        /// </summary>
        public static void Options(System.Collections.Generic.Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // The choice index is the mode number GrappleMove switches on: 0 pulls the enemy, 1
            // pulls the user to the enemy, 2 reels to a wall or the ground, and 3 swings.
            // GrappleMove floors the o2 reel speed at 8 m/s.
            reg[NGrapple] = new[] { MC_AbilityOptions.Choice("o1", "Mode", 0,
                    new[] { "Pull the enemy in", "Pull itself to the enemy", "Pull itself to a wall or the ground ahead", "Swing from a wall or the ceiling" },
                    "Enemy modes need an enemy in range, and fall back to the wall mode without one."),
                new MC_AbilityOptions.Opt { Key = "o2", Label = "Reel speed (m/s)", Default = 26f } };
            // BearTraps floors this at 5 s, so a setting of 2 still leaves the traps out for 5 s.
            reg[NTrap] = new[] { new MC_AbilityOptions.Opt { Key = "o1", Label = "Traps stay for (s)", Default = 30f, Tip = "A trap that nobody steps on goes rusty and vanishes after this long." } };
            // Caltrops turns this percent into a speed factor of 1 - value/100, clamped to 0.1..1,
            // so the default 45 gives 0.55.
            reg[NCaltrops] = new[] { new MC_AbilityOptions.Opt { Key = "o1", Label = "Slow while on them %", Default = 45f } };
            // Turret clamps this to 0.5..12 and fires at most every 1/rate seconds, so the default
            // 4 means one shot per 0.25 s.
            reg[NTurret] = new[] { new MC_AbilityOptions.Opt { Key = "o1", Label = "Shots per second", Default = 4f } };
            // Jetpack clamps the height to 2..20 m, and the dive only happens when t1 is on and a
            // target was found.
            reg[NJetpack] = new[] { new MC_AbilityOptions.Opt { Key = "t1", Label = "Dive-bomb at the end", Default = true }, new MC_AbilityOptions.Opt { Key = "o1", Label = "Flying height (m)", Default = 6f } };
            // FlashGrenade treats index 1 as EMP; any other index gives the flashbang.
            reg[NFlash] = new[] { MC_AbilityOptions.Choice("o1", "Type", 0, new[] { "Flashbang (stun and blind)", "EMP (stun, silence, short out shots)" }, null) };
            // When on, Dome re-applies a cover buff every 0.25 s to allies inside the dome radius.
            reg[NDome] = new[] { new MC_AbilityOptions.Opt { Key = "t1", Label = "Allies inside also take less damage", Default = false } };
        }

        /// <summary>
        /// Guards Register so that Clear is added to BattleEnded at most once.
        /// </summary>
        static bool registered;

        public static void Register()
        {
            if (registered) { return; }
            registered = true;
            // Clear runs on BattleEnded only once this subscription is in place.
            MC_Hooks.BattleEnded += Clear;
        }

        /// <summary>Destroys every live prop; runs when the battle ends.</summary>
        internal static void Clear()
        {
            // Some entries were already destroyed by their own lifetime or by their ability's
            // cleanup. Unity's null test skips those, so only surviving props are destroyed here.
            for (int i = 0; i < Live.Count; i++) { if (Live[i] != null) { UnityEngine.Object.Destroy(Live[i]); } }
            // Nothing else removes entries, so emptying the list here stops dead references from
            // piling up across battles.
            Live.Clear();
        }

        /// <summary>Adds a prop to the battle-end cleanup list with a lifetime backstop, and returns it.</summary>
        internal static GameObject Keep(GameObject go, float life = 0f)
        {
            // A null object is returned unchanged and not tracked, which lets callers wrap a
            // creation call in Keep directly.
            if (go != null)
            {
                Live.Add(go);
                // A life of 0 or less means no timed destroy: the prop lasts until its own
                // coroutine destroys it or Clear runs. A positive life schedules Destroy as a
                // backstop; Canister passes 12 s, and the net lines pass 30 s.
                if (life > 0f) { UnityEngine.Object.Destroy(go, life); }
            }
            return go;
        }

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Rejects a null context or action, a dead caster, and any action not found in
            // Entries. It returns false so the caller knows nothing was started.
            if (c == null || a == null || !MC_PFx.Alive(c.data) || Array.IndexOf(Entries, a) < 0) return false;
            // The cases use the same name constants as Entries, so each of the twelve entries
            // reaches its own case; default only catches a name matching none of them.
            switch (a.Name)
            {
                case NGrapple: R.StartCoroutine(GrappleMove(c)); return true;
                case NSmoke: R.StartCoroutine(SmokeBomb(c)); return true;
                // Bear Traps and Deploy Turret are plain calls because they start one coroutine
                // per trap or turret themselves.
                case NTrap: BearTraps(c); return true;
                case NCaltrops: R.StartCoroutine(Caltrops(c)); return true;
                case NTurret: Turrets(c); return true;
                case NTotem: R.StartCoroutine(Totem(c)); return true;
                case NJetpack: R.StartCoroutine(Jetpack(c)); return true;
                case NPortal: R.StartCoroutine(Portals(c)); return true;
                case NDecoy: R.StartCoroutine(Decoys(c)); return true;
                case NDome: R.StartCoroutine(Dome(c)); return true;
                case NFlash: R.StartCoroutine(FlashGrenade(c)); return true;
                case NNet: R.StartCoroutine(NetShot(c)); return true;
                default: return false;
            }
        }

        // --------------------------------------------------------------
        //  Mesh helpers shared by the props below
        // --------------------------------------------------------------

        /// <summary>The mesh of a Unity primitive (the built-in cube/sphere/capsule/cylinder meshes), cached.</summary>
        internal static Mesh Shape(PrimitiveType t)
        {
            Mesh m;
            // A cached mesh is reused unless it has since been destroyed, in which case it is
            // built again.
            if (shapeMeshes.TryGetValue(t, out m) && m != null) { return m; }
            // A throwaway primitive is the way to reach Unity's built-in mesh. It is deactivated
            // at once and destroyed after its sharedMesh is read; destroying the GameObject leaves
            // the shared mesh asset in place for reuse.
            GameObject g = GameObject.CreatePrimitive(t);
            g.SetActive(false);
            m = g.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(g);
            shapeMeshes[t] = m;
            return m;
        }

        /// <summary>A solid-coloured part on a prop, parented to a transform.</summary>
        internal static Transform Part(Transform parent, PrimitiveType shape, Color col, Vector3 pos, Vector3 scale, Vector3 euler = default)
        {
            // Every part of a given shape shares the cached mesh and the Solid material, so parts
            // differ only in colour, position, scale and rotation.
            return MC_Stands.Part(parent, Shape(shape), MC_Stands.Solid, col, pos, scale, euler, true);
        }

        /// <summary>A glowing additive sphere part on a prop.</summary>
        internal static Transform Glowy(Transform parent, Color col, Vector3 pos, Vector3 scale)
        {
            // The only difference from Part is the material: it uses MC_FxPlus's glow-texture
            // material instead of Solid, which is what makes flames, auras and cores look like
            // light.
            return MC_Stands.Part(parent, Shape(PrimitiveType.Sphere), MC_FxPlus.Mat(MC_FxPlus.GlowTex, true), col, pos, scale, default(Vector3), false);
        }

        // --------------------------------------------------------------
        //  Where the ability aims
        // --------------------------------------------------------------

        /// <summary>The ground spot an action lands on: the target's feet when one is in range, else a few metres ahead of the caster.</summary>
        internal static Vector3 Spot(MC_AbilityCtx c, float range, out DataHandler target, float fallback = 5f)
        {
            // MC_AnimeKit.Target chooses the enemy within range. A target without a mainRig is
            // still handed back through out, but its position is not used.
            target = MC_AnimeKit.Target(c, range);
            if (target != null && target.mainRig != null) { return MC_PFx.Ground(target.mainRig.position); }
            // Each caller passes its own fallback distance, so a cast with no target lands that
            // far ahead on the ground: 7 m for the flash grenade, 8 m for smoke, 4 m for traps.
            return MC_PFx.Ground(c.Pos + c.Forward * fallback);
        }

        /// <summary>The flat (level) direction from one point to another; world forward when the two overlap.</summary>
        internal static Vector3 Flat(Vector3 @from, Vector3 to)
        {
            // Height is dropped before normalising. Below 1 cm of level separation (0.0001
            // squared) the direction is meaningless, so world forward is returned instead of a NaN
            // vector.
            Vector3 d = to - from; d.y = 0f;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
        }

        /// <summary>Flat (level) distance between two points, ignoring height.</summary>
        internal static float FlatDist(Vector3 a, Vector3 b) { a.y = b.y; return (a - b).magnitude; }

        /// <summary>True when a unit is alive, on the other team, and not the caster.</summary>
        internal static bool Foe(MC_AbilityCtx c, DataHandler d)
        {
            // Dead units are rejected first, and the caster is excluded by reference as well as by
            // team.
            return MC_PFx.Alive(d) && d != c.data && d.team != c.Team;
        }

        /// <summary>Stuns a unit and puts a status icon with a countdown over their head.</summary>
        internal static void Stun(DataHandler d, float seconds)
        {
            // Every stun uses the key mc_stun, so stuns from different sources share one buff slot
            // on the unit.
            var b = MC_TimedBuff.For(d);
            if (b != null) { b.Set("mc_stun", 0.05f, -0.95f, 0f, seconds); }
            // The status icon is set even when the unit has no MC_TimedBuff.
            MC_StatusRunner.Mark(d, seconds, new Color(1f, 1f, 0.4f, 0.9f));
        }

        // --------------------------------------------------------------
        //  The canister thrown by the Smoke Bomb and the flash grenade
        // --------------------------------------------------------------

        /// <summary>Throws a transform along an arc from one point to another over seconds, tumbling it as it flies.</summary>
        internal static IEnumerator Lob(Transform t, Vector3 from, Vector3 to, float seconds, float arc, float spin)
        {
            float t0 = Time.time;
            // Flooring the flight at 0.05 s means the progress division below never divides by
            // zero or by a negative time.
            seconds = Mathf.Max(0.05f, seconds);
            // The loop ends early if the thrown object is destroyed mid-flight, for example by
            // Clear at the end of a battle.
            while (t != null)
            {
                // f is elapsed time over flight time: 0 at launch and 1 on arrival. Because
                // progress is measured in time rather than frames, a slow frame does not stretch
                // the throw.
                float f = (Time.time - t0) / seconds;
                if (f >= 1f) { break; }
                Vector3 p = Vector3.Lerp(from, to, f);
                // With an arc of 2.2 and f = 0.5, the lift is 4 x 0.5 x 0.5 = 1, so the object
                // peaks 2.2 m above the straight line; at f = 0 and f = 1 the lift is 0.
                p.y += arc * 4f * f * (1f - f);                      // a parabola peaking mid-flight
                t.position = p;
                // Spin is in degrees per second about local x, with 60% of it about local y. Traps
                // and turrets pass 0, so they land without tumbling.
                t.Rotate(spin * Time.deltaTime, spin * 0.6f * Time.deltaTime, 0f, Space.Self);
                yield return null;
            }
            // The last frame usually ends with f just below 1, so the object is snapped to the end
            // point to make sure it does not stop short.
            if (t != null) { t.position = to; }
        }

        /// <summary>A throwable canister (12s life backstop): a cylinder with a coloured band and a cap.</summary>
        internal static GameObject Canister(Color body, Color band)
        {
            GameObject g = new GameObject("MC_Canister");
            Part(g.transform, PrimitiveType.Cylinder, body, Vector3.zero, new Vector3(0.11f, 0.12f, 0.11f));
            Part(g.transform, PrimitiveType.Cylinder, band, Vector3.zero, new Vector3(0.115f, 0.03f, 0.115f));
            Part(g.transform, PrimitiveType.Cylinder, DarkSteel, new Vector3(0f, 0.14f, 0f), new Vector3(0.06f, 0.03f, 0.06f));
            Part(g.transform, PrimitiveType.Cube, Steel, new Vector3(0.05f, 0.18f, 0f), new Vector3(0.1f, 0.02f, 0.02f));
            // Keep gives the canister a 12 s backstop, so a throw abandoned before its coroutine
            // destroys the canister still disappears.
            return Keep(g, 12f);
        }

        /// <summary>A small overshoot-and-settle pop-in for a prop root reaching its full scale over seconds.</summary>
        internal static IEnumerator Pop(Transform t, Vector3 fullScale, float seconds)
        {
            float t0 = Time.time;
            while (t != null && Time.time < t0 + seconds)
            {
                float f = (Time.time - t0) / seconds;
                // over rises from 1 to 1.18 at mid-animation and falls back to 1. At f = 0.5 the
                // scale is 0.5 x 1.18 = 0.59 of full instead of 0.5, so the prop grows ahead of a
                // straight line and reaches exactly full at f = 1.
                float over = 1f + Mathf.Sin(f * Mathf.PI) * 0.18f;
                t.localScale = fullScale * Mathf.Clamp01(f) * over;
                yield return null;
            }
            // Once time runs out, the scale is set exactly to full, since the last frame's f is
            // usually a little under 1.
            if (t != null) { t.localScale = fullScale; }
        }

        /// <summary>Shrinks an object to nothing over seconds and destroys it.</summary>
        internal static IEnumerator Vanish(GameObject go, float seconds)
        {
            if (go == null) { yield break; }
            // The shrink starts from the object's current scale, so a prop still popping in
            // shrinks from its partial size.
            Vector3 s0 = go.transform.localScale;
            float t0 = Time.time;
            while (go != null && Time.time < t0 + seconds)
            {
                // The shrink is linear: halfway through, the object is at half its starting scale.
                go.transform.localScale = s0 * (1f - (Time.time - t0) / seconds);
                yield return null;
            }
            // The object is destroyed while Keep's list still holds it; Clear later skips the
            // destroyed entry.
            if (go != null) { UnityEngine.Object.Destroy(go); }
        }

        // --------------------------------------------------------------
        //  Portal swirl texture (built once)
        // --------------------------------------------------------------

        static Texture2D swirlTex;

        /// <summary>
        /// Built on first use and reused by every portal. HideAndDontSave keeps Unity from
        /// unloading the texture as unused or saving it with the scene.
        /// </summary>
        internal static Texture2D SwirlTex
        {
            get
            {
                // The null test also rebuilds the texture if it has been destroyed.
                if (swirlTex == null)
                {
                    int n = 128;
                    swirlTex = new Texture2D(n, n, TextureFormat.RGBA32, true)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        wrapMode = TextureWrapMode.Clamp,
                    };
                    var px = new Color[n * n];
                    for (int y = 0; y < n; y++)
                    {
                        for (int x = 0; x < n; x++)
                        {
                            // u and v map each pixel centre into -1..1, so r is 0 at the middle
                            // and 1 at the midpoints of the edges.
                            float u = (x + 0.5f) / n * 2f - 1f;
                            float v = (y + 0.5f) / n * 2f - 1f;
                            float r = Mathf.Sqrt(u * u + v * v);
                            float ang = Mathf.Atan2(v, u);
                            // A 0..1 wave with three spiral arms (ang x 3) that twist as the
                            // radius grows (r x 9).
                            float spiral = 0.5f + 0.5f * Mathf.Sin(ang * 3f + r * 9f);
                            // core fades from the centre to zero at r = 1 and is brighter on the
                            // arms: at the centre it is 0.25 between arms and 0.8 on them.
                            float core = Mathf.Clamp01(1f - r) * (0.25f + 0.55f * spiral);
                            // rim is a narrow Gaussian band peaking at r = 0.9 with a width of
                            // 0.08; it forms the bright ring at the portal's edge.
                            float rim = Mathf.Exp(-Mathf.Pow((r - 0.9f) / 0.08f, 2f));
                            // The (1 - r) x 12 factor is 1 inside r = 0.917 and falls to 0 at r =
                            // 1, so the corners stay clear. Alpha is the only channel that varies;
                            // the colour comes from each portal's tint.
                            float a = Mathf.Clamp01((core + rim) * Mathf.Clamp01((1f - r) * 12f));
                            px[y * n + x] = new Color(1f, 1f, 1f, a);
                        }
                    }
                    swirlTex.SetPixels(px);
                    // Apply(true) uploads the pixels and also builds the mipmaps the texture was
                    // created with.
                    swirlTex.Apply(true);
                }
                return swirlTex;
            }
        }

        // --------------------------------------------------------------
        //  The jetpack: a pack on the back with twin tanks and downward
        //  nozzles (glow flames that flicker in the loop below)
        // --------------------------------------------------------------

        static GameObject BuildJetpack(DataHandler d, out Transform nozL, out Transform nozR, out Transform flameL, out Transform flameR)
        {
            Transform chest = d.mainRig.transform;
            // The chest's world scale is floored at 0.05, so a tiny or zero scale cannot blow up
            // the divisions below.
            float s = Mathf.Max(0.05f, chest.lossyScale.y);
            GameObject root = new GameObject("MC_Jetpack");
            root.transform.SetParent(chest, false);
            // Offset and scale are divided by the chest's world scale, so the pack keeps the same
            // world size and sits 0.3 m up and 0.32 m back on big and small units alike.
            root.transform.localPosition = new Vector3(0f, 0.3f, -0.32f) / s;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one / s;
            Transform t = root.transform;
            Part(t, PrimitiveType.Cube, DarkSteel, Vector3.zero, new Vector3(0.34f, 0.46f, 0.1f));
            Part(t, PrimitiveType.Cube, Hazard, new Vector3(0f, 0.05f, -0.055f), new Vector3(0.36f, 0.05f, 0.02f));
            Transform[] noz = new Transform[2];
            Transform[] flame = new Transform[2];
            // i = 0 builds the left (-x) tank and nozzle, and i = 1 the right.
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                Part(t, PrimitiveType.Cylinder, new Color(0.75f, 0.2f, 0.18f), new Vector3(0.11f * side, 0.02f, -0.13f), new Vector3(0.14f, 0.25f, 0.14f));
                Part(t, PrimitiveType.Sphere, new Color(0.75f, 0.2f, 0.18f), new Vector3(0.11f * side, 0.27f, -0.13f), new Vector3(0.14f, 0.1f, 0.14f));
                Part(t, PrimitiveType.Cylinder, Steel, new Vector3(0.11f * side, -0.31f, -0.13f), new Vector3(0.1f, 0.05f, 0.1f));
                // An empty nozzle transform carries both flame glows. The Jetpack loop places
                // puffs at its position, and the particle streams are attached to it.
                GameObject n = new GameObject("nozzle");
                n.transform.SetParent(t, false);
                n.transform.localPosition = new Vector3(0.11f * side, -0.38f, -0.13f);
                noz[i] = n.transform;
                // A compact orange flame glow with a hot core.
                flame[i] = Glowy(n.transform, new Color(1f, 0.6f, 0.2f, 0.9f), new Vector3(0f, -0.2f, 0f), new Vector3(0.14f, 0.38f, 0.14f));
                Glowy(n.transform, new Color(1f, 0.95f, 0.7f, 0.9f), new Vector3(0f, -0.08f, 0f), new Vector3(0.07f, 0.16f, 0.07f));
            }
            nozL = noz[0]; nozR = noz[1]; flameL = flame[0]; flameR = flame[1];
            return root;
        }

        // --------------------------------------------------------------
        //  Portal pair: two standing rings with a whirl, units and shots
        //  walking into one come out at the other (with a short cooldown)
        // --------------------------------------------------------------

        internal static IEnumerator Portals(MC_AbilityCtx c)
        {
            // The far portal is placed at least 4 m out, and the pair lasts at least 2 s.
            float far = Mathf.Max(4f, c.radius), secs = Mathf.Max(2f, c.duration);
            // The search reaches 10 m past the portal range, so a target just beyond it still sets
            // the far portal's direction; the distance is clamped below.
            DataHandler target = MC_AnimeKit.Target(c, far + 10f);
            // The near portal a always stands 2.2 m ahead of the caster.
            Vector3 a = MC_PFx.Ground(c.Pos + c.Forward * 2.2f);
            Vector3 b;
            if (target != null)
            {
                // into points from the target back toward the caster, so b lands 2.2 m in front of
                // the target, on the caster's side.
                Vector3 into = Flat(target.mainRig.position, c.Pos);
                b = MC_PFx.Ground(target.mainRig.position + into * 2.2f);
                Vector3 off = b - a; off.y = 0f;
                // b is clamped along the line from a. Example with far = 14 and a target 20 m
                // ahead: b would be 17.8 m out, which is 15.6 m from a, so it moves back to 14 m
                // from a, 16.2 m from the caster.
                if (off.magnitude > far) { b = MC_PFx.Ground(a + off.normalized * far); }
            }
            else
            {
                // With no target, b is exactly far metres beyond a, straight ahead.
                b = MC_PFx.Ground(a + c.Forward * far);
            }
            // Index 0 is the orange near portal and index 1 the blue far one. Every loop below
            // pairs ats[i] with col[i] and uses 1 - i for the other end.
            Vector3[] ats = { a, b };
            Color[] col = { new Color(1f, 0.55f, 0.1f), new Color(0.2f, 0.6f, 1f) };
            for (int i = 0; i < 2; i++)
            {
                MakePortal(ats[i] + Vector3.up * 1.2f, col[i], secs);
                MC_Vfx.Ring(ats[i], col[i], 1.8f, 30);
                MC_Vfx.Flash(ats[i] + Vector3.up * 1f, col[i], 6f, 2.5f, 0.3f);
            }
            // Ready times per unit and per shot stop a traveller from bouncing straight back
            // through the exit.
            var cool = new Dictionary<DataHandler, float>();
            var shotCool = new Dictionary<int, float>();
            float end = Time.time + secs;
            while (Time.time < end)
            {
                // There is no team test, so allies and enemies alike are carried through.
                foreach (DataHandler d in MC_PFx.Units())
                {
                    // Skips dead units and any unit still inside its 1.2 s cooldown after
                    // travelling.
                    if (!MC_PFx.Alive(d) || (cool.TryGetValue(d, out float ready) && Time.time < ready)) { continue; }
                    Vector3 p = d.mainRig.position;
                    for (int i = 0; i < 2; i++)
                    {
                        // A unit enters a portal when it is within 1 m, measured flat, of the
                        // portal's base and within 2.4 m of its height.
                        if (FlatDist(p, ats[i]) < 1f && Mathf.Abs(p.y - ats[i].y) < 2.4f)
                        {
                            Vector3 other = ats[1 - i];
                            // The exit direction always runs from the entry portal to the exit
                            // portal. The unit comes out 1.5 m beyond the exit, on the side facing
                            // away from the entry, and 0.5 m above its ground, which is outside
                            // the exit's 1 m trigger.
                            Vector3 exitDir = Flat(ats[i], other);
                            Vector3 dest = other + exitDir * 1.5f; dest.y = other.y + 0.5f;
                            // Move takes an offset, hence dest - p; the impulse of 4 then pushes
                            // the unit on along the exit direction.
                            MC_UnitOps.Move(d, dest - p);
                            MC_UnitOps.Impulse(d, exitDir * 4f);
                            cool[d] = Time.time + 1.2f;
                            PortalFx(ats[i], col[i]); PortalFx(other, col[1 - i]);
                            // The break means a unit goes through at most one portal per frame.
                            break;
                        }
                    }
                }
                // Shots from every team are redirected too, not just enemy shots.
                foreach (MC_Shot shot in MC_SceneCache.AllShots())
                {
                    if (!shot.Alive || (shotCool.TryGetValue(shot.Id, out float ready) && Time.time < ready)) { continue; }
                    for (int i = 0; i < 2; i++)
                    {
                        // A shot is caught inside a sphere of radius 1.3 m plus the shot's size,
                        // centred 1.2 m above the portal's base.
                        if ((shot.position - (ats[i] + Vector3.up * 1.2f)).magnitude < 1.3f + shot.Size)
                        {
                            Vector3 other = ats[1 - i] + Vector3.up * 1.2f;
                            Vector3 exitDir = Flat(ats[i], ats[1 - i]);
                            // The shot keeps its speed, but at least 6, so even a nearly stopped
                            // shot leaves the exit.
                            float speed = Mathf.Max(6f, shot.speed);
                            // The shot is placed 1.6 m plus its size past the exit centre, just
                            // outside the exit's own catch sphere of 1.3 m plus its size.
                            shot.position = other + exitDir * (1.6f + shot.Size);
                            shot.velocity = exitDir * speed;
                            // Only shots with a move component are turned to face the new heading;
                            // the velocity is set for every shot.
                            if (shot.move != null) { shot.transform.rotation = Quaternion.LookRotation(exitDir, Vector3.up); }
                            // Clearing the table once it passes 48 entries keeps it small over a
                            // long portal life. Clearing also drops every pending shot cooldown;
                            // the exit offset above still keeps a shot from being caught again at
                            // once.
                            if (shotCool.Count > 48) { shotCool.Clear(); }
                            shotCool[shot.Id] = Time.time + 0.6f;
                            PortalFx(ats[i] + Vector3.up * 0.2f, col[i]); PortalFx(ats[1 - i] + Vector3.up * 0.2f, col[1 - i]);
                            break;
                        }
                    }
                }
                yield return null;
            }
            // Closing bursts play when the time is up; the portal visuals were already created
            // with secs as their life.
            for (int i = 0; i < 2; i++) { MC_Vfx.Burst(ats[i] + Vector3.up * 1.2f, col[i], 18, 4f, 0.25f, 0.5f, 0f, 0.5f); }
        }

        /// <summary>
        /// The flash shown at both ends of each trip, centred 1.2 m above the point passed in.
        /// </summary>
        static void PortalFx(Vector3 at, Color col)
        {
            MC_FxPlus.Glow(at + Vector3.up * 1.2f, col, 2.4f, 0.25f, true);
            MC_Vfx.Burst(at + Vector3.up * 1.2f, col, 6, 3f, 0.18f, 0.3f, 0f, 0.4f);
        }

        /// <summary>
        /// One portal: a spinning swirl, a counter-spinning rim and a pulsing glow, all billboarded and
        /// scaling in and out, plus a particle stream so it never looks static.
        /// </summary>
        static void MakePortal(Vector3 centre, Color col, float secs)
        {
            // inFrac and outFrac receive a fixed 0.4 s in and 0.8 s out, expressed as fractions of
            // secs; for a 12 s pair that is about 0.033 and 0.067.
            float pin = 0.4f / secs, pout = 0.8f / secs;
            // Three billboarded quads share one centre: the swirl spins at 120, the whitened rim
            // spins at -50 and pulses, and the large glow only pulses.
            MC_FxAnim haze = MC_FxPlus.Piece("MC_PortalSwirl", MC_FxPlus.Quad, SwirlTex, col, centre, Quaternion.identity, secs);
            haze.billboard = true; haze.from = Vector3.one * 0.3f; haze.to = Vector3.one * 2.6f;
            haze.easePow = 60f; haze.inFrac = pin; haze.outFrac = pout; haze.spin = 120f;
            MC_FxAnim rim = MC_FxPlus.Piece("MC_PortalRim", MC_FxPlus.Quad, MC_FxPlus.RingTex, Color.Lerp(col, Color.white, 0.4f), centre, Quaternion.identity, secs);
            rim.billboard = true; rim.from = Vector3.one * 0.3f; rim.to = Vector3.one * 2.9f;
            rim.easePow = 60f; rim.inFrac = pin; rim.outFrac = pout; rim.spin = -50f; rim.pulse = 0.2f;
            MC_FxAnim light = MC_FxPlus.Piece("MC_PortalGlow", MC_FxPlus.Quad, MC_FxPlus.GlowTex, col, centre, Quaternion.identity, secs);
            light.billboard = true; light.from = Vector3.one * 0.5f; light.to = Vector3.one * 4.2f;
            light.easePow = 60f; light.inFrac = pin; light.outFrac = pout; light.pulse = 0.25f; light.pulseSpeed = 5f;
            // An empty host object carries the particle stream. It is destroyed 2 s after the
            // stream's own secs.
            GameObject host = Keep(new GameObject("MC_PortalFx"), 0f);
            host.transform.position = centre;
            MC_Vfx.Stream(host.transform, col, 28f, secs, 0.18f, 0.8f, -0.1f, 1.1f);
            UnityEngine.Object.Destroy(host, secs + 2f);
        }

        // --------------------------------------------------------------
        //  Decoys: flickering ghosted hologram copies placed ahead
        // --------------------------------------------------------------

        internal static IEnumerator Decoys(MC_AbilityCtx c)
        {
            // Decoys are spawned from the caster's blueprint, so without one nothing is made.
            if (c.bp == null) { yield break; }
            Color holo = MC_AnimeKit.Col(c, new Color(0.3f, 0.85f, 1f));
            // Decoy health % is clamped to 5..100, and the life is floored at 1 s; there are one
            // to four decoys.
            float health = Mathf.Clamp(c.amount, 5f, 100f), life = Mathf.Max(1f, c.duration);
            int count = Mathf.Clamp(c.count, 1, 4);
            DataHandler target = MC_AnimeKit.Target(c, 30f);
            Vector3 fwd = target != null ? Flat(c.Pos, target.mainRig.position) : c.Forward;
            // Decoys stand 45% of the way to the target, held to 3..9 m: a target 12 m away puts
            // them 5.4 m ahead. With no target they stand 4 m ahead.
            float run = target != null ? Mathf.Clamp(FlatDist(c.Pos, target.mainRig.position) * 0.45f, 3f, 9f) : 4f;
            Vector3 side = Vector3.Cross(fwd, Vector3.up);
            Vector3 src = MC_GrappleKit.Chest(c.data);
            for (int k = 0; k < count; k++)
            {
                // Decoys are spread 2.2 m apart across the line and centred on it: two decoys sit
                // at -1.1 and +1.1 m, three at -2.2, 0 and +2.2 m.
                Vector3 at = MC_PFx.Ground(c.Pos + fwd * run + side * ((k - (count - 1) * 0.5f) * 2.2f));
                // Each call spawns one copy on the caster's team, with the clamped health value.
                List<GameObject> made = MC_UnitOps.SpawnUnits(c.bp, 1, at, fwd, c.Team, health, true);
                MC_FxPlus.Beam(new[] { src, at + Vector3.up }, new Color(holo.r, holo.g, holo.b, 0.7f), 0.08f, 0.5f, 0.7f);
                MC_FxPlus.Shockwave(at, 0.3f, 1.6f, new Color(holo.r, holo.g, holo.b, 0.6f), 0.5f);
                MC_Vfx.Burst(at + Vector3.up, holo, 24, 3f, 0.2f, 0.6f, -0.2f, 0.5f);
                foreach (GameObject go in made)
                {
                    if (go == null) { continue; }
                    // Each spawned unit is tagged with MC_IsClone, whose until time is the end of
                    // the decoy's life.
                    MC_IsClone mark = go.AddComponent<MC_IsClone>();
                    mark.until = Time.time + life;
                    Unit u = go.GetComponent<Unit>();
                    if (u != null)
                    {
                        // The body tint and the glitch effect both run for the same life on the
                        // shared runner.
                        R.StartCoroutine(MC_FxPlus.TintBody(u, holo, life, 0.8f, 0.2f, 1.2f));
                        R.StartCoroutine(HoloGlitch(u, holo, life));
                    }
                }
            }
            // The label appears over the caster once, after every decoy has been placed.
            MC_FloatText.Show(c.data.mainRig.transform, "DECOY", holo);
        }

        /// <summary>Periodic ghost copies drifting out of a hologram's silhouette while it lives.</summary>
        static IEnumerator HoloGlitch(Unit u, Color holo, float secs)
        {
            float end = Time.time + secs;
            // Stops as soon as the unit is destroyed or dead, or the life is over.
            while (u != null && u.data != null && !u.data.Dead && Time.time < end)
            {
                // A random gap of 0.5..1.3 s keeps the glitches irregular.
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.5f, 1.3f));
                // The unit is checked again after the wait, because it may have died or been
                // destroyed during it.
                if (u == null || u.data == null || u.data.Dead || u.data.mainRig == null) { yield break; }
                Vector2 off = new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.4f, 0.4f));
                // Each ghost is shifted up to 0.4 m on x and z and drawn at half alpha.
                MC_FxPlus.GhostUnit(u, new Vector3(off.x, 0f, off.y), new Color(holo.r, holo.g, holo.b, 0.5f), 0.25f);
                MC_Vfx.Burst(u.data.mainRig.position + Vector3.up * 0.6f, holo, 5, 1.5f, 0.1f, 0.3f, 0f, 0.5f);
            }
        }

        // --------------------------------------------------------------
        //  Shield generator: a little tower whose dome stops incoming
        //  enemy shots until its strength runs out
        // --------------------------------------------------------------

        internal static IEnumerator Dome(MC_AbilityCtx c)
        {
            // The dome radius is at least 2 m, and it lasts at least 1 s.
            float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(1f, c.duration);
            // strength starts at full, which is at least 20; full is kept so the core can be
            // scaled by the fraction left.
            float full = Mathf.Max(20f, c.amount), strength = full;
            bool cover = MC_AbilityOptions.B(c, NDome, "t1");
            Color col = MC_AnimeKit.Col(c, new Color(0.35f, 0.8f, 1f));
            // The generator stands 2 m ahead of the caster.
            Vector3 at = MC_PFx.Ground(c.Pos + c.Forward * 2f);
            GameObject root = Keep(new GameObject("MC_ShieldGenerator"), 0f);
            root.transform.position = at;
            BuildGenerator(root.transform, col, out Transform core);
            // The generator starts at zero scale and grows in through Pop.
            root.transform.localScale = Vector3.zero;
            R.StartCoroutine(Pop(root.transform, Vector3.one, 0.35f));

            // The lambda passed to MC_FxPlus.Shield captures down, so setting it true after the
            // loop is how the shield visual learns the dome is down.
            bool down = false;
            R.StartCoroutine(MC_FxPlus.Shield(at, r, secs, col, () => down, null));
            MC_Vfx.Flash(at + Vector3.up * 0.8f, col, 8f, 3f, 0.3f);
            // Shots are tested against a sphere centred 0.3 r up (1.8 m for a 6 m dome), at 97% of
            // the radius.
            Vector3 centre = at + Vector3.up * (r * 0.3f);
            float end = Time.time + secs, nextCover = 0f;
            // The dome ends at the first of three events: the time runs out, strength reaches 0,
            // or the root is destroyed.
            while (root != null && Time.time < end && strength > 0f)
            {
                // Any enemy shot reaching the dome edge is stopped and drains its tower.
                foreach (MC_Shot shot in MC_ShotGuard.Coming(centre, r * 0.97f, c.Team, 0.12f).ToArray())
                {
                    // The list is a ToArray snapshot taken before any kills, and shots that are
                    // already dead are skipped.
                    if (!shot.Alive) { continue; }
                    // Each stopped shot costs 25 plus 60 per unit of size. A size-0.1 shot costs
                    // 31, so the default 400 strength holds through 12 such shots (372 spent) and
                    // falls below 0 on the 13th.
                    strength -= 25f + shot.Size * 60f;
                    MC_Vfx.Burst(shot.position, col, 10, 4f, 0.18f, 0.35f, 0f, 0.1f);
                    MC_FxPlus.Glow(shot.position, col, 1.3f, 0.25f, true);
                    shot.Kill();
                    MC_PFx.Note("dome blocked");
                }
                if (core != null)
                {
                    float frac = Mathf.Clamp01(strength / full);
                    // The core shrinks with the strength left, from 0.28 at full to 0.12 when
                    // spent, with an 8% throb at 6 rad/s on top.
                    core.localScale = Vector3.one * (0.12f + 0.16f * frac) * (1f + Mathf.Sin(Time.time * 6f) * 0.08f);
                    // The core bobs ±0.04 around the 1.2 m height BuildGenerator placed it at.
                    core.localPosition = new Vector3(0f, 1.2f + Mathf.Sin(Time.time * 2f) * 0.04f, 0f);
                }
                // Cover is refreshed every 0.25 s rather than every frame, and only for allies
                // within r of the base, measured flat.
                if (cover && Time.time >= nextCover)
                {
                    nextCover = Time.time + 0.25f;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        if (MC_PFx.Alive(d) && d.team == c.Team && FlatDist(d.mainRig.position, at) <= r)
                        {
                            var b = MC_TimedBuff.For(d);
                            if (b != null) { b.Set("mc_domecover", 1f, 0f, 0.3f, 0.5f); }
                        }
                    }
                }
                yield return null;
            }
            // down is set for both endings, time up and strength spent.
            down = true;
            if (strength <= 0f && root != null)                                  // burned through
            {
                // The DOME DOWN label, the big burst and the shockwave play only when the strength
                // ran out, not on a timeout.
                MC_FloatText.Show(root.transform, "DOME DOWN", new Color(1f, 0.5f, 0.4f));
                MC_Vfx.Burst(centre, col, 40, 8f, 0.3f, 0.6f, 0.3f, r * 0.6f);
                MC_FxPlus.Shockwave(at, r * 0.5f, r * 1.2f, new Color(col.r, col.g, col.b, 0.7f), 0.5f);
            }
            // Both endings then share the small burst and the 0.4 s shrink.
            if (root != null)
            {
                MC_Vfx.Burst(root.transform.position + Vector3.up, col, 12, 3f, 0.2f, 0.5f, 0.3f, 0.3f);
                yield return Vanish(root, 0.4f);
            }
        }

        /// <summary>The generator prop: an armoured base, three glowing pylons, and the shield core.</summary>
        static void BuildGenerator(Transform root, Color glow, out Transform core)
        {
            Part(root, PrimitiveType.Cylinder, DarkSteel, new Vector3(0f, 0.06f, 0f), new Vector3(0.9f, 0.06f, 0.9f));
            Part(root, PrimitiveType.Cylinder, Steel, new Vector3(0f, 0.16f, 0f), new Vector3(0.5f, 0.05f, 0.5f));
            Part(root, PrimitiveType.Cylinder, glow, new Vector3(0f, 0.22f, 0f), new Vector3(0.52f, 0.012f, 0.52f));
            // Three pylons 120 degrees apart. Each one is an empty object turned about y, so all
            // three can use the same local offsets for their parts.
            for (int i = 0; i < 3; i++)
            {
                GameObject leg = new GameObject("pylon");
                leg.transform.SetParent(root, false);
                leg.transform.localRotation = Quaternion.Euler(0f, i * 120f, 0f);
                // Each pylon leans 8 degrees, with a glowing band partway up and a hazard cap at
                // the top.
                Part(leg.transform, PrimitiveType.Cube, Steel, new Vector3(0f, 0.65f, 0.34f), new Vector3(0.14f, 1.1f, 0.14f), new Vector3(-8f, 0f, 0f));
                Part(leg.transform, PrimitiveType.Cube, glow, new Vector3(0f, 0.55f, 0.355f), new Vector3(0.15f, 0.06f, 0.15f), new Vector3(-8f, 0f, 0f));
                Part(leg.transform, PrimitiveType.Cube, Hazard, new Vector3(0f, 1.15f, 0.31f), new Vector3(0.17f, 0.1f, 0.17f), new Vector3(-8f, 0f, 0f));
            }
            // The core is its own transform, so Dome can rescale and bob it each frame without
            // touching the base.
            GameObject c = new GameObject("core");
            c.transform.SetParent(root, false);
            c.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            Part(c.transform, PrimitiveType.Sphere, Color.white, Vector3.zero, Vector3.one);
            // The glow, 3.2 times the white sphere's size, forms the core's halo and scales along
            // with the core.
            Glowy(c.transform, new Color(glow.r, glow.g, glow.b, 0.8f), Vector3.zero, Vector3.one * 3.2f);
            core = c.transform;
        }

        // --------------------------------------------------------------
        //  Flash and EMP grenades
        // --------------------------------------------------------------

        internal static IEnumerator FlashGrenade(MC_AbilityCtx c)
        {
            // Option index 1 selects EMP.
            bool emp = MC_AbilityOptions.I(c, NFlash, "o1") == 1;
            // The radius is at least 2 m, and the stun lasts at least 0.3 s.
            float r = Mathf.Max(2f, c.radius), stun = Mathf.Max(0.3f, c.duration);
            Color col = emp ? new Color(0.35f, 0.75f, 1f) : new Color(1f, 1f, 0.92f);
            // The grenade lands at the target's feet when one is within 26 m, and otherwise 7 m
            // ahead.
            DataHandler target; Vector3 spot = Spot(c, 26f, out target, 7f);
            Vector3 from = MC_GrappleKit.Hand(c.data);
            GameObject can = Canister(emp ? new Color(0.15f, 0.2f, 0.3f) : new Color(0.85f, 0.85f, 0.8f), emp ? col : Hazard);
            can.transform.position = from;
            yield return Lob(can.transform, from, spot + Vector3.up * 0.15f, 0.5f, 2.2f, 720f);   // a tossed grenade
            // The fuse: it blinks, faster and faster.
            float fuse = 0.7f, t0 = Time.time, blink = 0f;
            // The fuse lasts 0.7 s after landing. If the canister is destroyed meanwhile, the loop
            // ends and the blast happens at once.
            while (can != null && Time.time < t0 + fuse)
            {
                float f = (Time.time - t0) / fuse;
                // The gaps between blinks shrink linearly from 0.25 s to 0.06 s across the fuse,
                // so the flashes speed up toward detonation.
                if (Time.time >= blink) { blink = Time.time + Mathf.Lerp(0.25f, 0.06f, f); MC_FxPlus.Glow(can.transform.position + Vector3.up * 0.15f, col, 0.6f, 0.1f, false); }
                yield return null;
            }
            // The blast uses the canister's final position, or the aimed spot if the canister no
            // longer exists.
            Vector3 at = can != null ? can.transform.position : spot;
            if (can != null) { UnityEngine.Object.Destroy(can); }
            // pt, 0.6 m above the landing point, is both the visual centre and the start of each
            // line-of-sight test.
            Vector3 pt = at + Vector3.up * 0.6f;
            MC_Vfx.Flash(pt, col, r * 2.2f, 9f, 0.45f);
            MC_FxPlus.Glow(pt, col, r * 1.8f, 0.4f, true);
            MC_FxPlus.Shockwave(at, 0.3f, r * 1.1f, new Color(col.r, col.g, col.b, 0.8f), 0.45f);
            MC_Vfx.Ring(at, col, r, 50);
            MC_Vfx.Burst(pt, col, 40, 9f, 0.25f, 0.5f, 0.1f, 0.2f);
            if (!emp)
            {
                // Dazzle the screen when the camera is near the blast and facing it.
                Camera cam = Camera.main;
                // Only the flashbang dazzles the view, and only when there is a main camera.
                if (cam != null)
                {
                    Vector3 to = pt - cam.transform.position;
                    // prox falls linearly to 0 at a distance of 3.5 r. facing adds 0.4 to the
                    // cosine between the view direction and the blast, clamped to 0..1.
                    float prox = Mathf.Clamp01(1f - to.magnitude / (r * 3.5f));
                    float facing = Mathf.Clamp01(0.4f + Vector3.Dot(cam.transform.forward, to.normalized));
                    // Example: with r = 7 and the blast 10 m away straight ahead, prox = 1 -
                    // 10/24.5 = 0.59 and facing = 1, so the strength is min(0.95, 0.59 x 1.4) =
                    // 0.83. Below a product of 0.05 nothing is shown.
                    if (prox * facing > 0.05f) { MC_CombatHud.Flash(col, Mathf.Min(0.95f, prox * facing * 1.4f), 0.9f); }
                }
            }
            foreach (DataHandler d in MC_PFx.Units())
            {
                // Only foes within r, measured flat, and within r above or below the landing point
                // are considered.
                if (!Foe(c, d) || FlatDist(d.mainRig.position, at) > r || Mathf.Abs(d.mainRig.position.y - at.y) > r) { continue; }
                Vector3 mid = MC_GrappleKit.Chest(d);
                // Map geometry between the blast and a unit's chest shields the unit. With MapMask
                // 0 there is no cover test at all.
                if (MC_GrappleKit.MapMask != 0 && Physics.Linecast(pt, mid, MC_GrappleKit.MapMask, QueryTriggerInteraction.Ignore)) { continue; }
                Stun(d, stun);                                            // both types stun
                // Damage is dealt only when the amount is above 0.
                if (c.amount > 0f) { MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero, 0f); }
                if (emp)
                {
                    // An MC_Silenced component already on the unit is reused; otherwise one is
                    // added.
                    MC_Silenced quiet = d.unit.GetComponent<MC_Silenced>() ?? d.unit.gameObject.AddComponent<MC_Silenced>();
                    // Max keeps a longer earlier silence from being cut short. A new silence lasts
                    // twice the stun, so a 2 s stun gives a 4 s silence.
                    quiet.until = Mathf.Max(quiet.until, Time.time + stun * 2f);
                    MC_StatusRunner.Mark(d, stun * 2f, col);                  // status tag for the silence plus the stun it rides on
                    MC_Vfx.Lightning(at + Vector3.up * 0.5f, mid, col, 0.1f, 0.3f, 8, 0.4f);
                    MC_FloatText.Show(d.mainRig.transform, "EMP", col);
                }
                else
                {
                    var b = MC_TimedBuff.For(d);
                    if (b != null) { b.Set("mc_blind", 0.7f, -0.7f, 0f, stun * 2f + 1f); }   // fades out just after the daze
                    MC_StatusRunner.Mark(d, stun * 2f, new Color(0.1f, 0.1f, 0.1f, 0.9f));   // dark vision tag over the dazzle window
                    MC_FloatText.Show(d.mainRig.transform, "BLINDED", new Color(1f, 1f, 0.8f));
                }
            }
            if (emp)   // EMP: nearby enemy shots go dead mid-air
            {
                foreach (MC_Shot shot in MC_SceneCache.AllShots())
                {
                    // Friendly shots are left alone.
                    if (!shot.Alive || shot.IsFriendly(c.Team)) { continue; }
                    // Enemy shots within 1.3 r of the landing point (9.1 m for the default 7 m
                    // radius) are killed with a lightning arc.
                    if ((shot.position - at).magnitude < r * 1.3f)
                    {
                        MC_Vfx.Lightning(at + Vector3.up * 0.5f, shot.position, col, 0.06f, 0.2f, 6, 0.3f);
                        MC_Vfx.Burst(shot.position, col, 8, 3f, 0.15f, 0.3f, 0f, 0.1f);
                        shot.Kill();
                    }
                }
            }
        }

        // --------------------------------------------------------------
        //  Net launcher: rings of net line widening in flight, then
        //  a settle at the tangle point
        // --------------------------------------------------------------

        static LineRenderer NetLine(string name, Color col, float width, int points, bool loop)
        {
            // Each net strand is its own world-space LineRenderer with the Solid material. Keep
            // gives it a 30 s backstop in case its owner never destroys it.
            GameObject n = new GameObject(name);
            var lr = n.AddComponent<LineRenderer>();
            lr.sharedMaterial = MC_Stands.Solid;
            // positionCount must match the points each caller sets: 12 for rings, 25 for the
            // spokes and 16 for the tangle cages.
            lr.positionCount = points; lr.widthMultiplier = width; lr.numCapVertices = 1;
            lr.loop = loop; lr.startColor = lr.endColor = col;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            Keep(n, 30f);
            return lr;
        }

        /// <summary>Redraws a flying or settled net around a centre and a facing, at a given radius.</summary>
        static void DrawNet(LineRenderer[] rings, LineRenderer spokes, Transform[] weights, Vector3 centre, Vector3 dir, float rad)
        {
            // side and up form a frame across the flight direction. When dir is vertical, as in
            // the settle phase where it is Vector3.up, the cross product vanishes and world right
            // is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            if (side.sqrMagnitude < 0.01f) { side = Vector3.right; }
            side.Normalize();
            Vector3 up = Vector3.Cross(dir, side);
            for (int ri = 0; ri < rings.Length; ri++)
            {
                if (rings[ri] == null) { continue; }
                // Ring ri sits at fraction f of the radius: with three rings, that is 1/3, 2/3 and
                // 1.
                float f = (ri + 1f) / rings.Length;
                for (int k = 0; k < 12; k++)
                {
                    float a = k / 12f * Mathf.PI * 2f;
                    // Each ring is pushed forward by 0.3 rad x (1 - f squared). The inner ring
                    // moves about 0.27 rad and the outer ring not at all, so the net bulges
                    // forward like a cup.
                    rings[ri].SetPosition(k, centre + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * rad * f + dir * (0.3f * rad * (1f - f * f)));
                }
            }
            if (spokes != null)
            {
                for (int k = 0; k < 12; k++)
                {
                    float a = k / 12f * Mathf.PI * 2f;
                    // The spokes are one open line that zig-zags: even points sit at the net's
                    // front tip, and odd points sit on the rim at twelve angles 30 degrees apart.
                    spokes.SetPosition(k * 2, centre + dir * (0.3f * rad));
                    spokes.SetPosition(k * 2 + 1, centre + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * rad);
                }
                // Point 24 returns to the tip so the last spoke is drawn, which is why the line
                // has 25 points.
                spokes.SetPosition(24, centre + dir * (0.3f * rad));
            }
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] == null) { continue; }
                // The weights are spread evenly around the rim, starting 0.4 rad from the first
                // spoke's angle.
                float a = i / (float)weights.Length * Mathf.PI * 2f + 0.4f;
                weights[i].position = centre + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * rad;
            }
        }

        /// <summary>A caught unit: rooted, slowed, a little damage, and a woven band around their body until it lapses.</summary>
        static IEnumerator Entangle(MC_AbilityCtx c, DataHandler d, float seconds, Color rope)
        {
            // A unit that died between the landing and the start of this coroutine gets nothing.
            if (!MC_PFx.Alive(d)) { yield break; }
            var b = MC_TimedBuff.For(d);
            // mc_net is set for the net's seconds, alongside a status mark and a label.
            if (b != null) { b.Set("mc_net", 0.04f, -0.5f, 0f, seconds); }
            MC_StatusRunner.Mark(d, seconds, new Color(0.8f, 0.7f, 0.4f, 0.9f));
            MC_FloatText.Show(d.mainRig.transform, "NETTED", new Color(0.95f, 0.85f, 0.5f));
            // Damage is dealt once per catch, and only when the amount is above 0.
            if (c.amount > 0f) { MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero, 0f); }
            // Two stacked rings of strands and a waist band around the body.
            LineRenderer s1 = NetLine("MC_NetCage", rope, 0.035f, 16, true);
            LineRenderer s2 = NetLine("MC_NetCage", rope, 0.035f, 16, true);
            LineRenderer band = NetLine("MC_NetBand", rope, 0.04f, 16, true);
            float end = Time.time + seconds;
            // The cage is scaled by the rig's world height scale, at least 0.3, so it fits larger
            // units.
            float scale = Mathf.Max(0.3f, d.mainRig.transform.lossyScale.y), t0 = Time.time;
            // The cage lasts until the unit dies, the time is up, or the strand is destroyed by
            // its 30 s backstop or by Clear.
            while (MC_PFx.Alive(d) && Time.time < end && s1 != null)
            {
                Vector3 mid = d.mainRig.position + Vector3.up * (0.15f * scale);
                // A 3% breathing wobble at 18 rad/s makes the cage look tight and twitchy.
                float breathe = (1f + Mathf.Sin((Time.time - t0) * 18f) * 0.03f);
                float rx = 0.6f * scale * breathe, hh = 0.7f * scale;
                for (int k = 0; k < 16; k++)
                {
                    float a = k / 16f * Mathf.PI * 2f;
                    Vector3 r = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rx;
                    // Alternate points go up and down by hh, so each ring zig-zags. s2 takes the
                    // opposite sign, and the two crossing zig-zags read as a mesh.
                    float tw = (k % 2 == 0 ? 1f : -1f) * hh;
                    s1.SetPosition(k, mid + r + Vector3.up * tw);
                    s2.SetPosition(k, mid + r - Vector3.up * tw);
                    // The band sits just outside the cage, at 95% of the zig-zag height.
                    band.SetPosition(k, mid + r * 1.02f + Vector3.up * (hh * 0.95f));
                }
                yield return null;
            }
            // The three lines are made together, so s1 stands for all of them, and all three are
            // destroyed together.
            if (s1 != null) { UnityEngine.Object.Destroy(s1.gameObject); UnityEngine.Object.Destroy(s2.gameObject); UnityEngine.Object.Destroy(band.gameObject); }
        }

        internal static IEnumerator NetShot(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // The net radius is at least 1 m, and the tangle lasts at least 0.5 s.
            float max = Mathf.Max(1f, c.radius), life = Mathf.Max(0.5f, c.duration);
            Color rope = new Color(0.78f, 0.7f, 0.5f);
            DataHandler target = MC_AnimeKit.Target(c, 30f);
            // The caster is turned toward the target before the launcher appears.
            if (target != null) { MC_GameSwing.Toward(me, target, 0.25f); }
            // The launcher prop has a 10 s backstop and is destroyed at the end of the shot.
            GameObject thrower = Keep(new GameObject("MC_NetLauncher"), 10f);
            Part(thrower.transform, PrimitiveType.Cylinder, DarkSteel, new Vector3(0f, 0f, 0.28f), new Vector3(0.1f, 0.3f, 0.1f), new Vector3(90f, 0f, 0f));
            Part(thrower.transform, PrimitiveType.Cylinder, Olive, new Vector3(0f, 0f, 0.62f), new Vector3(0.18f, 0.04f, 0.18f), new Vector3(90f, 0f, 0f));
            Part(thrower.transform, PrimitiveType.Cube, Steel, new Vector3(0f, -0.1f, 0.1f), new Vector3(0.05f, 0.16f, 0.07f));
            Part(thrower.transform, PrimitiveType.Cube, Hazard, new Vector3(0f, 0.065f, 0.3f), new Vector3(0.04f, 0.02f, 0.2f));
            // The aim runs from the hand to the target's chest, so the net can fly up or down;
            // with no target it goes straight ahead.
            Vector3 dir = target != null ? (MC_GrappleKit.Chest(target) - MC_GrappleKit.Hand(me)).normalized : c.Forward;
            // glide is a 0.2 s aiming pause before firing. aim keeps the launcher in the hand
            // until 0.65 s after the cast, which reaches into the first part of the flight.
            float aim = Time.time + 0.65f, glide = 0.2f, t0 = Time.time;
            while (Time.time < t0 + glide && MC_PFx.Alive(me))
            {
                thrower.transform.SetPositionAndRotation(MC_GrappleKit.Hand(me), Quaternion.LookRotation(dir));
                yield return null;
            }
            // If the caster is killed during the aim, the shot is lost and the launcher is
            // removed.
            if (!MC_PFx.Alive(me)) { UnityEngine.Object.Destroy(thrower); yield break; }

            // The spreader: four small weights linked round the net.
            Vector3 start = thrower.transform.position + dir * 0.7f;
            MC_Vfx.Burst(start, new Color(1f, 0.95f, 0.8f), 14, 5f, 0.2f, 0.3f, 0.3f, 0.08f);
            MC_Vfx.Flash(start, new Color(1f, 0.9f, 0.6f), 4f, 2f, 0.1f);
            LineRenderer[] rings = { NetLine("MC_NetRing", rope, 0.04f, 12, true), NetLine("MC_NetRing", rope, 0.04f, 12, true), NetLine("MC_NetRing", rope, 0.05f, 12, true) };
            LineRenderer spokes = NetLine("MC_NetSpokes", rope, 0.03f, 25, false);
            Transform[] weights = new Transform[4];
            // Four steel weights, each with a 10 s backstop; DrawNet places them on the rim every
            // frame.
            for (int i = 0; i < 4; i++) { weights[i] = Part(thrower.transform.parent, PrimitiveType.Sphere, DarkSteel, start, Vector3.one * 0.12f); Keep(weights[i].gameObject, 10f); }
            Vector3 centre = start;
            Vector3 flyDir = dir;
            float fly0 = Time.time;
            float speed = 22f;
            bool tangled = false;
            float torque = 0f;                  // seconds the net has been held back
            // The flight lasts at most 1.6 s and ends early when the net reaches its goal or the
            // caster dies. However the flight ends, the net settles where it is.
            while (MC_PFx.Alive(me) && Time.time < fly0 + 1.6f && !tangled)
            {
                float f = Time.time - fly0;
                if (Time.time < aim) { thrower.transform.SetPositionAndRotation(MC_GrappleKit.Hand(me), Quaternion.LookRotation(dir)); }
                // The goal follows the target's chest while the target lives; otherwise it is a
                // fixed point 16 m along the launch direction.
                Vector3 goal = MC_PFx.Alive(target) ? MC_GrappleKit.Chest(target) : start + dir * 16f;
                Vector3 was = centre;
                // The heading turns toward the goal by at most 1.2 rad per second, and the net
                // moves 22 m/s along it.
                flyDir = Vector3.RotateTowards(flyDir, (goal - centre).normalized, 1.2f * Time.deltaTime, 0f);
                centre += flyDir * speed * Time.deltaTime;
                centre.y -= 0.6f * f * Time.deltaTime;       // the weights sag a little
                // A guard holding the net back for too long ends the flight where it is.
                if (MC_InfinityGuard.HoldsShot(was, ref centre, c.Team, c.unit, max * 1.15f, false) && (torque += Time.deltaTime) > 0.8f) { break; }
                // The net opens from 0.25 m to its full radius over its first 0.5 s of flight.
                float rad = Mathf.Lerp(0.25f, max, Mathf.Clamp01(f / 0.5f));
                DrawNet(rings, spokes, weights, centre, flyDir, rad);
                // The net tangles within 0.6 x radius + 0.4 of the goal, which is 2.2 m for the
                // default 3 m net.
                if ((goal - centre).magnitude < max * 0.6f + 0.4f) { tangled = true; }
                yield return null;
            }
            // The tangle point: the net settles and whoever it covers is caught.
            Vector3 landed = centre;
            MC_Vfx.Burst(landed, rope, 16, 4f, 0.18f, 0.4f, 0.5f, max * 0.4f);
            // Every foe whose chest is within 1.15 x radius of the landing point (3.45 m by
            // default) is caught, not just the target.
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!Foe(c, d)) { continue; }
                Vector3 p = MC_GrappleKit.Chest(d);
                // Each caught unit runs its own Entangle coroutine, which outlives this one.
                if ((p - landed).magnitude <= max * 1.15f) { R.StartCoroutine(Entangle(c, d, life, rope)); }
            }
            float settle = Time.time;
            // For 0.35 s the net sinks at 3 m/s, about 1 m in all, lying flat and facing up at 90%
            // of its radius.
            while (Time.time < settle + 0.35f)
            {
                landed.y -= 3f * Time.deltaTime;
                DrawNet(rings, spokes, weights, landed, Vector3.up, max * 0.9f);
                yield return null;
            }
            // Only the flying net is removed here; the cages around caught units belong to their
            // Entangle coroutines.
            foreach (LineRenderer lr in rings) { if (lr != null) { UnityEngine.Object.Destroy(lr.gameObject); } }
            if (spokes != null) { UnityEngine.Object.Destroy(spokes.gameObject); }
            foreach (Transform w in weights) { if (w != null) { UnityEngine.Object.Destroy(w.gameObject); } }
            if (thrower != null) { UnityEngine.Object.Destroy(thrower); }
        }

        // --------------------------------------------------------------
        //  Smoke bomb: a thrown canister, then a cloud that hides allies,
        //  hampers enemies and knocks enemy shots off line
        // --------------------------------------------------------------

        internal static IEnumerator SmokeBomb(MC_AbilityCtx c)
        {
            // The cloud radius is at least 2 m, and it lasts at least 1 s.
            float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(1f, c.duration);
            // slow is the factor applied to enemies: the default 40% gives 0.6, and the 0.1..1
            // clamp means 100% leaves 0.1.
            float slow = Mathf.Clamp(1f - c.amount / 100f, 0.1f, 1f);
            Color smoke = new Color(0.72f, 0.72f, 0.76f, 0.85f);
            // The canister lands at the target's feet when one is within 28 m, and otherwise 8 m
            // ahead.
            DataHandler target; Vector3 spot = Spot(c, 28f, out target, 8f);
            Vector3 from = MC_GrappleKit.Hand(c.data);
            GameObject can = Canister(new Color(0.45f, 0.5f, 0.55f), new Color(0.9f, 0.9f, 0.92f));
            can.transform.position = from;
            yield return Lob(can.transform, from, spot + Vector3.up * 0.15f, 0.55f, 2.2f, 540f);
            // The cloud centre is the aimed spot, even if the canister was destroyed in flight.
            Vector3 centre = spot;
            if (can != null) { UnityEngine.Object.Destroy(can); }
            MC_Vfx.Flash(centre + Vector3.up, new Color(1f, 1f, 1f), 7f, 3f, 0.25f);
            MC_FxPlus.Shockwave(centre, 0.3f, r, new Color(0.8f, 0.8f, 0.82f, 0.6f), 0.6f);
            MC_FxRework.Poof(centre + Vector3.up * 0.5f, 2f);
            // One large central cloud plus six smaller ones, set every 60 degrees at 0.7 r, fill
            // the area.
            MC_FxRework.Smoke(centre + Vector3.up, smoke, secs, r * 0.6f, 30f + r * 8f);
            for (int i = 0; i < 6; i++)
            {
                Vector3 off = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * r * 0.7f;
                MC_FxRework.Smoke(centre + off + Vector3.up * 0.6f, new Color(smoke.r, smoke.g, smoke.b, 0.7f), secs, r * 0.45f, 12f + r * 2f);
            }
            // hidden holds the allies whose renderers are switched off, so they can be shown again
            // when they leave or when the smoke ends. thrown holds the ids of shots already
            // knocked aside, so each shot is deflected only once.
            var hidden = new HashSet<Unit>();
            var thrown = new HashSet<int>();
            float end = Time.time + secs, nextShake = 0f;
            // The loop ticks every 0.2 s (Wait02) rather than every frame.
            while (Time.time < end)
            {
                foreach (DataHandler d in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(d) || d.unit == null) { continue; }
                    // Inside means within r of the centre, measured flat, and within r above or
                    // below it.
                    bool inside = FlatDist(d.mainRig.position, centre) <= r && Mathf.Abs(d.mainRig.position.y - centre.y) <= r;
                    if (d.team == c.Team)
                    {
                        if (inside && !hidden.Contains(d.unit))
                        {
                            hidden.Add(d.unit);
                            // The renderer list is fetched before hiding, so ShowRenderers acts on
                            // the unit's current renderers.
                            d.unit.GetAllRenderers();
                            d.unit.ShowRenderers(false);
                        }
                        else if (!inside && hidden.Contains(d.unit))
                        {
                            hidden.Remove(d.unit);
                            d.unit.ShowRenderers(true);
                        }
                        // Allies in the smoke have mc_smokecover set again on every 0.2 s tick.
                        if (inside)
                        {
                            var b = MC_TimedBuff.For(d);
                            if (b != null) { b.Set("mc_smokecover", 1.1f, 0f, 0.3f, 0.5f); }
                        }
                    }
                    else if (inside)
                    {
                        var b = MC_TimedBuff.For(d);
                        // Enemies inside have mc_smoke set with the slow factor on every tick.
                        if (b != null) { b.Set("mc_smoke", slow, -0.4f, 0f, 0.5f); }
                    }
                }
                // Ticks fall every 0.2 s, so the 0.5 s shake gap rounds up to every third tick,
                // about 0.6 s.
                if (Time.time >= nextShake)
                {
                    // Enemies in the cloud stumble about.
                    nextShake = Time.time + 0.5f;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        // Each foe inside has a 35% chance per shake of being shoved; the shake
                        // test uses only the flat distance.
                        if (Foe(c, d) && FlatDist(d.mainRig.position, centre) <= r && UnityEngine.Random.value < 0.35f)
                        {
                            // A random level direction: the vertical part is dropped before
                            // normalising.
                            Vector3 shove = UnityEngine.Random.onUnitSphere;
                            shove.y = 0f;
                            MC_UnitOps.Impulse(d, shove.normalized * 2.5f);
                        }
                    }
                    MC_FxPlus.Shockwave(centre, r * 0.6f, r, new Color(0.75f, 0.75f, 0.78f, 0.25f), 0.5f);
                }
                foreach (MC_Shot shot in MC_SceneCache.AllShots())
                {
                    // Only live enemy shots that have a Holder and have not been deflected before
                    // are considered.
                    if (!shot.Alive || shot.IsFriendly(c.Team) || shot.Holder == null || thrown.Contains(shot.Id)) { continue; }
                    if ((shot.position - centre).magnitude < r + shot.Size)
                    {
                        thrown.Add(shot.Id);
                        Vector3 v = shot.velocity;
                        Vector3 wobble = UnityEngine.Random.insideUnitSphere * 0.5f;
                        // The velocity is turned up to 35 degrees either way about the vertical,
                        // plus a wobble of up to 0.15 of its speed in any direction.
                        shot.velocity = Quaternion.AngleAxis(UnityEngine.Random.Range(-35f, 35f), Vector3.up) * v + wobble * v.magnitude * 0.3f;
                        MC_Vfx.Burst(shot.position, smoke, 6, 2f, 0.3f, 0.4f, -0.1f, 0.1f);
                    }
                }
                yield return Wait02;
            }
            // Allies still hidden when the smoke ends, including any that died inside it, are
            // shown again; destroyed units are skipped.
            foreach (Unit u in hidden)
            {
                if (u != null) { u.ShowRenderers(true); }
            }
        }

        // --------------------------------------------------------------
        //  Bear traps: tossed down on the way to the enemy, they arm
        //  and bite the first enemy to step on one
        // --------------------------------------------------------------

        internal static void BearTraps(MC_AbilityCtx c)
        {
            // Aims at the target's feet when one is within 24 m, and otherwise 4 m ahead.
            DataHandler target; Vector3 spot = Spot(c, 24f, out target, 4f);
            Vector3 feet = c.Feet;
            Vector3 fwd = Flat(feet, spot);
            Vector3 side = Vector3.Cross(fwd, Vector3.up);
            // One to six traps.
            int count = Mathf.Clamp(c.count, 1, 6);
            // With a target, the row sits 60% of the way there but at least 2.5 m out; without
            // one, it sits 3.5 m out.
            float dist = target != null ? Mathf.Max(2.5f, FlatDist(feet, spot) * 0.6f) : 3.5f;
            // Traps last as long as the option says, but at least 5 s.
            float stay = Mathf.Max(5f, MC_AbilityOptions.F(c, NTrap, "o1"));
            for (int i = 0; i < count; i++)
            {
                // Worked example with 3 traps and a target 10 m away: the across offsets are -1.8,
                // 0 and +1.8 m, and the distances are 6, 6.8 and 6 m, because odd indexes step 0.8
                // m further.
                float across = (i - (count - 1) * 0.5f) * 1.8f;
                Vector3 at = MC_PFx.Ground(feet + fwd * (dist + i % 2 * 0.8f) + side * across);
                // Each trap runs its own coroutine and is thrown 0.12 s after the one before it.
                R.StartCoroutine(BearTrap(c, at, stay, i * 0.12f));
            }
        }

        static IEnumerator BearTrap(MC_AbilityCtx c, Vector3 at, float stay, float delay)
        {
            if (delay > 0f) { yield return new WaitForSeconds(delay); }
            // The trigger radius is at least 0.6 m, and the root lasts at least 0.5 s.
            float trigger = Mathf.Max(0.6f, c.radius), rootFor = Mathf.Max(0.5f, c.duration);
            GameObject root = new GameObject("MC_BearTrap");
            // There is no timed backstop: the coroutine ends with Vanish, and Clear covers the end
            // of the battle.
            Keep(root, 0f);
            // The trap faces away from the caster, along the line of the throw.
            Vector3 to = Flat(c.Pos, at);
            root.transform.rotation = Quaternion.LookRotation(to);
            root.transform.position = at + Vector3.up * 1.5f;
            // The jaws are created here and handed to BuildTrap, so this coroutine keeps direct
            // references to animate them when the trap snaps.
            Transform jawR = new GameObject("jawR").transform;
            Transform jawL = new GameObject("jawL").transform;
            BuildTrap(root.transform, jawR, jawL, out Transform light);
            Vector3 from = MC_GrappleKit.Hand(c.data);
            root.transform.position = from;
            // A throw 1.4 m high over 0.4 s, with no tumble.
            yield return Lob(root.transform, from, at, 0.4f, 1.4f, 0f);
            // The trap may have been destroyed mid-throw, for example by Clear.
            if (root == null) { yield break; }
            root.transform.rotation = Quaternion.LookRotation(to);
            MC_Vfx.Burst(at, new Color(0.6f, 0.55f, 0.45f), 8, 2f, 0.3f, 0.4f, 0.5f, 0.2f);
            // The trap arms 0.7 s after landing and lasts stay seconds from landing.
            float armed = Time.time + 0.7f, end = Time.time + stay;
            bool snapped = false;
            DataHandler victim = null;
            while (root != null && Time.time < end)
            {
                if (light != null)
                {
                    // Steady while arming, then a slow blink.
                    bool on = Time.time < armed || Mathf.Repeat(Time.time * 1.4f, 1f) < 0.25f;
                    // Once armed, the light blinks on a cycle of 1/1.4, about 0.71 s, lit for the
                    // first quarter of each cycle; off means a scale of zero.
                    light.localScale = on ? new Vector3(0.05f, 0.05f, 0.05f) : Vector3.zero;
                }
                // Checks run every 0.1 s and only after arming, so a foe already standing on the
                // spot is not caught during the first 0.7 s.
                if (Time.time >= armed)
                {
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        // A foe is on the trap when it is within the trigger radius, measured
                        // flat, and less than 2.2 m above or below.
                        if (Foe(c, d) && FlatDist(d.mainRig.position, at) <= trigger && Mathf.Abs(d.mainRig.position.y - at.y) < 2.2f)
                        {
                            // The first foe found, in MC_PFx.Units order, becomes the victim.
                            victim = d;
                            break;
                        }
                    }
                    if (victim != null) { snapped = true; break; }
                }
                yield return Wait01;
            }
            // Clear may have removed the trap while it waited.
            if (root == null) { yield break; }
            if (snapped)
            {
                float t0 = Time.time;
                // The jaws shut in 0.07 s, going from 8 to 140 degrees. Easing with f squared
                // makes them speed up as they close.
                while (Time.time < t0 + 0.07f)
                {
                    float f = (Time.time - t0) / 0.07f;
                    jawR.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(8f, 140f, f * f));
                    jawL.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Lerp(8f, 140f, f * f));
                    yield return null;
                }
                // The jaws are set exactly to closed, since the last frame may end short of f = 1.
                jawR.localRotation = Quaternion.Euler(0f, 0f, 140f);
                jawL.localRotation = Quaternion.Euler(0f, 0f, -140f);
                if (light != null) { light.localScale = new Vector3(0.07f, 0.07f, 0.07f); }
                MC_Vfx.Burst(at + Vector3.up * 0.2f, new Color(1f, 0.85f, 0.5f), 18, 5f, 0.15f, 0.35f, 0.6f, 0.15f);
                MC_Vfx.Flash(at + Vector3.up * 0.3f, new Color(1f, 0.85f, 0.5f), 4f, 2f, 0.12f);
                // The victim could have died since it was picked.
                if (MC_PFx.Alive(victim))
                {
                    MC_AnimeKit.Hurt(c, victim, c.amount, Vector3.zero, 0f);
                    var b = MC_TimedBuff.For(victim);
                    // mc_root is set for rootFor seconds, together with a status mark and a label.
                    if (b != null) { b.Set("mc_root", 0.02f, 0f, 0f, rootFor); }
                    MC_StatusRunner.Mark(victim, rootFor, new Color(0.8f, 0.5f, 0.2f, 0.9f));
                    MC_FloatText.Show(victim.mainRig.transform, "TRAPPED", new Color(1f, 0.7f, 0.3f));
                    float hold = Time.time + rootFor;
                    // While the victim is held, every 0.1 s it is dragged back whenever it strays
                    // more than 0.9 m from the trap, measured flat; at 1.5 m away it is moved 0.6
                    // m back toward the trap.
                    while (root != null && Time.time < hold && MC_PFx.Alive(victim))
                    {
                        // Pulled back to the trap when it strays.
                        Vector3 off = victim.mainRig.position - at;
                        off.y = 0f;
                        if (off.magnitude > 0.9f) { MC_UnitOps.Move(victim, -off.normalized * (off.magnitude - 0.9f)); }
                        yield return Wait01;
                    }
                }
                else
                {
                    // If the victim is already dead, the shut trap stays on show for 1 s.
                    yield return new WaitForSeconds(1f);
                }
            }
            // Every ending, whether the trap timed out unsprung or finished a bite, shrinks it
            // away over 0.4 s.
            if (root != null) { yield return Vanish(root, 0.4f); }
        }

        /// <summary>The trap prop: a base plate, a trigger pan, a chain to a stake, a warning light, and two toothed jaws.</summary>
        static void BuildTrap(Transform root, Transform jawR, Transform jawL, out Transform light)
        {
            Part(root, PrimitiveType.Cube, DarkSteel, new Vector3(0f, 0.025f, 0f), new Vector3(0.62f, 0.05f, 0.78f));
            Part(root, PrimitiveType.Cube, Rust, new Vector3(0f, 0.052f, 0f), new Vector3(0.2f, 0.015f, 0.36f));
            Part(root, PrimitiveType.Cube, Hazard, new Vector3(0f, 0.065f, -0.04f), new Vector3(0.14f, 0.02f, 0.08f));
            Part(root, PrimitiveType.Cube, Steel, new Vector3(0f, 0.07f, 0.3f), new Vector3(0.05f, 0.05f, 0.1f));
            // Five chain links alternate 5 cm left and right, 0.1 m apart, from 0.46 to 0.86 m
            // behind the plate, leading to the stake at 1 m.
            for (int i = 0; i < 5; i++)
            {
                Part(root, PrimitiveType.Cylinder, Steel, new Vector3(0.05f * (i % 2 == 0 ? 1 : -1), 0.03f, -0.46f - i * 0.1f), new Vector3(0.07f, 0.012f, 0.07f), new Vector3(90f, 0f, 0f));
            }
            Part(root, PrimitiveType.Sphere, Steel, new Vector3(0f, 0.04f, -1f), new Vector3(0.14f, 0.1f, 0.14f));
            // The light is handed back so BearTrap can blink it by switching its scale between
            // 0.05 and 0.
            light = Part(root, PrimitiveType.Sphere, new Color(1f, 0.15f, 0.1f), new Vector3(0f, 0.1f, 0.3f), new Vector3(0.05f, 0.05f, 0.05f));
            for (int j = 0; j < 2; j++)
            {
                Transform jaw = j == 0 ? jawR : jawL;
                float side = j == 0 ? 1f : -1f;
                jaw.SetParent(root, false);
                jaw.localPosition = new Vector3(0.25f * side, 0.07f, 0f);
                // The jaws start tilted 8 degrees, the open pose the snap animation begins from.
                jaw.localRotation = Quaternion.Euler(0f, 0f, 8f * side);
                Part(jaw, PrimitiveType.Cube, Steel, new Vector3(0.15f * side, 0f, 0f), new Vector3(0.3f, 0.02f, 0.7f));
                Part(jaw, PrimitiveType.Cube, DarkSteel, new Vector3(0.3f * side, 0.01f, 0f), new Vector3(0.05f, 0.04f, 0.72f));
                // Seven teeth 0.1 m apart along each jaw's outer edge, from -0.3 to +0.3.
                for (int k = 0; k < 7; k++)
                {
                    float z = -0.3f + k * 0.1f;
                    Part(jaw, PrimitiveType.Cube, Steel, new Vector3(0.3f * side, 0.07f, z), new Vector3(0.025f, 0.11f, 0.05f), new Vector3(0f, 0f, 45f));
                }
            }
        }

        // --------------------------------------------------------------
        //  Caltrops: a scattered patch of little four-pointed spikes
        // --------------------------------------------------------------

        static Mesh caltropMesh;

        /// <summary>A shaded tetrahedron, so every caltrop has a point facing up.</summary>
        static Mesh CaltropMesh
        {
            get
            {
                if (caltropMesh == null)
                {
                    // Four alternate corners of a cube form a regular tetrahedron; normalising and
                    // halving puts each tip 0.5 from the centre.
                    Vector3[] tips = { new Vector3(1f, 1f, 1f), new Vector3(1f, -1f, -1f), new Vector3(-1f, 1f, -1f), new Vector3(-1f, -1f, 1f) };
                    for (int i = 0; i < 4; i++) { tips[i] = tips[i].normalized * 0.5f; }
                    var verts = new List<Vector3>();
                    var cols = new List<Color>();
                    var tris = new List<int>();
                    int[,] faces = { { 0, 1, 2 }, { 0, 3, 1 }, { 0, 2, 3 }, { 1, 3, 2 } };
                    for (int f = 0; f < 4; f++)
                    {
                        Vector3 p0 = tips[faces[f, 0]], p1 = tips[faces[f, 1]], p2 = tips[faces[f, 2]];
                        Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                        // The tetrahedron is centred at the origin, so a face's outward normal
                        // points the same way as the sum of its corners. Faces wound the other way
                        // are flipped, so every triangle faces outward.
                        if (Vector3.Dot(n, p0 + p1 + p2) < 0f) { Vector3 swap = p1; p1 = p2; p2 = swap; n = -n; }
                        // The shade runs from 0.55 on a face pointing straight down to 1.0 on one
                        // pointing straight up, and is baked into the vertex colours.
                        float shade = 0.55f + 0.45f * Mathf.Clamp01(n.normalized.y * 0.5f + 0.5f);
                        // Faces share no vertices, so each face keeps its own flat colour and
                        // normal: 12 vertices for 4 faces.
                        int first = verts.Count;
                        verts.Add(p0); verts.Add(p1); verts.Add(p2);
                        for (int k = 0; k < 3; k++) { cols.Add(new Color(shade, shade, shade, 1f)); }
                        tris.Add(first); tris.Add(first + 1); tris.Add(first + 2);
                    }
                    // HideAndDontSave keeps this runtime mesh from being unloaded as unused or
                    // saved with the scene.
                    caltropMesh = new Mesh { name = "MC_Caltrop", hideFlags = HideFlags.HideAndDontSave };
                    caltropMesh.SetVertices(verts);
                    caltropMesh.SetColors(cols);
                    caltropMesh.SetTriangles(tris, 0);
                    caltropMesh.RecalculateNormals();
                    caltropMesh.RecalculateBounds();
                }
                return caltropMesh;
            }
        }

        internal static IEnumerator Caltrops(MC_AbilityCtx c)
        {
            // The patch radius is at least 1.5 m, and it lasts at least 1 s.
            float r = Mathf.Max(1.5f, c.radius), secs = Mathf.Max(1f, c.duration);
            // The option percent becomes a speed factor, clamped to 0.1..1.
            float slow = Mathf.Clamp(1f - MC_AbilityOptions.F(c, NCaltrops, "o1") / 100f, 0.1f, 1f);
            DataHandler target; Vector3 spot = Spot(c, 22f, out target, 5f);
            Vector3 from = MC_GrappleKit.Hand(c.data);
            // The number of caltrops grows with the area: r = 4 gives 8 + 16 x 1.4 = 30.4, rounded
            // to 30, and r = 1.5 gives 11. From about r = 5.35 the cap of 48 applies, and the
            // floor is 10.
            int n = Mathf.Clamp(Mathf.RoundToInt(8f + r * r * 1.4f), 10, 48);
            // Every caltrop is a child of this root, so vanishing or destroying the root removes
            // them all.
            GameObject root = Keep(new GameObject("MC_Caltrops"), 0f);
            Transform[] bits = new Transform[n];
            Vector3[] rest = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                GameObject g = new GameObject("c");
                g.transform.SetParent(root.transform, false);
                // Caltrops use the shared tetrahedron mesh and the Solid material directly, rather
                // than going through Part.
                g.AddComponent<MeshFilter>().sharedMesh = CaltropMesh;
                MeshRenderer mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterial = MC_Stands.Solid;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Each rest spot is MC_PFx.Ground of a random point in the circle, raised 0.5 m
                // before the call, plus 0.09 m.
                Vector2 off = UnityEngine.Random.insideUnitCircle * r;
                Vector3 ground = MC_PFx.Ground(spot + new Vector3(off.x, 0.5f, off.y));
                rest[i] = ground + Vector3.up * 0.09f;
                // Sizes vary between 0.2 and 0.27.
                float size = 0.2f + UnityEngine.Random.value * 0.07f;
                g.transform.localScale = Vector3.one * size;
                g.transform.rotation = Quaternion.FromToRotation(new Vector3(1f, 1f, 1f).normalized, Vector3.up) * Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up);
                // All caltrops start at the caster's hand and fly out together.
                g.transform.position = from;
                bits[i] = g.transform;
            }
            // The scatter flies out in arcs of a few heights.
            float t0 = Time.time, flight = 0.45f;
            while (Time.time < t0 + flight)
            {
                float f = (Time.time - t0) / flight;
                for (int k = 0; k < n; k++)
                {
                    if (bits[k] == null) { continue; }
                    Vector3 p = Vector3.Lerp(from, rest[k], f);
                    // Heights peak at 2.4 m times 0.6, 0.8 or 1.0 depending on k mod 3, giving
                    // 1.44, 1.92 or 2.4 m at mid-flight.
                    p.y += 9.6f * f * (1f - f) * (0.6f + 0.4f * (k % 3) / 2f);
                    bits[k].position = p;
                }
                yield return null;
            }
            // Once the 0.45 s flight ends, each caltrop is snapped to its rest spot.
            for (int k = 0; k < n; k++) { if (bits[k] != null) { bits[k].position = rest[k]; } }
            MC_Vfx.Burst(spot + Vector3.up * 0.1f, new Color(0.8f, 0.8f, 0.85f), 14, 3f, 0.1f, 0.3f, 0.6f, r * 0.5f);
            MC_FxPlus.Shockwave(spot, 0.3f, r, new Color(0.8f, 0.8f, 0.85f, 0.35f), 0.4f);
            // stepAt holds the time at which each foe can next take step damage.
            var stepAt = new Dictionary<DataHandler, float>();
            float end = Time.time + secs;
            while (Time.time < end && root != null)
            {
                foreach (DataHandler d in MC_PFx.Units())
                {
                    // Only foes within r of the spot, measured flat, and no more than 1.9 m above
                    // it are affected; there is no limit for foes below.
                    if (!Foe(c, d) || FlatDist(d.mainRig.position, spot) > r || d.mainRig.position.y - spot.y > 1.9f) { continue; }
                    var b = MC_TimedBuff.For(d);
                    // The slow is set again every 0.1 s while a foe is on the patch.
                    if (b != null) { b.Set("mc_caltrops", slow, 0f, 0f, 0.4f); }
                    // Damage needs movement: a squared rig speed over 0.5, which is about 0.71
                    // m/s.
                    if (d.mainRig.velocity.sqrMagnitude > 0.5f)
                    {
                        // A moving foe steps on a spike now and then.
                        float next;
                        // Each foe takes at most one hit every 0.45 s.
                        if (!stepAt.TryGetValue(d, out next) || Time.time >= next)
                        {
                            stepAt[d] = Time.time + 0.45f;
                            MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero, 0f);
                            MC_Vfx.Burst(MC_PFx.Ground(d.mainRig.position), new Color(0.8f, 0.1f, 0.1f), 5, 2f, 0.12f, 0.3f, 0.6f, 0.1f);
                        }
                    }
                }
                yield return Wait01;
            }
            // Vanish shrinks the shared root, and with it every caltrop, over 0.6 s.
            if (root != null) { yield return Vanish(root, 0.6f); }
        }

        // --------------------------------------------------------------
        //  Turrets: a small tripod gun that scans and shoots the nearest
        //  visible enemy until it burns out
        // --------------------------------------------------------------

        internal static void Turrets(MC_AbilityCtx c)
        {
            // One to four turrets in a row 2.2 m ahead, 1.6 m apart and centred on the line: three
            // turrets sit at -1.6, 0 and +1.6 m.
            int count = Mathf.Clamp(c.count, 1, 4);
            Vector3 fwd = c.Forward;
            Vector3 side = Vector3.Cross(fwd, Vector3.up);
            for (int i = 0; i < count; i++)
            {
                float across = (i - (count - 1) * 0.5f) * 1.6f;
                Vector3 at = MC_PFx.Ground(c.Pos + fwd * 2.2f + side * across);
                // The turrets are staggered by 0.15 s each.
                R.StartCoroutine(Turret(c, at, i * 0.15f));
            }
        }

        static IEnumerator Turret(MC_AbilityCtx c, Vector3 at, float delay)
        {
            if (delay > 0f) { yield return new WaitForSeconds(delay); }
            // The turret lasts at least 2 s and has a range of at least 5 m.
            float secs = Mathf.Max(2f, c.duration), range = Mathf.Max(5f, c.radius);
            // The fire rate comes from the option, clamped to 0.5..12 shots per second.
            float rate = Mathf.Clamp(MC_AbilityOptions.F(c, NTurret, "o1"), 0.5f, 12f);
            Color tracer = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.3f));
            GameObject root = Keep(new GameObject("MC_Turret"), 0f);
            // The turret is tossed from the caster's hand while Pop grows it from zero scale, both
            // over 0.35 s.
            root.transform.position = MC_GrappleKit.Hand(c.data);
            root.transform.rotation = Quaternion.LookRotation(c.Forward);
            BuildTurret(root.transform, out Transform head, out Transform muzzle, out Transform sensor);
            root.transform.localScale = Vector3.zero;
            Vector3 from = root.transform.position;
            R.StartCoroutine(Pop(root.transform, Vector3.one, 0.35f));
            yield return Lob(root.transform, from, at, 0.35f, 1.2f, 0f);
            // The root may be gone by the time the turret lands.
            if (root == null) { yield break; }
            MC_Vfx.Burst(at, new Color(0.7f, 0.65f, 0.55f), 10, 2.5f, 0.3f, 0.4f, 0.4f, 0.3f);
            MC_FxPlus.Shockwave(at, 0.2f, 1.4f, new Color(1f, 0.9f, 0.6f, 0.4f), 0.3f);
            // A 0.35 s settle comes before scanning begins, and the turret's life is counted from
            // after it.
            yield return new WaitForSeconds(0.35f);
            float end = Time.time + secs, nextShot = 0f, nextScan = 0f;
            DataHandler aim = null;
            float interval = 1f / rate;
            while (root != null && Time.time < end)
            {
                // The turret rescans every 0.15 s and clears aim first, so a target that leaves
                // range or ducks behind cover is dropped at the next scan.
                if (Time.time >= nextScan)
                {
                    // Pick the nearest enemy in range with a clear line of sight.
                    nextScan = Time.time + 0.15f;
                    aim = null;
                    // Distances are compared squared. best starts at range squared, so only foes
                    // nearer than the range qualify, and each closer find tightens the limit.
                    float best = range * range;
                    Vector3 eye = head.position;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        if (!Foe(c, d)) { continue; }
                        float dist = (d.mainRig.position - eye).sqrMagnitude;
                        if (dist >= best) { continue; }
                        // Line of sight is tested from the head to the chest; with MapMask 0 every
                        // foe counts as visible.
                        if (MC_GrappleKit.MapMask != 0 && Physics.Linecast(eye, MC_GrappleKit.Chest(d), MC_GrappleKit.MapMask, QueryTriggerInteraction.Ignore)) { continue; }
                        best = dist;
                        aim = d;
                    }
                }
                if (aim != null && MC_PFx.Alive(aim))
                {
                    Quaternion want = Quaternion.LookRotation(MC_GrappleKit.Chest(aim) - head.position, Vector3.up);
                    // The head turns at up to 420 degrees per second and fires only within 6
                    // degrees of the target, so a new target costs a brief turn first.
                    head.rotation = Quaternion.RotateTowards(head.rotation, want, 420f * Time.deltaTime);
                    if (sensor != null) { sensor.localScale = Vector3.one * 0.05f; }
                    if (Time.time >= nextShot && Quaternion.Angle(head.rotation, want) < 6f)
                    {
                        // nextShot is set to now + 1/rate, so at 4 shots per second there is at
                        // most one shot every 0.25 s.
                        nextShot = Time.time + interval;
                        Vector3 muz = muzzle.position;
                        Vector3 hit = MC_GrappleKit.Chest(aim);
                        // 15% of shots miss: the tracer ends at a random point up to 1.4 m from
                        // the chest and deals no damage. The rest hurt the target with a small
                        // push along the line of fire.
                        if (UnityEngine.Random.value < 0.15f) { hit += UnityEngine.Random.insideUnitSphere * 1.4f; }   // a miss
                        else { MC_AnimeKit.Hurt(c, aim, c.amount, (hit - muz).normalized * 1.5f, 0f); }
                        MC_PFx.Bolt(muz, hit, tracer, 0.05f, 0.09f);
                        MC_Vfx.Burst(muz, tracer, 4, 3f, 0.12f, 0.15f, 0f, 0.03f);
                        MC_Vfx.Flash(muz, tracer, 3f, 1.5f, 0.06f);
                        head.Rotate(-2.5f, 0f, 0f, Space.Self);                 // recoil kick
                    }
                }
                else
                {
                    // With no target, the head sweeps 55 degrees per second about the vertical,
                    // and the sensor blinks for 0.2 s of every 0.8 s.
                    head.Rotate(0f, 55f * Time.deltaTime, 0f, Space.World);
                    if (sensor != null) { sensor.localScale = Vector3.one * (Mathf.Repeat(Time.time, 0.8f) < 0.2f ? 0.05f : 0f); }
                }
                yield return null;
            }
            // When its time is up the turret burns out: a burst and a smoke puff, then the root is
            // destroyed outright.
            if (root != null)
            {
                MC_Vfx.Burst(root.transform.position + Vector3.up * 0.4f, new Color(1f, 0.6f, 0.2f), 18, 4f, 0.2f, 0.5f, 0.5f, 0.2f);
                MC_FxRework.Smoke(root.transform.position + Vector3.up * 0.4f, new Color(0.3f, 0.3f, 0.32f, 0.8f), 0.8f, 0.8f, 40f);
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>The turret prop: three legs, a body, a turning head with twin barrels, a sensor light, and the muzzle point.</summary>
        static void BuildTurret(Transform root, out Transform head, out Transform muzzle, out Transform sensor)
        {
            for (int i = 0; i < 3; i++)
            {
                GameObject leg = new GameObject("leg");
                leg.transform.SetParent(root, false);
                // Three legs 120 degrees apart and turned 30 degrees off the forward axis, each
                // splayed 35 degrees with a foot pad.
                leg.transform.localRotation = Quaternion.Euler(0f, i * 120f + 30f, 0f);
                Part(leg.transform, PrimitiveType.Cylinder, DarkSteel, new Vector3(0f, 0.17f, 0.17f), new Vector3(0.04f, 0.2f, 0.04f), new Vector3(-35f, 0f, 0f));
                Part(leg.transform, PrimitiveType.Cube, Hazard, new Vector3(0f, 0.01f, 0.31f), new Vector3(0.09f, 0.02f, 0.1f));
            }
            Part(root, PrimitiveType.Cylinder, Olive, new Vector3(0f, 0.36f, 0f), new Vector3(0.2f, 0.06f, 0.2f));
            Part(root, PrimitiveType.Cube, DarkSteel, new Vector3(-0.17f, 0.4f, 0f), new Vector3(0.1f, 0.12f, 0.16f));
            // The head is a separate transform 0.52 m up, so Turret can rotate it without moving
            // the legs.
            head = new GameObject("head").transform;
            head.SetParent(root, false);
            head.localPosition = new Vector3(0f, 0.52f, 0f);
            Part(head, PrimitiveType.Cube, Olive, Vector3.zero, new Vector3(0.28f, 0.2f, 0.34f));
            Part(head, PrimitiveType.Cube, DarkSteel, new Vector3(0f, 0.12f, -0.02f), new Vector3(0.18f, 0.05f, 0.2f));
            for (int side = -1; side <= 1; side += 2)
            {
                Part(head, PrimitiveType.Cylinder, Steel, new Vector3(0.075f * side, 0f, 0.34f), new Vector3(0.05f, 0.22f, 0.05f), new Vector3(90f, 0f, 0f));
                Part(head, PrimitiveType.Cylinder, DarkSteel, new Vector3(0.075f * side, 0f, 0.55f), new Vector3(0.07f, 0.03f, 0.07f), new Vector3(90f, 0f, 0f));
            }
            sensor = Part(head, PrimitiveType.Sphere, new Color(1f, 0.1f, 0.08f), new Vector3(0f, 0.07f, 0.17f), Vector3.one * 0.05f);
            GameObject m = new GameObject("muzzle");
            m.transform.SetParent(head, false);
            // The muzzle is an empty point 0.62 m ahead in head space, so it follows the head's
            // aim for tracers and flashes.
            m.transform.localPosition = new Vector3(0f, 0f, 0.62f);
            muzzle = m.transform;
        }

        // --------------------------------------------------------------
        //  Healing totem: a stone totem with a spinning cross of light
        //  that heals allies around it
        // --------------------------------------------------------------

        internal static IEnumerator Totem(MC_AbilityCtx c)
        {
            // The radius is at least 1.5 m, the totem lasts at least 1 s, and the heal is never
            // negative.
            float r = Mathf.Max(1.5f, c.radius), secs = Mathf.Max(1f, c.duration);
            float perSecond = Mathf.Max(0f, c.amount);
            Color heal = MC_AnimeKit.Col(c, new Color(0.35f, 1f, 0.5f));
            Vector3 at = MC_PFx.Ground(c.Pos + c.Forward * 1.8f);
            GameObject root = Keep(new GameObject("MC_Totem"), 0f);
            root.transform.position = at;
            // The totem faces back toward the caster, so the glowing cross on its +z face is seen
            // from the caster's side.
            root.transform.rotation = Quaternion.LookRotation(-c.Forward);
            BuildTotem(root.transform, heal, out Transform cross);
            root.transform.localScale = Vector3.zero;
            R.StartCoroutine(Pop(root.transform, Vector3.one, 0.45f));
            MC_FxPlus.Shockwave(at, 0.3f, r, new Color(heal.r, heal.g, heal.b, 0.5f), 0.7f);
            MC_Vfx.Burst(at + Vector3.up * 0.5f, heal, 22, 3f, 0.25f, 0.6f, -0.1f, 0.4f);
            // The particle stream is parented to the floating cross, so it moves and spins with
            // it.
            ParticleSystem motes = MC_Vfx.Stream(cross, heal, 25f, secs, 0.2f, 1.2f, -0.4f, 0.5f);
            LineRenderer ring = MC_PFx.NewLine("MC_TotemRing", heal, 0.07f, 48, true);
            // The first heal comes 0.5 s after planting; the first pulse comes right away.
            float end = Time.time + secs, nextTick = Time.time + 0.5f, nextPulse = 0f;
            while (root != null && Time.time < end)
            {
                // age counts from planting, since end - secs is the start time.
                float age = Time.time - (end - secs);
                if (cross != null)
                {
                    cross.localPosition = new Vector3(0f, 1.55f + Mathf.Sin(age * 2.2f) * 0.07f, 0f);
                    cross.Rotate(0f, 70f * Time.deltaTime, 0f, Space.Self);
                }
                // The ground ring breathes ±3% around r and turns 25 degrees per second.
                MC_PFx.SetRing(ring, at + Vector3.up * 0.06f, r * (0.97f + Mathf.Sin(age * 3f) * 0.03f), age * 25f);
                if (Time.time >= nextPulse)
                {
                    nextPulse = Time.time + 1f;
                    MC_FxPlus.Shockwave(at, 0.5f, r, new Color(heal.r, heal.g, heal.b, 0.3f), 0.9f);
                }
                // nextTick advances by a fixed 0.5 instead of being set from the current time, so
                // the heals stay on schedule even when frames run late.
                if (Time.time >= nextTick)
                {
                    // Half a second's worth of healing, twice a second.
                    nextTick += 0.5f;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        // Allies within r, measured flat, are healed only when they are more than
                        // 0.5 below full health. The default 20 per second means 10 per tick.
                        if (MC_PFx.Alive(d) && d.team == c.Team && FlatDist(d.mainRig.position, at) <= r && d.health < d.maxHealth - 0.5f)
                        {
                            MC_PFx.Heal(d, perSecond * 0.5f);
                            MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 0.7f, heal, 1.1f, 0.35f, true);
                            MC_Vfx.Burst(d.mainRig.position + Vector3.up * 0.4f, heal, 3, 1.5f, 0.15f, 0.5f, -0.5f, 0.2f);
                        }
                    }
                }
                yield return null;
            }
            // The ring line is destroyed outright, while the motes only stop emitting, so
            // particles already out can finish.
            if (ring != null) { UnityEngine.Object.Destroy(ring.gameObject); }
            if (motes != null) { motes.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            if (root != null)
            {
                MC_Vfx.Burst(at + Vector3.up * 1f, heal, 16, 3f, 0.2f, 0.6f, -0.2f, 0.4f);
                yield return Vanish(root, 0.4f);
            }
        }

        /// <summary>The totem prop: a stacked stone column with glowing bands, a cross on its face, horns, and the floating cross of light.</summary>
        static void BuildTotem(Transform root, Color glow, out Transform cross)
        {
            Color stone = new Color(0.46f, 0.42f, 0.38f);
            Color dark = new Color(0.3f, 0.27f, 0.25f);
            Part(root, PrimitiveType.Cube, dark, new Vector3(0f, 0.08f, 0f), new Vector3(0.7f, 0.16f, 0.7f));
            Part(root, PrimitiveType.Cube, stone, new Vector3(0f, 0.5f, 0f), new Vector3(0.45f, 0.7f, 0.45f));
            Part(root, PrimitiveType.Cube, glow, new Vector3(0f, 0.34f, 0f), new Vector3(0.47f, 0.05f, 0.47f));
            Part(root, PrimitiveType.Cube, dark, new Vector3(0f, 1f, 0f), new Vector3(0.38f, 0.32f, 0.38f));
            Part(root, PrimitiveType.Cube, glow, new Vector3(0f, 0.86f, 0f), new Vector3(0.4f, 0.04f, 0.4f));
            Part(root, PrimitiveType.Cube, stone, new Vector3(0f, 1.2f, 0f), new Vector3(0.52f, 0.1f, 0.52f));
            // Two thin glowing bars on the +z face form the cross that faces the caster.
            Part(root, PrimitiveType.Cube, glow, new Vector3(0f, 0.55f, 0.231f), new Vector3(0.05f, 0.25f, 0.01f));
            Part(root, PrimitiveType.Cube, glow, new Vector3(0f, 0.55f, 0.232f), new Vector3(0.25f, 0.05f, 0.01f));
            Part(root, PrimitiveType.Cube, stone, new Vector3(-0.3f, 1.3f, 0f), new Vector3(0.1f, 0.2f, 0.1f), new Vector3(0f, 0f, 25f));
            Part(root, PrimitiveType.Cube, stone, new Vector3(0.3f, 1.3f, 0f), new Vector3(0.1f, 0.2f, 0.1f), new Vector3(0f, 0f, -25f));
            // The floating cross is its own transform; Totem bobs and spins it, and the mote
            // stream follows it.
            GameObject c = new GameObject("cross");
            c.transform.SetParent(root, false);
            c.transform.localPosition = new Vector3(0f, 1.55f, 0f);
            Part(c.transform, PrimitiveType.Cube, glow, Vector3.zero, new Vector3(0.1f, 0.34f, 0.1f));
            Part(c.transform, PrimitiveType.Cube, glow, Vector3.zero, new Vector3(0.34f, 0.1f, 0.1f));
            Glowy(c.transform, new Color(glow.r, glow.g, glow.b, 0.5f), Vector3.zero, Vector3.one * 0.9f);
            cross = c.transform;
        }

        // --------------------------------------------------------------

        /// <summary>Grappling Hook: the rope rides out, then the chosen mode: pull the enemy in, pull itself
        /// to the enemy, pull itself to the wall or ground the hook stuck in, or swing from a wall.</summary>
        internal static IEnumerator GrappleMove(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            Color rope = new Color(0.62f, 0.52f, 0.36f);                 // a hemp rope
            // The mode is the option index: 0 pulls the enemy in, 1 pulls the user to the enemy, 2
            // reels to a wall or the ground, 3 swings.
            int mode = MC_AbilityOptions.I(c, NGrapple, "o1");
            // The reel speed is at least 8, the range at least 5 m, and the longest reel at least
            // 0.3 s.
            float speed = Mathf.Max(8f, MC_AbilityOptions.F(c, NGrapple, "o2"));
            float range = Mathf.Max(5f, c.radius), max = Mathf.Max(0.3f, c.duration);
            DataHandler target = MC_AnimeKit.Target(c, range);
            Vector3 from = MC_GrappleKit.Hand(me);
            if ((mode == 0 || mode == 1) && target == null) { mode = 2; }         // no enemy: fall back to a wall
            MC_GrappleKit.Anchor anchor;
            // The enemy modes anchor on the target unit and turn the caster toward it.
            if (mode == 0 || mode == 1) { anchor = MC_GrappleKit.AtUnit(target); MC_GameSwing.Toward(me, target, 0.25f); }
            else
            {
                // Aim a touch up, like a real grapple: straight rope is mostly for the enemy modes.
                Vector3 aim = target != null ? (target.mainRig.position - from).normalized : c.Forward + Vector3.up * (mode == 3 ? 0.9f : 0.18f);
                // A swing at a target still aims at least 0.5 upward, so the hook looks for
                // something above.
                if (target != null && mode == 3) { aim.y = Mathf.Max(aim.y, 0.5f); }
                anchor = MC_GrappleKit.Find(me, from, aim, range, false, true, 10f);
            }
            MC_Rope line = MC_Rope.Create(rope, 0.07f, 16, MC_Rope.HeadStyle.Hook, "MC_Rope");
            MC_Vfx.Burst(from, new Color(1f, 0.9f, 0.6f), 8, 3f, 0.15f, 0.3f, 0f, 0.05f);
            // When nothing is found, the rope flies to 90% of the range straight ahead.
            Vector3 missEnd = from + c.Forward * range * 0.9f;
            Vector3 target2 = anchor.Found ? anchor.Point : missEnd;
            Func<Vector3> src = () => MC_GrappleKit.Hand(me);
            // The rope end follows the anchored unit's chest while that unit lives; otherwise it
            // stays at the fixed point.
            Func<Vector3> dst = () => anchor.Found && anchor.OnUnit && MC_PFx.Alive(anchor.Unit) ? MC_GrappleKit.Chest(anchor.Unit) : target2;
            // yield return on Throw makes this coroutine wait until the rope has flown out.
            yield return MC_GrappleKit.Throw(line, src, dst, 70f, 0.3f);
            // If the caster is dead by the time the rope arrives, the rope is dropped.
            if (!MC_PFx.Alive(me)) { line.Destroy(); yield break; }
            if (MC_GrappleKit.Stopped(line))                            // the rope was stopped on the way out
            {
                yield return MC_GrappleKit.Retract(line, src, line.Head != null ? line.Head.position : target2, 0.25f);
                yield break;
            }
            // With no anchor found, the user shows a MISSED label and the rope retracts over 0.25
            // s.
            if (!anchor.Found)
            {
                MC_FloatText.Show(me.mainRig.transform, "MISSED", new Color(1f, 0.8f, 0.6f));
                yield return MC_GrappleKit.Retract(line, src, line.Head != null ? line.Head.position : target2, 0.25f);
                yield break;
            }
            // stuck is where the hook ended up: the unit's chest or the fixed point.
            Vector3 stuck = dst();
            MC_Vfx.Burst(stuck, new Color(1f, 0.85f, 0.5f), 14, 4f, 0.18f, 0.35f, 0.4f, 0.05f);
            MC_FxPlus.Glow(stuck, new Color(1f, 0.9f, 0.6f), 1.2f, 0.2f, false);
            IEnumerator move = null;
            switch (mode)
            {
                case 0:     // the enemy is reeled in to just in front of the user
                    if (MC_PFx.Alive(anchor.Unit))
                    {
                        MC_AnimeKit.Hurt(c, anchor.Unit, c.amount, Vector3.zero, 0f);
                        // Mode 0 deals its damage when the hook lands, then reels the enemy to a
                        // spot 1.7 m in front of the user. The lambda recomputes that spot on
                        // every call as the user moves.
                        move = MC_GrappleKit.ReelUnit(anchor.Unit, me, line, src, () => me.mainRig.position + Flat(me.mainRig.position, anchor.Unit.mainRig.position) * 1.7f, speed, 2.2f, max);
                    }
                    break;
                case 1:     // the user is reeled to the enemy
                    // Mode 1 reels the user to the victim's chest; its damage comes on arrival,
                    // below.
                    if (MC_PFx.Alive(anchor.Unit)) { DataHandler victim = anchor.Unit; move = MC_GrappleKit.ReelSelf(me, line, src, () => MC_GrappleKit.Chest(victim), speed, 2.2f, max); }
                    break;
                case 2:     // the user is reeled to the wall or ground the hook stuck in
                    move = MC_GrappleKit.ReelSelf(me, line, src, () => anchor.Point, speed, 2.2f, max);
                    break;
                default:    // swing from the stuck point like a pendulum
                    // A swing lasts 1.6 times the longest reel and at least 1 s, so a 1.5 s reel
                    // gives a 2.4 s swing.
                    move = MC_GrappleKit.Swing(me, line, src, anchor.Point, Mathf.Max(1f, max * 1.6f), 6f);
                    break;
            }
            // move stays null when the anchored enemy died before its case ran, which skips
            // straight to the retract.
            if (move != null)
            {
                // The trail lasts the longest reel plus 0.5 s.
                MC_Vfx.Trail(me.mainRig.transform, new Color(1f, 1f, 1f, 0.5f), 0.4f, 0.3f, max + 0.5f);
                yield return move;
            }
            if (mode == 1 && MC_PFx.Alive(anchor.Unit) && MC_PFx.Alive(me))     // arriving hits them on the way in
            {
                // The arrival hit needs the two within 3.2 m of each other, and it knocks the
                // enemy onward along the flat direction of travel.
                if ((anchor.Unit.mainRig.position - me.mainRig.position).magnitude < 3.2f)
                {
                    MC_AnimeKit.Hurt(c, anchor.Unit, c.amount, Flat(me.mainRig.position, anchor.Unit.mainRig.position) * 5f, 2f);
                    MC_Vfx.Burst(anchor.Unit.mainRig.position, new Color(1f, 0.85f, 0.5f), 18, 5f, 0.2f, 0.35f, 0.5f, 0.2f);
                }
            }
            // Every path that reaches this point retracts the rope in 0.15 s from wherever its
            // head is.
            yield return MC_GrappleKit.Retract(line, src, line.Head != null ? line.Head.position : stuck, 0.15f);
        }

        /// <summary>Where a jetpack flight came down, filled in by the flight's landing callback.</summary>
        sealed class Landing
        {
            public Vector3 landed;
            public bool didLand;
        }

        /// <summary>Jetpack: straps on, flies up and over the target, optionally dives with an explosion.</summary>
        internal static IEnumerator Jetpack(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            // The flight lasts at least 0.8 s, and the height is clamped to 2..20 m.
            float secs = Mathf.Max(0.8f, c.duration);
            float height = Mathf.Clamp(MC_AbilityOptions.F(c, NJetpack, "o1"), 2f, 20f);
            bool dive = MC_AbilityOptions.B(c, NJetpack, "t1");
            DataHandler target = MC_AnimeKit.Target(c, 30f);
            Color glow = MC_AnimeKit.Col(c, new Color(1f, 0.55f, 0.15f));
            if (d.unit.GetComponent<MC_JetFlight>() != null) { yield break; }            // already flying from another cast
            Transform nozL, nozR, flameL, flameR;
            GameObject pack = BuildJetpack(d, out nozL, out nozR, out flameL, out flameR);
            MC_StayUpright.For(d, secs + 2f);                  // keep the unit upright while it flies
            MC_Vfx.Burst(nozL.position, glow, 14, 4f, 0.25f, 0.4f, 0.6f, 0.1f);
            MC_Vfx.Burst(nozR.position, glow, 14, 4f, 0.25f, 0.4f, 0.6f, 0.1f);
            MC_Vfx.Flash(d.mainRig.position, glow, 6f, 3f, 0.3f);
            MC_FloatText.Show(d.mainRig.transform, "JETPACK!", glow);
            // Jets flame under both nozzles for the whole flight.
            ParticleSystem flamesL = MC_Vfx.Stream(nozL, glow, 60f, secs + 0.5f, 0.2f, 2.5f, 0.7f, 0.05f);
            ParticleSystem flamesR = MC_Vfx.Stream(nozR, glow, 60f, secs + 0.5f, 0.2f, 2.5f, 0.7f, 0.05f);
            // The landing callback fills in this object, and the coroutine reads it after the
            // flight.
            var result = new Landing { landed = Vector3.zero, didLand = false };
            var fly = d.unit.gameObject.AddComponent<MC_JetFlight>();
            // MC_JetFlight receives the flight settings; this coroutine only animates the flames
            // and handles the landing.
            fly.data = d; fly.target = target; fly.flyUntil = Time.time + secs; fly.height = height;
            // A dive is only requested when there is a target to dive at.
            fly.dive = dive && target != null;
            fly.onLand = p => { result.landed = p; result.didLand = true; };
            float nextPuff = 0f;
            // The loop runs until the flight component is gone or the unit dies.
            while (fly != null && MC_PFx.Alive(d))
            {
                float pulse = 0.8f + UnityEngine.Random.value * 0.5f, diving = fly.Diving ? 1.6f : 1f;
                // The two flames flicker in opposition: the left scales between 0.8 and 1.3, the
                // right by 1.9 minus that (0.6 to 1.1), and both stretch 1.6 times during a dive.
                if (flameL != null) { flameL.localScale = new Vector3(0.14f, 0.38f * pulse * diving, 0.14f); flameR.localScale = new Vector3(0.14f, 0.38f * (1.9f - pulse) * diving, 0.14f); }
                // A glow puff appears under each nozzle every 0.12 s.
                if (Time.time >= nextPuff && nozL != null) { nextPuff = Time.time + 0.12f; MC_FxPlus.Glow(nozL.position + Vector3.down * 0.2f, glow, 0.7f, 0.18f, false); MC_FxPlus.Glow(nozR.position + Vector3.down * 0.2f, glow, 0.7f, 0.18f, false); }
                yield return null;
            }
            // The flight component is still present here only when the loop ended because the unit
            // died, so it is removed.
            if (fly != null) { UnityEngine.Object.Destroy(fly); }
            if (flamesL != null) { flamesL.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            if (flamesR != null) { flamesR.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            // The explosion plays only when the flight reported a landing. The blast radius is at
            // least 1.5 m, with the crater at 0.7 of it and the shockwave at 1.3 of it.
            if (result.didLand)
            {
                Vector3 at = MC_PFx.Ground(result.landed);
                MC_AnimeKit.Explode(c, at + Vector3.up * 0.3f, c.amount, Mathf.Max(1.5f, c.radius), 700f);
                MC_Vfx.Crater(at, Mathf.Max(1.5f, c.radius) * 0.7f);
                MC_FxPlus.Shockwave(at, 0.5f, Mathf.Max(1.5f, c.radius) * 1.3f, new Color(glow.r, glow.g, glow.b, 0.7f), 0.5f);
                MC_Vfx.Ring(at, glow, Mathf.Max(1.5f, c.radius), 50);
                MC_Vfx.HitStop(0.05f);
            }
            if (pack != null)          // it straps back off once the flight ends
            {
                MC_Vfx.Burst(pack.transform.position, DarkSteel, 8, 2f, 0.15f, 0.4f, 0.6f, 0.15f);
                UnityEngine.Object.Destroy(pack);
            }
        }
    }
}
