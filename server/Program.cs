/*
 * Runs the game server from the command line: it checks the arguments, builds a ServerHost from
 * the data folder and save file, and ticks its world at the clock's pace, printing each tick's
 * game events. It saves and stops the host only after the tick count is reached or Ctrl+C is
 * pressed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using log4net;
using log4net.Core;

/// <summary>
/// dotnet run --project server -- DATA_FOLDER [--ticks N] [--save FILE]
/// Runs the world of the data folder (or of the save file, when it exists) for N ticks or until
/// Ctrl+C, printing each tick's game events, then saves it.
/// </summary>
public static class Program
{
    const string Usage = "usage: server DATA_FOLDER [--ticks N] [--save FILE]";

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        long ticks = -1;
        string saveFile = "world.sav";
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--ticks" && !long.TryParse(args[i + 1], out ticks))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            else if (args[i] == "--save") saveFile = args[i + 1];
        }
        var repository = LogManager.GetRepository(typeof(Program).Assembly);
        log4net.Config.BasicConfigurator.Configure(repository);
        ((log4net.Repository.Hierarchy.Hierarchy)repository).Root.Level = Level.Warn;

        ServerHost host;
        try
        {
            host = new ServerHost(args[0], saveFile);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("cannot start from {0}: {1}", args[0], e.Message);
            return 1;
        }
        Console.WriteLine("world at tick {0} with {1} entities", host.World.Clock.Ticks, host.World.EntityWorld.EntityManager.ActiveEntities.Count);

        bool stop = false;
        // Cancelling the Ctrl+C event keeps the process alive, so the loop ends after its current
        // tick and the world is still saved.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };
        var watch = Stopwatch.StartNew();
        // Without --ticks, ticks stays -1, which n, counting up from 0, never reaches, so only
        // Ctrl+C ends the loop; --ticks 0 saves without ticking.
        for (long n = 0; !stop && n != ticks; n++)
        {
            foreach (var ev in host.Tick())
            {
                Console.WriteLine("tick {0}: {1}", host.World.Clock.Ticks, ServerHost.Describe(ev));
            }
            // Paces against the start time, not the last tick: with Delta 0.05 the tick at n=3
            // should end by 200 ms, so at 170 ms elapsed it sleeps 30; a run behind schedule skips
            // the sleep to catch up.
            int wait = (int)((n + 1) * host.World.Clock.Delta * 1000 - watch.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        host.Save();
        host.Stop();
        Console.WriteLine("saved tick {0} with {1} entities to {2}", host.World.Clock.Ticks, host.World.EntityWorld.EntityManager.ActiveEntities.Count, saveFile);
        return 0;
    }
}
