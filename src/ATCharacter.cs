/*
 * Builds a player character entity, labelled "player" in group CHARACTER. It gets a physics body
 * at the position from args[1] and components for stats, hitbox, name, movement, items,
 * experience, ownership and change tracking.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using SelleMex.Data;
using SelleMex.Data.Core;


[ArtemisEntityTemplate(Name)]
public class ATCharacter : IEntityTemplate
{
    public const string Name = "Character";

    public Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args)
    {
        entity.Group = "CHARACTER";

        entityWorld.LabelManager.Add("player", entity);

        // Physics body radius, smaller than the two 0.5 hitbox circles used for hits.
        float characterHitboxRadius = 0.125f;

        // Only the second argument is read; with fewer than two arguments the character starts at
        // the origin.
        Vec2 position = args.Length > 1 ? (Vec2)args[1] : Vec2.Zero;

        entity.AddComponent(new ACFarseer()
        {
            InitialIgnoreCollisionWithEntity = 0, // Zero means ignore collison nowhere
            InitialMass = 1000f,
            InitialPosition = position,
            InitialRadius = characterHitboxRadius,
            InitialVelocity = Vec2.Zero,
            CollisionCategory = CollisionCategories.CharacterCategory,
            CollidesWithCategory = CollisionCategories.CharacterCollidesWithSoft
        });

        // Starting stats: 300 health and energy, energy regeneration 8, and determination that
        // changes by −0.03 through its regeneration value.
        entity.AddComponent(
                                new ACCharacter()
                                    {
                                        HealthCurrent = 300f,
                                        HealthBaseMax = 300f,
                                        HealthRegAlive = 0f,
                                        EnergyCurrent = 300f,
                                        EnergyBaseMax = 300f,
                                        EnergyReg = 8f,

                                        DeterminationCurrent = 0f,
                                        DeterminationCurrentReg =
                                            -3 / 100f,
                                        DeterminationBase = 1,

                                        ReviveTime = 90f,

                                        MoveSpeedBase = 5f,
                                        CurrentMaxSpeed = 5f,
                                        MoveSpeedEffectiveWithoutDirection = 5f,

                                        ReviveAtPercentageHp = 0.75f,
                                        GettingUpDuration = 5f,

                                        SkillBelt = SkillBelt.CreateWithIds(1, 2, 3, 4, 5, 6),

                                        MovementDirectionSectorModifiers = new float[] { 1, 1, 0.9f, 0.9f, 0.75f },
                                    }
            );

        // Hit area of two circles of radius 0.5: one at the entity position and one displaced by
        // (0, 1).
        entity.AddComponent(
            new ACHitbox()
                {
                    Radiuss = new List<float>() { 0.5f, 0.5f },
                    Displacements
                        = new List<Vec2>() { new Vec2(0f, 0f), new Vec2(0f, 1f) },
                    CollisionCategory = CollisionCategories.CharactersHitboxCategory,
                    CollidesWith = CollisionCategories.CharactersHitboxCollidesWith
                }
            );

        // Name starts as "???".
        entity.AddComponent(new ACName() { Name = "???" });

        entity.AddComponent(new ACLastActive());

        entity.AddComponent(new ACMovementStepped());
        entity.AddComponent(new ACSpatialGridDynamic());
        entity.AddComponent(new ACFootsteps() { Type = 0, Distance = 1f, Duration = 60f });

        // Inventory and gear both use container id 0, while the item database template starts its
        // container counter at 1.
        entity.AddComponent(new ACItemContainer() { ItemContainerId = 0 });
        entity.AddComponent(new ACGear() { ItemContainerId = 0 });

        // New characters start at level 1 with 4 skill points to spend.
        entity.AddComponent(
            new ACExperience()
                {
                    Level = 1,
                    SkillPointsAvailable = 4
                }
            );
        entity.AddComponent(new ACOwner());

        entity.AddComponent(new ACChangeMonitor());

        entity.AddComponent(new ACMoveItemQueue());

        return entity;
    }

}
