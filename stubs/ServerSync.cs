// Stand-in for the ServerSync library: keeps the entries a plugin hands it, and which of them locks
// the configuration. There is no server here to sync them with.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
	public class ConfigSync
	{
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;
		public readonly List<ConfigEntryBase> m_entries = new();
		public ConfigEntryBase m_lockingEntry;

		public ConfigSync(string name) { }

		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			m_entries.Add(configEntry);
			return new SyncedConfigEntry<T> { SourceConfig = configEntry };
		}

		public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => m_lockingEntry = lockingConfig;
	}

	public class SyncedConfigEntry<T>
	{
		public ConfigEntry<T> SourceConfig;
		public bool SynchronizedConfig = true;
	}
}
