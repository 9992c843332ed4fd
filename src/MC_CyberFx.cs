using System.Collections;
using BepInEx;
using UnityEngine;

namespace GarneNo {
  /// <summary>
  /// Effect library for cyber-flavoured abilities: glitch screen burst, data digit
  /// text, scan tint, hack-stream between two points, upload bar above a target.
  /// </summary>
  public static class MC_CyberFx {
    static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
    const string Hex = "0123456789ABCDEF";

    /// <summary>Screen-wide glitch burst: scanline/RGB-split overlay plus a short post effect (local to player).</summary>
    public static void Glitch(float seconds, float strength) {
      if (!MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true)) return;
      MC_GlitchOverlay.Play(seconds, strength);
      var fx = MC_PostFx.Make("MC_Glitch", 0f, Color.white, 10f, 0.15f, Color.black, 1f, 0.02f, null);
      if (fx != null) MC_PQ.Later(seconds, () => fx.End(0.1f));
    }

    /// <summary>Floating hex/data text above a unit - chromatic aberration offset so it reads as corrupted data.</summary>
    public static void GlitchText(Vector3 at, string text, Color colour, float size = 0.5f) {
      // Offset magenta and cyan copies go first so the main text draws over them.
      MC_WorldText.Show(at + new Vector3(0.05f, 0, 0), text, new Color(1f, 0.1f, 0.6f, 0.6f), size, 0.9f);
      MC_WorldText.Show(at - new Vector3(0.05f, 0, 0), text, new Color(0.1f, 1f, 1f, 0.6f), size, 0.9f);
      MC_WorldText.Show(at, text, colour, size, 1f, true);
    }

    /// <summary>Briefly tints a unit's body in the given colour.</summary>
    public static void Scan(DataHandler d, Color colour, float seconds) {
      if (d == null || d.unit == null) return;
      MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, colour, seconds, 0.6f, 14f, 0.4f));
    }

    /// <summary>Hack stream line between two points for the given seconds.</summary>
    public static void Stream(Vector3 from, Vector3 to, Color colour, float seconds) {
      R.StartCoroutine(StreamLine(from, to, colour, seconds));
    }

    static IEnumerator StreamLine(Vector3 from, Vector3 to, Color colour, float seconds) {
      float end = Time.time + seconds;
      while (Time.time < end) {
        MC_Vfx.Lightning(from, to, colour, 0.03f, 0.06f, 12, 0.08f);
        // Traveling dot along the line makes it read as an UPLOAD, not static.
        float a = Mathf.Repeat(Time.time * 3f, 1f);
        MC_FxPlus.Glow(Vector3.Lerp(from, to, a), Color.white, 0.25f, 0.08f, false);
        yield return new WaitForSeconds(0.05f);
      }
    }

    /// <summary>Data upload bar above a unit filling over the given seconds; streams digits as it goes.</summary>
    public static IEnumerator Upload(Transform hand, DataHandler t, float seconds, string name) {
      float t0 = Time.time;
      float nextText = 0f;
      // Ends early if the target dies or the hand is destroyed. The head position is re-read each
      // frame so the beam follows a moving target.
      while (Time.time < t0 + seconds && MC_PFx.Alive(t) && hand != null) {
        Vector3 head = t.mainRig.position;
        MC_Vfx.Lightning(hand.position, head, MC_CyberKit.Cyan, 0.025f, 0.06f, 14, 0.06f);
        // The dot sweeps hand to head four times per second, wrapping back to the hand.
        float a = Mathf.Repeat((Time.time - t0) * 4f, 1f);
        MC_FxPlus.Glow(Vector3.Lerp(hand.position, head, a), Color.white, 0.2f, 0.06f, false);
        // Bar and digits refresh every 0.12 s rather than every frame.
        if (Time.time >= nextText) {
          nextText = Time.time + 0.12f;
          // Fill is the elapsed fraction scaled to 0..10 and rounded, e.g. 1.5 s into a 3 s upload
          // gives 5 bars. The loop condition keeps the fraction below 1, so fill never exceeds 10.
          int fill = Mathf.RoundToInt((Time.time - t0) / seconds * 10f);
          string bar = "[" + new string('|', fill) + new string('.', 10 - fill) + "] " + name.ToUpperInvariant();
          MC_WorldText.Show(head + Vector3.up * 2f, bar, MC_CyberKit.Cyan, 0.4f, 0.13f);
          Vector3 k = Random.insideUnitSphere * 0.9f;
          MC_WorldText.Show(head + k + Vector3.up * 0.6f, Code(), new Color(0.6f, 1f, 0.3f, 0.8f), 0.3f, 0.3f);
        }
        yield return null;
      }
    }

    static string Code() {
      // Range's int upper bound is exclusive, so indices are 0..15, giving a string like "3F A0".
      return new string(new[] { Hex[Random.Range(0, 16)], Hex[Random.Range(0, 16)], ' ', Hex[Random.Range(0, 16)], Hex[Random.Range(0, 16)] });
    }
  }

  /// <summary>
  /// Screen overlay only the caster sees: scanline tears + RGB split flashes (IMGUI). Started by
  /// MC_CyberFx.Glitch; fades out by itself.
  /// </summary>
  public class MC_GlitchOverlay : MonoBehaviour {
    static MC_GlitchOverlay instance;
    float until;
    float strength;

    public static void Play(float seconds, float strength) {
      if (instance == null) {
        var go = new GameObject("MC_GlitchOverlay");
        Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<MC_GlitchOverlay>();
      }
      // A burst arriving mid-glitch extends the end time to whichever finishes later and keeps the
      // stronger strength. After expiry the new strength replaces the old one, so a 0.8 burst
      // followed later by a 0.3 burst shows 0.3, not 0.8.
      bool active = Time.unscaledTime < instance.until;
      instance.until = Mathf.Max(instance.until, Time.unscaledTime + seconds);
      instance.strength = Mathf.Max(strength, active ? instance.strength : 0f);
    }

    static Texture2D white;
    void OnGUI() {
      // Unscaled time lets the overlay expire even when timeScale is 0.
      if (Time.unscaledTime > until) return;
      if (white == null) white = Texture2D.whiteTexture;
      GUI.depth = 400;
      Color prev = GUI.color;
      float W = Screen.width, H = Screen.height;
      // Horizontal scanline dimming.
      GUI.color = new Color(0, 0, 0, 0.12f * strength);
      for (float y = 0; y < H; y += 4) GUI.DrawTexture(new Rect(0, y, W, 1), white);
      // RGB split tear bars.
      int bars = Mathf.RoundToInt(4 + 6 * strength);
      for (int i = 0; i < bars; i++) {
        float y = Random.value * H, h = Random.Range(2f, 18f) * strength;
        float shift = Random.Range(-60f, 60f) * strength;
        GUI.color = (i % 2 == 0) ? new Color(0.1f, 1f, 1f, 0.25f) : new Color(1f, 0.1f, 0.6f, 0.25f);
        GUI.DrawTexture(new Rect(shift, y, W, h), white);
      }
      GUI.color = prev;
    }
  }
}
