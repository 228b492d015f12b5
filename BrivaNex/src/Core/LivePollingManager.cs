using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrivaNex.Core
{
    public static class LivePollingManager
    {
        private static DateTime? lastProcessedBarTime = null;
        private static bool isPollingActive = false;

        /// <summary>
        /// Callers cannot await the loop, and an exception from either callback is raised on the
        /// synchronization context.
        /// </summary>
        public static async void Start(Func<Task<List<MarketData>>> getNewBarsFunc, Action<List<MarketData>> onDataReceived)
        {
            // The interval is read once. Changing BarIntervalMinutes later does not affect a
            // running loop.
            Start(getNewBarsFunc, onDataReceived, PollingSettings.BarIntervalMinutes);
        }

        public static async void Start(Func<Task<List<MarketData>>> getNewBarsFunc, Action<List<MarketData>> onDataReceived, int barIntervalMinutes)
        {
            // The flag is set before the first await, so a repeat call on the same thread returns
            // at once instead of starting a second loop.
            if (isPollingActive) return;
            isPollingActive = true;

            // Use AppState.IsLiveUpdateEnabled for sync with CB Full Update button
            while (AppState.IsLiveUpdateEnabled)
            {
                // A bar slot is the first ten seconds of a minute divisible by the interval.
                // Outside a slot the loop sleeps the fast interval and checks again.
                if (!IsBarTime(DateTime.Now, barIntervalMinutes))
                {
                    await Task.Delay(PollingSettings.FastPollingIntervalSeconds * 1000);
                    continue;
                }

                int pollingInterval = PollingSettings.FastPollingIntervalSeconds;
                int waited = 0;

                // waited counts only delay time, not time spent inside getNewBarsFunc. With
                // defaults, six polls 10 s apart reach 60 s, then eight polls 30 s apart reach 300
                // s, 14 attempts in all.
                while (waited < PollingSettings.MaxPollingDurationSeconds)
                {
                    // Check live state BEFORE each poll attempt (respects button state)
                    if (!AppState.IsLiveUpdateEnabled)
                        break;

                    var newData = await getNewBarsFunc();
                    
                    if (newData != null && newData.Count > 0)
                    {
                        // lastProcessedBarTime is static and survives across Start calls. Until it
                        // is set, every returned bar passes.
                        var filteredData = newData.Where(d =>
                            !lastProcessedBarTime.HasValue || d.DateTime > lastProcessedBarTime.Value
                        ).ToList();

                        if (filteredData.Count > 0)
                        {
                            // Recorded before the callback runs, so bars whose callback throws are
                            // not delivered again.
                            lastProcessedBarTime = filteredData.Max(d => d.DateTime);
                            onDataReceived(filteredData);
                            // One delivery per bar slot, after which the loop waits for the next
                            // slot.
                            break;
                        }
                        else
                        {
                            // The switch to slow polling fires only when waited lands exactly on
                            // DelayBeforeSlowingPollingSeconds, so that delay must be a multiple
                            // of the fast interval.
                            waited += pollingInterval;
                            await Task.Delay(pollingInterval * 1000);
                            
                            // Switch to slow polling after DelayBeforeSlowingPollingSeconds
                            if (waited == PollingSettings.DelayBeforeSlowingPollingSeconds)
                            {
                                pollingInterval = PollingSettings.SlowPollingIntervalSeconds;
                            }
                        }
                    }
                    else
                    {
                        waited += pollingInterval;
                        await Task.Delay(pollingInterval * 1000);
                        
                        // Switch to slow polling after DelayBeforeSlowingPollingSeconds
                        if (waited == PollingSettings.DelayBeforeSlowingPollingSeconds)
                        {
                            pollingInterval = PollingSettings.SlowPollingIntervalSeconds;
                        }
                    }
                }

                // Waits until the current slot's ten seconds have passed, so a quick delivery does
                // not start a second round in the same slot.
                while (AppState.IsLiveUpdateEnabled && IsBarTime(DateTime.Now, barIntervalMinutes))
                {
                    await Task.Delay(PollingSettings.FastPollingIntervalSeconds * 1000);
                }
            }

            // Cleared only when the outer loop ends, which happens once live updates are off.
            isPollingActive = false;
        }

        public static void Stop()
        {
            // Clears the active flag; the loop itself exits once AppState.IsLiveUpdateEnabled is false
            isPollingActive = false;
        }

        /// <summary>
        /// With interval 5, 10:05:00 through 10:05:09 is bar time. An interval of 0 throws on the
        /// modulo.
        /// </summary>
        private static bool IsBarTime(DateTime now, int intervalMinutes = 5)
        {
            return now.Minute % intervalMinutes == 0 && now.Second < 10;
        }
    }

    /// <summary>
    /// Centralized polling configuration for live data updates
    /// </summary>
    public static class PollingSettings
    {
        /// <summary>
        /// Bar interval in minutes - how often bars are polled during active polling
        /// </summary>
        public static int BarIntervalMinutes { get; set; } = 5;
        
        /// <summary>
        /// Fast polling interval in seconds - used during initial polling attempts
        /// </summary>
        public static int FastPollingIntervalSeconds { get; set; } = 10;

        /// <summary>
        /// Slow polling interval in seconds - used after DelayBeforeSlowingPollingSeconds
        /// </summary>
        public static int SlowPollingIntervalSeconds { get; set; } = 30;

        /// <summary>
        /// Time in seconds before switching from fast to slow polling
        /// </summary>
        public static int DelayBeforeSlowingPollingSeconds { get; set; } = 60;

        /// <summary>
        /// Time in seconds before logging a data delay warning
        /// </summary>
        public static int DataDelayLogSeconds { get; set; } = 120;

        /// <summary>
        /// Maximum polling duration in seconds before giving up
        /// </summary>
        public static int MaxPollingDurationSeconds { get; set; } = 300;

        /// <summary>
        /// Gets the bar interval in minutes for a specific data source
        /// </summary>
        public static int GetBarIntervalForDataSource(string dataSource)
        {
            // Handles web5m, web30m, 5min, 30min
            // Falls back to BarIntervalMinutes for others
            switch (dataSource?.ToLower())
            {
                // Matching ignores case, and a null source falls to the default.
                case "web5m":
                    return 5;
                case "web30m":
                    return 30;
                case "5min":
                    return 5;
                case "30min":
                    return 30;
                default:
                    return BarIntervalMinutes;
            }
        }
    }
}
