/*
 * Decides whether an ability action counts as a transformation, keeps a per-host expiry time for
 * the active form, and on first activation plays a burst and lists which other abilities the form
 * unlocks. Started is the entry point; it uses IsForm and Transformed, and Announce reads the
 * unit's stored ability slots.
 */
using UnityEngine;
namespace GarneNo
{
public static class MC_FormKit
{
    static readonly string[] formWords = {"Bankai", "Super Saiyan", "Kaioken", "Ultra Instinct", "Sage Mode", "Avatar State", "Hollow Mask", "Gear Second", "Gear Fourth", "Titan Shift", "Mode", "Form", "100%", "???%"};
    public static bool IsForm(AbAction a)
    {
        if(a == null || string.IsNullOrEmpty(a.Name)) return false;
        // Category "Transform" qualifies whatever it aims at; a power-up by wind qualifies only
        // when aimed at the caster itself.
        if(a.Category == "Transform" || MC_AnimeKit.WindOf(a.Name) == MC_AnimeKit.Wind.PowerUp)
            return a.Aim == AbAim.Self || a.Category == "Transform";
        if(a.Aim != AbAim.Self) return false;
        // Case-sensitive substring match, so a self-aimed "Beast Mode" counts through "Mode".
        foreach(var w in formWords)
            if(a.Name.Contains(w)) return true;
        return false;
    }
    public static bool Transformed(MC_UnitPowers host)
    {
        return host != null && Time.time < host.formUntil;
    }
    public static void Started(MC_AbilityCtx c, AbAction a)
    {
        if(c == null || c.host == null || !IsForm(a)) return;
        bool already = Transformed(c.host);
        float window = c.duration > 0.1f ? c.duration : 10f;
        // The expiry only grows: a form running until t=20 and re-triggered at t=15 with a 3 s
        // window stays at 20. Announce runs only when no form was already active.
        c.host.formUntil = Mathf.Max(c.host.formUntil, Time.time + window);
        if(!already) Announce(c, a);
    }
    static void Announce(MC_AbilityCtx c, AbAction form)
    {
        var bp = c.bp;
        if(bp == null || c.data == null || c.data.mainRig == null) return;
        var names = new System.Collections.Generic.List<string>();
        const int slots = 32;
        for(int e = 1; e <= slots; e++)
        {
            string pre = "ab" + e;
            if(!MC_UnitPowerStore.B(bp, pre + ".enabled")) continue;
            var ab = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, pre + ".action"));
            if((object)ab == (object)form) continue;
            int fa = MC_UnitPowerStore.I(bp, pre + ".formAction") - 1;
            float fp = MC_UnitPowerStore.F(bp, pre + ".formPower");
            bool always = MC_UnitPowerStore.I(bp, pre + ".condition") == 12 || MC_UnitPowerStore.I(bp, pre + ".condition2") == 12;
            // A linked form action wins, then a condition of 12 on either field lists the plain
            // name, then a positive form power, e.g. 24.6 shown as "+25%".
            if(fa >= 0 && fa < MC_AbilityCatalog.Actions.Length) names.Add(MC_AbilityCatalog.Actions[fa].Name);
            else if(always && ab != null) names.Add(ab.Name);
            else if(fp > 0f && ab != null) names.Add(ab.Name + " +" + Mathf.RoundToInt(fp) + "%");
        }
        var col = c.colour;
        var pos = c.Pos;
        MC_FxPlus.Shockwave(c.Feet, 0.4f, 6f, col, 0.5f);
        MC_FxPlus.Glow(pos, Color.Lerp(col, Color.white, 0.4f), 4f, 0.3f, true);
        if(names.Count > 0)
        {
            MC_Banner.Show("UNLOCKED  " + string.Join("  ·  ", names.ToArray()), col);
            MC_FloatText.Show(c.data.mainRig.transform, "POWER UP", col);
        }
    }
}
}
