using System.Collections.Generic;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations;

// Puts a loose duck onto a shelf section that will accept it.
[Effect("place_one")]
public class HelpingHand : DuckEffect
{
    public HelpingHand(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        if (Blocked() is { } reason) return EffectResponse.Retry(request.id, reason);

        // Ducks already at hand first (what the player is carrying, or 15m of the player), then any loose duck.
        var candidates = new List<Duck>();
        if (Ducks.HeldDuck is { } held) candidates.Add(held);
        candidates.AddRange(Ducks.LooseDucksNear(15f));
        // Only when nothing is held or within 15m does the search widen to every loose duck; the
        // near list is replaced, not added to.
        if (candidates.Count == 0) candidates = Ducks.LooseDucks();

        // Taken once, so a section filled during the search stays in the list.
        var open = Shelving.Unfilled();

        // try a few combinations until one takes
        for (var attempt = 0; attempt < 40 && candidates.Count > 0; attempt++)
        {
            // Each tried duck is removed, so none is tried twice; at most 40 ducks are tried, each
            // against every unfilled section.
            var duck = Shelving.Pick(candidates);
            candidates.Remove(duck);

            foreach (var section in open)
            {
                // A section that throws is skipped and the next one is tried.
                try
                {
                    if (!section.IsCorrectDuck(duck) || !section.CanAcceptDuck(duck)) continue;

                    Ducks.MakeLoose(duck);
                    section.AddDuck(duck);

                    Note($"placed {duck.GetDuckType()} on {section.ShelfId}");
                    return Success(request);
                }
                catch { }
            }
        }

        return EffectResponse.Retry(request.id, "Couldn't find a duck with a free shelf.");
    }
}
