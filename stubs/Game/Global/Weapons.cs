// Stand-in for the game (Landfall.TABS): held weapons. Weapon is the base of a melee or ranged
// weapon; WeaponHandler holds a unit's right and left weapon and makes them attack.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

public abstract class Weapon : MonoBehaviour
{
    public enum WeaponTargetType { Enemy, Ally }

    public WeaponTargetType m_weaponTargetType = WeaponTargetType.Enemy;

    // Reach in metres.
    public float maxRange = 1.5f;
    // Seconds between attacks.
    public float internalCooldown = 1f;

    // Set when the weapon is put in a unit's hand.
    public Unit unit;
    public float damageMultiplier = 1f;
    // Attack speed: cooldowns are divided by it.
    public float attackSpeedMultiplier = 1f;

    byte weaponIndex;
    float nextAttack;

    public void SetWeaponIndex(byte index) { weaponIndex = index; }

    internal bool Ready { get { return Time.time >= nextAttack; } }

    // One attack at targetPosition (on targetRig's unit, if any) along direction (zero: straight
    // at the target). Returns whether the weapon attacked; it waits out its cooldown unless told
    // to ignore it.
    public bool Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 direction, bool ignoreCooldown)
    {
        if (!ignoreCooldown && Time.time < nextAttack) return false;
        DataHandler target = targetRig != null ? targetRig.GetComponentInParent<DataHandler>() : null;
        if (unit != null && target == unit.data) return false;
        nextAttack = Time.time + Cooldown() / Mathf.Max(0.01f, attackSpeedMultiplier);
        if (direction == Vector3.zero) direction = targetPosition - transform.position;
        DoAttack(target, targetPosition, direction);
        return true;
    }

    protected virtual float Cooldown() { return internalCooldown; }

    protected abstract void DoAttack(DataHandler target, Vector3 targetPosition, Vector3 direction);
}

// A swung weapon. Its hit is the CollisionWeapon on it; a swing lasts as long as forceCurve.
public class MeleeWeapon : Weapon
{
    public AnimationCurve forceCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.25f, 1f), new Keyframe(0.5f, 0f));
    public bool isSwinging;

    float swingEnds;

    protected override void DoAttack(DataHandler target, Vector3 targetPosition, Vector3 direction)
    {
        float length = forceCurve != null && forceCurve.length > 0 ? forceCurve[forceCurve.length - 1].time : 0.5f;
        isSwinging = true;
        swingEnds = Time.time + length;
        if (target == null || target.Dead || target.mainRig == null) return;
        if (Vector3.Distance(transform.position, target.mainRig.position) > maxRange + 0.5f) return;
        CollisionWeapon cw = GetComponent<CollisionWeapon>();
        if (cw != null) cw.Hit(target, direction);
    }

    void Update()
    {
        if (isSwinging && Time.time >= swingEnds) isSwinging = false;
    }
}

// The damage a weapon part deals on contact.
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 40f;

    // One contact with target: the game's damage call with this weapon's damage.
    public void Hit(DataHandler target, Vector3 direction)
    {
        if (target == null || target.healthHandler == null) return;
        Weapon w = GetComponent<Weapon>();
        Unit by = w != null ? w.unit : GetComponentInParent<Unit>();
        float mult = w != null ? w.damageMultiplier : 1f;
        target.healthHandler.TakeDamage(damage * mult, direction, by);
    }
}

// A weapon that shoots ObjectToSpawn from its ShootPosition: numberOfObjects per shot, spawnDelay
// after the attack call (or between objects with useSpawnDelayForEveryShot), magSize shots a
// magazine, then reloadTime.
public class RangeWeapon : Weapon
{
    public GameObject ObjectToSpawn;
    public int magSize = 1;
    public float reloadTime = 1f;
    public int numberOfObjects = 1;
    // Most objects spawned in one frame; 0 is no limit.
    public int maxProjectilesPerFrane;
    // Degrees a shot may stray.
    public float spread;
    public float spawnDelay;
    public bool useSpawnDelayForEveryShot;
    // Cooldowns vary by up to a fifth either way.
    public bool randomCooldown = true;
    // While false the weapon does not fire.
    public bool allowedToFire = true;
    // Launch speed factor.
    public float charge = 1f;
    // Push back on the holder's body and on the weapon, per shot.
    public float torsoRecoil;
    public float shootRecoil;
    // Wind-up speed: spawnDelay is divided by it.
    public float attackSpeedM = 1f;
    public UnityEvent getAttackCallEvent = new UnityEvent();

