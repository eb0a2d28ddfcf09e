/*
 * Runs on the target player's client when the server forwards an admin change. It reads the local
 * player's unique keys, adds or removes the requested contract or biome unlock keys, and reports
 * which keys changed and which were already as requested. The answer reuses the request's id and
 * op so the server can match it to its pending entry. Keys are filtered by type first, so grant
 * and revoke touch only contract keys, and unlock and lock touch only biome unlock keys. When
 * something changes, the player sees a message naming the admin.
 */
using System.Collections.Generic;
using System.Linq;
using TraderContracts.Core;

namespace TraderContracts.Network
{
    internal static class TargetApply
    {
        /// <summary>
        /// Applies a grant, revoke, unlock, lock or list to the local player and builds the answer
        /// sent back to the server.
        /// </summary>
        public static AdminPacket Apply(AdminPacket request)
        {
            // Ok starts true and is cleared only when there is no local player or the op is
            // unknown; the answer is returned either way, so the server always hears back.
            AdminPacket answer = new AdminPacket
            {
                Kind = PacketKind.Applied,
                Op = request.Op,
                RequestId = request.RequestId,
                Ok = true
            };

            Player player = Player.m_localPlayer;
            // With no local player nothing is changed, and this line reaches the admin as the
            // failure reason.
            if (player == null)
            {
                answer.Ok = false;
                answer.Lines.Add("That player isn't spawned in right now (dead or loading); try again in a moment.");
                return answer;
            }

            // Owned contract keys are read once, before any change, so List and a revoke of all
            // work from the state when the request arrived.
            List<string> owned = OwnedKeys(player);

            switch (request.Op)
            {
                case AdminOp.Grant:
                    // Only keys that decode to an item are granted; any other key in the request
                    // is skipped and appears in neither list.
                    foreach (string key in request.Items.Where(k => Keys.ItemFromKey(k) != null))
                    {
                        if (player.HaveUniqueKey(key))
                        {
                            answer.Unchanged.Add(key);
                            continue;
                        }

                        player.AddUniqueKey(key);
                        answer.Items.Add(key);
                    }

                    if (answer.Items.Count > 0)
                    {
                        Tell(player, "Contract granted by " + request.AdminName + ": " + Names(answer.Items));
                    }
                    break;

                case AdminOp.Revoke:
                    // A revoke of all works from the owned list, because the server sends no keys
                    // in that case.
                    IEnumerable<string> toRevoke = request.All
                        ? owned
                        : request.Items.Where(k => Keys.ItemFromKey(k) != null);

                    foreach (string key in toRevoke.ToList())
                    {
                        // The result of RemoveUniqueKey sorts each key: removed keys go to Items,
                        // and keys the player lacked go to Unchanged.
                        if (player.RemoveUniqueKey(key))
                        {
                            answer.Items.Add(key);
                        }
                        else
                        {
                            answer.Unchanged.Add(key);
                        }
                    }

                    if (answer.Items.Count > 0)
                    {
                        Tell(player, "Contract revoked by " + request.AdminName + ": " + Names(answer.Items));
                    }
                    break;

                case AdminOp.Unlock:
                    // Unlock and Lock accept only biome unlock keys, the same way the contract-key
                    // filter works above.
                    foreach (string key in request.Items.Where(Biomes.IsUnlockKey))
                    {
                        if (player.HaveUniqueKey(key))
                        {
                            answer.Unchanged.Add(key);
                            continue;
                        }

                        player.AddUniqueKey(key);
                        answer.Items.Add(key);
                    }

                    if (answer.Items.Count > 0)
                    {
                        Tell(player, request.AdminName + " unlocked: " + BiomeNames(answer.Items));
                    }
                    break;

                case AdminOp.Lock:
                    foreach (string key in request.Items.Where(Biomes.IsUnlockKey))
                    {
                        if (player.RemoveUniqueKey(key))
                        {
                            answer.Items.Add(key);
                        }
                        else
                        {
                            answer.Unchanged.Add(key);
                        }
                    }

                    if (answer.Items.Count > 0)
                    {
                        Tell(player, request.AdminName + " locked again: " + BiomeNames(answer.Items));
                    }
                    break;

                case AdminOp.List:
                    // List changes nothing: it returns the sorted contract keys followed by the
                    // player's biome unlock keys.
                    answer.Owned.AddRange(owned);
                    answer.Owned.AddRange(player.GetUniqueKeys().Where(Biomes.IsUnlockKey));
                    break;

                default:
                    answer.Ok = false;
                    answer.Lines.Add("Unknown request.");
                    break;
            }

            // Logged on the target as well, so its own log shows which admin changed what.
            Log.Info($"Admin request #{request.RequestId} from {request.AdminName}: {request.Op}"
                + (answer.Items.Count > 0 ? ", changed " + Keys.JoinList(answer.Items) : "")
                + (answer.Unchanged.Count > 0 ? ", unchanged " + Keys.JoinList(answer.Unchanged) : ""));
            return answer;
        }

        /// <summary>Everything this client owns that is a contract key, unknown ones included.</summary>
        private static List<string> OwnedKeys(Player player)
        {
            // Sorted by ordinal so the list and a revoke of all come out in the same order however
            // the player stores its keys.
            return player.GetUniqueKeys()
                .Where(k => Keys.ItemFromKey(k) != null)
                .OrderBy(k => k, System.StringComparer.Ordinal)
                .ToList();
        }

        private static string Names(IEnumerable<string> keys)
        {
            // Contract keys shown as their item names in the player's message.
            return Keys.JoinList(keys.Select(Keys.ItemFromKey));
        }

        private static string BiomeNames(IEnumerable<string> keys)
        {
            // Unlock keys are shown as "<biome> contracts", and any key that is not an unlock key
            // as it stands.
            return Keys.JoinList(keys.Select(k =>
                Biomes.TryFromUnlockKey(k, out Biome b) ? Biomes.DisplayName(b) + " contracts" : k));
        }

        /// <summary>
        /// Shows a line the way a player sees messages (centre of the screen) and writes it to the console,
        /// so the target knows who did what.
        /// </summary>
        private static void Tell(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            Console.instance?.Print("[TraderContracts] " + text);
        }
    }
}
