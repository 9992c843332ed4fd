/*
 * Aim and targeting helpers, plus the projectile-catching field used during the Cyberskeleton
 * form. AimAt and Picks choose points and enemies from the lock, the crosshair or the camera.
 * Field, called each frame by Skeleton, disables enemy shots near the chest and keeps them in a
 * per-unit Pack at fixed offsets. It calls Expel when the pack reaches PackMax or has been held
 * for PackHold seconds. Expel empties the pack and starts Fly, which throws every held shot
 * outward, then homes it on the nearest enemy. The shared caught set stops a shot from being
 * grabbed twice.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_DavidPlay
    {
        static Vector3 AimAt(MC_AbilityCtx c, float range, out DataHandler foe)
        {
            MC_MightPlay.Aim(c, range, out foe, false);
            // A found enemy wins over any crosshair point.
            if (foe != null) return Chest(foe);
            if (Player(c))
            {
                // the crosshair point first, then the camera's centre ray
                Vector3? ray = MC_NaoyaAim.AimPoint();
                // The crosshair point is used only within 1.5x range: range 30 allows 45 m.
                if (ray.HasValue && (ray.Value - c.Pos).magnitude <= range * 1.5f) return ray.Value;
                Camera cam = MC_CombatHud.Cam();
                if (cam != null) return cam.transform.position + cam.transform.forward * range;
            }
            // For AI casters, or a player with no camera, the point is straight ahead at range.
            return c.Pos + c.Forward * range;
        }

        static List<DataHandler> Picks(MC_AbilityCtx c, float range, int max, float maxAngle)
        {
            List<DataHandler> all = MC_AnimeKit.Foes(c, c.Pos, range);
            Camera cam = Player(c) ? MC_CombatHud.Cam() : null;

            var scored = new List<KeyValuePair<float, DataHandler>>();
            foreach (DataHandler f in all)
            {
                // The score is the angle from the camera's forward for a player with a camera, and
                // otherwise the distance from the caster; lower is better.
                float a = cam != null ? Vector3.Angle(cam.transform.forward, f.mainRig.position - cam.transform.position)
                                      : (f.mainRig.position - c.Pos).magnitude;
                // The cone only applies to the camera score.
                if (cam != null && a > maxAngle) continue;
                scored.Add(new KeyValuePair<float, DataHandler>(a, f));
            }
            scored.Sort((a, b) => a.Key.CompareTo(b.Key));

            var list = new List<DataHandler>();
            for (int i = 0; i < scored.Count && list.Count < max; i++) list.Add(scored[i].Value);
            return list;
        }

        internal static void Emp(Vector3 at, float size, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // n bolts are scattered within 0.3*size of the point, each size long, about 30% of
                // them yellow.
                Vector3 p = at + UnityEngine.Random.insideUnitSphere * size * 0.3f;
                MC_FxStyle.Lightning(p, p + UnityEngine.Random.onUnitSphere * size, UnityEngine.Random.value < 0.3f ? Yellow : Cyan, 0.03f, MC_FxStyle.Family.Cyber);
            }
        }

        // ===================== magnetic binding field =====================

        // Catches enemy shots near him, holds them round him, and throws them back when the pack is full or has
        // been held long enough.
        static void Field(MC_AbilityCtx c, DataHandler d, float size)
        {
            Pack pack;
            if (!packs.TryGetValue(d, out pack))
            {
                pack = new Pack();
                packs[d] = pack;
            }

            Vector3 centre = Chest(d);
            float reach = 2.6f * size;
            GameObject self = d.unit != null ? d.unit.gameObject : null;
            foreach (ProjectileHit shot in MC_PQ2.EnemyShots(centre, reach, self))
            {
                GameObject go = shot.gameObject;
                // Shots already held by any field are skipped, and a pack stops at 24; since
                // PackMax is only tested after the loop, one call can catch more than 12.
                if (caught.Contains(go) || pack.shots.Count >= 24) continue;

                Catch(go);
                // The hold timer starts with the first catch into an empty pack.
                if (pack.shots.Count == 0) pack.first = Time.time;
                pack.shots.Add(new Caught { go = go, offset = go.transform.position - centre, last = go.transform.position });

                Vector3 outward = (go.transform.position - centre).normalized;
                MC_SigFx.Shape(MC_SigFx.Form.Ring, go.transform.position, Quaternion.FromToRotation(Vector3.up, outward),
                               Vector3.one * 0.2f, Vector3.one * 1.2f, 0.3f, MC_MightPlay.A(Violet, 0.85f));
                MC_SigFx.Pop(go.transform.position, Violet, 0.4f, Fam);
            }

            foreach (Caught held in pack.shots)
            {
                // The offset fixed at catch time keeps each shot at its spot as the chest moves,
                // with a tiny jitter.
                Vector3 at = centre + held.offset + UnityEngine.Random.insideUnitSphere * 0.015f;
                held.last = at;
                // A destroyed shot keeps a glow at its slot.
                if (held.go != null) held.go.transform.position = at;
                else MC_FxPlus.Glow(at, MC_MightPlay.A(Violet, 0.6f), 0.15f, 0.04f, false);
            }

            // A first catch at 10 s means a throw at 12.5 s, unless 12 shots arrive first.
            if (pack.shots.Count > 0 && (pack.shots.Count >= PackMax || Time.time >= pack.first + PackHold))
                Expel(c, d);
        }

        // Stops a projectile where it is: no movement, no hits, no physics.
        static void Catch(GameObject go)
        {
            // Added to caught before disabling, so a shot counts as held even if disabling throws.
            caught.Add(go);
            try
            {
                foreach (MoveTransform move in go.GetComponentsInChildren<MoveTransform>()) move.enabled = false;
                foreach (ProjectileHit hit in go.GetComponentsInChildren<ProjectileHit>()) hit.enabled = false;
                foreach (Collider col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
                foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>())
                {
                    rb.velocity = Vector3.zero;
                    rb.isKinematic = true;
                }
                MC_InfinityGuard.ClearTrail(go);
            }
            catch (Exception) { }
        }

        internal static void Expel(MC_AbilityCtx c, DataHandler d)
        {
            Pack pack;
            if (!packs.TryGetValue(d, out pack) || pack.shots.Count == 0) return;

            // The copy goes to Fly and the pack is emptied, so new catches start a fresh pack.
            List<Caught> list = new List<Caught>(pack.shots);
            pack.shots.Clear();

            if (MC_PFx.Alive(d))
            {
                Vector3 at = Chest(d);
                MC_SigFx.Shape(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * 0.5f, Vector3.one * 6f, 0.3f, MC_MightPlay.A(Violet, 0.35f));
                MC_FxStyle.Shockwave(MC_PFx.Ground(at), Violet, 4f, 0.35f, Fam);
                MC_FloatText.Show(d.mainRig.transform, "REPULSE x" + list.Count.ToString(), Violet);
                if (Player(c)) MC_CamShake.Shake(0.2f, 0.2f);
            }
            // Fly starts even when the caster is dead.
            R.StartCoroutine(Fly(c, d, list));
        }

        // The thrown-back shots fly outward, then home on the nearest enemy.
        static IEnumerator Fly(MC_AbilityCtx c, DataHandler d, List<Caught> list)
        {
            int n = list.Count;
            Vector3[] pos = new Vector3[n], vel = new Vector3[n];
            DataHandler[] aim = new DataHandler[n];
            bool[] live = new bool[n];
            // With the caster dead, the first shot's last position serves as centre.
            Vector3 centre = MC_PFx.Alive(d) ? Chest(d) : list[0].last;
            int left = 0;

            for (int i = 0; i < n; i++)
            {
                pos[i] = list[i].last;
                Vector3 away = pos[i] - centre;
                // A shot at the centre gets a random direction.
                if (away.sqrMagnitude < 0.01f) away = UnityEngine.Random.onUnitSphere;

                DataHandler best = null;
                // Each shot aims at the nearest enemy within 45 m, chosen once.
                float bestDist = 45f;
                foreach (DataHandler f in MC_AnimeKit.Foes(c, pos[i], 45f))
                {
                    float dist = (f.mainRig.position - pos[i]).magnitude;
                    if (dist < bestDist) { bestDist = dist; best = f; }
                }
                aim[i] = best;
                vel[i] = away.normalized * 30f;
                live[i] = true;
                left++;
                if (list[i].go != null) MC_InfinityGuard.ClearTrail(list[i].go);
            }

            float t0 = Time.time;
            // Flight lasts at most 3 s.
            while (left > 0 && Time.time < t0 + 3f)
            {
                float dt = Time.deltaTime;
                for (int i = 0; i < n; i++)
                {
                    if (!live[i]) continue;
                    if (MC_PFx.Alive(aim[i]))
                        vel[i] = Vector3.RotateTowards(vel[i], (Chest(aim[i]) - pos[i]).normalized * 45f, 12f * dt, 60f * dt);
                    Vector3 to = pos[i] + vel[i] * dt;
                    MC_FxPlus.Beam(new Vector3[] { pos[i], to }, MC_MightPlay.A(Violet, 0.8f), 0.05f, 0.15f, 0.7f);

                    GameObject go = list[i].go;
                    if (go != null)
                    {
                        go.transform.position = to;
                        go.transform.rotation = Quaternion.LookRotation(vel[i]);
                    }
                    else MC_FxPlus.Glow(to, Violet, 0.2f, 0.04f, false);
                    pos[i] = to;

                    bool done = false;
                    if (MC_PFx.Alive(aim[i]) && (Chest(aim[i]) - to).magnitude < 0.8f)
                    {
                        // Deals a fixed 35, not c.amount.
                        MC_AnimeKit.Hurt(c, aim[i], 35f, vel[i].normalized * 4f, 0.5f);
                        done = true;
                    }
                    else if (to.y <= MC_PFx.Ground(to).y + 0.05f || (pos[i] - centre).magnitude > 60f) done = true;

                    if (done)
                    {
                        live[i] = false;
                        left--;
                        MC_SigFx.Pop(to, Violet, 0.5f, Fam);
                        if (go != null)
                        {
                            caught.Remove(go);
                            UnityEngine.Object.Destroy(go);
                        }
                    }
                }
                yield return null;
            }

            // Shots still flying at the 3 s limit are destroyed and released from caught.
            for (int i = 0; i < n; i++)
            {
                if (live[i] && list[i].go != null)
                {
                    caught.Remove(list[i].go);
                    UnityEngine.Object.Destroy(list[i].go);
                }
            }
        }
    }
}
