using UnityEngine;

namespace GarneNo;

/// <summary>
/// Attached to the pilot holding a beam: ties it to the beam clash, keeps the clash alive
/// while they hold, steers it softly, and severs it the moment they cannot — with a small
/// kickback and a cut lockout before they can raise a new one.
///
/// Visuals borrow MC_CelBeam's ribbon where the engine has a beam mesh, and fall back to
/// the two-line beam where it does not.
/// </summary>
public class MC_M2BeamProbe : MonoBehaviour
{
    private const float Brace            = 0.3f;
    private const float LifeFloor        = 1.2f;
    private const float LifeCap          = 4f;
    private const float SteerSpeed       = 1.5707964f; // rad/s

    /// <summary>The cast being served; set in Begin.</summary>
    internal MC_AbilityCtx ctx;

    /// <summary>Name of the beam, handed to the clash.</summary>
    internal string beamName;

    // ---- state
    private MC_BeamClash entry;
    private float born, liveFrom, liveUntil;
    private float length;
    private Color colour;
    private Vector3 dir;
    private float nextRoot;

    // ----- fallback line renderer (used when the engine has no mesh for us to trace)
    private LineRenderer core, glow;
    private MC_CelBeam cel;

    /// <summary>Starts the probe's life and points it along the facing.</summary>
    public void Begin(MC_AbilityCtx c, string name)
    {
        ctx = c;
        beamName = name;
        born = Time.time;
        liveFrom = born + Brace;
        // Life is clamped to 1.2–4 s after the 0.3 s brace. With no duration the beam is born at
        // 0, goes live at 0.3 and lasts until 1.5.
        liveUntil = liveFrom + Mathf.Clamp(c.duration > 0f ? c.duration : 1f, LifeFloor, LifeCap);
        length = Mathf.Clamp(c.radius > 0f ? c.radius : 15f, 6f, 40f);
        colour = MC_AnimeKit.Col(c, new Color(0.5f, 0.8f, 1f));
        dir = c.Forward;
    }

    /// <summary>Releases the clash (if one is ours) and removes the probe.</summary>
    public void Stop()
    {
        if (entry != null)
        {
            MC_BeamClash.Unregister(entry);
            // Clearing entry here keeps OnDestroy from unregistering it a second time.
            entry = null;
        }
        Destroy(this);
    }

    /// <summary>Where the beam leaves the pilot.</summary>
    private Vector3 From()
    {
        var h = ctx.data;
        return (h.head != null ? h.head.position - Vector3.up * 0.25f : h.mainRig.position + Vector3.up * 0.4f)
             + dir * 0.3f;
    }

    private void Update()
    {
        if (ctx == null || ctx.data == null || !MC_PFx.Alive(ctx.data))
        {
            Stop();
            return;
        }
        if (Time.time < liveFrom)
            return;

        // Another of our beams is already out: this one yields.
        foreach (var e in MC_BeamClash.all)
            if (e != null && e != entry && e.c != null && e.c.unit == ctx.unit && !e.lost)
            {
                Stop();
                return;
            }

        if (entry == null)
        {
            float len = Mathf.Max(0.3f, ctx.duration > 0f ? ctx.duration : 1f);
            // The strength passed on is amount over duration, with duration floored at 0.3. For
            // example, amount 30 over 2 s gives 15, and amount 0 with no duration gives 1.
            entry = MC_BeamClash.Register(ctx, colour, Mathf.Max(1f, ctx.amount) / len, beamName);
        }

        // Soft steering until the clash has begun.
        if (!entry.Holding && Time.time >= entry.ExtendUntil)
        {
            var lock_ = MC_AnimeKit.Target(ctx, length + 5f);
            if (lock_ != null)
                dir = Vector3.RotateTowards(dir, (lock_.mainRig.position - From()).normalized,
                                            SteerSpeed * Time.deltaTime, 0f).normalized;
        }

        var a = From();
        var b = entry.Update(a, a + dir * length);

        if (entry.lost)
        {
            Lost();
            return;
        }

        bool live = entry.Holding || Time.time < entry.ExtendUntil;
        if (live)
        {
            Draw(a, b);
            // While the beam is live this keeps the deadline at least 0.2 s ahead, so the timeout
            // below only starts counting once the beam stops holding and extending.
            liveUntil = Mathf.Max(liveUntil, Time.time + 0.2f);

            // The pilot cannot turn while committing.
            if (Time.time >= nextRoot)
            {
                // A fresh 0.4 s root every 0.25 s overlaps the previous one, so the pilot is never
                // left free between refreshes.
                nextRoot = Time.time + 0.25f;
                MC_AnimeKit.Root(ctx, 0.4f);
                MC_StayUpright.For(ctx.data, 0.5f);
            }
        }
        else
            Hide();

        // A beam can die without any of us seeing a `lost`, which would leave the probe
        // running forever. Past its useful life it simply goes.
        if (Time.time > liveUntil && !live)
            Stop();
    }

    // ---------------------------------------------------------------- the cut
    private void Lost()
    {
        var h = ctx.data;

        MC_FloatText.Show(h.mainRig.transform, entry.LossText, new Color(1f, 0.4f, 0.3f));
        // This holds the time until which a new beam is refused, 1.5 s from now.
        MC_Mech2.beamCut[ctx.unit] = Time.time + 1.5f; // kickback before a new beam (the cost)
        ctx.host?.M2Interrupt();

        // The opponent's redirected energy bites on its way back.
        if (entry.backlash > 0f)
        {
            MC_PFx.Damage(h, entry.backlash, -dir);
            MC_UnitOps.Impulse(h, -dir * 8f + Vector3.up * 3f);
        }
        MC_FxStyle.Burst(From(), colour, 1f, MC_FxStyle.Family.Mind);
        Stop();
    }

    // ---------------------------------------------------------------- drawing
    private void Draw(Vector3 a, Vector3 b)
    {
        // Once the fallback lines exist, the ribbon is never tried again.
        if (cel == null && core == null)
        {
            cel = MC_FxStyle.Beam(colour, 1.2f);
            if (cel == null)
            {
                glow = MC_PFx.NewLine("MC_M2ClashBeamGlow", colour, 0.9f, 2);
                core = MC_PFx.NewLine("MC_M2ClashBeam", Color.white, 0.3f, 2);
            }
        }
        // Width wobbles between 0.85× and 1.15×.
        float flicker = 1f + 0.15f * Mathf.Sin(Time.time * 40f);

        if (cel != null)
        {
            cel.Tick(a, b, entry.WidthMul * 1.15f * flicker);
            return;
        }
        // glow and core are always created together, so core exists whenever glow does.
        glow.enabled = core.enabled = true;
        glow.SetPosition(0, a); glow.SetPosition(1, b);
        core.SetPosition(0, a); core.SetPosition(1, b);
        glow.widthMultiplier = 1.35f * entry.WidthMul * flicker;
        core.widthMultiplier = 0.45f * entry.WidthMul * flicker;
    }

    private void Hide()
    {
        if (glow != null && glow.enabled)
        {
            glow.enabled = false;
            core.enabled = false;
        }
        // Releasing the ribbon lets the next Draw build a new one.
        if (cel != null) { cel.Done(); cel = null; }
    }

    private void OnDestroy()
    {
        if (entry != null) { MC_BeamClash.Unregister(entry); entry = null; }
        if (cel != null) { cel.Done(); cel = null; }
        if (glow != null) Object.Destroy(glow.gameObject);
        if (core != null) Object.Destroy(core.gameObject);
    }
}
