/*
 * A glass fragment that falls under 60% gravity, spins and fades out, then destroys itself after
 * life seconds.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Fctr = GarneNo_UnitCreator.MC_Factors;

namespace GarneNo
{
    public class MC_GlassShard : MonoBehaviour
    {
        public Color tint = Color.white;
        public float life = 0.9f;
        public Vector3 velocity;
        public Vector3 spin;
        private float age;
        private MeshRenderer mr;
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// The property block keeps each shard's colour on its own renderer instead of changing the
        /// shared material.
        /// </summary>
        private void Start() { mr = GetComponent<MeshRenderer>(); mpb = new MaterialPropertyBlock(); }
        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            velocity += Physics.gravity * 0.6f * Time.deltaTime;
            transform.position += velocity * Time.deltaTime;
            transform.Rotate(spin * Time.deltaTime, Space.Self);
            // Alpha falls linearly from 1 to 0, so with life 0.9 and age 0.45 it is 0.5.
            float a = 1f - age / life;
            mpb.SetColor("_TintColor", new Color(tint.r * 0.6f, tint.g * 0.6f, tint.b * 0.6f, a));
            mr.SetPropertyBlock(mpb);
        }
    }
}
