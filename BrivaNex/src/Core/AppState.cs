using BrivaNex.Core;
using System;

namespace BrivaNex.Core
{
    /// <summary>
    /// Provides a central, globally accessible state management system for the application.
    /// </summary>
    public static class AppState
    {
        /// <summary>
        /// null means no override, and the getter then consults the clock on every read.
        /// </summary>
        private static bool? _isLiveUpdateEnabled;

        /// <summary>
        /// Gets or sets a value indicating whether the application is in live trading mode.
        /// This controls the polling behavior in the ChartingService.
        /// </summary>
        public static bool IsLiveUpdateEnabled
        {
            get
            {
                if (_isLiveUpdateEnabled.HasValue)
                {
                    return _isLiveUpdateEnabled.Value;
                }
                return IsWithinLivePollingWindow();
            }
            set
            {
                // Once set, the value overrides the clock until the process ends. This property
                // offers no way back to null.
                _isLiveUpdateEnabled = value;
            }
        }

        /// <summary>
        /// Uses the local clock and time zone. Only weekends are excluded, and both ends are
        /// inclusive.
        /// </summary>
        public static bool IsMarketHours()
        {
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return false;
            var startTime = new TimeSpan(9, 0, 0);
            var endTime = new TimeSpan(15, 30, 0);
            return now.TimeOfDay >= startTime && now.TimeOfDay <= endTime;
        }

        private static bool IsWithinLivePollingWindow()
        {
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return false;
            var startTime = new TimeSpan(9, 0, 0);
            // Polling runs until 16:00, half an hour past the end of IsMarketHours.
            var endTime = new TimeSpan(16, 0, 0); 
            return now.TimeOfDay >= startTime && now.TimeOfDay <= endTime;
        }
    }
}
