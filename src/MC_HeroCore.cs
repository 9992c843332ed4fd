/*
 * Drives per-unit hero effects and holds their shared battle state. Three MonoBehaviours run timed
 * visuals off a unit's DataHandler and do nothing while MC_PFx.Alive reports false; MC_HeatGauge
 * also counts fire moves toward an overheat buff. The static MC_HeroCore keeps per-unit charge and
 * zone deadlines in dictionaries keyed by DataHandler, plus a set of spent one-use vow keys, and
 * offers helpers that scale or gate an ability. Its Defend, Attack, Taken and Died methods pass
 * damage events to the MC_HeroPassive of the unit involved. Clear empties all of this state along
 * with every passive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace GarneNo
{
public class MC_SweatBuild : MonoBehaviour
{
    public DataHandler data;
    /// <summary>
    /// Rises linearly from 1 to 1.6 over the first 60 seconds after start is set. For example, at
    /// 30 seconds it is 1 + 0.5 * 0.6 = 1.3.
    /// </summary>
    public float Power => 1f + Mathf.Clamp01((Time.time - start) / 60f) * 0.6f;
    float start = -1f, nextPuff;
    void Update()
    {
        // The start time is recorded on the first Update, so the ramp counts from when this
        // component begins updating.
        if (start < 0f) start = Time.time;
        if (data == null || !MC_PFx.Alive(data) || data.rightHand == null || Time.time < nextPuff) return;
        float over = Power - 1f;
        // The puff interval goes from 1.2 s at Power 1 down to 0.25 s at Power 1.6. At Power 1.3,
        // over is 0.3, so the interval is 0.725 s and each burst has 1 + RoundToInt(1.5) = 3
        // particles.
        nextPuff = Time.time + Mathf.Lerp(1.2f, 0.25f, over / 0.6f);
        MC_Vfx.Burst(data.rightHand.position, new Color(1f, 0.6f, 0.2f, 0.7f),
            1 + Mathf.RoundToInt(over * 5f), 1f, 0.1f, 0.3f, -0.3f, 0.05f);
    }
}

public class MC_HeatGauge : MonoBehaviour
{
    public DataHandler data;
    public float heat;
    public float plusUntil;
    static readonly HashSet<string> FireMoves = new HashSet<string>
    {
        "Hellflame", "Jet Burn", "Hell Spider", "Prominence Burn",
        "Hell Spider Lance", "Fire Wall", "Vanishing Fist", "Flame Flight"
    };

    /// <summary>
    /// Gets the unit's gauge or adds one, and rebinds data on every call. The worn flag makes sure
    /// the head and rig flames are started only on the first call for a given component.
    /// </summary>
    public static MC_HeatGauge Wear(DataHandler d)
    {
        if (d == null || d.unit == null) return null;
        var g = d.unit.GetComponent<MC_HeatGauge>() ?? d.unit.gameObject.AddComponent<MC_HeatGauge>();
        g.data = d;
        if (!g.worn)
        {
            g.worn = true;
            if (d.head != null) MC_FxPlus.Flames(d.head, MC_Hero8.Fire, 9999f, 30f, 0.6f, 0.2f, 0.3f);
            MC_FxPlus.Flames(d.mainRig.transform, MC_Hero8.Fire, 9999f, 25f, 1f, 0.5f, 0.35f);
        }
        return g;
    }
    bool worn;

    /// <summary>
    /// Counts only names in FireMoves, and only when the unit already has a gauge; this method
    /// never adds one. The seventh counted point resets heat to 0 and sets the "endeavor_overheat"
    /// timed buff.
    /// </summary>
    public static void Note(MC_AbilityCtx c, string name)
    {
        if (!FireMoves.Contains(name) || c.data.unit == null) return;
        var g = c.data.unit.GetComponent<MC_HeatGauge>();
        if (g == null) return;
        g.heat++;
        if (g.heat >= 7f)
        {
            g.heat = 0f;
            MC_TimedBuff.For(c.data)?.Set("endeavor_overheat", 0.55f, -0.3f, 0f, 3f);
            MC_FloatText.Show(c.data.mainRig.transform, "OVERHEAT", new Color(1f, 0.6f, 0.3f));
            MC_Vfx.Burst(c.data.mainRig.position + Vector3.up * 0.5f, new Color(0.9f, 0.9f, 0.92f, 0.6f),
                30, 2f, 0.8f, 1.6f, -0.3f, 0.5f);
        }
    }

    float nextCool;
    void Update()
    {
        if (data == null || !MC_PFx.Alive(data)) return;
        // Heat cools by one point every 4 seconds and never goes below 0. To reach 7, fire moves
        // have to land faster than this.
        if (Time.time > nextCool)
        {
            nextCool = Time.time + 4f;
            heat = Mathf.Max(0f, heat - 1f);
        }
        // While heat is 5 or 6, steam puffs appear every 0.3 s as a warning.
        if (heat >= 5f && Time.time > nextLook)
        {
            nextLook = Time.time + 0.3f;
            MC_Vfx.Burst(data.mainRig.position + Vector3.up * 0.5f, new Color(0.9f, 0.9f, 0.92f, 0.5f),
                3, 1.2f, 0.4f, 1f, -0.3f, 0.3f);
        }
    }
    float nextLook;
}

public class MC_CowlArcs : MonoBehaviour
{
    public DataHandler data;
    float next;
    void Update()
    {
        // Every 0.18 s an arc is drawn from a random point within 0.4 of the rig, reaching 0.5
        // further out in a random direction.
        if (data == null || !MC_PFx.Alive(data) || Time.time < next) return;
        next = Time.time + 0.18f;
        Vector3 a = data.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.4f;
        MC_Vfx.Lightning(a, a + UnityEngine.Random.onUnitSphere * 0.5f, MC_Hero8.Green,
            0.03f, 0.1f, 4, 0.2f);
    }
}

public static class MC_HeroCore
{
    static readonly Dictionary<DataHandler, float> charge = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

    public static void AddCharge(DataHandler d, float amount)
    {
        if (d == null) return;
        charge.TryGetValue(d, out var c);
        // Charge stays between 0 and 1. For example, 0.7 + 0.5 stores 1.
        charge[d] = Mathf.Clamp01(c + amount);
    }
    public static float ChargeOf(DataHandler d) { return d != null && charge.TryGetValue(d, out var c) ? c : 0f; }
    /// <summary>
    /// Returns a multiplier of 1 + charge and removes the charge. If the charge is 0.01 or less, it
    /// is left in place and the result is 1. The "Power Up (charge)" action never spends charge.
    /// For example, a charge of 0.6 returns 1.6 and shows "CHARGED x1.6".
    /// </summary>
    public static float SpendCharge(DataHandler d, AbAction a)
    {
        if (d == null || a == null || a.Name == "Power Up (charge)")
            return 1f;
        if (!charge.TryGetValue(d, out var c) || c <= 0.01f) return 1f;
        charge.Remove(d);
        if (d.mainRig != null)
            MC_FloatText.Show(d.mainRig.transform, "CHARGED x" + (1f + c).ToString("0.0"), new Color(1f, 0.9f, 0.5f));
        return 1f + c;
    }

    /// <summary>
    /// Index i matches case i in Vow. Index 0 ("None") reaches the vow &lt;= 0 early return and
    /// gives 1.
    /// </summary>
    public static readonly string[] Vows =
    {
        "None",
        "Call it out (+40%)",
        "Pay in blood (+80%, 10% health)",
        "Only when cornered (x2 below 40% health, weaker above)",
        "Reveal the technique (+30%)",
        "Never again this battle (x3, one use)"
    };
    /// <summary>
    /// Keys are the DataHandler instance id plus "/" plus the slot. Only Clear empties this set.
    /// </summary>
    static readonly HashSet<string> usedOnce = new HashSet<string>();

    static MC_UnitPowers PowersOf(DataHandler d)
    {
        return d != null && d.unit != null ? d.unit.GetComponent<MC_UnitPowers>() : null;
    }
    public static float EnergyOf(DataHandler d)
    {
        var u = PowersOf(d);
        return u != null ? u.energy : 0f;
    }
    public static bool UsesEnergy(DataHandler d)
    {
        var u = PowersOf(d);
        if (u == null) return false;
        // Scans slots 1 to 32. A slot counts when SlotFill is not negative and its "abN.energy"
        // value is above 0.
        for (int i = 1; i <= 32; i++)
            if (u.SlotFill(i) >= 0f && MC_UnitPowerStore.F(u.BP, "ab" + i + ".energy") > 0f) return true;
        return false;
    }
    public static float DrainEnergy(DataHandler d, float amount)
    {
        var u = PowersOf(d);
        if (u == null || amount <= 0f) return 0f;
        // Returns the amount actually removed. For example, with energy 20, a drain of 50 removes
        // 20 and returns 20.
        float drained = Mathf.Min(u.energy, amount);
        u.energy -= drained;
        return drained;
    }
    public static float GiveEnergy(DataHandler d, float amount)
    {
        var u = PowersOf(d);
        if (u == null || amount <= 0f) return 0f;
        float before = u.energy;
        // Energy is capped at 100, and the return value is the real gain. For example, 90 + 25
        // becomes 100 and returns 10.
        u.energy = Mathf.Min(100f, u.energy + amount);
        return u.energy - before;
    }

    public static float Vow(MC_AbilityCtx c, int vow, AbAction a)
    {
        // Returns a multiplier for the ability. Case 5 does not limit itself to one use; FirstUse
        // is a separate check.
        if (vow <= 0 || c == null || c.data == null || c.data.mainRig == null) return 1f;
        var col = new Color(0.85f, 0.2f, 0.25f);
        string name = a != null ? a.Name : "";
        switch (vow)
        {
            case 1:
                MC_HeroFx.Say(c.data, name.ToUpperInvariant() + "!", Color.white, 1.3f, 1.6f);
                return 1.4f;
            case 2:
                if (!c.dry)
                {
                    // The health cost applies only when c.dry is false, and health cannot drop
                    // below 1. For example, with max 200 and health 15, the result is max(1, -5) =
                    // 1.
                    c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * 0.10f);
                    MC_FxPlus.Streaks(c.Pos, new Color(0.6f, 0f, 0.05f), 18, 5f, 0.4f, 0.08f, 1f);
                }
                MC_FloatText.Show(c.data.mainRig.transform, "VOW: BLOOD", col);
                return 1.8f;
            case 3:
            {
                bool cornered = c.data.health < c.data.maxHealth * 0.40f;
                if (cornered) MC_FloatText.Show(c.data.mainRig.transform, "VOW: CORNERED", col);
                // Below 40% health the result is 2; otherwise it is 0.6. For example, with max
                // 100, health 39 gives 2 and health 40 gives 0.6.
                return cornered ? 2f : 0.6f;
            }
            case 4:
                if (a != null)
                    MC_HeroFx.Say(c.data, a.Desc, new Color(0.9f, 0.9f, 1f), 0.45f, 2.4f);
                return 1.3f;
            case 5:
                MC_FloatText.Show(c.data.mainRig.transform, "VOW: NEVER AGAIN", col);
                return 3f;
            default:
                return 1f;
        }
    }

    public static bool FirstUse(DataHandler d, string slot)
    {
        // Null data always counts as a first use. A repeat use returns false and shows "VOW
        // SPENT".
        if (d == null) return true;
        bool first = usedOnce.Add(d.GetInstanceID() + "/" + slot);
        if (!first && d.mainRig != null)
            MC_FloatText.Show(d.mainRig.transform, "VOW SPENT", new Color(0.6f, 0.6f, 0.65f));
        return first;
    }

    static readonly Dictionary<DataHandler, float> zone = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

    public static bool InZone(DataHandler d)
    {
        return d != null && zone.TryGetValue(d, out float until) && Time.time < until;
    }
    public static void EnterZone(DataHandler d, float seconds = 6f)
    {
        if (!MC_PFx.Alive(d)) return;
        // Entering again while already in the zone only moves the deadline to now + seconds. The
        // crackles and the buff are not restarted, so they end after the first duration.
        bool rising = InZone(d);
        zone[d] = Time.time + seconds;
        if (!rising)
        {
            MC_FloatText.Show(d.mainRig.transform, "THE ZONE", new Color(0.9f, 0.1f, 0.15f));
            MC_AbilityKit.Runner.StartCoroutine(MC_FxPlus.Crackle(d.mainRig.transform,
                new Color(0.15f, 0.02f, 0.05f), seconds, 0.12f, 0.9f));
            MC_AbilityKit.Runner.StartCoroutine(MC_FxPlus.Crackle(d.mainRig.transform,
                new Color(0.95f, 0.10f, 0.12f), seconds, 0.20f, 0.7f));
            MC_TimedBuff.For(d)?.Set("mc_zone", 1.15f, 0.2f, 0f, seconds);
        }
    }

    public static bool Defend(DataHandler victim, ref float damage, Unit damager, int kind)
    {
        // Returns the passive's verdict, or false when there is no victim unit or no passive.
        if (victim == null || victim.unit == null) return false;
        var p = MC_HeroPassive.Of(victim);
        return p != null && p.Defend(ref damage, damager, kind);
    }
    public static void Attack(DataHandler victim, Unit damager, int kind, ref float damage)
    {
        if (damager == null) return;
        var p = MC_HeroPassive.Of(damager);
        // Scales damage in place by the attacker's passive multiplier. Damage is left unchanged
        // when the attacker has no passive.
        if (p != null) damage *= p.AttackMultiplier(victim, kind);
    }
    public static void Taken(DataHandler victim, Unit damager, int kind, float lost)
    {
        var p = MC_HeroPassive.Of(victim);
        if (p != null) p.Taken(damager, kind, lost);
    }
    public static void Died(DataHandler victim, Unit killer)
    {
        if (killer == null) return;
        var p = MC_HeroPassive.Of(killer);
        if (p != null) p.Killed(victim);
    }

    /// <summary>
    /// Resets all per-unit state and passives at once, including the one-use vow keys.
    /// </summary>
    public static void Clear()
    {
        charge.Clear();
        zone.Clear();
        usedOnce.Clear();
        MC_HeroPassive.ClearAll();
    }
}
}
