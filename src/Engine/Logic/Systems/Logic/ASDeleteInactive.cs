/*
 * Takes entities offline when no activity has been recorded on them for longer than the balancing
 * inactivity timeout. Entities holding a configured item type in their inventory are exempt. Other
 * code calls MarkActive to stamp ACLastActive with the clock time, and Process compares the
 * current time against that stamp. An entity's offline script callback runs before it is taken
 * offline.
 */
using UnityEngine;
using Artemis;
using Artemis.Attributes;
using Artemis.System;
using log4net;
using SelleMex.Data;
using Artemis.Manager;
using SelleMex.Game;
using Assets.Code.Common;
using SelleMex.Data.Item;

namespace Engine.Logic.Systems.Logic
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, Layer = 10, ExecutionType = ExecutionType.Manual)]
	public class ASDeleteInactive : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASDeleteInactive));

		private WorldRuntime world;
		private SelleMex.Data.Balancing balancing;
		private ASItems items;

		Profiler profiler = new Profiler(1, "ASDeleteInactive", BlackBoard.GetTracking());

		public ASDeleteInactive() : base(Aspect.All(typeof(ACLastActive)))
		{
		}

		/// <summary>
		/// Entities without ACLastActive are not stamped, so only entities this system processes
		/// can be marked.
		/// </summary>
		public static void MarkActive(Entity e, WorldClock clock)
		{
			var cLastActive = e.GetComponent<ACLastActive>();
			if (cLastActive != null)
				cLastActive.TimeOfLastActivity = clock.Time;
		}

		public override void LoadContent()
		{
			if (log.IsDebugEnabled) log.Debug("ASDeleteInactive");

			items = entityWorld.SystemManager.GetSystem<ASItems>();
			world = BlackBoard.GetWorld();
		}

		protected override void Begin()
		{
			profiler.Begin();

			// Balancing is reread on every pass, so a changed timeout or exempt item type takes
			// effect on the next update.
			balancing = BlackBoard.GetBalancing();
		}

		protected override void End()
		{
			profiler.End();
		}

		public override void Process(Entity entity)
		{
			var cLastActive = entity.GetComponent<ACLastActive>();
			bool preventedByItem = false;

			// A null or empty item type turns the exemption off entirely.
			if (!string.IsNullOrEmpty(balancing.InactivityPreventedByItemTypeInInventory))
			{
				var cContainer = entity.GetComponent<ACItemContainer>();
				var container = items.GetContainer(cContainer);
				// Only an INVENTORY container counts; items in other container types do not
				// prevent going offline.
				if (container != null && container.Type == ItemContainerType.INVENTORY)
				{
					// check if actor has item that prevents inactivity
					foreach (var entry in items.EnumContainerContent(container))
					{
						if (entry.b.Type == balancing.InactivityPreventedByItemTypeInInventory)
						{
							preventedByItem = true;
							break;
						}
					}
				}
			}

			// The comparison is strict. With a timeout of 600 and last activity at 100, time 700
			// keeps the entity, while 701 gives 601 and takes it offline.
			if (!preventedByItem && world.Clock.Time - cLastActive.TimeOfLastActivity > balancing.InactivityTimeout)
			{
				// The callback runs first, so a script can still act on the entity while it is
				// online.
				ACScript cScript = entity.GetComponent<ACScript>();
				if (cScript != null && !string.IsNullOrEmpty(cScript.CallbackOnTakingOffline))
				{
					world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, cScript, cScript.Context, cScript.CallbackOnTakingOffline);
				}

				if (entity != null && !entity.DeletingState)  // entity may be already deleted due to above step, e.g. exit game :)
				{
					if (log.IsInfoEnabled) log.InfoFormat("take entity offine {0} due to inactivity", entity.Id);
					ASSerialization.TakeEntityOffline(world, entity);
				} else
				{
					if (log.IsInfoEnabled) log.InfoFormat("ignoring request to take entity offine {0} due to already deleted", entity);
				}
			}
		}
	}
}
