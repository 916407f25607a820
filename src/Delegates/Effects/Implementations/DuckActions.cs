/*
 * Effects that act on bombs, the camera lens and the look-input gain in the duck store. HotPotato
 * spawns a bomb beside the player and hands it straight to the player's holding system. MegaBombs,
 * the FOV effects and the look-gain effects derive from TimedDuckEffect. Each one's Apply makes a
 * change and returns a closure that undoes it, and the base Start registers that closure with
 * EffectCleanup under a key that Stop completes. These closures subtract the amount they added
 * rather than restoring a saved value, so overlapping changes to the same value only take back
 * their own share. DuckBeer keeps its own state instead, sways the camera roll on every Tick, and
 * registers its own cleanup that puts back the starting roll.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using Unity.Cinemachine;
using Mathf = UnityEngine.Mathf;
using Vector3 = UnityEngine.Vector3;

namespace PriroTia.Delegates.Effects.Implementations
{
    [Effect("hot_potato")]
    public class HotPotato : DuckEffect
    {
        public HotPotato(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        /// <summary>
        /// The checks run in order: the general block, then player presence, then a live ncu on the
        /// holding system. A bomb is only spawned once it can actually be handed over, and each
        /// failed check answers Retry rather than Failure.
        /// </summary>
        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);

            HoldingSystem holding = Ducks.Holding;
            Vector3? center = Ducks.PlayerPosition;
            if (holding == null || center == null)
                return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

            if (Ducks.Live(holding.ncu) != null)
                return EffectResponse.Retry(request.id, "The player already has a bomb in hand.");

            // The spawn point is 1 unit ahead of the player and 1.2 up. For example, a player at
            // (0,0,0) facing +z gets a bomb at (0,1.2,1).
            Bomb bomb = Bombs.Spawn(center.Value + Ducks.PlayerForward * 1f + Vector3.up * 1.2f);
            if (bomb == null)
                return EffectResponse.Retry(request.id, "There's no bomb in the store to copy.");

            try
            {
                // The bomb's left-click interaction is run with the player's holding system as the
                // actor. Anything it throws is logged and reported as Failure, not Retry.
                bomb.LeftClickInteract(holding);
            }
            catch (Exception ex)
            {
                Mod.Logger.LogError($"[hot_potato] {ex}");
                return EffectResponse.Failure(request.id, "The bomb slipped - see the BepInEx log.");
            }

            Note("handed over");
            return Success(request);
        }
    }

    [Effect("mega_bombs", 60f)]
    public class MegaBombs : TimedDuckEffect
    {
        public MegaBombs(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        /// <summary>
        /// Every bomb found gets three times its explosion force and radius. Only the added amount
        /// is recorded per bomb, and undo subtracts just that amount.
        /// </summary>
        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;

            var touched = new List<(Bomb bomb, float forceAdded, float radiusAdded)>();
            foreach (Bomb bomb in Ducks.FindAll<Bomb>(true))
            {
                // A bomb whose fields throw is skipped before it is added to touched, so the undo
                // closure never touches it.
                try
                {
                    float force = bomb.explosionForce;
                    float radius = bomb.explosionRadius;
                    // For example, a force of 10 gives forceAdded 20 and a new force of 30. Undo
                    // later subtracts 20, which leaves any change made by something else in the
                    // meantime intact.
                    float forceAdded = force * 3f - force;
                    float radiusAdded = radius * 3f - radius;
                    bomb.explosionForce = force + forceAdded;
                    bomb.explosionRadius = radius + radiusAdded;
                    touched.Add((bomb, forceAdded, radiusAdded));
                }
                catch { }
            }

            // With no bombs changed, the null return makes the base Start answer Retry with this
            // reason, and no cleanup is registered.
            if (touched.Count == 0)
            {
                retryReason = "There are no bombs in the store.";
                return null;
            }

            Note($"boosted {touched.Count} bombs");
            return () =>
            {
                foreach (var (bomb, forceAdded, radiusAdded) in touched)
                {
                    try
                    {
                        // Bombs destroyed while the effect ran fail the Ducks.Live check and are
                        // left alone.
                        if (Ducks.Live(bomb) != null)
                        {
                            bomb.explosionForce -= forceAdded;
                            bomb.explosionRadius -= radiusAdded;
                        }
                    }
                    catch { }
                }
            };
        }
    }

    /// <summary>Temporarily narrows or widens the player's view by offsetting the camera's lens.</summary>
    public abstract class FovEffect : TimedDuckEffect
    {
        protected FovEffect(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        /// <summary>The field of view to aim for, given the one the player has right now.</summary>
        protected abstract float Target(float current);

        /// <summary>
        /// The subclass's target is clamped to 20–150 before the delta is taken. For example, from
        /// a FOV of 60, Fisheye aims at 95 (delta +35) and TunnelVision at 35 (delta -25). From
        /// 130, Fisheye's 165 is clamped to 150, giving a delta of +20.
        /// </summary>
        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            CinemachineCamera cam = Ducks.PlayerCamera;
            if (cam == null) { retryReason = "The player's camera isn't ready."; return null; }

            // LensSettings is a struct, so the copy has to be written back through cam.Lens for
            // the change to reach the camera.
            LensSettings lens = cam.Lens;
            float original = lens.FieldOfView;
            float delta = Mathf.Clamp(Target(original), 20f, 150f) - original;
            lens.FieldOfView = original + delta;
            cam.Lens = lens;

            // Remove by delta rather than restoring a saved value, so that an effect finishing
            // doesn't put back a value captured while another change was still applied.
            return () =>
            {
                if (Ducks.Live(cam) == null) return;
                LensSettings l = cam.Lens;
                // The restore is clamped again so that subtracting the delta after other changes
                // can't push the FOV outside 20–150.
                l.FieldOfView = Mathf.Clamp(l.FieldOfView - delta, 20f, 150f);
                cam.Lens = l;
            };
        }
    }

    /// <summary>Widens the player's view until the room turns round.</summary>
    [Effect("fisheye", 30f, "fisheye", "tunnel_vision")]
    public class Fisheye : FovEffect
    {
        public Fisheye(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        protected override float Target(float current) => current + 35f;
    }

    /// <summary>Narrows the player's view down to a tunnel through the ducks.</summary>
    [Effect("tunnel_vision", 30f, "fisheye", "tunnel_vision")]
    public class TunnelVision : FovEffect
    {
        public TunnelVision(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        /// <summary>
        /// The target ignores the current value, so the delta, and with it the amount undone at the
        /// end, depends on the FOV at start.
        /// </summary>
        protected override float Target(float current) => 35f;
    }

    /// <summary>Base for anything that scales the look-input gain in the controller reader chain.</summary>
    public abstract class LookGainEffect : TimedDuckEffect
    {
        protected LookGainEffect(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        /// <summary>What to multiply the existing Look gain by.</summary>
        protected abstract float Factor { get; }

        /// <summary>
        /// The controller referenced by SensitivitySettings is used if it is still live. Otherwise
        /// any CinemachineInputAxisController found is used instead.
        /// </summary>
        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            CinemachineInputAxisController controller =
                Ducks.Live(Ducks.Find<SensitivitySettings>()?.cinemachineInputAxisController)
                ?? Ducks.Find<CinemachineInputAxisController>();

            if (controller == null) { retryReason = "The player's camera isn't ready."; return null; }

            var touched = new List<(CinemachineInputAxisController.Reader reader, float added)>();
            try
            {
                global::Il2CppSystem.Collections.Generic.List<
                    InputAxisControllerBase<CinemachineInputAxisController.Reader>.Controller
                > controllers = controller.Controllers;

                for (int i = 0; controllers != null && i < controllers.Count; i++)
                {
                    var item = controllers[i];
                    var reader = item?.Input;
                    if (reader == null) continue;
                    // Only axes whose Name starts with "Look", ignoring case, are scaled. A null
                    // name counts as empty and is skipped.
                    if (!(item.Name ?? "").StartsWith("Look", StringComparison.OrdinalIgnoreCase)) continue;

                    float gain = reader.Gain;
                    // Remove by delta rather than dividing back.
                    float added = gain * Factor - gain;
                    // For example, with gain 1 and Factor -1, added is -2 and the new gain is -1;
                    // undo subtracts -2 to get back to 1. With gain 2 and Factor 0.25, added is
                    // -1.5 and the new gain is 0.5.
                    reader.Gain = gain + added;
                    touched.Add((reader, added));
                }
            }
            catch (Exception ex)
            {
                // An exception partway through only logs a warning. Readers already changed stay
                // in touched, and they are still restored if at least one was changed.
                Mod.Logger.LogWarning($"[{EffectAttribute.IDs[0]}] {ex.Message}");
            }

            if (touched.Count == 0) { retryReason = "Couldn't find the look axes."; return null; }

            return () =>
            {
                foreach (var (reader, added) in touched)
                {
                    // One reader failing to restore does not stop the others from being restored.
                    try { reader.Gain -= added; }
                    catch { }
                }
            };
        }
    }

    /// <summary>Flips the look axes.</summary>
    [Effect("invert_look", 30f, "invert_look", "twitchy", "sluggish_mouse")]
    public class InvertedLook : LookGainEffect
    {
        public InvertedLook(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        protected override float Factor => -1f;
    }

    /// <summary>Makes the aim hair-trigger.</summary>
    [Effect("twitchy", 30f, "invert_look", "twitchy", "sluggish_mouse")]
    public class TwitchyMouse : LookGainEffect
    {
        public TwitchyMouse(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        protected override float Factor => 4f;
    }

    /// <summary>Makes the aim wade.</summary>
    [Effect("sluggish_mouse", 30f, "invert_look", "twitchy", "sluggish_mouse")]
    public class SluggishMouse : LookGainEffect
    {
        public SluggishMouse(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        protected override float Factor => 0.25f;
    }

    /// <summary>Wobbles the roll of the player's camera in a slow sine sway.</summary>
    [Effect("drunk", 20f)]
    public class DuckBeer : DuckEffect
    {
        /// <summary>
        /// This key follows the same "std:" + ID form that TimedDuckEffect builds for its own
        /// cleanup keys.
        /// </summary>
        private const string CLEANUP_KEY = "std:drunk";
        private const float AMPLITUDE = 12f;   // degrees of roll either way
        private const float HZ = 0.35f;        // sway speed

        private CinemachineCamera m_cam;
        private float m_baseDutch;
        /// <summary>
        /// The fraction of one sway cycle completed, kept in [0,1).
        /// </summary>
        private float m_phase;

        public DuckBeer(PriroTiaMod mod, NetworkClient client)
            : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            string blocked = Blocked();
            if (blocked != null) return EffectResponse.Retry(request.id, blocked);
            m_cam = Ducks.PlayerCamera;
            if (m_cam == null) return EffectResponse.Retry(request.id, "The player's camera isn't ready.");

            // The roll is captured once per Start, and Tick sways around this base.
            m_baseDutch = m_cam.Lens.Dutch;
            m_phase = 0;

            // The cleanup captures the camera and the starting roll, not this instance.
            CinemachineCamera cam = m_cam;
            float baseDutch = m_baseDutch;

            EffectCleanup.Register(CLEANUP_KEY, () =>
            {
                if (Ducks.Live(cam) == null) return;
                LensSettings lens = cam.Lens;
                lens.Dutch = baseDutch;
                cam.Lens = lens;
            });
            return Success(request);
        }

        public override EffectResponse Tick(EffectRequest request)
        {
            CinemachineCamera cam = Ducks.Live(m_cam);
            if (cam == null) return null;   // camera gone - let the effect expire quietly

            // At 0.35 Hz a full sway takes about 2.86 s; a DeltaTime of 0.02 advances the phase by
            // 0.007. The roll then swings between base−12 and base+12 degrees.
            m_phase = (m_phase + PriroTiaMod.DeltaTime * HZ) % 1f;
            try
            {
                LensSettings lens = cam.Lens;
                lens.Dutch = m_baseDutch + Mathf.Sin(m_phase * Mathf.PI * 2f) * AMPLITUDE;
                cam.Lens = lens;
            }
            catch { }
            return null;
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            // Completing the key runs the cleanup registered in Start, which puts the starting
            // roll back.
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }
    }
}
