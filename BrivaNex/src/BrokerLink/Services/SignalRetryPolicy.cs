/*
 * Runs an asynchronous signal send up to the configured number of attempts and returns the first
 * successful result. Between failed attempts it waits with capped exponential backoff. Failed
 * results and thrown exceptions are both retried.
 */
using System;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Services
{
    public class SignalRetryPolicy
    {
        private readonly int _maxRetries;
        private readonly TimeSpan _initialRetryDelay;

        public SignalRetryPolicy(int maxRetries = 3, int initialRetryDelayMs = 1000)
        {
            _maxRetries = maxRetries;
            _initialRetryDelay = TimeSpan.FromMilliseconds(initialRetryDelayMs);
        }

        public async Task<SignalResult> ExecuteWithRetryAsync(Func<Task<SignalResult>> action, string signalId)
        {
            SignalResult? lastResult = null;
            var attempt = 1;

            // With maxRetries of zero or less the loop never runs, and the fallback failure at the
            // end is returned.
            while (attempt <= _maxRetries)
            {
                try
                {
                    var result = await action();

                    if (result.Success)
                    {
                        return result;
                    }

                    lastResult = result;

                    if (attempt < _maxRetries)
                    {
                        await Task.Delay(CalculateBackoffDelay(attempt));
                    }
                }
                catch (Exception ex)
                {
                    // On the last attempt an exception becomes a failure result instead of
                    // propagating; on earlier attempts it waits and retries.
                    if (attempt == _maxRetries)
                    {
                        return SignalResult.CreateFailure($"Failed after {_maxRetries} attempts: {ex.Message}");
                    }

                    await Task.Delay(CalculateBackoffDelay(attempt));
                }

                attempt++;
            }

            // Reached when the last attempt returned a failed result, which is passed back
            // unchanged, or when no attempt ran.
            return lastResult ?? SignalResult.CreateFailure($"Max retries ({_maxRetries}) exceeded");
        }

        private TimeSpan CalculateBackoffDelay(int attempt)
        {
            // Exponential backoff: delay * 2^(attempt-1)
            var delay = Math.Pow(2, attempt - 1);
            // With the default 1000 ms, attempt 1 waits 1 s, attempt 2 waits 2 s and attempt 3
            // waits 4 s. From attempt 6 onward (32 s) the wait is capped at 30 s.
            var calculatedDelay = TimeSpan.FromMilliseconds(_initialRetryDelay.TotalMilliseconds * delay);
            var maxDelay = TimeSpan.FromSeconds(30);
            return Math.Min(calculatedDelay.TotalMilliseconds, maxDelay.TotalMilliseconds) switch
            {
                var ms => TimeSpan.FromMilliseconds(ms)
            };
        }
    }
}
