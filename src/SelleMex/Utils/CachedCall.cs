/*
 * Throttles a parameterless call, reusing its result until more than timeoutInSec seconds have
 * passed since the last call; it is not synchronized.
 */
using System;

namespace SelleMex.Utils {
public class CachedCall<T> {
	T cached;
	int lastCallTime;
	int timeoutInSec;
	Func<T> call;

	public CachedCall(Func<T> call, int timeoutInSec) {
		this.call = call;
		this.timeoutInSec = timeoutInSec;
	}

	public T Get() {
		int t = TimeUtils.UnixTimestamp();
		// lastCallTime starts at 0, so the first Get calls. With timeout 30 and a last call at
		// 100, a Get at 131 refreshes but one at 130 does not.
		if (t - lastCallTime > timeoutInSec) {
			cached = call();
			lastCallTime = t;
		}
		return cached;
	}

	public UKTuple<T, int> GetWithLastUpdateUnixTimestamp() {
		int t = TimeUtils.UnixTimestamp();
		if (t - lastCallTime > timeoutInSec)
		{
			cached = call();
			lastCallTime = t;
		}
		// Pairs the value with the Unix time it was fetched.
		return new UKTuple<T, int>(cached, lastCallTime);
	}
}
}
