// Stand-in for the game's main scene (a scene file of the game, not rebuilt here): builds in code
// the parts the mod meets on a 1920 x 1080 screen: the HUD with the hotbar bound to the player's
// inventory, the storage menu's window, the item manager, the phone, the clipboard, a storage
// rack, and a station on its own canvas. Click stands in for the player's mouse on a button.
using System;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne;

public class MainScene
{
    private readonly GameObject _station;

    private MainScene()
    {
        Cursor.visible = false;
        var inventory = new GameObject("Player").AddComponent<PlayerInventory>();
        new GameObject("Phone").AddComponent<Phone>();
        new GameObject("Clipboard").AddComponent<ManagementClipboard>();

        var hud = Root("HUD", 0);
        hud.gameObject.AddComponent<HUD>().canvas = hud;
        for (int i = 0; i < 8; i++)
        {
            var slot = new ItemSlot();
            inventory.GetAllInventorySlots().Add(slot);
            SlotUI(hud.transform, -315f + i * 90f, -480f, 80f).AssignSlot(slot);
        }

        // The item manager outlives scene loads, as the mod's Reset expects; quick move starts off.
        if (Singleton<ItemUIManager>.Instance == null)
        {
            var items = Root("ItemUI", 20);
            UnityEngine.Object.DontDestroyOnLoad(items.gameObject);
            items.gameObject.AddComponent<ItemUIManager>().Canvas = items;
        }
        Singleton<ItemUIManager>.Instance.DisableQuickMove();

        var menuCanvas = Root("StorageMenu", 10);
        var menu = menuCanvas.gameObject.AddComponent<StorageMenu>();
        menu.Canvas = menuCanvas;
        menu.Container = Part("Container", menuCanvas.transform, 0f, 0f, 1100f, 800f);
        menu.TitleLabel = Text("Title", menu.Container, 0f, 360f, 32f);
        menu.SubtitleLabel = Text("Subtitle", menu.Container, 0f, 320f, 20f);
        menu.SlotContainer = Part("Slots", menu.Container, 0f, 0f, 660f, 520f);
        menu.SlotGridLayout = menu.SlotContainer.gameObject.AddComponent<GridLayoutGroup>();
        menu.SlotGridLayout.cellSize = new Vector2(120f, 120f);
        menu.SlotGridLayout.spacing = new Vector2(10f, 10f);
        menu.SlotsUIs = new ItemSlotUI[20];
        for (int i = 0; i < menu.SlotsUIs.Length; i++) menu.SlotsUIs[i] = SlotUI(menu.SlotContainer, 0f, 0f, 120f);
        menu.CloseButtonContainer = Part("Close", menu.Container, 0f, -340f, 200f, 60f);
        ButtonPart("Button", menu.CloseButtonContainer, 0f, "CLOSE");
        menu.Container.gameObject.SetActive(false);

        Rack = new GameObject("Storage Rack").AddComponent<StorageEntity>();
        for (int i = 0; i < 10; i++) Rack.ItemSlots.Add(new ItemSlot());

        var station = Root("StationCanvas", 5);
        StationPanel = Part("Panel", station.transform, 420f, 0f, 320f, 440f);
        StationPanel.gameObject.AddComponent<Graphic>();
        Text("Label", StationPanel, 0f, 180f, 28f).text = "Station";
        for (int i = 0; i < 4; i++)
        {
            var slot = new ItemSlot();
            StationSlots.Add(slot);
            SlotUI(StationPanel, i % 2 == 0 ? -65f : 65f, i < 2 ? 65f : -65f, 120f).AssignSlot(slot);
        }
        ButtonPart("Begin", StationPanel, -170f, "BEGIN");
        _station = station.gameObject;
        _station.SetActive(false);
    }

    public StorageEntity Rack { get; }

    public SlotList StationSlots { get; } = new SlotList();

    public RectTransform StationPanel { get; }

    public static MainScene Load()
    {
        MainScene scene = null;
        // The build callback and every mod's OnSceneWasLoaded run before Load returns, whereas a
        // scene loaded with Unity's SceneManager.LoadScene finishes loading only on a later frame.
        MelonHost.LoadScene(1, "Main", () => scene = new MainScene());
        return scene;
    }

    // Shows the station's canvas with quick move on between the inventory and its slots.
    public void OpenStation()
    {
        _station.SetActive(true);
        Singleton<ItemUIManager>.Instance.EnableQuickMove(PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots(), StationSlots);
    }

    public void CloseStation()
    {
        _station.SetActive(false);
        Singleton<ItemUIManager>.Instance.DisableQuickMove();
    }

    public static void Click(string label)
    {
        foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Button>()))
        {
            var button = (Button)o;
            if (button.gameObject.activeInHierarchy && button.GetComponentInChildren<TextMeshProUGUI>(true)?.text == label)
            {
                // Invoking onClick directly skips what a real mouse click needs, so a button that
                // another canvas covers, or that is set not interactable, still fires here.
                button.onClick.Invoke();
                return;
            }
        }
        throw new InvalidOperationException("No " + label + " button is shown.");
    }

    private static Canvas Root(string name, int sortingOrder)
    {
        var go = new GameObject(name);
        var canvas = go.AddComponent<Canvas>();
        canvas.sortingOrder = sortingOrder;
        go.AddComponent<CanvasScaler>();
        return canvas;
    }

    private static RectTransform Part(string name, Transform parent, float x, float y, float width, float height)
    {
        var rt = (RectTransform)new GameObject(name).transform;
        rt.MoveUnder(parent);
        rt.localPosition = new Vector3(x, y, 0f);
        rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, float x, float y, float fontSize)
    {
        var label = Part(name, parent, x, y, 400f, fontSize * 1.5f).gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        return label;
    }

    private static void ButtonPart(string name, Transform parent, float y, string label)
    {
        var rt = Part(name, parent, 0f, y, 160f, 44f);
        rt.gameObject.AddComponent<Button>().targetGraphic = rt.gameObject.AddComponent<Graphic>();
        Text("Label", rt, 0f, 0f, 24f).text = label;
    }

    private static ItemSlotUI SlotUI(Transform parent, float x, float y, float size)
    {
        var rt = Part("Slot", parent, x, y, size, size);
        var ui = rt.gameObject.AddComponent<ItemSlotUI>();
        ui.ItemContainer = Part("Item", rt, 0f, 0f, size, size);
        ui.FilterButton = Part("Filter", rt, size / 3f, size / 3f, 24f, 24f).gameObject.AddComponent<Button>();
        return ui;
    }
}
