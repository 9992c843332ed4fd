using UnityEngine;

namespace GarneNo
{
    // Lets a hanging part swing: it points along gravity, pushed back by how
    // fast it moves, and eases toward that direction each frame.
    public class MC_Swing : MonoBehaviour
    {
        private Vector3 lastPos;
        private bool started;
        private Vector3 dir = Vector3.down;

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (transform.parent == null || dt <= 0f) return;
            Vector3 pos = transform.position;
            // Seeds lastPos on the first frame so the first velocity is zero rather than the
            // distance from the origin.
            if (!started) { started = true; lastPos = pos; }
            Vector3 velocity = (pos - lastPos) / dt;
            lastPos = pos;
            // Velocity is capped at 30 and tripled. At rest the part hangs straight down; at 5
            // units/s sideways the push of 15 against 9.8 down tilts it back about 57 degrees.
            Vector3 target = (Vector3.down * 9.8f - Vector3.ClampMagnitude(velocity, 30f) * 3f).normalized;
            dir = Vector3.Slerp(dir, target, Mathf.Clamp01(dt * 7f)).normalized;
            transform.rotation = Quaternion.FromToRotation(Vector3.down, dir);
        }
    }
}
