/*
 * Checks how the collector prefab joins the hammer's build table and the network scene. The first
 * test clears the hammer's piece list, then wakes fresh ObjectDB copies in the start and main
 * scenes. The second checks the recipe, the registration by hashed name, the effect prefabs and
 * the replacement of a same-named object, and that a spare scene gets no prefabs.
 */
using System.Linq;
using ResinCollector.Functions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ResinCollector.Tests
{
	[Collection("Game")]
	public class SceneTests
	{
		[Fact]
		public void CollectorJoinsHammerTableOnceInMainSceneOnly()
		{
			// Each call spawns a new ObjectDB seeded with the live item list, so its wake-up finds
			// the same Hammer.
			void WakeObjectDB() => GameHost.Spawn<ObjectDB>("_ObjectDB", db => db.m_items.AddRange(ObjectDB.instance.m_items));
			var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
			pieces.Clear();
			SceneManager.LoadScene("start");
			WakeObjectDB();
			SceneManager.LoadScene("main");
			// The wake in the start scene and the load of main add nothing.
			Assert.Empty(pieces);

			WakeObjectDB();
			WakeObjectDB();
			// Two wakes in the main scene still leave exactly one entry.
			Assert.Single(pieces, Plugin._resinCollector);
		}

		[Fact]
		public void PrefabIsSetUpAndRegistered()
		{
			ZNetScene scene = ZNetScene.instance;
			Piece piece = Plugin._resinCollector.GetComponent<Piece>();
			Assert.Same(scene.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
			// Order matters here: the resources are compared as a sequence.
			Assert.Equal(new[] { "Bronze 8", "DeerHide 14", "LeatherScraps 8", "FineWood 10" },
				piece.m_resources.Select(r => $"{r.m_resItem.gameObject.name} {r.m_amount}"));
			Assert.All(piece.m_resources, r => Assert.True(r.m_recover));

			Assert.Same(Plugin._resinCollector, scene.m_namedPrefabs["BRC_ResinCollector".GetStableHashCode()]);
			Assert.Contains(Plugin._resinCollector, scene.m_prefabs);
			foreach (string effect in new[] { "brc_sfx_build_hammer_wood", "brc_sfx_wood_destroyed", "brc_vfx_Place_beehive", "brc_vfx_SawDust" })
				Assert.Same(Plugin._resinBundle.LoadAsset<GameObject>(effect), scene.GetPrefab(effect));

			var newer = new GameObject("brc_vfx_SawDust");
			// A newer object with an existing name replaces the old effect prefab instead of
			// adding a second entry.
			scene.AddClonedObject(newer);
			Assert.Same(newer, scene.GetPrefab("brc_vfx_SawDust"));
			Assert.Single(scene.m_prefabs, p => p.name == "brc_vfx_SawDust");

			ZNetScene empty = GameHost.Spawn<ZNetScene>("_ZNetScene", _ => { });
			// Puts the original scene back as the instance for later tests; the spare scene must
			// hold no prefabs.
			ZNetScene.instance = scene;
			Assert.Empty(empty.m_prefabs);
		}
	}
}
