/*
 * Unit tests for the contract core. Each test builds small YAML text with Sample, or calls a
 * helper directly, and checks the result. Parser tests feed text to ContractParser.Parse and read
 * its rows, warnings and file error. Catalog tests pass the parse through ContractCatalog.Build,
 * with Sample.Resolve as the item lookup. Later classes reuse built catalogs to test offers,
 * display text and the writer. The packet, command-argument and key tests stand alone. Expected
 * line numbers come from how Sample.Yaml lays rows out, with one line per field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TraderContracts.Core;
using Xunit;

namespace TraderContracts.Tests
{
    static class Sample
    {
        // Yaml("contract: Wood|price: 5", "contract: Stone") gives two list entries, '|' starting a new field line.
        public static string Yaml(params string[] rows) =>
            string.Concat(rows.Select(r => "- " + r.Replace("|", "\n  ") + "\n"));

        /// <summary>
        /// Parses one entry and fails the test unless exactly one row comes back.
        /// </summary>
        public static ContractRow Row(string fields) => Assert.Single(ContractParser.Parse(Yaml(fields)).Rows);

        /// <summary>
        /// Names Resolve accepts, matched ignoring case and returned in this spelling. 'Bob's: Axe'
        /// lets the writer test carry a quote and a colon in an item name.
        /// </summary>
        static readonly string[] Known = { "Wood", "Stone", "Iron", "Flint", "Resin", "Honey", "Feathers", "Amber", "Bronze", "Bob's: Axe" };

        // "Timber" is a second spelling of Wood; Wood is worth 10, everything else 0.
        public static readonly Func<string, ItemInfo> Resolve = n =>
        {
            // With n = "WOOD" the match finds "Wood" and the item is worth 10. "Ghost" finds
            // nothing and gives null, which the catalog reports as an unknown item.
            var name = string.Equals(n, "timber", StringComparison.OrdinalIgnoreCase) ? "Wood"
                : Known.FirstOrDefault(k => string.Equals(k, n, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : new ItemInfo(name, name == "Wood" ? 10 : 0);
        };

        public static ContractCatalog Catalog(string yaml) => ContractCatalog.Build(ContractParser.Parse(yaml), Resolve);

        /// <summary>
        /// Gives the same trimmed, de-duplicated list the catalog keeps for keys, so expected key
        /// lists can be written as one comma-separated string.
        /// </summary>
        public static string[] Split(string csv) => Keys.SplitList(csv).ToArray();

        /// <summary>
        /// Joins item names with commas and no spaces, so an empty sequence gives "".
        /// </summary>
        public static string Items(IEnumerable<Contract> contracts) => string.Join(",", contracts.Select(c => c.Item));
    }

    public class ContractParserTests
    {
        [Fact]
        public void Every_field_is_reached_through_an_alias_spelling()
        {
            // Each field is spelled differently, mixing case, spaces, hyphens and underscores. The
            // snake-case biome 'black_forest' still reads as BlackForest. Price is the item stack
            // price and is separate from ContractPrice.
            var row = Sample.Row("Contract: Wood|contract enabled: no|Contract-Price: 7|Item Stack Size: 5|stack price: 9|item_quality: 2"
                + "|required_globalkey: g|Required Player Key: p|required contract: Stone|contract name: Big|Biome: black_forest");
            Assert.Null(row.Problem);
            Assert.Equal(("Wood", false, 7, 5, 9, 2), (row.Item, row.Enabled, row.ContractPrice, row.Stack, row.Price, row.Quality));
            Assert.Equal(("g", true, "p", true), (row.RequiredGlobalKey, row.HasGlobalKeyLine, row.RequiredPlayerKey, row.HasPlayerKeyLine));
            Assert.Equal(("Stone", "Big", Biome.BlackForest), (row.RequiredContract, row.Name, row.LegacyBiome));
        }

        [Fact]
        public void Blank_and_auto_values_keep_defaults_without_problems()
        {
            // AUTO and empty values leave each field at its default: no contract or stack price,
            // enabled, a stack of 1, quality 0 and no biome. An empty 'required playerkey' line
            // still counts as given, which decides later whether the legacy biome fills the player
            // key list.
            var row = Sample.Row("contract: Wood|contract price: AUTO|price:|enabled:|stack:|quality:|biome:|required playerkey:");
            Assert.Null(row.Problem);
            Assert.Equal((null, null, true, 1, 0, null), (row.ContractPrice, row.Price, row.Enabled, row.Stack, row.Quality, row.LegacyBiome));
            Assert.True(row.HasPlayerKeyLine);
            Assert.False(row.HasGlobalKeyLine);
        }

        [Fact]
        public void Largest_and_smallest_allowed_values_are_accepted()
        {
            // The bounds the bad-row cases probe from outside: prices at least 1, stack 1 to
            // 999999, quality 0 to 1000.
            var row = Sample.Row("contract: Wood|contract price: 1|price: 1|stack: 999999|quality: 1000");
            Assert.Null(row.Problem);
            Assert.Null(Sample.Row("contract: Wood|stack: 1|quality: 0").Problem);
        }

        [Fact]
        public void A_field_given_twice_warns_and_keeps_the_last_value()
        {
            var parsed = ContractParser.Parse(Sample.Yaml("contract: Wood|price: 5|item stack price: 7"));
            Assert.Equal(7, parsed.Rows[0].Price);
            Assert.Null(parsed.Rows[0].Problem);
            Assert.Equal("line 3: 'item stack price' given twice; the last value is used", Assert.Single(parsed.Warnings));
        }

        [Fact]
        public void An_unknown_field_warns_and_is_skipped()
        {
            var parsed = ContractParser.Parse(Sample.Yaml("contract: Wood|colour: red"));
            Assert.Null(parsed.Rows[0].Problem);
            Assert.Equal("line 2: unknown field 'colour' ignored", Assert.Single(parsed.Warnings));
        }

        /// <summary>
        /// A comma-grouped number such as 1,000 is not a whole number. A YAML list is not a single
        /// value. A bare scalar entry like '- Wood' is reported rather than read as the item.
        /// </summary>
        [Theory]
        [InlineData("- enabled: maybe\n  price: 0\n", "'contract' (the item) is missing; 'contract enabled' must be true or false (is 'maybe'); item stack price must be above 0 (is 0)")]
        [InlineData("- contract: Wood\n  contract price: 1,000\n", "'contract price' must be a whole number (is '1,000')")]
        [InlineData("- contract: Wood\n  stack: abc\n", "'item stack size' must be a whole number (is 'abc')")]
        [InlineData("- contract: Wood\n  contract price: 0\n", "contract price must be above 0 (is 0)")]
        [InlineData("- contract: Wood\n  price: -5\n", "item stack price must be above 0 (is -5)")]
        [InlineData("- contract: Wood\n  stack: 0\n", "item stack size must be 1 to 999999 (is 0)")]
        [InlineData("- contract: Wood\n  stack: 1000000\n", "item stack size must be 1 to 999999 (is 1000000)")]
        [InlineData("- contract: Wood\n  quality: 1001\n", "quality must be 0 to 1000 (is 1001)")]
        [InlineData("- contract: Wood\n  quality: -1\n", "quality must be 0 to 1000 (is -1)")]
        [InlineData("- contract: Wood\n  price: [1, 2]\n", "'item stack price' must be a single value")]
        [InlineData("- contract: Wood\n  biome: Narnia\n", "unknown biome 'Narnia' (use one of Meadows, BlackForest, Swamp, Mountains, Plains, Mistlands, Ashlands, DeepNorth)")]
        [InlineData("- Wood\n", "expected fields like 'contract: Wood', found the text 'Wood'")]
        public void A_bad_row_is_kept_with_its_problem(string yaml, string problem)
        {
            var parsed = ContractParser.Parse("- contract: Stone\n" + yaml);
            Assert.Null(parsed.FileError);
            Assert.Equal(2, parsed.Rows.Count);
            Assert.Null(parsed.Rows[0].Problem);
            Assert.Equal(problem, parsed.Rows[1].Problem);
            Assert.Equal(2, parsed.Rows[1].Line);
        }

        [Fact]
        public void A_bad_stack_still_leaves_a_stack_of_one()
        {
            // A stack that does not parse falls back to 1, the same default a blank stack gets.
            Assert.Equal(1, Sample.Row("contract: Wood|stack: abc").Stack);
        }

        [Theory]
        [InlineData("- contract: Wood\n  price: 5\n - bad\n", "not valid YAML at line 3: ")]
        [InlineData("contract: Wood\nprice: 5\n", "expected a list of contracts (entries starting with '- contract:'), found a single set of fields at line 1")]
        public void An_unusable_file_gives_a_file_error_and_no_rows(string yaml, string error)
        {
            var parsed = ContractParser.Parse(yaml);
            Assert.StartsWith(error, parsed.FileError);
            Assert.Empty(parsed.Rows);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(" \n\t")]
        [InlineData("# nothing here\n")]
        [InlineData("---\n")]
        public void A_blank_file_is_zero_rows_without_error(string yaml)
        {
            // Null text, whitespace, a comment alone and a bare document marker all count as an
            // empty list, not as an error.
            var parsed = ContractParser.Parse(yaml);
            Assert.Equal((0, 0, null), (parsed.Rows.Count, parsed.Warnings.Count, parsed.FileError));
        }

        [Fact]
        public void Only_the_first_of_several_documents_is_read()
        {
            // Everything after the second '---' is dropped, with one warning that counts the
            // documents.
            var parsed = ContractParser.Parse("- contract: Wood\n---\n- contract: Stone\n");
            Assert.Equal("Wood", Assert.Single(parsed.Rows).Item);
            Assert.Equal("the file has 2 YAML documents; only the first is read", Assert.Single(parsed.Warnings));
        }
    }

    public class ContractCatalogTests
    {
        [Theory]
        [InlineData("contract: Ghost", "line 3 (Ghost): unknown item 'Ghost'")]
        [InlineData("contract: Timber|contract price: 3", "line 3 (Timber): duplicate of an earlier Wood entry")]
        [InlineData("price: 3", "line 3 (no item): 'contract' (the item) is missing")]
        [InlineData("contract: Stone|required contract: Iron, stone", "line 3 (Stone): requires its own contract, so it could never be offered")]
        [InlineData("contract: Stone|required playerkey: TC_Stone", "line 3 (Stone): requires its own contract, so it could never be offered")]
        public void A_row_that_cannot_be_a_contract_is_skipped_with_a_note(string row, string note)
        {
            var catalog = Sample.Catalog(Sample.Yaml("contract: Wood|contract price: 9", row));
            Assert.Equal(note, Assert.Single(catalog.Skipped));
            Assert.Equal(9, Assert.Single(catalog.Contracts).ContractPrice);
        }

        [Fact]
        public void Required_contracts_resolve_to_item_keys()
        {
            // 'stone' resolves to Stone. 'timber' and 'Wood' both resolve to Wood and give a
            // single TC_Wood. Ghost, unknown to Resolve, is still kept as TC_Ghost.
            var c = Assert.Single(Sample.Catalog(Sample.Yaml("contract: stone|required contract: timber, Wood, Ghost")).Contracts);
            Assert.Equal("Stone", c.Item);
            Assert.Equal(new[] { "TC_Wood", "TC_Ghost" }, c.ContractKeys);
        }

        /// <summary>
        /// The legacy biome fills GlobalKeys and PlayerKeys only where the row has no line for
        /// them. A given globalkey replaces the Swamp default, and an empty playerkey line leaves
        /// the player list empty. In these cases Biome follows the keys in force: defeated_dragon
        /// gives Plains, and defeated_eikthyr alone gives BlackForest.
        /// </summary>
        [Theory]
        [InlineData("biome: Swamp", "defeated_gdking", "defeated_gdking", Biome.Swamp)]
        [InlineData("biome: Swamp|required globalkey: defeated_dragon", "defeated_dragon", "defeated_gdking", Biome.Plains)]
        [InlineData("biome: Mountains|required playerkey:", "defeated_bonemass", "", Biome.Mountains)]
        [InlineData("required playerkey: defeated_eikthyr, x", "", "defeated_eikthyr,x", Biome.BlackForest)]
        public void Legacy_biome_fills_only_the_key_lists_the_row_leaves_out(string fields, string global, string player, Biome biome)
        {
            var c = Assert.Single(Sample.Catalog(Sample.Yaml("contract: Stone|" + fields)).Contracts);
            Assert.Equal(Sample.Split(global), c.GlobalKeys);
            Assert.Equal(Sample.Split(player), c.PlayerKeys);
            Assert.Equal(biome, c.Biome);
        }

        [Fact]
        public void Missing_prices_come_from_biome_and_item_value()
        {
            // Wood in Swamp with a stack of 20 gets contract price 500 and stack price 600, which
            // is 30 a unit from its value of 10. Stone keeps both prices it states.
            var catalog = Sample.Catalog(Sample.Yaml("contract: Wood|biome: Swamp|stack: 20", "contract: Stone|stack: 5|contract price: 42|price: 17"));
            Assert.Equal((500, 600), (catalog.Contracts[0].ContractPrice, catalog.Contracts[0].Price));
            Assert.Equal((42, 17), (catalog.Contracts[1].ContractPrice, catalog.Contracts[1].Price));
            // The names-only overload values every item at 0, so the biome base price wins.
            var byName = ContractCatalog.Build(ContractParser.Parse(Sample.Yaml("contract: Wood|biome: Swamp|stack: 20")), (Func<string, string>)(n => n));
            // 80 is the Swamp base of 4 a unit times the stack of 20.
            Assert.Equal(80, byName.Contracts[0].Price);
        }

        /// <summary>
        /// The cases fit a unit price equal to the higher of the biome base (4 in Swamp, 9 in
        /// Plains) and three times the item value, multiplied by the stack. Swamp 5 gives max(4,
        /// 15) × 20 = 300 and Plains 1 gives max(9, 3) × 10 = 90. Swamp -5 gives 4 × 2 = 8. 1e9 × 3
        /// × 10 overflows int and is held at int.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(Biome.Swamp, 5, 20, 300)]
        [InlineData(Biome.Plains, 1, 10, 90)]
        [InlineData(Biome.Swamp, -5, 2, 8)]
        [InlineData(Biome.Meadows, 1000000000, 10, int.MaxValue)]
        public void DefaultPrice_takes_the_higher_unit_price_times_stack_capped(Biome biome, int value, int stack, int price)
        {
            Assert.Equal(price, ContractCatalog.DefaultPrice(biome, value, stack));
        }

        [Fact]
        public void Find_ignores_case()
        {
            var catalog = Sample.Catalog(Sample.Yaml("contract: Wood"));
            // Lookup ignores case, and a null name gives null instead of throwing.
            Assert.Equal("Wood", catalog.Find("wOOD").Item);
            Assert.Null(catalog.Find("Stone"));
            Assert.Null(catalog.Find(null));
        }

        [Theory]
        [InlineData("", "loaded 0 contracts")]
        [InlineData("contract: Wood\n", "no contracts loaded: expected a list of contracts (entries starting with '- contract:'), found a single set of fields at line 1")]
        [InlineData("- contract: Ghost\n- contract: Wood\n  colour: red\n- contract: Stone\n  enabled: no\n",
            "loaded 1 (Wood), 1 disabled; skipped 1: line 1 (Ghost): unknown item 'Ghost'; warnings: line 3: unknown field 'colour' ignored")]
        public void Summary_reports_error_disabled_skipped_and_warnings(string yaml, string summary)
        {
            Assert.Equal(summary, ContractCatalog.Build(ContractParser.Parse(yaml), Sample.Resolve).Summary());
        }

        [Theory]
        [InlineData(8, "loaded 8 (S0, S1, S2, S3, M4, M5, M6, M7)")]
        [InlineData(9, "loaded 9 (Meadows 5, Swamp 4)")]
        public void Summary_lists_up_to_eight_then_counts_by_biome(int count, string summary)
        {
            // Rows 0 to 3 are Swamp and the rest have no biome, which counts as Meadows. At eight
            // contracts the names are listed; at nine only per-biome counts are given.
            var rows = Enumerable.Range(0, count).Select(i => i < 4 ? $"contract: S{i}|biome: Swamp" : $"contract: M{i}");
            var catalog = ContractCatalog.Build(ContractParser.Parse(Sample.Yaml(rows.ToArray())), (Func<string, string>)(n => n));
            Assert.Equal(summary, catalog.Summary());
        }
    }

    public class OffersTests
    {
        /// <summary>
        /// Wood has no gate. Stone needs world key gk and player key pk. Iron needs the Stone
        /// contract. Flint is disabled.
        /// </summary>
        static readonly ContractCatalog Catalog = Sample.Catalog(Sample.Yaml("contract: Wood", "contract: Stone|required globalkey: gk|required playerkey: pk",
            "contract: Iron|required contract: Stone", "contract: Flint|enabled: false"));

        [Theory]
        [InlineData(UnlockMode.Server, "gk,TC_Stone", "TC_Flint", "Wood,Stone", "")]
        [InlineData(UnlockMode.Player, "gk,pk", "", "Wood", "")]
        [InlineData(UnlockMode.Player, "", "pk,TC_Stone,TC_Flint", "Wood,Iron", "Stone")]
        [InlineData(UnlockMode.Server, "", "TC_Stone,TC_Wood,pk", "Iron", "Wood")]
        public void Contracts_and_Items_read_gates_by_mode_and_contract_keys_from_player(UnlockMode mode, string world, string player, string contracts, string items)
        {
            // The mode picks one gate. Server checks Stone's gk against the world and ignores pk;
            // Player checks pk against the player and ignores gk. Contract keys such as TC_Stone
            // count only from the player, never from the world. An owned contract moves from
            // Contracts to Items but must still pass its gate, so owned Stone is in neither list
            // in the last case. Flint appears nowhere.
            Func<string, bool> hasWorld = k => Sample.Split(world).Contains(k), hasPlayer = k => Sample.Split(player).Contains(k);
            Assert.Equal(contracts, Sample.Items(Offers.Contracts(Catalog, mode, hasWorld, hasPlayer)));
            Assert.Equal(items, Sample.Items(Offers.Items(Catalog, mode, hasWorld, hasPlayer)));
        }
    }

    public class ContractTextTests
    {
        [Theory]
        [InlineData(UnlockMode.Player, "Missing: Meadows 4, Swamp Stone, Iron, Bronze (needs defeated_gdking, TC_Stone)", "Player boss keys: ")]
        [InlineData(UnlockMode.Server, "Missing: Meadows 4, Swamp Stone, Iron, Bronze (needs gk, defeated_gdking, TC_Stone)", "Player boss keys (not used: UnlockMode is Server): ")]
        public void ListLines_reports_owned_missing_orphaned_and_boss_keys(UnlockMode mode, string missing, string bossPrefix)
        {
            // Eight rows are enabled, and Resin, Honey, Feathers and Amber have no biome, so they
            // count under Meadows. Only exact 'TC_' keys are read, so tc_Stone owns nothing.
            // TC_Flint (disabled) and TC_Ghost (no row) show as keys for contracts not offered.
            // The needs list takes player keys in Player mode and adds global keys such as gk in
            // Server mode. It names defeated_gdking even though the player holds it.
            var catalog = Sample.Catalog(Sample.Yaml("contract: Stone|required globalkey: gk|biome: Swamp", "contract: Iron|biome: Swamp|required contract: Stone",
                "contract: Wood", "contract: Resin", "contract: Honey", "contract: Bronze|biome: Swamp", "contract: Feathers", "contract: Amber",
                "contract: Flint|enabled: no"));
            var keys = new[] { "TC_Wood", "TC_Flint", "TC_Ghost", "tc_Stone", "defeated_eikthyr", "defeated_gdking" };
            Assert.Equal(new[]
            {
                "Bob owns 1 of 8 contract(s): Wood",
                missing,
                "Also owns keys for contracts not offered now: Flint, Ghost",
                bossPrefix + "defeated_eikthyr (Black Forest), defeated_gdking (Swamp)",
            }, ContractText.ListLines("Bob", catalog, keys, mode));
        }

        [Fact]
        public void ListLines_says_none_when_nothing_is_owned_or_offered()
        {
            // With an empty catalog and no keys each line says 'none', and the line about
            // contracts not offered is left out entirely.
            Assert.Equal(new[] { "Bob owns 0 of 0 contract(s): none", "Missing: none", "Player boss keys: none" },
                ContractText.ListLines("Bob", ContractCatalog.Empty, new string[0], UnlockMode.Player));
        }

        /// <summary>
        /// A trimmed override is used as is and never formatted. A blank format, or one that fails
        /// like '{1}' with a single argument, gives '&lt;item&gt; Contract'. An empty override
        /// counts as none.
        /// </summary>
        [Theory]
        [InlineData("Buy {0}", null, "Buy Wood")]
        [InlineData("Buy {0}", "  Special {0} ", "Special {0}")]
        [InlineData(" ", null, "Wood Contract")]
        [InlineData("{1} deal", "", "Wood Contract")]
        public void DisplayName_prefers_override_then_format_then_default(string format, string overrideName, string expected)
        {
            Assert.Equal(expected, ContractText.DisplayName(format, "Wood", overrideName));
        }

        /// <summary>
        /// The template slots are stack, item, price and the two trader names. '{5} {0' cannot be
        /// formatted, so the fixed sentence is used instead.
        /// </summary>
        [Theory]
        [InlineData("{0}x {1} for {2} ({3}/{4})", "20x Wood for 50 (Saga/Astrid)")]
        [InlineData("{5} {0", "Unlocks 20× Wood for 50 at Saga and Astrid.")]
        public void Tooltip_falls_back_on_a_bad_template(string template, string expected)
        {
            var c = Assert.Single(Sample.Catalog(Sample.Yaml("contract: Wood|stack: 20|price: 50")).Contracts);
            Assert.Equal(expected, ContractText.Tooltip(template, c, "Wood", "Saga", "Astrid"));
        }
    }

    public class ContractWriterTests
    {
        [Fact]
        public void ToYaml_reads_back_to_the_same_catalog()
        {
            // The first row carries a quoted item with an apostrophe and a colon, a name with both
            // kinds of quote and an unknown required contract. The writer's quoting and every
            // field must survive the round trip.
            var catalog = Sample.Catalog(Sample.Yaml("contract: \"Bob's: Axe\"|enabled: no|contract price: 7|stack: 3|price: 11|quality: 2|name: It's \"x\"|required contract: Stone, Ghost",
                "contract: Stone|biome: Mountains|required playerkey: a, b", "contract: Wood|required globalkey: defeated_queen|stack: 4"));
            var back = ContractCatalog.Build(ContractParser.Parse(ContractWriter.ToYaml(catalog.Contracts)), Sample.Resolve);
            Assert.Empty(back.Skipped);
            Assert.Empty(back.Warnings);
            Assert.Null(back.FileError);
            // Name is appended to each contract's ToString so that both are compared, in order.
            Func<Contract, string> all = c => c + "|" + c.Name;
            Assert.Equal(catalog.Contracts.Select(all), back.Contracts.Select(all));
        }
    }

    public class AdminPacketTests
    {
        /// <summary>
        /// Writes a packet field by field: version, kind and op bytes, an int, two bools, three
        /// strings (the first has length characters), a counted list of empty strings, then three
        /// zero ints.
        /// </summary>
        static byte[] Raw(byte version = 1, byte kind = 2, byte op = 0, int count = 0, int length = 0)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(version); w.Write(kind); w.Write(op); w.Write(0); w.Write(false); w.Write(false);
            w.Write(new string('x', length)); w.Write(""); w.Write("");
            w.Write(count);
            for (int i = 0; i < count; i++) w.Write("");
            w.Write(0); w.Write(0); w.Write(0);
            return stream.ToArray();
        }

        [Fact]
        public void Round_trip_keeps_every_field_up_to_the_limits()
        {
            // Argument is 8192 two-byte characters and Unchanged holds 4096 entries, the largest
            // sizes accepted. A null item comes back as an empty string.
            var p = new AdminPacket
            {
                Kind = PacketKind.Applied, Op = AdminOp.Lock, RequestId = -7, Ok = true, All = true, Target = "Erik the Red",
                Argument = new string('é', 8192), AdminName = "Åsa", Items = { "a", null }, Unchanged = Enumerable.Repeat("u", 4096).ToList(),
                Owned = { "o" }, Lines = { "l1", "l2" },
            };
            var q = AdminPacket.FromBytes(p.ToBytes());
            Assert.Equal(p.ToString(), q.ToString());
            Assert.Equal("Åsa", q.AdminName);
            Assert.Equal(new[] { "a", "" }, q.Items);
            Assert.Equal(4096, q.Unchanged.Count);
        }

        /// <summary>
        /// Each case breaks one field relative to the baseline the first assertion accepts (op 6,
        /// 4096 list entries, an 8192-character string). Version 2, kind 9 or 0, op 7, 4097 or -1
        /// entries, or 8193 characters each give null.
        /// </summary>
        [Theory]
        [InlineData(2, 2, 0, 0, 0)]
        [InlineData(1, 9, 0, 0, 0)]
        [InlineData(1, 0, 0, 0, 0)]
        [InlineData(1, 2, 7, 0, 0)]
        [InlineData(1, 2, 0, 4097, 0)]
        [InlineData(1, 2, 0, -1, 0)]
        [InlineData(1, 2, 0, 0, 8193)]
        public void FromBytes_rejects_a_bad_field(byte version, byte kind, byte op, int count, int length)
        {
            Assert.NotNull(AdminPacket.FromBytes(Raw(op: 6, count: 4096, length: 8192)));
            Assert.Null(AdminPacket.FromBytes(Raw(version, kind, op, count, length)));
        }

        [Theory]
        [InlineData("null")]
        [InlineData("empty")]
        [InlineData("truncated")]
        [InlineData("padded")]
        public void FromBytes_rejects_a_record_of_the_wrong_length(string how)
        {
            var good = AdminPacket.Request(AdminOp.Grant, "self", "Wood").ToBytes();
            // good[..^1] drops the last byte, and the padded case adds one zero byte. The record
            // has to end exactly where reading stops, so both must fail.
            var bytes = how == "null" ? null : how == "empty" ? new byte[0]
                : how == "truncated" ? good[..^1] : good.Append((byte)0).ToArray();
            Assert.NotNull(AdminPacket.FromBytes(good));
            Assert.Null(AdminPacket.FromBytes(bytes));
        }
    }

    public class CommandArgsTests
    {
        [Theory]
        [InlineData(" ASTRID ", "Astrid", null)]
        [InlineData("bob", "", "Usage: tc_spawn <saga|astrid>")]
        [InlineData("saga,astrid", "", "Usage: tc_spawn <saga|astrid>")]
        [InlineData("", "", "Usage: tc_spawn <saga|astrid>")]
        public void Spawn_takes_exactly_one_trader_name(string line, string argument, string error)
        {
            // Commas separate the words passed in. "" splits to one empty word, which is still a
            // usage error. The trader name is trimmed, matched ignoring case and returned as
            // 'Astrid'.
            var parsed = CommandArgs.Spawn(line.Split(','));
            Assert.Equal((AdminOp.Spawn, argument, error), (parsed.Op, parsed.Argument, parsed.Error));
        }

        [Theory]
        [InlineData(AdminOp.Grant, "Wood", "", "", "Usage: tc_grant <player|self> <item|all>")]
        [InlineData(AdminOp.Revoke, " Erik , the,Red ,Wood ", "Erik the Red", "Wood", null)]
        [InlineData(AdminOp.Grant, "self,Narnia", "self", "Narnia", null)]
        [InlineData(AdminOp.Unlock, "self,Narnia", "", "", "Unknown biome 'Narnia'. Use one of: BlackForest, Swamp, Mountains, Plains, Mistlands, Ashlands, DeepNorth or all. Usage: tc_unlock <player|self> <biome|all>")]
        [InlineData(AdminOp.Lock, "self,meadows", "", "", "Unknown biome 'meadows'. Use one of: BlackForest, Swamp, Mountains, Plains, Mistlands, Ashlands, DeepNorth or all. Usage: tc_lock <player|self> <biome|all>")]
        [InlineData(AdminOp.Unlock, "Bo,black_forest", "Bo", "black_forest", null)]
        public void GrantOrRevoke_splits_target_from_last_word_and_checks_biomes(AdminOp op, string line, string target, string argument, string error)
        {
            // All words but the last are trimmed and joined with single spaces to form the target;
            // the last word is the argument. Item names are not checked here, so Narnia passes for
            // Grant. Unlock and Lock accept only the listed boss biomes, not Meadows, and clear
            // the target and argument on error. black_forest is accepted and kept as typed.
            var parsed = CommandArgs.GrantOrRevoke(op, line.Split(','));
            Assert.Equal((op, target, argument, error), (parsed.Op, parsed.Target, parsed.Argument, parsed.Error));
        }

        [Fact]
        public void Self_and_all_ignore_case()
        {
            var parsed = CommandArgs.GrantOrRevoke(AdminOp.Lock, new[] { "SELF", "All" });
            Assert.True(parsed.Error == null && parsed.IsSelf && parsed.IsAll);
        }

        [Theory]
        [InlineData(null, "self")]
        [InlineData(" ", "self")]
        [InlineData("Erik , the,Red ", "Erik the Red")]
        public void List_defaults_to_self_and_joins_a_multi_word_target(string line, string target)
        {
            // A null or blank word list targets self.
            var parsed = CommandArgs.List(line?.Split(','));
            Assert.Equal((AdminOp.List, target, null), (parsed.Op, parsed.Target, parsed.Error));
        }
    }

    public class KeysTests
    {
        [Theory]
        [InlineData("TC_Wood", "Wood")]
        [InlineData("tc_Wood", null)]
        [InlineData("TC_", null)]
        [InlineData(null, null)]
        public void ItemFromKey_takes_only_the_exact_prefix_with_a_name(string key, string item)
        {
            // Only the exact, case-sensitive 'TC_' prefix followed by a name yields an item.
            // ForItem rebuilds the same key from that item.
            Assert.Equal(item, Keys.ItemFromKey(key));
            if (item != null) Assert.Equal(key, Keys.ForItem(item));
        }

        [Theory]
        [InlineData(" A, B,,A , a ", new[] { "A", "B", "a" })]
        [InlineData("  ", new string[0])]
        public void SplitList_trims_and_drops_blanks_and_repeats(string value, string[] expected)
        {
            // Repeats are found case-sensitively, so 'A' and 'a' both stay, in the order first
            // seen.
            Assert.Equal(expected, Keys.SplitList(value));
        }
    }
}
