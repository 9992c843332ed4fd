/*
 * Makes weapon sounds in code instead of loading assets. For maps a weapon name to a sound type,
 * falls back to MC_Weapons2.SoundType, and returns null when there is none. One clip per type is
 * made by Make and cached. Make synthesises one second of mono samples for the chosen type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Procedural sounds for anime weapons: generated once and cached, no assets.
    public static class MC_WeaponSounds
    {
        /// <summary>
        /// The cache is keyed by sound type, so weapons with the same type share one clip. A
        /// destroyed clip compares null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Also used as the sample count, so every clip lasts exactly one second.
        /// </summary>
        private const int Rate = 22050;

        public static AudioClip For(string kind)
        {
            string t;
            switch (kind)
            {
                case "Sword of Extermination": case "Tensa Zangetsu": case "Elucidator": t = "hum"; break;
                case "Thermal Katana":                                                    t = "sizzle"; break;
                case "Electric Katana": case "Kamutoke":                                  t = "crackle"; break;
                case "Monowire": case "Mantis Blade":                                     t = "whine"; break;
                default: t = MC_Weapons2.SoundType(kind); if (t == null) return null; break;
            }
            AudioClip c;
            if (clips.TryGetValue(t, out c) && c != null) return c;
            c = Make(t);
            clips[t] = c;
            return c;
        }

        private static AudioClip Make(string type)
        {
            float[] d = new float[Rate];
            // Noise comes from a generator seeded from the type's hash.
            System.Random r = new System.Random(type.GetHashCode());
            float prev = 0f, burst = 0f;
            for (int i = 0; i < Rate; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(r.NextDouble() * 2.0 - 1.0);
                float s;
                switch (type)
                {
                    case "hum":
                        s = (Mathf.Sin(2f * Mathf.PI * 110f * t) * 0.6f + Mathf.Sin(2f * Mathf.PI * 220f * t) * 0.25f +
                             Mathf.Sin(2f * Mathf.PI * 330f * t) * 0.1f) * (0.8f + 0.2f * Mathf.Sin(2f * Mathf.PI * 6f * t));
                        break;
                    case "sizzle":
                        // The difference between consecutive noise samples acts as a simple
                        // high-pass that stresses the hiss. prev carries the last sample.
                        float hp = noise - prev; prev = noise;
                        s = hp * 0.35f * (0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 3f * t)) + Mathf.Sin(2f * Mathf.PI * 60f * t) * 0.15f;
                        break;
                    case "rev":
                        // t * 55 % 1 is a 55 Hz ramp from 0 to 1, mapped to a sawtooth from -1 to
                        // 1.
                        s = (t * 55f % 1f * 2f - 1f) * 0.35f * (0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * 9f * t)) +
                            Mathf.Sin(2f * Mathf.PI * 110f * t) * 0.15f + noise * 0.08f;
                        break;
                    case "crackle":
                        // Each sample has a 0.0015 chance to start a full-strength burst. The
                        // burst decays by 0.995 per sample, so after 200 samples it is about 0.37.
                        if (r.NextDouble() < 0.0015) burst = 1f;
                        burst *= 0.995f;
                        s = noise * burst * 0.8f + Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 50f * t)) * 0.08f;
                        break;
                    default: // whine: high tone with vibrato
                        // The phase adds the integral of a 5 Hz wobble, so the pitch swings 3 Hz
                        // either side of 880 Hz.
                        s = Mathf.Sin(2f * Mathf.PI * (880f * t + 3f * Mathf.Sin(2f * Mathf.PI * 5f * t) / (2f * Mathf.PI * 5f))) * 0.35f;
                        break;
                }
                // Samples are clamped first and then scaled, so peaks stay at 60% of full scale.
                d[i] = Mathf.Clamp(s, -1f, 1f) * 0.6f;
            }
            AudioClip clip = AudioClip.Create("MC_Weapon_" + type, Rate, 1, Rate, false);
            clip.SetData(d, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
