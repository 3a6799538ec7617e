using System;
using System.IO;
using System.Linq;
using SelleMex.Data;
using Xunit;

[Collection("world")]
public class StartTests
{
    [Fact]
    public void ShippedWorldRunsSavesAndResumes()
    {
        string data = WorldData.Copy();
        string save = Path.Combine(data, "world.sav");
        var host = new ServerHost(data, save);
        var events = Enumerable.Range(0, 30).SelectMany(i => host.Tick()).ToList();

        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.ADD_EFECT && e.Effect == EffectType.THIRST);
        var uids = host.World.EntityWorld.EntityManager.ActiveEntities.Select(e => e.UniqueId).OrderBy(u => u).ToList();
        host.Save();

        var resumed = new ServerHost(data, save);
        Assert.Equal(30, resumed.World.Clock.Ticks);
        Assert.Equal(uids, resumed.World.EntityWorld.EntityManager.ActiveEntities.Select(e => e.UniqueId).OrderBy(u => u).ToList());
        Assert.Contains(resumed.World.EntityWorld.EntityManager.ActiveEntities, e => e.GetComponent<ACTemplate>()?.Template == "Traveller");
        resumed.Tick();
    }

    [Fact]
    public void BrokenBalancingValueAndUnknownTemplateAreReported()
    {
        string data = WorldData.Copy();
        File.AppendAllText(Path.Combine(data, "balancing.ini"), "MobRemoveDeadTimeout = soon\n");
        var error = Assert.Throws<FormatException>(() => new ServerHost(data, Path.Combine(data, "world.sav")));
        Assert.Contains("MobRemoveDeadTimeout", error.Message);

        data = WorldData.Copy();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        var unknown = Assert.Throws<ArgumentException>(() => host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Nobody"));
        Assert.Contains("Nobody", unknown.Message);
    }
}
