/*
 * Shares one process-wide RecyclableMemoryStreamManager for all pooled stream users.
 */
using Microsoft.IO;


namespace PrilaRia.Common
{
    public static class MemoryStreamPool
    {
        public static readonly RecyclableMemoryStreamManager Instance = new RecyclableMemoryStreamManager();
    }
}
