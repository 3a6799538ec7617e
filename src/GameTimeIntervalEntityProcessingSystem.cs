/*
 * Throttled entity system that calls the abstract Process once per matching entity on each pass
 * the interval check in the base class allows.
 */
using System.Collections.Generic;
using Artemis;

public abstract class GameTimeIntervalEntityProcessingSystem : GameTimeIntervalEntitySystem
{
    public abstract void Process(Entity entity); 

    protected GameTimeIntervalEntityProcessingSystem(double timeout, System.Type requiredType, params System.Type[] otherTypes)
        : base(timeout, GetMergedTypes(requiredType, otherTypes)) { }

    protected GameTimeIntervalEntityProcessingSystem(double timeout, Aspect aspect)
        : base(timeout, aspect) { }


    /// <summary>
    /// Entities are processed one after another on the calling thread, in the dictionary's
    /// enumeration order.
    /// </summary>
    protected override void ProcessEntities(IDictionary<int, Entity> entities) 
    {
        foreach (Entity e in entities.Values)
        {
            Process(e);
        }
    }
}
