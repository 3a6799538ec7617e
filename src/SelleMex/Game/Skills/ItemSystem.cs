/*
 * Runs item-triggered Lua functions through the script environment held by the base class.
 * TryToExecuteItemFunction drops calls that have no function name and otherwise hands over to
 * ExecuteItemFunction. ExecuteItemFunction times the call with the base stopwatch, runs it inside
 * a DimensionSwitch for the acting entity's dimension, and reports the elapsed milliseconds under
 * the "items" category. Exceptions thrown during the call are logged and swallowed, so callers
 * never see a failure.
 */
using Artemis;
using KeraLua;
using System;
using System.Collections.Generic;
using SelleMex.Data.Item;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using log4net;
using SelleMex.Data;

namespace SelleMex.Game.Skills
{

	public class ItemSystem : ScriptingSystemCore
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ItemSystem));

		public ItemSystem(ISkillGameInterface gameInterface, SelleMex.Services.IBalancingFileService balancingFileService,IEnumerable<SkillDefinition> skillDefs, IEnumerable<ItemDefinition> itemDefs)
			: base( gameInterface, balancingFileService, skillDefs, itemDefs)
		{
			if (log.IsInfoEnabled)
				log.Info("setting up item system");
		}


		/// <summary>
		/// A null or empty name returns at once, with no warning and no timing report.
		/// </summary>
		public void TryToExecuteItemFunction(string functionName, Entity actingEntity, Entity holdingEntity,ItemContainer holdingContainer, Item item, SelleMex.Data.Item.ItemDefinition itemDefinition, string contextCommandParameter)
		{
			if (string.IsNullOrEmpty(functionName))
				return;
			ExecuteItemFunction(functionName, actingEntity, holdingEntity, holdingContainer, item, itemDefinition, contextCommandParameter);
		}


		public void ExecuteItemFunction(string functionName, Entity actingEntity, Entity holdingEntity, ItemContainer holdingContainer, Item item,ItemDefinition itemDefinition, string contextCommandParameter)
		{
			// A null item is logged and skipped before the stopwatch is read, so it produces no
			// timing report.
			if (item == null) {
				log.WarnFormat("could not execute item function {0} -> null item instance", functionName);
				return;
			}

			var startMillis = runningStopwatch.ElapsedMilliseconds;
			try {
				// variables for current item function:
				// actingEntity , entity caller
				// holdingEntity , entity hosting the item container
				// holdingContainer , itemcontainer component hosting this item
				// item , current item instance which is the container to any attribute data 
				// item.Stacks ,  current item instance stack count.
				// itemDefinition.ReadableId , item template id
				// contextCommandParameter , parameter passed to item use command
				if (log.IsDebugEnabled)  log.DebugFormat("ExecuteItemFunction {0} on item {1} by {2}", functionName, item, actingEntity);
				using (new DimensionSwitch(this, VisibilityHelper.GetDimension(actingEntity))) {
					// The Lua function receives these seven values by position, so reordering them
					// would shift the parameters of every item script.
					ScriptEngine.Call(env, functionName, actingEntity, holdingEntity, holdingContainer, item, item.Stacks, itemDefinition.ReadableId, contextCommandParameter);
				}
			} catch (Exception e) {
				log.ErrorFormat("Exception during item call ({1}): {0} / {2}", e.Message, functionName, e.StackTrace);
			}
			// Measured after the catch, so failed calls are timed too; a start of 1500 ms and an
			// end of 1512 ms report 12.
			var dt = this.runningStopwatch.ElapsedMilliseconds - startMillis;
			NotifyCallExecutionTime("items", functionName, dt);
			if (log.IsDebugEnabled)
				log.DebugFormat("ExecuteItemFunction {0} dt {1} ms", functionName, dt);
		}


	}

}
