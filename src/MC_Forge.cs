using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo {

  public class MC_Grimoire : MonoBehaviour {

    public DataHandler data;
    private GameObject root;
    private Transform front;
    private Transform leaf;
    private float open;
    private float openTarget;
    private float castUntil;
    private float flip;
    public Color col = MC_Clover.Gold;

    // -----------------------------------------------------------------
    //                             PUBLIC
    // -----------------------------------------------------------------

    public static Vector3 Pos(DataHandler d) {
      var g = d != null && d.unit != null ? d.unit.GetComponent<MC_Grimoire>() : null;
      if (g != null && g.root != null) return g.root.transform.position;
      // With no book built yet, this falls back to 1.2 above the rig, or the origin if there is no
      // rig.
      return d != null && d.mainRig != null ? d.mainRig.position + Vector3.up * 1.2f : Vector3.zero;
    }

    public static MC_Grimoire Wear(DataHandler d, Color colour) {
      if (d == null || d.unit == null) return null;
      var g = d.unit.GetComponent<MC_Grimoire>();
      if (g == null) { g = d.unit.gameObject.AddComponent<MC_Grimoire>(); g.data = d; }
      // Gone destroys the book; root then compares equal to null, so the next LateUpdate rebuilds
      // it in the new colour.
      if (g.col != colour) { g.col = colour; g.Gone(); } // rebuild with the new cover
      return g;
    }

    public static void Cast(DataHandler d, Color colour) {
      var g = d != null && d.unit != null ? d.unit.GetComponent<MC_Grimoire>() : null;
      // A cast on a unit with no book gives it one first.
      if (g == null) g = Wear(d, colour);
      if (g == null) return;
      g.castUntil = Time.time + 1.4f;
      // Each cast starts the page turn from flat.
      g.flip = 0;
      if (g.root != null) {
        MC_Vfx.Burst(g.root.transform.position, colour, 14, 4f, 0.2f, 0.6f, -0.2f, 0.2f);
        MC_Vfx.Flash(g.root.transform.position, colour, 5f, 3f, 0.3f);
        MC_Waves.Ring(g.root.transform.position, 1.2f, 0.4f, 0.04f);
      }
    }

    // -----------------------------------------------------------------
    //	                            BUILD
    // -----------------------------------------------------------------

    private void Piece(Transform parent, Vector3 centre, Vector3 size, Color c, bool glow) {
      var go = new GameObject("MC_GrimoirePiece");
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>().sharedMesh = MC_ModelKit.Box(centre, size);
      var mr = go.AddComponent<MeshRenderer>();
      mr.sharedMaterial = MC_ModelKit.Mat(c, glow);
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private void Build() {
      root = new GameObject("MC_Grimoire");
      // The cover is a darkened tint of col. White (1,1,1) gives (0.33, 0.25, 0.25).
      var leather = new Color(col.r * 0.25f + 0.08f, col.g * 0.2f + 0.05f, col.b * 0.2f + 0.05f);
      var paper = new Color(0.93f, 0.9f, 0.8f);
      // If mean brightness is under 0.3, the sigils turn purple so they still stand out on a dark
      // cover.
      Color sigil = (col.r + col.g + col.b) / 3 < 0.3f ? new Color(0.65f, 0.45f, 1f) : col;
      // back cover, with the pages in front of it
      Piece(root.transform, new Vector3(0.17f, 0, 0), new Vector3(0.34f, 0.44f, 0.015f), leather, false);
      Piece(root.transform, new Vector3(0.17f, 0, -0.02f), new Vector3(0.31f, 0.4f, 0.025f), paper, false);
      // the front cover swings away at the hinge
      var fc = new GameObject("front"); fc.transform.SetParent(root.transform, false); front = fc.transform;
      Piece(front, new Vector3(0.17f, 0, -0.045f), new Vector3(0.34f, 0.44f, 0.015f), leather, false);
      Piece(front, new Vector3(0.17f, 0.05f, -0.056f), new Vector3(0.07f, 0.07f, 0.01f), sigil, true);
      Piece(front, new Vector3(0.17f, -0.05f, -0.056f), new Vector3(0.07f, 0.07f, 0.01f), sigil, true);
      Piece(front, new Vector3(0.12f, 0, -0.056f), new Vector3(0.07f, 0.07f, 0.01f), sigil, true);
      Piece(front, new Vector3(0.22f, 0, -0.056f), new Vector3(0.07f, 0.07f, 0.01f), sigil, true);
      Piece(front, new Vector3(0.17f, -0.205f, -0.054f), new Vector3(0.34f, 0.018f, 0.008f), sigil, true);
      // the page being read
      var lf = new GameObject("leaf"); lf.transform.SetParent(root.transform, false); leaf = lf.transform;
      Piece(leaf, new Vector3(0.15f, 0, -0.035f), new Vector3(0.30f, 0.4f, 0.004f), paper, false);
    }

    // -----------------------------------------------------------------
    //	                             VIEW
    // -----------------------------------------------------------------

    private void LateUpdate() {
      // Losing the data or rig destroys the book; death or leaving battle only hides it.
      if (data == null || data.mainRig == null) { Gone(); return; }
      if (!MC_PFx.Alive(data) || !(MC_Battle.InBattleNow() || MC_Feel.TryActive)) {
        if (root != null) root.SetActive(false);
        return;
      }
      if (root == null) Build();
      root.SetActive(true);
      float dt = Time.deltaTime;
      bool casting = Time.time < castUntil;
      openTarget = casting ? 1 : 0;
      // At 4 per second the book opens or shuts fully in 0.25 s.
      open = Mathf.MoveTowards(open, openTarget, dt * 4f);

      var t = data.mainRig.transform;
      // It rides at the right hip, bobbing as it hovers.
      Vector3 want = data.mainRig.position + t.right * 0.85f
        + Vector3.up * (0.55f + Mathf.Sin(Time.time * 1.6f) * 0.06f)
        + t.forward * 0.15f;
      // This easing does not depend on frame rate. At 60 fps it closes about 14% of the gap each
      // frame.
      root.transform.position = Vector3.Lerp(root.transform.position, want, 1 - Mathf.Exp(-9 * dt));
      Quaternion face = Quaternion.LookRotation(
        casting && MC_PFx.Alive(data.targetData) ? Flat(data.targetData.mainRig.position - root.transform.position) : Flat(t.forward),
        Vector3.up) * Quaternion.Euler(0, casting ? 180 : 160, 0);
      root.transform.rotation = Quaternion.Slerp(root.transform.rotation, face, 1 - Mathf.Exp(-8 * dt));

      // covers swing; the page turns back and forth while the spell is cast
      front.localRotation = Quaternion.Euler(0, 170 * open, 0);
      flip += dt * 2.6f;
      // PingPong swings 0 to 1 and back every 2/2.6 ≈ 0.77 s. Scaling by open keeps the leaf flat
      // while the book is shut.
      leaf.localRotation = Quaternion.Euler(0, 165 * open * Mathf.PingPong(flip, 1), 0);

      // motes rise while it reads, and now and then while it is shut
      if (casting && Random.value < 0.6f) MC_FxPlus.Glow(root.transform.position + Random.insideUnitSphere * 0.3f, col, 0.3f, 0.5f, true);
      else if (open < 0.1f && Random.value < 0.03f) MC_FxPlus.Glow(root.transform.position + Random.insideUnitSphere * 0.25f, col, 0.18f, 0.5f, false);
    }

    /// <summary>
    /// This guards LookRotation against a zero or vertical vector. A flat length under about 0.03
    /// falls back to world forward.
    /// </summary>
    private static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }

    private void Gone() { if (root != null) Destroy(root); }
    private void OnDestroy() { Gone(); }
  }

  // =====================================================================
  //	                       UNDYING (grimoire)
  // =====================================================================

  /// Saves its bearer from one killing blow: a time rewind, or (mode 1)
  /// a lich's rebirth.
  public class MC_Undying : MonoBehaviour {

    public DataHandler data;
    public int mode;
    private bool used;       // one save per bearer
    private float invulnUntil;
    private float nextWant;
    private static bool installed;

    // -----------------------------------------------------------------
    //	                            CAST
    // -----------------------------------------------------------------

    internal static void InstallDefence() {
      // The flag is static, so Defence joins MC_Hooks.Defences once, however many units wear the
      // save.
      if (installed) return;
      installed = true;
      MC_Hooks.Defences.Add(Defence);
    }

    /// Gives the bearer the grimoire, the clover ward and the save.
    public static void Wear(MC_AbilityCtx c, int mode) {
      InstallDefence();
      MC_Grimoire.Wear(c.data,
        mode == 1 ? MC_Clover.Dark : MC_Clover.Gold); // the lich's book reads dark
      if (c.data.unit == null) return;
      var me = c.data.unit.GetComponent<MC_Undying>();
      if (me == null) me = c.data.unit.gameObject.AddComponent<MC_Undying>();
      me.data = c.data;
      me.mode = mode;
      MC_Rewind.Want();
    }

    /// <summary>
    /// nextWant starts at 0, so the first frame calls Want, then once every 10 seconds while the
    /// bearer lives.
    /// </summary>
    private void Update() { if (Time.time > nextWant) { nextWant = Time.time + 10f; MC_Rewind.Want(); } }

    /// Starts the save on the runner when a blow would kill. Always returns
    /// false: the hit goes on, the save plays out over the next moments.
    private static bool Defence(DataHandler victim, ref float damage, Unit damager, int kind) {
      if (victim == null || victim.unit == null) return false;
      // This runs before the MC_Undying check, so the ward applies to any victim, not just
      // bearers.
      MC_Clover.WardAbsorbs(victim, ref damage, damager);   // clover defence
      var me = victim.unit.GetComponent<MC_Undying>();
      if (me == null || victim.Dead) return false;
      // For 4 seconds after a save every hit on the bearer is zeroed. The clover ward above has
      // already run by then, so it still sees the hit.
      if (Time.time < me.invulnUntil) { damage = 0; return false; }
      // The save is spent only when MC_Survive.Cheat returns true, so a blow it lets through
      // leaves the save for a later one.
      if (!me.used && MC_Survive.Cheat(victim, ref damage)) {
        me.used = true;
        me.invulnUntil = Time.time + 4f;
        MC_AbilityKit.Runner.StartCoroutine(
          me.mode == 1 ? me.Rebirth() : me.Rewind());
      }
      return false;
    }

    // -----------------------------------------------------------------
    //	                           SAVES
    // -----------------------------------------------------------------

    private IEnumerator Rewind() {
      var d = data;
      MC_Banner.Show("TIME REWIND", MC_Clover.Chrono);
      MC_Feel.PlayBass(d.mainRig.position);
      MC_Clover.Glyph(MC_PFx.Ground(d.mainRig.position), MC_Clover.Chrono, 2.5f, 1f);
      MC_Vfx.HitStop(0.2f);                                 // stops time, then gives it back

      // the world goes pale and still for the undoing
      var look = MC_PostFx.Make("Rewind", -55, new Color(0.85f, 0.88f, 1f), 10f, 0.35f,
        new Color(0.15f, 0.05f, 0.2f), 0.4f, 0.15f);
      // This wait runs in real time, so the hit stop above does not stretch it.
      yield return new WaitForSecondsRealtime(0.3f);        // the world holds still a beat

      // The unit may have died or lost its rig during the wait; then it is not healed, but the
      // look still ends.
      if (d != null && d.mainRig != null && !d.Dead) {
        MC_Clover.Restore(d, 4f, true, true);               // 4 seconds back
        MC_Survive.Mend(d, 0.5f);
        MC_FloatText.Show(d.mainRig.transform, "undone", MC_Clover.Chrono);
      }
      yield return new WaitForSeconds(0.6f);
      look.End(0.5f);
    }

    // -----------------------------------------------------------------
    //	                           REBIRTH
    // -----------------------------------------------------------------

    /// The lich comes back: it hangs still while motes spiral in, then a
    /// wave bursts outward and every enemy near it is thrown and hit.
    private IEnumerator Rebirth() {
      var d = data;
      var dark = MC_Clover.Dark;
      var soul = MC_Clover.Soul;
      MC_Banner.Show("THE LICH REBORN", dark);
      MC_Feel.PlayBass(d.mainRig.position);
      MC_Vfx.HitStop(0.25f);
      MC_CamShake.Shake(0.4f, 0.8f);
      // The stun lasts 1.9 s, a little longer than the 1.7 s spiral.
      MC_TimedBuff.For(d)?.Set("mc_stun", 0, 0, 0, 1.9f); // the body knits together

      // motes spiral in and climb the body while it stands back up
      Vector3 at = d.mainRig.position;
      float t0 = Time.time;
      while (Time.time < t0 + 1.7f && d != null && d.mainRig != null) {
        float f = (Time.time - t0) / 1.7f;
        // at follows the rig every frame, so the strike centres on the last position seen.
        at = d.mainRig.position;
        for (int i = 0; i < 6; i++) { // motes boil off the body
          // The motes circle at 200 degrees per second, set 60 degrees apart around the body.
          float ang = (Time.time * 200 + i * 60) * Mathf.Deg2Rad;
          // The radius shrinks from 3.2 to 0.2; halfway through it is 1.7.
          float r = Mathf.Lerp(3.2f, 0.2f, f); // begin life wide and burn inward
          MC_FxPlus.Glow(at + new Vector3(Mathf.Cos(ang) * r,
            0.4f + f * 1.2f + i * 0.15f, Mathf.Sin(ang) * r), i % 2 == 0 ? soul : dark, 0.6f, 0.25f, true);
        }
        MC_Vfx.Burst(at + Vector3.up, dark, 3, 3f, 0.3f, 0.6f, -0.6f, 0.5f); // the shroud stream
        d.mainRig.velocity = Vector3.zero; // it hangs still rather than falls
        yield return null;
      }
      if (d == null || d.mainRig == null || d.Dead) yield break;
      MC_Survive.Mend(d, 0.5f);

      // the strike: a wave from the chest, every enemy around it
      // pushed away and hit
      MC_HeroFx.ImpactFrame(at + Vector3.up, dark, 1.2f);
      MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, 10f, dark, 0.7f);
      MC_Waves.Ring(at + Vector3.up * 0.4f, 10f, 0.7f, 0.1f);
      MC_Vfx.Burst(at + Vector3.up, soul, 60, 10f, 0.3f, 0.8f, -0.2f, 1f);
      MC_Vfx.GlowEyes(d.unit, soul, 6f);
      MC_CamShake.Shake(0.5f, 0.4f);
      foreach (var o in MC_PFx.Units()) {
        if (!MC_PFx.Alive(o) || o.team == d.team) continue;
        // The 10-unit reach matches the shockwave and ring radius.
        if ((o.mainRig.position - at).magnitude < 10f) {
          MC_PFx.Damage(o, 120f, (o.mainRig.position - at).normalized, d.unit);
          // Each enemy is pushed 9 away from the lich and 4 upward.
          MC_UnitOps.Impulse(o, (o.mainRig.position - at).normalized * 9f + Vector3.up * 4f);
        }
      }
      MC_FloatText.Show(d.mainRig.transform, "reborn", soul);
    }
  }
}
