/*
 * Drives the second weapon pack's behaviours from one component whose kind field picks the weapon.
 * The melee runtime calls the overridden Tick every frame, OnSwing for each swing, OnHit, OnKill,
 * OnGuard and Modify around hits. These entry points either act at once or start coroutines
 * through rt.Run, using counters such as swings and hitsLanded. Tick also looks up the holder and
 * model lazily, so the other entry points depend on it having run or repeat that lookup
 * themselves. Unity's LateUpdate, Update, OnDisable and OnDestroy keep the left-hand twin, the
 * spirit swords and any thrown copy in step with the holder and clean them up.
 */
using UnityEngine;

namespace GarneNo
{
    // The second weapon pack's behaviours. One component, switch on `kind`.
    public partial class MC_Weapon2Move : MC_MeleeBase
    {
        /// <summary>
        /// The values kind can take; Tick, OnSwing, OnHit, OnKill, OnGuard, Modify and Ambient each
        /// switch or test on them.
        /// </summary>
        public const int Kusarigama = 0, Bullwhip = 1, Nunchaku = 2, Zweihander = 3,
                         Halberd = 4, Tonfa = 5, Rapier = 6, Boomerang = 7, Chakram = 8,
                         Shield = 9, Gauntlet = 10, Claws = 11, Flail = 12, Scythe = 13,
                         Kanabo = 14, Energy = 15, Spirit = 16, IceKatana = 17, FireKatana = 18;

        public int kind;
        /// <summary>
        /// Power 100 means a P of 1; higher values scale damage, chances, stun times and some
        /// radii.
        /// </summary>
        public float power = 100f;
        /// <summary>
        /// Zero or negative means use each move's own default, through Range and Cool.
        /// </summary>
        public float range, cooldown;

        MC_MeleeModel model;
        DataHandler me;
        /// <summary>
        /// swings counts every OnSwing call, including those that return early. hitsLanded counts
        /// hits that reach OnHit with a target and runtime.
        /// </summary>
        int swings, hitsLanded;
        /// <summary>
        /// next is the cooldown time shared by the kusarigama, the boomerang or chakram, and the
        /// spirit sword launch. nextFx throttles Ambient.
        /// </summary>
        float next, nextFx;
        float nextDeflect;
        bool busy;
        UnityEngine.Light glow;
        MC_Lash lash;
        /// <summary>
        /// counterUntil is the end of the tonfa's window after a guard. counterHit is set by Modify
        /// and consumed by the next OnHit.
        /// </summary>
        float counterUntil;
        bool counterHit;
        GameObject clone;
        /// <summary>
        /// Whether SetShown has hidden the held weapon's renderers; it keeps repeat calls from
        /// hiding or showing twice.
        /// </summary>
        bool hidden;
        MC_Rope rope;
        Transform mirror;

        // Renderers hidden while a thrown copy is in flight; every exit
        // routine shows them again, and OnDestroy closes the gap.
        readonly System.Collections.Generic.List<MeshRenderer> shown =
            new System.Collections.Generic.List<MeshRenderer>();

        /// <summary>
        /// Power as a factor, floored at 0.1: power 0 gives 0.1, power 250 gives 2.5.
        /// </summary>
        float P { get { return Mathf.Max(0.1f, power / 100f); } }
        /// <summary>
        /// The holder's vertical world scale, floored at 0.5, or 1 while there is no holder or rig.
        /// </summary>
        float S { get { return (me != null && me.mainRig != null) ? Mathf.Max(0.5f, me.mainRig.transform.lossyScale.y) : 1f; } }
        bool Fx { get { return model != null && model.effects; } }
        float Range(float def) { return range > 0f ? range : def; }
        float Cool(float def) { return cooldown > 0f ? cooldown : def; }
        static Color Steel { get { return new Color(0.85f, 0.88f, 0.95f); } }

        // === the per-frame brain =============================================
        // The continuous kinds tick here; strike follow-ups come through OnSwing.
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            // Takes the holder from the runtime on every tick, then waits until the model exists
            // and has built children.
            me = rt.Holder;
            if (me == null || me.mainRig == null) { return; }
            if (model == null) { model = GetComponent<MC_MeleeModel>(); }
            if (model == null || model.Built == null || model.Built.childCount == 0) { return; }

