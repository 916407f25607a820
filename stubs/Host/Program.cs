// Stand-in for the game's start: builds the store, makes the plug-in and loads it as BepInEx would,
// then runs frames at about 60 a second and takes the player's actions from standard input.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Game;
using PriroTia;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

const float FRAME = 1f / 60f;
// How long the loading screen shows on a restart.
const int LOADING_FRAMES = 60;

Store.Build();
new PriroTiaMod().Load();
Console.WriteLine("Commands: state, pause, resume, restart, quit.");

var commands = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) commands.Enqueue(line.Trim());
    commands.Enqueue("quit");
}) { IsBackground = true }.Start();

var loadingLeft = 0;
while (true)
{
    var next = DateTime.UtcNow.AddSeconds(FRAME);
    while (commands.TryDequeue(out var command))
    {
        switch (command)
        {
            case "state": PrintState(); break;
            case "pause": Store.Pause(true); break;
            case "resume": Store.Pause(false); break;
            case "restart":
                Store.ShowLoadingScreen();
                loadingLeft = LOADING_FRAMES;
                break;
            case "quit": return;
            case "": break;
            default: Console.WriteLine($"Unknown command \"{command}\". Commands: state, pause, resume, restart, quit."); break;
        }
    }
    Store.Step(FRAME);
    if (loadingLeft > 0 && --loadingLeft == 0) Store.Build();
    var wait = next - DateTime.UtcNow;
    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
}

// What the player would see of the store.
static void PrintState()
{
    var player = Object.FindObjectOfType<FPSController>();
    var holding = Object.FindObjectOfType<HoldingSystem>();
    var inventory = Object.FindObjectOfType<InventorySystem>();
    var camera = Object.FindObjectOfType<CinemachineCamera>();
    var gains = Object.FindObjectOfType<CinemachineInputAxisController>().Controllers.Select(c => $"{c.Name} {c.Input.Gain:0.##}");
    var ducks = Object.FindObjectsOfType<Duck>();
    var loose = ducks.Count(d => !d.IsOnShelf() && d.transform.parent == null);
    var bombs = Object.FindObjectsOfType<Bomb>();
    var tint = Object.FindObjectOfType<Image>();

    Console.WriteLine($"money: ${DataTracking.Instance.GetTotalMoney():0}");
    Console.WriteLine($"ducks: {loose} loose, {DataTracking.Instance.GetTotalDucksOnShelves()} shelved, " +
                      $"in hand: {(holding.currentItem == null ? "nothing" : holding.currentItem.name)}, " +
                      $"inventory {inventory.DucksInventory.Count}/{inventory.inventorySize}");
    Console.WriteLine($"speeds: walk {player.walkSpeed:0.##}, sprint {player.sprintSpeed:0.##}, jump {player.jumpHeight:0.##}, " +
                      $"move axis {player.moveAxisMultiplier:0.##}, throw x{holding.throwForceMultiplier:0.##}");
    Console.WriteLine($"view: field of view {camera.Lens.FieldOfView:0}, roll {camera.Lens.Dutch:0}, look gains: {string.Join(", ", gains)}");
    Console.WriteLine($"time scale: {Time.timeScale:0.##}");
    Console.WriteLine($"lights: {string.Join(", ", Object.FindObjectsOfType<Light>().Select(l => $"{l.intensity:0.##} {l.color}"))}, " +
                      $"ambient {RenderSettings.ambientLight}, tint {(tint == null ? "none" : tint.color.ToString())}");
    Console.WriteLine($"bombs: {bombs.Length} ({bombs.Count(b => b.isLit)} lit, {(holding.bomb == null ? "none" : "one")} in hand)");
}
