/*
 * Spawns a registered trader prefab in front of the local player, or deletes the nearest of this
 * add-on's own traders. Both methods return a sentence describing the outcome for the caller to
 * show. Placement starts three metres ahead of the player. It moves to the camera raycast hit when
 * that lands close enough, and turns the trader to face the player. Removal scans every live
 * Trader and keeps only those with a recognised kind. It then destroys the closest one through the
 * network scene after taking ownership.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace TraderContracts.Traders
{
    /// <summary>
    /// Places a trader where the player is looking and removes the nearest one.
    /// </summary>
    internal static class TraderPlacement
    {
        /// <summary>
        /// The placement ray can only land on these layers; objects on any other layer are ignored
        /// by the raycast.
        /// </summary>
        private static readonly int PlacementMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        /// <summary>Spawns the trader where the player is looking and says what happened.</summary>
        public static string SpawnAtCrosshair(string prefabName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
                return "Not spawned: no local player.";

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
                return $"Not spawned: prefab {prefabName} isn't registered (see the log at startup).";

            // Fallback spot, three metres ahead at the player's own height, used when there is no
            // camera or the ray misses.
            Vector3 position = player.transform.position + player.transform.forward * 3f;

            Transform look = GameCamera.instance != null
                ? GameCamera.instance.transform
                : null;

            // The ray reaches 60 m from the camera, but a hit counts only within 50 m of the
            // player. For example, a wall hit 55 m away leaves the trader at the fallback spot.
            if (look != null &&
                Physics.Raycast(look.position, look.forward, out RaycastHit hit, 60f, PlacementMask) &&
                Vector3.Distance(hit.point, player.transform.position) <= 50f)
            {
                position = hit.point;
            }

            // The direction is flattened so the trader stays upright. When the spot is within 0.1
            // m of the player horizontally (squared length 0.01), that direction is too short to
            // use. The trader then faces against the player's forward instead.
            Vector3 toPlayer = player.transform.position - position;
            toPlayer.y = 0f;
            Quaternion rotation = toPlayer.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toPlayer.normalized)
                : Quaternion.LookRotation(-player.transform.forward);

            Object.Instantiate(prefab, position, rotation);
            Log.Info($"Spawned {prefabName} at {position:F1}");
            return $"Placed {prefabName} at {position.x:0}, {position.y:0}, {position.z:0}.";
        }

        /// <summary>Removes the nearest spawned Saga or Astrid within <paramref name="range"/>.</summary>
        public static string RemoveNearest(float range)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
                return "Nothing removed: no local player.";

            Vector3 from = player.transform.position;

            // Only traders whose kind is not None qualify, so the game's stock merchants are never
            // removed. Distance is measured from the player's body. Ties keep the unsorted find
            // order.
            Trader nearest = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None)
                .Where(t => t != null && TraderOffers.KindOf(t) != Core.TraderKind.None)
                .Select(t => new { trader = t, distance = Vector3.Distance(from, t.transform.position) })
                .Where(x => x.distance <= range)
                .OrderBy(x => x.distance)
                .Select(x => x.trader)
                .FirstOrDefault();

            if (nearest == null)
                return $"Nothing removed: no Saga or Astrid within {range:0} m.";

            string name = Utils.GetPrefabName(nearest.gameObject);
            ZNetView zn = nearest.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
                return $"Nothing removed: {name} has no network object.";

            Vector3 position = nearest.transform.position;
            // Ownership is claimed first so that this client can have the network scene destroy
            // the object.
            zn.ClaimOwnership();
            ZNetScene.instance.Destroy(nearest.gameObject);
            Log.Info($"Removed {name} at {position:F1}");
            return $"Removed {name}.";
        }
    }
}
