/*
 * Adds a contracts column to the merchant's shop window and feeds unlocked items into the
 * merchant's stock. Harmony postfixes drive everything. After the store's Awake,
 * ContractsPanel.Create clones the store's root panel into a stripped-down column. After every
 * FillList, Refresh shows or hides the column and Rebuild repopulates its cards from
 * TraderOffers.ContractsFor. After Update, KeepOnScreen nudges the frame back inside the left
 * screen edge. The selection is a contract key held in static state shared by Rebuild,
 * UpdateSelection and BuySelected, and a purchase ends by calling FillList, which re-enters
 * Refresh through the same postfix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using TraderContracts.Contracts;
using TraderContracts.Core;
using UnityEngine;
using UnityEngine.UI;

namespace TraderContracts.Traders
{
    /// <summary>
    /// The second column in the shop window: a scrollable, filterable list of
    /// contracts.
    ///
    /// The column is a clone of the stock store panel with the game's own
    /// components destroyed. Every card in its list is placed by hand and only
    /// `Rebuild()` repopulates it. Buying refreshes the store, which rebuilds the
    /// list so cards you can no longer afford grey out.
    /// </summary>
    internal static class ContractsPanel
    {
        /// <summary>
        /// Reads the store's private merchant field. When it is null, KindOf maps it to None and
        /// the column is hidden.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

        /// <summary>The store's private list refresh.</summary>
        private static readonly MethodInfo FillListMethod =
            AccessTools.Method(typeof(StoreGui), "FillList");

        /// <summary>
        /// The clone's object name, which shows up under the root panel in Dump output.
        /// </summary>
        private const string PanelName = "TraderContracts_Contracts";
        /// <summary>
        /// Name of a badge child that Rebuild looks up on every card and hides when it is present.
        /// </summary>
        private const string NonTeleportableIconName = "TradersExtended_NonTeleportable";

        /// <summary>
        /// The store the column was built for. Refresh and KeepOnScreen ignore any other StoreGui
        /// instance, and Select and BuySelected, which get no store argument, read this field.
        /// </summary>
        private static StoreGui _store;
        private static GameObject _panel;
        private static RectTransform _listRoot;
        /// <summary>
        /// The card every contract card is instantiated from. It stays in the list root and Rebuild
        /// never destroys it, because it is never added to Elements.
        /// </summary>
        private static GameObject _template;
        private static RectTransform _tooltipAnchor;
        private static Button _buyButton;
        private static TMP_InputField _filter;
        /// <summary>
        /// The list root's height as cloned. It is the floor for the list size, so a short list
        /// still fills the scroll area.
        /// </summary>
        private static float _baseListHeight;

        /// <summary>
        /// Elements and Shown are parallel lists: Elements[i] is the card for Shown[i], which
        /// UpdateSelection relies on. Only Rebuild fills them, and it always fills both together.
        /// </summary>
        private static readonly List<GameObject> Elements = new List<GameObject>();
        private static readonly List<Contract> Shown = new List<Contract>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, so the per-frame KeepOnScreen allocates no array.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// The selection is held as a contract key rather than an index, so it survives reordering
        /// and filtering. Null means nothing is selected.
        /// </summary>
        private static string _selectedKey;
        /// <summary>
        /// Shared by Refresh and KeepOnScreen. After the first failure in either, neither logs
        /// again, which keeps a per-frame error from flooding the log.
        /// </summary>
        private static bool _errorLogged;

        /// <summary>
        /// The horizontal distance the column is kept from the left screen edge, in
        /// screen pixels.
        /// </summary>
        private const float ScreenMargin = 8f;

        /// <summary>
        /// Typing in the filter must not trigger inventory and hotbar keys. Read by
        /// the `Chat.HasFocus` postfix.
        /// </summary>
        public static bool FilterFocused => _filter != null && _filter.isFocused && StoreGui.IsVisible();

        /// <summary>
        /// Builds the column once per store instance. It clones the root panel under itself, strips
        /// the game's scripts and unneeded children, rewires the buy button and the filter, and
        /// leaves the column inactive until Refresh decides to show it.
        /// </summary>
        public static void Create(StoreGui store)
        {
            _store = store;
            Elements.Clear();
            Shown.Clear();

            var root = store.m_rootPanel;
            // The clone is parented to the root panel it copies, so it moves with the store frame
            // and its localPosition offset is in the frame's local space.
            _panel = UnityEngine.Object.Instantiate(root, root.transform);
            _panel.name = PanelName;
            // Stays hidden until Refresh sees a recognised merchant.
            _panel.SetActive(false);

            // Every script whose namespace isn't UnityEngine or TMPro is destroyed, so game logic
            // copied with the panel doesn't run on the clone. A type with no namespace reads as
            // empty text and is destroyed too.
            foreach (var component in _panel.GetComponents<MonoBehaviour>())
            {
                string ns = component.GetType().Namespace ?? "";
                if (!ns.StartsWith("UnityEngine") && !ns.StartsWith("TMPro"))
                {
                    UnityEngine.Object.Destroy(component);
                }
            }

            // Keep only the parts of the clone the column needs: its backgrounds,
            // borders, title, list, buy button, tooltip anchor and filter.
            foreach (var child in _panel.transform.Cast<Transform>().ToList())
            {
                // Any child whose name contains bkg or border is kept; the others are kept only by
                // an exact name match.
                string n = child.name;
                if (!(n.Contains("bkg") || n.Contains("border") || n == "topic" || n == "ItemList" ||
                      n == "BuyButton" || n == "TooltipAnchor" || n == "FilterField"))
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            // Borders and the tooltip anchor that reach past the right edge are
            // pulled back by one panel width.
            foreach (Transform border in _panel.transform)
            {
                // Worked example: an anchorMax.x of 2 becomes 1, so a stretch that reached one
                // panel width past the right edge now ends at the column's own edge.
                if (border.name.Contains("border") || border.name == "TooltipAnchor")
                {
                    var r = border as RectTransform;
                    if (r != null && r.anchorMax.x > 1f)
                    {
                        r.anchorMax = new Vector2(r.anchorMax.x - 1f, r.anchorMax.y);
                    }
                }
            }

            // The path is fixed. If the clone has no such node, _listRoot stays null and Rebuild
            // shows no cards.
            _listRoot = _panel.transform.Find("ItemList/Items/ListRoot") as RectTransform;
            // The template is looked up inside the clone by the store's list element name. If it
            // isn't found, the store's own element is used, which lives outside the clone.
            _template = _listRoot != null
                ? _listRoot.Find(store.m_listElement.name)?.gameObject
                : null;
            if (_template == null)
            {
                _template = store.m_listElement;
            }

            // Clear out the cloned list, keeping only the card template.
            foreach (var child in _listRoot != null
                ? _listRoot.Cast<Transform>().ToList()
                : new List<Transform>())
            {
                // The template survives so every later card can be instantiated from it.
                if (child.gameObject != _template)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            // Zero when the list root is missing.
            _baseListHeight = _listRoot != null ? _listRoot.rect.height : 0f;

            // The clone's own tooltip anchor, or the store's when the clone has none.
            _tooltipAnchor = (_panel.transform.Find("TooltipAnchor") as RectTransform)
                ?? store.m_tooltipAnchor;

            var topic = _panel.transform.Find("topic")?.GetComponent<TMP_Text>();
            if (topic != null)
            {
                topic.text = TraderOffers.Localize("$tc_contracts");
            }

            _buyButton = _panel.transform.Find("BuyButton")?.GetComponent<Button>();
            if (_buyButton != null)
            {
                // Cloning an element copies its listeners, so the click handler must be
                // this panel's own.
                var click = _buyButton.onClick;
                // RemoveAllListeners clears only listeners added at runtime. Persistent ones set
                // up in the editor are switched off one by one instead.
                for (int i = 0; i < click.GetPersistentEventCount(); i++)
                {
                    click.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                }
                click.RemoveAllListeners();
                click.AddListener(BuySelected);
                // UIGamePad components copied with the button are destroyed as well.
                foreach (var dpad in _buyButton.GetComponents<UIGamePad>())
                {
                    UnityEngine.Object.Destroy(dpad);
                }
                var label = _buyButton.transform.Find("Text")?.GetComponent<TMP_Text>();
                if (label != null)
                {
                    label.text = TraderOffers.Localize("$tc_contract_buy");
                }
            }

            _filter = _panel.transform.Find("FilterField")?.GetComponent<TMP_InputField>();
            if (_filter != null)
            {
                // Runtime listeners on the copied field are dropped before the column's own is
                // attached.
                _filter.onValueChanged.RemoveAllListeners();
                // The text is cleared before the listener is added, so clearing it triggers no
                // Rebuild.
                _filter.text = "";
                _filter.onValueChanged.AddListener(_ =>
                {
                    // Every edit of the filter rebuilds the list, but only while the column is
                    // shown. A hidden column is filled on its next Refresh instead.
                    if (_store != null && Player.m_localPlayer != null && _panel != null && _panel.activeSelf)
                    {
                        Rebuild(_store, Player.m_localPlayer);
                    }
                });
            }
            // Positions the column before it is first shown.
            ApplyOffset();

            // Reports found or MISSING for the list and the button, so a layout mismatch shows up
            // in the log.
            Log.Info("Contracts column added to the store (list " + (_listRoot != null ? "found" : "MISSING") +
                ", button " + (_buyButton != null ? "found" : "MISSING") +
                ", offset " + PluginConfig.ContractsColumnOffset + ")");
        }

        /// <summary>
        /// Places the column at the configured offset, in the store window's local
        /// pixels: +x right, +y up. Applied at `Create` and every `Refresh`, so an
        /// edit picks up while the store is open.
        /// </summary>
        private static void ApplyOffset()
        {
            if (_panel != null)
            {
                var o = PluginConfig.ContractsColumnOffset;
                _panel.transform.localPosition = new Vector3(o.x, o.y, 0f);
            }
        }

        /// <summary>Called after every `StoreGui.FillList()`: decides whether the column is shown and fills it.</summary>
        public static void Refresh(StoreGui store)
        {
            // Runs after the store's own FillList, so the stock list is already filled when the
            // column is rebuilt.
            try
            {
                // Ignores a column that was never built, and any store other than the one Create
                // cloned from.
                if (_panel == null || store != _store)
                {
                    return;
                }
                var trader = TraderRef(store);
                var player = Player.m_localPlayer;
                // The column is shown only at a merchant that KindOf recognises, and only when a
                // local player exists. At any other merchant it is hidden and left unfilled.
                bool show = TraderOffers.KindOf(trader) != TraderKind.None && player != null;
                _panel.SetActive(show);
                if (!show)
                {
                    return;
                }
                // Setting localPosition again also undoes any shift KeepOnScreen gave the column
                // itself. KeepOnScreen recomputes that shift on the next Update.
                ApplyOffset();
                Rebuild(store, player);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged. Later ones, from here or from KeepOnScreen,
                // are swallowed.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log.Error("Contracts column failed (further errors hidden): " + ex);
                }
            }
        }

        /// <summary>
        /// Destroys the previous cards, then creates one card for each available contract that
        /// passes the filter and whose item prefab resolves, placing each by hand. Finally it keeps
        /// or resets the selection and updates the buy button.
        /// </summary>
        private static void Rebuild(StoreGui store, Player player)
        {
            foreach (var element in Elements)
            {
                UnityEngine.Object.Destroy(element);
            }
            Elements.Clear();
            Shown.Clear();
            // The lists are cleared before this check, so a column without a list root ends with
            // both lists empty and still in step.
            if (_listRoot == null || _template == null)
            {
                return;
            }

            // Coins are counted once per rebuild; a card is affordable when its price is at most
            // this count, so a price equal to it still counts.
            int coins = Coins(store, player);
            var contracts = TraderOffers.ContractsFor(player);
            // The filter is trimmed, so a text of only spaces shows every contract.
            string filter = _filter != null ? _filter.text?.Trim() ?? "" : "";
            if (filter.Length > 0)
            {
                contracts = contracts.Where(c => Matches(c, filter)).ToList();
            }

            // Each card takes one item spacing of height. With a spacing of 30, ten contracts need
            // 300, and the list grows to that whenever its cloned height is smaller.
            float spacing = store.m_itemSpacing;
            // The list is at least as tall as it was cloned; more cards than that scroll.
            _listRoot.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical, Mathf.Max(_baseListHeight, contracts.Count * spacing));

            foreach (var contract in contracts)
            {
                var item = ContractStore.GetItem(contract.Item);
                if (item == null)
                {
                    continue;
                }
                // The row index counts only cards actually created, so a contract skipped for a
                // missing item leaves no gap.
                int row = Shown.Count;

                var card = UnityEngine.Object.Instantiate(_template, _listRoot);
                card.SetActive(true);
                card.name = "Contract_" + contract.Item;
                var rect = (RectTransform)card.transform;
                // x centres the card and is also used as a top inset. For a list 300 wide and a
                // card 280 wide, x is 10, so card 0 sits at (10, -10) and card 2 at (10, -2 ×
                // spacing - 10).
                float x = (_listRoot.rect.width - rect.rect.width) / 2f;
                rect.anchoredPosition = new Vector2(x, row * -spacing - x);

                bool affordable = contract.ContractPrice <= coins;
                string name = TraderOffers.ContractName(contract, item);

                // Each card part is optional: if the template lacks a child, that part is skipped.
                var icon = card.transform.Find("icon")?.GetComponent<Image>();
                if (icon != null)
                {
                    icon.sprite = item.m_itemData.GetIcon();
                    icon.color = affordable ? Color.white : new Color(1f, 0f, 1f, 0f);
                }
                var nameText = card.transform.Find("name")?.GetComponent<TMP_Text>();
                if (nameText != null)
                {
                    // FitName runs before the text is set, so the sizing settings are in place
                    // when the name is laid out.
                    FitName(nameText);
                    nameText.text = name;
                    nameText.color = affordable ? Color.white : Color.grey;
                }
                var price = Utils.FindChild(card.transform, "price")?.GetComponent<TMP_Text>();
                if (price != null)
                {
                    price.text = contract.ContractPrice.ToString();
                    price.color = affordable ? Color.white : Color.grey;
                }
                // A contract card never shows the non-teleportable badge.
                card.transform.Find(NonTeleportableIconName)?.gameObject.SetActive(false);

                // The tooltip uses the column's anchor, so it opens beside the column rather than
                // the stock list.
                card.GetComponent<UITooltip>()?.Set(name, TraderOffers.ContractTooltip(contract, item),
                    _tooltipAnchor);

                // Bound by key, so a card keeps its contract whatever the order.
                var button = card.GetComponent<Button>();
                if (button != null)
                {
                    // Runtime listeners on the card are cleared before the select handler is
                    // added, so a click only selects.
                    button.onClick.RemoveAllListeners();
                    string key = contract.Key;
                    button.onClick.AddListener(() => Select(key));
                }

                Elements.Add(card);
                Shown.Add(contract);
            }

            // If the selected key is no longer listed, for example after a purchase or a filter
            // change, the first card becomes selected, or nothing when the list is empty.
            if (Shown.All(c => c.Key != _selectedKey))
            {
                _selectedKey = Shown.Count > 0 ? Shown[0].Key : null;
            }
            UpdateSelection(store, player);
        }

        /// <summary>
        /// Case-insensitive substring match against the displayed name, the raw item name and the
        /// biome's display name; for example, a filter of "ab" matches an item named "Slab".
        /// Without an item prefab, the raw item name stands in for the display name.
        /// </summary>
        private static bool Matches(Contract contract, string filter)
        {
            var item = ContractStore.GetItem(contract.Item);
            string name = item != null ? TraderOffers.ContractName(contract, item) : contract.Item;
            return name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   contract.Item.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   Biomes.DisplayName(contract.Biome).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Card click handler. It stores the key and refreshes the highlights and the buy button
        /// without rebuilding any cards.
        /// </summary>
        private static void Select(string key)
        {
            _selectedKey = key;
            if (_store != null && Player.m_localPlayer != null)
            {
                UpdateSelection(_store, Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Walks Elements and Shown in parallel and toggles each card's "selected" child. The buy
        /// button is enabled only for a selected contract the player can afford right now. Coins
        /// are recounted here because Select reaches this method without a Rebuild.
        /// </summary>
        private static void UpdateSelection(StoreGui store, Player player)
        {
            Contract selected = null;
            for (int i = 0; i < Elements.Count; i++)
            {
                bool chosen = Shown[i].Key == _selectedKey;
                Elements[i].transform.Find("selected")?.gameObject.SetActive(chosen);
                if (chosen)
                {
                    selected = Shown[i];
                }
            }
            if (_buyButton != null)
            {
                _buyButton.interactable = selected != null && selected.ContractPrice <= Coins(store, player);
            }
        }

        /// <summary>
        /// Buy button handler. It rechecks availability and coins at click time rather than
        /// trusting the list, then takes the coins, grants the key, reports the purchase to the
        /// merchant and refills the store.
        /// </summary>
        private static void BuySelected()
        {
            var store = _store;
            var player = Player.m_localPlayer;
            // The selection is looked up among the shown cards, so a contract hidden by the filter
            // can't be bought.
            var contract = Shown.FirstOrDefault(c => c.Key == _selectedKey);
            if (store == null || player == null || contract == null)
            {
                return;
            }
            // The contract may have stopped being available since the list was built. The refill
            // then rebuilds the column without it.
            if (TraderOffers.ContractsFor(player).All(c => c.Key != contract.Key))
            {
                FillList(store);  // no longer available: tidy the list and stop here
                return;
            }
            var currency = Currency(store);
            // Coins would already return 0 without a currency, but the currency is needed below
            // for its item name, so a null currency is caught here.
            if (currency == null || Coins(store, player) < contract.ContractPrice)
            {
                player.Message(MessageHud.MessageType.Center, TraderOffers.Localize("$tc_contract_cant_afford"));
                return;
            }

            // Coins are removed by the currency's shared item name before the key is granted.
            // Later lookups pass player.HaveUniqueKey to Offers, so they see this key.
            player.GetInventory().RemoveItem(currency.m_itemData.m_shared.m_name, contract.ContractPrice);
            player.AddUniqueKey(contract.Key);
            var item = ContractStore.GetItem(contract.Item);
            string name = item != null ? TraderOffers.ContractName(contract, item) : contract.Item;
            // The localised message template gets the contract's display name, or the raw item
            // name when the item prefab is missing.
            player.Message(MessageHud.MessageType.Center, string.Format(TraderOffers.Localize("$tc_contract_signed"), name));
            Log.Info($"Bought the {contract.Item} contract for {contract.ContractPrice} {currency.name} (key {contract.Key})");

            var trader = TraderRef(store);
            if (trader != null)
            {
                // The purchase is reported to the merchant through OnBought as a trade item built
                // from the contract's name, price and key.
                trader.OnBought(new Trader.TradeItem
                {
                    m_name = name,
                    m_price = contract.ContractPrice,
                    m_buyKey = contract.Key,
                    m_tooltip = "",
                });
            }
            // The store's buy effects, if any, play at the store's position.
            store.m_buyEffects?.Create(store.transform.position, Quaternion.identity);

            // Clearing the selection makes Rebuild pick the first remaining card. FillList
            // refreshes the stock list, and through the FillList postfix this column is rebuilt
            // with the new coin count.
            _selectedKey = null;
            FillList(store);
        }

        /// <summary>
        /// Calls the store's private list refresh by reflection. If the method wasn't found,
        /// nothing happens. An exception becomes a warning carrying the inner exception's message,
        /// which reflection wraps around the real cause.
        /// </summary>
        private static void FillList(StoreGui store)
        {
            try
            {
                FillListMethod?.Invoke(store, null);
            }
            catch (Exception ex)
            {
                Log.Warning("Could not refresh the store after a contract purchase: " +
                    (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// The store's coin prefab, falling back to the object database's "Coins" prefab; null when
        /// neither exists.
        /// </summary>
        private static ItemDrop Currency(StoreGui store)
        {
            return store.m_coinPrefab != null
                ? store.m_coinPrefab
                : ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        }

        /// <summary>
        /// How many currency items the player carries, matched by shared item name. It is 0 without
        /// a currency, which makes every contract with a positive price unaffordable.
        /// </summary>
        private static int Coins(StoreGui store, Player player)
        {
            var coin = Currency(store);
            return coin != null
                ? player.GetInventory().CountItems(coin.m_itemData.m_shared.m_name)
                : 0;
        }

        /// <summary>
        /// Keeps the column inside the screen horizontally, after the store has laid
        /// out its frame this frame: when the column reaches past the left edge, the
        /// frame is shifted right by that much.
        /// </summary>
        public static void KeepOnScreen(StoreGui store)
        {
            try
            {
                // Does nothing unless this store's column exists and is active in the hierarchy.
                if (_panel == null || store != _store || !_panel.activeInHierarchy)
                {
                    return;
                }
                var canvas = _panel.GetComponentInParent<Canvas>();
                canvas = canvas != null ? canvas.rootCanvas : null;
                if (canvas == null)
                {
                    return;
                }
                // For an overlay canvas, screen conversion takes a null camera; other modes use
                // the canvas's world camera.
                var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                var panelRect = (RectTransform)_panel.transform;
                panelRect.GetWorldCorners(Corners);  // 0 = bottom-left, 2 = top-right
                float left = RectTransformUtility.WorldToScreenPoint(camera, Corners[0]).x;
                float right = RectTransformUtility.WorldToScreenPoint(camera, Corners[2]).x;
                // Worked example: with the left edge at -40 pixels, shift = 8 - (-40) = 48, moving
                // the frame 48 pixels right; with the left edge at 20, shift is -12 and nothing
                // moves.
                float shift = ScreenMargin - left;  // shift the frame this many screen pixels right
                // Shifts of half a pixel or less are skipped. When right ≤ left, the scale below
                // would be infinite, zero or negative.
                if (shift <= 0.5f || right <= left)
                {
                    return;
                }
                // Worked example: a panel 4 world units wide that spans 400 screen pixels gives
                // 0.01 units per pixel, so a 48-pixel shift moves the frame 0.48 units.
                float scale = (Corners[2].x - Corners[0].x) / (right - left);  // world units per screen pixel
                // With a fixed store position the column itself moves; otherwise the
                // stock frame does, with the column parented inside it.
                var frame = TradersExtendedCompat.FixedStorePosition(TraderRef(store)) != Vector2.zero
                    ? _panel.transform
                    : store.m_rootPanel.transform;
                // This runs every frame after Update, so once the column is in view the next frame
                // computes no shift.
                frame.position += new Vector3(shift * scale, 0f, 0f);
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log.Error("Keeping the contracts column on-screen failed (further errors hidden): " + ex);
                }
            }
        }

        /// <summary>
        /// Contract names shrink to fit on one line and are cut off with an
        /// ellipsis rather than wrapped.
        /// </summary>
        private static float _nameMaxSize;
        /// <summary>
        /// The maximum size is captured once, from the first name text FitName sees, before FitName
        /// changes it. Later calls would otherwise read a maximum already rewritten.
        /// </summary>
        private static bool _nameSizeCaptured;

        /// <summary>
        /// Switches a name text to one-line auto-sizing between the captured size and 9 points,
        /// truncated with an ellipsis. A captured 18 gives 18 down to 9; a captured 7 gives 7 down
        /// to 7, because the minimum never exceeds the maximum.
        /// </summary>
        private static void FitName(TMP_Text text)
        {
            if (!_nameSizeCaptured)
            {
                _nameSizeCaptured = true;
                _nameMaxSize = text.enableAutoSizing ? text.fontSizeMax : text.fontSize;
            }
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMax = _nameMaxSize;
            text.fontSizeMin = Mathf.Min(_nameMaxSize, 9f);
            text.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>Dumps the store's layout tree, three levels deep.</summary>
        public static string Dump()
        {
            // Returns a message instead of failing when no store exists yet.
            var store = StoreGui.instance;
            if (store == null)
            {
                return "No store UI yet (join a world first).";
            }
            var builder = new System.Text.StringBuilder();
            DumpTree(builder, store.m_rootPanel.transform, 0, 3);
            return builder.ToString();
        }

        /// <summary>
        /// Depth-first. Each line is indented two spaces per level and shows the name, an inactive
        /// flag, the local position and, for rect transforms, size, anchors and pivot. Recursion
        /// stops at maxDepth, so a call with depths 0 and 3 prints the root plus three levels below
        /// it.
        /// </summary>
        private static void DumpTree(System.Text.StringBuilder builder, Transform node, int depth, int maxDepth)
        {
            var rect = node as RectTransform;
            builder.Append(new string(' ', depth * 2)).Append(node.name)
                .Append(node.gameObject.activeSelf ? "" : " (inactive)")
                .Append($" local={node.localPosition:F0}");
            if (rect != null)
            {
                builder.Append($" size={rect.rect.size:F0} anchors={rect.anchorMin:F2}-{rect.anchorMax:F2} pivot={rect.pivot:F2}");
            }
            builder.AppendLine();
            if (depth < maxDepth)
            {
                foreach (Transform child in node)
                {
                    DumpTree(builder, child, depth + 1, maxDepth);
                }
            }
        }
    }

    /// <summary>Builds the column right after the store is built.</summary>
    [HarmonyPatch(typeof(StoreGui), "Awake")]
    internal static class StoreGui_Awake_AddContractsColumn
    {
        /// <summary>
        /// Low priority puts this postfix after higher-priority Awake postfixes.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(StoreGui __instance)
        {
            try
            {
                // A failure in Create is logged, so the store's Awake still completes.
                ContractsPanel.Create(__instance);
            }
            catch (Exception ex)
            {
                Log.Error("Could not add the contracts column to the store: " + ex);
            }
        }
    }

    /// <summary>Keeps the column on screen after the store's own update.</summary>
    [HarmonyPatch(typeof(StoreGui), "Update")]
    internal static class StoreGui_Update_KeepContractsOnScreen
    {
        [HarmonyPriority(Priority.Last)]  // after the stock update and any other Update edit
        private static void Postfix(StoreGui __instance)
        {
            ContractsPanel.KeepOnScreen(__instance);
        }
    }

    /// <summary>
    /// The contract filter counts as chat-like input while it has focus, so typing
    /// in it does not trigger game keys.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "HasFocus")]
    internal static class Chat_HasFocus_ContractsFilter
    {
        /// <summary>
        /// Only ever turns false into true, so a chat that really has focus keeps it.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (!__result && ContractsPanel.FilterFocused)
            {
                __result = true;
            }
        }
    }

    /// <summary>Every (re)fill of the store's list refreshes the column next to it.</summary>
    [HarmonyPatch(typeof(StoreGui), "FillList")]
    internal static class StoreGui_FillList_RefreshContracts
    {
        /// <summary>
        /// Low priority puts the refresh after higher-priority FillList postfixes have run.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(StoreGui __instance)
        {
            ContractsPanel.Refresh(__instance);
        }
    }

    /// <summary>
    /// Adds the unlocked items to the merchant's stock each time the available
    /// items are asked for.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class Trader_GetAvailableItems_AddUnlockedItems
    {
        /// <summary>
        /// Separate from the column's flag, so failures here are logged once on their own.
        /// </summary>
        private static bool _errorLogged;

        private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
        {
            try
            {
                // __result is the list the original method returned, so the items are appended to
                // the caller's own list.
                TraderOffers.AddItems(__instance, __result);
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log.Error("Adding unlocked items failed (further errors hidden): " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Shared lookups for the column and the stock patch: merchant kind, world keys, unlock mode,
    /// available contracts and items, localisation and contract texts.
    /// </summary>
    internal static class TraderOffers
    {
        /// <summary>Which merchant this is, or `None`.</summary>
        public static TraderKind KindOf(Trader trader)
        {
            // A null trader gives None; otherwise the kind comes from the merchant object's prefab
            // name.
            return trader != null
                ? TraderKinds.FromPrefabName(Utils.GetPrefabName(trader.gameObject))
                : TraderKind.None;
        }

        /// <summary>
        /// Whether the world has set this global key. False outside a world.
        /// </summary>
        public static bool HasWorldKey(string key)
        {
            // Passed to Offers as the world-key check.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>
        /// Read from config on every call, so a changed mode applies at the next lookup.
        /// </summary>
        public static UnlockMode Mode => PluginConfig.UnlockMode.Value;

        /// <summary>Adds the items unlocked for this player to this merchant's items.</summary>
        public static void AddItems(Trader trader, List<Trader.TradeItem> result)
        {
            // Items are added only for a recognised merchant with a local player and a list to
            // fill.
            var player = Player.m_localPlayer;
            if (KindOf(trader) == TraderKind.None || player == null || result == null)
            {
                return;
            }

            int added = 0;
            // Offers.Items and Offers.Contracts receive the same four inputs: catalog, mode,
            // world-key check and the player's key check.
            foreach (var contract in Offers.Items(ContractStore.Catalog, Mode, HasWorldKey, player.HaveUniqueKey))
            {
                var item = ContractStore.GetItem(contract.Item);
                if (item == null)
                {
                    continue;
                }
                // Stack and quality are packed into one field by Offers.EncodeStack. Every text
                // field is set to empty text and the effects to a new empty list, rather than left
                // null.
                result.Add(new Trader.TradeItem
                {
                    m_prefab = item,
                    m_stack = Offers.EncodeStack(contract.Stack, contract.Quality),
                    m_price = contract.Price,
                    m_buyKey = "",
                    m_name = "",
                    m_tooltip = "",
                    m_requiredGlobalKey = "",
                    m_incrementKey = "",
                    m_buyPlayerEffects = new EffectList(),
                });
                added++;
            }
            Log.Debug($"{Utils.GetPrefabName(trader.gameObject)}: added {added} unlocked item(s) for {player.GetPlayerName()}");
        }

        /// <summary>The contracts available to this player.</summary>
        public static List<Contract> ContractsFor(Player player)
        {
            // Never null: without a player it returns an empty list.
            return player != null
                ? Offers.Contracts(ContractStore.Catalog, Mode, HasWorldKey, player.HaveUniqueKey)
                : new List<Contract>();
        }

        /// <summary>Reads a `$token` through the game's localisation; without it the text comes back unchanged.</summary>
        public static string Localize(string text)
        {
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>The item's display name, formatted by the configured contract name pattern.</summary>
        public static string ContractName(Contract contract, ItemDrop item)
        {
            // Applies the configured name pattern to the localised item name and the contract's
            // own name.
            return ContractText.DisplayName(PluginConfig.ContractNameFormat.Value,
                Localize(item.m_itemData.m_shared.m_name), contract.Name);
        }

        /// <summary>The multiline tooltip.</summary>
        public static string ContractTooltip(Contract contract, ItemDrop item)
        {
            // Fills the localised tooltip template from the contract, the localised item name and
            // the localised name tokens of two merchant kinds.
            return ContractText.Tooltip(Localize("$tc_contract_tooltip"), contract,
                Localize(item.m_itemData.m_shared.m_name),
                Localize(TraderKinds.NameToken(TraderKind.Saga)),
                Localize(TraderKinds.NameToken(TraderKind.Astrid)));
        }
    }
}
