/*
 * Declares synchronous contracts for cluster-wide storage: cluster listing, character records,
 * typed data records, and numeric values keyed by an integer type and a long id, plus descending
 * leaderboard queries. Only signatures appear here, so the meaning of a false result, a null float
 * or an empty list comes from the implementations. Callers must pass the same clusterId to every
 * call that should hit the same cluster's data.
 */
using System.Collections.Generic;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using ValueType = SelleMex.Data.Scripting.ValueType;

namespace PrilaRia.Common.Api
{
    public interface IApiClusterSync
    {
        // #### Cluster
        List<ApiClusterSync.Cluster> GetClusters();
        bool Armageddon(string clusterId);
        // #### Character
        bool DeleteCharacterByAccount(string accountId, string clusterId, string characterId);
        bool DeleteCharacter(string sessionId, string clusterId, string characterId);
        bool MarkTutorialPlayedForCharacter(string clusterId, string characterId, bool played);
        string CreateCharacter(string sessionId, string clusterId, ApiClusterSync.CharacterCreation info);
        List<ApiClusterSync.Character> GetCharactersByAccountId(string accountId, string clusterId);
        List<ApiClusterSync.Character> GetCharacters(string sessionId, string clusterId);
        ApiClusterSync.Character GetCharacter(string clusterId, string characterId);
        string GetCharacterName(string clusterId, long entityUid);
        bool SetCharacter(string clusterId, string characterId, string payload, string currentServerId, long entityUid, bool release, int clanId);
        // #### Data
        ApiClusterSync.Data CreateData(string clusterId, string type, string unique=null);
        ApiClusterSync.Data GetData(string clusterId, string type, int id);
        bool SetData(string clusterId, string type, int id, ApiClusterSync.Data data);
        bool DeleteData(string clusterId, string type, int id, ApiClusterSync.Data data);
        bool SetDataNumber(string clusterId, int type, long uniq, float val);
        /// <summary>
        /// The nullable return lets an implementation report a missing entry separately from a
        /// stored zero.
        /// </summary>
        float? GetDataNumber(string clusterId, int type, long uniq);
        /// <summary>
        /// C# requires an implementation to assign rank before returning normally, so callers can
        /// read it even when the float is null.
        /// </summary>
        float? GetDataNumberWithOffset(string clusterId, int type, long uniq, out int rank);
        /// <summary>
        /// uuid defaults to null when omitted.
        /// </summary>
        bool IncDataNumber(string clusterId, int type, long uniq, float incVal, string uuid=null);
        List<ApiClusterSync.NumberEntry> GetDataNumberListDesc(string clusterId, int type, int offset, int count);
    }

    public interface IApiLeaderboardSync
    {
        List<ApiLeaderboardSync.NumberEntry> GetListDesc(string clusterId, int page, int offset, int count);
        ApiLeaderboardSync.NumberEntry GetOne(string clusterId, int page, long uniq);
    }
}
