/*
 * Runs placed resin collectors against a simulated clock and checks their fill level, visuals,
 * hover text, use and live config reloads. Each test places collectors with Place, moves time with
 * Wait, and reads the fill from the level stored on the collector's network object. The static
 * area counter is shared by every test in the collection, so each new collector lands 1000 units
 * further along x. The config test edits the file on disk and polls until the change shows. It
 * restores the file in finally, so later tests see the defaults again.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ResinCollector.Tests
{
	[Collection("Game")]
	public class CollectorTests
	{
		/// <summary>
		/// Incremented before use, so the first collector sits at x = 1000 and the next at 2000; it
		/// is never reset between tests.
		/// </summary>
		static int s_area;

		/// <summary>Each collector stands in an area of its own, far from the others.</summary>
		static ResinCollector Place(Heightmap.Biome biome = Heightmap.Biome.Meadows, bool tree = true) =>
			Program.Place(new Vector3(1000f * ++s_area, 0f, 0f), biome, tree);

		static void Ward(ResinCollector collector) => GameHost.Spawn<PrivateArea>("Ward", w => w.transform.position = collector.transform.position);

		/// <summary>
		/// A collector without a ZDO would throw here, which is why the ghost case checks GetZDO
		/// directly instead.
		/// </summary>
		static int Level(ResinCollector collector) => collector.m_nview.GetZDO().GetInt(ZDOVars.s_level);

		static void Wait(int seconds)
		{
			// Moves the clock one second per step rather than in a single jump.
			for (int i = 0; i < seconds; i++) Time.Advance(1f);
		}

		/// <summary>The watcher's event reaches the main loop at some later advance of the clock.</summary>
		static void WaitForReload(Func<bool> done)
		{
			// Polls at most 100 times with 50 ms sleeps, about five seconds in all; Advance(0f)
			// gives queued events a turn without moving time.
			for (int i = 0; i < 100 && !done(); i++)
			{
				Thread.Sleep(50);
				Time.Advance(0f);
			}
		}

		[Fact]
		public void FillsAgainstTreeUpToCapacity()
		{
			ResinCollector collector = Place();
			// With the default 60-second duration, 70 seconds gives one unit, and 770 seconds
			// would give 12, so a level of 10 shows the capacity cap.
			Wait(70);
			Assert.Equal(1, Level(collector));
			Assert.True(collector.m_enabledObject.activeSelf && collector.m_notEmpty.activeSelf);
			Wait(700);
			Assert.Equal(10, Level(collector));
			Assert.False(collector.m_enabledObject.activeSelf);
		}

		[Fact]
		public void NoFillWithoutTreeOutsideBiomesOrAsGhost()
		{
			ResinCollector loose = Place(tree: false), swamp = Place(Heightmap.Biome.Swamp);
			// Only the third placement runs with init disabled, giving a collector without a ZDO;
			// the flag is cleared at once so later placements are networked.
			ZNetView.m_forceDisableInit = true;
			ResinCollector ghost = Place(tree: false);
			ZNetView.m_forceDisableInit = false;
			Wait(200);
			Assert.Equal(0, Level(loose));
			Assert.Equal(0, Level(swamp));
			Assert.False(loose.m_enabledObject.activeSelf);
			Assert.Null(ghost.m_nview.GetZDO());
			// The loose collector's enabled object is switched off, but the ghost's stays active.
			Assert.True(ghost.m_enabledObject.activeSelf);
		}

		[Fact]
		public void HoverTextShowsState()
		{
			ResinCollector collecting = Place(), loose = Place(tree: false), swamp = Place(Heightmap.Biome.Swamp), warded = Place();
			Ward(warded);
			Wait(10);
			// Ten seconds into a 60-second unit, the countdown reads 00:5x, so any last digit is
			// accepted.
			Assert.Matches(@"^Resin Collector\n\( Collecting, 0 / 10 \) <color=orange>\( 00:5\d \)</color>$", collecting.GetHoverText());
			Assert.Equal("Resin Collector\n( Not attached to a tree, 0 / 10 ) ", loose.GetHoverText());
			Assert.StartsWith("Resin Collector\n( Wrong area, 0 / 10 )", swamp.GetHoverText());
			Assert.Equal("Resin Collector\nYou have no access here", warded.GetHoverText());
			Wait(700);
			// When full, the text adds the use prompt, with the key placeholder left unlocalized.
			Assert.Matches(@"\( Full, 10 / 10 \) .*\n\[<color=yellow><b>\$KEY_Use</b></color>\] Take the resin$", collecting.GetHoverText());
		}

		[Fact]
		public void UseDropsResinAndEmpties()
		{
			ResinCollector collector = Place(), warded = Place();
			Ward(warded);
			var player = new GameObject("Player").AddComponent<Humanoid>();
			Wait(200);
			int level = Level(collector), before = Program.ResinInScene();
			// A hold interaction returns false and drops nothing; the warded collector returns
			// true but keeps its level and drops nothing.
			Assert.False(collector.Interact(player, true, false));
			Assert.True(warded.Interact(player, false, false));
			Assert.Equal(before, Program.ResinInScene());
			Assert.Equal(level, Level(warded));

			Assert.True(collector.Interact(player, false, false));
			// The resin in the scene grows by exactly the level that was emptied.
			Assert.Equal(before + level, Program.ResinInScene());
			Assert.Equal(0, Level(collector));
			Assert.False(collector.m_notEmpty.activeSelf);
			Assert.False(collector.Interact(player, false, false));
		}

		[Fact]
		public void ConfigEditsReachLiveAndNewCollectors()
		{
			ResinCollector live = Place();
			string path = Path.Combine(Paths.ConfigPath, "seltetor.ResinCollector.cfg"), original = File.ReadAllText(path);
			try
			{
				// Capacity 99 is written, yet both the live and the new collector expect 50, so
				// the value is limited on the way in; the wait keys on reaching 50.
				File.WriteAllText(path, original.Replace("Duration = 60", "Duration = 90").Replace("Max Capacity = 10", "Max Capacity = 99"));
				WaitForReload(() => live.m_maxResin == 50);
				Assert.Equal((90f, 50), (live.m_secPerUnit, live.m_maxResin));
				ResinCollector placed = Place();
				Assert.Equal((90f, 50), (placed.m_secPerUnit, placed.m_maxResin));

				var log = new StringWriter();
				// Console output is captured so that the loader's error lines for the unparsable
				// "soon" can be searched.
				Console.SetOut(log);
				File.WriteAllText(path, original.Replace("Duration = 60", "Duration = soon"));
				WaitForReload(() => log.ToString().Contains("[Error  :ResinCollector] There was an issue loading your seltetor.ResinCollector.cfg"));
				Assert.Contains("[Error  :ResinCollector] Please check your config entries", log.ToString());
			}
			finally
			{
				// Restoring the file and waiting for capacity 10 puts later tests back on the
				// defaults.
				File.WriteAllText(path, original);
				WaitForReload(() => Plugin._maxResin.Value == 10);
			}
		}
	}
}
