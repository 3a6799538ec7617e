/*
 * Wraps a synchronous delegate as a command that finishes within Execute, turning a thrown
 * exception into the error state instead of letting it propagate.
 */
using System;
using UnityEngine;


// Queueable command performing a blocking call.
public class UKCommandBlockingCall : IUKCommand 
{
    private Action executeCall;
    private bool isFinishedSuccessful;
    private bool isFinishedError;


    public UKCommandBlockingCall(Action call) 
    {
        this.executeCall = call;
    }


    public void Execute() 
    {
        try
        {
            this.executeCall();
            this.isFinishedSuccessful = true;
            this.isFinishedError = false;
        }
        catch
        {
            this.isFinishedSuccessful = false;
            this.isFinishedError = true;
        }
    }

    public void Cancel() { }
    public void Step() { }

    /// <summary>
    /// Always false, so a queue or runner moves past this command right after Execute.
    /// </summary>
    public bool IsExecuting() { return false; }
    public bool IsFinishedSuccessful() { return this.isFinishedSuccessful; }
    public bool IsFinishedError() { return this.isFinishedError; }
}
