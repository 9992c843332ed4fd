/*
 * Runs ten different weapon behaviours from one melee component, and the integer kind chooses
 * which one against the constants below. Tick is driven by the melee runtime and starts timed
 * specials as routines through rt.Run, but only in battle, when the shared busy flag is clear and
 * Time.time has passed the shared next time. OnSwing, OnHit, Modify and SpeedBonus react to the
 * runtime's swings and hits, and LateUpdate moves parts that must follow the animated body.
 * Routines share the model, holder and busy fields. Clones and ropes they create go into junk and
 * ropes so OnDestroy can remove whatever is still out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Fields for all ten kinds sit side by side in one instance. Those that belong to kinds other
    /// than the current one stay at their initial values.
    /// </summary>
    public class MC_Weapon4Move : MC_MeleeBase
    {
        /// <summary>
        /// Values for kind. Tick, Ambient, OnSwing and OnHit each switch on kind, and a kind with
        /// no case in a given switch does nothing there. For example, DragonSlayer has no Tick case
        /// and acts only through OnSwing and OnHit.
        /// </summary>
        public const int Chains = 0;
        public const int YoYo = 1;
        public const int Odm = 2;
        public const int ThunderSpear = 3;
        public const int DragonSlayer = 4;
        public const int Excalibur = 5;
        public const int Murasame = 6;
        public const int Chainsaw = 7;
        public const int InvertedSpear = 8;
        public const int PlayfulCloud = 9;

        /// <summary>
        /// Chooses the behaviour. A value outside 0 to 9 matches no case anywhere, so only the
        /// ambient timer and LateUpdate checks run.
        /// </summary>
        public int kind;
        /// <summary>
        /// A value of zero or less means "use each ability's own default" through Range. A positive
        /// value replaces every default of this kind at once, so the minimum and maximum triggers
        /// and the search radius all become the same number.
        /// </summary>
        public float range;
        /// <summary>
        /// Same rule as range, read through Cool. When positive it replaces every default cooldown,
        /// including Godspeed's and the Murasame curse gap.
        /// </summary>
        public float cooldown;
        /// <summary>
        /// Percent strength read through P. It scales damage and some durations, and shortens the
        /// spear fuse and the curse timer.
        /// </summary>
        public float power = 100f;
        /// <summary>
        /// Gates the blood effect at the end of the cord pull and on chainsaw hits after the
        /// transformation.
        /// </summary>
        public bool blood = true;

        private MC_MeleeModel model;
        private DataHandler me;
        /// <summary>
        /// Counts every OnSwing call, including calls that return early. DragonSlayer and
        /// PlayfulCloud test swings % 3 == 0, so the 3rd, 6th and 9th swings get the extra move.
        /// </summary>
        private int swings;
        /// <summary>
        /// Earliest Time.time a Tick-started special may begin. Every kind shares this one field,
        /// so Godspeed pushing it forward 1.5 s also delays the yo-yo throw.
        /// </summary>
        private float next;
        /// <summary>
        /// Throttles the Chains retarget search to once every 0.4 s.
        /// </summary>
        private float nextFx;
        /// <summary>
        /// True while a routine is running. Tick and the PlayfulCloud swing check it so specials do
        /// not overlap. Most routines set it after their first liveness check and clear it on each
        /// exit path that follows.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True between SetShown(false) and SetShown(true). It stops a second hide from overwriting
        /// the saved renderer list.
        /// </summary>
        private bool hidden;
        /// <summary>
        /// The enemy the Chains weapon tracks. Tick refreshes it, ChainJail attacks it, and
        /// DowseSwing leans the pendulum toward it.
        /// </summary>
        private DataHandler dowseTarget;
        /// <summary>
        /// Static, so the jail tip mesh is built on the first ChainJail and then shared by every
        /// instance.
        /// </summary>
        private static Mesh jailTip;
        /// <summary>
        /// Godspeed's own cooldown time, separate from next.
        /// </summary>
        private float nextGod;
        /// <summary>
        /// SpeedBonus reads this. Godspeed sets it 4 s ahead.
        /// </summary>
        private float godUntil;
        /// <summary>
        /// Chainsaw state after the cord pull. Modify and SpeedBonus raise damage and speed while
        /// it is true, and TickChainsaw only revs belts and throws sparks once it is set.
        /// </summary>
        private bool transformed;
        /// <summary>
        /// Makes the saw lookup and the first collapse happen on the first chainsaw tick only.
        /// </summary>
        private bool sawInited;
        /// <summary>
        /// End of the current revving window. A swing sets it 0.6 s ahead and a cord pull 1.2 s
        /// ahead. While it lasts, belts spin at 4.5 instead of 1.6 and sparks fly.
        /// </summary>
        private float revUntil;
        /// <summary>
        /// Root-level copy of the model placed at the left hand by MirrorSaw. It is not parented to
        /// the model, so OnDestroy removes it by hand.
        /// </summary>
        private Transform mirror;
        /// <summary>
        /// Small saw built by MakeHeadSaw with no parent. MirrorSaw keeps it at the head, and
        /// OnDestroy removes it.
        /// </summary>
        private Transform headSaw;
        private Transform sawBar;
        /// <summary>
        /// Belt components of the held saw, the mirror saw and the head saw. TickChainsaw gives all
        /// three the same speed.
        /// </summary>
        private MC_W4SawBelt belt;
        private MC_W4SawBelt mirrorBelt;
        private MC_W4SawBelt headBelt;
        private float nextSpark;
        /// <summary>
        /// Hinges that EnsureSections creates for the PlayfulCloud staff. They stay null when the
        /// model has fewer than six parts.
        /// </summary>
        private Transform pivot1;
        private Transform pivot2;

        /// <summary>
        /// Dust colour used by the quake, its shockwave and the earthsplitter strikes.
        /// </summary>
        private static readonly Color Dust = new Color(0.52f, 0.46f, 0.4f);

        /// <summary>
        /// Power as a multiplier with a floor of 0.1. For example, power 100 gives 1, 250 gives
        /// 2.5, and 0 or any negative value gives 0.1, so damage never reaches zero and a duration
        /// divided by P stays finite.
        /// </summary>
        private float P
        {
            get { return Mathf.Max(0.1f, power / 100f); }
        }

        // Model scale of the holder.
        private float S
        {
            // Reads the holder rig's world y scale with a floor of 0.5, and falls back to 1
            // without a holder or rig. A rig at 0.3 scale is treated as 0.5, and one at 2 gives 2,
            // doubling radii and effect sizes.
            get
            {
                return me != null && me.mainRig != null
                    ? Mathf.Max(0.5f, me.mainRig.transform.lossyScale.y) : 1f;
            }
        }

        /// <summary>
        /// When false, the visual calls are skipped. Damage, stuns and pushes still happen.
        /// </summary>
        private bool Fx
        {
            get { return model != null && model.effects; }
        }

        /// <summary>
        /// Returns the configured range only when it is positive. Range 0 with Range(14f) gives 14,
        /// while range 20 gives 20 for Range(14f) and Range(30f) alike.
        /// </summary>
        private float Range(float def)
        {
            return range > 0f ? range : def;
        }

        /// <summary>
        /// Returns the configured cooldown only when it is positive. Cooldown 0 with Cool(8f) gives
        /// 8, while cooldown 2 gives 2.
        /// </summary>
        private float Cool(float def)
        {
            return cooldown > 0f ? cooldown : def;
        }

        /// <summary>
        /// Short local name for MC_PFx.Alive. The static routines call MC_PFx.Alive directly.
        /// </summary>
        private static bool Alive(DataHandler d)
        {
            return MC_PFx.Alive(d);
        }

        /// <summary>
        /// Runs per frame with the runtime. It returns early with no holder or rig, while the model
        /// is missing or has no built children, when the holder is dead, or when MC_Hooks.Stopped
        /// is set. me is reassigned on each call, so a change of holder is picked up.
        /// </summary>
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            me = rt.Holder;
            if (me == null || me.mainRig == null)
            {
                return;
            }
            if (model == null)
            {
                model = GetComponent<MC_MeleeModel>();
            }
            // A built transform with no children counts as not yet built, so nothing starts before
            // the mesh exists.
            if (model == null || model.Built == null || model.Built.childCount == 0)
            {
                return;
            }
            if (me.Dead || MC_Hooks.Stopped)
            {
                return;
            }

            // Read once and shared by every case below, including TickChainsaw.
            bool battle = MC_Battle.InBattleNow();
            switch (kind)
            {
                case Chains:
                    // The retarget runs whether or not busy is set, so the pendulum keeps tracking
                    // during the jail. Tracking uses the strongest enemy within Range(30f), not
                    // the runtime's own target.
                    if (battle && Time.time >= nextFx)
                    {
                        nextFx = Time.time + 0.4f;
                        dowseTarget = Strongest(Range(30f));
                    }
                    // Jails only when the tracked target is more than 3 and less than Range(14f)
                    // from the holder. At the defaults, an enemy 20 m away can be tracked but not
                    // jailed.
                    if (!busy && battle && Time.time >= next && Alive(dowseTarget))
                    {
                        float d = Vector3.Distance(dowseTarget.mainRig.position, me.mainRig.position);
                        if (d > 3f && d < Range(14f))
                        {
                            // next is set before the routine is handed over, so later ticks cannot
                            // start a second jail while this one waits.
                            next = Time.time + Cool(8f);
                            rt.Run(ChainJail(rt, dowseTarget));
                        }
                    }
                    break;
                case YoYo:
                    // Throws at the runtime target when it is more than 2.5 and less than
                    // Range(11f) away, then waits Cool(3.2f).
                    if (!busy && battle && Time.time >= next)
                    {
                        DataHandler t = rt.Target;
                        float d = rt.TargetDistance;
                        if (t != null && d > 2.5f && d < Range(11f))
                        {
                            next = Time.time + Cool(3.2f);
                            rt.Run(YoYoThrow(rt, t));
                        }
                    }
                    // Godspeed needs any current target within Range(16f) and has its own
                    // cooldown, Cool(14f). Setting next 1.5 s ahead also holds back the next yo-yo
                    // throw.
                    if (!busy && battle && Time.time >= nextGod && rt.Target != null && rt.TargetDistance < Range(16f))
                    {
                        nextGod = Time.time + Cool(14f);
                        next = Time.time + 1.5f;
                        rt.Run(Godspeed(rt));
                    }
                    break;
                case Odm:
                    // Grapple attack for targets more than 4 and less than Range(18f) away, every
                    // Cool(6f).
                    if (!busy && battle && Time.time >= next)
                    {
                        DataHandler t = rt.Target;
                        float d = rt.TargetDistance;
                        if (t != null && d > 4f && d < Range(18f))
                        {
                            next = Time.time + Cool(6f);
                            rt.Run(OdmRoutine(rt, t));
                        }
                    }
                    break;
                case ThunderSpear:
                    // Spear throw for targets more than 4 and less than Range(22f) away, every
                    // Cool(4f).
                    if (!busy && battle && Time.time >= next)
                    {
                        DataHandler t = rt.Target;
                        float d = rt.TargetDistance;
                        if (t != null && d > 4f && d < Range(22f))
                        {
                            next = Time.time + Cool(4f);
                            rt.Run(SpearThrow(rt, t));
                        }
                    }
                    break;
                case Excalibur:
                    // Beam for targets more than 5 and less than Range(26f) away, every Cool(11f).
                    if (!busy && battle && Time.time >= next)
                    {
                        DataHandler t = rt.Target;
                        float d = rt.TargetDistance;
                        if (t != null && d > 5f && d < Range(26f))
                        {
                            next = Time.time + Cool(11f);
                            rt.Run(Morgan(rt, t));
                        }
                    }
                    break;
                case Chainsaw:
                    TickChainsaw(rt, battle);
                    break;
            }
            // The ambient timer runs for every kind and outside battle too. At 0.12 s it fires
            // about eight times a second, and Ambient acts only for the five kinds it lists.
            if (Time.time >= nextAmbient && Fx)
            {
                nextAmbient = Time.time + 0.12f;
                Ambient();
            }
        }

        /// <summary>
        /// Runs after the frame's Update calls and animation, so the pendulum and the mirrored saw
        /// are placed against this frame's hand and head poses.
        /// </summary>
        private void LateUpdate()
        {
            if (kind == Chains)
            {
                DowseSwing();
            }
            if (kind == Chainsaw)
            {
                MirrorSaw();
            }
        }

        /// <summary>
        /// Clones and jail rings left in junk, ropes still registered, the root-level mirror and
        /// the head saw would all outlive this component otherwise, so each is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < junk.Count; i++)
            {
                if (junk[i] != null)
                {
                    Object.Destroy(junk[i]);
                }
            }
            junk.Clear();
            for (int i = 0; i < ropes.Count; i++)
            {
                if (ropes[i] != null)
                {
                    ropes[i].Destroy();
                }
            }
            ropes.Clear();
            if (mirror != null)
            {
                Object.Destroy(mirror.gameObject);
            }
            if (headSaw != null)
            {
                Object.Destroy(headSaw.gameObject);
            }
            // If the pet despawns mid-throw, put the handle back.
            if (model != null && model.Built != null)
            {
                SetShown(true);
            }
        }

        // ---------------------------------------------------- shared

        private Light glow;

        private float nextAmbient;

        /// <summary>
        /// Hilt and tip are model-local points 0.6 and 0.98 along the model's y axis. Each call
        /// moves the one shared light, and some kinds add a random spark.
        /// </summary>
        private void Ambient()
        {
            Transform built = model.Built;
            Vector3 hilt = built.TransformPoint(new Vector3(0f, 0.6f, 0f));
            Vector3 tip = built.TransformPoint(new Vector3(0f, 0.98f, 0f));
            switch (kind)
            {
                case Chains:
                    Light(built.TransformPoint(new Vector3(0f, 0.4f, 0f)), MC_Weapons4Fx.Gold, 2.4f, 1.2f);
                    break;
                case YoYo:
                    // At a 35% chance per call and about 8.3 calls a second, this makes roughly
                    // three streaks a second.
                    if (Random.value < 0.35f)
                    {
                        MC_FxPlus.Streaks(
                            built.TransformPoint(new Vector3(0f, 0.34f, 0f)),
                            model.Colour1, 1, 2.5f, 0.2f, 0.04f, 0f);
                    }
                    break;
                case Excalibur:
                    Light(hilt, new Color(1f, 0.85f, 0.4f), 3f, 1.6f);
                    if (Random.value < 0.4f)
                    {
                        // Spawns a glow at a random point between 0.25 up the model and the tip,
                        // 40% of the time.
                        MC_FxPlus.Glow(Vector3.Lerp(built.TransformPoint(new Vector3(0f, 0.25f, 0f)), tip, Random.value), new Color(1f, 0.9f, 0.5f, 0.6f), 0.35f, 0.5f, true);
                    }
                    break;
                case Murasame:
                    if (Random.value < 0.4f)
                    {
                        // Red streaks come from a random point between hilt and tip, 40% of the
                        // time.
                        MC_FxPlus.Streaks(Vector3.Lerp(hilt, tip, Random.value),
                            new Color(0.5f, 0.02f, 0.12f), 1, 0.7f, 0.5f, 0.05f, -0.5f);
                    }
                    Light(hilt, new Color(0.9f, 0.05f, 0.15f), 2f, 1.1f);
                    break;
                case ThunderSpear:
                    Light(built.TransformPoint(new Vector3(0f, 0.65f, 0f)), new Color(1f, 0.45f, 0.1f), 1.8f, 0.9f);
                    break;
            }
        }

        // A light the model carries with it - it dies when the model despawns.
        private void Light(Vector3 at, Color c, float rangeM, float intensity)
        {
            // Creates one Light per component, the first time it is needed, as a child of the
            // built model. Later calls only move, recolour and resize it. Intensity is scaled by a
            // random 0.85 to 1.15 for flicker, so 2.4 lands between 2.04 and 2.76.
            if (glow == null)
            {
                GameObject go = new GameObject("MC_W4Light");
                // The false argument keeps the new object's local pose, and the position is then
                // set in world space below.
                go.transform.SetParent(model.Built, false);
                glow = go.AddComponent<Light>();
                glow.shadows = LightShadows.None;
            }
            glow.transform.position = at;
            glow.color = c;
            glow.range = rangeM;
            glow.intensity = intensity * (0.85f + Random.value * 0.3f);
        }

        /// <summary>
        /// Counts the swing before any check, lazily fills me and model, then does nothing unless
        /// the holder is alive and the model is built.
        /// </summary>
        public override void OnSwing(MC_MeleeRuntime rt)
        {
            swings++;
            if (me == null)
            {
                me = rt.Holder;
            }
            if (model == null)
            {
                model = GetComponent<MC_MeleeModel>();
            }
            if (!Alive(me) || model == null || model.Built == null)
            {
                return;
            }
            switch (kind)
            {
                case Odm:
                    // A burst of gas from the hand.
                    if (Fx)
                    {
                        MC_Weapons4Fx.Gas(
                            model.Built.TransformPoint(new Vector3(0f, 0.12f, 0.07f)), 0.3f);
                    }
                    break;
                case DragonSlayer:
                    // Swings, then finds the ground.
                    rt.Run(Quake(rt, swings % 3 == 0));
                    break;
                case Chainsaw:
                    // Each swing revs the chainsaw for 0.6 s. TickChainsaw only uses this after
                    // the transformation.
                    revUntil = Time.time + 0.6f;
                    break;
                case InvertedSpear:
                    // A swing breaks an enemy domain the holder stands inside.
                    CancelDomain();
                    break;
                case PlayfulCloud:
                    // Every third swing unfolds the staff, unless another routine holds busy.
                    if (swings % 3 == 0 && !busy)
                    {
                        rt.Run(Unfold(rt));
                    }
                    break;
            }
        }

        /// <summary>
        /// A hit's multiplier 1.2 becomes 1.62 once the saw is transformed. Other kinds leave hits
        /// unchanged.
        /// </summary>
        public override void Modify(MC_MeleeHit h)
        {
            // The revved chainsaw cuts harder.
            if (kind == Chainsaw && transformed)
            {
                h.mult *= 1.35f;
            }
        }

        /// <summary>
        /// Returns 0.6 for YoYo during the 4 s after Godspeed starts, 0.25 for a transformed
        /// chainsaw, and 0 otherwise.
        /// </summary>
        public override float SpeedBonus(MC_MeleeRuntime rt)
        {
            return kind == YoYo && Time.time < godUntil ? 0.6f
                : kind == Chainsaw && transformed ? 0.25f : 0f;
        }

        /// <summary>
        /// Needs a target, a runtime and a living holder. The hit direction is flattened and falls
        /// back to the runtime's target direction when its flat length is under 0.1, for example on
        /// a hit straight down.
        /// </summary>
        public override void OnHit(MC_MeleeHit h)
        {
            if (h.target == null || h.rt == null || !Alive(me))
            {
                return;
            }
            DataHandler t = h.target;
            Vector3 dir = MC_UnitOps.Flat(h.dir);
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = h.rt.ToTarget;
            }
            dir.Normalize();

            switch (kind)
            {
                case PlayfulCloud:
                    // Heavy hits only, and only when effects are on.
                    if (h.heavy && Fx)
                    {
                        RawForce(h.point, 2.4f);
                    }
                    break;
                case DragonSlayer:
                    // Effects and a heavy-hit stun happen after the runtime's hit, with no extra
                    // damage.
                    ArmourSparks(h, dir);
                    break;
                case Murasame:
                    // May start a curse on the struck target, limited by the curse timer and the
                    // cursed set.
                    TryCurse(h.rt, t, h.point);
                    break;
                case Chainsaw:
                    SawHit(h, dir);
                    break;
                case InvertedSpear:
                    // Strips buffs from the struck target and breaks domains near it.
                    Dispel(h.rt, t, h.point, dir);
                    break;
            }
        }

        /// <summary>
        /// Dead targets are skipped, so routines can call this after waiting without checking
        /// again. The impact effect is placed at the target's rig, not at a hit point.
        /// </summary>
        private void Strike(MC_MeleeRuntime rt, DataHandler t, float damage,
            Vector3 dir, string what, Color c, float size)
        {
            if (!Alive(t))
            {
                return;
            }
            rt.Hurt(t, damage, dir, what);
            if (Fx)
            {
                MC_ImpactKit.Hit(t, t.mainRig.position, dir, size, MC_Element.Air, c, null);
            }
        }

        /// <summary>
        /// Stuns first and then pushes. A direction whose flat length is under 0.1 is replaced by
        /// world forward, so the push still has a horizontal part.
        /// </summary>
        private static void Down(DataHandler t, Vector3 dir, float seconds,
            float push, float up)
        {
            if (!Alive(t))
            {
                return;
            }
            MC_HeroKits.Stun(t, seconds);
            Vector3 d = MC_UnitOps.Flat(dir);
            d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
            MC_UnitOps.Impulse(t, d * push + Vector3.up * up);
        }

        // Every enemy within a radius of a point.
        private int HitRadius(MC_MeleeRuntime rt, Vector3 centre, float radius,
            float damage, string what, Color c, float push, float up, float stun)
        {
            // Distance is measured in full 3D from the centre, so a unit far above or below is
            // missed. The earthsplitter, by contrast, measures on the flat. Returns how many units
            // were struck.
            int hit = 0;
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!Alive(t) || t.team == me.team)
                {
                    continue;
                }
                Vector3 d = t.mainRig.position - centre;
                if (d.magnitude > radius)
                {
                    continue;
                }
                Vector3 dir = MC_UnitOps.Flat(d);
                // A unit standing on the centre has no usable flat direction and is pushed along
                // the runtime's target direction instead.
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : rt.ToTarget;

                // Only the Strike runs inside the scope opened from the centre with the radius
                // plus 0.5. The scope closes before the stun and push.
                using (MC_ContactLink.From(centre, radius + 0.5f))
                {
                    Strike(rt, t, damage, dir, what, c, 0.5f);
                }
                // A positive stun goes through Down, which also replaces a degenerate direction.
                // Zero gives a plain impulse.
                if (stun > 0f)
                {
                    Down(t, dir, stun, push, up);
                }
                else
                {
                    MC_UnitOps.Impulse(t, dir * push + Vector3.up * up);
                }
                hit++;
            }
            return hit;
        }

        /// <summary>
        /// Picks by current health, not maximum. Ties keep the unit met first, and a unit whose
        /// health is not above zero is never chosen. Returns null when no living enemy is within
        /// reach.
        /// </summary>
        private DataHandler Strongest(float within)
        {
            DataHandler best = null;
            float bh = 0f;
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!Alive(t) || t.team == me.team)
                {
                    continue;
                }
                if ((t.mainRig.position - me.mainRig.position).magnitude > within)
                {
                    continue;
                }
                if (t.health > bh)
                {
                    bh = t.health;
                    best = t;
                }
            }
            return best;
        }

        // Every renderer under the model. Toggling .enabled costs nothing next
        // to Destroy-and-rebuild every time the handle leaves the hand.
        private readonly List<MeshRenderer> shown = new List<MeshRenderer>();

        /// <summary>
        /// Hiding saves only the renderers that were enabled at that moment, so restoring does not
        /// switch on any that were deliberately off. Each direction runs only from the opposite
        /// state, so repeated calls do nothing. Restoring skips entries destroyed in the meantime.
        /// </summary>
        private void SetShown(bool on)
        {
            if (model == null || model.Built == null)
            {
                return;
            }
            if (!on && !hidden)
            {
                MeshRenderer[] rz = model.Built.GetComponentsInChildren<MeshRenderer>();
                shown.Clear();
                for (int i = 0; i < rz.Length; i++)
                {
                    if (rz[i].enabled)
                    {
                        shown.Add(rz[i]);
                        rz[i].enabled = false;
                    }
                }
                hidden = true;
            }
            else if (on && hidden)
            {
                for (int i = 0; i < shown.Count; i++)
                {
                    if (shown[i] != null)
                    {
                        shown[i].enabled = true;
                    }
                }
                shown.Clear();
                hidden = false;
            }
        }

        // ---------------------------------------------------------------- flyers

        private static IEnumerator Step(IEnumerator it)
        {
            // Re-yields every value of the inner routine. An outer routine that yields Step(x)
            // therefore runs x to its end before going on, and waits yielded inside x pass through
            // to whatever drives the outer routine.
            while (it.MoveNext())
            {
                yield return it.Current;
            }
        }

        // A scene-detached copy of the pet's own melee model, shown only while
        // it is away from the hand.
        private GameObject MakeClone()
        {
            // The copy is taken from the built model, so it matches the held look. The trail child
            // and the light that Light adds are stripped so they do not follow the thrown copy.
            GameObject clone = Object.Instantiate(model.Built.gameObject);
            clone.name = "MC_W4Thrown";
            string[] strip = new string[] { "MC_ModelTrail", "MC_W4Light" };
            for (int i = 0; i < strip.Length; i++)
            {
                Transform extra = clone.transform.Find(strip[i]);
                if (extra != null)
                {
                    Object.Destroy(extra.gameObject);
                }
            }
            clone.transform.SetParent(null, true);
            // Setting the copy's local scale to the model's world scale keeps its size the same
            // once it has no parent.
            clone.transform.localScale = model.Built.lossyScale;
            // Tracked in junk so OnDestroy removes it if the throw never finishes. Routines remove
            // it from junk when they destroy or hand it off themselves.
            junk.Add(clone);
            return clone;
        }

        private readonly List<GameObject> junk = new List<GameObject>();
        private readonly List<MC_Rope> ropes = new List<MC_Rope>();

        /// <summary>
        /// Every rope made through here is registered so OnDestroy can destroy any still out.
        /// </summary>
        private MC_Rope NewRope(Color colour, float width, int points,
            MC_Rope.HeadStyle head, string name)
        {
            MC_Rope r = MC_Rope.Create(colour, width, points, head, name);
            ropes.Add(r);
            return r;
        }

        /// <summary>
        /// Destroys the rope and unregisters it. A null rope is ignored.
        /// </summary>
        private void DropRope(MC_Rope r)
        {
            if (r != null)
            {
                r.Destroy();
                ropes.Remove(r);
            }
        }

        // Distance from a point to a segment.
        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            // Projects p onto the segment and clamps to its ends. For a from (0,0,0) and b at
            // (10,0,0): p at (4,3,0) gives u 0.4, closest (4,0,0), distance 3. p at (-2,1,0)
            // clamps u to 0, giving √5 ≈ 2.24. A segment shorter than 0.01 is treated as the point
            // a.
            Vector3 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            float u = lenSq > 0.0001f
                ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / lenSq) : 0f;
            return (p - (a + ab * u)).magnitude;
        }

        // ------------------------------------------------------------ Chains

        private void DowseSwing()
        {
            // Takes the pendulum over from its MC_Swing component by disabling it, then sets the
            // rotation directly each frame.
            if (model == null || model.Built == null)
            {
                return;
            }
            Transform swing = model.Built.Find("MC_Dowse");
            if (swing == null)
            {
                return;
            }
            MC_Swing s = swing.GetComponent<MC_Swing>();
            if (s != null && s.enabled)
            {
                s.enabled = false;
            }
            // Hangs down, leaning toward the dowsed target in battle.
            Vector3 want = Vector3.down;
            if (me != null && Alive(dowseTarget) && MC_Battle.InBattleNow())
            {
                Vector3 toward = MC_UnitOps.Flat(dowseTarget.mainRig.position - me.mainRig.position);
                if (toward.sqrMagnitude > 0.01f)
                {
                    // Mixes 0.8 of straight down with 0.6 ± 0.15 of the flat direction to the
                    // target, wobbling at 6 radians per second, then normalizes, so the weight
                    // leans and sways without pointing level.
                    want = (Vector3.down * 0.8f + toward.normalized
                        * (0.6f + 0.15f * Mathf.Sin(Time.time * 6f))).normalized;
                }
            }
            // Moves a fraction dt × 6 of the way each frame, about 0.1 per frame at 60 fps.
            // Without this the pendulum would snap between poses.
            dowseDir = Vector3.Slerp(dowseDir, want, Mathf.Clamp01(Time.deltaTime * 6f)).normalized;
            swing.rotation = Quaternion.FromToRotation(Vector3.down, dowseDir);
        }

        private Vector3 dowseDir = Vector3.down;

        /// <summary>
        /// Marks the target, waits 0.25 s, throws a chain to it, then locks it for secs while rings
        /// and anchor chains are redrawn each frame, and finally reels in. Each exit after busy is
        /// set restores the held chain and clears busy.
        /// </summary>
        private IEnumerator ChainJail(MC_MeleeRuntime rt, DataHandler t)
        {
            DataHandler self = rt.Holder;
            if (!Alive(t) || !Alive(self))
            {
                yield break;
            }
            busy = true;
            Color gold = MC_Weapons4Fx.Gold;
            Transform chain = model.Built.Find("MC_Chain");
            if (chain != null)
            {
                // The held chain is hidden while the thrown rope stands in for it.
                chain.gameObject.SetActive(false);
            }
            if (Fx)
            {
                MC_FloatText.Show(t.mainRig.transform, "LOCKED ON", gold);
                MC_FxRework.Ring(MC_GrappleKit.Chest(t), Vector3.up, gold, 0.4f, 1.5f, 0.35f);
            }
            // The target or holder can die during the wait, so both are checked again before
            // anything is built.
            yield return new WaitForSeconds(0.25f);
            if (!Alive(t) || !Alive(self))
            {
                if (chain != null)
                {
                    chain.gameObject.SetActive(true);
                }
                busy = false;
                yield break;
            }

            MC_Rope rope = NewRope(gold, 0.1f, 18, MC_Rope.HeadStyle.Weight, "MC_ChainJail");
            MC_Weapons4Fx.ChainSkin(rope.Line, gold, 0.1f);
            // The rope's stock head children are removed back to front, because destroying by
            // index while counting up would skip entries. The blade tip replaces them.
            for (int i = rope.Head.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(rope.Head.GetChild(i).gameObject);
            }
            if (jailTip == null)
            {
                jailTip = MC_Weapons2Model.Turned(MC_ModelKit.Blade(
                    0f, 0.34f, 0.045f, 0.015f, 0.00f, true, false), 90f, Vector3.zero);
            }
            GameObject tipGo = new GameObject("MC_JailTip");
            tipGo.transform.SetParent(rope.Head, false);
            tipGo.AddComponent<MeshFilter>().sharedMesh = jailTip;
            tipGo.AddComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(gold, true);
            // Reads the hand on each call, so the rope follows the holder's animation.
            System.Func<Vector3> hand = () => { return MC_GrappleKit.Hand(self); };
            Vector3 last = MC_GrappleKit.Chest(t);
            // Keeps the last living chest position, so the rope still has a goal after the target
            // dies mid-throw.
            System.Func<Vector3> goal = () =>
            {
                if (Alive(t))
                {
                    last = MC_GrappleKit.Chest(t);
                }
                return last;
            };
            // Waits for the whole throw before checking the outcome.
            yield return Step(MC_GrappleKit.Throw(rope, hand, goal, 44f, 0.2f));
            if (!Alive(t) || !Alive(self))
            {
                // Reels in from the rope head, or from the hand when the head is gone.
                yield return Step(MC_GrappleKit.Retract(rope, hand, rope.Head != null ? rope.Head.position : hand(), 0.15f));
                ropes.Remove(rope);
                if (chain != null)
                {
                    chain.gameObject.SetActive(true);
                }
                busy = false;
                yield break;
            }
            // Power 100 gives 2.4 s, power 300 gives 7.2 s clamped to 6, and power 20 gives 0.48 s
            // raised to 1.
            float secs = Mathf.Clamp(2.4f * P, 1f, 6f);
            Vector3 away = MC_UnitOps.Flat(t.mainRig.position - self.mainRig.position).normalized;
            using (MC_ContactLink.From(MC_GrappleKit.Chest(t), 1.5f))
            {
                // Initial hit of 0.8 × weapon damage × P, pushed along the flat line from holder
                // to target.
                Strike(rt, t, rt.WeaponDamage * 0.8f * P, away, "Chain Jail", gold, 0.5f);
            }
            MC_HeroKits.Stun(t, secs);
            // The ?. skips the buff when no MC_TimedBuff is returned.
            MC_TimedBuff.For(t)?.Set("mc_w4_jail", 0.02f, -0.9f, 0f, secs);
            if (t.unit != null)
            {
                // Reuses a silence component already on the unit. The Max only extends an existing
                // silence, never shortens it.
                MC_Silenced silence = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                silence.until = Mathf.Max(silence.until, Time.time + secs);
            }
            MC_StatusRunner.Mark(t, secs, new Color(1f, 0.8f, 0.3f, 0.9f));

            Vector3 centre = MC_GrappleKit.Chest(t);
            // Sizes the seal, rings and anchors to the jailed unit, with a floor of 0.6.
            float scale = Mathf.Max(0.6f, t.mainRig.transform.lossyScale.y);
            if (Fx)
            {
                MC_FloatText.Show(t.mainRig.transform, "CHAKRA LOCKED", gold);
                MC_Weapons4Fx.Seal(MC_PFx.Ground(t.mainRig.position), gold,
                    2.2f * scale, secs + 0.4f);
                MC_FxStyle.Impact(centre, gold, 1.1f, away, MC_FxStyle.Family.Summoning);
                // The pillar is left out in the Cel look.
                if (!MC_Weapons4Fx.Cel)
                {
                    MC_FxPlus.Pillar(MC_PFx.Ground(t.mainRig.position), gold, 0.7f * scale, 5f, 0.7f);
                }
                MC_CamShake.Shake(0.15f, 0.15f);
            }

            // Rings of chain turning around their chest.
            LineRenderer[] rings = new LineRenderer[3];
            // Each ring is a closed 28-point world-space line. It is tracked in junk so OnDestroy
            // removes it if the jail is cut short.
            for (int k = 0; k < rings.Length; k++)
            {
                rings[k] = MC_Vfx.Line("MC_JailRing", gold, 0.10f, 28);
                rings[k].loop = true;
                rings[k].useWorldSpace = true;
                MC_Weapons4Fx.ChainSkin(rings[k], gold, 0.10f);
                junk.Add(rings[k].gameObject);
                MC_Tools2.Keep(rings[k].gameObject, secs + 3f);
            }
            // Anchor chains from the ground around them.
            MC_Rope[] anchors = new MC_Rope[4];
            Vector3[] anchorAt = new Vector3[4];
            for (int k = 0; k < anchors.Length; k++)
            {
                anchors[k] = NewRope(gold, 0.10f, 10, MC_Rope.HeadStyle.None, "MC_JailChain");
                MC_Weapons4Fx.ChainSkin(anchors[k].Line, gold, 0.10f);
                // Anchors sit at 45, 135, 225 and 315 degrees, 3.2 × scale out and dropped to the
                // ground. At scale 1 each is about 2.26 m along both x and z from the target.
                float a = (45f + k * 90f) * Mathf.Deg2Rad;
                anchorAt[k] = MC_PFx.Ground(t.mainRig.position +
                    new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.2f * scale);
                if (Fx)
                {
                    MC_Vfx.Burst(anchorAt[k], gold, 5, 3f, 0.15f, 0.4f, 0.6f, 0.1f);
                }
            }

            float jt0 = Time.time;
            // Ends early when either side dies, and the teardown below still runs.
            while (Time.time < jt0 + secs && Alive(t) && Alive(self))
            {
                float u = (Time.time - jt0) / secs;
                centre = MC_GrappleKit.Chest(t);
                rope.Lay(hand(), centre, 0.03f, 0f, 0f);
                float spin = Time.time * 90f;
                for (int k = 0; k < rings.Length; k++)
                {
                    // The radius shrinks from 0.78 to 0.5 over the jail, and each later ring is
                    // 12% smaller. At the start the rings are 0.78, 0.686 and 0.593. At the end
                    // they are 0.5, 0.44 and 0.38, all times scale.
                    float r = (0.78f - 0.28f * u) * scale * (1f - 0.12f * k);
                    // Ring 0 tilts (-38, spin, 22), ring 1 stays level at spin + 120, and ring 2
                    // tilts (38, spin + 240, -22). Spin advances 90 degrees a second, and rings
                    // sit -0.38, 0 and +0.38 × scale from the chest.
                    Quaternion tilt = Quaternion.Euler((k - 1) * 38f, spin + k * 120f, (k - 1) * 22f * -1f);
                    for (int i = 0; i < 28; i++)
                    {
                        // 28 points are spread evenly around the circle, about 12.86 degrees
                        // apart. loop closes the last point to the first.
                        float a = i / 28f * Mathf.PI * 2f;
                        rings[k].SetPosition(i, centre + tilt *
                            new Vector3(Mathf.Cos(a) * r, (k - 1) * 0.38f * scale, Mathf.Sin(a) * r));
                    }
                }
                for (int k = 0; k < anchors.Length; k++)
                {
                    anchors[k].Lay(centre, anchorAt[k], 0.02f, 0f, 0f);
                }
                yield return null;
            }
            // Rings and anchors go as soon as the hold ends, before the final burst and the
            // reel-in.
            for (int k = 0; k < rings.Length; k++)
            {
                if (rings[k] != null)
                {
                    Object.Destroy(rings[k].gameObject);
                }
            }
            for (int k = 0; k < anchors.Length; k++)
            {
                DropRope(anchors[k]);
            }
            if (Fx)
            {
                MC_Vfx.Burst(centre, gold, 18, 7f, 0.18f, 0.6f, 0.8f, 0.4f);
                MC_FxPlus.Streaks(centre, gold, 12, 9f, 0.5f, 0.08f, 1f);
            }
            yield return Step(MC_GrappleKit.Retract(rope, hand, rope.Head != null ? rope.Head.position : hand(), 0.2f));
            ropes.Remove(rope);
            if (chain != null)
            {
                chain.gameObject.SetActive(true);
            }
            busy = false;
        }

        // -------------------------------------------------------------- YoYo

        private IEnumerator YoYoThrow(MC_MeleeRuntime rt, DataHandler t)
        {
            // Throws a copy of the model at the target, strikes, orbits it for 0.6 s cutting what
            // it passes, reels back and restores the held model. The string follows the hidden
            // model's tip throughout.
            DataHandler self = rt.Holder;
            if (!Alive(t) || !Alive(self) || model.Built == null)
            {
                yield break;
            }
            busy = true;
            Color blue = model.Colour1;
            Vector3 from = model.Built.TransformPoint(new Vector3(0f, 0.34f, 0f));
            GameObject yo = MakeClone();
            Transform yt = yo.transform;
            // The held model is hidden while the copy flies, but its transform still moves, so
            // hand() keeps tracking the finger.
            SetShown(false);
            MC_Rope str = NewRope(new Color(0.92f, 0.94f, 1f), 0.025f, 14, MC_Rope.HeadStyle.None, "MC_YoYoString");
            System.Func<Vector3> hand = () => { return model.Built.TransformPoint(new Vector3(0f, 0.96f, 0f)); };
            float spin = 0f;
            float nextArc = 0f;
            Vector3 pos = from;

            Vector3 last = MC_GrappleKit.Chest(t);
            float dist = Vector3.Distance(from, last);
            // Flight time is distance / 30, clamped. 9 m gives 0.3 s, 3 m gives 0.1 raised to
            // 0.15, and 30 m gives 1 capped at 0.7.
            float time = Mathf.Clamp(dist / 30f, 0.15f, 0.7f);
            float u = 0f;
            while (u < time && yo != null && Alive(self))
            {
                u += Time.deltaTime;
                float p = Mathf.Clamp01(u / time);
                if (Alive(t))
                {
                    last = MC_GrappleKit.Chest(t);
                }
                // Smoothstep easing p²(3 − 2p) plus a sine hop. At p = 0.5 the copy is halfway
                // along and 0.4 m above the straight line. At both ends the hop is zero.
                pos = Vector3.Lerp(from, last, p * p * (3f - 2f * p)) +
                    Vector3.up * Mathf.Sin(p * Mathf.PI) * 0.4f;
                spin += 1000f * Time.deltaTime;
                yt.position = pos;
                yt.rotation = Quaternion.Euler(spin, 0f, 0f);
                str.Lay(hand(), pos, 0.05f, 0f, 0f);
                StringArcs(hand(), pos, blue, ref nextArc);
                yield return null;
            }

            // The strike needs a living target, but the impact effects and the orbit run even if
            // it died in flight.
            if (yo != null && Alive(self))
            {
                Vector3 dir = MC_UnitOps.Flat(last - self.mainRig.position).normalized;
                if (Alive(t))
                {
                    using (MC_ContactLink.From(pos, 1.5f))
                    {
                        Strike(rt, t, rt.WeaponDamage * 1.2f * P, dir, "Yo-yo", blue, 0.6f);
                    }
                    Down(t, dir, 0.45f, 5f, 1.5f);
                }
                if (Fx)
                {
                    MC_FxStyle.Impact(pos, blue, 0.9f, dir, MC_FxStyle.Family.Summoning);
                    MC_Vfx.Lightning(pos, pos + Random.onUnitSphere * 1.2f, Color.white, 0.06f, 0.15f, 5, 0.3f);
                }
                // Orbits the target, widening, cutting what it passes.
                float orbit = 0f;
                float nextCut = 0f;
                float ot0 = Time.time;
                // 720 degrees a second over 0.6 s is 432 degrees, about 1.2 turns. The radius
                // widens from 0.5 to 1.5, and the orbit keeps circling the last chest position
                // after a death.
                while (Time.time < ot0 + 0.6f && yo != null && Alive(self))
                {
                    orbit += 720f * Time.deltaTime;
                    Vector3 chest = Alive(t) ? MC_GrappleKit.Chest(t) : last;
                    last = chest;
                    float radiusO = Mathf.Lerp(0.5f, 1.5f,
                        (Time.time - ot0) / 0.6f);
                    pos = chest + new Vector3(Mathf.Cos(orbit * Mathf.Deg2Rad), 0.1f,
                        Mathf.Sin(orbit * Mathf.Deg2Rad)) * radiusO;
                    spin += 1000f * Time.deltaTime;
                    yt.position = pos;
                    yt.rotation = Quaternion.Euler(spin, 0f, 0f);
                    str.Lay(hand(), pos, 0.05f, 0f, 0f);
                    StringArcs(hand(), pos, blue, ref nextArc);
                    // Cuts every 0.2 s, so about three area hits of 0.4 × weapon damage × P within
                    // 1.3 × S. They can strike the original target again and anyone near it, with
                    // no stun.
                    if (Time.time >= nextCut)
                    {
                        nextCut = Time.time + 0.2f;
                        HitRadius(rt, pos, 1.3f * S, rt.WeaponDamage * 0.4f * P, "Yo-yo", blue, 1.5f, 0.3f, 0f);
                    }
                    yield return null;
                }
            }

            // Reel back and get back on the finger.
            Vector3 start = pos;
            float back = 0f;
            // distance / 30 clamped to 0.15–0.6 s. A 12 m reel takes 0.4 s.
            float backTime = Mathf.Clamp(Vector3.Distance(start, hand()) / 30f, 0.15f, 0.6f);
            while (back < backTime && yo != null && Alive(self))
            {
                back += Time.deltaTime;
                // The end point is read again each frame, so the copy lands on a hand that moved
                // during the reel.
                pos = Vector3.Lerp(start, hand(), back / backTime);
                spin += 1000f * Time.deltaTime;
                yt.position = pos;
                yt.rotation = Quaternion.Euler(spin, 0f, 0f);
                str.Lay(hand(), pos, 0.05f, 0f, 0f);
                yield return null;
            }
            // Cleanup runs even when the holder died, so the held model comes back and busy
            // clears.
            if (yo != null)
            {
                Object.Destroy(yo);
                junk.Remove(yo);
            }
            DropRope(str);
            SetShown(true);
            busy = false;
        }

        // Small forks of lightning along the string while the yo-yo flies.
        private void StringArcs(Vector3 a, Vector3 b, Color blue, ref float nextArc)
        {
            // nextArc is the caller's local, passed by ref, so each throw has its own 0.07 s
            // throttle. A fork starts in the first 70% of the string and ends 25% further on plus
            // jitter, so at most at 95%, short of the yo-yo.
            if (!Fx || Time.time < nextArc)
            {
                return;
            }
            nextArc = Time.time + 0.07f;
            float p = Random.value * 0.7f;
            Vector3 fork = Vector3.Lerp(a, b, p);
            Vector3 to = Vector3.Lerp(a, b, p + 0.25f) + Random.onUnitSphere * 0.25f;
            MC_FxStyle.Lightning(fork, to, blue, 0.05f, MC_FxStyle.Family.Summoning);
        }

        // Blinks from enemy to enemy, striking each once.
        private IEnumerator Godspeed(MC_MeleeRuntime rt)
        {
            // After a 0.3 s wind-up, makes up to four blinks, each to the nearest enemy not yet
            // struck. Distance is measured from where the holder stands after the previous blink,
            // so the chain works outward through a crowd.
            DataHandler self = rt.Holder;
            if (!Alive(self))
            {
                yield break;
            }
            busy = true;
            Color blue = model.Colour1;
            // The speed bonus lasts 4 s, counted from the start of the wind-up.
            godUntil = Time.time + 4f;

            if (Fx)
            {
                MC_FxStyle.Aura(self.mainRig.transform, blue, 4f, MC_FxStyle.Family.Summoning);
                MC_FloatText.Show(self.mainRig.transform, "GODSPEED", blue);
                MC_Vfx.Flash(self.mainRig.position + Vector3.up, blue, 8f, 4f, 0.25f);
                MC_CamShake.Shake(0.12f, 0.12f);
            }
            yield return new WaitForSeconds(0.3f);

            HashSet<DataHandler> done = new HashSet<DataHandler>();
            for (int i = 0; i < 4 && Alive(self); i++)
            {
                DataHandler t = null;
                // Starting the best distance at the range means only enemies closer than
                // Range(18f) can be picked. When none are left the loop stops early.
                float bestD = Range(18f);
                foreach (DataHandler u in MC_PFx.Units())
                {
                    if (!Alive(u) || u.team == self.team || done.Contains(u))
                    {
                        continue;
                    }
                    float d = (u.mainRig.position - self.mainRig.position).magnitude;
                    if (d < bestD)
                    {
                        bestD = d;
                        t = u;
                    }
                }
                if (t == null)
                {
                    break;
                }
                done.Add(t);
                Vector3 from = self.mainRig.position + Vector3.up;
                Vector3 dir = MC_UnitOps.Flat(t.mainRig.position - self.mainRig.position).normalized;
                if (Fx)
                {
                    MC_FxPlus.GhostUnit(self.unit, Vector3.zero, blue, 0.4f);
                }
                // The argument is a displacement. The holder lands 1.4 m short of the target, on
                // the flat line from their old position.
                MC_UnitOps.Teleport(self, t.mainRig.position - dir * 1.4f - self.mainRig.position);
                if (Fx)
                {
                    MC_FxStyle.Lightning(from, self.mainRig.position + Vector3.up, blue, 0.2f, MC_FxStyle.Family.Summoning);
                    MC_FxStyle.Lightning(from + Vector3.up * 0.2f, self.mainRig.position + Vector3.up,
                        Color.white, 0.08f, MC_FxStyle.Family.Summoning);
                }
                if (Alive(t))
                {
                    Strike(rt, t, rt.WeaponDamage * 1.1f * P, dir, "Godspeed", blue, 0.6f);
                    Down(t, dir, 0.3f, 3f, 1f);
                    if (Fx)
                    {
                        MC_FxStyle.Impact(t.mainRig.position + Vector3.up, blue, 1f, dir, MC_FxStyle.Family.Summoning);
                    }
                }
                yield return new WaitForSeconds(0.14f);
            }
            // busy clears whether the blinks ran out or the holder died.
            busy = false;
        }

        // --------------------------------------------------------------- ODM

        private IEnumerator OdmRoutine(MC_MeleeRuntime rt, DataHandler t)
        {
            // The right hook flies to the target's chest, the left to a solid point above it. The
            // holder then reels in on the right rope, spins, and both ropes retract.
            DataHandler self = rt.Holder;
            if (!Alive(t) || !Alive(self))
            {
                yield break;
            }
            busy = true;
            System.Func<Vector3> handR = () => { return MC_GrappleKit.Hand(self); };
            System.Func<Vector3> handL = () =>
            {
                return self.leftHand != null ? self.leftHand.position : MC_GrappleKit.Hand(self);
            };
            Vector3 a = MC_GrappleKit.Chest(t);
            Color steel = new Color(0.75f, 0.78f, 0.82f);
            MC_Rope rR = NewRope(steel, 0.035f, 14, MC_Rope.HeadStyle.Hook, "MC_OdmR");
            MC_Rope rL = NewRope(steel, 0.035f, 14, MC_Rope.HeadStyle.Hook, "MC_OdmL");
            Vector3 anchorL = a;
            // The left hook looks for something solid above the target.
            MC_GrappleKit.Anchor anchor = MC_GrappleKit.Find(self, handL(), a + Vector3.up * 3.5f - handL(), Range(18f) + 6f, false, true, 10f);
            if (anchor.Found && Vector3.Distance(anchor.Point, a) < 9f)
            {
                anchorL = anchor.Point;
            }
            Vector3 lastR = a;
            // Keeps the last living chest position, the same way ChainJail's goal does.
            System.Func<Vector3> goalR = () =>
            {
                if (Alive(t))
                {
                    lastR = MC_GrappleKit.Chest(t);
                }
                return lastR;
            };
            // Both hooks fly out at 60 m/s until they reach their goals.
            Vector3 pR = handR();
            Vector3 pL = handL();
            float otTop = Time.time;
            // Both heads advance 60 × dt, about 1 m a frame at 60 fps. The loop gives up after 1.2
            // s and otherwise stops once both arrive.
            while (Time.time < otTop + 1.2f && Alive(self))
            {
                float stepM = 60f * Time.deltaTime;
                Vector3 goal = goalR();
                // Snapping to the goal once it is within one step stops the head from overshooting
                // and jittering about the target.
                bool reachedR = Vector3.Distance(pR, goal) <= stepM;
                pR = reachedR ? goal : pR + (goal - pR).normalized * stepM;
                bool reachedL = Vector3.Distance(pL, anchorL) <= stepM;
                pL = reachedL ? anchorL : pL + (anchorL - pL).normalized * stepM;
                // The fade value passed to Lay falls from 0.2 at launch to 0 after a third of a
                // second.
                float fade = 0.2f * Mathf.Clamp01(1f - (Time.time - otTop) * 3f);
                rR.Lay(handR(), pR, 0.06f, fade, Time.time * 30f);
                rL.Lay(handL(), pL, 0.06f, fade, Time.time * 30f + 1f);
                if (reachedR && reachedL)
                {
                    break;
                }
                yield return null;
            }

            if (Alive(self))
            {
                if (Fx)
                {
                    MC_Weapons4Fx.Sparks(pR, 6, 5f);
                    MC_Weapons4Fx.Sparks(pL, 6, 5f);
                }
                float nextGas = 0f;
                // Passed to ReelSelf as its hand source. Each call also re-lays the left rope to
                // its anchor and may vent gas, then returns the right-hand point.
                System.Func<Vector3> hook = () =>
                {
                    rL.Lay(handL(), anchorL, 0.02f, 0f, 0f);
                    // Gas vents in short timed bursts while the ride is on.
                    if (Fx && Time.time >= nextGas && Alive(self))
                    {
                        nextGas = Time.time + 0.07f;
                        Vector3 hilt = self.mainRig.position + Vector3.up * 0.8f;
                        Vector3 side = self.mainRig.transform.right * 0.28f;
                        MC_Weapons4Fx.Gas(hilt + side, 0.4f);
                        MC_Weapons4Fx.Gas(hilt - side, 0.4f);
                    }
                    return handR();
                };
                if (Fx)
                {
                    MC_Vfx.Trail(self.mainRig.transform, new Color(1f, 1f, 1f, 0.5f), 0.4f, 0.3f, 2f);
                }
                // The spin only follows if the holder survived the reel.
                yield return Step(MC_GrappleKit.ReelSelf(self, rR, hook, goalR, 34f, 2.6f, 1.6f));
                if (Alive(self))
                {
                    yield return Step(SpinSlash(rt));
                }
            }
            if (rL != null)
            {
                // The left rope retracts on its own through rt.Run, while this routine waits only
                // for the right one.
                rt.Run(MC_GrappleKit.Retract(rL, handL, rL.Head != null ? rL.Head.position : handL(), 0.15f));
            }
            yield return Step(MC_GrappleKit.Retract(rR, handR, rR.Head != null ? rR.Head.position : handR(), 0.15f));
            ropes.Remove(rR);
            ropes.Remove(rL);
            busy = false;
        }

        private IEnumerator SpinSlash(MC_MeleeRuntime rt)
        {
            // The effects are placed at the start position, but each of the three pulses hits
            // around wherever the holder is then. Pulses are 0.12 s apart, and only the last one
            // stuns, for 0.5 s. All three together deal up to 1.65 × weapon damage × P within 3.4
            // × S.
            Color col = new Color(0.85f, 0.95f, 1f);
            float radius = 3.4f * S;
            Vector3 at = me.mainRig.position + Vector3.up * 0.9f * S;
            if (Fx)
            {
                // One horizontal wave, a tilted second one, a ring and a burst of gas.
                MC_FxStyle.Slash(at, me.mainRig.transform.forward, Vector3.up, radius, 360f, col, 0.3f, -1f,
                    MC_FxStyle.Family.Summoning);
                MC_FxStyle.Slash(at + Vector3.up * 0.2f, me.mainRig.transform.right, Quaternion.Euler(0f, 0f, 28f) * Vector3.up,
                    radius * 0.9f, 360f, col, 0.3f, -1f, MC_FxStyle.Family.Summoning);
                MC_FxRework.Ring(at, Vector3.up, col, radius * 0.3f, radius, 0.3f);
                MC_Weapons4Fx.Gas(at, 0.6f);
            }
            MC_UnitOps.Impulse(me, Vector3.up * 3f);
            for (int i = 0; i < 3; i++)
            {
                if (!Alive(me))
                {
                    yield break;
                }
                HitRadius(rt, me.mainRig.position, radius, rt.WeaponDamage * 0.55f * P, "ODM Spin", col, 4f, 2f, i == 2 ? 0.5f : 0f);
                if (Fx && i > 0)
                {
                    MC_Weapons4Fx.Sparks(me.mainRig.position + Vector3.up, 6, 7f);
                }
                yield return new WaitForSeconds(0.12f);
            }
            if (Fx)
            {
                MC_CamShake.Shake(0.15f, 0.15f);
            }
        }

        // ------------------------------------------------------ Thunder Spear

        // Thrown, sticks in the target and detonates on a fuse.
        private IEnumerator SpearThrow(MC_MeleeRuntime rt, DataHandler t)
        {
            // Throws a copy of the model on an arc that homes on the chest, sticks it into the
            // target on arrival, then hands it to a fuse routine that keeps running after this one
            // has ended.
            DataHandler self = rt.Holder;
            if (!Alive(t) || !Alive(self) || model.Built == null)
            {
                yield break;
            }
            busy = true;
            Color fire = new Color(1f, 0.5f, 0.12f);
            Vector3 from = model.Built.TransformPoint(new Vector3(0f, 0.5f, 0f));
            GameObject spear = MakeClone();
            Transform st = spear.transform;
            SetShown(false);
            // The smoke trail is added only to the thrown copy, tapering from 0.25 × S to nothing
            // over 0.6 s.
            TrailRenderer tr = spear.AddComponent<TrailRenderer>();
            tr.time = 0.6f;
            tr.widthMultiplier = 0.25f * S;
            tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            tr.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, false);
            tr.startColor = new Color(0.55f, 0.55f, 0.55f, 0.7f);
            tr.endColor = new Color(0.2f, 0.2f, 0.2f, 0f);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Vector3 last = MC_GrappleKit.Chest(t);
            float dist = Vector3.Distance(from, last);
            // Flight time is distance / 36, clamped to 0.18–1 s. An 18 m throw takes 0.5 s and
            // peaks 18 × 0.07 = 1.26 m above the straight line.
            float time = Mathf.Clamp(dist / 36f, 0.18f, 1f);
            float u = 0f;
            float nextPuff = 0f;
            Vector3 prev = from;
            while (u < time && spear != null)
            {
                u += Time.deltaTime;
                float p = Mathf.Clamp01(u / time);
                if (Alive(t))
                {
                    last = MC_GrappleKit.Chest(t);
                }
                Vector3 pos = Vector3.Lerp(from, last, p) +
                    Vector3.up * Mathf.Sin(p * Mathf.PI) * dist * 0.07f;
                Vector3 step = pos - prev;
                if (step.sqrMagnitude > 0.000001f)
                {
                    // LookRotation aims the copy's z axis along the step. The extra 90-degree turn
                    // about x brings the model's y axis, its length, onto that line. Very small
                    // steps are skipped, so the facing does not jump.
                    st.rotation = Quaternion.LookRotation(step.normalized) * Quaternion.Euler(90f, 0f, 0f);
                }
                st.position = pos;
                prev = pos;
                if (Fx && Time.time >= nextPuff)
                {
                    nextPuff = Time.time + 0.04f;
                    MC_Vfx.Burst(pos, new Color(0.6f, 0.6f, 0.6f, 0.6f), 2, 1f, 0.3f, 0.7f, -0.05f, 0.05f);
                }
                yield return null;
            }

            // Read before the null check, so the strike decision reflects the end of the flight.
            bool struck = Alive(t);
            Vector3 dir = MC_UnitOps.Flat(last - self.mainRig.position).normalized;
            // Without the copy there is nothing to stick or fuse, so the held model returns and
            // the routine ends.
            if (spear == null)
            {
                SetShown(true);
                busy = false;
                yield break;
            }
            if (struck)
            {
                using (MC_ContactLink.From(MC_GrappleKit.Chest(t), 1.5f))
                {
                    Strike(rt, t, rt.WeaponDamage * 0.5f * P, dir, "Thunder Spear", fire, 0.5f);
                }
                // Parented with the world pose kept, so the spear rides along with the target's
                // torso, or with the rig when there is no torso.
                st.SetParent(t.torso != null ? t.torso : t.mainRig.transform, true);
            }
            if (Fx)
            {
                MC_Weapons4Fx.Sparks(st.position, 8, 6f);
                MC_CamShake.Shake(0.1f, 0.1f);
            }
            // Taken out of junk so this component's OnDestroy does not remove a spear the fuse
            // still owns.
            junk.Remove(spear);
            // Fuse is 1.3 / P: 1.3 s at power 100, 0.65 s at power 200. Blast damage is 2.2 ×
            // weapon damage × P, with radius Range(4.5f) × S. Team, unit, Fx and S are passed as
            // values, so the static fuse reads no fields of this instance.
            MC_KitRunner.Instance.StartCoroutine(SpearFuse(spear, last, 1.3f / P,
                rt.WeaponDamage * 2.2f * P, Range(4.5f) * S, self.team, self.unit, Fx, fire, S));
            SetShown(true);
            busy = false;
        }

        /// <summary>
        /// A red light on the spear blinks at a rate rising from 3 to 14 per second, on for the
        /// positive half of each sine. A glow appears on each switch-on when effects were on at the
        /// throw. If the spear is destroyed early, the loop ends and the blast goes off at its last
        /// known position.
        /// </summary>
        private static IEnumerator SpearFuse(GameObject spear, Vector3 fallback, float fuse,
            float damage, float radius, Landfall.TABS.Team team, Landfall.TABS.Unit by, bool fx,
            Color fire, float scale)
        {
            // A red light on the spear blinks faster and faster until it goes off.
            Light blink = null;
            if (spear != null)
            {
                GameObject l = new GameObject("MC_SpearBlink");
                l.transform.SetParent(spear.transform, false);
                l.transform.localPosition = new Vector3(0f, 0.55f, 0f);
                blink = l.AddComponent<Light>();
                blink.color = new Color(1f, 0.1f, 0.05f);
                blink.range = 3f;
                blink.shadows = LightShadows.None;
            }
            float f0 = Time.time;
            Vector3 pos = fallback;
            bool wasOn = false;
            while (Time.time < f0 + fuse)
            {
                if (spear == null)
                {
                    break;
                }
                pos = spear.transform.position;
                float p = (Time.time - f0) / fuse;
                float rate = Mathf.Lerp(3f, 14f, p);
                bool on = Mathf.Sin(Time.time * rate * Mathf.PI * 2f) > 0f;
                if (blink != null)
                {
                    blink.intensity = on ? 5f : 0f;
                }
                if (on && !wasOn && fx)
                {
                    MC_FxPlus.Glow(spear.transform.TransformPoint(new Vector3(0f, 0.6f, 0f)), new Color(1f, 0.15f, 0.1f), 0.7f, 0.14f, true);
                }
                wasOn = on;
                yield return null;
            }
            if (spear != null)
            {
                Object.Destroy(spear);
            }
            // The explosion runs whether or not the spear still exists, and whether or not effects
            // were on.
            MC_ExplosionHelper.Explode(pos, damage, radius, 250f, null, 1f, null, true, team, by);
            if (fx)
            {
                MC_Weapons4Fx.Blast(pos, radius, fire);
                MC_CamShake.Shake(0.4f, 0.3f);
                MC_Vfx.HitStop(0.04f);
            }
        }

        // ------------------------------------------------------ Dragon Slayer

        // The swing lands as a quake ahead of the wielder; every third swing
        // also splits the ground forward.
        private IEnumerator Quake(MC_MeleeRuntime rt, bool split)
        {
            // Waits 0.3 s after the swing, then hits an area of 3.2 × S centred Range(2.8f) × S
            // ahead along the target direction. A split swing also sends six cracks further
            // forward.
            yield return new WaitForSeconds(0.3f);
            if (!Alive(me))
            {
                yield break;
            }
            Vector3 f = rt.ToTarget;
            float reach = Range(2.8f) * S;
            Vector3 at = MC_PFx.Ground(me.mainRig.position + f * reach);
            // Quake damage is 0.35 × weapon damage × P, with a 0.5 s stun, a push of 5 and a lift
            // of 3.
            HitRadius(rt, at, 3.2f * S, rt.WeaponDamage * 0.35f * P, "Dragon Slayer Quake", Dust, 5f, 3f, 0.5f);
            if (Fx)
            {
                MC_Crush2.Crack(at, 1.4f, 14f);
                MC_FxStyle.Shockwave(at, Dust, 4.5f, 0.45f, MC_FxStyle.Family.Summoning);
                if (MC_Weapons4Fx.Cel)
                {
                    MC_FxStyle.Crack(at, 2.6f, Dust, 1.8f, MC_FxStyle.Family.Summoning);
                }
                MC_Vfx.Burst(at + Vector3.up * 0.2f + f * 0.6f, Dust, 16, 6f, 0.5f, 0.8f, 0.2f, 0.8f);
                MC_CamShake.Shake(0.4f, 0.3f);
            }
            if (!split)
            {
                yield break;
            }
            // Each enemy takes the split at most once, even when several cracks pass under it.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            for (int i = 1; i <= 6; i++)
            {
                if (!Alive(me))
                {
                    yield break;
                }
                // At S = 1 and the default reach, the cracks fall at 4.3, 5.8, 7.3, 8.8, 10.3 and
                // 11.8 m, about 0.06 s apart.
                Vector3 crack = MC_PFx.Ground(me.mainRig.position + f * (reach + i * 1.5f * S));
                // This ground crack is made whether or not effects are on. Only the extra visual
                // is gated.
                MC_Crush2.Crack(crack, 1.1f, 12f);
                if (Fx)
                {
                    MC_Weapons2Fx.Crack(crack, 1.6f, new Color(0.9f, 0.8f, 0.6f), 4);
                }
                foreach (DataHandler o in MC_PFx.Units())
                {
                    if (!Alive(o) || o.team == me.team || hit.Contains(o))
                    {
                        continue;
                    }
                    // Flat distance, so height does not matter, within 1.9 × S of the crack.
                    if (MC_UnitOps.Flat(o.mainRig.position - crack).magnitude < 1.9f * S)
                    {
                        hit.Add(o);
                        using (MC_ContactLink.From(crack, 2.2f * S))
                        {
                            Strike(rt, o, rt.WeaponDamage * 0.6f * P, f, "Dragon Slayer Earthsplitter", Dust, 0.6f);
                        }
                        MC_UnitOps.Impulse(o, f * 3f + Vector3.up * 6f);
                    }
                }
                yield return new WaitForSeconds(0.06f);
            }
            if (Fx)
            {
                MC_CamShake.Shake(0.3f, 0.3f);
            }
        }

        private void ArmourSparks(MC_MeleeHit h, Vector3 dir)
        {
            if (Fx)
            {
                MC_Weapons4Fx.Sparks(h.point, 14, 11f);
                MC_FxStyle.Impact(h.point, new Color(1f, 0.85f, 0.55f), 1.2f, dir, MC_FxStyle.Family.Summoning);
                if (h.heavy)
                {
                    MC_HeroFx.ImpactFrame(h.point, new Color(1f, 0.85f, 0.55f), 0.8f);
                }
            }
            // Heavy hits stun for 0.45 s even with effects off.
            if (h.heavy && Alive(h.target))
            {
                MC_HeroKits.Stun(h.target, 0.45f);
            }
        }

        // --------------------------------------------------------- Excalibur

        // Charges, then channels a beam that slowly turns to follow the target.
        private IEnumerator Morgan(MC_MeleeRuntime rt, DataHandler t)
        {
            // Charges for 1.5 s, fires a beam for 0.8 s that turns toward the target, then fades
            // it out over 0.25 s.
            DataHandler self = rt.Holder;
            if (!Alive(self) || !Alive(t) || model.Built == null)
            {
                yield break;
            }
            busy = true;
            Color gold = new Color(1f, 0.85f, 0.35f);
            // The 2.6 s buff covers the 1.5 s charge, the 0.8 s beam and the 0.25 s fade, 2.55 s
            // in all.
            MC_TimedBuff.For(self)?.Set("mc_w4_channel", 0.05f, 0f, 0.4f, 2.6f);

            System.Func<Vector3> tipAt = () => { return model.Built.TransformPoint(new Vector3(0f, 0.98f, 0f)); };
            Vector3 channelAt = MC_PFx.Ground(self.mainRig.position);
            if (Fx)
            {
                MC_FloatText.Show(self.mainRig.transform, "EXCALIBUR", gold);
                MC_Weapons4Fx.Seal(channelAt, gold, 3f * S, 2.2f);
                MC_FxPlus.Pillar(channelAt, gold, 0.8f * S, 9f, 1.7f);
                MC_Vfx.Stream(model.Built, gold, 60f, 1.5f, 0.2f, 2f, -0.2f, 0.7f);
            }
            float ct0 = Time.time;
            float nextMote = 0f;
            while (Time.time < ct0 + 1.5f && Alive(self))
            {
                float p = (Time.time - ct0) / 1.5f;
                if (Fx)
                {
                    // Over the charge the light grows from range 4 and intensity 2 to range 10 and
                    // intensity 8.
                    Light(model.Built.TransformPoint(new Vector3(0f, 0.6f, 0f)), gold, 4f + 6f * p,
                        2f + 6f * p);
                    if (Time.time >= nextMote)
                    {
                        nextMote = Time.time + 0.06f;
                        MC_FxPlus.Streaks(tipAt() + Random.onUnitSphere * 1.6f, gold, 1, 3f, 0.3f, 0.05f, 0f);
                    }
                }
                yield return null;
            }
            if (!Alive(self))
            {
                busy = false;
                yield break;
            }

            Vector3 from = tipAt();
            // If the target died during the charge, the beam fires along the holder's facing.
            Vector3 dir = (Alive(t) ? MC_GrappleKit.Chest(t) - from : self.mainRig.transform.forward).normalized;
            MC_Weapons4Fx.Beam beam = new MC_Weapons4Fx.Beam(gold, 1.1f * S);
            // At the default range the beam is 30 m long before the map cuts it short.
            float len = Range(26f) + 4f;
            float ft0 = Time.time;
            float nextDamage = 0f;
            float nextShaft = 0f;
            if (Fx)
            {
                MC_CamShake.Shake(0.35f, 0.9f);
                MC_Vfx.Flash(from, Color.white, 10f, 6f, 0.3f);
            }
            while (Time.time < ft0 + 0.8f && Alive(self))
            {
                Vector3 start = tipAt();
                if (Alive(t))
                {
                    Vector3 want = (MC_GrappleKit.Chest(t) - start).normalized;
                    // The beam turns at most 35 degrees a second, so about 28 degrees over the
                    // whole beam. Fast movers can slip out. The 0 keeps the direction at unit
                    // length.
                    dir = Vector3.RotateTowards(dir, want, 35f * Mathf.Deg2Rad * Time.deltaTime, 0f);
                }
                Vector3 end = start + dir * len;
                RaycastHit hit;
                // With a zero mask the raycast is skipped and the beam runs its full length.
                if (MC_GrappleKit.MapMask != 0 && Physics.Raycast(
                    start, dir, out hit, len, MC_GrappleKit.MapMask, QueryTriggerInteraction.Ignore))
                {
                    end = hit.point;
                }
                beam.Tick(start, end, 1f + 0.12f * Mathf.Sin(Time.time * 40f));
                // Damage ticks every 0.1 s, about eight ticks of 0.55 × weapon damage × P over the
                // beam. A unit counts when its chest is within 1.3 × S + 0.4 of the segment, 1.7 m
                // at S = 1.
                if (Time.time >= nextDamage)
                {
                    nextDamage = Time.time + 0.1f;
                    foreach (DataHandler o in MC_PFx.Units())
                    {
                        if (Alive(o) && o.team != self.team && SegDist(MC_GrappleKit.Chest(o), start, end) < 1.3f * S + 0.4f)
                        {
                            using (MC_ContactLink.From(start, end, 1.3f * S + 0.6f))
                            {
                                rt.Hurt(o, rt.WeaponDamage * 0.55f * P, dir, "Excalibur Morgan");
                            }
                            MC_UnitOps.Impulse(o, dir * 1.5f + Vector3.up * 0.3f);
                        }
                    }
                }
                if (Fx && Time.time >= nextShaft)
                {
                    nextShaft = Time.time + 0.14f;
                    MC_FxPlus.Pillar(MC_PFx.Ground(Vector3.Lerp(start, end, Random.value)), gold, 0.3f, 8f, 0.5f);
                    MC_FxStyle.Shockwave(MC_PFx.Ground(end), gold, 2.2f, 0.3f, MC_FxStyle.Family.Summoning);
                    MC_FxPlus.Streaks(end, gold, 4, 7f, 0.4f, 0.07f, 0.5f);
                }
                yield return null;
            }
            float fade = Time.time;
            // The fade is not tied to the holder being alive, so the beam is always cleaned up.
            while (Time.time < fade + 0.25f)
            {
                beam.Fade(1f - (Time.time - fade) / 0.25f);
                yield return null;
            }
            beam.Done();
            if (Fx)
            {
                MC_Vfx.Burst(tipAt(), gold, 14, 5f, 0.2f, 0.7f, -0.2f, 0.4f);
            }
            busy = false;
        }

        // ----------------------------------------------------------- Murasame

        // One curse per target at a time.
        private readonly HashSet<DataHandler> cursed = new HashSet<DataHandler>();
        /// <summary>
        /// One curse gap for this weapon across all targets.
        /// </summary>
        private float nextCurse;

        private void TryCurse(MC_MeleeRuntime rt, DataHandler t, Vector3 point)
        {
            if (Time.time < nextCurse || cursed.Contains(t) || !Alive(t))
            {
                return;
            }
            // Power 100 gives a 3 s curse, with the next allowed 3 + Cool(5f) = 8 s later. Power
            // 300 gives 1 s, raised to 1.5. Power 25 gives 12 s, capped at 8.
            float secs = Mathf.Clamp(3f / P, 1.5f, 8f);
            nextCurse = Time.time + Cool(5f) + secs;
            cursed.Add(t);
            // The set itself is passed, so the static routine can remove the target when it ends.
            // The target stays in the set until then, so the same unit cannot be cursed twice at
            // once.
            MC_KitRunner.Instance.StartCoroutine(Curse(cursed, t, me.unit, point, secs, Fx, S));
        }

        // Dark veins spread from the wound through the body; when the curse
        // runs out the target dies.
        private static IEnumerator Curse(HashSet<DataHandler> set, DataHandler t, Landfall.TABS.Unit by, Vector3 point, float secs, bool fx, float scale)
        {
            // Draws nine veins spreading from the wound through the torso, growing one point per
            // eighth of the timer. If the target is still alive when the timer ends, it takes
            // damage far beyond its health.
            Color red = new Color(0.9f, 0.05f, 0.15f);
            Color ink = new Color(0.08f, 0f, 0.1f);
            Transform torso = t.torso != null ? t.torso : t.mainRig.transform;
            float sc = Mathf.Max(0.6f, t.mainRig.transform.lossyScale.y);
            // Vein paths in torso-local space, each starting at the wound.
            Vector3[][] off = new Vector3[9][];
            // The wound is turned into torso-local space and divided by the unit's scale, then
            // clamped to 0.5. The veins are then rebuilt from the torso pose each frame, so they
            // follow the body.
            Vector3 first = Quaternion.Inverse(torso.rotation) * (point - torso.position) / sc;
            first = Vector3.ClampMagnitude(first, 0.5f);
            for (int i = 0; i < 9; i++)
            {
                off[i] = new Vector3[9];
                Vector3 at = first;
                Vector3 heading = Random.onUnitSphere;
                for (int k = 0; k < 9; k++)
                {
                    off[i][k] = at;
                    // A random walk bent outward by adding a quarter of the current direction from
                    // the centre. Steps are 0.10–0.18 long, and height stays within ±1.1.
                    heading = (heading + Random.onUnitSphere * 0.7f + at.normalized * 0.25f).normalized;
                    at += heading * Random.Range(0.10f, 0.18f);
                    at.y = Mathf.Clamp(at.y, -1.1f, 1.1f);
                }
            }
            LineRenderer[] black = new LineRenderer[9];
            LineRenderer[] glowLines = new LineRenderer[9];
            try
            {
                for (int k = 0; k < 9; k++)
                {
                    black[k] = MC_Vfx.Line("MC_CurseVein", new Color(0.03f, 0f, 0.05f), 0.05f * sc, 9);
                    black[k].sharedMaterial = MC_Stands.Solid;
                    // Each vein starts with two points, matching the initial value of shown.
                    black[k].positionCount = 2;
                    glowLines[k] = MC_Vfx.Line("MC_CurseGlow", red, 0.016f * sc, 9);
                    glowLines[k].sharedMaterial = MC_Vfx.LineAdditive;
                    glowLines[k].positionCount = 2;
                    MC_Tools2.Keep(black[k].gameObject, secs + 4f);
                    MC_Tools2.Keep(glowLines[k].gameObject, secs + 4f);
                }
                if (fx)
                {
                    MC_FloatText.Show(t.mainRig.transform, "CURSED", red);
                    MC_Vfx.Burst(point, ink, 12, 4f, 0.3f, 0.7f, -0.2f, 0.15f);
                    MC_FxStyle.Impact(point, red, 0.9f, Vector3.up, MC_FxStyle.Family.Summoning);
                    if (t.unit != null)
                    {
                        MC_KitRunner.Instance.StartCoroutine(MC_FxPlus.TintBody(t.unit, new Color(0.3f, 0.05f, 0.35f), secs, 0.5f, 3f, 0f));
                    }
                }
                // The ?. skips the buff when no MC_TimedBuff is returned.
                MC_TimedBuff.For(t)?.Set("mc_w4_curse", 0.75f, -0.3f, 0f, secs);

                float t0 = Time.time;
                int shown = 2;
                while (Time.time < t0 + secs && MC_PFx.Alive(t))
                {
                    float u = (Time.time - t0) / secs;
                    // 2 + floor(u × 8) points, clamped to 9. u = 0 gives 2, u = 0.5 gives 6, and u
                    // from 0.875 on gives all 9.
                    int shaftsShown = Mathf.Clamp(2 + Mathf.FloorToInt(u * 8f), 2, 9);
                    Vector3 tc = torso.position;
                    Quaternion tr = torso.rotation;
                    for (int k = 0; k < 9; k++)
                    {
                        if (black[k] == null)
                        {
                            continue;
                        }
                        // Point counts change only when the shown count changes, not every frame.
                        if (shaftsShown != shown)
                        {
                            black[k].positionCount = shaftsShown;
                            glowLines[k].positionCount = shaftsShown;
                        }
                        for (int j = 0; j < shaftsShown; j++)
                        {
                            Vector3 at = tc + tr * (off[k][j] * sc);
                            black[k].SetPosition(j, at);
                            glowLines[k].SetPosition(j, at);
                        }
                    }
                    shown = shaftsShown;
                    yield return null;
                }

                if (MC_PFx.Alive(t))
                {
                    Vector3 c = t.mainRig.position + Vector3.up;
                    string wasAbility = MC_CombatHooks.CurrentAbility;
                    MC_CombatHooks.CurrentAbility = "Murasame Curse";
                    MC_CombatHooks.IgnoreDefences = true;
                    try
                    {
                        // Health 200 with maximum 150 gives 200 × 5 + 1000 = 2000 damage. The
                        // ability name is set and defences are ignored only for this call, and the
                        // finally restores both even if the damage call throws.
                        MC_PFx.Damage(t, Mathf.Max(t.maxHealth, t.health) * 5f + 1000f, Vector3.zero, by);
                    }
                    finally
                    {
                        MC_CombatHooks.IgnoreDefences = false;
                        MC_CombatHooks.CurrentAbility = wasAbility;
                    }

                    if (fx)
                    {
                        MC_FxStyle.Burst(c, red, 1.4f, MC_FxStyle.Family.Summoning);
                        MC_Vfx.Burst(c, new Color(0.05f, 0f, 0.08f), 24, 6f, 0.4f, 0.9f, -0.1f, 0.5f);
                        MC_WorldText.Show(c + Vector3.up * 0.8f, "THE CURSE TAKES IT", red, 0.9f, 1.2f, true, default(Vector3));
                        MC_Vfx.HitStop(0.05f);
                    }
                }
            }
            finally
            {
                // Runs when the curse finishes or throws. Lines are destroyed and the target
                // leaves the set, so it can be cursed again.
                for (int k = 0; k < 9; k++)
                {
                    if (black[k] != null)
                    {
                        Object.Destroy(black[k].gameObject);
                    }
                    if (glowLines[k] != null)
                    {
                        Object.Destroy(glowLines[k].gameObject);
                    }
                }
                set.Remove(t);
            }
        }

        // ---------------------------------------------------------- Chainsaw

        private void TickChainsaw(MC_MeleeRuntime rt, bool battle)
        {
            // On the first tick the saw is found. In battle the saw collapses to wait for a pull.
            // Otherwise transformed takes the battle value: false outside battle, and true in
            // battle when the model has no saw part.
            if (!sawInited)
            {
                sawInited = true;
                sawBar = model.Built.Find("MC_Saw");
                belt = sawBar != null ? sawBar.GetComponent<MC_W4SawBelt>() : null;
                // In battle the saw starts collapsed, waiting for the pull.
                if (battle && sawBar != null)
                {
                    sawBar.localScale = new Vector3(1f, 0.001f, 1f);
                }
                else
                {
                    transformed = battle;
                }
            }
            if (!transformed)
            {
                // An untransformed saw tries the pull every 2 s while a target is within
                // Range(14f). Out of battle the saw stays full size but untransformed, and the
                // pull collapses it first.
                if (!busy && battle && Time.time >= next &&
                    sawBar != null &&
                    rt.Target != null && rt.TargetDistance < Range(14f))
                {
                    next = Time.time + 2f;
                    rt.Run(PullCord(rt));
                }
                return;
            }
            // All three belts share one speed: 4.5 while revving, 1.6 otherwise.
            float spin = Time.time < revUntil ? 4.5f : 1.6f;
            if (belt != null) { belt.speed = spin; }
            if (mirrorBelt != null) { mirrorBelt.speed = spin; }
            if (headBelt != null) { headBelt.speed = spin; }
            // Sparks come every 0.08 s while revving, each time with a 40% chance of a gas puff.
            if (Fx && Time.time < revUntil && Time.time >= nextSpark && sawBar != null)
            {
                nextSpark = Time.time + 0.08f;
                MC_FxPlus.Streaks(sawBar.TransformPoint(new Vector3(0f, 0.64f, 0f)), new Color(1f, 0.75f, 0.3f), 2, 6f, 0.25f, 0.05f, 1f);
                if (Random.value < 0.4f)
                {
                    MC_Weapons4Fx.Gas(model.Built.TransformPoint(new Vector3(-0.075f, 0.44f, -0.06f)), 0.25f);
                }
            }
        }

        /// <summary>
        /// Collapses the saw, creates the mirror and head saws, plays the cord pull, then grows all
        /// three over 0.5 s before setting transformed.
        /// </summary>
        private IEnumerator PullCord(MC_MeleeRuntime rt)
        {
            DataHandler self = rt.Holder;
            if (!Alive(self))
            {
                yield break;
            }
            busy = true;
            Color orange = new Color(1f, 0.45f, 0.1f);
            if (sawBar != null)
            {
                sawBar.localScale = new Vector3(1f, 0.001f, 1f);
            }
            // The mirror and the head saw come into being as the cord is pulled.
            MakeMirror();
            MakeHeadSaw();
            if (Fx)
            {
                // The 0.3 s cord animation only plays with effects on, so without them the growth
                // starts at once.
                MC_Rope cord = NewRope(new Color(0.85f, 0.1f, 0.1f), 0.03f, 6, MC_Rope.HeadStyle.None, "MC_PullCord");
                float c0 = Time.time;
                while (Time.time < c0 + 0.3f && Alive(self))
                {
                    float p = (Time.time - c0) / 0.3f;
                    Vector3 chest = MC_GrappleKit.Chest(self);
                    // The cord swings out to 0.9 × S in front of the chest at the halfway point,
                    // then comes back.
                    cord.Lay(chest, chest + self.mainRig.transform.forward * 0.9f * S * Mathf.Sin(p * Mathf.PI) + Vector3.up * 0.1f, 0.1f, 0f, 0f);
                    yield return null;
                }
                DropRope(cord);
                MC_FloatText.Show(self.mainRig.transform, "PULL!", orange);
                MC_CamShake.Shake(0.3f, 0.3f);
                MC_Weapons4Fx.Gas(model.Built.TransformPoint(new Vector3(-0.075f, 0.44f, -0.06f)), 0.6f);
                MC_Vfx.Flash(MC_GrappleKit.Chest(self), orange, 7f, 4f, 0.25f);
                if (blood)
                {
                    MC_Weapons4Fx.Blood(MC_GrappleKit.Chest(self), self.mainRig.transform.forward);
                }
            }
            // The saw revs for 1.2 s from the end of the pull.
            revUntil = Time.time + 1.2f;
            float st0 = Time.time;
            while (Time.time < st0 + 0.5f && Alive(self))
            {
                float p = (Time.time - st0) / 0.5f;
                // Grows in and overshoots a little before settling.
                float size = Mathf.Clamp01(p) * (1f + 0.25f * Mathf.Sin(p * Mathf.PI));
                if (sawBar != null)
                {
                    // Never set below 0.001, so the scale is never zero. At p = 0.5 the size is
                    // 0.5 × 1.25 = 0.625, ahead of a linear 0.5.
                    sawBar.localScale = new Vector3(1f, Mathf.Max(0.001f, size), 1f);
                }
                if (mirror != null)
                {
                    Transform ms = mirror.Find("MC_Saw");
                    if (ms != null)
                    {
                        ms.localScale = new Vector3(1f, Mathf.Max(0.001f, size), 1f);
                    }
                }
                if (headSaw != null)
                {
                    headSaw.localScale = Vector3.one * 0.5f * S * Mathf.Max(0.001f, size);
                }
                yield return null;
            }
            if (sawBar != null)
            {
                sawBar.localScale = Vector3.one;
            }
            // Set even if the growth loop ended because the holder died.
            transformed = true;
            busy = false;
        }

        // A world-space copy of the model for the other hand, mirrored each frame.
        private void MakeMirror()
        {
            // Needs both hands and does nothing once a mirror exists. The copy is stripped like
            // MakeClone's, but it is kept in mirror rather than junk.
            if (mirror != null || me.leftHand == null || me.rightHand == null)
            {
                return;
            }
            GameObject go = Object.Instantiate(model.Built.gameObject);
            go.name = "MC_W4Mirror";
            string[] strip = new string[] { "MC_ModelTrail", "MC_W4Light" };
            for (int i = 0; i < strip.Length; i++)
            {
                Transform extra = go.transform.Find(strip[i]);
                if (extra != null)
                {
                    Object.Destroy(extra.gameObject);
                }
            }
            mirror = go.transform;
            mirror.SetParent(null, true);
            Transform saw = mirror.Find("MC_Saw");
            mirrorBelt = saw != null ? saw.GetComponent<MC_W4SawBelt>() : null;
            if (saw != null)
            {
                // Starts collapsed, so PullCord can grow it together with the held saw.
                saw.localScale = new Vector3(1f, 0.001f, 1f);
            }
        }

        // A tiny saw on the wielder's head.
        private void MakeHeadSaw()
        {
            // Does nothing once a head saw exists, or when the holder has no head. It starts at
            // 0.001 scale, and PullCord grows it to 0.5 × S.
            if (headSaw != null || me.head == null)
            {
                return;
            }
            headSaw = MC_Weapons4Model.BuildSaw(null, 0f, 0.64f, model.Colour1);
            headSaw.localScale = Vector3.one * 0.001f;
            headBelt = headSaw.GetComponent<MC_W4SawBelt>();
        }

        // Mirrors the held model onto the copy in the left hand and keeps the
        // head saw on the head.
        private void MirrorSaw()
        {
            // Reflects the model's offset from the right hand across the body's left-right plane
            // and places it at the left hand. An offset of (0.1, 0.2, 0.3) in body space becomes
            // (−0.1, 0.2, 0.3) from the left hand.
            if (me == null || me.mainRig == null)
            {
                return;
            }
            if (mirror != null && model != null && model.Built != null && me.leftHand != null && me.rightHand != null)
            {
                Quaternion rot = me.mainRig.transform.rotation;
                Quaternion inv = Quaternion.Inverse(rot);
                Vector3 local = inv * (model.Built.position - me.rightHand.position);
                local.x = -local.x;
                Quaternion lr = inv * model.Built.rotation;
                mirror.position = me.leftHand.position + rot * local;
                // Negating the y and z parts of a body-space rotation gives its reflection across
                // that same plane, so the copy faces like a mirror image.
                mirror.rotation = rot * new Quaternion(lr.x, -lr.y, -lr.z, lr.w);
                mirror.localScale = model.Built.lossyScale;
                // Visibility follows the held model and the holder's life, and SetActive is called
                // only when it changes.
                bool wanted = model.Built.gameObject.activeInHierarchy && !me.Dead;
                if (mirror.gameObject.activeSelf != wanted)
                {
                    mirror.gameObject.SetActive(wanted);
                }
            }
            if (headSaw != null && me.head != null)
            {
                Vector3 fwd = MC_UnitOps.Flat(me.mainRig.transform.forward);
                if (fwd.sqrMagnitude < 0.01f)
                {
                    fwd = Vector3.forward;
                }
                // Sits 0.12 × S above and 0.12 × S ahead of the head, pitched back 12 degrees.
                headSaw.position = me.head.position + Vector3.up * 0.12f * S + fwd.normalized * 0.12f * S;
                headSaw.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up) * Quaternion.Euler(-12f, 0f, 0f);
                // activeSelf equal to Dead means it is shown on a dead holder or hidden on a
                // living one, so it flips.
                if (headSaw.gameObject.activeSelf == me.Dead)
                {
                    headSaw.gameObject.SetActive(!me.Dead);
                }
            }
        }

        private void SawHit(MC_MeleeHit h, Vector3 dir)
        {
            if (!Fx)
            {
                return;
            }
            MC_Weapons4Fx.Sparks(h.point, 8, 8f);
            MC_Vfx.Flash(h.point, new Color(1f, 0.7f, 0.3f), 4f, 2f, 0.08f);
            // Blood needs both the flag and a pulled cord.
            if (blood && transformed)
            {
                MC_Weapons4Fx.Blood(h.point, dir);
            }
        }

        // ----------------------------------------------------- Inverted Spear

        // A hit strips timed buffs and breaks nearby domains.
        private void Dispel(MC_MeleeRuntime rt, DataHandler t, Vector3 point, Vector3 dir)
        {
            // cut counts buffs stripped from the target plus enemy domains broken within 1.5 of
            // it. That part runs even with effects off, and a nonzero count picks the larger
            // effect: 18 shards instead of 8, and a 2.4 crack instead of 1.4.
            int cut = 0;
            MC_TimedBuff b = MC_TimedBuff.For(t);
            if (b != null)
            {
                cut += b.Dispel();
            }
            cut += MC_DomainClash.BreakNear(me.team, t.mainRig.position, 1.5f);
            if (!Fx)
            {
                return;
            }
            Color void_ = new Color(0.72f, 0.74f, 0.8f);
            MC_ProjFx.Shards(point, new Vector3(1.2f, 1.4f, 1.2f), void_, cut > 0 ? 18 : 8, 5f);
            MC_FxStyle.Crack(MC_PFx.Ground(t.mainRig.position), cut > 0 ? 2.4f : 1.4f, void_, 1.4f, MC_FxStyle.Family.Summoning);
            MC_FxStyle.Impact(point, void_, 1f, dir, MC_FxStyle.Family.Summoning);
            if (cut > 0)
            {
                MC_ProjFx.Glass(point);
                MC_FloatText.Show(t.mainRig.transform, "DISPELLED", void_);
                MC_SeriesLook.GreyOut(t, 1.5f);
                MC_HeroFx.ImpactFrame(point, void_, 0.6f);
            }
        }

        // A swing inside an enemy domain breaks it.
        private void CancelDomain()
        {
            // The break radius is 1 around the holder, and it is tried only when the holder stands
            // inside an enemy domain. Effects follow only when something actually broke.
            Vector3 at = me.mainRig.position;
            if (MC_DomainClash.InsideEnemyDomain(at, me.team) && MC_DomainClash.BreakNear(me.team, at, 1f) > 0 && Fx)
            {
                Color void_ = new Color(0.72f, 0.74f, 0.8f);
                MC_ProjFx.Shards(at + Vector3.up, new Vector3(2.5f, 2.5f, 2.5f), void_, 24, 7f);
                MC_ProjFx.Glass(at);
                MC_FloatText.Show(me.mainRig.transform, "DOMAIN CANCELLED", void_);
            }
        }

        // ------------------------------------------------------ Playful Cloud

        // Regroups the model's sections under two hinges so the staff can unfold.
        private void EnsureSections()
        {
            // Runs once, since the hinges mark it done. It takes the first six direct children
            // named MC_ModelPart. With fewer, no hinges are made, so Unfold hits without moving
            // the staff and the next call scans again.
            if (pivot1 != null)
            {
                return;
            }
            Transform built = model.Built;
            List<Transform> parts = new List<Transform>();
            for (int i = 0; i < built.childCount && parts.Count < 6; i++)
            {
                if (built.GetChild(i).name == "MC_ModelPart")
                {
                    parts.Add(built.GetChild(i));
                }
            }
            if (parts.Count < 6)
            {
                return;
            }
            pivot1 = new GameObject("MC_CloudHinge1").transform;
            pivot1.SetParent(built, false);
            // Hinge one sits 0.34 up the model and hinge two a further 0.34 up from it. Parts 2–3
            // hang on hinge one and parts 4–5 on hinge two, so the top section turns with both.
            pivot1.localPosition = new Vector3(0f, 0.34f, 0f);
            pivot2 = new GameObject("MC_CloudHinge2").transform;
            pivot2.SetParent(pivot1, false);
            pivot2.localPosition = new Vector3(0f, 0.34f, 0f);
            // True keeps each part's world pose, so re-parenting moves nothing on screen.
            parts[2].SetParent(pivot1, true);
            parts[3].SetParent(pivot1, true);
            parts[4].SetParent(pivot2, true);
            parts[5].SetParent(pivot2, true);
        }

        /// <summary>
        /// Bends the staff over 0.55 s and strikes once when the bend passes 40%, about 0.22 s in.
        /// The hinges are reset and busy cleared at the end.
        /// </summary>
        private IEnumerator Unfold(MC_MeleeRuntime rt)
        {
            EnsureSections();
            busy = true;
            float t0 = Time.time;
            bool hit = false;
            while (Time.time < t0 + 0.55f && Alive(me))
            {
                float p = (Time.time - t0) / 0.55f;
                if (pivot1 != null)
                {
                    // Hinge one peaks at 38 degrees halfway through. Hinge two peaks at 90 degrees
                    // near p = 0.45, is back to 0 by about p = 0.91, and stays there.
                    pivot1.localRotation = Quaternion.Euler(38f * Mathf.Sin(p * Mathf.PI), 0f, 0f);
                    pivot2.localRotation = Quaternion.Euler(90f * Mathf.Sin(Mathf.Clamp01(p * 1.1f) * Mathf.PI), 0f, 0f);
                }
                if (!hit && p > 0.4f)
                {
                    hit = true;
                    Vector3 f = rt.ToTarget;
                    float reach = Range(4.2f) * S;
                    Color c = new Color(1f, 0.5f, 0.3f);
                    foreach (DataHandler o in MC_PFx.Units())
                    {
                        if (!Alive(o) || o.team == me.team)
                        {
                            continue;
                        }
                        Vector3 d = o.mainRig.position - me.mainRig.position;
                        // Hits enemies within Range(4.2f) × S whose flat direction is within 100
                        // degrees of the target direction, a 200-degree arc that matches the slash
                        // effect. Damage is 1.3 × weapon damage × P, with a 0.9 s stun, a push of
                        // 9 and a lift of 3.
                        if (d.magnitude < reach && Vector3.Angle(f, MC_UnitOps.Flat(d)) < 100f)
                        {
                            Strike(rt, o, rt.WeaponDamage * 1.3f * P, f, "Playful Cloud", c, 0.7f);
                            Down(o, MC_UnitOps.Flat(d), 0.9f, 9f, 3f);
                        }
                    }
                    if (Fx)
                    {
                        MC_FxStyle.Slash(me.mainRig.position + Vector3.up * 0.9f * S, f, Vector3.up, reach, 200f, c, 0.35f, -1f,
                            MC_FxStyle.Family.Summoning);
                        RawForce(me.mainRig.position + f * reach * 0.6f + Vector3.up * 0.5f, reach * 0.7f);
                    }
                }
                yield return null;
            }
            if (pivot1 != null)
            {
                pivot1.localRotation = Quaternion.identity;
                pivot2.localRotation = Quaternion.identity;
            }
            busy = false;
        }

        /// <summary>
        /// A ring, a ground shockwave and a camera shake at one point. Both callers invoke it only
        /// when effects are on.
        /// </summary>
        private void RawForce(Vector3 at, float radius)
        {
            MC_Waves.Ring(at, radius, 0.4f, 0.6f);
            MC_FxStyle.Shockwave(MC_PFx.Ground(at), new Color(1f, 0.6f, 0.4f), radius, 0.4f, MC_FxStyle.Family.Summoning);
            MC_CamShake.Shake(0.2f, 0.2f);
        }
    }
}
