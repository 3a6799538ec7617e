using System;
using System.Diagnostics;


namespace PrilaRia.Common
{
    /// <summary>
    /// Project specific assert methods. Exists because assertions work differently in Unity.
    /// </summary>
    public static class JalteNex
    {
        /// <summary>
        /// Conditional("DEBUG") removes the calls together with their argument expressions in other
        /// builds, so conditions must not have side effects.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Require(bool condition)
        {
            if (!condition)
            {
                throw new Exception("ASSERT");
            }
        }

        [Conditional("DEBUG")]
        public static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception("ASSERT: " + message);
            }
        }
    }
}
