// Stand-in for the duck-store game's own classes, under the names the plug-in calls them by, the
// game's short (obfuscated) names included. Fields hold values and each method does the plain thing
// its name says, with no physics, rendering or sound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public enum DuckType { Classic, Pirate, Ninja }

public class Duck : MonoBehaviour
{
    public DuckType type;
    public bool isEndDuck;
    public Vector3 initialScale = new(1f, 1f, 1f);
    public Rigidbody rb;
    public Outline outline;
    // How often it has quacked.
    public int quacks;
    // The section it sits on, if any.
    internal ShelfSection m_section;

    public DuckType GetDuckType() => type;
    public bool IsOnShelf() => m_section != null;
    public void ForceQuack() => quacks++;
    public void ResetScaleImmediate() => transform.localScale = initialScale;
}

public class Outline : MonoBehaviour
{
    public Color selectedColor;
    public float outlineWidth;
}

public class DucksRegistry : MonoBehaviour
{
    public static DucksRegistry Instance { get; private set; }

    public Il2CppSystem.Collections.Generic.List<Duck> registeredDucks = new();

    private void Awake() => Instance = this;

    public int GetTotalDucksInGame() => registeredDucks.Count(d => d != null);
}

public class DucksSpawner : MonoBehaviour
{
    // The store's floor runs this far each way from its middle.
    private const float HALF_WIDTH = 10f;

    public static DucksSpawner Instance { get; private set; }

    public bool IsSpawningComplete;

    private void Awake() => Instance = this;

    // Every duck lying on the floor (on no shelf and in no hand) goes to a new spot on it.
    public void RelocateFloorDucks()
    {
        foreach (var duck in DucksRegistry.Instance.registeredDucks)
        {
            if (duck == null || !duck.gameObject.activeInHierarchy || duck.IsOnShelf() || duck.transform.parent != null) continue;
            duck.transform.position = new Vector3(Random.Range(-HALF_WIDTH, HALF_WIDTH), 0.3f, Random.Range(-HALF_WIDTH, HALF_WIDTH));
        }
    }
}

public class Shelf : MonoBehaviour
{
    public DuckType shelfCategory;
    public Il2CppSystem.Collections.Generic.List<ShelfSection> shelfSections = new();
}

public class ShelfSection : MonoBehaviour
{
    public string ShelfId;
    public DuckType acceptedType;
    public int capacity = 4;
    private readonly List<Duck> m_placed = new();

    public bool AllowInteraction { get; private set; } = true;

    public void SetAllowInteraction(bool allow) => AllowInteraction = allow;

    public Il2CppSystem.Collections.Generic.List<Duck> GetPlacedDucksOrdered()
    {
        var list = new Il2CppSystem.Collections.Generic.List<Duck>();
        list.AddRange(m_placed);
        return list;
    }

    public bool IsShelfFull() => m_placed.Count >= capacity;
    public bool IsCorrectDuck(Duck duck) => duck.GetDuckType() == acceptedType;
    public bool CanAcceptDuck(Duck duck) => AllowInteraction && !IsShelfFull() && !duck.IsOnShelf();

    public void AddDuck(Duck duck)
    {
        m_placed.Add(duck);
        duck.m_section = this;
        duck.transform.SetParent(transform, true);
        // The ducks stand in a row along the section, a quarter of a unit apart.
        duck.transform.position = transform.position + new Vector3(0f, 0f, 0.25f * m_placed.Count);
        if (duck.rb != null) duck.rb.isKinematic = true;
    }

    public void RemoveDuck(Duck duck)
    {
        if (m_placed.Remove(duck)) duck.m_section = null;
    }

    // A bounce of the section that shows where ducks went; nothing is drawn here.
    public void PunchScale() { }
}

public class AutoShelfTrigger : MonoBehaviour
{
    public bool isEnabled;

    public void SetEnabled(bool enabled) => isEnabled = enabled;
}

public class FPSController : MonoBehaviour
{
    // Degrees a second at full look input.
    private const float TURN_SPEED = 90f;

    public Transform cameraTransform;
    public LayerMask groundMask;
    public float walkSpeed;
    public float sprintSpeed;
    public float jumpHeight;
    public float fallGravityMultiplier;
    public float jumpGravityMultiplier;
    public float moveAxisMultiplier = 1f;
    // The player's keys and mouse: forward input and sideways look input, each -1 to 1.
    public float moveInput;
    public float turnInput;
    // The frame's heading: degrees the view turns this frame.
    public float ndt;

    // A native call in the game, so it is never inlined and a patch on it always takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move()
    {
        var input = GetComponent<PlayerInput>();
        var live = input == null || input.inputIsActive;
        ndt = live ? turnInput * TURN_SPEED * Time.deltaTime : 0f;
        if (live) transform.position += cameraTransform.forward * (moveInput * walkSpeed * moveAxisMultiplier * Time.deltaTime);
    }

