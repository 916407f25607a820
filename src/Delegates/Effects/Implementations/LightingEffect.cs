using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

// Changes the store's lights and tints the screen; every light, the ambient light and the tint are
// put back when it ends.
public abstract class LightingEffect : TimedDuckEffect
{
    protected LightingEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    /// <summary>The store's live lights, as found when the effect started.</summary>
    protected List<Light> Lights { get; private set; } = new();

    /// <summary>The ambient light from before the effect.</summary>
    protected Color OriginalAmbient { get; private set; }

    protected abstract Color InitialTint { get; }

    protected abstract void ApplyLighting();

    protected override Action? Apply(EffectRequest request, out string? retryReason)
    {
        retryReason = null;

        Lights = Ducks.FindAll<Light>();
        var saved = new List<(Light light, float intensity, Color colour)>();
        foreach (var light in Lights)
        {
            try { saved.Add((light, light.intensity, light.color)); } catch { }
        }
        var ambient = OriginalAmbient = RenderSettings.ambientLight;

        ScreenTint.Show(InitialTint);
        ApplyLighting();
        Note($"changed {saved.Count} lights");

        return () =>
        {
            foreach (var (light, intensity, colour) in saved)
            {
                try
                {
                    if (Ducks.Live(light) == null) continue;
                    light.intensity = intensity;
                    light.color = colour;
                }
                catch { }
            }
            try { RenderSettings.ambientLight = ambient; } catch { }
            ScreenTint.Hide();
        };
    }
}
