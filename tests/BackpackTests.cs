/*
 * Drives the backpack mod end to end against the game's own types. Each test seeds item slots in
 * the backpack, a storage rack or the player inventory, steps frames through MelonHost, clicks
 * buttons by their label, and then checks slot contents, window state and where things sit on
 * screen. Helpers turn a slot into an "id quantity" string and measure how far the visible slot
 * UIs reach across the screen, so layout is judged by where slots really land.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Xunit;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraVel.Tests;

// Through the mod as the MelonLoader stand-in loads it (once, so Harmony patches once), with a
// new backpack and a freshly loaded main scene for each test.
public class BackpackTests
{
    private static readonly Mod Loaded = (Mod)MelonHost.Load(typeof(Mod).Assembly);
    private static readonly ItemDefinition Water = new ItemDefinition { Name = "Water", ID = "water" };
    private static readonly ItemDefinition Soil = new ItemDefinition { Name = "soil", ID = "soil" };
    private static readonly ItemDefinition Brick = new ItemDefinition { Name = "Brick", ID = "brick" };
    /// <summary>
    /// The same window object is shared by every test, because it comes from the single loaded mod.
    /// </summary>
    private readonly BagWindow _window = Loaded.Window;
    private readonly MainScene _scene;

    /// <summary>
    /// xUnit builds a new instance before each test. Clearing Mod.Bag makes the mod create a fresh
    /// 45-slot backpack, and reloading the scene resets the rack and the station.
    /// </summary>
    public BackpackTests()
    {
        Mod.Bag = null;
        _scene = MainScene.Load();
    }

    private static SlotList Bag => Mod.Bag.ItemSlots;

    private static StorageMenu Menu => Singleton<StorageMenu>.Instance;

    private SlotList Rack => _scene.Rack.ItemSlots;

    /// <summary>
    /// Replaces whatever the slot held with a new stack of the given size.
    /// </summary>
    private static void Put(ItemSlot slot, ItemDefinition item, int quantity) => slot.SetStoredItem(new ItemInstance(item, quantity), false);

    private static void Open()
    {
        // One frame with B pressed toggles the window, then one more frame runs before the test
        // inspects it.
        MelonHost.Frame(KeyCode.B);
        MelonHost.Frame();
    }

    private void OpenRack()
    {
        Menu.Open("Rack", "", _scene.Rack, null);
        MelonHost.Frame();
        MelonHost.Frame();
    }

    /// <summary>
    /// An empty slot reads as "". Otherwise it reads as ID, a space and the count, so "water 10"
    /// means a water stack of ten.
    /// </summary>
    private static string Held(ItemSlot slot) => slot.ItemInstance == null ? "" : slot.ItemInstance.ID + " " + slot.Quantity;

    // How many shown slot UIs hold these slots, and their left and right edges on screen.
    private static (int Count, float Min, float Max) Span(SlotList slots)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0 gives
        // the left edge and index 2 the right edge.
        var corners = new Il2CppStructArray<Vector3>(4);
        var shown = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<ItemSlotUI>()).Cast<ItemSlotUI>()
            .Where(s => s.gameObject.activeInHierarchy && slots.Contains(s.assignedSlot)).ToList();
        // If no slot UI is shown, Count is 0 and Min/Max stay at float.MaxValue/MinValue, which
        // fail any edge comparison.
        float min = float.MaxValue, max = float.MinValue;
        foreach (var s in shown)
        {
            ((RectTransform)s.transform).GetWorldCorners(corners);
            min = Math.Min(min, corners[0].x);
            max = Math.Max(max, corners[2].x);
        }
        return (shown.Count, min, max);
    }

    /// <summary>
    /// Returns null when no active text matches exactly, which is how the tests check that a label
    /// is absent.
    /// </summary>
    private static TextMeshProUGUI Label(string text) => UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TextMeshProUGUI>())
        .Cast<TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.activeInHierarchy && t.text == text);

    [Fact]
    public void Start_PatchesQuickMoveAndTheKeyOpensA45SlotBackpack()
    {
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemUIManager), nameof(ItemUIManager.GetQuickMoveSlots)));
        Assert.Contains(patches.Postfixes, p => p.PatchMethod.Name == nameof(BagWindow.QuickMoveTargets));
        Assert.Equal(45, Bag.Count);

        Open();

        Assert.True(_window.IsShown);
        Assert.NotNull(Label("Backpack"));
        Assert.Equal(45, Span(Bag).Count);
    }

    [Fact]
    public void Solo_IsCentredAndClosesByKeyAndByDone()
    {
        Open();
        var ours = Span(Bag);
        // The midpoint of the bag's slots must be within one pixel of the screen centre. The
        // storage container stays inactive, and STORE ALL cannot be clicked in this mode.
        Assert.Equal(Screen.width / 2f, (ours.Min + ours.Max) / 2f, 1f);
        Assert.False(Menu.Container.gameObject.activeSelf);
        Assert.Throws<InvalidOperationException>(() => MainScene.Click("STORE ALL"));

        MelonHost.Frame(KeyCode.B);
        Assert.False(Menu.IsOpen);
        Assert.False(_window.IsShown);

        Open();
        MainScene.Click("DONE");
        Assert.False(Menu.IsOpen);
        // DONE closes the menu at once, but the window only hides after the next frame.
        MelonHost.Frame();
        Assert.False(_window.IsShown);
    }

    [Theory]
    [InlineData("cursor")]
    [InlineData("phone")]
    [InlineData("clipboard")]
    public void Solo_IsRefusedWhileTheCursorIsShownThePhoneIsOpenOrTheClipboardIsEquipped(string blocker)
    {
        // Exactly one blocker is true in each case and the other two are forced false, so each run
        // tests one condition on its own.
        Cursor.visible = blocker == "cursor";
        PlayerSingleton<Phone>.Instance.IsOpen = blocker == "phone";
        Singleton<ManagementClipboard>.Instance.IsEquipped = blocker == "clipboard";

        Open();

        Assert.False(Menu.IsOpen);
        Assert.False(_window.IsShown);
    }

    [Fact]
    public void Side_SitsRightOfTheStorageOnScreen_IgnoresTheKey_AndPutsTheWindowBack()
    {
        OpenRack();
        var theirs = Span(Rack);
        var ours = Span(Bag);
        // The rack's slots must sit wholly left of the bag's slots, and both must stay on screen.
        // The storage container is shifted to make room, and it goes back to x 0 and scale 1 on
        // close.
        Assert.True(theirs.Min >= 0f && theirs.Max < ours.Min && ours.Max <= Screen.width);
        Assert.NotEqual(0f, Menu.Container.anchoredPosition.x);
        Assert.Throws<InvalidOperationException>(() => MainScene.Click("DONE"));

        // While a storage menu is open beside the bag, B leaves both open.
        MelonHost.Frame(KeyCode.B);
        Assert.True(Menu.IsOpen && _window.IsBeside);

        Menu.Close();
        MelonHost.Frame();
        Assert.False(_window.IsShown);
        Assert.Equal(0f, Menu.Container.anchoredPosition.x);
        Assert.Equal(1f, Menu.Container.localScale.x);
    }

    [Fact]
    public void Station_SitsBesideTheStationSlotsOnScreen_AndTheStationSlidesBack()
    {
        _scene.OpenStation();
        MelonHost.Frame();
        MelonHost.Frame();
        var station = Span(_scene.StationSlots);
        var ours = Span(Bag);
        Assert.Equal(45, ours.Count);
        Assert.True(station.Min >= 0f && station.Max < ours.Min && ours.Max <= Screen.width);
        // The station panel normally rests at x 420. It is slid left while the bag is beside it
        // and must return to exactly 420.
        Assert.True(_scene.StationPanel.anchoredPosition.x < 420f);

        _scene.CloseStation();
        MelonHost.Frame();
        Assert.False(_window.IsShown);
        Assert.Equal(420f, _scene.StationPanel.anchoredPosition.x);
    }

    [Fact]
    public void Sort_OrdersByNameIgnoringCase_MergesStacks_AndLeavesLockedSlots()
    {
        // Slots 1 and 3 are locked and stay put. The movable water 4, soil 5 and water 7 merge
        // into water 11, which splits into 10 and 1. "soil" sorts before "Water" only when case is
        // ignored, so the free slots 0, 2, 4 and 5 get soil 5, water 10, water 1 and empty.
        Put(Bag[0], Water, 4);
        Put(Bag[1], Brick, 3);
        Bag[1].IsLocked = true;
        Put(Bag[2], Soil, 5);
        Put(Bag[3], Brick, 2);
        Bag[3].IsRemovalLocked = true;
        Put(Bag[5], Water, 7);
        Open();

        MainScene.Click("SORT");

        Assert.Equal(new[] { "soil 5", "brick 3", "water 10", "brick 2", "water 1", "" }, Bag.Take(6).Select(Held));
    }

    [Fact]
    public void StoreAll_MovesOnlyWhatFits_AndLeavesLockedStacks()
    {
        // Only Rack[9] has room: water 6 takes 4 from Bag[1], leaving water 3. Soil 3 finds no
        // room, and the locked water 2 is never moved.
        for (int i = 0; i < 9; i++) Put(Rack[i], Brick, 10);
        Put(Rack[9], Water, 6);
        Put(Bag[0], Water, 2);
        Bag[0].IsLocked = true;
        Put(Bag[1], Water, 7);
        Put(Bag[2], Soil, 3);
        OpenRack();

        MainScene.Click("STORE ALL");

        Assert.Equal("water 10", Held(Rack[9]));
        Assert.Equal(new[] { "water 2", "water 3", "soil 3" }, Bag.Take(3).Select(Held));
    }

    [Fact]
    public void TakeAll_MovesTheStorageIntoTheBackpack()
    {
        // Brick 10 goes to the first empty bag slot. Water 3 first tops Bag[0] up from 9 to 10,
        // and the remaining 2 go to the next empty slot.
        Put(Rack[0], Brick, 10);
        Put(Rack[1], Water, 3);
        Put(Bag[0], Water, 9);
        OpenRack();

        MainScene.Click("TAKE ALL");

        Assert.All(Rack, s => Assert.Null(s.ItemInstance));
        Assert.Equal(new[] { "water 10", "brick 10", "water 2" }, Bag.Take(3).Select(Held));
    }

    [Fact]
    public void QuickMove_GoesFromBackpackToStorage_AndFromStorageToTheBackpackOnlyWhenTheInventoryIsFull()
    {
        var uim = Singleton<ItemUIManager>.Instance;
        var inventory = PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots();
        Put(Bag[0], Water, 5);
        Put(Bag[1], Water, 3);
        OpenRack();

        uim.QuickMove(Bag[0]);
        Assert.Equal(new[] { "", "water 5" }, new[] { Held(Bag[0]), Held(Rack[0]) });

        // While the inventory still has room, a storage stack goes there, and the backpack's water
        // 3 is not merged into.
        uim.QuickMove(Rack[0]);
        Assert.Equal(new[] { "water 5", "water 3" }, new[] { Held(inventory[0]), Held(Bag[1]) });

        // With every other inventory slot holding a full brick stack and slot 0 holding water,
        // bricks have no inventory room, so brick 4 falls through to the first empty backpack
        // slot.
        for (int i = 1; i < inventory.Count; i++) Put(inventory[i], Brick, 10);
        Put(Rack[0], Brick, 4);
        uim.QuickMove(Rack[0]);
        Assert.Equal("brick 4", Held(Bag[0]));
    }

    [Fact]
    public void Label_CountsUsedSlots_AndTurnsReddishWhenFull()
    {
        for (int i = 0; i < 44; i++) Put(Bag[i], Water, 1);
        Open();
        // At 44 of 45 slots the label stays greenish. At 45 it turns to full red with green below
        // 0.6.
        Assert.True(Label("44 / 45").color.g > 0.8f);

        Put(Bag[44], Water, 1);
        MelonHost.Frame();
        Assert.Equal(1f, Label("45 / 45").color.r);
        Assert.True(Label("45 / 45").color.g < 0.6f);
    }

    [Fact]
    public void SceneChange_UnregistersAndDropsTheWindow_WhichIsRebuiltOnTheNextShow()
    {
        Open();
        // Opening registers exactly one raycaster with ItemUIManager. The captured list must be
        // emptied by the scene load and refilled with a new raycaster once the window is rebuilt.
        var raycasters = Singleton<ItemUIManager>.Instance._raycasters;
        var first = raycasters.Single();

        MainScene.Load();

        Assert.False(_window.IsShown);
        Assert.Empty(raycasters);
        Assert.Null(Label("Backpack"));
        Open();
        Assert.Equal(45, Span(Bag).Count);
        Assert.NotSame(first, raycasters.Single());
    }

    [Fact]
    public void DiagnosticCalls_OpenCloseDumpAndCount()
    {
        // Before the window is first shown, the layout dump reports "(not built)".
        Assert.Equal("(not built)", _window.DumpLayout());
        Put(Bag[3], Water, 2);

        _window.TestOpenSolo();
        MelonHost.Frame();
        Assert.True(_window.IsShown);
        Assert.StartsWith("mode=Solo", _window.DumpLayout());
        Assert.Contains("text='1 / 45'", _window.DumpLayout());
        Assert.Equal(1, BagWindow.UsedSlots());

        _window.TestClose();
        MelonHost.Frame();
        Assert.False(_window.IsShown);
    }

    [Fact]
    public void Room_SkipsLockedAndAddLockedSlots_CountsWhatStacksLack_AndTakesALimitOfAtLeastOne()
    {
        var slots = new SlotList { new ItemSlot(), new ItemSlot { IsLocked = true }, new ItemSlot { IsAddLocked = true }, new ItemSlot(), new ItemSlot() };
        Put(slots[3], Water, 7);
        Put(slots[4], Soil, 2);
        // The empty slot adds a full stack of 10 and the water slot adds 10 − 7 = 3. The locked
        // slot, the add-locked slot and the soil stack add nothing.
        Assert.Equal(10 + 3, BagWindow.RoomIn(slots, new ItemInstance(Water, 1)));

        var loose = new ItemDefinition { Name = "Loose", ID = "loose", StackLimit = 0 };
        // A stack limit of 0 is treated as 1, so the single empty slot adds 1 and the total is 1.
        Assert.Equal(1, BagWindow.RoomIn(slots, new ItemInstance(loose, 1)));
    }
}
