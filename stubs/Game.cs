/*
 * Stand-in for the game's own classes (global namespace): a local world where this process is the
 * server, with a local player, world keys, a handful of items, the vanilla trader "Hildir", remote
 * peers without the plugin, the store window and the game console. Only what the plugin, the start
 * and the tests call; the store's window layout stands in for the game's scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Version
{
    public static string CurrentVersion => "0.220.5";
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");

    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            var found = child.name == name ? child : FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }
}

public class Localization
{
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string value) => _words[key] = value;

    // Replaces each $token that has a text; other words stay as they are.
    public string Localize(string text) => string.Join(" ", (text ?? "").Split(' ').Select(w =>
        w.StartsWith("$") && _words.TryGetValue(w.Substring(1), out var word) ? word : w));
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class EffectList
{
    /// <summary>
    /// Creates no effect objects and returns an empty array. The game instead instantiates each
    /// effect prefab at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) => new GameObject[0];
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        private static readonly Sprite Blank = new Sprite();

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        /// <summary>
        /// Every item returns the same blank sprite, where the game returns the icon from the
        /// item's shared data.
        /// </summary>
        public Sprite GetIcon() => Blank;
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_value;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Adds the whole amount as one stack with no stack or slot limit. The game's inventory has a
    /// fixed size and splits items by stack size.
    /// </summary>
    public void AddItem(ItemDrop prefab, int amount) =>
        _items.Add(new ItemDrop.ItemData { m_shared = prefab.m_itemData.m_shared, m_stack = amount });

    public int CountItems(string name) => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) _items.Remove(item);
        }
    }
}

public class PlayerProfile
{
    private readonly string _name;
    public PlayerProfile(string name) => _name = name;
    public string GetName() => _name;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public string m_playerName = "Host";

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => new PlayerProfile(m_playerName);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly HashSet<string> _uniques = new HashSet<string>();
    private readonly Inventory _inventory = new Inventory();

    private void Awake() => m_localPlayer = this;

    public string GetPlayerName() => Game.instance ? Game.instance.GetPlayerProfile().GetName() : "";
    public Inventory GetInventory() => _inventory;
    public bool HaveUniqueKey(string name) => _uniques.Contains(name);
    public void AddUniqueKey(string name) => _uniques.Add(name);
    public bool RemoveUniqueKey(string name) => _uniques.Remove(name);
    public List<string> GetUniqueKeys() => _uniques.ToList();
    /// <summary>
    /// Prints the message to standard output instead of showing it on the player's screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[{type} message] {msg}");
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> _globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => _globalKeys.Contains(name);
    public void SetGlobalKey(string name) => _globalKeys.Add(name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    // The game's items: prefab name, English name, value.
    private void Awake()
    {
        instance = this;
        var root = new GameObject("_ItemPrefabs");
        root.SetActive(false);
        foreach (var (name, text, value) in new[] { ("Coins", "Coins", 1), ("Wood", "Wood", 0), ("Stone", "Stone", 0), ("Resin", "Resin", 0),
            ("Flint", "Flint", 0), ("DeerHide", "Deer hide", 0), ("Bronze", "Bronze", 0), ("Amber", "Amber", 5), ("Ruby", "Ruby", 20) })
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(root.transform);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_value = value;
            Localization.instance.AddWord("item_" + name.ToLowerInvariant(), text);
            m_items.Add(prefab);
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    /// <summary>
    /// Counts as valid for as long as the component exists, where the game checks the view's
    /// network object. ClaimOwnership below does nothing.
    /// </summary>
    public bool IsValid() => this;
    public void ClaimOwnership() { }
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public List<string> m_randomGreets, m_randomTalk, m_randomStartTrade, m_randomBuy, m_randomSell, m_randomGoodbye,
        m_randomGiveItemNo, m_randomUseItemAlreadyRecieved;

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public class TraderUseItem { }

    public class ConditionalDialog { }

    // The stock on offer now: items whose world key, if any, is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => m_items.Where(i =>
        string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();

    /// <summary>
    /// Prints the trader's first buy line to standard output. The game plays effects and has the
    /// trader say a random buy line.
    /// </summary>
    public void OnBought(TradeItem item) => System.Console.WriteLine($"{Localization.instance.Localize(m_name)}: {Localization.instance.Localize(m_randomBuy?.FirstOrDefault() ?? "")}");
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal GameObject m_prefabRoot;

    // The network prefabs, among them the vanilla trader Hildir; ObjectDB must be up first.
    private void Awake()
    {
        instance = this;
        m_prefabRoot = new GameObject("_NetScenePrefabs");
        m_prefabRoot.SetActive(false);
        var hildir = new GameObject("Hildir");
        hildir.transform.SetParent(m_prefabRoot.transform);
        var trader = hildir.AddComponent<Trader>();
        trader.m_name = "$npc_hildir";
        Localization.instance.AddWord("npc_hildir", "Hildir");
        trader.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("Flint").GetComponent<ItemDrop>(), m_stack = 5, m_price = 20 });
        trader.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>(), m_stack = 1, m_price = 120, m_requiredGlobalKey = "defeated_gdking" });
        trader.m_useItems.Add(new Trader.TraderUseItem());
        trader.m_randomTalkConditionals.Add(new Trader.ConditionalDialog());
        hildir.AddComponent<ZNetView>();
        m_prefabs.Add(hildir);
        // The point where the modding library's prefab hooks run.
        Jotunn.Managers.PrefabManager.Instance.VanillaPrefabsAvailable();
    }

    public GameObject GetPrefab(string name) => m_prefabs.LastOrDefault(p => p.name == name);
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public class Chat
{
    public static readonly Chat instance = new Chat();

    /// <summary>
    /// Always false here, unlike the game, where it reports whether the player is typing in the
    /// chat box.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() => false;
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string _host;
    public ZSocket(string host) => _host = host;
    public string GetHostName() => _host;
}

public class ZNetPeer
{
    public ZNetPeer(ISocket socket, bool server) => m_socket = socket;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();

    private void Awake() => instance = this;
    /// <summary>
    /// Fixed at 1, where the game gives each session its own id. Program numbers its peers from 2,
    /// so they never share this id.
    /// </summary>
    public static long GetUID() => 1;
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();

    /// <summary>
    /// Each Write rewinds the stream to its start, so the array can be read back at once and the
    /// next Write overwrites it. The game's package appends instead, and its position must be reset
    /// before reading.
    /// </summary>
    public void Write(byte[] array)
    {
        var writer = new BinaryWriter(_stream);
        writer.Write(array.Length);
        writer.Write(array);
        _stream.Position = 0;
    }

    public byte[] ReadByteArray()
    {
        var reader = new BinaryReader(_stream);
        return reader.ReadBytes(reader.ReadInt32());
    }
}

public class UIGamePad : MonoBehaviour { }

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public GameObject m_listElement;
    public RectTransform m_listRoot;
    public RectTransform m_tooltipAnchor;
    public float m_itemSpacing = 30f;
    public ItemDrop m_coinPrefab;
    public EffectList m_buyEffects = new EffectList();
    private Trader m_trader;
    private readonly List<GameObject> m_itemList = new List<GameObject>();

    // Builds the window the game's scene holds: an overlay canvas the size of a 1920x1080
    // screen, and the store's frame in its middle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        m_rootPanel = Ui("Store", transform, 400, 600, 960, 540);
        Ui("bkg", m_rootPanel.transform, 400, 600).AddComponent<Image>();
        ((RectTransform)Ui("border", m_rootPanel.transform, 400, 600).transform).anchorMax = new Vector2(2f, 1f);
        Ui("topic", m_rootPanel.transform, 300, 40, 0, 280).AddComponent<TextMeshProUGUI>().text = "Store";
        Ui("coins", m_rootPanel.transform, 100, 30, 150, 280).AddComponent<TextMeshProUGUI>();
        Ui("SellPanel", m_rootPanel.transform, 200, 100, 300, -200);
        m_listRoot = (RectTransform)Ui("ListRoot", Ui("Items", Ui("ItemList", m_rootPanel.transform, 320, 400).transform, 320, 400).transform, 300, 400).transform;
        m_listElement = Ui("ItemElement", m_listRoot, 280, 28);
        m_listElement.SetActive(false);
        m_listElement.AddComponent<Button>();
        m_listElement.AddComponent<UITooltip>();
        Ui("icon", m_listElement.transform, 24, 24).AddComponent<Image>();
        Ui("name", m_listElement.transform, 180, 24).AddComponent<TextMeshProUGUI>();
        Ui("price", Ui("coin_bkg", m_listElement.transform, 60, 24).transform, 60, 24).AddComponent<TextMeshProUGUI>();
        Ui("selected", m_listElement.transform, 280, 28).SetActive(false);
        var buy = Ui("BuyButton", m_rootPanel.transform, 200, 40, 0, -260);
        buy.AddComponent<Button>();
        buy.AddComponent<UIGamePad>();
        Ui("Text", buy.transform, 200, 40).AddComponent<TextMeshProUGUI>().text = "Buy";
        m_tooltipAnchor = (RectTransform)Ui("TooltipAnchor", m_rootPanel.transform, 10, 10).transform;
        m_tooltipAnchor.anchorMax = new Vector2(2f, 1f);
        Ui("FilterField", m_rootPanel.transform, 300, 30, 0, 240).AddComponent<TMP_InputField>();
        m_rootPanel.SetActive(false);
    }

    private static GameObject Ui(string name, Transform parent, float width, float height, float x = 0, float y = 0)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(width, height);
        rect.localPosition = new Vector3(x, y, 0);
        return go;
    }

    /// <summary>
    /// Empty here, unlike the game's store, whose Update handles the window's input and closing
    /// every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    public static bool IsVisible() => instance && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    // Lists the trader's available items, greyed where the player can't pay.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillList()
    {
        int coins = Player.m_localPlayer.GetInventory().CountItems("$item_coins");
        m_rootPanel.transform.Find("coins").GetComponent<TMP_Text>().text = coins.ToString();
        foreach (var row in m_itemList) Destroy(row);
        m_itemList.Clear();
        foreach (var item in m_trader.GetAvailableItems())
        {
            var row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0, m_itemList.Count * -m_itemSpacing);
            var name = row.transform.Find("name").GetComponent<TMP_Text>();
            name.text = $"{Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name)} x{item.m_stack}";
            name.color = item.m_price <= coins ? Color.white : Color.grey;
            Utils.FindChild(row.transform, "price").GetComponent<TMP_Text>().text = item.m_price.ToString();
            m_itemList.Add(row);
        }
    }
}