            // While the holder is dead or everything is stopped, only the spirit swords are tidied
            // away.
            if (me.Dead || MC_Hooks.Stopped)
            {
                if (kind == Spirit) { HideSwords(); }
                return;
            }

            // The bullwhip's lash lives somewhere in the model tree.
            if (lash == null && kind == Bullwhip)
            {
                lash = model.Built.GetComponentInChildren<MC_Lash>();
            }

            // Tonfa and claws carry a mirrored twin in the left hand.
            if ((kind == Tonfa || kind == Claws) && mirror == null)
            {
                MakeMirror();
            }

            switch (kind)
            {
                case Kusarigama:
                    if (!busy && Time.time >= next && MC_Battle.InBattleNow())
                    {
                        float d = rt.TargetDistance;
                        // Throws only at a target farther than 3.5 m and nearer than the range (11
                        // m by default). The cooldown is set before the routine starts.
                        if (d > 3.5f && d < Range(11f))
                        {
                            next = Time.time + Cool(7f);
                            rt.Run(KusariRoutine(rt, rt.Target));
                        }
                    }
                    break;

                case Boomerang:
                case Chakram:
                    if (!busy && Time.time >= next && MC_Battle.InBattleNow())
                    {
                        float d = rt.TargetDistance;
                        // Same window as the kusarigama but out to 15 m by default, with a 4.5 s
                        // cooldown for the boomerang and 3.5 s for the chakram.
                        if (d > 3.5f && d < Range(15f))
                        {
                            next = Time.time + Cool(kind == Boomerang ? 4.5f : 3.5f);
                            rt.Run(Fly(rt, rt.Target, kind == Boomerang));
                        }
                    }
                    break;

                case Rapier:
                    TickBleed(rt);
                    break;
                case Shield:
                    DeflectTick(rt, false);
                    break;
                case Energy:
                    DeflectTick(rt, true);
                    break;
                case Spirit:
                    TickSwords(rt);
                    break;
                // Gauntlet, Claws, Flail, Scythe, Kanabo: nothing continuous,
                // only their ambient dress.
            }

            // Refreshes the ambient glow and particles at most every 0.12 s, and only with effects
            // on.
            if (Time.time >= nextFx && Fx)
            {
                nextFx = Time.time + 0.12f;
                Ambient();
            }
        }

        // The twin mirrors the right-hand weapon across the body's
        // forward plane and hangs it off the left hand.
        void LateUpdate()
        {
            if (mirror == null || me == null || model == null || model.Built == null ||
                me.leftHand == null || me.rightHand == null || me.mainRig == null) { return; }

            // Expresses the weapon's offset from the right hand in body space, flips its sideways
            // component, and re-applies it from the left hand. Flipping the quaternion's y and z
            // mirrors the rotation across the same plane.
            Quaternion b = me.mainRig.transform.rotation;
            Quaternion r = Quaternion.Inverse(b);
            Vector3 m = r * (model.Built.position - me.rightHand.position);
            m.x = -m.x;
            Quaternion n = r * model.Built.rotation;

            mirror.position = me.leftHand.position + b * m;
            mirror.rotation = b * new Quaternion(n.x, -n.y, -n.z, n.w);
            // Copies the weapon's world scale, since the twin has no parent.
            mirror.localScale = model.Built.lossyScale;

            // The twin is shown only while the real weapon is active and the holder lives.
            bool on = model.Built.gameObject.activeInHierarchy && !me.Dead;
            if (mirror.gameObject.activeSelf != on) { mirror.gameObject.SetActive(on); }
        }

        void MakeMirror()
        {
            // Without both hands the twin is not made; Tick tries again later.
            if (me.leftHand == null || me.rightHand == null) { return; }
            var m = Object.Instantiate(model.Built.gameObject);
            m.name = "MC_W2Mirror";
            // Removes the same trail and light children that Fly strips, so the copy does not
            // carry them.
            foreach (string n in new[] { "MC_ModelTrail", "MC_W2Light" })
            {
                var t = m.transform.Find(n);
                if (t != null) { Object.Destroy(t.gameObject); }
            }
            mirror = m.transform;
            mirror.SetParent(null, true);
        }

        void OnDestroy()
        {
            // These objects have no parent under this component, so they are destroyed here.
            // SetShown(true) restores a weapon hidden by a throw that was still in flight.
            if (mirror != null) { Object.Destroy(mirror.gameObject); }
            if (clone != null) { Object.Destroy(clone); }
            if (rope != null) { rope.Destroy(); }
            for (int i = 0; i < SwordCount; i++)
            {
                if (orb[i] != null) { Object.Destroy(orb[i].gameObject); }
            }
            SetShown(true);
        }

