// Stand-in for the LocalizationManager library: adds the calling plugin's embedded English words
// (English.yml, one "key: value" a line) to the game's Localization.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LocalizationManager
{
	public static class Localizer
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Load()
		{
			Assembly plugin = Assembly.GetCallingAssembly();
			string resource = plugin.GetManifestResourceNames().Single(name => name.EndsWith("English.yml"));
			using var reader = new StreamReader(plugin.GetManifestResourceStream(resource));
			for (string line; (line = reader.ReadLine()) != null;)
			{
				int colon = line.IndexOf(':');
				if (colon > 0) Localization.instance.AddWord(line[..colon].Trim(), line[(colon + 1)..].Trim());
			}
		}
	}
}
