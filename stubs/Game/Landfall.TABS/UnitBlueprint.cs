// Stand-in for the game (Landfall.TABS): UnitBlueprint, the recipe of a unit (stats, weapons,
// props) and the spawner that builds a unit's body from it.
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    // Pool bookkeeping a spawn may carry; the stand-in has no pools.
    public struct UnitPoolInfo { }

    public class UnitBlueprint : ScriptableObject, IDatabaseEntity
    {
        public DatabaseEntity Entity = new DatabaseEntity();

        // The unit's name in the database, else the asset's name.
        public string Name { get { return Entity != null && !string.IsNullOrEmpty(Entity.Name) ? Entity.Name : name; } }

        // The base rig prefab the unit is made from. The stand-in builds every unit on its
        // standard body, whatever is set here.
        public GameObject UnitBase;

        public float health = 100f;
        public float sizeMultiplier = 1f;
        public float massMultiplier = 1f;
        public float damageMultiplier = 1f;
        public float attackSpeedMultiplier = 1f;
        public float movementSpeedMuiltiplier = 1f;
        public float balanceMultiplier = 1f;
        public float balanceForceMultiplier = 1f;
        public int unitCost = 100;

        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public PropItemData RightWeaponData;
        public PropItemData LeftWeaponData;

        // Extra parts (such as the game's special abilities) spawned under the unit.
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];

        // Clothing and other props, each mounted as its PropItemData says.
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];

        // The unit's own cost, with its weapons' costs added when includeEquipment is true.
        public int GetUnitCost(bool includeEquipment)
        {
            return unitCost + (includeEquipment ? CostOf(RightWeapon) + CostOf(LeftWeapon) : 0);
        }

        static int CostOf(GameObject weapon)
        {
            WeaponItem item = weapon != null ? weapon.GetComponent<WeaponItem>() : null;
            return item != null ? item.cost : 0;
        }

        // Builds one unit at position, facing rotation, on team. Returns the unit's root object.
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float sizeMultiplier = 1f, UnitPoolInfo? poolInfo = null)
        {
            float size = Mathf.Max(0.05f, sizeMultiplier * this.sizeMultiplier);
            GameObject root = new GameObject(Name);
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.transform.localScale = Vector3.one * size;

            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            HealthHandler hh = root.AddComponent<HealthHandler>();
            HoldingHandler holding = root.AddComponent<HoldingHandler>();
            WeaponHandler weapons = root.AddComponent<WeaponHandler>();
            unit.api = root.AddComponent<AI.UnitAPI>();
            GameObjectEntity entity = root.AddComponent<GameObjectEntity>();
            entity.EntityManager.AddComponentData(entity.Entity, new AI.Components.Tags.HasTargetTag());

            unit.data = data;
            unit.unitBlueprint = this;
            unit.holdingHandler = holding;
            data.unit = unit;
            data.team = team;
            data.maxHealth = health;
            data.health = health;
            data.healthHandler = hh;
            data.weaponHandler = weapons;
            hh.data = data;
            holding.data = data;
            weapons.data = data;

            BuildBody(root.transform, data, massMultiplier);
            foreach (TeamColor tc in root.GetComponentsInChildren<TeamColor>()) tc.SetTeamColor(team);

            holding.leftHand = data.leftHand;
            holding.rightHand = data.rightHand;
            unit.api.unit = unit;
            weapons.fistRefernce = Fists(root.transform);

            // Reach comes from what the unit holds.
            unit.m_AttackDistance = 0f;
            unit.m_PreferedDistance = 0f;
            var spawned = new List<GameObject>();
            if (RightWeapon != null) SetWeapon(unit, team, RightWeapon, RightWeaponData, HoldingHandler.HandType.Right, rotation, spawned, true);
            if (LeftWeapon != null) SetWeapon(unit, team, LeftWeapon, LeftWeaponData, HoldingHandler.HandType.Left, rotation, spawned, true);
            if (holding.rightObject == null && holding.leftObject == null) weapons.UseHands();

            for (int i = 0; m_props != null && i < m_props.Length; i++)
            {
                if (m_props[i] == null) continue;
                PropItemData pd = m_propData != null && i < m_propData.Length ? m_propData[i] : null;
                MountProp(data, m_props[i], pd);
            }

            foreach (GameObject child in objectsToSpawnAsChildren ?? new GameObject[0])
            {
                if (child == null) continue;
                GameObject made = Object.Instantiate(child, root.transform.position, root.transform.rotation, root.transform);
                made.SetActive(true);
                foreach (TeamColor tc in made.GetComponentsInChildren<TeamColor>()) tc.SetTeamColor(team);
            }

            unit.api.UpdateECSValues();
            UnitRegistry.Add(data);
            return new[] { root };
        }

        // The fists' template, kept switched off under the unit: reach 1 m, 10 damage a hit.
        static GameObject Fists(Transform root)
        {
            GameObject fists = new GameObject("Fists");
            fists.transform.SetParent(root, false);
            fists.SetActive(false);
            fists.AddComponent<MeleeWeapon>().maxRange = 1f;
            fists.AddComponent<CollisionWeapon>().damage = 10f;
            return fists;
        }

        // The standard body: a hip (the main rigidbody) with the torso, head, arms, hands, legs
        // and feet under it, each with a collider, a rigidbody and a mesh. Heights are metres
        // for a unit of size 1.
        static void BuildBody(Transform root, DataHandler data, float mass)
        {
            GameObject rigs = new GameObject("Rigidbodies");
            rigs.transform.SetParent(root, false);
            rigs.AddComponent<TeamColor>();
            Transform rig = rigs.transform;
            Vector3 limb = new Vector3(0.15f, 0.25f, 0.15f);
            GameObject hip = Part("Hip", rig, new Vector3(0f, 1.0f, 0f), PrimitiveType.Cube, new Vector3(0.4f, 0.25f, 0.25f), 8f * mass);
            GameObject torso = Part("Torso", hip.transform, new Vector3(0f, 0.45f, 0f), PrimitiveType.Cube, new Vector3(0.45f, 0.6f, 0.25f), 8f * mass);
            GameObject head = Part("Head", torso.transform, new Vector3(0f, 0.5f, 0f), PrimitiveType.Sphere, new Vector3(0.35f, 0.35f, 0.35f), 4f * mass);
            GameObject armL = Part("Arm_Left", torso.transform, new Vector3(-0.35f, 0.25f, 0f), PrimitiveType.Capsule, limb, 2f * mass);
            GameObject armR = Part("Arm_Right", torso.transform, new Vector3(0.35f, 0.25f, 0f), PrimitiveType.Capsule, limb, 2f * mass);
            GameObject handL = Part("Hand_Left", armL.transform, new Vector3(0f, -0.5f, 0.1f), PrimitiveType.Sphere, Vector3.one * 0.12f, 1f * mass);
            GameObject handR = Part("Hand_Right", armR.transform, new Vector3(0f, -0.5f, 0.1f), PrimitiveType.Sphere, Vector3.one * 0.12f, 1f * mass);
            GameObject legL = Part("Leg_Left", hip.transform, new Vector3(-0.15f, -0.45f, 0f), PrimitiveType.Capsule, limb, 3f * mass);
            GameObject legR = Part("Leg_Right", hip.transform, new Vector3(0.15f, -0.45f, 0f), PrimitiveType.Capsule, limb, 3f * mass);
            GameObject footL = Part("Foot_Left", legL.transform, new Vector3(0f, -0.45f, 0.05f), PrimitiveType.Cube, new Vector3(0.15f, 0.1f, 0.25f), 1f * mass);
            GameObject footR = Part("Foot_Right", legR.transform, new Vector3(0f, -0.45f, 0.05f), PrimitiveType.Cube, new Vector3(0.15f, 0.1f, 0.25f), 1f * mass);
            handL.AddComponent<HandLeft>();
            handR.AddComponent<HandRight>();
            hip.GetComponent<Rigidbody>().isKinematic = false;

            data.mainRig = hip.GetComponent<Rigidbody>();
            data.hip = hip.transform;
            data.torso = torso.transform;
            data.head = head.transform;
            data.leftArm = armL.transform;
            data.rightArm = armR.transform;
            data.leftHand = handL.transform;
            data.rightHand = handR.transform;
            data.legLeft = legL.transform;
            data.legRight = legR.transform;
            data.footLeft = footL.transform;
            data.footRight = footR.transform;

            UnitRig bones = root.gameObject.AddComponent<UnitRig>();
            bones.m_head = new GameObject("Head_Bone").transform;
            bones.m_head.SetParent(head.transform, false);
            bones.m_torso = torso.transform;
            bones.m_waist = hip.transform;
            bones.m_armLeft = armL.transform;
            bones.m_wristLeft = handL.transform;
            bones.m_armRight = armR.transform;
            bones.m_wristRight = handR.transform;
            bones.m_legLeft = legL.transform;
            bones.m_footLeft = footL.transform;
            bones.m_legRight = legR.transform;
            bones.m_footRight = footR.transform;
            data.allRigs = root.gameObject.AddComponent<RigidbodyHolder>();
            data.allRigs.AllRigs = rig.GetComponentsInChildren<Rigidbody>();
        }

        // A body part: a child at a local offset with a collider, a rigidbody and a mesh of the
        // given shape and size. Only the hip is simulated; the limbs ride on it (kinematic).
        static GameObject Part(string partName, Transform parent, Vector3 localPosition, PrimitiveType shape, Vector3 size, float mass)
        {
            GameObject go = new GameObject(partName);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.AddComponent<SphereCollider>().radius = Mathf.Max(size.x, size.y, size.z) * 0.5f;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.isKinematic = true;
            GameObject mesh = GameObject.CreatePrimitive(shape);
            mesh.name = partName + "_Mesh";
            Object.DestroyImmediate(mesh.GetComponent<Collider>());
            mesh.transform.SetParent(go.transform, false);
            mesh.transform.localScale = size;
            return go;
        }

        static void MountProp(DataHandler data, GameObject prefab, PropItemData pd)
        {
            UnitRig.EquipType equip = pd != null ? pd.m_equip : UnitRig.EquipType.HeadMount;
            Transform at = equip == UnitRig.EquipType.Wield_L ? data.leftHand
                : equip == UnitRig.EquipType.Wield_R || equip == UnitRig.EquipType.Wield ? data.rightHand
                : data.head;
            GameObject prop = Object.Instantiate(prefab, at);
            prop.SetActive(true);
            prop.transform.localPosition = pd != null ? pd.m_positionOffset : Vector3.zero;
            if (pd != null) prop.transform.localScale = pd.m_scale;
        }

        // Builds prefab into the unit's hand and hands it to the unit's weapon handler. The new
        // objects are added to spawned. With addToWeaponList false the caller files the weapon
        // in the handler's list itself.
        public Weapon SetWeapon(Unit unit, Team team, GameObject prefab, PropItemData data, HoldingHandler.HandType hand, Quaternion rotation, List<GameObject> spawned, bool addToWeaponList)
        {
            if (unit == null || prefab == null || unit.data == null) return null;
            HoldingHandler holding = unit.holdingHandler;
            WeaponHandler handler = unit.data.weaponHandler;
            Transform handT = hand == HoldingHandler.HandType.Left ? unit.data.leftHand : unit.data.rightHand;
            if (handT == null) return null;

            GameObject go = Object.Instantiate(prefab, handT.position, rotation);
            go.SetActive(true);
            Weapon weapon = go.GetComponentInChildren<Weapon>();
            if (weapon == null)
            {
                Object.Destroy(go);
                return null;
            }
            spawned?.Add(go);
            go.transform.SetParent(handT, true);
            go.transform.localPosition = data != null ? data.m_positionOffset : Vector3.zero;

            TeamHolder th = go.GetComponent<TeamHolder>() ?? go.AddComponent<TeamHolder>();
            th.team = team;
            th.spawner = unit.gameObject;
            foreach (TeamColor tc in go.GetComponentsInChildren<TeamColor>()) tc.SetTeamColor(team);

            weapon.unit = unit;
            weapon.damageMultiplier = damageMultiplier;
            weapon.attackSpeedMultiplier = attackSpeedMultiplier;
            if (weapon is RangeWeapon rw) rw.attackSpeedM = attackSpeedMultiplier;

            Holdable holdable = go.GetComponent<Holdable>() ?? go.AddComponent<Holdable>();
            if (holding != null) holding.GrabObject(holdable, hand);

            if (handler != null)
            {
                if (hand == HoldingHandler.HandType.Left) handler.leftWeapon = weapon;
                else handler.rightWeapon = weapon;
                if (addToWeaponList) handler.AddWeapon(weapon);
            }
            unit.FitReach(weapon.maxRange);
            return weapon;
        }
    }
}
