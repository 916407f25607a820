using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PriroTia;

// Effects register an undo action under their key; this registry runs any undo still
// registered when the scene restarts so it doesn't leak into the next level.
public static class EffectCleanup
{
    private static readonly object m_lock = new();
    private static readonly Dictionary<string, Action> m_undo = new();

    public static void Register(string key, Action undo)
    {
        // Registering an existing key replaces its undo without running the old one.
        lock (m_lock) m_undo[key] = undo;
    }

    public static void Complete(string key)
    {
        Action undo;
        lock (m_lock)
        {
            // The undo is removed before it runs, so it runs at most once even if Complete is
            // called twice. It runs outside the lock.
            if (!m_undo.TryGetValue(key, out undo)) return;
            m_undo.Remove(key);
        }
        try { undo(); }
        catch (Exception e) { PriroTiaMod.Instance?.Logger.LogError($"Error undoing effect \"{key}\": {e}"); }
    }

    public static bool IsRegistered(string key)
    {
        lock (m_lock) return m_undo.ContainsKey(key);
    }

    public static void ResetAll()
    {
        List<Action> undos;
        lock (m_lock)
        {
            // The undos are snapshotted and cleared under the lock, then run outside it. An undo
            // that registers a new key leaves that key for a later cleanup.
            undos = m_undo.Values.ToList();
            m_undo.Clear();
        }
        foreach (var undo in undos)
        {
            // One failing undo is logged and the rest still run.
            try { undo(); }
            catch (Exception e) { PriroTiaMod.Instance?.Logger.LogError($"Error during PriroTia cleanup: {e}"); }
        }
        // Time scale is restored even when nothing was registered.
        RestoreTimeScale();
    }

    // --------------------------------------------------- pause-safe timeScale

    // Timed effects hold Time.timeScale and write 1 back when undone. If the game is paused
    // at that moment, the restore waits until it is unpaused and then holds timeScale at 1
    // for a few frames.
    private const int RESTORE_HOLD_FRAMES = 30;

    private static bool m_restorePending;
    private static int m_restoreFramesLeft;

    // Set by the plugin to report whether the game is paused.
    public static Func<bool> IsPausedProvider { get; set; }

    private static bool IsPaused
    {
        get
        {
            // With no provider set, the game counts as unpaused.
            try { return IsPausedProvider?.Invoke() ?? false; }
            catch { return false; }
        }
    }

    public static void RestoreTimeScale()
    {
        try
        {
            if (IsPaused)
            {
                m_restorePending = true;
                // Re-arming while already pending restarts the count at 30.
                m_restoreFramesLeft = RESTORE_HOLD_FRAMES;
                return;
            }
            m_restorePending = false;
            m_restoreFramesLeft = 0;
            Time.timeScale = 1f;
        }
        catch { }
    }

    // Runs each frame: once a deferred restore is pending and the game is unpaused, holds
    // timeScale at 1 until the remaining frames run out.
    public static void Tick()
    {
        try
        {
            if (!m_restorePending) return;
            if (IsPaused) return;

            Time.timeScale = 1f;
            // The count only drops on unpaused frames, so 30 means timeScale is forced to 1 on 30
            // unpaused frames. Pausing midway suspends the count.
            if (--m_restoreFramesLeft <= 0)
                m_restorePending = false;
        }
        catch { }
    }
}
