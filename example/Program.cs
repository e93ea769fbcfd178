// The start command. Does the host's part (loads the mod through the MelonLoader stand-in, loads
// the stand-in main scene and runs frames) and plays a short session as a player would, printing
// the mod's log, the window and the slots after each step.
using System;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using IxraVel;
using MelonLoader;
using UnityEngine;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

// Runs a scripted session against the loaded mod. Each Step runs one action, lets one frame pass,
// then prints the window state, the filtered layout dump and the backpack and rack contents. bag
// and rack are read once here. scene is reassigned in the last step, so Step always reads the
// current scene, but rack keeps the first scene's list. Later steps rely on the stacks placed in
// the first step and on the windows opened before them.
var mod = (Mod)MelonHost.Load(typeof(Mod).Assembly);
var scene = MainScene.Load();
var bag = Mod.Bag.ItemSlots;
var rack = scene.Rack.ItemSlots;
var water = new ItemDefinition { Name = "Water", ID = "water" };
var soil = new ItemDefinition { Name = "soil", ID = "soil" };
var seeds = new ItemDefinition { Name = "Seeds", ID = "seeds" };
var brick = new ItemDefinition { Name = "Brick", ID = "brick" };
var torch = new ItemDefinition { Name = "Torch", ID = "torch", StackLimit = 1 };

Step("Put stacks in the backpack (Seeds in a locked slot), fill the rack and the inventory", () =>
{
    bag[0].SetStoredItem(new ItemInstance(water, 4), false);
    bag[1].SetStoredItem(new ItemInstance(seeds, 3), false);
    bag[1].IsLocked = true;
    bag[2].SetStoredItem(new ItemInstance(soil, 5), false);
    bag[4].SetStoredItem(new ItemInstance(water, 7), false);
    // Eight rack slots get a full stack of ten bricks, which is the default StackLimit. Slot 8
    // gets six water and slot 9 stays empty, so the rack has room only for four more water and one
    // new stack.
    for (int i = 0; i < 8; i++) rack[i].SetStoredItem(new ItemInstance(brick, 10), false);
    rack[8].SetStoredItem(new ItemInstance(water, 6), false);
    // With StackLimit 1, each inventory slot is full with a single torch, so the inventory has no
    // room left for anything.
    foreach (var slot in PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots())
        slot.SetStoredItem(new ItemInstance(torch, 1), false);
});
Step("Press B (Solo)", () => MelonHost.Frame(KeyCode.B));
Step("SORT", () => MainScene.Click("SORT"));
Step("DONE", () => MainScene.Click("DONE"));
Step("Press B with the cursor shown (refused)", () =>
{
    Cursor.visible = true;
    MelonHost.Frame(KeyCode.B);
    Cursor.visible = false;
});
Step("Open the storage rack (Side)", () =>
{
    Singleton<StorageMenu>.Instance.Open("Storage Rack", "", scene.Rack, null);
    MelonHost.Frame();
});
Step("STORE ALL", () => MainScene.Click("STORE ALL"));
Step("TAKE ALL", () => MainScene.Click("TAKE ALL"));
Step("Shift-click the backpack's first stack (to the rack)", () => Singleton<ItemUIManager>.Instance.QuickMove(bag[0]));
// First throws if no rack slot holds an item at this point.
Step("Shift-click that stack in the rack (the inventory is full, so to the backpack)",
    () => Singleton<ItemUIManager>.Instance.QuickMove(rack.First(s => s.ItemInstance != null)));
Step("Close the rack", () => Singleton<StorageMenu>.Instance.Close());
Step("Open the station (Station)", () => { scene.OpenStation(); MelonHost.Frame(); });
Step("Close the station", () => scene.CloseStation());
Step("Load the scene again (Reset), then press B", () =>
{
    // From here on, Step reads the rack and station panel of the new scene. The counts show what
    // is left of the mod's canvases and raycasters before its first frame in that scene.
    scene = MainScene.Load();
    Console.WriteLine("our canvases left: " + UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<Canvas>()).Count(c => c.name == "IxraVelCanvas")
        + ", raycasters registered: " + Singleton<ItemUIManager>.Instance._raycasters.Count);
    MelonHost.Frame(KeyCode.B);
});

// Each step is followed by one frame, in which the mod sees its effect.
void Step(string title, Action act)
{
    Console.WriteLine();
    Console.WriteLine("== " + title);
    act();
    MelonHost.Frame();
    var menu = Singleton<StorageMenu>.Instance;
    Console.WriteLine("window shown: " + mod.Window.IsShown + ", storage menu open: " + menu.IsOpen
        + ", storage window at " + menu.Container.anchoredPosition + " scale " + menu.Container.localScale.x.ToString("F2")
        + ", station panel at " + scene.StationPanel.anchoredPosition);
    // The window's layout as the mod dumps it, without the slots and what is switched off.
    int skipBelow = int.MaxValue;
    foreach (var line in mod.Window.IsShown ? mod.Window.DumpLayout().TrimEnd().Split(Environment.NewLine) : Array.Empty<string>())
    {
        int depth = line.Length - line.TrimStart().Length;
        // depth is the count of leading whitespace. A line at or above the skipped level ends the
        // skip, and if it is switched off or a Slot line, it and every deeper line after it are
        // dropped. For example, a Slot line at depth 4 sets skipBelow to 4. Its children at depth
        // 6 are dropped unchecked, and the next line at depth 4 or less is judged afresh.
        if (depth <= skipBelow) skipBelow = line.Contains("[off]") || line.TrimStart().StartsWith("Slot") ? depth : int.MaxValue;
        if (skipBelow == int.MaxValue) Console.WriteLine("  " + line);
    }
    Console.WriteLine("backpack (" + BagWindow.UsedSlots() + " used): " + Contents(bag));
    Console.WriteLine("rack: " + Contents(scene.Rack.ItemSlots));
}

static string Contents(SlotList slots) => string.Join(", ", slots
    .Select((s, i) => s.ItemInstance == null ? null : i + ":" + s.ItemInstance.Definition.Name + " x" + s.Quantity + (s.IsLocked ? " (locked)" : ""))
    .Where(s => s != null));
