/*
 * Read-only access to balancing files: read by name, check existence, search by prefix and suffix.
 */
namespace SelleMex.Services {
	public interface IBalancingFileService {
		string ReadFile(string filename);
		bool ExistsFile(string filename);
		string SearchFile(string prefixFilename, string suffixFilename);
	}
}
