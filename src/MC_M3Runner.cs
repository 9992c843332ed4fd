/*
 * Runs the Mech-3 battle mode: per-round state, unit steering, stone cover and melee hit
 * modifiers. A single hidden runner watches MC_Mech3.Live each frame. On a live/not-live edge it
 * calls the begin or end routines. While a round is live it calls the per-frame ticks plus
 * throttled 0.25s and 0.5s groups, and a wind step in FixedUpdate. Per-unit steering components
 * pick targets or wards and push units according to their profile. Rising stone walls can be
 * tested against shot paths and crumble into loose rocks once worn down, while the melee classes
 * change a hit's multiplier or add effects after it lands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Mech-3 battle driver. Starts and ends the per-round state (arena, cover,
    /// pickups) and runs a 4Hz timer for team, pickup and unarmed checks and a
    /// 2Hz timer for morale and leveling. Nothing runs when no Mech-3 battle is live.
    /// </summary>
    public class MC_M3Runner : MonoBehaviour
    {
        /// <summary>
        /// The single runner. Ensure sets it and checks it, so later calls do nothing while it
        /// exists.
        /// </summary>
        internal static MC_M3Runner Instance;
        /// <summary>
        /// Live flag from the previous frame. Comparing it with the current flag detects a round
        /// starting or ending, and FixedUpdate uses it as its gate.
        /// </summary>
        bool wasLive;
        /// <summary>
        /// Earliest Time.time for the next 0.5s and 0.25s groups. Both start at zero, so the first
        /// live frame runs both groups.
        /// </summary>
        float nextSlow, nextFast;

        /// <summary>
        /// Creates the runner on the first call only.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("MC_Mech3Runner");
            // Kept across scene loads, so the same runner keeps its wasLive and timer state.
            DontDestroyOnLoad(go);
            // Hidden from the hierarchy and not saved with the scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            Instance = go.AddComponent<MC_M3Runner>();
        }

        void Update()
        {
            bool live = MC_Mech3.Live;
            try
            {
                // An exception here is only logged, and wasLive is still updated below, so a begin
                // or end that failed is not retried on the next frame.
                if (live && !wasLive) { MC_Mech3.ArenaBegin(); MC_Mech3.CoverBegin(); }   // fresh round, fresh rock
                else if (!live && wasLive) { MC_Mech3.ArenaRestore(); MC_Mech3.CoverClear(); MC_Mech3.PickupClear(); }
            }
            catch (Exception e) { MC_PFx.Note("mech3 battle start/end: " + e.Message); }
            wasLive = live;
            if (!live) return;

            try
            {
                MC_Mech3.ArenaTick();
                MC_Mech3.CoverTick();
                MC_Mech3.DropKeysTick();
                // Example: at Time.time 10.1 with nextFast 10.0, the group runs and nextFast
                // becomes 10.35. The next run is the first frame at or after 10.35, so the spacing
                // can stretch by up to one frame.
                if (Time.time >= nextFast)
                {
                    nextFast = Time.time + 0.25f;
                    MC_Mech3.TeamTick();
                    MC_Mech3.PickupTick();
                    MC_Mech3.UnarmedTick();
                }
                if (Time.time >= nextSlow)
                {
                    nextSlow = Time.time + 0.5f;
                    // The interval is passed as a fixed 0.5 rather than the measured gap between
                    // runs.
                    MC_Mech3.MoraleTick(0.5f);
                    MC_Mech3.LevelTick();
                }
            }
            catch (Exception e) { MC_PFx.Note("mech3 tick: " + e.Message); }
        }

        void FixedUpdate()
        {
            // Reads wasLive as set by the latest Update, so wind only steps during a live round.
            if (!wasLive) return;
            try { MC_Mech3.WindStep(); }
            catch (Exception e) { MC_PFx.Note("mech3 wind: " + e.Message); }
        }

        /// <summary>
        /// Restores the arena whenever the runner is destroyed, whether or not a round is live.
        /// </summary>
        void OnDestroy() { MC_Mech3.ArenaRestore(); }
    }

    /// <summary>Per-unit AI steering. Holds one cfg for the unit's lifetime.</summary>
    public class MC_M3Behave : MonoBehaviour
    {
        Landfall.TABS.Unit unit;
        DataHandler data;
        MC_Mech3.Cfg cfg;
        Vector3 anchor;
        bool anchored;
        /// <summary>
        /// ward is the ally a profile-4 unit stays with, and chosen is the current enemy target.
        /// </summary>
        DataHandler ward, chosen;
        /// <summary>
        /// Next Time.time for retargeting, ward choice, buff refresh and the ground ring.
        /// </summary>
        float nextPick, nextWard, nextBuff, nextRing;
        /// <summary>
        /// switched records that manual targeting has been installed. idle is set by Retarget when
        /// its scan finds no enemy.
        /// </summary>
        bool switched, idle;
        /// <summary>
        /// Strafe direction, +1 or -1. Begin picks it at random and the hit-and-run profile flips
        /// it.
        /// </summary>
        float side;
        float backOffUntil;

        /// <summary>
        /// Must be called after the component is added. Until then data and cfg are null, and the
        /// first Update disables the component for good.
        /// </summary>
        internal void Begin(Landfall.TABS.Unit u, MC_Mech3.Cfg c)
        { unit = u; data = u.data; cfg = c; side = UnityEngine.Random.value > 0.5f ? 1f : -1f; }

        void Update()
        {
            // A dead unit or a missing rig or cfg switches the component off permanently instead
            // of skipping a frame.
            if (data == null || data.Dead || data.mainRig == null || cfg == null) { enabled = false; return; }
            // Outside a live round, while stopped, or with behaviours off, steering only pauses
            // and resumes later.
            if (!MC_Mech3.Live || MC_Hooks.Stopped || !MC_Mech3Cfg.On(MC_Mech3Cfg.Behaviours)) return;
            MC_Mech3.State st;
            if (MC_Mech3.Has(data, out st) && st.routUntil > 0f) return;   // routed units are left alone
            // The anchor is taken on the first steering frame, not in Begin.
            if (!anchored) { anchored = true; anchor = data.mainRig.position; }   // where it spawned is home
            if (cfg.profile == 4 && Time.time >= nextWard)
            {
                // Choose which ally to stay by.
                nextWard = Time.time + 2f;
                ward = PickWard();
            }
            // Retargets every cfg.retarget seconds, or at once when there is no target or it has
            // died.
            if (Time.time >= nextPick || chosen == null || chosen.Dead)
            {
                nextPick = Time.time + cfg.retarget;
                Retarget();
            }
            Move();
        }

        /// <summary>Score every living enemy; the best one gets targeted.</summary>
        void Retarget()
        {
            // Mode 0 means no preference. Mode 9 also passes the unit from MC_Mech3.FocusOf to
            // Score.
            int mode = cfg.priority;
            if (mode == 0 && cfg.profile == 1) mode = 1;   // a target grip wants to hold something
            // Profile 2 always defends its anchor. Profile 4 defends only once a ward has been
            // chosen.
            bool defend = cfg.profile == 2 || (cfg.profile == 4 && ward != null);
            if (mode == 0 && !defend) return;              // no targeting opinion and nothing to defend
            Vector3 from0 = data.mainRig.position;
            // Defended point: the spawn anchor for profile 2, the ward's position when there is a
            // ward, else the unit itself.
            Vector3 anchorPos = cfg.profile == 2 ? anchor : (ward != null && ward.mainRig != null ? ward.mainRig.position : from0);
            // Profile 2 uses cfg.guardRadius; otherwise a radius of 10 around the ward.
            float radius = cfg.profile == 2 ? cfg.guardRadius : 10f;
            DataHandler hunt = mode == 9 ? MC_Mech3.FocusOf(data) : null;
            DataHandler pick = null;
            float best = float.MinValue;
            idle = true;
            foreach (DataHandler o in MC_Mech3.All())
            {
                if (o == null || o.Dead || o.mainRig == null || o.unit == null || o.team == data.team) continue;
                float fromSelf = Vector3.Distance(from0, o.mainRig.position);
                float scorePos = fromSelf;
                if (defend)
                {
                    // Judge threats by where they are with respect to what is guarded.
                    float fromHome = Vector3.Distance(anchorPos, o.mainRig.position);
                    if (cfg.profile == 2 && fromHome > radius) continue;          // stays on post
                    // Example with radius 10: an enemy 4 from the ward is scored with 4. One 12
                    // from the ward and 5 from the medic is scored with 105.
                    if (cfg.profile == 4) scorePos = fromHome < radius ? fromHome : fromSelf + 100f;   // attend the ward, when there is one
                }
                float s = MC_Mech3.Score(mode, o, scorePos, data, ward, hunt);
                // Strictly greater, so on equal scores the first enemy returned by MC_Mech3.All()
                // wins.
                if (s > best) { best = s; pick = o; }
            }
            // With no candidate the previous target is kept and idle stays true.
            if (pick == null) return;
            idle = false;
            // Re-aiming is skipped only when the same target is already set through manual
            // targeting. Before the first switch, Aim runs even for the same pick.
            if (pick == chosen && switched) return;
            chosen = pick;
            Aim(pick);
        }

        /// <summary>
        /// Point the unit's targeting at the chosen unit. The first time, the
        /// unit is switched over to manual targeting; then the target tag on
        /// its entity is set to the chosen unit's entity.
        /// </summary>
        void Aim(DataHandler pick)
        {
            try
            {
                if (unit.api == null) return;
                // Manual targeting is installed once; later calls only rewrite the target tag.
                if (!switched)
                {
                    switched = true;
                    unit.api.SetTargetingType(new MC_ManualTargeting());
                }
                var ge = unit.GetComponent<Unity.Entities.GameObjectEntity>();
                var gt = pick.unit != null ? pick.unit.GetComponent<Unity.Entities.GameObjectEntity>() : null;
                if (ge == null || gt == null || ge.EntityManager == null) return;
                // Points this unit entity's HasTargetTag at the target entity. If either entity
                // lookup fails, the tag is left as it was even though chosen has already changed.
                ge.EntityManager.SetComponentData(ge.Entity, new Landfall.TABS.AI.Components.Tags.HasTargetTag { Target = gt.Entity });
            }
            catch (Exception e) { MC_PFx.Note("mech3 targeting: " + e.Message); }
        }

        /// <summary>Who a medic keeps standing by.</summary>
        DataHandler PickWard()
        {
            DataHandler pick = null;
            float best = float.MinValue;
            Vector3 from = data.mainRig.position;
            foreach (var o in MC_Mech3.All())
            {
                // Candidates are living allies with a rig and a unit, excluding the unit itself.
                if (o == null || o == data || o.Dead || o.mainRig == null || o.team != data.team || o.unit == null) continue;
                float d = Vector3.Distance(from, o.mainRig.position);
                float s;
                // Example for mode 0: an ally with 50 health 5 away scores -60, and one with 80
                // health 2 away scores -84, so the weaker wins. The 10000 bonus in modes 3 and 4
                // outweighs ordinary distances. Mode 2 and unlisted modes fall to nearest.
                switch (cfg.ward)
                {
                    case 0: s = -o.health - d * 2f; break;                 // whoever has the least health
                    case 1: s = MC_Mech3.Cost(o) * 10f - d; break;          // the strongest one
                    case 3: s = (MC_Mech3.IsHealer(o) ? 10000f : 0f) - d; break;   // its own kind
                    case 4: s = (MC_CombatHooks.IsRanged(o.unit) ? 10000f : 0f) - d; break;   // the shooters
                    default: s = -d; break;                                 // nearest
                }
                if (s > best) { best = s; pick = o; }
            }
            // Null when no ally qualifies. Retarget then stops defending and Move skips profile 4.
            return pick;
        }

        // ----- keeping one's distance ------------------------------------

        void Move()
        {
            Vector3 pos = data.mainRig.position;
            // All movement pushes are flattened.
            switch (cfg.profile)
            {
                // The 1.5s buff is renewed every second, so it stays in force while this profile
                // runs.
                case 1:   // hold your ground
                    if (Time.time >= nextBuff)
                    {
                        nextBuff = Time.time + 1f;
                        var h = MC_TimedBuff.For(data);
                        if (h != null) h.Set("m3ai", 1.2f, 0.1f, 0f, 1.5f);
                    }
                    break;

                case 2:   // guard: come back
                {
                    Vector3 home = MC_Mech3.Flat(anchor - pos);
                    if (Time.time >= nextBuff)
                    {
                        nextBuff = Time.time + 1f;
                        // Within 1.5 of home the buff gets a different third value than when the
                        // unit is away.
                        bool back = home.magnitude < 1.5f;
                        var h = MC_TimedBuff.For(data);
                        if (h != null) h.Set("m3ai", 1f, 0f, back ? 0.15f : 0f, 1.5f);
                    }
                    // Pulls home when the last scan found nothing, or when the target has left the
                    // guard radius around the anchor.
                    if (idle || (chosen != null && !chosen.Dead && chosen.mainRig != null && Vector3.Distance(anchor, chosen.mainRig.position) > cfg.guardRadius))
                    {
                        // Beyond 1.2 from home the unit is pushed back. Inside that distance, a
                        // brief hold buff stops it drifting.
                        if (home.magnitude > 1.2f) MC_PFx.Push(data, home.normalized * 26f);
                        else MC_TimedBuff.For(data)?.Set("mc_mv_hold", 0.02f, 0f, 0f, 0.15f);   // holds it still briefly
                    }
                    break;
                }

                case 3:   // kite: peel away whenever something is close
                {
                    // Nearest foe within cfg.kiteDistance, or null.
                    DataHandler near = MC_Mech3.NearestFoe(data, cfg.kiteDistance);
                    if (near != null)
                    {
                        Vector3 away = MC_Mech3.Flat(pos - near.mainRig.position).normalized;
                        // Crossing up with the flattened away vector gives a horizontal sideways
                        // vector. side picks left or right, and 0.4 sets how much strafe is mixed
                        // in.
                        Vector3 strafe = Vector3.Cross(Vector3.up, away) * side * 0.4f;
                        MC_PFx.Push(data, (away + strafe) * 30f);
                    }
                    break;
                }

                case 4:   // healer: stay close to the ward, mark it with a ring
                    if (ward == null || ward.Dead || ward.mainRig == null) break;
                    {
                        Vector3 towardWard = MC_Mech3.Flat(ward.mainRig.position - pos);
                        bool threatened = chosen != null && !chosen.Dead && chosen.mainRig != null
                            && Vector3.Distance(chosen.mainRig.position, ward.mainRig.position) < 6f;
                        // Follows within 3.5 normally, loosening to 7 when the target is within 6
                        // of the ward.
                        if (towardWard.magnitude > (threatened ? 7f : 3.5f)) MC_PFx.Push(data, towardWard.normalized * 28f);
                        if (Time.time >= nextRing)
                        {
                            // Every 2s a ring pulses under the ward in this unit's team colour at
                            // half alpha.
                            nextRing = Time.time + 2f;
                            MC_PFx.Pulse(MC_PFx.Ground(ward.mainRig.position), 0.5f, 0.9f,
                                MC_Mech3.TeamColour(data) * new Color(1f, 1f, 1f, 0.5f), 0.04f, 0.6f);
                        }
                    }
                    break;

                case 5:   // hit and run: after landing a hit, back off while strafing
                {
                    float h = unit.damageDealt;
                    // A rise in damageDealt of more than 0.01 since the last reading counts as a
                    // landed hit. The first reading only seeds dealtSeen, so damage dealt before
                    // this profile ran triggers nothing.
                    if (dealtSeen >= 0f && h > dealtSeen + 0.01f)
                    {
                        // Each hit restarts the back-off window for cfg.hitRun seconds and flips
                        // the strafe side.
                        backOffUntil = Time.time + cfg.hitRun;
                        side = -side;
                    }
                    dealtSeen = h;
                    if (Time.time >= nextBuff) { nextBuff = Time.time + 1f; var b = MC_TimedBuff.For(data); if (b != null) b.Set("m3ai", 1.15f, 0f, 0f, 1.5f); }
                    if (Time.time < backOffUntil)
                    {
                        // During the window the unit retreats from the nearest foe within 10, with
                        // more strafe (0.6) than when kiting.
                        DataHandler near = MC_Mech3.NearestFoe(data, 10f);
                        if (near != null)
                        {
                            Vector3 away = MC_Mech3.Flat(pos - near.mainRig.position).normalized;
                            Vector3 strafe = Vector3.Cross(Vector3.up, away) * side * 0.6f;
                            MC_PFx.Push(data, (away + strafe) * 30f);
                        }
                    }
                    break;
                }
            }
        }
        // Last damage-dealt reading; below zero until the first one.
        float dealtSeen = -1f;
    }

    /// <summary>
    /// A stone wall rising out of the ground. It has a collider, takes damage
    /// from weapons and hard impacts, and breaks into loose stones.
    /// </summary>
    public class MC_M3Wall : MonoBehaviour
    {
        /// <summary>
        /// Box dimensions in local units. The box rests on the local origin, spanning y from 0 up
        /// to Height.
        /// </summary>
        const float Width = 2.3f;
        const float Height = 1.9f;
        const float Depth = 0.75f;

        /// <summary>
        /// Set in Break. The damage and collision paths stop once it is true.
        /// </summary>
        internal bool broken;

        /// <summary>
        /// Places the wall at a ground point and stacks three stones. It sizes one collider, sets
        /// health from the toughness setting, registers the object in MC_UnitOps.world, and starts
        /// the rise on the runner.
        /// </summary>
        public static MC_M3Wall Build(Vector3 ground, Quaternion facing)
        {
            var go = new GameObject("MC_Mech3Cover");
            go.transform.SetPositionAndRotation(ground, facing);
            int map = LayerMask.NameToLayer("Map");
            if (map >= 0) go.layer = map;
            var w = go.AddComponent<MC_M3Wall>();
            for (int i = 0; i < 3; i++)   // three stones side by side
            {
                // Stones sit at x -0.72, 0 and 0.72, and the middle one is made 8% taller.
                float x = (i - 1) * 0.72f;
                float hgt = UnityEngine.Random.Range(1.15f, 1.45f) * (i == 1 ? 1.08f : 1f);
                var p = MC_Crush2.Rock("pillar" + i, Vector3.zero, Quaternion.identity,
                    new Vector3(0.8f, hgt, 0.62f));
                p.transform.SetParent(go.transform, false);
                // Lifted by 0.32 of its own height, with a small random depth offset.
                p.transform.localPosition = new Vector3(x, 0.32f * hgt, UnityEngine.Random.Range(-0.06f, 0.06f));
                p.transform.localRotation = Quaternion.Euler(
                    UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-4f, 4f));
                w.pieces.Add(p.transform);
            }
            // One box covers the stones.
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, Height * 0.5f, 0f);
            box.size = new Vector3(Width, Height, Depth);
            // How hard it is to wear down, scaled by the toughness setting.
            w.maxHealth = 300f * Mathf.Clamp(MC_Mech3Cfg.Num(MC_Mech3Cfg.CoverToughness, 100f), 10f, 1000f) / 100f;
            w.health = w.maxHealth;
            MC_UnitOps.world.Add(go);
            // Runs on the runner, not the wall. Without a runner the wall simply stands at its
            // place with no rise.
            MC_M3Runner.Instance?.StartCoroutine(w.Rise());
            return w;
        }

        IEnumerator Rise()
        {
            // Starts sunk in the ground and rises into place.
            Vector3 top = transform.position;
            MC_Crush2.Crack(top, 1.3f, 14f);              // a ring cracks where it breaks through
            MC_FxStyle.Crack(top, 1.6f, MC_Mech3.Stone, 2f, MC_FxStyle.Family.M3);
            float t = 0f;
            // Eases up from 2.2 below over 0.55s. The this != null check ends the loop if the wall
            // is destroyed meanwhile.
            while (t < 0.55f && this != null)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / 0.55f);
                transform.position = top + Vector3.down * 2.2f * (1f - k);
                yield return null;
            }
            if (this != null)
            {
                // Snaps to the exact spot, removing any leftover offset from the last step.
                transform.position = top;
                MC_FxStyle.Smoke(top + Vector3.up * 0.2f, new Color(0.6f, 0.55f, 0.48f, 0.55f), 0.8f, 1.2f, MC_FxStyle.Family.M3);
            }
        }

        /// <summary>
        /// Stones owned by the wall until Break detaches them.
        /// </summary>
        readonly List<Transform> pieces = new List<Transform>();

        /// <summary>Does a shot's path cross the wall's box?</summary>
        internal bool Crosses(Vector3 a, Vector3 b)
        {
            // Works in the wall's local frame, so the box stays axis-aligned however the wall is
            // turned.
            Vector3 from = transform.InverseTransformPoint(a), to = transform.InverseTransformPoint(b);
            Vector3 lo = new Vector3(-Width * 0.5f, 0f, -0.475f);
            Vector3 hi = new Vector3(Width * 0.5f, Height, 0.475f);
            // Segment against the box in its own frame.
            Vector3 d = to - from;
            // t0..t1 is the fraction of the segment from a to b lying inside every slab tested so
            // far. The segment misses once that range is empty.
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                // A segment parallel to an axis misses unless its start lies between that axis's
                // faces.
                if (Mathf.Abs(d[i]) < 1e-6f) { if (from[i] < lo[i] || from[i] > hi[i]) return false; continue; }
                float inv = 1f / d[i];
                // Example: a segment along x from -3 to 3 against faces at -1.15 and 1.15 enters
                // at t 0.308 and leaves at 0.692.
                float n = (lo[i] - from[i]) * inv, f = (hi[i] - from[i]) * inv;
                // Swaps so n is the entry and f the exit when the segment runs in the negative
                // direction.
                if (n > f) { float s = n; n = f; f = s; }
                t0 = Mathf.Max(t0, n); t1 = Mathf.Min(t1, f);
                if (t0 > t1) return false;
            }
            // A segment that starts or ends inside the box also counts as crossing.
            return true;
        }

        /// <summary>
        /// Set by Build. Health can go below zero on an overkill hit.
        /// </summary>
        float health, maxHealth;
        /// <summary>
        /// Runs 0 to 2; stage 3 is the break itself.
        /// </summary>
        int stage;   // damage stages already shown
        float nextChip;

        /// <summary>A hit of this much, at this point, travelling this way.</summary>
        internal void Hurt(float damage, Vector3 at, Vector3 dir)
        {
            // Ignored once broken, and for zero or negative damage.
            if (broken || damage <= 0f) return;
            health -= damage;
            if (Time.time >= nextChip)
            {
                nextChip = Time.time + 0.08f;          // chips at most every 0.08s
                MC_Rocks.Burst(at, 3, 4f, 0.07f);
                MC_FxStyle.Impact(at, new Color(0.75f, 0.7f, 0.62f), 0.25f, -dir, MC_FxStyle.Family.M3);
            }
            // Example with 300 max: health 250 gives stage 0, 150 gives 1, 90 gives 2, and 0 or
            // less gives 3. A big hit can jump stages, and the loop plays each skipped stage's
            // effect, capped at 2.
            int wantStage = health <= 0f ? 3 : health < maxHealth / 3f ? 2 : health < maxHealth * 2f / 3f ? 1 : 0;
            while (stage < wantStage && stage < 2)
            {
                stage++;
                // Tilt one stone a little.
                var p = pieces[UnityEngine.Random.Range(0, pieces.Count)];
                // Tilts 5 to 9 degrees about a horizontal axis lying across the hit direction.
                if (p != null) p.Rotate(transform.InverseTransformDirection(Vector3.Cross(Vector3.up, dir)) * UnityEngine.Random.Range(5f, 9f), Space.Self);
                MC_Rocks.Burst(transform.position + Vector3.up * Height * 0.6f, 8, 5f, 0.12f);
                MC_FxStyle.Smoke(transform.position + Vector3.up * Height * 0.5f, new Color(0.6f, 0.55f, 0.48f, 0.5f), 0.5f, 0.8f, MC_FxStyle.Family.M3);
            }
            if (health <= 0f) Break(dir);
        }

        void Break(Vector3 dir)
        {
            // Marked first, so flying stones colliding during teardown deal no more damage.
            broken = true;
            Vector3 mid = transform.position + Vector3.up * Height * 0.5f;
            MC_Crush2.Crack(transform.position, 1.6f, 14f);
            MC_FxStyle.Shockwave(transform.position, MC_Mech3.Stone, 3f, 0.4f, MC_FxStyle.Family.M3);
            MC_FxStyle.Smoke(mid, new Color(0.6f, 0.55f, 0.48f, 0.6f), 1.2f, 1.8f, MC_FxStyle.Family.M3);
            MC_Rocks.Burst(mid, 14, 8f, 0.16f);
            var col = GetComponent<Collider>();
            // The wall's box is switched off so the freed stones do not collide with it.
            if (col != null) col.enabled = false;

            foreach (var p in pieces)
            {
                if (p == null) continue;
                // Detached, keeping world position, so they outlive the wall's Destroy.
                p.SetParent(null, true);
                p.gameObject.AddComponent<BoxCollider>();
                var rb = p.gameObject.AddComponent<Rigidbody>();
                rb.mass = 25f;
                // Thrown along the hit at 3 to 7, lifted by 2 to 5, with random scatter.
                rb.velocity = dir * UnityEngine.Random.Range(3f, 7f) + Vector3.up * UnityEngine.Random.Range(2f, 5f)
                    + UnityEngine.Random.insideUnitSphere * 1.5f;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
                MC_Mech3.Junk(p.gameObject);           // cleaned up with the rest of the debris
                MC_Mech3.AddRock(p.gameObject, 45f);   // and registered as a rock
            }
            pieces.Clear();
            // Removed after 0.1s; the stones are already unparented by then.
            Destroy(gameObject, 0.1f);
        }

        // -- combat physics ---------------------------------------------

        /// <summary>
        /// Weapons that strike it deal half their damage, capped; other hard
        /// impacts deal damage by their speed.
        /// </summary>
        void OnCollisionEnter(Collision c)
        {
            if (broken || c == null || c.collider == null) return;
            float impact = c.relativeVelocity.magnitude;
            // Contacts under 4 m/s are ignored.
            if (impact < 4f) return;   // nothing resting on it
            var cw = c.collider.GetComponentInParent<CollisionWeapon>();
            Vector3 at = c.contactCount > 0 ? c.GetContact(0).point : c.collider.transform.position;
            if (cw != null)
            {
                // Example: a weapon with damage 600 is capped at 400 and deals 200; damage 100
                // deals 50.
                Hurt(Mathf.Min(cw.damage, 400f) * 0.5f, at, -c.relativeVelocity.normalized);
                return;
            }
            // Non-weapon hits from 4 to 9 do nothing, and a 12 m/s impact deals 30.
            if (impact > 9f) Hurt(impact * 2.5f, at, -c.relativeVelocity.normalized);
        }
    }

    /// <summary>What a mech is holding, drawn in its hand while it is held.</summary>
    public class MC_M3Wielded : MonoBehaviour
    {
        public GameObject prefab;
        public Landfall.TABS.PropItemData data;
    }

    public class MC_MeleeBlackFlash : MC_MeleeBase
    {
        public float chance = 8f, multiplier = 2.5f, speedSeconds = 4f;
        public override void Modify(MC_MeleeHit h)
        {
            // In the holder's zone the chance is quadrupled, capped at 60: 8 becomes 32 and 15
            // becomes 60.
            var c = MC_HeroCore.InZone(h.rt.Holder) ? Mathf.Min(60f, chance * 4f) : chance;
            if (!Roll(c)) return;
            h.crit = true;
            h.mult *= multiplier;
            h.heavy = true;
        }
        public override void OnHit(MC_MeleeHit h)
        {
            // Effects play only for hits that Modify marked as crit.
            if (!h.crit) return;
            var red = new Color(0.9f, 0.05f, 0.1f);
            MC_FloatText.Show(h.target.mainRig.transform, "BLACK FLASH", red);
            MC_MeleeFx.Play(6, h.point, h.dir, new Color(0.05f, 0f, 0.05f), 1.6f);
            MC_MeleeFx.Play(6, h.point, h.dir, red, 1.2f);
            MC_Vfx.Flash(h.point, red, 8f, 6f, 0.25f);
            MC_SeriesLook.BlackFlash(h.point, h.dir);
            MC_Vfx.HitStop(0.08f);
            var b = MC_TimedBuff.For(h.rt.Holder);
            if (b != null) b.Set("mc_blackflash", 1.25f, 0.4f, 0f, speedSeconds);
            MC_HeroFx.ImpactFrame(h.point, red, 1.1f);
            // Keeps the holder in the zone for speedSeconds plus 2, at least 3, so later hits roll
            // the raised chance. With the default 4 that is 6s.
            MC_HeroCore.EnterZone(h.rt.Holder, Mathf.Max(3f, speedSeconds + 2f));
        }
    }

    public class MC_MeleeSelfCost : MC_MeleeBase
    {
        public float percentPerHit = 2f, slowAttackPercent = 0f, slowSeconds = 2f;
        public override void OnHit(MC_MeleeHit h)
        {
            var d = h.rt.Holder;
            if (!MC_PFx.Alive(d)) return;
            // Takes percentPerHit of max health on each hit but never drops below 1. At 2% with
            // 500 max, that is 10 per hit.
            d.health = Mathf.Max(1f, d.health - d.maxHealth * percentPerHit / 100f);
            if (slowAttackPercent > 0f)
            {
                var b = MC_TimedBuff.For(d);
                // The slow is passed as a negative fraction, so 25 becomes -0.25.
                if (b != null) b.Set("mc_selfcost", 1f, -slowAttackPercent / 100f, 0f, slowSeconds);
            }
        }
    }

    public class MC_MeleeSquash : MC_MeleeBase
    {
        public float bounce = 14f;
        public override void OnHit(MC_MeleeHit h)
        {
            var d = h.target;
            if (!MC_PFx.Alive(d)) return;
            // Knockback follows the flattened hit direction, with 60% as much upward.
            MC_UnitOps.Impulse(d, MC_AnimeKit.Flat(h.dir) * bounce + Vector3.up * bounce * 0.6f);
            MC_MeleeFx.Play(16, h.point, h.dir, Color.white, 1.2f);
            StartCoroutine(Wobble(d));
        }
        // Two fading squash-and-stretch cycles on the body.
        static IEnumerator Wobble(DataHandler d)
        {
            if (d == null || d.unit == null) yield break;
            var t = d.unit.transform;
            var baseScale = MC_AnimeKit.BeginSquash(t, 0.6f);
            float t0 = Time.time;
            while (t != null && Time.time < t0 + 0.6f)
            {
                float k = (Time.time - t0) / 0.6f;
                // Two full sine cycles over 0.6s, with amplitude falling linearly from 0.35 to
                // zero. x and z stretch while y squashes.
                float s = Mathf.Sin(k * Mathf.PI * 4f) * (1f - k) * 0.35f;
                t.localScale = new Vector3(baseScale.x * (1f + s), baseScale.y * (1f - s), baseScale.z * (1f + s));
                yield return null;
            }
            // Scale is restored before EndSquash is called.
            if (t != null) t.localScale = baseScale;
            MC_AnimeKit.EndSquash(t, t0 + 0.6f);
        }
    }

    public class MC_MeleeFlurry : MC_MeleeBase
    {
        public float chance = 30f, damagePercent = 15f, finisherKnock = 12f;
        public int hits = 8;
        public Vector3 colour = new Vector3(0.7f, 0.5f, 1f);
        /// <summary>
        /// Allows one rush at a time per component; new hits are ignored while it is set.
        /// </summary>
        bool busy;
        public override void OnHit(MC_MeleeHit h)
        {
            // Example: a hit that dealt 100 at 15% gives rush hits of 15 each.
            if (busy || !Roll(chance)) return;
            // Each rush hit deals a share of what this hit dealt.
            StartCoroutine(Rush(h.rt, h.target, h.Dealt * damagePercent / 100f, h.dir));
        }
        IEnumerator Rush(MC_MeleeRuntime rt, DataHandler d, float dmg, Vector3 dir)
        {
            busy = true;
            // Clamped to 1..40. At 0.04s apart, 8 hits take about 0.32s, stopping early if the
            // target dies.
            int n = Mathf.Clamp(hits, 1, 40);
            for (int i = 0; i < n && MC_PFx.Alive(d); i++)
            {
                var at = d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.4f;
                MC_MeleeFx.Play(4, at, dir, C(colour, 0.8f), 0.6f);
                rt.Hurt(d, dmg, dir, "Flurry");
                yield return new WaitForSeconds(0.04f);
            }
            if (MC_PFx.Alive(d))
            {
                MC_UnitOps.Impulse(d, MC_AnimeKit.Flat(dir) * finisherKnock + Vector3.up * finisherKnock * 0.4f);
                MC_MeleeFx.Play(5, d.mainRig.position, dir, C(colour, 1f), 1.4f);
            }
            busy = false;
        }
    }

    public class MC_MeleeInvisible : MC_MeleeBase
    {
        public bool hide = true;
        /// <summary>
        /// Hides renderers under this weapon at Start, inactive ones included. Renderers added
        /// later are not affected.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            if (!hide) return;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                // Trails and particle effects stay visible; the weapon's own
                // visuals are what should disappear.
                if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                    r.enabled = false;
        }
    }

    /// <summary>Fists that grow stronger with the holder's rage stage.</summary>
    public class MC_MeleeRageFists : MC_MeleeBase
    {
        public float damagePerStage = 35f, knockPerStage = 6f;
        int lastStage = -1;
        float baseRange = -1f;

        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            // Reach grows by a quarter per rage stage.
            int s = MC_MobRage.StageOf(rt.Holder);
            if (s == lastStage || rt.weapon == null) return;
            // The base range is captured once, so each stage scales from the original range
            // instead of compounding.
            if (baseRange < 0f) baseRange = rt.weapon.maxRange;
            lastStage = s;
            // Example: a base of 2 at stage 2 gives 3, and dropping back to stage 0 restores 2.
            rt.weapon.maxRange = baseRange * (1f + 0.25f * s);
        }

        /// <summary>
        /// At 35 per stage, stage 2 multiplies the hit by 1.7.
        /// </summary>
        public override void Modify(MC_MeleeHit h)
        {
            // More damage per rage stage.
            h.mult *= 1f + MC_MobRage.StageOf(h.rt.Holder) * damagePerStage / 100f;
        }

        public override void OnHit(MC_MeleeHit h)
        {
            int s = MC_MobRage.StageOf(h.rt.Holder);
            var d = h.target;
            // At stage 0, or against a dead target, no extra effects play.
            if (s <= 0 || !MC_PFx.Alive(d)) return;
            var red = MC_MobRage.StageColour(s);
            // Harder at every stage.
            MC_UnitOps.Impulse(d, MC_UnitOps.Flat(h.dir) * (knockPerStage * s) + Vector3.up * (2f * s));
            // A coloured bolt out from the hit.
            MC_MobKit.RainbowBolt(h.point, h.point + UnityEngine.Random.onUnitSphere * (0.8f + s * 0.4f), 0.05f);
            MC_MeleeFx.Play(16, h.point, h.dir, red, 0.8f + s * 0.25f);
            if (s >= 3)
            {
                // From stage 3 every punch sends a shockwave out from the hit.
                MC_FxPlus.Shockwave(MC_PFx.Ground(h.point), 0.3f, 3f, red, 0.35f);
                // Other units within 3 of the hit, as selected by MC_PQ.Within for the attacker's
                // team, take 40% of the hit's damage. The struck target is skipped.
                foreach (var o in MC_PQ.Within(h.point, 3f, true, h.rt.Team))
                    if (o != d) h.rt.Hurt(o, h.Dealt * 0.4f, MC_UnitOps.Flat(o.mainRig.position - h.point), "Rage Shockwave");
            }
        }
    }
}
