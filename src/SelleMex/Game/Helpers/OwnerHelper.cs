/*
 * Ownership, clan and party checks between entities, based on their ACOwner and ACCharacter
 * components. A clan or party id of 0 or less never matches, so unassigned entities are not
 * grouped together.
 */
using Artemis;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using UnityEngine;


namespace SelleMex.Game.Helpers
{
	public static class OwnerHelper
	{
		/// <summary>
		/// Owned when both share a positive clan id, or when the owner's recorded unique entity id
		/// equals possibleOwner's; a null possibleOwner is never an owner.
		/// </summary>
		public static bool IsOwnerOf(Artemis.Entity ownedEntity, Artemis.Entity possibleOwner)
		{
			ACOwner own = ownedEntity.GetComponent<ACOwner>();

			if (own != null && possibleOwner != null)
			{
				ACOwner maybeOwner = possibleOwner.GetComponent<ACOwner>();

				if (maybeOwner != null && own.ClanId > 0 && own.ClanId == maybeOwner.ClanId)
					return true;

				if (own.UniqueEntityId.HasValue && possibleOwner.UniqueId == own.UniqueEntityId.Value)
					return true;
			}

			return false;
		}

		public static bool IsSameClan(this Artemis.Entity entity, Artemis.Entity otherEntity)
		{
			if (entity == null || otherEntity == null)
				return false;
			
			ACOwner own0 = entity.GetComponent<ACOwner>();
			ACOwner own1 = otherEntity.GetComponent<ACOwner>();

			return own0 != null && own1 != null && own0.ClanId > 0 && own0.ClanId == own1.ClanId;
		}

		/// <summary>
		/// Returns 0 for a null entity or one without ACCharacter.
		/// </summary>
		public static int GetParty(this Artemis.Entity entity)
		{
			if (entity == null)
				return 0;
			ACCharacter cha0 = entity.GetComponent<ACCharacter>();

			if (cha0 != null)
				return cha0.PartyId;
			
			return 0;
		}
		
		public static bool IsSameParty(this Artemis.Entity entity, Artemis.Entity otherEntity)
		{
			if (entity == null || otherEntity == null)
				return false;
			
			ACCharacter cha0 = entity.GetComponent<ACCharacter>();
			ACCharacter cha1 = otherEntity.GetComponent<ACCharacter>();

			return cha0 != null && cha1 != null && cha0.PartyId > 0 && cha0.PartyId == cha1.PartyId;
		}

		/// <summary>
		/// Public means no ACOwner, or a clan id of 0 with no unique entity id or a zero one. Such
		/// entities pass for anyone; otherwise IsOwnerOf decides.
		/// </summary>
		public static bool IsOwnerOfOrPublic(Artemis.Entity ownedEntity, Artemis.Entity possibleOwner)
		{
			ACOwner own = ownedEntity.GetComponent<ACOwner>();

			if (own == null)
				return true;

			if (own.ClanId == 0 && (!own.UniqueEntityId.HasValue || own.UniqueEntityId.Value == 0L))
				return true;

			return IsOwnerOf(ownedEntity, possibleOwner);
		}
	}
}
