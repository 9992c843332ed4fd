/*
 * Adds a set of Sandevistan (time-slow) abilities to units and sends each use to its effect by the
 * action's name. Most of them need a running Sandevistan, checked through MC_Sande.Running.
 * Effects that "land when time snaps back" are coroutines on the shared kit runner: they set up
 * objects, wait while the caster's Sandevistan keeps running (always with a time cap), and then
 * resolve. Per-unit counters and blade trails live in dictionaries passed through
 * MC_BattleReset.Track, and Ended drops a unit's entries. BladeHit and Tick drive the stacking
 * blade glow, while Hit and Died feed cyberpsychosis load through MC_Cyber.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace GarneNo
{
    public static class MC_SandeMoves
    {
        /// <summary>
        /// Category string passed as the second argument to MC_AnimeKit.A for every entry built by
        /// A.
        /// </summary>
        private const string CP = "Cyberpunk";
        private static readonly Color Green = new Color(0.3f, 1f, 0.45f);
        /// <summary>
        /// Set only inside Stream, around each nested MC_AnimeKit.RunNow call. Any Run call made
        /// during that window returns false at once, so it cannot start another stream.
        /// </summary>
        private static bool passing;
        /// <summary>
        /// Shared coroutine host; every delayed effect below is started on it with StartCoroutine.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Forwards to MC_AnimeKit.A with the CP category added. A label left null with a value of
        /// 0 marks a field the ability does not expose; the values end up in the ctx fields amount,
        /// radius, duration and count.
        /// </summary>
        private static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0f,
            string radiusLabel = null, float radius = 0f, string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        { return MC_AnimeKit.A(name, CP, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count); }

        /// <summary>
        /// True while the caster's Sandevistan runs. Otherwise it returns false, and it shows the
        /// warning text only for a unit that MC_PossessKeys reports as possessed.
        /// </summary>
        private static bool Need(MC_AbilityCtx c)
        {
            if (MC_Sande.Running(c.data)) return true;
            if (MC_PossessKeys.IsPossessed(c.unit)) MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "NEEDS SANDEVISTAN", MC_CyberKit.Cyan, 0.5f);
            return false;
        }

        /// <summary>
        /// The list of actions Run will dispatch; any action Array.IndexOf does not find here is
        /// rejected, except the special Projectile Launch System case. Each label names what the
        /// matching ctx field means for that ability, e.g. "Copies" is c.count for Afterimage
        /// Decoy.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            A("Time Skip Strike", AbAim.Unit, "Needs a running Sandevistan. Blinks behind an enemy and strikes; every use in the same slow hits 25% harder. The hit lands when time snaps back.", "Damage", 60f, "Range (m)", 15f),
            A("Afterimage Decoy", AbAim.Area, "Needs a running Sandevistan. Leaves a solid copy of itself behind that enemies go for when time starts again; it fades a few seconds after the slow ends.", "Copy health %", 15f, null, 0f, "Lasts after the slow (s)", 4f, "Copies", 1),
            A("Bullet Redirect", AbAim.Area, "Needs a running Sandevistan. Turns every frozen enemy shot around it back at whoever fired it.", null, 0f, "Radius (m)", 10f),
            A("Slow-Mo Grenade Juggle", AbAim.Unit, "Needs a running Sandevistan. Hangs grenades in the air among the enemies; they all go off the moment time snaps back.", "Damage per grenade", 90f, "Blast radius (m)", 3f, null, 0f, "Grenades", 5),
            A("Disarm", AbAim.Area, "Needs a running Sandevistan. Takes the weapons out of the hands of frozen enemies around it.", null, 0f, "Radius (m)", 8f, null, 0f, "Enemies", 4),
            A("Body Throw", AbAim.Unit, "Needs a running Sandevistan. Picks up a frozen enemy and puts it in the middle of the others: they all crash together when time snaps back.", "Damage to each", 80f, "Range (m)", 10f),
            A("Hundred Cuts", AbAim.Area, "Needs a running Sandevistan and a blade (any held weapon but fists). Cuts everything around it again and again; each cut hangs in the air as a white line until time snaps back, then they all open at once.", "Damage per cut", 12f, "Radius (m)", 5f, null, 0f, "Cuts per enemy", 10),
            A("Sandevistan Dash", AbAim.Unit, "Under a second of the slow, just to cross the field and hit someone. Cheap, short cooldown.", "Damage", 40f, "Distance (m)", 12f, "Slow lasts (s)", 0.8f),
            A("Sandevistan Duel", AbAim.Unit, "Locks onto one enemy: the rest of the world freezes and the two of them fight at full speed. Whoever wins keeps the time for a few more seconds.", null, 0f, "Range (m)", 25f, "Lasts (s)", 6f),
            A("Overdrive", AbAim.Area, "Needs a running Sandevistan. Pushes it past the limit: time almost stops and it runs longer, but it burns health and pushes it toward cyberpsychosis.", "Extra seconds", 2f, null, 0f, null, 0f, "Health lost per second %", 4),
            A("Cooldown Flush", AbAim.Area, "Ends a running Sandevistan early and skips the stagger, at the cost of a lot of heat.", "Heat", 60f),
            A("Reflex Booster", AbAim.Area, "No slow: for a moment it simply dodges whatever comes at it.", null, 0f, null, 0f, "Lasts (s)", 3f, "Dodges", 6),
            A("Synaptic Accelerator", AbAim.Area, "A lighter version of the slow: it moves and attacks much faster for a few seconds.", "Attack bonus %", 40f, null, 0f, "Lasts (s)", 5f),
            A("Smart Pistol", AbAim.Unit, "Fires smart rounds that curve to their targets. In a Sandevistan they hang in the air, then all fire when time snaps back.", "Damage per round", 25f, "Range (m)", 30f, null, 0f, "Rounds", 6),
            A("Immunosuppressant", AbAim.Area, "A dose that takes the edge off: the cyberpsychosis meter drops, heat cools, and a cyberpsycho comes back down to Slipping. Only so many doses a fight.", "Meter drop", 60f, null, 0f, null, 0f, "Doses", 3),
            A("Cyberarm Launcher", AbAim.Unit, "A small rocket from a hatch in the arm. In a Sandevistan it empties the whole rack: a stream of rockets that hang in the air, then all fly when time snaps back.", "Damage per rocket", 70f, "Range (m)", 25f, null, 0f, "Rockets in a Sandevistan", 6),
        };

        /// <summary>
        /// Number of Time Skip Strike uses per caster. TimeSkip raises it on every hit that finds a
        /// target, and in this file only Ended removes it.
        /// </summary>
        private static readonly Dictionary<DataHandler, int> skips = MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// Consecutive blade hits per unit, capped at 6 by BladeHit. Tick reads it to size the
        /// glow, and Ended clears it.
        /// </summary>
        private static readonly Dictionary<DataHandler, int> bladeStack = MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// One trail per unit, created the first time Tick sees a qualifying blade and kept until
        /// Ended destroys it.
        /// </summary>
        private static readonly Dictionary<DataHandler, TrailRenderer> bladeTrail = MC_BattleReset.Track(new Dictionary<DataHandler, TrailRenderer>());
        /// <summary>
        /// Immunosuppressant uses per unit; Ended does not clear it, so the dose limit outlives a
        /// single Sandevistan run.
        /// </summary>
        private static readonly Dictionary<DataHandler, int> doses = MC_BattleReset.Track(new Dictionary<DataHandler, int>());

        /// <summary>
        /// Returns false when re-entered from Stream, given nulls, or when the caster is dead, and
        /// true for every accepted entry even if Need or HasBlade then stops the effect.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (passing || c == null || a == null || !MC_PFx.Alive(c.data)) return false;
            // This action is not in Entries and is only taken over while a Sandevistan runs;
            // Stream then fires it four times.
            if (a.Name == "Projectile Launch System" && MC_Sande.Running(c.data)) { R.StartCoroutine(Stream(c, a)); return true; }
            if (Array.IndexOf(Entries, a) < 0) return false;
            // Every accepted entry adds this load, including uses that fail Need below.
            MC_SandeAI.Load(c.data, 3f);
            switch (a.Name)
            {
                // Effects that resolve instantly are called directly; those that wait for the slow
                // to end or span several frames are started as coroutines.
                case "Time Skip Strike": if (!Need(c)) break; TimeSkip(c); break;
                case "Afterimage Decoy": if (!Need(c)) break; Decoy(c); break;
                case "Bullet Redirect": if (!Need(c)) break; Redirect(c); break;
                case "Slow-Mo Grenade Juggle": if (!Need(c)) break; Grenades(c); break;
                case "Disarm": if (!Need(c)) break; Disarm(c); break;
                case "Body Throw": if (!Need(c)) break; R.StartCoroutine(BodyThrow(c)); break;
                // Need is checked first, so when both fail only its message shows and HasBlade is
                // never called.
                case "Hundred Cuts": if (!Need(c) || !HasBlade(c)) break; R.StartCoroutine(HundredCuts(c)); break;
                // Cyberarm Launcher, Dash, Duel, Reflex Booster, Synaptic Accelerator, Smart
                // Pistol and Immunosuppressant do not call Need; Launcher and Smart Pistol change
                // behaviour when a Sandevistan is running.
                case "Cyberarm Launcher": R.StartCoroutine(Launcher(c)); break;
                case "Sandevistan Dash": R.StartCoroutine(Dash(c)); break;
                case "Sandevistan Duel": R.StartCoroutine(Duel(c)); break;
                case "Overdrive": if (!Need(c)) break; R.StartCoroutine(Overdrive(c)); break;
                case "Cooldown Flush":
                    if (!Need(c)) break;
                    MC_Sande.Flush(c.data);
                    // Heat equals c.amount floored at 0, so the default entry adds 60 heat.
                    MC_Cyber.For(c.data)?.AddHeat(Mathf.Max(0f, c.amount));
                    MC_FxRework.Smoke(c.Pos, new Color(0.85f, 0.85f, 0.85f, 0.6f), 1.2f, 0.8f, 40f);
                    MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "COOLDOWN FLUSH", new Color(1f, 0.5f, 0.15f), 0.5f);
                    break;
                case "Reflex Booster":
                    // Dodge count is clamped to 1..20 and the duration floored at 0.5 s; the
                    // default entry gives 6 dodges over 3 s.
                    MC_Passives.GiveDodges(c.data, Mathf.Clamp(c.count, 1, 20), Mathf.Max(0.5f, c.duration), MC_CyberKit.Cyan);
                    MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "REFLEX BOOSTER", MC_CyberKit.Cyan, 0.5f);
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(0.2f, 0.95f, 1f, 0.5f), 0.4f);
                    break;
                case "Synaptic Accelerator":
                    float secs = Mathf.Max(0.5f, c.duration);
                    // Attack bonus percent becomes a fraction: 40 becomes 0.4. The buff and the
                    // Blur trail share the same secs, so the visual ends with the buff.
                    MC_TimedBuff.For(c.data)?.Set("mc_synapse", 1.3f, Mathf.Max(0f, c.amount) / 100f, 0f, secs);
                    MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "SYNAPTIC ACCELERATOR", Green, 0.5f);
                    R.StartCoroutine(Blur(c.data, secs));
                    break;
                case "Smart Pistol": R.StartCoroutine(SmartPistol(c)); break;
                case "Immunosuppressant":
                    int used;
                    // A missing entry leaves used at 0. With count 3, uses 0, 1 and 2 go through;
                    // the fourth sees 3 >= 3 and only shows the message. A count of 0 or less is
                    // treated as 1.
                    doses.TryGetValue(c.data, out used);
                    if (used >= Mathf.Max(1, c.count)) { MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "OUT OF DOSES", new Color(0.6f, 0.9f, 1f), 0.5f); break; }
                    doses[c.data] = used + 1;
                    MC_Cyber cy = MC_Cyber.For(c.data);
                    // Sedate runs first, then Ease lowers the meter by c.amount floored at 0.
                    if (cy != null) { cy.Sedate(); cy.Ease(Mathf.Max(0f, c.amount)); }
                    MC_FxPlus.Glow(c.Pos, new Color(0.6f, 0.9f, 1f), 1.6f, 0.4f, false);
                    MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "IMMUNOSUPPRESSANT", new Color(0.6f, 0.9f, 1f), 0.5f);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns the damage multiplier from the stack as it stood before this hit, then raises
        /// the stack to at most 6. Trace: first hit returns 1.0; second shows "x2" and returns 1.1;
        /// from the seventh hit on it returns 1.6 and keeps showing "x7".
        /// </summary>
        public static float BladeHit(DataHandler me)
        {
            int stack, seen;
            stack = bladeStack.TryGetValue(me, out seen) ? seen : 0;
            bladeStack[me] = Mathf.Min(6, stack + 1);
            if (stack > 0 && me.mainRig != null) MC_FloatText.Show(me.mainRig.transform, "x" + (stack + 1), Green);
            return 1f + 0.1f * stack;
        }

        /// <summary>
        /// Only the three blade models listed get effects. Each call adds a glow whose size grows
        /// by 0.25 per blade stack, builds the trail once, and gives the Electric Katana a 60%
        /// chance of a spark per call.
        /// </summary>
        public static void Tick(DataHandler me)
        {
            MC_MeleeModel mm = me.unit != null ? me.unit.GetComponentInChildren<MC_MeleeModel>() : null;
            if (mm == null) return;
            // The model index is clamped, so an out-of-range value maps to the first or last name
            // instead of throwing.
            string kind = MC_MeleeModel.Names[Mathf.Clamp(mm.model, 0, MC_MeleeModel.Names.Length - 1)];
            if (kind != "Mantis Blade" && kind != "Thermal Katana" && kind != "Electric Katana") return;
            Color glow = kind == "Mantis Blade" ? Green : kind == "Thermal Katana" ? new Color(1f, 0.45f, 0.1f) : new Color(0.5f, 0.75f, 1f);
            int stack;
            // The out parameter and the result share one variable; a unit with no entry gets 0.
            stack = bladeStack.TryGetValue(me, out stack) ? stack : 0;
            MC_FxPlus.GlowPiece(mm.transform.position, glow, 0.9f + stack * 0.25f, 0.35f, true).follow = mm.transform;
            if (!bladeTrail.ContainsKey(me))
            {
                Transform wm = mm.transform.Find("MC_WeaponModel");
                // Prefers the child named MC_WeaponModel as the trail anchor and falls back to the
                // melee model's own transform.
                bladeTrail[me] = MC_Vfx.Trail(wm != null ? wm : mm.transform, glow, kind == "Mantis Blade" ? 0.35f : 0.25f, 0.45f, 30f);
            }
            if (kind == "Electric Katana" && Random.value < 0.6f)
                MC_Vfx.Lightning(mm.transform.position, mm.transform.position + Random.onUnitSphere * 0.8f, glow, 0.03f, 0.12f, 5, 0.25f);
        }

        /// <summary>
        /// Clears the skip count, blade stack and trail for a unit but leaves its dose count. The
        /// trail's object is destroyed after 0.5 s, and the null check covers a trail Unity has
        /// already destroyed.
        /// </summary>
        public static void Ended(DataHandler me)
        {
            skips.Remove(me);
            bladeStack.Remove(me);
            TrailRenderer tr;
            if (bladeTrail.TryGetValue(me, out tr))
            {
                if (tr != null) UnityEngine.Object.Destroy(tr.gameObject, 0.5f);
                bladeTrail.Remove(me);
            }
        }

        /// <summary>
        /// With an MC_MeleeModel, any model other than Fists or Gorilla Knuckles counts as a blade.
        /// Only when no model exists does any held Holdable count, so a unit with a Fists model
        /// fails even if it holds something.
        /// </summary>
        private static bool HasBlade(MC_AbilityCtx c)
        {
            MC_MeleeModel m = c.unit.GetComponentInChildren<MC_MeleeModel>();
            if (m != null)
            {
                string n = MC_MeleeModel.Names[Mathf.Clamp(m.model, 0, MC_MeleeModel.Names.Length - 1)];
                if (n != "Fists" && n != "Gorilla Knuckles") return true;
            }
            else foreach (Holdable h in c.unit.GetComponentsInChildren<Holdable>()) if (h.held) return true;
            if (MC_PossessKeys.IsPossessed(c.unit)) MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "NEEDS A BLADE", MC_CyberKit.Cyan, 0.5f);
            return false;
        }
        /// <summary>
        /// Thin wrapper that delegates the target choice to MC_AnimeKit.Target.
        /// </summary>
        private static DataHandler Nearest(MC_AbilityCtx c, float range) { return MC_AnimeKit.Target(c, range); }
        /// <summary>
        /// Range is floored at 3 m. n is the count before this use, so damage grows 25% per earlier
        /// strike: with 60 damage the strikes deal 60, 75, 90. Teleport takes an offset, so behind
        /// - from moves the caster 1.1 m past the target along the flat line of approach. The
        /// knockback -dir pushes the target back toward the caster's starting side.
        /// </summary>
        private static void TimeSkip(MC_AbilityCtx c)
        {
            DataHandler t = Nearest(c, Mathf.Max(3f, c.radius));
            if (t == null) return;
            int n, seen;
            n = skips.TryGetValue(c.data, out seen) ? seen : 0;
            skips[c.data] = n + 1;
            Vector3 from = c.Pos;
            Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - from).normalized, behind = t.mainRig.position + dir * 1.1f;
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.5f), 0.6f);
            MC_UnitOps.Teleport(c.data, behind - from);
            MC_AnimeKit.Hurt(c, t, c.amount * (1f + 0.25f * n), -dir * 6f, 2f);
            MC_SlashVary.Arc(MC_SlashVary.Look.Thin, c.data, t.mainRig.position, -dir, Vector3.up, 1.1f, 120f, Green, 0.6f, 0.08f);
            MC_FloatText.Show(t.mainRig.transform, "x" + (n + 1), Green);
        }
        /// <summary>
        /// Needs a host to summon from. Copies are found as units on the caster's team that exist
        /// after SummonCopies but were not in the snapshot taken before it. Copy count is clamped
        /// to 1..3 and health percent to 1..100. Afterwards the caster sidesteps 3 m to a random
        /// side of its facing.
        /// </summary>
        private static void Decoy(MC_AbilityCtx c)
        {
            if (c.host == null) return;
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.6f), 1f);
            HashSet<DataHandler> known = new HashSet<DataHandler>(MC_PFx.Units());
            c.host.SummonCopies(c.bp, Mathf.Clamp(c.count, 1, 3), c.Pos, Mathf.Clamp(c.amount, 1f, 100f), Green, 0f);
            List<DataHandler> copies = new List<DataHandler>();
            foreach (DataHandler d in MC_PFx.Units()) if (!known.Contains(d) && d.team == c.Team) copies.Add(d);
            R.StartCoroutine(FadeDecoys(c.data, copies, Mathf.Max(0.5f, c.duration)));
            MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "DECOY", Green, 0.5f);
            MC_UnitOps.Teleport(c.data, Vector3.Cross(Vector3.up, c.Forward) * (Random.value < 0.5f ? 3f : -3f));
        }
        // When the slow lets go, the decoys fade out a little later.
        private static IEnumerator FadeDecoys(DataHandler me, List<DataHandler> copies, float after)
        {
            // Waits at most 15 s for the slow to end, then for the "after" delay. Each copy still
            // alive is then removed with damage above its current health.
            float limit = Time.time + 15f;
            while (MC_Sande.Running(me) && Time.time < limit) yield return null;
            yield return new WaitForSeconds(after);
            foreach (DataHandler d in copies)
                if (MC_PFx.Alive(d))
                {
                    MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.5f), 0.5f);
                    MC_FxRework.Poof(d.mainRig.position, 1f);
                    MC_PFx.Damage(d, d.health + 99999f, Vector3.up, null);
                }
        }
        /// <summary>
        /// The radius is floored at 2 m and widened by each shot's Size. Shots with no holder or
        /// from the caster's team are skipped; the rest change owner to the caster's team and
        /// reverse direction.
        /// </summary>
        private static void Redirect(MC_AbilityCtx c)
        {
            float r = Mathf.Max(2f, c.radius);
            int n = 0;
            foreach (MC_Shot s in MC_SceneCache.AllShots())
                if (s.Alive && (s.position - c.Pos).magnitude <= r + s.Size)
                {
                    TeamHolder owner = s.Holder;
                    if (owner == null || owner.team == c.Team) continue;
                    s.SetOwner(c.Team, null);
                    s.Reverse(); MC_FxPlus.Glow(s.position, Green, 0.7f, 0.3f, true); n++;
                }
            MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, n > 0 ? "REDIRECTED x" + n : "NO SHOTS", Green, 0.5f);
        }
        // A few grenades in the air around the foes; they all go off when the slow lets go.
        private static void Grenades(MC_AbilityCtx c)
        {
            // Grenade count is clamped to 1..12, and foes are searched within a fixed 25 m;
            // c.radius is used only as the blast radius. Grenades are spread round-robin: 5
            // grenades over 2 foes go to foes 0, 1, 0, 1, 0.
            int n = Mathf.Clamp(c.count, 1, 12);
            List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, n, 25f);
            if (foes.Count == 0) return;
            for (int i = 0; i < n; i++)
            {
                // The blast point is fixed here, near where the foe stands at throw time, not
                // where it will be when time resumes.
                Vector3 at = foes[i % foes.Count].mainRig.position + Vector3.up * 0.6f + Random.insideUnitSphere * 0.6f;
                GameObject g = MC_AnimeKit.Orb(new Color(1f, 0.5f, 0.15f), 0.25f);
                g.transform.position = c.Pos + Vector3.up * 0.8f;
                R.StartCoroutine(Grenade(c, g, at));
            }
        }
        /// <summary>
        /// The orb flies in 0.25 s along a straight lerp plus a sine lift that peaks 1 m up halfway
        /// through. It then spins until the slow ends or 12 s pass. The blast at the stored point
        /// happens even if the orb object is already gone.
        /// </summary>
        private static IEnumerator Grenade(MC_AbilityCtx c, GameObject g, Vector3 at)
        {
            Vector3 from = g.transform.position;
            float t0 = Time.time;
            while (g != null && Time.time < t0 + 0.25f)
            {
                g.transform.position = Vector3.Lerp(from, at, (Time.time - t0) / 0.25f) + Vector3.up * Mathf.Sin((Time.time - t0) / 0.25f * Mathf.PI);
                yield return null;
            }
            float limit = Time.time + 12f;
            while (g != null && MC_Sande.Running(c.data) && Time.time < limit) { g.transform.Rotate(0f, 30f * Time.deltaTime, 0f); yield return null; }
            if (g != null) UnityEngine.Object.Destroy(g);
            MC_AnimeKit.Explode(c, at, c.amount, Mathf.Max(1f, c.radius), 400f); MC_FxPlus.Glow(at, new Color(1f, 0.6f, 0.2f), 2.5f, 0.2f, true);
        }

        /// <summary>
        /// count is a budget of disarms (clamped to 1..20) spread over up to 20 nearest foes within
        /// the radius, floored at 2 m. Each foe loses at most one held item, and the budget drops
        /// once per disarmed foe.
        /// </summary>
        private static void Disarm(MC_AbilityCtx c)
        {
            int n = Mathf.Clamp(c.count, 1, 20);
            foreach (DataHandler d in MC_AnimeKit.NearestFoes(c, 20, Mathf.Max(2f, c.radius)))
            {
                if (n <= 0) break;
                if (d.unit == null) return;
                foreach (Holdable h in d.unit.GetComponentsInChildren<Holdable>()) if (h.held)
                {
                    MC_PFx.Bolt(c.Pos + Vector3.up * 0.5f, h.transform.position, Green, 0.03f, 0.3f);
                    MC_FxPlus.Glow(h.transform.position, Green, 1f, 0.3f, true);
                    // LetGoOfall releases the first held item found, and the break leaves the
                    // inner loop so only one item per foe is handled.
                    h.LetGoOfall(); MC_FloatText.Show(d.mainRig.transform, "DISARMED", Green); n--; break;
                }
            }
        }
        /// <summary>
        /// The thrown enemy is the nearest target within range (floored at 3 m). The landing spot
        /// is the other foe within 30 m that has the most foes within 3 m of it. The strict
        /// comparison keeps the first of equal counts, and if every count is 0 nothing happens.
        /// </summary>
        private static IEnumerator BodyThrow(MC_AbilityCtx c)
        {
            DataHandler t = Nearest(c, Mathf.Max(3f, c.radius)); if (t == null) yield break;
            DataHandler pile = null;
            int best = 0;
            foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, 30f))
            {
                if (d == t) continue;
                int pals = MC_AnimeKit.Foes(c, d.mainRig.position, 3f).Count;
                if (pals > best) { best = pals; pile = d; }
            }
            if (pile == null) yield break;
            Vector3 from = t.mainRig.position;
            Vector3 to = pile.mainRig.position + Vector3.up * 0.8f;
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.5f), 0.5f);
            MC_FxPlus.Beam(new[] { from, (from + to) * 0.5f + Vector3.up * 3f, to }, new Color(Green.r, Green.g, Green.b, 0.6f), 0.08f, 0.6f, 0.7f);
            MC_UnitOps.Teleport(t, to - from);
            // Waits one frame after the teleport, then hurts every foe within 3 m of the landing
            // point, pushing each outward from it.
            yield return null;
            foreach (DataHandler d in MC_AnimeKit.Foes(c, to, 3f))
                MC_AnimeKit.Hurt(c, d, c.amount, MC_AnimeKit.Flat(d.mainRig.position - to).normalized * 8f, 4f);
        }
        /// <summary>
        /// Radius is floored at 1.5 m and cuts clamped to 1..30; the foe list is fixed when the
        /// move starts. Each cut deals its damage immediately with no force, so the defaults deal
        /// 10 × 12 = 120 per foe. Each cut line is 1.4 m long.
        /// </summary>
        private static IEnumerator HundredCuts(MC_AbilityCtx c)
        {
            float r = Mathf.Max(1.5f, c.radius);
            int cuts = Mathf.Clamp(c.count, 1, 30);
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, r);
            if (foes.Count == 0) yield break;
            List<LineRenderer> wounds = new List<LineRenderer>();
            foreach (DataHandler d in foes)
            {
                for (int i = 0; i < cuts; i++)
                {
                    Vector3 a = d.mainRig.position + Random.insideUnitSphere * 0.5f, axis = Random.onUnitSphere * 0.7f;
                    LineRenderer l = MC_Vfx.Line("MC_HangingCut", Color.white, 0.03f, 2);
                    l.SetPosition(0, a - axis); l.SetPosition(1, a + axis);
                    wounds.Add(l);
                    MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero, 0f);
                }
                MC_FxPlus.GhostUnit(c.unit, MC_AnimeKit.Flat(d.mainRig.position - c.Pos) * 0.5f, new Color(Green.r, Green.g, Green.b, 0.4f), 0.5f);
            }
            // The lines stay white until the slow ends or 12 s pass. They then turn red and
            // thicker and vanish after 0.25 s, and each foe with a rig left gets blood.
            float limit = Time.time + 12f;
            while (MC_Sande.Running(c.data) && Time.time < limit) yield return null;
            foreach (LineRenderer l in wounds)
                if (l != null)
                {
                    l.startColor = l.endColor = new Color(1f, 0.1f, 0.15f); l.widthMultiplier = 0.08f;
                    UnityEngine.Object.Destroy(l.gameObject, 0.25f);
                }
            foreach (DataHandler d in foes)
                if (d != null && d.mainRig != null) MC_SeriesLook.Blood(d.mainRig.position, 1.2f);
        }
        /// <summary>
        /// Deepens the slow and extends it by c.amount seconds (floored at 0), then drains health
        /// every 0.1 s while the slow runs. Each tick removes maxHealth × count/100 × 0.1, so count
        /// 4 costs 0.4% per tick, 4% per second. Health never drops below 1, so the drain alone
        /// cannot kill.
        /// </summary>
        private static IEnumerator Overdrive(MC_AbilityCtx c)
        {
            MC_Sande.Deepen(c.data);
            MC_Sande.Extend(c.data, Mathf.Max(0f, c.amount));
            MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "OVERDRIVE", new Color(1f, 0.25f, 0.3f), 0.7f);
            MC_CyberFx.Glitch(0.4f, 1f);
            MC_SandeAI.Load(c.data, 15f);
            float drain = Mathf.Max(0, c.count) / 100f;
            while (MC_Sande.Running(c.data) && MC_PFx.Alive(c.data))
            {
                c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * drain * 0.1f);
                MC_FxPlus.GhostUnit(c.unit, Random.insideUnitSphere * 0.15f, new Color(1f, 0.15f, 0.2f, 0.4f), 0.15f);
                yield return new WaitForSeconds(0.1f);
            }
        }
        /// <summary>
        /// Leaves a ghost every 0.12 s until secs pass or the unit dies.
        /// </summary>
        private static IEnumerator Blur(DataHandler d, float secs)
        {
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.3f), 0.25f);
                yield return new WaitForSeconds(0.12f);
            }
        }

        // Freezes every living unit until the given time, except the ones kept: a dasher, or both sides of a duel.
        private static void HoldAllBut(object key, float until, DataHandler a, DataHandler b)
        {
            foreach (DataHandler d in MC_PFx.Units())
                if (MC_PFx.Alive(d) && d != a && d != b) MC_Freeze.HoldUnit(d, key, until, true);
        }
        /// <summary>
        /// Duration is clamped to 0.2..2 s, and the search range is the radius floored at 3 m plus
        /// 4 (12 m gives 16 m). The world is held for secs + 0.5 s, so the hold outlasts the dash
        /// even if it is cut short.
        /// </summary>
        private static IEnumerator Dash(MC_AbilityCtx c)
        {
            float secs = Mathf.Clamp(c.duration, 0.2f, 2f);
            DataHandler t = Nearest(c, Mathf.Max(3f, c.radius) + 4f);
            object key = new object();
            HoldAllBut(key, Time.time + secs + 0.5f, c.data, null);
            MC_PostFx fx = MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) ? MC_PostFx.Make("MC_SandeDash", -45f, new Color(0.75f, 1f, 0.9f), 20f, 0.3f, new Color(0f, 0.15f, 0.12f), 0.5f, 0.05f) : null;
            Vector3 start = c.Pos;
            // With a target, the goal stops 1.2 m short of it on the flat line; without one, the
            // caster dashes radius metres (at least 3) forward.
            Vector3 goal = t != null ? t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - start).normalized * 1.2f : start + c.Forward * Mathf.Max(3f, c.radius);
            for (int i = 1; i <= 4 && MC_PFx.Alive(c.data); i++)
            {
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, Color.Lerp(new Color(0.25f, 0.55f, 1f, 0.6f), new Color(Green.r, Green.g, Green.b, 0.6f), i / 4f), 0.8f);
                Vector3 p = Vector3.Lerp(start, goal, i / 4f);
                // The offset is taken from the caster's current position, so each step lands on
                // the straight path: 1/4, 2/4, 3/4, then the goal. Four steps plus the final wait
                // of secs/5 each add up to secs; 0.8 s gives 0.16 s per step.
                MC_UnitOps.Teleport(c.data, p - c.Pos);
                yield return new WaitForSeconds(secs / 5f);
            }
            if (t != null && MC_PFx.Alive(t)) MC_AnimeKit.Hurt(c, t, c.amount, MC_AnimeKit.Flat(t.mainRig.position - start).normalized * 6f, 2f);
            yield return new WaitForSeconds(secs / 5f);
            MC_Freeze.ReleaseAll(key);
            if (fx != null) fx.End(0.2f);
        }
        // Everyone but the two duelists is frozen; whoever wins keeps the frozen world a few seconds longer.
        private static IEnumerator Duel(MC_AbilityCtx c)
        {
            DataHandler foe = null;
            float r = Mathf.Max(3f, c.radius);
            foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r))
            {
                float hp = (MC_Sande.Running(d) ? 100000f : 0f) + d.maxHealth;
                if (foe == null || hp > (MC_Sande.Running(foe) ? 100000f : 0f) + foe.maxHealth) foe = d;
            }
            if (foe == null) yield break;
            float secs = Mathf.Max(1f, c.duration);
            object key = new object();
            MC_Banner.Show("DUEL", Green);
            MC_PostFx fx = MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) ? MC_PostFx.Make("MC_SandeDuel", -60f, new Color(0.75f, 1f, 0.9f), 25f, 0.45f, new Color(0f, 0.12f, 0.1f), 0.5f, 0.2f) : null;
            float end = Time.time + secs, nextBolt = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data) && MC_PFx.Alive(foe))
            {
                // Holds are renewed every frame with a 0.4 s expiry, so if the coroutine stops,
                // the freeze lapses within 0.4 s. The 0.3 s duel buffs are refreshed the same way.
                HoldAllBut(key, Time.time + 0.4f, c.data, foe);
                MC_TimedBuff.For(c.data)?.Set("mc_duel", 1.4f, 0.4f, 0f, 0.3f);
                MC_TimedBuff.For(foe)?.Set("mc_duel", 1.4f, 0.4f, 0f, 0.3f);
                if (Time.time >= nextBolt)
                {
                    // Bolt and ghost effects are throttled to one set per 0.25 s.
                    nextBolt = Time.time + 0.25f;
                    // They trade their afterimages: a line between them and blurs of movement.
                    MC_PFx.Bolt(c.Pos + Vector3.up, foe.mainRig.position + Vector3.up, Green, 0.03f, 0.25f);
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.4f), 0.5f);
                    MC_FxPlus.GhostUnit(foe.unit, Vector3.zero, new Color(1f, 0.3f, 0.3f, 0.4f), 0.5f);
                }
                yield return null;
            }
            // A winner exists only when exactly one side is alive; a timeout with both alive gives
            // no winner and no extra time.
            DataHandler winner = MC_PFx.Alive(c.data) && !MC_PFx.Alive(foe) ? c.data : (MC_PFx.Alive(foe) && !MC_PFx.Alive(c.data) ? foe : null);
            if (winner != null)
            {
                MC_CyberFx.GlitchText(winner.mainRig.position + Vector3.up * 2.2f, "THE TIME IS MINE", Green, 0.7f);
                float keep = Time.time + 3f;
                // The winner keeps everyone else frozen for 3 more seconds with the same refresh
                // pattern, ending early if it dies.
                while (Time.time < keep && MC_PFx.Alive(winner)) { HoldAllBut(key, Time.time + 0.4f, winner, null); MC_TimedBuff.For(winner)?.Set("mc_duel_won", 1.5f, 0.5f, 0f, 0.3f); if (Random.value < 0.2f) MC_FxPlus.GhostUnit(winner.unit, Vector3.zero, new Color(Green.r, Green.g, Green.b, 0.4f), 0.5f); yield return null; }
            }
            // ReleaseAll runs on every path that got past target selection, freeing both the duel
            // holds and the winner's holds.
            MC_Freeze.ReleaseAll(key);
            if (fx != null) fx.End(0.3f);
            if (winner == null) MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "DUEL OVER", Green, 0.6f);
        }
        // Smart rounds in a line toward the nearest foes; in a Sandevistan the whole rack hangs for a moment, then fires at once.
        private static IEnumerator SmartPistol(MC_AbilityCtx c)
        {
            // Round count is clamped to 1..20 and foes are searched within the radius, floored at
            // 3 m. Whether rounds hang is decided once, at the start.
            int n = Mathf.Clamp(c.count, 1, 20);
            Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
            List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, n, Mathf.Max(3f, c.radius));
            if (foes.Count == 0) yield break;
            bool held = MC_Sande.Running(c.data);
            List<GameObject> rounds = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                GameObject g = MC_AnimeKit.Orb(new Color(1f, 0.3f, 0.6f), 0.12f);
                // Rounds line up ahead of the hand, 0.25 m apart, starting 0.5 m out, each
                // jittered by up to 0.2 m.
                g.transform.position = hand.position + c.Forward * (0.5f + i * 0.25f) + Random.insideUnitSphere * 0.2f;
                MC_Vfx.Flash(hand.position, new Color(1f, 0.6f, 0.3f), 3f, 2f, 0.05f);
                rounds.Add(g);
                // Without a slow, each round flies at once and the next spawns 0.08 s later, so
                // nothing is left to do after the loop.
                if (!held) { R.StartCoroutine(Round(c, g, foes[i % foes.Count])); yield return new WaitForSeconds(0.08f); }
            }
            if (!held) yield break;
            float limit = Time.time + 12f;
            while (MC_Sande.Running(c.data) && Time.time < limit) yield return null;
            // In a slow, all rounds that still exist launch in the same frame once the slow ends
            // or 12 s pass, each aimed round-robin at the foes.
            for (int i = 0; i < rounds.Count; i++) if (rounds[i] != null) R.StartCoroutine(Round(c, rounds[i], foes[i % foes.Count]));
        }
        /// <summary>
        /// Damage is read from c.amount when the round launches. On impact it hurts the target only
        /// if the target is alive and within 2 m of the impact point; the burst shows either way.
        /// </summary>
        private static IEnumerator Round(MC_AbilityCtx c, GameObject g, DataHandler t)
        {
            float dmg = c.amount;
            yield return MC_AnimeKit.Fly(c, g, g.transform.position, t, t.mainRig.position, 45f, delegate(Vector3 at)
            {
                if (MC_PFx.Alive(t) && (t.mainRig.position - at).magnitude < 2f) MC_AnimeKit.Hurt(c, t, dmg, MC_AnimeKit.Flat(t.mainRig.position - c.Pos).normalized * 2f, 0f);
                MC_Vfx.Burst(at, new Color(1f, 0.4f, 0.6f), 6, 3f, 0.08f, 0.2f, 0f, 0.2f);
            });
        }

        // One rocket aimed at one foe. In a Sandevistan the whole rack comes out: a line of them in the air, then all at once.
        private static IEnumerator Launcher(MC_AbilityCtx c)
        {
            // Outside a slow, one rocket fires at the nearest foe; inside one, c.count rockets
            // (clamped to 1..20) are spawned.
            bool slow = MC_Sande.Running(c.data);
            int n = slow ? Mathf.Clamp(c.count, 1, 20) : 1;
            List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, n, Mathf.Max(3f, c.radius));
            if (foes.Count == 0) yield break;
            Transform arm = c.data.leftHand != null ? c.data.leftHand : c.data.mainRig.transform;
            List<GameObject> rockets = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                GameObject g = MC_AnimeKit.Orb(new Color(1f, 0.55f, 0.2f), 0.18f);
                g.transform.position = arm.position + Vector3.up * 0.15f;
                MC_Vfx.Trail(g.transform, new Color(0.8f, 0.8f, 0.8f, 0.6f), 0.12f, 0.4f, 6f);
                MC_Vfx.Flash(arm.position, new Color(1f, 0.6f, 0.3f), 3f, 2f, 0.05f);
                rockets.Add(g);
                // In a slow, rockets fan out 15° apart around the facing, 1.2 m out, each 0.1 m
                // higher than the last: 6 rockets sit at -45°, -30° … +30°.
                if (slow) g.transform.position += Quaternion.AngleAxis((i - n * 0.5f) * 15f, Vector3.up) * (c.Forward * 1.2f) + Vector3.up * (0.3f + 0.1f * i);
                else R.StartCoroutine(Rocket(c, g, foes[i % foes.Count]));
                // Both modes wait 0.06 s between spawns; only the slow mode then waits for time to
                // resume, capped at 12 s.
                yield return new WaitForSeconds(0.06f);
            }
            if (!slow) yield break;
            float limit = Time.time + 12f;
            while (MC_Sande.Running(c.data) && Time.time < limit) yield return null;
            for (int i = 0; i < rockets.Count; i++) if (rockets[i] != null) R.StartCoroutine(Rocket(c, rockets[i], foes[i % foes.Count]));
        }
        private static IEnumerator Rocket(MC_AbilityCtx c, GameObject r, DataHandler t)
        {
            // Each rocket explodes where it lands with c.amount damage in a 2 m radius.
            float dmg = c.amount;
            yield return MC_AnimeKit.Fly(c, r, r.transform.position, t, t.mainRig.position, 28f, delegate(Vector3 at)
            {
                MC_AnimeKit.Explode(c, at, dmg, 2f, 350f);
                MC_FxPlus.Glow(at, new Color(1f, 0.6f, 0.2f), 1.8f, 0.2f, true);
            });
        }
        /// <summary>
        /// Re-runs the action four times 0.12 s apart while the caster lives. The finally block
        /// clears passing even if RunNow throws.
        /// </summary>
        private static IEnumerator Stream(MC_AbilityCtx c, AbAction a)
        { for (int i = 0; i < 4 && MC_PFx.Alive(c.data); i++) { passing = true; try { MC_AnimeKit.RunNow(c, a); } finally { passing = false; } yield return new WaitForSeconds(0.12f); } }

        /// <summary>
        /// A single hit adds cyberpsychosis load only when it takes more than 15% of max health, at
        /// 40 × that fraction: a 30% hit adds 12. maxHealth is floored at 1 to avoid dividing by
        /// zero.
        /// </summary>
        public static void Hit(DataHandler victim, Unit damager, int kind, float lost)
        {
            if (victim == null || victim.unit == null || lost <= 0f) return;
            MC_Cyber cy = victim.unit.GetComponent<MC_Cyber>(); float frac = lost / Mathf.Max(1f, victim.maxHealth);
            if (cy != null && frac > 0.15f) cy.Load(frac * 40f);
        }

        /// <summary>
        /// A killer with MC_Cyber is fed, and gains 4 load if its Sandevistan is running. Every
        /// living teammate of the victim within 12 m that has MC_Cyber gains 6 load.
        /// </summary>
        public static void Died(DataHandler victim, Unit killer)
        {
            if (killer != null && killer.data != null)
            {
                MC_Cyber ck = killer.GetComponent<MC_Cyber>();
                if (ck != null) { ck.Fed(); if (MC_Sande.Running(killer.data)) ck.Load(4f); }
            }
            if (victim == null || victim.mainRig == null) return;
            foreach (DataHandler d in MC_PFx.Units())
                if (MC_PFx.Alive(d) && d != victim && d.team == victim.team && d.unit != null && (d.mainRig.position - victim.mainRig.position).magnitude < 12f)
                    d.unit.GetComponent<MC_Cyber>()?.Load(6f);
        }
    }
}
