/*
 * Drives the plug-in end to end through StoreTest by writing NUL-ended effect requests to the
 * socket, stepping the store's frames and asserting on the responses and on game state such as
 * money, time scale, camera field of view and lights. Each test relies on StoreTest's constructor
 * restarting the store, so it begins with START_MONEY and no effect running. Responses are matched
 * by request id, so several requests can be in flight at once and arrive in any order.
 */
using System.Linq;
using ConnectorLib.JSON;
using Game;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PriroTia.Tests;

// The plug-in's own jobs: the wire, the game state, timed effects, the restart and the titles.
public class PluginTests : StoreTest
{
    [Fact]
    public void Wire_TakesRequestsHoweverTheBytesArrive()
    {
        var tip = Message(out var tipId, "tip_jar");
        var big = Message(out var bigId, "big_tip");
        var unknown = Message(out var unknownId, "no_such_effect");

        // Two requests in one write, then one split across two.
        Write(tip.Concat(big).ToArray());
        // Cutting at byte 5 puts the boundary inside the JSON text, so the plug-in has to keep the
        // partial bytes until the rest and the NUL arrive.
        Write(unknown[..5]);
        Write(unknown[5..]);

        Assert.Equal(EffectStatus.Success, Await(tipId).status);
        Assert.Equal(EffectStatus.Success, Await(bigId).status);
        Assert.Equal(EffectStatus.Unavailable, Await(unknownId).status);
        // The two successful tips add 300 between them, and the unknown code changes nothing.
        Assert.Equal(Store.START_MONEY + 300, DataTracking.Instance.GetTotalMoney());
    }

    [Fact]
    public void Wire_ConnectsAgainWhenTheServiceComesBack()
    {
        // Reconnect closes the service's end and blocks for up to ten seconds until the plug-in
        // connects again, so this success comes over the new socket.
        Reconnect();

        Assert.Equal(EffectStatus.Success, Run("tip_jar").status);
    }

    [Theory]
    [InlineData("scene", "isn't open")]
    [InlineData("loading", "loading")]
    [InlineData("spawning", "stocked")]
    [InlineData("menu", "paused")]
    [InlineData("cursor", "paused")]
    public void Effect_RetriesWithTheReasonWhileTheStoreIsntReady(string state, string reason)
    {
        var money = DataTracking.Instance;
        switch (state)
        {
            case "scene": SceneManager.LoadScene("Main Menu"); break;
            case "loading": Store.ShowLoadingScreen(); break;
            case "spawning": DucksSpawner.Instance.IsSpawningComplete = false; break;
            case "menu": One<UpgradePanel>().upgradeCanvas.gameObject.SetActive(true); break;
            case "cursor": Cursor.lockState = CursorLockMode.None; break;
        }

        var response = Run("tip_jar");

        Assert.Equal(EffectStatus.Retry, response.status);
        Assert.Contains(reason, response.message);
        // Money still at START_MONEY shows that a retried effect applies nothing.
        Assert.Equal(Store.START_MONEY, money.GetTotalMoney());
    }

    [Theory]
    [InlineData("pickpocket", "broke")]
    [InlineData("duck_radar", "holding a duck")]
    [InlineData("hot_potato", "bomb in hand")]
    public void Effect_RetriesWithItsReasonWhenTheStoreCantTakeIt(string code, string reason)
    {
        switch (code)
        {
            case "pickpocket": DataTracking.Instance.money = 0; break;
            case "duck_radar": One<HoldingSystem>().currentItem = null; break;
            // A first hot_potato that succeeds makes the second request the one that meets the
            // bomb-in-hand reason.
            case "hot_potato": Started("hot_potato"); break;
        }

        var response = Run(code);

        Assert.Equal(EffectStatus.Retry, response.status);
        Assert.Contains(reason, response.message);
    }

    [Fact]
    public void StartedEffect_ShowsItsTitleInTheGame()
    {
        Started("freeze");

        Assert.Equal("Duck Freeze", QuickMessage.cgr().text);
    }

    [Fact]
    public void TimedEffect_LastsItsDurationOnTheUnscaledClock()
    {
        var freeze = Started("freeze");
        Assert.Equal(5000, freeze.timeRemaining);

        // 4 s of the clock is only 0.08 s of game time at freeze's 0.02, and still not enough.
        Store.Step(4f);
        // The last argument compares to three decimal places.
        Assert.Equal(0.02f, Time.timeScale, 3);
        // 4 s plus 1.5 s of unscaled clock passes the 5000 ms duration, while at freeze's 0.02 the
        // same time is only 0.11 s of game time.
        Assert.Equal(EffectStatus.Finished, Expire(freeze, 1.5f).status);
        Assert.Equal(1f, Time.timeScale);
    }

    [Theory]
    [InlineData("freeze", "slow_mo")]
    [InlineData("fisheye", "fisheye")]
    public void Effect_RetriesWhileItOrAConflictingOneRuns(string first, string second)
    {
        var running = Started(first);
        // Captured before the conflicting request, so the asserts below show the retry left both
        // the time scale and the view untouched.
        var scale = Time.timeScale;
        var view = One<CinemachineCamera>().Lens.FieldOfView;

        var response = Run(second);
        Assert.Equal(EffectStatus.Retry, response.status);
        Assert.Contains("still running", response.message);
        Assert.Equal(scale, Time.timeScale);
        Assert.Equal(view, One<CinemachineCamera>().Lens.FieldOfView);

        // After 31 s the first effect's next response is awaited, and Started then asserts that
        // the second one succeeds.
        Expire(running, 31);
        Started(second);
    }

    [Fact]
    public void Expiry_TakesBackOnlyTheEffectsOwnChange()
    {
        var fisheye = Started("fisheye");
        var camera = One<CinemachineCamera>();
        // The player widens the view meanwhile.
        camera.Lens.FieldOfView += 10;

        Expire(fisheye, 31);

        // Expecting 70 means the player's +10 survives the expiry, so only the amount fisheye
        // applied is taken back.
        Assert.Equal(70f, camera.Lens.FieldOfView, 3);
    }

    [Fact]
    public void Restart_UndoesEveryRunningEffect()
    {
        var lights = Started("lights_out");
        var slow = Started("slow_mo");

        Store.ShowLoadingScreen();
        // A single frame after the loading screen is enough for every running effect to report
        // Finished.
        Store.Step(FRAME);

        Assert.Equal(EffectStatus.Finished, Await(lights.id).status);
        Assert.Equal(EffectStatus.Finished, Await(slow.id).status);
        Assert.All(All<Light>(), l => Assert.Equal(1f, l.intensity));
        Assert.Null(Object.FindObjectOfType<UnityEngine.UI.Image>());
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void Restart_WhilePaused_RestoresTheTimeScaleOnlyOnceUnpaused()
    {
        Started("slow_mo");
        Store.Pause(true);
        // The game's pause menu stops time.
        Time.timeScale = 0f;

        Store.ShowLoadingScreen();
        Store.Step(FRAME);
        // The second frame checks that the restart still leaves the scale at 0.5 rather than
        // setting it back to 1 while paused.
        Store.Step(FRAME);
        Assert.Equal(0.5f, Time.timeScale);

        Store.Pause(false);
        Store.Step(FRAME);
        // One frame after unpausing, the time scale is back at 1.
        Assert.Equal(1f, Time.timeScale);
    }
}
