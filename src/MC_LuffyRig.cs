/*
 * Rebuilds each of the unit's limbs as a separate mesh that can be stretched and bent, and poses
 * it on request while the body's own limb is hidden. Get builds a chain lazily: it walks joints
 * from the limb rigidbody toward the hand, bakes every usable renderer's chain-bound triangles
 * into one straight frame where z runs along the limb, and splits them into arm and fist meshes.
 * Claim hands out a Stretch that holds either the chain's main proxy or a ghost extra, and each
 * Set goes through Pose, Deform and Fill to rewrite the proxy's vertices. Update releases
 * stretches that stopped being posed, springs freed main proxies back, fades afterimages and ends
 * the rim wash, while LateUpdate drives the squash bounce on the unit's scale. OnDestroy restores
 * the body's renderers and destroys the meshes, objects and per-rig material created here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // a second rigging of Luffy's limbs: the body's meshes are recomposed over n-joint chains that stretch, bend and get thinner toward the hand. the unit stays whole, the model and the DataHandler are never touched. Nika rides on it as squash and stretch

    public sealed class MC_LuffyRig : MonoBehaviour
    {
        /// <summary>
        /// when this is true, For returns null, so no rig is created or handed out through it.
        /// </summary>
        public static bool Classic { get { return MC_CombatHooks.On(MC_CombatHooks.LuffyClassicArms, false); } }
        /// <summary>
        /// length in seconds of the spring-back after a main stretch is freed; Update divides the
        /// remaining time by it, so its k runs from 1 down to 0.
        /// </summary>
        const float SettleTime = 0.18f;

        /// <summary>
        /// static scratch lists that Build fills per renderer through GetVertices and the like;
        /// every rig shares them, so one Build must finish before another uses them.
        /// </summary>
        static readonly List<Vector3> tv = new List<Vector3>();
        static readonly List<Vector3> tn = new List<Vector3>();
        static readonly List<Vector2> tuv = new List<Vector2>();
        static readonly List<Color> tc = new List<Color>();
        static readonly List<int> tt = new List<int>();

        /// <summary>
        /// assigned by For or Sever right after the component is added; every other method reads
        /// the unit through it.
        /// </summary>
        public DataHandler data;
        /// <summary>
        /// slots are filled lazily by Get, and a slot can hold a chain whose build failed.
        /// </summary>
        readonly Chain[] chains = new Chain[4];        // 0 left arm, 1 right arm, 2 left leg, 3 right leg
        /// <summary>
        /// stretches not yet released; Update walks it backwards because Release removes entries.
        /// </summary>
        readonly List<Stretch> live = new List<Stretch>();
        /// <summary>
        /// pool of afterimage objects; finished ones are deactivated rather than destroyed, so
        /// Snapshot can reuse them.
        /// </summary>
        readonly List<Snap> snaps = new List<Snap>();
        /// <summary>
        /// renderers that had washMat appended; while it is non-empty, Wash does not append again.
        /// </summary>
        readonly List<Renderer> washed = new List<Renderer>();
        /// <summary>
        /// one block shared by every tint and fade call, cleared before each use.
        /// </summary>
        MaterialPropertyBlock mpb;
        /// <summary>
        /// static, so ghost proxies and afterimages of all rigs share one material and differ only
        /// through property blocks.
        /// </summary>
        static Material ghostMat;
        /// <summary>
        /// static bake target for skinned meshes during Build.
        /// </summary>
        static Mesh scratch;

        Material washMat;
        /// <summary>
        /// all three are Time.time stamps.
        /// </summary>
        float washUntil, nikaUntil, nextBounce;
        /// <summary>
        /// squash state: sqBase is the scale when the bounce began, sqLast the scale Squash last
        /// wrote.
        /// </summary>
        bool squashing;
        float sqT0, sqLen, sqAmp;
        Vector3 sqBase, sqLast;

        /// <summary>
        /// returns the unit's existing rig or adds one; data is assigned only when the component is
        /// created here.
        /// </summary>
        public static MC_LuffyRig For(DataHandler d)
        {
            if (Classic || d == null || d.unit == null || !MC_PFx.Alive(d)) return null;
            var r = d.unit.GetComponent<MC_LuffyRig>();
            if (r == null) { r = d.unit.gameObject.AddComponent<MC_LuffyRig>(); r.data = d; }
            return r;
        }

        /// <summary>
        /// picks the chain whose root is nearer to near; if its main proxy is owned it takes the
        /// free partner, and if both are owned it uses a ghost extra on the nearer side. Returns
        /// null when neither chain builds, when extras are refused, or when that side already has
        /// six busy extras.
        /// </summary>
        public Stretch Claim(bool leg, Vector3 near, bool extraOk = true)
        {
            if (!MC_PFx.Alive(data)) return null;
            var c1 = Get(leg ? 2 : 0);
            var c2 = Get(leg ? 3 : 1);
            if (c1 == null && c2 == null) return null;
            // on equal distance the left chain wins because of the <=.
            var c = c1 == null ? c2 : c2 == null ? c1 : (Root(c1) - near).sqrMagnitude <= (Root(c2) - near).sqrMagnitude ? c1 : c2;
            var other = ReferenceEquals(c, c1) ? c2 : c1;
            Chain chain = null;
            if (c.owner == null) chain = c;
            else if (other != null && other.owner == null) chain = other;       // this hand is busy; use the free partner instead of doubling up on the busy side
            var s = new Stretch { rig = this, lastSet = Time.time };
            if (chain != null)
            {
                // the main proxy is made once per chain and then reused by every later owner.
                if (chain.main == null) chain.main = NewProxy(chain, false);
                // cancels a running settle so Update stops posing this proxy itself.
                chain.main.settleUntil = 0f;
                chain.owner = s;
                s.chain = chain; s.proxy = chain.main;
            }
            else
            {
                if (!extraOk) return null;
                Proxy p = null;                                                   // reuse a free extra on the busy side
                foreach (var e in c.extras) if (!e.busy) { p = e; break; }
                // no more than six extras exist per chain; a seventh claim while all are busy
                // fails.
                if (p == null) { if (c.extras.Count >= 6) return null; p = NewProxy(c, true); c.extras.Add(p); }
                s.chain = c; s.proxy = p; s.extra = true;
            }
            s.proxy.busy = true;
            // starting direction, horizontal from the main rig toward near; Pose falls back to it
            // when the target sits on the root.
            s.dir = Flat(near - data.mainRig.position);
            live.Add(s);
            // Bounce does nothing while a bounce is already running.
            if (MC_Luffy.GearOf(data) == 4 || Time.time < nikaUntil) Bounce(0.14f, 0.4f);
            if (MC_Luffy.GearOf(data) == 1) MC_Vfx.Burst(Root(s.chain), MC_Luffy.Steam, 4, 1.5f, 0.25f, 0.4f, -0.5f, 0.2f);
            return s;
        }

        /// <summary>
        /// drops the vertical part and normalizes; a vector with almost no horizontal length, such
        /// as (0, 5, 0), gives forward.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// marks the stretch released; extras vanish at once, while the main proxy only springs
        /// back if this stretch still owns its chain.
        /// </summary>
        void Free(Stretch s)
        {
            s.released = true;
            live.Remove(s);
            var p = s.proxy;
            if (s.extra)                                                          // extras just disappear
            {
                if (p != null) { p.busy = false; if (p.go != null) p.go.SetActive(false); }
                return;
            }
            var ch = s.chain;
            // only the stretch recorded as owner clears the chain, so releasing any other stretch
            // leaves it alone.
            if (ch == null || !ReferenceEquals(ch.owner, s)) return;
            ch.owner = null;
            // a visible proxy of a living unit starts the settle from the last posed length (at
            // least 0.01) and direction; otherwise the body limb comes back at once.
            if (p != null && p.go != null && p.go.activeSelf && MC_PFx.Alive(data))
            { p.settleUntil = Time.time + SettleTime; p.settleLen = Mathf.Max(0.01f, s.lastLen); p.settleDir = s.dir; }
            else EndSettle(ch);
        }

        /// <summary>
        /// stops the settle, frees and hides the main proxy, and gives the body back its own meshes
        /// and renderers.
        /// </summary>
        void EndSettle(Chain ch)
        { if (ch.main != null) { ch.main.settleUntil = 0f; ch.main.busy = false; if (ch.main.go != null) ch.main.go.SetActive(false); } SetHidden(ch, false); }

        // current unit scale against the scale the chain was baked at
        float Ratio(Chain ch)
        {
            // example: baked at a y scale of 1 and now at 2 gives 2; a scale at or below 0.0001
            // gives 1, and the result is held between 0.1 and 20.
            float s = (data != null && data.unit != null) ? data.unit.transform.lossyScale.y : 1f;
            return Mathf.Clamp(s > 0.0001f ? s / ch.bakeScale : 1f, 0.1f, 20f);
        }

        /// <summary>
        /// world anchor of the joint that ties the chain to a body outside it; without one, the
        /// first part's position, then the main rig's.
        /// </summary>
        Vector3 Root(Chain ch)
        {
            if (ch.rootJoint != null) return ch.rootJoint.transform.TransformPoint(ch.rootJoint.anchor);
            return ch.parts[0] != null ? ch.parts[0].position : data.mainRig.position;
        }

        /// <summary>
        /// falls back to the main rig when the unit has no torso.
        /// </summary>
        Transform Torso { get { return data.torso != null ? data.torso : data.mainRig.transform; } }

        /// <summary>
        /// measures root-to-target length, shows or hides the proxy by reach, deforms it and tints
        /// it; s.end receives the fist point Deform returns.
        /// </summary>
        void Pose(Stretch s, Vector3 to, float arc, float bend, float roll)
        {
            var ch = s.chain; var p = s.proxy;
            if (p.go == null) return;
            s.lastSet = Time.time;
            var root = Root(ch);
            var dv = to - root;
            var len = dv.magnitude;
            var d = len > 0.001f ? dv / len : s.dir;
            float ratio = Ratio(ch);
            float u = ch.L * ratio;
            // speed of the length change per second divided by 60 and held at 0 to 0.12; growing
            // 0.05 in a 1/60 s frame gives 0.05. The first call gives 0 because lastLen is -1.
            float speed = s.lastLen >= 0f && Time.deltaTime > 0f ? Mathf.Clamp(Mathf.Abs(len - s.lastLen) / Time.deltaTime / 60f, 0f, 0.12f) : 0f;
            // true only when the length grew since the previous call.
            bool released = s.lastLen >= 0f && len > s.lastLen;
            s.lastLen = len; s.dir = d;
            // the proxy shows only for a visible stretch that reaches at least 40 percent of full
            // reach, or swells past 0.3, or has a tip wider than 2.5 hand widths, or is an extra.
            // With a reach of 0.6, a target 0.2 away is under 0.24, so the body limb stays.
            if (s.hidden || !(len >= 0.4f * u || s.swell > 0.3f || s.tipWorld > ch.handW * ratio * 2.5f || s.extra))
            {
                if (p.go.activeSelf) p.go.SetActive(false);
                if (!s.extra) SetHidden(ch, false);
                s.end = to;
                return;
            }
            if (!p.go.activeSelf) p.go.SetActive(true);
            if (!s.extra) SetHidden(ch, true);
            // thickness stays between half and three times the rest shape
            s.end = Deform(p, ch, root, d, len, arc, bend, roll, Mathf.Clamp(s.thick, 0.5f, 3f), s.tipWorld, s.swell, speed);
            Tint(p, s);
            // only main stretches do this, only while growing and beyond 1.15 reaches; the last
            // chain body gets 30 units per second squared along the direction.
            if (!s.extra && released && len > u * 1.15f)                          // stretching past full reach pushes the tip along
            { var tip = ch.parts[ch.parts.Length - 1]; if (tip != null) tip.AddForce(d * 30f, ForceMode.Acceleration); }
        }

        /// <summary>
        /// lays the baked shape along dir: behind-root part unchanged, arm part from 0 to zf
        /// stretched by arm, fist part beyond zf scaled by tipMult, so the fist centre lands at
        /// len. Example: reach 1, zf 0.75, seg 0.25, tipMult 1, len 2 gives arm (2 - 0.125) / 0.75
        /// = 2.5, total 2.125, fist centre 1.875 + 0.125 = 2.
        /// </summary>
        Vector3 Deform(Proxy p, Chain ch, Vector3 root, Vector3 dir, float len, float arc, float bend, float roll, float thick, float tipWorld, float swell, float rip)
        {
            float ratio = Ratio(ch);
            float u = ch.L * ratio;
            float zf = Mathf.Max(0.01f, ch.zf * ratio);
            float seg = Mathf.Max(0.01f, u - zf);
            // 0.6 times tipWorld over the hand width, held at 1 to 12; tipWorld 0 gives 1, and 0.5
            // with a hand width of 0.1 gives 3.
            float tipMult = Mathf.Clamp(tipWorld * 0.6f / Mathf.Max(0.02f, ch.handW * ratio), 1f, 12f);
            float arm = Mathf.Max(0.25f, (len - 0.5f * seg * tipMult) / zf);            // stretch factor of the arm part, never below a quarter
            // thinning follows 1 over the root of the stretch: arm 4 gives 0.5, held at 0.45 to
            // 1.2.
            float fs = Mathf.Clamp(1f / Mathf.Sqrt(arm), 0.45f, 1.2f);
            float total = zf * arm + seg * tipMult;
            var up = Torso.up;
            // LookRotation needs an up that is not almost parallel to dir.
            if (Mathf.Abs(Vector3.Dot(dir, up)) > 0.95f) up = Torso.forward;
            var rot = Quaternion.LookRotation(dir, up) * Quaternion.Euler(0f, 0f, roll);
            p.tf.SetPositionAndRotation(root, rot);
            var inv = Quaternion.Inverse(rot);
            // the sideways axis comes from world up, not the torso; for an almost vertical dir it
            // becomes world right. Both axes are turned into proxy space so Fill can add them to
            // local vertices.
            var perp = Vector3.Cross(dir, Vector3.up);
            perp = perp.sqrMagnitude < 0.01f ? Vector3.right : perp.normalized;
            var upL = inv * Vector3.up;
            var sideL = inv * perp;
            // wob is the phase for the ripple and the side wiggle; jig grows with length up to
            // 0.05 at length 3.
            float wob = Time.time * 30f;
            float jig = Mathf.Min(1f, len / 3f) * 0.05f;
            Fill(ch.armRest, p.bufA, ratio, zf, arm, tipMult, fs, thick, swell, total, rip, upL, sideL, arc, bend, wob, jig);
            p.armM.SetVertices(p.bufA);
            if (p.fistM != null)
            {
                Fill(ch.fistRest, p.bufF, ratio, zf, arm, tipMult, fs, thick, swell, total, rip, upL, sideL, arc, bend, wob, jig);
                p.fistM.SetVertices(p.bufF);
            }
            // the middle of the fist, carried along the same arc
            float tip = zf * arm + 0.5f * seg * tipMult;
            // the arc and bend offsets follow a sine bump that is zero at the root and at the far
            // end, so the returned fist point bends with the mesh.
            float h = Mathf.Sin(Mathf.Clamp01(tip / total) * Mathf.PI);
            var off = upL * (arc * h) + sideL * (bend * h);
            return p.tf.TransformPoint(new Vector3(off.x, off.y, tip + off.z));
        }

        // stretches the rest shape: behind the root it stays, the arm part stretches and thins, the fist part grows with the tip
        static void Fill(List<Vector3> rest, List<Vector3> buf, float ratio, float zf, float arm, float tip, float thin, float thick, float swell, float total, float rip, Vector3 upL, Vector3 sideL, float arc, float bend, float wob, float jig)
        {
            // each rest vertex is scaled by ratio and placed by its baked z. With the numbers
            // above, z 0.3 maps to 0.75 and gets full thinning, since 0.3 is past 20 percent of zf
            // (0.15); z 0.9 in the fist maps to 1.875 + 0.15 = 2.025.
            int n = rest.Count;
            for (int k = 0; k < n; k++)
            {
                var r = rest[k] * ratio;
                float d = r.z;
                float z, t;
                // geometry behind the root keeps its z and only takes the thickness factor.
                if (d <= 0f) { z = d; t = thick; }
                else if (d < zf) { z = d * arm; float q = z / total; t = Mathf.Lerp(1f, thin, Mathf.Clamp01(d / (0.2f * zf))) * thick * (1f + swell * q * q); }
                else { z = zf * arm + (d - zf) * tip; t = tip * (1f + swell * 0.15f); }
                // rip ripples thickness along the limb and moves with wob.
                if (rip > 0f) t *= 1f + rip * Mathf.Sin(z * 8f - wob * 1.5f);
                float a = Mathf.Clamp01(z / total);
                float h = Mathf.Sin(a * Mathf.PI);
                // arc lifts and bend pushes sideways by the same bump, plus a wiggle of one full
                // sine along the limb scaled by jig.
                var off = upL * (arc * h) + sideL * (bend * h + Mathf.Sin(a * Mathf.PI * 2f + wob) * jig * h);
                // thickness scales the cross-section only; the z already carries the ratio.
                buf[k] = new Vector3(r.x * t + off.x, r.y * t + off.y, z + off.z);
            }
        }

        /// <summary>
        /// turns a colour into a multiply tint: within 0.12 summed difference of Skin gives white
        /// (no tint), a channel sum under 0.5 gives a fixed dark tone, near-white gives an
        /// overbright tone, and others sit 60 percent toward the colour, so (1, 0, 0) gives (1,
        /// 0.4, 0.4).
        /// </summary>
        static Color TintFor(Color c)
        {
            var sk = MC_Luffy.Skin;
            if (Mathf.Abs(c.r - sk.r) + Mathf.Abs(c.g - sk.g) + Mathf.Abs(c.b - sk.b) < 0.12f) return Color.white;
            if (c.r + c.g + c.b < 0.5f) return new Color(0.16f, 0.13f, 0.17f, 1f);            // near-black stays readable at this size
            if (c.r > 0.9f && c.g > 0.9f && c.b > 0.9f) return new Color(1.5f, 1.5f, 1.48f, 1f); // near-white gets brighter than the palette
            var t = Color.Lerp(Color.white, c, 0.6f); t.a = 1f; return t;
        }

        /// <summary>
        /// ghost proxies get one translucent colour with alpha 0.5 and a rim colour; solid proxies
        /// get per-material tints, with the fist taking endCol. The cached tintA and tintF start as
        /// (-1, 0, 0), which no colour equals, so the first call always applies.
        /// </summary>
        void Tint(Proxy p, Stretch s)
        {
            mpb = mpb ?? new MaterialPropertyBlock();
            if (p.ghost)
            {
                Color c = s.armCol;
                if (c == MC_Luffy.Skin) c = new Color(1f, 0.9f, 0.82f);   // the default skin colour shows as a warm white
                if (p.tintA != c)
                {
                    p.tintA = c;
                    mpb.Clear();
                    mpb.SetColor("_Color", new Color(c.r, c.g, c.b, 0.5f));
                    mpb.SetColor("_RimColor", Color.Lerp(c, Color.white, 0.7f));
                    p.armR.SetPropertyBlock(mpb);
                    if (p.fistR != null) p.fistR.SetPropertyBlock(mpb);
                }
                return;
            }
            Color col = TintFor(s.armCol);
            Color endCol = TintFor(s.endCol);
            if (p.tintA != col)
            {
                p.tintA = col;
                ApplyTint(p.armR, s.chain.armBase, col);
            }
            if (p.fistR != null && p.tintF != endCol)
            {
                p.tintF = endCol;
                ApplyTint(p.fistR, s.chain.fistBase, endCol);
            }
        }

        /// <summary>
        /// baseCols has one entry per material of the mesh, so the index also addresses the
        /// renderer's material slot.
        /// </summary>
        void ApplyTint(MeshRenderer r, Color[] baseCols, Color tint)
        {
            if (r == null) return;
            if (tint == Color.white)
            {
                // white removes the renderer-wide block and sets empty per-material blocks, so the
                // materials show their own colour.
                r.SetPropertyBlock(null);
                mpb.Clear();
                for (int i = 0; i < baseCols.Length; i++) r.SetPropertyBlock(mpb, i);
                return;
            }
            for (int i = 0; i < baseCols.Length; i++)
            {
                mpb.Clear();
                var b = baseCols[i];
                // the tint only scales rgb; the material's alpha stays
                mpb.SetColor("_Color", new Color(b.r * tint.r, b.g * tint.g, b.b * tint.b, b.a));
                r.SetPropertyBlock(mpb, i);
            }
        }

        /// <summary>
        /// the early return keeps a second hide from overwriting the saved enabled states.
        /// </summary>
        internal void SetHidden(Chain ch, bool hide)
        {
            if (ch.hidden == hide) return;
            ch.hidden = hide;
            for (int i = 0; i < ch.hideS.Count; i++)
            {
                var r = ch.hideS[i];
                if (r == null) continue;
                // a mesh is swapped only when it is still the one this chain expects, so a mesh
                // changed elsewhere is left in place.
                if (hide) { if (r.sharedMesh == ch.origM[i]) r.sharedMesh = ch.varM[i]; }
                else { if (r.sharedMesh == ch.varM[i]) r.sharedMesh = ch.origM[i]; }
            }
            for (int i = 0; i < ch.hideR.Count; i++)
            {
                var r = ch.hideR[i];
                if (r == null) continue;
                // each renderer's enabled state is recorded at hide time and restored on show.
                if (hide) { ch.hideRWas[i] = r.enabled; r.enabled = false; }
                else r.enabled = ch.hideRWas[i];
            }
        }

        // Luffy's limb comes off as its own object: the chain's meshes, hidden on the body and rebuilt along the limb's current direction
        public static GameObject Sever(DataHandler d, bool leg, bool left)
        {
            // unlike For, this ignores Classic and whether the unit is alive, and adds a rig if
            // there is none. It returns null if the chain fails to build, is owned by a stretch,
            // or has no parts.
            if (d == null || d.unit == null) return null;
            var me = d.unit.GetComponent<MC_LuffyRig>();
            if (me == null) { me = d.unit.gameObject.AddComponent<MC_LuffyRig>(); me.data = d; }
            // legs start at 2 and the right side adds 1, so a right leg is 3 and a left arm is 0.
            var ch = me.Get((leg ? 2 : 0) + (left ? 0 : 1));
            if (ch == null || ch.owner != null || ch.parts == null || ch.parts.Length == 0) return null;
            // a spring-back in progress is stopped before the limb is hidden.
            me.EndSettle(ch);
            me.SetHidden(ch, true);
            // afterwards Get returns null for this chain and the body part stays hidden, since
            // nothing shows it again.
            ch.ok = false;                  // once per chain: a second severing gets nothing
            var root = me.Root(ch);
            var tip = ch.parts[ch.parts.Length - 1];
            // points from the root to the last chain body; without one, or with no length, it
            // points down along the torso.
            var dir = tip != null ? tip.position - root : -me.Torso.up;
            if (dir.sqrMagnitude < 0.0001f) dir = -me.Torso.up;
            var up = Mathf.Abs(Vector3.Dot(dir.normalized, me.Torso.up)) > 0.95f ? me.Torso.forward : me.Torso.up;
            var go = new GameObject("MC_SeveredLimb");
            go.transform.SetPositionAndRotation(root, Quaternion.LookRotation(dir.normalized, up));
            // the baked meshes are in units of the bake scale, so the object is scaled by the
            // current ratio.
            go.transform.localScale = Vector3.one * me.Ratio(ch);
            // the chain's own source meshes are attached directly, with body materials and
            // shadows.
            Part(go.transform, ch.armSrc, ch.armMats, true);
            if (ch.fistSrc != null) Part(go.transform, ch.fistSrc, ch.fistMats, true);
            return go;
        }

        // full reach in world units
        public static float SeveredLength(DataHandler d, bool leg)
        {
            // reads the left slot, then the right, without building; with no rig or no chain
            // object it gives 0.6.
            var me = d != null && d.unit != null ? d.unit.GetComponent<MC_LuffyRig>() : null;
            var ch = me != null ? me.chains[leg ? 2 : 0] ?? me.chains[leg ? 3 : 1] : null;
            return ch != null ? ch.L * me.Ratio(ch) : 0.6f;
        }

        static Material GhostMat
        {
            get
            {
                // created once, from the bundled shader or the Sprites/Default fallback.
                if (ghostMat == null)
                    ghostMat = new Material(MC_FxMat.Bundled("UCPP/Afterimage") ?? Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
                return ghostMat;
            }
        }

        static Material[] GhostMats(int n)
        {
            // one shared ghost material per submesh, at least one.
            var m = new Material[Mathf.Max(1, n)];
            for (int i = 0; i < m.Length; i++) m[i] = GhostMat;
            return m;
        }

        /// <summary>
        /// copies the proxy's current vertex buffers into a pooled ghost mesh at the proxy's pose;
        /// fails when the proxy is not shown.
        /// </summary>
        bool Snapshot(Stretch s, Color col, float life)
        {
            var p = s.proxy;
            if (p.go == null || !p.go.activeSelf) return false;
            var ch = s.chain;
            Snap free = null, oldest = null;
            int mine = 0;
            foreach (var sn in snaps)
            {
                if (!ReferenceEquals(sn.chain, ch)) continue;
                mine++;
                // an inactive ghost of the same chain is reused first.
                if (!sn.go.activeSelf) { free = sn; break; }
                if (oldest == null || sn.born < oldest.born) oldest = sn;
            }
            if (free == null)
            {
                // at most ten per limb; past that the oldest ghost takes the new snapshot
                if (mine >= 10 && oldest != null) free = oldest;
                else
                {
                    free = new Snap { chain = ch, go = new GameObject("MC_LuffyAfterimage") };
                    // ghosts copy the chain's source meshes, so their triangles fit the proxy
                    // buffers written into them.
                    free.armM = Object.Instantiate(ch.armSrc);
                    free.armM.MarkDynamic();
                    free.armR = Part(free.go.transform, free.armM, GhostMats(free.armM.subMeshCount), false);
                    if (ch.fistSrc != null)
                    {
                        free.fistM = Object.Instantiate(ch.fistSrc);
                        free.fistM.MarkDynamic();
                        free.fistR = Part(free.go.transform, free.fistM, GhostMats(free.fistM.subMeshCount), false);
                    }
                    snaps.Add(free);
                }
            }
            // the buffers hold the last Fill output, which has the source mesh's vertex count.
            free.armM.SetVertices(p.bufA);
            if (free.fistM != null) free.fistM.SetVertices(p.bufF);
            free.go.transform.SetPositionAndRotation(p.tf.position, p.tf.rotation);
            free.go.SetActive(true);
            free.born = Time.time;
            // life is at least 0.05 s, which keeps Update's division safe.
            free.life = Mathf.Max(0.05f, life);
            // the default skin colour shows as a warm white
            free.col = col == MC_Luffy.Skin ? new Color(1f, 0.9f, 0.82f) : col;
            // starts at full strength; Update fades it from here.
            FadeSnap(free, 1f);
            return true;
        }

        void FadeSnap(Snap sn, float k)
        {
            mpb = mpb ?? new MaterialPropertyBlock();
            mpb.Clear();
            // alpha peaks at 0.55 and scales with k; the rim is the colour moved 70 percent toward
            // white.
            mpb.SetColor("_Color", new Color(sn.col.r, sn.col.g, sn.col.b, 0.55f * k));
            mpb.SetColor("_RimColor", Color.Lerp(sn.col, Color.white, 0.7f));
            sn.armR.SetPropertyBlock(mpb);
            if (sn.fistR != null) sn.fistR.SetPropertyBlock(mpb);
        }

        public static void GearTwoBody(DataHandler d, float life)
        {
            // does nothing when For gives no rig.
            var r = For(d);
            if (r == null) return;
            r.Wash(new Color(1f, 0.42f, 0.52f, 0.55f), life, 1.3f, 0.7f);
            // steam puffs at whichever hands and feet exist.
            foreach (var f in new[] { d.leftHand, d.rightHand, d.footLeft, d.footRight })
                if (f != null) MC_FxPlus.Puffs(f, MC_Luffy.Steam, life, 5f, 0.45f, 1.8f);
        }

        public static void NikaBody(DataHandler d, float secs)
        {
            var r = For(d);
            if (r == null) return;
            r.Wash(new Color(1f, 1f, 1f, 0.75f), secs, 0.5f, 1.1f);
            // the Nika window only ever lengthens; the first idle bounce comes one second later.
            r.nikaUntil = Mathf.Max(r.nikaUntil, Time.time + secs);
            r.nextBounce = Time.time + 1f;
        }

        /// <summary>
        /// needs the bundled rim shader; each call reconfigures the one wash material, so the
        /// latest colour wins and the end time takes the later of the two.
        /// </summary>
        void Wash(Color col, float secs, float power, float boost)
        {
            var sh = MC_FxMat.Bundled("UCPP/Rim");
            if (sh == null || data == null || data.unit == null) return;
            if (washMat == null) washMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            washMat.SetColor("_TintColor", col);
            washMat.SetFloat("_Power", power);
            washMat.SetFloat("_Boost", boost);
            washMat.SetFloat("_Flicker", 0.15f);
            // inflation scales with the unit's height scale but not below half: scale 2 gives
            // 0.016.
            washMat.SetFloat("_Inflate", 0.008f * Mathf.Max(0.5f, data.unit.transform.lossyScale.y));
            washUntil = Mathf.Max(washUntil, Time.time + secs);
            // the material is appended only on the first wash; later calls only change its
            // settings and time.
            if (washed.Count > 0) return;
            foreach (var r in data.unit.GetComponentsInChildren<Renderer>())
            {
                if (!Usable(r)) continue;
                var m = r.sharedMaterials;
                var list = new Material[m.Length + 1];
                m.CopyTo(list, 0);
                list[m.Length] = washMat;
                r.sharedMaterials = list;
                washed.Add(r);
            }
        }

        void EndWash()
        {
            // List.Remove drops the wash material once, leaving the renderer's other materials in
            // order.
            foreach (var r in washed)
            {
                if (r == null) continue;
                var l = new List<Material>(r.sharedMaterials);
                if (l.Remove(washMat)) r.sharedMaterials = l.ToArray();
            }
            washed.Clear();
        }

        public void Bounce(float amp, float secs)
        {
            // a running bounce is never restarted; the current local scale becomes the rest scale.
            if (squashing || data == null || data.unit == null) return;
            squashing = true;
            var t = data.unit.transform;
            sqBase = t.localScale; sqLast = sqBase;
            sqT0 = Time.time; sqLen = Mathf.Max(0.1f, secs); sqAmp = amp;
        }

        /// <summary>
        /// ends early if anything else changed the scale since the last write.
        /// </summary>
        void Squash()
        {
            var t = data.unit.transform;
            if ((t.localScale - sqLast).sqrMagnitude > 0.00000001f) { squashing = false; return; }
            float k = (Time.time - sqT0) / sqLen;
            // at the end the exact starting scale is written back.
            if (k >= 1f) { t.localScale = sqBase; squashing = false; return; }
            // a damped sine of 1.5 cycles that starts with a squash: amp 0.2 at k 1/6 gives w of
            // about -0.167, so height times 0.833 and width times 1.1.
            float w = -Mathf.Sin(k * Mathf.PI * 3f) * (1f - k) * sqAmp;
            var cur = new Vector3(sqBase.x * (1f - w * 0.6f), sqBase.y * (1f + w), sqBase.z * (1f - w * 0.6f));
            t.localScale = cur; sqLast = cur;
        }

        /// <summary>
        /// order per frame: release stale stretches, settle freed main proxies, fade afterimages,
        /// end the wash, then schedule idle bounces.
        /// </summary>
        void Update()
        {
            bool alive = MC_PFx.Alive(data);
            float now = Time.time;
            // walks backwards because Release removes from live.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var s = live[i];
                float stale = s.hidden ? 3f : 0.35f;                                // a hidden stretch may go unposed for longer
                // a dead unit or a lost proxy releases every stretch at once.
                if (!alive || s.proxy == null || s.proxy.go == null || now - s.lastSet > stale) s.Release();
            }
            foreach (var ch in chains)
            {
                // only free, successfully built main proxies with a settle time set are posed
                // here.
                if (ch == null || !ch.ok || ch.main == null || ch.main.settleUntil <= 0f || ch.owner != null) continue;
                var p = ch.main;
                if (!alive || now >= p.settleUntil || p.go == null) { EndSettle(ch); continue; }
                // k falls from 1 at release to 0 at the end.
                float k = (p.settleUntil - now) / SettleTime;
                var root = Root(ch);
                var tipP = ch.parts[ch.parts.Length - 1];
                // the released limb turns back toward where its tip body actually is
                var dir = tipP != null ? tipP.worldCenterOfMass - root : p.settleDir;
                // turns from the release direction at k 1 toward the tip body's actual direction
                // at k 0.
                var d = Vector3.Slerp(dir.normalized, p.settleDir, k);
                // k squared drives the blend, so at k 0.5 only a quarter of the released length
                // remains beyond rest reach.
                float len = Mathf.Lerp(ch.L * Ratio(ch), p.settleLen, k * k) * (1f + Mathf.Sin((1f - k) * Mathf.PI * 3f) * 0.12f * k);  // length springs back to rest with a small wobble
                // thickness pulses up to 15 percent and the ripple fades with k.
                Deform(p, ch, root, d, len, 0f, 0f, 0f, 1f + 0.15f * Mathf.Sin((1f - k) * Mathf.PI * 4f) * k, 0f, 0f, 0.08f * k);
            }

            for (int i = 0; i < snaps.Count; i++)
            {
                var sn = snaps[i];
                if (sn.go == null || !sn.go.activeSelf) continue;
                // alpha follows (1 - k) to the power 1.5; a finished ghost is deactivated for
                // reuse.
                float k = (now - sn.born) / sn.life;
                if (k >= 1f) sn.go.SetActive(false);
                else FadeSnap(sn, Mathf.Pow(1f - k, 1.5f));
            }
            // the wash ends on its time or when the unit is no longer alive.
            if (washed.Count > 0 && (now >= washUntil || !alive)) EndWash();
            if (alive && now < nikaUntil && now >= nextBounce)
            {
                // while Nika lasts, bounces come every 1.6 to 2.4 seconds.
                nextBounce = now + Random.Range(1.6f, 2.4f);
                Bounce(0.2f, 0.7f);
            }
        }

        void LateUpdate()
        {
            // runs after all Update calls, so the squash scale is written late in the frame.
            if (squashing && data != null && data.unit != null) Squash();
        }

        void OnDestroy()
        {
            // renderers are restored before the meshes they point to are destroyed.
            EndWash();
            foreach (var ch in chains)
            {
                if (ch == null) continue;
                SetHidden(ch, false);
                if (ch.main != null && ch.main.go != null) Object.Destroy(ch.main.go);
                if (ch.main != null) { if (ch.main.armM != null) Object.Destroy(ch.main.armM); if (ch.main.fistM != null) Object.Destroy(ch.main.fistM); }
                foreach (var p in ch.extras) { if (p.go != null) Object.Destroy(p.go); if (p.armM != null) Object.Destroy(p.armM); if (p.fistM != null) Object.Destroy(p.fistM); }
                foreach (var m in ch.varM) if (m != null) Object.Destroy(m);
                if (ch.armSrc != null) Object.Destroy(ch.armSrc);
                if (ch.fistSrc != null) Object.Destroy(ch.fistSrc);
            }
            foreach (var sn in snaps)
            {
                if (sn.go != null) Object.Destroy(sn.go);
                if (sn.armM != null) Object.Destroy(sn.armM);
                if (sn.fistM != null) Object.Destroy(sn.fistM);
            }
            if (washMat != null) Object.Destroy(washMat);
        }

        static MeshRenderer Part(Transform parent, Mesh mesh, Material[] mats, bool shadows)
        {
            // a child object that shows the given mesh as it is; solid parts cast and receive
            // shadows, ghosts do neither.
            var go = new GameObject("MC_LuffyLimbPart");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            return r;
        }

        Proxy NewProxy(Chain ch, bool ghost)
        {
            // each proxy owns dynamic copies of the source meshes and vertex buffers seeded with
            // the rest shape; it starts inactive.
            var p = new Proxy { ghost = ghost };
            p.go = new GameObject(ghost ? "MC_LuffyLimbGhost" : "MC_LuffyLimb");
            p.tf = p.go.transform;
            p.armM = Object.Instantiate(ch.armSrc);
            p.armM.MarkDynamic();
            p.armR = Part(p.tf, p.armM, ghost ? GhostMats(p.armM.subMeshCount) : ch.armMats, !ghost);
            // the buffer matches the mesh's vertex count, as SetVertices requires.
            p.bufA = new List<Vector3>(ch.armRest);
            if (ch.fistSrc != null)
            {
                p.fistM = Object.Instantiate(ch.fistSrc);
                p.fistM.MarkDynamic();
                p.fistR = Part(p.tf, p.fistM, ghost ? GhostMats(p.fistM.subMeshCount) : ch.fistMats, !ghost);
                p.bufF = new List<Vector3>(ch.fistRest);
            }
            p.go.SetActive(false);
            return p;
        }

        Chain Get(int i)
        {
            var ch = chains[i];
            // slots 2 and 3 are legs, even slots the left side.
            if (ch == null) ch = chains[i] = new Chain { leg = i >= 2, left = i % 2 == 0 };
            if (!ch.tried)
            {
                ch.tried = true;
                // tried is set first, so a failing build is never retried; the exception only
                // leaves ok false and logs a warning.
                try { Build(ch); }
                catch (System.Exception e) { ch.ok = false; Debug.LogWarning("UC++ : Luffy rig (" + (ch.leg ? "leg" : "arm") + "): " + e.Message); }
            }
            return ch.ok ? ch : null;
        }

        static bool Usable(Renderer r)
        {
            // skips disabled or inactive renderers, particles, lines, trails, this rig's own
            // objects, weapons and googly eyes.
            return r != null && r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)
                && !(r is LineRenderer) && !(r is TrailRenderer) && !r.gameObject.name.StartsWith("MC_")
                && r.GetComponentInParent<Weapon>() == null && r.GetComponentInParent<GooglyEye>() == null;
        }

        static bool ConnectedTo(Rigidbody r, Rigidbody to)
        {
            // true when any joint on r connects to the given body.
            foreach (var j in r.GetComponents<Joint>())
                if (j != null && j.connectedBody == to) return true;
            return false;
        }

        // the anchor of the joint between child and parent, in world terms; falls back to the child's position
        static Vector3 JointPoint(Rigidbody child, Rigidbody parent)
        {
            // the child's own joint is checked before the parent's.
            foreach (var j in child.GetComponents<Joint>())
                if (j != null && j.connectedBody == parent) return child.transform.TransformPoint(j.anchor);
            foreach (var j in parent.GetComponents<Joint>())
                if (j != null && j.connectedBody == child) return parent.transform.TransformPoint(j.anchor);
            return child.position;
        }

        void Build(Chain ch)
        {
            // a local copy, so the lambdas below read the same data.
            var data = this.data;
            var armT = ch.leg ? (ch.left ? data.legLeft : data.legRight) : (ch.left ? data.leftArm : data.rightArm);
            // the chain starts at the torso and the hand is at its end
            var endT = ch.leg ? (ch.left ? data.footLeft : data.footRight) : (ch.left ? data.leftHand : data.rightHand);
            var arm = armT != null ? armT.GetComponent<Rigidbody>() : null;
            var hand = endT != null ? endT.GetComponent<Rigidbody>() : null;
            // with no limb body, the chain starts at the hand.
            if (arm == null) arm = hand;
            // returning here leaves ok false, so Get gives null.
            if (arm == null || data.allRigs == null || data.allRigs.AllRigs == null) return;
            var body = new List<Rigidbody>();
            // weapon bodies are never part of a limb.
            foreach (var r in data.allRigs.AllRigs)
                if (r != null && r.GetComponentInParent<Weapon>() == null) body.Add(r);
            var parts = new List<Rigidbody> { arm };
            var cur = arm;
            // adds up to four bodies, so a chain has at most five parts. Each step takes an unused
            // body jointed to the current one, preferring the hand and otherwise the last match in
            // list order.
            for (int step = 0; step < 4; step++)
            {
                Rigidbody next = null;
                foreach (var r in body)
                {
                    if (parts.Contains(r) || !ConnectedTo(r, cur)) continue;
                    next = r;
                    if (r == hand) break;                                        // prefer the hand end
                }
                if (next == null) break;
                parts.Add(next);
                cur = next;
            }
            if (parts.Count == 1 && hand != null && hand != arm) parts.Add(hand);// no joints found: the declared pair stands alone
            int np = parts.Count;
            ch.parts = parts.ToArray();
            ch.rootJoint = null;
            // the first joint on the first part that links to a body outside the chain; Root uses
            // its anchor.
            foreach (var j in arm.GetComponents<Joint>())
                if (j != null && j.connectedBody != null && !parts.Contains(j.connectedBody)) { ch.rootJoint = j; break; }
            var J = new Vector3[np];                                              // chain pivot in world space
            J[0] = Root(ch);
            // J[k] is the joint between part k and the part before it.
            for (int k = 1; k < np; k++) J[k] = JointPoint(parts[k], parts[k - 1]);
            var dir = new Vector3[np];                                            // each segment's world direction, root toward the tip
            var h = new float[np];
            var segLen = new float[np];
            for (int k = 0; k < np; k++)
            {
                // the last segment has no next joint; its length is twice the distance from its
                // pivot to its centre of mass, so 0.1 gives 0.2.
                var e = k < np - 1 ? J[k + 1] - J[k] : (parts[k].worldCenterOfMass - J[k]) * 2f;
                // a segment with no length borrows the previous direction, or down along the
                // torso.
                if (e.sqrMagnitude < 0.000001f) e = k > 0 ? dir[k - 1] : -Torso.up;
                segLen[k] = e.magnitude; dir[k] = e.normalized;
                // h is the length before each segment: lengths 0.3 and 0.25 give 0, 0.3 and 0.55.
                h[k] = k == 0 ? 0f : h[k - 1] + segLen[k - 1];
            }
            // bakes use the torso frame, so they stay put through rotation of the whole figure
            var up = Torso.up;
            if (Mathf.Abs(Vector3.Dot(dir[0], up)) > 0.95f) up = Torso.forward;
            var rot = Quaternion.LookRotation(dir[0], up);
            var wr = new Quaternion[np];
            // each segment gets its own frame, rot turned from the first direction to its own;
            // inverting it and adding h unfolds the bent limb onto one straight z axis.
            for (int k = 0; k < np; k++) wr[k] = Quaternion.FromToRotation(dir[0], dir[k]) * rot;
            var inv = new Quaternion[np];
            for (int k = 0; k < np; k++) inv[k] = Quaternion.Inverse(wr[k]);

            // every body transform maps to its index in parts, or -1 for bodies outside the chain.
            var map = new Dictionary<Transform, int>();
            foreach (var r in body) map[r.transform] = parts.IndexOf(r);
            var unitRoot = data.unit.transform;
            // walks up the parents to the nearest mapped body; failing that, takes the body
            // closest by position.
            System.Func<Transform, int> bind = t =>
            {
                for (var u = t; u != null && u != unitRoot; u = u.parent)
                {
                    int idx;
                    if (map.TryGetValue(u, out idx)) return idx;
                }
                int best = -1; float bd = float.MaxValue;
                foreach (var r in body) { float dd = (r.position - t.position).sqrMagnitude; if (dd < bd) { bd = dd; best = parts.IndexOf(r); } }
                return best;
            };
            // finds the closest chain segment by point-to-segment distance, but gives -1 when a
            // body outside the chain has a closer centre of mass.
            System.Func<Vector3, int> bindPoint = w =>
            {
                int best = -1; float bd = float.MaxValue;
                for (int k = 0; k < np; k++)
                {
                    var a = J[k]; var seg = dir[k] * segLen[k];
                    // u is the projection onto the segment, held to 0 to 1, so points beyond
                    // either end measure to that end.
                    float u = Mathf.Clamp01(Vector3.Dot(w - a, seg) / Mathf.Max(0.000001f, seg.sqrMagnitude));
                    float dd = (a + seg * u - w).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = k; }
                }
                foreach (var r in body)
                {
                    if (parts.Contains(r)) continue;
                    float dd = (r.worldCenterOfMass - w).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = -1; }
                }
                return best;
            };

            var posV = new List<Vector3>();
            var normV = new List<Vector3>();
            var uvV = new List<Vector2>();
            var colV = new List<Color>();
            var slotMat = new List<Material>();
            var slotTris = new List<List<int>>();
            if (scratch == null) scratch = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            foreach (var r in data.unit.GetComponentsInChildren<Renderer>())
            {
                if (!Usable(r)) continue;
                Mesh src, read;
                Matrix4x4 pose;
                int[] bind0;
                var sk = r as SkinnedMeshRenderer;
                if (sk != null)                                                   // the current pose is baked; bone weights pick the chain segment
                {
                    src = sk.sharedMesh;
                    if (src == null) continue;
                    var bones = sk.bones;
                    var map0 = new int[bones.Length];
                    bool any = false;
                    // map0 turns each bone into a chain index; any records whether at least one
                    // bone lies on the chain.
                    for (int i = 0; i < bones.Length; i++) { map0[i] = bones[i] != null ? bind(bones[i]) : -1; any |= map0[i] >= 0; }
                    // bone weights can only be read from a readable mesh; otherwise vertices bind by position
                    BoneWeight[] bw = null;
                    try { bw = src.isReadable ? src.boneWeights : null; } catch (System.Exception) { bw = null; }
                    bool weighted = bw != null && bw.Length == src.vertexCount && bones.Length > 0;
                    if (weighted && !any) continue;                               // skinned to nothing on the body
                    sk.BakeMesh(scratch);
                    read = scratch;
                    // baked vertices are placed with the renderer's position and rotation only.
                    pose = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                    read.GetVertices(tv);
                    bind0 = new int[tv.Count];
                    // weighted vertices take the chain index of their first bone, with an invalid
                    // bone giving -1; unweighted meshes bind each vertex by its world position.
                    for (int k = 0; k < tv.Count; k++)
                        bind0[k] = weighted && k < bw.Length
                            ? (bw[k].boneIndex0 >= 0 && bw[k].boneIndex0 < map0.Length ? map0[bw[k].boneIndex0] : -1)
                            : bindPoint(pose.MultiplyPoint3x4(tv[k]));
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>();
                    src = mf != null ? mf.sharedMesh : null;
                    if (src == null || !src.isReadable) continue;
                    // a plain mesh binds wholly to one part and is used only when its nearest
                    // mapped ancestor is a chain body.
                    int rb = bind(r.transform);
                    bool live = false;
                    for (var t = r.transform; t != null && t != unitRoot; t = t.parent)
                    { int idx; if (map.TryGetValue(t, out idx)) { live = idx >= 0; break; } }
                    if (rb < 0 || !live) continue;
                    read = src;
                    pose = r.transform.localToWorldMatrix;
                    read.GetVertices(tv);
                    bind0 = new int[tv.Count];
                    for (int k = 0; k < bind0.Length; k++) bind0[k] = rb;
                }
                read.GetNormals(tn);
                read.GetUVs(0, tuv);
                read.GetColors(tc);
                int n = tv.Count;
                // normals, UVs and colours are used only when their counts match the vertices.
                bool hasN = tn.Count == n, hasU = tuv.Count == n, hasC = tc.Count == n;
                var newIdx = new int[n];
                for (int k = 0; k < n; k++) newIdx[k] = -1;
                var mats = r.sharedMaterials;
                int subs = read.subMeshCount;
                // keptAll turns true once any triangle is kept; anyRead stays true only while no
                // triangle is dropped.
                bool keptAll = false, anyRead = true;
                var hideTris = new List<int>[subs];
                for (int s = 0; s < subs; s++)
                {
                    read.GetTriangles(tt, s);
                    hideTris[s] = new List<int>(tt.Count);
                    int ch0 = -1;
                    for (int t = 0; t + 2 < tt.Count; t += 3)
                    {
                        int a = tt[t], b0 = tt[t + 1], c0 = tt[t + 2];
                        int ba = bind0[a], bb = bind0[b0], bc = bind0[c0];
                        // a triangle goes to the limb when at least two of its three vertices bind
                        // to the chain.
                        int sp = (ba >= 0 ? 1 : 0) + (bb >= 0 ? 1 : 0) + (bc >= 0 ? 1 : 0);
                        // dropped triangles are collected for the body's copy of the mesh.
                        if (sp < 2) { hideTris[s].Add(a); hideTris[s].Add(b0); hideTris[s].Add(c0); anyRead = false; continue; }
                        keptAll = true;
                        // each contributing submesh opens one slot with its material, clamped to
                        // the last material.
                        if (ch0 < 0)
                        {
                            var m = mats.Length != 0 ? mats[Mathf.Min(s, mats.Length - 1)] : null;
                            ch0 = slotMat.Count;
                            slotMat.Add(m);
                            slotTris.Add(new List<int>());
                        }
                        // an unbound vertex takes the lowest chain index of its triangle; 99 never
                        // wins because two vertices are bound, so bindings (2, -1, 1) give 1.
                        int seg = Mathf.Max(0, Mathf.Min(ba >= 0 ? ba : 99, Mathf.Min(bb >= 0 ? bb : 99, bc >= 0 ? bc : 99)));
                        foreach (int i in new[] { a, b0, c0 })
                        {
                            // a vertex shared by several triangles is added once.
                            if (newIdx[i] < 0)
                            {
                                int bi = bind0[i] >= 0 ? bind0[i] : seg;
                                bi = Mathf.Clamp(bi, 0, np - 1);
                                var w = pose.MultiplyPoint3x4(tv[i]);
                                // the world point moves into its segment's frame and is pushed
                                // along z by that segment's offset.
                                var rp = inv[bi] * (w - J[bi]);
                                rp.z += h[bi];
                                newIdx[i] = posV.Count;
                                posV.Add(rp);
                                // normals turn with the same segment rotation.
                                normV.Add(hasN ? (inv[bi] * pose.MultiplyVector(tn[i])).normalized : Vector3.up);
                                uvV.Add(hasU ? tuv[i] : Vector2.zero);
                                colV.Add(hasC ? tc[i] : Color.white);
                            }
                            slotTris[ch0].Add(newIdx[i]);
                        }
                    }
                }
                // renderers with nothing on the chain are left untouched.
                if (!keptAll) continue;
                // a mesh-filter part, or a skinned mesh that belongs wholly to the chain, is switched off; a shared skinned mesh gets a copy without the chain's triangles
                if (sk == null || anyRead)
                {
                    // hidden by disabling; its enabled state is kept for SetHidden.
                    ch.hideR.Add(r);
                    ch.hideRWas.Add(r.enabled);
                }
                else if (src.isReadable)
                {
                    // the copy keeps only the triangles not taken by the limb, so hiding swaps in
                    // a body with a gap where the limb was.
                    var var = Object.Instantiate(src);
                    var.name = src.name + " (MC_LuffyHidden)";
                    var.hideFlags = HideFlags.HideAndDontSave;
                    for (int s = 0; s < subs && s < var.subMeshCount; s++) var.SetTriangles(hideTris[s], s);
                    ch.hideS.Add(sk);
                    ch.origM.Add(src);
                    ch.varM.Add(var);
                }
            }
            // with under eight vertices or no slot, the hide lists are undone and ok stays false.
            if (posV.Count < 8 || slotMat.Count == 0)
            {
                foreach (var v in ch.varM) Object.Destroy(v);
                ch.varM.Clear(); ch.hideS.Clear(); ch.origM.Clear();
                ch.hideR.Clear(); ch.hideRWas.Clear();
                return;
            }
            // full is the largest baked z, at least 0.05.
            float full = 0.05f;
            foreach (var r in posV) full = Mathf.Max(full, r.z);
            // the fist is the last stretch of the chain, between 15 and 30 percent of its length
            float zf = full - Mathf.Clamp(full - h[np - 1], 0.15f * full, 0.3f * full);
            float maxR = 0f;
            // widest distance from the limb axis within the fist part.
            foreach (var r in posV) if (r.z >= zf) maxR = Mathf.Max(maxR, Mathf.Sqrt(r.x * r.x + r.y * r.y));
            ch.L = full; ch.zf = zf;
            ch.handW = Mathf.Clamp(maxR * 2f, 0.04f, 1.5f);
            // the scale at bake time, which Ratio compares against.
            ch.bakeScale = Mathf.Max(0.0001f, data.unit.transform.lossyScale.y);
            var armTris = new List<List<int>>();
            var fistTris = new List<List<int>>();
            for (int s = 0; s < slotTris.Count; s++)
            {
                var at = new List<int>(); var ft = new List<int>();
                var slot = slotTris[s];
                for (int t = 0; t + 2 < slot.Count; t += 3)
                {
                    // a triangle goes to the fist only when all three vertices lie at or beyond
                    // zf.
                    var l = posV[slot[t]].z >= zf && posV[slot[t + 1]].z >= zf && posV[slot[t + 2]].z >= zf ? ft : at;
                    l.Add(slot[t]); l.Add(slot[t + 1]); l.Add(slot[t + 2]);
                }
                armTris.Add(at); fistTris.Add(ft);
            }
            // both meshes draw from the same vertex pool and each keeps only the vertices it uses.
            ch.armSrc = MakeMesh(armTris, slotMat, posV, normV, uvV, colV, out ch.armMats, out ch.armRest, out ch.armBase);
            ch.fistSrc = MakeMesh(fistTris, slotMat, posV, normV, uvV, colV, out ch.fistMats, out ch.fistRest, out ch.fistBase);
            // when every triangle fell in the fist, the fist mesh serves as the arm.
            if (ch.armSrc == null && ch.fistSrc != null)
            {
                ch.armSrc = ch.fistSrc; ch.armMats = ch.fistMats; ch.armRest = ch.fistRest; ch.armBase = ch.fistBase;
                ch.fistSrc = null;
            }
            ch.ok = ch.armSrc != null;
        }

        static Mesh MakeMesh(List<List<int>> slotTris, List<Material> slotMat, List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<Color> cols, out Material[] mats, out List<Vector3> rest, out Color[] baseCols)
        {
            // compacts the shared pool into one mesh; slots without triangles are dropped, and
            // null comes back when none remain.
            mats = null; rest = null; baseCols = null;
            // remap only the vertices these triangles use
            var idx = new int[verts.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = -1;
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var map = new List<Vector2>();
            var cl = new List<Color>();
            var tris = new List<List<int>>();
            var mm = new List<Material>();
            for (int s = 0; s < slotTris.Count; s++)
            {
                var src = slotTris[s];
                if (src.Count == 0) continue;
                var nt = new List<int>(src.Count);
                foreach (var i in src)
                {
                    if (idx[i] < 0)
                    {
                        idx[i] = pos.Count;
                        pos.Add(verts[i]); nrm.Add(norms[i]); map.Add(uvs[i]); cl.Add(cols[i]);
                    }
                    nt.Add(idx[i]);
                }
                tris.Add(nt); mm.Add(slotMat[s]);
            }
            if (tris.Count == 0) return null;
            var mesh = new Mesh { name = "MC_LuffyLimb", hideFlags = HideFlags.HideAndDontSave };
            // past 65000 vertices the mesh switches to 32-bit indices.
            if (pos.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, map);
            mesh.SetColors(cl);
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++) mesh.SetTriangles(tris[s], s);
            mesh.RecalculateBounds();
            mats = mm.ToArray();
            baseCols = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
                baseCols[i] = mats[i] != null && mats[i].HasProperty("_Color") ? mats[i].color : Color.white;
            // the compacted positions become the rest shape Fill reads.
            rest = pos;
            return mesh;
        }

        /// <summary>
        /// per-limb build result and state; L, zf and handW are filled by Build in bake units, and
        /// Ratio scales them.
        /// </summary>
        internal sealed class Chain
        {
            public bool leg, left, tried, ok;
            public Rigidbody[] parts;
            public Joint rootJoint;
            public List<Vector3> armRest, fistRest;
            public Mesh armSrc, fistSrc;
            public Material[] armMats, fistMats;
            public Color[] armBase, fistBase;
            public float L, zf, handW;
            public float bakeScale = 1f;
            public bool hidden;
            /// <summary>
            /// the stretch holding the main proxy; null while free.
            /// </summary>
            public Stretch owner;
            public Proxy main;
            /// <summary>
            /// hideR and hideRWas are parallel by index.
            /// </summary>
            public readonly List<Renderer> hideR = new List<Renderer>();
            public readonly List<bool> hideRWas = new List<bool>();
            /// <summary>
            /// hideS, origM and varM are parallel by index: renderer, its original mesh and its
            /// copy with a gap.
            /// </summary>
            public readonly List<SkinnedMeshRenderer> hideS = new List<SkinnedMeshRenderer>();
            public readonly List<Mesh> origM = new List<Mesh>();
            public readonly List<Mesh> varM = new List<Mesh>();
            public readonly List<Proxy> extras = new List<Proxy>();
        }

        /// <summary>
        /// one deformable copy of a chain: its object, mesh copies and vertex buffers, plus settle
        /// data and cached tints.
        /// </summary>
        internal sealed class Proxy
        {
            public GameObject go;
            public Transform tf;
            public MeshRenderer armR, fistR;
            public Mesh armM, fistM;
            public List<Vector3> bufA, bufF;
            public bool ghost, busy;
            public float settleUntil, settleLen;
            public Vector3 settleDir;
            /// <summary>
            /// (-1, 0, 0) matches no real tint, so the first Tint always applies.
            /// </summary>
            public Color tintA = new Color(-1f, 0f, 0f), tintF = new Color(-1f, 0f, 0f);
        }

        /// <summary>
        /// one pooled afterimage tied to the chain it was taken from.
        /// </summary>
        sealed class Snap
        {
            public Chain chain;
            public GameObject go;
            public MeshRenderer armR, fistR;
            public Mesh armM, fistM;
            public float born, life;
            public Color col;
        }

        /// <summary>
        /// the handle Claim returns; unless Set is called again within 0.35 s (3 s while hidden),
        /// Update releases it.
        /// </summary>
        public sealed class Stretch
        {
            internal MC_LuffyRig rig;
            internal Chain chain;
            internal Proxy proxy;
            internal bool extra, hidden;
            internal bool released;
            /// <summary>
            /// lastLen -1 means not posed yet.
            /// </summary>
            internal float lastLen = -1f, lastSet;
            internal Vector3 dir = Vector3.forward, end;
            /// <summary>
            /// Pose keeps thick between 0.5 and 3.
            /// </summary>
            public float thick = 1f;
            public Color armCol = MC_Luffy.Skin;
            public Color endCol = MC_Luffy.Skin;
            // fling shaping: a bigger fist and a swelling arm; left at zero the limb keeps its solid shape
            public float tipWorld, swell;

            /// <summary>
            /// false after release, which makes Set, Hide and Afterimage do nothing.
            /// </summary>
            public bool Alive { get { return !released && rig != null && proxy != null; } }
            public bool IsLeg { get { return chain != null && chain.leg; } }
            /// <summary>
            /// the fist centre of the last pose, or the raw target while the proxy was not shown.
            /// </summary>
            public Vector3 End { get { return end; } }
            public Vector3 Dir { get { return dir; } }

            public void Set(Vector3 to, float arc = 0f, float bend = 0f, float roll = 0f)
            {
                if (!Alive) return;
                rig.Pose(this, to, arc, bend, roll);
            }

            /// <summary>
            /// hides the proxy and gives the body limb back without releasing the claim.
            /// </summary>
            public void Hide()
            {
                if (!Alive || hidden) return;
                hidden = true;
                proxy.go.SetActive(false);
                if (!extra) rig.SetHidden(chain, false);
            }

            /// <summary>
            /// only clears the flag; the proxy shows again on the next Set.
            /// </summary>
            public void Show() { hidden = false; }
            /// <summary>
            /// a second call is ignored because released is already set.
            /// </summary>
            public void Release() { if (rig != null && !released) rig.Free(this); }

            // a snapshot of the current deformed pose, fading on its own clock
            public bool Afterimage(Color col, float life)
            { return Alive && rig.Snapshot(this, col, life); }
        }
    }
}