    // Launch speed of a shot whose MoveTransform has no selfImpulse.
    const float ShootSpeed = 40f;

    string soundRef = "";
    int ammo = -1;
    float reloadedAt;
    readonly List<Action> shootActions = new List<Action>();

    public string SoundRef { get { return soundRef; } set { soundRef = value; } }

    public DataHandler connectedData { get { return unit != null ? unit.data : GetComponentInParent<DataHandler>(); } }

    public RangeWeapon() { maxRange = 20f; }

    public void AddShootAction(Action action) { shootActions.Add(action); }

    public int GetAmmo() { return ammo < 0 ? magSize : ammo; }

    protected override float Cooldown()
    {
        return randomCooldown ? internalCooldown * UnityEngine.Random.Range(0.8f, 1.2f) : internalCooldown;
    }

    protected override void DoAttack(DataHandler target, Vector3 targetPosition, Vector3 direction)
    {
        if (!allowedToFire) return;
        if (ammo < 0) ammo = magSize;
        if (ammo == 0)
        {
            if (Time.time < reloadedAt) return;
            ammo = magSize;
        }
        getAttackCallEvent.Invoke();
        ammo--;
        if (ammo == 0) reloadedAt = Time.time + reloadTime;
        StartCoroutine(Fire(target, targetPosition));
    }

    IEnumerator Fire(DataHandler target, Vector3 targetPosition)
    {
        float delay = spawnDelay / Mathf.Max(0.01f, attackSpeedM);
        if (delay > 0f && !useSpawnDelayForEveryShot) yield return new WaitForSeconds(delay);
        int thisFrame = 0;
        for (int i = 0; i < Mathf.Max(1, numberOfObjects); i++)
        {
            if (delay > 0f && useSpawnDelayForEveryShot) yield return new WaitForSeconds(delay);
            else if (maxProjectilesPerFrane > 0 && thisFrame >= maxProjectilesPerFrane)
            {
                thisFrame = 0;
                yield return null;
            }
            ShootPosition sp = GetComponentInChildren<ShootPosition>();
            Vector3 from = sp != null ? sp.transform.position : transform.position;
            Vector3 to = target != null && target.mainRig != null ? target.mainRig.position : targetPosition;
            Shoot(from, to - from);
            thisFrame++;
        }
        foreach (var a in shootActions.ToArray()) a();
    }

    void Shoot(Vector3 from, Vector3 aim)
    {
        Vector3 dir = aim.sqrMagnitude > 0f ? aim.normalized : transform.forward;
        if (spread > 0f) dir = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * dir;
        DataHandler holder = connectedData;
        if (holder != null && holder.mainRig != null && torsoRecoil != 0f) holder.mainRig.AddForce(-dir * torsoRecoil, ForceMode.Impulse);
        Rigidbody own = GetComponent<Rigidbody>();
        if (own != null && shootRecoil != 0f) own.AddForce(-dir * shootRecoil, ForceMode.Impulse);
        if (ObjectToSpawn == null) return;
        GameObject shot = Instantiate(ObjectToSpawn, from, Quaternion.LookRotation(dir));
        shot.SetActive(true);
        TeamHolder th = shot.GetComponent<TeamHolder>() ?? shot.AddComponent<TeamHolder>();
        if (holder != null) th.team = holder.team;
        th.spawner = unit != null ? unit.gameObject : gameObject;
        MoveTransform move = shot.GetComponent<MoveTransform>() ?? shot.AddComponent<MoveTransform>();
        float speed = move.selfImpulse.magnitude > 1f ? move.selfImpulse.magnitude : ShootSpeed;
        move.velocity = dir * speed * charge;
        ProjectileHit hit = shot.GetComponent<ProjectileHit>();
        if (hit != null) hit.damage *= damageMultiplier;
    }
}