        void Update()
        {
            // orb[0] being set means the swords were built.
            if (kind == Spirit && orb[0] != null)
            {
                // Spirit blades are children of nothing: they outlive the
                // wielder, so a dead or lost holder's swords are hidden.
                if (me == null || me.Dead || me.mainRig == null) { HideSwords(); }
            }
        }

        void OnDisable()
        {
            // Hides the spirit swords when this component is switched off.
            if (kind == Spirit) { HideSwords(); }
        }

        // === per-kind dress=================================================
        void Ambient()
        {
            // The light, when used, sits at mid-blade or at the gauntlet's knuckles; sparks rise
            // from random points between mid-blade and the tip.
            Transform t = model.Built;
            Vector3 tip = t.TransformPoint(new Vector3(0f, 0.95f, 0f));
            Vector3 mid = t.TransformPoint(new Vector3(0f, 0.6f, 0f));
            switch (kind)
            {
                case Energy:
                    Light(mid, model.Colour1, 3f, 2f);
                    break;
                case Spirit:
                    Light(mid, model.Colour1, 2.5f, 1.4f);
                    break;
                case IceKatana:
                    MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, Random.value), new Color(0.7f, 0.95f, 1f), 1, 0.8f, 0.5f, 0.04f, -0.6f);
                    Light(mid, new Color(0.55f, 0.85f, 1f), 2.4f, 1.3f);
                    break;
                case FireKatana:
                    MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, Random.value), new Color(1f, 0.55f, 0.15f), 2, 0.8f, 0.5f, 0.04f, -1.2f);
                    Light(mid, new Color(1f, 0.5f, 0.15f), 2.4f, 1.5f);
                    break;
                case Scythe:
                    if (Random.value < 0.5f)
                    {
                        MC_FxPlus.Streaks(t.TransformPoint(new Vector3(0f, 0.93f, 0.3f)), new Color(0.35f, 0.1f, 0.5f), 1, 0.6f, 0.6f, 0.06f, -0.4f);
                    }
                    break;
                case Gauntlet:
                    Light(t.TransformPoint(new Vector3(0f, 0.72f, 0f)), model.Colour1, 2f, 1.4f);
                    break;
                case Kanabo:
                    if (Random.value < 0.25f)
                    {
                        MC_FxPlus.Streaks(t.TransformPoint(new Vector3(0f, 0.8f, 0f)), new Color(1f, 0.4f, 0.1f), 1, 0.5f, 0.5f, 0.04f, -1f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Creates one light on first use as a child of the weapon, named MC_W2Light so that thrown
        /// and mirrored copies can strip it. Each call moves and recolours that same light.
        /// </summary>
        void Light(Vector3 at, Color c, float rangeM, float intensity)
        {
            if (glow == null)
            {
                var g = new GameObject("MC_W2Light");
                g.transform.SetParent(model.Built, false);
                glow = g.AddComponent<Light>();
                glow.shadows = LightShadows.None;
            }
            glow.transform.position = at;
            glow.color = c;
            glow.range = rangeM;
            // Flickers the intensity between 85 and 115 percent of the given value.
            glow.intensity = intensity * (0.85f + Random.value * 0.3f);
        }

        // === strikes =========================================================
        public override void OnSwing(MC_MeleeRuntime rt)
        {
            // Counted before the alive and model checks, so a swing that does nothing still
            // advances the every-n-th patterns.
            swings++;
            if (me == null) { me = rt.Holder; }
            if (model == null) { model = GetComponent<MC_MeleeModel>(); }
            if (!MC_PFx.Alive(me) || model == null || model.Built == null) { return; }
            switch (kind)
            {
                case Bullwhip:
                    if (lash != null)
                    {
                        lash.Crack();
                    }
                    // Fires on swings 3, 6, 9 and so on; the other kinds use their own divisor the
                    // same way.
                    if (swings % 3 == 0)
                    {
                        rt.Run(WhipCrack(rt));
                    }
                    break;
                case Nunchaku:
                    // A fourth swing that comes while a whirl is still running gets no whirl.
                    if (swings % 4 == 0 && !busy)
                    {
                        rt.Run(Whirl(rt));
                    }
                    break;
                case Zweihander:
                    if (swings % 3 == 0)
                    {
                        rt.Run(Sweep(rt));
                    }
                    break;
                case Halberd:
                    if (swings % 2 == 0)
                    {
                        rt.Run(Hook(rt));
                    }
                    break;
                case Shield:
                    if (swings % 3 == 0)
                    {
                        rt.Run(Bash(rt));
                    }
                    break;
                case Flail:
                    if (swings % 2 == 0 && !busy)
                    {
                        rt.Run(FlailRoutine(rt));
                    }
                    break;
                case FireKatana:
                    if (swings % 3 == 0)
                    {
                        rt.Run(FireArc(rt));
                    }
                    break;
            }
        }

        public override void OnHit(MC_MeleeHit h)
        {
            if (h.target == null || h.rt == null) { return; }
            MC_MeleeRuntime rt = h.rt;
            DataHandler v = h.target;
            // The flattened hit direction, falling back to the facing toward the target when it is
            // nearly vertical or zero.
            Vector3 f = MC_UnitOps.Flat(h.dir);
            if (f.sqrMagnitude < 0.01f) { f = rt.ToTarget; }
            f.Normalize();
            hitsLanded++;

            switch (kind)
            {
                case Bullwhip:
                    float last;
                    // Rolls 30 × P percent, and never within 3 s of this foe's last trip. The push
                    // points toward the holder.
                    if (MC_PFx.Alive(v) && Roll(30f * P) && !(lastTrip.TryGetValue(v, out last) && Time.time - last <= 3f))
                    {
                        lastTrip[v] = Time.time;
                        Vector3 away = MC_UnitOps.Flat(rt.HolderPos - v.mainRig.position).normalized;
                        MC_HeroKits.Stun(v, 0.9f);
                        MC_UnitOps.Impulse(v, away * 3f + Vector3.up * 0.8f);
                        if (Fx)
                        {
                            MC_FloatText.Show(v.mainRig.transform, "TRIPPED", new Color(0.9f, 0.75f, 0.5f));
                            MC_Weapons2Fx.Ring(v.mainRig.position, new Color(0.9f, 0.75f, 0.5f), 1.5f, 0.3f);
                        }
                    }
                    break;

                case Tonfa:
                    // Set by Modify when a blow lands inside the counter window. It adds stun and
                    // knockback, then resets.
                    if (counterHit)
                    {
                        counterHit = false;
                        if (MC_PFx.Alive(v))
                        {
                            MC_HeroKits.Stun(v, 0.7f);
                            MC_UnitOps.Impulse(v, f * 7f + Vector3.up * 1.5f);
                        }
                        if (Fx)
                        {
                            MC_FloatText.Show(v.mainRig.transform, "COUNTER", new Color(1f, 0.6f, 0.25f));
                            MC_Weapons2Fx.Ring(h.point, new Color(1f, 0.6f, 0.25f), 2.4f, 0.3f);
                            MC_HeroFx.ImpactFrame(h.point, new Color(1f, 0.6f, 0.25f), 0.7f);
                        }
                    }
                    break;

                case Rapier:
                    AddBleed(rt, v, h.point);
                    break;

                case Gauntlet:
                    // Every third landed hit fires an orb, unless one is already in flight.
                    if (hitsLanded % 3 == 0 && !busy)
                    {
                        rt.Run(Blast(rt, v));
                    }
                    break;

                case Claws:
                    // The double mark: both hands raked the foe
                    if (Fx)
                    {
                        MC_Weapons2Fx.ClawMarks(h.point, f, new Color(1f, 0.3f, 0.3f));
                    }
                    break;

                case Kanabo:
                    // Only heavy hits quake the ground; the quake centres on the ground under the
                    // hit point.
                    if (h.heavy)
                    {
                        MC_FxPlus.Glow(h.point, Color.white, 1.5f, 0.15f, true);
                        Slam(rt, MC_PFx.Ground(h.point));
                    }
                    break;

                case IceKatana:
                    Chilled(rt, v, h.point);
                    break;

                case FireKatana:
                    if (Fx)
                    {
                        MC_Weapons2Fx.Embers(h.point);
                    }
                    break;
            }
        }

        public override void OnKill(MC_MeleeHit h)
        {
            // Each kill heals the scythe holder by 10 percent of max health times P, for example
            // 30 for a 300-health holder at power 100.
            if (kind == Scythe && me != null && MC_PFx.Alive(me))
            {
                MC_PFx.Heal(me, me.maxHealth * 0.1f * P);
                if (Fx)
                {
                    MC_Weapons2Fx.Wisp(h.point + Vector3.up * 0.5f, me.mainRig.transform, new Color(0.6f, 1f, 0.7f));
                    MC_FloatText.Show(me.mainRig.transform, "REAPED", new Color(0.6f, 1f, 0.7f));
                }
            }
        }

        // === on-guard =======================================================
        // A guarded blow arms the tonfa's counter for the next strike;
        // the shield only sparks.
        public override void OnGuard(MC_MeleeRuntime rt, Landfall.TABS.Unit attacker, Vector3 point, bool parry)
        {
            if (kind == Tonfa)
            {
                // Gives the tonfa 2.5 s for its next blow to count as a counter.
                counterUntil = Time.time + 2.5f;
                if (Fx && MC_PFx.Alive(rt.Holder))
                {
                    MC_Weapons2Fx.Spark(point, new Color(1f, 0.6f, 0.25f));
                    MC_FloatText.Show(rt.Holder.mainRig.transform, "COUNTER READY", new Color(1f, 0.7f, 0.3f));
                }
            }
            else if (kind == Shield && Fx)
            {
                MC_Weapons2Fx.Spark(point, new Color(0.5f, 0.75f, 1f));
            }
        }

        public override void Modify(MC_MeleeHit h)
        {
            // Within the counter window, closes it and raises the damage factor by 1 + 1.2 × P,
            // for example 2.2 times at power 100. It also marks the blow heavy and sets counterHit
            // for the next OnHit.
            if (kind == Tonfa && Time.time < counterUntil)
            {
                counterUntil = 0f;
                counterHit = true;
                h.mult *= 1f + 1.2f * P;
                h.heavy = true;
            }
        }

        // === motions ========================================================
        void Strike(MC_MeleeRuntime rt, DataHandler t, float damage, Vector3 dir,
                    string what, Color c, float size)
        {
            // Does nothing to a dead unit. Otherwise it damages through the runtime and adds an
            // impact effect when effects are on.
            if (!MC_PFx.Alive(t)) { return; }
            rt.Hurt(t, damage, dir, what);
            if (Fx)
            {
                MC_ImpactKit.Hit(t, t.mainRig.position, dir, size, MC_Element.Impact, c, null);
            }
        }

        static void Down(DataHandler t, Vector3 dir, float seconds, float push, float up)
        {
            if (!MC_PFx.Alive(t)) { return; }
            MC_HeroKits.Stun(t, seconds);
            Vector3 d = MC_UnitOps.Flat(dir);
            // A direction with no horizontal part falls back to world forward.
            MC_UnitOps.Impulse(t, (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * push + Vector3.up * up);
        }

        // Nearest enemy inside a cone around the given facing
        DataHandler Nearest(MC_MeleeRuntime rt, float within, float coneDegrees, Vector3 facing)
        {
            DataHandler best = null;
            // Starts at the search radius and shrinks to each closer foe's distance, so the final
            // pick is the closest. A foe at the same distance does not replace an earlier one.
            float bd = within;
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                Vector3 to = t.mainRig.position - me.mainRig.position;
                float d = to.magnitude;
                if (d >= bd) { continue; }
                // A cone of 180 or more disables the angle test. Otherwise the value is a
                // half-angle, so 70 allows 140 degrees in all.
                if (coneDegrees < 180f && Vector3.Angle(facing, MC_UnitOps.Flat(to)) > coneDegrees) { continue; }
                bd = d;
                best = t;
            }
            return best;
        }

        void SetShown(bool on)
        {
            // Records only the renderers that are currently enabled, so showing again does not
            // switch on any that were off before the throw.
            if (!on && !hidden)
            {
                shown.Clear();
                var all = model.Built.GetComponentsInChildren<MeshRenderer>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].enabled) { shown.Add(all[i]); all[i].enabled = false; }
                }
                hidden = true;
            }
            else if (on && hidden)
            {
                for (int i = 0; i < shown.Count; i++)
                {
                    if (shown[i] != null) { shown[i].enabled = true; }
                }
                shown.Clear();
                hidden = false;
            }
        }
    }
}
