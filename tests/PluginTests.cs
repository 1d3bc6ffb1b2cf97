/*
 * Sets up the shared game fixture and checks what plugin start leaves behind: the config file, the
 * prefab with its shader, and the localized name. Game is built once for the "Game" collection.
 * The assembly attribute turns off parallel runs, so tests never touch the process-wide statics at
 * the same time.
 */
using System;
using System.IO;
using BepInEx;
using ResinCollector;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResinCollector.Tests
{
	/// <summary>The loader's part and the game's, once per run: the plugin's statics and patches are process-wide.</summary>
	public class Game
	{
		public Game()
		{
			// A fresh temp folder per run means no config file exists yet, so the defaults checked
			// below are the ones the plugin writes itself.
			Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "resincollector-tests-" + Guid.NewGuid().ToString("N"));
			Program.Start();
		}
	}

	[CollectionDefinition("Game")]
	public class GameCollection : ICollectionFixture<Game> { }

	[Collection("Game")]
	public class PluginTests
	{
		[Fact]
		public void PluginStartWritesConfigAndPreparesPrefab()
		{
			string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "seltetor.ResinCollector.cfg"));
			Assert.Contains("[1- ServerSync]", config);
			// Each synced entry's description ends with the "[Synced with Server]" tag, just
			// before its key.
			Assert.Contains("## If On, the configuration is locked and can be changed by server admins only. [Synced with Server]\nLock Configuration = On", config);
			Assert.Contains("[Synced with Server]\nDuration = 60", config);
			Assert.Contains("## Maximum capacity. [Synced with Server]\nMax Capacity = 10", config);

			Assert.NotNull(Plugin._resinCollector.GetComponent<ResinCollector>());
			Material material = Plugin._resinCollector.GetComponent<Renderer>().sharedMaterials[0];
			Assert.Same(Shader.Find("Custom/Piece"), material.shader);
			Assert.Equal("Resin Collector", Localization.instance.Localize("$brc_resincollector"));
		}
	}
}
