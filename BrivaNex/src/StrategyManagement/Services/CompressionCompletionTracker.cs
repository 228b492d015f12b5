using System;
using System.Collections.Generic;
using BrivaNex.Common;

namespace BrivaNex.StrategyManagement.Services
{
    /// <summary>
    /// Tracks when compressed bars are actually complete vs still forming
    /// </summary>
    public class CompressionCompletionTracker
    {
        private static CompressionCompletionTracker _instance;
        public static CompressionCompletionTracker Instance => _instance ?? (_instance = new CompressionCompletionTracker());

        private Dictionary<string, DateTime> _lastCompletedBarTime = new Dictionary<string, DateTime>();

        private CompressionCompletionTracker() { }

        /// <summary>
        /// Determines if a compressed bar is complete based on completion rules
        /// </summary>
        public bool IsCompressedBarComplete(string symbol, int sourceMinutes, int targetMinutes, DateTime newBarTime, 
            string startTime = "0900", string endTime = "1530")
        {
            // Create a unique key for this symbol/compression combo including session times
            string key = $"{symbol}_{targetMinutes}_{startTime}_{endTime}";
            
            // 0-minute compression means no compression
            if (targetMinutes == 0) 
            {
                // The key includes the session window, so the same symbol and size with different
                // start or end times are tracked separately. A size of 0 records the bar time and
                // always completes.
                _lastCompletedBarTime[key] = newBarTime;
                return true;
            }
            
            // Handle daily bars (-1 represents daily)
            if (targetMinutes == Compression.Daily)
            {
                // Codes -1, -2 and -3 select daily, weekly and monthly. Those checks return false
                // on the first bar for a key and only record its period.
                return IsDailyBarComplete(key, newBarTime, startTime, endTime);
            }
            
            // Handle weekly bars (-2 represents weekly)
            if (targetMinutes == Compression.Weekly)
            {
                return IsWeeklyBarComplete(key, newBarTime);
            }
            
            // Handle monthly bars (-3 represents monthly)
            if (targetMinutes == Compression.Monthly)
            {
                return IsMonthlyBarComplete(key, newBarTime);
            }
            
            // Handle intraday compressions with gap detection
            return IsIntradayBarCompleteWithGapDetection(key, targetMinutes, newBarTime, startTime, endTime);
        }

        /// <summary>
        /// Check if intraday compressed bar is complete with gap detection
        /// </summary>
        private bool IsIntradayBarCompleteWithGapDetection(string key, int targetMinutes, DateTime newBarTime, string startTime, string endTime)
        {
            if (targetMinutes <= 0) 
            {
                _lastCompletedBarTime[key] = newBarTime;
                return true;
            }

            // Calculate what the completion time should be for this bar
            // For 60min compression, bars complete at 10:00, 11:00, 12:00, etc.
            var barCompletionTime = AlignToCompressionBoundary(newBarTime, targetMinutes, startTime, endTime);
            
            // If we don't have any previous bar tracking for this symbol/compression
            if (!_lastCompletedBarTime.TryGetValue(key, out DateTime lastCompletedCompressedTime))
            {
                // Unlike the daily, weekly and monthly checks, the first intraday bar seen for a
                // key is reported complete.
                _lastCompletedBarTime[key] = barCompletionTime;
                return true; // First bar is always complete
            }
            
            // Check if we've crossed into a new compression interval
            if (barCompletionTime > lastCompletedCompressedTime)
            {
                _lastCompletedBarTime[key] = barCompletionTime;
                return true; // New bar is complete!
            }
            
            return false; // Still in the same compression interval - bar is forming
        }

