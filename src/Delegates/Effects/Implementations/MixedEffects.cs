using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using UnityEngine;
using UnityEngine.InputSystem;
#pragma warning disable CS0436

namespace PriroTia.Delegates.Effects.Implementations
{
    // -- things glow -------------------------------------------------------

    /// <summary>Recolours the outlines of the targeted ducks for the duration and restores each
    /// outline's previous colour, width and enabled state on expiry. A duck without an Outline
    /// component is skipped rather than given one.</summary>
    public abstract class OutlineEffect : TimedDuckEffect
    {
        protected OutlineEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected abstract IEnumerable<Duck> Targets();
        protected abstract Color ColourFor(Duck duck);
        protected virtual int Limit => 200;

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;

            var touched = new List<(Outline outline, bool wasEnabled, Color colour, float width)>();
            foreach (var duck in Targets())
            {
                // Checked before adding, so at most Limit outlines change per activation (200
                // here, 400 for the radar); later ducks are left alone.
                if (touched.Count >= Limit) break;
                // A duck that throws is skipped on its own; the rest of the loop carries on.
                try
                {
                    // Prefers the duck's stored outline and falls back to a component lookup; a
                    // duck with neither is skipped, and no Outline is added.
                    var outline = Ducks.Live(duck.outline) ?? Ducks.Live(duck.GetComponent<Outline>());
                    if (outline == null) continue;

                    // Recorded before any write, so if a later write throws, this duck is still
                    // restored on expiry.
                    touched.Add((outline, outline.enabled, outline.selectedColor, outline.outlineWidth));
                    outline.selectedColor = ColourFor(duck);
                    outline.outlineWidth = 6f;
                    outline.enabled = true;
                }
                catch { }
            }

            // With nothing changed there is nothing to undo, so no revert action is returned and
            // only the reason is set.
            if (touched.Count == 0)
            {
                retryReason = NoTargetsReason;
                return null;
            }
            Note($"outlined {touched.Count} ducks");

            return () =>
            {
                foreach (var (outline, wasEnabled, colour, width) in touched)
                {
                    try
                    {
                        // Outlines destroyed during the effect are skipped; the survivors get
                        // their own saved colour, width and enabled state back.
                        if (Ducks.Live(outline) == null) continue;
                        outline.selectedColor = colour;
                        outline.outlineWidth = width;
                        outline.enabled = wasEnabled;
                    }
                    catch { }
                }
            };
        }

