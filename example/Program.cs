// The start: does the loader's part and the game's, then lets a person play one collector.
using System;
using System.Linq;
using ResinCollector;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
	public static void Main()
	{
		GameObject loader = Start();
		ResinCollector.ResinCollector collector = Place(new Vector3(0f, 0f, 0f), Heightmap.Biome.Meadows, true);
		Humanoid player = new GameObject("Player").AddComponent<Humanoid>();
		for (string line; (line = Console.ReadLine()) != null;)
		{
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string command = words.FirstOrDefault();
			if (command == "wait" && words.Length == 2 && int.TryParse(words[1], out int seconds))
			{
				for (int i = 0; i < seconds; i++) Time.Advance(1f);
			}
			else if (command == "hover" && words.Length == 1)
			{
				Console.WriteLine(collector.GetHoverText());
			}
			else if (command == "use" && words.Length == 1)
			{
				collector.Interact(player, false, false);
				Console.WriteLine($"Resin lying in the scene: {ResinInScene()}");
			}
			else
			{
				Console.WriteLine("Commands: wait SECONDS, hover, use");
			}
		}
		Object.Destroy(loader);
	}

	/// <summary>The loader creates the plugin, then the game loads its main scene.</summary>
	public static GameObject Start()
	{
		GameHost.Boot();
		var loader = new GameObject("BepInEx_Manager");
		loader.AddComponent<Plugin>();
		GameHost.LoadMainScene();
		return loader;
	}

	/// <summary>Places a collector from the Hammer's build table on ground of one biome, against a tree if asked.</summary>
	public static ResinCollector.ResinCollector Place(Vector3 at, Heightmap.Biome biome, bool tree)
	{
		GameHost.Spawn<Heightmap>("Ground", ground => { ground.transform.position = at; ground.m_biome = biome; });
		if (tree) GameHost.Spawn<TreeBase>("Tree", trunk => { trunk.transform.position = at; trunk.gameObject.AddComponent<Collider>(); });
		PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
		GameObject piece = table.m_pieces.First(p => p.name == "BRC_ResinCollector");
		return Object.Instantiate(piece, at + new Vector3(0.6f, 0f, 0f), Quaternion.identity).GetComponent<ResinCollector.ResinCollector>();
	}

	public static int ResinInScene() => Object.FindObjectsOfType<ItemDrop>().Count(item => item.gameObject.name == "Resin(Clone)");
}
