using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // BODY-SCALING — reshape the tabber (limbs, torso, head, wobble) over time through pure
    // Unity: scale each part's Transform, scale its rigidbody's mass with it, hold its joints'
    // anchors, and undo it all on request.
    //
    // Layers stack. Several things can reshape the same tabber at once, each as its own named
    // layer with its own fade-in/hold/fade-out, and they compose multiplicatively. What you see
    // is the product of every layer that is currently asking, so a layer that leaves fades out
    // while the rest carry on. The envelopes ease elastically (see Elastic).
    public sealed class MC_Reshape : MonoBehaviour
    {
        public enum Part
        {
            Head, Torso, Hips,
            UpperArmL, UpperArmR, LowerArmL, LowerArmR, HandL, HandR,
            ThighL, ThighR, ShinL, ShinR, FootL, FootR
        }

        /// <summary>
        /// Must equal the number of Part values, because every per-part array is sized by it.
        /// </summary>
        public const int N = 15;

        /// <summary>A reusable reshape: how much each part is asked to change (as per-part
        /// length/girth multipliers, axis-relative), its stat modifiers, and how clumsy it makes
        /// the wearer. Build once, Apply to anyone.</summary>
        public sealed class Shape
        {
            public string Name = "Shape";
            public string Tip = "";

            /// <summary>x = length along the part's own axis, y = girth (thickness) around it.
            /// 1 everywhere = untouched.</summary>
            public readonly Vector2[] k = new Vector2[N];

            public float move = 1f;    // movement speed multiplier
            public float attack = 0f;  // attack speed, added
            public float clumsy = 0f;  // 0..1, chance of stumbling while the layer holds
            public float wobble = .05f;// amplitude of the idle wobble added on top

            public Shape() { for (int i = 0; i < N; ++i) k[i] = Vector2.one; }

            public Shape(string name, string tip) : this() { Name = name; Tip = tip; }

            public Shape P(Part p, float length, float girth) { k[(int)p] = new Vector2(length, girth); return this; }
            /// <summary>
            /// Relies on each right-hand part directly following its left-hand part in Part.
            /// </summary>
            public Shape B(Part left, float length, float girth)
            {
                k[(int)left] = new Vector2(length, girth);
                k[(int)left + 1] = new Vector2(length, girth);
                return this;
            }
            /// <summary>
            /// Sets the upper and lower arms. Hands keep their current values.
            /// </summary>
            public Shape Arms(float length, float girth) { return B(Part.UpperArmL, length, girth).B(Part.LowerArmL, length, girth); }
            /// <summary>
            /// Sets thighs and shins. Feet keep their current values.
            /// </summary>
            public Shape Legs(float length, float girth) { return B(Part.ThighL, length, girth).B(Part.ShinL, length, girth); }
            public Shape Stats(float moveMul, float attackAdd, float clumsiness, float jiggle = .05f)
            {
                move = moveMul; attack = attackAdd; clumsy = clumsiness; wobble = jiggle;
                return this;
            }
        }

        /// <summary>One entry in the stack: a shape, its own envelope, and how long it holds its
        /// shape at full strength.</summary>
        public sealed class Layer
        {
            public string id;
            public Shape shape;
            public float start, until;        // fade-in begins at start; leaves on its own when until passes
            public float strength = 1f;       // 1 = as written, 0 = recorded but not applied
            public float fadeIn = .6f, fadeOut = .5f; // seconds
            public float wobble;              // idle wobble amplitude
            public float wobbleHz = 3.2f;     // and how fast it wobbles

            /// <summary>
            /// Can go above 1 or below 0 while easing.
            /// </summary>
            internal float w;                 // current weight; overshoots while easing in and out
            internal float endAt = -1f;       // >= 0 once it has been asked to leave

            public bool Ending { get { return endAt >= 0f; } }
        }

        public DataHandler data;

        readonly List<Layer> layers = new List<Layer>();
        readonly List<Slot> slots = new List<Slot>();
        readonly List<Slot>[] map = new List<Slot>[N];
        readonly List<JointRec> joints = new List<JointRec>();
        readonly float[] phase = new float[N];
        readonly Dictionary<Transform, Slot> byT = new Dictionary<Transform, Slot>();

        /// <summary>No-op shape (everything 1x) used when only the wobble should play.</summary>
        static readonly Shape Neutral = new Shape("Neutral", "");

        // Every instance still reshaped, so the end of a battle can restore them all.
        // Registered in For; taken off in RestoreNow.
        static readonly List<MC_Reshape> live = MC_BattleReset.Track(new List<MC_Reshape>());
        bool bound, restored, dirty, dying, destroying;
        float nextStumble;

        // ---------------- public entry points ----------------

        /// <summary>Add — or retune — the layer named <paramref name="id"/> on this tabber. Spawning
        /// while it is already leaving counts as asking again, so it fades back in from where the
        /// fade-out had got to rather than jumping to full strength.</summary>
        public static Layer Apply(DataHandler d, string id, Shape shape, float seconds,
                                  float strength = 1f, float fadeIn = .6f, float fadeOut = .5f,
                                  float wobble = -1f)
        {
            MC_Reshape r = For(d);
            if (r == null || shape == null) return null;
            Layer l = r.Find(id);
            if (l == null)
            {
                l = new Layer { id = id };
                r.layers.Add(l);
                l.start = Time.time;
            }
            else if (l.Ending)
            {
                // Pick the envelope up where the fade-out had got to rather than restarting it.
                l.start = Time.time - l.fadeIn * Mathf.Clamp01(l.w);
            }
            l.shape = shape;
            l.strength = Mathf.Clamp(strength, 0f, 2.5f);
            // Keeps a small minimum because the envelopes divide by both fade times.
            l.fadeIn = Mathf.Max(0.02f, fadeIn);
            l.fadeOut = Mathf.Max(0.02f, fadeOut);
            // Zero or negative seconds means the layer holds until End, death, or battle end.
            l.until = seconds > 0f ? Time.time + seconds : float.MaxValue;
            l.wobble = wobble >= 0f ? wobble : shape.wobble;
            // Clearing the leave mark makes an ending layer live again.
            l.endAt = -1f;
            return l;
        }

        /// <summary>Ask the layer <paramref name="id"/> to leave: it fades back out and its parts
        /// return to their real size. Safe to call when it is not there.</summary>
        public static void End(DataHandler d, string id)
        {
            MC_Reshape r = Get(d);
            Layer l = r != null ? r.Find(id) : null;
            // Only the first call stamps the leave time, so repeated calls do not restart the
            // fade-out.
            if (l != null && !l.Ending) l.endAt = Time.time;
        }

        /// <summary>Is that layer currently on this tabber (and not already leaving)?</summary>
        public static bool Has(DataHandler d, string id)
        {
            MC_Reshape r = Get(d);
            Layer l = r != null ? r.Find(id) : null;
            return l != null && !l.Ending;
        }

        /// <summary>A brief wobble pop at the given strength.</summary>
        public static void Jiggle(DataHandler d, float amp, float seconds)
        {
            // Neutral changes no proportions, so only the wobble plays. The fade-out is at least
            // .1 s or 60% of the duration: .5 s gives .3 s.
            Layer l = Apply(d, "jiggle", Neutral, seconds, 1f, .04f, Mathf.Max(.10f, seconds * .6f), amp);
            if (l != null) l.wobbleHz = 5.5f;
        }

        /// <summary>Restore a tabber's true proportions and forget every layer.</summary>
        public static void Restore(DataHandler d)
        {
            Get(d)?.RestoreNow();
        }

        /// <summary>Battle ended: unwind everything still reshaped.</summary>
        public static void RestoreAll()
        {
            // Walks backwards because RestoreNow removes each instance from live.
            for (int i = live.Count - 1; i >= 0; --i)
                if (live[i] != null) live[i].RestoreNow();
            live.Clear();
        }

        /// <summary>The transform of a body part, preferring one with a rigidbody; falls back to
        /// the main rig.</summary>
        public static Transform PartTransform(DataHandler d, Part p)
        {
            MC_Reshape r = For(d);
            if (r == null)
            {
                return d != null && d.mainRig != null ? d.mainRig.transform : null;
            }
            List<Slot> list = r.map[(int)p];
            if (list != null)
            {
                foreach (Slot s in list)
                {
                    if (s.rb != null) return s.t;
                }
                // When no slot of the part has a rigidbody, the first registered transform is
                // used.
                if (list.Count > 0 && list[0].t != null) return list[0].t;
            }
            return d.mainRig.transform;
        }

        public static MC_Reshape Get(DataHandler d)
        {
            return d != null && d.unit != null ? d.unit.GetComponent<MC_Reshape>() : null;
        }

        /// <summary>The shared reshape component for <paramref name="d"/> — fetched if present,
        /// otherwise attached and bound to that tabber's body (safe to call any number of times).</summary>
        public static MC_Reshape For(DataHandler d)
        {
            if (!MC_PFx.Alive(d) || d.unit == null) return null;
            MC_Reshape r = d.unit.GetComponent<MC_Reshape>();
            // A restored component is finished and is never reused, so a fresh one is added and
            // bound.
            if (r != null && !r.restored) return r;
            r = d.unit.gameObject.AddComponent<MC_Reshape>();
            r.data = d;
            if (!r.Bind()) { Destroy(r); return null; }
            live.Add(r);
            // The battle-end handler is subscribed once for all instances.
            if (!hooked) { hooked = true; MC_Hooks.BattleEnded += RestoreAll; }
            return r;
        }
        static bool hooked;

        // ---------------- internals ----------------

        Layer Find(string id)
        {
            for (int i = 0; i < layers.Count; ++i)
                if (layers[i].id == id) return layers[i];
            return null;
        }

        static bool ConnectedTo(Rigidbody a, Rigidbody b)
        {
            foreach (Joint j in a.GetComponents<Joint>())
                if (j != null && j.connectedBody == b) return true;
            foreach (Joint j in b.GetComponents<Joint>())
                if (j != null && j.connectedBody == a) return true;
            return false;
        }

        /// <summary>The limb's rigidbodies in order from <paramref name="upT"/> towards
        /// <paramref name="endT"/>, following joints through at most three further links.</summary>
        static List<Rigidbody> Chain(DataHandler d, Transform upT, Transform endT, List<Rigidbody> body)
        {
            var links = new List<Rigidbody>();
            Rigidbody up = upT != null ? upT.GetComponent<Rigidbody>() : null;
            Rigidbody end = endT != null ? endT.GetComponent<Rigidbody>() : null;
            // Without a start body the chain is just the end body, or empty.
            if (up == null) { if (end != null) links.Add(end); return links; }
            links.Add(up);
            Rigidbody at = up;
            // Stops at the end body or after three further links, so a chain holds at most four
            // bodies.
            for (int guard = 0; guard < 3 && at != end; ++guard)
            {
                Rigidbody next = null;
                foreach (Rigidbody r in body)
                    if (!links.Contains(r) && r != d.mainRig && ConnectedTo(r, at) && !IsCore(d, r))
                    {
                        next = r;
                        if (r == end) break;  // reached the limb's end body: stop here
                    }
                if (next == null) break;
                links.Add(next);
                at = next;
            }
            // When the walk found no link, the end body is still added so the limb has a start and
            // an end.
            if (links.Count == 1 && (end != null) && end != up) links.Add(end);
            return links;
        }

        static bool IsCore(DataHandler d, Rigidbody r)
        {
            Transform t = r.transform;
            return t == d.torso || t == d.head || (d.hip != null && r == d.hip);
        }

        static Transform Tf(Component c) { return c != null ? c.transform : null; }

        /// <summary>Register one scalable transform, first call fixing its local axis (the axis
        /// most aligned with the part's direction, so the part stretches along itself rather than
        /// around a world axis it might not line up with).</summary>
        Slot Add(Part p, Transform t, Vector3 worldDir)
        {
            if (t == null) return null;
            Slot s;
            // Only the first registration of a transform fixes its axis and base scale. Later
            // parts that share the transform reuse them and ignore their own direction.
            if (!byT.TryGetValue(t, out s))
            {
                s = new Slot { t = t, baseScale = t.localScale, rb = t.GetComponent<Rigidbody>() };
                // World-up when no usable direction is given.
                Vector3 u = t.InverseTransformDirection(worldDir.sqrMagnitude > 1e-6f ? worldDir.normalized : Vector3.up);
                float ax = Mathf.Abs(u.x), ay = Mathf.Abs(u.y), az = Mathf.Abs(u.z);
                // The largest component of the local direction picks the axis, with ties going to
                // x and then y. (0.1, -0.9, 0.3) gives axis 1.
                s.axis = ax >= ay && ax >= az ? 0 : (ay >= az ? 1 : 2);
                byT[t] = s;
                slots.Add(s);
            }
            List<Slot> l = map[(int)p];
            if (l == null) map[(int)p] = l = new List<Slot>(2);
            if (!l.Contains(s)) l.Add(s);
            return s;
        }

        static Vector3 Dir(Rigidbody from, Rigidbody to, Vector3 fallback)
        {
            if (from == null || to == null || from == to) return fallback;
            Vector3 d = to.worldCenterOfMass - from.worldCenterOfMass;
            return d.sqrMagnitude > 1e-5f ? d : fallback;
        }

        void Limb(List<Rigidbody> ch, Part upper, Part lower, Part end,
                  Transform boneUp, Transform boneEnd, Vector3 fallback)
        {
            if (ch.Count == 0) return;
            Rigidbody first = ch[0], last = ch[ch.Count - 1];
            // With exactly two bodies, mid is the last body, so that transform serves both the
            // lower part and the end part.
            Rigidbody mid = ch.Count >= 3 ? ch[1] : last;            // upper/lower divider when there are three rigs
            // The fallback passed in is -up, so limbs with too few bodies stretch downward from
            // the torso.
            Vector3 dUp = Dir(first, ch.Count >= 2 ? ch[1] : null, fallback);
            Vector3 dEnd = Dir(first, last, dUp);
            Add(upper, first.transform, dUp);
            Add(upper, boneUp, dUp);                                 // the bone body carries this part too
            if (ch.Count >= 2)
            {
                Add(lower, mid.transform, dEnd);
                Add(end, last.transform, dEnd);
                Add(end, boneEnd, dEnd);
                if (mid == last) Add(lower, boneEnd, dEnd);          // two-rig limb: the end bone also carries the lower part
            }
        }

        bool Bind()
        {
            DataHandler d = data;
            if (d == null || d.unit == null || d.mainRig == null || d.allRigs == null || d.allRigs.AllRigs == null) return false;
            try
            {
                UnitRig rig = d.unit.GetComponentInChildren<UnitRig>();

                // The body = every rigidbody that has no Weapon parent.
                var body = new List<Rigidbody>();
                foreach (Rigidbody r in d.allRigs.AllRigs)
                    if (r != null && r.GetComponentInParent<global::Weapon>() == null) body.Add(r);

                Transform hip = d.hip != null ? d.hip.transform : null;
                Vector3 up = d.head != null && hip != null ? d.head.position - hip.position : Vector3.up;
                if (up.sqrMagnitude < 1e-4f) up = Vector3.up;

                // --- body ---
                Add(Part.Head, d.head, up);
                Add(Part.Torso, d.torso, up);
                Add(Part.Hips, hip, up);
                if (rig != null)
                {
                    Add(Part.Head, rig.m_head != null ? rig.m_head.parent : null, up);   // the head bone's parent
                    Add(Part.Torso, Tf(rig.m_torso), up);
                    Add(Part.Hips, Tf(rig.m_waist), up);
                }

                // --- limbs: the rigidbody chain walked from the start body until the limb's
                //     last body is met, plus the rig's bones at either end. ---
                Limb(Chain(d, d.leftArm, d.leftHand, body),
                     Part.UpperArmL, Part.LowerArmL, Part.HandL,
                     rig != null ? Tf(rig.m_armLeft) : null, rig != null ? Tf(rig.m_wristLeft) : null, -up);
                Limb(Chain(d, d.rightArm, d.rightHand, body),
                     Part.UpperArmR, Part.LowerArmR, Part.HandR,
                     rig != null ? Tf(rig.m_armRight) : null, rig != null ? Tf(rig.m_wristRight) : null, -up);
                Limb(Chain(d, d.legLeft, d.footLeft, body),
                     Part.ThighL, Part.ShinL, Part.FootL,
                     rig != null ? Tf(rig.m_legLeft) : null, rig != null ? Tf(rig.m_footLeft) : null, -up);
                Limb(Chain(d, d.legRight, d.footRight, body),
                     Part.ThighR, Part.ShinR, Part.FootR,
                     rig != null ? Tf(rig.m_legRight) : null, rig != null ? Tf(rig.m_footRight) : null, -up);

                if (slots.Count == 0) return false;

                // Lineage: every slot among a transform's parents (up to the unit), nearest first.
                // The nearest one's scale is divided out of the slot's own in LateUpdate, so each part ends up
                // at exactly its own shape.
                var chain = new List<Slot>();
                foreach (Slot s in slots)
                {
                    chain.Clear();
                    // The walk stops at the unit's parent, so the unit's own transform counts as
                    // an ancestor if it is registered.
                    for (Transform pt = s.t.parent; pt != null && pt != d.unit.transform.parent; pt = pt.parent)
                        if (byT.TryGetValue(pt, out Slot anc)) chain.Add(anc);
                    s.anc = chain.ToArray();
                }

                // --- joints: every joint on the unit or its held weapons that touches a scaled
                //     rigidbody; record its anchors so Seat can hold them. ---
                var bodyRs = new HashSet<Rigidbody>();
                foreach (Slot s in slots) if (s.rb != null) bodyRs.Add(s.rb);
                var all = new List<Joint>(GetComponentsInChildren<Joint>(true));
                global::WeaponHandler wh = GetComponentInChildren<global::WeaponHandler>();
                if (wh != null)
                {
                    if (wh.rightWeapon != null) all.AddRange(wh.rightWeapon.GetComponentsInChildren<Joint>(true));
                    if (wh.leftWeapon != null) all.AddRange(wh.leftWeapon.GetComponentsInChildren<Joint>(true));
                }
                var seen = new HashSet<Joint>();
                foreach (Joint j in all)
                {
                    // The weapon joints may also turn up in the unit's children, so each joint is
                    // recorded once.
                    if (j == null || !seen.Add(j)) continue;
                    Rigidbody r = j.GetComponent<Rigidbody>();
                    bool connected = j.connectedBody != null && bodyRs.Contains(j.connectedBody);
                    if (!bodyRs.Contains(r) && !connected) continue;
                    var rec = new JointRec { j = j, a = j.anchor, ca = j.connectedAnchor, auto = j.autoConfigureConnectedAnchor };
                    // With automatic configuration on, Unity would recompute the connected anchor
                    // itself. The recorded value is written back here, and the original setting is
                    // put back in RestoreNow.
                    j.autoConfigureConnectedAnchor = false;     // taking over the connected anchor ourselves (see Seat)
                    j.connectedAnchor = rec.ca;
                    joints.Add(rec);
                }

                // Random per-part phases keep the parts from wobbling in lockstep.
                for (int i = 0; i < N; ++i) phase[i] = UnityEngine.Random.value * Mathf.PI * 2f;
                bound = true;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("UC++ : reshape bind failed: " + ex.Message);
                return false;
            }
        }

        // ---------------- the shared actor ----------------

        /// <summary>Elastic ease from 0 to 1: it swings past 1 and settles there like a rubber
        /// band.</summary>
        static float Elastic(float x)
        {
            // Outside 0..1 the value is exactly 0 or 1. Inside, the swing decays as 2^(-9x).
            if (x <= 0f) return 0f;
            if (x >= 1f) return 1f;
            return Mathf.Pow(2f, -9f * x) * Mathf.Sin((x * 9f - 0.75f) * (Mathf.PI * 2f / 3f)) * .8f + 1f;
        }

        void LateUpdate()
        {
            if (!bound || restored) return;
            if (data == null || data.unit == null) { RestoreNow(); return; }

            float now = Time.time;

            // A dead tabber: fade every layer out quickly so the ragdoll settles at its real size.
            if (!dying && data.Dead)
            {
                dying = true;
                foreach (Layer l in layers)
                {
                    if (!l.Ending) l.endAt = now;
                    l.fadeOut = Mathf.Min(l.fadeOut, .3f);
                }
            }

            // --- advance every layer's envelope, retiring the finished ones ---
            float wobbleAmp = 0f, wobbleHz = 3.2f, clumsiness = 0f;
            for (int i = layers.Count - 1; i >= 0; --i)
            {
                Layer l = layers[i];
                // An expired layer starts its fade-out on this frame.
                if (!l.Ending && now >= l.until) l.endAt = now;
                if (l.Ending)
                {
                    float t = (now - l.endAt) / l.fadeOut;
                    if (t >= 1f) { layers.RemoveAt(i); continue; }
                    // Never rise above where the layer was when it started leaving.
                    float back = Mathf.Max(l.w, 1e-4f);
                    // Once leaving, the weight never rises above the previous frame's value, apart
                    // from the 1e-4 floor. Elastic overshoots 1, so 1 - Elastic(t) can dip below
                    // zero and the weight can briefly go negative.
                    l.w = Mathf.Min(back, 1f - Elastic(t));
                    // Snaps to zero in the last 2% of the fade-out so no trace of the layer
                    // remains before it is removed.
                    if (t > .98f) l.w = 0f;
                }
                else
                {
                    l.w = Elastic((now - l.start) / l.fadeIn);
                }
                // The weight can overshoot above 1 or go below 0, so wobble and clumsiness read
                // its clamped magnitude.
                float visible = Mathf.Clamp01(Mathf.Abs(l.w));
                // the strongest wobble sets both the amplitude and the pace
                if (l.wobble * visible > wobbleAmp) { wobbleAmp = l.wobble * visible; wobbleHz = l.wobbleHz; }
                // Strength above 1 does not raise the stumble chance.
                clumsiness = Mathf.Max(clumsiness, l.shape.clumsy * visible * Mathf.Clamp01(l.strength));
            }

            // When no layer is left the component restores the tabber and removes itself.
            if (layers.Count == 0) { RestoreNow(); return; }   // nothing is asking any more

            // --- compose every layer's shape onto the parts, multiplicatively ---
            for (int i = 0; i < slots.Count; ++i) slots[i].f = Vector3.one;
            float wPhase = now * wobbleHz * Mathf.PI * 2f;
            for (int p = 0; p < N; ++p)
            {
                List<Slot> list = map[p];
                if (list == null || list.Count == 0) continue;
                float length = 1f, girth = 1f;
                for (int k = 0; k < layers.Count; ++k)
                {
                    Layer l = layers[k];
                    Vector2 kk = l.shape.k[p];
                    float w = l.w * l.strength;
                    // Each layer contributes 1 + (k - 1) * weight * strength, and the layers
                    // multiply. Lengths of 1.5 and 2 at full weight give 3. A length of 1.5 at
                    // weight .5 gives 1.25. Overshoot pushes past the target for a moment.
                    length *= 1f + (kk.x - 1f) * w;
                    girth *= 1f + (kk.y - 1f) * w;
                }
                if (wobbleAmp > 0f)
                {
                    float sway = Mathf.Sin(wPhase + phase[p]) * wobbleAmp;
                    // With amplitude .05 at the peak, girth is 1.05x and length .97x.
                    girth *= 1f + sway;          // thicker as it breathes in...
                    length *= 1f - sway * .6f;   // ...shorter, keeping its look
                }
                // The product of stacked layers is bounded to .15 to 4 on each part.
                length = Mathf.Clamp(length, .15f, 4f);
                girth = Mathf.Clamp(girth, .15f, 4f);

                for (int s = 0; s < list.Count; ++s)
                {
                    Slot sl = list[s];
                    Vector3 m = new Vector3(girth, girth, girth);
                    // Only the slot's own axis takes the length. The other two axes take the
                    // girth.
                    m[sl.axis] = length;
                    // A transform registered under two parts, such as the end body of a two-body
                    // limb, gets the product of both parts' factors.
                    sl.f = Vector3.Scale(sl.f, m);
                }
            }
            for (int s = 0; s < slots.Count; ++s)
            {
                Slot sl = slots[s];
                if (sl.t == null) continue;
                Vector3 local = sl.f;
                for (int i = 0; i < Mathf.Min(1, sl.anc.Length); ++i)
                {
                    Vector3 a = sl.anc[i].f;
                    // Dividing out the nearest registered ancestor's composed factor cancels the scale
                    // that Unity passes down through parents, so each part keeps only its own
                    // shape. If the torso's f is (1.2,1.2,1.2) and the arm's is (1,1,1), the arm
                    // gets 1/1.2 ≈ 0.83 locally and stays its real size. Divisors are held at .05
                    // or more.
                    local = new Vector3(local.x / Mathf.Max(.05f, a.x), local.y / Mathf.Max(.05f, a.y), local.z / Mathf.Max(.05f, a.z));
                }
                sl.t.localScale = Vector3.Scale(sl.baseScale, local);
                Vector3 du = sl.f - sl.seated;   // vs. what Seat last made the joints answer to
                // Seat runs in FixedUpdate only while some slot has drifted more than 1.5% on any
                // axis from what the joints last answered to.
                if (Mathf.Abs(du.x) > .015f || Mathf.Abs(du.y) > .015f || Mathf.Abs(du.z) > .015f) dirty = true;   // still moving
            }

            // --- clumsy layers make you stumble ---
            if (clumsiness > .01f && !data.Dead && now >= nextStumble)
            {
                // A stumble is rolled every .9 to 1.8 seconds, with the chance equal to the
                // clumsiness.
                nextStumble = now + UnityEngine.Random.Range(.9f, 1.8f);
                if (UnityEngine.Random.value < clumsiness)
                {
                    Vector3 side = UnityEngine.Random.insideUnitSphere; side.y = 0f;
                    MC_UnitOps.Impulse(data, side.normalized * (2.5f + 2f * clumsiness) + Vector3.up * .6f);
                }
            }
        }

        void FixedUpdate()
        {
            if (!bound || restored || !dirty) return;
            Seat();
        }

        /// <summary>Make the physics answer to the parts as they now are: each rigidbody's mass
        /// follows its part's size, and the recorded joint anchors are applied again.</summary>
        void Seat()
        {
            dirty = false;
            for (int i = 0; i < slots.Count; ++i)
            {
                Slot s = slots[i];
                s.seated = s.f;
                if (s.rb == null) continue;
                // Mass factor: square root of the volume scale, clamped.
                float f = Mathf.Clamp(Mathf.Sqrt(Mathf.Abs(s.f.x * s.f.y * s.f.z)), .5f, 1.8f);
                if (Mathf.Abs(f - s.massF) > .01f)
                {
                    // Divides out the previous factor before applying the new one, so the base
                    // mass can always be recovered by dividing by massF.
                    s.rb.mass = s.rb.mass / s.massF * f;
                    s.massF = f;
                }
            }
            for (int i = 0; i < joints.Count; ++i)
            {
                JointRec r = joints[i];
                if (r.j == null) continue;
                r.j.anchor = r.a;
                r.j.connectedAnchor = r.ca;
            }
        }

        void RestoreNow()
        {
            // This guard also stops the second pass when Destroy leads into OnDestroy.
            if (restored) return;
            restored = true;
            layers.Clear();
            try
            {
                foreach (Slot s in slots)
                {
                    if (s.t != null) s.t.localScale = s.baseScale;
                    // Undoes the mass factor the same way Seat applied it.
                    if (s.rb != null && s.massF != 1f) { s.rb.mass = s.rb.mass / s.massF; s.massF = 1f; }
                }
                foreach (JointRec r in joints)
                {
                    if (r.j == null) continue;
                    r.j.anchor = r.a;
                    r.j.connectedAnchor = r.ca;
                    r.j.autoConfigureConnectedAnchor = r.auto;
                }
            }
            catch (Exception ex) { Debug.LogWarning("UC++ : reshape restore failed: " + ex.Message); }
            live.Remove(this);
            // Destroy is not called again from inside OnDestroy.
            if (!destroying && this != null) Destroy(this);
        }

        void OnDestroy()
        {
            destroying = true;
            if (!restored) RestoreNow();
        }

        // ---------------- per-transform state ----------------

        sealed class Slot
        {
            public Transform t;
            public Rigidbody rb;
            public Vector3 baseScale;
            public Slot[] anc;                        // ancestral lineage, nearest first
            public int axis = 1;                      // local axis the part stretches along (default: y)
            /// <summary>
            /// Product of every part's factor for this transform on the current frame.
            /// </summary>
            public Vector3 f = Vector3.one;
            public Vector3 seated = Vector3.one;      // the scale the joints last answered to (see Seat)
            public float massF = 1f;
        }

        struct JointRec
        {
            public Joint j;
            public Vector3 a, ca;
            public bool auto;
        }
    }
}
