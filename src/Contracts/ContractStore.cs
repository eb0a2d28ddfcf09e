/*
 * Holds the contract catalog the rest of the mod reads. Where this machine's values are in force
 * (server, single player) it reads the contracts file from the ValvoVex.TraderContracts folder
 * beside the config file, publishes the text to clients through the sync library and builds the
 * catalog once the game's items exist. A client builds its catalog from the server's text instead.
 * Update builds a load that waited for the items and, once a second, reloads the file when its
 * write time has changed; another ContractsFile value reloads too. Each load logs its Summary and
 * raises Reloaded.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ConditionalConfigSync;
using TraderContracts.Core;
using UnityEngine;

namespace TraderContracts.Contracts
{
    internal static class ContractStore
    {
        private const float WatchSeconds = 1f;

        /// <summary>
        /// Made once per run, since the sync library keeps every value registered on its ConfigSync.
        /// </summary>
        private static readonly CustomSyncedValue<string> ServerText = new(PluginConfig.Sync, "contracts", "");

        /// <summary>Null before Init and after Shutdown, which stops Update.</summary>
        private static string _folder;
        private static string _fileName;
        /// <summary>Whether the last load read the file rather than the server's text.</summary>
        private static bool _fromFile;
        private static DateTime _lastWrite;
        private static float _nextCheck;
        /// <summary>A parsed load waiting for the game's items.</summary>
        private static ParseResult _pending;

        public static event Action Reloaded;

        public static ContractCatalog Catalog { get; private set; } = ContractCatalog.Empty;

        private static bool ItemsReady => ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0;

        private static string FilePath => Path.Combine(_folder, _fileName);

        public static void Init(ConfigFile config)
        {
            _folder = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), Plugin.PluginGuid);
            Directory.CreateDirectory(_folder);
            ServerText.ValueChanged += OnServerText;
            PluginConfig.Changed += OnConfigChanged;
            Load();
        }

        public static void Update()
        {
            if (_folder == null)
                return;
            if (_pending != null && ItemsReady)
                Build(_pending);
            if (Time.unscaledTime < _nextCheck)
                return;
            _nextCheck = Time.unscaledTime + WatchSeconds;
            if (_fromFile && WriteTime() != _lastWrite)
                Load();
        }

        public static void Shutdown()
        {
            ServerText.ValueChanged -= OnServerText;
            PluginConfig.Changed -= OnConfigChanged;
            _folder = null;
            _pending = null;
            _nextCheck = 0f;
        }

        /// <summary>
        /// The game's item for a name: the prefab of that name, else the item whose shared name
        /// token or its text in the player's language matches, all ignoring case.
        /// </summary>
        public static ItemInfo ResolveItem(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null)
                return null;

            var items = ObjectDB.instance.m_items.Where(p => p != null);
            GameObject prefab = items.FirstOrDefault(p => Same(p.name, name))
                ?? items.FirstOrDefault(p => p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name is string token
                    && (Same(token, name) || Same(Localization.instance?.Localize(token), name)));
            var shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return shared == null ? null : new ItemInfo(prefab.name, shared.m_value);
        }

        public static ItemDrop GetItem(string item) => ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static void OnServerText()
        {
            // The server's own publishing raises this too; only a client builds from it.
            if (!PluginConfig.Sync.IsSourceOfTruth)
                Load();
        }

        private static void OnConfigChanged()
        {
            // Joining or leaving a server also flips where the contracts come from.
            if (PluginConfig.ContractsFile.Value != _fileName || PluginConfig.Sync.IsSourceOfTruth != _fromFile)
                Load();
        }

        private static void Load()
        {
            _fileName = PluginConfig.ContractsFile.Value;
            _fromFile = PluginConfig.Sync.IsSourceOfTruth;
            if (!_fromFile)
            {
                Build(ContractParser.Parse(ServerText.Value));
                return;
            }

            _lastWrite = WriteTime();
            string text = null;
            ParseResult parsed;
            try
            {
                parsed = File.Exists(FilePath)
                    ? ContractParser.Parse(text = File.ReadAllText(FilePath))
                    : new ParseResult { FileError = "file not found: " + FilePath };
            }
            catch (Exception e)
            {
                parsed = new ParseResult { FileError = $"could not read {FilePath}: {e.Message}" };
            }
            ServerText.Value = text ?? "";
            Build(parsed);
        }

        private static void Build(ParseResult parsed)
        {
            // With no rows nothing needs resolving, so a file error is reported at once.
            _pending = parsed.Rows.Count > 0 && !ItemsReady ? parsed : null;
            if (_pending != null)
                return;
            Catalog = ContractCatalog.Build(parsed, ResolveItem);
            Log.Info("Contracts: " + Catalog.Summary());
            Reloaded?.Invoke();
        }

        /// <summary>The file's last write time; a missing file or a bad name gives one fixed value.</summary>
        private static DateTime WriteTime()
        {
            try
            {
                return File.GetLastWriteTimeUtc(FilePath);
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
