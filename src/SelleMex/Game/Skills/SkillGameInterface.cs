/*
 * Gives callers one entry point for changing a running world. The callers pass SkillInstance
 * objects and callback names. Calls come in through ISkillGameInterface and become operations on
 * the WorldRuntime's entity world and its systems. The constructor resolves those systems once,
 * and each method then forwards damage, effects, items, containers, ownership, labels, markers,
 * queries and client messages to them or to static helpers. Client-visible results are mostly
 * GameEvent records appended to the ASGameEvent system's Events list, each with its own dimension
 * and delivery target. Many character operations look up ACCharacter first and do nothing when it
 * is missing. The sphere queries share one result buffer, and reflective component access goes
 * through a static per-type-name cache.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using Priority_Queue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PrilaRia.Common;
using SelleMex.Data;
using SelleMex.Data.Cluster;
using SelleMex.Data.Clan;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Data.Scripting;
using SelleMex.Data.Skill;
using SelleMex.Game.Helpers;
using SelleMex.Utils;

namespace SelleMex.Game.Skills
{
	/// <summary>
	/// Each instance is bound to one world and one map when it is built. Every method after that
	/// works on that pair.
	/// </summary>
	public class SkillGameInterface : ISkillGameInterface
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SkillGameInterface));
		
		/// <summary>
		/// The constructor sets world, map and the system references below. No method in this class
		/// assigns them again.
		/// </summary>
		private WorldRuntime world = null;
		private Map map = null;
		private ASGameEvent gameEvent = null;
		private ASFarseer fs;
		private ASSpatialIndex spatialIndex;
		private ASCharacterRegs regs;
		private ASItems items;
		private ASClans clans;
		private Balancing balancing;
		
		/// <summary>
		/// A whereEntityGroup value for the sphere queries. CanBeQueryTarget accepts every entity
		/// when it gets this value, whatever its group or components.
		/// </summary>
		public const string SPECIAL_GROUP_ALL = "_GROUP_ALL_";

		/// <summary>
		/// The references are captured here, once. The object must therefore be built after the
		/// world's SystemManager has registered ASGameEvent, ASFarseer, ASCharacterRegs,
		/// ASSpatialIndex, ASItems and ASClans.
		/// </summary>
		public SkillGameInterface(WorldRuntime world, Map map)
		{
			this.world = world;
			this.map = map;
			this.gameEvent = world.EntityWorld.SystemManager.GetSystem<ASGameEvent>();
			this.fs = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();
			this.regs = world.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>();
			this.spatialIndex = world.EntityWorld.SystemManager.GetSystem<ASSpatialIndex>();
			this.balancing = EntitySystem.BlackBoard.GetBalancing();
			this.items = world.EntityWorld.SystemManager.GetSystem<ASItems>();
			this.clans = world.EntityWorld.SystemManager.GetSystem<ASClans>();
		}

		/// <summary>
		/// Takes a character that is not live as an Artemis entity (it exists only as
		/// EntityStorage) out of the world. Its state is saved as a ClusterCharacter, and every
		/// world-level index that points at it is dropped. Nothing is deleted, because there is no
		/// live entity.
		/// </summary>
		public void ReleaseOfflineCharacter(EntityStorage entity)
		{
			// With a null storage both lookups give null, so a null entity ends in the error log
			// below rather than an exception.
			var ac = entity?.GetComponent<ACCharacter>();
			var acc = entity?.GetComponent<ACAccount>();
			if (ac != null && acc != null)
			{
				var characterCluster = ClusterCharacter.Create(world.EntityWorld, acc.CharacterId, entity);
				// The released map is created lazily. The first release in a world allocates it.
				if (world.ReleasedCharacterMap == null)
				{
					world.ReleasedCharacterMap = new Dictionary<string, ClusterCharacter>();
				}
				// A repeated release of the same character overwrites the earlier snapshot under
				// the cluster's Id rather than failing.
				world.ReleasedCharacterMap[characterCluster.Id] = characterCluster;
				world.CharacterIdEntityUniqueIdMap.Remove(characterCluster.Id);
				world.EntitiesOffline.Remove(entity.UniqueId);
				EventBus.Broadcast(EventBusEvent.CHARACTER_LEAVES_WORLD, entity.UniqueId);
				return;
			}
			if (log.IsErrorEnabled) log.ErrorFormat("failed to release character {0}, missing ACCharacter or ACAccount", entity);
		}

		/// <summary>
		/// Online counterpart of ReleaseOfflineCharacter. It takes the same snapshot and index
		/// removals, but it also deletes the live entity through DeleteEntity, which first destroys
		/// its item containers and items.
		/// </summary>
		public void ReleaseOnlineCharacter(Entity entity)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			var acc = entity?.GetComponent<ACAccount>();
			if (ac != null && acc != null)
			{
				var characterCluster = ClusterCharacter.Create(world.EntityWorld, acc.CharacterId, entity);
				if (world.ReleasedCharacterMap == null)
				{
					world.ReleasedCharacterMap = new Dictionary<string, ClusterCharacter>();
				}
				world.ReleasedCharacterMap[characterCluster.Id] = characterCluster;
				world.CharacterIdEntityUniqueIdMap.Remove(characterCluster.Id);
				world.EntitiesOffline.Remove(entity.UniqueId);
				// Deletion comes before the broadcast, so listeners of CHARACTER_LEAVES_WORLD are
				// notified after the entity has already been asked to delete. The unique id sent
				// is the one read from the same entity object.
				DeleteEntity(entity);
				EventBus.Broadcast(EventBusEvent.CHARACTER_LEAVES_WORLD, entity.UniqueId);
				return;
			}
			if (log.IsErrorEnabled) log.ErrorFormat("failed to release character {0}, missing ACCharacter or ACAccount", entity);
		}

		/// <summary>
		/// Returns 0 for a null phase without touching the map. Otherwise it returns whatever
		/// MapHelper.SpawnPhase reports for this map and world.
		/// </summary>
		public int TryToSpawnPhase(string phase)
		{
			if (log.IsInfoEnabled) log.InfoFormat("try to spawn phase {0}", phase);
			if (phase == null) return 0;
			return MapHelper.SpawnPhase(this.map, this.world, phase, true);
		}

		public void Chat(int dimension, string text)
		{
			if (log.IsInfoEnabled) log.InfoFormat("chat <{1}>: {0}", text, dimension);
			// Dimension 0 is treated as the shared world here: text goes out as global chat on the
			// EventBus. Any other dimension turns into a system message event limited to that
			// dimension.
			if (dimension == 0)
			{
				EventBus.Broadcast(EventBusEvent.SEND_GLOBAL_CHAT, text);
			}
			else
			{
				SystemMsgToDimension(dimension, text);
			}
		}

		public void SetDimension(Entity entity, int dimension)
		{
			if (log.IsInfoEnabled) log.InfoFormat("phase {0} into dimension  {1}", entity, dimension);
			VisibilityHelper.SetDimension(entity, dimension);
		}

		public int GetDimension(Entity entity)
		{
			return SelleMex.Game.Helpers.VisibilityHelper.GetDimension(entity);
		}

		/// <summary>
		/// Returns the smallest positive dimension that no visited entity carries in its
		/// ACDimension. Example: if the used set is {1, 2, 4}, the loop tests 1 and 2, stops at 3
		/// and returns 3. With no dimensional entities it returns 1. Dimension 0 is never returned,
		/// because the loop starts at 1 and dimensions of 0 or less are not collected.
		/// </summary>
		public int FindFreeDimension()
		{
			var usedDimensions = new HashSet<int>();
			world.VisitEntities(true, true,
				(isOnline, entityUid, components) =>
				{
					// The callback receives raw component lists rather than entities, so
					// ACDimension is found by a type test. Entities without it contribute nothing.
					var acdim = components.FirstOrDefault(it => (it is ACDimension)) as ACDimension;
					if (acdim != null && acdim.Dimension > 0)
					{
						usedDimensions.Add(acdim.Dimension);
					}
				
					// The callback returns false on every visit.
					return false;
				}	
			);
			int dim = 1;
			while(usedDimensions.Contains(dim))
			{
				++dim;
			}
			return dim;
		}

		/// <summary>
		/// A stop event is matched to a playing sound by name, context and position fields on the
		/// client side. Without a positive radius, LocalEventInterestRadius keeps its default
		/// instead of being set.
		/// </summary>
		public void SoundStopAt(int dimension, string name, Vec2 position, int context, float radius)
		{
			var ev = new GameEvent
			{
				Type = GameEvent.GameEventType.SOUND_STOP,
				Position = position,
				LocalEventPostion = position,
				Name = name,
				Context = context,
				OnlyDeliverToDimension = dimension
			};
			// Radii of zero or less leave the interest radius untouched. SoundPlayAt, by contrast,
			// always passes its radius to InterestRange.
			if (radius > 0.0f)
			{
				ev.LocalEventInterestRadius = radius;
			}
			gameEvent.Events.Add(ev);
		}

		public void SoundPlayAt(int dimension, string name, Vec2 position, int context, float radius)
		{
			var ev = new GameEvent
			{
				Type = GameEvent.GameEventType.SOUND_PLAY,
				Position = position,
				LocalEventPostion = position,
				Name = name,
				Context = context,
				OnlyDeliverToDimension = dimension
			};
			ev.InterestRange(radius);
			gameEvent.Events.Add(ev);
		}

		/// <summary>
		/// Applies damage to an entity, through ACCharacter, through ACHealth, or through both.
		/// When a causing entity is given, the amount is first scaled by that entity's damage
		/// modifiers (EffectiveDamage). Characters carrying a NEGATE effect can have the hit
		/// absorbed by a skill callback instead.
		/// </summary>
		public void Damage(Entity e, float amount, Entity applyBuffsFromCausingEntity, DamageType type, int causingSkillDefinitionId)
		{
			if (applyBuffsFromCausingEntity != null)
			{
				// Scaling happens once, before either component is touched, so both damage paths
				// receive the same scaled amount.
				amount = this.EffectiveDamage(applyBuffsFromCausingEntity, amount, type);
			}
			
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (e != null)
				{
					if (ac.Effects != null && ac.Effects.Contains_NEGATE)
					{
						if (log.IsInfoEnabled) log.InfoFormat("negate damge {0}", e);

						var effects = new List<Effect>();

						// One NEGATE effect is removed per hit. The removed effect is collected
						// into the list so that its callback and skill instance can be read.
						if (ASCharacterEffects.RemoveEffects(this.world, e, ac, EffectType.NEGATE, 1, this.gameEvent, effects) > 0)
						{
							if (!string.IsNullOrEmpty(effects[0].OnTriggered))
							{
								// The early return happens only when the consumed effect has both
								// a callback name and a skill instance id above 0. The return
								// happens even if that instance is no longer found. Otherwise the
								// effect is still consumed and execution continues to the damage
								// below.
								if (effects[0].SkillInstanceId > 0)
								{
									var skillInstance = world.SkillInstances.FindById(effects[0].SkillInstanceId);
									if (skillInstance != null)
									{
										// The skill callback can read the attacker from the
										// "negated_entity" context value. It runs at the damaged
										// entity's position, with the damaged entity as its target
										// entity.
										skillInstance.Context.Set("negated_entity", Value.Entity(applyBuffsFromCausingEntity));
										this.world.SkillSystem.ExecuteSkillFunction(skillInstance, effects[0].OnTriggered, PositionHelper.GetPosition(e), e, null);
									}
									
									return;
								}
							}
						}
					}
				}
				
				// The source unique id becomes 0 when no causing entity is given. The helper
				// receives the type and skill definition id for its own handling.
				SkillHelpers.DoDamageToCharacter(this.world, e, ac, amount, this.gameEvent, applyBuffsFromCausingEntity != null ? applyBuffsFromCausingEntity.UniqueId : 0, type, causingSkillDefinitionId);
			}
			
			// This check is separate from the character check. An entity with both ACCharacter and
			// ACHealth takes the amount through both paths.
			var ah = e.GetComponent<ACHealth>();
			if (ah != null)
			{
				SkillHelpers.DoDamageToHealth(this.world, e, ah, amount, this.gameEvent, applyBuffsFromCausingEntity != null ? applyBuffsFromCausingEntity.UniqueId : 0);
			}
		}

		/// <summary>
		/// Mirrors Damage without the NEGATE handling. The amount is scaled by the causing entity's
		/// heal modifiers, then sent to the character path, the health path, or both.
		/// </summary>
		public void Heal(Entity e, float amount, Entity applyBuffsFromCausingEntity)
		{
			if (applyBuffsFromCausingEntity != null)
			{
				amount = this.EffectiveHeal(applyBuffsFromCausingEntity, amount);
			}
			
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				SkillHelpers.DoHealToCharacter(this.world, e, ac, amount, this.gameEvent, applyBuffsFromCausingEntity != null ? applyBuffsFromCausingEntity.UniqueId : 0);
			}
			
			var ah = e.GetComponent<ACHealth>();
			if (ah != null)
			{
				SkillHelpers.DoHealToHealth(this.world, e, ah, amount, this.gameEvent, applyBuffsFromCausingEntity != null ? applyBuffsFromCausingEntity.UniqueId : 0);
			}
		}

		/// <summary>
		/// Only characters receive energy. Entities with only ACHealth are ignored, and the causing
		/// entity is consulted only after the target is known to be a character.
		/// </summary>
		public void Energy(Entity e, float amount, Entity applyBuffsFromCausingEntity)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (applyBuffsFromCausingEntity != null)
				{
					amount = this.EffectiveEnergy(applyBuffsFromCausingEntity, amount);
				}
				
				SkillHelpers.DoEnergyToCharacter(this.world, e, ac, amount, this.gameEvent);
			}
		}

		/// <summary>
		/// Returns the amount unchanged whether or not the causing entity is a character. The two
		/// branches differ only in which log line they write.
		/// </summary>
		public float EffectiveEnergy(Entity causingEntity, float amount)
		{
			var causingChar = causingEntity.GetComponent<ACCharacter>();
			if (causingChar != null)
			{
				float output = amount;
                if (log.IsDebugEnabled) log.DebugFormat("effective heal for {0} : {1} -> {2}", causingEntity, amount, output);
                return output;
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("no character found so effective energy is unmodified energy {0}", amount);
				return amount;
			}
		}

		/// <summary>
		/// Spawns a projectile or ray entity from a template and sets up its flight. The flight is
		/// clipped to range and, optionally, to the first static obstacle. The projectile and skill
		/// instance ids are stored for the projectile system to act on later. source and
		/// skillInstance are dereferenced without checks, so both must be non-null.
		/// </summary>
		public Entity SpawnProjectile(int dimension, bool isRay, float radius, string asset, Vec2 src, Vec2 dst, float velocity, float range, Entity source, string onHit, SkillInstance skillInstance, int entityHitCount)
		{
			Counter.CounterGroupGame.EntitySpawns.Increment();
			
			// The velocity vector takes its direction from src to dst and its length from
			// velocity. It is computed from the original dst, before the zero-distance adjustment
			// below.
			var realVelocity = Vec2.FromTo(src, dst).Normalize * velocity;
			string template = isRay ? "ProjectileRay" : "Projectile";
			var e = world.EntityFactory.CreateFromTemplate(world.EntityWorld, template, src, realVelocity, source);
			VisibilityHelper.SetDimension(e, dimension);

			var dist = src.DistTo(dst);
			// The flight length is the shorter of range and the aim distance. Example: aiming 10
			// units away with range 6 gives maxDist 6.
			var maxDist = Math.Min(range, dist);
			// When the balancing flag is on, a sphere of the projectile's radius is cast against
			// high static geometry in the projectile's dimension. A hit shortens the flight to the
			// collision point. Example: a wall at distance 4 turns maxDist 6 into 4.
			if (balancing.LimitProjectilesByStaticCollisionOnSpawn)
			{
				var ds = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();
				FarseerHelper.RayCastHitInfo hitInfo = default(FarseerHelper.RayCastHitInfo);
				bool coll = ds.SphereCast(dimension, src, dst, radius, source, CollisionCategories.StaticsHigh, ref hitInfo);
				if (coll)
				{
					var distColl = src.DistTo(hitInfo.Position);
					maxDist = UnityEngine.Mathf.Min(maxDist, distColl);
				}
			}
					
			double timeEnd = 0.0;
			
			// For a zero-length aim, dst is moved 1e-5 along y so that the later FromTo has a
			// defined direction. maxDist was already taken as 0 in that case.
			if (dist <= float.Epsilon)
			{
				dist = 1e-5f;
				dst = src + new Vec2(0.0f, dist);
			}
			
			// Flight time is distance over speed. Example: maxDist 6 at velocity 3 gives timeEnd 2
			// seconds after now. A velocity of 0 or less leaves timeEnd 0, so TimeEnd equals the
			// spawn time.
			if (velocity > 0)
			{
				timeEnd = maxDist / velocity;
			}

			// The template must provide ACProjectile, because the result is used without a null
			// check.
			var acpj = e.GetComponent<ACProjectile>();
			acpj.ExplosionEffect = null;
			acpj.OnHit = onHit;
			acpj.SkillInstanceId = skillInstance.Id;
			acpj.Start = src;
			// The end point is src plus FromTo(src, dst, maxDist). It is built from maxDist, so
			// the static-collision clipping above is reflected here.
			acpj.End = src + Vec2.FromTo(src, dst, maxDist);
			acpj.TimeStart = world.Clock.Time;
			acpj.TimeEnd = world.Clock.Time + timeEnd;
			acpj.Asset = asset;
			acpj.EntityHitsLeft = entityHitCount;
			acpj.SourceEntityUniqueId = source.UniqueId;
			// The runtime entity Id is stored next to the unique id of the source.
			acpj.tmpSourceEntityId = source.Id;
			
			// Only templates that include ACRay get this block. Width is the diameter, so a radius
			// of 0.5 gives width 1.
			var acray = e.GetComponent<ACRay>();
			if (acray != null)
			{
				acray.Range = maxDist;
				acray.Width = radius * 2.0f;
			}

			if (log.IsInfoEnabled) log.InfoFormat("shoot projectile from {0} to {1} asset {2}", acpj.Start, acpj.End, acpj.Asset);

			return e;
		}

		/// <summary>
		/// Applies a SNARE effect with the given factor until now plus time, then announces it with
		/// a SLOW event in the entity's dimension. A factor of exactly 0, dead characters and
		/// active CC immunity all make it a no-op.
		/// </summary>
		public void Slow(Entity e, float factor, float time, SkillInstance skillInstance)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null && factor != 0.0f && !ac.IsDead && !ac.IsCCImmunityActive)
			{
				if (log.IsDebugEnabled) log.InfoFormat("slow");
				var timeWithDetAbs = time;
				ASCharacterEffects.AddEffect(this.world, e, ac, EffectType.SNARE, world.Clock.Time + timeWithDetAbs, factor, skillInstance, null, this.gameEvent, false, 0);
				gameEvent.Events.Add(new GameEvent
				{
					Type = GameEvent.GameEventType.SLOW,
					SlowFactor = factor,
					SlowTime = timeWithDetAbs,
					EntityId = e.Id,
					LocalEventPostion = PositionHelper.GetPosition(e)
				}.Dimension(e));
				// Being slowed goes through TryToBreakInvisibility after the effect and event are
				// queued. Stun, push, teleport and the effect-removal methods make the same call.
				ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
			}
		}
		
		/// <summary>
		/// Returns true only when a dead character without the CanNoBeResurrected flag was handed
		/// to ASCharacterRegs.Resurrect. Living characters, non-characters and flagged characters
		/// return false.
		/// </summary>
		public bool Resurrect(Entity e)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (ac.IsDead)
				{
					if (!ac.CanNoBeResurrected)
					{
						if (log.IsInfoEnabled) log.InfoFormat("resurrect character id {0}", e.Id);
						this.regs.Resurrect(this.world.EntityWorld, e, ac, this.world);
						ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Unlike Resurrect and Gank, this does not require the character to be dead. It respawns
		/// the character, losing items only if balancing.LoseItemsOnRecall is set, and announces a
		/// RECALL event in its dimension.
		/// </summary>
		public bool Recall(Entity e)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (!ac.CanNoBeRecalled)
				{
					if (log.IsInfoEnabled) log.InfoFormat("recall character id {0}", e.Id);
					this.world.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>().Respawn(e, ac, this.world, balancing.LoseItemsOnRecall, true, false);
					gameEvent.AddEntityCentered(GameEvent.GameEventType.RECALL, e).Dimension(e);
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// A gank respawns a knocked-out character, at most MaxGankCountWhileKo times, counted by
		/// GankCountWhileKo. Example with a maximum of 2: counts 0 and 1 pass and become 1 and 2,
		/// and a third call sees 2 and returns false.
		/// </summary>
		public bool Gank(Entity e)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (ac.IsDead)
				{
					if (!ac.CanNoBeGanked && ac.GankCountWhileKo < this.balancing.MaxGankCountWhileKo)
					{
						if (log.IsInfoEnabled) log.InfoFormat("gank character id {0}", e.Id);
						// The respawn flags differ from Recall's: the first boolean is false here
						// and true there. Item loss follows LoseItemsOnGank.
						this.world.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>().Respawn(e, ac, this.world, balancing.LoseItemsOnGank, false, false);
						// The counter rises only after a successful respawn, so refused ganks do
						// not use up the allowance.
						ac.GankCountWhileKo++;
						gameEvent.AddEntityCentered(GameEvent.GameEventType.GANK, e).Dimension(e);
						return true;
					}
				}
			}
			
			return false;
		}

		/// <summary>
		/// Adds an INVUL effect lasting time seconds to a living character and announces it. Unlike
		/// Stun and Slow, it ignores CC immunity and does not call TryToBreakInvisibility. A time
		/// of zero or less does nothing.
		/// </summary>
		public void Invulnerable(Entity e, float time, SkillInstance skillInstance)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (time > 0.0f)
				{
					if (!ac.IsDead)
					{
						if (log.IsInfoEnabled) log.InfoFormat("invul on character id {0}", e.Id);
						ASCharacterEffects.AddEffect(this.world, e, ac, EffectType.INVUL, this.world.Clock.Time + time, 0.0f, skillInstance, null, this.gameEvent, false);
						gameEvent.Events.Add(new GameEvent
						{
							Type = GameEvent.GameEventType.INVULNERABLE,
							EntityId = e.Id,
							InvulnerableTime = time,
							LocalEventPostion = PositionHelper.GetPosition(e)
						}.Dimension(e));
					}
				}
			}
		}

		/// <summary>
		/// Moves a character by direction, stopping early at the first hard collision along the
		/// way. Characters without an ACFarseer collider are left where they are.
		/// </summary>
		public void Push(Entity e, Vec2 direction, bool ignoreSkillsCanNotMoveThisFlag, int dimension)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				Vec2 posA = PositionHelper.GetPosition(e);
				Vec2 posB = posA + direction;
				var farseer = e.GetComponent<ACFarseer>();
				if (farseer != null)
				{
					var hitInfo = default(FarseerHelper.RayCastHitInfo);
					// The swept sphere is the collider radius plus PullPushSphereRadiusAdd. It is
					// cast in the entity's own dimension against CharacterCollidesWithHard, so the
					// pushed body stops at the hit position rather than passing into the obstacle.
					bool collided = this.fs.SphereCast(VisibilityHelper.GetDimension(e), posA, posB, farseer.Radius + this.balancing.PullPushSphereRadiusAdd, e, CollisionCategories.CharacterCollidesWithHard, ref hitInfo);
					Vec2 pos = posB;
					if (collided)
					{
						pos = hitInfo.Position;
					}

					// The teleport helper gets the caller's ignore flag. This lets a push move
					// entities whose skills would otherwise forbid movement.
					PositionHelper.TeleportToPosition(e, pos, this.world.TicksSinceLastRestart, this.fs, true, false, ignoreSkillsCanNotMoveThisFlag);
					ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
					if (log.IsInfoEnabled) log.InfoFormat("push {0} direction {1} to {2}", e, direction, pos);
				}
			}
		}

		public void DeterminationInc(Entity e, float inc)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				// Adds directly to the current value with no clamping here. A negative inc lowers
				// it.
				ac.DeterminationCurrent += inc;
			}
		}
		
		public void DeterminationImmunityInc(Entity e, float inc)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				// Adds inc straight to the stored until value. DeterminationImmunitySet, in
				// contrast, hands the current clock time and a duration to
				// ASCharacterRegs.ForceDeterminationImmunity.
				ac.DeterminationImmunityUntil += inc;
			}
		}

		public void DeterminationImmunitySet(Entity e, float seconds)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				ASCharacterRegs.ForceDeterminationImmunity(e, ac, world.Clock.Time, seconds);
			}
		}
		
		/// <summary>
		/// Stuns a living, non-immune character for a positive time. It adds a STUN effect ending
		/// at now plus time, queues a STUN event with that duration in the entity's dimension, then
		/// calls TryToBreakInvisibility.
		/// </summary>
		public void Stun(Entity e, float time, SkillInstance skillInstance)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (time > 0.0f)
				{
					if (!ac.IsDead)
					{
						if (!ac.IsCCImmunityActive)
						{
							if (log.IsInfoEnabled) log.InfoFormat("stun on character id {0}", e.Id);
							var timeWithDetAbs = time;
							ASCharacterEffects.AddEffect(this.world, e, ac, EffectType.STUN, world.Clock.Time + timeWithDetAbs, 0.0f, skillInstance, null, this.gameEvent, false);
							gameEvent.Events.Add(new GameEvent
							{
								Type = GameEvent.GameEventType.STUN,
								EntityId = e.Id,
								Duration = time,
								LocalEventPostion = PositionHelper.GetPosition(e)
							}.Dimension(e));
							ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The five crowd-control effect types that AddEffect refuses while a character's CC
		/// immunity is active. Every other type passes regardless of immunity.
		/// </summary>
		private bool IsEffectAffectedByDetermination(EffectType effect)
		{
			return (
				effect == EffectType.STUN || 
				effect == EffectType.SNARE || 
				effect == EffectType.MEZZ || 
				effect == EffectType.ROOT ||
				effect == EffectType.POWERBLOCK
			);
		}

		/// <summary>
		/// Generic effect entry point. A duration that fails IsSaneFloat is logged and dropped. The
		/// effect expires at now plus duration. Dead characters are not excluded here.
		/// </summary>
		public void AddEffect(Entity e, EffectType effect, float factor, float duration, SkillInstance skillInstance, string onTriggered, bool endsOnCast, int param)
		{
			if (IsSaneFloat(duration))
			{
				var ac = e.GetComponent<ACCharacter>();
				if (ac != null)
				{
					// Blocked effects are dropped without a log line or return value, so the
					// caller cannot tell that the effect was refused.
					if (this.IsEffectAffectedByDetermination(effect) && ac.IsCCImmunityActive)
					{

					}
					else
					{
						var timeWithDetAbs = duration;
						if (log.IsInfoEnabled) log.InfoFormat("add effect {0} to {1} factor {2} duration {3}", effect, e, factor, timeWithDetAbs);
						ASCharacterEffects.AddEffect(this.world, e, ac, effect, world.Clock.Time + timeWithDetAbs, factor, skillInstance, onTriggered, this.gameEvent, endsOnCast, param);
					}
				}
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("insane float in AddEffect {0}: {1}", effect, duration);
			}
		}

		/// <summary>
		/// Returns how many effects ASCharacterEffects removed, at most count by its own rules.
		/// Non-characters give 0. TryToBreakInvisibility runs after every call on a character, even
		/// when nothing was removed.
		/// </summary>
		public int RemoveEffects(Entity e, EffectType effect, int count)
		{
			var ac = e.GetComponent<ACCharacter>();
			int removedCount = 0;
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("remove effects {0} from {1} count {2}", effect, e, count);
				removedCount = ASCharacterEffects.RemoveEffects(world, e, ac, effect, count, this.gameEvent);
				ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
			}
			return removedCount;
		}

		/// <summary>
		/// The debug shapes carry no dimension or delivery restriction. They are located only by
		/// LocalEventPostion.
		/// </summary>
		public void DebugSphere(Vec2 pos, float radius, float r, float g, float b, float a)
		{
			gameEvent.Events.Add(new GameEvent
			{
				Type = GameEvent.GameEventType.DEBUG_SPHERE,
				Position = pos,
				Radius = radius,
				Color = new Col4(r, g, b, a),
				LocalEventPostion = pos
			});
		}

		public void DebugLine(Vec2 pos0, Vec2 pos1, float r, float g, float b, float a)
		{
			gameEvent.Events.Add(new GameEvent
			{
				Type = GameEvent.GameEventType.DEBUG_LINE,
				Position = pos0,
				Position2 = pos1,
				Color = new Col4(r, g, b, a),
				LocalEventPostion = pos0
			});
		}

		/// <summary>
		/// The cube reuses Position2 to carry its size rather than a second point.
		/// </summary>
		public void DebugCube(Vec2 pos, Vec2 size, float r, float g, float b, float a)
		{
			gameEvent.Events.Add(new GameEvent
			{
				Type = GameEvent.GameEventType.DEBUG_CUBE,
				Position = pos, 
				Position2 = size,
				Color = new Col4(r, g, b, a),
				LocalEventPostion = pos
			});
		}

		/// <summary>
		/// Creates an entity from the "Ticker" template and fills its ACTicker. The ticker carries
		/// no runtime entity: the target is kept by unique id, and the skill by instance id. The
		/// template must provide ACTicker, and skillInstance must be non-null.
		/// </summary>
		public Entity SpawnTicker(SkillInstance skillInstance, Vec2 target_pos, long target_entity_uid, int ticks, float timeout, string callback)
		{
			Counter.CounterGroupGame.EntitySpawns.Increment();
			
			var e = this.world.EntityFactory.CreateFromTemplate(this.world.EntityWorld, "Ticker");
			var ac = e.GetComponent<ACTicker>();
			ac.TargetPosition = target_pos;
			ac.TargetEntityUniqueId = target_entity_uid;
			ac.Ticks = ticks;
			ac.Timeout = timeout;
			ac.Callback = callback;
			ac.SkillInstanceId = skillInstance.Id;
			if (log.IsInfoEnabled) log.InfoFormat("spawn ticker at {0}", target_pos);
			return e;
		}

		/// <summary>
		/// Passes the heal as both base values of a BaseInfo to CalculateDamageHealOutput, together
		/// with the causing character's HealDoneIncByEffect and HealDoneDecByEffect. A causing
		/// entity without ACCharacter leaves the value unscaled.
		/// </summary>
		public float EffectiveHeal(Entity causingEntity, float heal)
		{
			var causingChar = causingEntity.GetComponent<ACCharacter>();
			if (causingChar != null)
			{
				float output = GameMathHelper.CalculateDamageHealOutput(new GameMathHelper.BaseInfo(heal, heal, 0f, 0), 0, 0, causingChar.HealDoneIncByEffect, causingChar.HealDoneDecByEffect);
                if (log.IsDebugEnabled) log.DebugFormat("effective heal for {0} : {1} -> {2}", causingEntity, heal, output);
                return output;
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("no character found so effective heal is unmodified damage {0}", heal);
				return heal;
			}
		}
		
		/// <summary>
		/// Same calculation as EffectiveHeal, using the DamageDone modifiers instead. The type
		/// argument is not passed into the calculation.
		/// </summary>
		public float EffectiveDamage(Entity causingEntity, float dmg, DamageType type)
		{
			var causingChar = causingEntity.GetComponent<ACCharacter>();
			if (causingChar != null)
			{
				float output = GameMathHelper.CalculateDamageHealOutput(new GameMathHelper.BaseInfo(dmg, dmg, 0f, 0), 0, 0, causingChar.DamageDoneIncByEffect, causingChar.DamageDoneDecByEffect);
                if (log.IsDebugEnabled) log.DebugFormat("effective damage for {0} : {1} -> {2}", causingEntity, dmg, output);
                return output;
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("no character found so effective dmg is unmodified damage {0}", dmg);
				return dmg;
			}
		}

		/// <summary>
		/// Moves an entity only when the squared distance exceeds float.Epsilon, so a teleport onto
		/// the current position sends nothing. Entities whose physics body is static are never
		/// moved.
		/// </summary>
		public void Teleport(Entity e, Vec2 pos, bool ignoreSkillsCanNotMoveThisFlag)
		{
			var posTo = pos;
			var posFrom = PositionHelper.GetPosition(e);
			var sqDist = posTo.SqDistTo(posFrom);
			if (sqDist > float.Epsilon)
			{
				if (PositionHelper.IsFarseerStatic(e))
				{
					return;
				}
				PositionHelper.TeleportToPosition(e, pos, this.world.TicksSinceLastRestart, this.fs, true, false, ignoreSkillsCanNotMoveThisFlag);
				if (log.IsDebugEnabled) log.DebugFormat("teleport {0} to {1}", e, posTo);
				// The character component is looked up inline, so non-character entities also
				// reach TryToBreakInvisibility, with a null component.
				ASCharacterEffects.TryToBreakInvisibility(world, e, e.GetComponent<ACCharacter>(), gameEvent);
			}
		}

		/// <summary>
		/// Writes a public field of a named component on an entity by reflection. The component
		/// name goes through the cached _getComponent lookup. The value is converted for the common
		/// script-to-field mismatches: a float or double into int truncates toward zero, so 3.9
		/// becomes 3; a double into float narrows; a string into int, float or double is parsed, so
		/// "7" becomes 7. Any other combination is handed to SetValue unchanged. A null entity does
		/// nothing.
		/// </summary>
		public void SetEntityValue(Entity entity, string component, string key, object val)
		{
			if (entity != null)
			{
				var comp = _getComponent(entity, component);
				var compType = comp.a;
				var compInstance = comp.b;
				
				// A name that resolves to a type the entity lacks yields a null instance. Writing
				// is then refused with an error log instead of throwing.
				if (comp.b == null)
				{
					if (log.IsErrorEnabled) log.ErrorFormat("cant set value {0} on {1}: no component {2}", key, entity, component);
					return;
				}
	
				// GetField finds public fields only. Properties are not writable through this
				// method, although GetEntityValue can read them.
				var fi = compType.GetField(key);
				var toType = fi.FieldType;
				var fromType = val.GetType();
				if (toType == typeof(int))
				{
					if (fromType == typeof(float)) val = (int)((float)val);
					if (fromType == typeof(double)) val = (int)((double)val);
					if (fromType == typeof(string)) val = int.Parse((string)val);
				}
				else if (toType == typeof(float))
				{
					if (fromType == typeof(double)) val = (float)((double)val);
					if (fromType == typeof(string)) val = float.Parse((string)val);
				}
				else if (toType == typeof(double))
				{
					if (fromType == typeof(string)) val = double.Parse((string)val);
				}
				fi.SetValue(compInstance, val);
			}
		}

		/// <summary>
		/// Shared by every instance, because it is static. Each key is the component type name
		/// passed in, and each value pairs the resolved Type with a delegate that calls the closed
		/// generic GetComponent&lt;T&gt; through reflection.
		/// </summary>
		private static Dictionary<string, UKTuple<Type, System.Func<Entity, IComponent>>> _getComponentCallCache = new Dictionary<string, UKTuple<Type, Func<Entity, IComponent>>>();

		/// <summary>
		/// Resolves a component type name and fetches that component from the entity. The
		/// reflection work is done once per name, and each later call only invokes the cached
		/// delegate. If the type cannot be found, Type.GetType returns null and MakeGenericMethod
		/// throws. Nothing is cached for that name, so the lookup is retried on the next call.
		/// </summary>
		private UKTuple<Type, IComponent> _getComponent(Entity entity, string component)
		{
			if (!_getComponentCallCache.ContainsKey(component))
			{
				// The name is resolved in the SelleMex assembly, so it needs the
				// namespace-qualified type name.
				var compType = Type.GetType(component + ",SelleMex");
				// The generic method is taken from the runtime type of the first entity seen for
				// this name, and reused for all later entities.
				var getComponent = entity.GetType().GetMethodExt("GetComponent", BindingFlags.Public | BindingFlags.Instance);
				var getComponentGeneric = getComponent.MakeGenericMethod(compType);
				var block = new UKTuple<Type, Func<Entity, IComponent>>(compType, (e) => {
					return getComponentGeneric.Invoke(e, new object[] { }) as IComponent;
				});
				_getComponentCallCache[component] = block;
			}
            var cachedCall = _getComponentCallCache[component];
			// Returns the resolved type even when the entity lacks the component. In that case the
			// second element is null.
			return new UKTuple<Type, IComponent>(cachedCall.a, cachedCall.b(entity));
		}

		/// <summary>
		/// Reads a named public field, or failing that a public property, of a named component. It
		/// returns null for a null entity or an unknown member. Any exception becomes null plus a
		/// warning; that includes an unknown type, or a missing component whose instance member is
		/// read from null.
		/// </summary>
		public object GetEntityValue(Entity entity, string component, string key)
		{
			if (entity != null)
			{
				try
				{
					var comp = _getComponent(entity, component);
					var compType = comp.a;
					var compInstance = comp.b;
	
					var fi = compType.GetField(key);
					if (fi != null)
					{
						return fi.GetValue(compInstance);
					}
					else
					{
						var pi = compType.GetProperty(key);
						if (pi != null)
						{
							return pi.GetValue(compInstance, null);
						}
						else
						{
							return null;
						}
					}
				}
				catch (Exception ex)
				{
					if (log.IsWarnEnabled) log.WarnFormat("get entity value failed: {0}.{1}.{2} -> {3}", entity, component, key, ex.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Same field-then-property lookup as GetEntityValue, but on ItemContainer itself, with no
		/// component resolution. Failures are logged and turned into null.
		/// </summary>
		public object GetItemContainerValue(ItemContainer itemContainer, string key)
		{
			if (itemContainer != null)
			{
				try
				{
					var compType = typeof(ItemContainer);
	
					var fi = compType.GetField(key);
					if (fi != null)
					{
						return fi.GetValue(itemContainer);
					}
					else
					{
						var pi = compType.GetProperty(key);
						if (pi != null)
						{
							return pi.GetValue(itemContainer, null);
						}
						else
						{
							return null;
						}
					}
				}
				catch (Exception ex)
				{
					if (log.IsWarnEnabled) log.WarnFormat("get entity value failed: {0}.{1} -> {2}", itemContainer, key, ex.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Same conversions as SetEntityValue, applied to a public ItemContainer field. There is no
		/// try/catch here, so an unknown key or an unparsable string propagates as an exception to
		/// the caller.
		/// </summary>
		public void SetItemContainerValue(ItemContainer itemContainer, string key, object val)
		{
			if (itemContainer != null)
			{
				{
					var fi = typeof(ItemContainer).GetField(key);
					var toType = fi.FieldType;
					var fromType = val.GetType();
					if (toType == typeof(int))
					{
						if (fromType == typeof(float)) val = (int)((float)val);
						if (fromType == typeof(double)) val = (int)((double)val);
						if (fromType == typeof(string)) val = int.Parse((string)val);
					}
					else if (toType == typeof(float))
					{
						if (fromType == typeof(double)) val = (float)((double)val);
						if (fromType == typeof(string)) val = float.Parse((string)val);
					}
					else if (toType == typeof(double))
					{
						if (fromType == typeof(string)) val = double.Parse((string)val);
					}
					fi.SetValue(itemContainer, val);
				}
			}
		}

		/// <summary>
		/// A null entity gives Vec2.Zero and a warning. Callers cannot tell a missing entity from
		/// one standing at the origin.
		/// </summary>
		public Vec2 GetPosition(Entity e)
		{
			if (e != null)
			{
				return PositionHelper.GetPosition(e);
			}
			if (log.IsWarnEnabled) log.WarnFormat("failed to get position on nil entity");
			return Vec2.Zero;
		}

		public float GetRadius(Entity entity)
		{
			if (entity != null)
			{
				return PositionHelper.GetRadius(entity);
			}
			if (log.IsWarnEnabled) log.WarnFormat("failed to get radius on nil entity");
			return 0.0f;
		}

		/// <summary>
		/// Sends a one-shot visual effect event to clients in the given dimension. No entity is
		/// created. EntityId is 0 when no entity is attached.
		/// </summary>
		public void ShowVfx(int dimension, string asset, Vec2 pos0, float size0, Vec2 pos1, float size1, float duration, bool boolean, Entity entity)
		{
			gameEvent.Events.Add(new GameEvent
			{
				Type = GameEvent.GameEventType.VFX,
				Position = pos0,
				Size0 = size0,
				Position2 = pos1,
				Size1 = size1,
				Asset = asset,
				Duration = duration,
				LocalEventPostion = pos0,
				Bool = boolean,
				EntityId = entity != null ? entity.Id : 0,
				OnlyDeliverToDimension = dimension
			});
		}

		/// <summary>
		/// Unlike ShowVfx, this creates a persistent entity. It has a position (radius size0), a
		/// static asset and a static spatial-grid entry. No ACLifetime is added, so it stays until
		/// deleted or until AttachLifetime gives it one.
		/// </summary>
		public Entity SpawnVfx(int dimension, string asset, Vec2 pos0, float size0, Vec2 pos1, float size1, float duration, bool boolean, Entity entity)
		{
			Counter.CounterGroupGame.EntitySpawns.Increment();
			
			var e = this.world.EntityWorld.CreateEntity();
			VisibilityHelper.SetDimension(e, dimension);
			var acp = new ACPosition()
			{
				Position = pos0,
				Radius = size0
			};
			e.AddComponent(acp);
			e.AddComponent(new ACStatic()
			{
				Asset = asset
			});
			e.AddComponent(new ACSpatialGridStatic());

			if (log.IsInfoEnabled) log.InfoFormat("spawn vfx at {0} with asset {1}", acp, asset);
			return e;
		}

		public bool IsSaneFloat(float f)
		{
			return f.IsSane();
		}
		
		/// <summary>
		/// The target entity is resolved from its unique id now, at scheduling time, and that
		/// result is what the callback later receives. The call is due at the current clock time
		/// plus timeout.
		/// </summary>
		public void InvokeLater(SkillInstance skillInstance, Vec2 target_pos, long target_entity_uid, float timeout, string callback)
		{
			var target_entity = this.world.EntityWorld.EntityManager.GetEntityByUniqueId(target_entity_uid);
			this.world.EntityWorld.SystemManager.GetSystem<ASSkillSystem>().InvokeLater(skillInstance, world.Clock.Time + timeout, callback, target_pos, target_entity);
		}

		/// <summary>
		/// Creates a trigger area that calls enterCallback and leaveCallback and expires through
		/// ACLifetime after timeout. The entity gets no ACPosition and no dimension here, only
		/// ACTrigger's InitialPosition.
		/// </summary>
		public Entity SpawnTrigger(SkillInstance skillInstance, Vec2 pos, float radius, float timeout, string enterCallback, string leaveCallback)
		{
			Counter.CounterGroupGame.EntitySpawns.Increment();
			
			var e = this.world.EntityWorld.CreateEntity();
			var ac = new ACTrigger
			{
				InitialPosition = pos,
				CallbackEnter = enterCallback,
				CallbackLeave = leaveCallback,
				Radius = radius,
				SkillInstanceId = skillInstance.Id
			};
			e.AddComponent(ac);
			e.AddComponent(new ACLifetime
			{
				TimeLeft = timeout
			});
			e.AddComponent(new ACSpatialGridStatic());
			if (log.IsInfoEnabled) log.InfoFormat("spawn trigger at {0} with timeout {3} callbacks {1} / {2}", pos, enterCallback, leaveCallback, timeout);
			return e;
		}

		/// <summary>
		/// Destroys the entity's item containers and items through ASItems before deleting the
		/// entity. The two releases of online characters and the removal of a container both rely
		/// on this same item cleanup.
		/// </summary>
		public void DeleteEntity(Entity e)
		{
			if (e != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("delete entity {0}", e);
				items.DestroyAllContainerAndItems(e);
				e.Delete();
				
			}
			else
			{
				if (log.IsWarnEnabled) log.Warn("failed to delete null entity");
			}
		}

		/// <summary>
		/// The timeout is stored as TimeLeft. An entity that already has a lifetime has it replaced
		/// rather than extended, with a warning.
		/// </summary>
		public void AttachLifetime(Entity e, float timeout)
		{
			if (log.IsDebugEnabled) log.DebugFormat("add ACLifetime with {0} to {1}", timeout, e);
			var lifetime = e.GetComponent<ACLifetime>();
			if (lifetime == null)
			{
				e.AddComponent(new ACLifetime { TimeLeft = timeout });
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} already has a lifetime -> overwrite with {1}", e, timeout);
				lifetime.TimeLeft = timeout;
			}
		}

		/// <summary>
		/// Sets or replaces the static asset. Visibility is restricted to the given entity's unique
		/// id, or set to 0 when no entity is given. Unlike SetStaticAsset, no STATIC_ASSET event is
		/// queued.
		/// </summary>
		public void AttachStaticAsset(Entity e, string asset, Entity onlyVisibleToEntity)
		{
			if (log.IsDebugEnabled) log.DebugFormat("add ACStatic with {0} to {1}", asset, e);
			var staticAsset = e.GetComponent<ACStatic>();
			if (staticAsset == null)
			{
				e.AddComponent(new ACStatic { Asset = asset, OnlyVisibleToEntityUniqueId = onlyVisibleToEntity != null ? onlyVisibleToEntity.UniqueId : 0 });
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} already has a stati asset -> overwrite with {1}", e, asset);
				staticAsset.Asset = asset;
				staticAsset.OnlyVisibleToEntityUniqueId = onlyVisibleToEntity != null ? onlyVisibleToEntity.UniqueId : 0;
			}
		}

		/// <summary>
		/// Asks ASCharacterCast to stop the channel that belongs to this skill instance.
		/// StopAllOtherChannelings passes the same instance so that the cast system can keep it
		/// while ending the others.
		/// </summary>
		public void StopChanneling(Entity e, SkillInstance skillInstance)
		{
			var ccast = this.world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				ccast.StopChanneling(e, ac, skillInstance);
			}
			else
			{
				if (log.IsErrorEnabled) log.ErrorFormat("failed to stop channeling because {0} is not character", e);
			}
		}
		
		public void StopAllOtherChannelings(Entity e, SkillInstance skillInstance)
		{
			var ccast = this.world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				ccast.StopAllOtherChannelings(e, ac, skillInstance);
			}
			else
			{
				if (log.IsErrorEnabled) log.ErrorFormat("failed to stop channeling because {0} is not character", e);
			}
		}

		/// <summary>
		/// Clears every effect through ASCharacterEffects, then checks invisibility. Non-characters
		/// are ignored silently.
		/// </summary>
		public void RemoveAllEffects(Entity e)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("remove all effects from {0}", e);
				ASCharacterEffects.RemoveAllEffects(this.world, e, ac, this.gameEvent);
				ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
			}
		}

		/// <summary>
		/// Removes the effects tagged with the integer param that AddEffect stored, and returns the
		/// removed count. Non-characters give 0.
		/// </summary>
		public int RemoveEffectsWithParam(Entity e, int param)
		{
			var ac = e.GetComponent<ACCharacter>();
			int removedCount = 0;
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("remove effects from {0} with param {1}", e, param);
				removedCount = ASCharacterEffects.RemoveEffectsWithParam(world, e, ac, param, this.gameEvent);
				ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
			}
			return removedCount;
		}

		public int RemoveEffectsCausedBySkill(Entity e, SkillInstance skillInstance)
		{
			var ac = e.GetComponent<ACCharacter>();
			int removedCount = 0;
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("remove effects from {0} caused by {1}", e, skillInstance);
				removedCount = ASCharacterEffects.RemoveEffectsCausedBySkill(this.world, e, ac, skillInstance, this.gameEvent);
				ASCharacterEffects.TryToBreakInvisibility(world, e, ac, gameEvent);
			}
			return removedCount;
		}

		/// <summary>
		/// The count methods below only read: they return 0 for non-characters and, unlike the
		/// removals, never touch invisibility.
		/// </summary>
		public int CountEffectsWithParam(Entity entity, int param)
		{
			var ac = entity.GetComponent<ACCharacter>();
			int effectCount = 0;
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("count effects on {0} wiht param {1}", entity, param);
				effectCount = ASCharacterEffects.CountEffectsWithParam(world, entity, ac, param);
			}
			return effectCount;
		}

		public int CountEffectsCausedBySkillInstance(Entity e, SkillInstance skillInstance, EffectType effect)
		{
			var ac = e.GetComponent<ACCharacter>();
			int effectCount = 0;
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("count effects on {0} caused by {1} of type {2}", e, skillInstance, effect);
				effectCount = ASCharacterEffects.CountEffectsCausedBySkillInstance(world, e, ac, skillInstance, effect);
			}
			return effectCount;
		}

		public int CountEffects(Entity e, EffectType effect)
		{
			var ac = e.GetComponent<ACCharacter>();
			int effectCount = 0;
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("count effects on {0} of type {1}", e, effect);
				effectCount = ASCharacterEffects.CountEffects(world, e, ac, effect);
			}
			return effectCount;
		}

		public void AnimationSetFullBodyOverrideState(Entity e, string stateName)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (log.IsInfoEnabled) log.InfoFormat("set animation override for {0} to {1}", e, stateName);
				CharacterAnimationHelper.SetFullBodyAnimationOverrideState(e, ac, stateName, this.gameEvent);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to set animation override because {0} is not a character", e);
			}
		}

		/// <summary>
		/// The event is centered on the entity and carries the animation name. No Dimension call is
		/// made on it here.
		/// </summary>
		public void AnimationPlayOnce(Entity e, string animName)
		{
			gameEvent.AddEntityCentered(GameEvent.GameEventType.ONE_SHOT_ANIMATION, e).Name = animName;
		}

		/// <summary>
		/// Both InterruptCastEasy and InterruptCast also broadcast CANCEL_MOVE_ITEM_ACTIONS for the
		/// entity. InterruptSkill does not.
		/// </summary>
		public void InterruptCastEasy(Entity e)
		{
			var ac = e.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().InterruptCastEasy(e, ac, world);
				EventBus.Broadcast(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, e);
			}
		}

		public void InterruptSkill(Entity entity, SkillDefinition skillDef)
		{
			var ac = entity.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().InterruptSkill(entity, ac, world, skillDef);
			}
		}

		public void InterruptCast(Entity entity)
		{
			var ac = entity.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().InterruptCast(entity, ac, world);
				EventBus.Broadcast(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, entity);
			}
		}

		/// <summary>
		/// Experience needs ACExperience, not ACCharacter. Entities without it gain nothing.
		/// </summary>
		public void GainXp(Entity e, ASProgression.XpType type, float xp)
		{
			var ac = e.GetComponent<ACExperience>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASProgression>().GainXp(e, ac, type, xp);
			}
		}

		/// <summary>
		/// The item is detached from the container before it is destroyed.
		/// </summary>
		public void DestroyItem(Item item, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("destroy item {0} in {1}", item, container);
			
			items.RemoveItemFromContainer(container, item);
			items.DestroyItem(item);
		}

		/// <summary>
		/// The item is created first and then placed in the container. The new item is returned
		/// even though the container insertion has no reported result.
		/// </summary>
		public SelleMex.Data.Item.Item CreateItem(ItemDefinition def, int stacks, SelleMex.Data.Item.ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("create item {0} ({1}) in {2}", def, stacks, container);
			
			var item = items.CreateItem(def, stacks);
			items.AddItemIntoContainer(container, item);
			return item;
		}
		
		public int DropOMatItemsIntoContainer(string spawnOMatQuery, int amount, Vec2 position, SelleMex.Data.Item.ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("spawn-o-mat {0} ({1}) into {2}", spawnOMatQuery, position, container);
			return items.DropOMatItemsIntoContainer(spawnOMatQuery, amount, position, container);
		}

		public void NotifyItemUpdate(SelleMex.Data.Item.Item item, SelleMex.Data.Item.ItemContainer holdingContainer)
		{
			items.NotifyItemUpdateInContainer(item, holdingContainer);
		}

		/// <summary>
		/// Stacks can only be set on definitions marked IsStackable. Other items are left unchanged
		/// and a warning is logged.
		/// </summary>
		public void SetItemStacks(SelleMex.Data.Item.Item item, int stacks, ItemContainer container)
		{
			var def = items.FindItemDefinition(item.DefinitionId);
			if (def.IsStackable)
			{
				items.SetItemStacksInContainer(item, stacks, container);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("can't set stacks on item {0} {1}, not stackable", item, def);
			}
		}

		public void SetItemLevel(SelleMex.Data.Item.Item item, int level, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} level to {1}", item, level);
			items.SetItemLevelInContainer(item, level, container);
		}
		
		public void SetItemParam(SelleMex.Data.Item.Item item, int param, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} param to {1}", item, param);
			items.SetItemParamInContainer(item, param, container);
		}
		
		public void SetItemParamFloat(SelleMex.Data.Item.Item item, float paramFloat, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} param float to {1}", item, paramFloat);
			items.SetItemParamFloatInContainer(item, paramFloat, container);
		}

		public void SetItemParamFloat2(SelleMex.Data.Item.Item item, float paramFloat2, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} param float2 to {1}", item, paramFloat2);
			items.SetItemParamFloat2InContainer(item, paramFloat2, container);
		}

		public void SetItemNameCreator(SelleMex.Data.Item.Item item, string nameCreator, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} nameCreator entity uid to {1}", item, nameCreator);
			items.SetItemNameCreatorInContainer(item, nameCreator, container);
		}

		public void SetItemParamEntityUid(SelleMex.Data.Item.Item item, long entityUniqueId, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} param entity uid to {1}", item, entityUniqueId);
			items.SetItemParamEntityInContainer(item, entityUniqueId, container);
		}

		public void SetItemParamString(SelleMex.Data.Item.Item item, string paramString, ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item {0} param string to {1}", item, paramString);
			items.SetItemParamStringInContainer(item, paramString, container);
		}

		public void MoveItem(SelleMex.Data.Item.Item item, ItemContainer holdingContainer, ItemContainer destinationContainer)
		{
			if (log.IsInfoEnabled) log.InfoFormat("move item {0} from {1} to {2}", item, holdingContainer, destinationContainer);
			// Passes null as the acting entity, so this move is not made on behalf of any entity.
			items.MoveItem(null, item, holdingContainer, destinationContainer);
		}

		public void MoveAllItems(ItemContainer holdingContainer, ItemContainer destinationContainer)
		{
			if (log.IsInfoEnabled) log.InfoFormat("move all items from {0} to {1}", holdingContainer, destinationContainer);
			items.MoveAllItems(holdingContainer, destinationContainer);
		}

		public void MoveAllItemsWhere(ItemContainer holdingContainer, ItemContainer destinationContainer, Func<Item, ItemDefinition, bool> where)
		{
			if (log.IsInfoEnabled) log.InfoFormat("move all items where from {0} to {1}", holdingContainer, destinationContainer);
			items.MoveAllItemsWhere(holdingContainer, destinationContainer, where);
		}

		public void MoveAllItemsIfPossible(ItemContainer holdingContainer, ItemContainer destinationContainer)
		{
			if (log.IsInfoEnabled) log.InfoFormat("move all items from {0} to {1} if possible", holdingContainer, destinationContainer);
			items.MoveAllItemsIfPossible(holdingContainer, destinationContainer);
		}
		
		public double Time()
		{
			return this.world.Clock.Time;
		}

		public bool HasContainerItemsOfType(ItemContainer container, ItemDefinition def, int stacks)
		{
			return items.HasContainerItemsOfType(container, def, stacks);
		}

		public int DestroyItemsOfDefinitionFromContainer(ItemContainer container, ItemDefinition def, int stacks)
		{
			if (log.IsInfoEnabled) log.InfoFormat("remove items def {0} from {1} stacks {2}", def, container, stacks);
			return items.RemoveAndDeleteItemsOfTypeFromContainer(container, def, stacks);
		}
		
		/// <summary>
		/// Matches by definition Type string instead of a specific definition. The per-item count
		/// passed to the predicate is not consulted.
		/// </summary>
		public int DestroyItemsOfTypeFromContainer(ItemContainer container, string itemType, int stacks)
		{
			if (log.IsInfoEnabled) log.InfoFormat("remove items type {0} from {1} stacks {2}", itemType, container, stacks);
			return items.RemoveAndDeleteItemsOfConditionFromContainer(container, stacks, (item, def, count) => {
				return def.Type == itemType;
			});
		}

		public bool HasInventoryOrContainerCosts(Entity actingEntity, ItemContainer container, Dictionary<string, int> costs)
		{
			return world.EntityWorld.SystemManager.GetSystem<ASItems>().HasInventoryOrContainerCosts(actingEntity, container, costs);
		}

		public void RemoveCostsInventoryOrContainer(Entity actingEntity, ItemContainer container, Dictionary<string, int> costs)
		{
			world.EntityWorld.SystemManager.GetSystem<ASItems>().RemoveCostsInventoryOrContainer(actingEntity, container, costs);
		}

		/// <summary>
		/// The template entity is first teleported to pos, with the can-not-move restriction
		/// ignored, and only then given its dimension.
		/// </summary>
		public Entity CreateEntity(int dimension, string template, Vec2 pos)
		{
			var e = this.world.EntityFactory.CreateFromTemplate(this.world.EntityWorld, template);
			PositionHelper.TeleportToPosition(e, pos, this.world.TicksSinceLastRestart, this.fs, true, false, true);
			VisibilityHelper.SetDimension(e, dimension);
			return e;
		}

		/// <summary>
		/// Tries the plain container, then the gear container, then the secret stash owner's
		/// container. It returns the first that resolves, or null when none does.
		/// </summary>
		public SelleMex.Data.Item.ItemContainer GetAnyContainerFromEntity(Entity entity)
		{
			{
				ItemContainer container = items.GetContainer(entity.GetComponent<ACItemContainer>());
				if (container != null)
				{
					return container;
				}
			}
			{
				ItemContainer container = items.GetContainer(entity.GetComponent<ACGear>());
				if (container != null)
				{
					return container;
				}
			}
			{
				ItemContainer container = items.GetContainer(entity.GetComponent<ACSecretStashOwner>());
				if (container != null)
				{
					return container;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns false when the entity, its ACCharacter or the container is missing, instead of
		/// asking ASItems.
		/// </summary>
		public bool CanOpenContainer(ItemContainer container, Entity actingEntity)
		{
			var ac = actingEntity?.GetComponent<ACCharacter>();
			return ac != null && container != null && actingEntity != null ? items.CanCharacterOpenContainer(actingEntity, ac, container) : false;
		}

		/// <summary>
		/// Resolves the container's EntityUniqueId. The secret stash methods set it to the stash
		/// location entity, so for those containers this returns the stash rather than its owner.
		/// </summary>
		public Entity GetEntityFromContainer(ItemContainer itemContainer)
		{
			return world.EntityWorld.EntityManager.GetEntityByUniqueId(itemContainer.EntityUniqueId);
		}

		/// <summary>
		/// Same lookup order as GetAnyContainerFromEntity. A container of another type is skipped
		/// rather than returned, so a later source can still match.
		/// </summary>
		public ItemContainer GetContainerFromEntity(Entity entity, ItemContainerType containerType)
		{
			{
				ItemContainer container = items.GetContainer(entity.GetComponent<ACItemContainer>());
				if (container != null && container.Type == containerType)
				{
					return container;
				}
			}
			{
				ItemContainer container = items.GetContainer(entity.GetComponent<ACGear>());
				if (container != null && container.Type == containerType)
				{
					return container;
				}
			}
			{
				ItemContainer container = items.GetContainer(entity.GetComponent<ACSecretStashOwner>());
				if (container != null && container.Type == containerType)
				{
					return container;
				}
			}
			return null;
		}

		public void TriggerMoveItemOnClient(Entity entity, SelleMex.Data.Item.Item srcItem, ItemContainer srcContainer, ItemContainer dstContainer, SelleMex.Data.Item.Item dstItem)
		{
			// Missing items or containers are sent as id 0.
			ItemMoveCommand moveCommand = new ItemMoveCommand
			{
				SrcItemId = srcItem != null ? srcItem.Id : 0,
				SrcContainerId = srcContainer != null ? srcContainer.Id : 0,
				DstItemId = dstItem != null ? dstItem.Id : 0,
				DstContainerId = dstContainer != null ? dstContainer.Id : 0
			};
			EventBus.Broadcast(EventBusEvent.GAMESERVICE_TRIGGER_ITEM_MOVE_ON_CLIENT, entity, moveCommand);
		}

		/// <summary>
		/// Broadcasts GAMESERVICE_OPEN_CONTAINER only when ASItems allows this character to open
		/// the container. The result tells the caller whether that happened.
		/// </summary>
		public bool OpenContainerAtEntity(Entity interactorEntity, ItemContainer container)
		{
			var ac = interactorEntity?.GetComponent<ACCharacter>();
			if (items.CanCharacterOpenContainer(interactorEntity, ac, container))
			{
				EventBus.Broadcast(EventBusEvent.GAMESERVICE_OPEN_CONTAINER, interactorEntity, container);
				return true;
			}
			else
			{
				return false;
			}
		}
		
		public List<SelleMex.Data.Item.Item> GetContainerItems(ItemContainer container)
		{
			return items.EnumContainerContent(container).Select(it => it.a).ToList();
		}

		/// <summary>
		/// Totals the container by item definition ReadableId. Stackable items count their stacks,
		/// and other items count 1 each. Example: stacks of 5 and 3 of a stackable definition plus
		/// two non-stackable items of another give {first: 8, second: 2}. An empty container
		/// returns null, not an empty dictionary.
		/// </summary>
		public Dictionary<string, int> GetContainerContent(ItemContainer container)
		{
			Dictionary<string, int> d = null;
			foreach(var itemAndDef in items.EnumContainerContent(container))
			{
				if (d == null)
				{
				 	d = new Dictionary<string, int>();
				}

				int stacks = itemAndDef.b.IsStackable ? itemAndDef.a.Stacks : 1;
				
				if (d.ContainsKey(itemAndDef.b.ReadableId))
				{
					d[itemAndDef.b.ReadableId] = stacks + d[itemAndDef.b.ReadableId];
				}
				else
				{
					d[itemAndDef.b.ReadableId] = stacks;
				}
			}
			return d;
		}
		
		/// <summary>
		/// Adds ACOwner if needed, then always rewrites both owner fields. Passing a null owning
		/// entity clears the entity owner and keeps only the clan id. An existing map marker is
		/// told about the change.
		/// </summary>
		public void SetOwner(Entity ownedEntity, int clanId, Entity owningEntity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set owner of {0} to {1} {2}", ownedEntity, clanId, owningEntity);
			var acown = ownedEntity.GetComponent<ACOwner>();
			if (acown == null)
			{
				acown = new ACOwner();
				ownedEntity.AddComponent(acown);
			}
			// The owner id is reset first, so a null owningEntity leaves no stale owner behind.
			acown.UniqueEntityId = null;
			if (owningEntity != null)
			{
				acown.UniqueEntityId = owningEntity.UniqueId;
			}
			acown.ClanId = clanId;
			var acMapMarker = ownedEntity.GetComponent<ACMapMarker>();
			if (acMapMarker != null)
			{
				acMapMarker.NotifyChange(ownedEntity);
			}
		}

		/// <summary>
		/// Returns (0, null) for a null entity or one without ACOwner. The owner entity is null
		/// when no owner id is stored.
		/// </summary>
		public UKTuple<int, Entity> GetOwner(Entity ownedEntity)
		{
			Entity entity = null;
			int clanId = 0;
			var acOwner = ownedEntity?.GetComponent<ACOwner>();
			if (acOwner != null)
			{
				clanId = acOwner.ClanId;
				entity = acOwner.UniqueEntityId != null ? world.EntityWorld.EntityManager.GetEntityByUniqueId(acOwner.UniqueEntityId.Value) : null;
			}
			return new UKTuple<int, Entity>(clanId, entity);
		}
		
		public bool IsOwner(Entity ownedEntity, Entity possibleOwningEntity)
		{
			return OwnerHelper.IsOwnerOf(ownedEntity, possibleOwningEntity);
		}

		public void AddLabel(string label, Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("add label {0} to {1}", label, entity);
			if (entity != null)
			{
				world.EntityWorld.LabelManager.Add(label, entity);
			}
		}

		public void RemoveLabel(string label, Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("remove label {0} from {1}", label, entity);
			if (entity != null)
			{
				world.EntityWorld.LabelManager.Remove(label, entity);
			}
		}
		
		/// <summary>
		/// Returns the entity's own label collection rather than a copy, and null for a null
		/// entity.
		/// </summary>
		public IEnumerable<string> GetLabels(Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("get labels of {0}", entity);
			if (entity != null)
			{
				return entity.Labels;
			}
			return null;
		}

		public bool HasLabel(string label, Entity entity)
		{
			if (log.IsDebugEnabled) log.DebugFormat("check label {0} on {1}", label, entity);
			return entity != null ? world.EntityWorld.LabelManager.HasLabel(label, entity) : false;
		}

		/// <summary>
		/// Adds or updates ACStatic. A STATIC_ASSET event goes to the entity's dimension only when
		/// the asset actually changed, so repeating the same asset sends nothing.
		/// </summary>
		public void SetStaticAsset(Entity entity, string asset)
		{
			bool changed = false;
			{
				var ac = entity.GetComponent<ACStatic>();
				if (ac == null)
				{
					entity.AddComponent(new ACStatic() { Asset = asset });
					changed = true;
				}
				else if (ac.Asset != asset)
				{
					ac.Asset = asset;
					changed = true;
				}
			}
			if (changed)
			{
				if (log.IsInfoEnabled) log.InfoFormat("set static asset on {0}: {1}", entity, asset);
				gameEvent.AddEntityCentered(GameEvent.GameEventType.STATIC_ASSET, entity).Dimension(entity).Asset = asset;
			}
		}
		
		/// <summary>
		/// Change detection compares only Text. A call with the same text but a new template or
		/// key-value map neither stores them nor sends an event. When something changed, the map is
		/// serialized into the event payload.
		/// </summary>
		public void SetInfoText(Entity entity, string text, string uiTemplate, Dictionary<string, Value> keyValueMap)
		{
			bool changed = false;
			{
				var ac = entity.GetComponent<ACInfoText>();
				if (ac == null)
				{
					entity.AddComponent(new ACInfoText() { Text = text, UiTemplate = uiTemplate, InfoTextKeyValueMap = keyValueMap });
					changed = true;
				}
				else if (ac.Text != text)
				{
					ac.Text = text;
					ac.UiTemplate = uiTemplate;
					ac.InfoTextKeyValueMap = keyValueMap;
					changed = true;
				}
			}
			if (changed)
			{
				if (log.IsDebugEnabled) log.DebugFormat("set info txt on {0}: {1}", entity, text);
				var ev = gameEvent.AddEntityCentered(GameEvent.GameEventType.INFO_TEXT, entity).Dimension(entity);
				ev.Text = text;
				ev.Template = uiTemplate;
				ev.Payload = keyValueMap != null ? SelleMex.Data.Data.Serialize(keyValueMap) : null;
			}
		}

		/// <summary>
		/// A global ping has no local position. PingMapLocal sets a position and an interest
		/// radius, which limits it to the area around pos.
		/// </summary>
		public void PingMapGlobal(int dimension, Vec2 pos, float duration)
		{
			if (log.IsInfoEnabled) log.InfoFormat("map ping at {0} for {1}", pos, duration);
			var ev = gameEvent.AddType(GameEvent.GameEventType.MAP_PING_GLOBAL);
			ev.LocalEventPostion = null;
			ev.Position = pos;
			ev.Duration = duration;
			ev.OnlyDeliverToDimension = dimension;
		}

		public void PingMapLocal(int dimension, Vec2 pos, float duration, float radius)
		{
			if (log.IsInfoEnabled) log.InfoFormat("map ping local at {0} for {1} radius {2}", pos, duration, radius);
			var ev = gameEvent.AddType(GameEvent.GameEventType.MAP_PING_LOCAL);
			ev.LocalEventPostion = pos;
			ev.Position = pos;
			ev.Duration = duration;
			ev.Radius = radius;
			ev.LocalEventInterestRadius = radius;
			ev.OnlyDeliverToDimension = dimension;
		}

		/// <summary>
		/// A system message tied to a sphere. The radius is used both as the event radius and as
		/// the interest radius for delivery.
		/// </summary>
		public void SystemMsgLocal(int dimension, Vec2 pos, float radius, string text)
		{
			if (log.IsInfoEnabled) log.InfoFormat("system msg local at {0} radius {1} text {2}", pos, radius, text);
			var ev = gameEvent.AddType(GameEvent.GameEventType.SYSTEM_MSG_LOCAL);
			ev.LocalEventPostion = pos;
			ev.Position = pos;
			ev.Radius = radius;
			ev.LocalEventInterestRadius = radius;
			ev.Text = text;
			ev.OnlyDeliverToDimension = dimension;
		}

		/// <summary>
		/// An unknown clan id counts as not special.
		/// </summary>
		public bool IsSpecialNonPlayerClan(int clanId)
		{
			var clan = clans.FindClan(clanId);
			return clan != null && clan.IsSpecialNonPlayerClan;
		}

		public string GetClanName(int clanId)
		{
			if (log.IsDebugEnabled) log.DebugFormat("get clan name for {0}", clanId);

			var clan = clans.FindClan(clanId);
			if (clan != null)
			{
				return clan.Name;
			}
			return null;
		}

		public bool HasClanPermission(long entityUid, int clanId, Clan.ClanRight permission)
		{
			if (log.IsDebugEnabled) log.DebugFormat("has {0} permission {1} / {2}", entityUid, clanId, permission);

			var clan = clans.FindClan(clanId);
			return clan != null && clan.HasPermission(entityUid, permission);
		}

		/// <summary>
		/// Leadership is decided by comparing the entity's unique id with the clan's
		/// LeaderUniqueId. An unknown clan or a null entity gives false.
		/// </summary>
		public bool IsLeaderOfClan(Entity entity, int clanId)
		{
			if (log.IsDebugEnabled) log.DebugFormat("is {0} clan leader for {1}", entity, clanId);

			var clan = clans.FindClan(clanId);
			return clan != null && entity != null && entity.UniqueId == clan.LeaderUniqueId;
		}

		/// <summary>
		/// Returns 0 when no clan has that name. GetOwner uses the same value when an entity has no
		/// ACOwner.
		/// </summary>
		public int FindClanId(string name)
		{
			if (log.IsDebugEnabled) log.DebugFormat("FindClanId {0}", name);

			var clan = clans.FindClanByName(name);
			return clan == null ? 0 : clan.Id;
		}

		/// <summary>
		/// Forces the container closed for everyone who has it open. A null container is logged but
		/// otherwise ignored.
		/// </summary>
		public void CloseContainerOnAllEntities(ItemContainer container)
		{
			if (log.IsInfoEnabled) log.InfoFormat("force close item container {0}", container);
			if (container != null)
			{
				var asItems = this.world.EntityWorld.SystemManager.GetSystem<ASItems>();
				if (asItems != null)
				{
					asItems.EnforceCloseItemContainer(container);
				}
			}
		}

		/// <summary>
		/// Only the window texts are overridden here. The container's type and contents stay as
		/// they are.
		/// </summary>
		public void SetContainerTitleAndSubtitle(ItemContainer container, string title, string subtitle)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item container title for {0} to {1} / {2}", container, title, subtitle);
			if (container != null)
			{
				container.WindowTitleOverride = title;
				container.WindowSubtitleOverride = subtitle;
			}
		}

		/// <summary>
		/// Only the plain ACItemContainer is considered. Gear and stash containers of the entity
		/// are never changed here.
		/// </summary>
		public void SetItemContainerRuleSet(Entity entity, string ruleSet)
		{
			if (log.IsInfoEnabled) log.InfoFormat("set item container ruleset for {0} to {1}", entity, ruleSet);
			var acic = entity.GetComponent<ACItemContainer>();
			if (acic != null)
			{
				var container = this.items.GetContainer(acic);
				if (container != null)
				{
					container.RuleSet = ruleSet;
				}
				else
				{
					if (log.IsWarnEnabled) log.WarnFormat("cant set item container ruleset at {0} to {1}", entity, ruleSet);
				}
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("cant set item container ruleset to {0} at {1}", ruleSet, entity);
			}
		}

		public string GetItemContainerRuleSet(Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("get item container ruleset for {0}", entity);
			var acic = entity.GetComponent<ACItemContainer>();
			if (acic != null)
			{
				var container = this.items.GetContainer(acic);
				if (container != null)
				{
					return container.RuleSet;
				}
				else
				{
					if (log.IsWarnEnabled) log.WarnFormat("cant get item container ruleset at {0}", entity);
					return null;
				}
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("cant get item container ruleset at {0}", entity);
				return null;
			}
		}

		/// <summary>
		/// Returns false, with a warning, for anything that is not a character. A dead state is
		/// therefore only reported for characters.
		/// </summary>
		public bool IsCharacterDead(Entity entity)
		{
			if (log.IsDebugEnabled) log.DebugFormat("is character dead? {0}", entity);
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				return ac.IsDead;
			}
			if (log.IsWarnEnabled) log.WarnFormat("cant check if character is dead, {0} is no character", entity);
			return false;
		}

		/// <summary>
		/// Replaces the character's skill bar with the given definition ids in order. Channels are
		/// stopped first, then the setup is cleared to Balancing.SkillBarSize with the current
		/// armor and weapon copied in. Slot i receives skillIds[i] with 0 as the last SetSlot
		/// argument. Body listeners are notified afterwards.
		/// </summary>
		public void SetSkillsTo(Entity entity, List<int> skillIds)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().StopAllChannelings(entity, ac);
				SkillBarSetup setup = new SkillBarSetup();
				setup.Clear(Balancing.SkillBarSize);
				// Armor and Weapon are read through .Value, so the character must already have
				// both set.
				setup.Armor = ac.Armor.Value;
				setup.Weapon = ac.Weapon.Value;
				for(int i = 0; i < skillIds.Count; ++i)
				{
					int skillDefId = skillIds[i];
					setup.SetSlot(i, skillDefId, 0);
				}
				SkillPointsHelper.SetSkillBarFromSetup(entity, ac, setup, items, balancing);
				BodyChangeHelper.Notify(world.EntityWorld, true, true, entity.UniqueId);
			}
		}
		
		public void SetBaseSkillsByWeaponAndArmor(Entity entity)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				items.SetBaseSkillsByWeaponAndArmor(entity, ac);
			}
		}
		
		/// <summary>
		/// Changes the weapon and then brings everything that depends on it into line, in order:
		/// skills invalid for the new weapon leave the skill belt, invalid equipment is unequipped,
		/// item-caused effects are recomputed, and invisibility is checked. The type is assigned
		/// first so that these checks see the new weapon.
		/// </summary>
		public void SwitchCharacterWeapon(Entity entity, WeaponType weaponType)
		{
			if (log.IsInfoEnabled) log.InfoFormat("switch {0}'s weapon to {1}", entity, weaponType);
			
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().StopAllChannelings(entity, ac);
				ac.Weapon = weaponType;
				SkillPointsHelper.ClearInvalidSkillsFromSkillBelt(entity, ac);
				this.items.DeEquipInvalid(entity, ac);
				this.items._UpdateEffectsCausedByItemsOnEntity(entity.UniqueId);
				ASCharacterEffects.TryToBreakInvisibility(world, entity, ac, gameEvent);
				EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("can not switch weapon, {0} is no character or casting", entity);
			}
		}

		/// <summary>
		/// Armor counterpart of SwitchCharacterWeapon, with the same order of steps after the armor
		/// type changes.
		/// </summary>
		public void SwitchCharacterArmor(Entity entity, ArmorType armorType)
		{
			if (log.IsInfoEnabled) log.InfoFormat("switch {0}'s armor to {1}", entity, armorType);
			
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().StopAllChannelings(entity, ac);
				ac.Armor = armorType;
				SkillPointsHelper.ClearInvalidSkillsFromSkillBelt(entity, ac);
				this.items.DeEquipInvalid(entity, ac);
				this.items._UpdateEffectsCausedByItemsOnEntity(entity.UniqueId);
				ASCharacterEffects.TryToBreakInvisibility(world, entity, ac, gameEvent);
				EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("can not switch armor, {0} is no character or casting", entity);
			}
		}

		/// <summary>
		/// Creates ACMapMarker with all fields, or updates an existing one. An update is made only
		/// when at least one field differs. NotifyChange is called only on the update path, so
		/// repeating identical values triggers nothing.
		/// </summary>
		public void SetMapMarker(Entity entity, string text, string image, bool isBlinking, string textOwnerEntity, string textOwnerClan, string imageSuffixOwnerEntity, string imageSuffixOwnerClan, bool isForcedInRange)
		{
			if (log.IsDebugEnabled) log.DebugFormat("set map marker on {0} to text {1}/{2}/{3} image {4}", entity, text, textOwnerEntity, textOwnerClan, image);

			if (entity != null)
			{
				var ac = entity.GetComponent<ACMapMarker>();
				if (ac == null)
				{
					ac = new ACMapMarker()
					{
						Image = image,
						Text = text,
						IsBlinking = isBlinking,
						TextOwnerEntity = textOwnerEntity,
						TextOwnerClan = textOwnerClan,
						ImageSuffixOwnerEntity = imageSuffixOwnerEntity,
						ImageSuffixOwnerClan = imageSuffixOwnerClan,
						IsForcedInRange = isForcedInRange
					};
					entity.AddComponent(ac);
				}
				else
				{
					if (ac.Text == text && ac.Image == image && ac.IsBlinking == isBlinking && ac.TextOwnerEntity == textOwnerEntity && ac.TextOwnerClan == textOwnerClan
						&& ac.ImageSuffixOwnerEntity == imageSuffixOwnerEntity && ac.ImageSuffixOwnerClan == imageSuffixOwnerClan && ac.IsForcedInRange == isForcedInRange)
					{
						
					}
					else
					{
						ac.Text = text;
						ac.Image = image;
						ac.IsBlinking = isBlinking;
						ac.TextOwnerEntity = textOwnerEntity;
						ac.TextOwnerClan = textOwnerClan;
						ac.ImageSuffixOwnerEntity = imageSuffixOwnerEntity;
						ac.ImageSuffixOwnerClan = imageSuffixOwnerClan;
						ac.IsForcedInRange = isForcedInRange;
						ac.NotifyChange(entity);
					}
				}
			}
		}

		public void RemoveMapMarker(Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("remove map marker on {0}", entity);

			if (entity != null)
			{
				if (entity.GetComponent<ACMapMarker>() != null)
				{
					entity.RemoveComponent<ACMapMarker>();
				}
			}
		}

		/// <summary>
		/// Like SetMapMarker, but for ACMapMarkerLocal. The range is kept apart from the marker, in
		/// ACSpatialRadius, and is not part of the marker equality check.
		/// </summary>
		public void SetMapMarkerLocal(Entity entity, string text, string image, bool isBlinking, string textOwnerEntity, string textOwnerClan, string imageSuffixOwnerEntity, string imageSuffixOwnerClan, float range, bool isForcedInRange, bool isHiddenWithinRange)
		{
			if (entity != null)
			{
				var ac = entity.GetComponent<ACMapMarkerLocal>();
				if (ac == null)
				{
					ac = new ACMapMarkerLocal()
					{
						Image = image,
						Text = text,
						IsBlinking = isBlinking,
						TextOwnerEntity = textOwnerEntity,
						TextOwnerClan = textOwnerClan,
						ImageSuffixOwnerEntity = imageSuffixOwnerEntity,
						ImageSuffixOwnerClan = imageSuffixOwnerClan,
						IsForcedInRange = isForcedInRange,
						IsHiddenWithinRange = isHiddenWithinRange
					};
					if (log.IsInfoEnabled) log.InfoFormat("set local map marker on {0} to text {1}/{2}/{3} image {4} range {5}", entity, text, textOwnerEntity, textOwnerClan, image, range);
					entity.AddComponent(ac);
				}
				else
				{
					if (ac.Text == text && ac.Image == image && ac.IsBlinking == isBlinking && ac.TextOwnerEntity == textOwnerEntity && ac.TextOwnerClan == textOwnerClan
						&& ac.ImageSuffixOwnerEntity == imageSuffixOwnerEntity && ac.ImageSuffixOwnerClan == imageSuffixOwnerClan && ac.IsForcedInRange == isForcedInRange && ac.IsHiddenWithinRange == isHiddenWithinRange)
					{
						
					}
					else
					{
						if (log.IsInfoEnabled) log.InfoFormat("set local map marker on {0} to text {1}/{2}/{3} image {4} range {5}", entity, text, textOwnerEntity, textOwnerClan, image, range);
						ac.Text = text;
						ac.Image = image;
						ac.IsBlinking = isBlinking;
						ac.TextOwnerEntity = textOwnerEntity;
						ac.TextOwnerClan = textOwnerClan;
						ac.ImageSuffixOwnerEntity = imageSuffixOwnerEntity;
						ac.ImageSuffixOwnerClan = imageSuffixOwnerClan;
						ac.IsForcedInRange = isForcedInRange;
						ac.IsHiddenWithinRange = isHiddenWithinRange;
						ac.NotifyChange(entity);
					}
				}
				var acRad = entity.GetComponent<ACSpatialRadius>();
				if (acRad != null)
				{
					// The radius is rewritten and announced only when it differs by more than
					// float.Epsilon. A newly added ACSpatialRadius gets no NotifyChange here.
					if (Math.Abs(acRad.Radius - range) > float.Epsilon)
					{
						acRad.Radius = range;
						acRad.NotifyChange(entity);
					}
				}
				else
				{
					acRad = new ACSpatialRadius() { Radius = range };
					entity.AddComponent(acRad);
				}
			}
		}

		public void RemoveMapMarkerLocal(Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("remove local map marker on {0}", entity);

			if (entity != null)
			{
				if (entity.GetComponent<ACMapMarkerLocal>() != null)
				{
					entity.RemoveComponent<ACMapMarkerLocal>();
				}
			}
		}

		/// <summary>
		/// Returns null for non-characters and when no bind point is stored (an id of 0 or less).
		/// </summary>
		public Entity GetBindPoint(Entity entity)
		{
			var ac = entity.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (ac.RespawnBoundToEntityUniqueId > 0)
				{
					return world.EntityWorld.EntityManager.GetEntityByUniqueId(ac.RespawnBoundToEntityUniqueId);
				}
			}

			return null;
		}

		/// <summary>
		/// The binding is accepted only if ASCharacterRegs.IsValidBindPoint agrees. On success the
		/// uid and the cached bind point info are both updated before the body-change notification.
		/// </summary>
		public void SetBindPoint(Entity entity, Entity bindToEntity)
		{
			var ac = entity.GetComponent<ACCharacter>();
			if (ac != null && bindToEntity != null && world.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>().IsValidBindPoint(entity, ac, bindToEntity))
			{
				if (log.IsInfoEnabled) log.InfoFormat("bind entity {0} to {1}", entity, bindToEntity);
				ac.RespawnBoundToEntityUniqueId = bindToEntity.UniqueId;
				ac.UpdateTmpBindPointInfoFromEntity(bindToEntity);
				BodyChangeHelper.Notify(world.EntityWorld, true, false, entity.UniqueId);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to bind entity {0} to {1}", entity, bindToEntity);
			}
		}

		/// <summary>
		/// Appends matches to queryResult without clearing it. Group members are kept when they are
		/// in the requested dimension, queryable, and match the query flags.
		/// </summary>
		public void QueryEntityGroup(int dimension, string group, List<Entity> queryResult, QueryFlags queryFlags)
		{
			foreach(var it in this.world.EntityWorld.GroupManager.GetEntities(group))
			{
				if (VisibilityHelper.IsDimensionalMatch(dimension, it))
				{
					if (VisibilityHelper.IsQueryable(it))
					{
						if (SkillGameInterfaceHelper.IsEntityMatchingQueryFlags(it, queryFlags))
						{
							queryResult.Add(it);
						}
					}
				}
			}
		}

		/// <summary>
		/// Same filters as QueryEntityGroup, applied to the entities carrying a label. This also
		/// appends without clearing.
		/// </summary>
		public void QueryEntityLabel(int dimension, string label, List<Entity> queryResult, QueryFlags queryFlags)
		{
			if (log.IsInfoEnabled) log.InfoFormat("query entities of label {0}", label);

			foreach(var it in this.world.EntityWorld.LabelManager.GetEntities(label))
			{
				if (VisibilityHelper.IsDimensionalMatch(dimension, it))
				{
					if (VisibilityHelper.IsQueryable(it))
					{
						if (SkillGameInterfaceHelper.IsEntityMatchingQueryFlags(it, queryFlags))
						{
							queryResult.Add(it);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reused by all three sphere queries to avoid a new list per call. Each query clears it
		/// before use and finishes reading it before returning.
		/// </summary>
		private UKList<Entity> spatialIndexResult = new UKList<Entity>();

		/// <summary>
		/// The spatial index returns candidates by position only. Group, queryability, dimension
		/// and flags are then checked here, and matches are appended to result.
		/// </summary>
		public void QueryEntitySphere(int dimension, Vec2 pos, float radius, List<Entity> result, string whereEntityGroup, QueryFlags queryFlags)
		{
			spatialIndexResult.Clear();
			this.spatialIndex.QueryEntities(pos, radius, spatialIndexResult);
			foreach (var it in spatialIndexResult)
			{
				if (CanBeQueryTarget(it, whereEntityGroup))
				{
					if (VisibilityHelper.IsQueryable(it))
					{
						if (VisibilityHelper.IsDimensionalMatch(dimension, it))
						{
							if (SkillGameInterfaceHelper.IsEntityMatchingQueryFlags(it, queryFlags))
							{
								result.Add(it);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Picks up to maxCount targets around pos, ranked by a weighted score. The score is group
		/// priority, plus 100 when the candidate is the caster's preferred target, plus distance
		/// closeness from 100 at pos to 0 at the radius. Each part is weighted by 100 raised to its
		/// balancing exponent.
		/// </summary>
		public void QueryEntitySphereSmart(Entity caster, Vec2 pos, float radius, List<Entity> result, int maxCount, TargetHelper.TargetGroup[] groupOrder, bool canTargetCaster, QuerySmartShapeFilter shapeFilter, string whereEntityGroup, QueryFlags queryFlags)
		{
			const float TARGET_PRIO_SCALE = 100f;
			
			// Example: exponents 2, 1 and 0 give weights 10000, 100 and 1. One step of group
			// priority then outweighs any distance difference, because the distance part stays
			// within 0 to 100.
			float targetPrioGroup = GameMathHelper.PowInt(TARGET_PRIO_SCALE, balancing.TargetPrioGroup);
			float targetPrioPreferred = GameMathHelper.PowInt(TARGET_PRIO_SCALE, balancing.TargetPrioPreferred);
			float targetPrioDistance = GameMathHelper.PowInt(TARGET_PRIO_SCALE, balancing.TargetPrioDistance);

			// The dimension comes from the caster, not from a parameter. Targets in other
			// dimensions fail the dimensional match below.
			int dimension = VisibilityHelper.GetDimension(caster);

			var casterCha = caster.GetComponent<ACCharacter>();
			
			spatialIndexResult.Clear();
			this.spatialIndex.QueryEntities(pos, radius, spatialIndexResult);
			var queue = new HeapPriorityQueue<EntityWithDist>(spatialIndexResult.Count + 1);
			foreach (var it in spatialIndexResult)
			{
				var itPos = PositionHelper.GetPosition(it);
				if (CanBeQueryTarget(it, whereEntityGroup))
				{
					if (shapeFilter == null || shapeFilter(it, itPos))
					{
						if (VisibilityHelper.IsQueryable(it))
						{
							if (canTargetCaster || caster != it)
							{
								if (SkillGameInterfaceHelper.IsEntityMatchingQueryFlags(it, queryFlags))
								{
									if (VisibilityHelper.IsDimensionalMatch(dimension, it))
									{
										float groupPrio = TargetHelper.SmartCalculateGroupPrio(caster, it, groupOrder);
										var otherChar = it.GetComponent<ACCharacter>();
										// This part is 100 only when the candidate is the
										// caster's preferred target, and 0 otherwise.
										float preferredPrio = (otherChar != null && it.Id == casterCha.PreferredTargetEntityId) ? TARGET_PRIO_SCALE : 0f;
										// Closeness falls off linearly with distance. Example with
										// radius 10: a candidate 5 away scores 50, and one at the
										// center scores 100. A radius of 0 or less gives everyone
										// 0.
										float distancePrio = (radius > 0.0f) ? TARGET_PRIO_SCALE - (Vec2.Dist(itPos, pos) / radius) * TARGET_PRIO_SCALE : 0.0f;

										float totalPrio = targetPrioGroup * groupPrio + targetPrioPreferred * preferredPrio + targetPrioDistance * distancePrio;

										// The score is negated because the heap dequeues the
										// lowest priority first. Example: totals 10050 and 10020
										// become -10050 and -10020, so the 10050 candidate is
										// taken first.
										var newItem = new EntityWithDist(it, -1f * totalPrio);
										queue.Enqueue(newItem, newItem.Priority);
									}
								}
							}
						}
					}
				}
			}
			// Dequeues the best-scored candidates into result, stopping at maxCount or when the
			// queue runs out.
			int maxResCount = Math.Min(maxCount, queue.Count);
			for (int i = 0; i < maxResCount; ++i)
			{
				result.Add(queue.Dequeue().Entity);
			}
		}

		/// <summary>
		/// Nearest-first variant of the smart query. The priority is the plain distance to pos, so
		/// for example candidates at 3, 7 and 1 come out in the order 1, 3, 7, up to maxCount.
		/// There is no shape filter and no scoring.
		/// </summary>
		public void QueryEntitySphereSorted(Entity caster, Vec2 pos, float radius, List<Entity> result, int maxCount, bool canTargetCaster, string whereEntityGroup, QueryFlags queryFlags)
		{
			spatialIndexResult.Clear();
			this.spatialIndex.QueryEntities(pos, radius, spatialIndexResult);
			int dimension = VisibilityHelper.GetDimension(caster);
			var queue = new HeapPriorityQueue<EntityWithDist>(spatialIndexResult.Count + 1);
			foreach (var it in spatialIndexResult)
			{
				if (CanBeQueryTarget(it, whereEntityGroup))
				{
					if (VisibilityHelper.IsQueryable(it))
					{
						if (canTargetCaster || caster != it)
						{
							if (SkillGameInterfaceHelper.IsEntityMatchingQueryFlags(it, queryFlags))
							{
								if (VisibilityHelper.IsDimensionalMatch(dimension, it))
								{
									Vec2 itPos = PositionHelper.GetPosition(it);
									var newItem = new EntityWithDist(it, Vec2.Dist(itPos, pos));
									queue.Enqueue(newItem, newItem.Priority);
								}
							}
						}
					}
				}
			}
			int maxResCount = Math.Min(maxCount, queue.Count);
			for (int i = 0; i < maxResCount; ++i)
			{
				result.Add(queue.Dequeue().Entity);
			}
		}
		
		/// <summary>
		/// With no group given, only entities that can take damage (ACCharacter or ACHealth)
		/// qualify. SPECIAL_GROUP_ALL accepts everything, and any other value must equal the
		/// entity's Group exactly.
		/// </summary>
		private bool CanBeQueryTarget(Entity entity, string whereEntityGroup)
		{
			if (whereEntityGroup == SPECIAL_GROUP_ALL)
			{
				return true;
			}
			
			if (whereEntityGroup == null)
			{
				return entity.HasComponent<ACCharacter>() || entity.HasComponent<ACHealth>();
			}
			
			return entity.Group == whereEntityGroup;
		}

		public EntityWorld GetEntityWorld()
		{
			return this.world.EntityWorld;
		}

		public void ShowPopupToEntity(Entity entity, string text)
		{
			if (entity != null)
			{
				gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.SHOW_POPUP_TO_ENTITY, entity).Text = text;
			}
		}

		/// <summary>
		/// Reuses the SHOW_POPUP_TO_ENTITY type, but restricts delivery by dimension instead of to
		/// one entity.
		/// </summary>
		public void ShowPopupToAll(int dimension, string text)
		{
			var it = gameEvent.AddType(GameEvent.GameEventType.SHOW_POPUP_TO_ENTITY);
			it.Text = text;
			it.OnlyDeliverToDimension = dimension;
		}

		public void SystemMsgToEntity(Entity entity, string text)
		{
			if (entity != null)
			{
				gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.SYSMSG_TO_ENTITY, entity).Text = text;
			}
		}

		public void TrackOnClient(Entity entityPlayer, string name, string param)
		{
			if (entityPlayer != null)
			{
				var ev = gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.TRACKING, entityPlayer);
				ev.Name = name;
				ev.Text = param;
			}
		}
		
		/// <summary>
		/// Clan ids of 0 or less are refused with a warning. Positive ids are sent without checking
		/// that the clan exists.
		/// </summary>
		public void SystemMsgToClanId(int clanId, string text)
		{
			if (clanId > 0)
			{
				gameEvent.AddDeliveredOnlyToClanId(GameEvent.GameEventType.SYSMSG_TO_ENTITY, clanId).Text = text;
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("could not send clan sysmsg to {0}, not found", clanId);
			}
		}

		/// <summary>
		/// A system message for everyone in the dimension. Chat routes here for every non-zero
		/// dimension.
		/// </summary>
		public void SystemMsgToDimension(int dimension, string text)
		{
			var it = gameEvent.AddType(GameEvent.GameEventType.SYSMSG_TO_ENTITY);
			it.OnlyDeliverToDimension = dimension;
			it.Text = text;
		}

		/// <summary>
		/// Replaces components of the named type on dstEntity with copies taken from srcEntity. A
		/// source component qualifies when its runtime type is the named type or a base of it. An
		/// existing component of that type on the destination is removed before the copy is added.
		/// If the name cannot be resolved, the type is null, IsAssignableFrom returns false, and
		/// nothing is copied.
		/// </summary>
		public void CopyComponent(Entity srcEntity, Entity dstEntity, string component)
		{
			if (srcEntity != null && dstEntity != null)
			{
				if (!string.IsNullOrEmpty(component))
				{
					var fromType = Type.GetType(component + ",SelleMex");
					var comps = this.world.EntityWorld.EntityManager.GetComponents(srcEntity);
					foreach (var it in comps)
					{
						if (it.GetType().IsAssignableFrom(fromType))
						{
							if (EntityReflectionHelper.HasComponent(dstEntity, fromType))
							{
								EntityReflectionHelper.RemoveComponent(dstEntity, fromType);
							}
							// The generic Data.Copy<T> is closed over the named type at run time,
							// and its result is cast back to IComponent.
							var copiedComponent = typeof(SelleMex.Data.Data).GetMethodExt("Copy", new Type[] { typeof(PrilaRia.Common.TypeExtension.T) }).MakeGenericMethod(new Type[] { fromType }).Invoke(null, new object[] { it }) as IComponent;
							dstEntity.AddComponent(copiedComponent);
						}
					}
				}
			}
		}

		public void StatisticsCharacterSet(long entityUid, string key, float set)
		{
			ASStatistics.NotifyCharacterSet(entityUid, key, set);
		}

		public void StatisticsCharacterInc(Entity characterEntity, string key, float inc)
		{
			ASStatistics.NotifyCharacterInc(characterEntity, key, inc);
		}

		public void StatisticsClanInc(int clanId, string key, float inc)
		{
			ASStatistics.NotifyClanInc(clanId, key, inc);
		}

		public void StatisticsCharacterSet(Entity characterEntity, string key, float set)
		{
			ASStatistics.NotifyCharacterSet(characterEntity, key, set);
		}

		public void StatisticsClanSet(int clanId, string key, float set)
		{
			ASStatistics.NotifyClanSet(clanId, key, set);
		}

		/// <summary>
		/// True only when the entity has ACItemContainer and ASItems resolves it to a container. A
		/// bare component with no resolvable container counts as no container.
		/// </summary>
		public bool HasContainer(Entity entity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("has item container for {0}", entity);
			var acic = entity.GetComponent<ACItemContainer>();
			if (acic != null && items.GetContainer(acic) is ItemContainer)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Refuses if the entity already has a resolvable plain container. Otherwise it reuses an
		/// existing but empty ACItemContainer or adds one. It then creates the container through
		/// ASItems and stores both its id and the object on the component.
		/// </summary>
		public SelleMex.Data.Item.ItemContainer AddItemContainer(Entity entity, ItemContainerType containerType, string ruleSet, InteractionType interaction)
		{
			if (HasContainer(entity))
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to add item container to {0}, it already has one", entity);
				return null;
			}
			else
			{
				if (log.IsInfoEnabled) log.InfoFormat("add item container for {0} with type {1} ruleset {2} interaction {3}", entity, containerType, ruleSet, interaction);
				var acic = entity.GetComponent<ACItemContainer>();
				if (acic == null)
				{
					acic = new ACItemContainer();
					entity.AddComponent(acic);
				}
				var container = items.CreateItemContainer(containerType, entity);
				acic.ItemContainerId = container.Id;
				acic.ItemContainer = container;
				container.RuleSet = ruleSet;
				container.Interaction = interaction;
				return container;
			}
		}

		/// <summary>
		/// Calls the same DestroyAllContainerAndItems that DeleteEntity uses, then drops the
		/// component. The entity itself stays alive.
		/// </summary>
		public void RemoveItemContainer(Entity entity)
		{
			if (!HasContainer(entity))
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to remove item container from {0}, it does not have one", entity);
				return;
			}
			else
			{
				items.DestroyAllContainerAndItems(entity);
				entity.RemoveComponent<ACItemContainer>();
			}
		}
		
		public void RemoveItemFromContainerWhere(ItemContainer container, Func<SelleMex.Data.Item.Item, ItemDefinition, bool> where)
		{
			items.RemoveItemFromContainerWhere(container, where);
		}

		public long? FindEntityUniqueIdByCharacterName(string name)
		{
			return this.world.CacheCharacterNameToUniqueId.Get(name);
		}

		public long? GetEntityUidByEntity(Entity e)
		{
			if (e != null)
			{
				return e.UniqueId;
			}
			return null;
		}
		
		/// <summary>
		/// A string that does not parse as a long returns null without a lookup.
		/// </summary>
		public Entity GetEntityByEntityUid(string entityUid)
		{
			long uid = 0;
			if(long.TryParse(entityUid, out uid))
			{
				return this.world.EntityWorld.EntityManager.GetEntityByUniqueId(uid);
			}
			return null;
		}

		public Entity GetEntityByEntityUid(long entityUid)
		{
			return world.EntityWorld.EntityManager.GetEntityByUniqueId(entityUid);
		}

		/// <summary>
		/// Returns the ACName if there is one, otherwise the runtime id, for example "#42". A null
		/// entity gives "???", the same fallback the uid overload passes to NameHelper.
		/// </summary>
		public string GetName(Entity e)
		{
			if (e == null)
			{
				return "???";
			}
			var ac = e.GetComponent<ACName>();
            if (ac != null)
            {
                return ac.Name;
            }
            return string.Format("#{0}", e.Id);
		}

		public string GetName(long entityUid)
		{
			return SelleMex.Game.Helpers.NameHelper.GetName(this.world, entityUid, "???");
		}

		public Map GetMap()
		{
			return this.map;
		}

		public WorldClock GetClock()
		{
			return this.world.Clock;
		}

		public SkillInstances GetSkillInstances()
		{
			return this.world.SkillInstances;
		}

		/// <summary>
		/// Writes the base speed only when it differs by more than float.Epsilon.
		/// ASCharacterEffects.ApplyEffects then runs again on the character.
		/// </summary>
		public void SetBaseMoveSpeed(Entity entity, float speed)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				if (Math.Abs(ac.MoveSpeedBase - speed) > float.Epsilon)
				{
					if (log.IsInfoEnabled) log.InfoFormat("set {0}'s base speed to {1}", entity, speed);
					ac.MoveSpeedBase = speed;
					ASCharacterEffects.ApplyEffects(world, entity, ac);
				}
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("can not set base speed, {0} is no character", entity);
			}
		}

		/// <summary>
		/// A shared stash entity that keeps a separate SECRET_STASH container per visitor, mapped
		/// from the visitor's unique id to a container id. A known visitor's container is pointed
		/// at this stash again and returned. A new visitor gets a container created for them, with
		/// the stash's default rule set, located at the stash. A mapped id whose container no
		/// longer exists returns null with an error.
		/// </summary>
		public SelleMex.Data.Item.ItemContainer SetOrCreateSecretStashAtMulti(Entity interactorEntity, Entity stashEntity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("entity {0} got a new secret stash at entity {1}", interactorEntity, stashEntity);
			
			var ss = stashEntity.GetComponent<ACSecretStashMulti>();
			if (ss == null)
			{
				if (log.IsErrorEnabled) log.ErrorFormat("no multi stash at {0} for {1}", stashEntity, interactorEntity);
				return null;
			}

			int containerId = 0;
			if (ss.EntityUidToItemContainerIdMap != null && ss.EntityUidToItemContainerIdMap.TryGetValue(interactorEntity.UniqueId, out containerId))
			{
				var container = items.FindItemContainer(containerId);
				if (container != null)
				{
					container.EntityUniqueId = stashEntity.UniqueId;
					return container;
				}
				else
				{
					if (log.IsErrorEnabled) log.ErrorFormat("invalid item container id {0} at stash {1} for {2}", containerId, stashEntity, interactorEntity);
					return null;
				}
			}
			else
			{
				var container = items.CreateItemContainer(ItemContainerType.SECRET_STASH, interactorEntity);
				container.RuleSet = ss.DefaultItemContainerRuleSet;
				container.EntityUniqueId = stashEntity.UniqueId;
				if (ss.EntityUidToItemContainerIdMap == null)
				{
					ss.EntityUidToItemContainerIdMap = new Dictionary<long, int>();
				}
				ss.EntityUidToItemContainerIdMap[interactorEntity.UniqueId] = container.Id;
				return container;
			}
		}

		/// <summary>
		/// Moves an entity's single personal stash to stashEntity. ACSecretStashOwner is added if
		/// missing, but no container is created here: an owner whose ItemContainerId is 0 gets an
		/// error and null. The container object is resolved lazily from its id, and both the
		/// container and the owner component record the new stash location.
		/// </summary>
		public SelleMex.Data.Item.ItemContainer SetOrCreateSecretStashAt(Entity interactorEntity, Entity stashEntity)
		{
			if (log.IsInfoEnabled) log.InfoFormat("entity {0} got a new secret stash at entity {1}", interactorEntity, stashEntity);

			var ss = interactorEntity.GetComponent<ACSecretStashOwner>();
			if (ss == null)
			{
				ss = new ACSecretStashOwner();
				interactorEntity.AddComponent(ss);
			}
			if (ss.ItemContainerId == 0)
			{
				if (log.IsErrorEnabled) log.ErrorFormat("secret stash owner {0} without an assigned item container", interactorEntity);
				return null;
			}
			if (ss.ItemContainer == null)
			{
				ss.ItemContainer = items.FindItemContainer(ss.ItemContainerId);
			}
			ss.ItemContainer.EntityUniqueId = stashEntity.UniqueId;
			ss.LocationEntityUniqueId = stashEntity.UniqueId;
			return ss.ItemContainer;
		}

		/// <summary>
		/// Tests up to maxTries random points around pos until a sphere of the given radius is free
		/// of hard character collisions in the dimension. The search distance grows with the try
		/// index, mapped from 0..maxTries onto 0..searchRadius. Returns null with a warning when
		/// every try fails, including at once when maxTries is 0 or less.
		/// </summary>
		public Vec2? TryToFindEmptyPosition(Vec2 pos, float radius, float searchRadius, int maxTries, int dimension)
		{
			for(int i = 0; i < maxTries; ++i)
			{
				float dist = GameMathHelper.MapInto(i, 0f, maxTries, 0f, searchRadius);
				
				float dirX = UnityEngine.Random.Range(-1f, 1f);
				float dirY = UnityEngine.Random.Range(-1f, 1f);
				// A direction that normalizes to zero leaves the test point at the mapped distance
				// of zero from pos.
				Vec2 posTest = pos + (new Vec2(dirX, dirY).NormalizeOrZero * dist);
				if (fs.IsPositionSphereEmpty(posTest, radius, null, CollisionCategories.CharacterCollidesWithHard, dimension))
				{
					return posTest;
				}
			}
			if (log.IsWarnEnabled) log.WarnFormat("could not find a free position around {0} | {1} after {2} tries", pos, searchRadius, maxTries);
			return null;
		}

		/// <summary>
		/// The world stores the inverse flag. A null world ignores the setter, and
		/// GetCanCreateCharacter reports false.
		/// </summary>
		public void SetCanCreateCharacters(bool canCreate)
		{
			if (this.world != null)
			{
				this.world.IsCharacterCreationForbidden = !canCreate;
			}
		}

		public bool GetCanCreateCharacter()
		{
			return this.world != null ? this.world.IsCharacterCreationForbidden == false : false;
		}

		/// <summary>
		/// Ends the world at most once, guarded by IsWorldEnded. It shows a popup in dimension 0,
		/// records the end timestamp and the final process tick count from balancing, and credits
		/// every surviving character with an "endgame_survive" challenge count. Survivors are those
		/// without limited lives, or with at least one life left.
		/// </summary>
		public void EndTheWorld()
		{
			if (this.world != null && this.world.IsWorldEnded == false)
			{
				this.ShowPopupToAll(0, Tr._("popup_world_end_online"));
				
				this.world.IsWorldEnded = true;
				this.world.UnixTimestampOfWorldEnd = this.world.Clock.UnixTimestamp();
				this.world.WorldEndFinalProcessTicks = balancing.WorldEndFinalProcessTicks;

				foreach(var it in this.world.EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACCharacter))))
				{
					var ac = it.GetComponent<ACCharacter>();
					if (ac != null)
					{
						if (!ac.HasLimitedLives || (ac.HasLimitedLives && ac.LivesLeft > 0))
						{
							ChallengeCounterHelper.Inc(it, "endgame_survive", 1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Counts entities that have both ACCharacter and ACOwner with this clan id. A null world
		/// counts 0.
		/// </summary>
		public int GetClanMemberCount(int clanId)
		{
			if (this.world == null)
			{
				return 0;
			}
			return this.world.EntityWorld.EntityManager.GetEntities(Aspect.All(typeof(ACCharacter), typeof(ACOwner)))
				.Select(it => it.GetComponent<ACOwner>())
				.Where(it => it.ClanId == clanId)
				.Count();
		}
		
		public void OpportunitySolve(Entity entity, string opportunityId)
		{
			ASOpportunity.NotifySolved(entity, opportunityId);
		}

		public void Say(int dimension, Entity entity, string text)
		{
			EventBus.Broadcast(EventBusEvent.SEND_LOCAL_CHAT, dimension, entity, text);
		}

		public void SetScale(Entity entity, float scale)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				ac.MeshScaleBase = scale;
				BodyChangeHelper.Notify(world.EntityWorld, entity.UniqueId);
			}
		}

		/// <summary>
		/// The cooldown is set by ASCharacterCast for the skill named by its ini id. onlyIncrease
		/// is passed through to it.
		/// </summary>
		public void SetSkillCooldown(Entity entity, string skillIniId, float cooldownInSec, bool onlyIncrease)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().SetSkillCooldown(entity, ac, skillIniId, cooldownInSec, onlyIncrease);
			}
		}

		public bool IsCharacterInvisible(Entity entity)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				return VisibilityHelper.IsInvisible(ac);
			}
			return false;
		}
		
		/// <summary>
		/// Visibility is judged as otherEntity sees this character. Both HIDDEN and INVISIBLE
		/// count, and non-characters return false.
		/// </summary>
		public bool IsCharacterHiddenOrInvisible(Entity entity, Entity otherEntity)
		{
			var ac = entity?.GetComponent<ACCharacter>();
			if (ac != null)
			{
				var vis = VisibilityHelper.GetVisibility(entity, ac, otherEntity, this.balancing);
				return vis == VisibilityHelper.VisibilityType.HIDDEN || vis == VisibilityHelper.VisibilityType.INVISIBLE;
			}
			return false;
		}

		/// <summary>
		/// Adds or updates the entity's ACScheduledEvent and marks the global list dirty. An
		/// existing event with the same texts, type, position flag and timestamp kind is left alone
		/// when its time also matches. Unix times match after flooring, and game times match within
		/// 1 second. Example: a stored game time of 100.0 with a new 100.8 returns early, while
		/// 101.5 is written.
		/// </summary>
		public void SetGlobalScheduledEvent(Entity entity, string textLong, string type, bool hasPosition, string textShort, bool isUnixTimestamp, double timestamp)
		{
			var sys = world.EntityWorld.SystemManager.GetSystem<ASScheduledEvents>();
			var ev = entity.GetComponent<ACScheduledEvent>();
			{
				if (ev == null)
				{
					ev = new ACScheduledEvent();
					entity.AddComponent(ev);
				}
				else
				{
					if (ev.TextLong == textLong && ev.Type == type && ev.HasPosition == hasPosition && ev.TextShort == textShort && ev.IsUnixTimestamp == isUnixTimestamp)
					{
						if (isUnixTimestamp ? ev.UnixTimestamp == (int)Math.Floor(timestamp) : Math.Abs(ev.GameTimestamp - timestamp) <= 1.0)
						{
							return;
						}
					}
				}
				if (log.IsDebugEnabled) log.DebugFormat("SetGlobalScheduledEvent {0} {1} {2} {3}", entity.Id, textLong, isUnixTimestamp, timestamp);
				ev.TextLong = textLong;
				ev.Type = type;
				ev.HasPosition = hasPosition;
				ev.TextShort = textShort;
				ev.IsUnixTimestamp = isUnixTimestamp;
				// Unix timestamps are floored to whole seconds, so 1234.9 is stored as 1234. Game
				// timestamps keep the full double.
				if (isUnixTimestamp) ev.UnixTimestamp = (int)Math.Floor(timestamp);
				else ev.GameTimestamp = timestamp;
			}
			sys.MarkGlobalEventsDirty();
		}

		/// <summary>
		/// The global list is marked dirty only when a component was actually removed.
		/// </summary>
		public void RemoveGlobalScheduledEvent(Entity entity)
		{
			var sys = world.EntityWorld.SystemManager.GetSystem<ASScheduledEvents>();
			if (entity.GetComponent<ACScheduledEvent>() != null)
			{
				entity.RemoveComponent<ACScheduledEvent>();
				sys.MarkGlobalEventsDirty();
			}
		}
		
		/// <summary>
		/// Sends a temporary scheduled event to one receiver. Its id is the source entity's unique
		/// id as a string, which RemoveOneshotScheduledEvent uses to find it again. The position is
		/// the entity's position at send time.
		/// </summary>
		public void SetOneshotScheduledEvent(Entity receivingEntity, Entity entity, string textLong, string type, bool hasPosition, string status, bool isUnixTimestamp, float timestamp)
		{
			if (entity != null && receivingEntity != null)
			{
				this.world.EntityWorld.SystemManager.GetSystem<ASScheduledEvents>().SendTemporaryScheduledEvent(receivingEntity, new EventScheduled
				{
					HasPosition = hasPosition,
					TextLong = textLong,
					Type = type,
					TextShort = status,
					Timestamp = ACScheduledEvent.Timestamp(world.Clock, isUnixTimestamp, timestamp),
					Id = entity.UniqueId.ToString(),
					Position = PositionHelper.GetPosition(entity),
				});
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to send oneshot scheduled event: receivingEntity={0} entity={1} name={2} type={3} status={4}", receivingEntity, entity, textLong, type, status);
			}
		}

		public void RemoveOneshotScheduledEvent(Entity receivingEntity, Entity entity)
		{
			if (entity != null  && receivingEntity != null)
			{
				this.world.EntityWorld.SystemManager.GetSystem<ASScheduledEvents>().RemoveTemporaryScheduledEvent(receivingEntity, entity.UniqueId.ToString());
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to remove oneshot scheduled event: receivingEntity={0} entity={1}", receivingEntity, entity);
			}
		}

		/// <summary>
		/// The popup is registered with ASScripts, which keeps onAnswer. The text is set on the
		/// returned object afterwards, and the whole object is serialized into a payload delivered
		/// only to the answering entity.
		/// </summary>
		public void ScriptShowPopup(Entity scriptEntity, Entity answeringEntity, string title, string onAnswer, List<string> options, string text)
		{
			if (scriptEntity != null && answeringEntity != null)
			{
				var popup = world.EntityWorld.SystemManager.GetSystem<ASScripts>().ShowPopup(scriptEntity, answeringEntity, title, onAnswer, options);
				popup.Text = text;
				gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.SHOW_POPUP_WITH_ANSWERS, answeringEntity).Payload = SelleMex.Data.Data.Serialize(popup);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to show script popup : answeringEntity={0} entity={1}", answeringEntity, scriptEntity);
			}
		}

		/// <summary>
		/// Same flow as ScriptShowPopup, but the popup is registered with the skill system under
		/// the skill instance.
		/// </summary>
		public void SkillShowPopup(SkillInstance skillInstance, Entity answeringEntity, string title, string onAnswer, List<string> options, string text)
		{
			if (skillInstance != null && answeringEntity != null)
			{
				var popup = world.EntityWorld.SystemManager.GetSystem<ASSkillSystem>().ShowSkillPopup(skillInstance, answeringEntity, title, onAnswer, options);
				popup.Text = text;
				gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.SHOW_POPUP_WITH_ANSWERS, answeringEntity).Payload = SelleMex.Data.Data.Serialize(popup);
			}
			else
			{
				if (log.IsWarnEnabled) log.WarnFormat("failed to show skill popup : answeringEntity={0} skillInstance={1}", answeringEntity, skillInstance);
			}
		}

		/// <summary>
		/// The guide is serialized into a payload for one entity. The referenced entity is sent as
		/// its runtime id, or 0 when none is given.
		/// </summary>
		public void ShowVisualGuide(Entity showToEntity, string id, string type, Entity entity, Vec2 pos, float number, float time)
		{
			if (showToEntity != null)
			{
				gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.SHOW_VISUAL_GUIDE, showToEntity).Payload = SelleMex.Data.Data.Serialize(new VisualGuide
				{
					Id = id,
					Type = type,
					EntityId = entity != null ? entity.Id : 0,
					Position = pos,
					Number = number,
					Time = time
				});
			}
		}

		public void RemoveVisualGuides(Entity showToEntity, string id)
		{
			if (showToEntity != null)
			{
				gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.HIDE_VISUAL_GUIDE, showToEntity).Text = id;
			}
		}

		/// <summary>
		/// Returns true only when ASItems completes without throwing. A GameExceptions message is
		/// shown to the interactor as a popup before false is returned. Any other exception is
		/// swallowed and also returns false.
		/// </summary>
		public bool TryToLearnSkillFromPatternItem(Entity interactorEntity, ItemContainer itemContainer, ItemDefinition patternItemDef)
		{
			if (interactorEntity == null || itemContainer == null || patternItemDef == null)
			{
				return false;
			}
			try
			{
				var ac = interactorEntity.GetComponent<ACCharacter>();
				if (ac == null)
				{
					return false;
				}
				items.TryToLearnSkillFromPatternItem(interactorEntity, ac, itemContainer, patternItemDef.Id);
				return true;
			}
			catch(GameExceptions e)
			{
				ShowPopupToEntity(interactorEntity, e.Message);
				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Walks the tracker's open container ids in order and returns the first that still
		/// resolves to a container of the requested type. Stale ids are skipped.
		/// </summary>
		public ItemContainer GetOpenContainerOfType(Entity interactorEntity, ItemContainerType containerType)
		{
			if (interactorEntity == null)
			{
				return null;
			}
			var openContainerTracker = interactorEntity.GetComponent<ACOpenContainerTracker>();
			if (openContainerTracker != null)
			{
				if (openContainerTracker.OpenContainerIds != null && openContainerTracker.OpenContainerIds.Count > 0)
				{
					return openContainerTracker.OpenContainerIds.Select(id => items.FindItemContainer(id)).Where(it => it != null && it.Type == containerType).FirstOrDefault();
				}
			}
			return null;
		}

		public UKTuple<WeaponType?, ArmorType?> GetCharacterWeaponArmor(Entity entity)
		{
			var bodyEntityAC = entity?.GetComponent<ACCharacter>();
			if (bodyEntityAC != null)
			{
				return new UKTuple<WeaponType?, ArmorType?>(bodyEntityAC.Weapon, bodyEntityAC.Armor);
			}
			return new UKTuple<WeaponType?, ArmorType?>(null, null);
		}

		/// <summary>
		/// Dimension 0 is refused. Otherwise every active entity in the dimension is deleted
		/// directly, without the item cleanup that DeleteEntity performs.
		/// </summary>
		public void WipeDimension(int dimension)
		{
			if (dimension == 0)
			{
				if (log.IsWarnEnabled) log.Warn("you are not allowed to wipe the 0 dimension");
				return;
			}
			else
			{
				foreach(var it in this.world.EntityWorld.EntityManager.ActiveEntities)
				{
					if (VisibilityHelper.GetDimension(it) == dimension)
					{
						it.Delete();
					}
				}
			}
		}

		/// <summary>
		/// An empty or null text removes the welcome component. Any other text creates or updates
		/// it.
		/// </summary>
		public void SetWelcomeMessage(Entity entity, string text, bool isRemovedOnShow)
		{
			var ac = entity.GetComponent<ACWelcomeText>();
			if (string.IsNullOrEmpty(text))
			{
				if (ac != null)
				{
					entity.RemoveComponent<ACWelcomeText>();
				}
			}
			else
			{
				if (ac == null)
				{
					ac = new ACWelcomeText();
					entity.AddComponent(ac);
				}
				ac.Text = text;
				ac.IsRemovedOnShow = isRemovedOnShow;
			}
		}

		/// <summary>
		/// Needs both ACCharacter and ACFarseer. The skill id is turned into its belt slot, and
		/// ASCharacterCast decides, with false as the last CanCast argument.
		/// </summary>
		public bool IsPossibleToCast(Entity entity, int skillId)
		{
			if (entity == null)
			{
				return false;
			}
			var ac = entity.GetComponent<ACCharacter>();
			var acf = entity.GetComponent<ACFarseer>();
			if (ac != null && acf != null)
			{
				int slot = ac.SkillBelt.FindIndexOfId(skillId);
				return world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().CanCast(entity, acf, ac, slot, false);
			}
			return false;
		}

		/// <summary>
		/// A non-null target sets or replaces the link to its unique id. A null target removes the
		/// link.
		/// </summary>
		public void Lifelink(Entity entity, Entity toEntity)
		{
			if (entity == null)
			{
				return;
			}
			if (toEntity != null)
			{
				var ac = entity.GetComponent<ACLifelink>();
				if (ac == null)
				{
					ac = new ACLifelink();
					entity.AddComponent(ac);
				}
				ac.EntityUid = toEntity.UniqueId;
			}
			else
			{
				if (entity.GetComponent<ACLifelink>() != null)
				{
					entity.RemoveComponent<ACLifelink>();
				}
			}
		}

		/// <summary>
		/// The sound 2D variants differ only in delivery: to a dimension, to a sphere within a
		/// dimension, to one entity, or to one clan.
		/// </summary>
		public void Sound2DToAll(int dimension, string name)
		{
			gameEvent.AddType(GameEvent.GameEventType.SOUND_PLAY_2D).Dimension(dimension).Name = name;
		}
		
		public void Sound2DToSphere(int dimension, string name, Vec2 position, float radius)
		{
			gameEvent.AddDeliveredOnlyToSphere(GameEvent.GameEventType.SOUND_PLAY_2D, position, radius).Dimension(dimension).Name = name;
		}
		
		public void Sound2DToOne(Entity e, string name)
		{
			gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.SOUND_PLAY_2D, e).Name = name;
		}

		public void Sound2DToClanId(int clanId, string name)
		{
			gameEvent.AddDeliveredOnlyToClanId(GameEvent.GameEventType.SOUND_PLAY_2D, clanId).Name = name;
		}

		/// <summary>
		/// Creates a standalone link entity between two entities, tied to the skill instance and
		/// owning its break callback. fromEntity, toEntity and the skill instance must be non-null.
		/// The entity is put into group "EFFECTLINK" and labeled "effectlink".
		/// </summary>
		public Entity CreateLink(SkillInstance executeContextSkillInstance, Entity fromEntity, Entity toEntity, int maxCount, string linkType, string onBreakCallback, float maxDistance, string asset)
		{
			var e = world.EntityWorld.CreateEntity();
			e.AddComponent(
				new ACEffectLink()
				{
					FromEntityUid = fromEntity.UniqueId,
					ToEntityUid = toEntity.UniqueId,
					SkillInstanceId = executeContextSkillInstance.Id,
					OnBreakCallback = onBreakCallback,
					LinkType = linkType,
					MaxDistance = maxDistance,
					Asset = asset,
					MaxCountKey = $"{linkType}_{executeContextSkillInstance.CasterUniqueId}",
					MaxCount = maxCount
				});
			e.Group = "EFFECTLINK";
			world.EntityWorld.LabelManager.Add("effectlink", e);
			return e;
		}

		/// <summary>
		/// Priority-queue node for the sphere queries. Priority holds either a negated score or a
		/// distance, and the heap dequeues lowest first.
		/// </summary>
		private class EntityWithDist : PriorityQueueNode
		{
			public Entity Entity;
			
			public EntityWithDist(Entity e, float prio)
			{
				this.Entity = e;
				this.Priority = prio;
			}
		}
	}
}
