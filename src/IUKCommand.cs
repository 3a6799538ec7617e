/// <summary>
/// Command contract: Execute, Step and Cancel act on it, and three queries report running, success
/// or error.
/// </summary>
public interface IUKCommand
{
	void Execute();

	void Cancel();

	void Step();

	bool IsExecuting();

	bool IsFinishedSuccessful();

	bool IsFinishedError();
}
