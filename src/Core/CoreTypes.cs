/*
 * The enums Core's classes share, and the name normalisation that Biomes and ContractParser use
 * to read typed and written names.
 */
using System.Linq;

namespace TraderContracts.Core
{
    // Rank order: FromKeys and the prices compare biomes by underlying value.
    public enum Biome { Meadows, BlackForest, Swamp, Mountains, Plains, Mistlands, Ashlands, DeepNorth }

    public enum UnlockMode { Server, Player }

    public enum TraderKind { None, Saga, Astrid }

    // AdminPacket writes Kind and Op as single bytes.
    public enum PacketKind : byte { None, Request, Reply, Apply, Applied }

    public enum AdminOp : byte { Spawn, Remove, Grant, Revoke, List, Unlock, Lock }

    public static partial class Biomes
    {
        /// <summary>
        /// Lower case with spaces, underscores and hyphens dropped, so "Black Forest",
        /// "black_forest" and "BlackForest" compare equal; null gives "".
        /// </summary>
        public static string Normalize(string text)
        {
            return new string((text ?? "").ToLowerInvariant().Where(c => c != ' ' && c != '_' && c != '-').ToArray());
        }
    }

    public static partial class ContractParser
    {
        /// <summary>The F name a written key stands for, or null when the key is unknown.</summary>
        public static string Canonical(string key)
        {
            return Aliases.TryGetValue(Biomes.Normalize(key), out var field) ? field : null;
        }
    }
}
