using UnityEngine;

namespace GarneNo
{
    /// <summary>Brink of the Frame, the Head Clan's style. Clan hits add to a unit's Brink
    /// meter; at 100 it staggers (on the Brink) for two and a half seconds, slowed and
    /// easier to finish, and the attacker frames it. The meter drains after three seconds
    /// without a new hit.</summary>
    public class MC_Brink : MonoBehaviour
    {
        global::DataHandler data;
        float meter, lastAdd, staggerUntil;
        bool half;

        /// <summary>The live meter for a unit (attach on demand).</summary>
        public static MC_Brink For(global::DataHandler d)
        {
            // Attached on first use; data is rebound on each call.
            MC_Brink m = d.unit.GetComponent<MC_Brink>() ?? d.unit.gameObject.AddComponent<MC_Brink>();
            m.data = d;
            return m;
        }

        /// <summary>Is this unit on the Brink (stagger window open)?</summary>
        public static bool Staggered(global::DataHandler d)
        {
            // Unlike For, this attaches nothing and returns false for a missing unit or meter.
            MC_Brink m = d != null && d.unit != null ? d.unit.GetComponent<MC_Brink>() : null;
            return m != null && m.Staggered();
        }

        public bool Staggered() { return Time.time < staggerUntil; }

        /// <summary>Reset the meter (a finisher spends it).</summary>
        public void Clear() { meter = 0f; staggerUntil = 0f; half = false; }

        /// <summary>Add brink; reaching 100 staggers. 'by' is the attacker (it frames the
        /// target) and 'col' is the attacker's colour for the tells.</summary>
        public void Add(float amount, global::DataHandler by, Color col)
        {
            // While staggered, hits add nothing, so the meter cannot build during the window.
            if (Staggered() || data == null || data.mainRig == null) return;
            meter += amount;
            lastAdd = Time.time;
            // The half flag shows the BRINK text once per fill.
            if (meter >= 50f && !half) { half = true; MC_FloatText.Show(data.mainRig.transform, "BRINK", col); }
            if (meter >= 100f)
            {
                // Overflow is dropped: 90 plus 55 staggers and leaves the meter at 0.
                meter = 0f; half = false;
                staggerUntil = Time.time + 2.5f;
                MC_TimedBuff.For(data)?.Set("mc_clan_stagger", .1f, -.7f, 0f, 2.5f);
                MC_FloatText.Show(data.mainRig.transform, "ON THE BRINK", col);
                MC_FxRework.Ring(data.mainRig.position, Vector3.up, col, .4f, 3f, .4f);
                MC_CombatHud.Flash(Color.white, .25f, .06f);
                if (by != null && by.unit != null) MC_ProjFrame.Make(by, data, 2.5f, true, 1.4f, col);
            }
        }

        void Update()
        {
            // After 3 s without a hit the meter drains at 12 per second, so 60 empties in 5 s.
            if (meter > 0f && Time.time - lastAdd > 3f)
            {
                meter = Mathf.Max(0f, meter - 12f * Time.deltaTime);
                // Dropping below 50 rearms the half-way text.
                half = half && meter >= 50f;
            }
        }
    }

    /// <summary>Pressure, the Head Clan's style on the user. Landing hits builds it; it
    /// decays after a beat without striking, a timed speed buff scales with it, and at
    /// speed it leaves running afterimages.</summary>
    public class MC_ClanState : MonoBehaviour
    {
        global::DataHandler data;
        float pressure, lastAdd, nextBuff, nextRun;
        Color colour = MC_ProjFx.Blue;

        public float Pressure { get { return pressure; } }

        public static MC_ClanState For(global::DataHandler d, Color col)
        {
            MC_ClanState s = d.unit.GetComponent<MC_ClanState>() ?? d.unit.gameObject.AddComponent<MC_ClanState>();
            s.data = d; s.colour = col;
            return s;
        }

        /// <summary>
        /// Capped at 100; each clan hit adds 5, so twenty hits fill it.
        /// </summary>
        public void Add(float amount) { pressure = Mathf.Min(100f, pressure + amount); lastAdd = Time.time; }

        void Update()
        {
            if (data == null || data.mainRig == null || data.Dead) return;
            // After 1.5 s without a hit it decays at 25 per second, so 100 to 0 takes 4 s.
            if (Time.time - lastAdd > 1.5f) pressure = Mathf.Max(0f, pressure - 25f * Time.deltaTime);
            if (Time.time >= nextBuff && pressure > 5f)
            {
                // The 0.6 s buff is renewed every 0.4 s, so it stays up while Pressure is above 5
                // and lapses within 0.6 s after.
                nextBuff = Time.time + .4f;
                // k runs 0 to 1; at full Pressure the values are 1.35 and 0.5.
                float k = pressure / 100f;
                MC_TimedBuff.For(data)?.Set("mc_clan_pressure", 1f + .35f * k, .5f * k, 0f, .6f);
            }
            // Afterimages need over 25 Pressure and over 3.5 m/s of ground speed, and come at most
            // every 0.45 s.
            if (MC_CombatHooks.On(MC_CombatHooks.ClanRun, true) && pressure > 25f && Time.time >= nextRun &&
                Vector3.ProjectOnPlane(data.mainRig.velocity, Vector3.up).magnitude > 3.5f)
            {
                nextRun = Time.time + .45f;
                MC_PoseLib.Play(data, MC_PoseLib.Arch.Run, .12f, 1f, .4f, null);
                MC_ProjFx.GhostHere(data, colour, .25f, .1f, true);
            }
        }
    }
}