    // Later in the frame the view turns by the frame's heading, about the vertical.
    private void Update()
    {
        var f = cameraTransform.forward;
        var (sin, cos) = MathF.SinCos(ndt * Mathf.Deg2Rad);
        cameraTransform.forward = new Vector3(f.x * cos + f.z * sin, f.y, f.z * cos - f.x * sin);
    }
}

public class HoldingSystem : MonoBehaviour
{
    // Speed of a throw at multiplier 1.
    private const float THROW_SPEED = 8f;

    // What is in hand.
    public GameObject currentItem;
    // A bomb in hand.
    public Bomb bomb;
    public float throwForceMultiplier = 1f;
    // Where the hand was about to put its item.
    public Vector3? destination;

    // The game's short names for the item and the bomb in hand.
    public GameObject nct => currentItem;
    public Bomb ncu => bomb;

    public void ThrowBomb()
    {
        Throw(bomb.gameObject);
        bomb = null;
    }

    // The item goes, and the next duck of the inventory comes into hand.
    public void ThrowObject()
    {
        Throw(currentItem);
        currentItem = null;
        var inventory = GetComponent<InventorySystem>().DucksInventory;
        if (inventory.Count == 0) return;
        var next = inventory[0];
        inventory.RemoveAt(0);
        next.gameObject.SetActive(true);
        currentItem = next.gameObject;
    }

    public void ClearDestinationData() => destination = null;

    private void Throw(GameObject item)
    {
        item.transform.SetParent(null, true);
        var body = item.GetComponent<Rigidbody>();
        if (body == null) return;
        body.isKinematic = false;
        body.linearVelocity = GetComponent<FPSController>().cameraTransform.forward * (THROW_SPEED * throwForceMultiplier);
    }
}

public class InventorySystem : MonoBehaviour
{
    public int inventorySize;
    public Il2CppSystem.Collections.Generic.List<Duck> DucksInventory = new();

    // The game's short name for setting the carry size.
    public void bzk(int size) => inventorySize = size;
}

public class InteractionSystem : MonoBehaviour { }

public class Bomb : MonoBehaviour
{
    public float explosionForce;
    public float explosionRadius;
    public bool isLit;

    // Picked up: the bomb goes into the hand.
    public void LeftClickInteract(HoldingSystem holding)
    {
        holding.bomb = this;
        transform.SetParent(holding.transform, true);
        var body = GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = true;
    }

    // A native call in the game, so a patch on it always takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightFuse() => isLit = true;
}

public class DataTracking : MonoBehaviour
{
    public static DataTracking Instance { get; private set; }

    public float money;

    private void Awake() => Instance = this;

    public float GetTotalMoney() => money;
    public void AddMoney(float amount) => money += amount;
    public void SubtractMoney(float amount) => money -= amount;

    public int GetTotalDucksOnShelves() =>
        Object.FindObjectsOfType<ShelfSection>(true).Sum(s => s.GetPlacedDucksOrdered().Count);
}

// The shop's price labels are not drawn here, so there is nothing to refresh.
public class UpgradePriceUpdater : MonoBehaviour
{
    public void RefreshAllPrices() { }
}

public class QuickMessage : MonoBehaviour
{
    private static QuickMessage m_instance;

    // The message on screen.
    public string text;

    private void Awake() => m_instance = this;

    // The game's short names: the instance, and showing a message.
    public static QuickMessage cgr() => m_instance;

    public void cgt(string message, Il2CppSystem.Nullable<float> duration)
    {
        text = message;
        Console.WriteLine($"[QuickMessage] {message}");
    }
}

// The game's loading-screen manager, under its short name.
#pragma warning disable CS8981
public class co : MonoBehaviour
{
    private static co m_instance;

    public GameObject loadingScreenRoot;

    private void Awake() => m_instance = this;

    public static co cck() => m_instance;
}

public class SettingsPanel : MonoBehaviour
{
    public Canvas settingsCanvas;
    public Canvas controlsCanvas;
}

public class UpgradePanel : MonoBehaviour
{
    public Canvas upgradeCanvas;
}

public class FOVSettings : MonoBehaviour
{
    public CinemachineCamera playerCamera;
}

public class Sprint : MonoBehaviour
{
    public CinemachineCamera cinemachineCamera;
}

public class SensitivitySettings : MonoBehaviour
{
    public CinemachineInputAxisController cinemachineInputAxisController;
}

// The player's abilities, each usable again once its cooldown has passed.
public abstract class DuckAbility : MonoBehaviour
{
    // Seconds.
    public float coolDownDuration;
}

public class FindSameDuckType : DuckAbility { }

public class CollectDucksAbility : DuckAbility { }

public class FindShelfForDuck : DuckAbility { }

public class PermanentBonus
{
    public string id;
    public string displayName;
}

// The arcade machine that grants the store its permanent bonus.
public class PermanentBonusUpgradeManager : MonoBehaviour
{
    public List<PermanentBonus> bonuses = new();
    public PermanentBonus current;

    public PermanentBonus Roll() => current = bonuses.Count == 0 ? null : bonuses[Random.Range(0, bonuses.Count)];
}
