using System;
using System.Collections.Generic;

/// <summary>
/// Hands actions from worker threads to the main thread: Run queues an action, and the main
/// thread runs the queued actions when it calls Update (once per frame in the client).
/// </summary>
public static class UKUnityThread
{
    private static Queue<Action> actions;

    /// <summary>
    /// Creates the queue; a second call keeps the queue that is there.
    /// </summary>
    public static void Init()
    {
        lock (typeof(UKUnityThread))
        {
            if (actions == null)
            {
                actions = new Queue<Action>();
            }
        }
    }

    public static void Run(Action action)
    {
        Init();
        lock (actions)
        {
            actions.Enqueue(action);
        }
    }

    /// <summary>
    /// Runs every action queued so far, in order, on the calling (main) thread.
    /// </summary>
    public static void Update()
    {
        Init();
        while (true)
        {
            Action action;
            lock (actions)
            {
                if (actions.Count == 0)
                {
                    return;
                }
                action = actions.Dequeue();
            }
            action();
        }
    }
}
