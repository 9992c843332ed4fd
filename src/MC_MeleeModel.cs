/*
 * Swaps a melee weapon's own renderers for a generated model chosen by index into Names, then adds
 * per-kind idle effects, a swing trail, a looping hum, special attacks and hit modifiers. Start
 * calls Build, which measures and hides the existing renderers, places and scales an
 * "MC_WeaponModel" child along the prefab's longest axis, and adds the trail and sound. Update
 * runs the idle effects and the trail and hum each frame. Tick records the holder, snaps the model
 * to a hand, and either drives punches for fist-like kinds or forces attacks when swings stall.
 * OnSwing, Modify and OnHit react to swings and hits, and Land runs the same Modify, OnHit and
 * OnKill chain for hits this class drives itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using GarneNo;
using GarneNo.Database;
using GarneNo.Database.Content;
using GarneNo.Database.Serializables;
using GarneNo_UnitCreator;
using GarneNo.UI.Unity;

namespace GarneNo
{
	/// <summary>
	/// Melee add-on that both draws the weapon and takes part in the hit chain as an MC_MeleeBase,
	/// so Land can find it among its siblings with GetComponents.
	/// </summary>
	public class MC_MeleeModel : MC_MeleeBase
	{
		/// <summary>
		/// Index into Names. Kind clamps it, so -5 selects "Fists" and 200 selects the last entry
		/// instead of throwing.
		/// </summary>
		public int model;

		/// <summary>
		/// Distance in world units that the hand point is shifted along the model axis. Build and
		/// FitHand divide it by the prefab scale before using it in local space.
		/// </summary>
		public float grip;

		/// <summary>
		/// Extra Euler rotation applied in the model's frame after its up axis has been aligned
		/// with the prefab's long axis.
		/// </summary>
		public Vector3 angle;

		/// <summary>
		/// The "MC_WeaponModel" child. It stays null until Build runs, which is why most methods
		/// check it before use.
		/// </summary>
		private Transform built;

		/// <summary>
		/// Time before which Alive does nothing, so idle effects fire at most every 0.12 s.
		/// </summary>
		private float nextFx;

		/// <summary>
		/// One light per weapon, created on first use by Light and moved and recoloured on every
		/// later call.
		/// </summary>
		private Light glowLight;

		/// <summary>
		/// Scabbard object created once for katana kinds. It is parented to the holder's body, so
		/// OnDestroy has to remove it explicitly.
		/// </summary>
		private GameObject sheath;

		/// <summary>
		/// Last holder seen by Tick or OnSwing. Modify and FistHit fall back to it when a hit
		/// carries no runtime.
		/// </summary>
		private DataHandler holder;

		/// <summary>
		/// Number of successful hand snaps in FitHand. Snapping stops after four.
		/// </summary>
		private int anchors;

		private float nextAnchor;

		/// <summary>
		/// Makes the draw flash in OnSwing happen only on the first swing.
		/// </summary>
		private bool drawn;

		/// <summary>
		/// Counts FistHit calls. Styles 2 and 3 use it to fire extra effects on every fourth and
		/// every third hit.
		/// </summary>
		private int hitCount;

		/// <summary>
		/// Set by Modify when a style 1 bonus roll succeeds, and cleared by the next FistHit, which
		/// then plays the large flash.
		/// </summary>
		private bool flashNext;

		/// <summary>
		/// Toggled by every Jab, so punches alternate between the left and right hand.
		/// </summary>
		private bool leftJab;

		private float nextPunch;

		private float nextWatch;

		/// <summary>
		/// Counts forced game attacks that were not followed by a real swing within a second. It
		/// only ever grows, so once it reaches 2, SwingWatch drives hits itself from then on.
		/// </summary>
		private int forcedFails;

		/// <summary>
		/// True only while PunchDriver or SwingWatch call OnSwing. OnSwing uses it to leave
		/// lastRealSwing untouched for these synthetic swings.
		/// </summary>
		private bool driving;

		private TrailRenderer trail;

		/// <summary>
		/// Trail position on the previous frame, used by Swinging to work out tip speed.
		/// </summary>
		private Vector3 lastTip;

		/// <summary>
		/// Looping source that exists only when MC_WeaponSounds returns a clip for this kind.
		/// </summary>
		private AudioSource hum;

		/// <summary>
		/// Style from 0 to 10 picked by FistStyle from the weapon's name. It selects the aura,
		/// colour, punch reach and hit extras.
		/// </summary>
		private int fistStyle;

		/// <summary>
		/// Counts every swing, driven ones included. OnSwing fires specials on every fourth or
		/// fifth swing.
		/// </summary>
		private int swingCount;

		/// <summary>
		/// Frame in which Alive last ran. Both Update and Tick call Alive, and this keeps it to one
		/// run per frame.
		/// </summary>
		private int lastFrame;

		/// <summary>
		/// The position of each entry is the value stored in model, so reordering or inserting
		/// entries changes which model every existing index selects.
		/// </summary>
		public static readonly string[] Names = new string[]
		{
			"Fists", "Power Pole", "Fishing Rod", "Kamutoke", "Sword of Extermination", "Inverted Spear of Heaven", "Playful Cloud", "Zangetsu", "Tensa Zangetsu", "Elucidator",
			"Katana", "Thermal Katana", "Electric Katana", "Mantis Blade", "Sledgehammer", "Baseball Bat", "Monowire", "Gorilla Knuckles", "Kusarigama", "Bullwhip",
			"Nunchaku", "Zweihander", "War Halberd", "Tonfa", "Rapier", "Boomerang", "Chakram", "Tower Shield", "Gauntlet Cannon", "Wolf Claws",
			"Morning Star", "Scythe", "Kanabo", "Energy Blade", "Spirit Sword", "Ice Katana", "Fire Katana", "Getsuga Cleaver", "Senbonzakura", "Water Nichirin",
			"Thunder Nichirin", "Wado Ichimonji", "Sandai Kitetsu", "Enma", "Santoryu Katana", "Gear Glove", "Samehada", "Kubikiribocho", "Hiraishin Kunai", "Gunbai",
			"Dragon Gauntlets", "Ruyi Staff", "Judgment Chain", "Killua Yo-yo", "ODM Blade", "Thunder Spear", "Dragon Slayer", "Excalibur", "Murasame", "Chainsaw Arm",
			"Hyorinmaru", "Ryujin Jakka", "Kyoka Suigetsu", "Split Soul Katana", "Elucidator Pair", "Death Scythe", "Gravity Hammer", "Vampire Fang", "Thorn Vine Blade", "Frost Axe",
			"Void Scythe", "Pharaoh Khopesh", "Katar", "Tomahawk", "Naginata", "Macuahuitl", "Sai", "Kris", "Sakabato", "Kusanagi",
			"Totsuka Sword", "Kikoku", "Flame Nichirin", "Cursed Katana", "Lightsaber", "Mjolnir", "Kamish Dagger", "Glider Staff"
		};

		/// <summary>
		/// Primary colour as RGB components from 0 to 1, turned into an opaque Color by C1.
		/// </summary>
		public Vector3 colour = new Vector3(1f, 0.85f, 0.4f);

		public Vector3 colour2 = new Vector3(0.2f, 0.2f, 0.22f);

		/// <summary>
		/// Master switch for trails, lights, particles, hum and the damaging specials started from
		/// OnSwing.
		/// </summary>
		public bool effects = true;

		/// <summary>
		/// Size as a percentage. Values of 1 or less count as 100%, so 150 makes the model 1.5
		/// times its RealLength and 0.5 leaves it at 1 times.
		/// </summary>
		public float size = 100f;

		/// <summary>
		/// Model axis in weapon-local space, saved by Build so FitHand can re-place the model.
		/// </summary>
		private Vector3 alongLocal = Vector3.up;

		/// <summary>
		/// Local scale factor of the model. Multiplied by scaleLocal it gives the world length:
		/// RealLength 1.65 at size 100 with prefab scale 2 gives 0.825 × 2 = 1.65.
		/// </summary>
		private float lengthLocal = 1f;

		private float scaleLocal = 1f;

		/// <summary>
		/// Starts far in the past, so the 1.5 s and 2.5 s "no recent real swing" checks pass from
		/// the start.
		/// </summary>
		private float lastRealSwing = -99f;

		/// <summary>
		/// Time an enemy first came into reach in SwingWatch. -1 means no enemy is currently in
		/// reach.
		/// </summary>
		private float inReachSince = -1f;

		/// <summary>
		/// Time of the last forced game attack. -99 means none is pending a check.
		/// </summary>
		private float forcedAt = -99f;

		/// <summary>
		/// Shared by all instances, so each kind and message pair is logged only once per process.
		/// </summary>
		private static readonly HashSet<string> reportedStall = new HashSet<string>();

		/// <summary>
		/// Hits landed on each target by this component. Modify uses the counts to scale the Sword
		/// of Extermination bonus, and they are never cleared.
		/// </summary>
		private readonly Dictionary<DataHandler, int> adapted = new Dictionary<DataHandler, int>();

		/// <summary>
		/// An unknown name makes IndexOf return -1, which Max turns into 0 ("Fists").
		/// </summary>
		public static int Index(string name)
		{
			return Mathf.Max(0, Array.IndexOf(Names, name));
		}

		/// <summary>
		/// Base setup runs first. Any error from Build is logged instead of thrown, so the weapon
		/// keeps whatever part of the model was built before the failure.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			try
			{
				Build();
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogWarning("UC++ : weapon model " + Names[Mathf.Clamp(model, 0, Names.Length - 1)] + ": " + ex.Message);
			}
		}

		private Color C1
		{
			get
			{
				return new Color(colour.x, colour.y, colour.z);
			}
		}

		private Color C2
		{
			get
			{
				return new Color(colour2.x, colour2.y, colour2.z);
			}
		}

		private string Kind
		{
			get
			{
				return Names[Mathf.Clamp(model, 0, Names.Length - 1)];
			}
		}

		public Transform Built
		{
			get
			{
				return built;
			}
		}

		public string KindName
		{
			get
			{
				return Kind;
			}
		}

		public Color Colour1
		{
			get
			{
				return C1;
			}
		}

		public Color Colour2
		{
			get
			{
				return C2;
			}
		}

		/// <summary>
		/// World length of the model at size 100. Kinds not listed here come from
		/// MC_Weapons2.Length.
		/// </summary>
		private static float RealLength(string kind)
		{
			switch (kind)
			{
				case "Power Pole":
				case "Playful Cloud":
					return 2f;
				case "Fishing Rod":
					return 1.9f;
				case "Kamutoke":
					return 1.7f;
				case "Zangetsu":
					return 1.65f;
				case "Monowire":
					return 1.6f;
				case "Sword of Extermination":
					return 1.35f;
				case "Sledgehammer":
					return 1.15f;
				case "Elucidator":
				case "Tensa Zangetsu":
					return 1.05f;
				case "Baseball Bat":
					return 0.85f;
				case "Mantis Blade":
				case "Inverted Spear of Heaven":
					return 0.8f;
				case "Gorilla Knuckles":
					return 0.25f;
				default:
					return MC_Weapons2.Length(kind);
			}
		}

		/// <summary>
		/// Fraction of the model's local height where the hand sits. For example, 0.38 puts the
		/// hand 38% of the way up a staff so that both ends stick out, and 0.02 puts it almost at
		/// the butt.
		/// </summary>
		private static float GripOf(string kind)
		{
			switch (kind)
			{
				case "Power Pole":
				case "Playful Cloud":
					return 0.38f;
				case "Kamutoke":
					return 0.32f;
				case "Elucidator":
				case "Fishing Rod":
					return 0.1f;
				case "Sledgehammer":
					return 0.14f;
				case "Baseball Bat":
					return 0.12f;
				case "Zangetsu":
					return 0.13f;
				case "Inverted Spear of Heaven":
					return 0.15f;
				case "Sword of Extermination":
					return 0.09f;
				case "Mantis Blade":
					return 0.06f;
				case "Monowire":
					return 0.02f;
				case "Gorilla Knuckles":
					return 0.4f;
				default:
					return MC_Weapons2.Grip(kind);
			}
		}

		/// <summary>
		/// Two-handed kinds. For these, Build moves the left hand further up the shaft.
		/// </summary>
		private static bool Staff(string kind)
		{
			return kind == "Power Pole" || kind == "Playful Cloud" || kind == "Kamutoke" || kind == "Fishing Rod" || kind == "Sledgehammer" || MC_Weapons2.TwoHanded(kind);
		}

		/// <summary>
		/// Kinds that get the one-time draw flash on the first swing and a scabbard at the hip.
		/// </summary>
		private static bool Katana(string kind)
		{
			return kind == "Katana" || kind == "Thermal Katana" || kind == "Electric Katana" || kind == "Tensa Zangetsu" || kind == "Elucidator" || MC_Weapons2.Sheathed(kind);
		}

		/// <summary>
		/// Prefers the lossy x scale of the database prefab, so the model's size does not depend on
		/// how the live instance is scaled. It falls back to this transform's scale on any failure.
		/// The result is at least 0.01 so later divisions stay finite.
		/// </summary>
		private float PrefabScale()
		{
			try
			{
				WeaponItem weaponItem = GetComponent<WeaponItem>();
				if (weaponItem != null && weaponItem.Entity != null)
				{
					GameObject prefab = MC_DatabaseMaster._instance.GetItemByGUID(weaponItem.Entity.GUID, AssetType.Prefab) as GameObject;
					if (prefab != null)
					{
						return Mathf.Max(0.01f, Mathf.Abs(prefab.transform.lossyScale.x));
					}
				}
			}
			catch (Exception)
			{
			}
			return Mathf.Max(0.01f, Mathf.Abs(base.transform.lossyScale.x));
		}

		/// <summary>
		/// Bounds are measured before renderers are hidden. fistStyle is set even when an existing
		/// model is reused. In that reuse case, alongLocal, lengthLocal and scaleLocal keep their
		/// defaults and no trail or sound is added.
		/// </summary>
		private void Build()
		{
			Transform existing = base.transform.Find("MC_WeaponModel");
			List<Renderer> list = new List<Renderer>();
			Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
			foreach (Renderer renderer in renderers)
			{
				// Particle, trail and line renderers are left out, so they are neither hidden nor
				// counted in the size.
				if (!(renderer is ParticleSystemRenderer) && !(renderer is TrailRenderer) && !(renderer is LineRenderer))
				{
					// Excludes renderers that belong to an already generated model, so a second
					// Build does not measure or hide them.
					if (!(existing != null) || !renderer.transform.IsChildOf(existing))
					{
						list.Add(renderer);
					}
				}
			}
			Bounds bounds = LocalBounds(list);
			foreach (Renderer hidden in list)
			{
				hidden.enabled = false;
			}
			fistStyle = FistStyle();
			if (existing != null)
			{
				built = existing;
				return;
			}
			GameObject modelObject = new GameObject("MC_WeaponModel");
			modelObject.transform.SetParent(base.transform, false);
			built = modelObject.transform;
			// Fists keep an empty model object with no trail or sound. Their effects come from the
			// hands in Alive and Jab.
			if (Kind == "Fists")
			{
				return;
			}
			Vector3 extent = bounds.size;
			// Picks the largest extent, with ties going to x and then y. sideAxis is the larger of
			// the other two. Extents (0.1, 1.2, 0.3) give longAxis 1 and sideAxis 2.
			int longAxis = ((!(extent.x >= extent.y) || !(extent.x >= extent.z)) ? ((!(extent.y >= extent.z)) ? 2 : 1) : 0);
			int sideAxis = (longAxis == 0) ? ((extent.y >= extent.z) ? 1 : 2) : ((longAxis == 1) ? ((extent.x >= extent.z) ? 0 : 2) : ((extent.x >= extent.y) ? 0 : 1));
			Holdable holdable = GetComponentInChildren<Holdable>(true);
			Transform rightHand = ((holdable != null && holdable.holdableData != null) ? holdable.holdableData.rightHand : null);
			Vector3 gripPoint;
			if (rightHand != null)
			{
				gripPoint = base.transform.InverseTransformPoint(rightHand.position);
			}
			else
			{
				gripPoint = bounds.center;
				// Without a hand point, the grip goes 10% inside the end nearer the pivot. With
				// min -0.1 and max 1.1 on the axis, |1.1| < |-0.1| is false, so the grip is at
				// -0.1 + 0.12 = 0.02.
				gripPoint[longAxis] = ((!(Mathf.Abs(bounds.max[longAxis]) < Mathf.Abs(bounds.min[longAxis]))) ? (bounds.min[longAxis] + extent[longAxis] * 0.1f) : (bounds.max[longAxis] - extent[longAxis] * 0.1f));
			}
			// Points the model's up axis toward the farther end, so the blade extends over the
			// longer side. With the grip at 0.02, max 1.1 and min -0.1, 1.08 < 0.12 is false, so
			// the sign is +1.
			float sign = ((bounds.max[longAxis] - gripPoint[longAxis] < gripPoint[longAxis] - bounds.min[longAxis]) ? (-1f) : 1f);
			Vector3 up = Vector3.zero;
			up[longAxis] = sign;
			Vector3 forward = Vector3.zero;
			forward[sideAxis] = 1f;
			float prefabScale = PrefabScale();
			// Converts the world length into local units. RealLength 1.65 at size 150 gives 2.475,
			// and with prefab scale 2 that becomes 1.2375.
			float length = RealLength(Kind) * ((size <= 1f) ? 1f : (size / 100f)) / prefabScale;
			// LookRotation sends the model's z axis along sideAxis and its y axis along the signed
			// long axis. angle is then applied in that frame.
			Quaternion rotation = Quaternion.LookRotation(forward, up) * Quaternion.Euler(angle);
			Vector3 along = rotation * Vector3.up;
			Vector3 hand = gripPoint + along * (grip / prefabScale);
			modelObject.transform.localRotation = rotation;
			// Places the origin so that local height GripOf lands on the hand. With GripOf 0.13
			// and length 1.2375, the origin sits about 0.16 below the hand along the axis.
			modelObject.transform.localPosition = hand - along * GripOf(Kind) * length;
			modelObject.transform.localScale = Vector3.one * length;
			alongLocal = along;
			lengthLocal = length;
			scaleLocal = prefabScale;
			MC_ModelKit.Build(Kind, modelObject.transform, C1, C2);
			Transform leftHand = ((holdable != null && holdable.holdableData != null) ? holdable.holdableData.leftHand : null);
			if (leftHand != null && Staff(Kind))
			{
				// Puts the left hand 30% of the model length above the grip, in the weapon's local
				// space.
				leftHand.position = base.transform.TransformPoint(hand + along * 0.3f * length);
			}
			MakeTrail();
			MakeSound();
		}

		/// <summary>
		/// Case-sensitive substring checks where the first match wins. A name containing both
		/// "Haki" and "Ora" gets 7. Any name with no match gets 0. The entity name is preferred,
		/// and the GameObject name is used if it is missing or reading it throws.
		/// </summary>
		private int FistStyle()
		{
			string text = "";
			try
			{
				WeaponItem weaponItem = GetComponent<WeaponItem>();
				text = ((weaponItem != null && weaponItem.Entity != null && weaponItem.Entity.Name != null) ? weaponItem.Entity.Name : base.name);
			}
			catch (Exception)
			{
				text = base.name;
			}
			if (text.Contains("Black Flash") || text.Contains("Sukuna"))
			{
				return 1;
			}
			if (text.Contains("Full Cowl") || text.Contains("Detroit"))
			{
				return 2;
			}
			if (text.Contains("Saiyan") || text.Contains("Kaioken"))
			{
				return 3;
			}
			if (text.Contains("Divergent"))
			{
				return 4;
			}
			if (text.Contains("One Punch"))
			{
				return 5;
			}
			if (text.Contains("Gum-Gum") || text.Contains("Gear 5"))
			{
				return 6;
			}
			if (text.Contains("Haki") || text.Contains("Iron Body"))
			{
				return 7;
			}
			if (text.Contains("Godspeed"))
			{
				return 8;
			}
			if (text.Contains("Explosion"))
			{
				return 9;
			}
			if (text.Contains("Ora"))
			{
				return 10;
			}
			return 0;
		}

		/// <summary>
		/// Transforms the eight corners of each renderer's world box into local space, which gives
		/// a loose box for rotated parts. If nothing is found or the diagonal is under 0.05, it
		/// returns a 0.1 × 1 × 0.1 box spanning y 0 to 1, so the long axis becomes y.
		/// </summary>
		private Bounds LocalBounds(List<Renderer> rs)
		{
			bool found = false;
			Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 0.1f);
			foreach (Renderer item in rs)
			{
				Bounds rendererBounds = item.bounds;
				Vector3 center = rendererBounds.center;
				Vector3 extents = rendererBounds.extents;
				for (int i = 0; i < 8; i++)
				{
					// Bits 0, 1 and 2 of i choose the sign of the x, y and z extent, so the eight
					// values of i cover every corner.
					Vector3 corner = center + new Vector3(((i & 1) != 0) ? extents.x : (0f - extents.x), ((i & 2) == 0) ? (0f - extents.y) : extents.y, ((i & 4) == 0) ? (0f - extents.z) : extents.z);
					Vector3 point = base.transform.InverseTransformPoint(corner);
					if (!found)
					{
						bounds = new Bounds(point, Vector3.zero);
						found = true;
						continue;
					}
					bounds.Encapsulate(point);
				}
			}
			if (!found || bounds.size.magnitude < 0.05f)
			{
				bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.1f, 1f, 0.1f));
			}
			return bounds;
		}

		/// <summary>
		/// Colours are chosen per kind, and only "Tensa Zangetsu" uses a lit material. The trail
		/// sits at local height 0.95 near the tip, its width follows the model's world scale, and
		/// it starts off so that Swinging decides when it emits.
		/// </summary>
		private void MakeTrail()
		{
			Color startColor;
			Color endColor;
			bool unlit = true;
			string kind = Kind;
			if (!(kind == "Tensa Zangetsu"))
			{
				if (!(kind == "Sword of Extermination"))
				{
					if (!(kind == "Thermal Katana"))
					{
						if (kind == "Electric Katana" || kind == "Kamutoke")
						{
							startColor = new Color(0.6f, 0.85f, 1f, 0.9f);
							endColor = new Color(1f, 1f, 1f, 0f);
						}
						else if (kind == "Zangetsu")
						{
							startColor = new Color(0.7f, 0.8f, 1f, 0.7f);
							endColor = new Color(0.1f, 0.1f, 0.2f, 0f);
						}
						else
						{
							startColor = new Color(C1.r, C1.g, C1.b, 0.6f);
							endColor = new Color(1f, 1f, 1f, 0f);
						}
					}
					else
					{
						startColor = new Color(1f, 0.5f, 0.12f, 0.9f);
						endColor = new Color(1f, 0.85f, 0.4f, 0f);
					}
				}
				else
				{
					startColor = new Color(1f, 0.85f, 0.45f, 0.9f);
					endColor = new Color(1f, 1f, 1f, 0f);
				}
			}
			else
			{
				startColor = new Color(0.05f, 0.01f, 0.02f, 0.9f);
				endColor = new Color(0.85f, 0.05f, 0.1f, 0f);
				unlit = false;
			}
			GameObject trailObject = new GameObject("MC_ModelTrail");
			trailObject.transform.SetParent(built, false);
			trailObject.transform.localPosition = new Vector3(0f, 0.95f, 0f);
			trail = trailObject.AddComponent<TrailRenderer>();
			trail.time = 0.16f;
			trail.minVertexDistance = 0.05f;
			trail.widthMultiplier = 0.18f * Mathf.Abs(built.lossyScale.y);
			trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
			trail.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, unlit);
			trail.startColor = startColor;
			trail.endColor = endColor;
			trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			trail.emitting = false;
			// Seeds the previous tip position, so the first speed reading in Swinging is not
			// measured from the origin.
			lastTip = trailObject.transform.position;
		}

		/// <summary>
		/// When there is no clip, hum stays null and Swinging skips all sound handling.
		/// </summary>
		private void MakeSound()
		{
			AudioClip clip = MC_WeaponSounds.For(Kind);
			if (clip == null)
			{
				return;
			}
			hum = base.gameObject.AddComponent<AudioSource>();
			hum.clip = clip;
			hum.loop = true;
			hum.spatialBlend = 1f;
			hum.rolloffMode = AudioRolloffMode.Linear;
			hum.minDistance = 2f;
			hum.maxDistance = 18f;
			hum.playOnAwake = false;
		}

		private void Update()
		{
			Alive();
			Swinging();
		}

		private void Swinging()
		{
			if (trail != null)
			{
				Vector3 tip = trail.transform.position;
				// Tip speed in world units per second. A zero deltaTime, such as when paused,
				// gives 0 instead of dividing by zero.
				float speed = ((!(Time.deltaTime > 0f)) ? 0f : ((tip - lastTip).magnitude / Time.deltaTime));
				lastTip = tip;
				// The trail shows only above 5 units/s times the model scale, with the scale
				// floored at 0.3. Scale 2 needs 10 units/s, and scale 0.1 needs 1.5.
				trail.emitting = effects && speed > 5f * Mathf.Max(0.3f, Mathf.Abs(built.lossyScale.y));
				if (trail.emitting && Kind == "Thermal Katana" && UnityEngine.Random.value < 0.25f)
				{
					MC_Waves.Haze(Vector3.Lerp(base.transform.position, tip, 0.6f), 0.4f, 0.3f);
				}
			}
			if (hum != null)
			{
				// The hum plays only while effects are on, a battle is running and ability sounds
				// are enabled. Otherwise it is stopped.
				bool playing = effects && MC_Battle.InBattleNow() && MC_CombatHooks.On(MC_CombatHooks.AbilitySounds, true);
				if (playing && !hum.isPlaying)
				{
					hum.Play();
				}
				else if (!playing && hum.isPlaying)
				{
					hum.Stop();
				}
				if (playing)
				{
					// Turns the 0–100 slider into a factor, or 1 if there is no setting. At 50
					// while the trail emits, volume is 0.14 × 0.5 × 1.8 = 0.126 and pitch is 1.15.
					float volume = ((MC_CombatHooks.AbilitySoundVolume != null) ? (MC_CombatHooks.AbilitySoundVolume.Value / 100f) : 1f);
					hum.volume = 0.14f * volume * ((trail != null && trail.emitting) ? 1.8f : 1f);
					hum.pitch = ((trail != null && trail.emitting) ? 1.15f : 1f);
				}
			}
		}

		/// <summary>
		/// Does nothing without a runtime and holder. Alive runs here as well as in Update, and
		/// lastFrame keeps it to once per frame. The scabbard is made once, and only when the model
		/// has children, which excludes the empty Fists model.
		/// </summary>
		public override void Tick(MC_MeleeRuntime rt, float dt)
		{
			if (!(rt == null) && !(rt.Holder == null))
			{
				holder = rt.Holder;
				Alive();
				FitHand();
				if (Kind == "Fists" || Kind == "Gorilla Knuckles" || MC_Weapons2.FistLike(Kind))
				{
					PunchDriver(rt);
				}
				else
				{
					SwingWatch(rt);
				}
				if (sheath == null && Katana(Kind) && built != null && built.childCount > 0)
				{
					Scabbard();
				}
			}
		}

		/// <summary>
		/// Snaps the model's grip to the nearest hand within 0.9 times the rig's scale (scale
		/// floored at 0.5), checking every 0.4 s. Only successful snaps count toward the limit of
		/// four. The placement uses the same formula as Build, with the hand in place of gripPoint.
		/// </summary>
		private void FitHand()
		{
			if (built == null || holder == null || Kind == "Fists" || anchors >= 4 || Time.time < nextAnchor)
			{
				return;
			}
			nextAnchor = Time.time + 0.4f;
			Vector3 gripPos = built.TransformPoint(new Vector3(0f, GripOf(Kind), 0f));
			Transform[] hands = new Transform[2] { holder.rightHand, holder.leftHand };
			Transform best = null;
			float bestDistance = 0.9f * Mathf.Max(0.5f, holder.mainRig.transform.lossyScale.y);
			foreach (Transform hand in hands)
			{
				if (hand != null && (hand.position - gripPos).magnitude < bestDistance)
				{
					bestDistance = (hand.position - gripPos).magnitude;
					best = hand;
				}
			}
			if (!(best == null))
			{
				anchors++;
				Vector3 local = base.transform.InverseTransformPoint(best.position);
				built.localPosition = local + alongLocal * (grip / scaleLocal) - alongLocal * GripOf(Kind) * lengthLocal;
			}
		}

		private void Scabbard()
		{
			// Anchors to the hip, then the torso, then the main rig, using the first one that
			// exists.
			Transform anchor = ((holder.hip != null) ? holder.hip.transform : ((holder.torso != null) ? holder.torso.transform : holder.mainRig.transform));
			sheath = MC_ModelKit.Sheath(built, Kind);
			Vector3 fwd = MC_AnimeKit.Flat(holder.mainRig.transform.forward);
			// A flattened forward this short means the rig faces almost straight up or down, so
			// world forward is used instead.
			if (fwd.sqrMagnitude < 0.01f)
			{
				fwd = Vector3.forward;
			}
			fwd.Normalize();
			// Up × forward points to the rig's right, so the negation puts the scabbard 0.22 ×
			// scale to the left and 0.05 × scale behind.
			Vector3 side = -Vector3.Cross(Vector3.up, fwd);
			float scale = Mathf.Max(0.5f, holder.mainRig.transform.lossyScale.y);
			sheath.transform.position = anchor.position + side * 0.22f * scale - fwd * 0.05f * scale;
			// Tilts the scabbard's up axis backward and down. SetParent keeps its world pose, so
			// it then follows the anchor.
			sheath.transform.rotation = Quaternion.FromToRotation(Vector3.up, (-fwd * 0.85f + Vector3.down * 0.5f).normalized);
			sheath.transform.SetParent(anchor, true);
		}

		private void OnDestroy()
		{
			if (sheath != null)
			{
				UnityEngine.Object.Destroy(sheath);
			}
		}

		/// <summary>
		/// Runs at most once per frame and every 0.12 s. Tip and mid are taken at local heights
		/// 0.95 and 0.6, so they move with the model's scale. Kinds that match neither check nor
		/// any switch case get no idle effect.
		/// </summary>
		private void Alive()
		{
			if (!effects || lastFrame == Time.frameCount || built == null || !base.isActiveAndEnabled || Time.time < nextFx)
			{
				return;
			}
			lastFrame = Time.frameCount;
			nextFx = Time.time + 0.12f;
			Vector3 tip = built.TransformPoint(new Vector3(0f, 0.95f, 0f));
			Vector3 mid = built.TransformPoint(new Vector3(0f, 0.6f, 0f));
			Vector3 root = base.transform.position;
			string kind = Kind;
			if (kind == "Fists")
			{
				if (holder != null && holder.rightHand != null)
				{
					FistAura(holder.rightHand.position);
					// The left hand shows its aura on about 60% of ticks, so the two fists do not
					// flicker in step.
					if (holder.leftHand != null && UnityEngine.Random.value < 0.6f)
					{
						FistAura(holder.leftHand.position);
					}
				}
				else
				{
					FistAura(root);
				}
				return;
			}
			if (kind == "Gorilla Knuckles")
			{
				if (UnityEngine.Random.value < 0.6f)
				{
					MC_FxPlus.Streaks(root, C1, 2, 1.2f, 0.35f, 0.05f, -1.5f);
				}
				Light(root, C1, 1.5f, 1.2f);
				return;
			}
			switch (kind)
			{
				case "Kamutoke":
				case "Electric Katana":
					MC_Vfx.Lightning(Vector3.Lerp(root, tip, UnityEngine.Random.value), tip + UnityEngine.Random.onUnitSphere * 0.5f, (UnityEngine.Random.value < 0.5f) ? C1 : Color.white, 0.03f, 0.12f, 5, 0.25f);
					Light(tip, C1, 3f, 2f);
					break;
				case "Thermal Katana":
					MC_FxPlus.Streaks(Vector3.Lerp(root, tip, UnityEngine.Random.Range(0.3f, 1f)), new Color(1f, 0.55f, 0.15f), 2, 0.8f, 0.5f, 0.04f, -1.2f);
					Light(mid, new Color(1f, 0.5f, 0.15f), 2.2f, 1.5f);
					if (UnityEngine.Random.value < 0.3f)
					{
						MC_Waves.Haze(mid, 0.6f, 0.5f);
					}
					break;
				case "Zangetsu":
				case "Tensa Zangetsu":
					MC_FxPlus.Streaks(Vector3.Lerp(root, tip, UnityEngine.Random.value), (UnityEngine.Random.value < 0.5f) ? new Color(0.08f, 0.02f, 0.04f) : new Color(0.85f, 0.05f, 0.1f), 2, 1f, 0.5f, 0.06f, -1f);
					break;
				case "Sword of Extermination":
					Light(mid, new Color(1f, 0.95f, 0.8f), 2.5f, 1.4f);
					if (UnityEngine.Random.value < 0.4f)
					{
						MC_FxPlus.Glow(Vector3.Lerp(root, tip, UnityEngine.Random.value), new Color(1f, 0.95f, 0.8f, 0.5f), 0.4f, 0.4f, unlit: true);
					}
					break;
				case "Monowire":
				case "Mantis Blade":
					Light(mid, C1, 1.6f, 1.2f);
					break;
				case "Inverted Spear of Heaven":
					if (UnityEngine.Random.value < 0.3f)
					{
						MC_FxPlus.Streaks(tip, new Color(0.3f, 0.3f, 0.35f), 2, 0.6f, 0.5f, 0.04f, 0f);
					}
					break;
			}
		}

		/// <summary>
		/// Styles 1, 2, 3, 7 and 8 have their own aura. Every other style, including 0, 4, 5, 6, 9
		/// and 10, uses the default streaks and light in C1.
		/// </summary>
		private void FistAura(Vector3 hand)
		{
			switch (fistStyle)
			{
				case 1:
					MC_FxPlus.Streaks(hand, new Color(0.05f, 0.01f, 0.02f), 3, 2f, 0.3f, 0.06f, 0f);
					if (UnityEngine.Random.value < 0.5f)
					{
						MC_Vfx.Lightning(hand, hand + UnityEngine.Random.onUnitSphere * 0.5f, new Color(0.95f, 0.08f, 0.12f), 0.02f, 0.1f, 4, 0.2f);
					}
					Light(hand, new Color(0.9f, 0.05f, 0.1f), 1.4f, 1.2f);
					break;
				case 2:
					MC_Vfx.Lightning(hand, hand + (Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.3f), new Color(0.4f, 1f, 0.5f), 0.02f, 0.12f, 5, 0.15f);
					if (UnityEngine.Random.value < 0.5f)
					{
						MC_Vfx.Lightning(hand + UnityEngine.Random.insideUnitSphere * 0.15f, hand + UnityEngine.Random.insideUnitSphere * 0.5f, Color.white, 0.015f, 0.08f, 3, 0.1f);
					}
					Light(hand, new Color(0.4f, 1f, 0.5f), 1.6f, 1.3f);
					break;
				case 3:
					MC_FxPlus.Streaks(hand, (UnityEngine.Random.value < 0.7f) ? new Color(1f, 0.85f, 0.3f) : Color.white, 3, 1.6f, 0.35f, 0.07f, -2.5f);
					Light(hand, new Color(1f, 0.8f, 0.3f), 1.8f, 1.2f + UnityEngine.Random.value * 0.8f);
					break;
				case 7:
					MC_FxPlus.Streaks(hand, new Color(0.06f, 0.03f, 0.08f), 2, 1f, 0.3f, 0.07f, 0f);
					Light(hand, new Color(0.5f, 0.1f, 0.3f), 1.2f, 1f);
					break;
				case 8:
					MC_Vfx.Lightning(hand, hand + UnityEngine.Random.onUnitSphere * 0.5f, C1, 0.02f, 0.1f, 4, 0.2f);
					Light(hand, C1, 1.6f, 1.4f);
					break;
				default:
					if (UnityEngine.Random.value < 0.6f)
					{
						MC_FxPlus.Streaks(hand, C1, 2, 1.2f, 0.35f, 0.05f, -1.5f);
					}
					Light(hand, C1, 1.5f, 1.2f);
					break;
			}
		}

		/// <summary>
		/// Each call moves and recolours the one shared light. Intensity is jittered between 85%
		/// and 115% of the given value.
		/// </summary>
		private void Light(Vector3 at, Color c, float range, float intensity)
		{
			if (glowLight == null)
			{
				GameObject lightObject = new GameObject("MC_WeaponLight");
				lightObject.transform.SetParent(base.transform, false);
				glowLight = lightObject.AddComponent<Light>();
				glowLight.shadows = LightShadows.None;
			}
			glowLight.transform.position = at;
			glowLight.color = c;
			glowLight.range = range;
			glowLight.intensity = intensity * (0.85f + UnityEngine.Random.value * 0.3f);
		}

		/// <summary>
		/// Runs for game swings and for driven ones. swingCount goes up first, so swings 4, 8 and
		/// so on trigger the fourth-swing specials and swings 5, 10 and so on trigger Strike. Jab
		/// runs even with effects off, but the specials need effects on. The coroutines run on
		/// MC_AbilityKit.Runner instead of this component.
		/// </summary>
		public override void OnSwing(MC_MeleeRuntime rt)
		{
			swingCount++;
			if (!driving)
			{
				lastRealSwing = Time.time;
			}
			if (rt != null)
			{
				holder = rt.Holder;
			}
			if (!drawn && Katana(Kind) && effects && built != null)
			{
				drawn = true;
				Vector3 at = built.TransformPoint(new Vector3(0f, 0.5f, 0f));
				MC_Vfx.Flash(at, Color.white, 6f, 4f, 0.15f);
				MC_FxPlus.Glow(at, Color.white, 1.4f, 0.2f, unlit: true);
				MC_FxPlus.Streaks(at, new Color(1f, 1f, 0.9f), 10, 6f, 0.3f, 0.05f, 0f);
			}
			// The draw flash above has already run, but nothing below happens unless MC_PFx.Alive
			// reports the holder as alive.
			if (rt == null || !MC_PFx.Alive(rt.Holder))
			{
				return;
			}
			if (Kind == "Fists" || Kind == "Gorilla Knuckles" || MC_Weapons2.FistLike(Kind))
			{
				Jab(rt);
			}
			if (!effects || built == null)
			{
				return;
			}
			string kind = Kind;
			if (!(kind == "Zangetsu"))
			{
				if (!(kind == "Power Pole"))
				{
					if (kind == "Kamutoke" && swingCount % 5 == 0)
					{
						Strike(rt);
					}
				}
				else if (swingCount % 4 == 0)
				{
					MC_AbilityKit.Runner.StartCoroutine(Extend(rt));
				}
			}
			else if (swingCount % 4 == 0)
			{
				MC_AbilityKit.Runner.StartCoroutine(Getsuga(rt));
			}
		}

		/// <summary>
		/// Punches only when there has been no real swing for 1.5 s. Reach is 1.5 times the rig
		/// scale (floored at 0.5) plus 0.4, or plus 4 for style 6, so scale 1 gives 1.9 or 5.5.
		/// Finding no target retries after 0.1 s. Finding one waits 0.55 s before the next punch,
		/// or 0.3 s for style 10.
		/// </summary>
		private void PunchDriver(MC_MeleeRuntime rt)
		{
			DataHandler me = rt.Holder;
			if (me == null || Time.time < nextPunch || Time.time - lastRealSwing < 1.5f || me.mainRig == null)
			{
				return;
			}
			float reach = 1.5f * Mathf.Max(0.5f, me.mainRig.transform.lossyScale.y) + ((fistStyle == 6) ? 4f : 0.4f);
			DataHandler target = null;
			float best = reach;
			foreach (DataHandler item in MC_PFx.Units())
			{
				if (MC_PFx.Alive(item) && item.team != me.team)
				{
					float distance = (item.mainRig.position - me.mainRig.position).magnitude;
					if (distance < best)
					{
						best = distance;
						target = item;
					}
				}
			}
			if (target == null)
			{
				nextPunch = Time.time + 0.1f;
				return;
			}
			nextPunch = Time.time + ((fistStyle == 10) ? 0.3f : 0.55f);
			// Because driving is set, this synthetic swing leaves lastRealSwing alone. Otherwise
			// the driver's own punch would count as a real swing and hold off the next driven
			// punch for 1.5 s.
			driving = true;
			try
			{
				OnSwing(rt);
			}
			finally
			{
				driving = false;
			}
			// A small lunge toward the target. Land then applies the actual hit after a short
			// delay.
			MC_UnitOps.Impulse(me, MC_AnimeKit.Flat(target.mainRig.position - me.mainRig.position).normalized * 1.5f);
			MC_AbilityKit.Runner.StartCoroutine(Land(rt, me, target));
		}

		/// <summary>
		/// Checks every 0.25 s. Once an enemy has been in reach for 2.5 s with no real swing for
		/// 2.5 s, it first calls the game's attack, up to two failed times. After that it runs
		/// OnSwing and Land itself every 0.8 s. Being dead, stopped or possessed resets the reach
		/// timer.
		/// </summary>
		private void SwingWatch(MC_MeleeRuntime rt)
		{
			DataHandler me = rt.Holder;
			if (me == null || me.mainRig == null || Time.time < nextWatch)
			{
				return;
			}
			nextWatch = Time.time + 0.25f;
			if (me.Dead || MC_Hooks.Stopped || MC_PossessKeys.IsPossessed(me.unit))
			{
				inReachSince = -1f;
				return;
			}
			// forcedAt later than lastRealSwing means no real swing followed the forced attack.
			// Resetting forcedAt makes sure each forced attack is counted once.
			if (forcedAt > lastRealSwing && Time.time - forcedAt > 1f && forcedFails < 2)
			{
				forcedFails++;
				forcedAt = -99f;
			}
			// Reach is 1.6 times the rig scale plus the weapon's world length. Scale 1 with
			// RealLength 1.65 at size 100 gives 3.25.
			float reach = 1.6f * Mathf.Max(0.5f, me.mainRig.transform.lossyScale.y) + lengthLocal * scaleLocal;
			DataHandler target = null;
			float best = reach;
			foreach (DataHandler item in MC_PFx.Units())
			{
				if (MC_PFx.Alive(item) && item.team != me.team)
				{
					float distance = (item.mainRig.position - me.mainRig.position).magnitude;
					if (distance < best)
					{
						best = distance;
						target = item;
					}
				}
			}
			if (target == null)
			{
				inReachSince = -1f;
				return;
			}
			if (inReachSince < 0f)
			{
				inReachSince = Time.time;
			}
			if (Time.time - inReachSince < 2.5f || Time.time - lastRealSwing < 2.5f)
			{
				return;
			}
			if (forcedFails < 2 && rt.mw != null)
			{
				Stalled(me, "calling the game's attack");
				forcedAt = Time.time;
				nextWatch = Time.time + 1.2f;
				((Weapon)rt.mw).Attack(target.mainRig.position, target.mainRig, Vector3.zero, false);
				return;
			}
			Stalled(me, "driving its hits");
			nextWatch = Time.time + 0.8f;
			driving = true;
			try
			{
				OnSwing(rt);
			}
			finally
			{
				driving = false;
			}
			MC_UnitOps.Impulse(me, MC_AnimeKit.Flat(target.mainRig.position - me.mainRig.position).normalized * 1.5f);
			MC_AbilityKit.Runner.StartCoroutine(Land(rt, me, target));
		}

		/// <summary>
		/// reportedStall.Add returns false for a pair already seen, so each kind and message pair
		/// is logged once.
		/// </summary>
		private void Stalled(DataHandler me, string fix)
		{
			if (reportedStall.Add(Kind + fix))
			{
				UnityEngine.Debug.LogWarning("UC++ : " + Kind + " on " + me.name + " wasn't swinging; " + fix);
			}
		}

		/// <summary>
		/// Waits 0.08 s, then aborts if either unit has died or this component has been destroyed.
		/// Every MC_MeleeBase on this object, including this one, gets Modify before damage and
		/// OnHit (plus OnKill on a kill) after it. One failing component does not stop the others.
		/// For example, baseDamage 40 with mult 2.5 deals 100.
		/// </summary>
		private IEnumerator Land(MC_MeleeRuntime rt, DataHandler me, DataHandler t)
		{
			yield return new WaitForSeconds(0.08f);
			if (!MC_PFx.Alive(me) || !MC_PFx.Alive(t) || this == null)
			{
				yield break;
			}
			Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - me.mainRig.position).normalized;
			MC_MeleeHit h = new MC_MeleeHit
			{
				rt = rt,
				target = t,
				by = me.unit,
				point = t.mainRig.position,
				normal = -dir,
				dir = dir,
				baseDamage = rt.WeaponDamage,
				rig = t.mainRig
			};
			MC_MeleeBase[] mods = GetComponents<MC_MeleeBase>();
			foreach (MC_MeleeBase mod in mods)
			{
				try
				{
					mod.Modify(h);
				}
				catch (Exception)
				{
				}
			}
			float before = t.health;
			MC_PFx.Damage(t, h.baseDamage * h.mult, dir * (1f + h.knockMul), me.unit);
			// Heavy hits push 6 units along dir and 2 up. Other hits push 2.5 and 0.5.
			MC_UnitOps.Impulse(t, dir * (h.heavy ? 6f : 2.5f) + Vector3.up * (h.heavy ? 2f : 0.5f));
			// Recorded as the health actually lost, never negative, so modifiers see real damage
			// and not the requested amount.
			h.finalDamage = Mathf.Max(0f, before - t.health);
			h.killed = !MC_PFx.Alive(t);
			foreach (MC_MeleeBase mod in mods)
			{
				try
				{
					mod.OnHit(h);
					if (h.killed)
					{
						mod.OnKill(h);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Alternates hands and falls back to whichever hand exists. The target is the nearest
		/// enemy within 3.2 of that hand, or within 7 for style 6. Without a target it aims 1.5
		/// ahead. VelocityChange adds 14 units/s to the hand whatever its mass.
		/// </summary>
		private void Jab(MC_MeleeRuntime rt)
		{
			DataHandler me = rt.Holder;
			leftJab = !leftJab;
			Transform hand = (leftJab ? me.leftHand : me.rightHand);
			if (hand == null)
			{
				hand = me.rightHand ?? me.leftHand;
			}
			if (hand == null)
			{
				return;
			}
			DataHandler target = null;
			float best = ((fistStyle == 6) ? 7f : 3.2f);
			foreach (DataHandler item in MC_PFx.Units())
			{
				if (MC_PFx.Alive(item) && item.team != me.team)
				{
					float distance = (item.mainRig.position - hand.position).magnitude;
					if (distance < best)
					{
						best = distance;
						target = item;
					}
				}
			}
			Vector3 aim = ((target != null) ? (target.mainRig.position + Vector3.up * 0.2f) : (hand.position + MC_AnimeKit.Flat(me.mainRig.transform.forward) * 1.5f));
			Vector3 push = (aim - hand.position).normalized;
			Rigidbody body = hand.GetComponent<Rigidbody>();
			if (body != null)
			{
				body.AddForce(push * 14f, ForceMode.VelocityChange);
			}
			if (effects)
			{
				Color color = FistColour();
				// Style 6 stretches the arm only when the target is farther than 1.8. For "Fists"
				// with a near-white C1 (red and green above 0.95), it uses the MC_Luffy.Nika
				// colour instead of MC_Luffy.Skin.
				if (fistStyle == 6 && target != null && best > 1.8f)
				{
					Color skin = ((Kind == "Fists" && C1.r > 0.95f && C1.g > 0.95f) ? MC_Luffy.Nika : MC_Luffy.Skin);
					MC_AbilityKit.Runner.StartCoroutine(MC_LuffyArm.Punch(hand, () => aim, skin, skin, 0.16f, 1f, 0.07f, 0.03f, 0.1f, null, 0f, 0f, 0f, null, null));
				}
				MC_GlowPiece glow = MC_FxPlus.GlowPiece(hand.position, color, 0.7f, 0.18f, unlit: true);
				glow.follow = hand;
				MC_FxPlus.Streaks(hand.position, color, 4, 4f, 0.15f, 0.05f, 0f);
				if (fistStyle == 10)
				{
					for (int i = 0; i < 2; i++)
					{
						MC_FxPlus.Glow(hand.position + UnityEngine.Random.insideUnitSphere * 0.35f + push * 0.4f, color, 0.5f, 0.12f, unlit: true);
					}
				}
			}
		}

		/// <summary>
		/// Styles without a case, including 0 and 4 to 10 except 7, use C1.
		/// </summary>
		private Color FistColour()
		{
			switch (fistStyle)
			{
				case 1:
					return new Color(0.9f, 0.05f, 0.1f);
				case 2:
					return new Color(0.4f, 1f, 0.5f);
				case 3:
					return new Color(1f, 0.85f, 0.3f);
				case 7:
					return new Color(0.45f, 0.1f, 0.35f);
				default:
					return C1;
			}
		}

		/// <summary>
		/// The owner comes from the hit's runtime, falling back to the stored holder. A style 1
		/// bonus has a 20% chance, or 60% when MC_Rework.InZone is true for the owner. It
		/// multiplies the hit by 2.5 and arms flashNext.
		/// </summary>
		public override void Modify(MC_MeleeHit h)
		{
			DataHandler owner = ((h.rt != null) ? h.rt.Holder : holder);
			if (Kind == "Fists" && fistStyle == 1 && owner != null && UnityEngine.Random.value < (MC_Rework.InZone(owner) ? 0.6f : 0.2f))
			{
				h.mult *= 2.5f;
				flashNext = true;
				MC_Rework.EnterZone(owner);
			}
			if (Kind == "Fists" && fistStyle == 5)
			{
				h.heavy = true;
			}
			if (owner != null && MC_Sande.Running(owner) && (Kind == "Thermal Katana" || Kind == "Electric Katana" || Kind == "Mantis Blade"))
			{
				h.mult *= MC_SandeMoves.BladeHit(owner);
			}
			if (!(Kind != "Sword of Extermination") && !(h.target == null))
			{
				// The count before this hit sets the bonus. The first hit is ×1, the second ×1.15,
				// and the 11th and later ×2.5 (capped). The popup shows on the 3rd, 6th, 9th and
				// so on.
				adapted.TryGetValue(h.target, out var value);
				adapted[h.target] = value + 1;
				h.mult *= 1f + Mathf.Min(1.5f, value * 0.15f);
				if (effects && (value + 1) % 3 == 0 && h.target.mainRig != null)
				{
					MC_FloatText.Show(h.target.mainRig.transform, "ADAPTED", new Color(1f, 0.95f, 0.8f));
					MC_FxRework.Ring(h.target.mainRig.position + Vector3.up * 1.4f, Vector3.up, new Color(1f, 0.9f, 0.6f), 0.3f, 0.7f, 0.5f);
				}
			}
		}

		/// <summary>
		/// Visual only, and skipped entirely when effects are off. Power Pole, Playful Cloud and
		/// Sledgehammer show an impact frame only on heavy hits. Fists and Gorilla Knuckles go to
		/// FistHit.
		/// </summary>
		public override void OnHit(MC_MeleeHit h)
		{
			if (!effects)
			{
				return;
			}
			string kind = Kind;
			if (!(kind == "Zangetsu") && !(kind == "Tensa Zangetsu"))
			{
				if (!(kind == "Sword of Extermination"))
				{
					if (!(kind == "Inverted Spear of Heaven"))
					{
						if (!(kind == "Kamutoke"))
						{
							if (!(kind == "Power Pole") && !(kind == "Playful Cloud") && !(kind == "Sledgehammer"))
							{
								if (kind == "Fists" || kind == "Gorilla Knuckles")
								{
									FistHit(h);
								}
							}
							else if (h.heavy)
							{
								MC_HeroFx.ImpactFrame(h.point, C1, 0.8f);
							}
						}
						else
						{
							MC_PFx.Bolt(h.point + Vector3.up * 14f + UnityEngine.Random.insideUnitSphere, h.point, Color.white, 0.18f, 0.35f);
							MC_Vfx.Flash(h.point, C1, 8f, 5f, 0.2f);
						}
					}
					else
					{
						MC_FxPlus.Glow(h.point, new Color(0.15f, 0.15f, 0.2f, 0.8f), 1.6f, 0.3f, unlit: false);
						MC_FloatText.Show(h.target.mainRig.transform, "NULLIFIED", new Color(0.7f, 0.7f, 0.75f));
					}
				}
				else
				{
					MC_FxPlus.Glow(h.point, new Color(1f, 0.95f, 0.8f), 2.5f, 0.25f, unlit: true);
				}
			}
			else
			{
				MC_HeroKits.InkSlash(h.point, 2.4f, UnityEngine.Random.value * 360f, new Color(0.08f, 0.01f, 0.03f, 0.9f), 0.3f);
			}
		}

		/// <summary>
		/// Every hit plays the shared punch burst and then a style extra. Style 2 blasts a cone
		/// every fourth hit: other enemies within 6 units and 25° take 60% of base damage. Style 3
		/// adds 50% to the target every third hit. Style 4 echoes 80% after 0.35 s. Style 9
		/// splashes 30% within 2.5 units. The cone and the splash need a known owner.
		/// </summary>
		private void FistHit(MC_MeleeHit h)
		{
			hitCount++;
			Color c = FistColour();
			// A near-zero hit direction falls back to world forward, so later normalising never
			// divides by zero.
			Vector3 dir = ((!(h.dir.sqrMagnitude > 0.01f)) ? Vector3.forward : MC_AnimeKit.Flat(h.dir).normalized);
			DataHandler owner = ((h.rt != null) ? h.rt.Holder : holder);
			Unit by = ((owner != null) ? owner.unit : h.by);
			MC_Fx3.Punch(h.point, dir, c, 0.9f);
			MC_FxPlus.Shockwave(MC_PFx.Ground(h.point), 0.2f, 1.4f, c, 0.3f);
			MC_Waves.Ring(h.point, 1.2f, 0.25f, 0.05f);
			switch (fistStyle)
			{
				case 1:
					// flashNext is cleared before the effects, so a single successful roll in
					// Modify gives exactly one large flash.
					if (flashNext)
					{
						flashNext = false;
						MC_SeriesLook.BlackFlash(h.point, dir);
						for (int j = 0; j < 8; j++)
						{
							MC_Vfx.Lightning(h.point, h.point + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.2f, 2.4f), (j % 3 == 0) ? c : new Color(0.03f, 0f, 0.02f), 0.09f, 0.35f, 7, 0.5f);
						}
						MC_CombatHud.Flash(Color.black, 0.45f, 0.06f);
						MC_Vfx.HitStop(0.12f);
						MC_FloatText.Show(h.target.mainRig.transform, "BLACK FLASH", c);
					}
					else
					{
						MC_Vfx.Lightning(h.point, h.point + UnityEngine.Random.onUnitSphere * 0.9f, c, 0.03f, 0.12f, 5, 0.3f);
					}
					break;
				case 2:
					if (hitCount % 4 == 0)
					{
						MC_Fx3.AirBlast(h.point, dir, 6f, 40f, c, 1.3f);
						MC_HeroFx.ImpactFrame(h.point, c, 0.8f);
						foreach (DataHandler item in MC_PFx.Units())
						{
							Vector3 offset = item.mainRig.position - h.point;
							if (MC_PFx.Alive(item) && owner != null && item.team != owner.team && item != h.target && offset.magnitude < 6f && Vector3.Angle(dir, MC_AnimeKit.Flat(offset)) < 25f)
							{
								MC_PFx.Damage(item, h.baseDamage * 0.6f, dir, by);
								MC_UnitOps.Impulse(item, dir * 10f + Vector3.up * 3f);
							}
						}
					}
					break;
				case 3:
					if (hitCount % 3 == 0 && MC_PFx.Alive(h.target))
					{
						MC_FxPlus.Glow(h.point, c, 2.2f, 0.25f, unlit: true);
						MC_FxPlus.Shockwave(MC_PFx.Ground(h.point), 0.2f, 2.5f, c, 0.35f);
						MC_PFx.Damage(h.target, h.baseDamage * 0.5f, dir, by);
						MC_UnitOps.Impulse(h.target, dir * 6f + Vector3.up * 3f);
					}
					break;
				case 4:
					if (MC_PFx.Alive(h.target))
					{
						MC_AbilityKit.Runner.StartCoroutine(Echo(h.target, dir, h.baseDamage * 0.8f, by, c));
					}
					break;
				case 5:
					MC_HeroFx.ImpactFrame(h.point, c, 1f);
					MC_Fx3.AirBlast(h.point, dir, 5f, 30f, Color.white, 1.2f);
					break;
				case 6:
					MC_FxPlus.Shockwave(h.point, 0.1f, 1.2f, Color.white, 0.2f);
					break;
				case 7:
					for (int i = 0; i < 3; i++)
					{
						MC_Vfx.Lightning(h.point, h.point + UnityEngine.Random.onUnitSphere * 1.1f, (i == 0) ? new Color(0.9f, 0.1f, 0.15f) : new Color(0.05f, 0.02f, 0.06f), 0.05f, 0.18f, 5, 0.3f);
					}
					break;
				case 8:
					MC_Vfx.Lightning(h.point + Vector3.up * 3f, h.point, C1, 0.08f, 0.2f, 8, 0.5f);
					break;
				case 9:
					MC_FxRework.FireNova(MC_PFx.Ground(h.point), 2f, C1);
					foreach (DataHandler other in MC_PFx.Units())
					{
						if (MC_PFx.Alive(other) && owner != null && other.team != owner.team && other != h.target)
						{
							Vector3 offset = other.mainRig.position - h.point;
							if (offset.magnitude < 2.5f)
							{
								MC_PFx.Damage(other, h.baseDamage * 0.3f, MC_AnimeKit.Flat(other.mainRig.position - h.point), by);
							}
						}
					}
					break;
			}
			if (h.heavy || h.crit)
			{
				MC_HeroFx.ImpactFrame(h.point, c, 0.9f);
			}
		}

		/// <summary>
		/// Static, so the delayed hit does not need this component to still exist. The damage is
		/// skipped if the target has died during the wait.
		/// </summary>
		private static IEnumerator Echo(DataHandler t, Vector3 dir, float damage, Unit by, Color c)
		{
			yield return new WaitForSeconds(0.35f);
			if (!MC_PFx.Alive(t))
			{
				yield break;
			}
			MC_Fx3.Punch(t.mainRig.position, dir, c, 1.2f);
			MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.2f, 2.5f, c, 0.35f);
			MC_PFx.Damage(t, damage, dir, by);
		}

		/// <summary>
		/// The wave starts 1.2 ahead and travels 30 units/s for 0.6 s, about 18 units. It hits each
		/// enemy whose rig comes within 2 units of its centre once, for 1.5 times weapon damage,
		/// and destroys itself afterward.
		/// </summary>
		private IEnumerator Getsuga(MC_MeleeRuntime rt)
		{
			DataHandler me = rt.Holder;
			Vector3 dir = MC_AnimeKit.Flat(me.mainRig.transform.forward).normalized;
			Vector3 start = me.mainRig.position + dir * 1.2f + Vector3.up * 0.3f;
			GameObject wave = new GameObject("MC_Getsuga");
			Mesh mesh = MC_ModelKit.Blade(0f, 1f, 0.35f, 0.04f, 0.5f, sharpTip: true);
			wave.AddComponent<MeshFilter>().sharedMesh = mesh;
			wave.AddComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(new Color(0.55f, 0.75f, 1f), glow: true);
			wave.AddComponent<MC_OwnedMesh>().mesh = mesh;
			wave.transform.localScale = new Vector3(1f, 3.2f, 1.6f);
			// The set stops the same enemy from being hit on every frame it stays inside the wave.
			HashSet<DataHandler> hit = new HashSet<DataHandler>();
			float t0 = Time.time;
			float dmg = rt.WeaponDamage * 1.5f;
			while (Time.time < t0 + 0.6f && wave != null)
			{
				Vector3 p = start + dir * (Time.time - t0) * 30f;
				// The mesh is lowered 1.4 below the travelling point p, which is still used for
				// streaks and hit checks.
				wave.transform.position = p - Vector3.up * 1.4f;
				wave.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir), Vector3.up) * Quaternion.Euler(0f, 0f, -20f);
				if (UnityEngine.Random.value < 0.6f)
				{
					MC_FxPlus.Streaks(p, new Color(0.08f, 0.02f, 0.05f), 2, 2f, 0.35f, 0.08f, 0f);
				}
				foreach (DataHandler item in MC_PFx.Units())
				{
					if (MC_PFx.Alive(item) && item.team != me.team && (item.mainRig.position - p).magnitude < 2f && hit.Add(item))
					{
						MC_PFx.Damage(item, dmg, dir, me.unit);
						MC_UnitOps.Impulse(item, dir * 9f + Vector3.up * 3f);
						MC_HeroKits.InkSlash(item.mainRig.position, 2.6f, UnityEngine.Random.value * 360f, new Color(0.08f, 0.01f, 0.03f, 0.9f), 0.3f);
					}
				}
				yield return null;
			}
			if (wave != null)
			{
				UnityEngine.Object.Destroy(wave);
			}
		}

		/// <summary>
		/// Picks the first enemy in list order, not the nearest, that is between 2.5 and 14 away
		/// and within 25° of facing. The model's y scale grows by distance divided by RealLength
		/// (at least 0.5) over 0.12 s. It then hits for 1.2 times weapon damage, holds for 0.1 s,
		/// shrinks back over 0.15 s and restores the exact original scale.
		/// </summary>
		private IEnumerator Extend(MC_MeleeRuntime rt)
		{
			DataHandler me = rt.Holder;
			Vector3 fwd = MC_AnimeKit.Flat(me.mainRig.transform.forward).normalized;
			DataHandler target = null;
			foreach (DataHandler item in MC_PFx.Units())
			{
				if (!MC_PFx.Alive(item) || item.team == me.team)
				{
					continue;
				}
				Vector3 offset = item.mainRig.position - me.mainRig.position;
				if (offset.magnitude < 14f && offset.magnitude > 2.5f && Vector3.Angle(MC_AnimeKit.Flat(offset), fwd) < 25f)
				{
					target = item;
					break;
				}
			}
			if (target == null || built == null)
			{
				yield break;
			}
			Vector3 baseScale = built.localScale;
			// For a target 10 away and RealLength 2, reach is 5. At size 100 the stretched model
			// is 2 × 5 = 10 long, reaching the target.
			float reach = (target.mainRig.position - me.mainRig.position).magnitude / Mathf.Max(0.5f, RealLength(Kind));
			float t0 = Time.time;
			while (Time.time < t0 + 0.12f && built != null)
			{
				built.localScale = new Vector3(baseScale.x, baseScale.y * Mathf.Lerp(1f, reach, (Time.time - t0) / 0.12f), baseScale.z);
				yield return null;
			}
			if (MC_PFx.Alive(target))
			{
				MC_PFx.Damage(target, rt.WeaponDamage * 1.2f, fwd, me.unit);
				MC_UnitOps.Impulse(target, fwd * 14f + Vector3.up * 4f);
				MC_HeroFx.ImpactFrame(target.mainRig.position, C1, 0.7f);
			}
			yield return new WaitForSeconds(0.1f);
			t0 = Time.time;
			while (Time.time < t0 + 0.15f && built != null)
			{
				built.localScale = new Vector3(baseScale.x, baseScale.y * Mathf.Lerp(reach, 1f, (Time.time - t0) / 0.15f), baseScale.z);
				yield return null;
			}
			if (built != null)
			{
				built.localScale = baseScale;
			}
		}

		/// <summary>
		/// Targets the nearest enemy within 16. Bolts strike the ground below it, and every enemy
		/// within 3 units of that ground point, including the target if close enough, takes 1.4
		/// times weapon damage pushed upward.
		/// </summary>
		private void Strike(MC_MeleeRuntime rt)
		{
			DataHandler me = rt.Holder;
			DataHandler target = null;
			float best = 16f;
			foreach (DataHandler item in MC_PFx.Units())
			{
				if (MC_PFx.Alive(item) && item.team != me.team)
				{
					float distance = (item.mainRig.position - me.mainRig.position).magnitude;
					if (distance < best)
					{
						best = distance;
						target = item;
					}
				}
			}
			if (!(target == null))
			{
				Vector3 ground = MC_PFx.Ground(target.mainRig.position);
				MC_PFx.Bolt(ground + Vector3.up * 30f, ground, Color.white, 0.4f, 0.4f);
				MC_PFx.Bolt(ground + Vector3.up * 30f + UnityEngine.Random.insideUnitSphere * 2f, ground, C1, 0.25f, 0.35f);
				MC_Vfx.Flash(ground, C1, 14f, 8f, 0.25f);
				MC_FxPlus.Shockwave(ground, 0.3f, 3.5f, C1, 0.4f);
				MC_CamShake.Shake(0.2f, 0.25f);
				foreach (DataHandler other in MC_PFx.Units())
				{
					if (MC_PFx.Alive(other) && other.team != me.team && (other.mainRig.position - ground).magnitude < 3f)
					{
						MC_PFx.Damage(other, rt.WeaponDamage * 1.4f, Vector3.up, me.unit);
					}
				}
			}
		}
	}
}
