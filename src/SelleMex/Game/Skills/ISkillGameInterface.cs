/*
 * Declares the contract through which skill code reaches the game world: entity lookup, combat
 * effects, sounds, spawning, items and containers, labels, clans, statistics and map markers. All
 * of it is addressed through Artemis entities, integer dimensions and Vec2 positions. Spatial and
 * group queries share the QueryFlags enum to choose which kinds of entity come back. They write
 * their hits into a list the caller owns instead of returning a new one. Deferred work such as
 * projectiles, tickers, triggers, delayed invocations and popups is tied to a SkillInstance and
 * names its follow-up by string rather than by delegate.
 */
using System;
using System.Collections.Generic;
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Data.Scripting;

namespace SelleMex.Game.Skills {
	/// <summary>
	/// Bit flags meant to be OR-ed: the five single bits take the values 1, 2, 4, 8 and 16, so any
	/// subset of them forms a distinct mask and QUERY_NONE is the empty set.
	/// </summary>
	[Flags]
	public enum QueryFlags {
		QUERY_NONE = 0,
		QUERY_CHARACTER_ALIVE = 1 << 0,
		QUERY_CHARACTER_DEAD = 1 << 1,
		QUERY_HEALTH_ALIVE = 1 << 2,
		QUERY_HEALTH_DEAD = 1 << 3,
		QUERY_INANIMATE = 1 << 4,

		/// <summary>
		/// Worked values of the combinations: CHARACTER is 1|2 = 3, HEALTH is 4|8 = 12, ANIMATE is
		/// 3|12 = 15, and ALL adds INANIMATE for 15|16 = 31.
		/// </summary>
		QUERY_COMB_CHARACTER = QUERY_CHARACTER_ALIVE | QUERY_CHARACTER_DEAD,
		QUERY_COMB_HEALTH = QUERY_HEALTH_ALIVE | QUERY_HEALTH_DEAD,
		QUERY_COMB_ANIMATE = QUERY_COMB_CHARACTER | QUERY_COMB_HEALTH,
		QUERY_COMB_ALL = QUERY_COMB_ANIMATE | QUERY_INANIMATE,
		/// <summary>
		/// ALIVE is 1|4 = 5 and DEAD is 2|8 = 10, each taking one bit from the character pair and
		/// one from the health pair rather than combining within a pair.
		/// </summary>
		QUERY_COMB_ALIVE = QUERY_CHARACTER_ALIVE | QUERY_HEALTH_ALIVE,
		QUERY_COMB_DEAD = QUERY_CHARACTER_DEAD | QUERY_HEALTH_DEAD,
		/// <summary>
		/// The default equals ANIMATE (15), so it does not contain the QUERY_INANIMATE bit; a
		/// caller must pass that bit or QUERY_COMB_ALL explicitly to include it.
		/// </summary>
		QUERY_COMB_DEFAULT = QUERY_COMB_ANIMATE
	}

	/// <summary>
	/// Per-candidate predicate passed to QueryEntitySphereSmart; it receives an Artemis entity
	/// together with a Vec2 position and answers with a bool.
	/// </summary>
	public delegate bool QuerySmartShapeFilter(Artemis.Entity entity, Vec2 pos);

