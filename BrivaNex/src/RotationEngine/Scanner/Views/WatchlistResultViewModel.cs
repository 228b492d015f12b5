using System;
using BrivaNex.RotationEngine.Scanner.Models;

namespace BrivaNex.RotationEngine.Scanner.Views
{
    /// <summary>
    /// ViewModel wrapper for WatchlistResult to support UI binding.
    /// Exposes read-only properties for DataGrid binding with string formatting.
    /// </summary>
    public class WatchlistResultViewModel
    {
        /// <summary>
        /// Every property reads this wrapped result on each get, so nothing is cached here. The
        /// bound values are whatever the result holds at the time of the read.
        /// </summary>
        private readonly WatchlistResult _result;

        /// <summary>
        /// Initializes a new instance of WatchlistResultViewModel.
        /// </summary>
        /// <param name="result">The WatchlistResult to wrap.</param>
        public WatchlistResultViewModel(WatchlistResult result)
        {
            // A null result is rejected here, so the getters never check _result itself. Nullable
            // fields inside it still fall back to "N/A" or "" for display.
            _result = result ?? throw new ArgumentNullException(nameof(result));
        }

        #region Public Properties for Binding

        /// <summary>
        /// Name of the watchlist.
        /// </summary>
        public string WatchlistName => _result.WatchlistName;

        /// <summary>
        /// Strategy name.
        /// </summary>
        public string StrategyName => _result.StrategyName;

        /// <summary>
        /// Allocation method.
        /// </summary>
        public string AllocationMethod => _result.AllocationMethod;

        /// <summary>
        /// Final portfolio value.
        /// </summary>
        public double FinalValue => _result.FinalValue;

        /// <summary>
        /// Final value formatted as currency string.
        /// </summary>
        public string FinalValueFormatted => $"₹{_result.FinalValue:N0}";

        /// <summary>
        /// Offset days applied.
        /// </summary>
        public int OffsetDays => _result.OffsetDays;

        /// <summary>
        /// Offset start date formatted as date string.
        /// </summary>
        public string OffsetStartFormatted => _result.ActualStartDate?.ToString("yyyy-MM-dd") ?? "N/A";

        /// <summary>
        /// Total return formatted as percentage string.
        /// </summary>
        public string TotalReturnFormatted => $"{_result.TotalReturn:F2}%";

        /// <summary>
        /// CAGR formatted as percentage string.
        /// </summary>
        public string CAGRFormatted => $"{_result.CAGR:F2}%";

        /// <summary>
        /// Max drawdown formatted as percentage string.
        /// </summary>
        public string MaxDrawdownFormatted => $"{_result.MaxDrawdown:F2}%";

        /// <summary>
        /// Win rate formatted as percentage string.
        /// </summary>
        public string WinRateFormatted => $"{_result.WinRate:F1}%";

        /// <summary>
        /// First trade date formatted as date string.
        /// </summary>
        public string FirstTradeDateFormatted => _result.FirstTradeDate?.ToString("yyyy-MM-dd") ?? "N/A";

        /// <summary>
        /// Last trade date formatted as date string.
        /// </summary>
        public string LastTradeDateFormatted => _result.LastTradeDate?.ToString("yyyy-MM-dd") ?? "N/A";

        /// <summary>
        /// Days to next trade (integer) - AS-OF today.
        /// </summary>
        public string DaysToNextTradeFormatted => _result.DaysToNextTrade?.ToString() ?? "N/A";

        /// <summary>
        /// Error message (empty string if no error).
        /// </summary>
        public string Error => _result.Error ?? "";

        #endregion
    }
}
