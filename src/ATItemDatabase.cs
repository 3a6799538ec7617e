/*
 * Builds the entity holding the item database in group DATABASE. It has empty item and container
 * maps and id counters starting at 1.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;

using SelleMex.Data.Item;

[ArtemisEntityTemplate(Name)]
public class ATItemDatabase : IEntityTemplate
{
    public const string Name = "ItemDatabase";

    public Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args)
    {
        entity.Group = "DATABASE";

        entity.AddComponent<ACItemDatabase>(new ACItemDatabase()
        {
            NextItemContainerId = 1,
            NextItemId = 1,
            ItemMap = new Dictionary<int, Item>(),
            ItemContainerMap = new Dictionary<int, SelleMex.Data.Item.ItemContainer>(),
        });
        return entity;
    }

}
