// Stand-in for the game's own classes (the Il2CppScheduleOne.* interop assemblies, which can't be
// had here): singletons, items and slots, the storage menu, the item manager's quick move, the
// HUD, the phone, the clipboard, the player's inventory and storage entities. Only what the mod
// calls, plus the quick move a shift-click runs.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Items;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.DevUtilities
{
    // The newest one made is the instance.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        protected Singleton() { Instance = (T)this; }

        public static T Instance { get; private set; }
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        protected PlayerSingleton() { Instance = (T)this; }

        public static T Instance { get; private set; }
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class ItemDefinition
    {
        public string Name;
        public string ID;
        public int StackLimit = 10;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public interface IItemSlotOwner
    {
        SlotList ItemSlots { get; }
    }

    public class ItemInstance
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition { get; }

        public string ID => Definition.ID;

        public int StackLimit => Definition.StackLimit;

        public int Quantity { get; set; }

        public ItemInstance GetCopy(int quantity) => new ItemInstance(Definition, quantity);

        public bool CanStackWith(ItemInstance other, bool checkQuantities) =>
            other != null && other.ID == ID && (!checkQuantities || Quantity + other.Quantity <= StackLimit);
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance { get; private set; }

        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        public bool IsLocked { get; set; }

        public bool IsAddLocked { get; set; }

        public bool IsRemovalLocked { get; set; }

        public void SetStoredItem(ItemInstance instance, bool internalCall) => ItemInstance = instance;

        public void ClearStoredInstance(bool internalCall) => ItemInstance = null;

        public void ChangeQuantity(int change, bool internalCall)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }

        // Fills matching stacks first, then empty slots; locked and add-locked slots take nothing.
        // What goes in is taken off item's quantity; true when all of it went in.
        public static bool TryInsertItemIntoSet(SlotList set, ItemInstance item)
        {
            int limit = Math.Max(1, item.StackLimit);
            foreach (bool empty in new[] { false, true })
                foreach (var s in set)
                {
                    if (item.Quantity <= 0 || s.IsLocked || s.IsAddLocked || (s.ItemInstance == null) != empty) continue;
                    if (!empty && !s.ItemInstance.CanStackWith(item, false)) continue;
                    int n = Math.Min(item.Quantity, limit - s.Quantity);
                    if (n <= 0) continue;
                    if (empty) s.SetStoredItem(item.GetCopy(n), false);
                    else s.ChangeQuantity(n, false);
                    item.Quantity -= n;
                }
            return item.Quantity <= 0;
        }
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour, IItemSlotOwner
    {
        public SlotList ItemSlots { get; } = new SlotList();
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        private readonly SlotList _slots = new SlotList();

        public SlotList GetAllInventorySlots() => _slots;
    }
}

namespace Il2CppScheduleOne.Tools
{
    public class ManagementClipboard : Singleton<ManagementClipboard>
    {
        public bool IsEquipped { get; set; }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen { get; set; }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class HUD : Singleton<HUD>
    {
        public Canvas canvas;
    }

    public class ItemSlotUI : MonoBehaviour
    {
        public RectTransform ItemContainer;
        public Button FilterButton;
        public ItemSlot assignedSlot;
        public GameObject _ItemUI_k__BackingField;

        public void AssignSlot(ItemSlot slot) => assignedSlot = slot;

        public void ClearSlot() => assignedSlot = null;
    }

    public class StorageMenu : Singleton<StorageMenu>
    {
        public Canvas Canvas;
        public RectTransform Container, SlotContainer, CloseButtonContainer;
        public GridLayoutGroup SlotGridLayout;
        public TextMeshProUGUI TitleLabel, SubtitleLabel;
        public ItemSlotUI[] SlotsUIs;
        private Il2CppSystem.Action _onClosed;

        public bool IsOpen { get; private set; }

        // Shows one slot UI per slot of the owner and turns quick move on between the player's
        // inventory and those slots.
        public void Open(string title, string subtitle, IItemSlotOwner owner, Il2CppSystem.Action onClosed)
        {
            IsOpen = true;
            _onClosed = onClosed;
            TitleLabel.text = title;
            SubtitleLabel.text = subtitle;
            Container.gameObject.SetActive(true);
            var slots = owner.ItemSlots;
            for (int i = 0; i < SlotsUIs.Length; i++)
            {
                SlotsUIs[i].gameObject.SetActive(i < slots.Count);
                if (i < slots.Count) SlotsUIs[i].AssignSlot(slots[i]);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(SlotContainer);
            Singleton<ItemUIManager>.Instance.EnableQuickMove(PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots(), slots);
        }

        public void Close()
        {
            IsOpen = false;
            Container.gameObject.SetActive(false);
            foreach (var s in SlotsUIs) s.ClearSlot();
            Singleton<ItemUIManager>.Instance.DisableQuickMove();
            _onClosed?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.UI.Items
{
    public class ItemUIManager : Singleton<ItemUIManager>
    {
        public Canvas Canvas;
        public Il2CppSystem.Collections.Generic.List<GraphicRaycaster> _raycasters = new Il2CppSystem.Collections.Generic.List<GraphicRaycaster>();
        private SlotList _primary;

        public bool QuickMoveEnabled { get; private set; }

        public SlotList SecondarySlots { get; private set; }

        public void AddRaycaster(GraphicRaycaster raycaster) => _raycasters.Add(raycaster);

        public void EnableQuickMove(SlotList primary, SlotList secondary)
        {
            QuickMoveEnabled = true;
            _primary = primary;
            SecondarySlots = secondary;
        }

        public void DisableQuickMove()
        {
            QuickMoveEnabled = false;
            _primary = SecondarySlots = null;
        }

        // The other side's slots: the secondary ones for a primary slot, else the primary ones.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SlotList GetQuickMoveSlots(ItemSlot sourceSlot) =>
            _primary != null && _primary.Contains(sourceSlot) ? SecondarySlots : _primary;

        // A shift-click on a slot: its stack goes into the quick move targets as far as it fits.
        public void QuickMove(ItemSlot slot)
        {
            if (!QuickMoveEnabled || slot.ItemInstance == null) return;
            var moving = slot.ItemInstance.GetCopy(slot.Quantity);
            ItemSlot.TryInsertItemIntoSet(GetQuickMoveSlots(slot), moving);
            slot.ChangeQuantity(moving.Quantity - slot.Quantity, false);
        }
    }
}
