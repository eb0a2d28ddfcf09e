/*
 * Builds the two trader prefabs once the game's stock prefabs become available. Each trader is
 * cloned from a template merchant and emptied of stock, quest returns and conditional lines. It
 * then gets its own name token and dialogue tokens, is made persistent on the network, and is
 * registered with the prefab manager. The Created map records which kinds succeeded, so status
 * text and other code can ask whether a kind exists. Nothing is created until the event subscribed
 * in Register fires. AddLocalization supplies the English texts behind every token used here.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using TraderContracts.Core;
using UnityEngine;

namespace TraderContracts.Traders
{
    /// <summary>
    /// Registers the Saga and Astrid prefabs: clones a vanilla trader and strips its
    /// stock, quest returns and conditional lines, then gives it its own dialogue.
    /// </summary>
    internal static class TraderPrefabs
    {
        /// <summary>
        /// Holds only kinds whose clone was fully registered. A kind that failed has no entry, so
        /// IsRegistered returns false for it and Describe reports it as missing.
        /// </summary>
        private static readonly Dictionary<TraderKind, GameObject> Created = new();

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAll;
        }

        public static bool IsRegistered(TraderKind kind) => Created.ContainsKey(kind);

        /// <summary>
        /// Produces one comma-separated "name=ok" or "name=missing" pair per kind, in
        /// TraderKinds.All order.
        /// </summary>
        public static string Describe() => string.Join(", ",
            TraderKinds.All.Select(k => $"{TraderKinds.PrefabName(k)}={(IsRegistered(k) ? "ok" : "missing")}"));

        private static void CreateAll()
        {
            // Unsubscribes before building, so the clones are created once even if the event is
            // raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAll;

            foreach (TraderKind kind in TraderKinds.All)
            {
                // Each kind is attempted separately, so an exception while building one still lets
                // the other be created and logged.
                try
                {
                    Create(kind);
                }
                catch (System.Exception e)
                {
                    Log.Error($"Could not create the {TraderKinds.PrefabName(kind)} trader: {e}");
                }
            }
        }

        private static void Create(TraderKind kind)
        {
            string prefabName = TraderKinds.PrefabName(kind);
            string baseName = TraderKinds.BaseVanillaPrefab(kind);

            // A null result means the named template prefab could not be found. In that case the
            // kind is left out of Created.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, baseName);
            if (clone == null)
            {
                Log.Error($"Could not create the {prefabName} trader: vanilla prefab '{baseName}' not found");
                return;
            }

            Trader trader = clone.GetComponent<Trader>();
            if (trader == null)
            {
                Log.Error($"Could not create the {prefabName} trader: '{baseName}' has no Trader component");
                // The half-built clone is destroyed so that no trader lacking a Trader component
                // remains. Its kind stays out of Created.
                Object.Destroy(clone);
                return;
            }

            // These counts are taken before the lists are replaced and feed only the log line. A
            // null list counts as zero.
            int stockBefore = trader.m_items?.Count ?? 0;
            int usesBefore = trader.m_useItems?.Count ?? 0;
            int talkBefore = trader.m_randomTalkConditionals?.Count ?? 0;

            trader.m_name = TraderKinds.NameToken(kind);

            // Drop the template's stock, quest returns and conditional lines.
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();

            SetDialogue(trader, kind);

            // Keep the clone's ZNetView, or add one, and make it persistent.
            var clonedView = clone.GetComponent<ZNetView>();
            bool hadView = clonedView != null;
            if (clonedView == null)
                clonedView = clone.AddComponent<ZNetView>();
            // The template's persistence flag is read before being overwritten only so the log can
            // report it. The flag is then forced on regardless of the template's value.
            bool wasPersistent = clonedView.m_persistent;
            clonedView.m_persistent = true;

            // Registering with the prefab manager is what later lets ZNetScene.GetPrefab find this
            // name in SpawnAtCrosshair. The kind is marked created only after this step.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            Created[kind] = clone;

            // The component list is gathered only for the diagnostic log line.
            string components = string.Join(", ", clone.GetComponents<Component>()
                .Where(c => c != null)
                .Select(c => c.GetType().Name));

            Log.Info($"Created trader {prefabName} from {baseName}: removed {stockBefore} stock item(s), " +
                $"{usesBefore} quest return(s), "
                + $"{talkBefore} conditional line(s); ZNetView {(hadView ? "kept" : "added")} (persistent was {wasPersistent}); "
                + $"components: {components}");
        }

        /// <summary>
        /// Sets the trader's dialogue lines.
        /// </summary>
        private static void SetDialogue(Trader trader, TraderKind kind)
        {
            // Every entry is a localization token, resolved through the texts added in
            // AddLocalization, whose keys omit the leading "$". Both kinds receive the same lines.
            trader.m_randomGreets = Lines("$tc_vendor_greet");
            trader.m_randomTalk = Lines("$tc_vendor_talk1", "$tc_vendor_talk2");
            trader.m_randomStartTrade = Lines("$tc_vendor_start");
            trader.m_randomBuy = Lines("$tc_vendor_buy");
            trader.m_randomSell = Lines("$tc_sell");
            trader.m_randomGoodbye = Lines("$tc_goodbye");
            trader.m_randomGiveItemNo = Lines("$tc_giveitem_no");
            // A refused gift and an already-received use item both answer with the same "no use"
            // line.
            trader.m_randomUseItemAlreadyRecieved = Lines("$tc_giveitem_no");
        }

        /// <summary>
        /// Each call builds a new list, so no two traders or dialogue slots share a list instance.
        /// </summary>
        private static List<string> Lines(params string[] tokens) => tokens.ToList();

        /// <summary>
        /// Registers the English texts.
        /// </summary>
        public static void AddLocalization()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();

            // The language is held in a local because AddTranslation takes it by reference.
            string language = "English";
            // Entries containing {0} and similar are format strings that their callers fill; the
            // contract tooltip expects five values.
            var texts = new Dictionary<string, string>
            {
                { "tc_saga", "Saga" },
                { "tc_astrid", "Astrid" },
                { "tc_contracts", "Contracts" },
                { "tc_contract_signed", "Contract signed: {0}" },
                { "tc_contract_cant_afford", "You can't afford that contract." },

                { "tc_vendor_greet", "Welcome, traveller." },
                { "tc_vendor_talk1", "Sign a contract and I'll keep that stock for you." },
                { "tc_vendor_talk2", "Saga and Astrid both honour a signed contract." },
                { "tc_vendor_start", "Contracts on the left, wares in the middle." },
                { "tc_vendor_buy", "A fine choice." },
                { "tc_sell", "I'll take that off your hands." },
                { "tc_goodbye", "Safe travels." },
                { "tc_giveitem_no", "I have no use for that." },

                { "tc_contract_tooltip", "Unlocks {0}× {1} for {2} at {3} and {4}." },
                { "tc_contract_buy", "Sign" }
            };

            loc.AddTranslation(ref language, texts);
        }
    }
}
