using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Summary information for UI display
    /// </summary>
    public class WatchlistSummary : INotifyPropertyChanged
    {
        /// <summary>
        /// A new summary starts out active, matching the WatchlistConfig.Active default of true.
        /// </summary>
        private bool _isActive = true;

        /// <summary>
        /// Name of the watchlist
        /// </summary>
        public string WatchlistName { get; set; } = string.Empty;

        /// <summary>
        /// Strategy being used
        /// </summary>
        public string Strategy { get; set; } = string.Empty;

        /// <summary>
        /// Allocation method being used
        /// </summary>
        public string AllocationMethod { get; set; } = string.Empty;

        /// <summary>
        /// Whether the watchlist is currently active
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Notifies only on a real change, so re-setting the same value raises no event and
                // cannot loop through a two-way binding. IsActive is the only property here that
                // raises PropertyChanged. Other properties changed after binding do not refresh
                // the view on their own.
                if (_isActive != value)
                {
                    _isActive = value;
                    // CallerMemberName supplies "IsActive" as the property name.
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Current status (OK, Stale, NoData, Error)
        /// </summary>
        public string Status { get; set; } = "OK";

        /// <summary>
        /// Number of positions currently held
        /// </summary>
        public int PositionCount { get; set; }

        /// <summary>
        /// Capital allocated to this watchlist
        /// </summary>
        public double Capital { get; set; }

        /// <summary>
        /// Total value of all positions (CurrentPrice × Shares for all held stocks)
        /// </summary>
        public double TotalValue { get; set; }

        /// <summary>
        /// Total unrealized PnL
        /// </summary>
        public double TotalPnL { get; set; }

        /// <summary>
        /// Total PnL percentage
        /// </summary>
        public double TotalPnLPct { get; set; }

        /// <summary>
        /// Days until next rebalance
        /// </summary>
        public int? DaysToNextRebalance { get; set; }
        
        /// <summary>
        /// Display string for DaysToNextRebalance (shows "0" for overdue)
        /// </summary>
        public string NextRebalanceDisplay
        {
            get
            {
                // A null means the rebalance date is unknown, which is different from being due.
                if (!DaysToNextRebalance.HasValue)
                    return "Unknown";
                // Due today and overdue both display "0". For example, -3 gives "0", 0 gives "0"
                // and 4 gives "4".
                if (DaysToNextRebalance.Value <= 0)
                    return "0";
                return DaysToNextRebalance.Value.ToString();
            }
        }

        /// <summary>
        /// Last update timestamp
        /// </summary>
        public DateTime LastUpdated { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
