/*
 * Tracks which unit the player possesses through the game's possession camera controllers, turns
 * 21 keys and mouse buttons into press and release counters, and draws timed transformation looks
 * on a unit. MC_PossessKeys learns of controllers by patching their Awake so disabled ones stay
 * known, caches the possessed unit once per frame, and reads each slot's bound key from the
 * blueprint store. MC_FormLook is a per-unit component added by Begin; each call stacks an entry
 * with its own end time, and LateUpdate drops expired entries, rebuilds rim, limb tint and aura
 * for the newest one, and removes itself when none remain.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
namespace GarneNo
{
public static class MC_PossessKeys
{
    /// <summary>
    /// Index 0 is the empty no-key entry; indices 1 to 21 match the cases in Held. Choices is the
    /// same list with a prompt at index 0.
    /// </summary>
    public static readonly string[] Names = {"", "Left mouse", "Right mouse", "Middle mouse", "E", "Q", "F", "R", "Space", "Shift", "C", "X", "Z", "V", "B", "1", "2", "3", "4", "5", "6", "T"};
    public static readonly string[] Choices = {"(pick a key)", "Left mouse", "Right mouse", "Middle mouse", "E", "Q", "F", "R", "Space", "Shift", "C", "X", "Z", "V", "B", "1", "2", "3", "4", "5", "6", "T"};
    /// <summary>
    /// Counters per key index, bumped by Poll on each press or release edge; they only grow, so
    /// readers compare against an earlier count.
    /// </summary>
    public static readonly int[] Presses = new int[Names.Length];
    public static readonly int[] Releases = new int[Names.Length];

    /// <summary>
    /// hookTried makes Hook run at most once even when it fails; hooked is true only when the Awake
    /// patch was installed.
    /// </summary>
    static bool hookTried, hooked;
    static CameraAbilityPossess[] controllers = new CameraAbilityPossess[0];
    static readonly HashSet<CameraAbilityPossess> seen = new HashSet<CameraAbilityPossess>();
    static readonly List<CameraAbilityPossess> found = new List<CameraAbilityPossess>();
    /// <summary>
    /// Uses Unity's overloaded null check, so controllers whose objects were destroyed also match.
    /// </summary>
    static readonly Predicate<CameraAbilityPossess> gone = c => c == null;
    /// <summary>
    /// nextLook limits controller searches to one per half second of unscaled time; current and
    /// currentFrame cache the answer for the rest of the frame.
    /// </summary>
    static float nextLook;
    static Unit current;
    static int currentFrame = -1;

    /// <summary>
    /// Harmony prefix on the controller's Awake: records each controller as it wakes, before the
    /// game can disable it.
    /// </summary>
    static void Seen(CameraAbilityPossess __instance)
    {
        if(__instance != null) seen.Add(__instance);
    }

    // The game disables controllers that are not in use, which is exactly why they
    // cannot be found with FindObjectsOfType.
    public static void Hook()
    {
        if(hookTried) return;
        hookTried = true;
        try
        {
            var awake = AccessTools.DeclaredMethod(typeof(CameraAbilityPossess), "Awake");
            if(awake == null) return;
            new Harmony("garneno.ucpp.possesscam").Patch(awake,
                prefix: new HarmonyMethod(typeof(MC_PossessKeys), "Seen"));
            // Awake has already run for controllers that exist now, so the active ones are picked
            // up by one scene search.
            foreach(var c in UnityEngine.Object.FindObjectsOfType<CameraAbilityPossess>()) seen.Add(c);
            hooked = true;
        }
        catch(Exception e)
        {
            // hooked stays false, so Controllers falls back to FindObjectsOfType on every refresh.
            Debug.LogWarning("UC++ : possession camera hook failed, searching the scene instead: " + e.Message);
        }
    }

    static CameraAbilityPossess[] Controllers()
    {
        Hook();
        if(!hooked) return UnityEngine.Object.FindObjectsOfType<CameraAbilityPossess>();
        // Drops destroyed controllers, then keeps only those active in the hierarchy; the found
        // list is reused between calls.
        seen.RemoveWhere(gone);
        found.Clear();
        foreach(var c in seen) if(c.gameObject.activeInHierarchy) found.Add(c);
        return found.ToArray();
    }

    public static Unit Current
    {
        get
        {
            // Several callers in one frame share one result.
            if(currentFrame == Time.frameCount) return current;
            currentFrame = Time.frameCount;
            if(Time.unscaledTime >= nextLook)
            {
                nextLook = Time.unscaledTime + 0.5f;
                controllers = Controllers();
            }
            // The first controller with a unit wins; with none, Current stays null until the next
            // frame.
            current = null;
            foreach(var c in controllers)
            {
                if(c == null || c.currentUnit == null) continue;
                current = c.currentUnit;
                break;
            }
            return current;
        }
    }

    public static bool IsPossessed(Unit u)
    {
        if(u == null) return false;
        var c = Current;
        // Comparing roots also counts u as possessed when it sits in the same transform hierarchy
        // as the possessed unit.
        return c != null && (c == u || c.transform.root == u.transform.root);
    }

    // Reads the key stored for the slot, falling back to what an older save kept.
    public static int KeyFor(UnitBlueprint bp, string slot)
    {
        // A stored possessKey in 1..21 is used as is.
        int k = MC_UnitPowerStore.I(bp, slot + ".possessKey");
        if(k > 0 && k < Names.Length) return k;
        float v = MC_UnitPowerStore.F(bp, slot + ".value");
        // Otherwise an older float value is rounded through Key, e.g. 3.6 becomes 4 (E); values
        // below 1 or from 22 up are ignored.
        if(v >= 1f && v < Names.Length) return Key(v);
        // With neither, a trigger of 63 defaults to 2 (right mouse) and anything else to 4 (E).
        return MC_UnitPowerStore.I(bp, slot + ".trigger") == 63 ? 2 : 4;
    }

    public static bool Held(int k)
    {
        switch(k)
        {
            case 1: return Input.GetMouseButton(0);
            case 2: return Input.GetMouseButton(1);
            case 3: return Input.GetMouseButton(2);
            case 4: return Input.GetKey(KeyCode.E);
            case 5: return Input.GetKey(KeyCode.Q);
            case 6: return Input.GetKey(KeyCode.F);
            case 7: return Input.GetKey(KeyCode.R);
            case 8: return Input.GetKey(KeyCode.Space);
            case 9: return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            case 10: return Input.GetKey(KeyCode.C);
            case 11: return Input.GetKey(KeyCode.X);
            case 12: return Input.GetKey(KeyCode.Z);
            case 13: return Input.GetKey(KeyCode.V);
            case 14: return Input.GetKey(KeyCode.B);
            case 15: case 16: case 17: case 18: case 19: case 20:
                // Indices 15 to 20 map to digits by offset from Alpha1 and Keypad1, e.g. 17 reads
                // Alpha3 or Keypad3, so top-row and keypad digits both count.
                return Input.GetKey((KeyCode)((int)KeyCode.Alpha1 + (k - 15)))
                    || Input.GetKey((KeyCode)((int)KeyCode.Keypad1 + (k - 15)));
            case 21: return Input.GetKey(KeyCode.T);
        }
        // Index 0 and anything out of range read as not held.
        return false;
    }

    /// <summary>
    /// Last call's state per key; its size matches Names.Length, so every key index fits.
    /// </summary>
    static readonly bool[] was = new bool[22];
    /// <summary>
    /// Edge detection against the previous call, so it has to run once per frame: a second call in
    /// the same frame sees no change, and a press and release between calls is missed.
    /// </summary>
    public static void Poll()
    {
        for(int k = 1; k < Names.Length; k++)
        {
            bool now = Held(k);
            if(now && !was[k]) Presses[k]++;
            if(!now && was[k]) Releases[k]++;
            was[k] = now;
        }
        // MC_NaoyaAim.Tick rides on the same per-frame call; its exceptions are swallowed so they
        // never stop key polling.
        try { MC_NaoyaAim.Tick(); } catch(Exception) { }
    }

    public static int Key(float value)
    {
        // Rounds and clamps into 1..21, e.g. 0.2 gives 1 and 25 gives 21, so the result always
        // indexes a real key.
        return Mathf.Clamp(Mathf.RoundToInt(value), 1, Names.Length - 1);
    }
}

// An elemental form or an awakening, shown for as long as it lasts.
public class MC_FormLook : MonoBehaviour
{
    /// <summary>
    /// A colour with alpha 0 (Color.clear) switches that feature off; Begin and Show test .a &gt; 0
    /// for each.
    /// </summary>
    public class Look
    {
        /// <summary>
        /// Marks a ki-style look: Begin gives it the Vfx style family, and it is drawn through
        /// MC_SigFx's ki aura when that is on.
        /// </summary>
        public bool ki;
        public Color rim = Color.clear;
        public float rimPower = 2.2f, rimBoost = 2.4f, rimFlicker = 0.45f, inflate = 0.035f;
        public Color aura = Color.clear;
        public float auraSize = 1f, auraAlpha = 0.5f;
        public Color bolts = Color.clear;
        public Color hair = Color.clear;
        public float hairGlow = 0.6f, hairGrow = 0.15f;
        public Color eyes = Color.clear;
        public Color limbs = Color.clear;
        public float limbStrength = 0.6f;
        public Color steam = Color.clear;
        public float steamRate = 20f;
    }

    /// <summary>
    /// Returns null for any name not listed, which Begin then ignores. Only "Susanoo" uses col; the
    /// others use fixed colours.
    /// </summary>
    public static Look Preset(string name, Color col)
    {
        switch(name)
        {
            case "Super Saiyan": case "Majin Vegeta":
                return new Look { rim = new Color(1f, .8f, .25f), aura = new Color(1f, .82f, .3f), ki = true,
                                  hair = new Color(1f, .85f, .25f), hairGlow = .7f, hairGrow = .2f };
            case "Super Saiyan Blue":
                return new Look { rim = new Color(.3f, .75f, 1f), aura = new Color(.35f, .75f, 1f), ki = true,
                                  hair = new Color(.25f, .75f, 1f), hairGlow = .8f };
            case "Kaioken":
                return new Look { rim = new Color(1f, .15f, .1f), rimBoost = 2.8f, aura = new Color(1f, .2f, .12f),
                                  ki = true, auraSize = 1.1f, auraAlpha = .55f };
            case "Ultra Instinct":
                return new Look { rim = new Color(.75f, .85f, 1f), rimFlicker = .25f, aura = new Color(.8f, .88f, 1f),
                                  ki = true, auraAlpha = .4f, hair = new Color(.85f, .88f, .96f), eyes = new Color(.85f, .9f, 1f) };
            case "Gear Second":
                // The right-hand steam resolves in the method's scope, so it takes the class's
                // static steam colour.
                return new Look { rim = new Color(1f, .4f, .55f), rimBoost = 1.6f, rimFlicker = .6f,
                                  limbs = new Color(1f, .55f, .6f), limbStrength = .35f, steam = steam, steamRate = 30f };
            case "Gear Fourth":
                return new Look { rim = new Color(1f, .3f, .15f), rimBoost = 2f, limbs = new Color(.32f, .07f, .06f),
                                  limbStrength = .8f, steam = steam, steamRate = 16f, inflate = .05f };
            case "Gear Fifth":
                return new Look { rim = Color.white, rimBoost = 2f, rimFlicker = .3f, aura = Color.white, auraAlpha = .35f,
                                  hair = Color.white, steam = new Color(1f, 1f, 1f, .5f), steamRate = 12f };
            case "Bankai":
                return new Look { rim = new Color(.9f, .08f, .12f), rimBoost = 1.8f, aura = new Color(.85f, .1f, .15f),
                                  auraAlpha = .4f, eyes = new Color(1f, .08f, .1f) };
            case "Hollow Mask":
                return new Look { rim = new Color(1f, .1f, .12f), rimBoost = 1.6f, rimFlicker = .7f, eyes = new Color(1f, .08f, .1f) };
            case "Sage Mode":
                return new Look { rim = new Color(1f, .6f, .15f), rimBoost = 1.6f, rimFlicker = .2f, eyes = new Color(1f, .6f, .1f) };
            case "Susanoo":
                return new Look { rim = col, aura = col, auraSize = 1.3f, auraAlpha = .5f };
            case "Titan Shift":
                return new Look { rim = new Color(1f, .55f, .2f), rimBoost = 1.4f, steam = steam, steamRate = 28f };
            case "One For All 100%":
                return new Look { rim = new Color(1f, .3f, .25f), rimFlicker = .85f, aura = new Color(1f, .35f, .25f), auraAlpha = .35f };
            case "Instant Spirit Body":
                return new Look { rim = new Color(.7f, .75f, .9f), rimBoost = 1.6f, limbs = new Color(.45f, .47f, .55f), limbStrength = .6f };
            case "Rage":
                return new Look { rim = new Color(1f, .15f, .1f), rimFlicker = .6f, aura = new Color(1f, .2f, .1f), auraAlpha = .35f };
            case "Avatar State":
                return new Look { rim = new Color(.75f, .95f, 1f), rimBoost = 2.6f, rimFlicker = .2f, aura = new Color(.75f, .95f, 1f), auraAlpha = .35f };
        }
        return null;
    }

    // A Dragon Ball form, built the same way over a chosen colour.
    public static Look Saiyan(string name, Color col)
    {
        // Only Blue and Majin Vegeta have their own base; every other name, including "Super
        // Saiyan 2" and "3", starts from the plain Super Saiyan preset, so Preset never returns
        // null here.
        var look = Preset(name == "Super Saiyan Blue" || name == "Majin Vegeta" ? name : "Super Saiyan", col);
        look.hair = Color.clear; // the hair is already that colour, making it blonde would fight the player's pick.
        look.aura = col;
        switch(name)
        {
            // Setting bolts switches LateUpdate's ki aura to sparks and makes CelAura fire
            // frequent bolts.
            case "Super Saiyan 2": look.auraSize = 1.1f; look.bolts = new Color(.6f, .85f, 1f); break;
            case "Super Saiyan 3": look.auraSize = 1.25f; look.auraAlpha = .6f; look.bolts = new Color(.6f, .85f, 1f); break;
        }
        return look;
    }

    public static Look Simple(Color col, bool aura, float strength = 1f)
    {
        // strength scales rim and aura together, e.g. 0.5 gives rimBoost 1.1 and auraAlpha 0.2.
        return new Look { rim = col, rimBoost = 2.2f * strength, aura = aura ? col : Color.clear, auraAlpha = .4f * strength };
    }

    static readonly Color steam = new Color(.94f, .93f, .96f, .6f);

    public static void Begin(DataHandler d, UnitBlueprint bp, Look look, float seconds)
    {
        if(d == null || d.unit == null || look == null || seconds <= 0f) return;
        // One component per unit; later calls add entries to it rather than another component.
        var fx = d.unit.GetComponent<MC_FormLook>() ?? d.unit.gameObject.AddComponent<MC_FormLook>();
        fx.data = d;
        // Ki looks always use the Vfx family; others use the current style, or Utility when none
        // is set.
        fx.entries.Add(new Entry { look = look, end = Time.time + seconds,
            fam = look.ki ? MC_FxStyle.Family.Vfx : (MC_FxStyle.Current ?? MC_FxStyle.Family.Utility) });

        // Hair, eyes and steam start here with their own duration and are not part of the entry
        // list, so End and Clear do not stop them.
        if(look.hair.a > 0f) MC_HeroFx.Hair(d, bp, look.hair, seconds, look.hairGlow, look.hairGrow);
        if(look.eyes.a > 0f) MC_Vfx.GlowEyes(d.unit, look.eyes, seconds);
        if(look.steam.a > 0f && d.mainRig != null)
            MC_FxPlus.Puffs(d.mainRig.transform, look.steam, seconds, look.steamRate * MC_CombatHooks.Particles, 0.9f, 2.2f);
        // Shows the entry just added at once rather than waiting for LateUpdate.
        fx.Show(look, fx.entries[fx.entries.Count - 1].fam);
    }

    public static void End(DataHandler d)
    {
        // Clearing the entries leaves teardown to the next LateUpdate, which then removes the
        // visuals and the component.
        var fx = d != null && d.unit != null ? d.unit.GetComponent<MC_FormLook>() : null;
        if(fx != null) fx.entries.Clear();
    }

    readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// end is in Time.time seconds; fam is the style family chosen in Begin.
    /// </summary>
    class Entry { public Look look; public float end; public MC_FxStyle.Family fam; }

    DataHandler data;
    Look shown;
    Material rimMat;
    GameObject auraGo;
    MC_KiAura kiAura;
    bool celAura;
    float celSince, celSeed, nextCelBolt;
    MC_FxStyle.Ramp celRamp;
    Material auraMat;
    float nextFrame;
    int frame;
    MaterialPropertyBlock block;
    readonly List<Renderer> body = new List<Renderer>();
    readonly List<Renderer> limbRenderers = new List<Renderer>();

    // The surfaces that belong to the model, not to our effects and not to the googly eyes.
    void Collect()
    {
        // Rebuilt on every Show so it reflects the unit's renderers at that moment.
        body.Clear();
        limbRenderers.Clear();
        foreach(var r in data.unit.GetComponentsInChildren<Renderer>())
        {
            if(r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
            if(r.GetComponentInParent<GooglyEye>() != null) continue;
            // The MC_ prefix marks effect objects such as MC_KiAura and MC_FormAura.
            if(r.gameObject.name.StartsWith("MC_")) continue;
            body.Add(r);
            if(OnLimb(r.transform)) limbRenderers.Add(r);
        }
    }

    bool OnLimb(Transform t)
    {
        // Walks up to but not including the unit root with a case-insensitive substring match,
        // e.g. a renderer under "LeftHand" matches "hand".
        for(var cur = t; cur != null && cur != data.unit.transform; cur = cur.parent)
        {
            var n = cur.name.ToLowerInvariant();
            if(n.Contains("arm") || n.Contains("elbow") || n.Contains("hand") || n.Contains("leg")
             || n.Contains("knee") || n.Contains("foot")) return true;
        }
        return false;
    }

    void Show(Look look, MC_FxStyle.Family fam)
    {
        // Reference comparison: LateUpdate calls this every frame, and it rebuilds only when the
        // newest entry's look object changes.
        if(look == shown) return;
        // Clear removes the previous look's rim slot, tint and aura first, so two looks never
        // stack.
        Clear();
        shown = look;
        Collect();

        var shader = MC_FxMat.Bundled("UCPP/Rim");
        if(look.rim.a > 0f && shader != null)
        {
            // HideAndDontSave keeps this runtime material out of the hierarchy and saved scenes;
            // Clear destroys it.
            rimMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            rimMat.SetColor("_TintColor", look.rim);
            rimMat.SetFloat("_Power", look.rimPower);
            rimMat.SetFloat("_Boost", look.rimBoost);
            rimMat.SetFloat("_Flicker", look.rimFlicker);
            // Inflation follows unit height with a floor of 0.5, e.g. 0.035 on a unit scaled 2
            // gives 0.07 and on one scaled 0.2 gives 0.0175.
            rimMat.SetFloat("_Inflate", look.inflate * Mathf.Max(0.5f, data.unit.transform.lossyScale.y));
            var noise = MC_FxMat.Tex("noise");
            if(noise != null) { noise.wrapMode = TextureWrapMode.Repeat; rimMat.SetTexture("_NoiseTex", noise); }
            foreach(var r in body)
            {
                var cur = r.sharedMaterials;
                // Appends rimMat as an extra material slot on top of the existing ones; Clear
                // later removes exactly this material.
                var next = new Material[cur.Length + 1];
                cur.CopyTo(next, 0);
                next[cur.Length] = rimMat;
                r.sharedMaterials = next;
            }
        }

        if(look.limbs.a > 0f)
        {
            block = block ?? new MaterialPropertyBlock();
            // Blends toward white by limbStrength, e.g. Gear Fourth's (.32, .07, .06) at .8 gives
            // about (.46, .26, .25); alpha is forced to 1.
            var tint = Color.Lerp(Color.white, look.limbs, look.limbStrength);
            tint.a = 1f;
            foreach(var r in limbRenderers)
            {
                r.GetPropertyBlock(block);
                block.SetColor("_Color", tint);
                r.SetPropertyBlock(block);
            }
        }

        // True when the ki aura will be drawn by MC_SigFx in LateUpdate.
        bool ki = look.ki && MC_SigFx.AuraOn;
        // Cel families get the cel aura, non-ki looks (or ki with the SigFx aura off) get an
        // MC_KiAura object, and ki looks with it on get the billboard quad if an "aura" texture
        // exists.
        if(look.aura.a > 0f && MC_FxStyle.IsCel(fam))
        {
            celAura = true;
            celSince = Time.time;
            // Each transformation gets its own beat.
            celSeed = UnityEngine.Random.value * 6f;
            celRamp = MC_FxStyle.RampFor(look.aura);
            MC_CelKit.Impact(data.mainRig.position, look.aura, 1.6f, Vector3.up, celRamp);
        }
        else if(look.aura.a > 0f && !ki)
        {
            kiAura = new GameObject("MC_KiAura").AddComponent<MC_KiAura>();
            kiAura.Init(data, look);
        }
        else if(look.aura.a > 0f && MC_FxMat.Has("aura"))
        {
            auraGo = new GameObject("MC_FormAura");
            auraGo.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
            var mr = auraGo.AddComponent<MeshRenderer>();
            auraMat = MC_FxMat.Instance(MC_FxMat.Kind.Particle, "aura");
            auraMat.mainTextureScale = new Vector2(0.5f, 0.5f);
            auraMat.SetColor("_TintColor", new Color(look.aura.r * 0.6f, look.aura.g * 0.6f, look.aura.b * 0.6f, look.auraAlpha));
            mr.sharedMaterial = auraMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            MC_OwnedMaterial.On(auraGo, auraMat);
        }
    }

    void Clear()
    {
        foreach(var r in body)
        {
            // A null rimMat means no rim slot was added, so renderers are left as they are.
            if(r == null || rimMat == null) continue;
            var cur = new List<Material>(r.sharedMaterials);
            if(cur.Remove(rimMat)) r.sharedMaterials = cur.ToArray();
        }
        // Passing null clears the property block; done only when the shown look tinted limbs.
        if(shown != null && shown.limbs.a > 0f) foreach(var r in limbRenderers) if(r != null) r.SetPropertyBlock(null);
        if(rimMat != null) { Destroy(rimMat); rimMat = null; }
        if(auraGo != null) { Destroy(auraGo); auraGo = null; auraMat = null; }
        if(kiAura != null) { Destroy(kiAura.gameObject); kiAura = null; }
        celAura = false;
        // Resetting shown makes the next Show rebuild even for the same look object.
        shown = null;
    }

    void LateUpdate()
    {
        // Walks backward so RemoveAt does not skip entries.
        for(int i = entries.Count - 1; i >= 0; i--) if(Time.time >= entries[i].end) entries.RemoveAt(i);
        // With no entries, or the unit dead or without a rig, the visuals go and the component
        // destroys itself; Begin adds a new one later.
        if(entries.Count == 0 || data == null || data.Dead || data.mainRig == null) { Clear(); Destroy(this); return; }
        // The newest entry wins; when it expires an older one still running shows again, e.g. a 10
        // s form overlaid at 5 s by a 2 s one returns at 7 s.
        Show(entries[entries.Count - 1].look, entries[entries.Count - 1].fam);

        if(shown != null && shown.ki && shown.aura.a > 0f && MC_SigFx.AuraOn)
            MC_SigFx.Aura(data.mainRig.transform, shown.bolts.a > 0f ? MC_SigFx.Kind.KiSpark : MC_SigFx.Kind.Ki,
                          shown.aura, Color.Lerp(shown.aura, Color.white, .7f), 0.5f, MC_FxStyle.Family.Vfx);
        if(auraGo != null) PlaceAura();
        if(celAura) CelAura();
    }

    // The cel-shaded version of the same held state: sheaths settling into the ground,
    // and lightning leaping off the body.
    void CelAura()
    {
        var t = data.unit.transform;
        // Width scales with unit height and aura size, each clamped, e.g. height 1 and auraSize
        // 1.25 give 1.25.
        float width = Mathf.Clamp(t.lossyScale.y, 0.5f, 4f) * Mathf.Clamp(shown.auraSize, 0.5f, 2f);
        Vector3 feet = MC_PFx.Ground(data.mainRig.position) + Vector3.down * 0.05f;
        // Ground sheaths are drawn only when the ki SigFx aura is not already drawing this look.
        if(!shown.ki || !MC_SigFx.AuraOn)
            MC_CelKit.AuraTick(t, feet, width, celRamp, Time.time - celSince, celSeed, 14f);

        bool super = shown.bolts.a > 0f;
        // Non-super bolts are skipped below quality 0.5, and no bolt starts while
        // MC_CelKit.Room(2) is false.
        if(Time.time < nextCelBolt || (!super && MC_CombatHooks.Quality < .5f) || !MC_CelKit.Room(2)) return;
        // Super looks fire every 0.10 to 0.22 s, others every 0.6 to 1.6 s; the delay is divided
        // by quality floored at 0.5, so at quality 0.25 it doubles.
        nextCelBolt = Time.time + (super ? UnityEngine.Random.Range(0.10f, 0.22f) : UnityEngine.Random.Range(0.6f, 1.6f))
                                   / Mathf.Max(0.5f, MC_CombatHooks.Quality);
        // The bolt starts 0.3 to 1.8 widths above the feet plus jitter and ends within half a
        // width of that start, nudged upward.
        Vector3 bottom = feet + Vector3.up * width * UnityEngine.Random.Range(0.3f, 1.8f) + UnityEngine.Random.insideUnitSphere * width * 0.45f;
        Vector3 top = bottom + UnityEngine.Random.insideUnitSphere * width * 0.5f + Vector3.up * width * 0.2f;
        var c = super ? shown.bolts : MC_FxPlus.Hot(shown.aura, 0.8f);
        MC_CelKit.Lightning(bottom, top, c, super ? 0.06f : 0.045f, MC_FxStyle.RampFor(c));
    }

    void PlaceAura()
    {
        var cam = MC_CombatHud.Cam();
        if(cam == null) return;
        // Height is 3.4 times the width with a 4% sine pulse; the quad is half as wide as it is
        // tall.
        float w = Mathf.Max(0.5f, data.unit.transform.lossyScale.y) * shown.auraSize;
        float h = 3.4f * w * (1f + Mathf.Sin(Time.time * 9f) * 0.04f);
        var toward = cam.transform.forward;
        // Lifted by 0.22 of its height and pushed 0.45 widths toward the camera, facing along the
        // camera's forward.
        var center = data.mainRig.position + Vector3.up * (h * 0.22f) + toward * (0.45f * w);
        auraGo.transform.position = center;
        auraGo.transform.rotation = Quaternion.LookRotation(toward, Vector3.up);
        auraGo.transform.localScale = new Vector3(h * 0.5f, h, 1f);
        // 2 by 2 atlas (texture scale 0.5) stepped every 1/12 s by 1 or 2 cells; frame 0 is the
        // top-left cell (0, 0.5) and frame 3 the bottom-right (0.5, 0).
        if(Time.time >= nextFrame)
        {
            nextFrame = Time.time + 0.083333336f;
            frame = (frame + 1 + UnityEngine.Random.Range(0, 2)) % 4;
            auraMat.mainTextureOffset = new Vector2((frame % 2) * 0.5f, frame < 2 ? 0.5f : 0f);
        }
    }

    /// <summary>
    /// Clear removes the rim materials from the body even when the component is destroyed from
    /// elsewhere.
    /// </summary>
    void OnDestroy() { Clear(); }
}
}
