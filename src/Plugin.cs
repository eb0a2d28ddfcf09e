/*
 * Entry point that ties the mod into the game's lifecycle. Awake binds settings, initialises the
 * contract store, registers traders, admin RPCs and commands, then applies every Harmony patch in
 * the assembly. Start logs a one-line summary and runs the Traders Extended check. Update ticks
 * the store, the admin server loop and that check every frame. OnDestroy shuts the store down and
 * removes the patches. The attributes require every peer to run this mod with a matching minor
 * version.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TraderContracts.Commands;
using TraderContracts.Contracts;
using TraderContracts.Network;
using TraderContracts.Traders;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;

namespace TraderContracts;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(TradersExtendedGuid)]
[BepInDependency(ConditionalConfigSyncGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "ValvoVex.TraderContracts";
    public const string PluginName = "Trader Contracts";
    public const string PluginVersion = "1.0.1";
    public const string MinimumCompatibleVersion = "1.0.0";

    public const string TradersExtendedGuid = "shudnal.TradersExtended";
    public const string ConditionalConfigSyncGuid = "_shudnal.ConditionalConfigSync";

    internal static Plugin Instance { get; private set; }

    private readonly Harmony _harmony = new Harmony(PluginGuid);

    private void Awake()
    {
        Instance = this;
        Log.Init(Logger);

        // Binding runs first so the PluginConfig entries exist and Log.Debug follows the
        // DebugLogging setting from here on.
        PluginConfig.Bind(Config);
        ContractStore.Init(Config);
        TraderPrefabs.AddLocalization();
        TraderPrefabs.Register();
        AdminRpc.Register();
        AdminCommands.Register();
        // The check runs again after every contract reload, not only at startup.
        ContractStore.Reloaded += () => TradersExtendedCompat.Check("contracts reloaded");
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    private void Start()
    {
        Log.Info($"{PluginName} {PluginVersion} loaded (Valheim {Version.CurrentVersion}, network 42, " +
            $"dedicated={IsDedicatedProcess()}, Traders Extended {PluginVersionOf(TradersExtendedGuid)}, " +
            $"Conditional Config Sync {PluginVersionOf(ConditionalConfigSyncGuid)}). Config: {PluginConfig.Describe()}");
        TradersExtendedCompat.Check("startup");
    }

    private void Update()
    {
        ContractStore.Update();
        AdminRpc.ServerUpdate();
        TradersExtendedCompat.Update();
    }

    private void OnDestroy()
    {
        ContractStore.Shutdown();
        _harmony.UnpatchAll(PluginGuid);
    }

    private static string PluginVersionOf(string guid)
    {
        // Returns the loaded plugin's version, or "missing" when no plugin with that GUID is
        // loaded.
        return Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ? info.Metadata.Version.ToString() : "missing";
    }

    private static bool IsDedicatedProcess()
    {
        // Treats the process as dedicated when its name contains "server" in any letter case; the
        // result is reported in the startup log line.
        return Paths.ProcessName.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
