/*
 * Draws a short-lived line effect on its own GameObject with a LineRenderer. Make builds a
 * straight segment from a to b, and Poly builds a path through a list of points. Both factories
 * fill the shared fields, start the renderer disabled with both ends on the first point, and leave
 * the animation to Update. Each frame, Update advances age unless the freeze hook holds it. Once
 * the delay has passed, it grows the line, may retract its tail, fades and thins it, and destroys
 * the object when its life ends.
 */
using UnityEngine;

namespace GarneNo
{
    /// <summary>A line effect that grows, optionally retracts and fades over its life; <c>outFrac</c> is the
    /// share of the life it takes to fade.</summary>
    public class MC_LookLine : MonoBehaviour
    {
        internal LineRenderer lr;
        internal float outFrac = 0.6f;
        internal Vector3 a, b;
        internal Vector3[] pts;
        internal Color head, tail;
        internal float width, life, grow, retractAt, retractTime, delay;
        internal float age;
        /// <summary>Recorded at build and handed to the freeze hook so the effect can be paused.</summary>
        internal DataHandler owner = MC_KitRunner.Owner;

        /// <summary>
        /// The width curve falls back to MC_Redo.Taper when shape is null, and the material flag is
        /// the negation of MC_Redo.Ink for the head colour.
        /// </summary>
        private static LineRenderer NewLine(Color c, float width, AnimationCurve shape)
        {
            GameObject go = new GameObject("MC_LookLine");
            MC_Hooks.TagFx?.Invoke(go);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.SoftLine, !MC_Redo.Ink(c));
            lr.textureMode = LineTextureMode.Stretch;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.widthCurve = shape != null ? shape : MC_Redo.Taper;
            lr.widthMultiplier = width;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        public static MC_LookLine Make(Vector3 a, Vector3 b, Color head, Color tail, float width, float life, float grow,
            float retractAt, float retractTime, AnimationCurve shape, float delay = 0f)
        {
            LineRenderer lr = NewLine(head, width, shape);
            // Both ends start on a, so nothing shows before Update begins growing the line toward
            // b.
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, a);
            MC_LookLine m = lr.gameObject.AddComponent<MC_LookLine>();
            m.lr = lr;
            m.a = a;
            m.b = b;
            m.head = head;
            m.tail = tail;
            m.width = width;
            // The 0.05 s floor keeps life nonzero, because Update divides by it for the fade and
            // width.
            m.life = Mathf.Max(0.05f, life);
            m.grow = grow;
            m.retractAt = retractAt;
            m.retractTime = retractTime;
            m.delay = delay;
            lr.enabled = false;
            MC_FxBudget.Track(lr.gameObject);
            return m;
        }

        /// <summary>
        /// pts must hold at least one point, since pts[0] is read at once. The retract fields and
        /// delay stay zero, because the path branch of Update never retracts.
        /// </summary>
        public static MC_LookLine Poly(Vector3[] pts, Color c, float width, float life, float grow, AnimationCurve shape, float outFrac)
        {
            LineRenderer lr = NewLine(c, width, shape);
            lr.positionCount = 2;
            lr.SetPosition(0, pts[0]);
            lr.SetPosition(1, pts[0]);
            MC_LookLine m = lr.gameObject.AddComponent<MC_LookLine>();
            m.lr = lr;
            m.a = pts[0];
            m.pts = pts;
            m.head = c;
            m.tail = c;
            m.width = width;
            m.life = Mathf.Max(0.05f, life);
            m.grow = grow;
            m.outFrac = Mathf.Clamp(outFrac, 0.05f, 1f);
            lr.enabled = false;
            // Only effects shorter than 3 s, judged by the unclamped life, are handed to the
            // budget tracker.
            if (life < 3f)
            {
                MC_FxBudget.Track(lr.gameObject);
            }
            return m;
        }

        internal void Update()
        {
            // The check runs before age is advanced, so a frozen effect neither ages nor expires.
            if (MC_Hooks.FxFrozen != null && MC_Hooks.FxFrozen(owner, a, null)) return;
            // With timeScale at 0, the effect still runs at a quarter of real time, for example
            // 0.016 s unscaled gives 0.004 s.
            age += Mathf.Max(Time.deltaTime, Time.unscaledDeltaTime * 0.25f);
            float t = age - delay;
            if (t >= life)
            {
                Destroy(gameObject);
                return;
            }

            if (t < 0f) return;
            lr.enabled = true;
            // This is a cubic ease-out. With grow 0.2 and t 0.1, reach is 1 - 0.5³ = 0.875. A grow
            // of zero or less shows the full line at once.
            float reach = grow > 0f ? 1f - Mathf.Pow(1f - Mathf.Clamp01(t / grow), 3f) : 1f;
            if (pts == null)
            {
                // The tail eases in quadratically from retractAt over retractTime and is capped at
                // the head, so the segment never inverts. A retractTime of zero means no
                // retraction.
                float g = retractTime > 0f ? Mathf.Clamp01((t - retractAt) / retractTime) : 0f;
                g *= g;
                lr.SetPosition(0, Vector3.Lerp(a, b, Mathf.Min(g, reach)));
                lr.SetPosition(1, Vector3.Lerp(a, b, reach));
            }
            else
            {
                int n = pts.Length;
                // For example, with 4 points and reach 0.5, f is 1.5, last is 1 and draw is 3.
                // Points 0 and 1 are exact, and point 2 sits halfway from pts[1] to pts[2]. At
                // reach 1, draw is 4 and no partial point is added.
                float f = reach * (n - 1);
                int last = Mathf.Clamp(Mathf.FloorToInt(f), 0, n - 1);
                int draw = Mathf.Min(n, last + 2);
                lr.positionCount = draw;
                for (int i = 0; i <= last; i++)
                {
                    lr.SetPosition(i, pts[i]);
                }

                if (draw > last + 1)
                {
                    lr.SetPosition(last + 1, Vector3.Lerp(pts[last], pts[last + 1], f - last));
                }
            }

            // Alpha stays full until the last outFrac share of life. With life 2 and outFrac 0.6,
            // fading starts at t 0.8, and at t 1.4 fade is 0.5.
            float fade = Mathf.Clamp01((life - t) / (life * outFrac));
            Color hd = head;
            hd.a *= fade;
            Color tl = tail;
            tl.a *= fade;
            // Point 0 is the start, so it takes the tail colour, and the growing tip takes the
            // head colour.
            lr.startColor = tl;
            lr.endColor = hd;
            // Width shrinks linearly to half its set value by the end of life.
            lr.widthMultiplier = width * Mathf.Lerp(1f, 0.5f, t / life);
        }
    }
}
