/*
 * Looks up another trading add-on's per-trader configuration through reflection. For each of this
 * add-on's prefabs, it reports whether that trader's option withholding other add-ons' items is
 * on, and it reads the stored fixed shop-panel position. Resolve finds the config manager's
 * Get(string) method and the bool field once, then caches either success or permanent failure.
 * Every other method calls Resolve first and gives up when it fails. Update throttles Check to
 * once per five seconds of unscaled time, and Check logs only when the set of blocked traders
 * changes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TraderContracts.Core;
using UnityEngine;

namespace TraderContracts.Traders
{
    /// <summary>
    /// Reads Traders Extended's config manager by reflection.
    ///
    /// <para>
    /// Only by reading. <c>DisableOtherModsItems</c> withholds items added by other
    /// mods from a trader: with it on, our unlocked items are not on sale.
    /// </para>
    /// </summary>
    internal static class TradersExtendedCompat
    {
        private const float PollSeconds = 5f;

        /// <summary>
        /// A static lookup taking a lower-case prefab name; its return type is the config type
        /// whose fields are read.
        /// </summary>
        private static MethodInfo _get;
        private static FieldInfo _disableOtherModsItems;
        /// <summary>
        /// _unavailable is sticky. Once set by a failed lookup or an exception in Check, Resolve
        /// returns false for the rest of the run.
        /// </summary>
        private static bool _resolved, _unavailable;
        private static float _nextPoll;
        /// <summary>
        /// Starts empty, so when no trader is blocked the first check matches it and logs nothing.
        /// The "now off" message therefore appears only after an earlier warning.
        /// </summary>
        private static string _lastWarned = "";
        /// <summary>
        /// Looked up lazily in FixedStorePosition rather than in Resolve, so if this field is
        /// missing only that method is affected.
        /// </summary>
        private static FieldInfo _fixedPosition;

        /// <summary>Reports the setting for each of our traders.</summary>
        public static string Describe()
        {
            if (!Resolve())
                return "Disable other mods items: can't check";

            var blocked = TradersWithOtherModsDisabled();
            return blocked.Count > 0
                ? "Disable other mods items: ON for " + Keys.JoinList(blocked)
                : "Disable other mods items: off for our traders";
        }

        /// <summary>
        /// Where Traders Extended positions a trader's shop GUI when it uses a
        /// fixed-position store panel.
        /// </summary>
        public static Vector2 FixedStorePosition(Trader trader)
        {
            try
            {
                // A null trader, an unresolved add-on, a missing config or field, a non-Vector2
                // value, or any exception all return Vector2.zero.
                if (trader == null || !Resolve())
                    return Vector2.zero;

                if (_fixedPosition == null)
                    _fixedPosition = AccessTools.Field(_get.ReturnType, "FixedStoreGuiPosition");

                // Uses the same lower-cased prefab-name key that TradersWithOtherModsDisabled
                // uses.
                object cfg = _get.Invoke(null,
                    new object[] { Utils.GetPrefabName(trader.gameObject).ToLowerInvariant() });
                return cfg != null && _fixedPosition != null
                    ? _fixedPosition.GetValue(cfg) is Vector2 position ? position : Vector2.zero
                    : Vector2.zero;
            }
            catch (Exception)
            {
                return Vector2.zero;
            }
        }

        /// <summary>Polls the setting every few seconds.</summary>
        public static void Update()
        {
            // With _nextPoll starting at 0, the first call checks at once and the next check waits
            // five seconds. Unscaled time keeps the interval running when the time scale is
            // changed.
            if (Time.unscaledTime < _nextPoll)
                return;
            _nextPoll = Time.unscaledTime + PollSeconds;
            Check("config");
        }

        public static void Check(string when)
        {
            try
            {
                if (!Resolve())
                    return;

                var blocked = TradersWithOtherModsDisabled();
                // The joined names act as a change key. For example, going from one blocked trader
                // to two warns twice, while repeated polls with the same set stay silent.
                string key = string.Join(",", blocked);
                if (key == _lastWarned)
                    return;
                _lastWarned = key;

                if (blocked.Count > 0)
                    Log.Warning($"Traders Extended's \"Disable other mods items\" is on for {Keys.JoinList(blocked)} ({when}): " +
                        "their unlocked items will not show in the buy column. Turn it off for these traders " +
                        "(section Misc in shudnal.TradersExtended.cfg, or in <trader>.config.json).");
                else
                    Log.Info("Traders Extended's \"Disable other mods items\" is now off for Saga and Astrid");
            }
            catch (Exception e)
            {
                _unavailable = true;
                Log.Warning($"Could not read Traders Extended's \"Disable other mods items\" setting; the check is off: {e.Message}");
            }
        }

        private static List<string> TradersWithOtherModsDisabled()
        {
            var result = new List<string>();
            foreach (TraderKind kind in TraderKinds.All)
            {
                // A null config means the add-on has no entry for that trader, which is counted as
                // not disabled.
                object cfg = _get.Invoke(null, new object[] { TraderKinds.PrefabName(kind).ToLowerInvariant() });
                bool disabled = cfg != null &&
                    _disableOtherModsItems.GetValue(cfg) is bool value && value;
                if (disabled)
                    result.Add(TraderKinds.PrefabName(kind));
            }
            return result;
        }

        private static bool Resolve()
        {
            if (_unavailable)
                return false;
            if (_resolved)
                return true;

            var type = AccessTools.TypeByName("TradersExtended.TraderConfigManager");
            _get = type != null ? AccessTools.Method(type, "Get", new[] { typeof(string) }) : null;
            Type configType = _get?.ReturnType;
            _disableOtherModsItems = configType != null ? AccessTools.Field(configType, "DisableOtherModsItems") : null;

            // The field must be a bool because the checks pattern-match its value as bool. A
            // failed lookup sets the sticky flag, so the reflection is never retried.
            if (_get == null || _disableOtherModsItems == null || _disableOtherModsItems.FieldType != typeof(bool))
            {
                _unavailable = true;
                Log.Warning("Traders Extended's config manager wasn't found (different version?); the " +
                    "\"Disable other mods items\" warning is off");
                return false;
            }

            _resolved = true;
            return true;
        }
    }
}
