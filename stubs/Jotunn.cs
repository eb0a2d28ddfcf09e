/*
 * Stand-in for Jotunn, the modding library: custom RPCs, cloned and registered prefabs, texts and
 * console commands. A package sent to a remote peer goes nowhere, since no remote peer of the
 * stand-in world runs the plugin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }
}

// The plugin's files import this namespace; nothing of it is called.
namespace Jotunn.Configs
{
    internal static class Unused { }
}

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler _server, _client;

        internal CustomRPC(CoroutineHandler server, CoroutineHandler client)
        {
            _server = server;
            _client = client;
        }

        /// <summary>
        /// Sends nothing in this stub, unlike Jotunn, which delivers the package to the target
        /// peer's handler.
        /// </summary>
        public void SendPackage(long target, ZPackage package) { }

        // A package arriving from the network: the server's handler runs on the server.
        public void Receive(long sender, ZPackage package)
        {
            var run = (ZNet.instance.IsServer() ? _server : _client)(sender, package);
            // The handler's coroutine is run to its end at once, so its yields never wait a frame,
            // unlike Jotunn, which runs it as a Unity coroutine.
            while (run.MoveNext()) { }
        }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
        public GameObject Prefab { get; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            // Other languages are dropped in this stub; Jotunn keeps them for when that language
            // is in use.
            if (language != "English") return;
            foreach (var pair in tokenValue) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        public readonly Dictionary<string, CustomRPC> Rpcs = new Dictionary<string, CustomRPC>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive) =>
            Rpcs[name] = new CustomRPC(serverReceive, clientReceive);
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        internal void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = ZNetScene.instance.GetPrefab(baseName);
            if (original == null) return null;
            var clone = UnityEngine.Object.Instantiate(original, ZNetScene.instance.m_prefabRoot.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab) => ZNetScene.instance.m_prefabs.Add(prefab.Prefab);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public void AddConsoleCommand(ConsoleCommand command) => Console.commands[command.Name] = command.Run;
    }
}
