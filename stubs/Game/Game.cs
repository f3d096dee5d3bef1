// Stand-in for the sailing game's own classes (Assembly-CSharp), which cannot be had here: the
// item classes a chart parchment builds on, the prefab directory, mod-data save and load, the
// pause menu and inventory hotkeys (both only log what they would do), the map-table camera, the
// player's pointer and the shop spawner. Only the members Chartroom at Sea and its host use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

/// <summary>The player's look-and-hold pointer.</summary>
public class GoPointer : MonoBehaviour
{
    public PickupableItem heldItem;
    public PickupableItem GetHeldItem() => heldItem;
}

public class GoPointerButton : MonoBehaviour
{
    public GoPointer pointedAtBy;
    public string lookText = "";
    public bool IsLookedAt() => pointedAtBy;
    public virtual void OnAltActivate() { }
    public virtual void UpdateLookText() { }
}

public class PickupableItem : GoPointerButton
{
    public GoPointer held;
}

public class ShipItem : PickupableItem
{
    public bool sold;
    public float amount;
    public SaveablePrefab saveable;

    private void Awake() { saveable = GetComponent<SaveablePrefab>(); }
    // The game readies an item once it is in the world, then runs its late update every frame.
    private void Start() => OnLoad();
    private void LateUpdate()
    {
        ExtraLateUpdate();
        if (IsLookedAt()) UpdateLookText();
    }

    public virtual void OnLoad() { }
    public virtual void ExtraLateUpdate() { }
    public override void UpdateLookText() { lookText = sold ? name : name + " (buy)"; }
    public void OnDestroy() { }
}

public class ShipItemFoldable : ShipItem
{
    public Mesh foldedMesh, unfoldedMesh;
    public Vector3 foldedColSize;
}

public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
    public int instanceId;
    public int currentCrateId;
}

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { Console.WriteLine("[Game] Item directory ready (" + directory.Length + " slots)."); }
}

public static class GameState
{
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static bool inCursorMenu;
}

/// <summary>Moves the mod data between GameState.modData and the "modData" part of the save file.</summary>
public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    public string saveFile = "save.json";

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
        GameState.modData = new Dictionary<string, string>();
        if (!File.Exists(saveFile)) return;
        using (var doc = JsonDocument.Parse(File.ReadAllText(saveFile)))
            if (doc.RootElement.TryGetProperty("modData", out JsonElement data))
                foreach (var entry in data.EnumerateObject()) GameState.modData[entry.Name] = entry.Value.GetString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
        var root = File.Exists(saveFile)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(saveFile))
            : new Dictionary<string, JsonElement>();
        root["modData"] = JsonSerializer.SerializeToElement(GameState.modData);
        File.WriteAllText(saveFile, JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public class StartMenu : MonoBehaviour
{
    public bool menuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        menuOpen = !menuOpen;
        Console.WriteLine(menuOpen ? "[Game] The pause menu opens." : "[Game] The pause menu closes.");
    }
}

public class InventoryHotkeys : MonoBehaviour
{
    public int slot = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        for (int i = 0; i < 5; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
            {
                slot = i;
                Console.WriteLine("[Game] Inventory slot " + (i + 1) + " chosen.");
            }
    }
}

public class MapTableCamera : MonoBehaviour
{
    public static MapTableCamera instance;
    public Camera cam;
    public GameObject currentMap;
    public Transform controllerPointer;
    private void Awake() { instance = this; }
}

public static class Refs
{
    public static bool playerControl = true;
    public static Material mouseCrosshairMaterial;
    public static void SetPlayerControl(bool on) { playerControl = on; }
}

public static class MouseLook
{
    public static bool look = true, lookAndCursor = true;
    public static void ToggleMouseLook(bool on) { look = on; }
    public static void ToggleMouseLookAndCursor(bool on) { lookAndCursor = on; }
}

public class LookUI : MonoBehaviour { }

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    private void Awake() { instance = this; }
    public void PlayParchmentSound() { }
}

public class MouseButtonPointer : MonoBehaviour
{
    public static MouseButtonPointer instance;
    public Transform controllerPointer;
    private void Awake() { instance = this; }
}

public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
}

/// <summary>Puts an unsold copy of its item on display when it starts.</summary>
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public float priceMult = 1f;
    public bool availableAtNight = true;
    public ShipItem spawned;

    private void Start() => Restock();

    /// <summary>Puts a new copy on display; the game does so once the last one is bought.</summary>
    public void Restock()
    {
        if (!itemPrefab) return;
        GameObject item = Instantiate(itemPrefab, null, false);
        item.transform.position = transform.position;
        item.transform.rotation = transform.rotation;
        item.SetActive(true);
        spawned = item.GetComponent<ShipItem>();
        if (spawned) spawned.sold = false;
    }
}

namespace cakeslice
{
    public class Outline : MonoBehaviour { }
}
