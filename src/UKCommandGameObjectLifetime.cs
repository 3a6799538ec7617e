using UnityEngine;


// Queueable command limiting lifetime of game objects.
public class UKCommandGameObjectLifetime : IUKCommand 
{
    bool isExecuting;
    bool isFinishedSuccessful;
    bool isFinishedError;

    GameObject linkedGameObject;


    public UKCommandGameObjectLifetime(GameObject linkedGameObject)
    {
        this.linkedGameObject = linkedGameObject;
    }


    public void Execute()
    {
        this.isExecuting = true;
    }


    public void Cancel()
    {
        if (this.linkedGameObject != null)
        {
            // Destroy takes effect later in the frame. Clearing the reference stops the command
            // executing now and reports the cancel as an error.
            GameObject.Destroy(this.linkedGameObject);
            this.linkedGameObject = null;
            
            this.isExecuting = false;
            this.isFinishedSuccessful = false;
            this.isFinishedError = true;
        }
    }


    public void Step() 
    {
        // Unity's null comparison is true once the object is destroyed, so destruction from
        // elsewhere finishes the command with success.
        if (this.isExecuting && this.linkedGameObject == null) 
        {
            this.isExecuting = false;
            this.isFinishedSuccessful = true;
            this.isFinishedError = false;
        }
    }


    /// <summary>
    /// Stays executing after the object is destroyed until Step records the success, so a queue or
    /// runner holding this command sees it finish.
    /// </summary>
    public bool IsExecuting() { return this.isExecuting; }
    public bool IsFinishedSuccessful() { return this.isFinishedSuccessful; }
    public bool IsFinishedError() { return this.isFinishedError; }
}
