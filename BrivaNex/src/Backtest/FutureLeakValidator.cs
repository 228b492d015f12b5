/*
 * Guards backtest strategies against reading bars beyond the current bar. FutureLeakValidator
 * hands out read-only views of a bar list capped at an index. The nested list forwards reads to
 * the underlying list and reports any index past the cap to the validator, which logs a
 * timestamped message and optionally throws. ValidatedStrategyWrapper forwards every configuration
 * property to an inner strategy and builds a capped view of the supplied history on each signal
 * call before delegating. Recorded violations can be read afterwards through
 * GetValidationViolations and HasViolations.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Validator to ensure strategies only access historical data, preventing future data leaks.
    /// Critical safety feature to prevent look-ahead bias in backtests.
    /// </summary>
    public class FutureLeakValidator
    {
        private readonly bool _enableValidation;
        private readonly bool _throwOnViolation;
        private readonly Dictionary<object, int> _maxAccessedIndex = new();
        /// <summary>
        /// Accumulates messages from every view this validator has created until ClearViolations is
        /// called.
        /// </summary>
        private readonly List<string> _violations = new();
        
        public FutureLeakValidator(bool enableValidation = true, bool throwOnViolation = false)
        {
            _enableValidation = enableValidation;
            _throwOnViolation = throwOnViolation;
        }
        
        /// <summary>
        /// Creates a validated wrapper around market data that prevents future access
        /// </summary>
        public IReadOnlyList<MarketData> CreateValidatedView(List<MarketData> data, int currentIndex)
        {
            // With validation off the original List is returned as is, so callers see every bar,
            // including those after currentIndex.
            if (!_enableValidation)
                return data;
                
            // Create a wrapper that only allows access up to currentIndex
            return new ValidatedMarketDataList(data, currentIndex, this);
        }
        
        /// <summary>
        /// Records a validation violation
        /// </summary>
        public void RecordViolation(string message)
        {
            // Entries are stamped with local wall-clock time to the millisecond, not with the
            // bar's time.
            _violations.Add($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
            
            // The message is stored before the throw, so GetViolations still includes it after the
            // exception is caught.
            if (_throwOnViolation)
                throw new InvalidOperationException($"Future data access violation: {message}");
        }
        
        /// <summary>
        /// Gets all recorded violations
        /// </summary>
        public IReadOnlyList<string> GetViolations() => _violations.AsReadOnly();
        
        /// <summary>
        /// Clears all violations
        /// </summary>
        public void ClearViolations() => _violations.Clear();
        
        /// <summary>
        /// Validated market data list that prevents future access
        /// </summary>
        private class ValidatedMarketDataList : IReadOnlyList<MarketData>
        {
            private readonly List<MarketData> _data;
            /// <summary>
            /// Last index a caller may read, equal to currentIndex from CreateValidatedView.
            /// </summary>
            private readonly int _maxAllowedIndex;
            private readonly FutureLeakValidator _validator;
            
            public ValidatedMarketDataList(List<MarketData> data, int maxAllowedIndex, FutureLeakValidator validator)
            {
                _data = data;
                _maxAllowedIndex = maxAllowedIndex;
                _validator = validator;
            }
            
            public MarketData this[int index]
            {
                get
                {
                    // An out-of-range read is reported, not blocked: unless the validator throws,
                    // the indexer still returns the later bar below. Building the message reads
                    // the requested bar's date, so the index must exist in the underlying list.
                    if (index > _maxAllowedIndex)
                    {
                        _validator.RecordViolation(
                            $"Attempted to access future data at index {index}. " +
                            $"Current time index is {_maxAllowedIndex}. " +
                            $"This would access data from {_data[index].DateTime:yyyy-MM-dd HH:mm} " +
                            $"when current time is {_data[_maxAllowedIndex].DateTime:yyyy-MM-dd HH:mm}"
                        );
                    }
                    
                    return _data[index];
                }
            }
            
            /// <summary>
            /// Count hides later bars. With 100 underlying bars and a cap of 49 it reports 50, and
            /// with a cap past the end it reports the list's own size.
            /// </summary>
            public int Count => Math.Min(_data.Count, _maxAllowedIndex + 1);
            
            public IEnumerator<MarketData> GetEnumerator()
            {
                // Enumeration stops at whichever limit comes first, so foreach and LINQ never
                // reach bars after the cap and never trigger RecordViolation.
                for (int i = 0; i <= _maxAllowedIndex && i < _data.Count; i++)
                {
                    yield return _data[i];
                }
            }
            
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
    
    /// <summary>
    /// Extension methods for easy validation
    /// </summary>
    public static class StrategyValidationExtensions
    {
        /// <summary>
        /// Wraps a strategy with future leak validation
        /// </summary>
        public static ValidatedStrategyWrapper WithValidation(this StrategyBase strategy, bool throwOnViolation = false)
        {
            return new ValidatedStrategyWrapper(strategy, throwOnViolation);
        }
    }
    
    /// <summary>
    /// Strategy wrapper that adds future leak validation
    /// </summary>
    public class ValidatedStrategyWrapper : StrategyBase
    {
        private readonly StrategyBase _innerStrategy;
        private readonly FutureLeakValidator _validator;
        /// <summary>
        /// Set from history.Count - 1 on each signal call, so the cap always sits at the last bar
        /// of the history passed in.
        /// </summary>
        private int _currentBarIndex = 0;
        
        public ValidatedStrategyWrapper(StrategyBase innerStrategy, bool throwOnViolation = false)
        {
            _innerStrategy = innerStrategy;
            // Validation is always enabled for the wrapper; only the throw behaviour is
            // configurable.
            _validator = new FutureLeakValidator(true, throwOnViolation);
            
            // Copy properties
            this.Symbol = innerStrategy.Symbol;
            // Symbol and Quantity are assigned once here, so later changes on the inner strategy
            // are not picked up by the wrapper.
            this.Quantity = innerStrategy.Quantity;
        }
        
        // Delegate all virtual properties to inner strategy
        public override StopLossType StopLossType => _innerStrategy.StopLossType;
        /// <summary>
        /// Each override reads the inner strategy's value on every access, so the backtest runs
        /// with the inner strategy's configuration.
        /// </summary>
        public override double StopLossPoints => _innerStrategy.StopLossPoints;
        public override double StopLossPercent => _innerStrategy.StopLossPercent;
        public override bool StopLossAtClose => _innerStrategy.StopLossAtClose;
        public override bool EntryAtClose => _innerStrategy.EntryAtClose;
        public override bool ExitAtClose => _innerStrategy.ExitAtClose;
        public override int MinimumHoldBars => _innerStrategy.MinimumHoldBars;
        public override TimeSpan? TradingStartTime => _innerStrategy.TradingStartTime;
        public override TimeSpan? TradingEndTime => _innerStrategy.TradingEndTime;
        public override bool ExitAtEndOfDay => _innerStrategy.ExitAtEndOfDay;
        public override int LSB => _innerStrategy.LSB;
        public override ConflictResolution ConflictResolution => _innerStrategy.ConflictResolution;
        
        /// <summary>
        /// The full series is discarded: the inner strategy is initialized with an empty list and
        /// sees bars only through the per-call history.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            // Don't let strategy see full data - validate access pattern instead
            _innerStrategy.Initialize(new List<MarketData>());
        }
        
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Metadata is forwarded unchanged, so the inner strategy still learns the symbol, date
            // range and bar count.
            _innerStrategy.InitializeMetadata(symbol, startDate, endDate, barCount);
        }
        
        /// <summary>
        /// ToList enumerates the capped view, so the inner strategy receives a new List of bars 0
        /// through the current index rather than the caller's list.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            // Track current index
            _currentBarIndex = history.Count - 1;
            
            // Create validated view of history
            var validatedHistory = _validator.CreateValidatedView(history, _currentBarIndex);
            
            // Call inner strategy with validated data
            return _innerStrategy.EnterLong(validatedHistory.ToList(), currentBar);
        }
        
        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            // Same steps as EnterLong: recompute the cap, build the view, then delegate with a
            // copied list.
            _currentBarIndex = history.Count - 1;
            var validatedHistory = _validator.CreateValidatedView(history, _currentBarIndex);
            return _innerStrategy.EnterShort(validatedHistory.ToList(), currentBar);
        }
        
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            _currentBarIndex = history.Count - 1;
            var validatedHistory = _validator.CreateValidatedView(history, _currentBarIndex);
            return _innerStrategy.ExitLong(validatedHistory.ToList(), currentBar, openTrade);
        }
        
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            _currentBarIndex = history.Count - 1;
            var validatedHistory = _validator.CreateValidatedView(history, _currentBarIndex);
            return _innerStrategy.ExitShort(validatedHistory.ToList(), currentBar, openTrade);
        }
        
        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            _currentBarIndex = history.Count - 1;
            var validatedHistory = _validator.CreateValidatedView(history, _currentBarIndex);
            // GenerateSignals follows the same path, so strategies using signal packets get the
            // same capped history.
            return _innerStrategy.GenerateSignals(validatedHistory.ToList(), currentBar, openTrade);
        }
        
        /// <summary>
        /// Gets validation warnings/errors if any future data access was attempted
        /// </summary>
        public IReadOnlyList<string> GetValidationViolations()
        {
            return _validator.GetViolations();
        }
        
        /// <summary>
        /// Checks if strategy had any validation violations
        /// </summary>
        public bool HasViolations()
        {
            // Becomes true as soon as one message is recorded. The wrapper exposes no way to clear
            // the log, so it stays true afterwards.
            return _validator.GetViolations().Any();
        }
    }
}
