/*
 * Describes each biome: its boss unlock key, boss name, default contract price, per-item base
 * price and display name. It also parses biome names and unlock keys back into biomes. Ranking
 * follows the enum's underlying order, so FromKeys picks the highest-valued biome, and prices rise
 * with rank. CommandArgs turns the words of an admin chat command into a ParsedCommand. It reports
 * usage errors in the Error field instead of throwing. ParsedCommand then tells callers whether
 * the target is "self" and the argument is "all".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TraderContracts.Core
{
    public static partial class Biomes
    {
        /// <summary>
        /// Enum.GetValues returns values sorted by underlying value, so TryParse and Names walk the
        /// biomes in rank order.
        /// </summary>
        public static readonly Biome[] All = (Biome[])Enum.GetValues(typeof(Biome));

        // The boss key that unlocks this biome.
        public static string UnlockKey(Biome biome)
        {
            // Meadows and any other unlisted biome get an empty key, so they have no unlock key to
            // match.
            switch (biome)
            {
                case Biome.BlackForest: return "defeated_eikthyr";
                case Biome.Swamp: return "defeated_gdking";
                case Biome.Mountains: return "defeated_bonemass";
                case Biome.Plains: return "defeated_dragon";
                case Biome.Mistlands: return "defeated_goblinking";
                case Biome.Ashlands: return "defeated_queen";
                case Biome.DeepNorth: return "defeated_fader";
                default: return "";
            }
        }

        public static string BossName(Biome biome)
        {
            switch (biome)
            {
                case Biome.BlackForest: return "Eikthyr";
                case Biome.Swamp: return "The Elder";
                case Biome.Mountains: return "Bonemass";
                case Biome.Plains: return "Moder";
                case Biome.Mistlands: return "Yagluth";
                case Biome.Ashlands: return "The Queen";
                case Biome.DeepNorth: return "Fader";
                default: return "";
            }
        }

        // Default contract price for a row of this biome that names none.
        public static int DefaultContractPrice(Biome biome)
        {
            // The default case covers DeepNorth and any biome not listed, giving 6000.
            switch (biome)
            {
                case Biome.Meadows: return 100;
                case Biome.BlackForest: return 250;
                case Biome.Swamp: return 500;
                case Biome.Mountains: return 1000;
                case Biome.Plains: return 1500;
                case Biome.Mistlands: return 2500;
                case Biome.Ashlands: return 4000;
                default: return 6000;
            }
        }

        // Base unit price for an item of this biome.
        public static int BasePricePerItem(Biome biome)
        {
            // DefaultPrice multiplies this by the stack, e.g. Plains at 9 for a stack of 10 gives
            // at least 90.
            switch (biome)
            {
                case Biome.Meadows: return 1;
                case Biome.BlackForest: return 2;
                case Biome.Swamp: return 4;
                case Biome.Mountains: return 6;
                case Biome.Plains: return 9;
                case Biome.Mistlands: return 13;
                case Biome.Ashlands: return 18;
                default: return 25;
            }
        }

        // The highest-ranked biome among the listed unlock keys; unknown or empty reads as Meadows.
        public static Biome FromKeys(IEnumerable<string> keys)
        {
            // Starting at Meadows means null, empty or unrecognised key lists yield Meadows, e.g.
            // ["defeated_bonemass", "defeated_eikthyr", "foo"] gives Mountains.
            var best = Biome.Meadows;
            foreach (var key in keys ?? Enumerable.Empty<string>())
            {
                Biome parsed;
                // The comparison uses the enum's underlying values, so the later biome in the enum
                // wins.
                if (TryFromUnlockKey(key, out parsed) && parsed > best) best = parsed;
            }
            return best;
        }

        public static string DisplayName(Biome biome)
        {
            switch (biome)
            {
                case Biome.BlackForest: return "Black Forest";
                case Biome.DeepNorth: return "Deep North";
                default: return biome.ToString();
            }
        }

        // Matches the text against each biome's name, both normalized.
        public static bool TryParse(string text, out Biome biome)
        {
            // On failure the out value is Meadows, so callers must check the return value, not the
            // biome.
            biome = Biome.Meadows;
            var wanted = Normalize(text);
            if (wanted.Length == 0) return false;
            foreach (var candidate in All)
            {
                // The first match in rank order wins.
                if (Normalize(candidate.ToString()) == wanted)
                {
                    biome = candidate;
                    return true;
                }
            }
            return false;
        }

        public static bool TryFromUnlockKey(string key, out Biome biome)
        {
            // Key matching ignores case, e.g. "DEFEATED_DRAGON" gives Plains; Meadows is never a
            // candidate because it has no key.
            biome = All.FirstOrDefault(b => b != Biome.Meadows
                && string.Equals(UnlockKey(b), key, StringComparison.OrdinalIgnoreCase));
            return biome != Biome.Meadows;
        }

        public static bool IsUnlockKey(string key)
        {
            Biome ignored;
            return TryFromUnlockKey(key, out ignored);
        }

        public static string Names()
        {
            // Lists enum identifiers such as BlackForest, not the spaced display names.
            return string.Join(", ", All.Select(b => b.ToString()));
        }
    }

    // The grammar of the admin chat commands: which tokens exist, what each command takes, and
    // where the target ends and the item or biome begins.
    public static class CommandArgs
    {
        /// <summary>
        /// ParsedCommand compares both tokens ignoring case, so "SELF" and "All" also count.
        /// </summary>
        public const string Self = "self";
        public const string All = "all";

        public const string SpawnUsage = "tc_spawn <saga|astrid>";
        public const string GrantUsage = "tc_grant <player|self> <item|all>";
        public const string RevokeUsage = "tc_revoke <player|self> <item|all>";
        public const string ListUsage = "tc_list [player|self]";
        public const string UnlockUsage = "tc_unlock <player|self> <biome|all>";
        public const string LockUsage = "tc_lock <player|self> <biome|all>";

        public static string Usage(AdminOp op)
        {
            switch (op)
            {
                case AdminOp.Spawn: return SpawnUsage;
                case AdminOp.Grant: return GrantUsage;
                case AdminOp.Revoke: return RevokeUsage;
                case AdminOp.List: return ListUsage;
                case AdminOp.Unlock: return UnlockUsage;
                case AdminOp.Lock: return LockUsage;
                default: return "tc_remove";
            }
        }

        /// <summary>
        /// The command takes exactly one word, and it must name a known trader kind. The Argument
        /// carries what TraderKinds.PrefabName returns for that kind, not the typed word.
        /// </summary>
        public static ParsedCommand Spawn(string[] args)
        {
            var words = Words(args);
            if (words.Length != 1 || TraderKinds.FromArgument(words[0]) == TraderKind.None)
                return new ParsedCommand { Op = AdminOp.Spawn, Error = "Usage: " + SpawnUsage };
            return new ParsedCommand { Op = AdminOp.Spawn, Argument = TraderKinds.PrefabName(TraderKinds.FromArgument(words[0])) };
        }

        /// <summary>
        /// The command needs at least two words. Grant and Revoke accept any last word here; only
        /// Unlock and Lock validate it, as a biome.
        /// </summary>
        public static ParsedCommand GrantOrRevoke(AdminOp op, string[] args)
        {
            var words = Words(args);
            if (words.Length < 2) return new ParsedCommand { Op = op, Error = "Usage: " + Usage(op) };

            // For tc_unlock/tc_lock the last word must be "all" or a biome other than Meadows.
            var last = words[words.Length - 1];
            if ((op == AdminOp.Unlock || op == AdminOp.Lock) && !string.Equals(last, CommandArgs.All, StringComparison.OrdinalIgnoreCase))
            {
                Biome biome;
                // Meadows is refused because it has no unlock key to grant or remove.
                if (!Biomes.TryParse(last, out biome) || biome == Biome.Meadows)
                    return new ParsedCommand
                    {
                        Op = op,
                        Error = $"Unknown biome '{last}'. Use one of: {string.Join(", ", Biomes.All.Where(b => b != Biome.Meadows))} or {CommandArgs.All}. Usage: {Usage(op)}",
                    };
            }

            // The last word is the item or biome and everything before it is the target.
            return new ParsedCommand
            {
                Op = op,
                Target = string.Join(" ", words.Take(words.Length - 1)),
                Argument = words[words.Length - 1],
            };
        }

        /// <summary>
        /// This parse never fails: no words means the sender, and otherwise all words form the
        /// target name.
        /// </summary>
        public static ParsedCommand List(string[] args)
        {
            var words = Words(args);
            return new ParsedCommand { Op = AdminOp.List, Target = words.Length == 0 ? CommandArgs.Self : string.Join(" ", words) };
        }

        static string[] Words(string[] args)
        {
            // Null args count as no words; blank entries are dropped and the rest are trimmed.
            return (args ?? new string[0]).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToArray();
        }
    }

    public sealed class ParsedCommand
    {
        public AdminOp Op { get; set; }
        public string Target { get; set; } = "";
        public string Argument { get; set; } = "";
        /// <summary>
        /// Stays null on success; when set, only Op is filled and Target and Argument keep their
        /// empty defaults.
        /// </summary>
        public string Error { get; set; }

        public bool IsSelf { get { return string.Equals(Target, CommandArgs.Self, StringComparison.OrdinalIgnoreCase); } }
        public bool IsAll { get { return string.Equals(Argument, CommandArgs.All, StringComparison.OrdinalIgnoreCase); } }
    }
}
