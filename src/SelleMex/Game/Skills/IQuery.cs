/*
 * A spatial query contract: QuerySphere takes a center and a radius and returns a list of Targets.
 */
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Game.Skills
{
    public interface IQuery
    {
        //Primitives
        List<Target> QuerySphere(Vec2 position, float radius);
    }
}
