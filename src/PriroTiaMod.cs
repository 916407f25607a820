/*
 * Runs the plug-in on the game's main thread. Load creates one instance of each concrete Effect
 * class with an [Effect] attribute, files it under each of its ids, starts the network thread and
 * adds a behaviour whose Update calls Frame every frame. Each frame first checks for a restart,
 * then handles queued requests, then ticks the timed effects and stops the expired ones. Handle,
 * WatchRestart and Frame share m_running, and all of them run on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ConnectorLib.JSON;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using PriroTia.Delegates.Effects;
using UnityEngine;

namespace PriroTia;

// The plug-in: takes the effect service's requests on the game's main thread, runs each through its
// effect and keeps the timed ones going until they expire.
[BepInPlugin(GUID, NAME, VERSION)]
public class PriroTiaMod : BasePlugin
{
    public const string GUID = "PriroTia";
    public const string NAME = "PriroTia";
    public const string VERSION = "1.0.0";

    /// <summary>
    /// Set in Load. PriroTiaBehaviour.Update reads it with ?., so a frame that comes before Load
    /// does nothing.
    /// </summary>
    public static PriroTiaMod Instance { get; private set; }

    /// <summary>Unscaled seconds of the last frame, so timers run on under slow_mo or freeze.</summary>
    public static float DeltaTime { get; private set; }

    public ManualLogSource Logger => Log;

    public GameStateManager GameStateManager { get; } = new();

    // Each effect under every id it answers to.
    private readonly Dictionary<string, Effect> m_effects = new();
    /// <summary>
    /// Timed effects that have started and have not been stopped yet.
    /// </summary>
    private readonly List<RunningEffect> m_running = new();
    private NetworkClient m_client;
    // What GameStateManager said last; the empty string is never said, so the first frame logs.
    private string m_lastState = "";
    /// <summary>
    /// The loading-screen state from the last frame, so a restart is acted on only when the screen
    /// first appears.
    /// </summary>
    private bool m_loadingShown;

    private sealed class RunningEffect
    {
        public Effect Effect;
        public EffectRequest Request;
        // Seconds left.
        public float Remaining;
    }

    public override void Load()
    {
        Instance = this;
        new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
        EffectCleanup.IsPausedProvider = () => Ducks.Paused;

        m_client = new NetworkClient(this);
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            if (type.IsAbstract || !typeof(Effect).IsAssignableFrom(type)) continue;
            if (type.GetCustomAttribute<EffectAttribute>() is not { } attribute) continue;
            // Each effect class needs a constructor taking (PriroTiaMod, NetworkClient); without
            // one Activator throws and Load fails.
            var effect = (Effect)Activator.CreateInstance(type, this, m_client);
            // A later class with the same id replaces the earlier one. One effect with several ids
            // is shared by all of them.
            foreach (var id in attribute.IDs) m_effects[id] = effect;
        }
        m_client.Start();

        // The type must be registered with IL2CPP before it can be added as a component.
        ClassInjector.RegisterTypeInIl2Cpp<PriroTiaBehaviour>();
        AddComponent<PriroTiaBehaviour>();
        Logger.LogInfo($"{NAME} {VERSION} loaded with {m_effects.Count} effects.");
    }

    internal void Frame()
    {
        DeltaTime = Time.unscaledDeltaTime;
        // Runs before requests are handled, so effects from the old store are stopped before new
        // requests arrive.
        WatchRestart();
        EffectCleanup.Tick();

        var state = GameStateManager.DescribeCurrentState();
        if (state != m_lastState)
        {
            m_lastState = state;
            Logger.LogInfo($"Game state: {state ?? "ready"} ({Ducks.Diagnostics})");
        }

        while (m_client.TryTake(out var request)) Handle(request);

        // The loop runs backwards, so RemoveAt(i) skips no entry. An effect started by Handle
        // above gets its first tick and its first time deduction in the same frame.
        for (var i = m_running.Count - 1; i >= 0; i--)
        {
            var run = m_running[i];
            try
            {
                if (run.Effect.Tick(run.Request) is { } update) m_client.Send(update);
            }
            catch (Exception e) { Logger.LogError($"[{run.Request.code}] failed to tick: {e}"); }

            // The countdown goes on even when Tick threw, so a failing effect still ends. For
            // example, a 30 s effect at 60 frames a second stops after about 1800 frames.
            run.Remaining -= DeltaTime;
            if (run.Remaining > 0) continue;
            m_running.RemoveAt(i);
            Stop(run);
        }
    }

    // The game's loading screen coming up means a restart: nothing may carry over into the new store.
    private void WatchRestart()
    {
        var shown = Ducks.LoadingScreenShown;
        if (shown && !m_loadingShown)
        {
            Logger.LogInfo($"Restart: undoing {m_running.Count} running effects.");
            // Each Stop sends that effect's end response before the list is emptied.
            foreach (var run in m_running) Stop(run);
            m_running.Clear();
            EffectCleanup.ResetAll();
            Ducks.InvalidateCache();
        }
        m_loadingShown = shown;
    }

    private void Handle(EffectRequest request)
    {
        // A null code is also answered Unavailable, and the message then shows empty quotes.
        if (request.code == null || !m_effects.TryGetValue(request.code, out var effect))
        {
            m_client.Send(new EffectResponse(request.id, EffectStatus.Unavailable) { message = $"There is no effect \"{request.code}\"." });
            return;
        }

        var attribute = effect.EffectAttribute;
        // Blocks a second copy of the same effect under any of its ids, or any running effect
        // whose code is in this effect's Conflicts. The check goes one way only: if A lists B, A
        // waits while B runs, but B still starts while A runs unless B also lists A.
        var blocking = m_running.Find(r => r.Effect == effect || attribute.Conflicts.Contains(r.Request.code));
        if (blocking != null)
        {
            m_client.Send(EffectResponse.Retry(request.id, $"{EffectNames.Describe(blocking.Request.code)} is still running."));
            return;
        }

        EffectResponse response;
        // An exception in Start becomes a Failure response, so the service still gets an answer.
        try { response = effect.Start(request); }
        catch (Exception e)
        {
            Logger.LogError($"[{request.code}] failed to start: {e}");
            response = EffectResponse.Failure(request.id, "The effect hit an error - see the BepInEx log.");
        }
        // A null response sends nothing and starts no timer.
        if (response == null) return;

        if (response.status == EffectStatus.Success)
        {
            Ducks.Toast(EffectNames.Describe(request.code));
            // A duration of 0 is an instant effect, which is never tracked. A 2.5 s effect reports
            // 2500 ms.
            if (attribute.Duration > 0)
            {
                // Milliseconds, as the service counts them.
                response.timeRemaining = (long)(attribute.Duration * 1000);
                m_running.Add(new RunningEffect { Effect = effect, Request = request, Remaining = attribute.Duration });
            }
        }
        m_client.Send(response);
    }

    private void Stop(RunningEffect run)
    {
        // The base Effect.Stop returns Finished for the request's id.
        try { m_client.Send(run.Effect.Stop(run.Request)); }
        catch (Exception e) { Logger.LogError($"[{run.Request.code}] failed to stop: {e}"); }
    }
}

// Runs the plug-in's frame on the game's main thread.
public class PriroTiaBehaviour : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor on injected types.
    /// </summary>
    public PriroTiaBehaviour(IntPtr ptr) : base(ptr) { }

    private void Update() => PriroTiaMod.Instance?.Frame();
}
