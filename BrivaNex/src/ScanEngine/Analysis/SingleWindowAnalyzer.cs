using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Analysis;

/// <summary>
/// Analyzes a strategy over a single time window
/// </summary>
public class SingleWindowAnalyzer
{
    /// <summary>
    /// Executes backtest for a single time window using shared parameters
    /// </summary>
    public AnalysisResult Analyze(StrategyBase strategy, List<MarketData> marketData, string symbol)
    {
        try
        {
            // Set symbol and quantity from shared parameters
            strategy.Symbol = symbol;
            // This overwrites whatever the passed instance held, so every scan backtests a
            // quantity of 1 for the given symbol.
            strategy.Quantity = 1;

            // Create and run backtest engine (no limit orders in scan)
            var backtestEngine = new BacktestEngine(strategy, marketData, false);
            var backtestResult = backtestEngine.RunWithResult();

            // Check for close-only behavior
            bool isCloseOnlyStrategy = IsCloseOnlyStrategy(strategy);
            bool hasTradeOnLastBar = HasTradeOnLastBar(backtestResult, marketData);
            bool hasExitOnLastBar = HasExitOnLastBar(backtestResult, marketData);

            // STEP 1: Get pending orders from BacktestEngine (these execute on NEXT bar)
            var pendingOrders = backtestEngine.GetActiveOrders()
                .Where(order => order.Status == OrderStatus.Pending)
                .ToList();

            // STEP 2: Check current signals on LAST BAR (for reversal detection)
            var (longSignal, shortSignal, exitSignal) = backtestEngine.GetCurrentSignals();
            // Pending orders come from the engine's own handling of earlier signals, so
            // DetermineNextDayAction ranks them above these raw last-bar signals.
            var currentPosition = backtestEngine.GetCurrentPosition();

            // Determine Next Day action: prioritize actual pending orders, then check for signals if no orders pending
            string nextDayAction = DetermineNextDayAction(pendingOrders, hasExitOnLastBar, hasTradeOnLastBar, 
                isCloseOnlyStrategy, (longSignal, shortSignal, exitSignal), strategy, currentPosition);

            // Extract signal information
            string currentSignal;
            double unrealizedPL = 0;
            bool hasOpenPosition = false;

            // While a position is open, the position type is shown instead of the raw signals.
            if (currentPosition != null)
            {
                currentSignal = $"{currentPosition.PositionType}";
                unrealizedPL = backtestResult.UnrealizedProfitLoss;
                hasOpenPosition = true;
            }
            else
            {
                // Generate detailed signal information
                var lastBarSignals = backtestEngine.GetCurrentSignals();
                currentSignal = FormatCurrentSignals(lastBarSignals);
            }

            // Extract LastClose from last bar
            double lastClose = marketData.Any() ? marketData.Last().Close : 0;

            // Convert to analysis result
            return new AnalysisResult
            {
                TotalProfit = backtestResult.TotalProfit,
                ProfitFactor = backtestResult.ProfitFactor == double.PositiveInfinity 
                    ? double.PositiveInfinity 
                    : backtestResult.ProfitFactor,
                WinRate = backtestResult.WinRate,
                TotalTrades = backtestResult.TotalTrades,
                MaxDrawdown = backtestResult.MaxDrawdown,
                CurrentSignal = currentSignal,
                UnrealizedPL = unrealizedPL,
                HasOpenPosition = hasOpenPosition,
                NextDayAction = nextDayAction,
                IsError = false,
                ErrorMessage = null,
                LastClose = lastClose
            };
        }
        catch (Exception ex)
        {
            // Any failure becomes an error result with zeroed metrics.
            return AnalysisResult.CreateError(ex.Message);
        }
    }
    
