/*
 * Keeps a map from ACGlobalName names to entities, so that other code can find an entity by name
 * through GetEntityByName. LoadContent first subscribes to the component added and removed events,
 * then fills the map from the entities that already exist. After that the two handlers keep the
 * map current. UnloadContent unsubscribes both handlers. ProcessEntities is empty, so all the work
 * is driven by events. When two entities use the same name, the one added last is kept.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using log4net;
using Assets.Code.Common;

namespace Assets.Code.Systems
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
	public class ASGlobalNames : EntitySystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASGlobalNames));

		private Profiler profiler = new Profiler (1, "ASGlobalNames", EntitySystem.BlackBoard.GetTracking ());

		/// <summary>
		/// Holds one entity per name. Writing an existing key replaces the earlier entity.
		/// </summary>
		private Dictionary<string,Entity> nameEntityMap = new Dictionary<string,Entity>();
		
		public ASGlobalNames() : base(Aspect.All(typeof(ACGlobalName))){
			
		}
		
		public override void LoadContent () {
			if (log.IsDebugEnabled) {
				log.Debug("ASGlobalNames");
			}
			entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
			entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;
			// The fill uses the indexer, so an entry that a handler added during the scan is
			// simply overwritten for the same name.
			foreach (Entity entity in EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACGlobalName))))
			{
				ACGlobalName gn = entity.GetComponent<ACGlobalName>();
				if (gn != null) {
					nameEntityMap[gn.Name] = entity;
				}
			}
		}

		public override void UnloadContent ()
		{
			entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
			entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
		}

		private void EntityManager_AddedComponentEvent (Entity entity, IComponent component)
		{
			if (log.IsDebugEnabled) {
				log.DebugFormat ("add component {0} from {1}", component, entity);
			}
			// Builds the map again if it has been set to null, so the add handler never writes
			// into a null map.
			if (nameEntityMap == null) {
				nameEntityMap = new Dictionary<string,Entity>();
			}
			ACGlobalName gn = component as ACGlobalName;
			if (gn != null && !string.IsNullOrEmpty (gn.Name)) {
				// Logs a warning only when the earlier entity is a different one and is still
				// active. In every case the new entity takes the name.
				if (nameEntityMap.ContainsKey(gn.Name)) {
					Entity oldEntity = nameEntityMap[gn.Name];
					if (oldEntity != null && oldEntity != entity && oldEntity.IsActive) {
						if (log.IsWarnEnabled) {
							log.WarnFormat ("there is already an entity {0} with name {1}", oldEntity, gn.Name);
						}
					}
				}
				nameEntityMap [gn.Name] = entity;
			}
		}

		private void EntityManager_RemovedComponentEvent (Entity entity, IComponent component)
		{
			if (log.IsDebugEnabled) {
				log.DebugFormat ("remove component {0} from {1}", component, entity);
			}
			ACGlobalName gn = component as ACGlobalName;
			Entity registered;
			// Removes the name only while it still points to this entity. For example, if A and
			// then B were named "gate", removing A's component keeps "gate" mapped to B.
			if (gn != null && nameEntityMap != null && !string.IsNullOrEmpty (gn.Name) && nameEntityMap.TryGetValue (gn.Name, out registered) && registered == entity) {
				nameEntityMap.Remove (gn.Name);
			}
		}

		/// <summary>
		/// Returns null when no entity has the name.
		/// </summary>
		public Entity GetEntityByName(string name)
		{
			Entity result = null;
			nameEntityMap.TryGetValue (name, out result);
			return result;
		}

		protected override void Begin () {
			profiler.Begin ();
		}
		
		protected override void End () {
			profiler.End ();
		}
		
		protected override void ProcessEntities (IDictionary<int, Entity> entities) {

		}
	}
}
