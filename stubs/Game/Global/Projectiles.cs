// Stand-in for the game (Landfall.TABS): shots. MoveTransform flies a shot, ProjectileHit hurts
// the first foe it reaches, TeamHolder says whose it is, BlockMove lets a unit block shots.
using Landfall.TABS;
using UnityEngine;

// The side and the shooter an object belongs to.
public class TeamHolder : MonoBehaviour
{
    public Team team;
    public GameObject spawner;
}

// Flies its object: velocity (m/s) under gravity (m/s²), at simulationSpeed times game speed.
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    // The push a shot gets when fired; its length is the launch speed.
    public Vector3 selfImpulse;
    public float gravity = 9.81f;
    public float simulationSpeed = 1f;
    public bool rotationFollowVelocity = true;

    void Update()
    {
        float dt = Time.deltaTime * simulationSpeed;
        velocity += Vector3.down * gravity * dt;
        transform.position += velocity * dt;
        if (rotationFollowVelocity && velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }
}

// A shot's hit: damage to the first foe within radius, then the shot is gone. A shot that falls
// below the ground is gone too.
public class ProjectileHit : MonoBehaviour
{
    public float damage = 50f;
    public bool done;

    // How close to a body part the shot has to come.
    const float Radius = 0.5f;

    void Update()
    {
        if (done) return;
        Vector3 p = transform.position;
        if (p.y < 0f)
        {
            Finish();
            return;
        }
        TeamHolder th = GetComponent<TeamHolder>();
        foreach (DataHandler d in UnitRegistry.All())
        {
            if (d == null || d.Dead || d.mainRig == null || (th != null && d.team == th.team)) continue;
            if (!Near(d, p)) continue;
            BlockMove block = d.GetComponentInChildren<BlockMove>();
            if (block == null || !block.ProjectileBlock())
            {
                Unit by = th != null && th.spawner != null ? th.spawner.transform.root.GetComponent<Unit>() : null;
                MoveTransform move = GetComponent<MoveTransform>();
                Vector3 dir = move != null ? move.velocity : transform.forward;
                if (d.healthHandler != null) d.healthHandler.TakeDamage(damage, dir, by);
            }
            Finish();
            return;
        }
    }

    // Within radius of the unit's hip, torso or head.
    bool Near(DataHandler d, Vector3 p)
    {
        float reach = Radius + 0.3f;
        if ((d.mainRig.position - p).sqrMagnitude <= reach * reach) return true;
        if (d.torso != null && (d.torso.position - p).sqrMagnitude <= reach * reach) return true;
        return d.head != null && (d.head.position - p).sqrMagnitude <= reach * reach;
    }

    void Finish()
    {
        done = true;
        Destroy(gameObject);
    }
}

// A unit's guard against shots: blocks one shot per cooldown.
public class BlockMove : MonoBehaviour
{
    const float Cooldown = 1f;
    float readyAt;

    // Whether this guard stops the incoming shot.
    public bool ProjectileBlock()
    {
        if (Time.time < readyAt) return false;
        readyAt = Time.time + Cooldown;
        return true;
    }
}
