/*
 * Encodes admin requests, replies and apply messages as one versioned byte record and decodes them
 * back. The factory methods fill only the fields each kind uses, but ToBytes always writes every
 * field in one fixed order, and FromBytes reads that same order back. FromBytes rejects any record
 * that does not match the layout exactly. Any change to the field order must be made in both
 * ToBytes and FromBytes together with the Version byte. ToString renders a packet on one line for
 * logs, leaving out empty fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TraderContracts.Core
{
    // A packet of the admin channel, written with a BinaryWriter. Decoding bounds list counts and
    // string lengths, so a malformed packet cannot grow these collections without limit.
    public sealed class AdminPacket
    {
        /// <summary>
        /// Written as the first byte and checked first on read, so both ends must carry the same
        /// value.
        /// </summary>
        public const byte Version = 1;

        /// <summary>
        /// Only the reader enforces these caps, so a sender must keep lists within 4096 entries and
        /// strings within 8192 characters for the packet to decode.
        /// </summary>
        const int MaxListCount = 4096;
        const int MaxStringLength = 8192;

        public PacketKind Kind { get; set; }
        public AdminOp Op { get; set; }
        /// <summary>
        /// Only Apply sets this; a zero value is left out of ToString.
        /// </summary>
        public int RequestId { get; set; }
        public bool Ok { get; set; }
        public bool All { get; set; }

        public string Target { get; set; } = "";
        public string Argument { get; set; } = "";
        public string AdminName { get; set; } = "";
        public List<string> Items { get; set; } = new List<string>();
        public List<string> Unchanged { get; set; } = new List<string>();
        public List<string> Owned { get; set; } = new List<string>();
        public List<string> Lines { get; set; } = new List<string>();

        /// <summary>
        /// Null target or argument becomes an empty string, so ToBytes and ToString never meet null
        /// here.
        /// </summary>
        public static AdminPacket Request(AdminOp op, string target, string argument)
        {
            return new AdminPacket
            {
                Kind = PacketKind.Request,
                Op = op,
                Target = target ?? "",
                Argument = argument ?? "",
            };
        }

        public static AdminPacket Reply(AdminOp op, bool ok, string argument, params string[] lines)
        {
            return new AdminPacket
            {
                Kind = PacketKind.Reply,
                Op = op,
                Ok = ok,
                Argument = argument ?? "",
                Lines = lines.ToList(),
            };
        }

        /// <summary>
        /// Null items become an empty list, and ToList gives the packet its own list apart from the
        /// caller's sequence.
        /// </summary>
        public static AdminPacket Apply(AdminOp op, int requestId, string adminName,
            IEnumerable<string> items, bool all)
        {
            return new AdminPacket
            {
                Kind = PacketKind.Apply,
                Op = op,
                RequestId = requestId,
                AdminName = adminName ?? "",
                Items = (items ?? Enumerable.Empty<string>()).ToList(),
                All = all,
            };
        }

        public byte[] ToBytes()
        {
            // A UTF-8 BinaryWriter writes each string with a length prefix, which
            // BinaryReader.ReadString in FromBytes reads back.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // The write order below is the wire layout that FromBytes reads in the same
                // sequence.
                writer.Write(Version);
                writer.Write((byte)Kind);
                writer.Write((byte)Op);
                writer.Write(RequestId);
                writer.Write(Ok);
                writer.Write(All);
                writer.Write(Target ?? "");
                writer.Write(Argument ?? "");
                writer.Write(AdminName ?? "");
                WriteList(writer, Items);
                WriteList(writer, Unchanged);
                WriteList(writer, Owned);
                WriteList(writer, Lines);
                // Flush pushes any buffered bytes into the stream before ToArray copies them out.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes the count as an Int32 and then each string, so a null list encodes as count 0 and
        /// null entries as empty strings; decoding gives empty values, never null.
        /// </summary>
        static void WriteList(BinaryWriter writer, List<string> values)
        {
            values = values ?? new List<string>();
            writer.Write(values.Count);
            foreach (var value in values) writer.Write(value ?? "");
        }

        // Returns null for anything that is not this build's packet: another version, an unknown
        // kind or op, a truncated or padded record, or a length out of bounds.
        public static AdminPacket FromBytes(byte[] bytes)
        {
            // An empty array would fail at the first ReadByte, so it is refused up front.
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadByte() != Version) return null;

                    // Casting a byte to an enum does not validate it, so any Kind or Op byte
                    // passes here and is checked below.
                    var packet = new AdminPacket
                    {
                        Kind = (PacketKind)reader.ReadByte(),
                        Op = (AdminOp)reader.ReadByte(),
                        RequestId = reader.ReadInt32(),
                        Ok = reader.ReadBoolean(),
                        All = reader.ReadBoolean(),
                        Target = ReadString(reader),
                        Argument = ReadString(reader),
                        AdminName = ReadString(reader),
                        Items = ReadList(reader),
                        Unchanged = ReadList(reader),
                        Owned = ReadList(reader),
                        Lines = ReadList(reader),
                    };

                    // None is a defined value but never a valid kind on the wire.
                    if (!Enum.IsDefined(typeof(PacketKind), packet.Kind) || packet.Kind == PacketKind.None)
                        return null;
                    if (!Enum.IsDefined(typeof(AdminOp), packet.Op)) return null;
                    // Leftover bytes mean the record was longer than this layout, so it is
                    // rejected as padded.
                    if (stream.Position != stream.Length) return null;
                    return packet;
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException
                || ex is FormatException || ex is InvalidDataException)
            {
                // A truncated record raises EndOfStreamException and the bounds checks raise
                // InvalidDataException; other exception types propagate to the caller.
                return null;
            }
        }

        static List<string> ReadList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // A corrupt count is refused before it is used as the list capacity, e.g. -1 or 100000
            // throw and FromBytes returns null.
            if (count < 0 || count > MaxListCount)
                throw new InvalidDataException("bad list length " + count);
            var values = new List<string>(count);
            for (int i = 0; i < count; i++) values.Add(ReadString(reader));
            return values;
        }

        static string ReadString(BinaryReader reader)
        {
            string value = reader.ReadString();
            // The limit counts UTF-16 characters and is checked only after the whole string has
            // been read.
            if (value.Length > MaxStringLength) throw new InvalidDataException("string too long");
            return value;
        }

        public override string ToString()
        {
            var parts = new List<string> { $"{Kind} {Op}" };
            if (RequestId != 0) parts.Add($"#{RequestId}");
            // Ok appears only for Reply and Applied kinds; for other kinds the flag is omitted.
            if (Kind == PacketKind.Reply || Kind == PacketKind.Applied) parts.Add(Ok ? "ok" : "not ok");
            if (Target.Length > 0) parts.Add($"target '{Target}'");
            if (Argument.Length > 0) parts.Add($"arg '{Argument}'");
            if (All) parts.Add("all");
            if (Items.Count > 0) parts.Add($"items [{Keys.JoinList(Items)}]");
            if (Unchanged.Count > 0) parts.Add($"unchanged [{Keys.JoinList(Unchanged)}]");
            if (Owned.Count > 0) parts.Add($"owned [{Keys.JoinList(Owned)}]");
            // Reply lines are joined with " / " and wrapped in quotes.
            if (Lines.Count > 0) parts.Add("\"" + string.Join(" / ", Lines) + "\"");
            return string.Join(", ", parts);
        }
    }
}
