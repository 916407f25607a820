// Part of the stand-in game: the store scene as the game builds it, and the frame step that runs it,
// so that the Host and the tests build and run the same store.
using System;
using System.Reflection;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Game
{
    public static class Store
    {
        public const string SCENE = "Shomalik Chaos 5";
        public const float START_MONEY = 100f;

        // Loads the store scene afresh: ready for play, with the ducks spawned and the cursor locked.
        public static void Build()
        {
            SceneManager.LoadScene(SCENE);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            RenderSettings.ambientLight = new Color(0.4f, 0.4f, 0.4f);

            var managers = new GameObject("Managers");
            managers.AddComponent<DucksRegistry>();
            managers.AddComponent<DucksSpawner>().IsSpawningComplete = true;
            managers.AddComponent<DataTracking>().money = START_MONEY;
            managers.AddComponent<UpgradePriceUpdater>();
            managers.AddComponent<QuickMessage>();
            managers.AddComponent<co>().loadingScreenRoot = Hidden<Canvas>("Loading Screen").gameObject;
            var settings = managers.AddComponent<SettingsPanel>();
            settings.settingsCanvas = Hidden<Canvas>("Settings");
            settings.controlsCanvas = Hidden<Canvas>("Controls");
            managers.AddComponent<UpgradePanel>().upgradeCanvas = Hidden<Canvas>("Upgrade Shop");
            managers.AddComponent<PermanentBonusUpgradeManager>().bonuses.AddRange(new[]
            {
                new PermanentBonus { id = "price_up", displayName = "Premium Ducks" },
                new PermanentBonus { id = "fast_hands", displayName = "Fast Hands" },
                new PermanentBonus { id = "big_bag", displayName = "Big Bag" },
            });

            var player = Add<FPSController>("Player", new Vector3(0f, 1f, 0f));
            var camera = Add<CinemachineCamera>("Player Camera", new Vector3(0f, 1.7f, 0f), player.transform);
            camera.Lens.FieldOfView = 60f;
            var axes = camera.gameObject.AddComponent<CinemachineInputAxisController>();
            foreach (var (axis, gain) in new[] { ("Look X (Pan)", 1f), ("Look Y (Tilt)", -1f), ("Zoom", 1f) })
                axes.Controllers.Add(new() { Name = axis, Input = new() { Gain = gain } });
            player.cameraTransform = camera.transform;
            player.groundMask.value = 1;
            player.walkSpeed = 4f;
            player.sprintSpeed = 7f;
            player.jumpHeight = 1.2f;
            player.fallGravityMultiplier = 2.5f;
            player.jumpGravityMultiplier = 1.5f;
            var body = player.gameObject;
            body.AddComponent<PlayerInput>();
            body.AddComponent<InteractionSystem>();
            body.AddComponent<Sprint>().cinemachineCamera = camera;
            body.AddComponent<FOVSettings>().playerCamera = camera;
            body.AddComponent<SensitivitySettings>().cinemachineInputAxisController = axes;
            body.AddComponent<FindSameDuckType>().coolDownDuration = 8f;
            body.AddComponent<CollectDucksAbility>().coolDownDuration = 20f;
            body.AddComponent<FindShelfForDuck>().coolDownDuration = 12f;
            var inventory = body.AddComponent<InventorySystem>();
            inventory.inventorySize = 4;
            var holding = body.AddComponent<HoldingSystem>();

            // Two shelves of two sections each; the auto-shelving is bought for the first only.
            var classic = Shelf(DuckType.Classic, "A", 5f, true);
            Shelf(DuckType.Pirate, "B", -5f, false);

            // Loose ducks on the floor around the player.
            for (var i = 0; i < 6; i++) NewDuck(DuckType.Classic, new Vector3(-4f + i * 1.6f, 0.3f, 3f));
            for (var i = 0; i < 4; i++) NewDuck(DuckType.Pirate, new Vector3(-3f + i * 2f, 0.3f, -3f));
            for (var i = 0; i < 2; i++) NewDuck(DuckType.Ninja, new Vector3(6f, 0.3f, 6f + i));
            // Two on a shelf, one in hand and two in the inventory.
            for (var i = 0; i < 2; i++) classic.AddDuck(NewDuck(DuckType.Classic, Vector3.zero));
            var held = NewDuck(DuckType.Classic, player.transform.position);
            held.transform.SetParent(player.transform, true);
            held.rb.isKinematic = true;
            holding.currentItem = held.gameObject;
            for (var i = 0; i < 2; i++)
            {
                var carried = NewDuck(DuckType.Pirate, player.transform.position);
                carried.transform.SetParent(player.transform, true);
                carried.gameObject.SetActive(false);
                inventory.DucksInventory.Add(carried);
            }

            var bomb = Add<Bomb>("Bomb", new Vector3(3f, 0.3f, 3f));
            bomb.explosionForce = 10f;
            bomb.explosionRadius = 4f;
            bomb.gameObject.AddComponent<Rigidbody>();

            for (var i = -1; i <= 1; i++) Add<Light>("Ceiling Light", new Vector3(0f, 4f, i * 5f));
        }

        public static void ShowLoadingScreen() => co.cck().loadingScreenRoot.SetActive(true);

        // The game's pause: the settings menu opens and the cursor is released.
        public static void Pause(bool paused)
        {
            Object.FindObjectOfType<SettingsPanel>().settingsCanvas.gameObject.SetActive(paused);
            Cursor.lockState = paused ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = paused;
        }

        // One frame of the given length: the clocks move, the player moves, then every live
        // behaviour's Update runs.
        public static void Step(float seconds)
        {
            // This stub doesn't cap a frame's length. Unity clamps deltaTime with
            // Time.maximumDeltaTime, which defaults to a third of a second, but here Step(0.5f)
            // gives a full half second at a time scale of 1.
            Time.unscaledDeltaTime = seconds;
            Time.deltaTime = seconds * Time.timeScale;
            foreach (var player in Object.FindObjectsOfType<FPSController>())
                if (player.enabled) player.Move();
            // Only Update is called here. Unity also calls Start once before a behaviour's first
            // Update, and calls FixedUpdate and LateUpdate, none of which run in this step.
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour == null || !behaviour.enabled) continue;
                try
                {
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                        ?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {e.InnerException}"); }
            }
        }

        private static T Add<T>(string name, Vector3 at, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.transform.SetParent(parent, true);
            return go.AddComponent<T>();
        }

        private static T Hidden<T>(string name) where T : Component
        {
            var component = Add<T>(name, Vector3.zero);
            component.gameObject.SetActive(false);
            return component;
        }

        private static Duck NewDuck(DuckType type, Vector3 at)
        {
            var duck = Add<Duck>($"{type} Duck", at);
            duck.type = type;
            duck.rb = duck.gameObject.AddComponent<Rigidbody>();
            duck.rb.position = at;
            duck.gameObject.AddComponent<Collider>();
            duck.outline = duck.gameObject.AddComponent<Outline>();
            duck.outline.enabled = false;
            duck.outline.selectedColor = new Color(1f, 1f, 1f);
            duck.outline.outlineWidth = 2f;
            DucksRegistry.Instance.registeredDucks.Add(duck);
            return duck;
        }

        // A shelf at x with two sections, and its auto-shelf trigger; returns the first section.
        private static ShelfSection Shelf(DuckType category, string id, float x, bool autoShelf)
        {
            var shelf = Add<Shelf>($"{category} Shelf", new Vector3(x, 0f, 0f));
            shelf.shelfCategory = category;
            for (var i = 1; i <= 2; i++)
            {
                var section = Add<ShelfSection>($"Section {id}{i}", new Vector3(x, 1f, i * 2f - 3f), shelf.transform);
                section.ShelfId = id + i;
                section.acceptedType = category;
                shelf.shelfSections.Add(section);
            }
            shelf.gameObject.AddComponent<AutoShelfTrigger>().isEnabled = autoShelf;
            return shelf.shelfSections[0];
        }
    }
}
