/*
 * One short test a job, run through the plugin as the start (example/) joins it: the plugin loaded
 * into the stand-in world with one peer, Bob, who has no plugin; commands typed into the game
 * console; the store opened and clicked. The plugin's state is static, so every test here shares
 * one started world and runs one after another; each test starts from Reset.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using TraderContracts.Core;
using UnityEngine;
using Xunit;

namespace TraderContracts.Tests
{
    /// <summary>
    /// Starts the plugin once for the whole collection. The contracts file must exist before
    /// Host.Start so the first load finds it. Reset puts the shared world back before each test.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// Wood and Resin state their contract prices. Amber gives only its biome, so its contract
        /// price is derived (500 for Swamp, as tc_status shows).
        /// </summary>
        public const string Contracts =
            "- contract: Wood\n  contract price: 40\n- contract: Resin\n  contract price: 30\n- contract: Amber\n  biome: swamp\n";

        /// <summary>
        /// A folder unique to this run, so parallel or earlier runs cannot leave files behind in
        /// it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tc-jobs-" + Guid.NewGuid().ToString("N"));
        public string Config => Path.Combine(Folder, "BepInEx", "config");
        /// <summary>
        /// The contracts file sits in the plugin's config folder. A different ContractsFile setting
        /// is looked up in the same folder.
        /// </summary>
        public string ContractsPath => Path.Combine(Config, Plugin.PluginGuid, "contracts.yaml");
        public string TradersExtendedCfg => Path.Combine(Config, "TradersExtended.traders.cfg");
        /// <summary>
        /// Game time handed to Host.Tick. It starts at 1 and only grows, so waits spread over
        /// several Tick calls add up.
        /// </summary>
        public float Now { get; private set; } = 1f;
        private readonly Vector3 _storeHome;
        /// <summary>
        /// Counts WriteContracts calls so that each write gets a later timestamp than the one
        /// before.
        /// </summary>
        private int _writes;

        public PluginFixture()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ContractsPath));
            File.WriteAllText(ContractsPath, Contracts);
            Capture(() => Host.Start(Folder, new[] { "Bob" }));
            // Runs one frame with no time passed before the store panel's home position is
            // recorded for Reset.
            Tick(0f);
            _storeHome = StoreGui.instance.m_rootPanel.transform.localPosition;
        }

        public static string Capture(Action action)
        {
            // The previous writer is restored in finally, so output still goes to the right place
            // if the action throws.
            var saved = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(saved); }
            return output.ToString();
        }

        // One frame, the given number of seconds after the last one; returns what it printed.
        public string Tick(float seconds)
        {
            Now += seconds;
            return Capture(() => Host.Tick(Now));
        }

        // Writes the contracts file with a write time of its own and lets the store see it.
        public string WriteContracts(string text)
        {
            File.WriteAllText(ContractsPath, text);
            // A base time plus one minute per write makes each write's timestamp differ, even when
            // two writes land within the same second. The 1.5 second tick is the time these tests
            // let pass before expecting the reload's log.
            File.SetLastWriteTimeUtc(ContractsPath, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(++_writes));
            return Tick(1.5f);
        }

        public static GameObject Column => StoreGui.instance.m_rootPanel.transform.Find("TraderContracts_Contracts").gameObject;

        // No keys, no coins, no trader of ours, the store closed with an empty filter, settings as bound.
        public void Reset()
        {
            var player = Player.m_localPlayer;
            // Removes every unique key, both contract and boss keys, so no test inherits another's
            // unlocks.
            foreach (var key in player.GetUniqueKeys()) player.RemoveUniqueKey(key);
            player.GetInventory().RemoveItem("$item_coins", player.GetInventory().CountItems("$item_coins"));
            foreach (var trader in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None)
                .Where(t => Utils.GetPrefabName(t.gameObject) is "Saga" or "Astrid"))
                UnityEngine.Object.Destroy(trader.gameObject);
            var filter = Column.transform.Find("FilterField").GetComponent<TMP_InputField>();
            // Setting the text raises onValueChanged only when it differs, so a filter left by an
            // earlier test is cleared through the same event typing uses.
            filter.text = "";
            filter.DeactivateInputField();
            StoreGui.instance.m_rootPanel.SetActive(false);
            // Moves the store back to where it was at start, in case a test moved it.
            StoreGui.instance.m_rootPanel.transform.localPosition = _storeHome;
            // Puts back the setting values the tests rely on.
            PluginConfig.ContractsColumnX.Value = -250f;
            PluginConfig.ServerCommandLog.Value = true;
        }

        public void Dispose()
        {
            Capture(Host.Stop);
            // A folder still in use is left behind rather than failing the run.
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Every test class in the "Plugin" collection shares one PluginFixture, and xUnit runs tests
    /// within a collection one at a time.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

    [Collection("Plugin")]
    public sealed class JobTests
    {
        private readonly PluginFixture F;
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// xUnit creates a new instance for each test, so Reset runs before every test.
        /// </summary>
        public JobTests(PluginFixture fixture)
        {
            F = fixture;
            F.Reset();
        }

        /// <summary>
        /// Runs each line through the game console in order and returns all of their output
        /// together.
        /// </summary>
        private static string Run(params string[] lines) =>
            PluginFixture.Capture(() => { foreach (var line in lines) global::Console.instance.TryRunCommand(line); });

        // A Saga at the player's feet, her store opened with the game's `use`.
        private static void OpenSaga()
        {
            // Places a Saga clone and expects the console's use command to open her store.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Saga"), new Vector3(0f, 0f, 2f), Quaternion.identity);
            Assert.Contains("Trading with Saga", Run("use"));
        }

        /// <summary>
        /// Returns the traders now in the scene whose prefab name matches.
        /// </summary>
        private static Trader[] Live(string prefab) => UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None)
            .Where(t => Utils.GetPrefabName(t.gameObject) == prefab).ToArray();

        [Fact]
        public void ContractsFileLoadsAndReloadsOnEditWithTheTradersExtendedCheck()
        {
            // The Traders Extended file is written first, so the reload reports its check with
            // '(contracts reloaded)'. Wood and resin load; Nosuch, the second wood and Stone's
            // stack of 0 make the three skips. finally restores the normal file for later tests.
            File.WriteAllText(F.TradersExtendedCfg, "saga.DisableOtherModsItems = true\n");
            try
            {
                string log = F.WriteContracts("- contract: Wood\n- contract: Nosuch\n- contract: wood\n- contract: Stone\n  stack: 0\n- contract: resin\n");
                Assert.Contains("Contracts: loaded 2 (Wood, Resin); skipped 3: ", log);
                Assert.Contains("unknown item 'Nosuch'", log);
                Assert.Contains("duplicate of an earlier Wood entry", log);
                Assert.Contains("item stack size must be 1", log);
                Assert.Contains("is on for Saga (contracts reloaded)", log);
            }
            finally
            {
                File.Delete(F.TradersExtendedCfg);
                F.WriteContracts(PluginFixture.Contracts);
            }
        }

        [Fact]
        public void MissingContractsFileIsReported()
        {
            File.Delete(F.ContractsPath);
            try
            {
                // Once the file is gone, the next 1.5 second step reports it missing by its full
                // path.
                Assert.Contains("Contracts: no contracts loaded: file not found: " + F.ContractsPath, F.Tick(1.5f));
            }
            finally
            {
                F.WriteContracts(PluginFixture.Contracts);
            }
        }

        [Fact]
        public void AnotherContractsFileSettingLoadsThatFile()
        {
            try
            {
                // Changing the setting reloads at once, inside the setter, so the report is
                // captured from that assignment alone.
                string log = PluginFixture.Capture(() => PluginConfig.ContractsFile.Value = "other.yaml");
                Assert.Contains("file not found: " + Path.Combine(Path.GetDirectoryName(F.ContractsPath), "other.yaml"), log);
            }
            finally
            {
                PluginFixture.Capture(() => PluginConfig.ContractsFile.Value = "contracts.yaml");
            }
        }

        [Fact]
        public void ClientBuildsItsContractsFromTheServersText()
        {
            File.Delete(F.ContractsPath);
            // With the file deleted and this side no longer the config's source, the three
            // contracts can only come from the synced contracts text. Setting DebugLogging is what
            // triggers the load here.
            PluginConfig.Sync.IsSourceOfTruth = false;
            try
            {
                Assert.Contains("Contracts: loaded 3 (Wood, Resin, Amber)", PluginFixture.Capture(() => PluginConfig.DebugLogging.Value = true));
            }
            finally
            {
                PluginConfig.Sync.IsSourceOfTruth = true;
                PluginFixture.Capture(() => PluginConfig.DebugLogging.Value = false);
                F.WriteContracts(PluginFixture.Contracts);
            }
        }

        [Fact]
        public void SagaAndAstridPrefabsAreRegisteredFromHildir()
        {
            foreach (var name in new[] { "Saga", "Astrid" })
            {
                // The prefabs exist, their names localize to Saga and Astrid, and their own item
                // lists are empty.
                var trader = ZNetScene.instance.GetPrefab(name)?.GetComponent<Trader>();
                Assert.NotNull(trader);
                Assert.Equal(name, Localization.instance.Localize(trader.m_name));
                Assert.Empty(trader.m_items);
            }
        }

        [Fact]
        public void SpawnPlacesSagaAndRemoveTakesHerAway()
        {
            // Saga is placed at 0, 0, 3, and tc_remove without a name takes her away.
            Assert.Contains("Placed Saga at 0, 0, 3.", Run("tc_spawn saga"));
            Assert.Single(Live("Saga"));
            Assert.Contains("Removed Saga.", Run("tc_remove"));
            Assert.Empty(Live("Saga"));
        }

        [Fact]
        public void GrantAndRevokeChangeThePlayersContractKeys()
        {
            // Host is the local player's name, and self targets that player.
            Assert.Contains("Granted to Host: Wood", Run("tc_grant self Wood"));
            Assert.True(Me.HaveUniqueKey("TC_Wood"));
            Assert.Contains("Revoked from Host: Wood", Run("tc_revoke self Wood"));
            Assert.False(Me.HaveUniqueKey("TC_Wood"));
        }

        [Fact]
        public void UnlockAndLockChangeThePlayersBossKeys()
        {
            // The swamp biome maps to the boss key defeated_gdking.
            Assert.Contains("Unlocked for Host: Swamp (defeated_gdking)", Run("tc_unlock self swamp"));
            Assert.True(Me.HaveUniqueKey("defeated_gdking"));
            Assert.Contains("Locked again for Host: Swamp (defeated_gdking)", Run("tc_lock self swamp"));
            Assert.False(Me.HaveUniqueKey("defeated_gdking"));
        }

        [Fact]
        public void ListShowsWhatThePlayerOwns()
        {
            Me.AddUniqueKey("TC_Wood");
            // 3 is the number of contracts in the fixture file.
            Assert.Contains("Host owns 1 of 3 contract(s): Wood", Run("tc_list"));
        }

        [Fact]
        public void StatusAndDumpStorePrintTheirText()
        {
            string status = Run("tc_status");
            Assert.Contains("Contracts: loaded 3 (Wood, Resin, Amber)", status);
            Assert.Contains("  Amber (Swamp, contract 500", status);
            Assert.Contains("Traders: Saga=ok, Astrid=ok", status);
            Assert.Contains("Traders Extended: Disable other mods items: off for our traders", status);
            Assert.Contains("\n  TraderContracts_Contracts", Run("tc_dumpstore"));
        }

        [Fact]
        public void RequestFromANonAdminIsRefused()
        {
            // Bob's uid is taken from the peer list. The request is handed straight to the admin
            // RPC as if Bob had sent it, and Bob is not an admin.
            long bob = ZNet.instance.m_peers.Single(p => p.m_playerName == "Bob").m_uid;
            var package = new ZPackage();
            package.Write(AdminPacket.Request(AdminOp.Grant, "self", "Wood").ToBytes());
            string log = PluginFixture.Capture(() => NetworkManager.Instance.Rpcs["TraderContracts_Admin"].Receive(bob, package));
            Assert.Contains("[server] Refused Bob: tc_grant self Wood (not an admin)", log);
        }

        [Fact]
        public void RequestForAPlayerWhoIsNotOnlineIsAnswered()
        {
            Assert.Contains("Player not online: Nobody", Run("tc_grant Nobody Wood"));
        }

        [Fact]
        public void RequestToAPeerWithoutThePluginTimesOutAfter15Seconds()
        {
            // Bob has no plugin, so nothing comes back at once. After 14.5 seconds there is still
            // no timeout; one more second passes 15 and the request times out.
            Assert.Equal("", Run("tc_grant Bob Wood"));
            Assert.DoesNotContain("No answer from Bob", F.Tick(14.5f));
            Assert.Contains("No answer from Bob", F.Tick(1f));
        }

        [Fact]
        public void CommandLogIsWrittenOnlyWhileServerCommandLogIsOn()
        {
            // The log name uses the local date, as the file name is built here.
            string file = Path.Combine(F.Folder, "BepInEx", "TraderContracts", $"commands-{DateTime.Now:yyyy-MM-dd}.log");
            Run("tc_grant self Wood");
            Assert.Contains(" GRANT Host -> Host: Wood", File.ReadAllText(file));
            string before = File.ReadAllText(file);
            // With the log off, the revoke still takes effect but the log file stays byte for byte
            // as it was.
            PluginConfig.ServerCommandLog.Value = false;
            Run("tc_revoke self Wood");
            Assert.False(Me.HaveUniqueKey("TC_Wood"));
            Assert.Equal(before, File.ReadAllText(file));
        }

        [Fact]
        public void ContractsColumnIsShownAtSagaAndHiddenAtHildir()
        {
            // Saga's store shows the column with a Wood entry. Once she is destroyed, use reaches
            // Hildir, and the column is hidden there.
            OpenSaga();
            Assert.True(PluginFixture.Column.activeSelf);
            Assert.NotNull(PluginFixture.Column.transform.Find("ItemList/Items/ListRoot/Contract_Wood"));
            UnityEngine.Object.Destroy(Live("Saga")[0].gameObject);
            Assert.Contains("Trading with Hildir", Run("use"));
            Assert.False(PluginFixture.Column.activeSelf);
        }

        [Fact]
        public void SigningAContractTakesCoinsGrantsTheKeyAndStocksTheItem()
        {
            // 100 coins minus Wood's contract price of 40 leaves 60. The stock then lists Wood x1
            // at price 1.
            Run("spawn Coins 100");
            OpenSaga();
            Run("click Contract_Wood", "click BuyButton");
            Assert.Equal(60, Me.GetInventory().CountItems("$item_coins"));
            Assert.True(Me.HaveUniqueKey("TC_Wood"));
            Assert.Contains("ItemElement(Clone): Wood x1, price 1", Run("screen"));
        }

        [Fact]
        public void SigningWithoutCoinsIsRefused()
        {
            OpenSaga();
            // With no coins the Wood entry is greyed and the buy button is disabled, so no key is
            // granted.
            Assert.Contains("Contract_Wood: Wood Contract, price 40, greyed", Run("screen"));
            Assert.Contains("BuyButton is disabled", Run("click Contract_Wood", "click BuyButton"));
            Assert.False(Me.HaveUniqueKey("TC_Wood"));
        }

        [Fact]
        public void OwnedContractsItemIsInSagasStock()
        {
            // The Saga prefab's available items change with the local player's contract keys
            // alone, without opening the store.
            var saga = ZNetScene.instance.GetPrefab("Saga").GetComponent<Trader>();
            Assert.DoesNotContain(saga.GetAvailableItems(), i => i.m_prefab.name == "Resin");
            Me.AddUniqueKey("TC_Resin");
            Assert.Single(saga.GetAvailableItems(), i => i.m_prefab.name == "Resin");
        }

        [Fact]
        public void TypingInTheFilterNarrowsTheListAndCountsAsChatFocus()
        {
            OpenSaga();
            Assert.False(Chat.instance.HasFocus());
            // Typing 'res' leaves Resin and hides Wood. While the filter has the keyboard, Chat
            // reports focus.
            string screen = Run("type res", "screen");
            Assert.True(Chat.instance.HasFocus());
            Assert.Contains("Contract_Resin", screen);
            Assert.DoesNotContain("Contract_Wood", screen);
        }

        [Fact]
        public void ColumnSetFarLeftIsKeptOnScreen()
        {
            // After the store opens and one frame passes, a column set 5000 units left has its
            // bottom-left corner pulled back to between 0 and 20.
            PluginConfig.ContractsColumnX.Value = -5000f;
            OpenSaga();
            F.Tick(0.1f);
            var corners = new Vector3[4];
            ((RectTransform)PluginFixture.Column.transform).GetWorldCorners(corners);
            Assert.InRange(corners[0].x, 0f, 20f);
        }

        [Fact]
        public void TradersExtendedDisablingOtherModsItemsIsWarnedByThePoll()
        {
            File.WriteAllText(F.TradersExtendedCfg, "saga.DisableOtherModsItems = true\n");
            try
            {
                // Within a 6 second step, the poll finds the Traders Extended setting and warns,
                // tagged '(config)'.
                Assert.Contains("[Warning:Trader Contracts] Traders Extended's \"Disable other mods items\" is on for Saga (config)", F.Tick(6f));
            }
            finally
            {
                File.Delete(F.TradersExtendedCfg);
                // A further 6 second step lets the poll see that the file is gone before the next
                // test runs.
                F.Tick(6f);
            }
        }
    }
}
