/*
 * Stand-in for the game's console (global namespace) and, through a few commands of its own, for
 * the player's hands: spawn an item, set a world key, use the nearest trader, type into the store's
 * filter, click a button in the open store and read what the store shows. Commands that mods
 * register are run with the words after the name as arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Console
{
    public static readonly Console instance = new Console();
    public static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    public void Print(string text) => System.Console.WriteLine(text);

    public void TryRunCommand(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        var args = words.Skip(1).ToArray();
        if (commands.TryGetValue(words[0], out var run)) { run(args); return; }
        var store = StoreGui.instance;
        var player = Player.m_localPlayer;
        switch (words[0].ToLowerInvariant())
        {
            case "spawn":
                var prefab = args.Length > 0 ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
                if (prefab == null) { Print("Usage: spawn <item> [count]; items: " + string.Join(", ", ObjectDB.instance.m_items.Select(i => i.name))); return; }
                int count = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 1;
                player.GetInventory().AddItem(prefab.GetComponent<ItemDrop>(), count);
                Print($"Spawned {count} {prefab.name}");
                break;
            case "setkey":
                ZoneSystem.instance.SetGlobalKey(string.Join(" ", args));
                Print("Setting global key " + string.Join(" ", args));
                break;
            case "use":
                var trader = UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None)
                    .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
                if (trader == null) { Print("No trader nearby."); return; }
                store.Show(trader);
                Print("Trading with " + Localization.instance.Localize(trader.m_name));
                break;
            case "type":
                // The filter the player clicked into: the last one in the window, drawn on top.
                var field = StoreGui.IsVisible() ? Active(store.m_rootPanel.transform).Select(t => t.GetComponent<TMP_InputField>()).LastOrDefault(f => f != null) : null;
                if (field == null) { Print("No text field to type into."); return; }
                field.ActivateInputField();
                field.text = string.Join(" ", args);
                break;
            case "click":
                // Of two objects with that name, the one drawn on top: the last in the window.
                var target = StoreGui.IsVisible() ? Active(store.m_rootPanel.transform).LastOrDefault(t => t.name == string.Join(" ", args)) : null;
                var button = target?.GetComponent<Button>();
                if (button == null) { Print("Nothing to click called " + string.Join(" ", args)); return; }
                if (!button.interactable) { Print(target.name + " is disabled"); return; }
                button.onClick.Invoke();
                break;
            case "screen":
                if (!StoreGui.IsVisible()) { Print("No store is open."); return; }
                Print($"Coins: {player.GetInventory().CountItems("$item_coins")}; chat has focus: {Chat.instance.HasFocus()}");
                foreach (var t in Active(store.m_rootPanel.transform)) Describe(t);
                break;
            default:
                Print("Unknown command " + words[0]);
                break;
        }
    }

    // Active objects of a window, depth first.
    private static IEnumerable<Transform> Active(Transform node) =>
        node.gameObject.activeSelf ? new[] { node }.Concat(node.Cast<Transform>().SelectMany(Active)) : Enumerable.Empty<Transform>();

    private void Describe(Transform t)
    {
        if (t.Find("ItemList") != null)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            Print($"[{t.name}] from x {corners[0].x:0} to {corners[2].x:0}");
        }
        var field = t.GetComponent<TMP_InputField>();
        if (field != null) Print($"  {t.name}: '{field.text}'{(field.isFocused ? " (focused)" : "")}");
        var button = t.GetComponent<Button>();
        if (button == null) return;
        var label = (t.Find("name") ?? t.Find("Text"))?.GetComponent<TMP_Text>();
        var price = Utils.FindChild(t, "price")?.GetComponent<TMP_Text>();
        Print($"  {t.name}: {label?.text}" + (price != null ? ", price " + price.text : "")
            + (label != null && label.color.Equals(Color.grey) ? ", greyed" : "")
            + (t.Find("selected")?.gameObject.activeSelf == true ? ", selected" : "")
            + (button.interactable ? "" : ", disabled"));
    }
}
