using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

/// <summary>
/// World tests share the static blackboard and event bus, so they run one after another. Each
/// starts a world through ServerHost on a copy of the shipped data folder, which a test may change.
/// </summary>
[CollectionDefinition("world", DisableParallelization = true)]
public class WorldCollection
{
}

public static class WorldData
{
    public static readonly string Shipped = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "../../data"));

    private static string SourceFile([CallerFilePath] string path = null)
    {
        return path;
    }

    /// <summary>
    /// A fresh copy of the shipped data in a temporary folder.
    /// </summary>
    public static string Copy()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sellemex-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Shipped, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(folder, Path.GetRelativePath(Shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return folder;
    }

    /// <summary>
    /// Runs the world for some ticks and returns their game events.
    /// </summary>
    public static List<SelleMex.Data.GameEvent> Run(ServerHost host, int ticks)
    {
        return Enumerable.Range(0, ticks).SelectMany(i => host.Tick()).ToList();
    }
}
