/*
 * Turns a contract list file into rows and back, and answers questions about which contracts a
 * player has or can buy. Parse loads the YAML and accepts only a top-level list; anything else
 * gives a single FileError. Each list item goes to ReadRow, which maps keys to the F names through
 * Canonical and Aliases, converts the values, and collects per-row Problems and file-wide
 * Warnings. ContractWriter writes the F field names back out, and ContractText builds trader
 * names, tooltips and the tc_list report from a ContractCatalog and a player's keys. Offers
 * uses caller-supplied key predicates to split enabled contracts into buyable and owned, and Keys
 * provides the TC_ prefix that links an item to the key a player holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace TraderContracts.Core
{
    /// <summary>
    /// Reads a contracts.yaml. YAML is used so the numbers (price, quality, stack) are real numbers,
    /// rather than a hand-rolled splitter.
    ///
    /// Unknown fields are ignored and reported as warnings. A field given twice in one entry keeps its last value.
    /// An entry with problems is still returned, with its Problem set, so the rest of the file still loads.
    /// </summary>
    public static partial class ContractParser
    {
        /// <summary>
        /// Used both when the stack field is blank and when it fails to parse, so a row with a bad
        /// stack still has a usable stack of 1 alongside its problem.
        /// </summary>
        public const int DefaultStack = 1;
        /// <summary>
        /// Kept below 1,000,000 so Offers.EncodeStack can place the stack in the low six digits
        /// without it running into the quality part; for example, quality 3 with stack 50 packs to
        /// 3000050.
        /// </summary>
        public const int MaxStack = 999999;
        /// <summary>
        /// With this cap and MaxStack, the largest packed value from EncodeStack is 1000 * 1000000
        /// + 999999 = 1000999999, which still fits in an int.
        /// </summary>
        public const int MaxQuality = 1000;
        /// <summary>The value that means "work it out from the item".</summary>
        public const string Auto = "auto";

        /// <summary>
        /// Maps accepted spellings to the F names. When Canonical returns null, ReadRow treats the
        /// key as an unknown field, warns about it and skips it.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "contract", F.Item },
            { "item", F.Item },
            { "contractenabled", F.Enabled },
            { "enabled", F.Enabled },
            { "contractprice", F.ContractPrice },
            { "itemstacksize", F.Stack },
            { "stacksize", F.Stack },
            { "stack", F.Stack },
            { "itemstackprice", F.Price },
            { "stackprice", F.Price },
            { "price", F.Price },
            { "quality", F.Quality },
            { "itemquality", F.Quality },
            { "requiredglobalkey", F.GlobalKey },
            { "requiredworldkey", F.GlobalKey },
            { "requiredplayerkey", F.PlayerKey },
            { "requiredcontract", F.RequiredContract },
            { "name", F.Name },
            { "contractname", F.Name },
            { "biome", F.Biome },
        };

        /// <summary>
        /// Returns one of three shapes. FileError is set and there are no rows when the whole file
        /// is unusable. The result is empty for blank input or an empty document. Otherwise there
        /// is one row per list item, with any warnings gathered along the way.
        /// </summary>
        public static ParseResult Parse(string text)
        {
            var result = new ParseResult();
            // Null, empty or whitespace text gives an empty result with no error, so a blank file
            // loads as zero contracts.
            if (string.IsNullOrWhiteSpace(text)) return result;

            var stream = new YamlStream();
            try
            {
                stream.Load(new StringReader(text));
            }
            catch (YamlException e)
            {
                // Only the first line of the parser message is kept so the error fits on one log
                // line; the line number comes from the exception's start mark.
                result.FileError = string.Format("not valid YAML at line {0}: {1}", e.Start.Line, FirstLine(e.Message));
                return result;
            }
            if (stream.Documents.Count == 0) return result;
            // Documents after the first are not read, but this only adds a warning; the load does
            // not fail.
            if (stream.Documents.Count > 1)
                result.Warnings.Add(string.Format("the file has {0} YAML documents; only the first is read", stream.Documents.Count));

            var root = stream.Documents[0].RootNode;
            // A document with no content loads as an empty scalar and is treated the same as a
            // blank file.
            if (root is YamlScalarNode scalar && string.IsNullOrEmpty(scalar.Value)) return result; // an empty file

            // A single mapping at the top, such as one entry written without the leading dash,
            // fails the whole file here, and Describe names what was found instead.
            if (!(root is YamlSequenceNode list))
            {
                result.FileError = string.Format("expected a list of contracts (entries starting with '- contract:'), found {0} at line {1}",
                    Describe(root), Line(root));
                return result;
            }

            // Every list item becomes a row, including malformed ones, so Rows keeps the same
            // count and order as the entries in the file.
            foreach (var entry in list.Children)
                result.Rows.Add(ReadRow(entry, result.Warnings));
            return result;
        }

        /// <summary>
        /// Warnings go to the shared file-wide list, while problems stay local and are joined into
        /// the row's Problem at the end.
        /// </summary>
        private static ContractRow ReadRow(YamlNode node, List<string> warnings)
        {
            // Line is set before any check so that even a row that is not a mapping can be
            // reported by its position.
            var row = new ContractRow { Line = Line(node) };
            if (!(node is YamlMappingNode map))
            {
                row.Problem = "expected fields like 'contract: Wood', found " + Describe(node);
                return row;
            }

            var problems = new List<string>();
            // Holds canonical names, so two spellings of one field, such as price and stack price,
            // count as a repeat.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var pair in map.Children)
            {
                // A key that is not plain text, such as a nested list, becomes an empty name,
                // which is then reported as unknown.
                string raw = (pair.Key as YamlScalarNode)?.Value ?? "";
                string field = Canonical(raw);
                if (field == null) { warnings.Add(string.Format("line {0}: unknown field '{1}' ignored", Line(pair.Key), raw)); continue; }
                // The repeated field is still processed below, so its value overwrites the earlier
                // one.
                if (!seen.Add(field)) warnings.Add(string.Format("line {0}: '{1}' given twice; the last value is used", Line(pair.Key), Label(field)));

                // A nested list or mapping as a value is a row problem rather than a warning, and
                // the field keeps its default.
                if (!(pair.Value is YamlScalarNode value))
                {
                    problems.Add(string.Format("'{0}' must be a single value", Label(field)));
                    continue;
                }
                // A key with no value gives a null scalar, which becomes empty text; each case
                // below treats empty text as blank.
                string text = (value.Value ?? "").Trim();

                switch (field)
                {
                    case F.Item:
                        row.Item = text;
                        break;
                    case F.Enabled:
                        // Blank text leaves Enabled at its default of true; only a non-blank word
                        // that ReadBool does not know is a problem.
                        if (text.Length > 0)
                        {
                            bool? b = ReadBool(text);
                            if (b.HasValue) row.Enabled = b.Value;
                            else problems.Add(string.Format("'{0}' must be true or false (is '{1}')", Label(field), text));
                        }
                        break;
                    case F.ContractPrice:
                        // Blank or auto stores null. An unparsable number also stores null, but
                        // adds a problem.
                        row.ContractPrice = ReadOptionalInt(field, text, problems);
                        break;
                    case F.Stack:
                        // Example: 'item stack size: abc' adds a problem and stores 1, while an
                        // empty 'item stack size:' stores 1 silently.
                        row.Stack = text.Length == 0 ? DefaultStack : ReadInt(field, text, problems) ?? DefaultStack;
                        break;
                    case F.Price:
                        row.Price = ReadOptionalInt(field, text, problems);
                        break;
                    case F.Quality:
                        // Blank means quality 0, which ContractWriter treats as no quality and
                        // leaves out.
                        row.Quality = text.Length == 0 ? 0 : ReadInt(field, text, problems) ?? 0;
                        break;
                    case F.GlobalKey:
                        row.RequiredGlobalKey = text;
                        // The flag is set even when the value is empty, so a blank key line can be
                        // told apart from a row that has no such line, which the empty-string
                        // default alone cannot show.
                        row.HasGlobalKeyLine = true;
                        break;
                    case F.PlayerKey:
                        row.RequiredPlayerKey = text;
                        row.HasPlayerKeyLine = true;
                        break;
                    case F.RequiredContract:
                        row.RequiredContract = text;
                        break;
                    case F.Name:
                        row.Name = text;
                        break;
                    case F.Biome:
                        // A blank biome leaves LegacyBiome null instead of being reported.
                        if (text.Length > 0)
                        {
                            if (Biomes.TryParse(text, out var biome)) row.LegacyBiome = biome;
                            else problems.Add("unknown biome '" + text + "' (use one of " + Biomes.Names() + ")");
                        }
                        break;
                }
            }

            // Inserted at the front so the most basic problem reads first in the joined message.
            if (string.IsNullOrEmpty(row.Item)) problems.Insert(0, "'contract' (the item) is missing");
            // A null price from blank or auto is not flagged, because a lifted comparison on a
            // null int? is false; only an explicit number of 0 or less is a problem. The same
            // holds for the stack price below.
            if (row.ContractPrice <= 0) problems.Add(string.Format("contract price must be above 0 (is {0})", row.ContractPrice));
            if (row.Price <= 0)
                problems.Add(string.Format("item stack price must be above 0 (is {0})", row.Price));
            // Catches explicit out-of-range values such as 0 or 1000000. An unparsable stack was
            // already reset to 1, so it passes here and is reported only once.
            if (row.Stack < 1 || row.Stack > MaxStack) problems.Add(string.Format("item stack size must be 1 to {0} (is {1})", MaxStack, row.Stack));
            if (row.Quality < 0 || row.Quality > MaxQuality) problems.Add(string.Format("quality must be 0 to {0} (is {1})", MaxQuality, row.Quality));

            // Example: a row with no item and a stack price of 0 gets "'contract' (the item) is
            // missing; item stack price must be above 0 (is 0)".
            if (problems.Count > 0) row.Problem = string.Join("; ", problems);
            return row;
        }

        /// <summary>The field name, to quote in a message back.</summary>
        private static string Label(string field) { return field; }

        /// <summary>Blank or "auto" is "work it out from the item", which is not a zero. Anything else must be an integer.</summary>
        private static int? ReadOptionalInt(string field, string value, List<string> problems)
        {
            // The comparison ignores case, so AUTO and Auto also give null.
            if (value.Length == 0 || string.Equals(value, Auto, StringComparison.OrdinalIgnoreCase)) return null;
            return ReadInt(field, value, problems);
        }

        private static int? ReadInt(string field, string value, List<string> problems)
        {
            // Invariant culture with NumberStyles.Integer accepts an optional sign and surrounding
            // spaces, but not thousands separators or decimals. So "1,000", "2.5" and values
            // outside the int range all become problems.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return n;
            problems.Add("'" + field + "' must be a whole number (is '" + value + "')");
            return null;
        }

        private static bool? ReadBool(string value)
        {
            // Lowercased with invariant rules so that "TRUE" and "Yes" match; any other word
            // returns null for the caller to report.
            switch (value.ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
                default: return null;
            }
        }

        private static int Line(YamlNode node)
        {
            // A null node gives 0 so that messages can still be built.
            return node == null ? 0 : (int)node.Start.Line;
        }

        private static string Describe(YamlNode node)
        {
            // Wording for the node that was found, used in the messages when an entry or the file
            // has the wrong shape.
            if (node is YamlMappingNode) return "a single set of fields";
            if (node is YamlSequenceNode) return "a list";
            if (node is YamlScalarNode s) return "the text '" + s.Value + "'";
            return "nothing";
        }

        private static string FirstLine(string message)
        {
            if (string.IsNullOrEmpty(message)) return "";
            // Cuts at the first CR or LF; a message with neither is returned whole.
            int at = message.IndexOfAny(new[] { '\r', '\n' });
            return at < 0 ? message : message.Substring(0, at);
        }

        /// <summary>The field names as they are written in the file.</summary>
        private static class F
        {
            /// <summary>
            /// These strings are at once the canonical keys the switch in ReadRow matches, the text
            /// quoted back in messages, and the field names ContractWriter emits.
            /// </summary>
            public const string Item = "contract";
            public const string Enabled = "contract enabled";
            public const string ContractPrice = "contract price";
            public const string Stack = "item stack size";
            public const string Price = "item stack price";
            public const string Quality = "quality";
            public const string GlobalKey = "required globalkey";
            public const string PlayerKey = "required playerkey";
            public const string RequiredContract = "required contract";
            public const string Name = "name";
            public const string Biome = "biome";
        }
    }

    /// <summary>One row of the file, read as far as the syntax allows.</summary>
    public sealed class ContractRow
    {
        /// <summary>
        /// The start line of the entry as reported by the YAML mark, or 0 when there is no node.
        /// </summary>
        public int Line { get; set; }

        /// <summary>The item the contract is for.</summary>
        public string Item { get; set; }

        /// <summary>Null when the contract price is blank or 'auto'.</summary>
        public int? ContractPrice { get; set; }
        /// <summary>
        /// Defaults to true, so an entry without the enabled field is active.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public int Stack { get; set; } = ContractParser.DefaultStack;
        /// <summary>
        /// Null means the stack price was blank or auto in the file; this is not the same as zero.
        /// </summary>
        public int? Price { get; set; }
        /// <summary>
        /// 0 is both the default and the value for which the writer leaves out the quality line.
        /// </summary>
        public int Quality { get; set; } = 0;

        /// <summary>Null when 'biome' is absent or blank.</summary>
        public Biome? LegacyBiome { get; set; }

        /// <summary>True when the row has the field, even if it is empty.</summary>
        public bool HasGlobalKeyLine { get; set; }
        public bool HasPlayerKeyLine { get; set; }
        public string RequiredGlobalKey { get; set; } = "";
        public string RequiredPlayerKey { get; set; } = "";
        /// <summary>Item names of the contracts that must be bought first.</summary>
        public string RequiredContract { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>Set when the row cannot become a contract.</summary>
        public string Problem { get; set; }

        public override string ToString() { return string.Format("entry at line {0} ({1})", Line, string.IsNullOrEmpty(Item) ? "no item" : Item); }
    }

    /// <summary>
    /// The name and tooltip a trader shows. Kept free of Unity and the game so the formatting rules (and the
    /// fall-back when a template is unusable) are testable.
    /// </summary>
    public static class ContractText
    {
        /// <summary>
        /// {0} is replaced by the localized item name, so Wood gives "Wood Contract".
        /// </summary>
        public const string DefaultNameFormat = "{0} Contract";

        /// <summary>
        /// A non-blank override name wins. Otherwise {0} in the format is the item's own name.
        /// The fall-back means a bad template degrades to the default rather than the whole name lookup failing.
        /// </summary>
        public static string DisplayName(string format, string localizedItemName, string overrideName)
        {
            // An override name is returned trimmed, and the format is never applied to it.
            if (!string.IsNullOrWhiteSpace(overrideName)) return overrideName.Trim();
            if (string.IsNullOrWhiteSpace(format)) format = DefaultNameFormat;
            // Example: the format "{1} deal" throws because index 1 has no argument, so the result
            // falls back to "Wood Contract".
            try { return string.Format(format, localizedItemName); }
            catch (FormatException) { return string.Format(DefaultNameFormat, localizedItemName); }
        }

        /// <summary>
        /// {0} quantity, {1} item name, {2} price, {3} Saga name, {4} Astrid name.
        /// A bad template falls back to a fixed text.
        /// </summary>
        public static string Tooltip(string template, Contract contract, string localizedItemName, string sagaName, string astridName)
        {
            // Example: the template "{0}x {1} for {2}" with Stack 20, Wood and Price 50 gives "20x
            // Wood for 50". The fallback text uses the same five values.
            try { return string.Format(template, contract.Stack, localizedItemName, contract.Price, sagaName, astridName); }
            catch (FormatException) { return string.Format("Unlocks {0}× {1} for {2} at {3} and {4}.", contract.Stack, localizedItemName, contract.Price, sagaName, astridName); }
        }

        /// <summary>
        /// Pure text for tc_list. ownedKeys is every key the chosen player holds; contract keys the
        /// catalog does not offer any more are listed separately.
        /// </summary>
        public static List<string> ListLines(string playerName, ContractCatalog catalog, IEnumerable<string> ownedKeys, UnlockMode mode)
        {
            // Materialized once because the keys are read twice: once to find owned items and once
            // to find boss keys.
            var keys = ownedKeys.ToList();
            // Items the player has a key for; lets us flag contracts they already hold.
            var ownedItems = new HashSet<string>(keys.Select(Keys.ItemFromKey).Where(i => i != null), StringComparer.Ordinal);
            // Only enabled contracts count as offered, so a key for a disabled contract is listed
            // as a key for something not offered now.
            var offered = catalog.Enabled.ToList();

            // Matching is ordinal, so an item name that differs from the key only in case counts
            // as not owned.
            var owned = offered.Where(c => ownedItems.Contains(c.Item)).Select(c => c.Item).ToList();

            // Missing contracts are grouped by biome, and the groups follow the order of the Biome
            // enum values.
            var missing = offered.Where(c => !ownedItems.Contains(c.Item))
                .GroupBy(c => c.Biome).OrderBy(g => g.Key)
                .Select(group => MissingGroup(group, mode)).ToList();

            // A key for something no longer offered: shown, or the player cannot see why they hold a key for nothing.
            var orphaned = ownedItems.Where(i => offered.All(c => !string.Equals(c.Item, i, StringComparison.Ordinal)))
                .OrderBy(i => i, StringComparer.OrdinalIgnoreCase).ToList();

            // The biome unlock keys the player holds, Meadows aside.
            var bossKeys = Biomes.All.Where(b => b != Biome.Meadows && keys.Contains(Biomes.UnlockKey(b))).ToList();

            // The first line gives the counts and names, for example "<player> owns 2 of 5
            // contract(s): Wood, Stone", or "none" when nothing is owned.
            var lines = new List<string>
            {
                string.Format("{0} owns {1} of {2} contract(s): {3}", playerName, owned.Count, offered.Count,
                    owned.Count > 0 ? Keys.JoinList(owned) : "none"),
                "Missing: " + (missing.Count > 0 ? Keys.JoinList(missing) : "none"),
            };
            // This line appears only when at least one such key exists.
            if (orphaned.Count > 0) lines.Add("Also owns keys for contracts not offered now: " + Keys.JoinList(orphaned));
            // Boss keys are always listed; in Server mode a note marks them as unused, because
            // Offers.RequirementsMet then reads the gate keys from the world.
            lines.Add("Player boss keys" + (mode == UnlockMode.Player ? "" : " (not used: UnlockMode is Server)") + ": " +
                      (bossKeys.Count > 0 ? Keys.JoinList(bossKeys.Select(b => Biomes.UnlockKey(b) + " (" + Biomes.DisplayName(b) + ")")) : "none"));
            return lines;
        }

        /// <summary>One biome's worth of missing contracts, and the keys they still need, if any.</summary>
        private static string MissingGroup(IGrouping<Biome, Contract> group, UnlockMode mode)
        {
            // Up to three items are named; from four on only the count is shown, for example a
            // biome name followed by "4 (needs X)".
            var items = group.ToList();
            string what = items.Count <= 3 ? Keys.JoinList(items.Select(c => c.Item)) : items.Count.ToString();
            // The gate keys each contract needs for this mode are de-duplicated, so a key shared
            // by several contracts appears once.
            var gates = items.SelectMany(c => c.RequiredKeys(mode)).Distinct().ToList();
            return Biomes.DisplayName(group.Key) + " " + what + (gates.Count > 0 ? " (needs " + Keys.JoinList(gates) + ")" : "");
        }
    }

    /// <summary>Writes the catalog back out as a contracts.yaml file.</summary>
    public static class ContractWriter
    {
        /// <summary>
        /// Every contract in the sequence is written as one list item with a fixed field order,
        /// whether it is enabled or not.
        /// </summary>
        public static string ToYaml(IEnumerable<Contract> contracts)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var c in contracts)
            {
                // The item is single-quoted so that names containing colons or other YAML symbols
                // stay plain text.
                builder.Append("- contract: ").AppendLine(Quote(c.Item));
                builder.Append("  contract enabled: ").AppendLine(c.Enabled ? "true" : "false");
                // Numbers use the invariant culture, so no group separators appear that ReadInt
                // would reject.
                builder.Append("  contract price: ").AppendLine(Number(c.ContractPrice));
                builder.Append("  item stack size: ").AppendLine(Number(c.Stack));
                builder.Append("  item stack price: ").AppendLine(Number(c.Price));
                // Key lists are joined with ", " into one quoted string, the same comma form that
                // Keys.SplitList breaks apart.
                builder.Append("  required playerkey: ").AppendLine(Quote(Keys.JoinList(c.PlayerKeys)));
                builder.Append("  required globalkey: ").AppendLine(Quote(Keys.JoinList(c.GlobalKeys)));
                // Written only when there are contract keys. Each key is turned back into an item
                // name by removing the TC_ prefix, and a key without the prefix is written as it
                // is.
                if (c.ContractKeys.Count > 0)
                {
                    var names = new List<string>();
                    foreach (var key in c.ContractKeys) names.Add(Keys.ItemFromKey(key) ?? key);
                    builder.Append("  required contract: ").AppendLine(Quote(Keys.JoinList(names)));
                }
                // Quality 0 and an empty name are left out, and they read back as the parser's
                // defaults.
                if (c.Quality != 0) builder.Append("  quality: ").AppendLine(Number(c.Quality));
                if (c.Name.Length > 0) builder.Append("  name: ").AppendLine(Quote(c.Name));
            }
            return builder.ToString();
        }

        private static string Number(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Follows the YAML single-quote rule by doubling inner quotes, so Bob's becomes 'Bob''s';
        /// null is written as ''.
        /// </summary>
        private static string Quote(string value) { return "'" + (value ?? "").Replace("'", "''") + "'"; }
    }

    /// <summary>
    /// Converts between item names and the prefixed keys a player holds, and handles the comma
    /// lists used in key fields.
    /// </summary>
    public static class Keys
    {
        /// <summary>All contract keys start with this.</summary>
        public const string Prefix = "TC_";

        /// <summary>
        /// Example: Wood gives TC_Wood; the item name is not checked.
        /// </summary>
        public static string ForItem(string item) { return Prefix + item; }

        /// <summary>Null if the key is not ours.</summary>
        public static string ItemFromKey(string key)
        {
            // The prefix check is case-sensitive, so "tc_Wood" and a bare "TC_" both give null,
            // while "TC_Wood" gives "Wood".
            if (string.IsNullOrEmpty(key) || !key.StartsWith(Prefix, StringComparison.Ordinal) || key.Length == Prefix.Length) return null;
            return key.Substring(Prefix.Length);
        }

        /// <summary>Splits "A, B,C" on commas, trims, drops blanks and duplicates.</summary>
        public static List<string> SplitList(string value)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return result;
            // Example: "A, B,,A" gives [A, B]; duplicates are compared case-sensitively and the
            // first one wins.
            foreach (var part in value.Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0 && !result.Contains(trimmed)) result.Add(trimmed);
            }
            return result;
        }

        /// <summary>
        /// A null sequence gives an empty string.
        /// </summary>
        public static string JoinList(IEnumerable<string> values) { return string.Join(", ", values ?? Enumerable.Empty<string>()); }
    }

    /// <summary>Prefab names and name tokens of the contract traders.</summary>
    public static class TraderKinds
    {
        /// <summary>
        /// The prefab name is the enum member's name; None gives an empty string, so FromPrefabName
        /// can never return it by a match.
        /// </summary>
        public static string PrefabName(TraderKind kind) { return kind == TraderKind.None ? "" : kind.ToString(); }

        /// <summary>The vanilla prefab each trader is based on.</summary>
        public static string BaseVanillaPrefab(TraderKind kind) { return "Hildir"; }

        /// <summary>The translation token a trader's name is loaded under. Example: $tc_saga.</summary>
        public static string NameToken(TraderKind kind) { return "$tc_" + kind.ToString().ToLowerInvariant(); }

        /// <summary>
        /// An exact, case-sensitive comparison over All only; an unknown or null name gives None.
        /// </summary>
        public static TraderKind FromPrefabName(string prefabName)
        {
            foreach (var kind in All)
                if (string.Equals(prefabName, PrefabName(kind), StringComparison.Ordinal)) return kind;
            return TraderKind.None;
        }

        /// <summary>Case-insensitive, for typed command arguments; None if it is not a trader.</summary>
        public static TraderKind FromArgument(string argument)
        {
            // The argument is trimmed first, and a null argument compares unequal, which gives
            // None; for example " saga " gives Saga.
            foreach (var kind in All)
                if (string.Equals(argument?.Trim(), PrefabName(kind), StringComparison.OrdinalIgnoreCase)) return kind;
            return TraderKind.None;
        }

        /// <summary>
        /// Sets the order the From methods search in, and leaves out None.
        /// </summary>
        public static readonly TraderKind[] All = { TraderKind.Saga, TraderKind.Astrid };
    }

    /// <summary>
    /// Which contracts a player is offered. Pure: the game wraps its own key lookups into the two predicates,
    /// which keeps this testable and means there is exactly one definition of "can unlock".
    /// </summary>
    public static class Offers
    {
        /// <summary>
        /// True when the player has every key the contract needs. Mode decides whether the gate keys are read
        /// from the player or from the world; the contract's own keys always come from the player.
        /// </summary>
        public static bool RequirementsMet(Contract contract, UnlockMode mode, Func<string, bool> hasWorldKey, Func<string, bool> hasPlayerKey)
        {
            // In Player mode the world predicate is never called, and in Server mode the player
            // gate keys are ignored. All on an empty list is true, so a contract with no gate keys
            // passes.
            bool gates = mode == UnlockMode.Player
                ? contract.PlayerKeys.All(hasPlayerKey)
                : contract.GlobalKeys.All(hasWorldKey);
            // Contract keys, the keys of contracts that must be bought first, are always checked
            // on the player in either mode.
            return gates && contract.ContractKeys.All(hasPlayerKey);
        }

        /// <summary>
        /// The contracts the trader would list: enabled, not owned, and every requirement met.
        /// </summary>
        public static List<Contract> Contracts(ContractCatalog catalog, UnlockMode mode, Func<string, bool> hasWorldKey, Func<string, bool> hasPlayerKey)
        {
            // A contract is left out once the player holds its own key, even though its
            // requirements are still met.
            return catalog.Enabled
                .Where(c => !hasPlayerKey(c.Key) && RequirementsMet(c, mode, hasWorldKey, hasPlayerKey))
                .ToList();
        }

        /// <summary>All enabled contracts the player owns and still meets the requirements for.</summary>
        public static List<Contract> Items(ContractCatalog catalog, UnlockMode mode, Func<string, bool> hasWorldKey, Func<string, bool> hasPlayerKey)
        {
            // This is the owned side of Contracts. An owned contract whose requirements are no
            // longer met, for example after a gate key is removed, appears in neither list.
            return catalog.Enabled
                .Where(c => hasPlayerKey(c.Key) && RequirementsMet(c, mode, hasWorldKey, hasPlayerKey))
                .ToList();
        }

        /// <summary>Packs quality and stack size into one number.</summary>
        public static int EncodeStack(int stack, int quality) { return quality * 1000000 + stack; }
    }
}
