// Stand-in for the game (Landfall.TABS): holding. A Holdable is an object a unit can hold;
// HoldingHandler is what each of the unit's hands holds.
using Landfall.TABS;
using UnityEngine;

// Where the hands grip a holdable.
public class HoldableData
{
    public Transform rightHand;
    public Transform leftHand;
}

public class Holdable : MonoBehaviour
{
    public HoldableData holdableData = new HoldableData();
    // Kept in the hand when the unit is disarmed.
    public bool ignoreDissarm;
    public bool held;
    internal HoldingHandler holder;

    // Every hand lets go of this object; it drops where it is.
    public void LetGoOfall()
    {
        if (holder != null) holder.LetGoOfWeapon(gameObject);
    }
}

public class HoldingHandler : MonoBehaviour
{
    public enum HandType { Right, Left }
    public enum HandActivity { NotHolding, HoldingOneHanded }

    internal DataHandler data;
    internal Transform rightHand;
    internal Transform leftHand;
    public Holdable rightObject;
    public Holdable leftObject;
    public HandActivity rightHandActivity = HandActivity.NotHolding;
    public HandActivity leftHandActivity = HandActivity.NotHolding;

    // Puts holdable in the given hand.
    internal void GrabObject(Holdable holdable, HandType hand)
    {
        if (holdable == null) return;
        holdable.held = true;
        holdable.holder = this;
        if (hand == HandType.Left)
        {
            leftObject = holdable;
            leftHandActivity = HandActivity.HoldingOneHanded;
            holdable.holdableData.leftHand = leftHand;
        }
        else
        {
            rightObject = holdable;
            rightHandActivity = HandActivity.HoldingOneHanded;
            holdable.holdableData.rightHand = rightHand;
        }
    }

    // The hand holding weapon lets go: the object drops loose and its weapon stops being the
    // unit's. The weapon handler then gives that hand a fist, if it has a fist template.
    public void LetGoOfWeapon(GameObject weapon)
    {
        if (weapon == null) return;
        bool right = rightObject != null && rightObject.gameObject == weapon;
        bool left = leftObject != null && leftObject.gameObject == weapon;
        if (!right && !left) return;
        Holdable h = right ? rightObject : leftObject;
        if (right) { rightObject = null; rightHandActivity = HandActivity.NotHolding; }
        if (left) { leftObject = null; leftHandActivity = HandActivity.NotHolding; }
        h.held = false;
        h.holder = null;
        weapon.transform.SetParent(null, true);
        Weapon w = weapon.GetComponentInChildren<Weapon>();
        if (w != null) w.unit = null;
        WeaponHandler wh = data != null ? data.weaponHandler : GetComponent<WeaponHandler>();
        if (wh == null) return;
        if (right && wh.rightWeapon == w) wh.rightWeapon = null;
        if (left && wh.leftWeapon == w) wh.leftWeapon = null;
        if (wh.fistRefernce != null) wh.UseHands();
    }
}
