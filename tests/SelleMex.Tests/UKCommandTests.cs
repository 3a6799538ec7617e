/*
 * Drives UKCommandRunner by calling its private Update through reflection and checks queues,
 * waits, parallels, failures, cancellation and object lifetimes. CancelAssignAndExecute starts a
 * command at once, and each later Update advances it until the runner disables itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

// The command kit, stepped by UKCommandRunner.Update as Unity's frame loop would.
public class UKCommandTests
{
    /// <summary>
    /// Update is non-public, so it is looked up once by reflection and shared by both tests.
    /// </summary>
    static readonly MethodInfo RunnerUpdate = typeof(UKCommandRunner).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Builds a wait-condition command from any lambda; the runner polls the condition on frames.
    /// </summary>
    class WaitFor : UKCommandWaitConditionCallback
    {
        public WaitFor(Func<bool> condition) : base(condition) { }
    }

    static void RunFrames(UKCommandRunner runner)
    {
        // The loop stops when the runner disables itself, or after 1000 frames so that a command
        // that never ends cannot hang the test. The 2 ms sleep lets Time.time move for the timed
        // waits.
        for (int frame = 0; runner.enabled && frame < 1000; frame++)
        {
            RunnerUpdate.Invoke(runner, null);
            Thread.Sleep(2);
        }
    }

    [Fact]
    public void RunnerStepsAQueueOfCallsWaitsAndAParallelUntilDone()
    {
        var log = new List<string>();
        int polls = 0;
        var runner = new UKCommandRunner();
        float start = Time.time;
        runner.CancelAssignAndExecute(new UKCommandQueue()
            .AddCommand(new UKCommandBlockingCall(() => log.Add("call")))
            .AddCommand(new UKCommandWaitSeconds(0.05f))
            .AddCommand(new WaitFor(() => ++polls >= 3))
            .AddCommand(new UKCommandParallel()
                .AddCommand(new UKCommandWaitSeconds(0.02f))
                .AddCommand(new UKCommandBlockingCall(() => log.Add("parallel call")))));
        // The first blocking call has already run inside CancelAssignAndExecute, before any frame.
        Assert.Equal(new[] { "call" }, log);

        RunFrames(runner);

        Assert.True(runner.IsFinishedSuccessful());
        Assert.False(runner.enabled);
        // The two waits run one after the other: 0.05 + 0.02 = 0.07 seconds at least.
        Assert.True(Time.time - start >= 0.07f);
        Assert.True(polls >= 3);
        Assert.Equal(new[] { "call", "parallel call" }, log);
    }

    [Fact]
    public void AnErrorOrCancelStopsTheRestAndTheObjectLifetimeEndsWithItsObject()
    {
        var runner = new UKCommandRunner();
        var longWait = new UKCommandWaitSeconds(60);
        bool ranAfterError = false;
        // The throwing call fails its queue and then the parallel, which cancels the 60-second
        // wait and never runs the next queued call.
        runner.CancelAssignAndExecute(new UKCommandParallel()
            .AddCommand(longWait)
            .AddCommand(new UKCommandQueue()
                .AddCommand(new UKCommandBlockingCall(() => throw new InvalidOperationException()))
                .AddCommand(new UKCommandBlockingCall(() => ranAfterError = true))));
        RunFrames(runner);
        Assert.True(runner.IsFinishedError());
        Assert.True(longWait.IsFinishedError());
        Assert.False(ranAfterError);

        // Assigning a new command cancels the running one; destroying the runner cancels its
        // command, and a cancelled lifetime destroys its object.
        var replaced = new WaitFor(() => false);
        runner.CancelAssignAndExecute(replaced);
        var effect = new GameObject();
        runner.CancelAssignAndExecute(new UKCommandGameObjectLifetime(effect));
        RunnerUpdate.Invoke(runner, null);
        Assert.True(replaced.IsFinishedError());
        Assert.True(runner.IsExecuting());
        // OnDestroy cancels the lifetime command, which destroys effect; Unity's overloaded ==
        // then reports the destroyed object as null.
        runner.OnDestroy();
        Assert.True(effect == null);
        Assert.True(runner.IsFinishedError());

        // An object destroyed elsewhere ends its lifetime with success, also as the last queued command.
        var spark = new GameObject();
        var queue = new UKCommandQueue().AddCommand(new UKCommandGameObjectLifetime(spark));
        runner.CancelAssignAndExecute(queue);
        RunnerUpdate.Invoke(runner, null);
        Assert.True(queue.IsExecuting());
        // Destroying the object elsewhere ends its lifetime with success, and the queue with it.
        UnityEngine.Object.Destroy(spark);
        RunFrames(runner);
        Assert.True(queue.IsFinishedSuccessful());
    }
}