        protected virtual string NoTargetsReason => "There are no loose ducks near the player.";
    }

    /// <summary>Every loose duck near the player lights up in its own random rainbow colour.</summary>
    [Effect("rainbow_ducks", duration: 30)]
    public class RainbowDucks : OutlineEffect
    {
        public RainbowDucks(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override IEnumerable<Duck> Targets() => Ducks.LooseDucksNear(35f);
        /// <summary>
        /// Each duck draws its own random hue at full saturation and brightness, so two ducks
        /// rarely share a colour.
        /// </summary>
        protected override Color ColourFor(Duck duck) => Color.HSVToRGB(UnityEngine.Random.value, 1f, 1f);
    }

    /// <summary>Takes the kind of the duck the player is holding and outlines every loose duck
    /// of that kind in green. Needs a duck in the player's hand.</summary>
    [Effect("duck_radar", duration: 20)]
    public class DuckRadar : OutlineEffect
    {
        private DuckType m_type;

        public DuckRadar(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override IEnumerable<Duck> Targets()
        {
            var held = Ducks.HeldDuck;
            // With empty hands the target list is empty, so Apply reports NoTargetsReason, which
            // checks HeldDuck again to choose the message.
            if (held == null) return Array.Empty<Duck>();
            m_type = held.GetDuckType();

            // Copied into a local so the filter compares against this call's kind.
            var type = m_type;
            return Ducks.LooseDucks().FindAll(d =>
            {
                // A duck whose kind can't be read is left out instead of ending the search.
                try { return d.GetDuckType() == type; }
                catch { return false; }
            });
        }

        protected override Color ColourFor(Duck duck) => new Color(0.2f, 1f, 0.4f);
        protected override int Limit => 400;

        protected override string NoTargetsReason =>
            Ducks.HeldDuck == null ? "The player needs to be holding a duck." : "No other duck of that kind is loose in the store.";
    }

    // -- the register and the prices -----------------------------------------

    /// <summary>Money in or out of the till. Taking money is capped at the current balance,
    /// so the balance never goes negative.</summary>
    public abstract class MoneyEffect : DuckEffect
    {
        protected MoneyEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        /// <summary>Dollars to add (negative to take).</summary>
        protected abstract float Amount { get; }

        public override EffectResponse Start(EffectRequest request)
        {
            if (Blocked() is string blocked) return EffectResponse.Retry(request.id, blocked);

            var money = Ducks.Money;
            if (money == null) return EffectResponse.Retry(request.id, "The till isn't open yet.");

            var before = Ducks.Balance;
            float applied;
            if (Amount < 0f)
            {
                // Taking money from a zero or negative balance is retried rather than pushing the
                // balance further down.
                if (before <= 0f) return EffectResponse.Retry(request.id, "The player is already broke.");
                // Takes whichever is smaller, the amount or the balance. With $30 in the till,
                // Pickpocket gives applied = -Min(50, 30) = -30, so $30 is subtracted and the
                // toast shows "-$30".
                applied = -Math.Min(-Amount, before);
                money.SubtractMoney(-applied);
            }
            else
            {
                applied = Amount;
                money.AddMoney(applied);
            }

            // Prices are refreshed after every change of balance, in either direction.
            Ducks.RefreshShopPrices();
            Ducks.Toast(applied >= 0 ? $"+${applied:0} from PriroTia!" : $"-${-applied:0} - pickpocketed!");
            // Signed format, e.g. "-30 -> $0" or "+250 -> $400".
            Note($"{applied:+0;-0} -> ${Ducks.Balance:0}");
            return Success(request);
        }
    }

    [Effect("tip_jar")]
    public class TipJar : MoneyEffect
    {
        public TipJar(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override float Amount => 50f;
    }

    [Effect("big_tip")]
    public class BigSpender : MoneyEffect
    {
        public BigSpender(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override float Amount => 250f;
    }

    [Effect("pickpocket")]
    public class Pickpocket : MoneyEffect
    {
        public Pickpocket(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override float Amount => -50f;
    }

    /// <summary>Takes $250 out of the till, or everything there is if that is less.</summary>
    [Effect("robbery")]
    public class RegisterRobbery : MoneyEffect
    {
        public RegisterRobbery(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override float Amount => -250f;
    }

    /// <summary>Re-rolls the permanent bonus through the arcade machine's own roll, then
    /// refreshes the shop prices.</summary>
    [Effect("lucky_roll")]
    public class LuckyRoll : DuckEffect
    {
        public LuckyRoll(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        public override EffectResponse Start(EffectRequest request)
        {
            if (Blocked() is string blocked) return EffectResponse.Retry(request.id, blocked);

            var machine = Ducks.Find<PermanentBonusUpgradeManager>();
            if (machine == null)
                return EffectResponse.Retry(request.id, "The arcade machine isn't in the store right now.");

            try
            {
                var won = machine.Roll();
                // A null result is logged as "nothing"; the effect still succeeds.
                Note("rolled: " + (won != null ? (won.displayName ?? won.id ?? "a bonus") : "nothing"));
                Ducks.RefreshShopPrices();
                return Success(request);
            }
            catch (Exception e)
            {
                Mod.Logger.LogError($"[lucky_roll] {e}");
                return EffectResponse.Failure(request.id, "The machine jammed - see the BepInEx log.");
            }
        }
    }

    // -- the footwork ------------------------------------------------------

    /// <summary>Scales fields of the player controller by a factor and takes exactly that
    /// change back off on expiry.</summary>
    public abstract class ControllerScaleEffect : TimedDuckEffect
    {
        protected ControllerScaleEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        /// <summary>Getter, setter and the factor each field is multiplied by.</summary>
        protected abstract IEnumerable<(Func<FPSController,float> get, Action<FPSController,float> set, float factor)> Fields { get; }

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            var player = Ducks.Player;
            if (player == null) { retryReason = "The player isn't in the store right now."; return null; }

            var applied = new List<(Action<FPSController, float> set, Func<FPSController, float> get, float delta)>();
            foreach (var (get, set, factor) in Fields)
            {
                var before = get(player);
                // With walkSpeed 4 and factor 1.7, delta = 6.8 - 4 = 2.8, and expiry subtracts
                // 2.8. Any other change made meanwhile is kept.
                var delta = before * factor - before; // stored as a difference so the revert subtracts it back
                set(player, before + delta);
                applied.Add((set, get, delta));
            }

            return () =>
            {
                // If the controller is gone by expiry, nothing is reverted.
                if (Ducks.Live(player) == null) return;
                foreach (var (set, get, delta) in applied)
                {
                    // One field failing to revert doesn't stop the others.
                    try { set(player, get(player) - delta); } catch { }
                }
            };
        }
    }

    /// <summary>Walk and sprint speed up by 70%.</summary>
    [Effect("sugar_rush", 30, new[] { "sugar_rush", "molasses" })]
    public class SugarRush : ControllerScaleEffect
    {
        public SugarRush(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override IEnumerable<(Func<FPSController,float> get, Action<FPSController,float> set, float factor)> Fields => new[]{
            (new Func<FPSController,float>(p => p.walkSpeed),          new Action<FPSController,float>((p,v) => p.walkSpeed=v),   1.7f),
            (new Func<FPSController,float>(p => p.sprintSpeed),        new Action<FPSController,float>((p,v) => p.sprintSpeed=v), 1.7f)
        };
    }

    /// <summary>Walk and sprint speed halved.</summary>
    [Effect("molasses", 30, new[] { "sugar_rush", "molasses" })]
    public class Molasses : ControllerScaleEffect
    {
        public Molasses(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override IEnumerable<(Func<FPSController,float> get, Action<FPSController,float> set, float factor)> Fields => new[]{
            (new Func<FPSController,float>(p => p.walkSpeed),          new Action<FPSController,float>((p,v) => p.walkSpeed=v),    0.5f),
            (new Func<FPSController,float>(p => p.sprintSpeed),        new Action<FPSController,float>((p,v) => p.sprintSpeed=v), 0.5f)
        };
    }

    /// <summary>Moon boots: jump height tripled, fall gravity multiplier down to 40% and jump
    /// gravity multiplier down to 50%.</summary>
    [Effect("moon_boots", 30, new[] { "moon_boots", "lead_boots" })]
    public class MoonBoots : ControllerScaleEffect
    {
        public MoonBoots(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        protected override IEnumerable<(Func<FPSController,float> get, Action<FPSController,float> set, float factor)> Fields => new[]{
            (new Func<FPSController,float>(p => p.jumpHeight),             new Action<FPSController,float>((p,v) => p.jumpHeight=v),             3f),
            (new Func<FPSController,float>(p => p.fallGravityMultiplier),  new Action<FPSController,float>((p,v) => p.fallGravityMultiplier=v), 0.4f),
            (new Func<FPSController,float>(p => p.jumpGravityMultiplier),  new Action<FPSController,float>((p,v) => p.jumpGravityMultiplier=v), 0.5f)
        };
    }

    /// <summary>Lead boots: jump height set to zero for the duration.</summary>
    [Effect("lead_boots", 30, new[] { "moon_boots", "lead_boots" })]
    public class LeadBoots : ControllerScaleEffect
    {
        public LeadBoots(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}
        // Factor 0 gives delta = -before. With jumpHeight 2, delta is -2 and the height becomes 0.
        // Expiry computes 0 - (-2) = 2, so the height comes back even though the scaled value was
        // zero.
        protected override IEnumerable<(Func<FPSController,float> get, Action<FPSController,float> set, float factor)> Fields => new[]{
            (new Func<FPSController,float>(p => p.jumpHeight), new Action<FPSController,float>((p,v) => p.jumpHeight=v), 0f)
        };
    }

    /// <summary>Everything the player is holding goes flying: the bomb first, if there is one,
    /// then the held item, one throw at a time, until the hands are empty.</summary>
    [Effect("butterfingers")]
    public class Butterfingers : DuckEffect
    {
        public Butterfingers(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        public override EffectResponse Start(EffectRequest request)
        {
            if (Blocked() is string blocked) return EffectResponse.Retry(request.id, blocked);
            var holding = Ducks.Holding;
            if (holding == null) return EffectResponse.Retry(request.id, "The player isn't in the store right now.");

            int thrown = 0;
            try
            {
                // The bomb goes first and counts as one throw.
                if (Ducks.Live(holding.bomb) != null) { holding.ThrowBomb();  thrown++; }
                // Bounded at InventorySize + 2 throws, so the loop ends even if currentItem never
                // empties.
                for (int i = 0, count = Ducks.InventorySize + 2; i < count; i++)
                {
                    if (Ducks.Live(holding.currentItem) == null) break;   // slot empty -> nothing left to throw
                    holding.ThrowObject(); thrown++;
                    holding.ClearDestinationData();
                }
            }
            catch (Exception e) { Mod.Logger.LogWarning($"[butterfingers] stopped after {thrown}: {e.Message}"); }

            // Only a run that threw nothing is retried. A throw that fails part way still succeeds
            // with the count reached so far.
            if (thrown == 0) return EffectResponse.Retry(request.id, "The player isn't holding anything.");
            Note($"threw {thrown} things");
            return Success(request);
        }
    }

    /// <summary>Bigger pockets - 10 more inventory slots for a minute, taken back on expiry
    /// (never below one slot).</summary>
    [Effect("deep_pockets", 60, new[] { "deep_pockets", "shrunk_pockets" })]
    public class DeepPockets : TimedDuckEffect
    {
        public DeepPockets(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            if (Ducks.Inventory == null) { retryReason = "The player isn't in the store right now."; return null; }

            Ducks.SetInventorySize(Ducks.InventorySize + 10);
            // Size 4 becomes 14, then 14 - 10 = 4 again on expiry. If the size has shrunk
            // meanwhile, the floor of one slot applies.
            return () => Ducks.SetInventorySize(Math.Max(1, Ducks.InventorySize - 10));
        }
    }

    /// <summary>Tiny pockets - shrink to a single slot for the duration; the slots taken away
    /// are given back on expiry.</summary>
    [Effect("shrunk_pockets", 30, new[] { "deep_pockets", "shrunk_pockets" })]
    public class ShrunkPockets : TimedDuckEffect
    {
        public ShrunkPockets(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            if (Ducks.Inventory == null) { retryReason = "The player isn't in the store right now."; return null; }

            var before = Ducks.InventorySize;
            // At one slot or fewer there is nothing to take, so the request is retried.
            if (before <= 1) { retryReason = "The player's pockets are already tiny."; return null; }

            // Size 5 gives delta = -4, and the size is set to 1. Expiry computes size - (-4), so 1
            // becomes 5 again, and slots gained in the meantime are kept.
            var delta = 1 - before;
            Ducks.SetInventorySize(1);
            return () => Ducks.SetInventorySize(Math.Max(1, Ducks.InventorySize - delta));
        }
    }

    /// <summary>Base for a fixed multiplier on HoldingSystem.throwForceMultiplier, with exactly
    /// the applied change taken back off on expiry. If the HoldingSystem is gone by then, the
    /// revert is skipped.</summary>
    public abstract class ThrowForceEffect : TimedDuckEffect
    {
        protected ThrowForceEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        /// <summary>Multiplier applied to the throw force.</summary>
        protected abstract float Factor { get; }

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            var holding = Ducks.Holding;
            if (holding == null) { retryReason = "The player isn't in the store right now."; return null; }

            var before = holding.throwForceMultiplier;
            // With multiplier 1 and factor 0.2, delta = -0.8, the multiplier becomes 0.2, and
            // expiry adds 0.8 back.
            var delta = before * Factor - before;            // stored as a difference so the revert subtracts it back
            holding.throwForceMultiplier = before + delta;

            return () => { if (Ducks.Live(holding) != null) holding.throwForceMultiplier -= delta; };
        }
    }

    /// <summary>3x throw force.</summary>
    [Effect("cannon_arm", 30, new[] { "cannon_arm", "noodle_arm" })]
    public class CannonArm : ThrowForceEffect
    {
        public CannonArm(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override float Factor => 3f;
    }

    /// <summary>0.2x throw force - ducks drop near your feet instead of flying far.</summary>
    [Effect("noodle_arm", 30, new[] { "cannon_arm", "noodle_arm" })]
    public class NoodleArm : ThrowForceEffect
    {
        public NoodleArm(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override float Factor => 0.2f;
    }

    // -- the slapstick -------------------------------------------------------

    /// <summary>Freezes the player for a few seconds by deactivating their PlayerInput, and
    /// activates it again on expiry if it is still alive.</summary>
    [Effect("statue", duration: 8)]
    public class Statue : TimedDuckEffect
    {
        public Statue(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            var input = Ducks.Find<PlayerInput>();
            // Already inactive input is retried, so that expiry doesn't switch on controls that
            // were off before the effect.
            if (input == null || !input.inputIsActive)
            {
                retryReason = "The player's controls aren't live right now.";
                return null;
            }

            input.DeactivateInput();
            return () =>
            {
                try { if (Ducks.Live(input) != null) input.ActivateInput(); }
                catch { }
            };
        }
    }

    /// <summary>Reverses the player's movement for 30 seconds by negating the controller's
    /// move axis multiplier, and negates it back on expiry.</summary>
    [Effect("reverse_controls", duration: 30)]
    public class ReverseControls : TimedDuckEffect
    {
        /// <summary>
        /// True only between Apply and expiry of this effect.
        /// </summary>
        internal static bool Active;

        public ReverseControls(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        protected override Action Apply(EffectRequest request, out string retryReason)
        {
            retryReason = null;
            var player = Ducks.Player;
            if (player == null) { retryReason = "The player isn't in the store right now."; return null; }

            Active = true;
            // Negating twice restores the original multiplier, so expiry uses the same negation. A
            // multiplier of zero is left unchanged.
            try { player.moveAxisMultiplier = -player.moveAxisMultiplier; } catch { }
            return () =>
            {
                Active = false;
                try { if (Ducks.Live(player) != null) player.moveAxisMultiplier = -player.moveAxisMultiplier; } catch { }
            };
        }
    }

    // -- restocking ------------------------------------------------------

    /// <summary>Shelf fairy: picks unfilled shelf sections at random and fills the first one
    /// that has matching loose ducks on the floor.</summary>
    [Effect("fill_shelf")]
    public class ShelfFairy : DuckEffect
    {
        public ShelfFairy(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        public override EffectResponse Start(EffectRequest request)
        {
            if (Blocked() is string blocked) return EffectResponse.Retry(request.id, blocked);

            var ducks = Ducks.LooseDucks();
            var sections = Shelving.Unfilled();
            // Each picked section is removed, so every section is tried at most once and the loop
            // ends.
            while (sections.Count > 0)
            {
                var section = Shelving.Pick(sections);
                sections.Remove(section);

                // int.MaxValue puts no cap on how many ducks one section takes.
                var placed = Shelving.Fill(section, ducks, int.MaxValue);
                if (placed <= 0) continue;   // none of these ducks match this section - try a shelf that does

                Note($"filled {section.ShelfId} with {placed} ducks");
                // The scale punch is only visual. The ducks are already placed, so a failure here
                // doesn't change the result.
                try { section.PunchScale(); } catch { }
                return Success(request);
            }
            return EffectResponse.Retry(request.id, "No shelf has matching ducks left on the floor.");
        }
    }

    /// <summary>Aisle restock: picks shelves at random and fills every section of the first
    /// shelf that has matching loose ducks on the floor.</summary>
    [Effect("fill_category")]
    public class AisleRestock : DuckEffect
    {
        public AisleRestock(PriroTiaMod mod, NetworkClient client) : base(mod, client) {}

        public override EffectResponse Start(EffectRequest request)
        {
            if (Blocked() is string blocked) return EffectResponse.Retry(request.id, blocked);

            var ducks = Ducks.LooseDucks();
            var shelves = Ducks.Shelves();
            while (shelves.Count > 0)
            {
                var shelf = Shelving.Pick(shelves);
                shelves.Remove(shelf);

                // Counts across all sections of the shelf, so a shelf counts as restocked if any
                // one section took a duck.
                int placed = 0;
                foreach (var section in Shelving.SectionsOf(shelf))
                    placed += Shelving.Fill(section, ducks, int.MaxValue);
                if (placed <= 0) continue;   // nothing on the floor for this category - next shelf

                Note($"restocked {shelf.shelfCategory} with {placed} ducks");
                try { foreach (var section in Shelving.SectionsOf(shelf)) section.PunchScale(); } catch { }
                return Success(request);
            }
            return EffectResponse.Retry(request.id, "No category has matching ducks left on the floor.");
        }
    }
}
