/*
 * Entry point and shared state of the partial class. Run checks the context and the blueprint
 * flag, then starts the named move as a coroutine on the shared runner R; Overdrive is called
 * directly instead. Entries lists every move with its default numbers. The per-unit dictionaries,
 * wrapped in MC_BattleReset.Track, keep the end times and counters that the move files write and
 * that Defence, Tiles and Held read. The file also holds colours, pose guards, helper wrappers and
 * the Barrage move with its Rail slug.
 */
using HarmonyLib;
using Landfall.TABS;
using GarneNo.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Playable abilities for David's body. Run dispatches each move by name.
    ///
    /// Pose frames go through MC_Pose, particles and beams through MC_FxPlus and MC_SigFx. Sandevistan Overdrive
    /// reuses David's own Sandevistan by calling the same coroutine the key uses.
    /// </summary>
    public static partial class MC_DavidPlay
    {
        /// <summary>Blueprint power flag that marks David's unit.</summary>
        public const string Flag = "play.david";

        // move names
        public const string NCombo = "Gorilla Crusher Combo";
        /// <summary>
        /// Each name is both the Entries label and the key Run switches on, so one constant serves
        /// both.
        /// </summary>
        public const string NCannon = "Wrist Cannon";
        public const string NOverdrive = "Sandevistan Overdrive";
        public const string NBlink = "Sandevistan Blink Rush";
        public const string NVolley = "Smart-Gun Volley";
        public const string NWire = "Monowire Sweep";
        public const string NOverclock = "Immunosuppressant Overclock";
        public const string NSkeleton = "Cyberskeleton Awakening";
        public const string NBlitz = "Anti-Gravity Blitz Slam";
        public const string NWell = "Magnetic Gravity Well";
        public const string NBarrage = "Thruster Barrage";
        public const string NCrush = "Cyberskeleton Gravity Crush";

        const string CP = "Cyberpunk";
        const MC_FxStyle.Family Fam = MC_FxStyle.Family.Cyber;

        /// <summary>
        /// Only ever incremented; it steps Ghost through the Neon ramp.
        /// </summary>
        static int ghostN;

        // magnetic field: most shots held at once, and how long before they are thrown back
        const int PackMax = 12;
        /// <summary>
        /// PackMax also caps how many targets Barrage keeps.
        /// </summary>
        const float PackHold = 2.5f;

        internal static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        internal static readonly Color Lime = new Color(0.6f, 1f, 0.2f);
        internal static readonly Color Yellow = new Color(1f, 0.92f, 0.2f);
        internal static readonly Color Orange = new Color(1f, 0.55f, 0.15f);
        internal static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);
        internal static readonly Color Wire = new Color(1f, 0.35f, 0.1f);
        internal static readonly Color Laser = new Color(1f, 0.15f, 0.1f);
        internal static readonly Color Violet = new Color(0.62f, 0.35f, 1f);

        /// <summary>
        /// Every coroutine move is started on this shared runner.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        // ---------- gate ----------

        public static bool Is(UnitBlueprint bp)
        {
            // The stored flag must be exactly "1".
            return bp != null && MC_UnitPowerStore.Raw(bp, Flag) == "1";
        }

        static bool Player(MC_AbilityCtx c) { return MC_MightPlay.Player(c); }

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // A null action, context, data or rig, a dry context or an unflagged blueprint returns
            // false without starting anything.
            if (ReferenceEquals(a, null) || c == null || c.dry || c.data == null || c.data.mainRig == null || !Is(c.bp)) return false;

            switch (a.Name)
            {
                case NCombo: R.StartCoroutine(Combo(c)); return true;
                case NCannon: R.StartCoroutine(Cannon(c)); return true;
                // Overdrive runs synchronously and starts its own coroutines.
                case NOverdrive: Overdrive(c); return true;
                case NBlink: R.StartCoroutine(Blink(c)); return true;
                case NVolley: R.StartCoroutine(Volley(c)); return true;
                case NWire: R.StartCoroutine(Monowire(c)); return true;
                case NOverclock: R.StartCoroutine(Overclock(c)); return true;
                case NSkeleton: R.StartCoroutine(Skeleton(c)); return true;
                case NBlitz: R.StartCoroutine(Blitz(c)); return true;
                case NWell: R.StartCoroutine(Well(c)); return true;
                case NBarrage: R.StartCoroutine(Barrage(c)); return true;
                case NCrush: R.StartCoroutine(Crush(c)); return true;
                // An unknown name returns false.
                default: return false;
            }
        }

        // ---------- helpers ----------

        /// <summary>A colour from the neon ramp, looping every 1.</summary>
        internal static Color Neon(float t)
        {
            Color[] ramp = { Lime, Cyan, Yellow, Orange, Magenta };
            // t = 0.3 gives x = 1.5, halfway from Cyan to Yellow; t = 0.9 gives x = 4.5, halfway
            // from Magenta back to Lime.
            float x = Mathf.Repeat(t, 1f) * ramp.Length;
            // Repeat keeps x below 5, and the modulo keeps i in range either way.
            int i = Mathf.FloorToInt(x) % ramp.Length;
            return Color.Lerp(ramp[i], ramp[(i + 1) % ramp.Length], x - Mathf.Floor(x));
        }

        /// <summary>A solid afterimage of the unit, in the next neon colour.</summary>
        internal static void Ghost(DataHandler d, float life = 0.45f)
        {
            if (d == null || d.unit == null) return;
            ghostN++;
            // Successive ghosts step 0.13 along the ramp, looping about every 7.7 ghosts.
            Color col = Neon(ghostN * 0.13f);
            col.a = 0.55f;
            MC_Sande.SolidGhost(d.unit, col, life, Vector3.zero, MC_PossessKeys.IsPossessed(d.unit));
        }

        static void Shout(DataHandler d, string text, Color col)
        {
            MC_FloatText.Show(d.mainRig.transform, text, col);
        }

        static Vector3 Chest(DataHandler d) { return MC_MightPlay.Chest(d); }

        static float Size(DataHandler d) { return MC_MightPlay.Size(d); }

        static MC_Pose.Key K(float t) { return MC_MightPlay.K(t); }

        // ---------- entries ----------

        /// <summary>Every move, in order.</summary>
        public static readonly AbAction[] Entries = _init();

        private static AbAction[] _init()
        {
            // Each entry gives a name, category, aim mode and text, then three label-value pairs
            // with float values and a fourth with an int; a null label is paired with 0.
            return new AbAction[]
            {
        MC_AnimeKit.A(NCombo, CP, AbAim.Caster,
            "Made for possession (left click): a left and a right chrome Gorilla Arm hook, then a point-blank shotgun blast that throws the enemy away.",
            "Damage", 50f, "Reach (m)", 3f, null, 0f, null, 0),

        MC_AnimeKit.A(NCannon, CP, AbAim.Caster,
            "The forearm flips open, a red laser sight finds the crosshair and a micro-missile flies there: a blast that burns and leaves shrapnel bleeding.",
            "Damage", 160f, "Blast radius (m)", 3.5f, null, 0f, null, 0),

        MC_AnimeKit.A(NOverdrive, CP, AbAim.Self,
            "The full Sandevistan for a fixed time: the world crawls while he moves at full speed, leaving rainbow afterimages.",
            "Slow %", 90f, null, 0f, "Lasts (s)", 5f, null, 0),

        MC_AnimeKit.A(NBlink, CP, AbAim.Caster,
            "Blinks behind one enemy after another (the ones nearest the crosshair) and lands a Gorilla Arm blow on each, leaving a chain of rainbow afterimages.",
            "Damage per blow", 110f, "Range (m)", 14f, null, 0f, "Enemies", 4),

        MC_AnimeKit.A(NVolley, CP, AbAim.Caster,
            "Locks on to the enemies near the crosshair, then a fan of smart rounds flies out in a grid and curves into them.",
            "Damage per round", 24f, "Range (m)", 30f, null, 0f, "Rounds", 16),

        MC_AnimeKit.A(NWire, CP, AbAim.Caster,
            "Whips a red-hot monowire through a wide arc: it cuts, burns and bleeds, and the cut enemies take more damage for a while.",
            "Damage", 90f, "Reach (m)", 6f, "Bleeds for (s)", 4f, null, 0),

        MC_AnimeKit.A(NOverclock, CP, AbAim.Self,
            "Immunosuppressants: faster, quicker attacks and cooldowns recover twice as fast, at the price of a little health every second.",
            "Self damage / s", 6f, null, 0f, "Lasts (s)", 8f, null, 0),

        MC_AnimeKit.A(NSkeleton, CP, AbAim.Self,
            "The Arasaka Cyberskeleton locks on round him: thruster rings, magnetic coils, a lot tougher for a while.",
            null, 0f, null, 0f, "Lasts (s)", 18f, null, 0),

        MC_AnimeKit.A(NBlitz, CP, AbAim.Caster,
            "Cyberskeleton only: thrusters lift him, then he dives at the crosshair and slams down in a dome of bent space that throws enemies up.",
            "Damage", 180f, "Radius (m)", 5f, null, 0f, null, 0),

        MC_AnimeKit.A(NWell, CP, AbAim.Caster,
            "Cyberskeleton only: a black magnetic core at the crosshair pulls enemies in and holds them in a cluster in mid-air.",
            "Total damage", 60f, "Pull radius (m)", 8f, "Holds for (s)", 3f, null, 0),

        MC_AnimeKit.A(NBarrage, CP, AbAim.Caster,
            "Cyberskeleton only: the shoulder pods empty, homing missiles curving into every enemy in range, with rail slugs cutting straight lines between them.",
            "Damage per round", 30f, "Range (m)", 40f, null, 0f, "Rounds", 24),

        MC_AnimeKit.A(NCrush, CP, AbAim.Caster,
            "Cyberskeleton only: arms raised, the field gathers, then the air above the area comes down like a press. Enemies held in a Gravity Well take double.",
            "Damage", 300f, "Radius (m)", 9f, null, 0f, null, 0),
            };
        }

        // ===================== poses =====================

        // guard positions for each hand
        static readonly Vector3 GuardR = new Vector3(0.2f, 0.18f, 0.32f);
        /// <summary>
        /// The left guard mirrors the right across x.
        /// </summary>
        static readonly Vector3 GuardL = new Vector3(-0.2f, 0.18f, 0.32f);

        // combo step last swung at, and when
        static readonly Dictionary<DataHandler, int> step = MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// Both are written by Combo: the step index and the time of the swing.
        /// </summary>
        static readonly Dictionary<DataHandler, float> lastSwing = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        // monowire cut list: who is cut, and until when (damage taken is raised while it lasts)
        static readonly Dictionary<DataHandler, float> cut = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        // ---------- Immunosuppressant Overclock ----------
        static readonly Dictionary<DataHandler, float> overclock = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        // ---------- Cyberskeleton ----------
        static readonly Dictionary<DataHandler, float> skeleton = MC_BattleReset.Track(new Dictionary<DataHandler, float>()); // until
        static readonly Dictionary<DataHandler, float> skeletonLen = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>Gravity Well victims and how long the hold lasts.</summary>
        static readonly Dictionary<DataHandler, float> well = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        // ---------- magnetic binding field ----------

        /// <summary>One enemy projectile caught in the field.</summary>
        class Caught
        {
            /// <summary>
            /// Can become null once the object is destroyed; Field and Fly then fall back to glows
            /// at the stored positions.
            /// </summary>
            public GameObject go;
            public Vector3 offset;     // where it hung, relative to him, so it follows him
            public Vector3 last;       // where it was, so the expel can keep going if the object is gone
        }

        class Pack
        {
            public float first;        // first catch, for the hold timer
            public readonly List<Caught> shots = new List<Caught>();
        }

        /// <summary>
        /// One pack per unit, created on its first Field call.
        /// </summary>
        static readonly Dictionary<DataHandler, Pack> packs = MC_BattleReset.Track(new Dictionary<DataHandler, Pack>());

        // every object we currently hold at all, so two fields never grab the same one
        static readonly HashSet<GameObject> caught = new HashSet<GameObject>();

        /// <summary>Dodge buff: damage taken goes to zero while this is up.</summary>
        static readonly Dictionary<DataHandler, float> dodge = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        public static bool InSkeleton(DataHandler d)
        {
            float until;
            // The entry expires by time alone, so a stale entry reads as false.
            return d != null && skeleton.TryGetValue(d, out until) && Time.time < until;
        }

        // ===================== Gravity Well =====================

        internal static bool Held(DataHandler e)
        {
            float until;
            // The same time test, for the Gravity Well hold that Crush reads.
            return e != null && well.TryGetValue(e, out until) && Time.time < until;
        }

        // A straight rail slug from one point on past another.
        static void Rail(MC_AbilityCtx c, Vector3 from, Vector3 goal, float size)
        {
            // The slug runs from the launch point to 6 m past goal.
            Vector3 fwd = (goal - from).normalized, tip = goal + fwd * 6f;
            MC_FxPlus.Beam(new Vector3[] { from, tip }, MC_MightPlay.A(Cyan, 0.95f), 0.06f, 0.18f, 0.7f);
            MC_FxPlus.Beam(new Vector3[] { from, tip }, MC_MightPlay.A(Color.white, 0.8f), 0.02f, 0.12f, 0.7f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, from, Quaternion.FromToRotation(Vector3.up, fwd), Vector3.one * 0.2f, Vector3.one * 1f * size, 0.2f, Cyan);
            float res = (tip - from).magnitude;
            // The search sphere is centred on the segment with a radius of half its length plus 1
            // m; SegDist then keeps chests within 0.9 m of the line.
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, (from + tip) * 0.5f, res * 0.5f + 1f))
                if (MC_AnimeKit.SegDist(Chest(foe), from, tip) < 0.9f)
                {
                    // 1.4x amount for each enemy on the line.
                    MC_AnimeKit.Hurt(c, foe, c.amount * 1.4f, fwd * 6f, 1f);
                    MC_SigFx.Pop(Chest(foe), Cyan, 0.6f, Fam);
                }
        }

        static IEnumerator Barrage(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            // Range is clamped to 10–80 m and the round count to 4–48.
            float size = Size(d), range = Mathf.Clamp(c.radius, 10f, 80f);
            int shots = Mathf.Clamp(c.count, 4, 48);

            DataHandler unused;
            Vector3 aim = AimAt(c, range, out unused);

            // The enemies nearest the aim point, up to the cap; rounds go to them in turn, or scatter round the aim
            // point when there is nobody.
            List<DataHandler> targets = MC_AnimeKit.Foes(c, c.Pos, range);
            // Sorted nearest to the aim point first by squared distance, then cut to PackMax: 20
            // enemies in range leave 12.
            targets.Sort((a, b) => (a.mainRig.position - aim).sqrMagnitude.CompareTo((b.mainRig.position - aim).sqrMagnitude));
            if (targets.Count > PackMax) targets.RemoveRange(PackMax, targets.Count - PackMax);

            MC_Banner.Show("THRUSTER BARRAGE", Orange);
            MC_MightPlay.Pose(d, "DavBarrage", 1.3f,
                MC_DavidPlay.K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.4f, 0.4f, 0.2f), 1f)
                .At(MC_Pose.Limb.ArmL, new Vector3(-0.4f, 0.4f, 0.2f), 1f).At(MC_Pose.Limb.Torso, new Vector3(0, 0.03f, -0.08f), 0.5f),
                MC_DavidPlay.K(1f).At(MC_Pose.Limb.ArmR, new Vector3(0.4f, 0.42f, 0.2f), 1f)
                .At(MC_Pose.Limb.ArmL, new Vector3(-0.4f, 0.42f, 0.2f), 1f).At(MC_Pose.Limb.Torso, new Vector3(0, 0.03f, -0.08f), 0.5f));

            // The pods fall back to the main rig when there is no torso.
            Transform pods = d.torso != null ? d.torso : d.mainRig.transform;

            Vector3[] pos = new Vector3[shots], vel = new Vector3[shots];
            DataHandler[] homing = new DataHandler[shots];
            Vector3[] goal = new Vector3[shots];
            bool[] live = new bool[shots];
            float t0 = Time.time;
            int next = 0, left = 0;
            // launch steps 0.05 s from t0, so 24 rounds take 1.15 s to release.
            float launch = t0;

            // Runs until every round is launched and resolved, or for 6 s.
            while ((next < shots || left > 0) && Time.time < t0 + 6f)
            {
                float now = Time.time, dt = Time.deltaTime;

                // Several rounds can release in one long frame.
                while (next < shots && now >= launch && MC_PFx.Alive(d))
                {
                    launch += 0.05f;               // one round every 50 ms
                    int i = next++;
                    bool leftPod = i % 2 == 0;
                    // Even rounds come from the left pod and odd rounds from the right, 0.35*size
                    // to each side and 0.35*size up.
                    Vector3 from = pods.position + Vector3.up * 0.35f * size + pods.right * (leftPod ? -0.35f : 0.35f) * size;

                    // Rounds cycle through the targets; with none, or a dead one, they head for a
                    // random point within 4 m of the aim.
                    DataHandler foe = targets.Count > 0 ? targets[i % targets.Count] : null;
                    Vector3 to = MC_PFx.Alive(foe) ? Chest(foe) : aim + UnityEngine.Random.insideUnitSphere * 4f;

                    // Every third pair fires a rail slug instead of a missile.
                    if (i / 2 % 3 == 2) { MC_DavidPlay.Rail(c, from, to, size); continue; }
                    // Rounds reaching here are missiles. The rail test above takes pairs where
                    // (i/2)%3 == 2, so of 24 rounds, 4, 5, 10, 11, 16, 17, 22 and 23 are rails and
                    // 16 fly.
                    pos[i] = from;
                    homing[i] = foe;
                    goal[i] = to;
                    // The launch is mostly upward, with weight 1.4, plus 0.4 toward the target and
                    // some jitter, at 16 m/s.
                    vel[i] = (Vector3.up * 1.4f + (to - from).normalized * 0.4f + UnityEngine.Random.insideUnitSphere * 0.5f)
                              .normalized * 16f;
                    live[i] = true; left++;

                    MC_FxPlus.Glow(from, Orange, 0.6f * size, 0.06f, false);
                    MC_SigFx.Shape(MC_SigFx.Form.Needle, from, Quaternion.LookRotation(-vel[i]), Vector3.one * 0.15f, new Vector3(0.4f, 0.4f, 1.2f), 0.15f, MC_MightPlay.A(Orange, 0.8f));
                }

                // The caster's death stops further launches; missiles in flight carry on.
                if (!MC_PFx.Alive(d) && next < shots) next = shots;

                for (int i = 0; i < shots; i++)
                {
                    if (!live[i]) continue;
                    Vector3 at = MC_PFx.Alive(homing[i]) ? Chest(homing[i]) : goal[i];
                    // Age is counted from the barrage start, so later missiles already turn near
                    // the top rate.
                    float age = now - t0;
                    // The turn rate rises from 2 to 10 radians per second over 0.8 s, toward 36
                    // m/s, with the speed change limited to 40 * dt.
                    vel[i] = Vector3.RotateTowards(vel[i], (at - pos[i]).normalized * 36f, Mathf.Lerp(2f, 10f, Mathf.Clamp01(age / 0.8f)) * dt, 40f * dt);
                    Vector3 to = pos[i] + vel[i] * dt;
                    MC_FxPlus.Beam(new Vector3[] { pos[i], to }, MC_MightPlay.A(Orange, 0.85f), 0.07f, 0.2f, 0.7f);
                    MC_FxPlus.Beam(new Vector3[] { pos[i] - vel[i].normalized * 0.3f, pos[i] }, MC_MightPlay.A(new Color(0.65f, 0.65f, 0.7f), 0.35f), 0.14f, 0.6f, 0.7f);
                    pos[i] = to;

                    // A missile explodes within 0.8 m of its target point or at ground level,
                    // hurting every enemy within 2.2 m.
                    if ((at - to).magnitude < 0.8f || to.y <= MC_PFx.Ground(to).y + 0.1f)
                    {
                        live[i] = false; left--;
                        MC_SigFx.Blast(to, 1.6f, Orange);
                        MC_FxPlus.Streaks(to, Yellow, 8, 9f, 0.25f, 0.05f, 0.8f);
                        foreach (DataHandler foe in MC_AnimeKit.Foes(c, to, 2.2f))
                            MC_AnimeKit.Hurt(c, foe, c.amount, MC_MightPlay.Flat(foe.mainRig.position - to, vel[i]) * 4f, 2f);
                        // Every third round index shakes the player's camera.
                        if (player && i % 3 == 0) MC_CamShake.Shake(0.08f, 0.08f);
                    }
                }
                yield return null;
            }
        }
    }
}
