namespace BrivaNex.Backtest;

using BrivaNex.Models;

public class BacktestEngine(StrategyBase strategy, List<MarketData> data, bool skipFinalCleanup = false)
{
    private Trade? _currentPosition = null;
    private TradingDecision? _queuedOrder = null;
    private int? _cachedLSB = null;
    private bool _lsbWarningShown = false;
    private readonly bool _skipFinalCleanup = skipFinalCleanup;

    public StrategyBase Strategy { get; } = strategy;

    public List<MarketData> Data { get; private set; } = data; //price history
    public List<Trade> Trades { get; private set; } = [];

    public bool Verbose { get; set; }

    public BacktestResult RunWithResult()
    {
        Run();
        return GenerateResult();
    }

    /// <summary>
    /// Walk-forward strategies receive the base result, and whatever they return replaces it.
    /// </summary>
    private BacktestResult GenerateResult()
    {
        // 1. Generate the Base Result (Standard Metrics & Buy & Hold)
        var result = CreateBaseResult();

        // 2. Check for Walk-Forward Specifics
        if (Strategy is EOD_OvernightWfoStrategy wfoStrategy)
        {
            // Delegate the calculation and metadata injection to the strategy instance
            return wfoStrategy.GenerateWalkForwardResult(result);
        }

        return result;
    }

    private BacktestResult CreateBaseResult()
    {
        // Throws on an empty series. Example: a first close of 100 and a last close of 110 give a
        // ratio of 0.1 and 10 points.
        var initialPrice = Data.First().Close;
        var finalPrice = Data.Last().Close;

        // Calculate buy-and-hold ratio: (Last Close - First Close) / First Close
        var buyAndHoldRatio = (finalPrice - initialPrice) / initialPrice;
        var buyAndHoldPoints = finalPrice - initialPrice;
        var totalProfit = Trades.Sum(t => t.ProfitLoss ?? 0.0);
        // SpotTrades holds a copy of the engine's Trades list, so a later Run or UpdateData
        // leaves the trades held by any result returned earlier intact. FinalQuoteBudget
        // assumes a starting budget of 100, so a total profit of 12.5 gives 112.5.
        var result = new BacktestResult
        {
            SpotTrades = [.. Trades],
            TotalProfitInQuote = totalProfit,
            BuyAndHoldProfitRatio = buyAndHoldRatio,
            BuyAndHoldPoints = buyAndHoldPoints,
            FirstCandleTime = Data.First().DateTime,
            LastCandleTime = Data.Last().DateTime,
            FinalQuoteBudget = 100.0 + totalProfit,
            UnrealizedProfitLoss = 0.0 // Set below if position is open
        };

        // Calculate unrealized P/L for open position at end of backtest
        if (_currentPosition != null)
        {
            var finalBar = Data.Last();
            var currentPrice = finalBar.Close;
            // Only an open position is valued; a still-queued order has no effect on the result.
            result.UnrealizedProfitLoss = _currentPosition.CalculateUnrealizedPL(currentPrice);
        }

        return result;
    }

    public void Run()
    {
        _currentPosition = null;
        _queuedOrder = null;
        Trades.Clear();

        // Initialize strategy
        Strategy.InitializeMetadata(Strategy.Symbol, Data.First().DateTime, Data.Last().DateTime, Data.Count);
        // Initialize and CalculateFilters see the full series before the loop, while the loop
        // hands the strategy only bars up to the current one. An empty Data throws before this
        // point.
        Strategy.Initialize(Data);
        Strategy.CalculateFilters(Data);

        var history = new List<MarketData>();

        for (var i = 0; i < Data.Count; i++)
        {
            var currentBar = Data[i];

            // 1. Execute any queued orders from previous bar
            if (_queuedOrder != null && _queuedOrder.Timing == ExecutionTiming.AtNextOpen)
            {
                // Queued orders fill at this bar's open before the bar joins history and before
                // its signals are generated, so the strategy sees the position that resulted from
                // the fill.
                ExecuteQueuedOrder(currentBar, i);
                _queuedOrder = null;
            }

            history.Add(currentBar);


            // 2. Generate signals
            var signals = GenerateSignals(history, currentBar, i);

            // 3. Make decision based on current position and signals
            var decision = Decide(_currentPosition, signals, currentBar, i);

            // 4. Execute decision
            ExecuteDecision(decision, currentBar, i);
        }
        // 5. Final cleanup
        // Skip cleanup if requested (used by NRTracking to let end signals trigger exit)
        if (!_skipFinalCleanup)
        {
            FinalCleanup();
        }

        PrintSummary();
    }


