/*
 * Builds an entity in group TICKER that carries only a default ACTicker component.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using SelleMex.Data;
using SelleMex.Data.Item;

[ArtemisEntityTemplate(Name)]
public class ATTicker : IEntityTemplate
{
    public const string Name = "Ticker";

    public Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args)
    {
        entity.Group = "TICKER";

        entity.AddComponent<ACTicker>(new ACTicker());

        return entity;
    }

}
