/*
 * Holds the observable state of one scan run: its identity, the scan and watchlist it uses, its
 * status, progress counters, results, timing and cancellation. Each Update method sets one value
 * and raises PropertyChanged for it. Setting a property directly raises nothing, so listeners such
 * as the result window miss those changes. Cancel signals the token source and marks the session
 * Cancelled right away.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.ComponentModel;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine
{
    public class ScanSession : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A new Guid is made per session and cannot be changed from outside.
        /// </summary>
        public Guid Id { get; private set; }
        public string Name { get; set; }
        public IScan Scan { get; set; }
        public WatchlistCollection Watchlist { get; set; }
        /// <summary>
        /// Setting this directly sends no notification; UpdateStatus sets it and notifies.
        /// </summary>
        public ScanStatus Status { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }

        // Live refresh properties
        public DateTime? LastRefreshTime { get; set; }
        public int SymbolCount { get; set; }
        public int ProcessedSymbols { get; set; }
        public DataTable Results { get; set; }
        public string ErrorMessage { get; set; }
        
        // Cancellation support
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public Task ScanTask { get; set; }

        public bool IsDetached { get; set; }

        public ScanSession(string name, IScan scan, WatchlistCollection watchlist)
        {
            Id = Guid.NewGuid();
            Name = name;
            Scan = scan;
            Watchlist = watchlist;
            Status = ScanStatus.Pending;
            // Counted once here, so items added to or removed from the watchlist later do not
            // change SymbolCount.
            SymbolCount = watchlist.Items.Count;
            ProcessedSymbols = 0;
            // Starts as an empty table, so Results is not null before the first UpdateResults.
            Results = new DataTable();
            CancellationTokenSource = new CancellationTokenSource();
            IsDetached = false;
        }

        // Computed properties
        public double ProgressPercentage => SymbolCount > 0 ? (double)ProcessedSymbols / SymbolCount * 100 : 0;
        /// <summary>
        /// Null until StartTime is set; while EndTime is null the current time is used, so a
        /// session started 90 seconds ago reads 00:01:30 and keeps growing.
        /// </summary>
        public TimeSpan? Duration => StartTime != default ? (EndTime ?? DateTime.Now) - StartTime : null;

        // Cancel method
        public void Cancel()
        {
            CancellationTokenSource?.Cancel();
            // The status changes at once, whether or not the running task has stopped yet.
            UpdateStatus(ScanStatus.Cancelled);
        }

        // Dispose resources
        public void Dispose()
        {
            CancellationTokenSource?.Dispose();
            Results?.Dispose();
        }

        // Property change notification
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Update progress
        public void UpdateProgress(int processedSymbols)
        {
            // No range check is made; the value is stored exactly as passed in.
            ProcessedSymbols = processedSymbols;
            OnPropertyChanged(nameof(ProcessedSymbols));
            // ProgressPercentage has no setter, so its change is announced here explicitly for
            // bindings that show it.
            OnPropertyChanged(nameof(ProgressPercentage));
        }

        // Update status
        public void UpdateStatus(ScanStatus status)
        {
            Status = status;
            OnPropertyChanged(nameof(Status));
        }

        // Update results
        public void UpdateResults(DataTable results)
        {
            // Replaces the whole table; the window reacts by rebuilding its columns and rebinding.
            Results = results;
            OnPropertyChanged(nameof(Results));
        }

        // Update last refresh time
        public void UpdateLastRefreshTime()
        {
            LastRefreshTime = DateTime.Now;
            OnPropertyChanged(nameof(LastRefreshTime));
        }
    }
}
