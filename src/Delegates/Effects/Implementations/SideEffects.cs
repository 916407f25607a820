/*
 * Shelf effects that knock placed ducks loose or lock shelves for a while. Every Start method
 * first checks Blocked() and answers with EffectResponse.Retry and a reason instead of acting. The
 * three emptying effects differ in scope (nearest stocked section, every section of one stocked
 * shelf, every stocked section) and hand Shelving.Empty the player's position with a larger value
 * as the scope grows: 2.5, 4, then 6. Escapee moves a single duck, and Stocktake is timed: Apply
 * locks sections and returns the closure that unlocks them.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

// Empties the stocked shelf section nearest to the player.
[Effect("empty_nearby")]
public class ShelfQuake : DuckEffect
{
    public ShelfQuake(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        if (Blocked() is { } reason) return EffectResponse.Retry(request.id, reason);
        if (Ducks.PlayerPosition is not { } near) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

        ShelfSection? closest = null;
        var closestDistance = float.MaxValue;

        foreach (var section in Shelving.Stocked())
        {
            try
            {
                var distance = Vector3.Distance(section.transform.position, near);
                // The strict comparison keeps the first of two equally distant sections; a section
                // that throws while being measured is skipped and never becomes the closest.
                if (distance >= closestDistance) continue;

                closest = section;
                closestDistance = distance;
            }
            catch { }
        }

        if (closest == null) return EffectResponse.Retry(request.id, "No shelf has any ducks on it yet.");

        // Shelving.Empty returns how many ducks came off; a stocked section that gives up none
        // turns the effect into a retry instead of a success.
        var emptied = Shelving.Empty(closest, near, 2.5f);
        Note($"emptied {closest.ShelfId} ({emptied} ducks) at {closestDistance:0.0}m");
        return emptied > 0 ? Success(request) : EffectResponse.Retry(request.id, "That shelf wouldn't let go of its ducks.");
    }
}

// Every section of one randomly picked stocked shelf.
[Effect("empty_category")]
public class CleanSweep : DuckEffect
{
    public CleanSweep(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        if (Blocked() is { } reason) return EffectResponse.Retry(request.id, reason);
        if (Ducks.PlayerPosition is not { } near) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

        // A shelf qualifies when at least one of its sections, as listed by Shelving.SectionsOf,
        // has a placed duck.
        var stocked = Ducks.Shelves().FindAll(sh => Shelving.SectionsOf(sh).Exists(s => Ducks.PlacedDucks(s).Count > 0));
        if (stocked.Count == 0) return EffectResponse.Retry(request.id, "No shelf has any ducks on it yet.");

        var aisle = Shelving.Pick(stocked);
        var emptied = 0;

        foreach (var section in Shelving.SectionsOf(aisle)) emptied += Shelving.Empty(section, near, 4f);

        Note($"swept {aisle.shelfCategory} ({emptied} ducks)");
        return Success(request);
    }
}

// Empties every stocked section.
[Effect("empty_all")]
public class StoreReset : DuckEffect
{
    public StoreReset(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        if (Blocked() is { } reason) return EffectResponse.Retry(request.id, reason);
        if (Ducks.PlayerPosition is not { } near) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

        var emptied = 0;
        foreach (var section in Shelving.Stocked()) emptied += Shelving.Empty(section, near, 6f);

        if (emptied == 0) return EffectResponse.Retry(request.id, "No shelf has any ducks on it yet.");

        Note($"reset the store ({emptied} ducks)");
        return Success(request);
    }
}

// One duck is taken off a nearby shelf, dropped near the player and tossed up with a quack.
[Effect("throw_shelf_duck")]
public class Escapee : DuckEffect
{
    public Escapee(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        if (Blocked() is { } reason) return EffectResponse.Retry(request.id, reason);

        var stocked = Shelving.Stocked();
        if (stocked.Count == 0) return EffectResponse.Retry(request.id, "No shelf has any ducks on it yet.");

        // Without a player position, distances are measured from the world origin, so the effect
        // still runs.
        var near = Ducks.PlayerPosition ?? Vector3.zero;

        // One of the nearer sections.
        stocked.Sort((a, b) => Vector3.Distance(a.transform.position, near).CompareTo(Vector3.Distance(b.transform.position, near)));
        // After the ascending sort, at most the first four sections are offered; 10 stocked
        // sections give the 4 closest as choices, and 2 give both.
        var section = Shelving.Pick(stocked.GetRange(0, Math.Min(4, stocked.Count)));
        var duck = Shelving.Pick(Ducks.PlacedDucks(section));

        try
        {
            section.RemoveDuck(duck);
            Ducks.DropOnFloorNear(duck, near, 4f);

            var body = Ducks.Body(duck);
            // The impulse is 3 upward with a random sideways part between -1 and 1 on x and z;
            // with no body found, the duck stays where it was dropped.
            if (body != null) body.AddForce(new Vector3(UnityEngine.Random.Range(-1f, 1f), 3f, UnityEngine.Random.Range(-1f, 1f)), ForceMode.Impulse);

            // This catch keeps a failed quack from turning a duck that has already moved into a
            // retry.
            try { duck.ForceQuack(); }
            catch { }

            Note($"{duck.GetDuckType()} escaped from {section.ShelfId}");
            return Success(request);
        }
        catch (Exception e)
        {
            Mod.Logger.LogWarning($"[throw_shelf_duck] {e.Message}");
            return EffectResponse.Retry(request.id, "That duck wouldn't budge.");
        }
    }
}

// Shelves stop taking interaction for a while; only the sections this effect locked are unlocked again.
[Effect("lock_shelves", 30f)]
public class Stocktake : TimedDuckEffect
{
    public Stocktake(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override Action? Apply(EffectRequest request, out string? retryReason)
    {
        retryReason = null;

        var locked = new List<ShelfSection>();
        foreach (var section in Ducks.Sections())
        {
            try
            {
                // Only sections that accept interaction now are locked and recorded, so the undo
                // re-enables just these and leaves others as they were.
                if (!section.AllowInteraction) continue;

                section.SetAllowInteraction(false);
                locked.Add(section);
            }
            catch { }
        }

        if (locked.Count == 0)
        {
            retryReason = "The shelves are already off limits.";
            return null;
        }

        Note($"locked {locked.Count} sections");

        // The closure captures the locked list and re-enables only the sections for which
        // Ducks.Live still returns something.
        return () =>
        {
            foreach (var section in locked)
            {
                try
                {
                    if (Ducks.Live(section) != null) section.SetAllowInteraction(true);
                }
                catch { }
            }
        };
    }
}
