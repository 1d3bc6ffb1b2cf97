/*
 * Defines the plugin entry point and the resin collector component. Plugin.Awake loads the
 * embedded asset bundle and collector prefab, binds server-synced config for collection time and
 * capacity, and applies the Harmony patches. It also watches the config file so edits are reloaded
 * while the game runs. Each placed collector looks for a tree at its position, and its ZDO owner
 * turns elapsed world time into stored resin every five seconds. Level and partial progress live
 * in the ZDO, so every client reads the same values; extraction goes by RPC to the owner, which
 * drops the items and tells all clients to refresh the effect objects.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using System.IO;
using ResinCollector.Functions;
using UnityEngine;
using System.Linq;
using ServerSync;
using BepInEx.Logging;

namespace ResinCollector
{
	[BepInPlugin(modGUID, modName, modVersion)]
	public class Plugin : BaseUnityPlugin
	{
		private const string modGUID = "seltetor.ResinCollector";
		public const string modName = "ResinCollector";
		public const string modAuthor = "seltetor";
		public const string modVersion = "1.0.7";
		public const string modLink = "https://valheim.thunderstore.io/package/seltetor/ResinCollector/";
		static string configFileName = modGUID + ".cfg";
		static string configFileFullPath = BepInEx.Paths.ConfigPath + 
			Path.DirectorySeparatorChar + configFileName;

		/// <summary>
		/// Shared log source that the Logging wrappers write to.
		/// </summary>
		public static readonly ManualLogSource RCLogger = 
			BepInEx.Logging.Logger.CreateLogSource(modName);

		private static readonly Harmony _harmony = new(modGUID);
		/// <summary>
		/// Minimum required and current version are equal, so no older version of the plugin meets
		/// the requirement.
		/// </summary>
		private static readonly ConfigSync _configSync = new(modGUID)
		{
			DisplayName = modName,
			CurrentVersion = modVersion,
			MinimumRequiredVersion = modVersion
		};
		private static ConfigEntry<Toggle> _serverConfigLocked;
		public static ConfigEntry<float> _secPerUnit;
		public static ConfigEntry<int> _maxResin;

		public static AssetBundle _resinBundle;
		public static GameObject _resinCollector;
		// Held here, since a watcher that nothing references is collected and stops raising events.
		private static FileSystemWatcher _watcher;

		/// <summary>
		/// Binds an entry whose description has the sync state appended, so "Maximum capacity."
		/// becomes "Maximum capacity. [Synced with Server]". It then registers the entry with
		/// ConfigSync, with SynchronizedConfig taken from the flag.
		/// </summary>
		ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedConfig = true)
		{
			ConfigDescription extendedDescription = 
				new(
					 description.Description +
					 (synchronizedConfig ? " [Synced with Server]" : " [Not Synced with Server]"),
					 description.AcceptableValues, description.Tags);
			ConfigEntry<T> configEntry = base.Config.Bind(group, name, value, extendedDescription);

			SyncedConfigEntry<T> syncedConfigEntry = _configSync.AddConfigEntry(configEntry);
			syncedConfigEntry.SynchronizedConfig = synchronizedConfig;

			return configEntry;
		}

		void ConfigWatcher()
		{
			// The filter limits events to this plugin's config file name.
			_watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, configFileName);
			_watcher.Changed += OnConfigChanged;
			_watcher.Created += OnConfigChanged;
			_watcher.Renamed += OnConfigChanged;
			_watcher.IncludeSubdirectories = true;
			// Handlers run through BepInEx's main-thread synchronizer, so Config.Reload runs on
			// the Unity thread.
			_watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
			_watcher.EnableRaisingEvents = true;
		}

		private void OnConfigChanged(object sender, FileSystemEventArgs e)
		{
			// The watcher can fire when the file is gone, for example on a rename away; reloading
			// is skipped then.
			if (!File.Exists(configFileFullPath)) return;
			try
			{
				Logging.LogDebug("OnConfigChanged called..");
				// Reloading raises SettingChanged for changed entries, which the handlers added by
				// ResinCollectorPatch use to update live collectors.
				base.Config.Reload();
			}
			catch
			{
				Logging.LogError($"There was an issue loading your {configFileName}");
				Logging.LogError("Please check your config entries for spelling and format!");
			}
		}

		public void Awake()
		{
			LocalizationManager.Localizer.Load();
			_resinBundle = GetAssetBundleFromResources("resinbundle");
			_resinCollector = _resinBundle.LoadAsset<GameObject>("BRC_ResinCollector");

			// The component is added only if the bundle's prefab lacks it, so the prefab carries
			// exactly one.
			if (!_resinCollector.GetComponent<ResinCollector>())
			{
				_resinCollector.AddComponent<ResinCollector>();
			}
			SwapShader.Init(_resinCollector);


			_serverConfigLocked = config("1- ServerSync", "Lock Configuration", Toggle.On, new ConfigDescription("If On, the configuration is locked and can be changed by server admins only."));
			// Registers this toggle with ConfigSync as the lock that governs the other synced
			// entries.
			_configSync.AddLockingConfigEntry(_serverConfigLocked);

            _secPerUnit = config("2- General", "Duration", 60f, new ConfigDescription("How long does the collector would take to collect resins from trees, in seconds.", new AcceptableValueRange<float>(30f, 300f)), synchronizedConfig: true);
			_maxResin = config("2- General", "Max Capacity", 10, new ConfigDescription("Maximum capacity.", new AcceptableValueRange<int>(1, 50)), synchronizedConfig: true);


			Assembly assembly = Assembly.GetExecutingAssembly();
			// Config is bound before patching, so the entries exist before any patched Awake reads
			// them.
			_harmony.PatchAll(assembly);
			ConfigWatcher();
		}

		void OnDestroy()
		{
			Config.Save();
		}

		private static AssetBundle GetAssetBundleFromResources(string filename)
		{
			var execAssembly = Assembly.GetExecutingAssembly();
			// Single throws unless exactly one embedded resource name ends with the given file
			// name.
			var resourceName = execAssembly.GetManifestResourceNames()
				.Single(str => str.EndsWith(filename));

			using (var stream = execAssembly.GetManifestResourceStream(resourceName))
			{
				return AssetBundle.LoadFromStream(stream);
			}
		}
	}

	/// <summary>
	/// Hoverable supplies the hover text and Interactable handles the use key. Level, partial
	/// progress and last update time are kept in the ZDO; the tree link and config values are per
	/// instance.
	/// </summary>
	public class ResinCollector : MonoBehaviour, Hoverable, Interactable
	{
		/// <summary>
		/// These defaults are replaced by config values from CollectorSetup on the prefab and from
		/// ResinCollectorPatch on each instance.
		/// </summary>
		public float m_secPerUnit = 10f;
		public int m_maxResin = 4;
		public EffectList m_spawnEffect = new EffectList();
		public string m_name;
		public Transform m_spawnPoint;
		public ItemDrop m_resinItem;
		public GameObject m_enabledObject;
		public GameObject m_notEmpty;
		public Heightmap.Biome m_biome;
		
		public ZNetView m_nview;
		private Collider m_collider;
		private Piece m_piece;
		private TreeBase m_treeBase;
		private bool m_connected;
		/// <summary>
		/// Kept so OnDestroy can remove the exact delegates that the Awake postfix subscribed.
		/// </summary>
		internal EventHandler m_secPerUnitChanged;
		internal EventHandler m_maxResinChanged;


		[Header("Texts")]
		public string m_extractText = "$brc_resincollector_extract";
		public string m_collectingText = "$brc_resincollector_collecting";
		public string m_notConnectedText = "$brc_resincollector_notconnected";
		public string m_fullText = "$brc_resincollector_isfull";
		public string m_areaText = "$brc_resincollector_area";

		
		public void Awake()
		{
			m_nview = GetComponent<ZNetView>();
			m_collider = GetComponentInChildren<Collider>();
			m_piece = GetComponent<Piece>();

            // Without a ZDO, no RPC is registered and no ticking starts; GetLevel then reports 0.
            if (m_nview.GetZDO() == null)
            {
				return;
            }

            // Only the owner seeds the last-update time, and only when none is stored, so time
            // that passes while the collector is unloaded still counts on its next tick.
            if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, 0L) == 0L)
			{
				m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
			}

			m_nview.Register("RPC_Extract", RPC_Extract);
			m_nview.Register("RPC_UpdateEffects", RPC_UpdateEffects);
			// Ticks every 5 seconds after a random first delay of up to 2 seconds, which spreads
			// out the ticks of collectors that load together.
			InvokeRepeating("UpdateTicks", UnityEngine.Random.Range(0f, 2f), 5f);
		}

		// The config handlers are removed with the instance, so unloaded collectors are not kept.
		void OnDestroy()
		{
			Plugin._secPerUnit.SettingChanged -= m_secPerUnitChanged;
			Plugin._maxResin.SettingChanged -= m_maxResinChanged;
		}

		public string GetHoverText()
		{
			// Players without ward access see only the name and a no-access line.
			if (!PrivateArea.CheckAccess(transform.position, 0f, false))
			{
				return Localization.instance.Localize(m_name + "\n$brc_noaccess");
			}

			int level = GetLevel();

			string statusText = GetStatusText();
			string text;

			// The countdown is shown only once a tree is linked; TimeLeft itself returns empty at
			// capacity or for a client that is not the owner.
			if (m_treeBase && m_connected)
			{
				text = m_name + "\n( " + statusText + ", " + level.ToString() + " / " + m_maxResin + " ) <color=orange>" + TimeLeft() + "</color>";
			}
			else
			{
				text = m_name + "\n( " + statusText + ", " + level.ToString() + " / " + m_maxResin + " ) ";
			}


			if (level > 0)
			{
				text = text + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_extractText;
			}

			return Localization.instance.Localize(text);
		}

		public string GetHoverName()
		{
			return m_name;
		}

		public bool Interact(Humanoid character, bool repeat, bool alt)
		{
			// Held-key repeats are refused, so one press extracts once.
			if (repeat)
			{
				return false;
			}

			// A failed ward check still returns true, treating the use as handled without
			// extracting.
			if (!PrivateArea.CheckAccess(transform.position, 0f, true))
			{
				return true;
			}

			if (GetLevel() <= 0)
			{
				return false;
			}

			Extract();

			return true;
		}

		private string GetStatusText()
		{
			// The checks run in the order full, wrong biome, no tree, so a full collector shows as
			// full even outside its biomes.
			if (GetLevel() >= m_maxResin)
			{
				return m_fullText;
			}

			if (!CheckBiome())
			{
				return m_areaText;
			}

			if (!m_treeBase || !m_connected) 
			{ 	return m_notConnectedText;
			}
						
			return m_collectingText;
		}

		public bool UseItem(Humanoid user, ItemDrop.ItemData item)
		{
			return false;
		}

		public void Extract()
		{
			// InvokeRPC without a target routes to the ZDO owner, so the owner spawns the items
			// and resets the level.
			m_nview.InvokeRPC("RPC_Extract");
		}

		public void RPC_Extract(long caller)
		{
			int level = GetLevel();

			if (level <= 0)
			{
				return;
			}

			m_spawnEffect.Create(m_spawnPoint.position, Quaternion.identity);
			// Spawns one resin item per stored unit, each raised 0.25 above the last and jittered
			// within a 0.5 circle; level 3 spawns them at heights 0, 0.25 and 0.5 above the spawn
			// point.
			for (int i = 0; i < level; i++)
			{
				Vector2 vector = UnityEngine.Random.insideUnitCircle * 0.5f;
				Vector3 position = m_spawnPoint.position + new Vector3(vector.x, 0.25f * i, vector.y);
				UnityEngine.Object.Instantiate(m_resinItem, position, Quaternion.identity);
			}
			ResetLevel();

			// Tells every client to refresh its effect objects now rather than at its next tick.
			m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
		}

		private float GetTimeSinceLastUpdate()
		{
			// With no stored time the default is now, which gives zero elapsed. Writing now back
			// means each call uses up the interval it returns.
			DateTime lastTime = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks));
			DateTime now = ZNet.instance.GetTime();
			TimeSpan timeSpan = now - lastTime;
			m_nview.GetZDO().Set(ZDOVars.s_lastTime, now.Ticks);
			double seconds = timeSpan.TotalSeconds;
			// A stored time later than the current world time gives zero rather than negative
			// progress.
			if (seconds < 0.0)
			{
				seconds = 0.0;
			}

			return (float)seconds;
		}

		public void ResetLevel()
		{
			m_nview.GetZDO().Set(ZDOVars.s_level, 0, false);
		}

		public void IncreaseLevel(int amount)
		{
			int level = GetLevel();
			level += amount;
			// Clamped to 0..m_maxResin: with a maximum of 10, level 8 plus 4 units stores 10.
			level = Mathf.Clamp(level, 0, m_maxResin);
			m_nview.GetZDO().Set(ZDOVars.s_level, level, false);
		}

		private int GetLevel()
		{
			if (m_nview.GetZDO() != null)
			{
				return m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
			}

			return 0;
		}

		public void UpdateTicks()
		{
			// The tree search runs only in an allowed biome and while neither link field is set;
			// once a tree is found, it is not searched for again.
			if (CheckBiome() && !m_treeBase && !m_connected)
			{

				// A sphere of radius 0.2 at the piece's pivot; GetComponentInParent finds a
				// TreeBase above any touched child collider.
				Collider[] colliders = Physics.OverlapSphere(transform.position, 0.2f);
				for (int i = 0; i < colliders.Length; i++)
				{
					TreeBase treeBase = colliders[i].GetComponentInParent<TreeBase>();
					if (treeBase != null)
					{
						m_treeBase = treeBase;
						m_connected = true;
						break;
					}
				}
			}		

			// Only the owner advances progress, so level changes come from a single writer.
			if (m_nview.IsOwner())
			{			
				float elapsed = GetTimeSinceLastUpdate();

				if (GetLevel() < m_maxResin && m_treeBase)
				{
					float product = m_nview.GetZDO().GetFloat(ZDOVars.s_product, 0f);
					product += elapsed;
					// With 60 seconds per unit, stored 58 plus 5 elapsed gives 63 and adds 1 unit;
					// after a gap of 250 seconds it adds 4. The value must exceed the duration,
					// and product then restarts from 0.
					if (product > m_secPerUnit)
					{
						int units = (int)(product / m_secPerUnit);
						IncreaseLevel(units);
						product = 0f;
					}
					m_nview.GetZDO().Set(ZDOVars.s_product, product);
				}
			}

			// Every client, owner or not, refreshes its effects from the shared ZDO level on each
			// tick.
			UpdateEffects();
		}

		public void RPC_UpdateEffects(long caller)
		{
			UpdateEffects();
		}

		public void UpdateEffects()
		{
			int level = GetLevel();

			// The collecting object shows while below capacity with a linked tree; the not-empty
			// object shows whenever resin is stored.
			bool collecting = level < m_maxResin && m_treeBase;
			m_enabledObject.SetActive(collecting);
			m_notEmpty.SetActive(level > 0);
		}

		private bool CheckBiome()
		{
			// Any overlap between the position's biome and the mask set in CollectorSetup counts
			// as allowed.
			return (Heightmap.FindBiome(transform.position) & m_biome) != 0;
		}

		private string TimeLeft()
		{
			string response = "";

			if (GetLevel() == m_maxResin)
			{
				return response;
			}

			// Only the owner shows a countdown; every other client gets an empty string.
			if (!m_nview.IsValid() || !m_nview.IsOwner())
			{
				return response;
			}

			float product = m_nview.GetZDO().GetFloat(ZDOVars.s_product, 0f);
			// Casting to int truncates before splitting: 60 minus 12.7 leaves 47.3, shown as (
			// 00:47 ), and 125 shows as ( 02:05 ).
			float remaining = m_secPerUnit - product;
			int minutes = Mathf.FloorToInt((int)remaining / 60);
			int seconds = Mathf.FloorToInt((int)remaining % 60);
			response = string.Format("( {0:00}:{1:00} )", minutes, seconds);

			return response;
		}
	}

	/// <summary>
	/// An on/off switch for config entries.
	/// </summary>
	public enum Toggle
	{
		On = 1,
		Off = 0
	}
}
