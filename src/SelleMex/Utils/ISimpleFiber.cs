/*
 * Queue for actions, with delayed and repeating scheduling that returns disposable handles.
 */
using System;

namespace SelleMex.Utils {
	public interface ISimpleFiber {
		void Enqueue(Action action);
		IDisposable Schedule(Action action, long firstInMs);
		IDisposable ScheduleOnInterval(Action action, long firstInMs, long regularInMs);
	}
}
