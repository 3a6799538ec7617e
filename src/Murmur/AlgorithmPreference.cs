/*
 * Algorithm preference: automatic, X64 or X86.
 */
namespace Murmur
{
	public enum AlgorithmPreference
	{
		Auto,
		X64,
		X86
	}
}
