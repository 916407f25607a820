using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>Shared plumbing for the duck store effects.</summary>
    public abstract class DuckEffect : Effect
    {
        protected DuckEffect(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        /// <summary>Why the effect can't act right now, or null if it can.</summary>
        protected string Blocked()
        {
            string state = Mod.GameStateManager.DescribeCurrentState();
            if (state != null) return state;
            return Ducks.Player != null ? null : "The player isn't in the store right now.";
        }

        protected static EffectResponse Success(EffectRequest request)
            => new EffectResponse(request.id, EffectStatus.Success);

        /// <summary>
        /// Each log line is tagged with the effect's first id.
        /// </summary>
        protected void Note(string message)
            => Mod.Logger.LogInfo($"[{EffectAttribute.IDs[0]}] {message}");
    }

    /// <summary>
    /// An effect where the state is altered once at the start and put right at the end.
    /// </summary>
    public abstract class TimedDuckEffect : DuckEffect
    {
        protected TimedDuckEffect(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        /// <summary>
        /// Makes the change and returns the callback that puts it back, or null if there is
        /// nothing to do and why.
        /// </summary>
        protected abstract System.Action Apply(EffectRequest request, out string retryReason);

        /// <summary>Registry key for this effect's restore callback.</summary>
        private string CleanupKey => "std:" + EffectAttribute.IDs[0];

        /// <summary>
        /// Steps in order: check Blocked, apply the change, and register a restore only once the
        /// change has gone through.
        /// </summary>
        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            System.Action restore;
            try
            {
                restore = Apply(request, out string retryReason);
                // A null restore means nothing was changed, so the request is retried with Apply's
                // reason or a generic one.
                if (restore == null)
                    return EffectResponse.Retry(request.id, retryReason ?? "That can't happen right now.");
            }
            catch (System.Exception ex)
            {
                Mod.Logger.LogError($"[{EffectAttribute.IDs[0]}] failed to start: {ex}");
                // An exception from Apply is a failure, not a retry, and no restore is registered.
                return EffectResponse.Failure(request.id, "The effect hit an error - see the BepInEx log.");
            }

            // Registered only after a successful Apply, so Stop has something to undo.
            EffectCleanup.Register(CleanupKey, restore);
            return Success(request);
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            EffectCleanup.Complete(CleanupKey);
            return EffectResponse.Finished(request.id);
        }
    }

    /// <summary>
    /// Drops loose ducks out of the air above the player.
    /// </summary>
    [Effect("duck_rain")]
    public class DuckRain : DuckEffect
    {
        /// <summary>
        /// The most ducks dropped. Fewer are dropped if the loose pool is smaller.
        /// </summary>
        private const int COUNT = 40;

        public DuckRain(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            Vector3? center = Ducks.PlayerPosition;
            if (center == null) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

            var pool = Ducks.LooseDucks();
            if (pool.Count == 0) return EffectResponse.Retry(request.id, "There are no loose ducks left in the store.");

            int released = 0;
            for (int i = 0; i < COUNT && pool.Count > 0; i++)
            {
                Duck duck = pool[Random.Range(0, pool.Count)];
                // Taken out of the pool so no duck is picked twice.
                pool.Remove(duck);

                // A small horizontal spread, then a fall.
                Vector2 ring = Random.insideUnitCircle * 3f;
                // Within 3 units sideways and 6-12 units above the player.
                Vector3 at = center.Value + new Vector3(ring.x, 6f + Random.value * 6f, ring.y);
                // Starts falling at 0-2 units per second.
                Ducks.Teleport(duck, at, Vector3.down * Random.Range(0f, 2f));
                released++;
            }

            Note($"rained {released} ducks");
            return Success(request);
        }
    }

    /// <summary>
    /// Piles a stack of loose ducks onto the spot just ahead of the player.
    /// </summary>
    [Effect("duck_pile")]
    public class DuckAvalanche : DuckEffect
    {
        private const int COUNT = 150;

        public DuckAvalanche(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            Vector3? center = Ducks.PlayerPosition;
            if (center == null) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

            var pool = Ducks.LooseDucks();
            if (pool.Count == 0) return EffectResponse.Retry(request.id, "There are no loose ducks left in the store.");

            // The pile is centred 2.5 units ahead of where the player faces.
            Vector3 lookAt = center.Value + Ducks.PlayerForward * 2.5f;

            int released = 0;
            for (int i = 0; i < COUNT && pool.Count > 0; i++)
            {
                Duck duck = pool[Random.Range(0, pool.Count)];
                pool.Remove(duck);

                // Each duck a little higher than the last, in a small spread.
                Vector2 spread = Random.insideUnitCircle * 1.5f;
                // Each duck is 0.06 higher than the one before, from 0.5 up. The 150th duck (i =
                // 149) sits at about 9.44. None is given a velocity.
                Ducks.Teleport(duck, lookAt + new Vector3(spread.x, 0.5f + i * 0.06f, spread.y), null);
                released++;
            }

            Note($"piled {released} ducks");
            return Success(request);
        }
    }
}
