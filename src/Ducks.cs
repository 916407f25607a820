/*
 * Static gateway between the script and the game's running objects: it finds components, reads
 * player, inventory, shelf, money and menu state, and moves ducks. Lookups go through Find, which
 * keeps one cached instance per component type in a shared dictionary and polls again once that
 * instance has died. Every value is filtered through Live, so destroyed objects come back as plain
 * null and the ?. and ?? chains stop at them. Player-side accessors return null outside the
 * gameplay scene, and almost every member catches its own exceptions and returns a neutral
 * default. Loose-duck queries combine the registry list, the held duck and inventory pointers,
 * while the actions reparent, wake and reposition duck rigidbodies.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Cinemachine = Unity.Cinemachine;

namespace PriroTia;

// Thin adapter over the game's own managers. Every interaction is wrapped so a failure
// returns a default value instead of crashing.
internal static class Ducks
{
    /// <summary>
    /// Scene name that InGameplayScene compares against; Player, Holding, Inventory and Interaction
    /// return null in any other scene.
    /// </summary>
    public const string GAMEPLAY_SCENE = "Shomalik Chaos 5";

    // The cache outlives destroyed objects, which come back as Null-proxies after each restart.
    // Re-poll (a cheap FindObjectOfType) whenever the cached object is dead.
    private static readonly Dictionary<Type, UnityEngine.Object> m_cache = new();

    /// <summary>
    /// Unity's overloaded != treats a destroyed object as null even though the C# reference still
    /// exists, so this turns such objects into a real null that ?. and ?? respect.
    /// </summary>
    public static T Live<T>(T o) where T : UnityEngine.Object =>
        o != null ? o : null;

    public static T Find<T>() where T : Component
    {
        try
        {
            // A cached entry is reused only while it is still alive; a dead or null entry falls
            // through to a fresh search.
            if (m_cache.TryGetValue(typeof(T), out var cached) && Live(cached) != null)
                return cached.TryCast<T>();
            // Searches inactive objects too, so a disabled panel or system is still found.
            var found = Live(UnityEngine.Object.FindObjectOfType(Il2CppType.Of<T>(), true));
            // A null result is cached as well, but because Live(null) is null the next call
            // searches again.
            m_cache[typeof(T)] = found;
            return found?.TryCast<T>();
        }
        catch { return null; }
    }

    public static List<T> FindAll<T>(bool includeInactive = true) where T : Component
    {
        var list = new List<T>();
        try
        {
            // Not cached, so each call scans the scene again.
            var objs = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<T>(), includeInactive);
            foreach (var o in objs)
            {
                // TryCast yields null for objects that are not really a T, so those are skipped
                // along with dead ones.
                var cast = Live(o)?.TryCast<T>();
                if (cast != null) list.Add(cast);
            }
        }
        catch { }
        // If the scan throws partway, the ducks collected before the failure are still returned.
        return list;
    }

    public static void InvalidateCache() => m_cache.Clear();

    // ----------------------------------------------------------- state

    public static bool InGameplayScene
    {
        get
        {
            try { return SceneManager.GetActiveScene().name == GAMEPLAY_SCENE; }
            catch { return false; }
        }
    }

    public static bool SpawningComplete
    {
        get
        {
            // Reports false while the spawner is missing or destroyed, not only while spawning is
            // unfinished.
            try { return Live(DucksSpawner.Instance)?.IsSpawningComplete ?? false; }
            catch { return false; }
        }
    }

    // The game's own loading screen is the signal that a restart is under way.
    public static bool LoadingScreenShown
    {
        get
        {
            try
            {
                // The loading screen counts as shown only when its root object is alive and active
                // in the hierarchy.
                var lsm = Live(co.cck());
                var root = lsm == null ? null : Live(lsm.loadingScreenRoot);
                return root != null && root.activeInHierarchy;
            }
            catch { return false; }
        }
    }

    public static bool CursorLocked
    {
        get
        {
            // Any lock mode other than None, including Confined, counts as locked.
            try { return Cursor.lockState != CursorLockMode.None; }
            catch { return false; }
        }
    }

    // Visible game menus: the settings panel (settings / controls canvases) and the upgrade shop.
    public static bool MenuOpen
    {
        get
        {
            try
            {
                // Find keeps these panels cached, so this property can be polled every frame.
                var settings = Find<SettingsPanel>();
                if (settings != null)
                {
                    if (CanvasShown(settings.settingsCanvas) || CanvasShown(settings.controlsCanvas))
                        return true;
                }
                var upgrades = Find<UpgradePanel>();
                if (upgrades != null && CanvasShown(upgrades.upgradeCanvas))
                    return true;
                return false;
            }
            catch { return false; }
        }
    }

    private static bool CanvasShown(Canvas canvas)
    {
        try
        {
            var c = Live(canvas);
            // A canvas counts as visible only when the component is enabled and its object is
            // active; either one off hides it.
            return c != null && c.enabled && c.gameObject.activeInHierarchy;
        }
        catch { return false; }
    }

    // Either a menu is up or the cursor got released.
    public static bool Paused => MenuOpen || !CursorLocked;

    public static FPSController Player => InGameplayScene ? Find<FPSController>() : null;

    public static HoldingSystem Holding => InGameplayScene ? Find<HoldingSystem>() : null;

    public static InventorySystem Inventory => InGameplayScene ? Find<InventorySystem>() : null;

    public static InteractionSystem Interaction => InGameplayScene ? Find<InteractionSystem>() : null;

    // --------------------------------------------------------- player

    public static Vector3? PlayerPosition
    {
        get
        {
            try
            {
                var t = Live(Player?.transform);
                return t == null ? null : t.position;
            }
            catch { return null; }
        }
    }

    public static Vector3 PlayerForward
    {
        get
        {
            try
            {
                // Yields a horizontal facing direction taken from the camera rather than from the
                // body.
                var cam = Live(Player?.cameraTransform);
                if (cam == null) return Vector3.forward;
                var f = cam.forward;
                // Dropping the vertical part keeps the result on the ground plane: camera forward
                // (0.6, -0.8, 0) becomes (0.6, 0, 0) and normalizes to (1, 0, 0).
                f.y = 0;
                // Looking almost straight up or down leaves a near-zero vector that cannot be
                // normalized, so world forward is used instead.
                return f.sqrMagnitude < 0.001f ? Vector3.forward : f.normalized;
            }
            catch { return Vector3.forward; }
        }
    }

    public static Cinemachine.CinemachineCamera PlayerCamera
    {
        get
        {
            try
            {
                // Prefers the camera referenced by FOVSettings and falls back to the one on
                // Sprint; Live makes a destroyed first camera fall through to the second.
                return Live(Find<FOVSettings>()?.playerCamera)
                    ?? Live(Find<Sprint>()?.cinemachineCamera);
            }
            catch { return null; }
        }
    }

    public static Duck HeldDuck
    {
        get
        {
            try
            {
                // Reads the holding system's nct object and returns its Duck component, or null
                // when nothing matching is there.
                var go = Live(Holding?.nct);
                return go == null ? null : Live(go.GetComponent<Duck>());
            }
            catch { return null; }
        }
    }

    // ------------------------------------------------------ inventory

    public static int InventorySize => Inventory?.inventorySize ?? 0;

    // `bzk` is the game's method that sets the carry size.
    public static void SetInventorySize(int size)
    {
        var inv = Inventory;
        // Negative sizes are clamped, so -3 is passed as 0.
        if (inv != null) inv.bzk(Math.Max(0, size));
    }

    public static HashSet<IntPtr> InventoryDuckPointers()
    {
        var set = new HashSet<IntPtr>();
        try
        {
            // Ducks are identified by their native Pointer, so membership is checked by the
            // underlying object and not by wrapper reference.
            var list = Inventory?.DucksInventory;
            if (list == null) return set;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                // Null slots are skipped, but entries are not filtered through Live.
                if (d != null) set.Add(d.Pointer);
            }
        }
        catch { }
        return set;
    }

    // ----------------------------------------------------------- ducks

    public static List<Duck> AllDucks()
    {
        var list = new List<Duck>();
        try
        {
            // Reads the registry's list, dropping dead entries; a missing registry gives an empty
            // list.
            var reg = Live(DucksRegistry.Instance);
            var src = reg?.registeredDucks;
            if (src == null) return list;
            for (int i = 0; i < src.Count; i++)
            {
                var d = Live(src[i]);
                if (d != null) list.Add(d);
            }
        }
        catch { }
        return list;
    }

    // A duck is "loose" if it is neither held nor parked in the inventory and not part of a shelf.
    public static List<Duck> LooseDucks()
    {
        var loose = new List<Duck>();
        var inInventory = InventoryDuckPointers();
        // IntPtr.Zero stands for "nothing held" and matches no registered duck's pointer.
        var held = HeldDuck?.Pointer ?? IntPtr.Zero;

        foreach (var d in AllDucks())
        {
            try
            {
                // Each test skips the duck; a duck whose checks throw is dropped alone and the
                // loop continues.
                if (d.Pointer == held) continue;
                if (inInventory.Contains(d.Pointer)) continue;
                if (d.isEndDuck) continue;
                if (!d.gameObject.activeInHierarchy) continue;
                if (d.IsOnShelf()) continue;
                loose.Add(d);
            }
            catch { }
        }
        return loose;
    }

    public static List<Duck> LooseDucksNear(float radius)
    {
        var origin = PlayerPosition;
        // Without a player position there is no origin, so the result is empty.
        if (origin == null) return new List<Duck>();

        var ranked = new List<(Duck d, float dist)>();
        foreach (var d in LooseDucks())
        {
            try
            {
                var dist = Vector3.Distance(d.transform.position, origin.Value);
                // The radius is inclusive; with radius 5, ducks at distances 2, 7 and 4 keep 2 and
                // 4.
                if (dist <= radius) ranked.Add((d, dist));
            }
            catch { }
        }
        // Sorted nearest first, so the example returns the duck at 2 then the one at 4.
        ranked.Sort((a, b) => a.dist.CompareTo(b.dist));
        return ranked.ConvertAll(x => x.d);
    }

    // --------------------------------------------------------- shelves

    public static List<Shelf> Shelves() => FindAll<Shelf>(false);
    /// <summary>
    /// Like Shelves, only active objects are listed.
    /// </summary>
    public static List<ShelfSection> Sections() => FindAll<ShelfSection>(false);

    public static List<Duck> PlacedDucks(ShelfSection section)
    {
        var list = new List<Duck>();
        try
        {
            // Keeps the order given by GetPlacedDucksOrdered while dropping dead entries; a null
            // section throws and yields an empty list.
            var src = section.GetPlacedDucksOrdered();
            if (src == null) return list;
            for (int i = 0; i < src.Count; i++)
            {
                var d = Live(src[i]);
                if (d != null) list.Add(d);
            }
        }
        catch { }
        return list;
    }

    // ----------------------------------------------------- actions

    public static void MakeLoose(Duck duck, Vector3? impulse = null)
    {
        try
        {
            var t = duck.transform;
            // Passing true keeps the duck's world position and rotation when it leaves its parent.
            if (Live(t.parent) != null) t.SetParent(null, true);
            duck.gameObject.SetActive(true);

            // Uses the duck's rb field and falls back to a Rigidbody component when that field is
            // dead.
            var rb = Live(duck.rb) ?? Live(duck.GetComponent<Rigidbody>());
            if (rb != null)
            {
                // Switches the body to simulated physics with gravity and wakes it so it moves
                // this frame; the optional impulse is applied after that.
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.WakeUp();
                if (impulse != null) rb.AddForce(impulse.Value, ForceMode.Impulse);
            }

            var col = Live(duck.GetComponent<Collider>());
            // Only the first Collider returned by GetComponent is re-enabled.
            if (col != null) col.enabled = true;
        }
        catch { }
    }

    public static void Teleport(Duck duck, Vector3 position, Vector3? velocity = null)
    {
        try
        {
            // Freeing the duck first means a shelved or parented duck does not stay attached at
            // its old place.
            MakeLoose(duck);
            var rb = Live(duck.rb) ?? Live(duck.GetComponent<Rigidbody>());
            duck.transform.position = position;
            if (rb != null)
            {
                // Both the transform and the rigidbody position are written so the body starts
                // from the new spot.
                rb.position = position;
                rb.linearVelocity = velocity ?? Vector3.zero;
                // Adds a random spin with magnitude up to 2 while linear velocity defaults to
                // zero.
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 2f;
            }
        }
        catch { }
    }

    public static Rigidbody Body(Duck duck)
    {
        try { return Live(duck.rb) ?? Live(duck.GetComponent<Rigidbody>()); }
        catch { return null; }
    }

    private static int GroundMask
    {
        get
        {
            try
            {
                var player = Player;
                // -1 sets every bit, so with no player the raycast tests all layers.
                return player != null ? player.groundMask.value : -1;
            }
            catch { return -1; }
        }
    }

    // Lets it loose and drops it on whatever floor is under the spot - teleport alone leaves
    // the duck at the coordinate with no floor under it. Falls back to just above the spot's
    // height when there is no floor in reach.
    public static void DropOnFloorNear(Duck duck, Vector3 near, float radius)
    {
        try
        {
            MakeLoose(duck);
            // Picks a random spot within the radius on the horizontal plane around near.
            var off = UnityEngine.Random.insideUnitCircle * radius;
            var top = new Vector3(near.x + off.x, near.y + 1.5f, near.z + off.y);

            Vector3 landing;
            // The ray starts 1.5 above near and is 4 long, so it reaches 2.5 below near; a hit
            // more than 0.6 above near (for example a shelf top at +1.0) is rejected.
            if (Physics.Raycast(top, Vector3.down, out var hit, 4f, GroundMask)
                && hit.point.y <= near.y + 0.6f)
                landing = hit.point + Vector3.up * 0.3f;
            else
                landing = new Vector3(near.x, near.y + 0.3f, near.z);

            var rb = Body(duck);
            duck.transform.position = landing;
            if (rb != null)
            {
                rb.position = landing;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere;
            }
        }
        catch { }
    }

    // ---------------------------------------------------------- money

    public static DataTracking Money => Live(DataTracking.Instance);

    public static float Balance
    {
        get
        {
            // Reports 0 when the tracker is missing, same as an empty balance.
            try { return Money?.GetTotalMoney() ?? 0f; }
            catch { return 0f; }
        }
    }

    // Pushes price changes through the game's updater so the shop labels show them.
    public static void RefreshShopPrices()
    {
        // Does nothing when no price updater can be found.
        try { Find<UpgradePriceUpdater>()?.RefreshAllPrices(); } catch { }
    }

    // QuickMessage is the game's own on-screen message.
    public static void Toast(string message)
    {
        // Calls cgt on the object returned by QuickMessage.cgr, passing the text and an empty
        // nullable float.
        try { Live(QuickMessage.cgr())?.cgt(message, new Il2CppSystem.Nullable<float>()); }
        catch { }
    }

    // One line of diagnostics: where the script thinks the game is.
    public static string Diagnostics
    {
        get
        {
            try
            {
                // Outside the gameplay scene only "menu" is returned and nothing else is read.
                if (!InGameplayScene) return "menu";
                var sp = Find<SettingsPanel>();
                var up = Find<UpgradePanel>();
                var menu = $"set:{Flag(sp?.settingsCanvas)} ctl:{Flag(sp?.controlsCanvas)} upg:{Flag(up?.upgradeCanvas)}";
                // Produces a line such as "spawned:y load:n lock:Locked vis:0 set:-  ... inv:3/5";
                // missing objects show as 0 or "-".
                return $"spawned:{(SpawningComplete ? "y" : "n")} load:{(LoadingScreenShown ? "y" : "n")} " +
                       $"lock:{Cursor.lockState} vis:{(Cursor.visible ? 1 : 0)} {menu} " +
                       $"ducks:{Live(DucksRegistry.Instance)?.GetTotalDucksInGame() ?? 0} " +
                       $"shelved:{Money?.GetTotalDucksOnShelves() ?? 0} ${Balance:0} " +
                       $"inv:{Inventory?.DucksInventory?.Count ?? 0}/{InventorySize}";
            }
            catch (Exception e) { return "diag error: " + e.GetType().Name; }
        }
    }

    private static string Flag(Canvas canvas)
    {
        try
        {
            var c = Live(canvas);
            // Two digits for enabled then active, so "10" is an enabled canvas on an inactive
            // object; "-" means dead and "?" means it threw.
            return c == null ? "-" : (c.enabled ? "1" : "0") + (c.gameObject.activeInHierarchy ? "1" : "0");
        }
        catch { return "?"; }
    }
}
