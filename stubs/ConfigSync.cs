/*
 * Stand-in for ConditionalConfigSync, the settings sync library. Entries are bound on the local
 * config file; this process is the server of its own world, so it is the source of truth and no
 * sync event comes from elsewhere.
 */
using System;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode { ServerOnly, IgnoreSync }

    public class SyncedConfigEntry<T>
    {
        public ConfigEntry<T> SourceConfig { get; internal set; }
    }

    public class ConfigSync
    {
        public ConfigSync(string name) { }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        // A test may make this process a client.
        public bool IsSourceOfTruth { get; set; } = true;
        public event Action InitialSyncCompleted;
        public event Action ServerConnectionReset;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigFile config, string section, string key, T value,
            ConfigDescription description, ConfigSyncMode mode, bool synchronizedSetting) =>
            new SyncedConfigEntry<T> { SourceConfig = config.Bind(section, key, value, description) };
    }

    public class CustomSyncedValue<T>
    {
        private T _value;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) => _value = value;

        public event Action ValueChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ValueChanged?.Invoke();
            }
        }
    }
}
