// Stand-in for the game's own types that the plugin uses (global namespace, as in the game), and
// for the game itself: GameHost makes the game's content once and loads its main scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
	/// <summary>FNV-1a over the characters: the same in every run, unlike string.GetHashCode.</summary>
	public static int GetStableHashCode(this string text)
	{
		uint hash = 2166136261;
		foreach (char c in text) hash = (hash ^ c) * 16777619;
		return (int)hash;
	}
}

public interface Hoverable
{
	string GetHoverText();
	string GetHoverName();
}

public interface Interactable
{
	bool Interact(Humanoid user, bool hold, bool alt);
	bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour { }

public class TreeBase : MonoBehaviour { }

public class CraftingStation : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
	public List<GameObject> m_pieces = new();
}

public class Piece : MonoBehaviour
{
	public CraftingStation m_craftingStation;
	public Requirement[] m_resources = new Requirement[0];

	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
		public int m_extraAmountOnlyOneIngredient;
		public int m_amountPerLevel = 1;
		public bool m_recover = true;
	}
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	public class ItemData
	{
		public SharedData m_shared = new();

		public class SharedData
		{
			public PieceTable m_buildPieces;
		}
	}
}

public class EffectList
{
	public EffectData[] m_effectPrefabs = new EffectData[0];

	public class EffectData
	{
		public GameObject m_prefab;
		public bool m_enabled = true;
		public int m_variant = -1;
	}

	public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
		m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public static class Utils
{
	public enum IterativeSearchType { DepthFirst }

	/// <summary>The first descendant of that name, searched depth first.</summary>
	public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
	{
		foreach (Transform child in parent.m_children)
		{
			Transform found = child.gameObject.name == name ? child : FindChild(child, name, searchType);
			if (found) return found;
		}
		return null;
	}
}

/// <summary>Covers a square of m_width a side, centred on it, with one biome.</summary>
public class Heightmap : MonoBehaviour
{
	[Flags]
	public enum Biome { None = 0, Meadows = 1, Swamp = 2, BlackForest = 8, Plains = 16 }

	public Biome m_biome;
	public float m_width = 64f;

	public static Biome FindBiome(Vector3 point)
	{
		foreach (Heightmap heightmap in Object.FindObjectsOfType<Heightmap>())
		{
			Vector3 centre = heightmap.transform.position;
			if (Math.Abs(point.x - centre.x) <= heightmap.m_width / 2 && Math.Abs(point.z - centre.z) <= heightmap.m_width / 2)
				return heightmap.m_biome;
		}
		return Biome.None;
	}
}

/// <summary>A ward: inside its radius only a player it admits has access.</summary>
public class PrivateArea : MonoBehaviour
{
	public float m_radius = 10f;
	public bool m_admitsPlayer;

	public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true) =>
		Object.FindObjectsOfType<PrivateArea>().All(a => a.m_admitsPlayer || Vector3.Distance(a.transform.position, point) > a.m_radius + radius);
}

public class Localization
{
	public static Localization instance { get; } = new();

	readonly Dictionary<string, string> m_words = new();

	public void AddWord(string key, string value) => m_words[key] = value;

	/// <summary>Replaces each $word it knows; others stay as they are.</summary>
	public string Localize(string text) =>
		Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class ZDOVars
{
	public static readonly int s_lastTime = "lastTime".GetStableHashCode();
	public static readonly int s_level = "level".GetStableHashCode();
	public static readonly int s_product = "product".GetStableHashCode();
}

public class ZDO
{
	public long m_owner;
	readonly Dictionary<int, object> m_values = new();

	T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

	public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
	public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
	public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
	public void Set(int hash, long value) => m_values[hash] = value;
	public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
	public void Set(int hash, float value) => m_values[hash] = value;
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance;
	static readonly DateTime s_worldStart = new(2026, 1, 1);

	/// <summary>This peer's id; the one peer here.</summary>
	internal readonly long m_uid = 1L;

	void Awake() => instance = this;

	public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
	public const long Everybody = 0L;
	/// <summary>Set while the game makes a placement ghost: its view wakes without a ZDO.</summary>
	public static bool m_forceDisableInit;

	ZDO m_zdo;
	Dictionary<string, Action<long>> m_functions;

	void Awake()
	{
		if (m_forceDisableInit) return;
		m_zdo = new ZDO { m_owner = ZNet.instance.m_uid };
		m_functions = new();
	}

	public ZDO GetZDO() => m_zdo;
	public bool IsValid() => m_zdo != null;
	public bool IsOwner() => IsValid() && m_zdo.m_owner == ZNet.instance.m_uid;
	public void Register(string name, Action<long> f) => m_functions[name] = f;
	public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.m_owner, method, parameters);

	/// <summary>One peer here: a call to it or to Everybody runs its handler.</summary>
	public void InvokeRPC(long targetID, string method, params object[] parameters)
	{
		long self = ZNet.instance.m_uid;
		if ((targetID == Everybody || targetID == self) && m_functions.TryGetValue(method, out Action<long> handler)) handler(self);
	}
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new();
	readonly Dictionary<int, GameObject> m_itemByHash = new();

	public void Awake()
	{
		instance = this;
		UpdateItemHashes();
	}

	public void UpdateItemHashes()
	{
		m_itemByHash.Clear();
		foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
	}

	public GameObject GetItemPrefab(string name) => m_itemByHash.GetValueOrDefault(name.GetStableHashCode());
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new();
	public Dictionary<int, GameObject> m_namedPrefabs = new();

	public void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
	}

	public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
}

/// <summary>The game itself, as far as the plugin needs it: its content and its main scene.</summary>
public static class GameHost
{
	static List<GameObject> s_items, s_prefabs;
	static bool s_mainLoaded;

	/// <summary>The game starts: its shader and prefabs are loaded, once.</summary>
	public static void Boot()
	{
		if (s_items != null) return;
		Shader.s_loaded["Custom/Piece"] = new Shader { name = "Custom/Piece" };
		s_items = new[] { "Bronze", "DeerHide", "LeatherScraps", "FineWood", "Resin", "Hammer" }
			.Select(name => new GameObject(name, true).AddComponent<ItemDrop>().gameObject).ToList();
		s_items.Last().GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new GameObject("_HammerPieceTable", true).AddComponent<PieceTable>();
		s_prefabs = s_items.Append(new GameObject("piece_workbench", true).AddComponent<CraftingStation>().gameObject)
			.Append(new GameObject("sfx_pickable_pick", true)).Append(new GameObject("vfx_pickable_pick", true)).ToList();
	}

	/// <summary>Loads the main scene once: ZNet, ObjectDB and ZNetScene wake in that order, holding the game's content.</summary>
	public static void LoadMainScene()
	{
		if (s_mainLoaded) return;
		s_mainLoaded = true;
		Boot();
		SceneManager.LoadScene("main");
		Spawn<ZNet>("_NetworkManager", _ => { });
		Spawn<ObjectDB>("_ObjectDB", db => db.m_items.AddRange(s_items));
		Spawn<ZNetScene>("_ZNetScene", scene => scene.m_prefabs.AddRange(s_prefabs));
	}

	/// <summary>Puts an object in the scene whose component is set up before it wakes, as a scene's saved objects are.</summary>
	public static T Spawn<T>(string name, Action<T> setup) where T : Component, new()
	{
		var gameObject = new GameObject(name);
		gameObject.SetActive(false);
		T component = gameObject.AddComponent<T>();
		setup(component);
		gameObject.SetActive(true);
		return component;
	}
}
