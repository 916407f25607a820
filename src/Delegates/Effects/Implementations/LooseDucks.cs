/*
 * Effects on the store's ducks: relocating floor ducks through the spawner, flinging loose ducks
 * at the player, floating them, making them quack and rescaling them. One-shot effects act in
 * Start and answer Success or Retry. ZeroGAisle and the scale effects change ducks in Apply and
 * return a closure that undoes the change for TimedDuckEffect to register. Each duck loop stops at
 * a fixed cap and swallows per-duck exceptions, so one failing duck doesn't stop the rest. Only
 * ducks handled without an error are counted, and a count of zero turns into a Retry.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using UnityEngine;
using Mathf = UnityEngine.Mathf;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>Has the store's spawner relocate the ducks lying on the floor.</summary>
    [Effect("duck_scatter")]
    public class RestockTheFloor : DuckEffect
    {
        public RestockTheFloor(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            // A spawner instance that isn't live counts as not ready and is answered with Retry.
            DucksSpawner spawner = Ducks.Live(DucksSpawner.Instance);
            if (spawner == null)
                return EffectResponse.Retry(request.id, "The store's spawner isn't ready.");

            try
            {
                // The game does the picking and the placing.
                spawner.RelocateFloorDucks();
                Note("relocated the floor ducks");
                return Success(request);
            }
            catch (Exception ex)
            {
                // An exception from the relocation is logged and answered with Failure, not Retry.
                Mod.Logger.LogError($"[duck_scatter] {ex}");
                return EffectResponse.Failure(request.id, "The spawner refused - see the BepInEx log.");
            }
        }
    }

    /// <summary>
    /// Flings every loose duck in reach towards the player.
    /// </summary>
    [Effect("duck_magnet")]
    public class DuckMagnet : DuckEffect
    {
        public DuckMagnet(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            Vector3? player = Ducks.PlayerPosition;
            if (player == null)
                return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

            int pulled = 0;
            // At most 250 loose ducks within 25 units are pulled.
            foreach (Duck duck in Ducks.LooseDucksNear(25f))
            {
                if (pulled >= 250)
                    break;

                try
                {
                    // Aim at the player rather than their feet, and fling it at them harder when
                    // it was far away.
                    Vector3 toward = player.Value + Vector3.up * 1.2f - duck.transform.position;
                    // The distance is floored at 1 so that very close ducks still get a sensible
                    // pull.
                    float distance = Math.Max(1f, toward.magnitude);

                    // The speed is distance × 1.2, clamped to 4–14, plus 2 upward. For example, a
                    // duck 5 away gets 6, one 2 away is raised to 4, and one 20 away is capped at
                    // 14.
                    Ducks.MakeLoose(duck, toward.normalized
                        * Mathf.Clamp(distance * 1.2f, 4f, 14f)
                        + Vector3.up * 2f);
                    pulled++;
                }
                catch { }
            }

            if (pulled == 0)
                return EffectResponse.Retry(request.id, "There are no loose ducks near the player.");

            Note($"pulled {pulled} ducks");
            return Success(request);
        }
    }

    /// <summary>
    /// Every loose duck near the player stops falling and floats for 15 seconds.
    /// </summary>
    [Effect("zero_g", 15f)]
    public class ZeroGAisle : TimedDuckEffect
    {
        public ZeroGAisle(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;

            var floated = new List<Rigidbody>();
            // At most 300 loose ducks within 30 units are floated.
            foreach (Duck duck in Ducks.LooseDucksNear(30f))
            {
                if (floated.Count >= 300)
                    break;

                Rigidbody body = Ducks.Body(duck);
                // Ducks without a rigidbody are skipped and don't count toward the cap.
                if (body == null)
                    continue;

                try
                {
                    Ducks.MakeLoose(duck);
                    body.useGravity = false;

                    // A small up-and-sideways shove so it starts drifting instead of sitting still.
                    body.AddForce(Vector3.up * Random.Range(0.5f, 2f) + Random.insideUnitSphere * 0.5f, ForceMode.Impulse);
                    body.AddTorque(Random.insideUnitSphere * 0.3f, ForceMode.Impulse);

                    // A body is only recorded once every step has succeeded, so the restore only
                    // touches bodies whose gravity was actually turned off.
                    floated.Add(body);
                }
                catch { }
            }

            if (floated.Count == 0)
            {
                retryReason = "There are no loose ducks near the player.";
                return null;
            }

            Note($"floated {floated.Count} ducks");
            return () =>
            {
                foreach (Rigidbody body in floated)
                {
                    try
                    {
                        if (Ducks.Live(body) != null)
                        {
                            body.useGravity = true;
                            // Waking the body is needed because a sleeping rigidbody would not
                            // start falling under the re-enabled gravity until something disturbed
                            // it.
                            body.WakeUp();
                        }
                    }
                    catch { }
                }
            };
        }
    }

    /// <summary>
    /// Makes up to 60 ducks near the player quack, or any ducks in the store if none are near.
    /// </summary>
    [Effect("quack_attack")]
    public class QuackAttack : DuckEffect
    {
        public QuackAttack(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            // If no loose ducks are within 40 units, any duck in the store may quack instead.
            var pool = Ducks.LooseDucksNear(40f);
            if (pool.Count == 0)
                pool = Ducks.AllDucks();

            int quacked = 0;
            // Each pick is removed from the pool, so up to 60 distinct ducks quack in random
            // order.
            for (int i = 0; i < 60 && pool.Count > 0; i++)
            {
                Duck duck = pool[Random.Range(0, pool.Count)];
                pool.Remove(duck);
                try
                {
                    duck.ForceQuack();
                    quacked++;
                }
                catch { }
            }

            // Retry covers both an empty pool and every quack throwing.
            if (quacked == 0)
                return EffectResponse.Retry(request.id, "Not a duck in earshot.");

            Note($"{quacked} ducks quacked");
            return Success(request);
        }
    }

    /// <summary>
    /// Scales the loose ducks near the player from their initial scale, and at the end resets
    /// those that are not on a shelf.
    /// </summary>
    public abstract class DuckScaleEffect : TimedDuckEffect
    {
        protected DuckScaleEffect(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        protected abstract float Factor { get; }

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;

            var scaled = new List<Duck>();
            foreach (Duck duck in Ducks.LooseDucksNear(35f))
            {
                if (scaled.Count >= 250)
                    break;

                try
                {
                    // Scaling from initialScale rather than the current scale keeps a repeat from
                    // compounding. A duck with an initial scale of 1 becomes 2 with Giant and 0.5
                    // with Tiny.
                    duck.transform.localScale = duck.initialScale * Factor;

                    scaled.Add(duck);
                }
                catch { }
            }

            if (scaled.Count == 0)
            {
                retryReason = "There are no loose ducks near the player.";
                return null;
            }

            Note($"scaled {scaled.Count} ducks x{Factor}");
            return () =>
            {
                foreach (Duck duck in scaled)
                {
                    try
                    {
                        // Ducks that have been destroyed or are now on a shelf are left at their
                        // current scale.
                        if (Ducks.Live(duck) != null && !duck.IsOnShelf())
                            duck.ResetScaleImmediate();
                    }
                    catch { }
                }
            };
        }
    }

    /// <summary>Every duck in reach swells to double size.</summary>
    [Effect("giant_ducks", 30f, "giant_ducks", "tiny_ducks")]
    public class GiantDucks : DuckScaleEffect
    {
        public GiantDucks(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        protected override float Factor => 2f;
    }

    /// <summary>Every duck in reach shrinks to half size.</summary>
    [Effect("tiny_ducks", 30f, "giant_ducks", "tiny_ducks")]
    public class TinyDucks : DuckScaleEffect
    {
        public TinyDucks(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        protected override float Factor => 0.5f;
    }
}
