using System.Collections.Generic;
using log4net;
using ProtoBuf;
using Artemis;
using Artemis.Attributes;

/// <summary>
/// One stash component mapping many entities to item containers; each entity uid maps to at most
/// one container id.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACSecretStashMulti : ComponentSerializable 
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ACSecretStashMulti));

	/// <summary>
	/// Matches the entity to an item container id
	/// </summary>
	[ProtoMember(1, OverwriteList = true)]
	public Dictionary<long, int> EntityUidToItemContainerIdMap;
	/// <summary>
	/// This is the raw csv string that will be used as fallback if a different callback leads to no rule set
	/// </summary>
	[ProtoMember(2)]
	public string DefaultItemContainerRuleSet;

    public override string ToString()
    {
        // A null map is logged as 0 entries, the same as an empty one.
        return string.Format("[ACSecretStashMulti EntityUidToItemContainerIdMap={0}]", EntityUidToItemContainerIdMap != null ? EntityUidToItemContainerIdMap.Count : 0);
    }
}
