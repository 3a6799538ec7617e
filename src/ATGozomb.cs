/*
 * Builds an AI-controlled mob entity labelled "mob", in the same CHARACTER group and with the same
 * physics body as a player. It gets a random three-syllable name, 600 health, speed 2, and almost
 * no energy. It also gets damage statistics and an experience reward for the last hit, and is
 * excluded from statistics tracking through a marker component.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using SelleMex.Data;
using SelleMex.Data.Core;
using UnityEngine;

[ArtemisEntityTemplate(Name)]
public class ATGozomb : IEntityTemplate
{
    public const string Name = "Gozomb";

    /// <summary>
    /// Pool for name generation; "bi", "be", "da" and "au" appear twice, so each of those is twice
    /// as likely to be drawn.
    /// </summary>
    private static List<string> Syllables = new List<string>()
    {
        "a", "al", "au", "an", "ba", "be", "bi", "br", "da", "di", "do", "du", "e", "eu", "fa", "bi", "be", "bo",
        "bu", "nul", "gu", "da", "au", "fri", "gus", "tus", "lus", "lius",
        "nus", "es", "ius", "cus", "tor", "cio", "tin"
    };

    /// <summary>
    /// Upper-cases the first character; a one-character string is upper-cased whole and an empty
    /// string is returned unchanged, which avoids indexing s[0].
    /// </summary>
    private static string FirstToUpper(string s)
    {
        if (s.Length > 1)
        {
            return char.ToUpper(s[0]) + s.Substring(1);
        }
        if (s.Length == 1)
        {
            return s.ToUpper();
        }
        return s;
    }
    
    /// <summary>
    /// Three draws with replacement; UnityEngine.Random.Range with ints excludes the upper bound,
    /// so indices cover 0..Count−1. Drawing "ba", "tus", "es" gives "Batuses".
    /// </summary>
    private static string GenerateRandomName()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (var j = 0; j < 3; j++)
        {
            string syllable = Syllables[Random.Range(0, Syllables.Count)];
            if (j == 0)
            {
                syllable = FirstToUpper(syllable);
            }
            sb.Append(syllable);
        }
        return sb.ToString();
    }

    public Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args)
    {
        entity.Group = "CHARACTER";

        float characterHitboxRadius = 0.125f;

        // Same argument layout as the player template: position from args[1], otherwise the
        // origin.
        Vec2 position = args.Length > 1 ? (Vec2) args[1] : Vec2.Zero;

        entityWorld.LabelManager.Add("mob", entity);
        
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

        entity.AddComponent<ACNoStatisticsTracking>(new ACNoStatisticsTracking());

        // Energy is fixed at 1 with no regeneration and determination stays 0; armor and weapon
        // types are set here, unlike in the player template.
        entity.AddComponent(
            new ACCharacter()
            {
                HealthCurrent = 600f,
                HealthBaseMax = 600f,
                HealthRegAlive = 0f,
                EnergyCurrent = 1f,
                EnergyBaseMax = 1f,
                EnergyReg = 0f,

                DeterminationCurrent = 0f,
                DeterminationCurrentReg = 0f,

                ReviveTime = 90f,

                MoveSpeedBase = 2f,
                CurrentMaxSpeed = 2f,
                MoveSpeedEffectiveWithoutDirection = 2f,

                ReviveAtPercentageHp = 0.75f,
                GettingUpDuration = 5f,

                SkillBelt = SkillBelt.CreateWithIds(1, 2, 3, 4, 5, 6),

                MovementDirectionSectorModifiers = new float[] {1, 1, 0.9f, 0.9f, 0.75f},

                Armor = ArmorType.GOZOMB,
                Weapon = WeaponType.GOZOMB
            }
        );

        entity.AddComponent(
            new ACHitbox()
            {
                Radiuss = new List<float>() {0.5f, 0.5f},
                Displacements
                    = new List<Vec2>() {new Vec2(0f, 0f), new Vec2(0f, 1f)},
                CollisionCategory = CollisionCategories.CharactersHitboxCategory,
                CollidesWith = CollisionCategories.CharactersHitboxCollidesWith
            }
        );

        entity.AddComponent(new ACName() { Name = GenerateRandomName() });

        // Directional movement, where the player template uses ACMovementStepped.
        entity.AddComponent(new ACMovementDirectional());

        entity.AddComponent(new ACSpatialGridDynamic());
        entity.AddComponent(new ACFootsteps() { Type = 0, Distance = 1f, Duration = 60f });

        entity.AddComponent(new ACItemContainer() {ItemContainerId = 0});
        entity.AddComponent(new ACGear {ItemContainerId = 0});

        entity.AddComponent<ACAiControlled>(new ACAiControlled());

        entity.AddComponent<ACDamageStats>(new ACDamageStats());
        // Experience comes only from the last hit, 1229, since the per-damage and per-heal factors
        // are 0.
        entity.AddComponent<ACXpGain>(new ACXpGain()
        {
            XpPerDamageFactor = 0,
            XpPerHealFactor = 0,
            XpPerLastHit = 1229
        });

        entity.AddComponent<ACChangeMonitor>(new ACChangeMonitor());

        return entity;
    }

}
