using UnityEngine;

namespace PriroTia;

// Bomb copies made from a bomb that is already in the store.
internal static class Bombs
{
    /// <summary>
    /// A live, loose copy of a bomb in the store at the spot, or null when there is none to copy.
    /// </summary>
    public static Bomb Spawn(Vector3 at)
    {
        try
        {
            var original = Ducks.Find<Bomb>();
            if (original == null) return null;

            var copy = Object.Instantiate(original);
            copy.transform.position = at;
            copy.gameObject.SetActive(true);
            // Free to fall, as a bomb dropped in the store.
            var body = Ducks.Live(copy.GetComponent<Rigidbody>());
            if (body != null)
            {
                body.isKinematic = false;
                body.useGravity = true;
                body.position = at;
                body.WakeUp();
            }
            return copy;
        }
        catch { return null; }
    }

    /// <summary>Lights the bomb's fuse; a failure is left to the caller.</summary>
    public static void Light(Bomb bomb) => bomb.LightFuse();
}
