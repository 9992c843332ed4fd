using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
	public class MC_ProjFrame : MonoBehaviour
	{
		public DataHandler owner;
		public DataHandler target;
		public float until;
		public bool flying;
		private Color colour;
		private Transform panel;
		private MeshRenderer mr;
		private MaterialPropertyBlock mpb;
		private Vector3 centreOffset;
		private Vector2 size;
		private float born;
		private bool done;
		public bool shatterAtEnd = true;
		public static readonly List<MC_ProjFrame> All = new List<MC_ProjFrame>();

		/// <summary>Shatter the victim's frame one frame later when a single hit deals at least 150 damage or a quarter of their max health, as long as breakouts are switched on.</summary>
		public static void TryBreakOut(DataHandler victim, float damage)
		{
			if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaBreakouts) || victim == null) { return; }
			MC_ProjFrame f = Of(victim);
			if (f == null || f.flying) { return; }
			// The threshold is the larger of 150 and a quarter of max health: 150 for a 400-health
			// unit, 250 for a 1000-health one.
			if (damage >= Mathf.Max(150f, victim.maxHealth * 0.25f))
			{
				if (victim.mainRig != null) { MC_FloatText.Show(victim.mainRig.transform, "SMASHED OUT", Color.white); }
				MC_FxRework.Go(BreakLater(f));
			}
		}

		private static IEnumerator BreakLater(MC_ProjFrame f)
		{
			yield return null;
			if (f != null) { f.Shatter(0f, null, false); }
		}

		public static MC_ProjFrame Of(DataHandler d)
		{
			foreach (MC_ProjFrame f in All) { if (f != null && f.target == d && !f.done) { return f; } }
			return null;
		}

		public static MC_ProjFrame Make(DataHandler owner, DataHandler target, float seconds, bool store, float mult, Color colour)
		{
			if (!MC_PFx.Alive(target) || target.unit == null) { return null; }
			seconds = Mathf.Max(0.2f, seconds);
			MC_ProjFrame existing = Of(target);
			if (existing != null)
			{
				// Framing an already framed unit reuses its panel and can only extend the time
				// left, never cut it.
				existing.until = Mathf.Max(existing.until, Time.time + seconds);
				MC_Freeze.HoldUnit(target, existing, existing.until + 0.5f, store, mult);
				return existing;
			}
			GameObject go = new GameObject("MC_ProjFrame");
			MC_ProjFrame f = go.AddComponent<MC_ProjFrame>();
			f.owner = owner;
			f.target = target;
			f.until = Time.time + seconds;
			f.colour = colour;
			f.born = Time.time;
			All.Add(f);
			// The hold outlasts the frame by half a second, so the unit stays held until the
			// frame's own shatter or fade releases it.
			MC_Freeze.HoldUnit(target, f, f.until + 0.5f, store, mult);
			f.Build();
			return f;
		}

		private void Build()
		{
			// Measure the unit's visible bounds, build the panel around them, tint the body, leave a still ghost and flash the frame in.
			Bounds b = new Bounds(target.mainRig.position, Vector3.one * 0.5f);
			int reads = 0;
			// Only the first 31 qualifying renderers widen the bounds, which start as a half-unit
			// cube on the rig.
			foreach (Renderer r in target.unit.GetComponentsInChildren<Renderer>()) { if (r == null || !r.enabled || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) { continue; } if (reads++ <= 30) { b.Encapsulate(r.bounds); } }
			float h = Mathf.Clamp(b.size.y * 1.12f + 0.3f, 1f, 12f);
			float w = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z) * 0.9f + 0.6f, 0.9f, 10f);
			// The panel is never narrower than 0.62 of its height: bounds 2 high and 1 wide give h
			// 2.54, w 1.5, width 1.575.
			size = new Vector2(Mathf.Max(w, h * 0.62f), h);
			centreOffset = b.center - target.mainRig.position;
			GameObject p = new GameObject("MC_ProjFramePanel");
			p.transform.SetParent(transform, false);
			p.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
			mr = p.AddComponent<MeshRenderer>();
			mr.sharedMaterial = MC_ProjFx.FrameMat;
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.receiveShadows = false;
			mpb = new MaterialPropertyBlock();
			panel = p.transform;
			Place();
			float f = until - Time.time;
			MC_FxRework.Go(MC_FxPlus.TintBody(target.unit, new Color(0.62f, 0.66f, 0.74f), f, 0.6f, 0f, 0.4f));
			MC_ProjFx.Ghost(target.unit, target.mainRig.position, Quaternion.identity, TowardCamera(0.06f), colour, f + 0.3f, 0.08f);
			Vector3 at = target.mainRig.position + centreOffset;
			MC_FxPlus.Glow(at, Color.white, size.y * 1.2f, 0.18f, additive: true);
			MC_FxPlus.Glow(at, colour, size.y * 1.8f, 0.3f);
			MC_FxPlus.Streaks(at, colour, 16, 6f, 0.25f, 0.05f);
			MC_ProjFx.Click(at);
			MC_FloatText.Show(target.mainRig.transform, "FRAMED", colour);
		}

		/// <summary>Horizontal offset of length d from the unit toward the camera, so the panel sits in front of the figure.</summary>
		private Vector3 TowardCamera(float d)
		{
			Camera camera = MC_CombatHud.Cam();
			if (camera == null || target == null) { return Vector3.zero; }
			Vector3 fromCam = camera.transform.position - target.mainRig.position;
			fromCam.y = 0f;
			return fromCam.sqrMagnitude < 0.01f ? Vector3.zero : fromCam.normalized * d;
		}

		private void Place()
		{
			if (target == null || target.mainRig == null || panel == null) { return; }
			Camera cam = MC_CombatHud.Cam();
			Vector3 anchor = target.mainRig.position + centreOffset;
			Vector3 toCam = cam != null ? anchor - cam.transform.position : Vector3.forward;
			toCam.y = 0f;
			// Facing is flattened to the horizontal; with no camera, or a camera straight above,
			// the panel faces world forward.
			if (toCam.sqrMagnitude < 0.01f) { toCam = Vector3.forward; }
			transform.position = anchor + TowardCamera(0.12f);
			Quaternion face = Quaternion.LookRotation(toCam.normalized);
			if (flying) { face = face * Quaternion.Euler(0f, 0f, (Time.time - born) * 540f); }
			transform.rotation = face;
			float open = Mathf.Clamp01((Time.time - born) / 0.09f);
			// Ease-out cubic over 0.09 seconds: halfway through, ease is 0.875; the height opens
			// from sixty percent, the width from zero.
			float ease = 1f - Mathf.Pow(1f - open, 3f);
			panel.localScale = new Vector3(size.x * ease, size.y * Mathf.Lerp(0.6f, 1f, ease), 1f);
		}

		private void LateUpdate()
		{
			if (done) { return; }
			// A lost or dead target drops the frame quietly, with no glass and no bonus hit.
			if (target == null || target.mainRig == null || target.Dead) { Shatter(0f, null, true); return; }
			// A speeding unit breaks out of the frame at once.
			if (!flying && MC_CombatHooks.On(MC_CombatHooks.NaoyaBreakouts) && MC_Speedster.Speeding(target))
			{
				MC_FloatText.Show(target.mainRig.transform, "TOO FAST TO FRAME", new Color(1f, 0.85f, 0.2f));
				Shatter(0f, null, false);
				return;
			}
			Place();
			float left = until - Time.time;
			// Opacity is 0.92 until 0.12 seconds remain, 0.184 at expiry, and zero 0.03 seconds
			// later.
			float solid = 0.92f * Mathf.Clamp01(left / 0.15f + 0.2f);
			mpb.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, solid));
			mr.SetPropertyBlock(mpb);
			if (left <= 0f && !flying)
			{
				if (shatterAtEnd) { Shatter(0f, null, false); }
				else { Dissolve(); }
			}
		}

		private void Release()
		{
			All.Remove(this);
			// Being done hides the frame from Of and stops Shatter and OnDestroy from releasing
			// the unit a second time.
			done = true;
			if (target != null) { MC_Freeze.ReleaseUnit(target, this); }
		}

		public void Launch()
		{
			flying = true;
			// The unit goes free but the frame stays listed and not done, so Of still finds it
			// while TryBreakOut ignores it.
			if (target != null) { MC_Freeze.ReleaseUnit(target, this); }
		}

		private void Dissolve()
		{
			// Quiet fade at the frame's natural end: a last dissolving ghost where the rig was, then gone, no break.
			Release();
			if (target != null && target.mainRig != null)
			{
				MC_ProjFx.Ghost(target.unit, target.mainRig.position, Quaternion.identity, Vector3.up * 0.3f, new Color(colour.r, colour.g, colour.b, 0.6f), 0.4f, 0f);
			}
			Destroy(gameObject);
		}

		public void Shatter(float bonus, MC_AbilityCtx c, bool quiet)
		{
			// The frame breaks: the unit is released at once, then, unless quiet, the panel cracks into glass and a bonus hit may land on the framed unit.
			if (done) { return; }
			Vector3 at = panel != null ? panel.position : transform.position;
			Vector3 sz = new Vector3(size.x, size.y, 0.2f);
			Release();
			if (quiet) { Destroy(gameObject); return; }
			MC_FxRework.Go(ShatterRoutine(at, sz, bonus, c));
		}

		private IEnumerator ShatterRoutine(Vector3 at, Vector3 sz, float bonus, MC_AbilityCtx c)
		{
			// Cracked panel and a white flash first, then the glass flies with a ring, streaks and a shake, and the framed unit takes the bonus damage just after.
			if (mr != null)
			{
				mr.sharedMaterial = MC_ProjFx.CrackedMat;
				mpb.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 1f));
				mr.SetPropertyBlock(mpb);
			}
			MC_FxPlus.Glow(at, Color.white, sz.y * 0.8f, 0.12f, additive: true);
			yield return new WaitForSeconds(0.07f);
			MC_ProjFx.Shards(at, sz, Color.Lerp(colour, Color.white, 0.5f), 26, 7f);
			MC_FxPlus.Glow(at, colour, sz.y * 2f, 0.3f);
			MC_FxRework.Ring(at, transform.rotation * Vector3.forward, Color.white, 0.3f, sz.y, 0.3f);
			MC_FxPlus.Streaks(at, Color.white, 30, 10f, 0.35f, 0.07f, 0.5f);
			MC_ProjFx.Glass(at);
			MC_CamShake.Shake(0.12f, 0.15f);
			if (bonus > 0f && c != null && MC_PFx.Alive(target))
			{
				// The target is copied for the delayed hit, and checked alive again when it fires.
				DataHandler t = target;
				MC_PQ.Later(0.03f, () => { if (MC_PFx.Alive(t)) { MC_AnimeKit.Hurt(c, t, bonus, MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 6f, 2f); } });
			}
			Destroy(gameObject);
		}

		private void OnDestroy()
		{
			All.Remove(this);
			// Covers destruction by any other path: a frame not yet released still frees its unit.
			if (!done && target != null) { MC_Freeze.ReleaseUnit(target, this); }
		}
	}
}
