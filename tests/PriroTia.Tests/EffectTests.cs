/*
 * Checks every effect code by starting it through the StoreTest helpers and reading what changed
 * in the store. Timed codes come from the TIMED table, which pairs each code with a reader of one
 * store value and the value expected while the effect runs. For each of them the theory reads the
 * value, starts the code, compares, then expires it and expects the first value back. The other
 * tests start a one-shot or ticking code and check the store afterwards: shelf contents, floor
 * positions, velocities, the till, the bombs and the camera. One test patches Bomb.LightFuse
 * through Harmony so that bomb_ring must report Failure, and it removes the patch again however
 * the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectorLib.JSON;
using Game;
using HarmonyLib;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace PriroTia.Tests;

// Every effect code, each asserting its change in the store.
public class EffectTests : StoreTest
{
    private static FPSController Player => One<FPSController>();
    private static HoldingSystem Holding => One<HoldingSystem>();
    private static LensSettings Lens => One<CinemachineCamera>().Lens;
    /// <summary>
    /// Reads only the first controller, which Store.Build adds as Look X (Pan) with a gain of 1, so
    /// invert_look, twitchy and sluggish_mouse are all checked on that one axis.
    /// </summary>
    private static float LookGain => One<CinemachineInputAxisController>().Controllers[0].Input.Gain;
    // The tint's opacity, 0 while none shows.
    private static float Tint => Object.FindObjectOfType<Image>()?.color.a ?? 0f;

    // For each timed effect: what it changes in the store, and the value while it runs.
    private static readonly Dictionary<string, (Func<float> read, float during)> TIMED = new()
    {
        ["lock_shelves"] = (() => All<ShelfSection>().Count(s => s.AllowInteraction), 0),
        ["zero_g"] = (() => LooseDucks.Count(d => d.rb.useGravity), 0),
        ["giant_ducks"] = (() => LooseDucks[0].transform.localScale.x, 2),
        ["tiny_ducks"] = (() => LooseDucks[0].transform.localScale.x, 0.5f),
        ["rainbow_ducks"] = (() => All<Outline>().Count(o => o.enabled && o.outlineWidth == 6), 12),
        ["duck_radar"] = (() => All<Outline>().Count(o => o.enabled && o.GetComponent<Duck>().type == DuckType.Classic), 6),
        ["sugar_rush"] = (() => Player.walkSpeed, 6.8f),
        ["molasses"] = (() => Player.sprintSpeed, 3.5f),
        ["moon_boots"] = (() => Player.jumpHeight, 3.6f),
        ["lead_boots"] = (() => Player.jumpHeight, 0),
        ["deep_pockets"] = (() => One<InventorySystem>().inventorySize, 14),
        ["shrunk_pockets"] = (() => One<InventorySystem>().inventorySize, 1),
        ["cannon_arm"] = (() => Holding.throwForceMultiplier, 3),
        ["noodle_arm"] = (() => Holding.throwForceMultiplier, 0.2f),
        ["statue"] = (() => One<PlayerInput>().inputIsActive ? 1 : 0, 0),
        ["reverse_controls"] = (() => Player.moveAxisMultiplier, -1),
        ["fisheye"] = (() => Lens.FieldOfView, 95),
        ["tunnel_vision"] = (() => Lens.FieldOfView, 35),
        ["invert_look"] = (() => LookGain, -1),
        ["twitchy"] = (() => LookGain, 4),
        ["sluggish_mouse"] = (() => LookGain, 0.25f),
        ["overclock"] = (() => One<FindShelfForDuck>().coolDownDuration, 3),
        ["rusty"] = (() => One<CollectDucksAbility>().coolDownDuration, 60),
        ["auto_shelf_party"] = (() => All<AutoShelfTrigger>().Count(t => t.isEnabled), 2),
        ["auto_shelf_off"] = (() => All<AutoShelfTrigger>().Count(t => t.isEnabled), 0),
        ["mega_bombs"] = (() => One<Bomb>().explosionRadius, 12),
        ["slow_mo"] = (() => Time.timeScale, 0.5f),
        ["fast_forward"] = (() => Time.timeScale, 2),
        ["freeze"] = (() => Time.timeScale, 0.02f),
        ["lights_out"] = (() => One<Light>().intensity, 0.05f),
        ["disco"] = (() => Tint, 0.35f),
    };

    /// <summary>
    /// Each expected value in TIMED is set against what Store.Build lays out. For example,
    /// sugar_rush expects 6.8 against a walk speed of 4, and rusty expects 60 against a cooldown of
    /// 20. auto_shelf_party expects 2 for both shelves, though only the first starts enabled.
    /// rainbow_ducks expects 12 for the 6 Classic, 4 Pirate and 2 Ninja ducks that Build puts on
    /// the floor.
    /// </summary>
    public static TheoryData<string> TimedCodes => new(TIMED.Keys);

    [Theory]
    [MemberData(nameof(TimedCodes))]
    public void TimedEffect_ChangesTheStoreUntilItExpires(string code)
    {
        var (read, during) = TIMED[code];
        var before = read();

        var started = Started(code);
        // The last argument is a precision of 3 decimal places, so float results such as 6.8 or
        // 0.02 match despite rounding.
        Assert.Equal(during, read(), 3);

        // timeRemaining is divided by 1000 as milliseconds, so an effect with 30000 left is run on
        // for 31 seconds, one past its end, and must then report Finished.
        Assert.Equal(EffectStatus.Finished, Expire(started, started.timeRemaining / 1000f + 1).status);
        // Expiry must bring back the exact value read before the start, not merely move away from
        // the effect's value.
        Assert.Equal(before, read(), 3);
    }

    [Theory]
    [InlineData("drunk")]
    [InlineData("disco")]
    public void TickingEffect_MovesEveryFrameAndSettlesBack(string code)
    {
        // drunk shows in the camera's roll, and disco shows in the green channel of the first
        // light found.
        Func<float> read = code == "drunk" ? () => Lens.Dutch : () => One<Light>().color.g;
        var before = read();

        var started = Started(code);
        var first = read();
        // Half a second of frames must move the value away from where the start left it, so a
        // change made only once at the start fails here.
        Store.Step(0.5f);
        Assert.NotEqual(first, read());

        // The second argument is in seconds, as in the timed test above, and afterwards the roll
        // or colour must be back at its starting value.
        Expire(started, 30);
        Assert.Equal(before, read(), 3);
    }

    [Fact]
    public void AutoShelfParty_ShelvesNearbyDucksAsTimePasses()
    {
        Started("auto_shelf_party");
        var before = Shelved;

        Store.Step(0.4f);

        // The bound fails both when nothing more is shelved after 0.4 seconds and when more than
        // five ducks land on shelves in that time.
        Assert.InRange(Shelved, before + 1, before + 5);
    }

    [Theory]
    [InlineData("fill_shelf")]
    [InlineData("fill_category")]
    [InlineData("place_one")]
    public void Restocking_PutsDucksOnSectionsOfTheirKind(string code)
    {
        var before = Shelved;

        Started(code);

        Assert.True(Shelved > before);
        // Every duck on every section, including the two Classic ducks Build puts on section A1,
        // must pass that section's own IsCorrectDuck check.
        Assert.All(All<ShelfSection>(), s => Assert.All(s.GetPlacedDucksOrdered(), d => Assert.True(s.IsCorrectDuck(d))));
    }

    [Theory]
    [InlineData("empty_nearby")]
    [InlineData("empty_category")]
    [InlineData("empty_all")]
    [InlineData("throw_shelf_duck")]
    public void Unshelving_DropsShelvedDucksOnTheFloor(string code)
    {
        var shelved = All<ShelfSection>().SelectMany(s => s.GetPlacedDucksOrdered()).ToList();

        Started(code);

        var dropped = shelved.Where(d => !d.IsOnShelf()).ToList();
        Assert.NotEmpty(dropped);
        Assert.All(dropped, d => Assert.Contains(d, LooseDucks));
        // The height band from 0 to 1 lies between the floor and the sections, which Build places
        // at a height of 1.
        Assert.All(dropped, d => Assert.InRange(d.transform.position.y, 0f, 1f));
    }

    /// <summary>
    /// ahead is the z of the target spot relative to the player, who stands at x = 0, z = 0. spread
    /// is the largest horizontal distance a duck may be from that spot, and low and high bound its
    /// height. So duck_rain must gather ducks within 3 of the player at heights from 7 to 13, and
    /// duck_pile within 1.5 of a spot 2.5 along z at heights from 1.5 to 2.2.
    /// </summary>
    [Theory]
    [InlineData("duck_rain", 0f, 3f, 7f, 13f)]
    [InlineData("duck_pile", 2.5f, 1.5f, 1.5f, 2.2f)]
    public void DuckDrop_GathersTheLooseDucksAboveASpot(string code, float ahead, float spread, float low, float high)
    {
        Started(code);

        Assert.All(LooseDucks, d =>
        {
            var p = d.transform.position;
            Assert.InRange(MathF.Sqrt(p.x * p.x + (p.z - ahead) * (p.z - ahead)), 0f, spread);
            Assert.InRange(p.y, low, high);
        });
    }

    [Fact]
    public void DuckScatter_MovesTheFloorDucks()
    {
        var before = LooseDucks.Select(d => d.transform.position).ToList();

        Started("duck_scatter");

        // The positions are compared one by one, so the test passes as soon as any one loose duck
        // has moved.
        Assert.NotEqual(before, LooseDucks.Select(d => d.transform.position));
    }

    [Fact]
    public void DuckMagnet_FlingsTheLooseDucksAtThePlayer()
    {
        Started("duck_magnet");

        var player = Player.transform.position;
        Assert.All(LooseDucks, d =>
        {
            var to = player - d.transform.position;
            var v = d.rb.linearVelocity;
            // Only the horizontal part is checked: a positive dot product in x and z means the
            // duck heads toward the player, whatever its vertical speed.
            Assert.True(v.x * to.x + v.z * to.z > 0);
        });
    }

    [Fact]
    public void QuackAttack_MakesTheDucksQuack()
    {
        Started("quack_attack");

        // The total over every duck must equal the number of loose ducks, one quack per loose duck
        // on average.
        Assert.Equal(LooseDucks.Length, All<Duck>().Sum(d => d.quacks));
    }

    [Fact]
    public void Butterfingers_ThrowsEverythingInHand()
    {
        // These are the ducks parented to the player: in the store Build makes, the one in hand
        // and the two hidden in the inventory.
        var carried = All<Duck>().Where(d => d.transform.parent == Player.transform).ToList();

        Started("butterfingers");

        Assert.Null(Holding.currentItem);
        Assert.Empty(One<InventorySystem>().DucksInventory);
        // Each of them must leave with some speed, so the inventory ducks have to be thrown, not
        // just dropped from the list.
        Assert.All(carried, d => Assert.True(d.rb.linearVelocity.magnitude > 0));
    }

    /// <summary>
    /// Build starts the till at 100, so tip_jar and big_tip must end 50 and 250 above it,
    /// pickpocket 50 below it, and robbery at 0.
    /// </summary>
    [Theory]
    [InlineData("tip_jar", 150)]
    [InlineData("big_tip", 350)]
    [InlineData("pickpocket", 50)]
    [InlineData("robbery", 0)]
    public void MoneyEffect_ChangesTheTillButNeverBelowZero(string code, float balance)
    {
        Started(code);

        Assert.Equal(balance, DataTracking.Instance.GetTotalMoney());
    }

    [Fact]
    public void LuckyRoll_RollsTheArcadeMachine()
    {
        Started("lucky_roll");

        Assert.NotNull(One<PermanentBonusUpgradeManager>().current);
    }

    [Theory]
    [InlineData("bomb_delivery", 1)]
    [InlineData("bomb_ring", 6)]
    public void BombEffect_LightsLooseCopiesAroundThePlayer(string code, int copies)
    {
        Started(code);

        var lit = All<Bomb>().Where(b => b.isLit).ToList();
        Assert.Equal(copies, lit.Count);
        Assert.All(lit, b => Assert.InRange(Vector3.Distance(b.transform.position, Player.transform.position), 0f, 4f));
        Assert.All(lit, b => Assert.False(b.GetComponent<Rigidbody>().isKinematic));
    }

    // Copies that spawn but won't light are already in the store: a retry would only add a ring.
    [Fact]
    public void RingOfFire_FailsWhenNoFuseLights()
    {
        // Harmony patches hold for the whole process, so the id lets the finally block remove only
        // this test's patch and leave the fuse working for the other tests.
        var harmony = new Harmony("PriroTia.Tests.fuse");
        // The prefix throws before LightFuse's own body runs, so every fuse the effect tries to
        // light fails.
        harmony.Patch(AccessTools.Method(typeof(Bomb), nameof(Bomb.LightFuse)), prefix: new HarmonyMethod(typeof(EffectTests), nameof(WetFuse)));
        try
        {
            Assert.Equal(EffectStatus.Failure, Run("bomb_ring").status);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    /// <summary>
    /// It is declared bool to fit a Harmony prefix, but it always throws instead of returning.
    /// </summary>
    private static bool WetFuse() => throw new InvalidOperationException("The fuse won't light.");

    [Fact]
    public void HotPotato_PutsABombCopyInHand()
    {
        Started("hot_potato");

        // There must be two bombs: the one Build places and the copy now held.
        Assert.Equal(2, All<Bomb>().Length);
        Assert.NotNull(Holding.bomb);
    }

    [Fact]
    public void ReverseControls_WalksAndTurnsThePlayerTheOtherWay()
    {
        Started("reverse_controls");
        var player = Player;
        // With move and turn inputs of 1, the reversed axis must carry the player toward negative
        // z and swing the camera's forward toward negative x over the half-second step.
        player.moveInput = 1;
        player.turnInput = 1;
        var start = player.transform.position;

        Store.Step(0.5f);

        Assert.True(player.transform.position.z < start.z);
        Assert.True(player.cameraTransform.forward.x < 0);
    }
}
