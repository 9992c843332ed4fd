// Stand-in for the game (Landfall.TABS): DataHandler, the component on a unit's tree that holds
// the unit's state: team, health, death, the body parts and the current target.
using Landfall.TABS;
using UnityEngine;

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public Team team;

    public float maxHealth = 100f;
    public float health = 100f;
    public bool Dead;

    // The body: mainRig is the hip's rigidbody, the rest are the limbs' transforms.
    public Rigidbody mainRig;
    public Transform hip;
    public Transform torso;
    public Transform head;
    public Transform leftArm;
    public Transform rightArm;
    public Transform leftHand;
    public Transform rightHand;
    public Transform legLeft;
    public Transform legRight;
    public Transform footLeft;
    public Transform footRight;
    public RigidbodyHolder allRigs;

    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;

    // The nearest living foe, picked again every frame while the battle runs.
    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public float distanceToTarget;

    // Footing: grounded while the hip is close to the ground.
    public bool isGrounded;
    public float sinceGrounded;
    public float cantFallForSeconds;
    // Seconds the unit has been down (hip under half its standing height); 0 while up.
    public float fallTime;
    // Where the hip was at the end of the last frame.
    public Vector3 lastPos;
    public float ragdollControl = 1f;
    public float muscleControl = 1f;

    // Hip height above the ground when standing, for a unit of size 1.
    const float StandHeight = 1f;

    void Update()
    {
        if (mainRig == null) return;
        float stand = StandHeight * transform.lossyScale.y;
        isGrounded = mainRig.position.y <= stand + 0.25f;
        sinceGrounded = isGrounded ? 0f : sinceGrounded + Time.deltaTime;
        if (cantFallForSeconds > 0f) cantFallForSeconds = Mathf.Max(0f, cantFallForSeconds - Time.deltaTime);
        fallTime = mainRig.position.y < stand * 0.5f && cantFallForSeconds <= 0f ? fallTime + Time.deltaTime : 0f;
    }

    void LateUpdate()
    {
        if (mainRig != null) lastPos = mainRig.position;
    }
}
