// Stand-in for UnityEngine.Assertions: src imports the namespace and calls nothing; Assert.IsTrue keeps it real.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
        // Unity's default: a failed assertion is logged, not thrown.
        public static void IsTrue(bool condition) { if (!condition) Debug.LogError("Assertion failed"); }
    }
}
