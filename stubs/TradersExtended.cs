/*
 * Stand-in for the Traders Extended mod's config manager, which the plugin reads by reflection.
 * Each trader's settings come from BepInEx/config/TradersExtended.traders.cfg, read anew on each
 * call, with lines such as "saga.DisableOtherModsItems = true" and
 * "saga.FixedStoreGuiPosition = 100, 200".
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TradersExtended
{
    public class TraderConfig
    {
        public bool DisableOtherModsItems;
        public Vector2 FixedStoreGuiPosition;
    }

    public static class TraderConfigManager
    {
        public static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "TradersExtended.traders.cfg");

        // Null for a trader with no line in the file.
        public static TraderConfig Get(string name)
        {
            var lines = (File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0])
                .Where(l => l.StartsWith(name + ".") && l.Contains("="))
                .ToDictionary(l => l.Substring(name.Length + 1, l.IndexOf('=') - name.Length - 1).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            if (lines.Count == 0) return null;
            var config = new TraderConfig();
            if (lines.TryGetValue("DisableOtherModsItems", out var disable)) config.DisableOtherModsItems = bool.Parse(disable);
            if (lines.TryGetValue("FixedStoreGuiPosition", out var position))
            {
                var xy = position.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                config.FixedStoreGuiPosition = new Vector2(xy[0], xy[1]);
            }
            return config;
        }
    }
}
