/*
 * Builds a physics projectile in group PROJECTILES with a 0.1 radius and a single remaining hit.
 * It is tracked in the dynamic spatial grid.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;

using SelleMex.Data;
using SelleMex.Data.Core;



[ArtemisEntityTemplate(Name)]
public class ATProjectile : IEntityTemplate
{
    public const string Name = "Projectile";

    public Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args)
    {
        entity.Group = "PROJECTILES";

        float projectileHitboxRadius = 0.1f;

        // Needs at least three arguments (position, velocity, shooter entity); there is no default
        // like in the character templates, and the casts fail on other types.
        Vec2 position = (Vec2) args[0];
        Vec2 velocity = (Vec2)args[1];
        // The shooter's UniqueId is passed as the entity this body ignores for collisions, so the
        // projectile does not hit whoever fired it.
        Entity ignored = (Entity)args[2];

        entity.AddComponent<ACFarseer>(new ACFarseer()
        {
            InitialRadius = projectileHitboxRadius,
            InitialPosition = position,
            InitialVelocity = velocity,
            InitialIgnoreCollisionWithEntity = ignored.UniqueId,

            CollisionCategory = CollisionCategories.ProjectileCategory,
            CollidesWithCategory = CollisionCategories.ProjectileCollidesWith
        });

        entity.AddComponent<ACProjectile>(new ACProjectile()
        {
            EntityHitsLeft = 1
        });

        entity.AddComponent<ACSpatialGridDynamic>(new ACSpatialGridDynamic());

        return entity;
    }

}
