using System.Reflection;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects;

// One effect the viewers can send. The plug-in makes one instance of each class with an
// [Effect] attribute and runs every request for its ids through it.
public abstract class Effect
{
    protected Effect(PriroTiaMod mod, NetworkClient client)
    {
        Mod = mod;
        EffectAttribute = GetType().GetCustomAttribute<EffectAttribute>();
    }

    public PriroTiaMod Mod { get; }

    public EffectAttribute EffectAttribute { get; }

    public abstract EffectResponse Start(EffectRequest request);

    /// <summary>
    /// Runs every frame while a timed effect lasts; null means there is nothing to report.
    /// </summary>
    public virtual EffectResponse Tick(EffectRequest request) => null;

    /// <summary>Ends a timed effect once its duration is up.</summary>
    public virtual EffectResponse Stop(EffectRequest request) => EffectResponse.Finished(request.id);
}
