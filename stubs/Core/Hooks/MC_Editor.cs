// Stand-in for the core plug-in (garneno.unitcreator): the unit editor. OpenEditor shows one unit's
// "Unit Powers" sections; the packs' hooks decide which fields show, their labels, group headers,
// extra windows and buttons.
using System;
using System.Collections.Generic;
using System.Globalization;
using GarneNo.Fields;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    /// <summary>The built object of one editor field or group head.</summary>
    public class MC_FieldItem
    {
        public GameObject fieldObject;
        public bool HeadVisible;
    }

    /// <summary>One field as the editor built it (handed to MC_Hooks.FieldLabel).</summary>
    public class MC_UIData
    {
        public string ParamName;
        public UI_FieldType ParamType;
        public MC_FieldItem FieldItem;
    }

    /// <summary>One group (section) head as the editor built it (handed to MC_Hooks.GroupHeader).</summary>
    public class MC_UIGroup
    {
        public string ParamName;
        public MC_FieldItem FieldItem;
    }

    /// <summary>Hover text of an editor field.</summary>
    public class MC_Tooltip : MonoBehaviour
    {
        public string text;
    }

    /// <summary>Turns a typed field into a pick from a list of choices.</summary>
    public class MC_ChoiceButton : MonoBehaviour
    {
        public string label;
        public string[] choices;
        public int current;
        Action<int> onPick;
        InputField input;

        public void On(InputField field, string fieldLabel, string[] list, int selected, Action<int> pick)
        {
            enabled = true;
            input = field;
            label = fieldLabel;
            choices = list;
            onPick = pick;
            Show(selected);
        }

        public void Off(InputField field)
        {
            enabled = false;
            choices = null;
            onPick = null;
        }

        /// <summary>Picks a choice (the editor calls it when one is clicked).</summary>
        public void Choose(int index)
        {
            if (!enabled || choices == null || index < 0 || index >= choices.Length) return;
            Show(index);
            onPick?.Invoke(index);
        }

        void Show(int index)
        {
            current = Mathf.Clamp(index, 0, choices.Length - 1);
            if (input != null) input.text = choices[current];
        }
    }

    /// <summary>The asset the editor has open.</summary>
    public class MCCreatorController : MonoBehaviour
    {
        public static MCCreatorController _instance;
        public UnityEngine.Object ActiveAsset;

        void Awake() { _instance = this; }
    }

    /// <summary>The editor's model preview: the open unit spawned away from the battlefield.</summary>
    public class MCModelViewer : MonoBehaviour
    {
        public static MCModelViewer _instance;
        public static readonly Vector3 Spot = new Vector3(0f, 0f, -500f);
        public List<GameObject> DisplayModel_SpawnedList = new List<GameObject>();

        void Awake() { _instance = this; }

        /// <summary>Spawns the open unit again (after its blueprint changed).</summary>
        public void RefreshDisplay()
        {
            Clear();
            var bp = MCCreatorController._instance != null ? MCCreatorController._instance.ActiveAsset as UnitBlueprint : null;
            if (bp == null) return;
            GameObject[] made = bp.Spawn(Spot, Quaternion.identity, Team.Red, 1f, null);
            if (made != null) foreach (GameObject g in made) if (g != null) DisplayModel_SpawnedList.Add(g);
        }

        /// <summary>Whether the unit is the editor's preview model.</summary>
        public bool Shows(Unit unit)
        {
            foreach (GameObject g in DisplayModel_SpawnedList)
                if (g != null && (g == unit.gameObject || unit.transform.IsChildOf(g.transform))) return true;
            return false;
        }

        public void Clear()
        {
            foreach (GameObject g in DisplayModel_SpawnedList) if (g != null) { g.SetActive(false); Destroy(g); }
            DisplayModel_SpawnedList.Clear();
        }
    }

    /// <summary>Editor helpers: styles, the search filter, slot warnings, redraw requests, pickers.</summary>
    public class MC_EditorTools : MonoBehaviour
    {
        public static MC_EditorTools Instance;
        public GUIStyle uiBox, uiButton, uiHeader, uiLabel;
        GUIStyle small;
        /// <summary>True while a test battle runs from the editor.</summary>
        public bool testRunning;

        /// <summary>Shows every field, also those a slot's "advanced" switch hides.</summary>
        public static bool AdvancedView;
        /// <summary>The editor's search text; fields whose label or key do not contain it are hidden.</summary>
        public static string Search = "";
        /// <summary>Groups asked to redraw (null entry = the whole panel).</summary>
        public static readonly HashSet<string> Redraws = new HashSet<string>();
        /// <summary>Screen areas covered by windows this frame (clicks there do not reach the world).</summary>
        public static readonly List<Rect> Blocked = new List<Rect>();

        public class Picker { public string title; public string[] names; public int current; public Action<int> pick; }
        public static Picker OpenPicker;

        void Awake()
        {
            Instance = this;
            uiBox = new GUIStyle();
            uiButton = new GUIStyle { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            uiHeader = new GUIStyle { fontSize = 22, fontStyle = FontStyle.Bold };
            uiLabel = new GUIStyle { fontSize = 16 };
            small = new GUIStyle { fontSize = 13 };
        }

        public GUIStyle uiSmallLabel() { return small; }

        void LateUpdate() { Blocked.Clear(); }

        public static void Block(Rect r) { Blocked.Add(r); }

        public static void RequestPanelRedraw(string group = null)
        {
            Redraws.Add(group ?? "");
        }

        public static bool TabShows(string param)
        {
            if (string.IsNullOrEmpty(Search) || param == null || !param.StartsWith("MCU:")) return true;
            string s = Search.Trim().ToLowerInvariant();
            if (param.ToLowerInvariant().Contains(s)) return true;
            var def = MC_UnitPowerStore.DefOf(param.Substring(4).Replace(':', '.'));
            return def != null && def.Label != null && def.Label.ToLowerInvariant().Contains(s);
        }

        /// <summary>What is wrong with a switched-on slot's settings.</summary>
        public static List<string> SlotWarnings(UnitBlueprint bp, string slot)
        {
            var list = new List<string>();
            if (bp == null || !MC_UnitPowerStore.B(bp, slot + ".enabled")) return list;
            AbTrigger trigger = MC_AbilityCatalog.Trigger(MC_UnitPowerStore.I(bp, slot + ".trigger"));
            AbAction action = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, slot + ".action"));
            if (MC_UnitPowerStore.F(bp, slot + ".chance") <= 0f) list.Add("chance is 0%: it never fires");
            if (trigger.HasCooldown && MC_UnitPowerStore.F(bp, slot + ".cooldown") <= 0f) list.Add("no cooldown");
            int n;
            int.TryParse(slot.Substring(2), out n);
            if (n > 0 && (MC_UnitPowerStore.I(bp, slot + ".chainTo") == n || MC_UnitPowerStore.I(bp, slot + ".comboAfter") == n))
                list.Add("chains to itself");
            CheckLink(list, bp, slot, action, AbUse.Projectile, "projectile", AssetType.Projectile);
            CheckLink(list, bp, slot, action, AbUse.Weapon, "weapon", AssetType.Weapon);
            CheckLink(list, bp, slot, action, AbUse.UnitUse, "unit", AssetType.Unit);
            if (action.Uses_(AbUse.Radius) && MC_UnitPowerStore.F(bp, slot + ".radius") <= 0f) list.Add("radius is 0");
            return list;
        }

        static void CheckLink(List<string> list, UnitBlueprint bp, string slot, AbAction action, AbUse use, string field, AssetType type)
        {
            if (!action.Uses_(use)) return;
            string id = MC_UnitPowerStore.S(bp, slot + "." + field);
            if (id != "" && MC_UnitPowerStore.ItemById(id, type) == null) list.Add(field + " not found");
        }

        /// <summary>Opens a list to pick from; the pick is handed to the callback.</summary>
        public static void OpenOptionPicker(string title, string[] names, int current, Action<int> pick)
        {
            OpenPicker = new Picker { title = title, names = names ?? new string[0], current = current, pick = pick };
        }

        /// <summary>Picks from the open list (the editor calls it when a name is clicked).</summary>
        public static void PickOption(int index)
        {
            var p = OpenPicker;
            OpenPicker = null;
            if (p != null && index >= 0 && index < p.names.Length) p.pick?.Invoke(index);
        }
    }

    /// <summary>The core's ability editor: the hooks it asks the packs for slot texts and option details.</summary>
    public static class MC_AbilityEd
    {
        public delegate bool OptionInfoFn(string param, out string[] cats, out string[] descs);
        public delegate bool OptionMoreFn(string param, out string[] series, out string[] groups, out string[] details, out string[] order);

        public static Func<UnitBlueprint, string, string> DescribeHook;
        public static Func<string, string> LabelHook;
        public static Func<string, string> HeaderHook;
        public static OptionInfoFn OptionInfoHook;
        public static OptionMoreFn OptionMoreHook;
        public static Func<UnitBlueprint, int, int> WithAbilitiesHook;
        public static Func<string[]> LibraryNamesHook;

        /// <summary>The groups passive kinds are sorted into.</summary>
        public static readonly string[] PassiveCats =
            { "Defence", "Toughness", "Give and take", "On hit", "Around it", "Movement", "Elements", "Transformations", "Special", "Signature" };

        public static AbAction MainAction(UnitBlueprint bp, string slot)
        {
            return MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, slot + ".action"));
        }

        /// <summary>The category and description of each choice of an option field, from the pack.</summary>
        public static bool OptionInfo(string param, out string[] cats, out string[] descs)
        {
            cats = null; descs = null;
            return OptionInfoHook != null && OptionInfoHook(param, out cats, out descs);
        }

        /// <summary>One line for a slot: the pack's description, else the action's name.</summary>
        public static string Describe(UnitBlueprint bp, string slot)
        {
            if (DescribeHook != null)
            {
                try { string d = DescribeHook(bp, slot); if (d != null) return d; }
                catch (Exception e) { MC_Debug.Caught("Describe " + slot, e); }
            }
            return MainAction(bp, slot).Name;
        }
    }

    /// <summary>Writes a value of the second editor page (fields named "MCE2:name").</summary>
    public static class MC_Ed2Fields
    {
        /// <summary>Stores value (and the second and third values unless -1) under "ed2.name".</summary>
        public static void Write(string param, UnitBlueprint bp, int value, int value2, int value3)
        {
            if (bp == null || param == null) return;
            string name = param.StartsWith("MCE2:") ? param.Substring(5) : param;
            MC_UnitPowerStore.Set(bp, "ed2." + name, value);
            if (value2 >= 0) MC_UnitPowerStore.Set(bp, "ed2." + name + ".2", value2);
            if (value3 >= 0) MC_UnitPowerStore.Set(bp, "ed2." + name + ".3", value3);
        }
    }

    /// <summary>Dropdown windows of the editor.</summary>
    public static class MCDropdownWindow
    {
    }

    /// <summary>The editor window: one unit's sections, drawn with the engine's GUI.</summary>
    public class MCCreator : MonoBehaviour
    {
        public static MCCreator _instance;
        public GameObject CreatorCanvas;
        /// <summary>Messages shown to the user, newest last.</summary>
        public readonly List<string> Messages = new List<string>();

        /// <summary>One drawn line of the panel.</summary>
        public class Row
        {
            public string Param;
            public bool Head;
            public string Label, Value;
            public UI_FieldType Type;
        }
        public readonly List<Row> Rows = new List<Row>();
        public readonly List<string> SummaryLines = new List<string>();
        readonly List<KeyValuePair<string, Action>> buttons = new List<KeyValuePair<string, Action>>();
        int builtVersion = -1;
        /// <summary>In the last Build: the headers and labels a pack's hooks gave.</summary>
        public int PackHeaders, PackLabels;

        void Awake()
        {
            _instance = this;
            CreatorCanvas = new GameObject("CreatorCanvas");
            CreatorCanvas.transform.SetParent(transform, false);
            CreatorCanvas.SetActive(false);
        }

        public void Message_OK(string message)
        {
            Messages.Add(message);
            Debug.Log("[Unit Creator] " + message);
        }

        static UnitBlueprint Open
        {
            get { return MCCreatorController._instance != null ? MCCreatorController._instance.ActiveAsset as UnitBlueprint : null; }
        }

        /// <summary>Makes the editor's host object once (EditorHost is raised for it).</summary>
        public static MCCreator Ensure()
        {
            if (_instance != null) return _instance;
            var host = new GameObject("MC_UnitCreator");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<MCCreatorController>();
            host.AddComponent<MC_EditorTools>();
            host.AddComponent<MCModelViewer>();
            var creator = host.AddComponent<MCCreator>();
            MC_Hooks.Each(MC_Hooks.EditorHost, "EditorHost", host);
            return creator;
        }

        /// <summary>Opens the editor on a unit: spawns its model, builds its panel from the packs' hooks.</summary>
        public static MCCreator OpenEditor(UnitBlueprint bp)
        {
            var c = Ensure();
            MCCreatorController._instance.ActiveAsset = bp;
            c.CreatorCanvas.SetActive(true);
            MCModelViewer._instance.RefreshDisplay();
            c.Build();
            string kept = MC_Hooks.TakeMessage != null ? MC_Hooks.TakeMessage() : null;
            if (kept != null) c.Message_OK(kept);
            return c;
        }

        public static void CloseEditor()
        {
            if (_instance == null) return;
            _instance.CreatorCanvas.SetActive(false);
            MCModelViewer._instance.Clear();
            MCCreatorController._instance.ActiveAsset = null;
            MC_EditorTools.OpenPicker = null;
        }

        public static bool IsOpen { get { return _instance != null && _instance.CreatorCanvas.activeSelf; } }

        /// <summary>Builds the rows: visible sections and fields, with the packs' labels and headers.</summary>
        public void Build()
        {
            Rows.Clear();
            PackHeaders = PackLabels = 0;
            SummaryLines.Clear();
            buttons.Clear();
            MC_EditorTools.Redraws.Clear();
            UnitBlueprint bp = Open;
            if (bp == null) return;
            builtVersion = MC_UnitPowerStore.Version;

            int fair = bp.GetUnitCost(true);
            if (MC_AbilityEd.WithAbilitiesHook != null)
                try { fair = MC_AbilityEd.WithAbilitiesHook(bp, fair); } catch (Exception e) { MC_Debug.Caught("WithAbilities", e); }
            SummaryLines.Add("Fair cost: " + fair);
            MC_Hooks.Each(MC_Hooks.Summary, "Summary", bp, SummaryLines);
            if (MC_Hooks.AbilityButtons != null)
                MC_Hooks.Each(MC_Hooks.AbilityButtons, "AbilityButtons", bp,
                    new Action<string, Action, bool, string>((name, press, on, tip) => buttons.Add(new KeyValuePair<string, Action>(name + (on ? " (on)" : ""), press))));

            var temp = new List<GameObject>();
            foreach (var section in MC_UnitPowerStore.Sections)
            {
                string id = MC_UnitPowerStore.SectionId(section.Key);
                string groupParam = "MCU_" + id;
                if (!Visible(groupParam)) continue;

                string head = MC_UnitPowerStore.SectionTitle(section.Key);
                string asked = Ask(MC_AbilityEd.HeaderHook, groupParam);
                if (asked != null) { head = asked; PackHeaders++; }
                GameObject headObj = FieldObject(head, null, temp);
                var group = new MC_UIGroup { ParamName = groupParam, FieldItem = new MC_FieldItem { fieldObject = headObj, HeadVisible = true } };
                if (MC_Hooks.GroupHeader != null)
                    try { MC_Hooks.GroupHeader(group); } catch (Exception e) { MC_Debug.Caught("GroupHeader " + groupParam, e); }
                Rows.Add(new Row { Param = groupParam, Head = true, Label = TextOf(headObj, "Name") });

                foreach (MC_UnitPowerStore.Def def in section.Value)
                {
                    if (def == null) continue;
                    string param = "MCU:" + id + ":" + def.Key;
                    if (!Visible(param)) continue;
                    string label = LabelOf(def);
                    string own = Ask(MC_AbilityEd.LabelHook, param);
                    if (own != null) { label = own; PackLabels++; }
                    string value = Shown(bp, id + "." + def.Key, def);
                    GameObject obj = FieldObject(label, value, temp);
                    var data = new MC_UIData { ParamName = param, ParamType = def.Type, FieldItem = new MC_FieldItem { fieldObject = obj, HeadVisible = true } };
                    if (MC_Hooks.FieldLabel != null)
                        try { MC_Hooks.FieldLabel(data); } catch (Exception e) { MC_Debug.Caught("FieldLabel " + param, e); }
                    var tip = obj.GetComponent<MC_Tooltip>();
                    Rows.Add(new Row { Param = param, Label = TextOf(obj, "Name"), Value = TextOf(obj, "Input") + (tip != null ? "   (" + tip.text + ")" : ""), Type = def.Type });
                }
            }
            foreach (GameObject g in temp) Destroy(g);
        }

        static bool Visible(string param)
        {
            if (!MC_EditorTools.TabShows(param)) return false;
            if (MC_Hooks.FieldVisible == null) return true;
            try { return MC_Hooks.FieldVisible(param); }
            catch (Exception e) { MC_Debug.Caught("FieldVisible " + param, e); return true; }
        }

        static string Ask(Func<string, string> hook, string param)
        {
            if (hook == null) return null;
            try { return hook(param); }
            catch (Exception e) { MC_Debug.Caught("editor hook " + param, e); return null; }
        }

        static string LabelOf(MC_UnitPowerStore.Def def)
        {
            string l = def.Label ?? def.Key;
            if (def.Type == UI_FieldType.Dropdown) { int colon = l.IndexOf(':'); if (colon >= 0) l = l.Substring(0, colon); }
            return l;
        }

        static string Shown(UnitBlueprint bp, string key, MC_UnitPowerStore.Def def)
        {
            object v = MC_UnitPowerStore.Value(bp, key);
            if (def.Type == UI_FieldType.Dropdown && def.Label != null)
            {
                int colon = def.Label.IndexOf(':');
                string[] choices = colon >= 0 ? def.Label.Substring(colon + 1).Split('/') : new string[0];
                int i = MC_UnitPowerStore.I(bp, key);
                if (i < 0 || i >= choices.Length) return i.ToString(CultureInfo.InvariantCulture);
                int slot;
                if (choices[i].StartsWith("Slot ") && int.TryParse(choices[i].Substring(5), out slot) && MC_Hooks.SlotName != null)
                {
                    try { return choices[i] + " (" + MC_Hooks.SlotName(bp, slot) + ")"; }
                    catch (Exception e) { MC_Debug.Caught("SlotName", e); }
                }
                return choices[i];
            }
            if (def.Asset.HasValue)
            {
                string id = MC_UnitPowerStore.S(bp, key);
                if (id == "") return "None";
                object item = MC_UnitPowerStore.ItemById(id, def.Asset.Value);
                return item is UnityEngine.Object ? ((UnityEngine.Object)item).name : id;
            }
            return MC_UnitPowerStore.Format(v);
        }

        /// <summary>A field's object: a "Name" text and an "Input" field, as the editor's prefabs have.</summary>
        static GameObject FieldObject(string label, string value, List<GameObject> temp)
        {
            var obj = new GameObject("Field");
            temp.Add(obj);
            var name = new GameObject("Name");
            name.transform.SetParent(obj.transform, false);
            name.AddComponent<Text>().text = label;
            if (value != null)
            {
                var input = new GameObject("Input");
                input.transform.SetParent(obj.transform, false);
                input.AddComponent<InputField>().text = value;
            }
            return obj;
        }

        static string TextOf(GameObject obj, string child)
        {
            Transform t = obj.transform.Find(child);
            if (t == null) return "";
            var text = t.GetComponent<Text>();
            if (text != null) return text.text;
            var input = t.GetComponent<InputField>();
            return input != null ? input.text : "";
        }

        // EditorTick is raised every frame, in battle too (the pack polls the possession keys on
        // it); the rest is the open editor's.
        void Update()
        {
            MC_Hooks.Each(MC_Hooks.EditorTick, "EditorTick");
            if (!CreatorCanvas.activeSelf) return;
            if (MC_EditorTools.Redraws.Count > 0 || builtVersion != MC_UnitPowerStore.Version) Build();
        }

        void OnGUI()
        {
            if (!CreatorCanvas.activeSelf) return;
            UnitBlueprint bp = Open;
            var tools = MC_EditorTools.Instance;
            float x = 20f, y = 20f, w = 520f;
            GUI.Label(new Rect(x, y, w, 30f), "UNIT CREATOR: " + (bp != null ? bp.name : "(nothing open)"), tools.uiHeader);
            y += 34f;
            foreach (string s in SummaryLines) { GUI.Label(new Rect(x, y, w, 22f), s, tools.uiLabel); y += 22f; }
            float bx = x;
            foreach (var b in buttons)
            {
                if (GUI.Button(new Rect(bx, y, 120f, 26f), b.Key, tools.uiButton)) b.Value?.Invoke();
                bx += 126f;
            }
            if (buttons.Count > 0) y += 30f;
            foreach (Row r in Rows)
            {
                GUI.Label(new Rect(r.Head ? x : x + 16f, y, w, 22f), r.Head ? r.Label : r.Label + ": " + r.Value, r.Head ? tools.uiHeader : tools.uiLabel);
                y += 22f;
                if (y > Screen.height) break;
            }
            if (bp != null && MC_Hooks.EditorWindows != null)
            {
                try { MC_Hooks.EditorWindows(bp, Screen.width); } catch (Exception e) { MC_Debug.Caught("EditorWindows", e); }
            }
            var picker = MC_EditorTools.OpenPicker;
            if (picker != null)
            {
                var r = new Rect(Screen.width / 2f - 150f, 80f, 300f, 40f + picker.names.Length * 26f);
                MC_EditorTools.Block(r);
                GUI.Box(r, picker.title);
                for (int i = 0; i < picker.names.Length; i++)
                    if (GUI.Button(new Rect(r.x + 10f, r.y + 30f + i * 26f, 280f, 24f), (i == picker.current ? "> " : "") + picker.names[i]))
                        MC_EditorTools.PickOption(i);
            }
            if (Messages.Count > 0) GUI.Box(new Rect(Screen.width / 2f - 250f, Screen.height - 120f, 500f, 80f), Messages[Messages.Count - 1]);
        }
    }
}
