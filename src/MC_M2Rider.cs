/*
 * Mounts a rider unit on a steed unit, then provides two damage-over-time effects. MC_M2Rider
 * either climbs onto a nearby free unit of the steed blueprint or spawns a new steed. A coroutine
 * then carries the rider onto the steed's back and ties the rider's hip to it with a
 * ConfigurableJoint. While seated, FixedUpdate pulls the legs into a straddle pose, and Update
 * refreshes a riding buff, snaps back a drifted rider and can steer the steed toward the rider's
 * enemy target. Dismount undoes the joint, masses, steering and steed link; a rider that is thrown
 * off stays enabled so it can climb again. MC_M2Shock and MC_M2Poison merge repeated applications
 * on one unit into a single component that ticks every half second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using TFBGames;

namespace GarneNo
{
    public class MC_M2Rider : MonoBehaviour
    {
        private Unit unit;
        private UnitBlueprint riderBp;
        private UnitBlueprint steedBp;
        private Unit steed;
        private ConfigurableJoint joint;
        /// <summary>
        /// When set, the rider's non-weapon bodies run at a quarter of their mass while seated.
        /// </summary>
        private bool light;
        private float height;
        private float nextHold;
        /// <summary>
        /// True from Take until the seat coroutine either builds the joint or fails, so the steed
        /// counts as held during the hop.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when the rider is alive and unmounted after a failure or a throw; only then does
        /// Update keep calling TryClimb.
        /// </summary>
        private bool free;
        private float nextClimb;
        /// <summary>
        /// Per-blueprint overrides: 1 forces the feature on, 0 defers to the config switch, and any
        /// other value turns it off.
        /// </summary>
        private int steerMode;
        private int climbMode;
        private bool steering;
        private float nextSteer;
        /// <summary>
        /// Zero means no goal-less period is being timed.
        /// </summary>
        private float noGoalSince;
        private Rigidbody back, hipRb, torsoRb, thighL, thighR, footL, footR;
        /// <summary>
        /// Original masses of bodies lightened in Seat, restored and cleared by Dismount.
        /// </summary>
        private readonly List<KeyValuePair<Rigidbody, float>> masses = new List<KeyValuePair<Rigidbody, float>>();
        private float legLen = 0.8f;
        private float halfWidth = 0.4f;
        private float nextSnap;

        /// <summary>
        /// FindFree reads this on other riders to skip steeds that are still being seated or are
        /// already jointed.
        /// </summary>
        public bool Holds
        {
            get { return busy || joint != null; }
        }

        private bool PoseOn
        {
            get { return MC_Mech2Cfg.On(MC_Mech2Cfg.MountPose); }
        }

        private bool SteerOn
        {
            get { return steerMode == 1 || (steerMode == 0 && MC_Mech2Cfg.On(MC_Mech2Cfg.MountSteer)); }
        }

        private bool ClimbOn
        {
            // Climbing also needs the Mounts config switch, whatever the per-blueprint override
            // says.
            get { return MC_Mech2Cfg.On(MC_Mech2Cfg.Mounts) && (climbMode == 1 || (climbMode == 0 && MC_Mech2Cfg.On(MC_Mech2Cfg.MountClimb))); }
        }

        /// <summary>
        /// Reads the overrides first, because ClimbOn depends on climbMode. An existing free steed
        /// within 9 units is preferred; only when none is found is a new steed spawned just above
        /// the ground under the rider.
        /// </summary>
        public void Begin(Unit rider, UnitBlueprint riderBlueprint, UnitBlueprint steedBlueprint, float sizeMultiplier, float heightOffset, bool lightRider)
        {
            unit = rider;
            riderBp = riderBlueprint;
            steedBp = steedBlueprint;
            light = lightRider;
            height = heightOffset;
            steerMode = riderBp != null ? MC_UnitPowerStore.I(riderBp, "m2mount.steer") : 0;
            climbMode = riderBp != null ? MC_UnitPowerStore.I(riderBp, "m2mount.climb") : 0;
            Unit found = ClimbOn ? FindFree(9f) : null;
            if (found != null)
            {
                Take(found, true);
                return;
            }
            Vector3 f = rider.data.mainRig.transform.forward;
            f.y = 0f;
            // A rider facing straight up or down would give a near-zero flat vector, so world
            // forward is used to keep LookRotation valid.
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            Unit made = null;
            try
            {
                GameObject[] sp = steedBlueprint.Spawn(MC_PFx.Ground(rider.data.mainRig.position) + Vector3.up * 0.1f, Quaternion.LookRotation(f), rider.Team, sizeMultiplier);
                made = (sp != null && sp.Length > 0 && sp[0] != null) ? sp[0].GetComponent<Unit>() : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("UC++ : mount could not spawn: " + e.Message);
            }
            if (made == null)
            {
                // With no steed to ride, the component removes itself instead of staying idle.
                Destroy(this);
                return;
            }
            Take(made, false);
        }

        /// <summary>
        /// Links the steed to this rider and sets busy before the coroutine starts, so Holds is
        /// already true and other riders' FindFree skips this steed. hop is true for an existing
        /// steed, which gets a jump arc rather than a teleport only.
        /// </summary>
        private void Take(Unit mount, bool hop)
        {
            steed = mount;
            busy = true;
            free = false;
            MC_M2Steed component = steed.GetComponent<MC_M2Steed>();
            if (component == null) component = steed.gameObject.AddComponent<MC_M2Steed>();
            component.rider = this;
            MC_Mech2.NoteChecked(steed);
            StartCoroutine(Seat(hop));
        }

        /// <summary>
        /// Matches by reference or by entity GUID; a null on either side never matches.
        /// </summary>
        private static bool SameUnit(UnitBlueprint a, UnitBlueprint b)
        {
            if (a == null || b == null) return false;
            if (a == b) return true;
            if (a.Entity != null && b.Entity != null) return a.Entity.GUID.Equals(b.Entity.GUID);
            return false;
        }

        /// <summary>
        /// Returns the nearest living teammate built from the steed blueprint that is neither this
        /// unit nor a rider of any kind. Squared distances are compared: range 9 starts best at 81,
        /// and the strict test keeps the earlier unit on a tie.
        /// </summary>
        private Unit FindFree(float range)
        {
            if (unit == null || unit.data == null || unit.data.mainRig == null || steedBp == null) return null;
            Unit nearest = null;
            float best = range * range;
            Vector3 from = unit.data.mainRig.position;
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (d == null || d.Dead || d.mainRig == null) continue;
                if (d.unit == null || d.unit == unit) continue;
                if (d.team != unit.data.team) continue;
                Unit u = d.unit;
                if (!SameUnit(u.unitBlueprint, steedBp)) continue;
                if (u.GetComponent<MC_M2Rider>() != null) continue;
                if (u.IsRider) continue;
                MC_M2Steed steed = u.GetComponent<MC_M2Steed>();
                // A stale link to a rider that no longer holds does not block the steed.
                if (steed != null && steed.rider != null && steed.rider != this && steed.rider.Holds) continue;
                float sd = (d.mainRig.position - from).sqrMagnitude;
                if (sd >= best) continue;
                best = sd;
                nearest = u;
            }
            return nearest;
        }

        /// <summary>
        /// The timestamp is set before the config check, so the search runs at most once a second
        /// even when climbing is on.
        /// </summary>
        private void TryClimb()
        {
            if (Time.time < nextClimb) return;
            nextClimb = Time.time + 1f;
            if (!ClimbOn) return;
            if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive) return;
            Unit found = FindFree(9f);
            if (found != null) Take(found, true);
        }

        /// <summary>
        /// Starts from the floor body's height and raises it to the highest top of any enabled,
        /// solid, non-weapon collider. The half-width is the combined box projected on the side
        /// axis: a side of (1,0,0) gives extents.x, while a diagonal side gives about 0.707 times
        /// (extents.x + extents.z). With no colliders it falls back to 0.4.
        /// </summary>
        private static float TopOf(Unit u, Rigidbody floor, Vector3 side, out float width)
        {
            float top = floor.position.y;
            Bounds box = new Bounds();
            bool have = false;
            Collider[] cols = u.GetComponentsInChildren<Collider>();
            foreach (Collider c in cols)
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (c.GetComponentInParent<Weapon>() != null) continue;
                if (c.bounds.max.y > top) top = c.bounds.max.y;
                if (have) box.Encapsulate(c.bounds);
                else { box = c.bounds; have = true; }
            }
            width = have ? Mathf.Abs(side.x) * box.extents.x + Mathf.Abs(side.z) * box.extents.z : 0.4f;
            return top;
        }

        /// <summary>
        /// A freshly spawned steed gets two frames before the physics step. Every yield is followed
        /// by Usable, because either unit can die or vanish in between.
        /// </summary>
        private IEnumerator Seat(bool hop)
        {
            if (!hop)
            {
                yield return null;
                yield return null;
            }
            yield return new WaitForFixedUpdate();
            if (!Usable())
            {
                Failed();
                yield break;
            }
            // The torso is preferred as the seat; its own Rigidbody is used, or mainRig when it
            // has none.
            Transform deck = steed.data.torso != null ? steed.data.torso : steed.data.mainRig.transform;
            back = deck.GetComponent<Rigidbody>() ?? steed.data.mainRig;
            Vector3 forward = steed.data.mainRig.transform.forward;
            forward.y = 0f;
            // Cross(up, forward) gives the steed's flat right-hand direction, which feeds TopOf's
            // width and the leg pose.
            Vector3 side = forward.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, forward.normalized) : Vector3.right;
            float top = TopOf(steed, back, side, out halfWidth);
            Rigidbody hip = unit.data.mainRig;
            if (hop)
            {
                Vector3 from = hip.position;
                float dist = Vector3.Distance(from, new Vector3(back.position.x, top, back.position.z));
                // Hop time grows with distance: 1 unit clamps to 0.35 s, 4 units gives 0.5 s, and
                // 10 or more clamps to 0.8 s.
                float dur = Mathf.Clamp(0.3f + dist * 0.05f, 0.35f, 0.8f);
                for (float t = 0f; t < dur; t += Time.fixedDeltaTime)
                {
                    if (!Usable())
                    {
                        Failed();
                        yield break;
                    }
                    float a = t / dur;
                    // The landing point is recomputed every step because the steed can move during
                    // the hop.
                    Vector3 land = new Vector3(back.position.x, top + 0.2f + height, back.position.z);
                    // Adds a sine bump that peaks halfway with a height of dist/4 clamped to
                    // 0.4–1.6, so a 4-unit hop rises 1 unit.
                    Vector3 goal = Vector3.Lerp(from, land, a) + Vector3.up * (Mathf.Sin(a * Mathf.PI) * Mathf.Clamp(dist * 0.25f, 0.4f, 1.6f));
                    MC_UnitOps.Move(unit.data, goal - hip.position);
                    yield return new WaitForFixedUpdate();
                }
                if (!Usable())
                {
                    Failed();
                    yield break;
                }
            }
            Vector3 seat = new Vector3(back.position.x, top + 0.2f + height, back.position.z);
            // The rider is placed 0.2 plus the configured height above the steed's top, with a
            // little extra lift, before the joint is built.
            MC_UnitOps.Teleport(unit.data, seat - hip.position + Vector3.up * 0.05f);
            yield return new WaitForFixedUpdate();
            if (!Usable() || hip == null)
            {
                Failed();
                yield break;
            }
            if (light)
            {
                Rigidbody[] bodies = unit.GetComponentsInChildren<Rigidbody>();
                foreach (Rigidbody bb in bodies)
                {
                    if (bb == null) continue;
                    if (bb.GetComponentInParent<Weapon>() != null) continue;
                    masses.Add(new KeyValuePair<Rigidbody, float>(bb, bb.mass));
                    bb.mass *= 0.25f;
                }
            }
            joint = hip.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = back;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            // Anchoring at the hip's current position in the back's local space starts the joint
            // at rest. The 0.08 linear limit lets the hip slide slightly while rotation stays
            // free.
            joint.connectedAnchor = back.transform.InverseTransformPoint(hip.position);
            joint.xMotion = ConfigurableJointMotion.Limited;
            joint.yMotion = ConfigurableJointMotion.Limited;
            joint.zMotion = ConfigurableJointMotion.Limited;
            joint.linearLimit = new SoftJointLimit { limit = 0.08f };
            joint.angularXMotion = ConfigurableJointMotion.Free;
            joint.angularYMotion = ConfigurableJointMotion.Free;
            joint.angularZMotion = ConfigurableJointMotion.Free;
            // Projection snaps the hip back if it strays more than 0.3 past the limit. Disabled
            // collision stops the rider's hip from pushing against the steed's back.
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.3f;
            joint.enableCollision = false;
            // busy clears only after the joint exists, so Holds never drops to false in between.
            busy = false;
            FindLegs(hip);
            MC_FxStyle.Shockwave(MC_PFx.Ground(back.position), new Color(0.90f, 0.85f, 0.70f), 1.6f, 0.4f, MC_FxStyle.Family.Heavy);
        }

        private bool Usable()
        {
            return steed != null && steed.data != null && !steed.data.Dead && unit != null && unit.data != null && !unit.data.Dead && unit.data.mainRig != null && steed.data.mainRig != null;
        }

        /// <summary>
        /// Unlinks the steed and waits three seconds before the next climb attempt. A dead or
        /// missing rider disables the component instead of staying free.
        /// </summary>
        private void Failed()
        {
            busy = false;
            MC_M2Steed m = steed != null ? steed.GetComponent<MC_M2Steed>() : null;
            if (m != null && m.rider == this) m.rider = null;
            steed = null;
            free = unit != null && unit.data != null && !unit.data.Dead;
            nextClimb = Time.time + 3f;
            if (!free) enabled = false;
        }

        /// <summary>
        /// Uses the transform's own body or the nearest parent body, but returns null when that
        /// body is one of the excluded ones. This keeps a part with no body of its own, which
        /// resolves to the hip or thigh, from being pulled twice.
        /// </summary>
        private static Rigidbody RbOf(Transform t, params Rigidbody[] not)
        {
            if (t == null) return null;
            Rigidbody b = t.GetComponent<Rigidbody>() ?? t.GetComponentInParent<Rigidbody>();
            foreach (Rigidbody n in not) if (b == n) return null;
            return b;
        }

        private void FindLegs(Rigidbody hip)
        {
            DataHandler h = unit.data;
            hipRb = hip;
            torsoRb = RbOf(h.torso, hip);
            thighL = RbOf(h.legLeft, hip, torsoRb);
            thighR = RbOf(h.legRight, hip, torsoRb);
            footL = RbOf(h.footLeft, hip, torsoRb, thighL);
            footR = RbOf(h.footRight, hip, torsoRb, thighR);
            Rigidbody probe = footL ?? thighL;
            // Leg length is measured hip to left foot, or to the left thigh, and clamped to
            // 0.3–2.5; the 0.8 default is kept when neither exists.
            legLen = probe != null ? Mathf.Clamp(Vector3.Distance(hip.position, probe.position), 0.3f, 2.5f) : 0.8f;
        }

        /// <summary>
        /// A spring-damper measured in the steed's frame: velocity is taken relative to the back,
        /// so a galloping steed does not drag the legs behind. A part 0.1 off target at rest gets
        /// an acceleration of 7, capped at max.
        /// </summary>
        private void Pull(Rigidbody part, Vector3 target, float max)
        {
            if (part == null || part.isKinematic) return;
            Vector3 v = part.velocity - (back != null ? back.velocity : Vector3.zero);
            Vector3 f = (target - part.position) * 70f - v * 11f;
            part.AddForce(Vector3.ClampMagnitude(f, max), ForceMode.Acceleration);
        }

        /// <summary>
        /// Removes the spin around world up from the damping term and torques the body's up axis
        /// toward world up, leaving turning free. Torque is capped at 40.
        /// </summary>
        private static void Upright(Rigidbody rb)
        {
            if (rb == null || rb.isKinematic) return;
            Vector3 w = rb.angularVelocity;
            w -= Vector3.Project(w, Vector3.up);
            Vector3 t = Vector3.Cross(rb.transform.up, Vector3.up) * 28f - w * 3f;
            rb.AddTorque(Vector3.ClampMagnitude(t, 40f), ForceMode.Acceleration);
        }

        private void FixedUpdate()
        {
            if (joint == null || !PoseOn) return;
            if (hipRb == null || back == null || steed == null || steed.data == null || steed.data.mainRig == null) return;
            Vector3 fwd = steed.data.mainRig.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 here = hipRb.transform.forward;
            here.y = 0f;
            here = here.sqrMagnitude > 0.01f ? here.normalized : fwd;
            Vector3 hip = hipRb.position;
            // Foot spread follows the steed's width, kept between 25% and 55% of leg length:
            // halfWidth 0.4 with legLen 0.8 gives 0.45, clamped to 0.44.
            float gap = Mathf.Clamp(halfWidth + 0.05f, 0.25f * legLen, 0.55f * legLen);
            Rigidbody lf = footL ?? thighL;
            Rigidbody rf = footR ?? thighR;
            float sgn = 1f;
            // Keeps each leg on the side it already occupies, so a rider whose left foot sits on
            // the steed's right is not crossed over.
            if (lf != null && rf != null) sgn = Vector3.Dot(lf.position - rf.position, side) >= 0f ? 1f : -1f;
            // Thighs aim a quarter leg-length out, slightly forward and a little down; feet aim
            // wider and about three quarters of a leg below the hip, giving a straddle.
            Pull(thighL, hip + side * sgn * (legLen * 0.25f) + here * (legLen * 0.30f) + Vector3.down * (legLen * 0.18f), 45f);
            Pull(thighR, hip - side * sgn * (legLen * 0.25f) + here * (legLen * 0.30f) + Vector3.down * (legLen * 0.18f), 45f);
            Pull(footL, hip + side * sgn * gap + here * (legLen * 0.10f) + Vector3.down * (legLen * 0.78f), 45f);
            Pull(footR, hip - side * sgn * gap + here * (legLen * 0.10f) + Vector3.down * (legLen * 0.78f), 45f);
            Upright(hipRb);
            Upright(torsoRb);
        }

        /// <summary>
        /// A dead rider dismounts quietly, while a dead steed throws its rider. Without a joint,
        /// the only work is climbing when free and not mid-seat.
        /// </summary>
        private void Update()
        {
            if (unit == null || unit.data == null || unit.data.Dead)
            {
                Dismount(false);
                return;
            }
            if (joint == null)
            {
                if (free && !busy) TryClimb();
                return;
            }
            if (steed == null || steed.data == null || steed.data.Dead)
            {
                Dismount(true);
                return;
            }
            // Re-applies the m2_riding buff every half second while seated.
            if (Time.time >= nextHold)
            {
                nextHold = Time.time + 0.5f;
                MC_TimedBuff held = MC_TimedBuff.For(unit.data);
                if (held != null) held.Set("m2_riding", 0.02f, 0f, 0f, 0.8f);
            }
            // Once a second, a hip more than 2.2 units from its anchor is moved back onto it,
            // recovering from a joint that was pulled apart.
            if (Time.time >= nextSnap)
            {
                nextSnap = Time.time + 1f;
                if (back != null && hipRb != null)
                {
                    Vector3 anchor = back.transform.TransformPoint(joint.connectedAnchor);
                    if ((hipRb.position - anchor).magnitude > 2.2f)
                    {
                        MC_UnitOps.Move(unit.data, anchor - hipRb.position);
                    }
                }
            }
            if (Time.time >= nextSteer && SteerOn)
            {
                nextSteer = Time.time + 0.4f;
                Steer();
            }
        }

        /// <summary>
        /// The goal is the rider's living enemy target. After 1.5 s without one, steering is handed
        /// back. Control is taken only while the steed runs its default targeting type, so another
        /// effect's targeting is not replaced. Each call then writes the target entity into the
        /// steed's HasTargetTag.
        /// </summary>
        private void Steer()
        {
            try
            {
                Landfall.TABS.AI.UnitAPI ai = steed.api;
                DataHandler target = unit.data.targetData;
                bool hasGoal = target != null && !target.Dead && target.mainRig != null && target.unit != null && target.team != unit.data.team;
                if (!hasGoal)
                {
                    if (noGoalSince <= 0f) noGoalSince = Time.time;
                    else if (steering && Time.time - noGoalSince > 1.5f) ReleaseSteer();
                    return;
                }
                noGoalSince = 0f;
                if (ai == null) return;
                if (!steering)
                {
                    if (ai.CurrentTargetingType != null && ai.DefaultTargetingType != null && ai.CurrentTargetingType.GetType() != ai.DefaultTargetingType.GetType()) return;
                    ai.SetTargetingType(new MC_ManualTargeting());
                    steering = true;
                }
                var steedEnt = steed.GetComponent<Unity.Entities.GameObjectEntity>();
                var goalEnt = target.unit.GetComponent<Unity.Entities.GameObjectEntity>();
                if (steedEnt == null || goalEnt == null || steedEnt.EntityManager == null) return;
                steedEnt.EntityManager.SetComponentData(steedEnt.Entity, new Landfall.TABS.AI.Components.Tags.HasTargetTag { Target = goalEnt.Entity });
            }
            catch (Exception e)
            {
                MC_PFx.Note("mount steering: " + e.Message);
            }
        }

        /// <summary>
        /// Does nothing unless this rider took over the steed's targeting; otherwise it restores
        /// the steed's default type.
        /// </summary>
        private void ReleaseSteer()
        {
            if (!steering) return;
            steering = false;
            noGoalSince = 0f;
            try
            {
                if (steed != null && steed.api != null && steed.api.DefaultTargetingType != null) steed.api.SetTargetingType(steed.api.DefaultTargetingType);
            }
            catch (Exception e)
            {
                MC_PFx.Note("mount steering release: " + e.Message);
            }
        }

        /// <summary>
        /// Releases steering and the joint first, then restores every saved mass whose body still
        /// exists, then unlinks the steed. A thrown, living rider gets the m2_riding buff, an
        /// upward impulse of 5 plus up to 2 in a random direction, and a floating label. It stays
        /// free to climb after three seconds; any other dismount disables the component.
        /// </summary>
        public void Dismount(bool thrown)
        {
            ReleaseSteer();
            if (joint != null)
            {
                Destroy(joint);
                joint = null;
            }
            foreach (KeyValuePair<Rigidbody, float> m in masses)
            {
                if (m.Key != null) m.Key.mass = m.Value;
            }
            masses.Clear();
            busy = false;
            MC_M2Steed steedForget = steed != null ? steed.GetComponent<MC_M2Steed>() : null;
            if (steedForget != null && steedForget.rider == this) steedForget.rider = null;
            bool rider = unit != null && unit.data != null && !unit.data.Dead;
            if (thrown && rider)
            {
                MC_TimedBuff dazed = MC_TimedBuff.For(unit.data);
                if (dazed != null) dazed.Set("m2_riding", 1f, 0f, 0f, 0.05f);
                MC_UnitOps.Impulse(unit.data, Vector3.up * 5f + UnityEngine.Random.insideUnitSphere * 2f);
                MC_FloatText.Show(unit.data.mainRig.transform, "THROWN OFF", new Color(1f, 0.8f, 0.4f));
            }
            steed = null;
            back = null;
            hipRb = null;
            free = thrown && rider;
            nextClimb = Time.time + 3f;
            if (!free) enabled = false;
        }

        /// <summary>
        /// The joint lives on the hip object, not on this component, so it has to be destroyed
        /// explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (joint != null) Destroy(joint);
            ReleaseSteer();
        }
    }

    /// <summary>
    /// Add reuses an existing component, keeping the later end time and the higher dps, so
    /// reapplying never shortens or weakens the shock. Each application still stuns for 0.35 s.
    /// </summary>
    public class MC_M2Shock : MonoBehaviour
    {
        private static readonly Color Col = new Color(1f, 0.95f, 0.35f);
        private DataHandler data;
        private Unit by;
        private float until;
        private float dps;
        private float next;

        public static void Add(DataHandler data, Unit by, float seconds, float dps)
        {
            if (!MC_PFx.Alive(data) || data.unit == null) return;
            MC_M2Shock s = data.unit.GetComponent<MC_M2Shock>();
            if (s == null) s = data.unit.gameObject.AddComponent<MC_M2Shock>();
            s.data = data;
            s.by = by;
            s.until = Mathf.Max(s.until, Time.time + seconds);
            s.dps = Mathf.Max(s.dps, dps);
            MC_HeroKits.Stun(data, 0.35f);
            if (MC_CombatHooks.StatusLooks) MC_StatusFx.Show(data, "stun", 0.5f);
            Vector3 at = data.mainRig.position;
            MC_FxStyle.Lightning(at + Vector3.up * 1.2f, at - Vector3.up * 0.4f, Col, 0.1f, MC_FxStyle.Family.Heavy);
            MC_FxStyle.Impact(at, Col, 0.35f, Vector3.up, MC_FxStyle.Family.Heavy);
        }

        private void Update()
        {
            if (data == null || !MC_PFx.Alive(data) || Time.time > until)
            {
                Destroy(this);
                return;
            }
            // Each half-second tick deals dps × 0.5 to the victim, so damage per second equals
            // dps. It also arcs to the first enemy found within 3 units for dps × 0.25, hitting at
            // most one unit per tick.
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            Vector3 at = data.mainRig.position;
            MC_PFx.Damage(data, dps * 0.5f, Vector3.up, by);
            Vector3 a = UnityEngine.Random.onUnitSphere * 0.6f;
            MC_FxStyle.Lightning(at + a, at - a + Vector3.up * 0.3f, Col, 0.05f, MC_FxStyle.Family.Heavy);
            // With no attacker, the victim's own team is used, so arcs jump only to units not on
            // the victim's team.
            Team team = by != null && by.data != null ? by.data.team : data.team;
            foreach (DataHandler n in MC_PFx.Units())
            {
                if (n == null || n == data || !MC_PFx.Alive(n)) continue;
                if (n.team == team) continue;
                if ((n.mainRig.position - at).sqrMagnitude >= 9f) continue;
                MC_FxStyle.Lightning(at, n.mainRig.position, Col, 0.06f, MC_FxStyle.Family.Heavy);
                MC_PFx.Damage(n, dps * 0.25f, (n.mainRig.position - at).normalized, by);
                break;
            }
        }
    }

    /// <summary>
    /// Repeated applications add a stack, up to 5, and like the shock keep the longer end time and
    /// higher dps. Stacks never fall until the component is destroyed.
    /// </summary>
    public class MC_M2Poison : MonoBehaviour
    {
        private static readonly Color Col = new Color(0.45f, 1f, 0.30f);
        private DataHandler data;
        private Unit by;
        private float until;
        private float dps;
        private int stacks;
        private float next;

        public static void Add(DataHandler data, Unit by, float seconds, float dps)
        {
            if (!MC_PFx.Alive(data) || data.unit == null) return;
            MC_M2Poison p = data.unit.GetComponent<MC_M2Poison>();
            if (p == null) p = data.unit.gameObject.AddComponent<MC_M2Poison>();
            p.data = data;
            p.by = by;
            p.stacks = Mathf.Min(5, p.stacks + 1);
            p.until = Mathf.Max(p.until, Time.time + seconds);
            p.dps = Mathf.Max(p.dps, dps);
            MC_TimedBuff held = MC_TimedBuff.For(data);
            // The buff values scale with stacks: 3 stacks gives 0.88 and -0.12, and 5 stacks gives
            // 0.8 and -0.2.
            if (held != null) held.Set("m2_poison", 1f - 0.04f * p.stacks, -0.04f * p.stacks, 0f, seconds);
            MC_Vfx.Burst(data.mainRig.position, Col, 10, 2f, 0.15f, 0.6f, -0.3f, 0.3f);
        }

        private void Update()
        {
            if (data == null || !MC_PFx.Alive(data) || Time.time > until)
            {
                Destroy(this);
                return;
            }
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            Vector3 at = data.mainRig.position;
            // Each stack beyond the first adds 35% to the tick: dps 10 with 3 stacks deals 5 × 1.7
            // = 8.5 every half second.
            MC_PFx.Damage(data, dps * 0.5f * (1f + 0.35f * (stacks - 1)), Vector3.down, by);
            MC_Vfx.Burst(at + Vector3.up * 0.4f, Col, 2 + stacks, 0.8f, 0.12f, 0.9f, -0.5f, 0.3f);
        }
    }
}
