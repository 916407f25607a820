namespace PriroTia;

// Tells whether the store is ready for effects.
public class GameStateManager
{
    /// <summary>Null when effects may run, else the reason they can't, for the viewer.</summary>
    public string DescribeCurrentState()
    {
        if (!Ducks.InGameplayScene) return "The store isn't open yet.";
        if (Ducks.LoadingScreenShown) return "The store is loading.";
        if (!Ducks.SpawningComplete) return "The ducks are still being stocked.";
        if (Ducks.Paused) return "The game is paused.";
        return null;
    }
}
