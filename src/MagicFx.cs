/*
 * Three ability effects that move themselves each frame and damage units whose team differs from
 * the creating context's team. Each one is spawned through its static Make, which builds a
 * GameObject with its visuals, attaches the component and copies the context and tuning values
 * into it. MC_HeartAttack walks along the ground toward the nearest enemy and explodes on contact
 * or on timeout. MC_Gem flies straight or bends toward a given target and hits the first enemy in
 * reach. MC_Ankh flies straight, damages and burns the first enemy it touches, and may call Make
 * again to release four smaller ankhs.
 */
using UnityEngine;

namespace GarneNo
{
    /// <summary>Heart Attack: a stone creature that hunts the nearest enemy, then explodes on contact or when its time runs out.</summary>
    public class MC_HeartAttack : MonoBehaviour
    {
        private MC_AbilityCtx c;
        /// <summary>
        /// life is a countdown in seconds from 8; Update forces it to zero on contact, so both
        /// timeout and contact reach the same explosion code.
        /// </summary>
        private float damage, life = 8f;
        private DataHandler target;
        public static void Make(MC_AbilityCtx c, Vector3 at, float damage)
        {
            GameObject g = new GameObject("MC_HeartAttack");
            g.transform.position = MC_PFx.Ground(at) + Vector3.up * 0.25f;
            MC_Stands.Part(g.transform, MC_Stands.Cube, MC_Stands.Solid, new Color(0.35f, 0.38f, 0.42f), Vector3.zero, new Vector3(0.5f, 0.3f, 0.6f));
            MC_Stands.Part(g.transform, MC_Stands.Sphere, MC_Stands.Solid, new Color(0.9f, 0.88f, 0.82f), new Vector3(0f, 0.2f, 0.25f), new Vector3(0.28f, 0.26f, 0.26f));
            MC_HeartAttack p = g.AddComponent<MC_HeartAttack>();
            p.c = c;
            p.damage = damage;
        }
        private void Update()
        {
            life -= Time.deltaTime;
            // A new target is searched within 40 units whenever the current one is missing or
            // dead, and the taunt text appears on every successful search, retargets included.
            if (target == null || !MC_PFx.Alive(target))
            {
                target = MC_PQ.Nearest(transform.position, 40f, true, c.Team);
                if (target != null) MC_WorldText.Show(transform.position + Vector3.up, "LOOK OVER HERE!",
                    new Color(0.95f, 0.7f, 0.85f), 0.6f, 1f);
            }
            if (target != null)
            {
                // The creature turns only part way each frame (at 60 fps about 13% of the
                // remaining angle) and moves 7 units per second along its own forward, so it
                // curves toward the target rather than sliding straight at it; it is then snapped
                // back to 0.25 above the ground.
                Vector3 flat = MC_AnimeKit.Flat(target.mainRig.position - transform.position);
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat), Time.deltaTime * 8f);
                transform.position += transform.forward * 7f * Time.deltaTime;
                transform.position = MC_PFx.Ground(transform.position) + Vector3.up * 0.25f;
                // Setting life to zero here makes the explosion below run in this same frame.
                if ((target.mainRig.position - transform.position).magnitude < 1.2f) life = 0f;
            }
            if (life <= 0f)
            {
                // With no target ever found, this still fires after the 8 seconds run out.
                MC_AnimeKit.Explode(c, transform.position + Vector3.up * 0.3f, damage, 2.5f, 500f);
                Destroy(gameObject);
            }
        }
    }

    /// <summary>A spinning emerald shard that can home in on a target and shatters on the first enemy it hits.</summary>
    public class MC_Gem : MonoBehaviour
    {
        private MC_AbilityCtx c;
        private Vector3 dir;
        private float speed, damage;
        private DataHandler target;
        private bool homing;
        /// <summary>
        /// age holds back homing so the gem first leaves along its launch direction.
        /// </summary>
        private float age;
        private Color colour;
        public static void Make(MC_AbilityCtx c, Vector3 at, Vector3 dir, float speed, float damage, DataHandler target, bool homing, Color colour)
        {
            GameObject g = new GameObject("MC_Gem");
            g.transform.position = at;
            MC_Stands.Part(g.transform, MC_Stands.Cube, MC_FxPlus.Mat(Texture2D.whiteTexture, true), new Color(0.3f, 1f, 0.5f, 0.9f),
                Vector3.zero, Vector3.one * 0.16f, new Vector3(45f, 0f, 45f), false);
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            tr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.SoftLine, true);
            tr.time = 0.2f;
            tr.widthMultiplier = 0.12f;
            tr.startColor = colour;
            tr.endColor = new Color(colour.r, colour.g, colour.b, 0f);
            MC_Gem p = g.AddComponent<MC_Gem>();
            p.c = c;
            p.dir = dir;
            p.speed = speed;
            p.damage = damage;
            p.target = target;
            p.homing = homing;
            p.colour = colour;
            // The 4 second destroy removes the gem even if it never hits anything.
            Destroy(g, 4f);
        }
        private void Update()
        {
            age += Time.deltaTime;
            if (homing && age > 0.12f && target != null && MC_PFx.Alive(target))
            {
                // Steering turns dir by at most 5 radians per second (about 0.083 per frame at 60
                // fps); the magnitude delta of 0 and the normalize keep dir a unit vector, so
                // speed alone sets travel rate.
                dir = Vector3.RotateTowards(dir, (target.mainRig.position - transform.position).normalized, 5f * Time.deltaTime, 0f).normalized;
            }
            transform.position += dir * speed * Time.deltaTime;
            // The spin only turns the visual and never changes dir.
            transform.Rotate(Vector3.up, 720f * Time.deltaTime, Space.Self);
            // Any enemy within 0.7 units counts as a hit, not only the homing target; the return
            // stops the scan once the gem is destroyed.
            foreach (DataHandler u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u.team == c.Team) continue;
                if ((u.mainRig.position - transform.position).magnitude < 0.7f)
                {
                    MC_AnimeKit.Hurt(c, u, damage, dir * 1.5f, 0f);
                    MC_FxPlus.Glow(transform.position, colour, 1f, 0.15f);
                    MC_FxPlus.Streaks(transform.position, colour, 6, 4f, 0.2f, 0.05f, 0.5f);
                    Destroy(gameObject);
                    return;
                }
            }
        }
    }

    /// <summary>A flaming ankh that burns what it hits and can split into smaller ankhs.</summary>
    public class MC_Ankh : MonoBehaviour
    {
        private MC_AbilityCtx c;
        private Vector3 dir;
        private float speed, damage, burn;
        private bool split, ground;
        private float scale, age;
        public static void Make(MC_AbilityCtx c, Vector3 at, Vector3 dir, float speed, float damage, float burn, bool split, bool ground, float scale)
        {
            GameObject g = new GameObject("MC_Ankh");
            g.transform.position = at;
            g.transform.rotation = Quaternion.LookRotation(dir);
            Color flame = new Color(1f, 0.45f, 0.1f);
            Color gold = new Color(1f, 0.85f, 0.4f);
            // s scales the ankh's shape, while the line widths and flames use scale directly.
            float s = scale * 0.6f;
            // ankh shape facing the throwing direction
            LineRenderer loop = MC_FxPlus.MakeLoop("MC_AnkhLoop", flame, 0.16f * scale, 20);
            // Local-space points follow the object's LookRotation, so the ankh's plane stays
            // perpendicular to its flight.
            loop.useWorldSpace = false;
            loop.transform.SetParent(g.transform, false);
            // Twenty points trace an ellipse 0.3s wide and 0.38s tall centred at 0.9s; at scale 1
            // (s 0.6) it spans heights 0.312 to 0.768, sitting above the bar at 0.27.
            for (int i = 0; i < 20; i++)
            {
                float a = i / 20f * Mathf.PI * 2f;
                loop.SetPosition(i, new Vector3(Mathf.Cos(a) * 0.3f * s, 0.9f * s + Mathf.Sin(a) * 0.38f * s, 0f));
            }
            LineRenderer bar = MC_FxPlus.MakeLoop("MC_AnkhBar", gold, 0.18f * scale, 2);
            bar.loop = false;
            bar.useWorldSpace = false;
            bar.transform.SetParent(g.transform, false);
            bar.SetPosition(0, new Vector3(-0.55f * s, 0.45f * s, 0f));
            bar.SetPosition(1, new Vector3(0.55f * s, 0.45f * s, 0f));
            LineRenderer stem = MC_FxPlus.MakeLoop("MC_AnkhStem", gold, 0.18f * scale, 2);
            stem.loop = false;
            stem.useWorldSpace = false;
            stem.transform.SetParent(g.transform, false);
            stem.SetPosition(0, new Vector3(0f, 0.52f * s, 0f));
            stem.SetPosition(1, new Vector3(0f, -0.7f * s, 0f));
            MC_FxPlus.Flames(g.transform, flame, 4f, 50f * scale, 1.2f, 0.25f * scale, 0.3f * scale);
            MC_Ankh p = g.AddComponent<MC_Ankh>();
            p.c = c;
            p.dir = dir;
            p.speed = speed;
            p.damage = damage;
            p.burn = burn;
            p.split = split;
            p.ground = ground;
            p.scale = scale;
            Destroy(g, 4f);
        }
        private void Update()
        {
            age += Time.deltaTime;
            transform.position += dir * speed * Time.deltaTime;
            foreach (DataHandler u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u.team == c.Team) continue;
                // Hit radius grows with scale: 1.2 units at scale 1, 0.75 for the 0.5 split ankhs.
                if ((u.mainRig.position - transform.position).magnitude < 0.9f * scale + 0.3f)
                {
                    Hit(u);
                    return;
                }
            }
            // The 3 second age limit usually removes the ankh before the 4 second destroy set in
            // Make.
            if (age > 3f) Destroy(gameObject);
        }
        private void Hit(DataHandler d)
        {
            Vector3 at = d.mainRig.position;
            MC_AnimeKit.Hurt(c, d, damage, dir * 3f, 1.5f);
            // Burn receives a quarter of the hit damage plus the burn value given to Make.
            MC_AnimeKit.Burn(c, d, damage * 0.25f, burn);
            MC_FxPlus.Glow(at, new Color(1f, 0.5f, 0.1f), 3f * scale, 0.3f);
            MC_FxPlus.Streaks(at, new Color(1f, 0.6f, 0.2f), 20, 8f, 0.4f, 0.1f, 0.4f);
            MC_Feel.Flicker(at, new Color(1f, 0.5f, 0.15f), false, 0.6f, 6f);
            if (ground) MC_Feel.Scar(MC_PFx.Ground(at), 1.2f * scale, MC_Element.Fire);
            // Children are made with split false and scale 0.5, so splitting happens only once.
            if (split && scale > 0.7f)
            {
                for (int i = 0; i < 4; i++)
                {
                    // The four children head out at 45, 135, 225 and 315 degrees around the
                    // flattened flight direction, starting 0.8 units from the struck unit with 80%
                    // speed, 35% damage and half the burn.
                    Vector3 d2 = Quaternion.AngleAxis(i * 90f + 45f, Vector3.up) * MC_AnimeKit.Flat(dir);
                    Make(c, at + d2 * 0.8f, d2, speed * 0.8f, damage * 0.35f, burn * 0.5f, false, ground, 0.5f);
                }
            }
            Destroy(gameObject);
        }
    }
}
