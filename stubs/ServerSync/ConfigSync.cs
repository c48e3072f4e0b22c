// Stand-in for ServerSync: keeps a plug-in's synchronised settings and its locking setting. The game's
// server, which pushes its values to the clients, is not rebuilt.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public ConfigEntryBase LockingConfigEntry { get; private set; }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingConfigEntry = lockingConfig;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(synced);
            return synced;
        }
    }

    public abstract class OwnConfigEntryBase
    {
        /// <summary>
        /// Starts false in this stub; in ServerSync it starts true, so an added entry is
        /// synchronised unless turned off.
        /// </summary>
        public bool SynchronizedConfig;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }
    }
}
