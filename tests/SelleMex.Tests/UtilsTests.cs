/*
 * Exercises the caches, scheduled calls, fiber thread, background jobs, blocking queue, content
 * observer, layered dictionary, translations, float formatting, validators, message channel,
 * binary codecs and general storage, each through short call sequences whose results are asserted
 * exactly. The scheduler, fiber, jobs and queue depend on timing or other threads, so the tests
 * sleep briefly or poll with limits of five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrilaRia.Common;
using PrilaRia.Common.Messages;
using PrilaRia.Common.Validators;
using Promises;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using SelleMex.Utils;
using Xunit;

// The utilities of SelleMex.Utils and PrilaRia.Common that the jobs rest on.
public class UtilsTests
{
    [Fact]
    public void CachesCallOnceAndCallAgainWhenInvalidatedOrExpired()
    {
        int calls = 0;
        // The factory counts its calls. Get caches each key until Invalidate, so three Gets of key
        // 2 call the factory twice.
        var cache = new Cache<int, int>(k => { calls++; return k * 2; });
        Assert.Equal(4, cache.Get(2));
        Assert.Equal(4, cache.Get(2));
        cache.Invalidate(2);
        cache.Get(2);
        Assert.Equal(2, calls);

        // The timed async cache returns the default while its call runs; the call stores the value later.
        var started = new List<int>();
        // This factory only records the key and never stores a value, so Get returns null until
        // Set supplies one. The second Get, made while the first call is pending, starts nothing;
        // Renew starts the call again, giving two starts for key 1.
        var timed = new CacheTimedAsync<int, string>((k, c) => started.Add(k), 60);
        Assert.Null(timed.Get(1));
        Assert.Null(timed.Get(1));
        timed.Set(1, "one");
        Assert.Equal("one", timed.Get(1));
        timed.Renew(1);
        Assert.Equal(new[] { 1, 1 }, started);
        // A call that stores its value at once has it returned by the first Get and kept.
        var direct = new CacheTimedAsync<int, string>((k, c) => c.Set(k, "now"), 60);
        // This factory stores through c.Set during the call, so the first Get already sees "now"
        // and the second Get reuses it.
        Assert.Equal(new[] { "now", "now" }, new[] { direct.Get(1), direct.Get(1) });

        // Waiters for one key share one call; Clear rejects the waiters of a call still running.
        var pending = new List<Deferred<int>>();
        // Each call hands out an unresolved Deferred kept in pending, so the test resolves it by
        // hand.
        var shared = new CacheTimedPromise<int, int>(k => { var d = new Deferred<int>(); pending.Add(d); return d; }, 60);
        int first = 0, second = 0;
        shared.Get(1).Done(v => first = v);
        shared.Get(1).Done(v => second = v);
        pending[0].Resolve(5);
        shared.Get(1).Done(v => first += v);
        // The first two Gets share one call, and resolving it with 5 sets both values to 5. The
        // third Get is served from the cache and adds 5 to first, giving 10, 5 and a single call.
        Assert.Equal((10, 5, 1), (first, second, pending.Count));
        bool rejected = false;
        shared.Get(2).Fail(() => rejected = true);
        // The call for key 2 is still pending, so Clear rejects its waiter.
        shared.Clear();
        Assert.True(rejected);

        int promiseCalls = 0;
        var promised = new CachePromise<int, int>(k => { promiseCalls++; var d = new Deferred<int>(); d.Resolve(k + 1); return d; });
        promised.Get(1);
        promised.Get(1).Done(v => first = v);
        // The second Get reuses the resolved 1 + 1 = 2 without calling the factory again.
        Assert.Equal((2, 1), (first, promiseCalls));

        // calls stands at 2 from the cache above, so the first Get makes it 3, and the second Get
        // returns the stored 3.
        var call = new CachedCall<int>(() => ++calls, 60);
        Assert.Equal(3, call.Get());
        Assert.Equal(3, call.Get());

        var objects = new TimedObjectCache<string>();
        // The entry made at time 10 lives for 5. At 14.9 it still returns 1; at 15 it has expired,
        // so the factory runs and gives 3.
        Assert.Equal(new[] { 1, 1, 3 }, new[] { objects.Get("a", 10, 5, () => 1), objects.Get("a", 14.9, 5, () => 2), objects.Get("a", 15, 5, () => 3) });
    }

    [Fact]
    public void ScheduledCallsFibersJobsAndBlockingQueueRunTheirWork()
    {
        var calls = new ScheduledCalls();
        calls.Start();
        var ran = new List<int>();
        // Entry 1 is due at once. Disposing the handle of entry 2 cancels it. Entry 3 repeats on
        // an interval of 10, and entry 4 is due far later. Two Updates 30 ms apart therefore run 1
        // once and 3 twice.
        calls.Schedule(() => ran.Add(1), 0);
        calls.Schedule(() => ran.Add(2), 0).Dispose();
        calls.ScheduleOnInterval(() => ran.Add(3), 0, 10);
        calls.Schedule(() => ran.Add(4), 60000);
        calls.Update();
        Thread.Sleep(30);
        calls.Update();
        Assert.Equal(new[] { 1, 3, 3 }, ran);

        var fiber = new SimpleFiberThread("ukkit-fiber");
        fiber.Start();
        string threadName = null;
        var scheduledRan = new ManualResetEventSlim();
        // Enqueued work runs on the fiber's own thread, which carries the name passed to the
        // constructor; the scheduled call signals the event the test waits on.
        fiber.Enqueue(() => threadName = Thread.CurrentThread.Name);
        fiber.Schedule(() => scheduledRan.Set(), 20);
        Assert.True(scheduledRan.Wait(5000));
        Assert.Equal("ukkit-fiber", threadName);
        fiber.Stop();
        // IsStopped need not be true as soon as Stop returns, so it is polled.
        Assert.True(SpinWait.SpinUntil(() => fiber.IsStopped, 5000));

        var job = BackgroundJob.Create("answer", () => 6 * 7);
        // A throwing job still finishes, with HasErrors set and the thrown exception kept.
        var failing = BackgroundJob.Create<int>("failing", () => throw new InvalidOperationException());
        Assert.True(SpinWait.SpinUntil(() => job.IsFinished && failing.IsFinished, 5000));
        Assert.Equal((42, false), (job.Result, job.HasErrors));
        Assert.True(failing.HasErrors);
        Assert.IsType<InvalidOperationException>(failing.Exception);

        var queue = new BlockingQueue<int>(1);
        // A producer thread enqueues 0 to 2 and then quits. Dequeue hands the items back in order
        // and returns false once Quit has drained the queue; any Enqueue after Quit returns false.
        new Thread(() => { for (int i = 0; i < 3; i++) queue.Enqueue(i); queue.Quit(); }).Start();
        var received = new List<int>();
        while (queue.Dequeue(out int item)) received.Add(item);
        Assert.Equal(new[] { 0, 1, 2 }, received);
        Assert.False(queue.Enqueue(3));
    }

    /// <summary>
    /// Logs every callback; returning false from ContentSpawn refuses "ignored".
    /// </summary>
    class Observer : ContentObserver<string>
    {
        public List<string> Log = new List<string>();
        protected override bool ContentSpawn(string e) { Log.Add("+" + e); return e != "ignored"; }
        protected override void ContentUpdate(string e) { Log.Add("~" + e); }
        protected override void ContentDespawn(string e) { Log.Add("-" + e); }
    }

    [Fact]
    public void ContentObserverAndLayeredDictionaryTrackKeys()
    {
        var observer = new Observer();
        observer.NotifyContent("a");
        observer.NotifyContent("b");
        observer.NotifyContent("ignored");
        // All three are offered for spawning, but only the accepted a and b get an update.
        observer.Update();
        Assert.Equal("+a +b +ignored ~a ~b", string.Join(" ", observer.Log.OrderBy(s => s, StringComparer.Ordinal)));
        observer.Log.Clear();
        observer.NotifyContent("b");
        observer.NotifyContent("ignored");
        // a was not notified again, so it despawns. b updates, and "ignored", refused before, is
        // offered again.
        observer.Update();
        Assert.Equal("+ignored -a ~b", string.Join(" ", observer.Log.OrderBy(s => s, StringComparer.Ordinal)));

        // Holds several values per key, and the key disappears once its last value is removed.
        var invites = new LayeredDictionary<int, string>();
        invites.Set(1, "x");
        invites.Set(1, "y");
        invites.Remove(1, "x");
        Assert.True(invites.Contains(1, "y") && !invites.Contains(1, "x"));
        invites.Remove(1, "y");
        Assert.False(invites.Contains(1));
    }

    [Fact]
    public void TrFillsArgumentsPatternKeysAndNestedKeys()
    {
        Tr.Set("ukkit.hello", "Hello {0}!");
        // {{key}} pulls in that key's text, and its {0} stays unfilled because no argument is
        // given.
        Tr.Set("ukkit.greet", "{{ukkit.hello}} Welcome.");
        // A key with placeholders acts as a pattern: "ukkit.hp 5 of 9" matches it, and the
        // captured 5 and 9 fill the text.
        Tr.Set("ukkit.hp {0} of {1}", "HP {0}/{1}");
        Assert.Equal("Hello Bob!", Tr._("ukkit.hello", "Bob"));
        Assert.Equal("Hello {0}! Welcome.", Tr._("ukkit.greet"));
        Assert.Equal("HP 5/9", Tr._("ukkit.hp 5 of 9"));

        var missing = new List<string>();
        Tr.TranslationMissing onMissing = missing.Add;
        Tr.EvTranslationMissingCallback += onMissing;
        // For a missing text, Tr.__ returns the key without raising the event, while Tr._ raises
        // it, so only ukkit.loud is recorded.
        Assert.Equal("ukkit.quiet", Tr.__("ukkit.quiet"));
        Assert.Equal("ukkit.loud", Tr._("ukkit.loud"));
        Tr.EvTranslationMissingCallback -= onMissing;
        Assert.Equal(new[] { "ukkit.loud" }, missing);
    }

    [Fact]
    public void HumanReadableFloatKeepsTheFractionOfNegativeNumbers()
    {
        // 1.25 becomes 1.3 with one decimal, and -1.5 keeps its fraction, while whole numbers lose
        // theirs.
        Assert.Equal(new[] { "-1.5", "1.3", "-3", "2" }, new[] { -1.5f, 1.25f, -3f, 2f }.Select(StringUtil.HumanReadableFloat));
    }

    [Fact]
    public void DefaultValidatorsAcceptNamesAndRejectBadOnes()
    {
        Assert.True(DefaultValidators.IsValid("My Clan", DefaultValidators.ClanName));
        // Rejected: a double space, two letters, a leading space, a symbol, and the empty string.
        Assert.All(new[] { "My  Clan", "ab", " My Clan", "Clan!", "" }, s => Assert.False(DefaultValidators.IsValid(s, DefaultValidators.ClanName)));
        Assert.True(DefaultValidators.IsValid("player_1", DefaultValidators.AccountName));
        Assert.False(DefaultValidators.IsValid("player 1", DefaultValidators.AccountName));
        Assert.True(DefaultValidators.IsValid("secret pass", DefaultValidators.Password));
        Assert.False(DefaultValidators.IsValid("short", DefaultValidators.Password));
        // A validator with no rules set rejects even plain text.
        Assert.False(DefaultValidators.IsValid("anything", new Validator<string>()));
    }

    [Fact]
    public void MessageChannelDeliversToSubscribersUntilDisposed()
    {
        var channel = new MessageChannelBlocking<int>();
        var received = new List<int>();
        // The first subscriber publishes 2 while it is still receiving 1.
        var first = channel.Subscribe(i => { received.Add(i); if (i == 1) channel.Publish(2); });
        channel.Subscribe(i => received.Add(10 * i));
        Assert.True(channel.Publish(1));
        // the message published from inside a callback waits until every receiver has had the first
        Assert.Equal(new[] { 1, 10, 2, 20 }, received);
        // After its subscription is disposed, only the second subscriber gets 3, as 30. After
        // ClearSubscribers, 4 reaches nobody, leaving five entries.
        first.Dispose();
        channel.Publish(3);
        channel.ClearSubscribers();
        channel.Publish(4);
        Assert.Equal(30, received.Last());
        Assert.Equal(5, received.Count);
    }

    [Fact]
    public void MessagesCodecsAndGeneralStorageSurviveTheirRoundTrips()
    {
        var login = Msg.Deserialize<MsgLogin>(Msg.Serialize(new MsgLogin { Username = "user", Password = "pw" }));
        Assert.Equal(("user", "pw"), (login.Username, login.Password));

        var state = new CoreUpdate
        {
            Id = 7, Position = new Vec2(1.5f, -2.25f), CurrentMaxSpeed = 3.5f, IsDead = true, IsCCImmunityActive = true,
            LastMovementDirection = new Vec2(0.5f, -1), PositionChangeCounter = 12, HealthCurrent = 40000, EnergyCurrent = 80,
            DeterminationCurrent = 2.5f, SecondsUntilDeterminationImmunityEnds = 9,
        };
        var decoded = CoreUpdate.Decode(CoreUpdate.Encode(state));
        // IsHidden was never set, so it decodes as false.
        Assert.Equal((state.Id, state.Position.X, state.Position.Y, 3.5f, true, false, true), (decoded.Id, decoded.Position.X, decoded.Position.Y, decoded.CurrentMaxSpeed, decoded.IsDead, decoded.IsHidden, decoded.IsCCImmunityActive));
        Assert.Equal((0.5f, -1f, 12, 40000, 80, 2.5f, 9), (decoded.LastMovementDirection.X, decoded.LastMovementDirection.Y, decoded.PositionChangeCounter, decoded.HealthCurrent, decoded.EnergyCurrent, decoded.DeterminationCurrent, decoded.SecondsUntilDeterminationImmunityEnds));
        var next = state;
        next.Position = new Vec2(3, 4);
        next.HealthCurrent = 100;
        next.IsDead = false;
        // DeltaInflate applied to the same base rebuilds next. The changed position, health and
        // death flag come through, and the untouched IsCCImmunityActive keeps its value.
        var inflated = CoreUpdate.DeltaInflate(state, CoreUpdate.DeltaDeflate(state, next));
        Assert.Equal((3f, 4f, 100, false, true), (inflated.Position.X, inflated.Position.Y, inflated.HealthCurrent, inflated.IsDead, inflated.IsCCImmunityActive));

        var ack = new InputAck { SeqNr = 42, IsUnableToMove = true, Position = new Vec2(5, 6) };
        ack.SetCanCast(3, true);
        Assert.Equal(15, InputAck.Encode(ack).Length);
        ack.SetIsToggled(2, true);
        var ackDecoded = InputAck.Decode(InputAck.Encode(ack));
        // Only slot 3 was set for casting, so CanCast(2) is false.
        Assert.Equal((42, true, 5f, 6f, true, false, true), (ackDecoded.SeqNr, ackDecoded.IsUnableToMove, ackDecoded.Position.X, ackDecoded.Position.Y, ackDecoded.CanCast(3), ackDecoded.CanCast(2), ackDecoded.IsToggled(2)));

        var storage = new GeneralStorage();
        storage.WriteObject("chat", new MsgChat { Nick = "nick", Text = "hi" });
        storage.Write("raw", new byte[] { 1, 2 });
        // The storage survives serialization, and so does a Data.Copy of it; writing null under a
        // key makes Read return null.
        var loaded = Data.Deserialize<GeneralStorage>(Data.Serialize(storage));
        Assert.Equal("hi", loaded.ReadObject<MsgChat>("chat").Text);
        Assert.Equal(new byte[] { 1, 2 }, Data.Copy(loaded).Read("raw"));
        loaded.Write("raw", null);
        Assert.Null(loaded.Read("raw"));
    }
}
