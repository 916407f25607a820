/*
 * Defines effects that change the player's store loadout: scaling the cooldowns of three
 * abilities, switching auto-shelving on or off, and dropping lit bomb copies near the player. Each
 * timed effect overrides Apply, which changes game state and returns an Action that reverses the
 * change, or returns null with a retryReason when nothing could be changed. AutoShelfParty also
 * overrides Tick, shelving nearby loose ducks at a fixed interval. The bomb effects override Start
 * instead: they check Blocked and the player's position, then spawn and light copies, and turn the
 * outcome into a Success, Retry or Failure response.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

/// <summary>Ability cooldowns divided down for the duration.</summary>
[Effect("overclock", 60f, "overclock", "rusty")]
public class Overclocked : CooldownEffect
{
    public Overclocked(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    /// <summary>
    /// A quarter, so a cooldown of 8 becomes 2.
    /// </summary>
    protected override float Factor => 1 / 4f;
}

/// <summary>Ability cooldowns multiplied out for the duration.</summary>
[Effect("rusty", 60f, "overclock", "rusty")]
public class Rusty : CooldownEffect
{
    public Rusty(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    /// <summary>
    /// Triple, so a cooldown of 8 becomes 24.
    /// </summary>
    protected override float Factor => 3f;
}

/// <summary>The cooldowns of the player's abilities,
/// scaled by one factor and put back afterwards.</summary>
public abstract class CooldownEffect : TimedDuckEffect
{
    /// <summary>
    /// Read once per ability by Scale and again for the Note text.
    /// </summary>
    protected abstract float Factor { get; }

    protected CooldownEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Action? Apply(EffectRequest request, out string? retryReason)
    {
        retryReason = null;

        // Holds one undo per ability that was found; the returned Action runs every one of them.
        var restore = new List<Action>();

        var same = Ducks.Find<FindSameDuckType>();
        if (same != null)
            restore.Add(Scale(() => same.coolDownDuration, v => same.coolDownDuration = v));

        var collect = Ducks.Find<CollectDucksAbility>();
        if (collect != null)
            restore.Add(Scale(() => collect.coolDownDuration, v => collect.coolDownDuration = v));

        var shelf = Ducks.Find<FindShelfForDuck>();
        if (shelf != null)
            restore.Add(Scale(() => shelf.coolDownDuration, v => shelf.coolDownDuration = v));

        // Returning null with a reason means no undo is held when no ability was scaled.
        if (restore.Count == 0)
        {
            retryReason = "The player's abilities aren't in the store right now.";
            return null;
        }

        Note($"cooldowns x{Factor} on {restore.Count} abilities");
        // Each undo runs inside its own try, so one that throws does not stop the rest.
        return () => { foreach (var undo in restore) try { undo(); } catch { } };
    }

    /// <summary>Multiplies one value by <see cref="Factor"/> and returns the
    /// Action that takes the added amount back off.</summary>
    Action Scale(Func<float> get, Action<float> set)
    {
        // Scale stores the change rather than the old value. Undo removes only that change from
        // whatever the value is by then, so any other edit made meanwhile is kept. Example with
        // Factor 3: was 8, next 24, delta 16. If the value is 30 at undo, it becomes 14. With
        // Factor 1/4: delta is -6, and undo adds 6 back.
        var was = get();
        var next = was * Factor;
        var delta = next - was;
        set(was + delta);

        return () => set(get() - delta);
    }
}

/// <summary>Loose ducks nearby are shelved automatically, and auto-shelving is switched on.</summary>
[Effect("auto_shelf_party", 30f, "auto_shelf_party", "auto_shelf_off")]
public class AutoShelfParty : TimedDuckEffect
{
    /// <summary>
    /// Range for finding loose ducks, seconds between passes, and the most ducks shelved per pass.
    /// </summary>
    const float RADIUS = 9f;
    const float INTERVAL = 0.35f;

    const int PER_TICK = 5;

    float m_timer;

    public AutoShelfParty(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Action? Apply(EffectRequest request, out string? retryReason)
    {
        retryReason = null;

        // Only shelves this effect switched on are recorded, so undo leaves alone any shelf that
        // was already enabled.
        var flipped = new List<AutoShelfTrigger>();
        foreach (var shelf in Ducks.FindAll<AutoShelfTrigger>())
        {
            try
            {
                if (!shelf.isEnabled)
                {
                    shelf.SetEnabled(true);
                    flipped.Add(shelf);
                }
            }
            catch { }
        }

        // Resets the timer so the first pass comes INTERVAL seconds after the effect starts.
        m_timer = 0;
        Note($"enabled auto-shelf on {flipped.Count} shelves");

        return () =>
        {
            // Shelves for which Ducks.Live returns null are skipped.
            foreach (var shelf in flipped)
                try { if (Ducks.Live(shelf) != null) shelf.SetEnabled(false); } catch { }
        };
    }

    public override EffectResponse? Tick(EffectRequest request)
    {
        // Time builds up until it reaches 0.35 s. The reset to 0 then drops any overshoot.
        m_timer += PriroTiaMod.DeltaTime;
        if (m_timer < INTERVAL) return null;
        m_timer = 0;

        try
        {
            var loose = Ducks.LooseDucksNear(RADIUS);
            var open = Shelving.Unfilled();

            int shelved = 0;
            foreach (var duck in loose)
            {
                // Caps each pass at PER_TICK ducks; those left over wait for a later pass.
                if (shelved >= PER_TICK) break;

                foreach (var section in open)
                {
                    try
                    {
                        // A section must match the duck and also have room. Otherwise the next
                        // section is tried.
                        if (!section.IsCorrectDuck(duck) || !section.CanAcceptDuck(duck)) continue;

                        Ducks.MakeLoose(duck);
                        section.AddDuck(duck);
                        shelved++;
                        // Leaving the inner loop here adds each duck to at most one section.
                        break;
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Returns null on every path, including when the whole pass throws.
        return null;
    }
}

/// <summary>Auto-shelving switched off on every shelf for the duration.</summary>
[Effect("auto_shelf_off", 60f, "auto_shelf_party", "auto_shelf_off")]
public class ManualLabour : TimedDuckEffect
{
    public ManualLabour(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Action? Apply(EffectRequest request, out string? retryReason)
    {
        retryReason = null;

        // Records only shelves that were enabled, so undo turns back on just those.
        var flipped = new List<AutoShelfTrigger>();
        foreach (var shelf in Ducks.FindAll<AutoShelfTrigger>())
        {
            try
            {
                if (shelf.isEnabled)
                {
                    shelf.SetEnabled(false);
                    flipped.Add(shelf);
                }
            }
            catch { }
        }

        // Nothing switched on means nothing bought to switch off.
        if (flipped.Count == 0)
        {
            retryReason = "The player hasn't bought auto-shelving yet.";
            return null;
        }

        Note($"disabled auto-shelf on {flipped.Count} shelves");

        return () =>
        {
            foreach (var shelf in flipped)
                try { if (Ducks.Live(shelf) != null) shelf.SetEnabled(true); } catch { }
        };
    }
}

/// <summary>
/// Drops a lit bomb copy just ahead of the player.
/// </summary>
[Effect("bomb_delivery")]
public class BombDelivery : DuckEffect
{
    public BombDelivery(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse? Start(EffectRequest request)
    {
        string? blocked = Blocked();
        if (blocked != null) return EffectResponse.Retry(request.id, blocked);

        // A missing position asks for a retry, before any bomb is spawned.
        var player = Ducks.PlayerPosition;
        if (player == null) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

        // A little ahead and above the player.
        var spawned = Bombs.Spawn(player.Value + Ducks.PlayerForward * 1.5f + Vector3.up * 1.5f);
        // The copy appears 1.5 units ahead of the player and 1.5 units up.
        if (spawned == null)
            return EffectResponse.Retry(request.id, "There's no bomb in the store to copy.");

        try
        {
            // If lighting throws, the result is Failure, not Retry. The spawned copy is not
            // removed.
            Bombs.Light(spawned);
        }
        catch (Exception e)
        {
            Mod.Logger.LogError($"[bomb_delivery] {e}");
            return EffectResponse.Failure(request.id, "The fuse wouldn't light - see the BepInEx log.");
        }

        Note("delivered");
        return Success(request);
    }
}

/// <summary>
/// Six lit bomb copies in a ring around the player.
/// </summary>
[Effect("bomb_ring")]
public class RingOfFire : DuckEffect
{
    public RingOfFire(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse? Start(EffectRequest request)
    {
        string? blocked = Blocked();
        if (blocked != null) return EffectResponse.Retry(request.id, blocked);

        var player = Ducks.PlayerPosition;
        if (player == null) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

        // Six, evenly, at radius three.
        const int BOMBS = 6;
        // Counting spawns and lit bombs apart lets the end choose between Failure and Retry.
        int lit = 0, spawnedCount = 0;
        for (int i = 0; i < BOMBS; i++)
        {
            // Steps of 60 degrees at radius 3, each raised 1.5 units. i=0 gives offset (3, 1.5,
            // 0); i=1 gives about (1.5, 1.5, 2.6).
            float angle = i * Mathf.PI * 2 / BOMBS;
            var at = player.Value
                + new Vector3(Mathf.Cos(angle) * 3f, 0, Mathf.Sin(angle) * 3f)
                + Vector3.up * 1.5f;

            var spawned = Bombs.Spawn(at);
            // Stops at the first failed spawn. Bombs already placed stay, so the ring can be
            // partial.
            if (spawned == null) break;
            spawnedCount++;
            try
            {
                Bombs.Light(spawned);
                lit++;
            }
            catch (Exception e) { Mod.Logger.LogWarning($"[bomb_ring] {e.Message}"); }
        }

        // A partial ring still counts as success; zero lit bombs asks for a retry only when nothing
        // was spawned, since retrying would spawn another ring.
        if (lit == 0 && spawnedCount > 0)
            return EffectResponse.Failure(request.id, "The fuse wouldn't light - see the BepInEx log.");
        // Reaching this line with lit == 0 means spawnedCount is also 0.
        if (lit == 0)
            return EffectResponse.Retry(request.id, "There's no bomb in the store to copy.");

        // The count can be below six when spawning stopped early or some fuses failed.
        Note($"lit {lit}");
        return Success(request);
    }
}
