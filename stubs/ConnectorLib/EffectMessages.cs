// Small working replacement of ConnectorLib.JSON, the effect service's message types: a request to
// run an effect and the plug-in's response to it. Public fields, as they travel in the JSON.
namespace ConnectorLib.JSON;

public enum EffectStatus
{
    Success = 0,
    Failure = 1,
    Unavailable = 2,
    Retry = 3,
    Finished = 8,
}

public class EffectRequest
{
    public uint id;
    // The effect's code, e.g. "tip_jar".
    public string code;
}

public class EffectResponse
{
    public uint id;
    public EffectStatus status;
    // Why an effect could not run, for the viewer.
    public string message;
    // Milliseconds left of a timed effect.
    public long timeRemaining;

    public EffectResponse() { }

    public EffectResponse(uint id, EffectStatus status)
    {
        this.id = id;
        this.status = status;
    }

    public static EffectResponse Retry(uint id, string message) => new(id, EffectStatus.Retry) { message = message };

    public static EffectResponse Failure(uint id, string message) => new(id, EffectStatus.Failure) { message = message };

    public static EffectResponse Finished(uint id) => new(id, EffectStatus.Finished);
}
