// Queueable command for serial execution of commands.
public class UKCommandQueue : IUKCommand 
{
    IUKCommand ExecutingCommand;
    bool isExecuting;
    bool isFinishedSuccessful;
    bool isFinishedError;

    private bool IsFinishedSomehow() { return isFinishedSuccessful || isFinishedError; }


    // Queueable command members.
    public void Execute()
    {
        Check();
    
        // An empty queue never starts, and AddCommand refuses commands once it has started, so the
        // queue's contents are fixed from here on.
        if (!this.isExecuting && !IsFinishedSomehow() && this.Commands.Count > 0)
        {
            this.isExecuting = true;
            ProceedCommand();
        }
    }


    private void FinishExecutingCommand()
    {
        // An error in any command ends the whole queue with an error, and the remaining queued
        // commands are never executed.
        if (ExecutingCommand.IsFinishedError())
        {
            this.isExecuting = false;
            this.isFinishedError = true;
            this.isFinishedSuccessful = false;
        }
        else if (ExecutingCommand.IsFinishedSuccessful() && this.Commands.Count == 0)
        {
            this.isExecuting = false;
            this.isFinishedError = false;
            this.isFinishedSuccessful = true;
        }

        // Cleared in every case, so Check does not finish the same command twice.
        this.ExecutingCommand = null;
    }


    private void ProceedCommand()
    {
        this.ExecutingCommand = this.Commands.Dequeue();
        this.ExecutingCommand.Execute();
    }


    public void Step()
    {
        Check();

        if (this.ExecutingCommand != null)
        {
            this.ExecutingCommand.Step();
        }
    }


    // Queueable command members.
    public void Cancel() 
    {
        Check();

        // Cancelling works only while a command is current; the pending commands stay queued and
        // are never run.
        if (this.ExecutingCommand != null)
        {
            this.ExecutingCommand.Cancel(); 
            this.isExecuting = false;
            this.isFinishedError = true;
            this.isFinishedSuccessful = false;
        }
    }


    private void Check()
    {
        // Progress happens only here, when the current command stops executing. At most one new
        // command starts per call, so commands that finish inside Execute, such as blocking calls,
        // advance one per Step or status query.
        if (this.ExecutingCommand != null && !this.ExecutingCommand.IsExecuting())
        {
            FinishExecutingCommand();

            if (!this.isFinishedError && this.Commands.Count > 0) { ProceedCommand(); }
        }
    }


    // Queueable command members.
    public bool IsExecuting() { Check(); return this.isExecuting; }
    public bool IsFinishedSuccessful() { Check(); return this.isFinishedSuccessful; }
    public bool IsFinishedError() { Check(); return this.isFinishedError; }

    // Adds a command to the queue.
    public UKCommandQueue AddCommand(IUKCommand command)
    {
        // Commands can be queued only before Execute; nulls are dropped and the queue is returned
        // for chaining.
        if (command != null && !isExecuting && !IsFinishedSomehow())
        {
            this.Commands.Enqueue(command);
        }

        return this;
    }


    UKQueue<IUKCommand> Commands = new UKQueue<IUKCommand>();
}
