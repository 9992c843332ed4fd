// Stand-in for the core plug-in (garneno.unitcreator): MC_FxAnim, the core's animated effect piece
// (scale from/to with ease, fade in and out, pulse, spin, billboard, follow), and the glow and beam
// pieces built on it. Each piece destroys its object at the end of its life.
using UnityEngine;

namespace GarneNo
{
    public class MC_FxAnim : MonoBehaviour
    {
        public Vector3 from = Vector3.one, to = Vector3.one;
        public float inFrac = 0.1f, outFrac = 0.3f, easePow = 2f;
        public float pulse, pulseSpeed = 10f;
        public float spin, angle;
        public bool billboard;
        public Transform follow;
        public Vector3 offset;
        public Vector2 uvScroll;
        public float life = 1f, age;
        public Color colour = Color.white;

        protected Renderer rend;

        protected virtual void Start()
        {
            rend = GetComponent<Renderer>();
            Apply();
        }

        protected virtual void Update()
        {
            // Held (no ageing, animation or movement) while a pack freezes the effect.
            if (FxKit.Frozen(this, follow)) return;
            age += Time.deltaTime;
            Apply();
            if (age >= life) Destroy(gameObject);
        }

        /// <summary>0..1 progress of the piece through its life.</summary>
        public float Progress { get { return life > 0f ? Mathf.Clamp01(age / life) : 1f; } }

        protected virtual void Apply()
        {
            float t = Progress;
            float e = 1f - Mathf.Pow(1f - t, Mathf.Max(0.01f, easePow));
            Vector3 s = Vector3.Lerp(from, to, e);
            if (pulse != 0f) s *= 1f + pulse * Mathf.Sin(age * pulseSpeed);
            transform.localScale = s;

            float a = 1f;
            if (inFrac > 0f && t < inFrac) a = t / inFrac;
            if (outFrac > 0f && t > 1f - outFrac) a = Mathf.Min(a, (1f - t) / outFrac);
            if (rend != null && rend.sharedMaterial != null)
            {
                Color c = colour; c.a *= Mathf.Clamp01(a);
                rend.sharedMaterial.color = c;
                if (uvScroll != Vector2.zero) rend.sharedMaterial.mainTextureOffset = uvScroll * age;
            }

            if (follow != null) transform.position = follow.position + offset;
            angle += spin * Time.deltaTime;
            Camera cam = Camera.main;
            if (billboard && cam != null)
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position) * Quaternion.Euler(0f, 0f, angle);
            else if (spin != 0f)
                transform.rotation = Quaternion.AngleAxis(spin * Time.deltaTime, transform.up) * transform.rotation;
        }
    }

    /// <summary>A glowing billboard piece.</summary>
    public class MC_Glow : MC_FxAnim
    {
    }

    /// <summary>A glow piece that callers keep and move.</summary>
    public class MC_GlowPiece : MC_Glow
    {
    }

    /// <summary>A line beam through points that can thin out over its life.</summary>
    public class MC_BeamAnim : MC_FxAnim
    {
        public float thinTo = 1f;     // width factor at the end of life
        public float width = 0.1f;
        LineRenderer line;

        protected override void Start()
        {
            line = GetComponent<LineRenderer>();
            base.Start();
        }

        protected override void Apply()
        {
            if (line == null) return;
            float t = Progress;
            float w = width * Mathf.Lerp(1f, thinTo, t);
            line.startWidth = w; line.endWidth = w;
            float a = outFrac > 0f && t > 1f - outFrac ? (1f - t) / outFrac : 1f;
            Color c = colour; c.a *= Mathf.Clamp01(a);
            line.startColor = c; line.endColor = c;
        }
    }
}
