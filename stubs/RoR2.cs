// Stand-in for the game (namespace RoR2): catalogs, inventory, players, the run, world drops and
// choice menus, with only what the plug-in and a host that sets up a scene use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum PickupIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2
    }

    public enum ItemTag
    {
        Damage,
        Healing,
        Utility
    }

    public class ItemDef
    {
        public ItemIndex itemIndex;
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags;
        public string name;
    }

    public static class ItemCatalog
    {
        /// <summary>
        /// Defs here are only what SetItemDefs is handed, numbered by position; the game loads its
        /// item defs from content packs.
        /// </summary>
        public static ItemDef[] allItemDefs { get; private set; } = new ItemDef[0];

        public static void SetItemDefs(params ItemDef[] itemDefs)
        {
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
            }

            allItemDefs = itemDefs;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) =>
            itemIndex >= 0 && (int)itemIndex < allItemDefs.Length ? allItemDefs[(int)itemIndex] : null;
    }

    public class PickupDef
    {
        public ItemIndex itemIndex;
    }

    /// <summary>
    /// Pickup 0 is a non-item pickup (a coin); pickup n + 1 is item n.
    /// </summary>
    public static class PickupCatalog
    {
        /// <summary>
        /// Pickups here are the item index plus one, with 0 as a coin; the game instead fills its
        /// pickup catalog at startup.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => (PickupIndex)((int)itemIndex + 1);

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            pickupIndex >= 0 && (int)pickupIndex <= ItemCatalog.allItemDefs.Length
                ? new PickupDef { itemIndex = (ItemIndex)((int)pickupIndex - 1) }
                : null;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem;

        public bool isValid => PickupCatalog.GetPickupDef(pickupIndex) != null;

        internal void Grant(CharacterBody body)
        {
            ItemIndex itemIndex = PickupCatalog.GetPickupDef(pickupIndex).itemIndex;
            if (itemIndex == ItemIndex.None)
            {
                return;
            }

            if (isTempItem)
            {
                body.inventory.GiveItemTemp(itemIndex, 1f);
            }
            else
            {
                body.inventory.GiveItem(itemIndex);
            }
        }
    }

    public class Inventory
    {
        private readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> temporary = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex itemIndex) => permanent.GetValueOrDefault(itemIndex) + GetItemCountTemp(itemIndex);

        public int GetItemCountTemp(ItemIndex itemIndex) => temporary.GetValueOrDefault(itemIndex);

        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCount(itemIndex);

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            permanent[itemIndex] = permanent.GetValueOrDefault(itemIndex) + count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveItemTemp(ItemIndex itemIndex, float amount)
        {
            temporary[itemIndex] = GetItemCountTemp(itemIndex) + (int)Math.Ceiling(amount);
        }
    }

    public class HealthComponent
    {
        public bool alive = true;
    }

    public class CharacterBody
    {
        public Inventory inventory = new Inventory();
        public HealthComponent healthComponent = new HealthComponent();
        public Vector3 corePosition;
    }

    public class CharacterMaster
    {
        public CharacterBody body;

        public CharacterBody GetBody() => body;
    }

    public class PlayerCharacterMasterController
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public CharacterMaster master;
    }

    public class Run
    {
        public static Run instance;
    }

    public class GenericPickupController : MonoBehaviour
    {
        public UniquePickup pickup;

        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.Invoke(Grant, this, body);

        private static void Grant(GenericPickupController self, CharacterBody body)
        {
            self.pickup.Grant(body);
            Destroy(self);
        }
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public CharacterMaster participantMaster;
        private Option[] options = new Option[0];
        private UniquePickup pickupThatGeneratedOptions;

        public void SetOptions(UniquePickup source, params Option[] newOptions)
        {
            pickupThatGeneratedOptions = source;
            options = newOptions;
        }

        public void SubmitChoice(int choiceIndex)
        {
            if (!options[choiceIndex].available)
            {
                return;
            }

            UniquePickup chosen = options[choiceIndex].pickup;
            chosen.isTempItem = pickupThatGeneratedOptions.isTempItem;
            chosen.Grant(participantMaster.GetBody());
            Destroy(this);
        }
    }
}
