/*
 * Gives a hero unit one of seven passive behaviours, picked by kind, and draws a number with a
 * label over its head. A static dictionary maps each Unit to its single component. Ensure creates
 * or reconfigures that component from an ability context, and Of looks it up. Update runs the
 * per-frame part of each kind, such as energy refill, healing out of combat, power-level easing,
 * auras and distance tracking. Defend, AttackMultiplier, Taken and Killed are public hooks around
 * damage and kills. The value field is the state they share: OnGUI reads it for the overhead text,
 * and for several kinds it also drives damage.
 */
using System.Collections.Generic;
using System.Globalization;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // One per hero that carries a tracker bar. It watches combat, shows its number over
    // the head, and can change the fight when it matters.
    public class MC_HeroPassive : MonoBehaviour
    {
        /// <summary>
        /// Each kind selects a branch in Update, Defend, AttackMultiplier and OnGUI; Fingers and
        /// SoulBody do nothing per frame.
        /// </summary>
        public enum Kind { SixEyes, Fingers, SoulBody, Nen, OneForAll, Saiyan, Namekian }

        public Kind kind;
        public DataHandler data;
        public MC_UnitPowers host;
        public Color colour = Color.white;

        // What the bubble is set to.
        public float value;             // %, or a count
        /// <summary>
        /// Read as a percentage by SixEyes and SoulBody (damage cut), Namekian (max HP healed per
        /// second) and Nen (charge per blow), and as the base power level by Saiyan.
        /// </summary>
        public float power;             // the hero's slider
        /// <summary>
        /// For SixEyes this is the Infinity radius, floored at 1.2 and scaled by 1.6. For OneForAll
        /// it is the dodge chance in percent.
        /// </summary>
        public float reach;             // radius for the field heroes
        public bool optionA;
        /// <summary>
        /// Zenkai count, raised only by Taken and capped there at 3.
        /// </summary>
        internal int stacks;
        /// <summary>
        /// One throttle shared by the effects in Update, Defend and Taken, so an effect in one can
        /// delay an effect in another.
        /// </summary>
        internal float nextFx;
        /// <summary>
        /// Destroyed together with this component in OnDestroy.
        /// </summary>
        internal readonly List<GameObject> extras = new List<GameObject>();

        /// <summary>
        /// Registry keyed by Unit, holding at most one passive per unit; Of, Ensure, ClearAll and
        /// OnDestroy all keep it in step.
        /// </summary>
        static readonly Dictionary<Unit, MC_HeroPassive> all = MC_BattleReset.Track(new Dictionary<Unit, MC_HeroPassive>());

        public static MC_HeroPassive Of(DataHandler d)
        {
            if (d == null) return null;
            return Of(d.unit);
        }

        /// <summary>
        /// Unity's overloaded null check makes a destroyed component compare equal to null, so
        /// stale entries are pruned here on lookup.
        /// </summary>
        public static MC_HeroPassive Of(Unit u)
        {
            if (u == null || !all.TryGetValue(u, out MC_HeroPassive p)) return null;
            if (p == null) { all.Remove(u); return null; }
            return p;
        }

        /// <summary>
        /// Reuses an existing component and overwrites its configuration, leaving value, stacks and
        /// Moved as they were. Setting lastHit to now makes Namekian regeneration wait its 2
        /// seconds after setup.
        /// </summary>
        public static MC_HeroPassive Ensure(MC_AbilityCtx c, Kind kind, Color colour)
        {
            if (c == null || c.data == null || c.unit == null) return null;
            MC_HeroPassive p = Of(c.unit);
            if (p == null) { p = c.unit.gameObject.AddComponent<MC_HeroPassive>(); all[c.unit] = p; }
            p.kind = kind;
            p.data = c.data;
            p.host = c.host;
            p.colour = colour;
            p.power = c.amount;
            p.reach = c.radius;
            p.lastHit = Time.time;
            return p;
        }

        public static void ClearAll()
        {
            // Destroy is deferred to the end of the frame, so OnDestroy runs after the clear and
            // finds nothing left to remove.
            foreach (MC_HeroPassive p in all.Values) if (p != null) Destroy(p);
            all.Clear();
        }

        void OnDestroy()
        {
            foreach (GameObject o in extras) if (o != null) Destroy(o);
            // Removes the entry only if it still points at this component, so a newer passive
            // registered for the same unit is kept.
            if (data != null && data.unit != null && all.TryGetValue(data.unit, out MC_HeroPassive p) && p == this) all.Remove(data.unit);
        }

        // ---------------------------------------------------------------- ticking

        void Update()
        {
            if (!MC_PFx.Alive(data)) return;
            switch (kind)
            {
                case Kind.SixEyes:
                    Infinity();
                    // the passive rebuilds CE quicker
                    if (host != null) host.energy = Mathf.Min(100f, host.energy + Time.deltaTime * 1.5f);
                    value = host != null ? host.energy : value;
                    break;

                case Kind.Namekian:
                    // Heals only after 2 seconds without a hit, at power percent of max HP per
                    // second. For example, max HP 1000 with power 5 heals 50 per second.
                    if (Time.time - lastHit > 2f && data.health < data.maxHealth)
                    {
                        MC_PFx.Heal(data, data.maxHealth * Mathf.Max(0f, power) / 100f * Time.deltaTime);
                        if (Time.time >= nextFx)
                        {
                            nextFx = Time.time + 0.6f;
                            MC_FxPlus.Streaks(data.mainRig.position, new Color(0.45f, 0.95f, 0.45f), 6, 1.5f, 0.6f, 0.06f, -0.5f);
                        }
                    }
                    // The divisor is floored at 1 so a zero max HP cannot divide by zero.
                    value = data.health / Mathf.Max(1f, data.maxHealth) * 100f;
                    break;

                case Kind.Saiyan:
                    PowerLevelTick();
                    break;

                case Kind.Nen:
                    if (Time.time >= nextFx)
                    {
                        nextFx = Time.time + 0.3f;
                        // The Nen charge runs from 0 to 1. At full charge the streaks have alpha
                        // 0.75, number 11 and size 3.2.
                        Color c = new Color(colour.r, colour.g, colour.b, 0.25f + value * 0.5f);
                        MC_FxPlus.Streaks(data.mainRig.position + Vector3.down * 0.3f, c, 3 + Mathf.RoundToInt(value * 8f), 1.2f + value * 2f, 0.5f, 0.07f, -1f);
                    }
                    break;

                case Kind.Fingers:
                case Kind.SoulBody:
                    break;

                case Kind.OneForAll:
                    Vector3 p = data.mainRig.position;
                    // Adds only horizontal movement, capped at 120. The first frame just records a
                    // position, because hasLast is still false.
                    if (hasLast) Moved = Mathf.Min(120f, Moved + Vector3.ProjectOnPlane(p - lastPos, Vector3.up).magnitude);
                    lastPos = p;
                    hasLast = true;

                    // steps up: a visible aura that gets sharper as the power climbs
                    if (Time.time >= nextFx && value >= 5f)
                    {
                        // The interval shrinks from 0.5 s at value 0 to 0.08 s at 100. At 100 or
                        // more the bolts turn red.
                        nextFx = Time.time + Mathf.Lerp(0.5f, 0.08f, value / 100f);
                        Vector3 at = data.mainRig.position + Random.insideUnitSphere * 0.6f;
                        MC_Vfx.Lightning(at, at + Random.onUnitSphere * (0.4f + value / 120f),
                            value >= 100f ? new Color(0.95f, 0.25f, 0.2f) : colour, 0.04f, 0.12f, 5, 0.3f);
                    }
                    break;
            }
        }

        // ---------------------------------------------------------------- defences

        void Infinity()
        {
            Vector3 me = data.mainRig.position;
            // The held field is 1.6 times the radius; reach 2 gives 3.2 m, and a reach below 1.2
            // gives 1.92 m.
            float r = Mathf.Max(1.2f, reach);
            foreach (MC_Shot s in MC_SceneCache.AllShots())
            {
                if (!s.Alive || s.IsFriendly(data.team)) continue;
                if (MC_DomainRules.SureHit) continue;
                bool held = MC_InfinityField.Hold(s, me, r * 1.6f, 2.5f, true);
                float to = (s.position - me).magnitude;
                // The log timer is static, so the debug lines from every Infinity user together
                // appear at most once per half second.
                if (MC_Debug.On && to < r * 1.6f + 8f && Time.time > nextRainLog)
                {
                    nextRainLog = Time.time + 0.5f;
                    Debug.Log("UC++ : Infinity vs " + s.gameObject.name + ": " + to.ToString("0.0") + " m from the user, field " + (r * 1.6f).ToString("0.0") + " m, speed " + s.speed.ToString("0") + ", held " + held);
                }
            }
            // During a sure-hit Domain, both holding shots and the guard are skipped.
            if (!MC_DomainRules.SureHit) MC_InfinityGuard.Guard(data, me, r * 1.6f);
        }

        static float nextRainLog;

        // Return true only to swallow a single hit. Beams keep their own door.
        public bool Defend(ref float damage, Unit damager, int kind2)
        {
            lastHit = Time.time;
            switch (kind)
            {
                case Kind.SixEyes:
                    // Beams, blows from an amplified attacker and sure hits during a Domain
                    // pass untouched.
                    if (kind2 == 2
                        || (damager != null && MC_CombatHooks.amplified.TryGetValue(damager, out KeyValuePair<float, float> until) && Time.time < until.Key)
                        || MC_DomainRules.RecentSureHit(data))
                        return false;
                    // Power 70 turns 100 damage into 30, and power 100 into 0. The return below
                    // then swallows any hit reduced to 0.5 or less.
                    damage = damage * (1f - Mathf.Clamp(power, 0f, 100f) / 100f);
                    if (Time.time >= nextFx)
                    {
                        nextFx = Time.time + 0.25f;
                        // The ripple sits a quarter of the way from the user toward the attacker,
                        // or on the user when the attacker has no rig.
                        Vector3 at = damager != null && damager.data != null && damager.data.mainRig != null
                            ? Vector3.Lerp(data.mainRig.position, damager.data.mainRig.position, 0.25f)
                            : data.mainRig.position;
                        MC_FxPlus.Glow(at, new Color(0.75f, 0.88f, 1f, 0.7f), 1.4f, 0.3f, false);
                        MC_FxPlus.Shockwave(at, 0.1f, 0.9f, new Color(0.8f, 0.9f, 1f, 0.6f), 0.3f);
                        if (Random.value < 0.2f) MC_FloatText.Show(data.mainRig.transform, "INFINITY", new Color(0.7f, 0.85f, 1f));
                    }
                    return damage <= 0.5f;

                case Kind.SoulBody:
                    // Black Flash, Divergent, sure hits during a Domain and blows from another
                    // soul user pass untouched.
                    string ability = MC_CombatHooks.CurrentAbility ?? "";
                    // A null current ability becomes an empty string, so the name checks never
                    // throw.
                    if (ability.Contains("Black Flash") || ability.Contains("Divergent")
                        || MC_DomainRules.RecentSureHit(data)
                        || (damager != null && Of(damager) != null && Of(damager).kind == Kind.SoulBody))
                    {
                        if (Time.time >= nextFx) { nextFx = Time.time + 0.4f; MC_FloatText.Show(data.mainRig.transform, "SOUL HIT", new Color(0.6f, 0.75f, 0.95f)); }
                        return false;
                    }
                    // Power 40 takes 40 off a 100-damage hit and lets 60 through. The hit is never
                    // cancelled, only reduced.
                    float got = damage * Mathf.Clamp01(power / 100f);
                    damage = damage - got;
                    if (Time.time >= nextFx)
                    {
                        nextFx = Time.time + 0.35f;
                        MC_FxPlus.Streaks(data.mainRig.position, new Color(0.55f, 0.65f, 0.8f), 8, 2f, 0.4f, 0.07f, 0f);
                    }
                    return false;

                case Kind.Nen:
                    // Nen cuts every hit by a flat 15%, whatever power is.
                    damage = damage * 0.85f;
                    return false;

                case Kind.OneForAll:
                    // A danger sense: the reach value is the dodge chance in percent, and
                    // anything but a beam can be teleported past.
                    if (kind2 != 2 && Random.value * 100f < reach)
                    {
                        Vector3 at = data.head != null ? data.head.position : data.mainRig.position;
                        MC_FxPlus.Glow(at + Vector3.up * 0.3f, Color.white, 1.2f, 0.25f, true);
                        MC_Vfx.Lightning(at, at + Vector3.up * 0.6f + Random.onUnitSphere * 0.3f, Color.white, 0.03f, 0.15f, 4, 0.2f);
                        if (Time.time >= nextFx) { nextFx = Time.time + 1f; MC_FloatText.Show(data.mainRig.transform, "DANGER SENSE", Color.white); }
                        // sideways, not on top of the attacker
                        Vector3 dodge = Vector3.Cross(Vector3.up, data.mainRig.transform.forward).normalized * (Random.value < 0.5f ? -1.5f : 1.5f);
                        MC_UnitOps.Teleport(data, dodge);
                        return true;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns a factor for damage this hero deals. The Nen branch also changes state: it
        /// spends nothing, but each call adds charge.
        /// </summary>
        public float AttackMultiplier(DataHandler victim, int kind2)
        {
            switch (this.kind)
            {
                case Kind.Saiyan:
                    // Zenkai stacks add 10% each. Option A adds 15% against a foe with more
                    // max HP than the user.
                    float m = 1f + stacks * 0.1f;
                    if (optionA && victim != null && victim.maxHealth > data.maxHealth) m *= 1.15f;
                    return m;

                case Kind.Fingers:
                    // Each full five fingers add 8%. At 12 fingers, floor(2.4) = 2 gives 1.16; at
                    // 20 it gives 1.4.
                    return 1f + Mathf.Floor(value / 5f) * 0.08f;

                case Kind.OneForAll:
                    // Only kind2 0 is boosted. At value 100 the factor is 1.5.
                    if (kind2 != 0) return 1f;
                    return 1f + value / 200f;

                case Kind.Nen:
                    // refilled by the blow it lands
                    value = Mathf.Min(1f, value + Mathf.Max(0f, power) / 100f);
                    return 1f;
            }
            return 1f;
        }

        public void Taken(Unit damager, int kind2, float lost)
        {
            lastHit = Time.time;
            // A Zenkai stack needs a single loss of at least 20% of max HP while alive, and stops
            // at 3 stacks. For example, with max HP 500, a 100-damage hit qualifies.
            if (this.kind == Kind.Saiyan && lost >= data.maxHealth * 0.2f && stacks < 3 && !data.Dead)
            {
                stacks++;
                MC_FloatText.Show(data.mainRig.transform, "ZENKAI BOOST", new Color(1f, 0.85f, 0.25f));
                MC_FxPlus.Pillar(MC_PFx.Ground(data.mainRig.position), new Color(1f, 0.85f, 0.3f), 1f, 6f, 0.6f);
                MC_TimedBuff t = MC_TimedBuff.For(data);
                // The buff values grow with stacks: at 2 stacks the second argument is 1.1 and the
                // fourth is 0.1.
                if (t != null) t.Set("mc_zenkai", 1f + stacks * 0.05f, 0f, stacks * 0.05f, 99999f);
            }
            if (this.kind == Kind.Namekian && lost >= data.maxHealth * 0.15f)
                MC_FloatText.Show(data.mainRig.transform, "REGENERATING", new Color(0.45f, 0.95f, 0.45f));
        }

        public void Killed(DataHandler victim)
        {
            // Only Fingers counts kills, and it stops at 20.
            if (kind != Kind.Fingers || value >= 20f) return;
            int before = Mathf.FloorToInt(value / 5f);
            value = Mathf.Min(20f, value + 1f);
            int after = Mathf.FloorToInt(value / 5f);
            MC_FloatText.Show(data.mainRig.transform, "FINGER " + Mathf.RoundToInt(value) + "/20", new Color(0.9f, 0.15f, 0.2f));
            // A stage fires only when a multiple of five is crossed. Going from 4 to 5 kills gives
            // before 0 and after 1, so SukunaStage gets 1.
            if (after > before) MC_HeroKits.SukunaStage(this, after);
        }

        // ---------------------------------------------------------------- the meters

        void PowerLevelTick()
        {
            // Target = power × form multiplier × (1 + 0.1 × stacks) × a health factor from 0.6 to
            // 1. Power 5000 with form 2 gives 10000 at full health and 8000 at half.
            float wanted = power * MC_HeroKits.FormMultiplier(data) * (1f + stacks * 0.1f)
                         * Mathf.Lerp(0.6f, 1f, data.health / Mathf.Max(1f, data.maxHealth));
            // Eases toward the target by a fraction of 2 × deltaTime each frame, so the number
            // climbs smoothly instead of jumping.
            value = Mathf.Lerp(value, wanted, Time.deltaTime * 2f);
            // The over9000 flag keeps the shout to once per component.
            if (!over9000 && value > 9000f)
            {
                over9000 = true;
                MC_HeroFx.Say(data, "IT'S OVER 9000!", new Color(1f, 0.85f, 0.25f), 1.2f, 2f);
            }
        }

        internal float shownLevel;
        internal bool over9000;
        internal float lastHit;
        /// <summary>
        /// Horizontal distance walked, up to 120, filled in by the OneForAll branch of Update.
        /// </summary>
        public float Moved;
        Vector3 lastPos;
        bool hasLast;

        // ---------------------------------------------------------------- the overheads

        static GUIStyle style, small;

        /// <summary>
        /// Draws only on Repaint events, and only for a living unit in battle with meters and
        /// overheads on. The anchor is 2.9 units above the rig.
        /// </summary>
        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (!MC_PFx.Alive(data) || !MC_CombatHooks.On(MC_HeroSettings.Meters, true)) return;
            if (!MC_CombatHooks.OverheadShown || !MC_Battle.InBattleNow()) return;
            Camera cam = MC_CombatHud.Cam();
            if (cam == null) return;
            Vector3 p = cam.WorldToScreenPoint(data.mainRig.position + Vector3.up * 2.9f);
            // A z of zero or below means the point is behind the camera, and anything past 60
            // units is skipped.
            if (p.z <= 0f || p.z > 60f) return;
            // Sizes are scaled against a 1080-pixel-high reference.
            float s = Screen.height / 1080f;
            // The styles are static, so they are built once and shared by every hero's overhead.
            if (style == null)
            {
                style = new GUIStyle { fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter };
                small = new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            string num, label;
            Color c = colour;
            switch (kind)
            {
                case Kind.SixEyes:  num = "∞"; label = "SIX EYES · CE " + Mathf.RoundToInt(value) + "%"; break;
                case Kind.Fingers:  num = Mathf.RoundToInt(value) + "/20"; label = "FINGERS"; c = Color.Lerp(new Color(0.9f, 0.6f, 0.6f), new Color(1f, 0.1f, 0.15f), value / 20f); break;
                case Kind.SoulBody: num = "◈"; label = "SOUL"; break;
                // Charge 0.6 rounds to 3, giving three filled and two empty pips.
                case Kind.Nen:      num = new string('●', Mathf.Clamp(Mathf.RoundToInt(value * 5f), 0, 5)) + new string('○', 5 - Mathf.Clamp(Mathf.RoundToInt(value * 5f), 0, 5)); label = "NEN · JAJANKEN"; break;
                case Kind.OneForAll:num = Mathf.RoundToInt(value) + "%"; label = "ONE FOR ALL"; c = value >= 100f ? Color.Lerp(new Color(1f, 0.3f, 0.25f), Color.white, Mathf.PingPong(Time.unscaledTime * 3f, 0.4f)) : colour; break;
                case Kind.Saiyan:   num = Mathf.RoundToInt(value).ToString("N0", CultureInfo.InvariantCulture); label = "POWER LEVEL"; break;
                // Only Namekian falls through to here.
                default:            num = Mathf.RoundToInt(value) + "%"; label = "REGENERATION"; break;
            }
            bool flicker = (kind == Kind.OneForAll && value >= 100f) || (kind == Kind.Fingers && value >= 20f);
            float shake = flicker ? 2f * s : 0f;
            // GUI space has its origin at the top left, so the screen y is flipped. Maxed
            // OneForAll or Fingers adds up to 2 scaled pixels of random horizontal jitter.
            Rect r = new Rect(p.x - 160f + Random.Range(-shake, shake), Screen.height - p.y - 34f, 320f, 44f);
            style.fontSize = Mathf.RoundToInt(26f * s);
            small.fontSize = Mathf.RoundToInt(13f * s);
            style.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            // A dark copy drawn 2 pixels down and right first serves as a drop shadow.
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), num, style);
            style.normal.textColor = c;
            GUI.Label(r, num, style);
            Rect sr = new Rect(r.x, r.y + 30f * s, r.width, 18f * s);
            small.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            // The label gets the same shadow, offset by 1 pixel.
            GUI.Label(new Rect(sr.x + 1f, sr.y + 1f, sr.width, sr.height), label, small);
            small.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            GUI.Label(sr, label, small);
        }
    }
}
