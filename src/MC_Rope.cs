using System;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// A wire drawn between two points: a <see cref="LineRenderer"/> ribboning the span, optionally with a hook or
    /// weight at the loose end. The line uses <see cref="MC_Stands.Solid"/> as its material.
    /// </summary>
    public sealed class MC_Rope
    {
        /// <summary>What rides the loose end.</summary>
        public enum HeadStyle { None, Hook, Weight }

        public readonly GameObject Root;
        public readonly LineRenderer Line;
        public readonly Transform Head;          // null when built without one
        readonly int points;

        public bool Alive => Root != null;

        MC_Rope(GameObject root, LineRenderer line, Transform head, int points)
        { Root = root; Line = line; Head = head; this.points = points; }

        // -- construction -------------------------------------------------------------------------------------

        /// <summary>
        /// Builds the wire and its head. The object is kept alive for 60 seconds via <see cref="MC_Tools2.Keep"/>.
        /// </summary>
        public static MC_Rope Create(Color colour, float width = 0.07f, int points = 16, HeadStyle head = HeadStyle.Hook, string name = "MC_Rope")
        {
            // At least 2 points keeps points - 1 in Lay above zero; 64 caps the buffer.
            points = Mathf.Clamp(points, 2, 64);

            GameObject go = new GameObject(name);
            LineRenderer lr = go.AddComponent<LineRenderer>();

            // Shared material, so every wire draws with the one instance and none is created per
            // rope.
            lr.sharedMaterial = MC_Stands.Solid;

            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.numCapVertices = 3;
            lr.startColor = colour;
            // The loose end is drawn 25% darker than the holder end.
            lr.endColor = Color.Lerp(colour, Color.black, 0.25f);
            // Lay writes world positions, so the root's own transform never shifts the wire.
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // All points start at the origin until the first Lay.
            for (int i = 0; i < points; i++) lr.SetPosition(i, Vector3.zero);

            Transform tip = null;
            if (head != HeadStyle.None)
            {
                tip = new GameObject("MC_RopeHead").transform;
                // Parented to the root so that destroying Root also removes the head; false keeps
                // its local pose at zero.
                tip.SetParent(go.transform, false);
                if (head == HeadStyle.Hook) BuildHook(tip);
                else BuildWeight(tip);
            }

            MC_Tools2.Keep(go, 60f);
            return new MC_Rope(go, lr, tip, points);
        }

        static void BuildHook(Transform h)
        {
            // A hook: a shank, a knob and a collar, with three claws set 120 degrees apart around it.
            MC_Tools2.Part(h, PrimitiveType.Cylinder, MC_Tools2.Steel, new Vector3(0f, 0f, 0.02f), new Vector3(0.05f, 0.14f, 0.05f), new Vector3(90f, 0f, 0f));
            MC_Tools2.Part(h, PrimitiveType.Sphere, MC_Tools2.DarkSteel, new Vector3(0f, 0f, 0.17f), new Vector3(0.07f, 0.07f, 0.09f));
            MC_Tools2.Part(h, PrimitiveType.Cylinder, MC_Tools2.DarkSteel, new Vector3(0f, 0f, -0.1f), new Vector3(0.08f, 0.015f, 0.08f), new Vector3(90f, 0f, 0f));
            for (int k = 0; k < 3; k++)
            {
                float a = k * 120f;
                GameObject claw = new GameObject("claw");
                claw.transform.SetParent(h, false);
                // Claws turn about local z, which Lay points along the wire with LookRotation, so
                // they open around the wire's axis.
                claw.transform.localRotation = Quaternion.Euler(0f, 0f, a);
                MC_Tools2.Part(claw.transform, PrimitiveType.Cube, MC_Tools2.Steel, new Vector3(0.075f, 0f, 0.075f), new Vector3(0.025f, 0.025f, 0.2f), new Vector3(0f, 150f, 0f));
                MC_Tools2.Part(claw.transform, PrimitiveType.Cube, MC_Tools2.Hazard, new Vector3(0.115f, 0f, 0f), new Vector3(0.02f, 0.02f, 0.05f), new Vector3(0f, 150f, 0f));
            }
        }

        static void BuildWeight(Transform h)
        {
            // A weight: a ball crossed by three bars along the three axes.
            MC_Tools2.Part(h, PrimitiveType.Sphere, MC_Tools2.DarkSteel, Vector3.zero, new Vector3(0.17f, 0.17f, 0.17f));
            MC_Tools2.Part(h, PrimitiveType.Cube, MC_Tools2.Steel, Vector3.zero, new Vector3(0.05f, 0.05f, 0.3f));
            MC_Tools2.Part(h, PrimitiveType.Cube, MC_Tools2.Steel, Vector3.zero, new Vector3(0.05f, 0.3f, 0.05f));
            MC_Tools2.Part(h, PrimitiveType.Cube, MC_Tools2.Steel, Vector3.zero, new Vector3(0.3f, 0.05f, 0.05f));
        }

        // -- per-frame ----------------------------------------------------------------------------------------

        /// <summary>
        /// Draw from <paramref name="from"/> to <paramref name="to"/>. <paramref name="slack"/> droops the middle of the
        /// span; <paramref name="wave"/> adds a travelling wobble. Cheap enough to call every rendered frame.
        /// </summary>
        public void Lay(Vector3 from, Vector3 to, float slack = 0f, float wave = 0f, float phase = 0f)
        {
            // After Destroy the root compares equal to null, so calls on a removed wire do
            // nothing.
            if (Root == null) return;

            Vector3 along = to - from;
            float length = along.magnitude;
            // A zero-length span falls back to forward instead of dividing by zero.
            Vector3 dir = length > 0.001f ? along / length : Vector3.forward;
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            // A near-vertical wire makes the cross product with up almost zero, under 0.1 in
            // length, so a fixed sideways axis is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // side and fwd are both perpendicular to the wire, giving the wobble two axes off the
            // line.
            Vector3 fwd = Vector3.Cross(side, dir);

            // Match the points buffer that was allocated at construction.
            for (int i = 0; i < points; i++)
            {
                float f = i / (float)(points - 1);            // 0 at the holder, 1 at the tip
                float arc = Mathf.Sin(f * Mathf.PI);          // 0 at both ends, full mid-air
                // Droop example: slack 0.2 on a 10-unit span lowers the midpoint (f = 0.5) by
                // 0.2*10*0.25 = 0.5.
                Vector3 p = from + along * f;

                // Slack is parabolic in `f`: zero at both pinned ends, deepest at mid-span.
                p.y -= slack * length * f * (1f - f);

                // Scaling by arc keeps both ends pinned while the wobble is largest mid-span.
                if (wave > 0f) p += (side * Mathf.Sin(f * 9f + phase) + fwd * Mathf.Cos(f * 7f + phase) * 0.6f) * wave * arc;
                Line.SetPosition(i, p);
            }

            if (Head != null)
            {
                Head.position = to;
                // A near-zero span keeps the head's last rotation, since its direction is
                // meaningless.
                if (length > 0.01f) Head.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }

        /// <summary>Show or hide the wire without losing the object.</summary>
        public void SetVisible(bool on) { if (Root != null) { Line.enabled = on; if (Head != null) Head.gameObject.SetActive(on); } }

        /// <summary>Remove the wire now rather than waiting out the keep timer.</summary>
        public void Destroy() { if (Root != null) UnityEngine.Object.Destroy(Root); }
    }
}
