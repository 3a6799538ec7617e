/*
 * Looks up an entity's display name from its ACName component, first among live entities, then in
 * the world's offline storage, returning defaultName when neither has one.
 */
using Artemis;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using UnityEngine;


namespace SelleMex.Game.Helpers
{
	public static class NameHelper
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(NameHelper));

		public static string GetName(WorldRuntime world, long entityUniqueId, string defaultName = "???")
		{
			var ent = world.EntityWorld.EntityManager.GetEntityByUniqueId(entityUniqueId);

			if (ent != null)
			{
				var nm = ent.GetComponent<ACName>();
				
				if (nm != null)
					return nm.Name;
			}

			// A live entity without ACName also falls through to this offline search.
			if (world.EntitiesOffline.ContainsKey(entityUniqueId))
			{
				if (log.IsDebugEnabled)
					log.DebugFormat("entity {0} not online -> fallback to offline search", entityUniqueId);
				
				var estg = world.EntitiesOffline[entityUniqueId];

				if (estg != null && estg.Components != null)
				{
					foreach (var c in estg.Components)
					{
						var nameComp = c as ACName;
						if (nameComp != null)
							return nameComp.Name;
					}
				}
			}

			// Also returned when the offline record exists but holds no ACName.
			return defaultName;
		}
	}
}
