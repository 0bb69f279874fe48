/*
 * Drives the plug-in through frames, direct AttemptGrant calls and setting changes, then checks
 * temporary stacks, live objects, Harmony prefixes and the captured console log. xUnit builds a
 * new instance per test. Because option lists, player lists, Console output and hooks are
 * process-wide, the constructor resets them and Dispose destroys the plug-in so its unload runs
 * before the next test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using TempPickupBalance;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TempPickupBalance.Tests
{
    /// <summary>
    /// Each test builds a fresh world: items 0 (Utility), 1 (no tag), 2 (Damage) and 3 (hidden) of
    /// Tier1 and 4 of Tier2; a living player at the origin owning 2, 2, 3, 1 and 1 of them; the
    /// plug-in loaded as the loader does. Dispose destroys everything, the plug-in included.
    /// </summary>
    public class PluginTests : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TempPickupBalancePlugin plugin;
        private readonly CharacterBody body;

        public PluginTests()
        {
            // ManualLogSource writes to Console, so this captures the plug-in's log for the
            // assertions.
            Console.SetOut(log);
            NetworkServer.active = true;
            Run.instance = new Run();
            // These lists are static and would keep entries from earlier tests; Setting needs each
            // key to appear once.
            ModSettingsManager.options.Clear();
            PlayerCharacterMasterController.instances.Clear();
            ItemCatalog.SetItemDefs(
                new ItemDef { tier = ItemTier.Tier1, tags = new[] { ItemTag.Utility } },
                new ItemDef { tier = ItemTier.Tier1 },
                new ItemDef { tier = ItemTier.Tier1, tags = new[] { ItemTag.Damage } },
                new ItemDef { tier = ItemTier.Tier1, hidden = true },
                new ItemDef { tier = ItemTier.Tier2 });
            body = AddPlayer(true);
            int[] owned = { 2, 2, 3, 1, 1 };
            for (int i = 0; i < owned.Length; i++)
            {
                body.inventory.GiveItem((ItemIndex)i, owned[i]);
            }

            // Engine.Add sends Awake, where the plug-in binds settings, fills the options menu,
            // hooks and patches, as the load test checks.
            plugin = Engine.Add(new TempPickupBalancePlugin());
        }

        public void Dispose()
        {
            // FindObjectsOfType returns a copied array, so removals do not disturb the loop. A
            // plug-in a test already destroyed is no longer live, so it gets no second OnDestroy.
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>())
            {
                UnityEngine.Object.Destroy(obj);
            }
        }

        private static CharacterBody AddPlayer(bool alive)
        {
            var master = new CharacterMaster { body = new CharacterBody { healthComponent = { alive = alive } } };
            PlayerCharacterMasterController.instances.Add(new PlayerCharacterMasterController { master = master });
            return master.body;
        }

        private static UniquePickup Pickup(int item, bool isTempItem = true) =>
            new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex((ItemIndex)item), isTempItem = isTempItem };

        /// <summary>
        /// By default this places a temporary drop 1 unit along x, inside the default radius of
        /// 2.5.
        /// </summary>
        private static GenericPickupController Drop(int item, bool isTempItem = true, float distance = 1f) =>
            Engine.Add(new GenericPickupController { pickup = Pickup(item, isTempItem), transform = { position = new Vector3(distance, 0f, 0f) } });

        private static ConfigEntryBase Setting(string key) => ModSettingsManager.options.Single(option => option.entry.Key == key).entry;

        private static bool Alive(UnityEngine.Object obj) => UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>().Contains(obj);

        private int[] Temporary(CharacterBody player) => Enumerable.Range(0, 5).Select(i => player.inventory.GetItemCountTemp((ItemIndex)i)).ToArray();

        /// <summary>
        /// Lists the names of patched methods with at least one prefix, across all Harmony
        /// instances in the process.
        /// </summary>
        private static string[] Prefixed() =>
            Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Prefixes.Count > 0).Select(method => method.Name).ToArray();

        [Fact]
        public void Load_BindsSettingsFillsOptionsMenuPatchesAndLogsStart()
        {
            Assert.Equal(
                new (string, string, string, object)[]
                {
                    ("CheckBoxOption", "Coleta", "Ativar coleta temporaria", true),
                    ("ChoiceOption", "Distribuicao", "Tipo de coleta", TempPickupBalancePlugin.PickupMode.Balanceada),
                    ("SliderOption", "Coleta", "Raio", 2.5f),
                    ("SliderOption", "Coleta", "Intervalo", 0.12f),
                    ("CheckBoxOption", "Balanceamento", "IncluirItensSomenteTemporarios", false)
                },
                ModSettingsManager.options.Select(option => (option.GetType().Name, option.entry.Section, option.entry.Key, option.entry.BoxedValue)));
            Assert.Equal(
                new[] { (0.5f, 6f), (0.05f, 0.5f) },
                ModSettingsManager.options.OfType<SliderOption>().Select(slider => (slider.config.min, slider.config.max)));
            // Bind on an already bound section and key returns the stored entry, so Same proves
            // the menu option wraps the plug-in's own entry.
            Assert.Same(Setting("Raio"), plugin.Config.Bind("Coleta", "Raio", 0f, ""));
            Assert.StartsWith("Coleta automatica de drops temporarios.", ModSettingsManager.description);
            Assert.Equal(new[] { "GiveItemTemp" }, Prefixed());
            Assert.Contains("[Info   :Temp Pickup Balance] Temp Pickup Balance 3.0 iniciado", log.ToString());
            Assert.DoesNotContain("Error", log.ToString());
        }

        [Fact]
        public void Update_CollectsEachTemporaryItemDropInRangeOnceForTheFirstLivingPlayer()
        {
            CharacterBody dead = AddPlayer(false);
            // Reversing puts the dead player first, so the order is dead, body, second; the first
            // living one is body.
            PlayerCharacterMasterController.instances.Reverse();
            CharacterBody second = AddPlayer(true);
            GenericPickupController collected = Drop(4);
            // Each of these must stay: a normal drop, a drop of pickup 0 (no item), and a
            // temporary drop at 2.6, just past the radius of 2.5.
            GenericPickupController[] left = { Drop(4, false), Drop(-1), Drop(4, true, 2.6f) };

            // The second frame checks the drop is not collected twice. Item 4 is the only Tier2
            // item, so the grant stays item 4 and body ends with exactly 1 temporary.
            Engine.Frame(1f);
            Engine.Frame(1f);

            Assert.False(Alive(collected));
            Assert.All(left, drop => Assert.True(Alive(drop)));
            Assert.Equal(new[] { 0, 0, 0, 0, 1 }, Temporary(body));
            Assert.Equal(new int[5], Temporary(dead));
            Assert.Equal(new int[5], Temporary(second));
        }

        [Fact]
        public void Update_SubmitsEachTemporaryChoiceMenuOnceWithItsFirstAvailableItemOption()
        {
            PickupPickerController Menu(CharacterMaster participant, bool isTempItem, params (int item, bool available)[] options)
            {
                PickupPickerController picker = Engine.Add(new PickupPickerController { participantMaster = participant, transform = { position = new Vector3(0f, 1f, 0f) } });
                // Whether the grant is temporary comes from the source pickup, not the option
                // pickups.
                picker.SetOptions(Pickup(0, isTempItem), options.Select(option => new PickupPickerController.Option { pickup = Pickup(option.item), available = option.available }).ToArray());
                return picker;
            }

            CharacterMaster master = PlayerCharacterMasterController.instances[0].master;
            // After skipping the unavailable item 1 and the item-less pickup, the first available
            // item option is the third, item 4.
            PickupPickerController submitted = Menu(master, true, (1, false), (-1, true), (4, true), (0, true));
            PickupPickerController[] left = { Menu(master, true, (1, false), (-1, true)), Menu(master, false, (4, true)) };
            // A null participant makes SubmitChoice throw on GetBody. Over three frames, the log
            // must hold that failure message exactly once.
            PickupPickerController failing = Menu(null, true, (4, true));

            for (int frame = 0; frame < 3; frame++)
            {
                Engine.Frame(1f);
            }

            Assert.False(Alive(submitted));
            Assert.All(left, picker => Assert.True(Alive(picker)));
            Assert.Equal(new[] { 0, 0, 0, 0, 1 }, Temporary(body));
            Assert.Single(log.ToString().Split("Falha ao selecionar item temporario").Skip(1));
        }

        [Fact]
        public void ManualTemporaryPickup_GoesToTheSmallestOwnedVisibleStackOfItsTier_TiesToDamageThenLowerIndex()
        {
            // Visible Tier1 stacks start at 2, 2 and 3 for items 0, 1 and 2 (item 3 is hidden).
            // The first grant hits a tie at 2 with no Damage tag, so the lower index 0 wins. The
            // second goes to item 1, alone at 2. For the third, all three are at 3, so Damage item
            // 2 wins.
            for (int pickup = 0; pickup < 3; pickup++)
            {
                Drop(1).AttemptGrant(body);
            }

            Assert.Equal(new[] { 1, 1, 1, 0, 0 }, Temporary(body));
        }

        [Fact]
        public void Balance_KeepsTheItemWithoutCandidateOrForNormalOrUnscopedGrants()
        {
            CharacterBody newcomer = AddPlayer(true);
            // The newcomer owns nothing, so no Tier1 stack qualifies and item 0 stays item 0.
            Drop(0).AttemptGrant(newcomer);
            // A normal drop grants through GiveItem, which has no prefix, so body's item 1 becomes
            // 2 + 1 = 3.
            Drop(1, false).AttemptGrant(body);
            // A direct GiveItemTemp outside a pickup grant is not redirected, even for hidden item
            // 3.
            body.inventory.GiveItemTemp((ItemIndex)3, 1f);

            Assert.Equal(new[] { 1, 0, 0, 0, 0 }, Temporary(newcomer));
            Assert.Equal(new[] { 0, 0, 0, 1, 0 }, Temporary(body));
            Assert.Equal(3, body.inventory.GetItemCount((ItemIndex)1));
        }

        [Fact]
        public void Settings_TakeEffectFromTheNextCheck()
        {
            // In this mode the grant lands on item 2, body's largest Tier1 stack at 3.
            Setting("Tipo de coleta").BoxedValue = TempPickupBalancePlugin.PickupMode.MaiorQuantidade;
            Drop(0).AttemptGrant(body);
            Assert.Equal(new[] { 0, 0, 1, 0, 0 }, Temporary(body));

            Setting("Tipo de coleta").BoxedValue = TempPickupBalancePlugin.PickupMode.Balanceada;
            CharacterBody newcomer = AddPlayer(true);
            newcomer.inventory.GiveItem((ItemIndex)0, 2);
            newcomer.inventory.GiveItemTemp((ItemIndex)1, 1f);
            // Item 1, held only temporarily, is excluded by default, so item 0 (2 permanent) is
            // the only candidate. Once the setting is true, item 1 at 1 is smaller than item 0 at
            // 3 and takes the next grant, giving temporary counts of 1 and 2.
            Drop(0).AttemptGrant(newcomer);
            Setting("IncluirItensSomenteTemporarios").BoxedValue = true;
            Drop(0).AttemptGrant(newcomer);
            Assert.Equal(new[] { 1, 2, 0, 0, 0 }, Temporary(newcomer));

            Setting("Raio").BoxedValue = 5f;
            Setting("Intervalo").BoxedValue = 0.5f;
            GenericPickupController far = Drop(4, true, 4f);
            Engine.Frame(1f);
            GenericPickupController late = Drop(4);
            // Only 0.3 s have passed since the last check, under the 0.5 s interval, so late is
            // not collected yet. After another 0.3 s, 0.6 s have passed and it is.
            Engine.Frame(0.3f);
            Assert.False(Alive(far));
            Assert.True(Alive(late));
            Engine.Frame(0.3f);
            Assert.False(Alive(late));
        }

        [Fact]
        public void Disabled_OnAClient_OrOutsideARun_NothingIsCollectedOrSwapped()
        {
            // Disabled, on a client and with no run, the drop must stay live, and both grants of
            // item 0 must stay item 0, giving 2 temporary.
            GenericPickupController drop = Drop(4);
            Setting("Ativar coleta temporaria").BoxedValue = false;
            Engine.Frame(1f);
            Drop(0).AttemptGrant(body);
            Setting("Ativar coleta temporaria").BoxedValue = true;
            NetworkServer.active = false;
            Engine.Frame(1f);
            Drop(0).AttemptGrant(body);
            NetworkServer.active = true;
            Run.instance = null;
            Engine.Frame(1f);

            Assert.True(Alive(drop));
            Assert.Equal(new[] { 2, 0, 0, 0, 0 }, Temporary(body));
        }

        [Fact]
        public void Unload_UndoesHookAndPatch()
        {
            // Destroy sends OnDestroy, the plug-in's unload. Afterwards frames collect nothing,
            // the grant stays item 0, and no prefix remains.
            UnityEngine.Object.Destroy(plugin);
            GenericPickupController drop = Drop(4);
            Engine.Frame(1f);
            Drop(0).AttemptGrant(body);

            Assert.True(Alive(drop));
            Assert.Empty(Prefixed());
            Assert.Equal(new[] { 1, 0, 0, 0, 0 }, Temporary(body));
        }
    }
}