        /// <summary>
        /// Check daily bar completion (completes at end of trading day)
        /// </summary>
        private bool IsDailyBarComplete(string key, DateTime newBarTime, string startTime, string endTime)
        {
            // A bar past the session end belongs to the next trading day. So the day completes on
            // the first bar after the end, not at midnight. With end 1530, a 15:30 bar stays on
            // the same day.
            var sessionEnd = ParseTimeString(endTime);
            var tradingDay = GetTradingDayForEndOfBar(newBarTime, sessionEnd);
            
            if (!_lastCompletedBarTime.TryGetValue(key, out DateTime lastTradingDay))
            {
                _lastCompletedBarTime[key] = tradingDay;
                return false;
            }
            
            // Complete when we've moved to a new trading day
            if (tradingDay > lastTradingDay.Date)
            {
                _lastCompletedBarTime[key] = tradingDay;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Get trading day for end-of-bar timestamps to prevent new day premature triggering
        /// </summary>
        private DateTime GetTradingDayForEndOfBar(DateTime barEndTime, TimeSpan sessionEnd)
        {
            // If bar ends at or before session end, it belongs to the CURRENT day
            if (barEndTime.TimeOfDay <= sessionEnd)
            {
                return barEndTime.Date; // Current day
            }
            else
            {
                // Bar ends after session end (e.g., 15:31:00), belongs to NEXT day
                return barEndTime.Date.AddDays(1);
            }
        }

        /// <summary>
        /// Check weekly bar completion (completes at end of week)
        /// </summary>
        private bool IsWeeklyBarComplete(string key, DateTime newBarTime)
        {
            var weekStart = GetWeekStart(newBarTime);
            
            if (!_lastCompletedBarTime.TryGetValue(key, out DateTime lastWeekStart))
            {
                _lastCompletedBarTime[key] = weekStart;
                return false;
            }
            
            // Complete when we've moved to a new week
            if (weekStart > lastWeekStart)
            {
                _lastCompletedBarTime[key] = weekStart;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Check monthly bar completion (completes at end of month)
        /// </summary>
        private bool IsMonthlyBarComplete(string key, DateTime newBarTime)
        {
            // Month periods follow the calendar and ignore the session times.
            var monthStart = new DateTime(newBarTime.Year, newBarTime.Month, 1);
            
            if (!_lastCompletedBarTime.TryGetValue(key, out DateTime lastMonthStart))
            {
                _lastCompletedBarTime[key] = monthStart;
                return false;
            }
            
            // Complete when we've moved to a new month
            if (monthStart > lastMonthStart)
            {
                _lastCompletedBarTime[key] = monthStart;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Get missed bar times that should have completed but were skipped due to gaps
        /// </summary>
        public List<DateTime> GetMissingBarTimes(string symbol, int targetMinutes, DateTime newBarTime, string startTime = "0900", string endTime = "1530")
        {
            var missingBars = new List<DateTime>();
            var key = $"{symbol}_{targetMinutes}_{startTime}_{endTime}";
            
            // With no tracked bar for this key there is no starting point, so the list is empty.
            if (!_lastCompletedBarTime.TryGetValue(key, out DateTime lastCompletedTime))
            {
                return missingBars; // No previous tracking
            }
            
            var currentCompletionTime = AlignToCompressionBoundary(newBarTime, targetMinutes, startTime, endTime);
            // Steps from the stored boundary by targetMinutes up to, but not including, the
            // current boundary, and keeps only in-session times. Last 10:00, current 13:00, size
            // 60: yields 11:00 and 12:00. Nothing stored is updated here. A zero, daily, weekly
            // or monthly size has no minute step, so its list stays empty.
            var nextExpectedTime = lastCompletedTime.AddMinutes(targetMinutes);
            
            // Generate missing bar times between last completed and current
            while (targetMinutes > 0 && nextExpectedTime < currentCompletionTime)
            {
                // Only add if it's a valid trading time
                if (IsWithinTradingSession(nextExpectedTime, startTime, endTime))
                {
                    missingBars.Add(nextExpectedTime);
                }
                nextExpectedTime = nextExpectedTime.AddMinutes(targetMinutes);
            }
            
            return missingBars;
        }

        /// <summary>
        /// Special handling for the last bar of the session
        /// </summary>
        public bool IsFinalSessionBar(DateTime barTime, string endTime, int compressionMinutes)
        {
            try
            {
                var sessionEndTime = ParseTimeString(endTime);
                var barTimeOfDay = barTime.TimeOfDay;
                
                // For intraday compressions, the bar that ends exactly at session end is the final bar
                if (compressionMinutes > 0)
                {
                    // Exact match: with end 1530, a bar stamped 15:30:00 qualifies but 15:30:30
                    // does not. Weekly, monthly and zero sizes always give false.
                    return barTimeOfDay == sessionEndTime; 
                }
                
                // For daily compressions, any bar at or after session end is the final bar
                if (compressionMinutes == Compression.Daily) // Daily
                {
                    return barTimeOfDay >= sessionEndTime;
                }
            }
            catch (Exception)
            {
                // Fallback: assume not final
            }
            
            return false;
        }

        /// <summary>
        /// Check if current real-time clock indicates we're past session end
        /// This bypasses stream delay issues by using system time instead of bar time
        /// </summary>
        public bool IsCurrentTimePastSessionEnd(DateTime currentTime, string endTime)
        {
            try
            {
                var sessionEndTime = ParseTimeString(endTime);
                // Only the time of day is compared. With end 1530, anything from 15:32 to midnight
                // counts as past end; anything earlier, including the next morning, does not.
                var gracePeriod = sessionEndTime.Add(TimeSpan.FromMinutes(2)); // 2-minute grace period
                
                // Return true if current time is past session end + grace period
                return currentTime.TimeOfDay >= gracePeriod;
            }
            catch (Exception)
            {
                // Fallback: assume not past end
            }
            
            return false;
        }

        /// <summary>
        /// Reset tracking for a specific symbol and compression (useful when data source changes)
        /// </summary>
        public void ResetTracking(string symbol, int compressionMinutes)
        {
            var keysToRemove = new List<string>();
            // The prefix covers symbol and size, so every session window stored for them is
            // removed at once.
            var prefix = $"{symbol}_{compressionMinutes}_";
            
            foreach (var key in _lastCompletedBarTime.Keys)
            {
                if (key.StartsWith(prefix))
                {
                    keysToRemove.Add(key);
                }
            }
            
            foreach (var key in keysToRemove)
            {
                _lastCompletedBarTime.Remove(key);
            }
        }

        /// <summary>
        /// Align time to the correct compression boundary
        /// </summary>
        private DateTime AlignToCompressionBoundary(DateTime dateTime, int compressionMinutes, string startTime, string endTime)
        {
            if (compressionMinutes <= 0) return dateTime;
            
            // Calculate minutes since session start
            var sessionStart = ParseTimeString(startTime);
            var tradingDay = GetTradingDay(dateTime, sessionStart);
            var sessionStartDateTime = tradingDay.Add(sessionStart);
            // Minutes are counted from the session start of the bar's trading day. With start 0900
            // and size 60, a 10:37 bar is 97 minutes in, rounds down to 60 and aligns to 10:00.
            var minutesSinceSessionStart = (int)(dateTime - sessionStartDateTime).TotalMinutes;
            
            // Align to compression boundary
            var alignedMinutes = (minutesSinceSessionStart / compressionMinutes) * compressionMinutes;
            var alignedTime = sessionStartDateTime.AddMinutes(alignedMinutes);
            
            // If we exceed session end, cap it at session end
            var sessionEndTime = ParseTimeString(endTime);
            var sessionEndDateTime = tradingDay.Add(sessionEndTime);
            if (alignedTime > sessionEndDateTime)
            {
                // Anything past the session end aligns to the end. With end 1530, a 16:10 bar
                // aligns to 15:30. An 08:30 bar counts from the previous day's 09:00 and aligns to
                // the previous day's 15:30.
                alignedTime = sessionEndDateTime;
            }
            
            return alignedTime;
        }

        /// <summary>
        /// Get the trading day for a given time (what "day" does this bar belong to?)
        /// </summary>
        private DateTime GetTradingDay(DateTime dateTime, TimeSpan sessionStart)
        {
            // Times before the session start belong to the previous day's session.
            if (dateTime.TimeOfDay < sessionStart)
            {
                return dateTime.Date.AddDays(-1);
            }
            return dateTime.Date;
        }

        /// <summary>
        /// Get the start of the week for a given date
        /// </summary>
        private DateTime GetWeekStart(DateTime dateTime)
        {
            // Shifts DayOfWeek so Monday is 0 and Sunday is 6. A Sunday maps back six days to the
            // preceding Monday, so weekend bars join the week before.
            int daysFromMonday = ((int)dateTime.DayOfWeek - 1 + 7) % 7;
            return dateTime.Date.AddDays(-daysFromMonday);
        }

        /// <summary>
        /// Parse time string (e.g., "0900") to TimeSpan
        /// </summary>
        private TimeSpan ParseTimeString(string timeString)
        {
            // Requires exactly four digits read as HHmm: "0930" gives 9:30. "930" or non-digits
            // fall back to 09:00, even for an end time.
            if (timeString.Length == 4 && int.TryParse(timeString, out int time))
            {
                var hours = time / 100;
                var minutes = time % 100;
                return new TimeSpan(hours, minutes, 0);
            }
            return new TimeSpan(9, 0, 0); // Default to 9:00 AM
        }

        /// <summary>
        /// Check if a time is within the trading session
        /// </summary>
        private bool IsWithinTradingSession(DateTime dateTime, string startTime, string endTime)
        {
            var sessionStart = ParseTimeString(startTime);
            var sessionEnd = ParseTimeString(endTime);
            var timeOfDay = dateTime.TimeOfDay;
            
            // Both session ends are inclusive.
            return timeOfDay >= sessionStart && timeOfDay <= sessionEnd;
        }
    }
}
