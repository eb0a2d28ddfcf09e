/*
 * The start: does the host's part over the stand-ins in stubs/. As BepInEx, it sets the folders,
 * lists the plugin and its dependencies and creates the plugin (Awake, then Start); as the game, it
 * brings up a local world this process is the server of, runs a frame about ten times a second and
 * hands each line of standard input to the game's console. Usage: [folder] [--peer NAME]...
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TraderContracts;
using UnityEngine;

public static class Host
{
    private static Plugin _plugin;

    public static void Start(string folder, IEnumerable<string> peers)
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(folder), "BepInEx");
        foreach (var (guid, name, version) in new[] { (Jotunn.Main.ModGuid, "Jotunn", "2.20.0"),
            (Plugin.TradersExtendedGuid, "Traders Extended", "1.3.0"), (Plugin.ConditionalConfigSyncGuid, "Conditional Config Sync", "1.0.0") })
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        Chainloader.PluginInfos[Plugin.PluginGuid] = new PluginInfo { Metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>() };
        _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        typeof(Plugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);

        var game = new GameObject("_GameMain");
        game.AddComponent<ObjectDB>();
        game.AddComponent<ZNetScene>();
        game.AddComponent<ZNet>();
        game.AddComponent<ZoneSystem>();
        game.AddComponent<Game>();
        new GameObject("StoreGui").AddComponent<StoreGui>();
        new GameObject("Player").AddComponent<Player>();
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Hildir"), new Vector3(0f, 0f, 30f), Quaternion.identity);
        long uid = 2;
        foreach (var name in peers)
            ZNet.instance.m_peers.Add(new ZNetPeer(new ZSocket("peer-" + name), false) { m_uid = uid++, m_playerName = name });
    }

    public static void Tick(float now)
    {
        Time.unscaledTime = now;
        MonoBehaviour.RunUpdate();
    }

    public static void Stop() => UnityEngine.Object.Destroy(_plugin.gameObject);

    public static void Main(string[] args)
    {
        var peers = args.Select((a, i) => i > 0 && args[i - 1] == "--peer" ? a : null).Where(a => a != null).ToList();
        Start(args.FirstOrDefault(a => !a.StartsWith("--") && !peers.Contains(a)) ?? "run", peers);
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = System.Console.ReadLine()) != null && line.Trim() != "quit";) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (!lines.IsCompleted)
        {
            Tick((float)clock.Elapsed.TotalSeconds);
            if (lines.TryTake(out var line, 100)) global::Console.instance.TryRunCommand(line);
        }
        Stop();
    }
}
