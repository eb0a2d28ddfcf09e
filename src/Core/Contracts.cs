/*
 * Turns parsed config rows into an immutable contract catalog. Build walks the rows in file order
 * and skips any row with a parse problem, an unknown item, a repeated item or a requirement on its
 * own contract, adding a note for each. A surviving row gets its key lists and a biome derived
 * from them. It also gets default contract and stack prices where the row gave none. The catalog
 * indexes contracts by item name, ignoring case, for Find, and Summary condenses the result into
 * one log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TraderContracts.Core
{
    // One resolved catalog row. Its biome is the highest-ranked boss key among its global and
    // player keys, Meadows with none.
    public sealed class Contract
    {
        /// <summary>
        /// globalKeys and playerKeys must be non-null, since the biome is computed from them; the
        /// lists are kept by reference.
        /// </summary>
        public Contract(
            string item,
            bool enabled,
            int contractPrice,
            int stack,
            int price,
            int quality,
            IReadOnlyList<string> globalKeys,
            IReadOnlyList<string> playerKeys,
            IReadOnlyList<string> contractKeys,
            string name)
        {
            Item = item;
            Enabled = enabled;
            ContractPrice = contractPrice;
            Stack = stack;
            Price = price;
            Quality = quality;
            GlobalKeys = globalKeys;
            PlayerKeys = playerKeys;
            ContractKeys = contractKeys;
            Name = name ?? "";
            Biome = Biomes.FromKeys(globalKeys.Concat(playerKeys));
        }

        public string Item { get; }
        public bool Enabled { get; }
        public int ContractPrice { get; }
        public int Stack { get; }
        public int Price { get; }
        public int Quality { get; }
        public IReadOnlyList<string> GlobalKeys { get; }
        public IReadOnlyList<string> PlayerKeys { get; }
        public IReadOnlyList<string> ContractKeys { get; }
        public string Name { get; }
        public Biome Biome { get; }
        /// <summary>
        /// Recomputed from Item on every read through Keys.ForItem.
        /// </summary>
        public string Key { get { return Keys.ForItem(Item); } }

        /// <summary>
        /// Player mode checks player keys and any other mode checks global keys; contract keys are
        /// required in every mode.
        /// </summary>
        public IEnumerable<string> RequiredKeys(UnlockMode mode)
        {
            return (mode == UnlockMode.Player ? PlayerKeys : GlobalKeys).Concat(ContractKeys);
        }

        public override string ToString()
        {
            return $"{Item} ({Biomes.DisplayName(Biome)}{(Enabled ? "" : ", disabled")}, contract {ContractPrice}, {Stack}x for {Price}"
                + (Quality > 0 ? $", quality {Quality}" : "")
                + (GlobalKeys.Count > 0 ? ", globalkey " + Keys.JoinList(GlobalKeys) : "")
                + (PlayerKeys.Count > 0 ? ", playerkey " + Keys.JoinList(PlayerKeys) : "")
                + (ContractKeys.Count > 0 ? ", needs " + Keys.JoinList(ContractKeys) : "") + ")";
        }
    }

    // An item's resolved name and value, as the catalog build needs it.
    public sealed class ItemInfo
    {
        public ItemInfo(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public int Value { get; }
    }

    /// <summary>
    /// The contract catalog: parsed rows resolved against the game's items, with the rows that
    /// were skipped and the parser's warnings. Building it is pure.
    /// </summary>
    public sealed class ContractCatalog
    {
        /// <summary>
        /// Keyed ignoring case; if two contracts share an item the later one wins, though Build
        /// already drops duplicates.
        /// </summary>
        readonly Dictionary<string, Contract> _byItem;

        public ContractCatalog(List<Contract> contracts, List<string> skipped, List<string> warnings, string fileError)
        {
            Contracts = contracts;
            Skipped = skipped;
            Warnings = warnings;
            FileError = fileError;
            _byItem = new Dictionary<string, Contract>(StringComparer.OrdinalIgnoreCase);
            foreach (var contract in contracts) _byItem[contract.Item] = contract;
        }

        public IReadOnlyList<Contract> Contracts { get; }
        /// <summary>
        /// Filtered anew on each enumeration, keeping the original order.
        /// </summary>
        public IEnumerable<Contract> Enabled { get { return Contracts.Where(c => c.Enabled); } }
        public IReadOnlyList<string> Skipped { get; }
        public IReadOnlyList<string> Warnings { get; }
        public string FileError { get; }

        public Contract Find(string item)
        {
            // Null or empty names and unknown items both return null.
            if (string.IsNullOrEmpty(item)) return null;
            Contract contract;
            _byItem.TryGetValue(item, out contract);
            return contract;
        }

        // The price of a row that names none: the unit price is the biome's base price or three
        // times the item's value, whichever is higher and at least 1, times the stack, capped at
        // int.MaxValue.
        public static int DefaultPrice(Biome biome, int itemValue, int stack)
        {
            // Example: Swamp (base 4), value 5 and stack 20 give a unit price of max(4, 15) = 15,
            // so 300. A negative value counts as 0, so the base price wins. The long arithmetic
            // means value 1000000000 with stack 10 caps at int.MaxValue instead of overflowing.
            long unitPrice = Math.Max(1L, Math.Max(Biomes.BasePricePerItem(biome), 3L * Math.Max(0, itemValue)));
            return (int)Math.Min(int.MaxValue, unitPrice * stack);
        }

        /// <summary>
        /// Resolves parsed rows into a catalog. A row with a problem, an unknown item, a duplicate
        /// item or a requirement of its own contract is skipped with a note.
        /// </summary>
        public static ContractCatalog Build(ParseResult parsed, Func<string, string> resolveName)
        {
            // The names-only overload gives every item value 0, so default prices fall back to the
            // biome base price; a null name means the item is unknown.
            return Build(parsed, name =>
            {
                var resolved = resolveName(name);
                return resolved == null ? null : new ItemInfo(resolved, 0);
            });
        }

        public static ContractCatalog Build(ParseResult parsed, Func<string, ItemInfo> resolveItem)
        {
            var contracts = new List<Contract>();
            var skipped = new List<string>();
            // Tracks resolved names, so two spellings that resolve to the same item count as a
            // duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in parsed.Rows)
            {
                var place = $"line {row.Line} ({(string.IsNullOrEmpty(row.Item) ? "no item" : row.Item)})";
                // Rows the parser flagged are skipped before their item is resolved.
                if (row.Problem != null) { skipped.Add(place + ": " + row.Problem); continue; }

                var item = resolveItem(row.Item);
                if (item == null) { skipped.Add(place + $": unknown item '{row.Item}'"); continue; }
                // The first row for an item wins; later rows are only noted.
                if (!seen.Add(item.Name)) { skipped.Add(place + $": duplicate of an earlier {item.Name} entry"); continue; }

                // A legacy biome tag is the default for whichever key list the row leaves out; the
                // row's biome is the highest-ranked key in either list.
                var legacyKey = row.LegacyBiome.HasValue ? Biomes.UnlockKey(row.LegacyBiome.Value) : "";
                // A row tagged Swamp with no playerkey line gets playerKeys from
                // "defeated_gdking", while its own globalkey line, if present, replaces the legacy
                // key for global keys.
                var globalKeys = Keys.SplitList(row.HasGlobalKeyLine ? row.RequiredGlobalKey : legacyKey);
                var playerKeys = Keys.SplitList(row.HasPlayerKeyLine ? row.RequiredPlayerKey : legacyKey);

                // Each required contract becomes that item's own key; a row may not require its own.
                var contractKeys = new List<string>();
                foreach (var word in Keys.SplitList(row.RequiredContract))
                {
                    // A word that does not resolve is kept as written, so it still becomes a key.
                    var key = Keys.ForItem(resolveItem(word)?.Name ?? word);
                    // Duplicates are dropped while first-seen order is kept.
                    if (!contractKeys.Contains(key)) contractKeys.Add(key);
                }
                var ownKey = Keys.ForItem(item.Name);
                // Contract keys, player keys and global keys are all checked for the row's own key.
                if (contractKeys.Contains(ownKey) || playerKeys.Contains(ownKey) || globalKeys.Contains(ownKey))
                {
                    skipped.Add(place + ": requires its own contract, so it could never be offered");
                    continue;
                }

                // The biome is worked out here, as Contract does, because the default prices below
                // need it before construction.
                var biome = Biomes.FromKeys(globalKeys.Concat(playerKeys));
                contracts.Add(new Contract(
                    item.Name,
                    row.Enabled,
                    row.ContractPrice ?? Biomes.DefaultContractPrice(biome),
                    row.Stack,
                    row.Price ?? DefaultPrice(biome, item.Value, row.Stack),
                    row.Quality,
                    globalKeys,
                    playerKeys,
                    contractKeys,
                    row.Name));
            }

            // Warnings are copied, so later changes to the ParseResult do not reach the catalog.
            return new ContractCatalog(contracts, skipped, new List<string>(parsed.Warnings), parsed.FileError);
        }

        public string Summary()
        {
            // A file error overrides everything else, since no rows were loaded.
            if (FileError != null) return "no contracts loaded: " + FileError;

            var enabled = Enabled.ToList();
            // Up to 8 enabled contracts are listed by item; beyond that they are counted per biome
            // in rank order, e.g. "loaded 12 (Meadows 5, Swamp 7)".
            var list = enabled.Count == 0 ? "loaded 0 contracts"
                : enabled.Count <= 8 ? $"loaded {enabled.Count} ({Keys.JoinList(enabled.Select(c => c.Item))})"
                : $"loaded {enabled.Count} (" + string.Join(", ",
                    enabled.GroupBy(c => c.Biome).OrderBy(g => g.Key)
                        .Select(g => $"{Biomes.DisplayName(g.Key)} {g.Count()}")) + ")";

            // Disabled contracts are those in Contracts but not in Enabled.
            var disabled = Contracts.Count - enabled.Count;
            if (disabled > 0) list += $", {disabled} disabled";
            if (Skipped.Count > 0) list += $"; skipped {Skipped.Count}: " + string.Join("; ", Skipped);
            if (Warnings.Count > 0) list += "; warnings: " + string.Join("; ", Warnings);
            return list;
        }

        /// <summary>
        /// A shared catalog with no rows and no file error.
        /// </summary>
        public static readonly ContractCatalog Empty = new ContractCatalog(new List<Contract>(), new List<string>(), new List<string>(), null);
    }

    /// <summary>Parsed rows in file order, a file-level error, and warnings about accepted rows.</summary>
    public sealed class ParseResult
    {
        /// <summary>
        /// Rows keep file order, which decides which duplicate Build keeps.
        /// </summary>
        public List<ContractRow> Rows { get; } = new List<ContractRow>();
        public List<string> Warnings { get; } = new List<string>();
        public string FileError { get; set; }
    }
}
