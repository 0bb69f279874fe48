/*
 * Sets up a one-player server run with four items (three Tier1, one Tier2). It places temporary
 * and normal drops plus a temporary choice menu, then loads the plug-in and lets the first
 * argument override its pickup mode. It then steps 60 frames of 1/60 s. The stacks printed before
 * and after, and the drops and menus still live at the end, show what the plug-in collected and
 * where the temporary items went.
 */
using System;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using TempPickupBalance;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    /// <summary>
    /// Does the loader's and the game's part: a run on the server with one player, temporary drops
    /// and a temporary choice menu; loads the plug-in and runs frames for about a second.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The tests show the plug-in does nothing on a client or outside a run, so both are
            // set before anything is loaded.
            NetworkServer.active = true;
            Run.instance = new Run();
            ItemCatalog.SetItemDefs(
                new ItemDef { name = "Boots", tier = ItemTier.Tier1, tags = new[] { ItemTag.Utility } },
                new ItemDef { name = "Sword", tier = ItemTier.Tier1, tags = new[] { ItemTag.Damage } },
                new ItemDef { name = "Medkit", tier = ItemTier.Tier1, tags = new[] { ItemTag.Healing } },
                new ItemDef { name = "Shield", tier = ItemTier.Tier2, tags = new[] { ItemTag.Utility } });

            var master = new CharacterMaster { body = new CharacterBody() };
            // The plug-in hands collected drops and menu choices to the first living player in
            // this list; here it is the only one.
            PlayerCharacterMasterController.instances.Add(new PlayerCharacterMasterController { master = master });
            Inventory inventory = master.body.inventory;
            // Item indices follow the order given to SetItemDefs (0 Boots, 1 Sword, 2 Medkit, 3
            // Shield), so the permanent stacks start at 3, 1, 1 and 1.
            inventory.GiveItem((ItemIndex)0, 3);
            inventory.GiveItem((ItemIndex)1, 1);
            inventory.GiveItem((ItemIndex)2, 1);
            inventory.GiveItem((ItemIndex)3, 1);

            // Drops lie on the x axis at the given distance from the body's core position, which
            // stays at the origin. The Boots at 9 lies beyond the radius slider's maximum of 6,
            // and the Sword drop is not temporary, so neither can be collected.
            Drop((ItemIndex)0, true, 1f);
            Drop((ItemIndex)2, true, 2f);
            Drop((ItemIndex)0, true, 9f);
            Drop((ItemIndex)1, false, 1f);
            // The menu is temporary through its source pickup. SubmitChoice copies the source's
            // isTempItem onto the chosen option, so the available Sword would arrive temporary
            // even though its own pickup is not.
            Engine.Add(new PickupPickerController { participantMaster = master, transform = { position = new Vector3(0f, 0f, 1.5f) } })
                .SetOptions(
                    Pickup((ItemIndex)3, true),
                    new PickupPickerController.Option { pickup = Pickup((ItemIndex)3, false), available = false },
                    new PickupPickerController.Option { pickup = Pickup((ItemIndex)1, false), available = true });

            Engine.Add(new TempPickupBalancePlugin());
            foreach (BaseOption option in ModSettingsManager.options)
            {
                if (args.Length > 0 && option is ChoiceOption)
                {
                    // This runs after Awake has bound the settings and before any frame.
                    // Enum.Parse throws ArgumentException for a name that is not a PickupMode
                    // member.
                    option.entry.BoxedValue = Enum.Parse<TempPickupBalancePlugin.PickupMode>(args[0]);
                }
            }

            Console.WriteLine("Options menu: " + ModSettingsManager.description);
            foreach (BaseOption option in ModSettingsManager.options)
            {
                string range = option is SliderOption slider ? $" ({slider.config.min} to {slider.config.max})" : "";
                Console.WriteLine($"  {option.GetType().Name} {option.entry.Section}/{option.entry.Key} = {option.entry.BoxedValue}{range}");
            }

            PrintStacks("Before", inventory);
            for (int frame = 0; frame < 60; frame++)
            {
                Engine.Frame(1f / 60f);
            }

            PrintStacks("After", inventory);
            Console.WriteLine("Drops left:");
            foreach (GenericPickupController drop in UnityEngine.Object.FindObjectsOfType<GenericPickupController>())
            {
                ItemDef item = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(drop.pickup.pickupIndex).itemIndex);
                Console.WriteLine($"  {item.name} (temporary: {drop.pickup.isTempItem}) at distance {Math.Sqrt(drop.transform.position.sqrMagnitude):0.#}");
            }

            Console.WriteLine($"Choice menus left: {UnityEngine.Object.FindObjectsOfType<PickupPickerController>().Length}");
        }

        private static UniquePickup Pickup(ItemIndex itemIndex, bool isTempItem) =>
            new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(itemIndex), isTempItem = isTempItem };

        private static void Drop(ItemIndex itemIndex, bool isTempItem, float distance)
        {
            Engine.Add(new GenericPickupController { pickup = Pickup(itemIndex, isTempItem), transform = { position = new Vector3(distance, 0f, 0f) } });
        }

        private static void PrintStacks(string title, Inventory inventory)
        {
            Console.WriteLine(title + ":");
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                // GetItemCount includes temporary stacks, so permanent is the difference: Boots
                // before the frames shows 3 - 0 = 3 permanent and 0 temporary.
                Console.WriteLine($"  {item.name} ({item.tier}): {inventory.GetItemCount(item.itemIndex) - inventory.GetItemCountTemp(item.itemIndex)} permanent, {inventory.GetItemCountTemp(item.itemIndex)} temporary");
            }
        }
    }
}
