// Stand-in for the BepInEx mod loader: the plugin base class with its config file (BepInEx's plain
// layout: [section], ## description, key = value), the paths, the main-thread helper and log sources.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		/// <summary>
		/// Only GUID is kept in this stub; the Name and Version arguments are dropped, whereas
		/// BepInEx's attribute exposes them as properties.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }
		public string GUID { get; }
	}

	public static class Paths
	{
		/// <summary>Set by the host before a plugin loads.</summary>
		public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin() =>
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), true);

		public ConfigFile Config { get; }
	}

	public static class ThreadingHelper
	{
		/// <summary>Hands calls from other threads to the engine's main loop (Time.Advance).</summary>
		public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

		sealed class MainThread : ISynchronizeInvoke
		{
			readonly int m_threadId = Environment.CurrentManagedThreadId;

			public bool InvokeRequired => Environment.CurrentManagedThreadId != m_threadId;

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				var call = new Task<object>(() => method.DynamicInvoke(args));
				Time.s_mainThread.Enqueue(call.RunSynchronously);
				return call;
			}

			public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;
			public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));
		}
	}
}

namespace BepInEx.Configuration
{
	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
			Tags = tags;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public object[] Tags { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
		public T MinValue { get; }
		public T MaxValue { get; }
		public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public abstract class ConfigEntryBase
	{
		internal string m_section, m_key;
		public ConfigDescription Description { get; internal set; }
		internal abstract string GetSerializedValue();
		internal abstract void SetSerializedValue(string text);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T m_value;

		public event EventHandler SettingChanged;

		/// <summary>Clamped to the acceptable values; SettingChanged fires when it changes.</summary>
		public T Value
		{
			get => m_value;
			// Setting a value here never writes the file, unlike BepInEx, which saves its config
			// file on each change while SaveOnConfigSet is on.
			set
			{
				if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
				if (Equals(m_value, value)) return;
				m_value = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		internal override string GetSerializedValue() => Convert.ToString(m_value, CultureInfo.InvariantCulture);

		internal override void SetSerializedValue(string text) =>
			Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
	}

	public class ConfigFile
	{
		readonly string m_path;
		readonly List<ConfigEntryBase> m_entries = new();
		Dictionary<(string, string), string> m_fileValues = new();

		public ConfigFile(string configPath, bool saveOnInit)
		{
			m_path = configPath;
			if (File.Exists(m_path)) m_fileValues = Read();
			else if (saveOnInit) Save();
		}

		/// <summary>
		/// Binding the same section and key twice adds a second entry in this stub, unlike BepInEx,
		/// which hands back the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			var entry = new ConfigEntry<T> { m_section = section, m_key = key, Description = configDescription ?? new ConfigDescription("") };
			entry.Value = defaultValue;
			m_entries.Add(entry);
			Apply(entry);
			Save();
			return entry;
		}

		/// <summary>Reads the file again and sets each bound entry that it holds.</summary>
		public void Reload()
		{
			m_fileValues = Read();
			m_entries.ForEach(Apply);
		}

		/// <summary>
		/// Writes only each entry's description and value; BepInEx's file also carries a header and
		/// each setting's type and default value lines.
		/// </summary>
		public void Save()
		{
			var text = new StringBuilder();
			foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.m_section))
			{
				text.Append($"[{section.Key}]\n\n");
				foreach (ConfigEntryBase entry in section)
					text.Append($"## {entry.Description.Description}\n{entry.m_key} = {entry.GetSerializedValue()}\n\n");
			}
			Directory.CreateDirectory(Path.GetDirectoryName(m_path));
			File.WriteAllText(m_path, text.ToString());
		}

		void Apply(ConfigEntryBase entry)
		{
			if (m_fileValues.TryGetValue((entry.m_section, entry.m_key), out string text)) entry.SetSerializedValue(text);
		}

		Dictionary<(string, string), string> Read()
		{
			var values = new Dictionary<(string, string), string>();
			string section = "";
			foreach (string line in File.ReadAllLines(m_path).Select(l => l.Trim()))
			{
				if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
				else if (!line.StartsWith("#") && line.IndexOf('=') is int equals and > 0)
					values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
			}
			return values;
		}
	}
}

namespace BepInEx.Logging
{
	public static class Logger
	{
		public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
	}

	/// <summary>Writes each message to the console, tagged with its level and this source's name.</summary>
	public class ManualLogSource
	{
		public ManualLogSource(string sourceName) => SourceName = sourceName;
		public string SourceName { get; }

		public void LogDebug(object data) => Log("Debug", data);
		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);

		void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	}
}
