using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // A solid after-image of a unit: its renderers tinted through a property
    // block, fading out over `life` seconds and then destroyed. `Live` counts
    // the ghosts alive so callers can hold them under MaxLive.
    public class MC_SandeGhost : MonoBehaviour
    {
        /// <summary>
        /// Raised in Awake and lowered once in OnDestroy, never below 0. MaxLive is not enforced
        /// here.
        /// </summary>
        public static int Live;
        public const int MaxLive = 60;
        public float life = 0.8f;
        public Color colour = Color.green;

        List<Renderer> parts = new List<Renderer>();
        readonly List<Mesh> owned = new List<Mesh>();
        bool counted;
        MaterialPropertyBlock mpb;
        float born;

        public void Add(Renderer r, Mesh mesh)
        {
            parts.Add(r);
            // Meshes passed in are destroyed with the ghost; renderers are not.
            if (mesh != null) owned.Add(mesh);   // baked copies die with it
        }

        void Awake() { ++Live; counted = true; }

        void Start()
        {
            born = Time.time;
            mpb = new MaterialPropertyBlock();
            Apply(1f);
        }

        void Update()
        {
            float f = (Time.time - born) / life;
            if (f >= 1f) { Destroy(gameObject); return; }
            // Alpha is 0.75 × (1 - f)^1.5. Halfway through life that is about 0.27.
            Apply(Mathf.Pow(1f - f, 1.5f));
        }

        void Apply(float fade)
        {
            mpb.SetColor("_Color",
                new Color(colour.r, colour.g, colour.b, 0.75f * fade));
            mpb.SetColor("_RimColor", Color.Lerp(colour, Color.white, 0.7f));
            for (int i = 0; i < parts.Count; ++i)
                if (parts[i] != null) parts[i].SetPropertyBlock(mpb);
        }

        void OnDestroy()
        {
            // The counted flag keeps Live from being decremented twice.
            if (counted) { counted = false; Live = Mathf.Max(0, Live - 1); }
            for (int i = 0; i < owned.Count; ++i)
                if (owned[i] != null) Destroy(owned[i]);
        }
    }
}
