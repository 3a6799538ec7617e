/*
 * Hosts a command on a Unity component so that Update steps it every frame. The component disables
 * itself once the command stops executing, and Execute enables it again. Destroying the object
 * cancels a command that is still running.
 */
using UnityEngine;


// MonoBehaviour command wrapper.
public class UKCommandRunner : MonoBehaviour, IUKCommand
{
    public IUKCommand Command;
    
    public void CancelAssignAndExecute(IUKCommand command)
    {
        CancelAndAssign(command);
        Execute();
    }


    public void CancelAndAssign(IUKCommand command)
    {
        // The previous command is cancelled only if it is still running; a finished command is
        // simply replaced.
        if (this.Command != null && this.Command.IsExecuting())
        {
            this.Command.Cancel();
        }

        this.Command = command;
    }


    public void Execute()
    {
        if (this.Command != null)
        {
            enabled = true;
            this.Command.Execute();
        }
    }


    public void Cancel()
    {
        if (this.Command != null)
        {
            this.Command.Cancel();
        }
    }


    void Update()
    {
        Step();


        // Disabling stops further Update calls, so an idle runner does no work per frame until
        // Execute runs again.
        if (!IsExecuting())
        {
            enabled = false;
        }
    }


    public void Step()
    {
        if (this.Command != null && this.Command.IsExecuting())
        {
            this.Command.Step();
        }
    }


    public bool IsExecuting() { return this.Command != null && this.Command.IsExecuting(); }
    public bool IsFinishedSuccessful() { return this.Command != null && this.Command.IsFinishedSuccessful(); }
    public bool IsFinishedError() { return this.Command != null && this.Command.IsFinishedError(); }


    public void OnDestroy()
    {
        if (this.Command != null && this.Command.IsExecuting())
        {
            this.Command.Cancel();
        }
    }
}
