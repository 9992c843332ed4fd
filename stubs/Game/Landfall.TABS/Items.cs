// Stand-in for the game (Landfall.TABS): the items of the content database: a prop's wear data,
// the item records on weapon and clothing prefabs, and factions.
using System;
using UnityEngine;

namespace Landfall.TABS
{
    // How one prop is worn: where, offset, scale and colours (palette indices per material).
    [Serializable]
    public class PropItemData
    {
        public UnitRig.EquipType m_equip = UnitRig.EquipType.HeadMount;
        public Vector3 m_positionOffset = Vector3.zero;
        public Vector3 m_scale = Vector3.one;
        public int[] m_colors = new int[0];
        public bool[] m_isTeamColor = new bool[0];
    }

    // The database record on a weapon prefab, with what the weapon adds to the cost of a unit that holds it.
    public class WeaponItem : MonoBehaviour
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public int cost;
    }

    // The database record on a clothing prefab.
    public class CharacterItem : MonoBehaviour
    {
        public DatabaseEntity Entity = new DatabaseEntity();
    }

    // A named list of units.
    public class Faction : ScriptableObject, IDatabaseEntity
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public UnitBlueprint[] Units = new UnitBlueprint[0];
    }
}
