/*
 * Moves admin commands through one registered RPC. The author's client sends a Request to the
 * server, or handles it in place when hosting. The server either approves trader spawns and
 * removes at once, or works out the target peer and the keys to change and sends an Apply packet
 * to that player. The target's Applied answer is matched to a pending entry by request id and
 * rewritten as the Reply lines the author sees. The pending table and id counter are shared by
 * ServerKeyCommand, ServerApplied and ServerUpdate, and Register must run before any send.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TraderContracts.Commands;
using TraderContracts.Contracts;
using TraderContracts.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TraderContracts.Network
{
    /// <summary>
    /// Carries admin commands between clients and the server. The author's client sends a request;
    /// the server checks admin rights, logs it and forwards key changes to the target player's client,
    /// which applies them and answers. The server then replies to the author. Requests that are never
    /// answered time out.
    /// </summary>
    internal static class AdminRpc
    {
        /// <summary>
        /// Seconds of unscaled time a forwarded request may wait; ServerUpdate compares it with
        /// Time.unscaledTime minus SentAt, so a request sent at 100.0 fails on the first update
        /// after 115.0.
        /// </summary>
        private const double PendingTimeoutSeconds = 15d;

        /// <summary>
        /// Server-side counter: each forwarded request takes the next value, so an answer for an id
        /// already removed finds no entry and is ignored.
        /// </summary>
        private static int _nextRequestId = 1;
        /// <summary>
        /// Set by Register; while it is still null, SendRequest tells the author to join a world
        /// first.
        /// </summary>
        private static CustomRPC _rpc;
        /// <summary>
        /// Forwarded requests not yet answered or timed out, keyed by request id; only the server
        /// adds to or removes from it.
        /// </summary>
        private static readonly Dictionary<int, Pending> PendingRequests = new Dictionary<int, Pending>();

        /// <summary>
        /// What the server keeps about a forwarded request so it can check who answers, build the
        /// author's reply and log the outcome.
        /// </summary>
        private sealed class Pending
        {
            public long AdminPeer;
            public string AdminName;
            public long TargetPeer;
            public string TargetName;
            public AdminOp Op;
            public bool All;
            /// <summary>
            /// Time.unscaledTime when the Apply was sent; the timeout counts from here.
            /// </summary>
            public float SentAt;
        }

        public static void Register()
        {
            // One RPC name serves both directions: Jotunn runs ServerReceive on the server and
            // ClientReceive on clients, and the packet's Kind says which step of the exchange it
            // is.
            _rpc = NetworkManager.Instance.AddRPC("TraderContracts_Admin", ServerReceive, ClientReceive);
        }

        /// <summary>Sends an admin command, whether the author is hosting or connected as a client.</summary>
        public static void SendRequest(AdminOp op, string target, string argument)
        {
            if (_rpc == null || ZNet.instance == null)
            {
                AdminCommands.Show("Trader Contracts: join a world first.");
                return;
            }

            AdminPacket packet = AdminPacket.Request(op, target, argument);
            byte[] bytes = packet.ToBytes();

            // A host is its own server, so the request skips the network and is handled in place
            // with the host's UID as sender, which IsAdmin accepts without a lookup.
            if (ZNet.instance.IsServer())
            {
                HandleOnServer(ZNet.GetUID(), bytes);
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                AdminCommands.Show("Trader Contracts: not connected to a server.");
                return;
            }

            // The bytes travel as a single byte array in a ZPackage; Unwrap reads them back the
            // same way.
            _rpc.SendPackage(server.m_uid, Wrap(bytes));
            Log.Debug($"Sent {packet}");
        }

        // ----- Packet loop ------------------------------------------------------------------------

        private static IEnumerator ServerReceive(long sender, ZPackage package)
        {
            // An iterator can't catch around its own body, so the work runs in HandleOnServer.
            HandleOnServer(sender, Unwrap(package));
            yield break;
        }

        private static IEnumerator ClientReceive(long sender, ZPackage package)
        {
            // A client only listens to the server, so another peer cannot order it a grant or an apply.
            if (!IsFromServer(sender))
            {
                Log.Debug($"Ignored a packet from peer {sender}: not the server");
                yield break;
            }

            HandleOnClient(Unwrap(package));
            yield break;
        }

        /// <summary>
        /// Entry point for everything the server handles, whether it came over the network or from
        /// the host itself. Exceptions are caught and logged so a bad packet does not escape into
        /// the RPC coroutine. Only Request and Applied packets are acted on.
        /// </summary>
        private static void HandleOnServer(long sender, byte[] bytes)
        {
            try
            {
                // Stops here on a client or after the world has closed, because the routing below
                // uses server-only state.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }

                AdminPacket packet = AdminPacket.FromBytes(bytes);
                // Bytes that FromBytes cannot parse give null; such packets are dropped with a
                // warning and get no reply.
                if (packet == null)
                {
                    Log.Warning($"[server] Dropped a malformed packet from peer {sender}");
                    return;
                }

                Log.Debug($"[server] Received from peer {sender}: {packet}");

                switch (packet.Kind)
                {
                    case PacketKind.Request:
                        ServerRequest(sender, packet);
                        break;
                    case PacketKind.Applied:
                        ServerApplied(sender, packet);
                        break;
                    default:
                        Log.Debug($"[server] Ignored {packet.Kind} from peer {sender}");
                        break;
                }
            }
            catch (System.Exception e)
            {
                Log.Error("[server] Packet handling failed: " + e);
            }
        }

        /// <summary>
        /// Client side of the exchange: a Reply ends the author's command, and an Apply is run on
        /// the local player and answered. SendTo also calls this directly when the host is the
        /// recipient.
        /// </summary>
        private static void HandleOnClient(byte[] bytes)
        {
            try
            {
                AdminPacket packet = AdminPacket.FromBytes(bytes);
                if (packet == null)
                {
                    Log.Warning("Dropped a malformed packet from the server");
                    return;
                }

                Log.Debug($"Received {packet}");

                switch (packet.Kind)
                {
                    case PacketKind.Reply:
                        AdminCommands.OnReply(packet);
                        break;
                    case PacketKind.Apply:
                        // The server picked this client as the target: apply it here and answer.
                        SendToServer(TargetApply.Apply(packet));
                        break;
                    default:
                        Log.Debug("Ignored " + packet.Kind + " from the server");
                        break;
                }
            }
            catch (System.Exception e)
            {
                Log.Error("Packet handling failed: " + e);
            }
        }

        // ----- Server: routing an admin's request to the right player -----------------------------

        private static void ServerRequest(long sender, AdminPacket packet)
        {
            // Falls back to "peer <uid>" so log lines always name the author, for example when the
            // peer is not ready yet.
            string adminName = PeerName(sender) ?? $"peer {sender}";
            // Builds the command text used in logs. For Spawn with an empty target and "saga" it
            // first gives "tc_spawn  saga", and removing the double space gives "tc_spawn saga".
            // For Grant "Bob" with an empty argument, the trailing space is trimmed to "tc_grant
            // Bob".
            string command = (CommandName(packet.Op) + " " + packet.Target + " " + packet.Argument).Replace("  ", " ").Trim();

            // Rights are checked before anything is parsed, so a refused request is logged with
            // its raw text and answered only with the refusal.
            if (!IsAdmin(sender))
            {
                CommandLogFile.Append($"REFUSED {adminName}: {command} (not an admin)");
                Log.Info($"[server] Refused {adminName}: {command} (not an admin)");
                SendTo(sender, AdminPacket.Reply(packet.Op, false, "", "Trader Contracts: admins only."));
                return;
            }

            // Trader spawns and removes involve no target player: approve, log and answer with the prefab to use.
            switch (packet.Op)
            {
                case AdminOp.Spawn:
                case AdminOp.Remove:
                    // Only Spawn needs a valid trader kind; Remove has no argument check.
                    if (packet.Op == AdminOp.Spawn && TraderKinds.FromArgument(packet.Argument) == TraderKind.None)
                    {
                        SendTo(sender, AdminPacket.Reply(packet.Op, false, "", "Usage: " + CommandArgs.SpawnUsage));
                        return;
                    }

                    CommandLogFile.Append($"{packet.Op.ToString().ToUpperInvariant()} {adminName}: {command}");
                    Log.Info($"[server] Approved {adminName}: {command}");
                    // The reply carries the prefab name for a spawn and an empty string for a
                    // remove; the server itself spawns or removes nothing here.
                    string prefab = packet.Op == AdminOp.Spawn ? TraderKinds.PrefabName(TraderKinds.FromArgument(packet.Argument)) : "";
                    SendTo(sender, AdminPacket.Reply(packet.Op, true, prefab));
                    return;
                case AdminOp.Grant:
                case AdminOp.Revoke:
                case AdminOp.List:
                case AdminOp.Unlock:
                case AdminOp.Lock:
                    ServerKeyCommand(sender, adminName, command, packet);
                    break;
                // Any other op is refused, not forwarded.
                default:
                    SendTo(sender, AdminPacket.Reply(packet.Op, false, "", "Trader Contracts: unknown command."));
                    break;
            }
        }

        /// <summary>
        /// Resolves the target peer and the exact keys to change, records a Pending entry and sends
        /// an Apply to the target. Every early return answers the author directly and leaves no
        /// entry behind.
        /// </summary>
        private static void ServerKeyCommand(long sender, string adminName, string command, AdminPacket packet)
        {
            // "self" in any letter case means the author; any other name is looked up among online
            // players, and 0 means nobody was found.
            long targetPeer = string.Equals(packet.Target, CommandArgs.Self, System.StringComparison.OrdinalIgnoreCase) ? sender : FindPeerByName(packet.Target);
            // A found peer can still have no name, for example "self" sent by a dedicated server's
            // own UID; that case is treated the same as a player who is offline.
            string targetName = targetPeer != 0 ? PeerName(targetPeer) : null;
            if (targetPeer == 0 || targetName == null)
            {
                CommandLogFile.Append($"FAILED {adminName}: {command} (player not online)");
                SendTo(sender, AdminPacket.Reply(packet.Op, false, "", "Player not online: " + packet.Target));
                return;
            }

            ContractCatalog catalog = ContractStore.Catalog;
            List<string> keys = new List<string>();
            // "all" is read for every op: Grant and Unlock expand it into keys here, Revoke passes
            // it on as a flag, and List only records it in the Pending entry.
            bool allContracts = string.Equals(packet.Argument, CommandArgs.All, System.StringComparison.OrdinalIgnoreCase);

            if (packet.Op == AdminOp.Grant)
            {
                if (allContracts)
                {
                    // "all" grants only enabled catalogue contracts; with none enabled the request
                    // ends here instead of sending an empty Apply.
                    keys.AddRange(catalog.Enabled.Select(c => c.Key));
                    if (keys.Count == 0)
                    {
                        SendTo(sender, AdminPacket.Reply(packet.Op, false, "", "No contracts are loaded; nothing to grant."));
                        return;
                    }
                }
                else
                {
                    // An alias or the item's own name can stand where a key went: translate it
                    // here so the target client is sent a key it will recognise.
                    Contract contract = catalog.Find(packet.Argument) ?? catalog.Find(ContractStore.ResolveItem(packet.Argument)?.Name);
                    // Both lookups failed: the argument is neither a known key nor an item the
                    // store resolves.
                    if (contract == null)
                    {
                        SendTo(sender, AdminPacket.Reply(packet.Op, false, "", $"Unknown contract '{packet.Argument}' (tc_status lists them)."));
                        return;
                    }

                    keys.Add(contract.Key);
                }
            }
            else if (packet.Op == AdminOp.Revoke && !allContracts)
            {
                // Takes back what it would grant: the stored key, or the item named from its prefabs.
                string item = catalog.Find(packet.Argument)?.Item
                    ?? ContractStore.ResolveItem(packet.Argument)?.Name
                    ?? packet.Argument;

                // Unlike Grant, an argument that is not recognised is not refused; the raw text is
                // used as the item name and the request is still forwarded.
                keys.Add(Keys.ForItem(item));
            }
            else if (packet.Op == AdminOp.Unlock || packet.Op == AdminOp.Lock)
            {
                // Unlock grants a biome's unlock key (the Meadows need none); Lock takes it back.
                if (allContracts)
                {
                    // Every biome except the Meadows, mapped to its unlock key.
                    keys.AddRange(Biomes.All.Where(b => b != Biome.Meadows).Select(Biomes.UnlockKey));
                }
                else if (Biomes.TryParse(packet.Argument, out Biome biome) && biome != Biome.Meadows)
                {
                    keys.Add(Biomes.UnlockKey(biome));
                }
                else
                {
                    // A biome that cannot be parsed, or the Meadows, gets the usage text because
                    // there is no key to send.
                    SendTo(sender, AdminPacket.Reply(packet.Op, false, "",
                        $"Usage: {CommandArgs.Usage(packet.Op)}"));
                    return;
                }
            }

            // List and a Revoke of "all" reach this point with an empty key list; the target fills
            // in the answer from what it owns.
            int requestId = _nextRequestId++;
            // The entry is stored before sending. When the host targets itself, SendTo runs
            // HandleOnClient, TargetApply and SendToServer at once, and ServerApplied must already
            // find the entry.
            PendingRequests[requestId] = new Pending
            {
                AdminPeer = sender,
                AdminName = adminName,
                TargetPeer = targetPeer,
                TargetName = targetName,
                Op = packet.Op,
                All = allContracts,
                SentAt = Time.unscaledTime
            };

            Log.Debug($"[server] #{requestId} {adminName}: {command} -> {targetName} ({targetPeer})");
            // The all flag goes out only for Revoke, where the target revokes everything it owns;
            // for Grant and Unlock, "all" has already become a list of keys.
            SendTo(targetPeer, AdminPacket.Apply(packet.Op, requestId, adminName, keys, allContracts && packet.Op == AdminOp.Revoke));
        }

        /// <summary>
        /// Matches a target's answer to its pending request. The entry is removed first, so the
        /// answer is handled once and the timeout cannot also fire for it.
        /// </summary>
        private static void ServerApplied(long sender, AdminPacket packet)
        {
            // An answer counts only from the peer the request was sent to, so another client
            // cannot complete the request by sending its id. Answers that arrive after a timeout
            // also end up here.
            if (!PendingRequests.TryGetValue(packet.RequestId, out Pending pending) || pending.TargetPeer != sender)
            {
                Log.Debug($"[server] Ignored an answer #{packet.RequestId} from peer {sender}: no such request");
                return;
            }

            PendingRequests.Remove(packet.RequestId);

            string targetName = pending.TargetName;
            // A success is rewritten into readable lines; a failure keeps the target's own lines,
            // or uses a generic line if it sent none.
            List<string> lines = packet.Ok
                ? ResultLines(pending, packet)
                : (packet.Lines.Count > 0 ? packet.Lines : new List<string> { targetName + " could not apply the change." });

            if (!packet.Ok)
            {
                CommandLogFile.Append($"FAILED {pending.AdminName}: {CommandName(pending.Op)} {targetName} ({string.Join(" ", lines)})");
            }

            // Only successful changes are logged as changes, and List never is. The line names the
            // changed items, or says "nothing changed", and puts any unchanged ones in brackets.
            if (pending.Op != AdminOp.List && packet.Ok)
            {
                string line = $"{pending.Op.ToString().ToUpperInvariant()} {pending.AdminName} -> {targetName}: "
                    + (packet.Items.Count > 0 ? Keys.JoinList(Items(packet.Items)) : "nothing changed")
                    + (packet.Unchanged.Count > 0 ? " (unchanged: " + Keys.JoinList(Items(packet.Unchanged)) + ")" : "");
                CommandLogFile.Append(line);
                Log.Info("[server] " + line);
            }

            // The author always gets a Reply, whether the target succeeded or not.
            SendTo(pending.AdminPeer, AdminPacket.Reply(pending.Op, packet.Ok, "", lines.ToArray()));
        }

        /// <summary>
        /// Turns the target's changed and unchanged key lists into the author's reply text for each
        /// op. A Grant, Unlock or Lock where both lists are empty returns no lines.
        /// </summary>
        private static List<string> ResultLines(Pending pending, AdminPacket packet)
        {
            string targetName = pending.TargetName;
            List<string> lines = new List<string>();

            switch (pending.Op)
            {
                case AdminOp.Grant:
                    if (packet.Items.Count > 0)
                    {
                        lines.Add("Granted to " + targetName + ": " + Keys.JoinList(Items(packet.Items)));
                    }
                    if (packet.Unchanged.Count > 0)
                    {
                        lines.Add(targetName + " already owned: " + Keys.JoinList(Items(packet.Unchanged)));
                    }
                    break;

                case AdminOp.Revoke:
                    if (packet.Items.Count > 0)
                    {
                        lines.Add("Revoked from " + targetName + ": " + Keys.JoinList(Items(packet.Items)));
                    }
                    else if (pending.All)
                    {
                        // Without this line, a revoke of "all" that removed nothing could reply
                        // with no explanation.
                        lines.Add(targetName + " owns no contracts; nothing changed.");
                    }
                    if (packet.Unchanged.Count > 0)
                    {
                        lines.Add(targetName + " doesn't own: " + Keys.JoinList(Items(packet.Unchanged)) + "; nothing changed.");
                    }
                    break;

                case AdminOp.Unlock:
                    if (packet.Items.Count > 0)
                    {
                        // The key is set in either mode, but the line adds that it only has an
                        // effect in Player mode when UnlockMode is Server.
                        lines.Add("Unlocked for " + targetName + ": " + Keys.JoinList(Items(packet.Items))
                            + (PluginConfig.UnlockMode.Value == UnlockMode.Player ? "" : " (UnlockMode is Server, so this only matters in Player mode)"));
                    }
                    if (packet.Unchanged.Count > 0)
                    {
                        lines.Add(targetName + " already had: " + Keys.JoinList(Items(packet.Unchanged)));
                    }
                    break;

                case AdminOp.Lock:
                    if (packet.Items.Count > 0)
                    {
                        lines.Add("Locked again for " + targetName + ": " + Keys.JoinList(Items(packet.Items)));
                    }
                    if (packet.Unchanged.Count > 0)
                    {
                        lines.Add(targetName + " didn't have: " + Keys.JoinList(Items(packet.Unchanged)) + "; nothing changed.");
                    }
                    break;

                case AdminOp.List:
                    // The target's owned keys, listed against this server's catalogue.
                    lines.AddRange(ContractText.ListLines(targetName, ContractStore.Catalog, packet.Owned, PluginConfig.UnlockMode.Value));
                    break;
            }

            return lines;
        }

        /// <summary>
        /// Shows contract keys as their item names, unlock keys as the biome's display name
        /// followed by the key in brackets, and any other key as it stands.
        /// </summary>
        private static IEnumerable<string> Items(IEnumerable<string> keys)
        {
            return keys.Select(k =>
            {
                string item = Keys.ItemFromKey(k);
                if (item != null)
                {
                    return item;
                }

                return Biomes.TryFromUnlockKey(k, out Biome b) ? Biomes.DisplayName(b) + " (" + k + ")" : k;
            });
        }

        /// <summary>
        /// Gives up on requests that were never answered, so a target without the plugin cannot
        /// leave the admin hanging.
        /// </summary>
        public static void ServerUpdate()
        {
            // Runs only on the server and only while something is waiting, so calling it every
            // frame costs little.
            if (PendingRequests.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            float now = Time.unscaledTime;
            // Expired ids are copied to a list first, because the loop removes entries from the
            // dictionary it would otherwise be enumerating.
            foreach (int id in PendingRequests.Where(kv => now - kv.Value.SentAt > PendingTimeoutSeconds).Select(kv => kv.Key).ToList())
            {
                Pending pending = PendingRequests[id];
                PendingRequests.Remove(id);

                // The entry is gone, so if the target's answer arrives later, ServerApplied finds
                // nothing and ignores it.
                CommandLogFile.Append($"FAILED {pending.AdminName}: {CommandName(pending.Op)} {pending.TargetName} (no answer)");
                SendTo(pending.AdminPeer, AdminPacket.Reply(pending.Op, false, "", "No answer from " + pending.TargetName + " (left the game, or doesn't have Trader Contracts " + Plugin.PluginVersion + "?)."));
            }
        }

        /// <summary>
        /// Turns an op into its command name, for example AdminOp.Grant becomes "tc_grant"; also
        /// used in log lines.
        /// </summary>
        public static string CommandName(AdminOp op)
        {
            return "tc_" + op.ToString().ToLowerInvariant();
        }

        // ----- Access and addressing --------------------------------------------------------------

        /// <summary>Server side: whether this peer can run commands, the host's own rights included.</summary>
        private static bool IsAdmin(long peerUid)
        {
            // The local UID belongs to the host or the server itself, which always has rights.
            if (peerUid == ZNet.GetUID())
            {
                return true;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(peerUid);
            // Other peers are checked by their socket's host name against the server's admin list;
            // a peer with no socket is refused.
            return peer?.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>Server side: the name of whoever is behind a peer, null when nobody is.</summary>
        private static string PeerName(long peerUid)
        {
            if (peerUid == ZNet.GetUID())
            {
                // A dedicated server has no player of its own.
                return Game.instance && !ZNet.instance.IsDedicated() ? Game.instance.GetPlayerProfile().GetName() : null;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(peerUid);
            // A peer that is not ready yet has no usable player name, so it counts as nobody.
            return peer != null && peer.IsReady() ? peer.m_playerName : null;
        }

        /// <summary>Server side: the peer of a named player, 0 when nobody of that name is on.</summary>
        private static long FindPeerByName(string name)
        {
            string wanted = (name ?? "").Trim();
            // Null or blank names match nobody.
            if (wanted.Length == 0)
            {
                return 0;
            }

            // The host's own player is checked before remote peers; a dedicated server has no
            // player of its own, so it skips this check.
            if (!ZNet.instance.IsDedicated() && string.Equals(PeerName(ZNet.GetUID()), wanted, System.StringComparison.OrdinalIgnoreCase))
            {
                return ZNet.GetUID();
            }

            // Names are compared without regard to letter case and the first ready match wins, so
            // only one of two players with the same name can be reached.
            return ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && string.Equals(p.m_playerName, wanted, System.StringComparison.OrdinalIgnoreCase))?.m_uid ?? 0;
        }

        // ----- Sending ----------------------------------------------------------------------------

        private static void SendTo(long peerUid, AdminPacket packet)
        {
            byte[] bytes = packet.ToBytes();
            if (peerUid == ZNet.GetUID())
            {
                // The host is its own peer: handle it in place.
                HandleOnClient(bytes);
                return;
            }

            _rpc.SendPackage(peerUid, Wrap(bytes));
        }

        /// <summary>
        /// The target's return path: a host answers itself in place, and a client with no server
        /// peer drops the answer, which leaves the server's entry to time out.
        /// </summary>
        private static void SendToServer(AdminPacket packet)
        {
            byte[] bytes = packet.ToBytes();
            if (ZNet.instance.IsServer())
            {
                HandleOnServer(ZNet.GetUID(), bytes);
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                _rpc.SendPackage(server.m_uid, Wrap(bytes));
            }
        }

        /// <summary>
        /// Whether a packet came from the server. On the server only its own UID counts; on a client
        /// it is the server peer.
        /// </summary>
        private static bool IsFromServer(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsServer())
            {
                return sender == ZNet.GetUID();
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        private static ZPackage Wrap(byte[] bytes)
        {
            ZPackage package = new ZPackage();
            package.Write(bytes);
            return package;
        }

        /// <summary>
        /// A package that cannot be read gives null after a warning, and the handlers pass that
        /// null on to FromBytes.
        /// </summary>
        private static byte[] Unwrap(ZPackage package)
        {
            try
            {
                return package.ReadByteArray();
            }
            catch (System.Exception e)
            {
                Log.Warning("Unreadable Trader Contracts package: " + e.Message);
                return null;
            }
        }
    }
}