// Where a ranged weapon's shots leave.
public class ShootPosition : MonoBehaviour
{
}

// A unit's weapons: the one in each hand and the list of all of them.
public class WeaponHandler : MonoBehaviour
{
    internal DataHandler data;
    public Weapon rightWeapon;
    public Weapon leftWeapon;
    // The fists' template (a MeleeWeapon and CollisionWeapon giving reach and damage): while
    // set, a hand that lets go of its weapon gets a fist.
    public GameObject fistRefernce;

    List<Weapon> allWeapons = new List<Weapon>();

    internal void AddWeapon(Weapon weapon)
    {
        if (weapon == null || allWeapons.Contains(weapon)) return;
        allWeapons.Add(weapon);
        weapon.SetWeaponIndex((byte)(allWeapons.Count - 1));
    }

    // Bare hands: a fist on each hand that holds nothing.
    public void UseHands()
    {
        if (data == null) return;
        HoldingHandler holding = data.unit != null ? data.unit.holdingHandler : null;
        if (holding == null || holding.rightObject == null) rightWeapon = Fist(data.rightHand);
        if (holding == null || holding.leftObject == null) leftWeapon = Fist(data.leftHand);
    }

    MeleeWeapon Fist(Transform hand)
    {
        if (hand == null) return null;
        MeleeWeapon fist = hand.GetComponent<MeleeWeapon>() ?? hand.gameObject.AddComponent<MeleeWeapon>();
        MeleeWeapon template = fistRefernce != null ? fistRefernce.GetComponent<MeleeWeapon>() : null;
        CollisionWeapon templateHit = fistRefernce != null ? fistRefernce.GetComponent<CollisionWeapon>() : null;
        fist.unit = data.unit;
        fist.maxRange = template != null ? template.maxRange : 1f;
        fist.internalCooldown = template != null ? template.internalCooldown : 1f;
        if (data.unit != null && data.unit.unitBlueprint != null)
        {
            fist.damageMultiplier = data.unit.unitBlueprint.damageMultiplier;
            fist.attackSpeedMultiplier = data.unit.unitBlueprint.attackSpeedMultiplier;
        }
        CollisionWeapon cw = hand.GetComponent<CollisionWeapon>() ?? hand.gameObject.AddComponent<CollisionWeapon>();
        cw.damage = templateHit != null ? templateHit.damage : 10f;
        AddWeapon(fist);
        if (data.unit != null) data.unit.FitReach(fist.maxRange);
        return fist;
    }

    // Whether a held weapon is off its cooldown.
    internal bool AnyReady()
    {
        return (rightWeapon != null && rightWeapon.isActiveAndEnabled && rightWeapon.Ready)
            || (leftWeapon != null && leftWeapon.isActiveAndEnabled && leftWeapon.Ready);
    }

    // Every held weapon attacks (each on its own cooldown).
    public void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 direction)
    {
        if (data != null && data.Dead) return;
        if (rightWeapon != null && rightWeapon.isActiveAndEnabled) rightWeapon.Attack(targetPosition, targetRig, direction, false);
        if (leftWeapon != null && leftWeapon.isActiveAndEnabled) leftWeapon.Attack(targetPosition, targetRig, direction, false);
    }
}

// The hand parts of the body.
public class HandRight : MonoBehaviour
{
}

public class HandLeft : MonoBehaviour
{
}

// The sound a weapon part makes on contact (the stand-in plays none).
public class CollisionSound : MonoBehaviour
{
}

// A face decoration on a unit's head.
public class GooglyEye : MonoBehaviour
{
}
