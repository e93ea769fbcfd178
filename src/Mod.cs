using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Items;

[assembly: MelonInfo(typeof(IxraVel.Mod), "IxraVel", "1.0.0", "IxraVel")]

namespace IxraVel;

// The start: patches quick move, makes the backpack once the game scene is loaded and hands
// every frame's key press to the window.
public class Mod : MelonMod
{
    private const string GameScene = "Main";

    internal static MelonLogger.Instance Log;
    internal static StorageEntity Bag;

    internal BagWindow Window { get; } = new BagWindow();

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        HarmonyInstance.Patch(AccessTools.Method(typeof(ItemUIManager), nameof(ItemUIManager.GetQuickMoveSlots)),
            postfix: new HarmonyMethod(typeof(BagWindow), nameof(BagWindow.QuickMoveTargets)));
        Log.Msg("Loaded. B opens the backpack.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        Window.Reset();
        if (sceneName != GameScene || Bag != null) return;
        // Kept across scene loads, so the backpack is made only once.
        var go = new GameObject("IxraVelBackpack");
        Object.DontDestroyOnLoad(go);
        Bag = go.AddComponent<StorageEntity>();
        for (int i = 0; i < 45; i++) Bag.ItemSlots.Add(new ItemSlot());
        Log.Msg("Backpack made (" + Bag.ItemSlots.Count + " slots).");
    }

    public override void OnUpdate()
    {
        Window.Tick(Input.GetKeyDown(KeyCode.B));
    }
}
