using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    // ===== Series meters: a second resource per tracked series that scales each cast. Every value
    // has a floor and a ceiling. =====

    //   JoJo         Stand gauge, 0..100. It refills while you are not casting; 80+ casts hit harder
    //                with a MENACING pop, below 40 they are weaker.
    //   Dragon Ball  Ki gauge, 0..100 that charges by itself, faster below 30. 90+ casts hit harder,
    //                below 30 they are weaker.
    //   Demon Slayer Form 0..3: rising with each cast, resets after five idle seconds.
    //   Chainsaw Man Blood, 0..100: picked up by landing a hit and from kills. At 100 the next cast
    //                is much stronger and starts with a heal.
    public class MC_SeriesMeter : MonoBehaviour
    {
        class Meter { public string series; public float value; public float lastUse = -99f; }
        readonly List<Meter> meters = new List<Meter>();
        static GUIStyle label;
        DataHandler data;

        static bool Tracked(string series) => series == "JoJo" || series == "Dragon Ball" ||
                                              series == "Demon Slayer" || series == "Chainsaw Man";

        // Which units own an active meter.
        static readonly Dictionary<DataHandler, MC_SeriesMeter> all =
            MC_BattleReset.Track(new Dictionary<DataHandler, MC_SeriesMeter>());

        // Scales the cast's damage. Adds a component on a caster's body the first time.
        public static float OnCast(DataHandler d, AbAction a)
        {
            if (d == null || a == null || !Tracked(a.Category) || !MC_CombatHooks.On(MC_CombatHooks.SeriesMeters)) return 1f;
            // The null check catches a destroyed component, and an existing one on the body is
            // reused instead of added again.
            if (!all.TryGetValue(d, out MC_SeriesMeter m) || m == null)
            { m = d.gameObject.GetComponent<MC_SeriesMeter>() ?? d.gameObject.AddComponent<MC_SeriesMeter>(); m.data = d; all[d] = m; }
            return m.Cast(a.Category);
        }

        Meter Get(string series)
        {
            foreach (Meter m in meters) if (m.series == series) return m;
            // A meter exists only after the first cast of its series. Demon Slayer and Chainsaw
            // Man start empty and the others start full.
            Meter n = new Meter { series = series, value = series == "Demon Slayer" || series == "Chainsaw Man" ? 0f : 100f };
            meters.Add(n); return n;
        }

        float Cast(string series)
        {
            Meter m = Get(series);
            float mult = 1f;
            Transform t = data.mainRig != null ? data.mainRig.transform : transform;
            switch (series)
            {
                case "JoJo":
                    // Below 40 the multiplier rises linearly from 0.7 when empty to 1.0 at 40, so
                    // 20 gives 0.85. Each cast costs 18, so casts from full give 1.15 at 100, 1.15
                    // at 82, then 1.0 at 64.
                    mult = m.value >= 80f ? 1.15f : m.value >= 40f ? 1f : 0.7f + m.value / 40f * 0.3f;
                    if (m.value >= 80f) MC_FloatText.Show(t, "ゴゴゴ MENACING", new Color(0.7f, 0.35f, 1f));
                    m.value = Mathf.Max(0f, m.value - 18f); break;
                case "Dragon Ball":
                    mult = m.value >= 90f ? 1.10f : m.value >= 30f ? 1f : 0.75f;
                    m.value = Mathf.Max(0f, m.value - 22f); break;
                case "Demon Slayer":
                    // This is checked here as well as in Update, so the reset still applies when
                    // the cast lands before this frame's Update.
                    if (Time.time - m.lastUse > 5f) m.value = 0f;           // form resets after five idle seconds
                    // The form is read before it rises, so the first cast in a chain gets 1.0 and
                    // the fourth and later casts stay at 1.45.
                    mult = 1f + 0.15f * m.value;                             // 1.0, 1.15, 1.3, 1.45
                    if (m.value >= 1f) MC_FloatText.Show(t, "FORM " + (int)m.value, new Color(0.4f, 0.85f, 1f));
                    m.value = Mathf.Min(3f, m.value + 1f); break;
                case "Chainsaw Man":
                    // Below 100 a Chainsaw Man cast gets no bonus and spends no blood.
                    if (m.value >= 100f) { mult = 1.6f; m.value = 0f;
                        MC_PFx.Heal(data, data.maxHealth * 0.15f);
                        MC_FloatText.Show(t, "BLOOD DRUNK", new Color(0.9f, 0.1f, 0.1f)); }
                    break;
            }
            m.lastUse = Time.time;
            return mult;
        }

        // Feeds: on-hit meters.
        public static void Attack(DataHandler victim, Unit damager, int kind, ref float damage)
        {
            // Only units that have cast a tracked move are in the map, so hits and kills before
            // that add no blood. The gain is damage/20 clamped to 2..12: 10 damage gives 2, 100
            // gives 5 and 400 gives 12.
            if (damager == null || damage <= 0f || !all.TryGetValue(damager.data, out MC_SeriesMeter m) || m == null) return;
            foreach (Meter x in m.meters) if (x.series == "Chainsaw Man")
                x.value = Mathf.Min(100f, x.value + Mathf.Clamp(damage / 20f, 2f, 12f));
        }
        public static void Died(DataHandler victim, Unit killer)
        {
            if (killer == null || !all.TryGetValue(killer.data, out MC_SeriesMeter m) || m == null) return;
            foreach (Meter x in m.meters) if (x.series == "Chainsaw Man") x.value = Mathf.Min(100f, x.value + 25f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (Meter m in meters)
            {
                if (m.series == "JoJo" && Time.time - m.lastUse > 1.5f)
                    m.value = Mathf.Min(100f, m.value + 7f * dt);            // the stand refills over ~14s without a cast
                else if (m.series == "Dragon Ball")
                    m.value = Mathf.Min(100f, m.value + (m.value < 30f ? 9f : 5f) * dt);
                else if (m.series == "Demon Slayer" && Time.time - m.lastUse > 5f)
                    m.value = 0f;
            }
        }

        // The readout: a slim bar per meter above the unit, with its label beside it.
        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || meters.Count == 0 || !MC_PFx.Alive(data)
                || !MC_CombatHooks.On(MC_HeroSettings.Meters) || !MC_CombatHooks.OverheadShown || !MC_Battle.InBattleNow())
                return;
            Camera cam = MC_CombatHud.Cam(); if (cam == null) return;
            Vector3 s = cam.WorldToScreenPoint(data.mainRig.position + Vector3.up * 2.4f);
            // Points behind the camera or more than 60 units away are skipped.
            if (s.z <= 0f || s.z > 60f) return;
            // Sizes are tuned for a 1080-pixel-high screen, so at 2160 the bar is 140 by 10.
            float k = Screen.height / 1080f;
            if (label == null) label = new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            label.fontSize = Mathf.RoundToInt(12f * k);
            // GUI coordinates grow downward while screen points grow upward, so y is flipped.
            float w = 70f * k, h = 5f * k, x = s.x - w * 0.5f, y = Screen.height - s.y;
            Color prev = GUI.color;
            foreach (Meter m in meters)
            {
                string name = m.series == "JoJo" ? "STAND" : m.series == "Dragon Ball" ? (m.value < 30f ? "KI  CHARGING" : "KI")
                            : m.series == "Demon Slayer" ? "FORM " + (int)m.value : (m.value >= 100f ? "BLOOD  FULL" : "BLOOD");
                Color c = m.series == "JoJo" ? new Color(0.7f, 0.35f, 1f) : m.series == "Dragon Ball" ? new Color(1f, 0.85f, 0.2f)
                        : m.series == "Demon Slayer" ? new Color(0.4f, 0.85f, 1f) : new Color(0.9f, 0.1f, 0.1f);
                float frac = m.series == "Demon Slayer" ? m.value / 3f : m.value / 100f;
                GUI.color = new Color(0f, 0f, 0f, 0.55f); GUI.DrawTexture(new Rect(x - 1, y - 1, w + 2, h + 2), Texture2D.whiteTexture);
                GUI.color = c; GUI.DrawTexture(new Rect(x, y, w * Mathf.Clamp01(frac), h), Texture2D.whiteTexture);
                label.normal.textColor = c;
                GUI.color = Color.white; GUI.Label(new Rect(x + w + 4 * k, y - 6 * k, 120 * k, 16 * k), name, label);
                y += h + 9 * k;
            }
            GUI.color = prev;
        }
    }
}
