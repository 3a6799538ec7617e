using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using SelleMex.Data;
using SelleMex.Data.Core;

[ArtemisEntityTemplate(Name)]
public class ATProjectileRay : IEntityTemplate
{
    public const string Name = "ProjectileRay";

    /// <summary>
    /// Same argument layout as the projectile template, but with no hit limit set and no spatial
    /// grid component. Instead of a physics body the ray has an ACRay, which ASRayMove moves by ray
    /// casts, so it hits the first entity on its line.
    /// </summary>
    public Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args)
    {
        entity.Group = "PROJECTILES";

        Vec2 position = (Vec2)args[0];
        Vec2 velocity = (Vec2)args[1];
        Entity ignored = (Entity)args[2];

        entity.AddComponent<ACRay>(new ACRay()
        {
            Position = position,
            Start = position,
            Velocity = velocity,
            InitialIgnoreCollisionWithEntityUniqueId = ignored.UniqueId,
            CollidesWith = CollisionCategories.ProjectileCollidesWith
        });
        // Drawn in blue.
        entity.AddComponent<ACColor>(new ACColor { Color = Col4.Blue });

        entity.AddComponent<ACProjectile>(new ACProjectile());

        return entity;
    }

}
