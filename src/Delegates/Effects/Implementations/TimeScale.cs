/*
 * Timed effects that set Time.timeScale to a fixed speed and return an undo that removes only the
 * difference they applied. Subclasses supply nothing but Scale.
 */
using System;
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

// Undoes only the change it made to the time scale, snapping back to normal speed when close to it.
public abstract class TimeScaleEffect : TimedDuckEffect
{
    protected abstract float Scale { get; }

    protected TimeScaleEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Action? Apply(EffectRequest request, out string? retryReason)
    {
        retryReason = null;

        var current = Time.timeScale;
        if (current <= 0f)
        {
            retryReason = "Time is already stopped.";
            return null;
        }

        // Keeping delta lets the undo reverse this change alone: from 1, slow motion stores -0.5,
        // and undoing adds 0.5 back to whatever the scale is then.
        var delta = Scale - current;
        Time.timeScale = current + delta;

        return () =>
        {
            // The clamp at 0.01 keeps the undo from stopping time, and a result within 0.05 of 1,
            // say 0.97, snaps to exactly 1.
            var restored = Mathf.Max(0.01f, Time.timeScale - delta);
            Time.timeScale = Math.Abs(restored - 1f) < 0.05f ? 1f : restored;
        };
    }
}

[Effect("freeze", 5f, "slow_mo", "fast_forward", "freeze")]
public class DuckFreeze : TimeScaleEffect
{
    public DuckFreeze(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Scale => 0.02f;
}

[Effect("slow_mo", 30f, "slow_mo", "fast_forward", "freeze")]
public class SlowMotion : TimeScaleEffect
{
    public SlowMotion(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Scale => 0.5f;
}

[Effect("fast_forward", 30f, "slow_mo", "fast_forward", "freeze")]
public class FastForward : TimeScaleEffect
{
    public FastForward(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Scale => 2f;
}