    /// <summary>
    /// Determines Next Day action using hybrid signal+order logic
    /// LOGIC: Check pending orders first, then exit at close, then last-bar signals for exits, reversals and entries
    /// </summary>
    private string DetermineNextDayAction(List<ActiveOrder> nextDayOrders, bool hasLastBarExit, 
        bool hasLastBarTrade, bool isCloseOnlyStrategy, 
        (bool longSignal, bool shortSignal, bool exitSignal) lastBarSignals,
        StrategyBase strategy, Trade? currentPosition)
    {
        // PRIORITY 1: Check for any pending orders for next bar (from hybrid logic)
        if (nextDayOrders.Any())
        {
            // All pending order descriptions are joined with "; " in the order the engine returned
            // them.
            var orderTypes = nextDayOrders.Select(o => o.Description);
            return string.Join("; ", orderTypes);
        }

        // PRIORITY 2: Special case: If last bar had an exit at close, show that
        if (hasLastBarExit && IsExitAtCloseStrategy(strategy))
        {
            // This checks ExitAtClose alone, so it also applies to strategies that do not enter at
            // close.
            return "Position exit at close";
        }

        // PRIORITY 3: For non-close-only strategies, signals on last bar will create orders for next bar
        if (!isCloseOnlyStrategy)
        {
            // Close-only strategies act on the signalling bar itself, so their last-bar signals
            // lead to no next-open order.
            if (lastBarSignals.longSignal || lastBarSignals.shortSignal || lastBarSignals.exitSignal)
            {
                // Exit signal
                if (lastBarSignals.exitSignal && currentPosition != null)
                {
                    // An exit signal with no open position falls through to the entry checks.
                    var positionType = currentPosition.PositionType == PositionType.Long ? "Long" : "Short";
                    return $"{positionType} Exit at next open";
                }

                // Reversal signals (opposite direction)
                if (currentPosition != null)
                {
                    bool isLong = currentPosition.PositionType == PositionType.Long;
                    bool isShort = currentPosition.PositionType == PositionType.Short;

                    // A signal in the direction already held keeps the position.
                    if (lastBarSignals.longSignal && isLong)
                        return "None"; // Continue with current long position
                    if (lastBarSignals.shortSignal && isShort)
                        return "None"; // Continue with current short position
                    if (lastBarSignals.longSignal && isShort)
                        return "Reverse to Long at next open";
                    if (lastBarSignals.shortSignal && isLong)
                        return "Reverse to Short at next open";
                }

                // New entry signal
                if (lastBarSignals.longSignal || lastBarSignals.shortSignal)
                {
                    // If both entry signals are set, long wins.
                    string signalType = lastBarSignals.longSignal ? "Long Entry" : "Short Entry";
                    return $"{signalType} at next open";
                }
            }
        }

        // PRIORITY 4: Check if last bar had an entry for close-only strategies
        if (hasLastBarTrade && isCloseOnlyStrategy)
        {
            // Close-only strategies also have ExitAtClose, so a last-bar exit was already reported
            // above. Only a last-bar entry reaches here.
            return "Position opened at close";
        }

        return "None";
    }
    
    /// <summary>
    /// Checks if this is a close-only strategy (Entry at Close + Exit at Close)
    /// </summary>
    private bool IsCloseOnlyStrategy(StrategyBase strategy)
    {
        return strategy.EntryAtClose && strategy.ExitAtClose;
    }
    
    /// <summary>
    /// Checks if this strategy uses exit-at-close
    /// </summary>
    private bool IsExitAtCloseStrategy(StrategyBase strategy)
    {
        return strategy.ExitAtClose;
    }
    
    /// <summary>
    /// Checks if any trade occurred on the last bar
    /// </summary>
    private bool HasTradeOnLastBar(BacktestResult result, List<MarketData> data)
    {
        if (!result.SpotTrades.Any() || !data.Any())
            return false;
            
        var lastBarTime = data.Last().DateTime;
        // This uses exact DateTime equality with the last bar. A trade entered on that bar counts
        // whether or not it has since closed.
        return result.SpotTrades.Any(t => t.EntryTime == lastBarTime);
    }
    
    /// <summary>
    /// Checks if any position was closed on the last bar
    /// </summary>
    private bool HasExitOnLastBar(BacktestResult result, List<MarketData> data)
    {
        if (!result.SpotTrades.Any() || !data.Any())
            return false;
            
        var lastBarTime = data.Last().DateTime;
        // Trades still open have no exit time and are ignored.
        return result.SpotTrades.Any(t => t.ExitTime.HasValue && t.ExitTime.Value == lastBarTime);
    }
    
    /// <summary>
    /// Format current signals into readable string
    /// </summary>
    private string FormatCurrentSignals((bool longSignal, bool shortSignal, bool exitSignal) signals)
    {
        // Precedence is long, then short, then exit.
        if (signals.longSignal) return "Long";
        if (signals.shortSignal) return "Short";
        if (signals.exitSignal) return "Exit";
        return "None";
    }
}
