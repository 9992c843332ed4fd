// Stand-in for the game (Landfall.TABS): HealthHandler, the unit's health component. Damage
// lowers DataHandler.health; at zero the unit dies.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

// The kind of a hit.
public enum DamageType { }

public class HealthHandler : MonoBehaviour
{
    public DataHandler data;

    readonly List<Action> dieActions = new List<Action>();

    public void AddDieAction(Action action) { dieActions.Add(action); }

    // Lowers health by damage, coming from direction; the damager is credited with the health
    // the hit took. At zero health the unit dies.
    public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = default(DamageType))
    {
        if (data == null || data.Dead || damage <= 0f) return;
        float dealt = Mathf.Min(damage, data.health);
        data.health -= damage;
        if (damager != null) damager.damageDealt += dealt;
        if (data.health <= 0f) Die();
    }

    // The unit dies: no health, flagged dead, no target, and the die actions run.
    public void Die()
    {
        if (data == null || data.Dead) return;
        data.health = 0f;
        data.Dead = true;
        data.targetData = null;
        foreach (var a in dieActions.ToArray()) a();
    }
}
