// Queueable command for parallel execution of commands.
public class UKCommandParallel : IUKCommand 
{
    bool isExecuting;
    bool isFinishedSuccessful;
    bool isFinishedError;

    /// <summary>
    /// True once either final outcome has been recorded; after that Check changes nothing and
    /// AddCommand refuses new commands.
    /// </summary>
    private bool IsFinishedSomehow() { return isFinishedSuccessful || isFinishedError; }


    // Queueable command members.
    public void Execute()
    {
        Check();
    
        // An empty set never starts, so it stays neither executing nor finished; a second Execute
        // after finishing is ignored.
        if (!this.isExecuting && !IsFinishedSomehow() && this.Commands.Count > 0)
        {
            this.isExecuting = true;

            foreach (var c in this.Commands)
            {
                c.Execute();
            }
        }
    }


    // Simulation Step of UKCommand.
    public void Step()
    {
        // Check runs first so that a failure recorded since the last step cancels the siblings
        // that are still running before the loop reaches them.
        Check();
    
        // Execute all commands in queue, they are responsible not to execute again and must return if currently exuting/or not executing.
        foreach (IUKCommand c in this.Commands)
        {
            c.Step();
        }    
    }


    // Queueable command members.
    public void Cancel() 
    {
        Check();
    
        // Only a running group cancels its children; cancelling before Execute or after finishing
        // leaves the state untouched.
        if (this.isExecuting)
        {
            foreach (IUKCommand c in this.Commands)
            {
                c.Cancel();
            }

            this.isExecuting = false;
            this.isFinishedError = true;
            this.isFinishedSuccessful = false;
        }
    }


    private void Check()
    {
        // Do not check if finished.
        if (this.isExecuting && !IsFinishedSomehow())
        {
            // Counts come from the children's own flags; with three children, two successful and
            // one still executing, nothing changes until the third reports.
            int errorCount = 0;
            int successCount = 0;
            int executingCount = 0;

            foreach (var c in this.Commands)
            {
                if (c.IsFinishedError()) { errorCount++; }
                if (c.IsFinishedSuccessful()) { successCount++; }
                if (c.IsExecuting()) { executingCount++; }
            }

            if (errorCount > 0)
            {
                foreach (var c in this.Commands)
                {
                    // Children already finished are left alone; only those still running are
                    // cancelled, and the group then reports an error.
                    if (c.IsExecuting()) { c.Cancel(); }
                }

                this.isExecuting = false;
                this.isFinishedError = true;
                this.isFinishedSuccessful = false;
            }
            else 
            {
                // Success needs every child finished successfully and none still running.
                if (successCount == this.Commands.Count && executingCount == 0)
                {
                    this.isExecuting = false;
                    this.isFinishedError = false;
                    this.isFinishedSuccessful = true;    
                }
            }
        }
    } 


    // Queueable command members.
    public bool IsExecuting() { Check(); return this.isExecuting; }
    public bool IsFinishedSuccessful() { Check(); return this.isFinishedSuccessful; }
    public bool IsFinishedError() { Check(); return this.isFinishedError; }


    // Adds a command to the queue.
    public UKCommandParallel AddCommand(IUKCommand command)
    {
        // Commands can only be added before Execute; a null command or one added later is ignored,
        // and the group is returned for chaining.
        if (command != null && !isExecuting && !IsFinishedSomehow())
        {
            this.Commands.Add(command);
        }

        return this;
    }


    UKList<IUKCommand> Commands = new UKList<IUKCommand>();
}
