/*
 * Automatically collects temporary item drops near living players on the server and swaps which
 * item each temporary grant gives. Update runs on a timer. It first submits a choice on nearby
 * pickers whose source pickup is temporary, then calls AttemptGrant through reflection on
 * temporary drops within range. Both paths, and the AttemptGrant hook, set the shared static
 * activeInventory and handlingPickup before granting. The Harmony prefix on Inventory.GiveItemTemp
 * rewrites the item index only while those values match, so other grants pass unchanged.
 * ChooseItem picks a same-tier item the player already holds, using the configured mode and tie
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TempPickupBalance
{
    [BepInPlugin("br.welmetor.temppickupwalk", "Temp Pickup Balance", "3.1.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    public class TempPickupBalancePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Balanceada targets the smallest effective stack and MaiorQuantidade the largest;
        /// ChooseItem reads this on every redirected grant.
        /// </summary>
        public enum PickupMode
        {
            Balanceada,
            MaiorQuantidade
        }

        private ConfigEntry<PickupMode> mode;
        private ConfigEntry<bool> enabled, allowTemporaryOnlyCandidates;
        private ConfigEntry<float> radius, interval;
        /// <summary>
        /// Time.unscaledTime before which Update does nothing; unscaled time keeps the timer
        /// running regardless of Time.timeScale.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Inventory being granted a temporary pickup inside a wrapped grant; the prefix acts only
        /// when GiveItemTemp runs on this exact inventory. It is saved and restored around each
        /// wrapped grant.
        /// </summary>
        private static Inventory activeInventory;
        private static TempPickupBalancePlugin instance;
        private Harmony harmony;
        /// <summary>
        /// True only during a grant this plugin wraps; it also makes OnAttemptGrant fall straight
        /// through to orig when it is entered again during a grant.
        /// </summary>
        private static bool handlingPickup;
        /// <summary>
        /// Instance IDs of pickers already submitted, so each picker gets one automatic attempt
        /// whether the submission succeeded or threw.
        /// </summary>
        private readonly HashSet<int> pickerAttempts = new HashSet<int>();
        /// <summary>
        /// Reflection handles for picker and option members; if any of these five is null,
        /// TryTemporaryPickers returns at once.
        /// </summary>
        private static readonly FieldInfo PickerOptions = AccessTools.Field(typeof(PickupPickerController), "options");
        private static readonly FieldInfo PickerSource = AccessTools.Field(typeof(PickupPickerController), "pickupThatGeneratedOptions");
        private static readonly FieldInfo OptionPickup = AccessTools.Field(typeof(PickupPickerController.Option), "pickup");
        private static readonly FieldInfo OptionAvailable = AccessTools.Field(typeof(PickupPickerController.Option), "available");
        private static readonly MethodInfo SubmitPicker = AccessTools.Method(typeof(PickupPickerController), "SubmitChoice", new Type[] { typeof(int) });
        /// <summary>
        /// Looked up by its CharacterBody overload; if it is null, Update skips drop collection but
        /// still runs the picker pass.
        /// </summary>
        private static readonly MethodInfo AttemptGrant = typeof(GenericPickupController).GetMethod(
            "AttemptGrant",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null,
            new Type[] { typeof(CharacterBody) },
            null);

        /// <summary>
        /// Binds config, registers menu options, hooks AttemptGrant and installs the GiveItemTemp
        /// prefix. Slider limits only bound the menu, so Update clamps the values again.
        /// </summary>
        void Awake()
        {
            instance = this;

            enabled = Config.Bind("Coleta", "Ativar coleta temporaria", true, "Se desligado, todos os itens voltam ao comportamento normal.");
            mode = Config.Bind("Distribuicao", "Tipo de coleta", PickupMode.Balanceada, "Balanceada: menor pilha total. MaiorQuantidade: maior pilha total. Empates favorecem itens de dano.");
            radius = Config.Bind("Coleta", "Raio", 2.5f, "Distancia para pegar os drops temporarios.");
            interval = Config.Bind("Coleta", "Intervalo", 0.12f, "Intervalo das verificacoes em segundos.");
            allowTemporaryOnlyCandidates = Config.Bind("Balanceamento", "IncluirItensSomenteTemporarios", false, "Se ativo, inclui no balanceamento itens que voce possui apenas temporariamente.");

            ModSettingsManager.SetModDescription("Coleta automatica de drops temporarios. Balanceie as pilhas ou concentre no item mais acumulado da mesma raridade. Em empates, prioriza itens marcados como dano pelo jogo. Itens normais permanecem manuais.");

            ModSettingsManager.AddOption(new CheckBoxOption(enabled));
            ModSettingsManager.AddOption(new ChoiceOption(mode));
            ModSettingsManager.AddOption(new SliderOption(radius, new SliderConfig { min = 0.5f, max = 6f }));
            ModSettingsManager.AddOption(new SliderOption(interval, new SliderConfig { min = 0.05f, max = 0.5f }));
            ModSettingsManager.AddOption(new CheckBoxOption(allowTemporaryOnlyCandidates));

            // Hooking here means grants the game starts itself, not only those Update triggers,
            // also get the item redirect.
            On.RoR2.GenericPickupController.AttemptGrant += OnAttemptGrant;

            harmony = new Harmony("br.welmetor.temppickupbalance.harmony");

            // If this overload is missing, no prefix is installed and temporary items are granted
            // unchanged, while automatic collection still runs.
            var method = AccessTools.Method(typeof(Inventory), "GiveItemTemp", new Type[] { typeof(ItemIndex), typeof(float) });
            var prefix = new HarmonyMethod(typeof(TempPickupBalancePlugin).GetMethod(
                "BeforeGiveItemTemp",
                BindingFlags.Static | BindingFlags.NonPublic));

            if (method != null)
            {
                harmony.Patch(method, prefix: prefix);
            }
            else
            {
                Logger.LogError("Inventory.GiveItemTemp(ItemIndex, float) nao encontrado.");
            }

            if (AttemptGrant == null)
            {
                Logger.LogError("AttemptGrant nao encontrado. Verifique a versao do jogo.");
            }

            Logger.LogInfo("Temp Pickup Balance 3.0 iniciado (RiskOfOptions).");
        }

        /// <summary>
        /// Undoes the hook and patches; clearing instance makes any later prefix call return early.
        /// </summary>
        private void OnDestroy()
        {
            On.RoR2.GenericPickupController.AttemptGrant -= OnAttemptGrant;
            harmony?.UnpatchSelf();
            instance = null;
        }

        /// <summary>
        /// Non-temporary pickups, or pickups that don't map to an item, go to orig unchanged.
        /// Otherwise it marks the body's inventory so the prefix running inside orig can redirect
        /// the item.
        /// </summary>
        private void OnAttemptGrant(
            On.RoR2.GenericPickupController.orig_AttemptGrant orig,
            GenericPickupController pickupController,
            CharacterBody body)
        {
            if (!enabled.Value ||
                !NetworkServer.active ||
                handlingPickup ||
                pickupController == null ||
                body == null ||
                body.inventory == null ||
                !pickupController.pickup.isValid ||
                !pickupController.pickup.isTempItem)
            {
                orig(pickupController, body);
                return;
            }

            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupController.pickup.pickupIndex);
            if (pickupDef == null || pickupDef.itemIndex == ItemIndex.None)
            {
                orig(pickupController, body);
                return;
            }

            // The outer value is restored in finally, so the state unwinds even if orig throws.
            Inventory outerInventory = activeInventory;
            activeInventory = body.inventory;
            handlingPickup = true;
            try
            {
                orig(pickupController, body);
            }
            finally
            {
                activeInventory = outerInventory;
                handlingPickup = false;
            }
        }

        /// <summary>
        /// Harmony prefix: __0 is passed by ref, so assigning it changes which item GiveItemTemp
        /// grants. It does nothing outside a wrapped grant, on any other inventory, or when the
        /// float argument is zero or negative.
        /// </summary>
        private static void BeforeGiveItemTemp(Inventory __instance, ref ItemIndex __0, float __1)
        {
            TempPickupBalancePlugin plugin = instance;
            if (plugin == null ||
                !plugin.enabled.Value ||
                !NetworkServer.active ||
                !handlingPickup ||
                __instance != activeInventory ||
                __1 <= 0f)
            {
                return;
            }

            __0 = plugin.ChooseItem(__instance, __0);
        }

        /// <summary>
        /// Scans every visible item of the original's tier that the player already has. A candidate
        /// needs a permanent count above zero, or an effective count above zero when the option is
        /// set. Example in Balanceada: A with 3 and B with 1 gives B. If B and C both have 1, the
        /// one with the damage tag wins. If the tags are equal, the lower index wins. If no
        /// candidate qualifies, the original index is returned.
        /// </summary>
        private ItemIndex ChooseItem(Inventory inventory, ItemIndex originalIndex)
        {
            ItemDef original = ItemCatalog.GetItemDef(originalIndex);
            if (original == null)
            {
                return originalIndex;
            }

            ItemIndex bestIndex = ItemIndex.None;
            // Extreme starting value so the first qualifying candidate always compares as better;
            // the bestIndex None check below also forces it in.
            int bestCount = mode.Value == PickupMode.Balanceada ? int.MaxValue : int.MinValue;
            bool bestHasDamageTag = false;

            foreach (ItemDef candidate in ItemCatalog.allItemDefs)
            {
                if (candidate == null || candidate.hidden || candidate.tier != original.tier)
                {
                    continue;
                }

                // Permanent count is the total minus the temporary part and only gates
                // eligibility; the effective count is what gets ranked.
                int permanentCount = inventory.GetItemCount(candidate.itemIndex) - inventory.GetItemCountTemp(candidate.itemIndex);
                int effectiveCount = inventory.GetItemCountEffective(candidate.itemIndex);

                if (allowTemporaryOnlyCandidates.Value ? effectiveCount <= 0 : permanentCount <= 0)
                {
                    continue;
                }

                bool candidateHasDamageTag = HasDamageTag(candidate);
                bool isBetter = mode.Value == PickupMode.Balanceada ? effectiveCount < bestCount : effectiveCount > bestCount;
                // Applies only at equal counts: a damage tag beats no tag, and with equal tags the
                // lower ItemIndex wins.
                bool isSameCountButWinsTie = effectiveCount == bestCount && (
                    (candidateHasDamageTag && !bestHasDamageTag) ||
                    (candidateHasDamageTag == bestHasDamageTag && (bestIndex == ItemIndex.None || candidate.itemIndex < bestIndex))
                );

                if (bestIndex == ItemIndex.None || isBetter || isSameCountButWinsTie)
                {
                    bestIndex = candidate.itemIndex;
                    bestCount = effectiveCount;
                    bestHasDamageTag = candidateHasDamageTag;
                }
            }

            return bestIndex == ItemIndex.None ? originalIndex : bestIndex;
        }

        /// <summary>
        /// Linear scan of the item's tags; null tags count as no damage tag.
        /// </summary>
        private static bool HasDamageTag(ItemDef itemDef)
        {
            ItemTag[] tags = itemDef.tags;
            if (tags == null)
            {
                return false;
            }

            foreach (ItemTag tag in tags)
            {
                if (tag == ItemTag.Damage)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs only on the server during a run, and at most once per interval.
        /// </summary>
        void Update()
        {
            if (!enabled.Value || !NetworkServer.active || Run.instance == null || Time.unscaledTime < nextCheck)
            {
                return;
            }

            // Interval is held to at least 0.05 s and radius to at least 0.2. The radius is
            // squared so checks can use sqrMagnitude; for example, 2.5 becomes 6.25.
            nextCheck = Time.unscaledTime + Mathf.Max(0.05f, interval.Value);
            float sqrRadius = Mathf.Max(0.2f, radius.Value);
            sqrRadius *= sqrRadius;

            TryTemporaryPickers(sqrRadius);

            if (AttemptGrant == null)
            {
                return;
            }

            // Scans the whole scene for pickup controllers on every check.
            GenericPickupController[] drops = UnityEngine.Object.FindObjectsOfType<GenericPickupController>();
            foreach (GenericPickupController drop in drops)
            {
                if (drop == null || !drop.pickup.isValid || !drop.pickup.isTempItem)
                {
                    continue;
                }

                PickupDef pickupDef = PickupCatalog.GetPickupDef(drop.pickup.pickupIndex);
                if (pickupDef == null || pickupDef.itemIndex == ItemIndex.None)
                {
                    continue;
                }

                // The first living player in range takes the drop. The loop breaks after one
                // attempt, successful or not, so each drop is tried for at most one player per
                // check.
                foreach (PlayerCharacterMasterController playerMaster in PlayerCharacterMasterController.instances)
                {
                    if (playerMaster == null || playerMaster.master == null)
                    {
                        continue;
                    }

                    CharacterBody body = playerMaster.master.GetBody();
                    if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                    {
                        continue;
                    }

                    if ((body.corePosition - drop.transform.position).sqrMagnitude > sqrRadius)
                    {
                        continue;
                    }

                    try
                    {
                        // Calling through reflection still reaches the On hook, so OnAttemptGrant
                        // sets the redirect state for this grant.
                        AttemptGrant.Invoke(drop, new object[] { body });
                        break;
                    }
                    catch (Exception error)
                    {
                        Logger.LogWarning("Falha na coleta: " + error);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles pickers spawned from temporary pickups by submitting an option for the first
        /// living player in range, at most once per picker.
        /// </summary>
        private void TryTemporaryPickers(float sqrRadius)
        {
            if (PickerOptions == null ||
                PickerSource == null ||
                OptionPickup == null ||
                OptionAvailable == null ||
                SubmitPicker == null)
            {
                return;
            }

            PickupPickerController[] pickers = UnityEngine.Object.FindObjectsOfType<PickupPickerController>();
            foreach (PickupPickerController picker in pickers)
            {
                if (picker == null)
                {
                    continue;
                }

                object pickupObject = PickerSource.GetValue(picker);
                // Only pickers whose generating pickup is a temporary item are handled here.
                if (!(pickupObject is UniquePickup pickup) || !pickup.isTempItem)
                {
                    continue;
                }

                int pickerId = picker.GetInstanceID();
                if (pickerAttempts.Contains(pickerId))
                {
                    continue;
                }

                // Pickers with no options array, or an empty one, are skipped and checked again
                // next time.
                if (!(PickerOptions.GetValue(picker) is Array options) || options.Length == 0)
                {
                    continue;
                }

                foreach (PlayerCharacterMasterController playerMaster in PlayerCharacterMasterController.instances)
                {
                    if (playerMaster == null || playerMaster.master == null)
                    {
                        continue;
                    }

                    CharacterBody body = playerMaster.master.GetBody();
                    if (body == null ||
                        body.inventory == null ||
                        body.healthComponent == null ||
                        !body.healthComponent.alive ||
                        (body.corePosition - picker.transform.position).sqrMagnitude > sqrRadius)
                    {
                        continue;
                    }

                    int chosenIndex = -1;
                    // Takes the first available option that maps to an item; the prefix may still
                    // swap that item for another of the same tier.
                    for (int i = 0; i < options.Length; i++)
                    {
                        object option = options.GetValue(i);
                        if (option == null || !(bool)OptionAvailable.GetValue(option))
                        {
                            continue;
                        }

                        UniquePickup optionPickup = (UniquePickup)OptionPickup.GetValue(option);
                        if (!optionPickup.isValid)
                        {
                            continue;
                        }

                        PickupDef def = PickupCatalog.GetPickupDef(optionPickup.pickupIndex);
                        if (def != null && def.itemIndex != ItemIndex.None)
                        {
                            chosenIndex = i;
                            break;
                        }
                    }

                    // With no usable option, the remaining players are skipped for this picker.
                    // The picker isn't recorded, so it is tried again next check.
                    if (chosenIndex < 0)
                    {
                        break;
                    }

                    // Recorded before invoking, so a submission that throws is not retried.
                    pickerAttempts.Add(pickerId);
                    // Sets the same state as OnAttemptGrant so a GiveItemTemp reached from
                    // SubmitChoice on this inventory is redirected, then restores it in finally.
                    Inventory outerInventory = activeInventory;
                    activeInventory = body.inventory;
                    handlingPickup = true;
                    try
                    {
                        SubmitPicker.Invoke(picker, new object[] { chosenIndex });
                        Logger.LogInfo("Tentativa de coleta automatica no picker: " + pickerId);
                        break;
                    }
                    catch (Exception error)
                    {
                        Logger.LogWarning("Falha ao selecionar item temporario: " + error);
                        break;
                    }
                    finally
                    {
                        activeInventory = outerInventory;
                        handlingPickup = false;
                    }
                }
            }
        }
    }
}
