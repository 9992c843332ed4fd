/*
 * Runs the special moves, passive effects and hit modifiers of one melee weapon, with the integer
 * kind choosing which of fifteen behaviours apply. The melee runtime calls Tick each frame,
 * OnSwing on each swing, Modify and OnHit for each landed hit and OnKill on kills. Each of these
 * switches on kind and then hands off to a matching B method (TickB, SwingB, ModifyB, HitB, KillB)
 * that covers the later kinds. Longer moves run as coroutines through rt.Run and raise the shared
 * busy flag, and most timed starts refuse to fire while it is set. The shared next field holds the
 * cooldown deadline for those starts. LateUpdate places extra model copies after animation, and
 * OnDestroy removes every object the moves leave behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo {
    // One weapon's whole moveset, in one place. `kind` picks which of the fifteen it is; range and
    // cooldown of 0 mean the kit's own default, and power scales damage and durations.
    public class MC_Weapon3Move : MC_MeleeBase {
        /// <summary>
        /// Values for kind, 0 to 14. Every switch in this class compares kind against these, so a
        /// value outside them matches no case and the weapon gets no special behaviour from this
        /// component.
        /// </summary>
        public const int Getsuga = 0;
        public const int Senbonzakura = 1;
        public const int Water = 2;
        public const int Thunder = 3;
        public const int Wado = 4;
        public const int Kitetsu = 5;
        public const int Enma = 6;
        public const int Santoryu = 7;
        public const int Gears = 8;
        public const int Samehada = 9;
        public const int Kubiki = 10;
        public const int Kunai = 11;
        public const int Gunbai = 12;
        public const int Dragon = 13;
        public const int Ruyi = 14;

        /// <summary>
        /// Nothing in this class changes kind after setup. Per-kind state such as curse, energy,
        /// segLive or the gear timers is only read by the kind it belongs to.
        /// </summary>
        public int kind;
        public float range;   // 0 means use the kit's own default.
        /// <summary>
        /// Like range, 0 or a negative value falls back to each move's own default through Cool. A
        /// positive value replaces every timed cooldown of this kind alike: with cooldown 3,
        /// Cool(10f) returns 3.
        /// </summary>
        public float cooldown;
        /// <summary>
        /// A percentage. power01 turns it into a factor with a floor of 0.1, so 100 gives 1, 250
        /// gives 2.5, and 0 or a negative value still gives 0.1.
        /// </summary>
        public float power = 100f;

        /// <summary>
        /// Shared effect colours, reused by several moves and by the ambient effects.
        /// </summary>
        static readonly Color Yellow = new Color(1f, 0.88f, 0.15f);
        static readonly Color ZoroGreen = new Color(0.3f, 1f, 0.45f);
        static readonly Color Ember = new Color(0.95f, 0.15f, 0.08f);
        static readonly Color WaterCol = new Color(0.1f, 0.85f, 0.9f);
        static readonly Color Steel = new Color(0.85f, 0.88f, 0.95f);
        static readonly Color Chakra = new Color(0.3f, 0.65f, 1f);
        static readonly Color WindCol = new Color(0.7f, 1f, 0.8f);
        static readonly Color Fire = new Color(1f, 0.45f, 0.1f);
        static readonly Color Gold = new Color(1f, 0.8f, 0.3f);

        /// <summary>
        /// Fetched lazily from the same GameObject in Tick or OnSwing. Built is the live weapon
        /// mesh root, and most methods return early while it is missing.
        /// </summary>
        MC_MeleeModel model;
        /// <summary>
        /// The holding unit. Tick refreshes it from rt.Holder every frame, while OnSwing fills it
        /// only when it is still null.
        /// </summary>
        DataHandler me;
        /// <summary>
        /// Counts every OnSwing call, including ones that return early. The modulo tests pick every
        /// third, fourth, sixth or seventh swing for specials.
        /// </summary>
        int swings;
        // Every hit this weapon lands, counted in OnHit.
        int hitsLanded;
        /// <summary>
        /// Shared deadline for the moves started from Tick and TickB. It is set to Time.time plus
        /// Cool(...) before the coroutine starts, so a move cannot start twice in one frame.
        /// </summary>
        float next;
        /// <summary>
        /// Ambient effects fire when Time.time passes this value, which is then pushed 0.12 s
        /// ahead.
        /// </summary>
        float nextFx;
        /// <summary>
        /// Throttles DeflectTick to one scan every 0.07 s.
        /// </summary>
        float nextDeflect;
        /// <summary>
        /// Enemies already struck by the running Dash or Extend. Both moves clear it at their
        /// start, so each enemy is hit at most once per move.
        /// </summary>
        readonly HashSet<DataHandler> hitSet = new HashSet<DataHandler>();
        /// <summary>
        /// Set by Bloom, Flux, Dash, Asura, Hiraishin, Roar and Extend for their whole run. The
        /// timed starts in Tick and TickB, and the Flux and Asura starts in OnSwing, check it.
        /// </summary>
        bool busy;
        /// <summary>
        /// Time the model was first found. Tick waits until one second after this before building
        /// the Santoryu copies.
        /// </summary>
        float born;
        /// <summary>
        /// The off-hand copy of the model. It has no parent, so LateUpdate places it each frame.
        /// </summary>
        Transform mirror;
        /// <summary>
        /// The head-mounted copy, also parentless and placed by LateUpdate.
        /// </summary>
        Transform mouth;
        /// <summary>
        /// Petal swarm of the running Bloom. It is kept in a field so OnDestroy can remove it if
        /// the component dies mid-move.
        /// </summary>
        MC_Swarm swarm;
        /// <summary>
        /// Ghost arm renderers of a running Asura, destroyed and cleared when it ends and in
        /// OnDestroy.
        /// </summary>
        readonly List<LineRenderer> arms = new List<LineRenderer>();
        /// <summary>
        /// Kitetsu stacks, from 0 to 6. OnHit raises them, Tick clears them after 4 s without a
        /// hit, and Modify and Ambient read them.
        /// </summary>
        int curse;
        /// <summary>
        /// Time of the last Kitetsu hit, used by the curse reset in Tick.
        /// </summary>
        float lastHitAt;
        /// <summary>
        /// The gear timers are absolute Time.time values. A mode runs while Time.time is below its
        /// Until value, and gear2Next is the earliest time Second may start again.
        /// </summary>
        float gear2Until;
        float gear2Next;
        float gear5Until;
        /// <summary>
        /// Earliest time GiantFist may punch again. It is set only when a punch actually finds a
        /// target.
        /// </summary>
        float nextG3;
        /// <summary>
        /// Throttles the Gear Second steam puffs to one every 0.13 s.
        /// </summary>
        float nextSteam;
        /// <summary>
        /// Gear Fifth can trigger only once for the life of this component, because nothing resets
        /// this flag.
        /// </summary>
        bool used5;
        /// <summary>
        /// Example: power 100 gives 1, power 40 gives 0.4, and power 5 clamps to 0.1. Every damage
        /// and duration scaling in the moves multiplies by this value or its square root.
        /// </summary>
        float power01 { get { return Mathf.Max(0.1f, power / 100f); } }
        /// <summary>
        /// Holder's vertical world scale, at least 0.5, or 1 when there is no rig. It scales
        /// reaches, radii and effect sizes, so lossyScale.y 2 doubles them while 0.3 still gives
        /// 0.5.
        /// </summary>
        float S { get { return me != null && me.mainRig != null ? Mathf.Max(0.5f, me.mainRig.transform.lossyScale.y) : 1f; } }
        /// <summary>
        /// Gates the visual work. Damage, impulses and stuns are applied outside it, so they happen
        /// with effects turned off too.
        /// </summary>
        bool Fx { get { return model != null && model.effects; } }

        /// <summary>
        /// Both treat 0 and negative fields as unset. A set range replaces the default in every
        /// range check of this kind, so with range 20, Range(12f) lets Senbonzakura start from up
        /// to 20 away.
        /// </summary>
        float Range(float def) { return range > 0f ? range : def; }
        float Cool(float def) { return cooldown > 0f ? cooldown : def; }

        /// <summary>
        /// The runtime calls this once per frame. Nothing runs until the holder, its rig and a
        /// built model with children exist, and everything pauses while the holder is dead or
        /// MC_Hooks.Stopped is set.
        /// </summary>
        public override void Tick(MC_MeleeRuntime rt, float dt) {
            me = rt.Holder;
            if (me == null || me.mainRig == null) return;
            // born is stamped only on the first successful lookup, which starts the Santoryu
            // one-second delay.
            if (model == null) { model = GetComponent<MC_MeleeModel>(); born = Time.time; }
            // A Built root with no children counts as not yet built, so no move or effect runs
            // against an empty model.
            if (model == null || model.Built == null || model.Built.childCount == 0) return;
            if (me.Dead || MC_Hooks.Stopped) return;
            // Read once so every start check below, and in TickB, sees the same answer this frame.
            bool battle = MC_Battle.InBattleNow();

            // Santoryu's extra swords are made once the weapon has had a second to settle.
            if (kind == Santoryu && (mirror == null || mouth == null) && Time.time - born > 1f) MakeSwords();

            // Covers the kinds that start something from Tick. The rest start their moves from
            // OnSwing, while Gunbai, Kunai, Dragon and Ruyi are handled in TickB.
            switch (kind) {
                case Senbonzakura:
                    // Timed starts follow one pattern: in battle only, not while busy, only after
                    // next has passed, and only for a target inside a distance band.
                    if (battle && !busy && Time.time >= next) {
                        float d = rt.TargetDistance;
                        // The band is 3 to Range(12) metres. A target 2 m away is too close and
                        // one 15 m away is too far, so neither starts Bloom.
                        if (d > 3f && d < Range(12f)) { next = Time.time + Cool(10f); rt.Run(Bloom(rt)); }
                    }
                    break;
                case Thunder:
                    if (battle && !busy && Time.time >= next) {
                        float d = rt.TargetDistance;
                        // Instant dash with a 1.7 damage multiplier, started from 5 to Range(16)
                        // metres and then cooled down for Cool(5.5).
                        if (d > 5f && d < Range(16f)) { next = Time.time + Cool(5.5f); rt.Run(Dash(rt, rt.Target, true, Yellow, 1.7f, "Thunderclap and Flash", false)); }
                    }
                    break;
                case Wado:
                case Santoryu:
                    if (battle && !busy && Time.time >= next) {
                        float d = rt.TargetDistance;
                        // Close on it.
                        if (d > 3f && d < Range(9f)) { next = Time.time + Cool(kind == Wado ? 5f : 6.5f); rt.Run(Dash(rt, rt.Target, false, ZoroGreen, kind == Wado ? 1.5f : 1.3f, "Onigiri", true)); }
                    }
                    break;
                case Kitetsu:
                    // The curse fades once it has not bitten anything for a while.
                    if (curse > 0 && Time.time - lastHitAt > 4f) curse = 0;
                    break;
                case Gears:
                    // Runs outside the battle check above because GearTick checks battle itself.
                    GearTick(rt);
                    break;
            }

            // Runs after the first switch so the later kinds get their own start checks with the
            // same battle flag.
            TickB(rt, battle);
            // At most about eight ambient calls per second, whatever the frame rate.
            if (Fx && Time.time >= nextFx) { nextFx = Time.time + 0.12f; Ambient(); }
        }

        // The off-hand sword and the mouth sword are their own copies of the model, because the
        // blade belongs to the hand and cannot be in two places.
        void LateUpdate() {
            // Runs after animation, so the copies follow the hand's final pose for this frame.
            // Nothing is placed until Tick has found both the holder and the model.
            if (me == null || model == null || model.Built == null || me.mainRig == null) return;
            if (mirror != null && me.leftHand != null && me.rightHand != null) {
                Quaternion rot = me.mainRig.transform.rotation;
                Quaternion inv = Quaternion.Inverse(rot);
                // Mirrored across the body's centre, reflecting through its own rotation too,
                // so the off hand's grip carries the same relationship the real hand's does.
                Vector3 local = inv * (model.Built.position - me.rightHand.position);
                // Negating x mirrors across the body's left-right axis. A blade 0.2 m to the right
                // of the right hand ends up 0.2 m to the left of the left hand.
                local.x = -local.x;
                Quaternion lr = inv * model.Built.rotation;
                mirror.position = me.leftHand.position + rot * local;
                // Negating the y and z parts of a quaternion gives the rotation reflected across
                // the local x plane, which matches the mirrored position.
                mirror.rotation = rot * new Quaternion(lr.x, -lr.y, -lr.z, lr.w);
                // World scale can be written straight into localScale because the copy has no
                // parent.
                mirror.localScale = model.Built.lossyScale;
                // Shown only while the real one is.
                bool show = model.Built.gameObject.activeInHierarchy && !me.Dead;
                // SetActive is called only when the state differs, which avoids re-toggling every
                // frame.
                if (mirror.gameObject.activeSelf != show) mirror.gameObject.SetActive(show);
            }
            if (mouth != null) {
                // This copy sits on the character's head rather than in a hand.
                MC_HeadMount.Place(me, mouth, model.Built.lossyScale.y * 0.85f);
                bool show = model.Built.gameObject.activeInHierarchy && !me.Dead;
                if (mouth.gameObject.activeSelf != show) mouth.gameObject.SetActive(show);
            }
            // Samehada's fin animation runs here, after the copies have been placed.
            LateB();
        }

        // --- Model copies ------------------------------------------------
        // A clone of the built model loses its trail, light and sheath first, so those cannot
        // follow it; the copies are destroyed with this component in OnDestroy.
        Transform CloneModel(string name) {
            // Instantiate copies the whole hierarchy with its components, which is why the trail,
            // light and sheath children are removed before the copy is used.
            GameObject go = GameObject.Instantiate(model.Built.gameObject);
            go.name = name;
            foreach (string junk in new string[] { "MC_ModelTrail", "MC_W3Light", "MC_Sheath" }) {
                Transform t = go.transform.Find(junk);
                if (t != null) GameObject.Destroy(t.gameObject);
            }
            // Detached with its world position kept, so the copy no longer follows the hand.
            // LateUpdate or Hiraishin moves it instead.
            go.transform.SetParent(null, true);
            return go.transform;
        }

        /// <summary>
        /// Needs both hands. Each copy is built only while missing, so a copy destroyed later is
        /// rebuilt on a following Tick.
        /// </summary>
        void MakeSwords() {
            if (me.leftHand == null || me.rightHand == null) return;
            if (mirror == null) mirror = CloneModel("MC_W3Mirror");
            if (mouth == null) mouth = CloneModel("MC_W3Mouth");
        }

        /// <summary>
        /// Removes every object the moves create outside the model's own hierarchy. The glow light
        /// is a child of the model and goes with it.
        /// </summary>
        void OnDestroy() {
            if (mirror != null) GameObject.Destroy(mirror.gameObject);
            if (mouth != null) GameObject.Destroy(mouth.gameObject);
            foreach (LineRenderer l in arms) if (l != null) GameObject.Destroy(l.gameObject);
            if (swarm != null) GameObject.Destroy(swarm.gameObject);
            DestroyB();
        }

        /// <summary>
        /// mid and tip are points 0.6 and 0.95 along the blade's local y axis. Most effects start
        /// at a random point between them, so emission spreads along the upper blade.
        /// </summary>
        void Ambient() {
            Transform blade = model.Built;
            Vector3 tip = blade.TransformPoint(new Vector3(0f, 0.95f, 0f));
            Vector3 mid = blade.TransformPoint(new Vector3(0f, 0.6f, 0f));
            switch (kind) {
                case Getsuga:
                    MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), Ember, 1, 0.9f, 0.55f, 0.05f, -1.4f);
                    Light(mid, Ember, 2.6f, 1.4f);
                    break;
                case Senbonzakura:
                    // Skipped while busy because Bloom hides the blade, and streaks would float in
                    // empty air.
                    if (!busy && UnityEngine.Random.value < 0.4f)
                        MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), new Color(1f, 0.6f, 0.78f), 1, 0.8f, 0.7f, 0.06f, 0.3f);
                    break;
                case Water:
                    if (UnityEngine.Random.value < 0.5f)
                        MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), WaterCol, 1, 0.5f, 0.6f, 0.04f, 1.2f);
                    break;
                case Thunder:
                    if (UnityEngine.Random.value < 0.5f)
                        MC_Vfx.Lightning(Vector3.Lerp(mid, tip, UnityEngine.Random.value), tip + UnityEngine.Random.onUnitSphere * 0.35f, Yellow, 0.025f, 0.1f, 4, 0.2f);
                    Light(mid, Yellow, 2.4f, 1.3f);
                    break;
                case Kitetsu:
                    // Integer division adds particles per three stacks: curse 0 to 2 gives 1, 3 to
                    // 5 gives 2, and 6 gives 3. Light intensity grows by 0.25 per stack, reaching
                    // 2.5 at six.
                    MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), new Color(0.6f, 0.08f, 0.35f), 1 + curse / 3, 0.9f, 0.6f, 0.05f, -0.8f);
                    Light(mid, new Color(0.8f, 0.1f, 0.3f), 2.2f, 1.0f + curse * 0.25f);
                    break;
                case Enma:
                    MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), new Color(0.08f, 0.02f, 0.06f), 1, 0.9f, 0.5f, 0.06f, -1.0f);
                    if (UnityEngine.Random.value < 0.3f) MC_Vfx.Lightning(Vector3.Lerp(mid, tip, UnityEngine.Random.value), tip + UnityEngine.Random.onUnitSphere * 0.4f, Ember, 0.02f, 0.1f, 4, 0.2f);
                    break;
                case Santoryu:
                    Light(mid, ZoroGreen, 2.0f, 1.0f);
                    break;
            }
            // The later kinds add their ambient effects here, at the same 0.12 s rate.
            AmbientB(mid, tip);
        }

        // A light next to the weapon, made once as a child of the model and then reused,
        // with its position, colour and range set again every call.
        UnityEngine.Light glow;

        void Light(Vector3 at, Color c, float rangeM, float intensity) {
            if (glow == null) {
                // Parented to the model so it moves and dies with it. Its name matches one
                // CloneModel strips, so copies never carry a second light.
                GameObject go = new GameObject("MC_W3Light"); go.transform.SetParent(model.Built, false);
                glow = go.AddComponent<Light>(); glow.shadows = LightShadows.None;
            }
            glow.transform.position = at; glow.color = c; glow.range = rangeM;
            // It flickers, because a still light reads as a part of the scene rather than a fire.
            glow.intensity = intensity * (0.85f + UnityEngine.Random.value * 0.3f);
        }

        // ---- Per-swing patterns ------------------------------------------------

        public override void OnSwing(MC_MeleeRuntime rt) {
            // The count rises before the alive check, so swings that do nothing still advance the
            // every-Nth patterns.
            swings++;
            if (me == null) me = rt.Holder;
            if (model == null) model = GetComponent<MC_MeleeModel>();
            // Also covers the case where Tick has not yet found the model.
            if (!MC_PFx.Alive(me) || model == null || model.Built == null) return;
            switch (kind) {
                case Getsuga:
                    // Fires on swings 3, 6, 9 and so on.
                    if (swings % 3 == 0) {
                        // Every third swing sends the big travelling slash.
                        if (Fx) {
                            Vector3 mouthAt = model.Built.TransformPoint(new Vector3(0f, 0.7f, 0f));
                            MC_Vfx.Flash(mouthAt, Ember, 7f, 4f, 0.2f);
                            MC_FxPlus.Streaks(mouthAt, Ember, 12, 6f, 0.4f, 0.07f, -0.5f);
                        }
                        // With the default reach of 18 at speed 30, the slash travels for 0.6 s
                        // after a 0.16 s delay, at 1.5 times weapon damage.
                        rt.Run(Wave(rt, new WaveCfg { body = new Color(0.1f, 0.03f, 0.05f), ember = Ember,
                            dmg = 1.5f, speed = 30f, reach = Range(18f), size = 1.25f, roll = 90f, delay = 0.16f,
                            knock = 9f, what = "Getsuga Tensho", scar = true }));
                    }
                    break;
                case Water:
                    // Six is tested before three, so swings 6 and 12 give Flux, or nothing if a
                    // move is already running, while 3 and 9 give the surface slash. Every other
                    // swing shows only the ribbon.
                    if (swings % 6 == 0) {
                        if (!busy) rt.Run(Flux(rt));
                    } else if (swings % 3 == 0) {
                        rt.Run(SurfaceSlash(rt));
                    } else if (Fx) {
                        // A curved ribbon carrying the scrolling water, rather than one particle stream.
                        Vector3 fwd = rt.ToTarget;
                        MC_Weapons3Fx.WaterRibbon(me.mainRig.position + Vector3.up * 0.9f * S, fwd, Vector3.up, 2.3f * S, 120f, WaterCol, 0.4f, 0.3f);
                    }
                    break;
                case Thunder:
                case Wado:
                case Santoryu:
                    if (Fx) {
                        Vector3 fwd = rt.ToTarget;
                        Color c = kind == Thunder ? Yellow : ZoroGreen;
                        // The slash arc lies in the plane spanned by the aim and its horizontal
                        // side vector, so it sweeps sideways rather than overhead.
                        MC_FxStyle.Slash(me.mainRig.position + Vector3.up * 0.9f * S, fwd, Vector3.Cross(Vector3.up, fwd), 2.1f * S, 130f, c, 0.28f, 0.4f, MC_FxStyle.Family.Cleave);
                    }
                    if (kind == Santoryu) {
                        // Seven is tested first, so swing 21 gives Asura rather than Tora Gari,
                        // and a busy swing 7 gives nothing. Swings 3, 6, 9, 12 and 15 fire the
                        // three-wave fan.
                        if (swings % 7 == 0) { if (!busy) rt.Run(Asura(rt)); }
                        else if (swings % 3 == 0) rt.Run(TigerHunt(rt));
                    }
                    break;
                case Enma:
                    // Draining Enma's own health is the whole cost of holding it.
                    me.health = Mathf.Max(1f, me.health - me.maxHealth * 0.012f);
                    if (swings % 3 == 0) {
                        rt.Run(Wave(rt, new WaveCfg { body = new Color(0.02f, 0f, 0.03f), ember = new Color(0.9f, 0.05f, 0.08f),
                            dmg = 1.4f, speed = 26f, reach = Range(15f), size = 1.1f, roll = 90f, delay = 0.12f,
                            knock = 7f, what = "Haki Slash", lightning = true }));
                    }
                    break;
                case Gears:
                    // Needs both every fourth swing and the nextG3 cooldown. A swing with no enemy
                    // within 9·S leaves the cooldown untouched, so the next fourth swing can try
                    // again.
                    if (swings % 4 == 0 && Time.time >= nextG3) rt.Run(GiantFist(rt));
                    break;
            }
            // SwingB adds the Gunbai gust for the later kinds.
            SwingB(rt);
        }

        // ---- Modify: per-hit multipliers ---------------------------------------
        public override void Modify(MC_MeleeHit h) {
            // Scales the pending hit through h.mult before it is dealt. Kitetsu adds 7% per stack,
            // so six stacks give 1.42 times damage.
            switch (kind) {
                case Kitetsu:
                    h.mult *= 1f + 0.07f * curse;
                    break;
                // Fifth takes priority instead of stacking with Second: a hit during both gets
                // 1.3, not 1.43.
                case Gears:
                    // Only while a transformation is actually running.
                    if (Time.time < gear5Until) h.mult *= 1.3f;
                    else if (Time.time < gear2Until) h.mult *= 1.1f;
                    break;
            }
            // Samehada and Kubiki multipliers apply afterwards, through ModifyB.
            ModifyB(h);
        }

        /// <summary>
        /// Counts every landed hit, then builds a flat push direction from the hit direction. A
        /// near-vertical or zero direction falls back to the direction of the target.
        /// </summary>
        public override void OnHit(MC_MeleeHit h) {
            if (h.target == null || h.rt == null) return;
            hitsLanded++;
            DataHandler t = h.target;
            Vector3 away = MC_UnitOps.Flat(h.dir);
            if (away.sqrMagnitude < 0.01f) away = h.rt.ToTarget;
            away.Normalize();
            switch (kind) {
                case Kitetsu:
                    lastHitAt = Time.time;
                    // Each hit refreshes the reset timer and adds a stack up to six, and it costs
                    // the holder 0.8% of max health with a floor of 1.
                    curse = Mathf.Min(6, curse + 1);
                    if (MC_PFx.Alive(me)) me.health = Mathf.Max(1f, me.health - me.maxHealth * 0.008f);
                    if (Fx) {
                        Color kc = new Color(0.85f, 0.1f, 0.3f);
                        MC_Vfx.Burst(h.point, kc, 8, 4f, 0.2f, 0.6f, -0.4f, 0.15f);
                        MC_FxStyle.Impact(h.point, kc, 0.9f, away, MC_FxStyle.Family.Cleave);
                        // The text shows only on reaching 3 and 6 stacks, not on every hit.
                        if (curse == 3 || curse == 6)
                            MC_FloatText.Show(me.mainRig.transform, "CURSE x" + curse, kc);
                    }
                    break;
                case Gears:
                    // Only while Fifth runs: the target is thrown 9 away and 5 up, then squashed
                    // by Wobble.
                    if (Time.time < gear5Until && MC_PFx.Alive(t)) {
                        MC_UnitOps.Impulse(t, away * 9f + Vector3.up * 5f);
                        // Started on the shared runner rather than on this component, so the
                        // wobble keeps going if the weapon is removed.
                        MC_AbilityKit.Runner.StartCoroutine(Wobble(t));
                        if (Fx) { MC_FloatText.Show(t.mainRig.transform, "BOING", Color.white); MC_FxStyle.Impact(h.point, Color.white, 1.1f, away, MC_FxStyle.Family.Cleave); }
                    }
                    break;
            }
            // The later kinds get the hit, the target and the same flat direction through HitB.
            HitB(h, t, away);
        }

        public override void OnKill(MC_MeleeHit h) { KillB(h); }

        // ---- Shared emission --------------------------------------------------

        void Strike(MC_MeleeRuntime rt, DataHandler t, float damage, Vector3 dir, string what, Color c, float size) {
            // Every area move damages through here, and dead or missing targets are skipped before
            // damage or effects. The impact effect uses the Plasma element and the move's colour.
            if (!MC_PFx.Alive(t)) return;
            rt.Hurt(t, damage, dir, what);
            if (Fx) MC_ImpactKit.Hit(t, t.mainRig.position, dir, size, MC_Element.Plasma, c, null);
        }

        /// <summary>
        /// Stuns first, then pushes along the flat direction and up. A nearly vertical dir falls
        /// back to world forward, so the unit is still knocked over.
        /// </summary>
        static void Down(DataHandler t, Vector3 dir, float seconds, float push, float up) {
            if (!MC_PFx.Alive(t)) return;
            MC_HeroKits.Stun(t, seconds);
            Vector3 fwd = MC_UnitOps.Flat(dir);
            MC_UnitOps.Impulse(t, (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * push + Vector3.up * up);
        }

        /// <summary>
        /// The search radius shrinks to each closer find, so the result is the closest living enemy
        /// strictly within the limit. Every call in this class passes 180, which turns the cone
        /// test off.
        /// </summary>
        DataHandler Nearest(MC_MeleeRuntime rt, float within, float coneDegrees, Vector3 facing) {
            DataHandler best = null; float bd = within;
            foreach (DataHandler d in MC_PFx.Units()) {
                if (!MC_PFx.Alive(d) || d.team == me.team) continue;
                Vector3 to = d.mainRig.position - me.mainRig.position; float dist = to.magnitude;
                if (dist >= bd) continue;
                if (coneDegrees < 180f && Vector3.Angle(facing, MC_UnitOps.Flat(to)) > coneDegrees) continue;
                bd = dist; best = d;
            }
            return best;
        }

        /// <summary>
        /// Re-yields every value of the inner enumerator, so its wait instructions reach the
        /// scheduler from this coroutine.
        /// </summary>
        static IEnumerator Step(IEnumerator it) { while (it.MoveNext()) yield return it.Current; }

        /// <summary>
        /// Projects p onto the segment and clamps to its ends. For p (1,1,0), a at the origin and b
        /// (2,0,0), k is 0.5, the closest point is (1,0,0) and the distance is 1. A zero-length
        /// segment measures from a.
        /// </summary>
        static float DistToSegment(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float k = len2 > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2) : 0f;
            return (p - (a + ab * k)).magnitude;
        }

        /// <summary>
        /// Initialiser settings for Wave. Fields left out keep these defaults, yaw turns the
        /// heading about the vertical, and roll is the slash's twist passed to PlaceSlash.
        /// </summary>
        class WaveCfg {
            public Color body;
            public Color ember;
            public float delay;
            public float yaw;
            public bool scar;
            public bool lightning;
            public float dmg = 1.4f;
            public float speed = 28f;
            public float reach = 16f;
            public float size = 1.2f;
            public float roll = 90f;
            public float knock = 8f;
            public string what = "Slash";
        }

        // -------------------------------------------------------------------------
        // Getsuga, Enma and Santoryu: a slash that travels forward.
        // -------------------------------------------------------------------------
        IEnumerator Wave(MC_MeleeRuntime rt, WaveCfg cfg) {
            // The delay lines the wave up with the swing. The holder is checked again after it,
            // since they may have died while waiting.
            if (cfg.delay > 0f) yield return new WaitForSeconds(cfg.delay);
            if (!MC_PFx.Alive(me)) yield break;
            float s = S;
            Vector3 dir = rt.ToTarget;
            if (Mathf.Abs(cfg.yaw) > 0.1f) dir = Quaternion.AngleAxis(cfg.yaw, Vector3.up) * dir;
            // Spawns 1.3 in front and 1 up, both scaled by S, so big holders launch from their own
            // chest height.
            Vector3 pos = me.mainRig.position + dir * 1.3f * s + Vector3.up * 1.0f * s;
            Transform body = Fx ? MC_Weapons3Fx.SlashBody(cfg.body, cfg.ember, 2.6f * cfg.size * s) : null;
            // The timed destroy covers the full travel time plus a second. For reach 18 at speed
            // 30 that is 1.6 s, and the finally block removes the body sooner when the loop ends.
            if (body != null) GameObject.Destroy(body.gameObject, cfg.reach / cfg.speed + 1f);
            // The set is local to each wave, so one wave hits an enemy once, but the three Tora
            // Gari waves can each hit the same enemy.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float travelled = 0f, nextPulse = 0f, nextScar = 1.5f;
            // Damage is fixed at launch, so power or weapon changes mid-flight do not alter it.
            float dmg = rt.WeaponDamage * cfg.dmg * power01;
            float radius = 1.3f * cfg.size * s;
            try {
            while (travelled < cfg.reach) {
                // The per-frame step depends on frame time. The ray looks 0.4 beyond it against
                // map geometry, and the wave stops before a wall instead of passing through.
                float step = cfg.speed * Time.deltaTime;
                if (Physics.Raycast(pos, dir, step + 0.4f, MC_GrappleKit.MapMask, QueryTriggerInteraction.Ignore)) break;
                pos += dir * step; travelled += step;
                if (Fx) {
                    MC_Weapons3Fx.PlaceSlash(body, pos, dir, cfg.roll);
                    if (Time.time >= nextPulse) {
                        nextPulse = Time.time + 0.05f;
                        MC_Weapons3Fx.SlashPulse(pos, dir, cfg.ember, 1.6f * cfg.size * s, true);
                        if (cfg.lightning && UnityEngine.Random.value < 0.5f)
                            MC_Vfx.Lightning(pos + UnityEngine.Random.insideUnitSphere * 0.4f,
                                pos + UnityEngine.Random.insideUnitSphere * 1.6f * s, cfg.ember, 0.04f, 0.12f, 5, 0.3f);
                    }
                    // Ground scars appear first at 1.5 m and then every 4 m of travel.
                    if (cfg.scar && travelled >= nextScar) {
                        nextScar += 4f; MC_Weapons3Fx.Scar(pos - Vector3.up * s, cfg.ember, 1.6f * cfg.size);
                    }
                }
                foreach (DataHandler d in MC_PFx.Units()) {
                    if (!MC_PFx.Alive(d) || d.team == me.team || hit.Contains(d)) continue;
                    // Hits when the chest is within the wave radius plus half the target's scale,
                    // at least 0.5. At size 1.25 and S 1 the radius is 1.625, so a normal unit is
                    // hit inside 2.125.
                    if ((MC_GrappleKit.Chest(d) - pos).magnitude >= radius + 0.5f * Mathf.Max(1f, d.mainRig.transform.lossyScale.y)) continue;
                    hit.Add(d);
                    using (MC_ContactLink.From(pos, radius + 1f)) Strike(rt, d, dmg, dir, cfg.what, cfg.ember, 0.8f);
                    MC_UnitOps.Impulse(d, dir * cfg.knock + Vector3.up * 3f);
                    if (Fx) MC_FxStyle.Impact(MC_GrappleKit.Chest(d), cfg.ember, 1.2f, dir, MC_FxStyle.Family.Cleave);
                    // The wave carries on through whatever it hit rather than stopping on the first body.
                }
                yield return null;
            }
            // The end burst also plays when a wall stopped the wave, because that break leads here
            // too.
            if (Fx) { MC_FxStyle.Burst(pos, cfg.ember, 1.6f * cfg.size, MC_FxStyle.Family.Cleave); MC_CamShake.Shake(0.2f, 0.2f); }
            } finally { if (body != null) GameObject.Destroy(body.gameObject); }
        }

        // -------------------------------------------------------------------------
        // Senbonzakura: the blade scatters into petals and glints, which gather at the holder,
        // fly to the target's chest, shred everything near it, and then return into the blade.
        // -------------------------------------------------------------------------
        IEnumerator Bloom(MC_MeleeRuntime rt) {
            // Five phases: scatter, gather at the holder, fly to the target, shred around it,
            // return. Nothing starts without a target, a living holder and a child named MC_Blade.
            DataHandler self = rt.Holder;
            DataHandler cur = rt.Target;
            Transform blade = model.Built.Find("MC_Blade");
            if (cur == null || !MC_PFx.Alive(self) || blade == null) yield break;
            busy = true;
            Color pink = new Color(1f, 0.5f, 0.72f);
            bool cel = MC_Weapons3Fx.Cel;
            Vector3 at = blade.TransformPoint(new Vector3(0f, 0.2f, 0f));
            Vector3 tip = blade.TransformPoint(new Vector3(0f, 1f, 0f));
            // 1400 petals at power 100, clamped to 150 to 2000 before the budget trims them. Power
            // 5 gives power01 0.1, or 140, which rises to 150.
            int n = MC_FxBudget.Particles(Mathf.Clamp(Mathf.RoundToInt(1400f * power01), 150, 2000), at);
            swarm = MC_Swarm.Create(this, n, MC_Weapons3Fx.PetalTex(cel), !cel, pink, cel ? 0.16f : 0.22f, at, tip, 4f);
            // One glint per twelve petals, at least eight.
            MC_Swarm glints = MC_Swarm.Create(this, Mathf.Max(8, n / 12), MC_FxPlus.StarTex, true, new Color(1f, 0.85f, 0.95f), 0.1f, at, tip, 4f);
            // The blade stays hidden until the return phase ends, and busy holds off other moves
            // the whole time.
            blade.gameObject.SetActive(false);
            if (Fx) {
                MC_FxStyle.Burst(Vector3.Lerp(at, tip, 0.5f), pink, 1.1f, MC_FxStyle.Family.Cleave);
                MC_FloatText.Show(self.mainRig.transform, "SCATTER", pink);
            }
            float s = S;
            // It leaves along the blade and gathers around the holder first.
            Vector3 c = Vector3.Lerp(at, tip, 0.5f);
            // The gather lasts 0.35 s. Moving a fraction of dt·8 per frame eases the centre toward
            // a point 1.1·S above the holder.
            float t0 = Time.time;
            while (Time.time - t0 < 0.35f && MC_PFx.Alive(self)) {
                c = Vector3.Lerp(c, self.mainRig.position + Vector3.up * 1.1f * s, Time.deltaTime * 8f);
                Drive(swarm, glints, c, 1.5f * s, 5f, 7f);
                yield return null;
            }
            // Then it flies to the target's chest.
            float travel = 0f;
            // The flight is capped at 2.2 s and moves at most 17 m/s. The step is clamped to the
            // remaining distance, so the centre never overshoots the chest.
            while (MC_PFx.Alive(self) && travel < 2.2f) {
                // When the target dies, the nearest enemy within 12·S takes over. With none left
                // the flight ends and the shred starts at the current centre.
                if (!MC_PFx.Alive(cur)) { cur = Nearest(rt, 12f * s, 180f, Vector3.forward); if (cur == null) break; }
                Vector3 tip2 = MC_GrappleKit.Chest(cur);
                Vector3 to = tip2 - c;
                float step = Mathf.Min(to.magnitude, 17f * Time.deltaTime);
                c += to.normalized * step; travel += Time.deltaTime;
                Drive(swarm, glints, c, 1.1f * s, 4f, 5f);
                if (to.magnitude < 0.8f) break;
                yield return null;
            }
            // Shreds for 2.4 s, damaging on a 0.2 s tick that fires at once, so an enemy kept
            // inside takes about twelve ticks of 0.17, roughly twice weapon damage.
            float shred = 0f, tick = 0f;
            while (MC_PFx.Alive(self) && shred < 2.4f) {
                if (!MC_PFx.Alive(cur)) { cur = Nearest(rt, 10f * s, 180f, Vector3.forward); if (cur == null) break; }
                Vector3 tp = MC_GrappleKit.Chest(cur);
                c = Vector3.Lerp(c, tp, Time.deltaTime * 5f);
                // The shred radius breathes between 1.3 and 1.9 times S.
                float shredR = (1.6f + Mathf.Sin(shred * 3f) * 0.3f) * s;
                Drive(swarm, glints, c, shredR, 9f, 9f);
                shred += Time.deltaTime; tick -= Time.deltaTime;
                if (tick <= 0f) {
                    tick = 0.2f;
                    foreach (DataHandler d in MC_PFx.Units()) {
                        // Catches every enemy whose chest lies within the radius plus 0.9 of the
                        // centre, not only the target.
                        if (MC_PFx.Alive(d) && d.team != self.team && (MC_GrappleKit.Chest(d) - c).magnitude < shredR + 0.9f) {
                            Vector3 push = MC_UnitOps.Flat(d.mainRig.position - c);
                            using (MC_ContactLink.From(c, shredR + 1.2f))
                                rt.Hurt(d, rt.WeaponDamage * 0.17f * power01, push.sqrMagnitude > 0.01f ? push.normalized : Vector3.forward, "Senbonzakura");
                            if (Fx && UnityEngine.Random.value < 0.5f) {
                                MC_FxPlus.Glow(d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 0.8f, Color.white, 0.5f, 0.15f, true);
                                MC_Vfx.Burst(d.mainRig.position + Vector3.up, pink, 3, 3f, 0.12f, 0.4f, 0f, 0.2f);
                            }
                        }
                    }
                }
                yield return null;
            }
            // Back into the blade, which is shown again in the same instant.
            float back = 0f;
            // The return lasts 0.55 s toward a point that follows the moving model.
            while (back < 0.55f && MC_PFx.Alive(self)) {
                Vector3 home = model.Built.TransformPoint(new Vector3(0f, 0.4f, 0f));
                // 1 − e^(−9·dt) closes the same share of the gap per second whatever the frame
                // rate, about 14% per frame at 60 fps.
                c = Vector3.Lerp(c, home, 1f - Mathf.Exp(-9f * Time.deltaTime)); back += Time.deltaTime;
                // The swarm shrinks from 1.2·S to 0.1 as it returns, so it reads as sliding back
                // into the blade.
                Drive(swarm, glints, c, Mathf.Lerp(1.2f * s, 0.1f, back / 0.55f), 4f, 12f);
                yield return null;
            }
            // Every phase also ends when the holder dies, so the blade is shown again in that case
            // too.
            if (blade != null) blade.gameObject.SetActive(true);
            if (Fx && model.Built != null) {
                Vector3 here = model.Built.TransformPoint(new Vector3(0f, 0.6f, 0f));
                MC_Vfx.Flash(here, pink, 5f, 3f, 0.15f);
                MC_FxPlus.Glow(here, Color.white, 1.2f, 0.2f, true);
            }
            // The field is cleared so OnDestroy does not destroy the swarm a second time.
            if (swarm != null) { GameObject.Destroy(swarm.gameObject); swarm = null; }
            if (glints != null) GameObject.Destroy(glints.gameObject);
            busy = false;
        }

        /// <summary>
        /// Glints orbit the other way, slightly wider and with a weaker pull, so the two layers
        /// stay apart.
        /// </summary>
        static void Drive(MC_Swarm petals, MC_Swarm glints, Vector3 c, float radius, float spin, float pull) {
            if (petals != null) { petals.centre = c; petals.radius = radius; petals.spin = spin; petals.pull = pull; }
            if (glints != null) { glints.centre = c; glints.radius = radius * 1.1f; glints.spin = -spin * 0.8f; glints.pull = pull * 0.8f; }
        }

        // -------------------------------------------------------------------------
        // Water: a surface cut in a wide arc in front that knocks everyone in it down.
        // -------------------------------------------------------------------------
        IEnumerator SurfaceSlash(MC_MeleeRuntime rt) {
            // The 0.1 s wait lines the cut up with the swing, and the holder is checked again
            // afterwards.
            yield return new WaitForSeconds(0.1f);
            if (!MC_PFx.Alive(me)) yield break;
            float sk = S;
            Vector3 dir = rt.ToTarget;
            // Default reach 4.3, scaled by S.
            float reach = Range(4.3f) * sk;
            foreach (DataHandler d in MC_PFx.Units()) {
                if (!MC_PFx.Alive(d) || d.team == me.team) continue;
                Vector3 to = d.mainRig.position - me.mainRig.position;
                // Under 80 degrees from the aim on either side makes a 160-degree frontal arc.
                if (to.magnitude >= reach || Vector3.Angle(dir, MC_UnitOps.Flat(to)) >= 80f) continue;
                // One hit, then down with a real push so he visibly goes flat along the ground.
                Strike(rt, d, rt.WeaponDamage * 0.9f * power01, dir, "Water Surface Slash", WaterCol, 0.6f);
                // A 0.5 s stun plus a push of 4 flat and 1.5 up.
                Down(d, dir, 0.5f, 4f, 1.5f);
            }
            if (Fx) {
                MC_Weapons3Fx.WaterRibbon(me.mainRig.position + Vector3.up * 0.9f * sk, dir, Vector3.up, reach, 170f, WaterCol, 0.6f, 0.55f);
                MC_FxStyle.Shockwave(MC_PFx.Ground(me.mainRig.position + dir * reach * 0.7f), WaterCol, reach * 0.5f, 0.5f, MC_FxStyle.Family.Cleave);
                MC_CamShake.Shake(0.12f, 0.15f);
            }
        }

        // -------------------------------------------------------------------------
        // Water: Constant Flux, a spinning run of cuts all around the holder while drifting
        // toward the target.
        // -------------------------------------------------------------------------
        IEnumerator Flux(MC_MeleeRuntime rt) {
            // Lasts 1.2 s with a cut every 0.2 s, about six cuts. Each cut damages everyone within
            // 3·S all round, not just in front.
            busy = true;
            float s = S;
            float t0 = Time.time, nextCut = 0f, turn = 0f;
            if (Fx) {
                MC_Weapons3Fx.WaterSpiral(me.mainRig.position, 1.4f * s, 2.2f * s, WaterCol, 1.1f);
                MC_FloatText.Show(me.mainRig.transform, "CONSTANT FLUX", WaterCol);
            }
            while (Time.time - t0 < 1.2f && MC_PFx.Alive(me)) {
                if (Time.time >= nextCut) {
                    nextCut = Time.time + 0.2f;
                    // The turn of 75 degrees per cut only steers the visual ribbon. The damage
                    // ignores direction.
                    turn += 75f;
                    Vector3 cutDir = Quaternion.AngleAxis(turn, Vector3.up) * Vector3.forward;
                    float reach = 3f * s;
                    foreach (DataHandler d in MC_PFx.Units()) {
                        if (!MC_PFx.Alive(d) || d.team == me.team) continue;
                        if ((d.mainRig.position - me.mainRig.position).magnitude >= reach) continue;
                        Vector3 away = MC_UnitOps.Flat(d.mainRig.position - me.mainRig.position).normalized;
                        Strike(rt, d, rt.WeaponDamage * 0.38f * power01, away, "Constant Flux", WaterCol, 0.4f);
                        MC_UnitOps.Impulse(d, away * 3f + Vector3.up * 1.5f);
                    }
                    if (Fx)
                        MC_Weapons3Fx.WaterRibbon(me.mainRig.position + Vector3.up * (0.5f + 0.25f * (turn / 75f % 4f)) * s, cutDir, Vector3.up, 2.5f * s, 250f, WaterCol, 0.45f, 0.4f);
                    DataHandler target = rt.Target;
                    // Each cut nudges the holder 3.5 toward the current target, which gives the
                    // drift.
                    if (target != null) MC_UnitOps.Impulse(me, MC_UnitOps.Flat(target.mainRig.position - me.mainRig.position).normalized * 3.5f);
                }
                yield return null;
            }
            busy = false;
        }

        // -------------------------------------------------------------------------
        // Thunder, Wado and Santoryu: a dash through the target, hitting everything on the way.
        // -------------------------------------------------------------------------
        IEnumerator Dash(MC_MeleeRuntime rt, DataHandler t, bool instant, Color c, float dmgMul, string what, bool ghosts) {
            // The target's position is taken once at the start, so the dash runs in a straight
            // line even if the target moves. busy holds for the whole dash.
            DataHandler self = rt.Holder;
            if (t == null || !MC_PFx.Alive(self)) yield break;
            busy = true;
            float s = S;
            Vector3 start = self.mainRig.position;
            Vector3 flat = MC_UnitOps.Flat(t.mainRig.position - start);
            float dist = flat.magnitude;
            Vector3 dir = dist > 0.01f ? flat / dist : self.mainRig.transform.forward;
            // Goes 2.2·S past the target and is capped at 17. A target 8 away with S 1 gives a
            // 10.2 m dash.
            float travel = Mathf.Min(dist + 2.2f * s, 17f);
            hitSet.Clear();
            if (Fx) {
                MC_Vfx.Flash(start + Vector3.up, c, 8f, 5f, 0.15f);
                if (instant) {
                    MC_Vfx.HitStop(0.08f);
                    MC_HeroFx.ImpactFrame(start + Vector3.up * s, c, 0.6f);
                } else {
                    MC_FloatText.Show(self.mainRig.transform, "ONIGIRI", c);
                }
            }
            float moved = 0f, nextGhost = 0f;
            Vector3 prev = start;
            // A duration of 0.001 makes the first step the whole remaining distance. Otherwise the
            // dash spans about 0.18 s.
            float dur = instant ? 0.001f : 0.18f;
            float dmg = rt.WeaponDamage * dmgMul * power01;
            while (moved < travel - 0.05f && MC_PFx.Alive(self)) {
                // At 60 fps a 10.2 m dash moves 10.2 × 0.0167 / 0.18 ≈ 0.94 m per frame, about
                // eleven frames. The 0.008 floor keeps very fast frames from crawling.
                float want = Mathf.Min(travel - moved, travel * Mathf.Max(Time.deltaTime, 0.008f) / dur);
                // SafeOffset may shorten the step, and a near-zero step ends the dash early, so it
                // stops at obstacles instead of looping.
                Vector3 step = MC_UnitOps.SafeOffset(self.mainRig.position, dir * want);
                if (step.sqrMagnitude < 0.0001f) break;
                MC_UnitOps.Move(self, step);
                moved += step.magnitude;
                Vector3 now = self.mainRig.position;
                foreach (DataHandler d in MC_PFx.Units()) {
                    if (!MC_PFx.Alive(d) || d.team == self.team || hitSet.Contains(d)) continue;
                    // Tests each enemy against this frame's swept segment, which catches fast
                    // movement that a point test would skip.
                    if (DistToSegment(d.mainRig.position, prev, now) >= 1.5f * s) continue;
                    hitSet.Add(d);
                    using (MC_ContactLink.From(prev, now, 1.6f * s)) Strike(rt, d, dmg, dir, what, c, 0.7f);
                    Down(d, dir, 0.5f, 3f, 2f);
                    if (Fx && !instant) MC_Weapons3Fx.Cross(d.mainRig.position + Vector3.up * 0.8f, dir, c, 2, 2f * s);
                }
                if (ghosts && Fx && Time.time >= nextGhost) {
                    nextGhost = Time.time + 0.035f;
                    MC_FxPlus.GhostUnit(self.unit, Vector3.zero, c, 0.4f);
                }
                prev = now;
                // The instant dash takes its single step and leaves. The sweep below then hits
                // along the full start-to-end line, with a wider 1.6·S radius and a 0.7 s stun.
                if (instant) break;
                yield return null;
            }
            Vector3 end = self.mainRig.position;
            if (instant) {
                foreach (DataHandler d in MC_PFx.Units()) {
                    if (!MC_PFx.Alive(d) || d.team == self.team || hitSet.Contains(d)) continue;
                    if (DistToSegment(d.mainRig.position, start, end) >= 1.6f * s) continue;
                    hitSet.Add(d);
                    using (MC_ContactLink.From(start, end, 1.7f * s)) Strike(rt, d, dmg, dir, what, c, 0.8f);
                    Down(d, dir, 0.7f, 3f, 2f);
                }
            }
            if (Fx) {
                Vector3 lift = Vector3.up * 0.9f * s;
                if (instant) {
                    MC_Weapons3Fx.Streak(start + lift, end + lift, c);
                    MC_FxPlus.GhostUnit(self.unit, start - end, c, 0.5f);
                    MC_FxStyle.Slash(end + lift, dir, Vector3.Cross(Vector3.up, dir), 2.2f * s, 150f, Color.white, 0.2f, 0.4f, MC_FxStyle.Family.Cleave);
                } else {
                    MC_Weapons3Fx.Cross(end + lift, dir, c, 3, 2.4f * s);
                    MC_Weapons3Fx.Streak(start + lift, end + lift, c);
                }
                MC_CamShake.Shake(0.18f, 0.12f);
            }
            busy = false;
        }

        // -------------------------------------------------------------------------
        // Santoryu: three travelling slashes fanned out in front.
        // -------------------------------------------------------------------------
        IEnumerator TigerHunt(MC_MeleeRuntime rt) {
            // Three waves fanned at −14, 0 and +14 degrees, each rolled 35 degrees further, at
            // 0.65 times damage each. busy is not set, so other moves can overlap it.
            yield return new WaitForSeconds(0.08f);
            if (!MC_PFx.Alive(me)) yield break;
            if (Fx) {
                MC_FloatText.Show(me.mainRig.transform, "TORA GARI", ZoroGreen);
                MC_Weapons3Fx.Cross(me.mainRig.position + Vector3.up * 0.9f * S + rt.ToTarget * 1.2f, rt.ToTarget, ZoroGreen, 3, 2.3f * S);
            }
            for (int i = -1; i <= 1; i++) {
                rt.Run(Wave(rt, new WaveCfg { body = new Color(0.05f, 0.25f, 0.1f), ember = ZoroGreen,
                    dmg = 0.65f, speed = 26f, reach = Range(9f), size = 0.8f, roll = 90f + i * 35f, yaw = i * 14f,
                    knock = 5f, what = "Tora Gari" }));
            }
        }

        // -------------------------------------------------------------------------
        // Santoryu: Asura, six ghost arms whirling around the holder and cutting everyone close.
        // -------------------------------------------------------------------------
        IEnumerator Asura(MC_MeleeRuntime rt) {
            // Lasts 1.5 s. The six arms exist only with effects on, while the cuts run regardless.
            DataHandler self = rt.Holder;
            busy = true;
            float s = S;
            Color ghost = new Color(0.45f, 1f, 0.6f, 0.75f);
            if (Fx) {
                MC_FloatText.Show(self.mainRig.transform, "ASURA", new Color(0.7f, 1f, 0.75f));
                MC_FxStyle.Aura(self.mainRig.transform, ZoroGreen, 1.6f, MC_FxStyle.Family.Cleave);
                MC_HeroFx.ImpactFrame(self.mainRig.position + Vector3.up * s, ZoroGreen, 0.8f);
                for (int i = 0; i < 6; i++) arms.Add(MC_Weapons3Fx.GhostArm(ghost));
            }
            float t0 = Time.time, nextCut = 0f, dur = 1.5f;
            Transform torso = self.torso != null ? self.torso.transform : self.mainRig.transform;
            while (Time.time - t0 < dur && MC_PFx.Alive(self)) {
                float el = Time.time - t0;
                Vector3 centre = self.mainRig.position + Vector3.up * 1.1f * s;
                Vector3 side = Vector3.Cross(Vector3.up, MC_UnitOps.Flat(self.mainRig.transform.forward)).normalized;
                // The spread opens over the first 0.15 s and closes over the last 0.2 s. At 0.075
                // s the arms reach half of 2.2·S.
                float open = Mathf.Clamp01(el / 0.15f) * Mathf.Clamp01((dur - el) / 0.2f);
                for (int i = 0; i < arms.Count; i++) {
                    if (arms[i] == null) continue;
                    // Arms 0 to 2 sit on one side and spin one way, arms 3 to 5 on the other side
                    // and spin the opposite way, at shoulder heights 0.05, 0.17 and 0.29 times S.
                    float sign = i < 3 ? 1f : -1f;
                    Vector3 shoulder = torso.position + side * 0.3f * s * sign + Vector3.up * (0.05f + 0.12f * (i % 3)) * s;
                    // 520 degrees per second, with each arm 60 degrees apart.
                    float ang = el * 520f * sign + i * 60f;
                    Vector3 hand = centre + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * (2.2f * s * open) + Vector3.up * Mathf.Sin(el * 9f + i) * 0.5f * s;
                    MC_Weapons3Fx.PoseArm(arms[i], shoulder, hand, Vector3.up * 0.3f);
                }
                if (Time.time >= nextCut) {
                    // A cut every 0.18 s, about nine in total, each dealing 0.36 times damage to
                    // everyone within 3.2·S.
                    nextCut = Time.time + 0.18f;
                    float reach = 3.2f * s;
                    foreach (DataHandler d in MC_PFx.Units()) {
                        if (!MC_PFx.Alive(d) || d.team == self.team) continue;
                        if ((d.mainRig.position - self.mainRig.position).magnitude >= reach) continue;
                        Vector3 away = MC_UnitOps.Flat(d.mainRig.position - self.mainRig.position).normalized;
                        Strike(rt, d, rt.WeaponDamage * 0.36f * power01, away, "Asura", ZoroGreen, 0.5f);
                        MC_UnitOps.Impulse(d, away * 2.5f + Vector3.up * 1f);
                    }
                    if (Fx) {
                        Vector3 spin = Quaternion.AngleAxis(el * 520f, Vector3.up) * Vector3.forward;
                        MC_Weapons3Fx.Cross(centre + spin * 1.2f * s, spin, ZoroGreen, 2, 2f * s);
                    }
                }
                yield return null;
            }
            // The arms are also destroyed when the holder dies, since that ends the loop too.
            foreach (LineRenderer l in arms) if (l != null) GameObject.Destroy(l.gameObject);
            arms.Clear();
            busy = false;
        }

        void GearTick(MC_MeleeRuntime rt) {
            // The transformations are battle features only.
            if (!MC_Battle.InBattleNow()) return;
            // Fifth triggers the first time health falls below 45% during battle, and lasts
            // 10·power01 seconds.
            float s = S;
            // Fifth Gear is his last resort, once, and only when he is actually losing.
            if (!used5 && me.health < me.maxHealth * 0.45f) {
                used5 = true;
                gear5Until = Time.time + 10f * power01;
                if (Fx) {
                    MC_FloatText.Show(me.mainRig.transform, "GEAR FIFTH", Color.white);
                    MC_FxStyle.Aura(me.mainRig.transform, Color.white, 10f * power01, MC_FxStyle.Family.Cleave);
                    MC_FxStyle.Shockwave(MC_PFx.Ground(me.mainRig.position), Color.white, 4f, 0.5f, MC_FxStyle.Family.Cleave);
                    MC_Vfx.HitStop(0.1f);
                    if (MC_LuffyRig.For(me) != null) MC_LuffyRig.NikaBody(me, 10f * power01);
                    else MC_AbilityKit.Runner.StartCoroutine(MC_FxPlus.TintBody(me.unit, Color.white, 10f * power01, 0.55f, 0f, 0.7f));
                }
            }
            // Second is the ordinary one, under its own cooldown and only while somebody is near.
            if (Time.time >= gear2Next && Time.time >= gear2Until && rt.TargetDistance < 12f) {
                // Second needs its cooldown over, no run in progress, and a target under 12. It
                // lasts 8·power01 s and cannot start again for Cool(24) s after it starts.
                gear2Until = Time.time + 8f * power01;
                gear2Next = Time.time + Cool(24f);
                if (Fx) {
                    Color steam = new Color(1f, 0.6f, 0.6f);
                    MC_FloatText.Show(me.mainRig.transform, "GEAR SECOND", steam);
                    MC_FxStyle.Burst(me.mainRig.position + Vector3.up * s, steam, 1.2f, MC_FxStyle.Family.Cleave);
                    if (MC_LuffyRig.For(me) != null) MC_LuffyRig.GearTwoBody(me, 8f * power01);
                    else MC_AbilityKit.Runner.StartCoroutine(MC_FxPlus.TintBody(me.unit, new Color(1f, 0.45f, 0.45f), 8f * power01, 0.3f, 0f, 0.15f));
                }
            }
            // And visibly so, for as long as it is running rather than only when it starts.
            if (Fx && Time.time < gear2Until && Time.time >= nextSteam) {
                nextSteam = Time.time + 0.13f;
                MC_Weapons3Fx.Steam(me.mainRig.position + Vector3.up * (0.6f + UnityEngine.Random.value * 1.1f) * s + UnityEngine.Random.insideUnitSphere * 0.25f * s, 0.7f * s);
                // Steam leaking out of the actual hands.
                if (me.rightHand != null && UnityEngine.Random.value < 0.5f) MC_Weapons3Fx.Steam(me.rightHand.position, 0.4f * s);
            }
        }

        // Gear Second and Gear Fifth each add their own speed while they run.
        public override float SpeedBonus(MC_MeleeRuntime rt) {
            // With both modes running the bonus is 0.8. Other kinds always get 0.
            if (kind != Gears) return 0f;
            return (Time.time < gear2Until ? 0.5f : 0f) + (Time.time < gear5Until ? 0.3f : 0f);
        }

        // -------------------------------------------------------------------------
        // Gears: a giant fist punched out at the nearest enemy, hitting everyone where it lands.
        // -------------------------------------------------------------------------
        IEnumerator GiantFist(MC_MeleeRuntime rt) {
            // Picks the nearest enemy within 9·S and uses the right hand, or the left when the
            // right is missing.
            float s = S;
            DataHandler t = Nearest(rt, 9f * s, 180f, Vector3.forward);
            Transform hand = me.rightHand != null ? me.rightHand : me.leftHand;
            if (t == null || hand == null) yield break;
            // The cooldown is set only after a target and a hand are found.
            nextG3 = Time.time + Cool(5f);
            Vector3 aim = MC_PFx.Ground(t.mainRig.position) + Vector3.up * 0.4f * s;
            Color skin = model.Colour1;
            // The hand is the weapon's own model, scaled for this and put back after.
            Transform glove = model.Built;
            Vector3 full = glove.localScale;
            bool nika = MC_LuffyRig.For(me) != null;
            // The model is shrunk to near nothing when MC_LuffyRig.For returns a rig, and
            // otherwise enlarged 2.6 times.
            glove.localScale = nika ? full * 0.001f : full * 2.6f;
            if (Fx) { MC_FloatText.Show(me.mainRig.transform, "GEAR THIRD", new Color(1f, 0.55f, 0.4f)); MC_Weapons3Fx.Steam(hand.position, 1.2f * s); }
            DataHandler self = me;
            // Runs when the punch connects. Its radius grows with the square root of power: 3·S at
            // power 100 and 6·S at power 400.
            Action<Vector3> connect = p => {
                float r = 3.0f * s * Mathf.Sqrt(power01);
                foreach (DataHandler d in MC_PFx.Units()) {
                    if (!MC_PFx.Alive(d) || d.team == self.team) continue;
                    if ((d.mainRig.position - p).magnitude >= r) continue;
                    // Enemies are thrown away from the holder rather than from the impact point,
                    // 13 out and 5 up, after 1.9 times damage.
                    Vector3 away = MC_UnitOps.Flat(d.mainRig.position - self.mainRig.position).normalized;
                    using (MC_ContactLink.From(p, r + 0.5f))
                        Strike(rt, d, rt.WeaponDamage * 1.9f * power01, away, "Gum-Gum Elephant Gun", skin, 1f);
                    MC_UnitOps.Impulse(d, away * 13f + Vector3.up * 5f);
                }
                if (Fx) {
                    MC_FxStyle.Shockwave(MC_PFx.Ground(p), new Color(1f, 0.7f, 0.5f), r * 1.4f, 0.5f, MC_FxStyle.Family.Cleave);
                    MC_FxStyle.Crack(MC_PFx.Ground(p), r, new Color(1f, 0.8f, 0.6f), 2.2f, MC_FxStyle.Family.Cleave);
                    MC_FxStyle.Burst(p, new Color(1f, 0.75f, 0.5f), 1.6f, MC_FxStyle.Family.Cleave);
                    MC_HeroFx.ImpactFrame(p, new Color(1f, 0.7f, 0.5f), 1f);
                    MC_Vfx.HitStop(0.1f);
                    MC_CamShake.Shake(0.45f, 0.3f);
                }
            };
            // Step lets the punch's own waits pass through, and the model's scale is restored only
            // after the punch has finished.
            yield return Step(MC_LuffyArm.Punch(hand, () => aim, skin, skin, 0.3f * s, 3.4f, 0.14f, 0.14f, 0.22f, connect,
                0.4f, 0f, 0f, new Color(1f, 0.8f, 0.7f), null));
            if (glove != null) glove.localScale = full;
        }

        /// <summary>
        /// Squashes the hit unit with MC_AnimeKit's begin and end calls around it, and the scale is
        /// always reset to the base afterwards while the transform exists.
        /// </summary>
        static IEnumerator Wobble(DataHandler d) {
            if (d == null || d.unit == null) yield break;
            // Two and a half squash cycles in 0.7 s, fading linearly from 40%. Height shrinks
            // while width grows, and the reverse.
            // A unit already wobbling keeps the scale it had before the first wobble began.
            Transform t = d.unit.transform; Vector3 baseScale = MC_AnimeKit.BeginSquash(t, 0.7f); float t0 = Time.time;
            while (t != null && Time.time < t0 + 0.7f) {
                float k = (Time.time - t0) / 0.7f;
                // At k 0.1 the sine is 1, giving j = 1 × 0.9 × 0.4 = 0.36: width 1.36 times base
                // and height 0.64.
                float j = Mathf.Sin(k * Mathf.PI * 5f) * (1f - k) * 0.4f;
                t.localScale = new Vector3(baseScale.x * (1f + j), baseScale.y * (1f - j), baseScale.z * (1f + j));
                yield return null;
            }
            if (t != null) t.localScale = baseScale;
            MC_AnimeKit.EndSquash(t, t0 + 0.7f);
        }

        // ==============================================================
        // Samehada, Kubiki Houchou, Kunai, Gunbai, Dragon and Ruyi Jingu Bang.
        // ==============================================================
        bool hidden;
        /// <summary>
        /// Only renderers that were enabled when hiding began, so showing again leaves already-off
        /// parts off.
        /// </summary>
        readonly List<MeshRenderer> shown = new List<MeshRenderer>();
        float energy;         // Samehada's stored chakra, 0 to 1
        /// <summary>
        /// Filled once in LateB from the children of MC_Fins. finBase keeps each fin's starting
        /// scale at the same index.
        /// </summary>
        List<Transform> fins;
        List<Vector3> finBase;
        float blood;          // what regrowth is fed with, cut damage or kills
        int segLive = 4;      // regrown pieces count as undamaged
        Transform kClone;     // the thrown kunai
        float decidedClear;   // forget which shots were already decided about every so often
        /// <summary>
        /// Ids of shots already given a reflect roll. It is cleared every 2 s, after which a shot
        /// still incoming can be rolled again.
        /// </summary>
        readonly HashSet<int> decided = new HashSet<int>();
        MC_W3Cone cone;       // the Fire Dragon's breath while the roar is out
        Transform ext;        // the extended bar
        /// <summary>
        /// Static, so every instance shares one cylinder mesh, built on the first Extend.
        /// </summary>
        static Mesh unitCyl;

        /// <summary>
        /// Repeated calls are harmless: a second hide keeps the first list, and a show without a
        /// hide does nothing.
        /// </summary>
        void SetShown(bool on) {
            if (!on && !hidden) {
                shown.Clear();
                foreach (MeshRenderer m in model.Built.GetComponentsInChildren<MeshRenderer>())
                    if (m.enabled) { shown.Add(m); m.enabled = false; }
                hidden = true;
            } else if (on && hidden) {
                foreach (MeshRenderer m in shown) if (m != null) m.enabled = true;
                shown.Clear(); hidden = false;
            }
        }

        /// <summary>
        /// Same start pattern as Tick. Gunbai scans every frame, regardless of the battle argument,
        /// because DeflectTick checks battle itself.
        /// </summary>
        void TickB(MC_MeleeRuntime rt, bool battle) {
            switch (kind) {
                case Gunbai:
                    DeflectTick(rt);
                    break;
                case Kunai:
                    if (battle && !busy && Time.time >= next) {
                        float d = rt.TargetDistance;
                        // Kunai starts between 4 and Range(14) metres, with a Cool(6.5) s
                        // cooldown.
                        if (d > 4f && d < Range(14f)) { next = Time.time + Cool(6.5f); rt.Run(Hiraishin(rt, rt.Target)); }
                    }
                    break;
                case Dragon:
                    if (battle && !busy && Time.time >= next) {
                        float d = rt.TargetDistance;
                        // Dragon starts between 2 and Range(9) metres, with a Cool(7) s cooldown.
                        if (d > 2f && d < Range(9f)) { next = Time.time + Cool(7f); rt.Run(Roar(rt)); }
                    }
                    break;
                case Ruyi:
                    if (battle && !busy && Time.time >= next) {
                        float d = rt.TargetDistance;
                        // Ruyi starts between 3.5 and Range(13) metres, with a Cool(4.5) s
                        // cooldown.
                        if (d > 3.5f && d < Range(13f)) { next = Time.time + Cool(4.5f); rt.Run(Extend(rt)); }
                    }
                    break;
            }
        }

        /// <summary>
        /// Samehada only. Stored energy drains here at 0.04 per second, so a full store empties in
        /// 25 s even without fighting.
        /// </summary>
        void LateB() {
            if (kind != Samehada) return;
            if (fins == null) {
                fins = new List<Transform>(); finBase = new List<Vector3>();
                Transform group = model.Built.Find("MC_Fins");
                if (group != null) foreach (Transform f in group) { fins.Add(f); finBase.Add(f.localScale); }
            }
            energy = Mathf.Max(0f, energy - Time.deltaTime * 0.04f);
            // Energy 0 pulses 4 times per radian-second at ±10%, and full energy 13 at ±50%.
            float rate = 4f + 9f * energy, amp = 0.1f + 0.4f * energy;
            for (int k = 0; k < fins.Count; k++) {
                if (fins[k] == null) continue;
                float w = 1f + Mathf.Sin(Time.time * rate + k * 0.8f) * amp;
                // Height takes the full pulse and depth 60% of it. At energy 0, w ranges from 0.9
                // to 1.1.
                fins[k].localScale = new Vector3(finBase[k].x, finBase[k].y * w, finBase[k].z * (1f + (w - 1f) * 0.6f));
            }
        }

        /// <summary>
        /// Part of the teardown in OnDestroy. It removes the kunai, the bar and the flame cone,
        /// then shows any renderers that Hiraishin hid.
        /// </summary>
        void DestroyB() {
            if (kClone != null) GameObject.Destroy(kClone.gameObject);
            if (ext != null) GameObject.Destroy(ext.gameObject);
            if (cone != null) GameObject.Destroy(cone.gameObject);
            if (model != null && model.Built != null) SetShown(true);
        }

        void AmbientB(Vector3 mid, Vector3 tip) {
            switch (kind) {
                case Samehada:
                    // The streak chance rises from 40% to 90% with energy, and the glow from 0.8
                    // to 2.8.
                    if (UnityEngine.Random.value < 0.4f + energy * 0.5f)
                        MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), Chakra, 1, 0.7f, 0.5f, 0.05f, -0.6f);
                    Light(mid, Chakra, 2.2f, 0.8f + energy * 2f);
                    break;
                case Kubiki:
                    if (UnityEngine.Random.value < 0.15f)
                        MC_FxPlus.Streaks(Vector3.Lerp(mid, tip, UnityEngine.Random.value), new Color(0.6f, 0.03f, 0.05f), 1, 0.2f, 0.7f, 0.05f, 3f);
                    break;
                case Kunai:
                    Light(mid, Yellow, 1.6f, 0.9f);
                    break;
                case Dragon:
                    // Flames come from the holder's hands rather than the blade: 60% chance per
                    // call for the right hand, 40% for the left.
                    if (me.rightHand != null && UnityEngine.Random.value < 0.6f) MC_FxPlus.Streaks(me.rightHand.position, Fire, 2, 1.2f, 0.35f, 0.06f, -2f);
                    if (me.leftHand != null && UnityEngine.Random.value < 0.4f) MC_FxPlus.Streaks(me.leftHand.position, Fire, 2, 1.2f, 0.35f, 0.06f, -2f);
                    Light(mid, Fire, 2.2f, 1.2f);
                    break;
                case Ruyi:
                    if (UnityEngine.Random.value < 0.25f) MC_FxPlus.Glow(Vector3.Lerp(mid, tip, UnityEngine.Random.value), Gold, 0.35f, 0.3f, true);
                    break;
            }
        }

        void SwingB(MC_MeleeRuntime rt) {
            // Every third swing, on the same counter OnSwing uses.
            if (kind == Gunbai && swings % 3 == 0) rt.Run(Gust(rt));
        }
        void ModifyB(MC_MeleeHit h) {
            switch (kind) {
                case Samehada:
                    // Full energy gives 1.5 times damage.
                    h.mult *= 1f + 0.5f * energy;
                    break;
                case Kubiki:
                    // 0.7 plus 0.1 per intact segment: 1.1 with all four, and 0.8 with one left.
                    h.mult *= ((0.7f + 0.1f * segLive));
                    break;
            }
        }

        void HitB(MC_MeleeHit h, DataHandler t, Vector3 dir) {
            switch (kind) {
                case Samehada:
                    Drain(h, t);
                    break;
                case Kubiki:
                    // Every hit feeds at least 1 blood, even one that dealt nothing.
                    blood += Mathf.Max(1f, h.Dealt);
                    if (Fx) MC_Weapons3Fx.Mist(h.point, 0.7f);
                    // A segment breaks on a heavy hit or on every second landed hit, as long as
                    // more than one remains.
                    if (segLive > 1 && (h.heavy || hitsLanded % 2 == 0)) h.rt.Run(Chip());
                    // Regrowth is checked after the chip, in the same call, so enough stored blood
                    // can refill the lost segment at once.
                    Regrow(h.rt);
                    break;
            }
        }
        void KillB(MC_MeleeHit h) {
            // A Samehada kill adds 0.3 energy. A Kubiki kill adds twice weapon damage in blood,
            // then tries to regrow.
            if (kind == Samehada) energy = Mathf.Min(1f, energy + 0.3f);
            else if (kind == Kubiki && h.rt != null) {
                blood += h.rt.WeaponDamage * 2f; Regrow(h.rt);
            }
        }
        // Samehada: each hit drains the target's energy, silences it briefly and heals the holder.
        void Drain(MC_MeleeHit h, DataHandler t) {
            // Plus 0.14 per hit, so eight hits fill the store from empty (seven reach 0.98).
            energy = Mathf.Min(1f, energy + 0.14f);
            float ate = 0f;
            if (MC_PFx.Alive(t) && t.unit != null) {
                bool anger = MC_HeroCore.UsesEnergy(t);
                // Drains up to 25·power01 from the target. ate is what DrainEnergy returns and
                // feeds the heal and the transfer below.
                ate = MC_HeroCore.DrainEnergy(t, 25f * power01);
                // Reuses the target's existing MC_Silenced, and never shortens a silence that
                // already runs longer.
                MC_Silenced s = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                // A shorter silence when real energy was taken from a unit that uses it.
                s.until = Mathf.Max(s.until, Time.time + (anger && ate >= 1f ? 0.6f : 1.2f) * power01);
            }
            if (MC_PFx.Alive(me)) {
                // Heals 3% of max health plus 0.06% per point drained, times power01. Draining 25
                // at power 100 heals 4.5%.
                MC_PFx.Heal(me, me.maxHealth * (0.03f + 0.0006f * ate) * power01);
                // The holder receives half of what was drained, plus a fixed charge.
                MC_HeroCore.GiveEnergy(me, ate * 0.5f);
                MC_HeroCore.AddCharge(me, 0.12f);
            }
            if (!Fx) return;
            // ONE chakra burst per cut, not per point of damage.
            MC_Swarm burst = MC_Weapons3Fx.Chakra(this,
                t != null && t.mainRig != null ? MC_GrappleKit.Chest(t) : h.point, Chakra);
            // The burst is pulled from the target's chest into the blade over 0.7 s by Siphon.
            h.rt.Run(Siphon(burst, t != null ? MC_GrappleKit.Chest(t) : h.point));
            // The text always shows when the store is full, and on a quarter of the other hits.
            if (energy >= 0.99f || UnityEngine.Random.value < 0.25f)
                MC_FloatText.Show(me.mainRig.transform, energy >= 0.99f ? "CHAKRA FULL" : "CHAKRA", Chakra);
        }
        /// <summary>
        /// The squared easing starts slow and speeds up. The target point is recomputed every
        /// frame, so the burst follows a moving blade while it shrinks from radius 1 to 0.05 and
        /// fades to 40%.
        /// </summary>
        IEnumerator Siphon(MC_Swarm sw, Vector3 from) {
            float e = 0f;
            while (e < 0.7f && sw != null && model != null && model.Built != null) {
                e += Time.deltaTime;
                float k = e / 0.7f;
                Vector3 into = model.Built.TransformPoint(new Vector3(0f, 0.85f, 0f));
                sw.centre = Vector3.Lerp(from, into, k * k);
                sw.radius = Mathf.Lerp(1f, 0.05f, k);
                sw.spin = 9f; sw.pull = 10f; sw.alpha = 1f - k * k * 0.6f;
                yield return null;
            }
            if (sw != null) GameObject.Destroy(sw.gameObject);
            if (Fx && model != null && model.Built != null)
                MC_FxPlus.Glow(model.Built.TransformPoint(new Vector3(0f, 0.85f, 0f)), Chakra, 0.8f, 0.18f, true);
        }
        // Kubiki: a chip is a segment of the blade breaking off.
        IEnumerator Chip() {
            // segLive drops before the lookup, so four intact segments lose MC_Seg3 first, then
            // MC_Seg2 and MC_Seg1. MC_Seg0 never breaks because at least one segment must remain.
            if (segLive <= 1 || model == null || model.Built == null) yield break;
            segLive--;
            Transform seg = model.Built.Find("MC_Seg" + segLive);
            if (seg == null) yield break;
            Vector3 at = seg.TransformPoint(new Vector3(0f, 0.1f, 0.12f));
            if (Fx) {
                // a copy left behind, that tumbles away, so the missing piece is THERE
                GameObject gone = GameObject.Instantiate(seg.gameObject);
                gone.transform.SetParent(null, true);
                Vector3 thrown = Vector3.up * 3f + UnityEngine.Random.insideUnitSphere * 2f;
                // Runs on this component, so the falling piece stops being moved if the weapon is
                // removed.
                StartCoroutine(Fall(gone.transform, thrown));
                MC_FxPlus.Streaks(at, new Color(1f, 0.9f, 0.7f), 8, 5f, 0.3f, 0.05f, 1f);
                MC_Vfx.Flash(at, new Color(1f, 0.85f, 0.6f), 4f, 2.5f, 0.1f);
            }
            float t0 = Time.time;
            // The real segment flattens to a 0.001 height scale over 0.1 s, and the final line
            // pins that value in case the last frame stopped short.
            while (Time.time - t0 < 0.1f && seg != null) {
                seg.localScale = new Vector3(1f, Mathf.Lerp(1f, 0.001f, (Time.time - t0) / 0.1f), 1f);
                yield return null;
            }
            if (seg != null) seg.localScale = new Vector3(1f, 0.001f, 1f);
        }
        /// <summary>
        /// Integrates gravity by hand for 0.9 s while spinning, shrinks by 4 per second over the
        /// last 30%, then destroys the piece.
        /// </summary>
        static IEnumerator Fall(Transform piece, Vector3 velocity) {
            float t0 = Time.time;
            Vector3 spin = UnityEngine.Random.onUnitSphere * 400f;
            while (piece != null && Time.time - t0 < 0.9f) {
                velocity += Physics.gravity * Time.deltaTime;
                piece.position += velocity * Time.deltaTime;
                piece.Rotate(spin * Time.deltaTime);
                if ((Time.time - t0) / 0.9f > 0.7f) piece.localScale *= (1f - Time.deltaTime * 4f);
                yield return null;
            }
            if (piece != null) GameObject.Destroy(piece.gameObject);
        }
        void Regrow(MC_MeleeRuntime rt) {
            // Each regrowth costs 2.2 times weapon damage in blood. The loop can restore several
            // segments in one call until blood or missing segments run out.
            float per = rt.WeaponDamage * 2.2f;
            while (blood >= per && segLive < 4) {
                blood -= per;
                // which is segLive before the increment, the same index Chip broke last. Breaking
                // 4 to 3 hides MC_Seg3, and regrowing 3 to 4 grows MC_Seg3.
                int which = segLive;
                segLive++;
                rt.Run(Grow(which));
            }
        }
        IEnumerator Grow(int idx) {
            if (model == null || model.Built == null) yield break;
            Transform seg = model.Built.Find("MC_Seg" + idx);
            if (seg == null) yield break;
            if (Fx) {
                Vector3 at = seg.TransformPoint(new Vector3(0f, 0.1f, 0.12f));
                MC_Weapons3Fx.Mist(at, 1f);
                MC_Vfx.Flash(at, new Color(0.9f, 0.1f, 0.1f), 5f, 3f, 0.25f);
                MC_FloatText.Show(me.mainRig.transform, "REGROWN", new Color(0.9f, 0.2f, 0.2f));
            }
            // A spring rather than a ramp: it overshoots a little before settling.
            float t0 = Time.time;
            while (Time.time - t0 < 0.4f && seg != null) {
                float k = (Time.time - t0) / 0.4f;
                // Rises to 1.15 over the first 70%, then settles to 1. At k 0.35 the scale is
                // 0.575.
                float s = k < 0.7f ? Mathf.Lerp(0.001f, 1.15f, k / 0.7f) : Mathf.Lerp(1.15f, 1f, (k - 0.7f) / 0.3f);
                seg.localScale = new Vector3(1f, s, 1f);
                yield return null;
            }
            if (seg != null) seg.localScale = Vector3.one;
        }

        // ---- Hiraishin: throw the kunai, then flash to wherever it stuck ----------
        IEnumerator Hiraishin(MC_MeleeRuntime rt, DataHandler t0) {
            // Throws a copy of the model while the real one is hidden, flies it to the target's
            // chest, waits 0.45 s, then teleports the holder beside it for an area hit. busy holds
            // throughout.
            DataHandler self = rt.Holder;
            if (t0 == null || !MC_PFx.Alive(self)) yield break;
            busy = true;
            float sk = S;
            kClone = CloneModel("MC_W3Kunai");
            SetShown(false);
            Vector3 p = model.Built.TransformPoint(new Vector3(0f, 0.5f, 0f));
            kClone.position = p;
            if (Fx) {
                TrailRenderer tr = kClone.gameObject.AddComponent<TrailRenderer>();
                tr.time = 0.25f; tr.widthMultiplier = 0.12f * sk;
                tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                tr.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, true);
                tr.startColor = new Color(Yellow.r, Yellow.g, Yellow.b, 0.8f);
                tr.endColor = new Color(1f, 1f, 1f, 0f);
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                MC_FloatText.Show(self.mainRig.transform, "HIRAISHIN", Yellow);
            }
            Vector3 goal = MC_GrappleKit.Chest(t0);
            float rideT = 0f;
            Vector3 toGoal = goal - p, dir = toGoal.normalized;
            bool inTarget = false;
            // Homes on the chest at 44 m/s for up to 1.2 s. The loop also ends if the clone is
            // destroyed, such as by OnDestroy.
            while (rideT < 1.2f && kClone != null) {
                if (MC_PFx.Alive(t0)) goal = MC_GrappleKit.Chest(t0);
                Vector3 left = goal - p;
                float step = 44f * Time.deltaTime;
                dir = left.normalized;
                // Arrival counts from within one step plus 0.25, and it is a hit only if the
                // target is still alive on arrival.
                if (left.magnitude <= step + 0.25f) {       // already there
                    p = goal;
                    inTarget = MC_PFx.Alive(t0);
                    break;
                }
                p = p + dir * step;
                kClone.position = p;
                // The clone's up axis points along the flight, then it is turned 90 degrees about
                // its own length.
                kClone.rotation = Quaternion.FromToRotation(Vector3.up, dir) * Quaternion.Euler(0f, 90f, 0f);
                rideT += Time.deltaTime;
                yield return null;
            }
            // The clone is gone, so there is nothing to teleport to; only the busy flag is
            // cleared.
            if (kClone == null) { busy = false; yield break; }
            Vector3 flat = MC_UnitOps.Flat(dir);
            // The kunai sticks in the target if it reached it alive, otherwise in the ground.
            Vector3 stick;
            // A flight that times out also goes to the ground branch, at the point below where the
            // clone stopped.
            if (inTarget) {
                using (MC_ContactLink.From(MC_GrappleKit.Chest(t0), 1.5f))
                    Strike(rt, t0, rt.WeaponDamage * 0.6f * power01, flat, "Hiraishin Kunai", Yellow, 0.6f);
                kClone.position = p;
                // Parenting onto the victim keeps it riding with them.
                kClone.SetParent(t0.mainRig.transform, true);
                stick = t0.mainRig.position;
                if (Fx) MC_FloatText.Show(t0.mainRig.transform, "MARKED", Yellow);
            } else {
                stick = MC_PFx.Ground(p);
                kClone.position = stick + Vector3.up * 0.12f;
                kClone.rotation = Quaternion.FromToRotation(Vector3.up, flat + Vector3.down * 0.7f);
            }
            if (Fx) {
                MC_Weapons3Fx.Seal(MC_PFx.Ground(stick), Yellow, 1.3f * sk, 1.4f);
                MC_Vfx.Flash(stick + Vector3.up * 0.3f, Yellow, 6f, 4f, 0.2f);
            }
            yield return new WaitForSeconds(0.45f);
            // A dead holder only cleans up the kunai and shows the model again.
            if (!MC_PFx.Alive(self)) { CleanKunai(); busy = false; yield break; }
            Vector3 origin = self.mainRig.position;
            // Keeps the holder's current height above the ground at the landing point.
            float standHeight = origin.y - MC_PFx.Ground(origin).y;
            // Landing on the side the caster threw from, next to the stuck kunai.
            Vector3 outward = MC_UnitOps.Flat(origin - stick);
            // Lands on the holder's side of the kunai, or back along the throw when the holder
            // stands on top of it.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : -flat;
            Vector3 land = MC_PFx.Ground(stick) + outward * 1.3f * sk + Vector3.up * standHeight;
            Vector3 from1 = origin;
            if (Fx) {
                MC_Vfx.Flash(origin + Vector3.up, Yellow, 9f, 6f, 0.2f);
                MC_FxStyle.Burst(origin + Vector3.up * sk, Yellow, 1.2f, MC_FxStyle.Family.Cleave);
            }
            // Teleport takes the offset, not the destination.
            MC_UnitOps.Teleport(self, land - origin);
            Vector3 from2 = self.mainRig.position;
            if (Fx) {
                MC_Weapons3Fx.Streak(from1 + Vector3.up * sk, from2 + Vector3.up * sk, Yellow);
                MC_Vfx.Flash(from2 + Vector3.up, Yellow, 10f, 6f, 0.25f);
                MC_FxStyle.Shockwave(MC_PFx.Ground(from2), Yellow, 3f, 0.4f, MC_FxStyle.Family.Cleave);
                MC_Weapons3Fx.Cross(stick + Vector3.up * sk, -outward, Yellow, 2, 2.2f * sk);
                MC_CamShake.Shake(0.2f, 0.15f);
            }
            foreach (DataHandler d in MC_PFx.Units()) {
                if (!MC_PFx.Alive(d) || d.team == self.team) continue;
                // Everyone within 2.8·S of the landing spot takes 1.1 times damage and is knocked
                // down for 0.6 s.
                if ((d.mainRig.position - from2).magnitude >= 2.8f * sk) continue;
                Vector3 away = MC_UnitOps.Flat(d.mainRig.position - from2).normalized;
                using (MC_ContactLink.From(from2, 3f * sk))
                    Strike(rt, d, rt.WeaponDamage * 1.1f * power01, away, "Flying Thunder God", Yellow, 0.8f);
                Down(d, away, 0.6f, 4f, 2f);
            }
            CleanKunai();
            busy = false;
        }

        /// <summary>
        /// Shared teardown for Hiraishin's normal and early endings. The field is cleared so
        /// DestroyB finds nothing left.
        /// </summary>
        void CleanKunai() {
            if (kClone != null) { GameObject.Destroy(kClone.gameObject); kClone = null; }
            SetShown(true);
        }

        // ---- Gunbai ----------------------------------------------------------------
        void DeflectTick(MC_MeleeRuntime rt) {
            // Scans every 0.07 s in battle, from a point 0.7 along the blade with a reach of
            // 2.7·S.
            if (Time.time < nextDeflect || !MC_Battle.InBattleNow()) return;
            nextDeflect = Time.time + 0.07f;
            if (Time.time > decidedClear) { decidedClear = Time.time + 2f; decided.Clear(); }
            float s = S;
            Vector3 at = model.Built.TransformPoint(new Vector3(0f, 0.7f, 0f));
            float reach = 2.7f * s;
            // Power 100 gives 85%, and the 98% cap is reached just above power 115.
            float chance = Mathf.Min(98f, 85f * power01);
            List<MC_Shot> shots = MC_ShotGuard.Coming(at, reach, me.team, 0.12f);
            for (int i = 0; i < shots.Count; i++) {
                MC_Shot ss = shots[i];
                // decided.Add returns false for an id already seen, so each shot gets one roll per
                // 2 s window, whether it passed or failed.
                if (!ss.Alive || !decided.Add(ss.Id)) continue;       // already given its ruling once
                // Roll comes from MC_MeleeBase and takes the percentage chance.
                if (MC_MeleeBase.Roll(chance)) Reflect(ss);
            }
        }
        // Back at its owner with speed added.
        void Reflect(MC_Shot ss) {
            // Aims at the shooter's chest height while the shooter lives, and otherwise at a point
            // 10 m back along the shot's path.
            Vector3 pos = ss.position, vel = ss.velocity;
            Unit fired = ss.Shooter;
            Vector3 back = fired != null && fired.data != null && MC_PFx.Alive(fired.data)
                ? fired.data.mainRig.position + Vector3.up * 0.8f
                : pos - vel.normalized * 10f;
            // Ownership changes before the shot is re-aimed, so it now counts as fired by the
            // holder's team.
            ss.SetOwner(me.team, me.unit.gameObject);
            ss.Aim(back, ss.ReturnSpeed(1.4f, 18f));
            if (Fx) {
                Vector3 backTo = vel.sqrMagnitude > 0.01f ? -vel.normalized : Vector3.up;
                MC_FxRework.Ring(pos, backTo, Color.white, 0.2f, 1.6f, 0.35f);
                MC_FxRework.Ring(pos, backTo, new Color(0.9f, 0.3f, 0.3f), 0.1f, 2.4f, 0.45f);
                MC_Weapons2Fx.Spark(pos, new Color(1f, 0.5f, 0.5f));
                if (UnityEngine.Random.value < 0.3f) MC_FloatText.Show(me.mainRig.transform, "REFLECTED", new Color(1f, 0.5f, 0.5f));
            }
        }

        // A push of air that knocks down everyone in front and sends incoming shots back.
        IEnumerator Gust(MC_MeleeRuntime rt) {
            // The 0.15 s wait lines the gust up with the swing. It reaches Range(8)·S inside 42
            // degrees either side of the aim.
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(me)) yield break;
            float s = S;
            Vector3 dir = rt.ToTarget;
            float reach = Range(8f) * s;
            Vector3 mouth = me.mainRig.position + Vector3.up * 1.1f * s + dir * 0.8f * s;
            foreach (DataHandler d in MC_PFx.Units()) {
                if (!MC_PFx.Alive(d) || d.team == me.team) continue;
                Vector3 to = d.mainRig.position - me.mainRig.position;
                if (to.magnitude >= reach || Vector3.Angle(dir, MC_UnitOps.Flat(to)) >= 42f) continue;
                using (MC_ContactLink.From(me.mainRig.position, me.mainRig.position + dir * reach, reach * 0.7f))
                    Strike(rt, d, rt.WeaponDamage * 0.55f * power01, dir, "Gunbai Gust", WindCol, 0.5f);
                // The push grows with the square root of power: 11 at power 100 and 22 at power
                // 400, with a 0.9 s stun.
                Down(d, dir, 0.9f, 11f * Mathf.Sqrt(power01), 3.5f);
            }
            List<MC_Shot> shots = MC_ShotGuard.Coming(mouth + dir * reach * 0.5f, reach * 0.6f, me.team, 0.12f);
            // Shots caught by the gust are always reflected, with no roll, and are marked so
            // DeflectTick does not roll for them again.
            for (int i = 0; i < shots.Count; i++)
                if (shots[i].Alive && decided.Add(shots[i].Id)) Reflect(shots[i]);
            if (Fx) { MC_Weapons3Fx.WindSpiral(mouth, dir, reach, WindCol, 0.75f); MC_CamShake.Shake(0.22f, 0.2f); }
        }

        // -------------------------------------------------------------------------
        // Dragon: a short charge at the mouth, then a cone of fire that follows the target.
        // -------------------------------------------------------------------------
        IEnumerator Roar(MC_MeleeRuntime rt) {
            // A 0.4 s charge at the head, then breath that turns toward the current target while
            // it burns. busy holds throughout.
            DataHandler self = rt.Holder;
            if (!MC_PFx.Alive(self)) yield break;
            busy = true;
            float s = S;
            float reach = Range(9f) * s;
            Transform head = self.head != null ? self.head : self.mainRig.transform;
            Vector3 fwd = rt.ToTarget;
            if (Fx) MC_FloatText.Show(self.mainRig.transform, "FIRE DRAGON'S ROAR", Fire);
            float t0 = Time.time;
            while (Time.time - t0 < 0.4f && MC_PFx.Alive(self)) {
                float k = (Time.time - t0) / 0.4f;
                // The aim keeps following the target during the charge.
                fwd = rt.ToTarget;
                Vector3 charge = head.position + fwd * 0.4f * s;
                if (Fx) {
                    MC_Vfx.Flash(charge, Fire, 3f + 5f * k, 1f + 3f * k, 0.1f);
                    if (UnityEngine.Random.value < 0.6f)
                        MC_FxPlus.Streaks(charge + UnityEngine.Random.onUnitSphere * (1.2f - k) * s, Fire, 1, 0.4f, 0.25f, 0.06f, 0f);
                }
                yield return null;
            }
            // Stops before the breath if the holder died while charging.
            if (!MC_PFx.Alive(self)) { busy = false; yield break; }
            bool cel = MC_Weapons3Fx.Cel;
            if (Fx) {
                // The cone is purely visual. Damage below runs on its own tick whether or not the
                // cone exists.
                cone = MC_W3Cone.Make(Fire, Mathf.Max(1f, s), cel);
                MC_Weapons3Fx.DragonSilhouette(head.position + fwd * 0.5f * s, fwd, Fire, 1.9f * s, 1.35f);
                MC_CamShake.Shake(0.2f, 0.4f);
            }
            // Burns for 1.3 s at power 100 and 2.6 s at power 400, by the square root.
            float dur = 1.3f * Mathf.Sqrt(power01);
            float tick = 0f;
            float nextFire = 0f;
            t0 = Time.time;
            while (Time.time - t0 < dur && MC_PFx.Alive(self)) {
                // It turns toward the target while it burns.
                DataHandler target = rt.Target;
                if (target != null) fwd = MC_UnitOps.Flat(target.mainRig.position - self.mainRig.position).normalized;
                Vector3 breath = head.position + fwd * 0.45f * s;
                if (cone != null) cone.Aim(breath, fwd + Vector3.up * 0.04f);
                if (Fx && cel && Time.time >= nextFire) {
                    nextFire = Time.time + 0.08f;
                    MC_FxStyle.Fire(breath + fwd * (2f + UnityEngine.Random.value * reach * 0.7f) + UnityEngine.Random.insideUnitSphere * 0.5f,
                        Fire, 1f + UnityEngine.Random.value * 0.8f, 0.5f, MC_FxStyle.Family.Cleave);
                }
                tick -= Time.deltaTime;
                if (tick <= 0f) {
                    // Every 0.15 s, chests within reach and within 27 degrees of the aim take 0.24
                    // times damage, a small push and a 3 s burn.
                    tick = 0.15f;
                    foreach (DataHandler d in MC_PFx.Units()) {
                        if (!MC_PFx.Alive(d) || d.team == self.team) continue;
                        Vector3 to = MC_GrappleKit.Chest(d) - breath;
                        if (to.magnitude >= reach || Vector3.Angle(fwd, to) >= 27f) continue;
                        using (MC_ContactLink.From(breath, breath + fwd * reach, reach * 0.5f))
                            rt.Hurt(d, rt.WeaponDamage * 0.24f * power01, fwd, "Fire Dragon's Roar");
                        MC_UnitOps.Impulse(d, fwd * 1.2f);
                        MC_FxRework.OnBurn(d, 3f);
                    }
                }
                yield return null;
            }
            // The field is cleared so DestroyB does not touch the stopped cone.
            if (cone != null) { cone.Stop(); cone = null; }
            busy = false;
        }

        // ---- Ruyi Jingu Bang: stretches out, then snaps back in ------------------
        IEnumerator Extend(MC_MeleeRuntime rt) {
            // Grows a thin bar from the blade tip toward the target's chest and pulls it back,
            // hitting along its length. busy holds for the whole 0.41 s.
            DataHandler self = rt.Holder;
            DataHandler t = rt.Target;
            if (t == null || !MC_PFx.Alive(self) || model.Built == null) yield break;
            busy = true;
            float sk = S;
            // Built once and shared through the static field, then scaled per use.
            if (unitCyl == null) unitCyl = MC_ModelKit.Cyl(1f, 1f, 0f, 1f, 10);
            GameObject go = new GameObject("MC_W3Ruyi");
            go.AddComponent<MeshFilter>().sharedMesh = unitCyl;
            go.AddComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(model.Colour1, false);
            GameObject capGo = new GameObject("cap");
            capGo.transform.SetParent(go.transform, false);
            capGo.AddComponent<MeshFilter>().sharedMesh = unitCyl;
            capGo.AddComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(model.Colour2, true);
            // The cap is a child, so it stretches with the bar and stays at its far end.
            capGo.transform.localScale = new Vector3(1.5f, 0.04f, 1.5f);
            capGo.transform.localPosition = new Vector3(0f, 0.96f, 0f);
            ext = go.transform;
            // It grows out of the weapon's tip toward the target's chest.
            Vector3 tip = model.Built.TransformPoint(new Vector3(0f, 1f, 0f));
            Vector3 mark = MC_GrappleKit.Chest(t);
            Vector3 toMark = mark - tip;
            Vector3 dir = toMark.normalized;
            // Aims 1.8·S past the chest and is capped at Range(13)·S.
            float reach = Mathf.Min(toMark.magnitude + 1.8f * sk, Range(13f) * sk);
            float radius = 0.045f * sk;
            hitSet.Clear();
            if (Fx) {
                MC_FloatText.Show(self.mainRig.transform, "EXTEND", Gold);
                MC_Vfx.Flash(tip, Gold, 6f, 3f, 0.12f);
            }
            // Out in 0.09 s, held for 0.14 s, back in 0.18 s.
            float stretch = 0.09f, hold = 0.14f, back = 0.18f;
            float t0 = Time.time, cur = 0f;
            bool landed = false;
            float dmg = rt.WeaponDamage * 1.5f * power01;
            while (Time.time - t0 < stretch + hold + back && ext != null && MC_PFx.Alive(self)) {
                float k = Time.time - t0;
                // e rises 0 to 1, holds at 1, then falls back to 0. Squaring it eases the length,
                // so at 0.045 s, e is 0.5 and the bar is at a quarter of its reach.
                float e = k < stretch ? k / stretch : k < stretch + hold ? 1f : 1f - (k - stretch - hold) / back;
                cur = reach * Mathf.Clamp01(e) * Mathf.Clamp01(e);
                // The root follows the blade tip every frame while the direction stays fixed from
                // the start.
                Vector3 root = model.Built.TransformPoint(new Vector3(0f, 1f, 0f));
                ext.position = root;
                ext.rotation = Quaternion.FromToRotation(Vector3.up, dir);
                ext.localScale = new Vector3(radius, Mathf.Max(0.01f, cur), radius);
                Vector3 end = root + dir * cur;
                foreach (DataHandler d in MC_PFx.Units()) {
                    if (!MC_PFx.Alive(d) || d.team == self.team || hitSet.Contains(d)) continue;
                    // Tests the chest against the bar's current segment, within 1.4·S, so enemies
                    // anywhere along the bar are hit.
                    if (DistToSegment(MC_GrappleKit.Chest(d), root, end) >= 1.4f * sk) continue;
                    hitSet.Add(d);
                    using (MC_ContactLink.From(root, end, 1.5f * sk))
                        Strike(rt, d, dmg, dir, "Ruyi Jingu Bang", Gold, 0.9f);
                    // A hard flat throw of 17 plus 5 up, then a 0.8 s stun.
                    MC_UnitOps.Impulse(d, MC_UnitOps.Flat(dir) * 17f + Vector3.up * 5f);
                    MC_HeroKits.Stun(d, 0.8f);
                    if (Fx) {
                        MC_Weapons3Fx.ImpactRing(MC_GrappleKit.Chest(d), dir, Gold, 1.4f * sk);
                        MC_HeroFx.ImpactFrame(MC_GrappleKit.Chest(d), Gold, 0.8f);
                        landed = true;
                    }
                }
                if (Fx && k < stretch && k > 0.01f) MC_Weapons3Fx.Blur(root, end, Gold, 0.22f);
                yield return null;
            }
            // A miss still gets its flash at the far end, so the weapon reads as having done something.
            if (Fx && !landed)
                MC_Weapons3Fx.ImpactRing(tip + dir * reach, dir, Gold, 1.1f * sk);
            // The field is cleared so DestroyB finds nothing left to remove.
            if (ext != null) { GameObject.Destroy(ext.gameObject); ext = null; }
            busy = false;
        }
    }
}
