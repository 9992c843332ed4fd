/*
 * Hangs a gold wheel (rim plus eight spokes) above a unit and turns it one 45-degree step for
 * every third hit, up to seven turns, each turn also raising the third value of the "mc_mahoraga"
 * timed buff. Add must create it, because it sets the unit data and builds the wheel. Update
 * destroys both the wheel and the component once the unit is dead or loses its rig.
 */
using UnityEngine;

namespace GarneNo
{
	// Mahoraga's adaptation wheel: a rotating wheel of symbols above the unit that
	// turns one spoke each time the unit has been hit three times (up to seven turns).
	public class MC_MahoragaWheel : MonoBehaviour
	{
		private DataHandler data;
		private float lastHp;
		private int hits;
		private int turns;
		private float extra;
		private Transform wheel;
		private float spin, spinTo;

		public static void Add(DataHandler d, float extraPower, bool pale = true)
		{
			MC_MahoragaWheel w = d.unit.gameObject.AddComponent<MC_MahoragaWheel>();
			// Starting from current health means earlier damage is not counted as a hit.
			w.data = d; w.lastHp = d.health; w.extra = extraPower;
			w.Build();
			// it grows stronger the more it fights - this starts the passive ramp
			if (MC_TimedBuff.For(d) is MC_TimedBuff b) b.Set("mc_mahoraga", 1.05f, 0.3f + extraPower / 100f, 0.1f, 99999f);
			if (pale && d.unit != null) MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.92f, 0.92f, 0.88f), 99999f, 0.6f, 0f, 0.1f));
		}

		private void Build()
		{
			GameObject go = new GameObject("MC_MahoragaWheel");
			wheel = go.transform;
			Color gold = new Color(1f, 0.82f, 0.35f);
			var rim = MC_FxPlus.MakeLoop("MC_WheelRim", gold, 0.06f, 48);
			rim.transform.SetParent(wheel, false); rim.useWorldSpace = false;
			for (int i = 0; i < 48; i++) { float a = i / 48f * Mathf.PI * 2f; rim.SetPosition(i, new Vector3(Mathf.Cos(a) * 0.55f, 0f, Mathf.Sin(a) * 0.55f)); }
			// eight spokes
			for (int i = 0; i < 8; i++)
			{
				float a = i / 8f * Mathf.PI * 2f;
				var s = MC_Vfx.Line("MC_WheelSpoke", gold, 0.04f, 2);
				s.transform.SetParent(wheel, false); s.useWorldSpace = false;
				s.SetPosition(0, Vector3.zero); s.SetPosition(1, new Vector3(Mathf.Cos(a) * 0.75f, 0f, Mathf.Sin(a) * 0.75f));
			}
		}

		private void Update()
		{
			if (data == null || data.Dead || data.mainRig == null) { if (wheel != null) Destroy(wheel.gameObject); Destroy(this); return; }
			// The height scales with the rig's vertical scale but never drops below 0.9.
			Vector3 at = (data.head != null ? data.head.position : data.mainRig.position) + Vector3.up * (0.9f * Mathf.Max(1f, data.mainRig.transform.lossyScale.y));
			// At 180 degrees per second, each 45-degree step takes 0.25 s.
			spin = Mathf.MoveTowards(spin, spinTo, Time.deltaTime * 180f);
			wheel.SetPositionAndRotation(at, Quaternion.Euler(0f, spin, 0f));
			// A hit is any frame where health fell by more than 1, however large the drop.
			if (data.health < lastHp - 1f)
			{
				hits++;
				if (hits >= 3 && turns < 7)
				{
					hits = 0; turns++; spinTo += 45f;
					MC_WorldText.Show(at + Vector3.up * 0.5f, "ADAPTED", new Color(1f, 0.85f, 0.4f), 0.8f, 1f, true, default);
					MC_FxPlus.Glow(at, new Color(1f, 0.9f, 0.5f), 1.8f, 0.3f, true);
					// For example, turns = 3 gives 0.4; the 0.7 cap is reached at turn 6.
					if (MC_TimedBuff.For(data) is MC_TimedBuff b) b.Set("mc_mahoraga", 1.05f, 0.3f + extra / 100f, Mathf.Min(0.7f, 0.1f + turns * 0.1f), 99999f);
				}
			}
			// Refreshed every frame, so healing also moves the baseline.
			lastHp = data.health;
		}

		/// <summary>
		/// The wheel is a separate root object, so it is not removed along with the unit.
		/// </summary>
		private void OnDestroy() { if (wheel != null) Destroy(wheel.gameObject); }
	}
}
