/*
 * Keeps a component on a unit that, about every .32 seconds, shows a rising 'ゴ' world-text glyph
 * at a random flat offset around the unit's rig. It removes itself once its deadline passes or the
 * unit is dead.
 */
using UnityEngine;

namespace GarneNo
{
    // The little 'ゴ' glyphs that drift up around a unit in a colour, slow and quiet.
    public class MC_Menacing : MonoBehaviour
    {
        public DataHandler data;
        public float until;
        public Color colour = new Color(.65f, .30f, .90f);
        float next;

        public static void For(DataHandler d, float seconds, Color colour)
        {
            if (d == null || d.unit == null) return;
            var m = d.unit.GetComponent<MC_Menacing>() ?? d.unit.gameObject.AddComponent<MC_Menacing>();
            m.data = d;
            // Repeat calls reuse one component and only extend the deadline: with 5 s left, a new
            // 2 s call keeps 5 s.
            m.until = Mathf.Max(m.until, Time.time + seconds);
            m.colour = colour;
        }

        void Update()
        {
            if (data == null || data.Dead || Time.time > until) { Destroy(this); return; }
            if (Time.time < next || data.mainRig == null) return;
            next = Time.time + .32f;
            var dir = Random.insideUnitSphere; dir.y = 0;
            MC_WorldText.Show(data.mainRig.position + dir.normalized * Random.Range(.8f, 1.4f) + Vector3.up * Random.Range(-.2f, .9f),
                "ゴ", colour, Random.Range(.8f, 1.3f), 1.1f, false,
                Vector3.up * .5f + dir.normalized * .2f);
        }
    }
}
