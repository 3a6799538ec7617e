/*
 * Exercises the synchronous cluster client in two parts. In the first, a character written by one
 * server cannot be written by another server or deleted by its account until the holder writes
 * with the release flag; its flags, name and unique id then read back. In the second, every set of
 * a data record bumps its version, so a stale copy is refused. Numeric entries keep ranks until
 * the whole cluster is wiped.
 */
using System;
using System.Linq;
using PrilaRia.Common.Api;
using Xunit;

[Collection("backend")]
public class ApiClusterSyncTests
{
    readonly BackendFixture backend;
    readonly ApiClusterSync api;

    public ApiClusterSyncTests(BackendFixture backend)
    {
        this.backend = backend;
        api = new ApiClusterSync(backend.Url, BackendFixture.Key);
    }

    [Fact]
    public void ACharacterHeldByOneServerIsWrittenOnlyByItUntilReleased()
    {
        var sid = backend.Session("cs_user");
        var acc = backend.AccountField("cs_user", "id");
        var id = api.CreateCharacter(sid, "cs", new ApiClusterSync.CharacterCreation { Name = "Sync Bob", IsFriendly = true });
        Assert.Equal(id, api.GetCharactersByAccountId(acc, "cs").Single().Id);

        Assert.True(api.SetCharacter("cs", id, "state-1", "srv-a", 777, false, 5));
        // While srv-a holds the character, srv-b may not overwrite it, even when it passes true.
        Assert.False(api.SetCharacter("cs", id, "state-x", "srv-b", 777, true, 5));
        Assert.False(api.DeleteCharacter(sid, "cs", id));
        // The holder srv-a writes again and passes true, which releases its hold.
        Assert.True(api.SetCharacter("cs", id, "state-2", "srv-a", 777, true, 5));
        Assert.True(api.MarkTutorialPlayedForCharacter("cs", id, true));
        Assert.True(api.SetNotificationOnServerOpenForCharacter(sid, "cs", id, true));
        var c = api.GetCharacter("cs", id);
        Assert.Equal(("state-2", "srv-a", 777L), (c.Payload, c.CurrentServerId, c.EntityUniqueId));
        Assert.True(c.IsFriendly && c.HasPlayedTutorial && c.IsNotificationOnOpen);
        Assert.Equal("Sync Bob", api.GetCharacterName("cs", 777));
        Assert.Equal(777L, api.GetCharacterUid("cs", "Sync Bob"));

        Assert.True(api.DeleteCharacterByAccount(acc, "cs", id));
        Assert.Empty(api.GetCharacters(sid, "cs"));
    }

    [Fact]
    public void DataRecordsKeepVersionsAndNumbersRankUntilTheClusterIsWiped()
    {
        backend.Post("/test/cluster/cd", "{\"name\":\"Data\"}");
        Assert.Contains(api.GetClusters(), c => c.Id == "cd" && c.Name == "Data");
        var rec = api.CreateData("cd", "clan");
        Assert.Equal(1, rec.Version);
        api.CreateData("cd", "clan", "Red Wolves");
        // A second record with the same name "Red Wolves" in the same cluster and kind throws.
        Assert.Throws<Exception>(() => api.CreateData("cd", "clan", "Red Wolves"));
        rec.Payload = "AAEC";
        Assert.True(api.SetData("cd", "clan", rec.Id, rec));
        // Resending the same record fails because the store now holds version 2 and rec is
        // outdated; the delete with rec below is refused for the same reason.
        Assert.False(api.SetData("cd", "clan", rec.Id, rec));
        var stored = api.GetData("cd", "clan", rec.Id);
        Assert.Equal(("AAEC", 2), (stored.Payload, stored.Version));
        Assert.False(api.DeleteData("cd", "clan", rec.Id, rec));
        Assert.True(api.DeleteData("cd", "clan", rec.Id, stored));
        Assert.Throws<Exception>(() => api.GetData("cd", "clan", rec.Id));

        Assert.True(api.SetDataNumber("cd", 2, 10, 12.5f));
        Assert.True(api.SetDataNumber("cd", 2, 11, 20f));
        Assert.True(api.IncDataNumber("cd", 2, 10, 5f));
        Assert.True(api.IncDataNumber("cd", 2, 10, 3f, "inc-1"));
        // Repeating the increment with key "inc-1" answers true but is applied once, so the total
        // is 12.5 + 5 + 3 = 20.5.
        Assert.True(api.IncDataNumber("cd", 2, 10, 3f, "inc-1"));
        Assert.Equal(20.5f, api.GetDataNumber("cd", 2, 10));
        Assert.Null(api.GetDataNumber("cd", 2, 12));
        int rank;
        Assert.Equal(20f, api.GetDataNumberWithOffset("cd", 2, 11, out rank));
        // Rank is the zero-based place in descending order. Uniq 10 at 20.5 comes first, so uniq
        // 11 at 20 is rank 1, and the descending list is 10 then 11.
        Assert.Equal(1, rank);
        Assert.Equal(new[] { 10L, 11L }, api.GetDataNumberListDesc("cd", 2, 0, 5).Select(e => e.Uniq));

        Assert.True(api.Armageddon("cd"));
        Assert.Null(api.GetDataNumber("cd", 2, 10));
    }
}
