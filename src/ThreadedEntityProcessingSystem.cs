/*
 * Entity processing system that runs Process for the matching entities in parallel: up to 8 at a
 * time by default, adjustable with SetThreads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Artemis;

public abstract class ThreadedEntityProcessingSystem : Artemis.System.EntityProcessingSystem
{
    private ParallelOptions options;

    public ThreadedEntityProcessingSystem(Aspect aspect)
        : base(aspect)
    {
        options = new ParallelOptions();
        options.MaxDegreeOfParallelism = 8;
    }

    /// <summary>
    /// Changes the limit for every later pass, since the same options object is reused.
    /// </summary>
    protected void SetThreads(int threads)
    {
        options.MaxDegreeOfParallelism = threads;
    }

    protected override void ProcessEntities(IDictionary<int, Entity> entities)
    {
        // The entities are copied to an array so Parallel.For can index a fixed list. Process runs
        // concurrently and in no set order, so it must tolerate calls on several entities at once.
        Entity[] es = entities.Values.ToArray<Entity>();
        Parallel.For(0, es.Length, options, (idx) =>
        {
            Process(es[idx]);
        });
    }
}
