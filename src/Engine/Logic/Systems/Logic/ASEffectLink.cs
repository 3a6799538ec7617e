/*
 * Maintains link entities (ACEffectLink) that join a start entity and an end entity, together with
 * the per-entity link bookkeeping in ACEffectLinkTarget. Each update deletes a link whose end
 * entity or skill instance is gone, whose character end is dead, or whose ends are farther apart
 * than MaxDistance. A dictionary groups link unique ids by MaxCountKey, so OnAdded can delete the
 * oldest links above MaxCount. LoadContent seeds that dictionary and the removal handler prunes
 * it. When a link component is removed, the handler runs the skill's break callback, unregisters
 * the link from both ends and notifies body changes. The cached id and asset lists on targets are
 * rebuilt lazily when marked dirty.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using Engine;
using log4net;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using UnityEngine;

namespace Engine.Logic.Systems.Logic
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, Layer = 1, ExecutionType = ExecutionType.Manual)]
	public class ASEffectLink : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASEffectLink));

		SelleMex.Data.WorldRuntime world;

		Profiler profiler = new Profiler(1, "ASEffectLink", BlackBoard.GetTracking());

		/// <summary>
		/// Each list is in insertion order, oldest at index 0, and a key whose list becomes empty
		/// is dropped.
		/// </summary>
		Dictionary<string, List<long>> linkUidsByMaxCountKey = new Dictionary<string, List<long>>();

		public ASEffectLink()
			: base(Aspect.One(typeof(ACEffectLink), typeof(ACEffectLinkTarget)))
		{
		}

		protected override void Begin()
		{
			profiler.Begin();
		}

		protected override void End()
		{
			profiler.End();
		}

		public override void LoadContent()
		{
			world = BlackBoard.GetWorld();

			if (log.IsDebugEnabled) log.Debug("ASEffectLink");

			// The handler sees every component removal in the world and filters for links itself;
			// it is detached in UnloadContent.
			entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;

			// Links already in the world at load are counted, so the MaxCount limit also covers
			// them.
			var matchingEntities = base.EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACEffectLink)));
			foreach (var ent in matchingEntities)
			{
				var cEffL = ent.GetComponent<ACEffectLink>();
				if (string.IsNullOrEmpty(cEffL.MaxCountKey))
					continue;
				if (!linkUidsByMaxCountKey.ContainsKey(cEffL.MaxCountKey))
				{
					linkUidsByMaxCountKey[cEffL.MaxCountKey] = new List<long>();
				}
				linkUidsByMaxCountKey[cEffL.MaxCountKey].Add(ent.UniqueId);
			}
		}

		public override void UnloadContent()
		{
			base.UnloadContent();

			entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
		}

		private void EntityManager_RemovedComponentEvent(Entity entity, IComponent component)
		{
			var cEffL = component as ACEffectLink;
			if (cEffL != null)
			{
				if (!string.IsNullOrEmpty(cEffL.MaxCountKey))
				{
					if (linkUidsByMaxCountKey.ContainsKey(cEffL.MaxCountKey))
					{
						var list = linkUidsByMaxCountKey[cEffL.MaxCountKey];
						// A uid that OnAdded already evicted is no longer in the list, so this
						// Remove finds nothing.
						list.Remove(entity.UniqueId);
						if (list.Count == 0)
						{
							linkUidsByMaxCountKey.Remove(cEffL.MaxCountKey);
						}
					}
				}

				// Either end may already be gone, so both are null-checked below.
				var entOnStart = entityWorld.EntityManager.GetEntityByUniqueId(cEffL.FromEntityUid);
				var entOnEnd = entityWorld.EntityManager.GetEntityByUniqueId(cEffL.ToEntityUid);

				// The break callback runs only while the owning skill instance still exists.
				if (!string.IsNullOrEmpty(cEffL.OnBreakCallback))
				{
					var inst = world.SkillInstances.FindById(cEffL.SkillInstanceId);
					if (inst != null)
					{
						var pos = PositionHelper.GetPosition(entOnStart);
						world.SkillSystem.TryToExecuteSkillFunction(inst, cEffL.OnBreakCallback, pos, entOnStart, entOnEnd);
					}
				}

				if (entOnStart != null)
				{
					var cEffectTarget = entOnStart.GetComponent<ACEffectLinkTarget>();
					if (cEffectTarget != null)
						cEffectTarget.RemoveLinkOutgoing(entity);

					BodyChangeHelper.Notify(entityWorld, entOnStart);
				}

				if (entOnEnd != null)
				{
					var cEffectTarget = entOnEnd.GetComponent<ACEffectLinkTarget>();
					if (cEffectTarget != null)
						cEffectTarget.RemoveLinkIncoming(entity);

					BodyChangeHelper.Notify(entityWorld, entOnEnd);
				}
			}
		}

		public override void Process(Entity entity)
		{

			var cEff = entity.GetComponent<ACEffectLink>();
			if (cEff != null)
			{
				ProcessEffectLink(entity, cEff);
			}

			var cEffReceive = entity.GetComponent<ACEffectLinkTarget>();
			if (cEffReceive != null)
			{
				ProcessEffectLinkTarget(entity, cEffReceive);
			}
		}

		/// <summary>
		/// Rebuilds the caches in two stages: first uid to Entity to Id, then Id to Entity to
		/// ACEffectLink.Asset. Uids that no longer resolve are dropped, and so are entities without
		/// ACEffectLink. As a result, the id list can be shorter than the uid list, and the asset
		/// list shorter than the id list.
		/// </summary>
		private void ProcessEffectLinkTarget(Entity entity, ACEffectLinkTarget effT)
		{
			if (effT._IsIncomingCacheDirty)
			{
				// The flag is cleared before rebuilding, and a list of null uids leaves both
				// caches empty.
				effT._IsIncomingCacheDirty = false;
				effT._IncomingLinksEntityIds.Clear();
				effT._IncomingLinksEntityIdAssets.Clear();

				if (effT.IncomingLinksEntityUids != null)
				{
					effT._IncomingLinksEntityIds.AddRange(effT.IncomingLinksEntityUids.Select(it => entityWorld.EntityManager.GetEntityByUniqueId(it)).Where(it => it != null).Select(it => it.Id));

					effT._IncomingLinksEntityIdAssets.AddRange(
						effT._IncomingLinksEntityIds
						.Select(it => entityWorld.GetEntity(it))
						.Where(it => it != null)
						.Select(it => it.GetComponent<ACEffectLink>()).Where(it => it != null)
						.Select(it => it.Asset)
					);
				}
			}

			if (effT._IsOutgoingCacheDirty)
			{
				effT._IsOutgoingCacheDirty = false;
				effT._OutgoingLinksEntityIds.Clear();
				effT._OutgoingLinksEntityIdAssets.Clear();

				if (effT.OutgoingLinksEntityUids != null)
				{
					effT._OutgoingLinksEntityIds.AddRange(effT.OutgoingLinksEntityUids.Select(it => entityWorld.EntityManager.GetEntityByUniqueId(it)).Where(it => it != null).Select(it => it.Id));

					effT._OutgoingLinksEntityIdAssets.AddRange(
						effT._OutgoingLinksEntityIds
						.Select(it => entityWorld.GetEntity(it))
						.Where(it => it != null)
						.Select(it => it.GetComponent<ACEffectLink>()).Where(it => it != null)
						.Select(it => it.Asset)
					);
				}

			}
		}

		/// <summary>
		/// The checks run in order, and the first failure deletes the link and returns.
		/// </summary>
		private void ProcessEffectLink(Entity entity, ACEffectLink eff)
		{
			var entOnStart = entityWorld.EntityManager.GetEntityByUniqueId(eff.FromEntityUid);
			var entOnEnd = entityWorld.EntityManager.GetEntityByUniqueId(eff.ToEntityUid);
			var inst = world.SkillInstances.FindById(eff.SkillInstanceId);

			if (entOnStart == null || entOnEnd == null || inst == null)
			{
				if (log.IsDebugEnabled) log.DebugFormat("break link {0} because on end is missing or the skill instance", entity);

				entity.Delete();
				return;
			}

			var cCharStart = entOnStart.GetComponent<ACCharacter>();
			var cCharEnd = entOnEnd.GetComponent<ACCharacter>();

			// Only ends carrying ACCharacter can break a link by being dead.
			if ((cCharStart != null && cCharStart.IsDead) || (cCharEnd != null && cCharEnd.IsDead))
			{
				if (log.IsDebugEnabled) log.DebugFormat("break link {0} because someone is dead", entity);

				entity.Delete();
				return;
			}

			var posS = PositionHelper.GetPosition(entOnStart);
			var posE = PositionHelper.GetPosition(entOnEnd);

			// The check is strict. With MaxDistance 10, a distance of exactly 10 keeps the link,
			// while 10.5 breaks it.
			if (posS.DistTo(posE) > eff.MaxDistance)
			{
				if (log.IsDebugEnabled) log.DebugFormat("break link {0} because distance to long", entity);

				entity.Delete();
				return;
			}
		}

		/// <summary>
		/// On each new link, the system registers it under its count key, evicts the oldest links
		/// above the limit, and then registers it on both ends.
		/// </summary>
		public override void OnAdded(Entity entity)
		{
			base.OnAdded(entity);

			var cEffL = entity.GetComponent<ACEffectLink>();

			if (cEffL != null)
			{
				if (!string.IsNullOrEmpty(cEffL.MaxCountKey))
				{
					if (!linkUidsByMaxCountKey.ContainsKey(cEffL.MaxCountKey))
					{
						linkUidsByMaxCountKey[cEffL.MaxCountKey] = new List<long>();
					}
					var list = linkUidsByMaxCountKey[cEffL.MaxCountKey];
					list.Add(entity.UniqueId);

					// delete oldest connections if too many
					while (list.Count > cEffL.MaxCount)
					{
						var uid = list[0];
						list.RemoveAt(0);
						var entToDelete = entityWorld.EntityManager.GetEntityByUniqueId(uid);
						if (entToDelete != null)
						{
							entToDelete.Delete();
						}
					}
				}

				var entOnStart = entityWorld.EntityManager.GetEntityByUniqueId(cEffL.FromEntityUid);
				var entOnEnd = entityWorld.EntityManager.GetEntityByUniqueId(cEffL.ToEntityUid);

				// A link missing either end is deleted at once, but only after it has been counted
				// under its key.
				if(entOnStart == null || entOnEnd == null)
				{
					entity.Delete();
					return;
				}

				var cEffectTargetS = entOnStart != null ? entOnStart.GetComponent<ACEffectLinkTarget>() : null;
				var cEffectTargetE = entOnEnd != null ? entOnEnd.GetComponent<ACEffectLinkTarget>() : null;

				if (cEffectTargetS != null)
				{
					// Marking the cache dirty makes the next Process of that entity rebuild its
					// cached lists.
					cEffectTargetS._IsOutgoingCacheDirty = true;
					cEffectTargetS.AddLinkOutgoing(entity);

					BodyChangeHelper.Notify(entityWorld, entOnStart);
				}

				if (cEffectTargetE != null)
				{
					cEffectTargetE._IsIncomingCacheDirty = true;
					cEffectTargetE.AddLinkIncoming(entity);

					BodyChangeHelper.Notify(entityWorld, entOnEnd);
				}
			}
		}

		/// <summary>
		/// Deletes only the links leaving e; links that end at e are left alone.
		/// </summary>
		public void BreakAllLinksFrom(Entity e)
		{
			if (e == null)
				return;

			var cEffectTarget = e.GetComponent<ACEffectLinkTarget>();
			if (cEffectTarget == null)
				return;

			if (cEffectTarget.OutgoingLinksEntityUids != null)
			{
				foreach(var uid in cEffectTarget.OutgoingLinksEntityUids)
				{
					Entity link = world.EntityWorld.EntityManager.GetEntityByUniqueId(uid);
					if (link != null)
					{
						link.Delete();
					}
				}
			}
		}
	}
}