    private SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, int barIndex)
    {
        var signals = Strategy.GenerateSignals(history, currentBar, _currentPosition);

        // When the strategy returns its own packet, the engine's
        // ExitLong/ExitShort/EnterLong/EnterShort callbacks and the trading-hours entry filter are
        // skipped. The stop-loss, time-based exit, same-side conflict and LSB rules below still
        // apply to either packet.
        if (signals == null)
        {
            signals = new SignalPacket();

            if (_currentPosition != null) // 1. Process Exits only if in a position
            {
                if (_currentPosition.PositionType == PositionType.Long)
                    signals.LongExit = Strategy.ExitLong(history, currentBar, _currentPosition);
                else
                    signals.ShortExit = Strategy.ExitShort(history, currentBar, _currentPosition);
            }

            // 2. Process Entries only if within Trading Start/End times
            // This filter blocks NEW trades outside hours but allows EXIT signals above
            if (IsWithinTradingHours(currentBar))
            {
                signals.LongEntry = Strategy.EnterLong(history, currentBar);
                signals.ShortEntry = Strategy.EnterShort(history, currentBar);
            }
        }


        // Check for stop loss if in a position
        if (_currentPosition != null)
        {
            signals.StopLossTriggered = CheckStopLossHit(currentBar);
        }

        // Implement generic time-based exits if not already set by strategy
        if (_currentPosition != null && !signals.StopLossTriggered && CheckGenericTimeBasedExit(currentBar))
        {
            // Skipped when the stop has triggered, since Decide handles the stop first. An
            // existing strategy exit reason is kept and tagged as time-based.
            if (_currentPosition.PositionType == PositionType.Long)
            {
                signals.LongExit = true;
                signals.LongExitReason = string.IsNullOrEmpty(signals.LongExitReason)
                    ? "Time-based exit"
                    : signals.LongExitReason + " (time-based)";
            }
            else
            {
                signals.ShortExit = true;
                signals.ShortExitReason = string.IsNullOrEmpty(signals.ShortExitReason)
                    ? "Time-based exit"
                    : signals.ShortExitReason + " (time-based)";
            }
        }

        // RESOLVE CONFLICTS: Prevent entry and exit on the same bar
        if (signals.LongExit && signals.LongEntry)
        {
            // Exit wins over a same-side entry so a trade is not closed and reopened in the same
            // direction on one bar.
            signals.LongEntry = false; // Exit takes priority
            signals.LongEntryTiming = null;
            signals.LongEntryReason = null;
        }

        if (signals.ShortExit && signals.ShortEntry)
        {
            signals.ShortEntry = false; // Exit takes priority
            signals.ShortEntryTiming = null;
            signals.ShortEntryReason = null;
        }

        ApplyLSBFilter(signals);

        return signals;
    }

    /// <summary>
    /// Extract LSB property using reflection with caching for better performance.
    /// </summary>
    private int GetCachedLSBValue()
    {
        // The value is cached for the engine's lifetime and is not reset by Run or UpdateData, so
        // a later change to the strategy's LSB is not seen.
        if (_cachedLSB.HasValue)
            return _cachedLSB.Value;

        var lsbValue = Strategy.LSB; // Fast path for strategies that use proper property/field
        // Reflection runs only when the property reads 0 and the runtime type is a subclass. A
        // true 0 on a subclass therefore costs one reflection pass and is then cached.
        if (lsbValue == 0 && Strategy.GetType() != typeof(StrategyBase))
        {
            // Critical: Get the ACTUAL runtime type, not the declared type
            var actualStrategyType = Strategy.GetType();
            var lsbProperty = actualStrategyType.GetProperty("LSB",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance);

            if (lsbProperty == null || lsbProperty.DeclaringType == typeof(StrategyBase))
            // Strategy does not override the property; look for a backing field directly
            {
                // Field name patterns: _lsb, __lsb, m_lsb, _LSB, lsb
                var fieldNames = new[] { "_lsb", "__lsb", "m_lsb", "_LSB", "lsb" };
                // Names are tried in order, and the first int field holding a non-zero value wins.
                // If none qualifies, 0 is kept.
                foreach (var fieldName in fieldNames)
                {
                    var field = actualStrategyType.GetField(fieldName,
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance);

                    if (field != null && field.FieldType == typeof(int))
                    {
                        var val = (int?)field.GetValue(Strategy);
                        if (val.HasValue && val.Value != 0)
                        {
                            lsbValue = val.Value;
                            if (!_lsbWarningShown)
                            {
                                _lsbWarningShown = true;
                            }
                            break;
                        }
                    }
                }
            }
        }

        _cachedLSB = lsbValue; // Cache the result
        return lsbValue;
    }

    private void ApplyLSBFilter(SignalPacket packet)
    {
        int lsbValue = GetCachedLSBValue();

        // Only 1 and -1 have an effect; any other value, including 0, leaves both entry sides
        // enabled. Exit signals are never filtered, so a position on the blocked side can still
        // close.
        if (lsbValue == 1) // Long-only: disable all short entries
        {
            packet.ShortEntry = false;
            packet.ShortEntryTiming = null;
            packet.ShortEntryReason = null;
        }
        else if (lsbValue == -1) // Short-only: disable all long entries
        {
            packet.LongEntry = false;
            packet.LongEntryTiming = null;
            packet.LongEntryReason = null;
        }
    }


    private TradingDecision Decide(Trade? currentPosition, SignalPacket signals, MarketData currentBar, int barIndex)
    {
        var decision = new TradingDecision { Action = TradingAction.None, Timing = ExecutionTiming.AtClose };

        // 1. Highest Priority: Stop Loss
        if (signals.StopLossTriggered)
        {
            // The stop returns before the minimum-hold check, so it can close a trade however few
            // bars it has been held.
            decision.Action = TradingAction.StopLoss;
            decision.PositionType = currentPosition!.PositionType;
            decision.Timing = ExecutionTiming.AtClose;
            decision.Reason = "Stop loss triggered";
            return decision;
        }

        // 2. Handle "Signal-Based Exit and Reversal"
        if (currentPosition != null && ((currentPosition.PositionType == PositionType.Long && signals.LongExit) || (currentPosition.PositionType == PositionType.Short && signals.ShortExit)))
        {
            // Minimum holding period check
            if (!IsMinimumHoldPeriodMet(currentPosition, barIndex))
            {
                // Hold also suppresses any reversal entry on this bar, because ExecuteDecision
                // ignores Hold.
                decision.Action = TradingAction.Hold;
                decision.Reason = "Exit signal active but minimum hold period not met";
                return decision;
            }

            decision.Action = currentPosition.PositionType == PositionType.Long ? TradingAction.ExitLong : TradingAction.ExitShort;
            
            // Use specific timing callback if provided, otherwise use properties
            if (currentPosition.PositionType == PositionType.Long && signals.LongExitTiming.HasValue)
                decision.Timing = signals.LongExitTiming.Value;
            else if (currentPosition.PositionType == PositionType.Short && signals.ShortExitTiming.HasValue)
                decision.Timing = signals.ShortExitTiming.Value;
            else
                decision.Timing = Strategy.ExitAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen;
                
            decision.Reason = currentPosition.PositionType == PositionType.Long ? (signals.LongExitReason ?? "Exit long signal") : (signals.ShortExitReason ?? "Exit short signal");

            // Check for conditional reversal
            if ((currentPosition.PositionType == PositionType.Long && signals.ShortEntry) ||
                (currentPosition.PositionType == PositionType.Short && signals.LongEntry))
            {
                decision.SecondaryAction = currentPosition.PositionType == PositionType.Long ? TradingAction.EnterShort : TradingAction.EnterLong;
                decision.SecondaryPositionType = currentPosition.PositionType == PositionType.Long ? PositionType.Short : PositionType.Long;
                decision.SecondaryReason = currentPosition.PositionType == PositionType.Long ? (signals.ShortEntryReason ?? "Reversal to short") : (signals.LongEntryReason ?? "Reversal to long");

                // Use specific timing callback if provided for the reversal entry
                var entryTiming = currentPosition.PositionType == PositionType.Long ? signals.ShortEntryTiming : signals.LongEntryTiming;
                if (entryTiming.HasValue)
                    decision.SecondaryTiming = entryTiming.Value;
                else
                    decision.SecondaryTiming = Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen;

                // An exit deferred to the next open leaves the old position open at this close, so
                // the reversal entry is pushed to the next open as well. ExecuteQueuedOrder then
                // fills the exit first and the entry second on that bar.
                if (decision.Timing == ExecutionTiming.AtNextOpen && decision.SecondaryTiming == ExecutionTiming.AtClose)
                    decision.SecondaryTiming = ExecutionTiming.AtNextOpen;
            }

            return decision;
        }

        // 3. Handle Entries (No Position)
        if (currentPosition == null)
        {
            // Entries are considered only when flat. While a position is open, an entry signal
            // acts only as the second half of a reversal after an exit, and a same-side entry
            // never adds to the position.
            if (signals.LongEntry && signals.ShortEntry)
            {
                switch (Strategy.ConflictResolution)
                {
                    case ConflictResolution.PreferLong:
                        decision.Action = TradingAction.EnterLong;
                        decision.PositionType = PositionType.Long;
                        decision.Timing = signals.LongEntryTiming ?? (Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen);
                        decision.Reason = "Long entry (conflicting signals - prefer long)";
                        break;
                    case ConflictResolution.PreferShort:
                        decision.Action = TradingAction.EnterShort;
                        decision.PositionType = PositionType.Short;
                        decision.Timing = signals.ShortEntryTiming ?? (Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen);
                        decision.Reason = "Short entry (conflicting signals - prefer short)";
                        break;
                    case ConflictResolution.Skip:
                        decision.Action = TradingAction.None;
                        decision.Reason = "Skipped due to conflicting signals";
                        break;
                    case ConflictResolution.Custom:
                        var resolution = Strategy.ResolveConflict(signals);
                        if (resolution == TradingAction.EnterLong)
                        {
                            decision.Action = TradingAction.EnterLong;
                            decision.PositionType = PositionType.Long;
                            decision.Timing = signals.LongEntryTiming ?? (Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen);
                            decision.Reason = "Long entry (custom conflict resolution)";
                        }
                        else if (resolution == TradingAction.EnterShort)
                        {
                            decision.Action = TradingAction.EnterShort;
                            decision.PositionType = PositionType.Short;
                            decision.Timing = signals.ShortEntryTiming ?? (Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen);
                            decision.Reason = "Short entry (custom conflict resolution)";
                        }
                        else
                        {
                            decision.Action = TradingAction.None;
                            decision.Reason = "No entry (custom conflict resolution)";
                        }
                        break;
                }
            }
            else if (signals.LongEntry)
            {
                decision.Action = TradingAction.EnterLong;
                decision.PositionType = PositionType.Long;
                decision.Timing = signals.LongEntryTiming ?? (Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen);
                decision.Reason = signals.LongEntryReason ?? "Long entry signal";
            }
            else if (signals.ShortEntry)
            {
                decision.Action = TradingAction.EnterShort;
                decision.PositionType = PositionType.Short;
                decision.Timing = signals.ShortEntryTiming ?? (Strategy.EntryAtClose ? ExecutionTiming.AtClose : ExecutionTiming.AtNextOpen);
                decision.Reason = signals.ShortEntryReason ?? "Short entry signal";
            }
        }

        return decision;
    }

    private void ExecuteDecision(TradingDecision decision, MarketData bar, int barIndex)
    {
        if (decision.Action == TradingAction.None || decision.Action == TradingAction.Hold)
            return;

        if (decision.Timing == ExecutionTiming.AtClose)
        {
            ExecuteAction(decision.Action, decision.PositionType, bar, true, decision.Reason);

            // Handle Reversal at Close (for signal-based reversals)
            if (decision.SecondaryAction.HasValue && decision.SecondaryTiming == ExecutionTiming.AtClose)
            {
                // An at-close reversal closes and reopens at the same close price.
                ExecuteAction(decision.SecondaryAction.Value, decision.SecondaryPositionType!.Value, bar, true, decision.SecondaryReason ?? "Reversal");
            }
            else if (decision.SecondaryAction.HasValue && decision.SecondaryTiming == ExecutionTiming.AtNextOpen)
            {
                _queuedOrder = new TradingDecision
                {
                    Action = decision.SecondaryAction.Value,
                    PositionType = decision.SecondaryPositionType,
                    Timing = ExecutionTiming.AtNextOpen,
                    Reason = decision.SecondaryReason ?? "Reversal (queued)"
                };
            }
        }
        else // AtNextOpen
        {
            // The whole decision, including any secondary reversal entry, is queued and replaces
            // any earlier queued order.
            _queuedOrder = decision;
        }
    }

    private void ExecuteQueuedOrder(MarketData bar, int barIndex)
    {
        if (_queuedOrder == null)
            return;

        // Order matters for reversals. The exit must close the current trade before the secondary
        // entry replaces _currentPosition.
        ExecuteAction(_queuedOrder.Action, _queuedOrder.PositionType, bar, false, _queuedOrder.Reason, barIndex);

        // If it was a reversal order, handle the second part
        if (_queuedOrder.SecondaryAction.HasValue)
        {
            ExecuteAction(_queuedOrder.SecondaryAction.Value, _queuedOrder.SecondaryPositionType, bar, false, _queuedOrder.SecondaryReason ?? "Reversal", barIndex);
        }
    }

    private void ExecuteAction(TradingAction action, PositionType? positionType, MarketData bar, bool atClose, string? reason, int? barIndex = null)
    {
        switch (action)
        {
            case TradingAction.EnterLong:
            case TradingAction.EnterShort:
                OpenTrade(bar, positionType!.Value, atClose, reason, barIndex);
                break;
            case TradingAction.ExitLong:
            case TradingAction.ExitShort:
                CloseTrade(bar, atClose, reason, false);
                break;
            case TradingAction.StopLoss:
                CloseTrade(bar, atClose, reason, true);
                break;
        }
    }

    private void OpenTrade(MarketData bar, PositionType positionType, bool atClose, string? reason, int? providedBarIndex = null)
    {
        var entryPrice = atClose ? bar.Close : bar.Open;
        // Fills at close pass no index, so the bar is looked up with IndexOf. If it is not found,
        // the whole series is passed as history.
        var barIndex = providedBarIndex ?? Data.IndexOf(bar);
        // Take(barIndex + 1) includes the entry bar, so index 4 yields bars 0 through 4.
        var historicalData = barIndex >= 0 ? Data.Take(barIndex + 1).ToList() : Data;

        // Get strategy-specific entry indicators
        var entryIndicators = Strategy.GetEntryIndicators(historicalData, bar, positionType);

        // This overwrites _currentPosition without closing it, so callers must close any open
        // trade first. IsReversal is true only when the reason contains "Reversal"
        // (case-sensitive). A strategy-supplied reason used for a reversal leaves it false unless
        // it contains that word.
        _currentPosition = new Trade
        {
            Symbol = Strategy.Symbol,
            EntryTime = bar.DateTime,
            EntryPrice = entryPrice,
            EntryIndex = barIndex,
            PositionType = positionType,
            Quantity = Strategy.Quantity,
            StopLoss = GetInitialStopLoss(entryPrice, positionType),
            TakeProfit = Strategy.GetTakeProfit(bar, positionType),
            IsReversal = (reason?.Contains("Reversal") ?? false),
            EntryReason = reason
        };

        // Apply strategy-specific indicators to the trade
        _currentPosition.EntryRSI = entryIndicators?.GetValueOrDefault("RSI");
        // Missing keys yield the value type's default, and a null dictionary yields null.
        _currentPosition.EntryThreshold = entryIndicators?.GetValueOrDefault("Actual_Threshold_Used");
        _currentPosition.EntryRSIPeriod = entryIndicators?.GetValueOrDefault("RSI_Period");

        Trades.Add(_currentPosition);
    }

    private void CloseTrade(MarketData bar, bool atClose, string? reason, bool isStopLoss = false)
    {
        if (_currentPosition == null)
            return;

        _currentPosition.ExitTime = bar.DateTime;
        _currentPosition.ExitPrice = atClose ? bar.Close : bar.Open;

        // Calculate holding period
        var entryIndex = Data.FindIndex(d => d.DateTime == _currentPosition.EntryTime);
        var exitIndex = Data.FindIndex(d => d.DateTime == bar.DateTime);
        // Indices are found by timestamp using the first match, so duplicate DateTime values
        // resolve to the earliest bar. Example: entry at index 10 and exit at 13 give HoldingBars
        // 3, and an exit on the entry bar gives 0.
        if (entryIndex >= 0 && exitIndex >= 0)
        {
            _currentPosition.HoldingBars = exitIndex - entryIndex;
        }
        // Falls back to IndexOf only when no bar matches the exit timestamp.
        _currentPosition.ExitIndex = exitIndex >= 0 ? exitIndex : Data.IndexOf(bar);

        // Mark exit type for analysis
        if (isStopLoss)
        {
            _currentPosition.ExitReason = "Stop Loss";
            _currentPosition.IsStopLoss = true;
        }
        else
        {
            _currentPosition.ExitReason = reason ?? "Signal";
            _currentPosition.IsStopLoss = false;
        }

        _currentPosition = null;
    }

    /// <summary>
    /// Check if stop loss is hit for current position.
    /// </summary>
    private bool CheckStopLossHit(MarketData bar)
    {
        // A None type disables this check even when the strategy supplied a custom stop level for
        // the trade.
        if (_currentPosition == null || Strategy.StopLossType == StopLossType.None)
            return false;

        // Calculate stop loss based on type
        var stopLossPrice = _currentPosition.StopLoss ?? CalculateStopLossPrice(_currentPosition);

        // The trigger price is the Trade.StopLoss value, which may come from a custom GetStopLoss,
        // and otherwise is recomputed from the strategy's stop-loss settings and the entry
        // price. Only the close is tested, so a bar that trades through the stop but
        // closes beyond it does not trigger.
        if (_currentPosition.PositionType == PositionType.Long)
        {
            return bar.Close <= stopLossPrice;
        }
        else // Short position
        {
            return bar.Close >= stopLossPrice;
        }
    }

    /// <summary>
    /// Calculate stop loss price for a position.
    /// </summary>
    private double CalculateStopLossPrice(Trade position)
    {
        switch (Strategy.StopLossType)
        {
            case StopLossType.Percentage:
                // Example: entry 200 with StopLossPercent 2 gives 196 for a long and 204 for a
                // short.
                if (position.PositionType == PositionType.Long)
                    return position.EntryPrice * (1.0 - Strategy.StopLossPercent / 100.0);
                else // Short
                    return position.EntryPrice * (1.0 + Strategy.StopLossPercent / 100.0);

            case StopLossType.Points:
            case StopLossType.FixedAmount:
                // Points and FixedAmount both offset by StopLossPoints in price units. Entry 200
                // with 5 points gives 195 for a long and 205 for a short.
                if (position.PositionType == PositionType.Long)
                    return position.EntryPrice - Strategy.StopLossPoints;
                else // Short
                    return position.EntryPrice + Strategy.StopLossPoints;

            default:
                return 0.0;
        }
    }

    /// <summary>
    /// Get initial stop loss for a position.
    /// </summary>
    private double? GetInitialStopLoss(double entryPrice, PositionType positionType)
    {
        // Try strategy-specific callback first
        var customStopLoss = Strategy.GetStopLoss(new MarketData { Open = entryPrice, Close = entryPrice }, positionType);
        // A custom stop from the strategy wins over the type-based levels. The synthetic bar
        // carries only Open and Close, both set to the entry price, and its other fields keep
        // their defaults.
        if (customStopLoss.HasValue)
            return customStopLoss.Value;

        // Calculate based on stop loss type
        switch (Strategy.StopLossType)
        {
            case StopLossType.Percentage:
                if (positionType == PositionType.Long)
                    return entryPrice * (1.0 - Strategy.StopLossPercent / 100.0);
                else // Short
                    return entryPrice * (1.0 + Strategy.StopLossPercent / 100.0);

            case StopLossType.Points:
            case StopLossType.FixedAmount:
                if (positionType == PositionType.Long)
                    return entryPrice - Strategy.StopLossPoints;
                else // Short
                    return entryPrice + Strategy.StopLossPoints;

            default:
                return null;
        }
    }

    /// <summary>
    /// Check if minimum holding period is met.
    /// </summary>
    private bool IsMinimumHoldPeriodMet(Trade position, int currentBarIndex)
    {
        if (Strategy.MinimumHoldBars <= 0)
            return true; // No minimum hold period

        // Find entry bar index by time
        var entryBarIndex = Data.FindIndex(d => d.DateTime == position.EntryTime);
        // An entry time not found in Data, such as after UpdateData replaced the series, lets the
        // exit through.
        if (entryBarIndex == -1)
            return true; // Can't find entry bar, allow exit

        // Example: MinimumHoldBars 3 with entry at index 10 allows exits from index 13 onward.
        var barsHeld = currentBarIndex - entryBarIndex;
        return barsHeld >= Strategy.MinimumHoldBars;
    }

    /// <summary>
    /// Check for generic time-based exits (EndTime, EOD, etc.)
    /// Strategies can override ExitPositionsAtClose() if they need custom logic
    /// </summary>
    private bool CheckGenericTimeBasedExit(MarketData bar)
    {
        if (_currentPosition == null)
            return false;

        // TradingEndTime is inclusive here (>=) and also inclusive in IsWithinTradingHours. On a
        // bar stamped exactly at the end time, an entry is allowed and an exit is flagged. The
        // same-side conflict rule then drops the entry, while an opposite entry becomes a
        // reversal.
        var barTime = bar.DateTime.TimeOfDay;
        var barDate = bar.DateTime.Date;
        var entryDate = _currentPosition.EntryTime.Date;

        // 1. Check ExitPositionsAtClose (always exit at candle close)
        var shouldExitAtClose = Strategy.ExitPositionsAtClose;
        // When set, every bar with an open position produces an exit, though the minimum hold can
        // still delay it.
        if (shouldExitAtClose)
            return true;

        // 2. Check ExitAtEndOfDay (exit when date changes)
        var shouldExitAtEOD = Strategy.ExitAtEndOfDay;
        // Compares calendar dates, so every bar on a later date than the entry exits, not just the
        // first bar of the next day.
        if (shouldExitAtEOD && barDate != entryDate)
            return true;

        // 3. Check TradingEndTime (exit when bar time exceeds TradingEnd)
        if (Strategy.TradingEndTime != null && barTime >= Strategy.TradingEndTime.Value)
            return true;

        return false;
    }

    /// <summary>
    /// Check if current bar is within chosen open/close time.
    /// </summary>
    private bool IsWithinTradingHours(MarketData bar)
    {
        // No time restrictions if not configured
        if (Strategy.TradingStartTime == null && Strategy.TradingEndTime == null)
            return true;

        // Get bar time
        var barTime = bar.DateTime.TimeOfDay;

        // Check if bar is before TradingStart
        if (Strategy.TradingStartTime != null && barTime < Strategy.TradingStartTime.Value)
            return false; // Exclude this bar - outside trading hours

        // Check if bar is after TradingEnd
        if (Strategy.TradingEndTime != null && barTime > Strategy.TradingEndTime.Value)
            return false; // Exclude this bar - outside trading hours

        // Bar is within trading hours - allow signals
        return true;
    }



    /// <summary>
    /// An open position is closed only when the final bar's signals ask for an exit and the minimum
    /// hold is met. Otherwise it stays open and CreateBaseResult reports it as unrealized P/L. The
    /// strategy is asked for signals on the last bar a second time.
    /// </summary>
    private void FinalCleanup()
    {
        if (_currentPosition != null && Data.Count > 0)
        {
            var lastBar = Data[^1];

            // Generate signals for the final bar to see if they wanted to exit/reverse
            var signals = GenerateSignals(Data, lastBar, Data.Count - 1);

            // Only allow signal-based exit if minimum hold period is met
            var exitSignal = (_currentPosition.PositionType == PositionType.Long && signals.LongExit) ||
                (_currentPosition.PositionType == PositionType.Short && signals.ShortExit);

            if (exitSignal && IsMinimumHoldPeriodMet(_currentPosition, Data.Count - 1))
            {
                // A pending queued order, or an exit timed for the next open, leaves the trade
                // open, because no later bar exists to fill it.
                if (_queuedOrder != null)
                    return;

                if (_currentPosition.PositionType == PositionType.Long && signals.LongExitTiming == ExecutionTiming.AtNextOpen ||
                    _currentPosition.PositionType == PositionType.Short && signals.ShortExitTiming == ExecutionTiming.AtNextOpen)
                    return;

                // Exit at the last bar's close
                CloseTrade(lastBar, true, "Final cleanup", false);
            }
        }
    }

    private void PrintSummary()
    {
        if (!Verbose)
            return;
        var totalProfit = 0.0;
        var wins = 0;
        var losses = 0;

        foreach (var trade in Trades)
        {
            if (trade.ProfitLoss > 0) wins++;
            else if (trade.ProfitLoss < 0) losses++;
            totalProfit += trade.ProfitLoss ?? 0;
        }
    }

    public void UpdateData(List<MarketData> newData)
    {
        // Reset state
        _currentPosition = null;
        _queuedOrder = null;
        Trades.Clear();

        Data = newData;
        // Unlike Run, this does not call CalculateFilters, and the cached LSB value is kept.
        Strategy.InitializeMetadata(Strategy.Symbol, newData.First().DateTime, newData.Last().DateTime, newData.Count);

        // Recalculate indicators for new data
        Strategy.Initialize(newData);
    }

    public Trade? GetCurrentPosition()
    {
        return _currentPosition;
    }

    /// <summary>
    /// Gets the position as it SHOULD be right now, considering orders queued for the next bar open.
    /// </summary>
    public Trade? GetIntendedPosition()
    {
        if (_queuedOrder == null) return _currentPosition;

        // A queued reversal has an exit as its primary action, so it also reports flat.
        if (_queuedOrder.Action == TradingAction.ExitLong || _queuedOrder.Action == TradingAction.ExitShort || _queuedOrder.Action == TradingAction.StopLoss)
        {
            return null; // Intended flat
        }
        else if (_queuedOrder.Action == TradingAction.EnterLong || _queuedOrder.Action == TradingAction.EnterShort)
        {
            return _currentPosition; // Intended to be somewhat different, but we return current pos for "Wait" state logic
        }

        return _currentPosition;
    }

    /// <summary>
    /// Gets current signals by running the strategy logic on the latest available data.
    /// </summary>
    public (bool LongEntry, bool ShortEntry, bool LongExit) GetCurrentSignals()
    {
        if (Data.Count < 1) return (false, false, false);

        var latestBar = Data[^1];
        var signals = GenerateSignals(Data, latestBar, Data.Count - 1);

        // longExit is true for an exit signal on either side of the current position.
        var longExit = (_currentPosition?.PositionType == PositionType.Long && signals.LongExit) ||
            (_currentPosition?.PositionType == PositionType.Short && signals.ShortExit);

        // When flat, a trade that closed on the last bar still reports an exit for that bar.
        if (!longExit && _currentPosition == null && Trades.Count > 0)
        {
            var lastTrade = Trades[^1];
            if (!lastTrade.IsOpen && lastTrade.ExitIndex == Data.Count - 1)
            {
                longExit = true;
            }
        }

        var longEntry = signals.LongEntry;
        var shortEntry = signals.ShortEntry;

        if (!longEntry && !shortEntry && _currentPosition != null)
        {
            var history = Data;
            // Asks the strategy again with no position so entries it would signal when flat are
            // still reported. This packet skips the LSB and conflict filters, and a null packet
            // leaves the entries false.
            var forcedSignals = Strategy.GenerateSignals(history, latestBar, null);
            if (forcedSignals != null)
            {
                longEntry = forcedSignals.LongEntry;
                shortEntry = forcedSignals.ShortEntry;
            }
        }

        return (longEntry, shortEntry, longExit);
    }

    public List<ActiveOrder> GetActiveOrders()
    {
        var orders = new List<ActiveOrder>();

        // 1. Queued Order (Entry or Reversal)
        if (_queuedOrder != null)
        {
            if (_queuedOrder.SecondaryAction.HasValue)
            {
                // REVERSAL: Exit current + Enter new
                var closeDir = _queuedOrder.Action == TradingAction.ExitLong ? "Long" : "Short";
                var openDir = _queuedOrder.SecondaryAction.Value == TradingAction.EnterLong ? "Long" : "Short";

                // Reversals are reported as OrderType.EntryLong whatever their direction, with the
                // sides carried in Description. ExecutionBarIndex equal to Data.Count points one
                // past the last bar, which is the next open.
                orders.Add(new ActiveOrder(OrderType.EntryLong, OrderStatus.Pending, "Reversal")
                {
                    Description = $"Exit {closeDir} + Enter {openDir}",
                    ExecutionBarIndex = Data.Count
                });
            }
            else
            {
                // STANDARD ENTRY
                var type = _queuedOrder.Action switch
                {
                    TradingAction.EnterLong => OrderType.EntryLong,
                    TradingAction.EnterShort => OrderType.EntryShort,
                    TradingAction.ExitLong => OrderType.ExitLong,
                    TradingAction.ExitShort => OrderType.ExitShort,
                    TradingAction.StopLoss => OrderType.StopLoss,
                    _ => OrderType.EntryLong
                };

                orders.Add(new ActiveOrder(type, OrderStatus.Pending, _queuedOrder.Reason ?? "Queued order")
                {
                    Description = _queuedOrder.Reason ?? $"Queued {_queuedOrder.Action}",
                    ExecutionBarIndex = Data.Count
                });
            }
        }

        // 2. Protection Orders (Active Position Only)
        if (_currentPosition?.StopLoss != null)
        {
            orders.Add(new ActiveOrder(OrderType.StopLoss, OrderStatus.Active, "Stop loss protection")
            {
                Price = _currentPosition.StopLoss.Value,
                Description = $"Stop Loss @ {_currentPosition.StopLoss.Value:F2}"
            });
        }

        if (_currentPosition?.TakeProfit != null)
        {
            orders.Add(new ActiveOrder(OrderType.TakeProfit, OrderStatus.Active, "Take profit target")
            {
                Price = _currentPosition.TakeProfit.Value,
                Description = $"Take Profit @ {_currentPosition.TakeProfit.Value:F2}"
            });
        }

        return orders;
    }


}
