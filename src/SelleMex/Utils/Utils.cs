using System.Threading;
using System.Runtime.CompilerServices;
using System;
using log4net;

namespace SelleMex.Utils {
/// <summary>
/// Java-like array utilities
/// </summary>
	public static class ArrayUtils {
		/// <summary>
		/// Returns the next element after 't' from the array 'l', Java Array#next-like.
		/// </summary>
		/// <exception cref="System.IndexOutOfRangeException">When 'l' has no element 't'</exception>
		public static T Next<T>(T[] l, T t) {
			// Equals is called on each array element, so the first match wins when values repeat.
			// An empty array or a missing value reaches the throw.
			for (int i=0; i<l.Length; i++) {
				if (l[i].Equals(t)) {
					// Wraps from the last element to the first. A one-element array returns t
					// itself.
					return l[(i+1) % l.Length];
				}
			}
			throw new System.IndexOutOfRangeException();
		}

		/// <summary>
		/// Returns the element before 't' from the array 'l', Java Array#prev-like.
		/// <exception cref="System.IndexOutOfRangeException">When 'l' has no element 't'</exception>
		/// </summary>
		public static T Prev<T>(T[] l, T t) {
			for (int i=0; i<l.Length; i++) {
				if (l[i].Equals(t)) {
					// C# % keeps the dividend's sign, so i=0 gives -1 here. Adding Length wraps
					// it: with Length 4 the result is index 3.
					int n = (i-1) % l.Length;
					if (n<0) n += l.Length;
					return l[n];
				}
			}
			throw new System.IndexOutOfRangeException();
		}
	}


/// <summary>
/// Threading utilities
/// </summary>
public static class BackgroundJob {

	private static readonly ILog log = LogManager.GetLogger(typeof(BackgroundJob));

	/// <summary>
	/// Job is a result wrapper
	/// </summary>
	public class Job<T> {
		/// <summary>
		/// The result
		/// </summary>
		private  T result;
		/// <summary>
		/// The duration in milliseconds
		/// </summary>
		public int DurationInMs;
		/// <summary>
		/// The name.
		/// </summary>
		public readonly string Name;
		/// <summary>
		/// Gets or sets a value indicating whether this instance is finished.
		/// </summary>
		/// <value><c>true</c> if this instance is finished; otherwise, <c>false</c>.</value>
		public volatile bool IsFinished;
		/// <summary>
		/// Gets or sets a value indicating whether this instance has errors.
		/// </summary>
		/// <value><c>true</c> if this instance has errors; otherwise, <c>false</c>.</value>
		public volatile bool HasErrors;

		/// <summary>
		/// Gets or sets the exception.
		/// </summary>
		/// <value>The exception.</value>
		public System.Exception Exception;

		/// <summary>
		/// Gets or sets the result.
		/// </summary>
		/// <value>The result.</value>
		public T Result {
			get {
				lock (this) {
					return this.result;
				}
			}
			set {
				lock (this) {
					this.result = value;
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BackgroundJob+Job`1"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		public Job(string name) {
			this.Name = name;
		}
	}
		
	/// <summary>
	/// Create the specified job.
	/// </summary>
	/// <param name="name">Name.</param>
	/// <param name="runWithResult">Run with result.</param>
	/// <typeparam name="T">The 1st type parameter.</typeparam>
        public static Job<T> Create<T>(string name, System.Func<T> runWithResult) {
            var job = new Job<T>(name);

            // Threads are foreground by default, so a running job keeps the process alive until it
            // returns.
            var thread = new Thread(() => {
                // Milliseconds since 1970 on local wall-clock time. Only the difference is kept,
                // so the epoch itself does not matter.
                long timeStart = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
                try {
                    var result = runWithResult();
                    long timeEnd = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
                    job.Result = result;
                    job.DurationInMs = (int)(timeEnd - timeStart);
                    // IsFinished is written last. It is volatile, so a thread that sees it true
                    // also sees Result and DurationInMs.
                    job.IsFinished = true;
                } catch (System.Exception ex) {
                    long timeEnd = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
                    if (log.IsErrorEnabled) {
                        log.ErrorFormat("exception during job {0}: {1} / {2}", name, ex.Message, ex.StackTrace);
                    }
                    // Result keeps its default on failure, so readers check HasErrors before using
                    // it.
                    job.Exception = ex;
                    job.DurationInMs = (int)(timeEnd - timeStart);
                    job.HasErrors = true;
                    // Set after HasErrors, so a poller that sees the job finished also sees the
                    // error flag.
                    job.IsFinished = true;
                }
            });
            thread.Start();

            // Returned right after the thread starts. Callers poll IsFinished instead of waiting.
            return job;
        }
}
}