	public interface ISkillGameInterface {
		Vec2 GetPosition(Entity e);
		float GetRadius(Entity entity);
		void Chat(int dimension, string text);
		void SoundPlayAt(int dimension, string name, Vec2 position, int context, float radius);
		void SoundStopAt(int dimension, string name, Vec2 position, int context, float radius);
		void Sound2DToAll(int dimension, string name);
		void Sound2DToSphere(int dimension, string name, Vec2 position, float radius);
		void Sound2DToOne(Entity e, string name);
		void Sound2DToClanId(int clanId, string name);
		/// <summary>
		/// Damage takes two entities: the one receiving the amount and applyBuffsFromCausingEntity.
		/// It also takes a DamageType and the causing skill definition id as an int.
		/// EffectiveDamage below takes the same causing entity and type and returns a float.
		/// </summary>
		void Damage(Entity e, float amount, Artemis.Entity applyBuffsFromCausingEntity, DamageType type, int causingSkillDefinitionId);
		void Heal(Entity e, float amount, Artemis.Entity applyBuffsFromCausingEntity);
		void Energy(Entity e, float amount, Artemis.Entity applyBuffsFromCausingEntity);
		/// <summary>
		/// Slow, Stun and Invulnerable each take a SkillInstance, the same type that
		/// RemoveEffectsCausedBySkill and CountEffectsCausedBySkillInstance accept later.
		/// </summary>
		void Slow(Entity e, float factor, float time, SkillInstance skillInstance);
		bool Gank(Entity e);
		void Invulnerable(Entity e, float time, SkillInstance skillInstance);
		void Push(Entity e, Vec2 direction, bool ignoreSkillsCanNotMoveThisFlag, int dimension);
		void DeterminationInc(Entity e, float inc);
		void DeterminationImmunityInc(Entity e, float incSeconds);
		void DeterminationImmunitySet(Entity e, float seconds);
		void ReleaseOnlineCharacter(Entity entity);
		/// <summary>
		/// The three sphere queries differ in their inputs: the plain one is keyed by dimension,
		/// while the sorted and smart ones start from a caster entity and add maxCount and
		/// canTargetCaster. All three fill the caller-supplied result list and filter by an entity
		/// group name and QueryFlags.
		/// </summary>
		void QueryEntitySphere(int dimension, Vec2 pos, float radius, List<Entity> result, string whereEntityGroup, QueryFlags queryFlags);
		void QueryEntitySphereSorted(Entity caster, Vec2 pos, float radius, List<Entity> result, int maxCount, bool canTargetCaster, string whereEntityGroup, QueryFlags queryFlags);
		/// <summary>
		/// groupOrder is an array of TargetHelper.TargetGroup values, and shapeFilter is the
		/// QuerySmartShapeFilter delegate declared above.
		/// </summary>
		void QueryEntitySphereSmart(Entity caster, Vec2 pos, float radius, List<Entity> result, int maxCount, SelleMex.Game.Helpers.TargetHelper.TargetGroup[] groupOrder, bool canTargetCaster, QuerySmartShapeFilter shapeFilter, string whereEntityGroup, QueryFlags queryFlags);
		void Stun(Entity e, float time, SkillInstance skillInstance);
		/// <summary>
		/// The int param given here is the same kind of value that RemoveEffectsWithParam and
		/// CountEffectsWithParam take as their only filter besides the entity; the removal methods
		/// report an int count.
		/// </summary>
		void AddEffect(Entity e, EffectType effect, float factor, float duration, SkillInstance skillInstance, string onTriggered, bool endsOnCast, int param);
		int RemoveEffects(Entity e, EffectType effect, int count);
		int RemoveEffectsCausedBySkill(Entity e, SkillInstance skillInstance);
		void RemoveAllEffects(Entity e);
		int RemoveEffectsWithParam(Entity e, int param);
		/// <summary>
		/// Spawn methods return the created Artemis entity, which a caller can later pass to
		/// AttachLifetime or DeleteEntity. Targets are given as a Vec2 plus a long entity unique id
		/// rather than as an Entity.
		/// </summary>
		Entity SpawnProjectile(int dimension, bool isRay, float radius, string asset, Vec2 src, Vec2 dst, float velocity, float range, Entity source, string onHit, SkillInstance skillInstance, int entityHitCount);
		Entity SpawnTicker(SkillInstance skillInstance, Vec2 target_pos, long target_entity_uid, int ticks, float timeout, string callback);
		Entity SpawnTrigger(SkillInstance skillInstance, Vec2 pos, float radius, float timeout, string enterCallback, string leaveCallback);
		void DeleteEntity(Entity e);
		void AttachLifetime(Entity e, float timeout);
		void AttachStaticAsset(Entity e, string asset, Entity onlyVisibleToEntity);
		float EffectiveDamage(Entity causingEntity, float dmg, DamageType type);
		float EffectiveHeal(Entity causingEntity, float heal);
		void DebugSphere(Vec2 pos, float radius, float r, float g, float b, float a);
		void DebugLine(Vec2 pos0, Vec2 pos1, float r, float g, float b, float a);
		void DebugCube(Vec2 pos, Vec2 size, float r, float g, float b, float a);
		Entity SpawnVfx(int dimension, string asset, Vec2 pos0, float size0, Vec2 pos1, float size1, float duration, bool boolean, Entity entity);
		void ShowVfx(int dimension, string asset, Vec2 pos0, float size0, Vec2 pos1, float size1, float duration, bool boolean, Entity entity);
		void Teleport(Entity e, Vec2 pos, bool ignoreSkillsCanNotMoveThisFlag);
		/// <summary>
		/// InvokeLater has the same target and callback parameters as SpawnTicker but no tick
		/// count, and it returns void, so no handle comes back to the caller.
		/// </summary>
		void InvokeLater(SkillInstance skillInstance, Vec2 target_pos, long target_entity_uid, float timeout, string callback);
		/// <summary>
		/// Entity and item-container values are read and written as object, addressed by component
		/// and key strings. Callers must cast what the getters return and get no compile-time check
		/// on what they store.
		/// </summary>
		object GetEntityValue(Entity entity, string component, string key);
		void SetEntityValue(Entity entity, string component, string key, object val);
		object GetItemContainerValue(ItemContainer itemContainer, string key);
		void SetItemContainerValue(ItemContainer itemContainer, string key, Object val);
		void StopChanneling(Entity e, SkillInstance skillInstance);
		void StopAllOtherChannelings(Entity e, SkillInstance skillInstance);
		void AnimationSetFullBodyOverrideState(Entity e, string stateName);
		void AnimationPlayOnce(Entity e, string animName);
		void InterruptCast(Entity e);
		void InterruptCastEasy(Entity entity);
		void GainXp(Entity e, ASProgression.XpType type, float xp);
		/// <summary>
		/// Item mutators take the holding container alongside the item, and NotifyItemUpdate takes
		/// the same pair.
		/// </summary>
		void DestroyItem(Item item, ItemContainer container);
		Item CreateItem(ItemDefinition def, int stacks, ItemContainer container);
		void SetItemStacks(Item item, int stacks, ItemContainer container);
		void MoveItem(Item item, ItemContainer holdingContainer, ItemContainer destinationContainer);
		void MoveAllItems(ItemContainer holdingContainer, ItemContainer destinationContainer);
		/// <summary>
		/// MoveAllItemsWhere and RemoveItemFromContainerWhere filter with a predicate that receives
		/// both the item and its ItemDefinition.
		/// </summary>
		void MoveAllItemsWhere(ItemContainer holdingContainer, ItemContainer destinationContainer, Func<Item, ItemDefinition, bool> where);
		void MoveAllItemsIfPossible(ItemContainer holdingContainer, ItemContainer destinationContainer);
		void SetItemLevel(Item item, int level, ItemContainer container);
		void SetItemParam(Item item, int param, ItemContainer container);
		void SetItemParamFloat(Item item, float paramFloat, ItemContainer container);
		void SetItemParamString(Item item, string paramString, ItemContainer container);
		void SetItemParamFloat2(Item item, float paramFloat2, ItemContainer container);
		void SetItemParamEntityUid(Item item, long paramUid, ItemContainer container);
		void SetItemNameCreator(Item item, string nameCreator, ItemContainer holdingContainer);
		void RemoveItemFromContainerWhere(ItemContainer container, Func<Item, ItemDefinition, bool> where);
		bool HasContainerItemsOfType(ItemContainer container, ItemDefinition def, int stacks);
		int DestroyItemsOfDefinitionFromContainer(ItemContainer container, ItemDefinition def, int stacks);
		int DestroyItemsOfTypeFromContainer(ItemContainer container, string itemType, int stacks);
		/// <summary>
		/// Costs are a map from string to int count. HasInventoryOrContainerCosts and
		/// RemoveCostsInventoryOrContainer take identical arguments, so one cost dictionary can be
		/// checked and then removed.
		/// </summary>
		bool HasInventoryOrContainerCosts(Entity actingEntity, ItemContainer container, Dictionary<string, int> costs);
		void RemoveCostsInventoryOrContainer(Entity actingEntity, ItemContainer container, Dictionary<string, int> costs);
		void SetContainerTitleAndSubtitle(ItemContainer container, string title, string subtitle);
		/// <summary>
		/// Time returns a double, while GetClock returns the WorldClock object itself.
		/// </summary>
		double Time();
		Entity CreateEntity(int dimension, string template, Vec2 pos);
		ItemContainer GetContainerFromEntity(Entity entity, ItemContainerType containerType);
		ItemContainer GetAnyContainerFromEntity(Entity entity);
		Dictionary<string, int> GetContainerContent(ItemContainer container);
		List<Item> GetContainerItems(ItemContainer container);

