/*
 * Provides commands that start on Execute and finish successfully once a condition becomes true.
 * The condition is re-evaluated lazily whenever Step or any status query runs Check, and
 * subclasses supply it either as a callback or as a deadline in seconds.
 */
using System;
using UnityEngine;


// Queueable command waiting for condition.
public abstract class UKCommandWaitCondition : IUKCommand 
{
    private bool isExecuting;
    private bool isFinishedSuccessful;
    private bool isFinishedError;


    protected abstract bool IsCondition();


    public void Execute()
    {
        this.isExecuting = true;

        OnExecute();
    }


    public virtual void OnExecute()
    {
    }


    // Finishes successfully once the condition is reached.
    private void Check()
    {
        // Requiring isExecuting keeps the condition from being evaluated before Execute, when a
        // seconds wait still has its deadline at the default value.
        if (this.isExecuting && IsCondition())
        {
            // If the command condition check is a success.
            this.isExecuting = false;
            this.isFinishedSuccessful = true;
            this.isFinishedError = false;
        }
    }


    public void Cancel() 
    {
        // Cancel marks an error unconditionally, even before Execute or after success.
        this.isExecuting = false;
        this.isFinishedSuccessful = false;
        this.isFinishedError = true;
    }


    public void Step()
    {
        Check();
    }


    public bool IsExecuting() { Check(); return this.isExecuting; }
    public bool IsFinishedSuccessful() { Check(); return this.isFinishedSuccessful; }
    public bool IsFinishedError() { Check(); return this.isFinishedError; }
}


public abstract class UKCommandWaitConditionCallback : UKCommandWaitCondition 
{
    private Func<bool> condition;
    

    public UKCommandWaitConditionCallback(Func<bool> condition)
    {
        this.condition = condition;
    }


    protected override bool IsCondition()
    {
        return condition();
    }
}


public class UKCommandWaitSeconds : UKCommandWaitCondition 
{
    float waitUntilTime;
    float timeout;


    public UKCommandWaitSeconds(float timeout)
    {
        this.timeout = timeout;
    }


    protected override bool IsCondition()
    {
        return Time.time >= waitUntilTime;
    }


    public override void OnExecute()
    {
        // The deadline is fixed at start: a timeout of 2 at Time.time 10 gives 12, and a zero or
        // negative timeout finishes at the first check.
        waitUntilTime = Time.time + timeout;
    }
}
