using System;

namespace PriroTia.Delegates.Effects;

// Marks an effect class with the code it answers to, how long it lasts and what it can't run beside.
[AttributeUsage(AttributeTargets.Class)]
public class EffectAttribute : Attribute
{
    public EffectAttribute(string id, float duration = 0, params string[] conflicts)
    {
        IDs = new[] { id };
        Duration = duration;
        Conflicts = conflicts;
    }

    public string[] IDs { get; }

    /// <summary>Seconds the effect runs for; 0 for one that is over as soon as it starts.</summary>
    public float Duration { get; }

    /// <summary>Ids of the effects that, while they run, keep this one from starting.</summary>
    public string[] Conflicts { get; }
}
