/*
 * Two lighting effects built on LightingEffect. LightsOut dims every light and the ambient once
 * when applied. DiscoAisle only resets its phase when applied and recolours the tint, the lights
 * and the ambient on every Tick.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

[Effect("lights_out", 20f, "lights_out", "disco")]
public class LightsOut : LightingEffect
{
    public LightsOut(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Color InitialTint => new(0f, 0f, 0.02f, 0.9f);

    protected override void ApplyLighting()
    {
        foreach (var light in Lights)
        {
            // Each light keeps 5% of its intensity, and the ambient drops to 8% of
            // OriginalAmbient; a light that throws is skipped without stopping the rest.
            try { light.intensity *= 0.05f; } catch { }
        }

        try { RenderSettings.ambientLight = OriginalAmbient * 0.08f; } catch { }
    }
}

// Cycles the hue of the screen tint, every light and the ambient light.
[Effect("disco", 20f, "lights_out", "disco")]
public class DiscoAisle : LightingEffect
{
    float m_phase;

    public DiscoAisle(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Color InitialTint => new(1f, 0f, 0f, 0.35f);

    protected override void ApplyLighting() => m_phase = 0f;

    public override EffectResponse? Tick(EffectRequest request)
    {
        // The phase advances 0.6 per unit of PriroTiaMod.DeltaTime and wraps at 1, so 0.9 plus 0.2
        // gives 0.1.
        m_phase = (m_phase + PriroTiaMod.DeltaTime * 0.6f) % 1f;
        var colour = Color.HSVToRGB(m_phase, 1f, 1f);
        ScreenTint.Show(new Color(colour.r, colour.g, colour.b, 0.35f));

        for (var i = 0; i < Lights.Count; i++)
        {
            try
            {
                var light = Lights[i];

                // Skip lights that have been destroyed.
                if (Ducks.Live(light) == null) continue;
                // Each light's hue is offset by 0.13 times its index (light 2 sits at phase +
                // 0.26), so neighbouring lights differ; the ambient sits opposite at phase + 0.5.
                light.color = Color.HSVToRGB((m_phase + i * 0.13f) % 1f, 0.9f, 1f);
            }
            catch { }
        }

        try { RenderSettings.ambientLight = Color.HSVToRGB((m_phase + 0.5f) % 1f, 0.6f, 0.6f); } catch { }

        return null;
    }
}
