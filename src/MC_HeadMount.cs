using UnityEngine;

namespace GarneNo
{
    /// <summary>Places an accessory lengthwise across the unit's shoulders, just in front of and below
    /// the head, facing the way the unit faces and scaled to the given length.</summary>
    public static class MC_HeadMount
    {
        public static void Place(DataHandler d, Transform item, float length)
        {
            if (d == null || item == null || d.mainRig == null) return;
            Transform head = d.head != null ? d.head : d.mainRig.transform;
            Vector3 fw = MC_UnitOps.Flat(d.mainRig.transform.forward);
            // Facing straight up or down flattens to near zero, so this falls back to world
            // forward to give LookRotation a usable direction.
            if (fw.sqrMagnitude < 0.01f) fw = Vector3.forward;
            fw.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fw);
            // Offsets never shrink below half size. At scale 1 the centre sits 0.11 ahead of the
            // head and 0.07 below it.
            float s = Mathf.Max(0.5f, d.mainRig.transform.lossyScale.y);
            Vector3 c = head.position + fw * 0.11f * s - Vector3.up * 0.07f * s;
            item.position = c - right * length * 0.14f;
            item.rotation = Quaternion.LookRotation(fw, Vector3.up) * Quaternion.Euler(0f, 0f, -90f);  // lengthwise across the shoulders
            item.localScale = Vector3.one * length;
        }
    }
}
