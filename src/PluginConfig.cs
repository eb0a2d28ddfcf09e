/*
 * Declares the mod's settings and registers each one with ConditionalConfigSync, which decides
 * whether a value comes from the server or stays local. Server entries (contract file, name
 * format, unlock mode, command log) follow the server once a client has synced. The client layout
 * entries and the debug entry never sync. After binding, a local setting change, the first sync
 * from a server and a reset of the server connection all raise Changed, so listeners can reapply
 * settings from one place.
 */
using System;
using BepInEx.Configuration;
using ConditionalConfigSync;
using TraderContracts.Core;
using UnityEngine;

namespace TraderContracts;

internal static class PluginConfig
{
    private const string GeneralSection = "1 - General";
    private const string ServerSection = "2 - Server";
    private const string ClientSection = "4 - Client";
    private const string DebugSection = "9 - Debug";

    /// <summary>
    /// ModRequired and MinimumRequiredVersion tell the sync library that peers must run at least
    /// this mod's minimum compatible version.
    /// </summary>
    public static readonly ConfigSync Sync = new(Plugin.PluginGuid)
    {
        DisplayName = Plugin.PluginName,
        CurrentVersion = Plugin.PluginVersion,
        MinimumRequiredVersion = Plugin.MinimumCompatibleVersion,
        ModRequired = true,
    };

    public static ConfigEntry<string> ContractsFile { get; private set; }
    public static ConfigEntry<string> ContractNameFormat { get; private set; }
    public static ConfigEntry<UnlockMode> UnlockMode { get; private set; }
    public static ConfigEntry<bool> ServerCommandLog { get; private set; }

    public static ConfigEntry<float> ContractsColumnX { get; private set; }
    public static ConfigEntry<float> ContractsColumnY { get; private set; }
    public static ConfigEntry<bool> DebugLogging { get; private set; }

    /// <summary>
    /// Built on each access, so the next caller picks up a changed X or Y; the defaults give (-250,
    /// 0).
    /// </summary>
    public static Vector2 ContractsColumnOffset =>
        new Vector2(ContractsColumnX.Value, ContractsColumnY.Value);

    // Saving is suspended while the entries are bound and done once at the end.
    public static void Bind(ConfigFile config)
    {
        // The caller's SaveOnConfigSet value is restored at the end rather than forced to true.
        bool saveOnConfigSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;

        ContractsFile = Server(config, GeneralSection, "ContractsFile", "contracts.yaml",
            "Contract list file, inside BepInEx/config/ValvoVex.TraderContracts/. Read on the server (and in single player); clients receive the server's contracts when they join.");
        ContractNameFormat = Server(config, GeneralSection, "ContractNameFormat", "{0} Contract",
            "Name of a contract when its row has no 'name'. {0} is the item's name in the player's language.");
        // The enum is qualified with Core because the property of the same name would otherwise be
        // found first inside this class.
        UnlockMode = Server(config, GeneralSection, "UnlockMode", Core.UnlockMode.Server,
            "Who a boss kill opens the next biome's contracts for. Server: everyone, once the boss has been killed in this world (world key). " +
            "Player: only characters that were at the kill (Valheim gives them the boss key; tc_unlock gives it too).");

        ServerCommandLog = Server(config, ServerSection, "ServerCommandLog", true,
            "The server writes every admin command (spawn, remove, grant, revoke, list, refusals) to BepInEx/TraderContracts/commands-YYYY-MM-DD.log.");

        ContractsColumnX = Client(config, ClientSection, "ContractsColumnX", -250f,
            "Horizontal position of the store's contracts column, relative to the buy column (negative = left). Local only; applies the next time a store opens.");
        ContractsColumnY = Client(config, ClientSection, "ContractsColumnY", 0f,
            "Vertical position of the store's contracts column, relative to the buy column. Local only.");

        // Local-only: each machine (client, dedicated server, or single player) logs its own view.
        DebugLogging = Sync.AddConfigEntry(config, DebugSection, "DebugLogging", false,
            new ConfigDescription("Verbose logging for testing. Local only."),
            ConfigSyncMode.IgnoreSync, true).SourceConfig;

        config.Save();
        config.SaveOnConfigSet = saveOnConfigSet;

        // This is a delegate rather than a copied value, so toggling DebugLogging takes effect on
        // the next Log.Debug call without rebinding.
        Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;
        // This fires for any entry in this file, including client-only ones, so Changed listeners
        // also run for layout and debug edits.
        config.SettingChanged += (_, _) => RaiseChanged();
        // Once a client has received the server's values, the new summary is logged at info level
        // and listeners rerun.
        Sync.InitialSyncCompleted += () =>
        {
            Log.Info("Received server config: " + Describe());
            RaiseChanged();
        };
        // After the connection resets, the local file values apply again, so listeners rerun to
        // replace the server's values.
        Sync.ServerConnectionReset += () =>
        {
            Log.Debug("Server connection reset; using local config: " + Describe());
            RaiseChanged();
        };
    }

    /// <summary>
    /// Server entries use ServerOnly sync mode, while Client entries and DebugLogging use
    /// IgnoreSync and keep each machine's own value.
    /// </summary>
    private static ConfigEntry<T> Server<T>(ConfigFile config, string section, string key, T value, string description)
    {
        return Sync.AddConfigEntry(config, section, key, value,
            new ConfigDescription(description),
            ConfigSyncMode.ServerOnly, true).SourceConfig;
    }

    private static ConfigEntry<T> Client<T>(ConfigFile config, string section, string key, T value, string description)
    {
        return Sync.AddConfigEntry(config, section, key, value,
            new ConfigDescription(description),
            ConfigSyncMode.IgnoreSync, true).SourceConfig;
    }

    /// <summary>
    /// Used in the startup log and on sync events; sourceOfTruth shows whether this machine's
    /// values are the ones in force.
    /// </summary>
    public static string Describe()
    {
        return $"contractsFile={ContractsFile.Value}, unlockMode={UnlockMode.Value}, nameFormat=\"{ContractNameFormat.Value}\", commandLog={ServerCommandLog.Value}, " +
            $"debug={DebugLogging.Value}, sourceOfTruth={Sync.IsSourceOfTruth}";
    }

    public static event Action Changed;

    /// <summary>
    /// Handler exceptions are caught and logged so a failing listener cannot break the config event
    /// or sync callback that raised Changed. A throwing handler still stops the handlers after it
    /// in the invocation list.
    /// </summary>
    private static void RaiseChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error("Config change handler failed: " + ex);
        }
    }
}
