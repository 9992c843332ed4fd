// MC_HeroFx.cs - impact frames on the big hits, hair dye for transformations, ground decals
// (cuts, trenches, craters) and shared procedural textures.
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GarneNo
{
  /// <summary>Reusable effect-side helpers and shared textures.</summary>
  public static class MC_HeroFx
  {
    static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

    // ---- processed textures (hash based, no external assets) ---------------------------
    static Texture2D speedLines, brush, starfield, glyphs, galaxy;
    /// <summary>
    /// Integer hash to float: shift-xor the input, then a cubic polynomial whose int arithmetic
    /// wraps, masked to 31 bits and scaled so the result lies in (0, 1]. The same n always gives
    /// the same value, so every texture below is deterministic. Example: n = 0 gives 1376312589 /
    /// 2^30 ≈ 1.2818, halved to 0.6409, so 1 − 0.6409 ≈ 0.359.
    /// </summary>
    static float Hash(int n) { n = (n << 13) ^ n; return 1f - (((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 1073741824f) * 0.5f; }

    /// <summary>Radial speed lines with some gaps (one-piece style impact texture).</summary>
    public static Texture2D SpeedLines
    {
      get
      {
        // Built lazily on first read, then the cached texture is reused by every impact frame.
        if (speedLines != null) return speedLines;
        // MC_FxPlus.Make receives the size, a function from (u, v) to a value, and the wrap mode.
        speedLines = MC_FxPlus.Make(512, 512, delegate (float u, float v)
        {
          Vector2 d = new Vector2(u - 0.5f, v - 0.5f);
          // Distance from the centre scaled by 2, so r reaches 1 at the middle of each edge and
          // about 1.41 in the corners.
          float r = d.magnitude * 2f;
          // Atan2 spans −π..π; dividing by 2π and adding 0.5 maps the angle onto 0..1 around the
          // circle.
          float ang = Mathf.Atan2(d.y, d.x) / (2f * Mathf.PI) + 0.5f;
          // The circle is split into 220 angular wedges, and each wedge index seeds its own line's
          // length, start radius and presence.
          int line = Mathf.FloorToInt(ang * 220f);
          float frac = ang * 220f - line;
          // Fractional width of the line inside its wedge, between 0.15 and 0.65 given the hash
          // range.
          float len = 0.15f + Mathf.Abs(Hash(line)) * 0.5f;
          float start = 0.25f + Mathf.Abs(Hash(line * 7 + 3)) * 0.35f;
          // 1 at the wedge centre, falling to 0 where |frac − 0.5| reaches len/2. Example: len 0.4
          // lights frac 0.3..0.7.
          float core = Mathf.Clamp01(1f - Mathf.Abs(frac - 0.5f) / (len * 0.5f));
          // Lines begin at radius start and ramp to full over 0.25 of r. Example: start 0.4 at r
          // 0.525 gives 0.5, which leaves a clear hole around the impact point.
          float reach = Mathf.Clamp01((r - start) / 0.25f);
          float gap = Hash(line * 13 + 1) > -0.2f ? 1f : 0f; // a few lines missing entirely
          return core * reach * gap;
        }, TextureWrapMode.Clamp);
        return speedLines;
      }
    }

    /// <summary>A textured brush stroke: soft core, hairy edges (used for slash marks).</summary>
    public static Texture2D Brush
    {
      get
      {
        // Cached after the first build, like the other textures.
        if (brush != null) return brush;
        brush = MC_FxPlus.Make(256, 64, delegate (float u, float v)
        {
          // Zero at both ends of the stroke and 1 in the middle, so the stroke tapers along u.
          float w = Mathf.Sin(u * Mathf.PI);
          // Half-thickness around the centre row. The 0.6 exponent keeps the body fat and pinches
          // only near the tips. Example: u = 0.5 gives 0.42.
          float thick = 0.42f * Mathf.Pow(w, 0.6f);
          float d = Mathf.Abs(v - 0.5f);
          // hairy edge + noise
          float nz = Mathf.Abs(Hash(Mathf.FloorToInt(u * 90f) * 31 + Mathf.FloorToInt(v * 30f)));
          // The edge softens over 0.05 of v. In the outer 30% of the half-thickness, cells with
          // noise below 0.4 drop to 0.3 strength, which produces the ragged edge.
          return Mathf.Clamp01((thick - d) / 0.05f) * ((d > thick * 0.7f && nz < 0.4f) ? 0.3f : 1f);
        }, TextureWrapMode.Clamp);
        return brush;
      }
    }

    /// <summary>Fake glyphs on a 16x16 cell grid (barcode-like strokes inside each cell).</summary>
    public static Texture2D Glyphs
    {
      get
      {
        if (glyphs != null) return glyphs;
        glyphs = MC_FxPlus.Make(128, 128, delegate (float u, float v)
        {
          // The texture is a 16 by 16 grid of cells, and cx, cy index the cell.
          int cy = Mathf.FloorToInt(v * 16f), cx = Mathf.FloorToInt(u * 16f);
          // x and y give the position inside the cell, each in 0..1.
          float x = u * 16f - cx, y = v * 16f - cy;
          if (Hash(cy * 57 + cx * 131) < -0.1f) return 0f; // some cells empty
          // Each cell is split 3 by 3 into nine bands, numbered 0..8, and each band turns its
          // stroke on or off on its own.
          int band = Mathf.FloorToInt(x * 3f) + Mathf.FloorToInt(y * 3f) * 3;
          float stroke = Hash(cy * 977 + cx * 31 + band * 7);
          // Strokes stay inside a margin of the cell, which keeps neighbouring glyphs apart when
          // the texture repeats.
          bool on = stroke > 0f && x > 0.12f && x < 0.88f && y > 0.15f && y < 0.85f;
          return on ? 0.9f : 0f;
        }, TextureWrapMode.Repeat);
        return glyphs;
      }
    }

    /// <summary>A spiral galaxy with a bright core.</summary>
    public static Texture2D Galaxy
    {
      get
      {
        if (galaxy != null) return galaxy;
        galaxy = MC_FxPlus.Make(256, 256, delegate (float u, float v)
        {
          // Maps u, v to −1..1 with the origin at the texture centre.
          Vector2 p = new Vector2(u - 0.5f, v - 0.5f) * 2f;
          float r = p.magnitude;
          // Everything outside the unit circle stays transparent.
          if (r > 1f) return 0f;
          float ang = Mathf.Atan2(p.y, p.x);
          // logarithmic spiral arms, two arms, fading outwards
          float arms = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(2f * ang - Mathf.Log(r + 0.02f) * 4.5f), 3f);
          // Per-cell dust on a 200 by 200 grid, between 0.5 and 1, which breaks up the arms.
          float dust = 0.5f + 0.5f * Hash(Mathf.FloorToInt(u * 200f) + Mathf.FloorToInt(v * 200f) * 211);
          // Gaussian falloff. Example: at r ≈ 0.11, r²/0.012 ≈ 1, so the core is at e^−1 ≈ 0.37.
          float core = Mathf.Exp(-r * r / 0.012f);        // small, tight core (sphere-sized)
          float halo = Mathf.Clamp01((1f - r) / 0.4f);    // soft outer glow
          // The last clamp suppresses the arms inside r = 0.08 so only the core shows there.
          return Mathf.Clamp01(core + arms * halo * (0.35f + 0.25f * dust) * Mathf.Clamp01(r / 0.08f));
        }, TextureWrapMode.Clamp);
        return galaxy;
      }
    }

    /// <summary>Tiny scattered star dots inside a soft circular mask.</summary>
    public static Texture2D Starfield
    {
      get
      {
        if (starfield != null) return starfield;
        starfield = MC_FxPlus.Make(256, 256, delegate (float u, float v)
        {
          // Distance from the centre: 0 in the middle, about 0.707 in the corners.
          float r = new Vector2(u - 0.5f, v - 0.5f).magnitude;
          // Full strength within r 0.3, fading to 0 at r 0.5.
          float mask = Mathf.Clamp01((0.5f - r) / 0.2f);
          if (mask <= 0f) return 0f;
          // Stars are placed on a 40 by 40 cell grid, at most one per cell.
          int cx = Mathf.FloorToInt(u * 40f), cy = Mathf.FloorToInt(v * 40f);
          // Only cells whose hash is at least 0.66 hold a star.
          if (Hash(cx * 73 + cy * 911) < 0.66f) return 0f;
          // The star centre is pushed up to 0.45 of a cell off the cell centre, so the grid does
          // not read as regular.
          Vector2 center = new Vector2((cx + 0.5f + Hash(cx * 3 + cy * 17) * 0.45f) / 40f, (cy + 0.5f + Hash(cx * 19 + cy * 5) * 0.45f) / 40f);
          // Distance to the star centre, measured in cell widths.
          float dist = (new Vector2(u, v) - center).magnitude * 40f;
          // Star radius from 0.06 to 0.36 cells. The cube biases most stars toward the small end.
          float size = 0.06f + Mathf.Pow(Mathf.Abs(Hash(cx * 101 + cy * 7)), 3f) * 0.3f;
          return Mathf.Clamp01(1f - dist / size) * mask;
        }, TextureWrapMode.Clamp);
        return starfield;
      }
    }

    // ---- impact frame --------------------------------------------------------------------
    public static void ImpactFrame(Vector3 at, Color accent, float strength = 1f)
    {
      // Hit stop lasts 0.05 to 0.1 seconds, depending on clamped strength.
      MC_Vfx.HitStop(0.05f + 0.05f * Mathf.Clamp01(strength));
      MC_CamShake.Shake(0.15f + 0.2f * strength, 0.3f);
      // Shake and punch run even when the screen frame below is suppressed.
      MC_CamShake.PunchToward(at, 0.8f * strength, 0.25f);
      // The flash is skipped unless MC_Photo.Safe holds and both the screen-effects and
      // impact-frame toggles are on.
      if (!MC_Photo.Safe || !MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) || !MC_CombatHooks.On(MC_HeroSettings.ImpactFrames, true)) return;
      MC_ImpactFrame.Play(at, accent, strength);
    }

    // ---- hair dye ----------------------------------------------------------------------------
    /// <summary>Collect the hair renderers of a unit: renderers under a character item named
    /// "hair", and anything sharing a mesh with a "hair" prop.</summary>
    public static List<Renderer> HairOf(DataHandler d, Landfall.TABS.UnitBlueprint bp)
    {
      // Always returns a list, never null, and it is empty when the unit is missing.
      List<Renderer> list = new List<Renderer>();
      if (d == null || d.unit == null) return list;
      // Meshes used by the blueprint's hair props, collected so hair worn as props is found even
      // when no CharacterItem is named hair.
      HashSet<Mesh> marked = new HashSet<Mesh>();
      if (bp != null && bp.m_props != null)
      {
        foreach (GameObject p in bp.m_props)
        {
          if (p == null || !p.name.ToLowerInvariant().Contains("hair")) continue;
          // The true argument includes inactive children of the prop.
          foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
          {
            Mesh m = MeshOf(r);
            if (m != null) marked.Add(m);
          }
        }
      }
      foreach (Renderer r in d.unit.GetComponentsInChildren<Renderer>())
      {
        // Particle, line and trail renderers are skipped so effects attached to the unit are never
        // recoloured.
        if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
        var item = r.GetComponentInParent<Landfall.TABS.CharacterItem>();
        // The name test uses the nearest CharacterItem above the renderer, compared
        // case-insensitively.
        bool byName = item != null && item.name.ToLowerInvariant().Contains("hair");
        if (byName || (marked.Contains(MeshOf(r)))) list.Add(r);
      }
      return list;
    }

    /// <summary>
    /// Returns the skinned mesh for skinned renderers, otherwise the MeshFilter's mesh on the same
    /// object, otherwise null.
    /// </summary>
    static Mesh MeshOf(Renderer r)
    {
      SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
      if (sk != null) return sk.sharedMesh;
      MeshFilter mf = r.GetComponent<MeshFilter>();
      return mf != null ? mf.sharedMesh : null;
    }

    public static void Hair(DataHandler d, Landfall.TABS.UnitBlueprint bp, Color colour, float seconds, float glow = 0.5f, float grow = 0f)
    {
      // A zero or negative duration does nothing.
      if (d == null || d.unit == null || seconds <= 0f || !MC_CombatHooks.On(MC_HeroSettings.HairColour, true)) return;
      // A unit keeps a single MC_HairDye, which is reused across transformations; Dye first
      // restores any previous dye.
      var dye = d.unit.GetComponent<MC_HairDye>() ?? d.unit.gameObject.AddComponent<MC_HairDye>();
      dye.Dye(HairOf(d, bp), colour, seconds, glow, grow);
    }

    // ---- hero voice: handled chants and battle cries (separate from the impact grunts) ----
    public static IEnumerator Chant(DataHandler d, string[] words, float gap, Color colour, float size = 1.1f)
    {
      // Coroutine. When shouts are off it ends at once without showing anything.
      if (!MC_CombatHooks.On(MC_CombatHooks.Shouts, false)) yield break;
      int i = 0;
      // Stops early if the unit dies partway through.
      while (i < words.Length && MC_PFx.Alive(d))
      {
        // Falls back to the main rig when the unit has no head.
        Vector3 top = d.head != null ? d.head.position : d.mainRig.position;
        bool last = i == words.Length - 1;
        // text above the head, rising a touch with each word
        MC_WorldText.Show(top + Vector3.up * (1.1f + i * 0.08f) + Random.insideUnitSphere * 0.15f,
          words[i], colour, size * (last ? 1.5f : 1f), last ? 1.1f : 0.8f, true, Vector3.up * 0.4f);
        // No wait follows the last word, so the coroutine ends as soon as it is shown.
        if (i < words.Length - 1) yield return new WaitForSeconds(gap);
        i++;
      }
    }

    public static void Say(DataHandler d, string text, Color colour, float size = 0.9f, float life = 1.6f)
    {
      if (!MC_PFx.Alive(d) || !MC_CombatHooks.On(MC_CombatHooks.Shouts, false)) return;
      // Same head-or-rig fallback as Chant. The text rises more slowly and lasts longer than a
      // chant word.
      Vector3 top = d.head != null ? d.head.position : d.mainRig.position;
      MC_WorldText.Show(top + Vector3.up * 1.2f, text, colour, size, life, false, Vector3.up * 0.25f);
    }

    // ---- decal helpers (ground scars) ----------------------------------------------------
    public static float ScarLife { get { return MC_HeroSettings.ScarSeconds != null ? Mathf.Max(5f, MC_HeroSettings.ScarSeconds.Value) : 90f; } }
    /// <summary>A cut on the ground along a segment (used by intro slashes and big sword sweeps).</summary>
    public static void Cut(Vector3 a, Vector3 b, Color colour, float width = 0.35f)
    {
      // Both ends are snapped to the ground before measuring.
      Vector3 from = MC_PFx.Ground(a), to = MC_PFx.Ground(b);
      float len = Vector3.Distance(from, to);
      // Cuts shorter than 0.2 are dropped entirely.
      if (len < 0.2f) return;
      // One decal per 1.6 units of length, between 1 and 14. Example: length 5 gives 4 pieces,
      // centred at 0.125, 0.375, 0.625 and 0.875 along the segment.
      int pieces = Mathf.Clamp(Mathf.CeilToInt(len / 1.6f), 1, 14);
      // Yaw from the flattened direction, so every crack piece lines up with the cut.
      float yaw = Quaternion.LookRotation(MC_AnimeKit.Flat(to - from)).eulerAngles.y;
      for (int i = 0; i < pieces; i++)
        MC_Decals.Place(Vector3.Lerp(from, to, (i + 0.5f) / pieces), "crack", colour, Mathf.Max(1f, width * 6f), ScarLife, false, yaw);
      // The beam sits 0.05 above the ground and has its alpha forced to 0.9.
      MC_FxPlus.Beam(new[] { from + Vector3.up * 0.05f, to + Vector3.up * 0.05f }, new Color(colour.r, colour.g, colour.b, 0.9f), width, 2f, 0.6f);
    }

    public static void Trench(Vector3 a, Vector3 b, float width, Color glow)
    {
      Vector3 from = MC_PFx.Ground(a), to = MC_PFx.Ground(b);
      float len = Vector3.Distance(from, to);
      // Pieces are spaced by the width, but no closer than 0.8, with between 1 and 30 pieces.
      // Example: length 6 and width 1.5 give 4; a zero length still gives 1.
      int n = Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(0.8f, width)), 1, 30);
      for (int i = 0; i < n; i++)
      {
        Vector3 p = Vector3.Lerp(from, to, (i + 0.5f) / n);
        MC_Decals.Place(p, "scorch", new Color(0.05f, 0.04f, 0.05f, 0.95f), width * 2.2f, ScarLife, false, -1f);
        // Glowing cracks go on every other piece only, and last 40% of the scar life.
        if (i % 2 == 0) MC_Decals.Place(p, "crack", glow, width * 1.6f, ScarLife * 0.4f, true, -1f);
      }
      // A single debris burst at the midpoint, with its size clamped to 0.6..2.
      MC_Feel.RaiseDebris(Vector3.Lerp(from, to, 0.5f), Mathf.Clamp(width, 0.6f, 2f), 1.5f, 18);
    }

    public static void Crater(Vector3 at, float radius, Color glow, float life = -1f)
    {
      Vector3 p = MC_PFx.Ground(at);
      // default life: the scar life, capped at 10 seconds
      float l = life > 0 ? life : Mathf.Min(ScarLife, 10f);
      MC_Decals.Place(p, "scorch", new Color(0.06f, 0.05f, 0.05f, 0.95f), radius * 2.2f, l, false, -1f);
      MC_Decals.Place(p, "crack", new Color(0.15f, 0.12f, 0.1f, 0.9f), radius * 3.2f, l, false, -1f);
      // A glow colour with zero alpha skips the glowing layer.
      if (glow.a > 0f) MC_Decals.Place(p, "crack", glow, radius * 2f, l * 0.3f, true, -1f);
      MC_Vfx.Crater(p, radius, !MC_Decals.On);
    }

    /// <summary>Earth raise: small stones and dust streaming in, the ground cracking halfway through.</summary>
    public static IEnumerator Gather(Transform body, Color colour, float seconds, float scale = 1f)
    {
      // Runs until the time is up, or until the body is destroyed.
      float end = Time.time + seconds;
      // Starting at 0 makes the first pulse fire on the first frame.
      float next = 0f;
      bool cracked = false;
      while (Time.time < end && body != null)
      {
        Vector3 g = MC_PFx.Ground(body.position);
        if (Time.time >= next)
        {
          // Pulses every 0.25 seconds: debris, a shockwave and a light shake.
          next = Time.time + 0.25f;
          // The debris count scales with quality. Example: quality 1 gives 6 pieces, and quality 0
          // still gives 1.
          MC_Feel.RaiseDebris(g, 0.6f * scale, 1.2f, Mathf.RoundToInt(5f * MC_CombatHooks.Quality) + 1);
          MC_FxPlus.Shockwave(g, 0.3f, 2.4f * scale, new Color(colour.r, colour.g, colour.b, 0.5f), 0.5f);
          MC_CamShake.Shake(0.04f * scale, 0.2f);
        }
        // Fires once, on the first frame past the halfway point. The cracks are placed under the
        // body's position at that moment.
        if (!cracked && Time.time > end - seconds * 0.5f)
        {
          cracked = true;
          MC_Decals.Place(g, "crack", new Color(0.12f, 0.1f, 0.08f, 0.9f), 3f * scale, ScarLife, false, -1f);
          MC_Decals.Place(g, "crack", colour, 2.2f * scale, 4f, true, -1f);
        }
        yield return null;
      }
    }

    // ---- inflow: light pouring into a point held near a transform ----------------------------
    public static IEnumerator Inflow(Transform at, Vector3 offset, Color colour, float seconds, float reach = 3f)
    {
      float end = Time.time + seconds;
      while (Time.time < end && at != null)
      {
        // The offset is rotated by the transform, so the gathering point stays fixed relative to
        // it as it turns.
        Vector3 c = at.position + at.rotation * offset;
        for (int k = 0; k < 3; k++)
        {
          // Three beams every 0.05 seconds, each starting on a sphere of radius reach. They stop
          // 85% of the way in, leaving a gap at the centre.
          Vector3 start = c + Random.onUnitSphere * reach;
          MC_FxPlus.Beam(new[] { start, Vector3.Lerp(start, c, 0.85f) }, colour, 0.05f, 0.18f, 0.9f);
        }
        yield return new WaitForSeconds(0.05f);
      }
    }
  }

  // ====================== settings ======================
  /// <summary>Hero spectacle options (impact frames, hair colour, scar lifetime, rivalries, meters, ready tick).</summary>
  public static class MC_HeroSettings
  {
    public static ConfigEntry<bool> ImpactFrames, HairColour, Rivalries, Meters, ReadyTick;
    public static ConfigEntry<float> ScarSeconds;

    /// <summary>
    /// These entries stay null until Bind runs; ScarLife falls back to 90 seconds in that case.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
      using (MC_Cfg.Quiet())
      {
        ImpactFrames = cfg.Bind("Heroes", "ImpactFrames", true, "Black-and-white impact frames on the biggest hits (off in photosensitive mode).");
        HairColour = cfg.Bind("Heroes", "HairColour", true, "Transformations (Super Saiyan, Blue, Ultra Instinct...) recolour the unit's hair.");
        ScarSeconds = cfg.Bind("Heroes", "ScarSeconds", 90f, "How long cuts, trenches and craters stay on the ground.");
        Rivalries = cfg.Bind("Heroes", "Rivalries", true, "Gojo vs Sukuna domain clashes and Saiyan beam struggles play their own scenes.");
        Meters = cfg.Bind("Heroes", "Meters", true, "Show hero meters over heads (finger count, power level, One For All %, Nen, Six Eyes).");
        ReadyTick = cfg.Bind("Heroes", "ReadyTick", true, "While possessing a unit, a quiet tick plays when one of its moves comes off cooldown (the tile flashes either way).");
      }
    }
  }

  /// <summary>Screen-space impact frame: a black beat, a white inverse beat, then accent-tinted
  /// speed lines bursting out and fading.</summary>
  public class MC_ImpactFrame : MonoBehaviour
  {
    /// <summary>
    /// One shared overlay object serves every impact frame.
    /// </summary>
    static MC_ImpactFrame instance;
    /// <summary>
    /// Static and measured in unscaled time, so the cooldown ignores Time.timeScale.
    /// </summary>
    static float last = -10f;
    /// <summary>
    /// Starting at −10 makes OnGUI's age exceed 0.3, so nothing is drawn before the first Play.
    /// </summary>
    float start = -10f;
    Vector2 centre;
    Color accent;
    float strength, spin;

    public static void Play(Vector3 at, Color accent, float strength)
    {
      // Calls closer than 0.4 seconds apart are ignored. The newer hit does not replace the
      // running frame.
      if (Time.unscaledTime - last < 0.4f) return;
      last = Time.unscaledTime;
      if (instance == null)
      {
        GameObject go = new GameObject("MC_ImpactFrame");
        // The object survives scene loads, so it is created only once.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<MC_ImpactFrame>();
      }
      Camera cam = MC_CombatHud.Cam();
      // With no camera, or with the point behind it (z ≤ 0), the frame centres on the screen.
      Vector3 sp = cam != null ? cam.WorldToScreenPoint(at) : new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 1);
      if (sp.z <= 0) sp = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 1);
      // Screen coordinates count y from the bottom, but GUI counts from the top, so y is flipped.
      instance.centre = new Vector2(sp.x, Screen.height - sp.y);
      instance.accent = accent;
      instance.strength = Mathf.Clamp(strength, 0.3f, 1.5f);
      // A random rotation per play means repeated hits do not show identical lines.
      instance.spin = Random.value * 360f;
      instance.start = Time.unscaledTime;
    }

    void OnGUI()
    {
      float age = Time.unscaledTime - start;
      // Draws only during the first 0.3 seconds, and only on Repaint events.
      if (age > 0.3f || Event.current.type != EventType.Repaint) return;
      GUI.depth = -2000;
      var tex = MC_HeroFx.SpeedLines;
      // The square spans 2.4 times the larger screen side, so the rotated lines still cover every
      // corner.
      float span = Mathf.Max(Screen.width, Screen.height) * 2.4f;
      Rect box = new Rect(centre.x - span * 0.5f, centre.y - span * 0.5f, span, span);
      // RotateAroundPivot alters GUI.matrix, so the matrix and colour are saved here and restored
      // at the end.
      Matrix4x4 prev = GUI.matrix;
      Color oc = GUI.color;
      // Phases: black until 0.05 seconds, inverse white until 0.1, then tinted lines until 0.3.
      if (age < 0.05f)
      {
        // pure black, lines snapping in
        GUI.color = new Color(0f, 0f, 0f, 0.82f * strength);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUIUtility.RotateAroundPivot(spin, centre);
        GUI.color = new Color(1f, 1f, 1f, 0.95f);
        GUI.DrawTexture(box, tex);
      }
      else if (age < 0.1f)
      {
        // the inverse: white with black lines
        GUI.color = new Color(1f, 1f, 1f, 0.7f * strength);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUIUtility.RotateAroundPivot(spin + 7f, centre);
        GUI.color = new Color(0f, 0f, 0f, 0.9f);
        GUI.DrawTexture(box, tex);
      }
      else
      {
        // accent tinted lines bursting out and fading
        float k = 1f - (age - 0.1f) / 0.2f;
        GUIUtility.RotateAroundPivot(spin + 14f, centre);
        GUI.color = new Color(accent.r, accent.g, accent.b, 0.6f * k * strength);
        // The lines grow from 1 times the span to 1.3 times by age 0.3.
        float grow = 1f + (age - 0.1f) * 1.5f;
        GUI.DrawTexture(new Rect(centre.x - span * 0.5f * grow, centre.y - span * 0.5f * grow, span * grow, span * grow), tex);
      }
      GUI.matrix = prev;
      GUI.color = oc;
    }
  }

  /// <summary>Recolours a set of hair renderers with fresh material instances; with glow each piece
  /// gets a soft halo of its own, non-skinned pieces can grow, and everything is restored on
  /// expiry, when the component is disabled, or when it is destroyed.</summary>
  public class MC_HairDye : MonoBehaviour
  {
    /// <summary>
    /// The renderer's materials before dyeing, written back by Restore.
    /// </summary>
    readonly Dictionary<Renderer, Material[]> original = new Dictionary<Renderer, Material[]>();
    readonly Dictionary<Transform, Vector3> scales = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Material copies this component owns; Restore destroys them.
    /// </summary>
    readonly List<Material> made = new List<Material>();
    readonly List<MC_FxAnim> halos = new List<MC_FxAnim>();
    float until, glow;
    Color colour;

    public void Dye(List<Renderer> hair, Color c, float seconds, float glowAmount, float grow)
    {
      // Restoring first means a second Dye records the real originals rather than the dyed copies,
      // and the dyes never stack.
      Restore();
      colour = c;
      glow = glowAmount;
      until = Time.time + seconds;
      foreach (Renderer r in hair)
      {
        // A renderer listed twice is dyed only once.
        if (r == null || original.ContainsKey(r)) continue;
        Material[] src = r.sharedMaterials;
        original[r] = src;
        // Null material slots stay null in the new array.
        Material[] fresh = new Material[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
          if (src[i] == null) continue;
          // A copy, so the shared material used by other units keeps its colour.
          Material m = new Material(src[i]);
          m.hideFlags = HideFlags.HideAndDontSave;
          if (m.HasProperty("_Color")) m.SetColor("_Color", c);
          if (glowAmount > 0f && m.HasProperty("_EmissionColor"))
          { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glowAmount); }
          fresh[i] = m;
          made.Add(m);
        }
        r.sharedMaterials = fresh;
        // Only non-skinned pieces grow, and each transform grows once. Example: grow 0.5 scales y
        // by 1.5 and x, z by 1.15.
        if (grow > 0f && !(r is SkinnedMeshRenderer) && !scales.ContainsKey(r.transform))
        {
          // scale the renderer's transform once, remembering the original scale
          scales[r.transform] = r.transform.localScale;
          r.transform.localScale = new Vector3(r.transform.localScale.x * (1f + grow * 0.3f), r.transform.localScale.y * (1f + grow), r.transform.localScale.z * (1f + grow * 0.3f));
        }
        if (glowAmount > 0f)
        {
          // a soft translucent halo that follows the hair piece
          MC_FxAnim halo = MC_FxPlus.Piece("MC_HairGlow", MC_FxPlus.Quad, MC_FxPlus.GlowTex, new Color(c.r, c.g, c.b, 0.35f * glowAmount), r.bounds.center, Quaternion.identity, seconds);
          halo.follow = r.transform;
          halo.offset = r.bounds.center - r.transform.position;
          halo.billboard = true;
          // The halo is sized from the piece's bounds, with a minimum of 0.6.
          halo.from = halo.to = Vector3.one * Mathf.Max(0.6f, r.bounds.size.magnitude * 1.3f);
          halo.pulse = 0.25f; halo.pulseSpeed = 9f; halo.inFrac = 0.05f; halo.outFrac = 0.1f;
          halos.Add(halo);
        }
      }
      foreach (Renderer r in hair) if (r != null) MC_FxPlus.Glow(r.bounds.center, c, 1.6f, 0.35f, true); // initial burst
    }

    void Update()
    {
      // Idle components do nothing until the next Dye.
      if (original.Count == 0) return;
      if (Time.time >= until || !isActiveAndEnabled) Restore();
    }

    void Restore()
    {
      // Renderers destroyed in the meantime are skipped.
      foreach (KeyValuePair<Renderer, Material[]> kv in original)
        if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
      original.Clear();
      foreach (KeyValuePair<Transform, Vector3> kv in scales)
        if (kv.Key != null) kv.Key.localScale = kv.Value;
      scales.Clear();
      // Destroys only the copies made here; the original materials are untouched.
      foreach (Material m in made) if (m != null) Destroy(m);
      made.Clear();
      foreach (MC_FxAnim halo in halos) if (halo != null) Destroy(halo.gameObject);
      halos.Clear();
    }

    /// <summary>
    /// Puts the hair back if the unit or component is destroyed mid-dye.
    /// </summary>
    void OnDestroy() { Restore(); }
  }
}
