// Stand-in for the game (Landfall.TABS): the body's bookkeeping: every rigidbody of a unit
// (RigidbodyHolder) and the bones its looks hang on (UnitRig).
using UnityEngine;

public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs = new Rigidbody[0];
}

public class UnitRig : MonoBehaviour
{
    // Where a prop is worn.
    public enum EquipType { HeadMount, Wield, Wield_L, Wield_R }

    public Transform m_head;
    public Transform m_torso;
    public Transform m_waist;
    public Transform m_armLeft;
    public Transform m_wristLeft;
    public Transform m_armRight;
    public Transform m_wristRight;
    public Transform m_legLeft;
    public Transform m_footLeft;
    public Transform m_legRight;
    public Transform m_footRight;
}
