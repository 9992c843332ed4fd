/*
 * Casts ability slots that a builder stored on a unit blueprint. Fire wraps each cast in an owner
 * scope and a debug label. FireInner reads the slot's typed values, scales them by rage stage,
 * vow, charge and series meter, then settles on one main catalogue action: forced, rotated or
 * redirected by a transformation. That action then runs at once or after a windup, with volleys,
 * an echo, a branch and combo steps hung off it. Run credits the action, hands it to a generic
 * runner and falls back to the index switch, whose timed effects are coroutines below. ForceMain,
 * ForceDefaults and TargetFilter are shared statics that callers set and must put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Landfall.TABS;
using GarneNo.Database;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    // What an ability actually does. Catalogue indices:
    //   0 Dash               1 Heal Pulse       2 Shockwave        3 Summon Allies
    //   4 Giant Form         5 Invisibility     6 Rage             7 Leap          8 Blink
    //   9 War Charge        10 Knockback Burst  11 Swap Places     12 Stomp       13 Lightning Strike
    //  14 Meteor            15 Inferno          16 Volley          17 Whirlwind   18 Assassinate
    //  19 Chain Lightning   20 Toxic Cloud      21 Iron Will       22 War Cry     23 Mend / Cleanse
    //  24 Resurrect         25 Lifesteal        26 Gravity Well    27 Force Push  28 Trap: Freeze
    //  29 Trap: Tar         30 Mark             31 Decoys          32 Hex         33 Transform
    //  34 Raise Wall        35 Swap Weapon      36 Suicide Burst   37 Raise the Dead
    public static class MC_AbilityKit
    {
        // When true, the move+mods+branch pipeline is bypassed and the builder's raw amount / radius
        // / duration are used. For previewing a single ability's own effect in the builder.
        public static bool ForceDefaults;

        // While set, targeted picks prefer the nearest enemy this filter admits.
        public static Func<global::DataHandler, bool> TargetFilter;

        /// <summary>
        /// Cache for the first database projectile whose name contains "arrow". Volley fills it on
        /// first need and reuses it after that, so the database list is scanned only while it is
        /// still empty.
        /// </summary>
        private static GameObject fallbackArrow;
        /// <summary>
        /// Material built once from the "Standard" shader. SpawnWall assigns it to cube pieces when
        /// the slot names no prop, and each piece then sets its own colour through its renderer.
        /// </summary>
        private static Material wallMaterial;

        /// <summary>
        /// Keys produced by SealKey, one per sealed host and slot pair. Fire and IsSealed look them
        /// up.
        /// </summary>
        private static readonly HashSet<long> sealedSlots = new HashSet<long>();

        // The action forced by a preview or a bond; -1 means none.
        public static int ForceMain = -1;

        /// <summary>
        /// Several coroutines are started on this runner rather than on the caster's own component:
        /// TryLater, Meteor, Chain, Pull and RiseAndSink.
        /// </summary>
        public static MC_KitRunner Runner
        {
            get { return MC_KitRunner.Instance; }
        }

        /// <summary>Seal slot <paramref name="i"/>'s cast: while sealed, <see cref="Fire"/> refuses any
        /// call that does not name a blueprint as its power source.</summary>
        private static long SealKey(MC_UnitPowers host, int i) { return host.GetInstanceID() * 64L + i; }
        /// <summary>
        /// Sealing uses the key host instance id × 64 + slot, so instance id 7 with slot 2 stores
        /// 450. Keys stay distinct while slots are below 64. A null host is ignored.
        /// </summary>
        public static void Seal(MC_UnitPowers host, int i) { if (host != null) sealedSlots.Add(SealKey(host, i)); }
        /// <summary>
        /// A null host never counts as sealed. Fire therefore lets host-less calls past this check,
        /// although FireInner then needs the host.
        /// </summary>
        public static bool IsSealed(MC_UnitPowers host, int i) { return host != null && sealedSlots.Contains(SealKey(host, i)); }

        /// <summary>
        /// dry marks a preview cast with no gameplay effect. power multiplies the whole cast.
        /// source, when given, replaces the host's own blueprint and also bypasses the seal.
        /// </summary>
        public static void Fire(MC_UnitPowers host, int i, bool dry, float power = 1f, UnitBlueprint source = null)
        {
            // A sealed slot answers only a cast that names its source.
            if (source == null && IsSealed(host, i)) return;
            // One scope for the whole kit call: every spawn it makes gets the caster as its owner.
            var prevOwner = MC_KitRunner.Owner;
            // Owner is set for the synchronous part of the cast only. Coroutines started inside
            // FireInner run later, after the finally below has already put back the previous
            // owner.
            MC_KitRunner.Owner = host != null ? host.Data : null;
            // The previous debug label is saved so that nested casts, such as FireForced calling
            // Fire, restore the outer label when they finish.
            string prevDoing = MC_Debug.Doing;
            // The description is built once and used both for the running label and for the error
            // report in the catch.
            string d = Describe(host, i, source);
            MC_Debug.Doing = "casting " + d;        // name the step so a failure can be traced to it
            // Any exception from the cast is reported through MC_Debug.Caught rather than thrown
            // to the caller. The finally restores Owner and Doing whether or not the cast failed.
            try { FireInner(host, i, dry, power, source); }
            catch (Exception e) { MC_Debug.Caught("casting " + d, e); }
            finally { MC_KitRunner.Owner = prevOwner; MC_Debug.Doing = prevDoing; }
        }

        /// <summary>
        /// Builds a label such as "slot 2 (Dash) of Knight", with " (Clone)" stripped from the host
        /// object's name. The source blueprint is preferred over the host's when looking up the
        /// action name.
        /// </summary>
        internal static string Describe(MC_UnitPowers host, int i, UnitBlueprint source)
        {
            // Any failure while building the label, for example in the store or catalogue lookup,
            // falls back to the bare "slot 2" form.
            try
            {
                UnitBlueprint bp = source ?? host?.Blueprint;
                string name = bp != null ? MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, "ab" + i + ".action")).Name : "?";
                string who = host != null ? host.name.Replace("(Clone)", "").Trim() : "?";
                return "slot " + i + " (" + name + ") of " + who;
            }
            catch (Exception)
            {
                return "slot " + i;
            }
        }

        // The actual cast. Reads what the builder put on the vessel with the store's typed getters.
        private static void FireInner(MC_UnitPowers host, int i, bool dry, float power, UnitBlueprint source)
        {
            // An explicit source blueprint wins over the host's, so a bond or preview can cast
            // another blueprint's slot through this host.
            UnitBlueprint bp = source != null ? source : host.Blueprint;
            // Every store key for this slot shares this prefix, so slot 2 reads "ab2.amount",
            // "ab2.radius" and so on.
            string s = "ab" + i;
            // The context keeps the builder's values within fixed ranges: radius at least 0.3,
            // duration at least 0, count between 1 and 20. target keeps its raw mode number for
            // PickTarget.
            MC_AbilityCtx c = new MC_AbilityCtx
            {
                host = host, unit = host.GetComponent<Unit>(), data = host.Data, bp = bp, slot = s,
                amount = MC_UnitPowerStore.F(bp, s + ".amount"),
                radius = Mathf.Max(0.3f, MC_UnitPowerStore.F(bp, s + ".radius")),
                duration = Mathf.Max(0f, MC_UnitPowerStore.F(bp, s + ".duration")),
                count = Mathf.Clamp(MC_UnitPowerStore.I(bp, s + ".count"), 1, 20),
                target = MC_UnitPowerStore.I(bp, s + ".target"),
                colour = MC_PFx.ToColor(MC_UnitPowerStore.V(bp, s + ".colour"), 1f),
                dry = dry
            };
            // Without unit data there is nothing to cast from or aim at, so the cast ends before
            // any power scaling.
            if (c.data == null) return;

            // Rage: how enraged the body is today raises the power of the cast.
            float baseDrawback = MC_UnitPowerStore.F(bp, s + ".rageBoost");
            // The multiplier grows linearly with stage: with rageBoost 20 at stage 2, power is
            // multiplied by 1 + 2 × 20 / 100 = 1.4. A stage of 0 or a boost of 0 leaves power as
            // it is.
            int drawbackStage = MC_MobRage.StageOf(c.data);
            if (baseDrawback > 0f && drawbackStage > 0) power *= 1f + drawbackStage * baseDrawback / 100f;

            // The vow action is looked up from the stored ".action" value, not from the forced,
            // rotated or form action chosen further down.
            int vow = MC_UnitPowerStore.I(bp, s + ".vow");
            AbAction vowAction = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, s + ".action"));

            // A first-use vow lets the slot cast only once.
            if (vow == 5 && !dry && !MC_HeroCore.FirstUse(c.data, s)) return;

            // The vow multiplier applies to dry casts too. Charge spending and the series meter on
            // the next line run only for real casts, so previews neither use up charges nor bank
            // casts.
            power *= MC_HeroCore.Vow(c, vow, vowAction);
            if (!dry) { power *= MC_HeroCore.SpendCharge(c.data, vowAction); power *= MC_SeriesMeter.OnCast(c.data, vowAction); }     // resonance amplifies; the meter banks the cast under the kit's series
            // Power scales amount fully but radius and duration by only 30% of the excess. At
            // power 1.5, amount is ×1.5 while radius and duration are ×1.15; at power 0.5 they are
            // ×0.85.
            if (power != 1f) { c.amount *= power; c.radius *= 1f + (power - 1f) * 0.3f; c.duration *= 1f + (power - 1f) * 0.3f; }

            // The one main effect: its modifiers and branch hang off it.
            bool forced = ForceMain >= 0;      // preview forces a specific one
            // The main ".action" value is used as a catalogue index directly. The combo keys
            // ".action2" and ".action3" read below are stored one higher, with 0 meaning empty.
            int main = forced ? ForceMain : MC_UnitPowerStore.I(bp, s + ".action");

            // Rotation: spend this ability on its next pool member instead, with no combo.
            bool skipCombo = false;
            // Rotation replaces the combo. Each cast uses one member of the pool [main, action2,
            // action3], leaving out empty or out-of-range entries.
            if (!forced && MC_UnitPowerStore.B(bp, s + ".rotation"))
            {
                List<int> pool = new List<int> { main };
                // The loop reads only the extra keys for actions 2 and 3.
                for (int p = 2; p <= 3; p++)
                {
                    // Subtracting 1 turns an empty combo key (0) into -1, which the range check on
                    // the next line rejects.
                    int extra = MC_UnitPowerStore.I(bp, s + ".action" + p) - 1;
                    if (extra >= 0 && extra < MC_AbilityCatalog.Actions.Length) pool.Add(extra);
                }
                // The host's rotation counter for this slot, taken modulo the pool size, chooses
                // the member. With a pool of three, counter values 0, 1, 2, 3 give members 0, 1,
                // 2, 0.
                int rotated = pool[host.NextRotation(i) % pool.Count];
                // When the rotation lands back on the main action, the builder's scaled values
                // stay as they are.
                if (rotated != main)
                {
                    AbAction rotatedAction = MC_AbilityCatalog.Actions[rotated];
                    main = rotated;
                    // Another member casts at the catalogue's own numbers. Only amount is rescaled
                    // by power here; radius and duration are the catalogue's raw values.
                    c.amount = rotatedAction.Amount * power;
                    c.radius = Mathf.Max(0.3f, rotatedAction.Radius);
                    c.duration = Mathf.Max(0f, rotatedAction.Duration);
                    // A catalogue count of 0 keeps the slot's count. Either way the result is
                    // clamped to 1–20.
                    c.count = Mathf.Clamp(rotatedAction.Count > 0 ? rotatedAction.Count : c.count, 1, 20);
                }
                // Combos are skipped for every rotating slot, even when this cast landed on the
                // main action.
                skipCombo = true;
            }

            // A forced action with defaults casts at the catalogue's own values.
            if (forced && ForceDefaults && main >= 0 && main < MC_AbilityCatalog.Actions.Length)
            {
                // Under FireForced the catalogue entry supplies every number, and power again
                // reaches only the amount.
                AbAction act = MC_AbilityCatalog.Actions[main];
                c.amount = act.Amount * power;
                c.radius = Mathf.Max(0.3f, act.Radius);
                c.duration = Mathf.Max(0f, act.Duration);
                c.count = Mathf.Clamp(act.Count > 0 ? act.Count : c.count, 1, 20);
            }

            // modSize is a percentage change to radius: 50 gives ×1.5, and -100 would give 0 but
            // is floored at ×0.2. It applies after any rotation or default override.
            float modSize = MC_UnitPowerStore.F(bp, s + ".modSize");
            if (modSize != 0f) c.radius *= Mathf.Max(0.2f, 1f + modSize / 100f);        // wider area
            // The homing flag is carried on the context for whatever the action does with it
            // later.
            c.homing = MC_UnitPowerStore.B(bp, s + ".modHoming");

            // Transformation redirects what the body casts.
            if (!forced && MC_FormKit.Transformed(host))
            {
                // formAction is stored one-based, so 0 means the form keeps the slot's own main
                // action.
                int formAct = MC_UnitPowerStore.I(bp, s + ".formAction") - 1;
                if (formAct >= 0 && formAct < MC_AbilityCatalog.Actions.Length)
                {
                    AbAction act = MC_AbilityCatalog.Actions[formAct];
                    main = formAct;
                    // Here amount becomes the catalogue's raw amount, without the power scaling
                    // applied earlier.
                    c.amount = act.Amount;
                    c.radius = Mathf.Max(0.3f, act.Radius);
                    c.duration = Mathf.Max(0f, act.Duration);
                    c.count = Mathf.Clamp(act.Count > 0 ? act.Count : c.count, 1, 20);
                }
                // formPower is a percentage applied to both the slot's and the form's values. 50
                // gives amount ×1.5 and radius ×(1 + 50/300) ≈ 1.17. -50 halves the amount and
                // leaves radius unchanged. -150 floors amount at 0.
                float formPower = MC_UnitPowerStore.F(bp, s + ".formPower");
                if (formPower != 0f)
                {
                    c.amount *= Mathf.Max(0f, 1f + formPower / 100f);
                    c.radius *= 1f + Mathf.Max(0f, formPower) / 300f;
                }
            }

            // The cast itself, run immediately or after the windup resolves.
            AbAction mainAction = MC_AbilityCatalog.Action(main);
            // Go is the deferred body of the cast. It captures c, main, forced and skipCombo, and
            // runs either now or when the windup coroutine finishes, so it checks the caster's
            // state again at that point.
            Action Go = () =>
            {
                // Real casts stop here if the caster died during the windup. Dry previews run
                // regardless.
                if (!c.dry && !MC_PFx.Alive(c.data)) return;
                // A frozen body casts nothing, unless it is breaking out.
                if (!c.dry && MC_Freeze.IsFrozen(c.data) && !MC_Speedster.Breaking(c.data)) return;
                // Present plays the shout, sound and effect prefab before the effect itself, so
                // they appear even if the action later finds no target.
                Present(c);                                      // the call before the ability
                MC_FeelAb.Release(c, mainAction);
                // The slot's own filter applies only during this synchronous Run. Copies, the echo
                // and combo steps, including zero-delay ones, run after the finally and see
                // whatever TargetFilter holds at that time.
                Func<global::DataHandler, bool> savedScope = TargetFilter;
                TargetFilter = MC_SlotTools.Filter(bp, s, c.data);
                try { Run(c, main); }
                finally { TargetFilter = savedScope; }

                // Volleys, echo and branch are real-cast extras and never appear in previews.
                if (!c.dry)
                {
                    MC_FormKit.Started(c, mainAction);

                    // Volleys: the cast repeats at random targets.
                    int volleys = Mathf.Clamp(MC_UnitPowerStore.I(bp, s + ".modCopies"), 0, 6);
                    for (int k = 1; k <= volleys; k++)
                    {
                        // Each extra starts from c.With(mainAction), and then its numbers are set
                        // explicitly from the final cast values.
                        MC_AbilityCtx copyCtx = c.With(mainAction);
                        copyCtx.amount = c.amount * 0.6f;
                        copyCtx.radius = c.radius;
                        copyCtx.duration = c.duration;
                        copyCtx.count = c.count;
                        copyCtx.target = 5;     // a copy picks a random target
                        host.StartCoroutine(RunLater(copyCtx, main, 0.15f * k));
                    }

                    // One echo: the cast doubles after a beat.
                    if (MC_UnitPowerStore.B(bp, s + ".modEcho"))
                    {
                        MC_AbilityCtx echoCtx = c.With(mainAction);
                        echoCtx.amount = c.amount * 0.5f;
                        echoCtx.radius = c.radius;
                        echoCtx.duration = c.duration * 0.5f;
                        echoCtx.count = c.count;
                        host.StartCoroutine(Echo(echoCtx, main));
                    }

                    // Branching: a percentage fires an alternative.
                    if (!forced) host.StartCoroutine(MC_SlotTools.Branch(host, i));
                }

                // Combos: the remaining actions fire in sequence after the main effect.
                if (forced || skipCombo) return;    // preview shows one isolated ability; rotation fires one action only
                // Negative combo delays are treated as 0, which runs the steps immediately.
                float delay = Mathf.Max(0f, MC_UnitPowerStore.F(bp, s + ".comboDelay"));
                // Combo steps run in slot order, and the first empty or invalid key ends the
                // chain. An empty action2 therefore also hides action3.
                for (int k = 2; k <= 3; k++)
                {
                    int a = MC_UnitPowerStore.I(bp, s + ".action" + k) - 1;
                    if (a < 0 || a >= MC_AbilityCatalog.Actions.Length) break;
                    MC_AbilityCtx step = c.With(MC_AbilityCatalog.Actions[a]);
                    // With no delay, the step runs synchronously in this frame. With delay 0.5,
                    // step 2 runs at 0.5 s and step 3 at 1.0 s, because the delay is multiplied by
                    // the step's position.
                    if (delay <= 0f) Run(step, a);
                    else host.StartCoroutine(RunLater(step, a, delay * (k - 1)));
                }
            };

            // Feel: a charging action winds up before it goes.
            float windup = 0f;
            // A dead caster never winds up. WantsWindup decides from the context and action, and
            // writes out the windup length.
            bool gathering = !c.data.Dead && MC_FeelAb.WantsWindup(c, mainAction, out windup);
            // The body poses for the ability: held while the windup winds, or fired as a pulse otherwise.
            if (!c.dry && !c.data.Dead) MC_AbilityPoses.Play(c, mainAction, gathering ? windup : 0f);

            // Only the windup path calls MC_Recovery.After, right after Go, once the charged cast
            // has gone off.
            if (gathering) host.StartCoroutine(MC_FeelAb.Windup(c, mainAction, windup, () => { Go(); MC_Recovery.After(c, mainAction); }));
            else Go();
        }

        // Echo: re-casts after a beat.
        private static IEnumerator Echo(MC_AbilityCtx c, int index)
        {
            // The one-second beat is fixed and does not depend on the slot's combo delay.
            yield return new WaitForSeconds(1f);
            // The echo is dropped if the caster died during the beat. It shows a faint ghost of
            // the caster in the slot colour before the recast.
            if (MC_PFx.Alive(c.data))
            {
                MC_FloatText.Show(c.data.mainRig.transform, "ECHO", new Color(c.colour.r, c.colour.g, c.colour.b, 0.8f));
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(c.colour.r, c.colour.g, c.colour.b, 0.4f), 0.4f);
                Run(c, index);
            }
        }

        // A copy, or a delayed combo step.
        private static IEnumerator RunLater(MC_AbilityCtx c, int index, float delay)
        {
            // Used for volley copies and delayed combo steps; the delay is counted from the moment
            // the coroutine starts.
            yield return new WaitForSeconds(delay);
            // Dry steps run whether or not the caster is alive, which keeps preview combos
            // playing. Real steps need a living caster.
            if (c.dry || MC_PFx.Alive(c.data)) Run(c, index);
        }

        // The speaking: the ability's own call, sound and effect.
        private static void Present(MC_AbilityCtx c)
        {
            // The shout text shows only when it is not empty and the Shouts combat hook is on; the
            // hook's fallback value passed here is false.
            string shout = c.S("shout");
            if (!string.IsNullOrEmpty(shout) && MC_CombatHooks.On(MC_CombatHooks.Shouts, false))
                MC_FloatText.Show(c.data.mainRig.transform, shout, c.colour);

            // The slot's volume and pitch come straight from the store and are handed to the
            // shared MC_Sound.Play through PlaySound.
            PlaySound(c.S("sound"), c.Pos, MC_UnitPowerStore.F(c.bp, c.slot + ".volume"),
                MC_UnitPowerStore.F(c.bp, c.slot + ".pitch"));

            // An optional effect prefab at the caster, cleared after eight seconds.
            GameObject prefab = MC_UnitOps.AsGameObject((object)MC_UnitPowerStore.ItemById(c.S("fx"), AssetType.Fx));
            // An empty or unresolved fx id yields null, and then no effect object is spawned.
            if (prefab != null)
            {
                GameObject fx = MC_PFx.SpawnFx(prefab, c.Pos, Quaternion.identity, null, 1f);
                // The spawned effect is destroyed after 8 seconds no matter how long it would
                // otherwise last.
                if (fx != null) UnityEngine.Object.Destroy(fx, 8f);
            }
        }

        public static void PlaySound(string raw, Vector3 pos, float volume = 1f, float pitch = 1f)
        => MC_Sound.Play(raw, pos, volume, pitch);

        // -------------------------------------------------------------------
        // Preview: casts the ability on whatever the model viewer shows. Two
        // beats to let the model spawn first.
        // -------------------------------------------------------------------
        public static void TryInPreview(int n) { Runner.StartCoroutine(TryLater(n)); }
        /// <summary>
        /// TryInPreview starts this on the runner. The two null yields wait two frames, so the
        /// model viewer's spawned list is filled before the cast.
        /// </summary>
        private static IEnumerator TryLater(int n)
        {
            yield return null;
            yield return null;
            MCModelViewer viewer = MCModelViewer._instance;
            // If there is no viewer or no spawned list, the coroutine ends without a cast.
            if (viewer == null || viewer.DisplayModel_SpawnedList == null) yield break;
            foreach (GameObject go in viewer.DisplayModel_SpawnedList)
            {
                Unit u = go != null ? go.GetComponent<Unit>() : null;
                if (u == null) continue;
                // A preview model without powers gets the component added and initialised from its
                // Unit, so Fire has a host to read from.
                MC_UnitPowers comp = go.GetComponent<MC_UnitPowers>();
                if (comp == null) { comp = go.AddComponent<MC_UnitPowers>(); comp.Init(u); }
                // Only the first spawned object that has a Unit is cast on; the yield break ends
                // the loop after it.
                Fire(comp, n, true);    // dry: no gameplay effect on the preview
                yield break;
            }
        }

        /// <summary>
        /// Run is the single entry point for an action by catalogue index. FireInner, copies, the
        /// echo, combo steps and the forced path all come through it.
        /// </summary>
        public static void Run(MC_AbilityCtx c, int index)
        {
            AbAction mainAction = MC_AbilityCatalog.Action(index);
            MC_PFx.Note("ability: " + mainAction.Name);
            // Dry runs skip damage credit, the style scope and the fx scope, and only gesture
            // through DryRun.
            if (c.dry) { DryRun(c, mainAction); return; }

            // Tell the damage counters which ability is credited for what lands next, and always
            // put the prior value back.
            string saveAbility = MC_CombatHooks.CurrentAbility;
            // While this action runs, damage counters credit it by name. The finally puts the
            // earlier name back, so nested or delayed runs do not keep it.
            MC_CombatHooks.CurrentAbility = mainAction.Name;
            // The wreath style scope is opened only when MC_FxStyle.AnyCel is set, using the style
            // for this action's windup family. Otherwise a default Scope stands in, and it is
            // disposed in the finally like a real one.
            MC_FxStyle.Scope wreath = MC_FxStyle.AnyCel
                ? MC_FxStyle.As(MC_FxStyle.FromWindup((int)MC_WindUps.FamilyOf(mainAction)))
                : default(MC_FxStyle.Scope);
            try
            {
                MC_FxReworkAb.Before(c, mainAction);
                // BeginFx takes the context's style size and second colour. The inner finally
                // pairs it with EndFx even when the action throws.
                MC_KitRunner.BeginFx(MC_FxStyleAb.SizeOf(c), MC_FxStyleAb.Colour2Of(c));
                try { RunAction(c, index, mainAction); }
                finally { MC_KitRunner.EndFx(); }
            }
            catch (Exception e)
            {
                // A failing action is only logged as a warning with its name and message, so one
                // broken action does not stop the cast that called it.
                Debug.LogWarning("UC++ : ability '" + mainAction.Name + "' failed: " + e.Message);
            }
            finally { MC_CombatHooks.CurrentAbility = saveAbility; wreath.Dispose(); }
        }

        // Dry run still gestures at the ability so the preview shows the effect size.
        private static void DryRun(MC_AbilityCtx c, AbAction action)
        {
            // Actions that appear in any of the six kit entry arrays also get a large burst, ring,
            // flash, stream and banner in their category colour.
            if (System.Array.IndexOf(MC_AnimeKit.Entries, action) >= 0
                || System.Array.IndexOf(MC_MoreKit.Entries, action) >= 0
                || System.Array.IndexOf(MC_NewKit.Entries, action) >= 0
                || System.Array.IndexOf(MC_SeriesKit.Entries, action) >= 0
                || System.Array.IndexOf(MC_MobRageKit.Entries, action) >= 0
                || System.Array.IndexOf(MC_CyberKit.Entries, action) >= 0)
            {
                Color col = MC_AnimeKit.Col(c, MC_AnimeKit.SeriesColour(action.Category));
                MC_Vfx.Burst(c.Pos, col, 80, 6f, 0.4f, 0.7f, -0.3f, 0.5f);
                MC_Vfx.Ring(c.Feet, col, 3f, 60);
                MC_Vfx.Flash(c.Pos, col, 8f, 4f, 0.4f);
                MC_Vfx.Stream(c.data.mainRig.transform, col, 60f, 1.2f, 0.3f, 2.5f, -0.6f, 0.45f);
                MC_Banner.Show(action.Name, col);
            }
            // The preview marker point is 5 units ahead of the caster's feet, along its facing.
            Vector3 ahead = c.Feet + c.Forward * 5f;
            // Signpost actions draw a bolt to that point and a small pulse there, to show where a
            // targeted cast would go.
            if (action.Aim == AbAim.Signpost)
            { MC_PFx.Bolt(c.Pos + Vector3.up * 0.5f, ahead + Vector3.up, c.colour, 0.07f, 0.7f); MC_PFx.Pulse(ahead, 0.2f, 1.2f, c.colour, 0.1f, 0.7f); }
            // Radius actions draw their real radius, at the marker point when signposted and at
            // the feet otherwise. The other actions get a fixed 1.6 ring at the feet.
            if (action.Uses_(AbUse.Radius))
            { Vector3 c2 = action.Aim == AbAim.Signpost ? ahead : c.Feet; MC_PFx.Pulse(c2, 0.2f, c.radius, c.colour, 0.15f, 0.9f); MC_PFx.Pulse(c2, c.radius, c.radius * 0.85f, Color.white, 0.06f, 0.9f); }
            else { MC_PFx.Pulse(c.Feet, 0.2f, 1.6f, c.colour, 0.12f, 0.6f); }
            // The preview always ends by floating the action's name over the caster.
            MC_FloatText.Show(c.data.mainRig.transform, action.Name, c.colour);
        }

        // -------------------------------------------------------------------
        // The effects. The generic runner goes first; the catalogue switch
        // handles whatever it does not.
        // -------------------------------------------------------------------
        private static void RunAction(MC_AbilityCtx c, int index, AbAction a)
        {
            // When the generic runner reports the action as handled, the index switch below is
            // skipped.
            if (MC_Redo.RunGeneric(c, a)) return;
            Vector3 pos = c.Pos;
            Vector3 feet = c.Feet;
            switch (index)
            {
                case 0: // Dash
                {
                    // The target is looked up within 60 units. With no target, the dash goes along
                    // the caster's facing.
                    DataHandler toward = PickTarget(c, AbAim.Signpost, 60f);
                    Vector3 dir = Flat(toward != null ? toward.mainRig.position - pos : c.Forward);
                    c.host.StartCoroutine(c.host.Dash(dir, c.amount));
                    MC_PFx.Pulse(feet, 0.3f, 2f, c.colour, 0.1f, 0.35f);
                    break;
                }
                case 1: // Heal Pulse
                {
                    // Centre places the heal on the chosen target, or on the caster when the slot
                    // is unaimed.
                    Vector3 at = Centre(c, a);
                    // The ally list includes the caster, so a heal pulse also heals its own
                    // caster.
                    foreach (DataHandler d in Near(c, at, c.radius, true))
                    {
                        MC_PFx.Heal(d, c.amount);
                        MC_PFx.Pulse(MC_PFx.Ground(d.mainRig.position), 1.2f, 0.1f, new Color(0.4f, 1f, 0.5f, 0.9f), 0.08f, 0.5f);
                    }
                    MC_PFx.Pulse(MC_PFx.Ground(at), 0.2f, c.radius, new Color(0.4f, 1f, 0.5f, 0.9f), 0.15f, 0.5f);
                    break;
                }
                case 2: // Shockwave
                {
                    foreach (DataHandler d in Near(c, pos, c.radius, false))
                    {
                        Vector3 away = Flat(d.mainRig.position - pos);
                        MC_PFx.Damage(d, c.amount, away, c.unit);
                        // Knockback grows with damage: amount 100 pushes 4 + 100 × 0.04 = 8
                        // outward plus 4 up.
                        MC_UnitOps.Impulse(d, away * (4f + c.amount * 0.04f) + Vector3.up * 4f);
                    }
                    MC_PFx.Pulse(feet, 0.2f, c.radius, c.colour, 0.25f, 0.45f);
                    MC_PFx.Pulse(feet, 0.2f, c.radius * 0.7f, Color.white, 0.1f, 0.3f);
                    break;
                }
                case 3: // Summon Allies
                    c.host.Summon(c.S("unit"), c.count, pos, c.colour);
                    break;
                case 4: // Giant Form
                    // Giant form does not stack: while host.giant is set, a new cast does nothing.
                    // Amount 50 gives scale 1.5, and a negative amount gives 1.
                    if (!c.host.giant) c.host.StartCoroutine(c.host.Giant(1f + Mathf.Max(0f, c.amount) / 100f, Mathf.Max(0.5f, c.duration)));
                    break;
                case 5: // Invisibility
                    c.host.StartCoroutine(c.host.Invisible(Mathf.Max(0.5f, c.duration), c.colour));
                    break;
                case 6: // Rage
                {
                    MC_TimedBuff b = MC_TimedBuff.For(c.data);
                    // The buff id includes the slot name, so rage from two slots keeps two
                    // separate entries. Amount 40 passes 1.2 and 0.4 for at least 0.5 s.
                    if (b != null) b.Set("rage" + c.slot, 1f + c.amount / 200f, c.amount / 100f, 0f, Mathf.Max(0.5f, c.duration));
                    c.host.StartCoroutine(c.host.RagePulses(Mathf.Max(0.5f, c.duration), c.colour));
                    break;
                }
                case 7: // Leap
                {
                    // Leap needs a target within 40 units and does nothing without one.
                    DataHandler near = PickTarget(c, AbAim.Signpost, 40f);
                    if (near != null) c.host.StartCoroutine(Leap(c, near.mainRig.position));
                    break;
                }
                case 8: // Blink
                {
                    // Blink searches only within the slot radius.
                    DataHandler near = PickTarget(c, AbAim.Signpost, c.radius);
                    if (near != null)
                    {
                        // The landing spot is 1.8 units past the target, on the far side from the
                        // caster.
                        Vector3 to = near.mainRig.position + Flat(near.mainRig.position - pos) * 1.8f;
                        // The spot is dropped to the ground and raised by the caster's current
                        // pivot-to-feet height, so the body is not set into the floor.
                        to = MC_PFx.Ground(to) + Vector3.up * (pos.y - feet.y);
                        MC_PFx.Pulse(feet, 1.4f, 0.1f, c.colour, 0.1f, 0.4f);
                        MC_PFx.Bolt(pos, to, c.colour, 0.05f, 0.3f);
                        // Teleport is given the offset from the current pivot, not an absolute
                        // position.
                        MC_UnitOps.Teleport(c.data, to - pos);
                        MC_PFx.Pulse(MC_PFx.Ground(to), 0.1f, 1.6f, c.colour, 0.1f, 0.4f);
                    }
                    break;
                }
                case 9: // War Charge
                {
                    DataHandler toward = PickTarget(c, AbAim.Signpost, 60f);
                    Vector3 dir = Flat(toward != null ? toward.mainRig.position - pos : c.Forward);
                    c.host.StartCoroutine(Charge(c, dir));
                    break;
                }
                case 10: // Knockback Burst
                {
                    // The caster is thrown away from the nearest enemy within 60 units, or
                    // backwards when there is none. Amount 100 gives 15 outward plus 6 up. Enemies
                    // are not moved.
                    DataHandler back = NearestEnemy(c, pos, 60f);
                    Vector3 away = Flat(back != null ? pos - back.mainRig.position : -c.Forward);
                    MC_UnitOps.Impulse(c.data, away * (c.amount * 0.15f) + Vector3.up * 6f);
                    MC_PFx.Pulse(feet, 0.3f, 1.8f, c.colour, 0.08f, 0.35f);
                    break;
                }
                case 11: // Swap Places
                {
                    DataHandler other = PickTarget(c, AbAim.Signpost, c.radius);
                    // The self target mode can return the caster, which would make the swap
                    // meaningless, so it is excluded here.
                    if (other != null && other != c.data)
                    {
                        Vector3 theirs = other.mainRig.position;
                        MC_PFx.Bolt(pos, theirs, c.colour, 0.08f, 0.4f);
                        // Both offsets are taken from the positions read before either teleport,
                        // so neither move depends on the other.
                        MC_UnitOps.Teleport(c.data, theirs - pos);
                        MC_UnitOps.Teleport(other, pos - theirs);
                        MC_PFx.Pulse(MC_PFx.Ground(theirs), 0.1f, 1.5f, c.colour, 0.1f, 0.4f);
                        MC_PFx.Pulse(feet, 0.1f, 1.5f, c.colour, 0.1f, 0.4f);
                    }
                    break;
                }
                case 12: // Stomp
                {
                    foreach (DataHandler d in Near(c, pos, c.radius, false))
                    {
                        // Stomp throws mainly upward, with 10 up and 2 outward.
                        MC_PFx.Damage(d, c.amount, Vector3.up, c.unit);
                        MC_UnitOps.Impulse(d, Vector3.up * 10f + Flat(d.mainRig.position - pos) * 2f);
                    }
                    MC_PFx.Pulse(feet, 0.2f, c.radius, c.colour, 0.3f, 0.5f);
                    MC_PFx.Pulse(feet, c.radius, c.radius * 1.15f, new Color(0.55f, 0.45f, 0.35f, 0.9f), 0.2f, 0.6f);
                    break;
                }
                case 13: // Lightning Strike
                {
                    DataHandler struck = PickTarget(c, AbAim.Signpost, 40f);
                    if (struck != null)
                    {
                        Vector3 cell = struck.mainRig.position;
                        // Three bolts fall from 14 units above, each with a random sideways jitter
                        // of up to 1.5 units. Their widths narrow 0.12, 0.09, 0.06.
                        for (int k = 0; k < 3; k++)
                            MC_PFx.Bolt(cell + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 14f, UnityEngine.Random.Range(-1.5f, 1.5f)),
                                cell, Color.Lerp(c.colour, Color.white, 0.4f), 0.12f - k * 0.03f, 0.35f);
                        MC_PFx.Damage(struck, c.amount, Vector3.down, c.unit);
                        MC_TimedBuff b = MC_TimedBuff.For(struck);
                        // Only the primary target is staggered, for 0.7 s.
                        if (b != null) b.Set("mc_stun", 0.1f, -0.9f, 0f, 0.7f);    // a brief stagger
                        // Other enemies within radius of the struck unit take half damage. The
                        // struck unit is skipped so it is not hit twice.
                        foreach (DataHandler d in Near(c, cell, c.radius, false))
                            if (d != struck)
                                MC_PFx.Damage(d, c.amount * 0.5f, Vector3.down, c.unit);
                        MC_PFx.Pulse(MC_PFx.Ground(cell), 0.2f, Mathf.Max(1f, c.radius), Color.white, 0.1f, 0.3f);
                    }
                    break;
                }
                case 14: // Meteor
                {
                    DataHandler under = PickTarget(c, AbAim.Signpost, 50f);
                    // The meteor runs on the runner, so its fall still resolves if the caster dies
                    // or is removed during the warning.
                    if (under != null) Runner.StartCoroutine(Meteor(c, MC_PFx.Ground(under.mainRig.position)));
                    break;
                }
                case 15: // Inferno
                {
                    Vector3 at = Centre(c, a);
                    // The burn effect comes from the slot's chosen effect, or else the first
                    // status effect whose name contains "fire" and then "burn". It may be null.
                    UnitEffectBase burn = Effect(c, "fire", "burn");
                    foreach (DataHandler d in Near(c, at, c.radius, false))
                    {
                        MC_PFx.Damage(d, c.amount, Flat(d.mainRig.position - at), c.unit);
                        MC_PFx.ApplyEffect(burn, d, c.unit);
                    }
                    Vector3 ground = MC_PFx.Ground(at);
                    // Three rings are drawn, rising from 0.3 to 1.1 start size and shifting
                    // further toward orange.
                    for (int k = 0; k < 3; k++)
                        MC_PFx.Pulse(ground, 0.3f + k * 0.4f, c.radius, Color.Lerp(c.colour, new Color(1f, 0.35f, 0.05f), 0.5f + 0.25f * k), 0.25f, 0.5f + 0.15f * k);
                    break;
                }
                case 16: // Volley
                    Volley(c);
                    break;
                case 17: // Whirlwind
                    c.host.StartCoroutine(Whirlwind(c));
                    break;
                case 18: // Assassinate
                {
                    // The picked target first; else the weakest foe in reach under the threshold.
                    DataHandler pick = null;
                    // The picked target is executed only when its health percentage is at most
                    // amount. With amount 25, a target at 40% is rejected.
                    DataHandler signed = PickTarget(c, AbAim.Signpost, c.radius);
                    if (signed != null && HealthPct(signed) <= c.amount) pick = signed;
                    else
                    { float worst = c.amount;
                        foreach (DataHandler d in Near(c, pos, c.radius, false))
                            if (HealthPct(d) <= worst) { worst = HealthPct(d); pick = d; } }
                    if (pick != null)
                    {
                        Vector3 at = pick.mainRig.position;
                        MC_PFx.Bolt(at + Vector3.up * 6f, at, new Color(0.8f, 0f, 0.05f), 0.15f, 0.4f);
                        MC_PFx.Pulse(MC_PFx.Ground(at), 1.5f, 0.1f, new Color(0.6f, 0f, 0f), 0.15f, 0.5f);
                        // Damage of current health plus 99999 is meant to kill outright, whatever
                        // the unit's health.
                        MC_PFx.Damage(pick, pick.health + 99999f, Flat(at - pos), c.unit);
                        MC_FloatText.Show(pick.mainRig.transform, "EXECUTED", new Color(1f, 0.2f, 0.2f));
                    }
                    break;
                }
                case 19: // Chain Lightning
                {
                    // The first link reaches at least 15 units, or twice the radius when that is
                    // larger. Later jumps use the plain radius.
                    DataHandler first = PickTarget(c, AbAim.Signpost, Mathf.Max(15f, c.radius * 2f));
                    if (first != null) Runner.StartCoroutine(Chain(c, first));
                    break;
                }
                case 20: // Toxic Cloud
                {
                    Vector3 at = Centre(c, a);
                    UnitEffectBase poison = Effect(c, "poison", "acid");
                    // When the slot colour is exactly (1, 0.85, 0.3), the cloud is drawn green;
                    // any other colour is used as it is.
                    Color col = MC_UnitPowerStore.V(c.bp, c.slot + ".colour") == new Vector3(1f, 0.85f, 0.3f) ? new Color(0.45f, 0.9f, 0.2f) : c.colour;
                    // The zone lasts at least 0.5 s and ticks the slot amount and poison effect
                    // for the caster's team.
                    MC_ZoneRunner.Create(MC_PFx.Ground(at), c.radius, Mathf.Max(0.5f, c.duration), c.amount, 0f, poison, null, c.Team, true, c.unit, col);
                    break;
                }
                case 21: // Iron Will
                {
                    Vector3 at = Centre(c, a);
                    foreach (DataHandler d in Near(c, at, c.radius, true))
                    {
                        MC_TimedBuff b = MC_TimedBuff.For(d);
                        // The shield strength is amount as a fraction capped at 1, so amount 150
                        // gives 1.
                        if (b != null) b.Set("mc_shield", 1f, 0f, Mathf.Clamp01(c.amount / 100f), Mathf.Max(0.5f, c.duration));
                        MC_StatusRunner.Mark(d, c.duration, new Color(0.45f, 0.75f, 1f, 0.9f));
                    }
                    MC_PFx.Pulse(MC_PFx.Ground(at), c.radius, 0.3f, new Color(0.45f, 0.75f, 1f, 0.9f), 0.15f, 0.6f);
                    break;
                }
                case 22: // War Cry
                {
                    Vector3 at = Centre(c, a);
                    foreach (DataHandler d in Near(c, at, c.radius, true))
                    {
                        MC_TimedBuff b = MC_TimedBuff.For(d);
                        // War cry uses the same buff numbers as Rage, under the fixed id
                        // "mc_warcry" and applied to every ally in range, including the caster.
                        if (b != null) b.Set("mc_warcry", 1f + c.amount / 200f, c.amount / 100f, 0f, Mathf.Max(0.5f, c.duration));
                        MC_StatusRunner.Mark(d, c.duration, c.colour);
                    }
                    Vector3 ground = MC_PFx.Ground(at);
                    MC_PFx.Pulse(ground, 0.3f, c.radius, c.colour, 0.3f, 0.6f);
                    MC_PFx.Pulse(ground, 0.3f, c.radius * 0.6f, Color.white, 0.12f, 0.45f);
                    break;
                }
                case 23: // Mend
                {
                    Vector3 at = Centre(c, a);
                    foreach (DataHandler d in Near(c, at, c.radius, true))
                    {
                        // Cleansing runs before healing, so effects removed here cannot reduce the
                        // heal.
                        Cleanse(d);
                        MC_PFx.Heal(d, c.amount);
                        MC_PFx.Pulse(MC_PFx.Ground(d.mainRig.position), 0.1f, 1.2f, new Color(0.85f, 1f, 1f, 0.9f), 0.08f, 0.5f);
                    }
                    MC_PFx.Pulse(MC_PFx.Ground(at), 0.2f, c.radius, new Color(0.85f, 1f, 1f, 0.9f), 0.15f, 0.5f);
                    break;
                }
                case 24: // Resurrect
                    // false revives dead allies. Case 37 passes true to raise dead enemies
                    // instead.
                    Revive(c, false);
                    break;
                case 25: // Lifesteal
                    MC_LifelinkRunner.Start(c.unit, c.amount, Mathf.Max(0.5f, c.duration), c.colour);
                    break;
                case 26: // Gravity Well
                    // The victim list is fixed at cast time, so enemies that walk in during the
                    // pull are not dragged.
                    Runner.StartCoroutine(Pull(c, Near(c, pos, c.radius, false)));
                    MC_PFx.Pulse(feet, c.radius, 0.3f, c.colour, 0.2f, 0.5f);
                    break;
                case 27: // Force Push
                    PushWave(c);
                    break;
                case 28: // Trap: Freeze
                {
                    Vector3 at = Centre(c, a);
                    foreach (DataHandler d in Near(c, at, c.radius, false))
                        MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Freeze, Mathf.Max(0.3f, c.duration), 0f, at, new Color(0.6f, 0.9f, 1f, 0.95f), Team.Red);
                    MC_PFx.Pulse(MC_PFx.Ground(at), 0.2f, c.radius, new Color(0.6f, 0.9f, 1f, 0.95f), 0.25f, 0.6f);
                    break;
                }
                case 29: // Trap: Tar
                {
                    Vector3 at = Centre(c, a);
                    foreach (DataHandler d in Near(c, at, c.radius, false))
                        MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Tar, Mathf.Max(0.3f, c.duration), 0f, at, new Color(0.55f, 0.2f, 0.8f, 0.95f), Team.Red);
                    MC_PFx.Pulse(MC_PFx.Ground(at), 0.2f, c.radius, new Color(0.55f, 0.2f, 0.8f, 0.95f), 0.25f, 0.6f);
                    break;
                }
                case 30: // Mark
                {
                    DataHandler near = PickTarget(c, AbAim.Signpost, c.radius);
                    // PickTarget can return allies in modes 7 and 8, so the mark is applied only
                    // to a unit on another team.
                    if (near != null && near.team != c.Team)
                    {
                        MC_PFx.Bolt(pos + Vector3.up * 0.5f, near.mainRig.position, c.colour, 0.06f, 0.6f);
                        MC_StatusRunner.Apply(near, MC_StatusRunner.Kind.Mark, Mathf.Max(0.5f, c.duration), 0f, pos, c.colour, c.Team);
                    }
                    break;
                }
                case 31: // Decoys
                    // Decoys receive amount clamped to 1–100 and the caster's own blueprint.
                    c.host.SummonCopies(c.bp, c.count, pos, Mathf.Clamp(c.amount, 1f, 100f), c.colour, 0f);
                    break;
                case 32: // Hex
                {
                    Vector3 at = Centre(c, a);
                    foreach (DataHandler d in Near(c, at, c.radius, false))
                        MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Hex, Mathf.Max(0.3f, c.duration), Mathf.Clamp(c.amount, 5f, 90f) / 100f, at, c.colour, Team.Red);
                    MC_PFx.Pulse(MC_PFx.Ground(at), c.radius, 0.2f, c.colour, 0.2f, 0.6f);
                    break;
                }
                case 33: // Transform
                    TransformInto(c);
                    break;
                case 34: // Raise Wall
                    SpawnWall(c);
                    break;
                case 35: // Swap Weapon
                {
                    // The slot's weapon id is resolved from the store; an unknown id does nothing.
                    GameObject other = MC_UnitOps.AsGameObject((object)MC_UnitPowerStore.ItemById(c.S("weapon"), AssetType.Weapon));
                    if (other != null)
                    {
                        c.host.SwapWeapon(other);
                        MC_PFx.Pulse(feet, 1.5f, 0.2f, c.colour, 0.1f, 0.4f);
                        // With a positive duration, the blueprint's right-hand weapon is put back
                        // afterwards. A zero duration or no right weapon keeps the swap.
                        if (c.duration > 0f && c.bp.RightWeapon != null) c.host.StartCoroutine(SwapBack(c, c.bp.RightWeapon, c.duration));
                    }
                    break;
                }
                case 36: // Suicide Burst
                    // The blast is centred on the caster and belongs to its team. Its last size
                    // argument is a quarter of the radius, at least 0.5.
                    MC_ExplosionHelper.Explode(pos, c.amount, c.radius, 600f, null, Mathf.Max(0.5f, c.radius / 4f), null, true, c.Team, c.unit);
                    MC_PFx.Pulse(feet, 0.3f, c.radius, c.colour, 0.3f, 0.5f);
                    // The caster then takes health plus 99999 damage, so the burst always costs
                    // its own life.
                    if (c.data.healthHandler != null) c.data.healthHandler.TakeDamage(c.data.health + 99999f, Vector3.up, null, default(global::DamageType));
                    break;
                case 37: // Raise the Dead
                    Revive(c, true);
                    break;
                default:
                    // Indices past 37 are passed to the anime kit to handle.
                    MC_AnimeKit.Run(c, a);
                    break;
            }
        }

        /// <summary>
        /// Flat drops the height and normalises: (3, 5, 4) becomes (0.6, 0, 0.8). A near-zero
        /// horizontal vector gives world forward, so callers always get a usable direction.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// A max health of 0 or less is treated as 1 to avoid dividing by zero. 30 of 120 health
        /// gives 25.
        /// </summary>
        private static float HealthPct(global::DataHandler d) { float m = d.maxHealth > 0f ? d.maxHealth : 1f; return d.health / m * 100f; }

        // Living teammates (allies) or enemies of the caster within range.
        public static List<global::DataHandler> Near(MC_AbilityCtx c, Vector3 centre, float radius, bool allies)
        {
            List<global::DataHandler> list = new List<global::DataHandler>();
            foreach (global::DataHandler d in MC_PFx.Units())
            {
                // Keeps living units whose team equality matches the allies flag: same team for
                // allies, any other team for enemies.
                if (!MC_PFx.Alive(d) || (d.team == c.Team) != allies) continue;
                Vector3 off = d.mainRig.position - centre;
                // A unit more than radius + 2 units above or below is skipped. With radius 5, a
                // unit 8 up is out, while one 6 up and 4 across is in.
                if (Mathf.Abs(off.y) > radius + 2f) continue;     // ignore anything up a cliff face
                off.y = 0f;
                // Range is horizontal only, measured after the height cut.
                if (off.magnitude <= radius) list.Add(d);
            }
            return list;
        }

        private static global::DataHandler NearestEnemy(MC_AbilityCtx c, Vector3 from, float range)
        {
            global::DataHandler best = null;
            // Comparison uses squared distances against range squared. Ties keep the first unit
            // found.
            float bestD = range * range;
            foreach (global::DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team == c.Team) continue;
                float dd = (d.mainRig.position - from).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = d; }
            }
            return best;
        }

        /// <summary>Fires slot <paramref name="i"/> as the given catalogue action at its own default values.</summary>
        public static void FireForced(MC_UnitPowers host, int i, int action)
        {
            // Both statics are saved and restored in the finally, so FireForced can nest inside a
            // preview or another forced call and leave the outer values intact.
            int saveAct = ForceMain;
            bool saveDef = ForceDefaults;
            ForceMain = action;
            ForceDefaults = true;   // gestures and numbers run at the catalogue's own values
            // The forced cast is real, not dry, and uses power 1 with no source, so a sealed slot
            // still refuses it.
            try { Fire(host, i, false); }
            finally { ForceMain = saveAct; ForceDefaults = saveDef; }
        }

        // Picks a unit for the cast's target mode. `range` caps how far away a candidate may be;
        // the self mode ignores it.
        public static global::DataHandler PickTarget(MC_AbilityCtx c, AbAim aim, float range)
        {
            // Target filter: the nearest enemy it admits wins a targeted pick.
            if (TargetFilter != null && aim == AbAim.Signpost && c != null
                && c.data != null && c.data.mainRig != null)
            {
                // The filter search compares plain distances, not squared ones, and a tie goes to
                // the later unit. It applies only to Signpost aims with a caster rig.
                global::DataHandler filtered = null;
                float bestD = range;
                foreach (global::DataHandler d in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(d) || d.team == c.Team || !TargetFilter(d)) continue;
                    float dd = (d.mainRig.position - c.Pos).magnitude;
                    if (dd <= bestD) { bestD = dd; filtered = d; }
                }
                // If the filter admits no enemy in range, picking falls through to the slot's
                // normal mode.
                if (filtered != null) return filtered;
            }

            int mode = c.target;
            // With no mode set: Signpost aims take mode 1 (nearest enemy), Zone aims take mode 7
            // (most hurt ally), and every other aim takes mode 6 (the caster).
            if (mode <= 0) mode = aim == AbAim.Signpost ? 1 : (aim == AbAim.Zone ? 7 : 6);

            // Mode 6 returns the caster without any range check.
            if (mode == 6) return c.data;
            if (mode >= 9)
            {
                global::DataHandler wide = MC_TargetsX.Pick(c, mode, range);
                // Modes 9 and up go to MC_TargetsX. A null result is final for modes 15–17; for
                // the others it falls back to nearest enemy.
                if (wide != null || mode == 15 || mode == 16 || mode == 17) return wide;
                mode = 1;
            }

            // From here, modes 7 and 8 choose among allies and modes 1–5 among enemies.
            bool takeAllies = mode >= 7;
            Vector3 o = c.Pos;
            List<global::DataHandler> pool = new List<global::DataHandler>();
            foreach (global::DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || (d.team == c.Team) != takeAllies) continue;
                if (mode == 8 && d == c.data) continue;     // another ally, not the caster
                if ((d.mainRig.position - o).magnitude <= range) pool.Add(d);
            }
            // An empty pool returns null, except in mode 8, which falls back to the caster. Mode 7
            // can still return the caster, since it is in its own pool.
            if (pool.Count == 0) return mode == 8 ? c.data : null;   // falls back to the caster

            // The loop keeps a running best for the ordered modes. Modes 5 and 8 ignore it and are
            // replaced after the loop.
            global::DataHandler best = pool[0];
            foreach (global::DataHandler d in pool)
            {
                float dd = (d.mainRig.position - o).sqrMagnitude;
                float bb = (best.mainRig.position - o).sqrMagnitude;
                switch (mode)
                {
                    // Nearest and farthest compare squared distances. Ties keep the earlier unit
                    // in every ordered mode.
                    case 1: if (dd < bb) best = d; break;       // nearest
                    case 2: if (dd > bb) best = d; break;       // farthest
                    // Weakest compares absolute health, whereas mode 7 compares health percentage
                    // through HealthPct.
                    case 3: if (d.health < best.health) best = d; break;        // weakest
                    case 4: if (d.maxHealth > best.maxHealth) best = d; break;  // strongest
                    case 7: if (HealthPct(d) < HealthPct(best)) best = d; break;     // most hurt ally
                }
            }
            // Random choice is uniform, because Random.Range with integers excludes its upper
            // bound, pool.Count.
            if (mode == 5 || mode == 8) best = pool[UnityEngine.Random.Range(0, pool.Count)];   // one at random
            return best;
        }

        // -------------------------------------------------------------------
        // What an ability aims at.
        // -------------------------------------------------------------------
        // Where a self/area ability takes place: on its chosen target when it should be aimed, else
        // centred on the caster. Falls back to the caster if no candidate is found.
        private static Vector3 Centre(MC_AbilityCtx c, AbAction a)
        {
            // An unaimed, non-Signpost action is centred on the caster without a search.
            if (c.target <= 0 && a.Aim != AbAim.Signpost) return c.Pos;        // centred: treat as self
            // Non-Signpost aims are passed as Area, with a fixed 40-unit reach, and fall back to
            // the caster when nothing is found.
            global::DataHandler d = PickTarget(c, a.Aim == AbAim.Signpost ? AbAim.Signpost : AbAim.Area, 40f);
            return d != null ? d.mainRig.position : c.Pos;
        }

        // A status effect chosen on the slot, else the first whose name matches a hint.
        private static UnitEffectBase Effect(MC_AbilityCtx c, params string[] fallbackNames)
        {
            // The slot's ".effect" value is one-based into the status effect list, and 0 means no
            // explicit choice.
            List<UnitEffectBase> effects = MC_ProjectileBehaviours.StatusEffects();
            int chosen = MC_UnitPowerStore.I(c.bp, c.slot + ".effect") - 1;
            if (chosen >= 0 && chosen < effects.Count) return effects[chosen];
            // Hints are tried in the order given, each against every effect, and names are
            // compared in lower case. If nothing matches, the result is null.
            foreach (string hint in fallbackNames)
                foreach (UnitEffectBase u in effects)
                    if (u != null && u.gameObject.name.ToLowerInvariant().Contains(hint)) return u;
            return null;
        }

        // Height of the body's pivot above the ground under it; near zero once the fall has ended.
        private static float HeightAboveGround(global::DataHandler d)
        {
            // Used by Leap to detect landing, together with the vertical velocity.
            Vector3 p = d.mainRig.position;
            return p.y - MC_PFx.Ground(p).y;
        }

        // Jumps at the spot, then slams whoever is near on landing.
        private static IEnumerator Leap(MC_AbilityCtx c, Vector3 to)
        {
            Vector3 from = c.Pos;
            Vector3 off = to - from;
            off.y = 0f;
            float dist = off.magnitude;
            // The horizontal push scales with distance and is clamped to 3–25: 10 units away gives
            // 13, 1 unit gives 3, and 30 units gives 25. An upward push of 11 is added.
            Vector3 dir = Flat(off);
            MC_PFx.Pulse(c.Feet, 0.3f, 2f, c.colour, 0.12f, 0.4f);
            MC_UnitOps.Impulse(c.data, dir * Mathf.Clamp(dist * 1.3f, 3f, 25f) + Vector3.up * 11f);
            // The 0.35 s wait lets the body leave the ground before landing is checked, so it does
            // not count as landed at once.
            yield return new WaitForSeconds(0.35f);
            float t = 0f;
            while (t < 2.2f && MC_PFx.Alive(c.data))
            {
                // Landing means falling or nearly still vertically (≤ 0.5) within 1.6 units of the
                // ground. After 2.2 s the slam happens anyway.
                if (c.data.mainRig.velocity.y <= 0.5f && HeightAboveGround(c.data) < 1.6f) break;
                t += Time.deltaTime;
                yield return null;
            }
            // A caster that died in the air deals no slam.
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 land = c.Pos;
            // The slam is centred where the caster actually came down, not at the target's
            // position, and pushes foes 5 out and 6 up.
            foreach (global::DataHandler d in Near(c, land, c.radius, false))
            {
                Vector3 away = Flat(d.mainRig.position - land);
                MC_PFx.Damage(d, c.amount, away, c.unit);
                MC_UnitOps.Impulse(d, away * 5f + Vector3.up * 6f);
            }
            Vector3 ground = MC_PFx.Ground(land);
            MC_PFx.Pulse(ground, 0.2f, c.radius, c.colour, 0.3f, 0.5f);
            MC_PFx.Pulse(ground, 0.2f, c.radius * 1.3f, new Color(0.55f, 0.45f, 0.35f, 0.9f), 0.15f, 0.6f);
            MC_PFx.Note("leap landed");
        }

        // Runs forward for the duration, hitting each foe in the way once and knocking it aside.
        private static IEnumerator Charge(MC_AbilityCtx c, Vector3 dir)
        {
            // Each foe is damaged once per charge; HashSet.Add returns false for one already hit.
            HashSet<global::DataHandler> hit = new HashSet<global::DataHandler>();
            // A charge runs at least 0.3 s and stops early if the caster dies.
            float time = Mathf.Max(0.3f, c.duration);
            float t = 0f;
            float nextFx = 0f;
            while (t < time && MC_PFx.Alive(c.data))
            {
                // Force is added only while speed along the charge direction is below 11, which
                // caps the run speed without stopping it.
                if (Vector3.Dot(c.data.mainRig.velocity, dir) < 11f) MC_PFx.Push(c.data, dir * 45f + Vector3.up * 1.5f);
                Vector3 at = c.Pos;
                // Contact is checked in a 1.8 radius centred 0.6 ahead of the caster.
                foreach (global::DataHandler d in Near(c, at + dir * 0.6f, 1.8f, false))
                {
                    if (!hit.Add(d)) continue;
                    MC_PFx.Damage(d, c.amount, dir, c.unit);
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    // Each foe is knocked toward whichever side of the charge line it already
                    // stands on.
                    Vector3 aside = side * (Vector3.Dot(d.mainRig.position - at, side) >= 0f ? 1f : -1f);
                    MC_UnitOps.Impulse(d, dir * 6f + aside * 5f + Vector3.up * 5f);
                }
                if (t >= nextFx)
                {
                    // A trail ring is drawn at most every 0.12 s, whatever the frame rate.
                    nextFx = t + 0.12f;
                    MC_PFx.Pulse(MC_PFx.Ground(at), 0.2f, 1.3f, c.colour, 0.06f, 0.3f);
                }
                t += Time.deltaTime;
                yield return null;
            }
        }

        // Spins for the duration, striking everything in the ring every 0.3 s.
        private static IEnumerator Whirlwind(MC_AbilityCtx c)
        {
            float time = Mathf.Max(0.3f, c.duration);
            LineRenderer ring = MC_PFx.NewLine("MC_Whirl", c.colour, 0.12f, 40, true);
            // The ring is destroyed 0.3 s after the spin ends, including when the spin stops
            // early.
            UnityEngine.Object.Destroy(ring.gameObject, time + 0.3f);
            float t = 0f;
            float nextHit = 0f;
            while (t < time && MC_PFx.Alive(c.data))
            {
                Vector3 at = c.Pos;
                MC_PFx.SetRing(ring, MC_PFx.Ground(at) + Vector3.up * 0.7f, c.radius, t * 14f);
                // Angular velocity is set every frame, so the spin holds steady against physics
                // for the whole duration.
                c.data.mainRig.angularVelocity = Vector3.up * 16f;
                if (t >= nextHit)
                {
                    // Hits come every 0.3 s starting at t = 0: a 1 s spin hits at about 0, 0.3,
                    // 0.6 and 0.9, four times in all.
                    nextHit = t + 0.3f;
                    foreach (global::DataHandler d in Near(c, at, c.radius, false))
                    {
                        Vector3 away = Flat(d.mainRig.position - at);
                        // Damage and push follow the spin tangent, with a smaller outward and
                        // upward part.
                        Vector3 spin = Vector3.Cross(Vector3.up, away);
                        MC_PFx.Damage(d, c.amount, spin, c.unit);
                        MC_UnitOps.Impulse(d, spin * 3f + away * 2f + Vector3.up * 1.5f);
                    }
                }
                t += Time.deltaTime;
                yield return null;
            }
        }

        // A shrinking warning ring, then the strike and its explosion.
        private static IEnumerator Meteor(MC_AbilityCtx c, Vector3 at)
        {
            // The warning lasts the slot duration, at least 0.2 s. The marker object is removed
            // 0.2 s after that.
            float warn = Mathf.Max(0.2f, c.duration);
            LineRenderer mark = MC_PFx.NewLine("MC_MeteorMark", c.colour, 0.12f, 40, true);
            UnityEngine.Object.Destroy(mark.gameObject, warn + 0.2f);
            for (float t = 0f; t < warn; t += Time.deltaTime)
            {
                float k = t / warn;
                // The ring shrinks from the full radius to 40% by the strike, while its alpha
                // pulses between 0.4 and 1.
                MC_PFx.SetRing(mark, at, c.radius * (1f - 0.6f * k), t * 3f);
                MC_PFx.SetColour(mark, new Color(c.colour.r, c.colour.g, c.colour.b, 0.4f + 0.6f * Mathf.PingPong(t * 6f, 1f)));
                yield return null;
            }
            // The visual fall starts 22 units up with up to 6 units of random sideways offset. The
            // damage comes from the explosion at the marked spot.
            Vector3 sky = at + new Vector3(UnityEngine.Random.Range(-6f, 6f), 22f, UnityEngine.Random.Range(-6f, 6f));
            MC_PFx.Bolt(sky, at, new Color(1f, 0.6f, 0.2f), 0.5f, 0.35f);
            MC_PFx.Bolt(sky, at, Color.white, 0.18f, 0.25f);
            MC_ExplosionHelper.Explode(at + Vector3.up * 0.3f, c.amount, c.radius, 700f, null, Mathf.Max(0.6f, c.radius / 3f), null, true, c.Team, c.unit);
            MC_PFx.Pulse(at, 0.3f, c.radius * 1.2f, c.colour, 0.35f, 0.6f);
            MC_PFx.Note("meteor hit");
        }

        // Jumps from foe to foe, each hit weaker, never the same foe twice.
        private static IEnumerator Chain(MC_AbilityCtx c, global::DataHandler first)
        {
            HashSet<global::DataHandler> hit = new HashSet<global::DataHandler>();
            Vector3 from = c.Pos + Vector3.up * 0.4f;
            global::DataHandler current = first;
            float damage = c.amount;
            Color bolt = Color.Lerp(c.colour, Color.white, 0.3f);
            // jump counts from 0 to count inclusive, so up to count + 1 foes are hit. With count 3
            // and amount 100, damage runs 100, 85, 72.25, 61.41.
            for (int jump = 0; jump <= c.count && current != null; jump++)
            {
                Vector3 to = current.mainRig.position;
                MC_PFx.Bolt(from, to, bolt, 0.09f, 0.35f);
                MC_PFx.Damage(current, damage, to - from, c.unit);
                MC_TimedBuff b = MC_TimedBuff.For(current);
                // Each link gives a short 0.4 s stagger, lighter than the single strike's.
                if (b != null) b.Set("mc_stun", 0.3f, -0.5f, 0f, 0.4f);
                hit.Add(current);
                from = to;
                damage *= 0.85f;
                // The 0.08 s pause sets the visible rhythm of the chain. The next target is chosen
                // after it, from positions at that moment.
                yield return new WaitForSeconds(0.08f);
                global::DataHandler next = null;
                // The next foe must be within the slot radius of the last one struck and not yet
                // hit. If there is none, current becomes null and the loop ends.
                float bestD = c.radius * c.radius;
                foreach (global::DataHandler d in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(d) || d.team == c.Team || hit.Contains(d)) continue;
                    float dd = (d.mainRig.position - from).sqrMagnitude;
                    if (dd < bestD) { bestD = dd; next = d; }
                }
                current = next;
            }
        }

        // Drags the victims toward the caster for a short moment.
        private static IEnumerator Pull(MC_AbilityCtx c, List<global::DataHandler> victims)
        {
            float t = 0f;
            // The pull lasts 0.45 s and stops at once if the caster dies.
            while (t < 0.45f)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 at = c.Pos;
                foreach (global::DataHandler d in victims)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    Vector3 toward = at - d.mainRig.position;
                    toward.y = 0f;
                    // Victims within 1.5 units horizontally are left alone, so they are not pushed
                    // through the caster. Pull strength is amount × 1.2, plus 4 up.
                    if (toward.magnitude > 1.5f) MC_PFx.Push(d, toward.normalized * c.amount * 1.2f + Vector3.up * 4f);
                }
                yield return null;
                t += Time.deltaTime;
            }
        }

        // A cone push toward the target, 40 degrees either side.
        private static void PushWave(MC_AbilityCtx c)
        {
            Vector3 at = c.Pos;
            global::DataHandler target = PickTarget(c, AbAim.Signpost, 40f);
            // The cone points at a target within 40 units, or along the caster's facing.
            Vector3 dir = Flat(target != null ? target.mainRig.position - at : c.Forward);
            foreach (global::DataHandler d in Near(c, at, c.radius, false))
            {
                Vector3 to = Flat(d.mainRig.position - at);
                // Foes more than 40° off the cone axis are skipped, so the cone is 80° wide.
                if (Vector3.Angle(dir, to) > 40f) continue;
                MC_PFx.Damage(d, c.amount, dir, c.unit);
                MC_UnitOps.Impulse(d, dir * 10f + Vector3.up * 5f);
            }
            Vector3 origin = MC_PFx.Ground(at) + Vector3.up * 0.5f;
            // Five rays are drawn at -36, -18, 0, 18 and 36 degrees, each as long as the radius.
            for (int k = -2; k <= 2; k++)
            {
                Vector3 ray = Quaternion.AngleAxis(k * 18f, Vector3.up) * dir;
                MC_PFx.Bolt(origin, origin + ray * c.radius, c.colour, 0.08f, 0.35f);
            }
            MC_PFx.Pulse(MC_PFx.Ground(at + dir * c.radius * 0.6f), 0.3f, c.radius * 0.5f, c.colour, 0.12f, 0.4f);
        }

        // Fires a fan of projectiles at the target: the slot's own projectile, else the unit's
        // ranged weapon's, else the first arrow in the database.
        private static void Volley(MC_AbilityCtx c)
        {
            GameObject projectile = MC_UnitOps.AsGameObject((object)MC_UnitPowerStore.ItemById(c.S("projectile"), AssetType.Projectile));
            // Without a slot projectile, the first ranged weapon found among the caster's children
            // supplies its spawn object.
            if (projectile == null && c.unit != null)
            {
                RangeWeapon weapon = c.unit.GetComponentInChildren<RangeWeapon>();
                if (weapon != null) projectile = weapon.ObjectToSpawn;
            }
            if (projectile == null)
            {
                if (fallbackArrow == null)
                {
                    // Only the first object in the "Projectiles" list whose name contains "arrow"
                    // is cached. If none matches, the cache stays empty and the list is searched
                    // again on the next volley.
                    foreach (GameObject o in MC_DatabaseMaster._instance.GetGameObjList("Projectiles"))
                    {
                        if (o != null && o.name.ToLowerInvariant().Contains("arrow")) { fallbackArrow = o; break; }
                    }
                }
                projectile = fallbackArrow;
            }
            // With no projectile from any source, the volley does nothing.
            if (projectile == null) return;

            Vector3 origin = c.Pos + Vector3.up * 0.9f;
            global::DataHandler target = PickTarget(c, AbAim.Signpost, 60f);
            // With no target, the aim point is 15 units ahead, so the launch angle is computed for
            // that distance.
            Vector3 toTarget = (target != null ? target.mainRig.position : origin + c.Forward * 15f) - origin;
            toTarget.y = 0f;
            Vector3 dir = Flat(toTarget);
            origin += dir * 0.8f;
            MoveTransform move = projectile.GetComponent<MoveTransform>();
            // The projectile's own self-impulse magnitude is used as launch speed when it exceeds
            // 1; otherwise 40.
            float speed = move != null && move.selfImpulse.magnitude > 1f ? move.selfImpulse.magnitude : 40f;
            // reach is sin(2θ) from the range formula d = v² sin(2θ) / g. With no mover, g is 15:
            // at speed 40 and distance 20, reach = 15 × 20 / 1600 = 0.1875.
            float reach = (move != null ? Mathf.Max(0f, move.gravity) : 15f) * toTarget.magnitude / (speed * speed);
            // Half the arcsine gives the low launch angle, about 5.4° for reach 0.1875. A reach of
            // 1 or more is out of range and uses a fixed 40°.
            float lift = reach < 1f ? 0.5f * Mathf.Asin(reach) * Mathf.Rad2Deg : 40f;    // ballistic launch angle
            int shots = Mathf.Clamp(c.count, 1, 20);
            // amount is the total fan width in degrees, clamped to 0–180. With 5 shots at fan 60,
            // yaws are -30, -15, 0, 15 and 30.
            float fan = Mathf.Clamp(c.amount, 0f, 180f);
            for (int p = 0; p < shots; p++)
            {
                float yaw = shots == 1 ? 0f : Mathf.Lerp(-fan / 2f, fan / 2f, (float)p / (shots - 1));
                Quaternion rot = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.LookRotation(dir) * Quaternion.Euler(-lift, 0f, 0f);
                GameObject shot = UnityEngine.Object.Instantiate<GameObject>(projectile, origin, rot);
                TeamHolder teamHolder = shot.GetComponent<TeamHolder>();
                // Every shot is stamped with the caster's team and spawner, adding the component
                // when the prefab lacks it.
                if (teamHolder == null) teamHolder = shot.AddComponent<TeamHolder>();
                teamHolder.team = c.Team;
                teamHolder.spawner = c.unit != null ? c.unit.gameObject : null;
                // Shots are destroyed after 12 s whether or not they have hit.
                UnityEngine.Object.Destroy(shot, 12f);
            }
            MC_PFx.Pulse(MC_PFx.Ground(origin), 0.2f, 1.2f, c.colour, 0.08f, 0.3f);
        }

        // Strips the unit's status effects and debuffs; marks and links stay.
        private static void Cleanse(global::DataHandler d)
        {
            Transform root = d.transform.root;
            foreach (UnitEffectBase e in root.GetComponentsInChildren<UnitEffectBase>())
            {
                // Only effect objects that are direct children of the unit's root are destroyed.
                // The root itself and deeper objects are kept.
                if (e != null && e.gameObject != root.gameObject && e.transform.parent == root)
                    UnityEngine.Object.Destroy(e.gameObject);
            }
            MC_TimedBuff buff = root.GetComponent<MC_TimedBuff>();
            if (buff != null) buff.ClearDebuffs();
            foreach (MC_StatusRunner status in root.GetComponents<MC_StatusRunner>())
            {
                // Mark and Link statuses survive the cleanse. Every other status runner on the
                // root is ended.
                if (status.kind != MC_StatusRunner.Kind.Mark && status.kind != MC_StatusRunner.Kind.Link) status.End();
            }
        }

        // Brings back the nearest dead allies (or raises dead enemies onto the caster's team).
        private static void Revive(MC_AbilityCtx c, bool enemies)
        {
            Vector3 pos = c.Pos;
            List<global::DataHandler> dead = new List<global::DataHandler>();
            // The search covers every DataHandler in the scene, not just the unit list used
            // elsewhere, because dead bodies are needed.
            foreach (global::DataHandler h in UnityEngine.Object.FindObjectsOfType<global::DataHandler>())
            {
                // Handlers that are alive, missing a rig or unit, or belonging to the caster are
                // skipped.
                if (h == null || !h.Dead || h.mainRig == null || h.unit == null || h.unit == c.unit) continue;
                // Revive takes the caster's team. Raise takes any other team, and the body comes
                // back on the caster's team.
                if (enemies ? h.team == c.Team : h.team != c.Team) continue;
                if ((h.mainRig.position - pos).magnitude <= c.radius) dead.Add(h);
            }
            // Bodies are sorted nearest first, so the closest are raised before farther ones.
            dead.Sort((x, y) => (x.mainRig.position - pos).sqrMagnitude.CompareTo((y.mainRig.position - pos).sqrMagnitude));
            int raised = 0;
            // At least one body is tried even when count is 0.
            for (int j = 0; j < dead.Count && raised < Mathf.Max(1, c.count); j++)
            {
                global::DataHandler body = dead[j];
                Vector3 at = body.mainRig.position;
                // Health share is amount clamped to 1–100 as a fraction, so 50 gives 0.5. A body
                // that fails to revive is skipped without using up the count.
                if (!MC_BodySnapshot.ReviveInPlace(body.unit, c.Team, Mathf.Clamp(c.amount, 1f, 100f) / 100f)) continue;
                raised++;
                MC_PFx.Bolt(pos + Vector3.up, at, c.colour, 0.06f, 0.5f);
                MC_PFx.Pulse(MC_PFx.Ground(at), 1.5f, 0.1f, c.colour, 0.12f, 0.6f);
                MC_PFx.Pulse(MC_PFx.Ground(at), 0.1f, 1.2f, Color.white, 0.08f, 0.5f);
                MC_PFx.Note(enemies ? "enemy raised" : "ally revived");
            }
        }

        // Replaces the caster with another unit at the same health share; a duration turns it back.
        private static void TransformInto(MC_AbilityCtx c)
        {
            UnitBlueprint into = MC_UnitPowerStore.UnitById(c.S("unit"));
            // Transforming is refused when the named unit is missing, is the caster's own
            // blueprint, or the caster has no Unit.
            if (into == null || into == c.bp || c.unit == null) return;
            // The new body gets the same health share, clamped to 1–100: 40 of 200 gives 20.
            float healthPct = Mathf.Clamp(c.data.health / Mathf.Max(1f, c.data.maxHealth) * 100f, 1f, 100f);
            Vector3 at = c.Pos;
            MC_PFx.Pulse(c.Feet, 0.2f, 2.5f, c.colour, 0.2f, 0.6f);
            MC_PFx.Pulse(c.Feet, 2.5f, 0.2f, Color.white, 0.1f, 0.5f);
            List<GameObject> spawned = MC_UnitOps.SpawnUnits(into, 1, at, c.Forward, c.Team, healthPct, false);
            if (spawned.Count == 0) return;
            // A positive duration adds a form runner that holds the original blueprint, duration
            // and colour. Without one the change stays.
            if (c.duration > 0f) spawned[0].AddComponent<MC_FormRunner>().Init(c.bp, c.duration, c.colour);
            MC_PFx.Note("transformed");
            // The caster is destroyed only after a successful spawn; if nothing spawns, it stays
            // as it was.
            UnityEngine.Object.Destroy(c.unit.gameObject);
        }

        private static IEnumerator SwapBack(MC_AbilityCtx c, GameObject original, float after)
        {
            // If the caster dies first, the original weapon is not restored.
            yield return new WaitForSeconds(after);
            if (MC_PFx.Alive(c.data))
            {
                c.host.SwapWeapon(original);
                MC_PFx.Pulse(c.Feet, 1.5f, 0.2f, c.colour, 0.1f, 0.4f);
            }
        }

        /// <summary>
        /// Shared list kept by MC_UnitOps. Wall pieces are added here when raised and removed when
        /// they sink.
        /// </summary>
        private static List<GameObject> world
        {
            get { return MC_UnitOps.world; }
        }

        // Raises a row of wall pieces between the caster and the nearest enemy.
        private static void SpawnWall(MC_AbilityCtx c)
        {
            Vector3 feet = c.Feet;
            // The wall faces the nearest enemy within 80 units, or the caster's facing when there
            // is none.
            global::DataHandler enemy = NearestEnemy(c, c.Pos, 80f);
            Vector3 dir = Flat(enemy != null ? enemy.mainRig.position - c.Pos : c.Forward);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            int pieces = Mathf.Clamp(c.count, 1, 20);
            float width = Mathf.Max(0.5f, c.radius);
            GameObject prop = MC_UnitOps.AsGameObject((object)MC_UnitPowerStore.ItemById(c.S("prop"), AssetType.Prop));
            // The material is made only when needed and no cached one exists. A missing "Standard"
            // shader leaves it null, and cube pieces then keep their default material.
            if (prop == null && wallMaterial == null)
            {
                Shader shader = Shader.Find("Standard");
                wallMaterial = shader != null ? new Material(shader) : null;
            }
            // NameToLayer returns -1 for an unknown name. The check below then keeps the cube on
            // its default layer.
            int mapLayer = LayerMask.NameToLayer("Map");
            for (int k = 0; k < pieces; k++)
            {
                // Pieces are centred on the wall line, spaced width / pieces apart. With 5 pieces
                // and width 5, the offsets are -2, -1, 0, 1 and 2.
                float offset = pieces == 1 ? 0f : (k - (pieces - 1) / 2f) * width / pieces;
                // Every piece stands 2.5 units ahead of the caster's feet, dropped to the ground.
                Vector3 at = MC_PFx.Ground(feet + dir * 2.5f + side * offset);
                GameObject piece;
                if (prop != null)
                {
                    piece = UnityEngine.Object.Instantiate<GameObject>(prop, at, Quaternion.LookRotation(dir));
                }
                else
                {
                    piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    piece.name = "MC_Wall";
                    piece.transform.rotation = Quaternion.LookRotation(dir);
                    // Each cube is 96% of its slot wide, leaving small gaps, and is 2.2 high and
                    // 0.6 deep.
                    piece.transform.localScale = new Vector3(width / pieces * 0.96f, 2.2f, 0.6f);
                    if (wallMaterial != null)
                    {
                        Renderer r = piece.GetComponent<Renderer>();
                        // Reading r.material after the assignment gives the renderer its own
                        // material instance, so each piece's colour does not change the cached
                        // material.
                        r.material = wallMaterial;
                        r.material.color = c.colour;
                    }
                    if (mapLayer >= 0) piece.layer = mapLayer;
                }
                world.Add(piece);
                // A cube's half height is 1.1, half its 2.2 scale, so it rises to stand on the
                // ground. Props pass 0 and rise to their own pivot.
                Runner.StartCoroutine(RiseAndSink(piece, at, prop != null ? 0f : 1.1f, c.duration));
            }
            MC_PFx.Pulse(MC_PFx.Ground(feet + dir * 2.5f), 0.3f, width * 0.6f, c.colour, 0.15f, 0.5f);
        }

        // Slides a wall piece up out of the ground, holds it for its life, then sinks and removes it.
        private static IEnumerator RiseAndSink(GameObject piece, Vector3 at, float halfHeight, float life)
        {
            Vector3 up = at + Vector3.up * halfHeight;
            // The start point is a full height plus 0.2 below the resting spot, so the piece
            // begins fully underground.
            Vector3 down = up - Vector3.up * (halfHeight * 2f + 0.2f);
            float t = 0f;
            // The rise takes 0.35 s. If the piece is destroyed elsewhere meanwhile, the coroutine
            // ends quietly.
            while (t < 0.35f && piece != null)
            {
                piece.transform.position = Vector3.Lerp(down, up, t / 0.35f);
                yield return null;
                t += Time.deltaTime;
            }
            if (piece == null) yield break;
            piece.transform.position = up;
            // A life of 0 or less leaves the piece standing, and the coroutine ends without
            // removing it from the world list.
            if (life <= 0f) yield break;
            yield return new WaitForSeconds(life);
            t = 0f;
            // The sink takes 0.5 s, back down to the underground start point.
            while (t < 0.5f && piece != null)
            {
                piece.transform.position = Vector3.Lerp(up, down, t / 0.5f);
                yield return null;
                t += Time.deltaTime;
            }
            if (piece != null)
            {
                // The piece is taken out of the shared world list before it is destroyed.
                world.Remove(piece);
                UnityEngine.Object.Destroy(piece);
            }
        }
    }
}
