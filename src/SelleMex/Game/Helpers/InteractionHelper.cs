/*
 * Resolves which interaction an entity offers another and runs scripted ones, consulting the
 * entity's ACScript and ACItemContainer components through the world's ASScripts and ASItems
 * systems.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game.Skills;
using log4net;
using UnityEngine;

namespace SelleMex.Game.Helpers
{
	public static class InteractionHelper
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(InteractionHelper));

		/// <summary>
		/// Priority order: scripts flagged to run before containers, then an item container the
		/// character can open, then other scripts, else NOTHING. A container that cannot be opened,
		/// or a missing ASScripts system, falls through to the next step.
		/// </summary>
		public static InteractionType FindInteraction(WorldRuntime world, Artemis.Entity entityInteractor, ACCharacter chaInteractor, Artemis.Entity other)
		{
			ACScript otherScript = other.GetComponent<ACScript>();
			ACItemContainer itemContainer = other.GetComponent<ACItemContainer>();
			
			if (otherScript != null && otherScript.IsInteractionCallbacksRunningPriorContainer && !string.IsNullOrEmpty(otherScript.CallbackGetInteraction) && !string.IsNullOrEmpty(otherScript.CallbackDoInteraction))
			{
				var sc = world.EntityWorld.SystemManager.GetSystem<ASScripts>();
				
				if (sc != null)
					return sc.GetInteraction(other, otherScript, entityInteractor);
			}

			if (itemContainer != null)
			{
				var itmSys = world.EntityWorld.SystemManager.GetSystem<ASItems>();
				// A container id with no matching data is only logged, and the scripted check
				// below still runs.
				SelleMex.Data.Item.ItemContainer itemContainerData = itmSys.FindItemContainer(itemContainer.ItemContainerId);

				if (itemContainerData != null)
				{
					if (itmSys.CanCharacterOpenContainer(entityInteractor, chaInteractor, itemContainerData))
					{
						return itemContainerData.Interaction;
					}
				}
				else if(log.IsWarnEnabled)
				{
					log.WarnFormat("itemcontainer reference {0} missing on {1}", itemContainer.ItemContainerId ,other);
				}
			}

			if (otherScript != null && !otherScript.IsInteractionCallbacksRunningPriorContainer && !string.IsNullOrEmpty(otherScript.CallbackGetInteraction) && !string.IsNullOrEmpty(otherScript.CallbackDoInteraction))
			{
				var sc = world.EntityWorld.SystemManager.GetSystem<ASScripts>();
				
				if (sc != null)
					return sc.GetInteraction(other, otherScript, entityInteractor);
			}
			
			return InteractionType.NOTHING;
		} 
		
		/// <summary>
		/// Runs the script only when both callbacks are set; unlike FindInteraction, it ignores the
		/// run-before-container flag.
		/// </summary>
		public static void DoScriptedInteraction(WorldRuntime world, Artemis.Entity entityInteractor, ACCharacter chaInteractor, Artemis.Entity other)
		{
			ACScript otherScript = other.GetComponent<ACScript>();

			if (HasScriptedInteraction(otherScript))
			{
				var sc = world.EntityWorld.SystemManager.GetSystem<ASScripts>();

				if (sc != null)
					sc.DoInteraction(other, otherScript, entityInteractor);
			}
		}

		/// <summary>
		/// Both the query and the action callback must be non-empty for a script to count as
		/// interactive.
		/// </summary>
		public static bool HasScriptedInteraction(ACScript scr)
		{
			return scr != null && !string.IsNullOrEmpty(scr.CallbackGetInteraction) && !string.IsNullOrEmpty(scr.CallbackDoInteraction);
		}
	}
}
