/*
 * Decides which entities one entity may see, combining dimension, spectator status, invisibility
 * flags and bush-style visibility groups. Dimension is stored in an optional ACDimension component
 * and read as 0 when the component or the entity is missing; SetDimension keeps that component
 * present only for nonzero values. GetVisibility checks its rules in a fixed order, and the first
 * rule that applies wins. CanSee accepts only VISIBLE, so HIDDEN and INVISIBLE both count as
 * unseen.
 */
using Artemis;
using SelleMex.Data;

namespace SelleMex.Game.Helpers
{
	public static class VisibilityHelper
    {
        /// <summary>
        /// HIDDEN results from a differing visibility group; INVISIBLE results from nulls,
        /// spectators, a dimension mismatch or an invisibility flag.
        /// </summary>
        public enum VisibilityType : int
        {
            VISIBLE,
            HIDDEN,
            INVISIBLE
        }

        public static int GetDimension(this Entity entity)
        {
            if (entity == null)
            {
                return 0;
            }
            else
            {
                ACDimension dim = entity.GetComponent<ACDimension>();
                if (dim == null)
                {
                    return 0;
                }
                else
                {
                    return dim.Dimension;
                }
            }
        }

        public static bool IsDimensionalMatch(int entDimension, int otherDimension)
        {
            // Dimension 0 matches on the other side only: a viewer in dimension 2 matches an
            // entity in 0, but a viewer in 0 does not match an entity in 2.
            return (otherDimension == 0 || entDimension == otherDimension);
        }

        public static bool IsQueryable(Entity other)
        {
            // A null entity counts as queryable; only spectators are excluded.
            return other == null || !other.HasComponent<ACSpectator>();
        }

        public static bool IsDimensionalMatch(int dimension, Entity other)
        {
            return IsDimensionalMatch(dimension, GetDimension(other));
        }

        public static bool IsExactDimensionalMatch(Entity entity, Entity other)
        {
            int entDimension = VisibilityHelper.GetDimension(entity);
            int otherDimension = VisibilityHelper.GetDimension(other);
            return entDimension == otherDimension;
        }

        public static bool IsDimensionalMatch(Entity entity, Entity other)
        {
            int entDimension = VisibilityHelper.GetDimension(entity);
            int otherDimension = VisibilityHelper.GetDimension(other);
            return VisibilityHelper.IsDimensionalMatch(entDimension, otherDimension);
        }


        public static void SetDimension(Entity entity, int dimension)
        {
            if (entity == null)
            {
                return;
            }

            ACDimension comp = entity.GetComponent<ACDimension>();
            
            if (comp == null)
            {
                // Only positive values add a component; without one, 0 or a negative value leaves
                // the entity unchanged.
                if (dimension > 0)
                {
                    comp = new ACDimension();
                    entity.AddComponent<ACDimension>(comp);
                    comp.Dimension = dimension;
                }
            }
            else if (dimension == 0)
            {
                // Dimension 0 is represented by the absent component, so setting 0 removes it.
                entity.RemoveComponent<ACDimension>();
            }
            else
            {
                comp.Dimension = dimension;
            }

            // The event is broadcast for any non-null entity, even when the value was already the
            // same.
            EventBus.Broadcast(EventBusEvent.ENTERS_DIMENSION, entity, dimension);
        }

        public static VisibilityType GetVisibility(Entity entity, ACCharacter cha, Entity other, Balancing balancing)
        {
            if (other == null || entity == null)
            {
                return VisibilityType.INVISIBLE;
            }

            if (other.HasComponent<ACSpectator>())
            {
                return VisibilityType.INVISIBLE;
            }

            if (!IsDimensionalMatch(entity, other))
            {
                return VisibilityType.INVISIBLE;
            }

            // Spectator viewers see everything in their dimension; this rule comes after the check
            // on the other side, so spectators never see each other.
            if (entity.HasComponent<ACSpectator>())
            {
                return VisibilityType.VISIBLE;
            }

            if (other == entity)
            {
                return VisibilityType.VISIBLE;
            }

			ACCharacter otherCha = other.GetComponent<ACCharacter>();
            // When either side is not a character, it is visible once the earlier checks pass.
            if (cha == null || otherCha == null)
            {
                return VisibilityType.VISIBLE;
            }

            if (otherCha.IsAdminInvis)
            {
                return VisibilityType.INVISIBLE;
            }

            if (otherCha.IsEffectsInvis)
            {
                return VisibilityType.INVISIBLE;
            }

            // Group 0 means the character is in no hiding group, so it is visible to everyone.
            if (otherCha.VisibilityGroup == 0)
            {
                return VisibilityType.VISIBLE;
            }

            if (balancing.VisibilitySameClanCanSeeInBush)
            {
                ACOwner otherOwner = other.GetComponent<ACOwner>();
                ACOwner entOwner = entity.GetComponent<ACOwner>();
                if (entOwner != null && otherOwner != null)
                {
                    // ClanId and PartyId of 0 mean none, so two characters without a clan or party
                    // never match here.
                    if (entOwner.ClanId > 0 && otherOwner.ClanId == entOwner.ClanId)
                    {
                        return VisibilityType.VISIBLE;
                    }
                }

            }

            if (balancing.VisibilitySamePartyCanSeeInBush)
            {
                if (cha.PartyId > 0 && otherCha.PartyId == cha.PartyId)
                {
                    return VisibilityType.VISIBLE;
                }
            }

            // Example: a viewer and another character both in group 3 see each other, while a
            // viewer in group 0 gets HIDDEN for a character in group 3.
            if (cha.VisibilityGroup == otherCha.VisibilityGroup)
            {
                return VisibilityType.VISIBLE;
            }

            return VisibilityType.HIDDEN;
        }

        public static bool CanSee(Entity entity, ACCharacter cha, Entity other, Balancing balancing)
        {
            return GetVisibility(entity, cha, other, balancing) == VisibilityType.VISIBLE;
        }

        /// <summary>
        /// returns true if visibility group is not 0 or the character is admin or effect invisible
        /// </summary>
        public static bool IsHidden(ACCharacter cha)
        {
            return cha != null && (cha.IsAdminInvis || cha.VisibilityGroup > 0 || cha.IsEffectsInvis);
        }


        /// <summary>
        /// Returns true for admin and effect invisibility
        /// </summary>
        public static bool IsInvisible(ACCharacter cha)
        {
            return cha != null && (cha.IsAdminInvis || cha.IsEffectsInvis);
        }
    }
}