		/// <summary>
		/// SetOwner records two owners at once, a clan id and an owning entity, and GetOwner hands
		/// back the same pair as a UKTuple&lt;int, Entity&gt;.
		/// </summary>
		void SetOwner(Entity ownedEntity, int clanId, Entity owningEntity);
		bool IsOwner(Entity ownedEntity, Entity possibleOwningEntity);
		UKTuple<int, Entity> GetOwner(Entity ownedEntity);
		void QueryEntityGroup(int dimension, string group, List<Entity> queryResult, QueryFlags queryFlags);
		bool HasLabel(string label, Entity entity);
		void AddLabel(string label, Entity entity);
		void RemoveLabel(string label, Entity entity);
		/// <summary>
		/// Labels are plain strings attached to entities. QueryEntityLabel and QueryEntityGroup
		/// both fill a caller-supplied list for one dimension under the given QueryFlags.
		/// </summary>
		void QueryEntityLabel(int dimension, string label, List<Entity> queryResult, QueryFlags queryFlags);
		IEnumerable<string> GetLabels(Entity entity);
		void SetInfoText(Entity entity, string text, string uiTemplate, Dictionary<string, Value> keyValueMap);
		void SetStaticAsset(Entity entity, string asset);
		void PingMapGlobal(int dimension, Vec2 pos, float duration);
		void PingMapLocal(int dimension, Vec2 pos, float duration, float radius);
		void SystemMsgLocal(int dimension, Vec2 pos, float radius, string text);
		string GetClanName(int clanId);
		bool IsSpecialNonPlayerClan(int clanId);
		string GetName(Entity e);
		/// <summary>
		/// Entities can be named either by Artemis Entity or by a long unique id, and
		/// GetEntityByEntityUid also accepts the id as a string. The nullable long returns let an
		/// implementation report that no id is available.
		/// </summary>
		string GetName(long entityUid);
		long? FindEntityUniqueIdByCharacterName(string name);
		long? GetEntityUidByEntity(Entity e);
		Entity GetEntityByEntityUid(string entityUid);
		Entity GetEntityByEntityUid(long entityUid);
		void SetItemContainerRuleSet(Entity entity, string ruleSet);
		string GetItemContainerRuleSet(Entity entity);
		bool IsCharacterDead(Entity entity);
		void SwitchCharacterWeapon(Entity entity, WeaponType weaponType);
		void SwitchCharacterArmor(Entity entity, ArmorType armorType);
		void SetMapMarker(Entity entity, string text, string image, bool isBlinking, string textOwnerEntity, string textOwnerClan, string imageSuffixOwnerEntity, string imageSuffixOwnerClan, bool isForcedInRange);
		void RemoveMapMarker(Entity entity);
		/// <summary>
		/// Dimensions are plain ints; FindFreeDimension returns one and WipeDimension takes one.
		/// </summary>
		void SetDimension(Entity entity, int dimension);
		int GetDimension(Entity entity);
		int FindFreeDimension();
		void SetMapMarkerLocal(Entity entity, string text, string image, bool isBlinking, string textOwnerEntity, string textOwnerClan, string imageSuffixOwnerEntity, string imageSuffixOwnerClan, float range, bool isForcedInRange, bool isHiddenWithinRange);
		void RemoveMapMarkerLocal(Entity entity);
		Entity GetBindPoint(Entity entity);
		void SetBindPoint(Entity entity, Entity bindToEntity);
		bool Resurrect(Entity entity);
		/// <summary>
		/// Exposes the underlying Artemis EntityWorld, giving callers direct access beyond what
		/// this interface mediates.
		/// </summary>
		EntityWorld GetEntityWorld();
		void ShowPopupToEntity(Entity entity, string text);
		void ShowPopupToAll(int dimension, string text);
		void ScriptShowPopup(Entity scriptEntity, Entity answeringEntity, string title, string onAnswer, List<string> options, string text);
		void CopyComponent(Entity srcEntity, Entity dstEntity, string component);
		void StatisticsCharacterInc(Entity characterEntity, string key, float inc);
		void StatisticsClanInc(int clanId, string key, float inc);
		void StatisticsCharacterSet(long entityUid, string key, float set);
		void StatisticsCharacterSet(Entity entity, string key, float set);
		void StatisticsClanSet(int clanId, string key, float set);
		bool HasContainer(Entity entity);
		ItemContainer AddItemContainer(Entity entity, ItemContainerType containerType, string ruleSet, InteractionType interaction);
		void RemoveItemContainer(Entity entity);
		Map GetMap();
		WorldClock GetClock();
		SkillInstances GetSkillInstances();
		int CountEffectsCausedBySkillInstance(Entity entity, SkillInstance skillInstance, EffectType effect);
		int CountEffectsWithParam(Entity entity, int param);
		int CountEffects(Entity e, EffectType effect);
		void SetBaseMoveSpeed(Entity entity, float speed);
		Entity GetEntityFromContainer(ItemContainer itemContainer);
		bool OpenContainerAtEntity(Entity interactorEntity, ItemContainer container);
		ItemContainer SetOrCreateSecretStashAt(Entity interactorEntity, Entity stashEntity);
		ItemContainer SetOrCreateSecretStashAtMulti(Entity interactorEntity, Entity stashEntity);
		void SystemMsgToEntity(Entity entity, string text);
		void SystemMsgToClanId(int clanId, string text);
		/// <summary>
		/// The nullable Vec2 return lets the search yield no position at all.
		/// </summary>
		Vec2? TryToFindEmptyPosition(Vec2 pos, float radius, float searchRadius, int maxTries, int dimension);
		void SetCanCreateCharacters(bool canCreate);
		bool GetCanCreateCharacter();
		void EndTheWorld();
		int GetClanMemberCount(int clanId);
		void OpportunitySolve(Entity entity, string opportunityId);
		void Say(int dimension, Entity entity, string text);
		bool IsLeaderOfClan(Entity entity, int clanId);
		int FindClanId(string name);
		void NotifyItemUpdate(Item item, ItemContainer holdingContainer);
		bool HasClanPermission(long entityUid, int clanId, SelleMex.Data.Clan.Clan.ClanRight permission);
		bool CanOpenContainer(ItemContainer container, Entity actingEntity);
		void SetScale(Entity entity, float scale);
		bool Recall(Entity entity);
		void InterruptSkill(Entity entity, SkillDefinition skillDef);
		int DropOMatItemsIntoContainer(string spawnOMatQuery, int amount, Vec2 position, ItemContainer container);
		/// <summary>
		/// The cooldown is passed in seconds as a float and the skill is named by a string id,
		/// unlike SetSkillsTo and IsPossibleToCast, which use int ids.
		/// </summary>
		void SetSkillCooldown(Entity entity, string skillIniId, float cooldownInSec, bool onlyIncrease);
		bool IsCharacterInvisible(Entity entity);
		bool IsCharacterHiddenOrInvisible(Entity entity, Entity otherEntity);
		/// <summary>
		/// The global variant takes its timestamp as a double while the oneshot variant takes a
		/// float; isUnixTimestamp accompanies the number in both.
		/// </summary>
		void SetGlobalScheduledEvent(Entity entity, string name, string type, bool hasPosition, string status, bool isUnixTimestamp, double timestamp);
		void RemoveGlobalScheduledEvent(Entity entity);
		void SetOneshotScheduledEvent(Entity receivingEntity, Entity entity, string name, string type, bool hasPosition, string status, bool isUnixTimestamp, float timestamp);
		void RemoveOneshotScheduledEvent(Entity receivingEntity, Entity entity);
		void SkillShowPopup(SkillInstance skillInstance, Entity entity, string title, string onAnswer, List<string> options, string text);
		void ShowVisualGuide(Entity showToEntity, string id, string type, Entity entity, Vec2 pos, float number, float time);
		void RemoveVisualGuides(Entity showToEntity, string id);
		void CloseContainerOnAllEntities(ItemContainer container);
		bool TryToLearnSkillFromPatternItem(Entity interactorEntity, ItemContainer itemContainer, ItemDefinition patternItemDef);
		ItemContainer GetOpenContainerOfType(Entity interactorEntity, ItemContainerType containerType);
		void SetBaseSkillsByWeaponAndArmor(Entity entity);
		/// <summary>
		/// Both parts of the tuple are nullable, so a character may report a weapon type, an armor
		/// type, either or neither.
		/// </summary>
		UKTuple<WeaponType?, ArmorType?> GetCharacterWeaponArmor(Entity entity);
		void SetSkillsTo(Entity entity, List<int> skillIds);
		void WipeDimension(int dimension);
		void TrackOnClient(Entity entityPlayer, string name, string param);
		void SetWelcomeMessage(Entity entity, string text, bool isRemovedOnShow);
		bool IsPossibleToCast(Entity entity, int skillId);
		void Lifelink(Entity entity, Entity toEntity);
		/// <summary>
		/// CreateLink returns the link as an entity and names its break handler by string, like the
		/// other callbacks here.
		/// </summary>
		Entity CreateLink(SkillInstance executeContextSkillInstance, Entity fromEntity, Entity toEntity, int maxCount, string linkType, string onBreakCallback, float maxDistance, string asset);
		int TryToSpawnPhase(string text);
		void TriggerMoveItemOnClient(Entity entity, Item srcItem, ItemContainer srcContainer, ItemContainer dstContainer, Item dstItem);
	}
}
