/*
 * Base class for the game's serializable entity components: it implements Artemis's IComponent, so
 * subclasses attach to entities, and its ProtoInclude list lets protobuf-net store a component
 * through this base type and read it back as the right subclass. Each include pairs a field number
 * with one concrete class, and that number is what the stream records to choose the type. The
 * three virtual hooks let a subclass set itself up, prepare before being written and rebuild state
 * after being read; the base versions are empty.
 */
using Artemis.Attributes;
using Artemis.Interface;
using Artemis;
using ProtoBuf;

	// These numbers are part of the stored format: each must stay unique and unchanged, since
	// renumbering or reusing one makes saved data decode as a different component, and a new
	// component needs a fresh number, for example 179 after ACUtilityAi's 178. Gaps such as 113,
	// 114 and 122 are not assigned here.
	[ProtoInclude(100, typeof(ACAiControlled))]
	[ProtoInclude(101, typeof(ACCharacter))]
	[ProtoInclude(102, typeof(ACColor))]
	[ProtoInclude(103, typeof(ACDestination))]
	[ProtoInclude(104, typeof(ACDestinationColor))]
	[ProtoInclude(105, typeof(ACFarseer))]
	[ProtoInclude(106, typeof(ACKeyboardControlled))]
	[ProtoInclude(107, typeof(ACLifetime))]
	[ProtoInclude(108, typeof(ACProjectile))]
	[ProtoInclude(109, typeof(ACName))]
	[ProtoInclude(110, typeof(ACMovementDirectional))]
	[ProtoInclude(111, typeof(ACMovementStepped))]
	[ProtoInclude(112, typeof(ACStatic))]
	[ProtoInclude(115, typeof(ACLastActive))]
	[ProtoInclude(116, typeof(ACRay))]
	[ProtoInclude(117, typeof(ACSpatialGridDynamic))]
	[ProtoInclude(118, typeof(ACSpatialGridStatic))]
	[ProtoInclude(119, typeof(ACFootsteps))]
	[ProtoInclude(120, typeof(ACHitbox))]
	[ProtoInclude(121, typeof(ACTicker))]
	[ProtoInclude(123, typeof(ACMobSpawn))]
	[ProtoInclude(124, typeof(ACTrigger))]
	[ProtoInclude(125, typeof(ACPosition))]
	[ProtoInclude(126, typeof(ACItemContainer))]
	[ProtoInclude(127, typeof(ACItemDatabase))]
	[ProtoInclude(128, typeof(ACGear))]
	[ProtoInclude(129, typeof(ACExperience))]
	[ProtoInclude(130, typeof(ACDamageStats))]
	[ProtoInclude(131, typeof(ACXpGain))]
	[ProtoInclude(132, typeof(ACRemoveEmptyItemContainer))]
	[ProtoInclude(133, typeof(ACResources))]
	[ProtoInclude(134, typeof(ACOwner))]
	[ProtoInclude(135, typeof(ACClanDatabase))]
	[ProtoInclude(136, typeof(ACScript))]
	[ProtoInclude(137, typeof(ACInfoText))]
	[ProtoInclude(138, typeof(ACSpawnPoint))]
	[ProtoInclude(139, typeof(ACDecay))]
	[ProtoInclude(140, typeof(ACMapMarker))]
	[ProtoInclude(141, typeof(ACBindPoint))]
	[ProtoInclude(142, typeof(ACHealth))]
	[ProtoInclude(143, typeof(ACStatistics))]
	[ProtoInclude(144, typeof(ACNoStatisticsTracking))]
	[ProtoInclude(145, typeof(ACMapMarkerLocal))]
	[ProtoInclude(146, typeof(ACSpatialRadius))]
	[ProtoInclude(147, typeof(ACChangeMonitor))]
	[ProtoInclude(148, typeof(ACDropTableSpawner))]
	[ProtoInclude(149, typeof(ACSecretStashOwner))]
	[ProtoInclude(150, typeof(ACRespectClanDonationBuilding))]
	[ProtoInclude(151, typeof(ACRespectClanDonation))]
	[ProtoInclude(152, typeof(ACRespectCharacterDonation))]
	[ProtoInclude(153, typeof(ACGlobalName))]
	[ProtoInclude(154, typeof(ACMoveItemQueue))]
	[ProtoInclude(155, typeof(ACEnforceCharacterSettings))]
	[ProtoInclude(156, typeof(ACSandStorm))]
	[ProtoInclude(157, typeof(ACReactToSandStorm))]
	[ProtoInclude(158, typeof(ACScriptTicker))]
	[ProtoInclude(159, typeof(ACSpectator))]
	[ProtoInclude(160, typeof(ACScheduledEvent))]
	[ProtoInclude(161, typeof(ACAccount))]
	[ProtoInclude(162, typeof(ACRank))]
	[ProtoInclude(163, typeof(ACOpenContainerTracker))]
	[ProtoInclude(164, typeof(ACDimension))]
	[ProtoInclude(165, typeof(ACTemplate))]
	[ProtoInclude(166, typeof(ACArea))]
	[ProtoInclude(167, typeof(ACWelcomeText))]
	[ProtoInclude(168, typeof(ACSkillEntityTargetRelay))]
	[ProtoInclude(169, typeof(ACSecretStashMulti))]
	[ProtoInclude(170, typeof(ACPet))]
	[ProtoInclude(171, typeof(ACLifelink))]
	[ProtoInclude(172, typeof(ACWatcher))]
	[ProtoInclude(173, typeof(ACEffectLink))]
	[ProtoInclude(174, typeof(ACEffectLinkTarget))]
	[ProtoInclude(175, typeof(ACAudio))]
	[ProtoInclude(176, typeof(ACLimitedLives))]
	[ProtoInclude(177, typeof(ACThirst))]
	[ProtoInclude(178, typeof(ACUtilityAi))]
	[ProtoContract]
	public class ComponentSerializable : IComponent
	{
		// Empty here, so overrides need not call base.
		public virtual void Setup()
		{
		}

		// The flag reaches overrides unchanged; the base implementation ignores it and does
		// nothing.
		public virtual void PrepareSerialization(bool throwExceptionsOnError)
		{
		}

		// Supplies the entity and world after reading, since fields without ProtoMember, such as
		// ACTrigger.Body or ACSecretStashOwner.ItemContainer, are not restored from the stream.
		public virtual void PostDeserialization(Entity entity, EntityWorld entityWorld)
		{
		}
	}
