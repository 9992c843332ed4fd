/*
 * Runs a timed slow-motion burst for one unit and builds afterimage stills of its body. Run turns
 * slot options into a strength (speed) and a length (period), and registers the unit in the shared
 * active map under a fresh key object. Every tenth of a second it holds other units and shots
 * against that key through MC_Freeze, and every frame it sets a crawl rate for that key. Extend,
 * Deepen and Flush only record requests in maps that the loop reads on its next frame. When the
 * loop ends, the key's holds are released and at most one after-effect follows. SolidGhost copies
 * a unit's renderers into still parts that share one material; the burst, its dodges and its
 * dashes all drop these stills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Sandevistan: a time-slowing burst for the wearer.
    public static class MC_Sande
    {
        #region Command
        /// <summary>
        /// Display names for the "o2" option, which Run clamps to 0..6. Index 0 keeps the slot's
        /// own amount and duration, and the last index equals OverclockedModel.
        /// </summary>
        public static string[] Models = { "Slot values", "Mk.1 (Militech)", "Mk.2", "Mk.3", "Mk.4 (Dynalar)", "Mk.5 (Apogee)", "Overclocked (burns its own health)" };
        public const int OverclockedModel = 6;
        static readonly Color Green = new Color(0.3f, 1f, 0.45f);
        static Material ghostMat;
        /// <summary>
        /// Coroutine host used to start the wind-up, shard, strike, dodge and nosebleed coroutines.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Maps each unit with a running burst to that burst's key object. The key tags every hold,
        /// so MC_Freeze.ReleaseAll(key) frees them all at the end. Being in this map also blocks a
        /// second Run for the same unit, and it exempts the unit from other bursts' holds, dashes
        /// and shot holds.
        /// </summary>
        static readonly Dictionary<DataHandler, object> active = MC_BattleReset.Track(new Dictionary<DataHandler, object>());
        /// <summary>True while d has a running burst.</summary>
        public static bool Running(DataHandler d)
        { return d != null && active.ContainsKey(d); }
        /// <summary>The hold key of d's running burst, or null.</summary>
        public static object KeyOf(DataHandler d)
        { return d != null && active.TryGetValue(d, out var k) ? k : null; }
        /// <summary>
        /// Pending extra seconds per unit. Extend adds to this value, and the loop moves it into
        /// end on its next frame and drops the entry. Run clears the entry at start so that a
        /// top-up left from an earlier burst is not applied.
        /// </summary>
        static readonly Dictionary<DataHandler, float> extend = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// Units whose crawl rate is cut to 15%. For example, speed 0.9 gives rate 0.1, and a
        /// deepened burst gives 0.015. Run removes the entry at its start and at its end.
        /// </summary>
        static readonly HashSet<DataHandler> deep = MC_BattleReset.Track(new HashSet<DataHandler>());
        /// <summary>Lengthens a running burst by the given seconds.</summary>
        public static void Extend(DataHandler d, float seconds)
        { extend[d] = (extend.TryGetValue(d, out var v) ? v : 0f) + seconds; }
        /// <summary>
        /// The mark lasts for the rest of the current burst only.
        /// </summary>
        public static void Deepen(DataHandler d)
        { deep.Add(d); }
        /// <summary>Ends a running burst early.</summary>
        static readonly HashSet<DataHandler> flush = MC_BattleReset.Track(new HashSet<DataHandler>());
        /// <summary>
        /// The loop reads this flag on its next frame. A burst that is not Smart stops at once,
        /// while a Smart burst gets a 0.2 s wind-down. In both cases the burst counts as downed,
        /// which skips the t4 crash.
        /// </summary>
        public static void Flush(DataHandler d)
        { flush.Add(d); }
        #endregion

        #region Run
        /// <summary>
        /// True when the "o2" option selects the overclocked model.
        /// </summary>
        public static bool OverModel(MC_AbilityCtx c, string action)
        { return MC_AbilityOptions.I(c, action, "o2") == OverclockedModel; }

        /// <summary>
        /// Chooses an afterimage colour. Style 1 is fixed green, style 2 is the slot colour, style
        /// 3 swings between blue and green, and any other style cycles the hue. n is a running
        /// ghost count, so successive ghosts change colour. For example, with style 0 and n = 5 the
        /// hue is 0.3; with style 3 and n = 5 the blend is 0.4.
        /// </summary>
        internal static Color Trail(int style, int n, Color slot)
        {
            switch (style)
            {
                case 1: return Green;
                case 2: return slot;
                case 3: return Color.Lerp(new Color(0.25f, 0.55f, 1f), new Color(0.35f, 1f, 0.55f), Mathf.PingPong(n * 0.08f, 1f));
                default: return Color.HSVToRGB(Mathf.Repeat(n * 0.06f, 1f), 0.7f, 1f);
            }
        }

        /// <summary>
        /// One coroutine covers a whole burst: setup, the per-frame loop, cleanup and the
        /// after-effects. overclock may arrive already set, or it can be forced by the overclocked
        /// model.
        /// </summary>
        public static IEnumerator Run(MC_AbilityCtx c, string action, bool overclock)
        {
            var me = c.data;
            // A dead unit, or one that already has a running burst, returns without effect, so
            // bursts never stack on one unit.
            if (!MC_PFx.Alive(me) || active.ContainsKey(me)) yield break;
            // The duration is at least 0.5 s.
            float period = Mathf.Max(0.5f, c.duration);
            // c.amount is a percentage clamped to 10..98, which gives speed 0.1..0.98. The loop
            // later uses 1 − speed as the crawl rate, so others move at 0.02 to 0.9 of normal.
            float speed = Mathf.Clamp(c.amount, 10f, 98f) / 100f;
            int style = Mathf.Clamp(MC_AbilityOptions.I(c, action, "o1"), 0, 3);
            bool allies = MC_AbilityOptions.B(c, action, "t1");
            int model = Mathf.Clamp(MC_AbilityOptions.I(c, action, "o2"), 0, OverclockedModel);
            // Overclocked: near-complete stop, longer, and the burst burns its own health.
            bool overModel = model == OverclockedModel;
            // model is reset to 0 so the model block below does not overwrite the forced speed
            // 0.95 and period 8 s.
            if (overModel) { overclock = true; model = 0; speed = 0.95f; period = 8f; }
            bool possessed = MC_PossessKeys.IsPossessed(me.unit);
            bool assist = MC_AbilityOptions.B(c, action, "t2") && !possessed;
            bool dodge = MC_AbilityOptions.B(c, action, "t3") && !possessed;
            bool pcrash = MC_AbilityOptions.B(c, action, "t4");
            // Flatline needs overclock, the t5 toggle and health below 30% of max.
            bool flatline = overclock && MC_AbilityOptions.B(c, action, "t5") && me.health < me.maxHealth * 0.3f;
            // For Mk.k, speed = min(0.985, 0.8 + 0.04k) and period = 3 + 1.2k. Mk.3 gives 0.92 and
            // 6.6 s. Mk.5 would give 1.0, so it is capped to 0.985, with 9 s.
            if (model > 0)
            {
                speed = Mathf.Min(0.985f, 0.8f + 0.04f * model);
                period = 3f + 1.2f * model;
            }
            // Flatline overrides the model with the strongest slow and half again the length.
            if (flatline) { speed = 0.985f; period *= 1.5f; }
            // Health burned per second while overclocked, as a fraction of max health.
            float burn = overclock ? (overModel || c.count <= 0 ? 2f : c.count) / 100f : 0f;
            var cyb = MC_Cyber.For(me);
            // psy runs from 0 to 1 and later shortens the burst and lengthens the crash.
            float psy = cyb != null ? Mathf.Clamp01(cyb.psycho / 100f) : 0f;
            bool b_select = MC_SandeAI.Smart;
            // A player burst is a Smart burst on a possessed unit. It has no AI mode and ends on
            // flush, on loss of possession, or on overload.
            bool player = b_select && possessed;
            // b_mode is the reason the burst started (MC_SandeAI.TakeMode): 1 strikes at b_target, 2 dodges along b_away.
            int b_mode = 0;
            DataHandler b_target = null;
            Vector3 b_away = Vector3.zero;
            if (b_select && !player)
            {
                // The AI picks the mode and target, and then sets the length for that mode.
                b_mode = MC_SandeAI.TakeMode(me, out b_target, out b_away);
                period = MC_SandeAI.BurstLength(b_mode, overclock, flatline, period);
            }
            // 600 s works as an open-ended length for player bursts. For others, psy 0.5 scales
            // the period by 0.8.
            if (player) period = 600f;
            else period *= Mathf.Lerp(1f, 0.6f, psy); // psycho narrows it
            // Leftover requests from before this burst are discarded.
            extend.Remove(me);
            deep.Remove(me);
            flush.Remove(me);
            bool downed = false, burning = false;
            // A fresh object per burst, so two bursts never share holds.
            var key = new object();
            active[me] = key;
            // A Smart burst starts its effects at once. Any other burst waits for WindUp unless
            // the wind-up is turned off.
            if (b_select) { MC_SandeAI.Began(me, player); MC_Sande.QuickOn(c, style, flatline, player); }
            else if (!MC_AnimeKit.WindOff(c)) { yield return R.StartCoroutine(WindUp(c, style, flatline)); }
            // The unit may have died during the wind-up. The registration is undone before
            // leaving.
            if (!MC_PFx.Alive(me))
            {
                active.Remove(me);
                if (b_select) MC_SandeAI.Ended(me);
                yield break;
            }
            MC_PostFx post = null;
            // Screen effects appear only for bursts that are not Smart, or for the player's own
            // burst. AI-driven Smart bursts change nothing on screen.
            if (MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) && (!b_select || player))
            {
                float fade = player ? 0.25f : flatline ? 0.2f : 0.15f;
                bool tint = MC_FrameCfg.On(MC_FrameCfg.SandeTint);
                bool desat = MC_FrameCfg.On(MC_FrameCfg.SandeDesat);
                bool edges = MC_FrameCfg.On(MC_FrameCfg.SandeEdges);
                if (tint || desat || edges)
                    post = flatline
                        ? MC_PostFx.Make("MC_SandeLast", desat ? -100f : 0f, tint ? new Color(0.65f, 1f, 0.75f) : Color.white, desat ? 35f : 0f, tint ? 0.5f : 0f, Color.black, edges ? 0.5f : 0f, fade, null)
                        : MC_PostFx.Make("MC_Sandevistan", desat ? -45f : 0f, tint ? new Color(0.75f, 1f, 0.9f) : Color.white, desat ? 20f : 0f, tint ? 0.35f : 0f, new Color(0f, 0.15f, 0.12f), edges ? 0.6f : 0f, fade, null);
            }
            // The previous ignoreSlow value is kept and restored after the loop.
            var lift = MC_TimedBuff.For(me);
            bool liftWas = lift != null && lift.ignoreSlow;
            if (player && lift != null) lift.ignoreSlow = true;
            // The player's value is only 1 s here because the 0.1 s tick renews it with 0.5 s.
            MC_StayUpright.For(me, player ? 1f : period);
            float start = Time.time;
            float end = Time.time + period;
            float fall = -1f; // start of the wind-down, -1 until it begins
            // Next due times for the 0.1 s hold tick, the 0.3 s effects tick and the next ghost.
            float hold = 0f, aux = 0f, oz = 0f;
            // A far-away start position, so the first possessed-unit ghost passes the 0.7 distance
            // test.
            Vector3 oldPos = new Vector3(9999f, 9999f, 9999f);
            bool solid = MC_FrameCfg.On(MC_FrameCfg.SandeGhosts);
            bool groundGhost = MC_FrameCfg.On(MC_FrameCfg.SandeGhostAnyMove);
            float gInt = MC_FrameCfg.GhostInterval;
            Vector3[] oRigs = null;
            // The first assist dash is allowed 0.2 s in. The AI modes below move this time later.
            float reach = Time.time + 0.2f;
            float toss = 0f;
            int ghosts = 0, sweeps = 0, strikes = 0;
            // Last-hit times per enemy for Dash's 0.7 s re-strike gap. The map lives only for this
            // burst.
            var dashed = new Dictionary<DataHandler, float>();
            // Mode 2 opens with a dodge and delays the reactive Dodge by 0.3 s. Mode 1 opens with
            // a strike that counts toward sweeps, and the next assist strike is 0.45 s later.
            if (b_mode == 2)
            {
                R.StartCoroutine(MC_SandeAI.DodgeFrom(me, b_away, Trail(style, 3, Green)));
                toss = Time.time + 0.3f;
            }
            else if (b_mode == 1)
            {
                R.StartCoroutine(MC_SandeAI.StrikeAt(me, b_target, Trail(style, 5, c.colour)));
                sweeps++;
                reach = Time.time + 0.45f;
            }
            while (Time.time < end && MC_PFx.Alive(me))
            {
                // Top-ups can arrive at any time. Each top-up is applied once.
                if (extend.TryGetValue(me, out float topup)) { end += topup; extend.Remove(me); }
                if (flush.Remove(me))
                {
                    downed = true;
                    if (!b_select) break;
                    if (fall < 0f) { fall = Time.time; end = Time.time + 0.2f; }
                }
                // A player who loses possession gets a 0.2 s wind-down. Otherwise, once 0.2 s or
                // less remain, fall is set to end − 0.2, so the ease-out finishes exactly at end.
                if (b_select && fall < 0f)
                {
                    if (player && !MC_PossessKeys.IsPossessed(me.unit))
                    { downed = true; fall = Time.time; end = Time.time + 0.2f; }
                    else if (end - Time.time <= 0.2f) fall = end - 0.2f;
                }
                // Renewed every frame. The player gets fixed values, while AI and plain bursts
                // scale with speed; speed 0.9 gives 2.6 and 1.08.
                if (player)
                    MC_TimedBuff.For(me)?.Set("mc_sande_self", 1.35f, 0.9f, 0.15f, 0.3f);
                else
                    MC_TimedBuff.For(me)?.Set("mc_sande_self", 1.7f + speed, 1.2f * speed, 0.15f, 0.3f);
                // The 0.1 s tick re-holds other units and shots, burns health (never below 1), and
                // adds cyberware heat and load.
                if (Time.time >= hold)
                {
                    hold = Time.time + 0.1f;
                    Hold(me, key, allies);
                    if (burn > 0f) me.health = Mathf.Max(1f, me.health - me.maxHealth * burn * 0.1f);
                    if (b_select)
                    {
                        if (player) MC_StayUpright.For(me, 0.5f);
                        // Once Build reports an overload, the burst starts its 0.2 s wind-down,
                        // and burning later chooses the crash after-effect.
                        if (MC_SandeAI.Build(me, cyb, 0.1f, overclock, player) && !burning)
                        {
                            burning = true;
                            if (fall < 0f) { fall = Time.time; end = Time.time + 0.2f; }
                        }
                    }
                    else if (cyb != null) { cyb.AddHeat(overclock ? 1.6f : 1f); cyb.Load(overclock ? 1.2f : 0.3f); }
                }
                // The 0.3 s tick slows particles, draws duel bolts and ticks moves.
                if (Time.time >= aux) { aux = Time.time + 0.3f; HoldEffects(me, key); Duel(me); MC_SandeMoves.Tick(me); }
                float rate = deep.Contains(me) ? (1f - speed) * 0.15f : 1f - speed;
                if (b_select)
                {
                    // Ease in at the start and back out over the wind-down.
                    float into = Mathf.Clamp01((Time.time - start) / 0.25f);
                    if (fall >= 0f) into = Mathf.Min(into, 1f - Mathf.Clamp01((Time.time - fall) / 0.2f));
                    into = into * into * (3f - 2f * into);
                    rate = Mathf.Lerp(1f, rate, into);
                }
                // Applied every frame under this burst's key, with the eased rate.
                MC_Freeze.Crawl(key, rate, Time.deltaTime);
                // oz advances only when a ghost is dropped, so the movement test repeats every
                // frame until the unit moves. With groundGhost, any rig must move 0.06. Otherwise
                // unpossessed units always pass, and possessed units must move 0.7 from the last
                // ghost.
                if (solid && Time.time >= oz)
                {
                    bool go = groundGhost
                        ? MC_Sande.Moved(me, ref oRigs, 0.06f)
                        : !possessed || (me.mainRig.position - oldPos).magnitude > 0.7f;
                    if (go)
                    {
                        oz = Time.time + gInt;
                        oldPos = me.mainRig.position;
                        MC_Sande.SolidGhost(me.unit, MC_Sande.Trail(style, ++ghosts, c.colour), possessed ? 0.5f : b_select ? 0.65f : 0.8f, Vector3.zero, possessed);
                    }
                }
                // Dodge is tried only before the wind-down, at most once per 0.2 s after a
                // success.
                if (dodge && Time.time >= toss && fall < 0f && MC_Sande.Dodge(me, style, ghosts)) toss = Time.time + 0.2f;
                if (b_select)
                {
                    // Mode 1 adds at most two assisted strikes, 0.45 s apart, each with a new
                    // target (null).
                    if (assist && b_mode == 1 && strikes < 2 && Time.time >= reach && fall < 0f)
                    { reach = Time.time + 0.45f; strikes++; R.StartCoroutine(MC_SandeAI.StrikeAt(me, null, MC_Sande.Trail(style, ghosts, c.colour))); sweeps++; }
                }
                else if (assist && Time.time >= reach)
                {
                    reach = Time.time + 0.3f;
                    if (MC_Sande.Dash(me, dashed, MC_Sande.Trail(style, ghosts, c.colour))) sweeps++;
                }
                yield return null;
            }
            // The unit leaves active first, so other bursts may hold it again. Overload is read
            // before Ended, and ReleaseAll then frees everything this key held.
            active.Remove(me);
            deep.Remove(me);
            if (player && lift != null) lift.ignoreSlow = liftWas;
            float settle = b_select ? MC_SandeAI.Overload(me) : 0f;
            if (b_select) MC_SandeAI.Ended(me);
            MC_SandeMoves.Ended(me);
            MC_Passives.SandeEnded(me);
            MC_Freeze.ReleaseAll(key);
            if (post != null) post.End(b_select ? 0.4f : 0.3f);
            // A wearer who died gets no shockwave, sting or after-effect.
            if (!MC_PFx.Alive(me)) yield break;
            var at = me.mainRig.position;
            if (MC_FrameCfg.On(MC_FrameCfg.SandeBodyFx)) MC_FxPlus.Shockwave(MC_PFx.Ground(at), 6f, 0.3f, MC_CyberKit.Cyan, 0.3f);
            if (player) MC_SandeScreen.Show(0.25f, false);
            // The release sting plus a shake scaled by how many strikes landed.
            if (sweeps > 0)
            {
                if ((!b_select || player) && MC_FrameCfg.On(MC_FrameCfg.SandeEdges))
                { MC_CombatHud.Flash(Color.white, 0.25f, 0.15f); MC_CamShake.Shake(0.2f + 0.02f * Mathf.Min(sweeps, 15), 0.35f); }
                MC_Feel.PlayBass(at);
            }
            // After-effects: an overload crash, the flatline collapse, or the crash (t4) on a quiet end.
            if (burning) { MC_SandeAI.Crash(me); R.StartCoroutine(MC_Sande.Nosebleed(me, 3f)); }
            else if (flatline) { MC_TimedBuff.For(me)?.Set("mc_sande_flatline", 0.02f, -0.95f, -0.5f, 5f); MC_UnitOps.Impulse(me, Vector3.down * 5f); R.StartCoroutine(MC_Sande.Nosebleed(me, 5f)); }
            else if (pcrash && !downed)
            {
                // A Smart burst crashes only when Overload returned at least 50.
                if (!b_select || settle >= 50f)
                {
                    // For example, period 6.6, psy 0.5 and no stagger cut give (1 + 1.65) × 1.5 =
                    // 3.975 s. A Smart burst is capped at 2.5 s.
                    float back = (1f + period * 0.25f) * (1f + psy) * (1f - MC_Passives.StaggerCut(me));
                    if (b_select) back = Mathf.Min(back, 2.5f);
                    MC_TimedBuff.For(me)?.Set("mc_sande_crash", 0.45f, -0.4f, -0.3f, back);
                    R.StartCoroutine(MC_Sande.Nosebleed(me, back));
                }
            }
        }
        /// <summary>
        /// Start effects without any waiting, used by Smart bursts. The player also gets the screen
        /// overlay and a flash.
        /// </summary>
        static void QuickOn(MC_AbilityCtx c, int style, bool lastStand, bool player)
        {
            var d = c.data;
            var at = d.mainRig.position;
            if (player)
            {
                MC_SandeScreen.Show(0.5f, lastStand);
                if (MC_FrameCfg.On(MC_FrameCfg.SandeEdges)) MC_CombatHud.Flash(lastStand ? Color.white : Green, 0.18f, 0.15f);
            }
            MC_Feel.PlayBass(at);
            if (!MC_FrameCfg.On(MC_FrameCfg.SandeBodyFx))
            {
                // Without body effects, only a single ghost is dropped. Style 0 is drawn as style
                // 3 here.
                if (MC_FrameCfg.On(MC_FrameCfg.SandeGhosts)) SolidGhost(d.unit, Trail(style == 0 ? 3 : style, 2, c.colour), 0.45f, Vector3.zero, player);
                return;
            }
            // Eyes light first, then a column of glow pieces and a ring of shards.
            MC_Vfx.GlowEyes(d.unit, Green, 1f);
            var anchor = d.mainRig.transform;
            // Seven pieces, 0.12 apart from −0.3 to 0.42, sit behind the rig, follow it and
            // alternate a flag.
            for (int k = 0; k < 7; k++)
                MC_FxPlus.GlowPiece(anchor.position + Vector3.up * (k * 0.12f - 0.3f) - anchor.forward * 0.2f, Color.HSVToRGB(k / 7f, 0.7f, 1f), 0.3f, 0.6f, k % 2 == 0).follow = anchor;
            // Shards are spread evenly around the unit with ±6° of jitter.
            int shards = player ? 10 : 6;
            for (int k = 0; k < shards; k++)
                R.StartCoroutine(Shard(at + Vector3.up * 1.2f, Quaternion.AngleAxis(k * (360f / shards) + UnityEngine.Random.Range(-6f, 6f), Vector3.up) * Vector3.forward));
        }

        // Holds every living unit except the wearer, plus every shot not fired by a burst wearer.
        static void Hold(DataHandler me, object key, bool allies)
        {
            foreach (var d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d == me || (allies && d.team == me.team)) continue;
                // Another unit's running burst is not held.
                if (active.ContainsKey(d)) continue;
                // The hold expires 0.4 s ahead and the loop renews it every 0.1 s.
                MC_Freeze.HoldUnit(d, key, Time.time + 0.4f, true, 1f);
            }
            foreach (var shot in MC_SceneCache.AllShots())
            {
                if (!shot.Alive) continue;
                var holder = shot.Holder;
                // Shots spawned by any unit with a running burst keep full speed.
                if (holder != null && holder.spawner != null && Shooter(holder.spawner)) continue;
                MC_Freeze.HoldShot(shot.gameObject, key);
            }
            // The wearer is released from other running bursts' holds.
            foreach (var h in active)
                if (h.Key != me) MC_Freeze.ReleaseUnit(me, h.Value);
        }
        /// <summary>
        /// True when spawner is the unit GameObject of any current burst wearer.
        /// </summary>
        static bool Shooter(GameObject spawner)
        {
            foreach (var d in active.Keys)
                if (d != null && d.unit != null && d.unit.gameObject == spawner) return true;
            return false;
        }
        // Slows playing particle systems, skipping those belonging to a burst wearer.
        static void HoldEffects(DataHandler me, object key)
        {
            foreach (var ps in MC_SceneCache.Particles())
            {
                if (ps == null || !ps.isPlaying) continue;
                bool owned = false;
                foreach (var d in active.Keys)
                    if (d != null && d.unit != null && ps.transform.IsChildOf(d.unit.transform)) { owned = true; break; }
                if (!owned) MC_Freeze.SlowParticles(ps, key);
            }
        }

        /// <summary>
        /// A cosmetic bolt with a 50% chance each 0.3 s tick toward each live enemy that also has a
        /// running burst.
        /// </summary>
        static void Duel(DataHandler me)
        {
            foreach (var d in active.Keys)
                if (d != me && MC_PFx.Alive(d) && d.team != me.team && UnityEngine.Random.value < 0.5f)
                    MC_PFx.Bolt(me.mainRig.position + Vector3.up, d.mainRig.position + Vector3.up, MC_CyberKit.Cyan, 0.03f, 0.25f);
        }

        // Meets an incoming shot: either catches it or sidesteps it.
        static bool Dodge(DataHandler me, int style, int n)
        {
            var at = me.mainRig.position;
            // The sequence is copied before the loop. Only the first live shot is handled: a coin
            // flip either removes it or sidesteps 1.4 across its path.
            foreach (var s in MC_ShotGuard.Coming(at, 2.4f, me.team, 0.12f).ToArray())
            {
                if (!s.Alive) continue;
                if (UnityEngine.Random.value < 0.5f)
                {
                    MC_FxPlus.Glow(s.position, Color.white, 0.8f, 0.2f, true);
                    MC_FloatText.Show(me.mainRig.transform, "caught", MC_CyberKit.Cyan);
                    s.Kill();
                    return true;
                }
                // A shot with almost no velocity uses the direction from the shot to the wearer.
                var heading = s.velocity.sqrMagnitude > 0.01f ? s.velocity.normalized : (at - s.position).normalized;
                var to = Vector3.Cross(Vector3.up, heading).normalized * (UnityEngine.Random.value < 0.5f ? -1.4f : 1.4f);
                SolidGhost(me.unit, Trail(style, n, Green), 0.6f, Vector3.zero);
                if (MC_SandeAI.Smart) R.StartCoroutine(MC_SandeAI.Glide(me, to, 0.12f, Trail(style, n, Green)));
                else MC_UnitOps.Teleport(me, to);
                return true;
            }
            return false;
        }

        // Dashes to the nearest enemy not struck in the last 0.7s and hits it.
        static bool Dash(DataHandler me, Dictionary<DataHandler, float> lastHit, Color colour)
        {
            var at = me.mainRig.position;
            DataHandler mark = null;
            // Starting at 9 limits targets to enemies nearer than 9.
            float best = 9f;
            foreach (var d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team == me.team || active.ContainsKey(d)) continue;
                if (lastHit.TryGetValue(d, out float since) && Time.time - since < 0.7f) continue;
                float far = (d.mainRig.position - at).magnitude;
                if (far < best) { best = far; mark = d; }
            }
            if (mark == null) return false;
            lastHit[mark] = Time.time;
            // The landing spot is 1 unit from the target, on the wearer's side, measured on the
            // flat.
            var to = mark.mainRig.position + MC_AnimeKit.Flat(at - mark.mainRig.position).normalized * 1f;
            SolidGhost(me.unit, colour, 0.7f, Vector3.zero);
            MC_UnitOps.Teleport(me, to - at);
            // For example, max health 1000 gives 40 + 20 = 60 damage.
            float dmg = 40f + me.maxHealth * 0.02f;
            MC_PFx.Damage(mark, dmg, MC_AnimeKit.Flat(mark.mainRig.position - at), me.unit);
            MC_FxPlus.Streaks(mark.mainRig.position, new Color(1f, 0.95f, 0.8f), 8, 4f, 0.5f, 0.06f, 0f);
            MC_FxPlus.Glow(mark.mainRig.position, colour, 1.2f, 0.25f, true);
            return true;
        }

        /// <summary>
        /// Every 0.25 s until the time runs out or the unit dies: a red trickle at head height and
        /// a 40% chance of a small random push.
        /// </summary>
        static IEnumerator Nosebleed(DataHandler me, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(me))
            {
                var m = me.mainRig.transform;
                // Head-height trickle.
                MC_FxPlus.Streaks(m.position + Vector3.up * 0.85f + m.forward * 0.15f, new Color(0.75f, 0.05f, 0.05f), 2, 0.6f, 0.6f, 0.04f, 2f);
                if (UnityEngine.Random.value < 0.4f) MC_UnitOps.Impulse(me, UnityEngine.Random.insideUnitSphere * 1.5f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// Full start effects for bursts that are not Smart. Twenty shards sit 18° apart. The
        /// realtime wait of 0.2 s does not depend on the time scale.
        /// </summary>
        static IEnumerator WindUp(MC_AbilityCtx c, int style, bool lastStand)
        {
            var d = c.data;
            var at = d.mainRig.position;
            MC_Vfx.HitStop(0.15f);
            MC_SandeScreen.Show(0.9f, lastStand);
            MC_CombatHud.Flash(lastStand ? Color.white : Green, 0.35f, 0.25f);
            MC_Feel.PlayBass(at);
            // Eyes light first, then the body tint, glow pieces, a ring of shards and a wave.
            MC_Vfx.GlowEyes(d.unit, Green, 1.2f);
            MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Color.HSVToRGB(UnityEngine.Random.value, 0.5f, 1f), 0.8f, 0.4f, 6f, 0.6f));
            var anchor = d.mainRig.transform;
            for (int k = 0; k < 7; k++)
                MC_FxPlus.GlowPiece(anchor.position + Vector3.up * (k * 0.12f - 0.3f) - anchor.forward * 0.2f, Color.HSVToRGB(k / 7f, 0.7f, 1f), 0.35f, 0.8f, k % 2 == 0).follow = anchor;
            for (int k = 0; k < 20; k++)
                R.StartCoroutine(Shard(at + Vector3.up * 1.2f, Quaternion.AngleAxis(k * 18f + UnityEngine.Random.Range(-6f, 6f), Vector3.up) * Vector3.forward));
            MC_Waves.Ring(at, 10f, 0.4f, 0.1f);
            yield return new WaitForSecondsRealtime(0.2f);
        }

        /// <summary>
        /// The box flies under gravity with a random spin for 1.2 s.
        /// </summary>
        static IEnumerator Shard(Vector3 from, Vector3 dir)
        {
            var s = MC_SeriesLook.Model.Box(new Color(0.8f, 1f, 0.95f), new Vector3(0.12f, 0.2f, 0.02f), 1.3f);
            s.transform.position = from;
            Vector3 v = dir * UnityEngine.Random.Range(4f, 7f) + Vector3.up * UnityEngine.Random.Range(1f, 3f);
            Vector3 spin = UnityEngine.Random.insideUnitSphere * 720f;
            float t0 = Time.time;
            while (s != null && Time.time < t0 + 1.2f)
            {
                v += Physics.gravity * Time.deltaTime;
                s.transform.position += v * Time.deltaTime;
                s.transform.Rotate(spin * Time.deltaTime);
                yield return null;
            }
        }
        #endregion

        #region Afterimages
        /// <summary>
        /// Created on first use, falling back to a built-in shader. The same instance is reused for
        /// every ghost part.
        /// </summary>
        static Material GhostMat
        {
            // One shared afterimage material for every ghost.
            get
            {
                if (ghostMat == null)
                    ghostMat = new Material(MC_FxMat.Bundled("UCPP/Afterimage") ?? Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
                return ghostMat;
            }
        }

        /// <summary>Did u move since the last check? prev holds the rig positions of the last check.</summary>
        static bool Moved(DataHandler u, ref Vector3[] prev, float radius)
        {
            // A unit without rigs always counts as moved.
            var rigs = u.allRigs != null ? u.allRigs.AllRigs : null;
            if (rigs == null || rigs.Length == 0) return true;
            // A first call, or a changed rig count, counts as moved and takes a fresh snapshot.
            // prev is updated only when movement is found, so slow drift adds up until one rig
            // passes radius.
            bool fresh = prev == null || prev.Length != rigs.Length;
            bool moved = fresh;
            if (!fresh)
            {
                float r = radius * radius;
                for (int i = 0; i < rigs.Length; i++)
                    if (rigs[i] != null && (rigs[i].position - prev[i]).sqrMagnitude >= r) { moved = true; break; }
            }
            if (moved)
            {
                if (fresh) prev = new Vector3[rigs.Length];
                for (int i = 0; i < rigs.Length; i++) prev[i] = rigs[i] != null ? rigs[i].position : Vector3.zero;
            }
            return moved;
        }

        /// <summary>
        /// Builds a still skinned copy: each source bone becomes a plain transform at the capture
        /// pose, offset by offset, under a new rig. Returns false when there are no bones.
        /// </summary>
        static bool FrozenSkin(Transform root, SkinnedMeshRenderer sk, Vector3 offset, MC_SandeGhost g)
        {
            var bones = sk.bones;
            if (bones == null || bones.Length == 0) return false;
            // Mirror the skeleton at the capture pose; no bone is driven afterwards.
            var rig = new GameObject("MC_SandeGhostSkin");
            rig.transform.SetParent(root, false);
            rig.transform.SetPositionAndRotation(sk.transform.position + offset, sk.transform.rotation);
            rig.transform.localScale = sk.transform.lossyScale;
            var mine = new Transform[bones.Length];
            Transform rootBone = null;
            for (int i = 0; i < bones.Length; i++)
            {
                var src = bones[i];
                var b = new GameObject("b").transform;
                b.SetParent(rig.transform, true);
                if (src != null)
                {
                    b.SetPositionAndRotation(src.position + offset, src.rotation);
                    b.localScale = Vector3.one;
                    var sc = src.lossyScale; var rs = rig.transform.lossyScale;
                    // The mirror bone's scale is the source world scale divided axis by axis by
                    // the rig's world scale.
                    b.localScale = new Vector3(SafeDiv(sc.x, rs.x), SafeDiv(sc.y, rs.y), SafeDiv(sc.z, rs.z));
                    if (src == sk.rootBone) rootBone = b;
                }
                mine[i] = b;
            }
            var smr = rig.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = sk.sharedMesh;
            smr.bones = mine;
            // The first mirror bone is used when the source root bone is not among the bones.
            smr.rootBone = rootBone ?? mine[0];
            smr.updateWhenOffscreen = true;
            // One ghost material per submesh, at least one.
            var mats = new Material[Mathf.Max(1, sk.sharedMesh.subMeshCount)];
            for (int i = 0; i < mats.Length; i++) mats[i] = GhostMat;
            smr.sharedMaterials = mats;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = false;
            g.Add(smr, null); // no owned mesh
            return true;
        }

        /// <summary>
        /// A divisor near zero returns the numerator unchanged.
        /// </summary>
        static float SafeDiv(float a, float b) { return Mathf.Abs(b) > 0.0001f ? a / b : a; }

        /// <summary>Drop a still of u. offset moves the still away from the body.</summary>
        public static void SolidGhost(Unit u, Color colour, float life, Vector3 offset)
        { SolidGhost(u, colour, life, offset, false); }
        /// <summary>firstPerson skips parts right in front of Camera.main.</summary>
        public static void SolidGhost(Unit u, Color colour, float life, Vector3 offset, bool firstPerson)
        {
            if (u == null) return;
            Camera cam = firstPerson ? Camera.main : null;
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            // Lower quality drops some ghosts.
            float q = MC_CombatHooks.Quality;
            // At quality q, a ghost is dropped with chance 1 − q; q = 0.7 skips about 30%.
            if (q < 0.99f && UnityEngine.Random.value > q) return;
            // Hard cap on live ghosts.
            if (MC_SandeGhost.Live >= 60) return;
            var go = new GameObject("MC_SandeGhost");
            var g = go.AddComponent<MC_SandeGhost>();
            g.life = Mathf.Max(0.05f, life);
            g.colour = colour;
            int count = 0;
            // Skinned meshes first, so the 40-part cap keeps them.
            var kept = new List<Renderer>(u.GetComponentsInChildren<Renderer>());
            // Skinned renderers sort ahead of the rest.
            kept.Sort((x, y) => (y is SkinnedMeshRenderer ? 1 : 0) - (x is SkinnedMeshRenderer ? 1 : 0));
            foreach (var r in kept)
            {
                if (count >= 40 || r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                if (r.name.StartsWith("MC_")) continue; // our own markers are not body geometry
                // In first person, parts within 0.45 of the camera are left out.
                if (cam != null && (r.bounds.center + offset - camPos).sqrMagnitude < 0.45f * 0.45f) continue;
                Mesh mesh = null; bool owned = false; Vector3 scale = Vector3.one;
                if (r is SkinnedMeshRenderer smr)
                {
                    if (smr.sharedMesh == null) continue;
                    // Skinned bodies with bones get their own frozen mirror skeleton.
                    if (smr.bones != null && smr.bones.Length > 0)
                    {
                        if (!FrozenSkin(go.transform, smr, offset, g)) continue;
                        count++;
                        continue;
                    }
                    // Without bones, the current pose is baked into a new mesh. owned passes that
                    // mesh to g.
                    try { mesh = new Mesh(); smr.BakeMesh(mesh); owned = true; }
                    catch (Exception) { mesh = null; }
                    // An empty bake is skipped.
                    if (mesh == null || mesh.vertexCount == 0)
                    {
                        if (mesh != null) UnityEngine.Object.Destroy(mesh);
                        continue;
                    }
                    scale = Vector3.one;
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>();
                    mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null) continue;
                    // Plain meshes keep their shared mesh and take the renderer's world scale.
                    scale = r.transform.lossyScale;
                }
                var part = new GameObject("MC_SandeGhostPart");
                part.transform.SetParent(go.transform, false);
                part.transform.SetPositionAndRotation(r.transform.position + offset, r.transform.rotation);
                part.transform.localScale = scale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = part.AddComponent<MeshRenderer>();
                var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = GhostMat;
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                g.Add(mr, owned ? mesh : null);
                count++;
            }
            if (count < 3) // too little got copied: a simple ghost instead
            {
                UnityEngine.Object.Destroy(go);
                // The fallback receives the original life value, not the clamped g.life.
                if (u.data != null) MC_ProjFx.GhostHere(u.data, colour, life, 0.5f, false);
            }
        }
        #endregion
    }
}
