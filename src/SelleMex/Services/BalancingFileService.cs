using System.IO;
using System.Linq;

namespace SelleMex.Services {
	/// <summary>
	/// Serves the balancing files (AI behaviour, Lua includes, tables) from one data folder; file
	/// names are relative to it.
	/// </summary>
	public class BalancingFileService : IBalancingFileService {
		private readonly string folder;

		public BalancingFileService(string folder) {
			this.folder = folder;
		}

		public string ReadFile(string filename) {
			return File.ReadAllText(Path.Combine(folder, filename));
		}

		public bool ExistsFile(string filename) {
			return File.Exists(Path.Combine(folder, filename));
		}

		/// <summary>
		/// The first file (by name) that starts with the prefix and ends with the suffix, or null.
		/// </summary>
		public string SearchFile(string prefixFilename, string suffixFilename) {
			return Directory.GetFiles(folder)
				.Select(Path.GetFileName)
				.Where(name => name.StartsWith(prefixFilename) && name.EndsWith(suffixFilename))
				.OrderBy(name => name)
				.FirstOrDefault();
		}
	}
}
