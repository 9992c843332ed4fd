/*
 * Summons a tinted follower that trails behind and beside a unit's rig and animates two fists for
 * single punches, wind-ups and timed rushes. Its body comes from one of three sources: the
 * MC_MihRig rig, meshes from another unit's template, or per-frame copies of the owner's own
 * renderers. Summon creates the object and calls Build once. Update handles fading, steering and
 * scheduling rush jabs. LateUpdate mirrors the copied figure, tints everything through property
 * blocks and moves the fists and forearms. A static count of enabled stands throttles skinned-mesh
 * re-baking, and Dismiss starts a fade that ends in self-destruction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // A Stand is a ghostly second self that floats behind its owner, mirrors its figure and throws its punches.
    public class MC_Stand : MonoBehaviour
    {
        public DataHandler owner;
        public MC_StandPreset preset;
        public float size = 1f;
        public float until;
        float rushUntil;
        Vector3 rushAt;
        float nextJab;
        int jabArm;
        int jabSlot;
        // The jabs land in a spread around the target rather than on one point over and over.
        static readonly Vector2[] JabSlots =
        {
            new Vector2(-.25f, .30f), new Vector2(.25f, .20f), new Vector2(-.10f, .05f), new Vector2(.20f, .45f), new Vector2(.05f, .20f), new Vector2(-.30f, .10f),
        };
        float windUntil;
        float nextTrail;
        Vector3? anchor;
        Vector3? lookAt;
        float anchorAt;
        /// <summary>
        /// Fade level from 0 to 1. Build sets it to 0, and every tint alpha in LateUpdate is scaled
        /// by it.
        /// </summary>
        float alpha;
        bool leaving;
        float leaveT;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// Pairs a renderer on the owner with its mirrored copy. baked is non-null only for skinned
        /// sources; that mesh belongs to this stand and is destroyed in OnDestroy.
        /// </summary>
        class Copy { public Renderer source; public Transform copy; public Mesh baked; public Renderer rend; }
        readonly List<Copy> copies = new List<Copy>();
        Transform[] fist = new Transform[2];
        readonly Vector3[] fistTarget = new Vector3[2];
        /// <summary>
        /// Punch progress per arm: 1 means idle and below 1 means a punch is in flight, so starting
        /// at 1 keeps both fists at rest.
        /// </summary>
        readonly float[] punchT = { 1, 1 };
        readonly float[] punchLen = { .12f, .12f };
        float rushRate = 20f;
        int windArm = -1;
        readonly List<Renderer> rims = new List<Renderer>();
        Transform[] forearm = new Transform[2];
        float grow = 1f;          // the stands unfurl when they come in
        internal static int Live; // how many are awake; past a few, the bakes only refresh every other frame
        float seed;
        Transform body;
        bool newLook;
        void OnEnable() { Live++; }
        /// <summary>
        /// The clamp stops an unmatched disable from driving the shared count below zero.
        /// </summary>
        void OnDisable() { Live = Mathf.Max(0, Live - 1); }

        bool Rushing { get { return Time.time < rushUntil; } }

        /// <summary>
        /// With the new look, grow eases the size up from 55% to full. At grow .5 the curve gives
        /// 1-.5^3=.875, so the factor is .55+.45*.875≈.94.
        /// </summary>
        float GrowSize { get { return size * (newLook ? Mathf.Lerp(.55f, 1f, 1f - Mathf.Pow(1f - grow, 3f)) : 1f); } }

        public float Alpha { get { return alpha; } }

        public static MC_Stand Summon(DataHandler owner, MC_StandPreset preset, float size, float seconds)
        {
            // Returns null with no side effects when any input is missing or the preset is hidden.
            if (owner == null || preset == null || preset.Hidden || owner.mainRig == null || owner.unit == null) return null;
            var go = new GameObject("MC_Stand_" + preset.Name);
            var s = go.AddComponent<MC_Stand>();
            s.owner = owner;
            s.preset = preset;
            // Size is floored at .3 and then enlarged by 12%, so size 1 becomes 1.12 and size .1
            // becomes .336.
            s.size = Mathf.Max(.3f, size) * 1.12f;
            s.until = Time.time + seconds;
            s.newLook = MC_FrameCfg.StandLookOn;
            s.grow = s.newLook ? 0f : 1f;
            // The new look starts on the owner's rig and drifts out to its rest point, while the
            // old look appears directly at rest.
            s.transform.position = s.newLook ? owner.mainRig.position : s.Rest();
            s.transform.rotation = Quaternion.LookRotation(s.Fwd, Vector3.up);
            s.Build();
            var at = s.transform.position + Vector3.up * .5f;
            MC_FxPlus.Shockwave(MC_PFx.Ground(owner.mainRig.position), .3f, 3f * s.size, preset.Colour, .5f);
            MC_FxPlus.Glow(at, preset.Colour, 3f * s.size, .35f, true);
            MC_FxPlus.Streaks(at, preset.Colour, 20, 6f, .4f, .1f, -.3f);
            MC_Polish.StandArrives(at, preset.Colour, s.size);
            return s;
        }

        Material Glow
        {
            get { return MC_FxPlus.Mat(Texture2D.whiteTexture, MC_FxPlus.Bright(preset.Colour)); }
        }

        // Another unit's own figure, rebuilt from its template.
        readonly List<Renderer> unitParts = new List<Renderer>();

        /// <summary>
        /// Creates each template part under body with its stored local transform and mesh. A null
        /// template builds nothing, leaving only the fists and flames.
        /// </summary>
        void BuildFromUnit()
        {
            var template = MC_Stands.Template(preset.Unit);
            if (template == null) return;
            foreach (var tp in template)
            {
                var go = new GameObject("MC_StandUnitPart");
                go.transform.SetParent(body, false);
                go.transform.localPosition = tp.pos;
                go.transform.localRotation = tp.rot;
                go.transform.localScale = tp.scale;
                go.AddComponent<MeshFilter>().sharedMesh = tp.mesh;
                var r = go.AddComponent<MeshRenderer>();
                // natural presets keep the colours they were made in
                if (preset.Natural) r.sharedMaterials = tp.mats;
                else { r.sharedMaterial = Glow; unitParts.Add(r); }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        MC_MihRig mih;                       // null when the rig could not be built
        MaterialPropertyBlock mihMpb;

        /// <summary>
        /// Tries the MC_MihRig body first when the preset names it, and falls through to the
        /// template or mirrored copies if that returns null. Each branch creates two fists on the
        /// stand and a flame effect, and leaves alpha at 0.
        /// </summary>
        void Build()
        {
            mpb = new MaterialPropertyBlock();
            seed = Random.value * 10f;
            body = new GameObject("MC_StandBody").transform;
            body.SetParent(transform, false);
            if (preset.Body == "MiH")
            {
                mih = MC_MihRig.Create(body, MC_FxPlus.Mat(Texture2D.whiteTexture, false));
                if (mih != null)
                {
                    body.localScale = Vector3.one * size;
                    for (int a = 0; a < 2; a++)
                    {
                        fist[a] = MC_Stands.Part(transform, MC_Stands.Sphere, Glow, MC_FxPlus.Hot(preset.Colour, .4f), Vector3.zero, Vector3.one * .22f * size);
                        // These spheres stay hidden, but PoseMih still passes their positions to
                        // the rig as hand targets.
                        fist[a].GetComponent<Renderer>().enabled = false;
                    }
                    mihMpb = new MaterialPropertyBlock();
                    MC_FxPlus.Flames(transform, preset.Accent, 9999f, 10f, 1.3f, .35f * size, .18f * size);
                    alpha = 0f;
                    return;
                }
            }
            if (preset.Unit != null)
            {
                body.localScale = Vector3.one * size; // mesh-sized stands own scale of their own
                BuildFromUnit();
                for (int a = 0; a < 2; a++)
                    fist[a] = MC_Stands.Part(transform, MC_Stands.Sphere, Glow, MC_FxPlus.Hot(preset.Colour, .4f), Vector3.zero, Vector3.one * .22f * size);
                MC_FxPlus.Flames(transform, preset.Colour, 9999f, 20f, 1.2f, .35f * size, .25f * size);
                alpha = 0f;
                return;
            }
            // Mirrors the owner's enabled mesh renderers, skipping particle, line and trail
            // renderers and any renderer whose name starts with the MC_ prefix, and stops after 60
            // copies.
            var rends = owner.unit.GetComponentsInChildren<Renderer>();
            foreach (var r in rends)
            {
                if (r == null || !r.enabled) continue;
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                if (r.name.StartsWith("MC_")) continue;
                if (copies.Count >= 60) break;
                Mesh m = null;
                Mesh baked = null;
                var skinned = r as SkinnedMeshRenderer;
                // A skinned renderer gets a private baked snapshot that Mirror refreshes, while a
                // static mesh is shared directly from its MeshFilter.
                if (skinned != null) { baked = new Mesh(); skinned.BakeMesh(baked); m = baked; }
                else if (r is MeshRenderer)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    m = mf != null ? mf.sharedMesh : null;
                }
                if (m == null) continue;
                var go = new GameObject("MC_StandPart");
                go.transform.SetParent(body, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                // The new look reads as glass, with a rim on top; the old look is a flat wash.
                mr.sharedMaterial = newLook ? MC_FxPlus.Mat(Texture2D.whiteTexture, false) : Glow;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (newLook)
                {
                    var rimObj = new GameObject("MC_StandRim");
                    rimObj.transform.SetParent(go.transform, false);
                    rimObj.AddComponent<MeshFilter>().sharedMesh = m;
                    var rr = rimObj.AddComponent<MeshRenderer>();
                    rr.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, true);
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rims.Add(rr);
                }
                copies.Add(new Copy { source = r, copy = go.transform, baked = baked, rend = mr });
            }
            for (int a = 0; a < 2; a++)
            {
                fist[a] = MC_Stands.Part(transform, MC_Stands.Sphere, Glow, MC_FxPlus.Hot(preset.Colour, .4f), Vector3.zero, Vector3.one * .22f * size);
                if (newLook)
                {
                    // The new look gives each fist a slightly flattened, elongated shape and adds
                    // a capsule forearm.
                    fist[a].localScale = new Vector3(.20f, .19f, .26f) * size;
                    forearm[a] = MC_Stands.Part(transform, MC_Stands.Capsule, Glow, preset.Colour, Vector3.zero, Vector3.one * .12f * size);
                }
            }
            MC_FxPlus.Flames(transform, preset.Colour, 9999f, newLook ? 16f : 30f, 1.3f, .35f * size, newLook ? .22f * size : .3f * size);
            alpha = 0f;
            // One immediate Mirror call places the copies, so the first frame does not show them
            // stacked at the stand's origin.
            Mirror();
        }

        /// <summary>
        /// Faces lookAt when it is more than .1 units away horizontally, otherwise the owner's
        /// flattened forward, and world forward as a last resort.
        /// </summary>
        public Vector3 Fwd
        {
            get
            {
                if (lookAt.HasValue)
                {
                    var t = lookAt.Value - transform.position;
                    t.y = 0;
                    if (t.sqrMagnitude > .01f) return t.normalized;
                }
                var f = owner != null && owner.mainRig != null ? owner.mainRig.transform.forward : transform.forward;
                f.y = 0;
                return f.sqrMagnitude > .01f ? f.normalized : Vector3.forward;
            }
        }

        /// <summary>
        /// Point behind and to the right of the owner, scaled by the unit's height scale (at least
        /// .5) and bobbing ±.06 vertically. At scale 1 it sits .7 back, .45 right and about .35 up.
        /// </summary>
        public Vector3 Rest()
        {
            if (owner == null || owner.mainRig == null) return transform.position;
            var f = owner.mainRig.transform.forward;
            f.y = 0;
            f = f.sqrMagnitude > .01f ? f.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, f);
            var s = Mathf.Max(.5f, owner.unit.transform.localScale.y);
            return owner.mainRig.position - f * .7f * s + right * .45f * s + Vector3.up * (.35f * s + Mathf.Sin(Time.time * 2.4f + seed) * .06f);
        }

        // A point in the world it goes and waits at, and what it faces there.
        public void Anchor(Vector3? at, Vector3? look) { anchor = at; lookAt = look; anchorAt = Time.time; }
        public bool NewLook { get { return newLook; } }
        public Vector3 Shoulder(int arm)
        {
            var s = arm == 0 ? -1f : 1f;
            // Same shoulder offset LateUpdate uses for the forearms, in the stand's local space
            // scaled by size; arm 0 is the -x side.
            return transform.TransformPoint(new Vector3(.24f * s, .95f, .05f) * size);
        }

        /// <summary>
        /// Starts a one-off punch on the clamped arm, lasting at least .04 s. It leaves two ghosts
        /// at one and two thirds of the way from the fist's rest point to the target.
        /// </summary>
        public void Punch(Vector3 target, int arm, float seconds = .12f)
        {
            arm = Mathf.Clamp(arm, 0, 1);
            fistTarget[arm] = target;
            punchT[arm] = 0f;
            punchLen[arm] = Mathf.Max(.04f, seconds);
            var from = FistRest(arm);
            var gc = preset.Colour; gc.a = .45f;
            for (int i = 1; i <= 2; i++)
                MC_Stands.Ghost(Vector3.Lerp(from, target, i / 3f), Quaternion.identity, gc, .22f * size, .12f);
        }

        // A continuous rush: the stand keeps jabbing, alternating arms, at where it is told until the time runs out.
        public void Rush(Vector3 target, float seconds, float jabsPerSecond)
        {
            rushAt = target;
            rushUntil = Time.time + Mathf.Max(.05f, seconds);
            rushRate = Mathf.Clamp(jabsPerSecond, 6f, 40f);
            // Clears any pending wind-up, so no arm stays cocked once the rush ends.
            windArm = -1;
        }
        public void RushAt(Vector3 target) { rushAt = target; }

        // The wind-up before the punch: the arm pulls back to show what is coming.
        public void WindUp(int arm, float seconds)
        {
            windArm = Mathf.Clamp(arm, 0, 1);
            windUntil = Time.time + seconds;
            punchT[windArm] = 1f; // this arm stops any punch while it is cocked
        }

        void RushTick()
        {
            if (!Rushing || leaving || Time.time < nextJab) return;
            // Each arm jabs every second interval, and a jab lasts 1.8 intervals. At 20 jabs per
            // second an arm fires every .1 s with a .09 s jab, finishing just before its next one.
            var interval = 1f / rushRate;
            nextJab = Time.time + interval;
            jabArm ^= 1;
            var fwd = Fwd;
            var right = Vector3.Cross(Vector3.up, fwd);
            var slot = JabSlots[jabSlot++ % JabSlots.Length];
            // The slot shifts the target sideways and up relative to the stand's facing, scaled by
            // size, and pulls it .2*size back along that facing.
            fistTarget[jabArm] = rushAt + right * slot.x * size + Vector3.up * slot.y * size - fwd * .2f * size;
            punchT[jabArm] = 0f;
            punchLen[jabArm] = Mathf.Max(.05f, interval * 1.8f);
        }

        // Afterimages of the arms while it rushes.
        void RushTrail()
        {
            // Adds arm afterimages every .03 s, only for arms mid-punch and only once the stand is
            // at least half faded in.
            if (!Rushing || leaving || Time.time < nextTrail || alpha < .5f) return;
            nextTrail = Time.time + .03f;
            var c = preset.Colour; c.a = .3f;
            for (int arm = 0; arm < 2; arm++)
                if (punchT[arm] < 1f)
                    MC_StandRush.Arm(Shoulder(arm), fist[arm].position, c, size, .07f);
        }

        public void Dismiss()
        {
            if (leaving) return;
            leaving = true;
            leaveT = 0;
            MC_FxPlus.Glow(transform.position + Vector3.up * .5f, preset.Colour, 2.5f * size, .3f);
        }

        Vector3 FistRest(int arm)
        {
            var s = arm == 0 ? -1f : 1f;
            return transform.TransformPoint(new Vector3(.38f * s, .55f, .35f) * size);
        }

        void Update()
        {
            if (owner == null || owner.Dead || (Time.time > until && !leaving))
                Dismiss();
            if (leaving)
            {
                // Fade-out takes .35 s: alpha falls linearly to 0, and on completion the object
                // destroys itself and skips the rest of the frame.
                leaveT += Time.deltaTime / .35f;
                alpha = 1f - leaveT;
                if (leaveT >= 1f) { Destroy(gameObject); return; }
            }
            else alpha = Mathf.MoveTowards(alpha, 1f, Time.deltaTime / (newLook ? .3f : .2f));
            grow = Mathf.MoveTowards(grow, 1f, Time.deltaTime / .35f);
            // The anchor only holds for a few seconds and while the owner stays near it.
            if (anchor.HasValue && owner != null && owner.mainRig != null)
            {
                // With size 1.12 the anchor is dropped once the owner is more than 13.44 away, or
                // 3 s after Anchor was called.
                if (Time.time - anchorAt > 3f || (anchor.Value - owner.mainRig.position).magnitude > 12f * Mathf.Max(1f, size))
                { anchor = null; lookAt = null; }
            }
            var want = anchor ?? Rest();
            var pull = anchor.HasValue ? 16f : 40f;
            // Too far behind, it jumps most of the way there and eases in the rest.
            var drift = want - transform.position;
            var travel = 2.2f * Mathf.Max(.7f, size);
            if (!leaving && drift.magnitude > travel)
                transform.position = want - drift.normalized * (travel * .3f);
            // This easing does not depend on frame rate: each frame covers 1-exp(-dt*pull) of the
            // gap, about 49% at 60 fps with pull 40.
            transform.position = Vector3.Lerp(transform.position, want, 1f - Mathf.Exp(-Time.deltaTime * pull));
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Fwd, Vector3.up),
                1f - Mathf.Exp(-Time.deltaTime * (anchor.HasValue ? 20f : 30f)));
            RushTick();
        }

        /// <summary>
        /// Rebuilds each copy's pose from its source's position and rotation relative to the owner
        /// rig. The owner's facing is first removed, then the stand's rotation, pose tilt and grow
        /// factor are applied, so the figure replays the owner's animation in the stand's frame.
        /// </summary>
        void Mirror()
        {
            if (owner == null || owner.mainRig == null) return;
            var t = owner.mainRig.transform;
            var rot = Quaternion.Inverse(Quaternion.LookRotation(MC_AnimeKit.Flat(t.forward), Vector3.up));
            // Past four stands, the bakes only refresh every other frame.
            var refresh = Live <= 4 || (Time.frameCount % 2 == 0);
            var gs = GrowSize;
            // While rushing the body shakes in place and leans forward, toward what it is striking.
            Quaternion pose;
            if (Rushing)
                pose = Quaternion.Euler(20f + Mathf.Sin(Time.time * 31f) * 4f, Mathf.Sin(Time.time * 17f) * 9f, Mathf.Sin(Time.time * 23f) * 3f);
            else if (windArm >= 0 && Time.time < windUntil)
                pose = Quaternion.Euler(-10f, windArm == 0 ? 22f : -22f, 0f); // pulling the arm back to throw it
            else pose = newLook && (punchT[0] < 1f || punchT[1] < 1f) ? Quaternion.Euler(14f, 0, 0) : Quaternion.identity;
            foreach (var c in copies)
            {
                if (c.source == null || c.copy == null) continue;
                var st = c.source.transform;
                var o = pose * (rot * (st.position - t.position));
                c.copy.position = transform.position + transform.rotation * (o * gs);
                c.copy.rotation = transform.rotation * pose * (rot * st.rotation);
                // Baked copies take only the grow factor as scale, while static copies take the
                // source's world scale times it.
                if (c.baked != null)
                {
                    c.copy.localScale = Vector3.one * gs;
                    if (refresh && c.source is SkinnedMeshRenderer sk) sk.BakeMesh(c.baked);
                }
                else c.copy.localScale = st.lossyScale * gs;
            }
        }

        /// <summary>
        /// Runs after Update has moved the stand. It mirrors the figure, then tints the copies,
        /// template parts and rig renderers, scales the body and drives both fists and forearms.
        /// Rush trails and rig posing come last, so they read this frame's fist positions.
        /// </summary>
        void LateUpdate()
        {
            Mirror();
            var s = leaving ? Mathf.Lerp(1f, 1.25f, leaveT) : 1f;
            // the stand glows in its one colour with a slight flicker
            var flicker = .85f + Mathf.Sin(Time.time * 9f) * .1f;
            var c = preset.Colour;
            if (newLook)
            {
                // The new look: a darker tinted core, lit by the rim.
                var core = Color.Lerp(c, Color.black, .2f);
                // Colours are halved before going into _TintColor. The core alpha follows alpha
                // alone, while the rim and the old look also flicker between 75% and 95%.
                mpb.SetColor("_TintColor", new Color(core.r * .5f, core.g * .5f, core.b * .5f, .80f * alpha));
                var rimBlock = new MaterialPropertyBlock();
                var ac = Color.Lerp(preset.Accent, c, .4f);
                rimBlock.SetColor("_TintColor", new Color(ac.r * .5f, ac.g * .5f, ac.b * .5f, .22f * alpha * flicker));
                foreach (var r in rims) if (r != null) r.SetPropertyBlock(rimBlock);
            }
            else mpb.SetColor("_TintColor", new Color(c.r * .5f, c.g * .5f, c.b * .5f, .42f * alpha * flicker));
            foreach (var cp in copies)
                if (cp.rend != null)
                {
                    cp.rend.SetPropertyBlock(mpb);
                    // This relies on Mirror, called at the top of this method, having reset
                    // localScale this frame. Otherwise the scale would compound every frame,
                    // so it is skipped when Mirror had no owner rig to read.
                    if (leaving && owner != null && owner.mainRig != null) cp.copy.localScale *= s;
                }
            foreach (var r in unitParts) if (r != null) r.SetPropertyBlock(mpb);
            if (mih != null && body != null)
            {
                mihMpb.SetColor("_TintColor", new Color(.5f, .5f, .5f, .95f * alpha)); // white, so the parts keep their own shades
                foreach (var r in mih.Renderers) if (r != null) r.SetPropertyBlock(mihMpb);
                // Each frame this body's scale is set to GrowSize times the leaving swell.
                body.localScale = Vector3.one * GrowSize * s;
            }
            if (preset.Unit != null && body != null)
                body.localScale = Vector3.one * size * Mathf.Lerp(.2f, 1f, alpha) * s; // the figure grows in as it fades in, rather than popping in whole
            // Per arm, a punch outranks a wind-up, which outranks rest. strength is 1 only for the
            // first two, so an idle fist's tint alpha is 0 and it is invisible.
            for (int i = 0; i < 2; i++)
            {
                float strength = 0f;
                var rest = FistRest(i);
                if (punchT[i] < 1f)
                {
                    punchT[i] += Time.deltaTime / punchLen[i];
                    // k rises from 0 to 1 halfway through the punch and falls back to 0, so the
                    // fist reaches the target midway and then returns; punchT .25 gives k≈.71.
                    var k = Mathf.Sin(Mathf.Clamp01(punchT[i]) * Mathf.PI);
                    fist[i].position = Vector3.Lerp(rest, fistTarget[i], k);
                    strength = 1f;
                }
                else if (windArm == i && Time.time < windUntil)
                {
                    fist[i].position = rest - Fwd * .35f * size + Vector3.up * .08f * size;
                    strength = 1f;
                }
                else fist[i].position = rest;
                var col = MC_FxPlus.Hot(preset.Colour, .4f);
                var fb = new MaterialPropertyBlock();
                fb.SetColor("_TintColor", new Color(col.r * .5f, col.g * .5f, col.b * .5f, .85f * strength * alpha));
                fist[i].GetComponent<Renderer>().SetPropertyBlock(fb);
                if (forearm[i] != null)
                {
                    var sign = i == 0 ? -1f : 1f;
                    var sh = transform.TransformPoint(new Vector3(.24f * sign, .95f, .05f) * size);
                    var d = fist[i].position - sh;
                    var dist = d.magnitude;
                    // The forearm is laid out again only while the arm is active and longer than
                    // .05. Otherwise it keeps its last transform, but its alpha drops to 0.
                    if (strength > 0 && dist > .05f)
                    {
                        forearm[i].position = sh + d * .5f;
                        forearm[i].rotation = Quaternion.FromToRotation(Vector3.up, d / dist);
                        forearm[i].localScale = new Vector3(.13f * size, dist * .5f, .13f * size);
                        fist[i].rotation = Quaternion.LookRotation(d / dist, Vector3.up);
                    }
                    var ac = preset.Colour;
                    fb.SetColor("_TintColor", new Color(ac.r * .5f, ac.g * .5f, ac.b * .5f, .7f * strength * alpha));
                    forearm[i].GetComponent<Renderer>().SetPropertyBlock(fb);
                }
            }
            RushTrail();
            PoseMih();
        }

        readonly Vector3?[] mihHands = new Vector3?[2];
        /// <summary>
        /// Passes both fist positions to the rig as hand targets each frame, with a larger value
        /// (14 against 3) while either arm is punching.
        /// </summary>
        void PoseMih()
        {
            if (mih == null) return;
            mihHands[0] = fist[0].position;
            mihHands[1] = fist[1].position;
            bool punching = punchT[0] < 1f || punchT[1] < 1f;
            mih.Pose(mihHands, punching ? 14f : 3f, seed);
        }

        public Vector3 FistPos(int arm) { return fist[Mathf.Clamp(arm, 0, 1)].position; }

        /// <summary>
        /// Only baked meshes are destroyed; meshes shared from sources or templates are left alone.
        /// </summary>
        void OnDestroy()
        {
            foreach (var c in copies)
                if (c.baked != null) Destroy(c.baked);
        }
    }
}
