/*
 * Component linking an entity to a secret-stash item container, with only the container id and a
 * location entity id serialized; CreatePostProcess builds the container through the ASItems system
 * when none is recorded yet.
 */
using Artemis.Attributes;
using IniParser.Model;
using ProtoBuf;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;
using Artemis;
using log4net;
using log4net.Config;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSecretStashOwner : ComponentSerializable
	{
		public void CreatePostProcess(EntityWorld world, Entity e, ACSecretStashOwner stashOwner, SectionData section)
		{
			// Skips creation when an id is already set, such as one read back from storage, or
			// when the section has a NoInitialItemContainer key of any value.
			if (this.ItemContainerId <= 0 && !section.Keys.ContainsKey("NoInitialItemContainer"))
			{
				ASItems system = world.SystemManager.GetSystem<ASItems>();
				ItemContainer itemContainer = system.CreateItemContainer(ItemContainerType.SECRET_STASH, e);
				this.ItemContainerId = itemContainer.Id;
				// Both the id and the reference are kept, because only the id survives
				// serialization.
				this.ItemContainer = itemContainer;
				ACItemContainer.CreatePostProcessContainerHelper(section, itemContainer, system);
			}
		}

		public override string ToString()
		{
			return string.Format("ACSecretStashOwner[UniqueEntityId={0} ItemContainerId={1}]", LocationEntityUniqueId, ItemContainerId);
		}

		[ProtoMember(1)]
		public long LocationEntityUniqueId;

		[ProtoMember(2)]
		public int ItemContainerId;

		public ItemContainer ItemContainer;

		private static readonly ILog log = LogManager.GetLogger(typeof(ACSecretStashOwner));
	}
