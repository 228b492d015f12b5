/*
 * Turns Parabolic SAR values into long and short entry and exit signals for a backtest. Initialize
 * computes the SAR once over the full data set, and GenerateSignals then reads it by the index of
 * the last history bar. Initialize must therefore run first, and history must line up with the
 * data passed to it. A percentage stop loss, when configured, is checked before any SAR-based
 * exit. LSB limits which sides may open, and the four per-side hooks all return false, so
 * GenerateSignals is the only source of signals.
 */
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Strategy.ParabolicSAR;

public class ParabolicSARStrategy : StrategyBase
{
    /// <summary>
    /// Acceleration factor increment passed to GetParabolicSar.
    /// </summary>
    private readonly double _accelerationStep;
    /// <summary>
    /// Upper limit on the acceleration factor passed to GetParabolicSar.
    /// </summary>
    private readonly double _accelerationMax;
    /// <summary>
    /// Side filter: 1 blocks short entries, -1 blocks long entries, and any other value allows
    /// both.
    /// </summary>
    private readonly int _lsb;
    /// <summary>
    /// Null when StopLossPercent is zero or negative, which turns off every stop-loss check and the
    /// initial stop.
    /// </summary>
    private readonly TradeSignalsStopLoss? _sl;
    /// <summary>
    /// One SAR result per input bar, filled by Initialize; it stays null until then.
    /// </summary>
    private List<ParabolicSarResult>? _sarResults;
    
    public ParabolicSARStrategy(double AccelerationStep = 0.02, double AccelerationMax = 0.2, int LSB = 0, double StopLossPercent = 0)
    {
        this._accelerationStep = AccelerationStep;
        this._accelerationMax = AccelerationMax;
        _lsb = LSB;
        // Only a strictly positive percent builds a stop; for example 2.5 gives a percentage stop
        // evaluated on closes only, while 0 leaves _sl null.
        _sl = StopLossPercent > 0 ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0) : null;
    }
    
    /// <summary>
    /// False for both entry and exit; the strategy definition describes trades being entered at the
    /// next bar's open.
    /// </summary>
    public override bool EntryAtClose => false;
    public override bool ExitAtClose => false;
    public override int LSB => _lsb;

    [Obsolete("Using obsolete Initialize for pre-calculation")]
    public override void Initialize(List<MarketData> fullData)
    {
        // Convert MarketData to Quote format for PSAR calculation
        var quotes = fullData.ToQuote();
        // Materialized into a list so GenerateSignals can index results by bar position.
        _sarResults = quotes.GetParabolicSar(_accelerationStep, _accelerationMax).ToList();
    }

    public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
    {
        var signal = new SignalPacket();
        
        // The SAR index is the position of the last history bar, not looked up by date.
        var currentIndex = history.Count - 1;
        // A previous SAR value is required, so index 0 returns an empty packet; for example, a
        // history of one bar gives index 0.
        if (_sarResults == null || currentIndex < 1 || currentIndex >= _sarResults.Count)
            return signal;

        // Get current and previous SAR values
        var currentSarResult = _sarResults[currentIndex];
        var prevSarResult = _sarResults[currentIndex - 1];
        
        // SAR values can be null during the indicator's warm-up bars; no signal is produced until
        // both values exist.
        if (!currentSarResult.Sar.HasValue || !prevSarResult.Sar.HasValue)
            return signal;
            
        var currentSar = currentSarResult.Sar.Value;
        var prevSar = prevSarResult.Sar.Value;
        var currentHigh = currentBar.High;
        var currentLow = currentBar.Low;

        // Check for stop loss first
        if (openTrade != null && _sl != null && _sl.IsStopLossTriggered(history, currentBar, openTrade))
        {
            // The trade's position side decides which exit flag the stop sets.
            if (openTrade.PositionType == PositionType.Long)
            {
                signal.LongExit = true;
                signal.LongExitReason = "Stop loss triggered";
            }
            else
            {
                signal.ShortExit = true;
                signal.ShortExitReason = "Stop loss triggered";
            }
            // Returning here gives the stop loss priority over a SAR-based exit on the same bar.
            return signal;
        }

        // While a trade is open, only exits are evaluated, so a reversal never opens a new trade
        // on the same bar.
        if (openTrade != null)
        {
            // Exit conditions - using PSAR crossing the price bars
            if (openTrade.PositionType == PositionType.Long)
            {
                // Exit long when SAR crosses above the high (bullish to bearish reversal)
                if (prevSar <= currentHigh && currentSar > currentHigh)
                {
                    // For example, a previous SAR of 99 and a current SAR of 101 against a high of
                    // 100 triggers this exit.
                    signal.LongExit = true;
                    signal.LongExitReason = $"SAR ({currentSar:F2}) crossed above high ({currentHigh:F2})";
                }
            }
            else
            {
                // Exit short when SAR crosses below the low (bearish to bullish reversal)
                if (prevSar >= currentLow && currentSar < currentLow)
                {
                    // Mirror of the long exit: the SAR must move from at or above the low to
                    // strictly below it.
                    signal.ShortExit = true;
                    signal.ShortExitReason = $"SAR ({currentSar:F2}) crossed below low ({currentLow:F2})";
                }
            }
        }
        else
        {
            // Entry conditions
            // Long when SAR crosses below the low (potential reversal from bearish to bullish)
            if (prevSar >= currentLow && currentSar < currentLow && _lsb != -1)
            {
                // Long and short cannot both be set on one bar, because the current SAR cannot be
                // below the low and above the high at once.
                signal.LongEntry = true;
                signal.LongEntryReason = $"SAR ({currentSar:F2}) crossed below low ({currentLow:F2})";
            }
            
            // Short when SAR crosses above the high (potential reversal from bullish to bearish)
            if (prevSar <= currentHigh && currentSar > currentHigh && _lsb != 1)
            {
                signal.ShortEntry = true;
                signal.ShortEntryReason = $"SAR ({currentSar:F2}) crossed above high ({currentHigh:F2})";
            }
        }

        return signal;
    }

    /// <summary>
    /// These hooks always return false, because all signal logic lives in GenerateSignals.
    /// </summary>
    public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
    public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
    public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

    public override double? GetStopLoss(MarketData bar, PositionType pos)
    {
        // Returns null when no stop loss is configured.
        return _sl?.GetInitialStopLoss(bar, pos);
    }
    
    /// <summary>
    /// The parameter names and defaults match the constructor's parameters.
    /// </summary>
    public static StrategyDefinition GetDefinition()
    {
        return new StrategyDefinition
        {
            StrategyKey = "parabolic_sar_plugin",
            DisplayName = "Parabolic SAR (Plugin)",
            Description = "Parabolic SAR strategy that buys when SAR crosses below the low and sells when SAR crosses above the high. Trades are entered at the next bar's open. The Parabolic SAR is a trend-following indicator that provides potential reversal points in price direction.",
            StrategyClass = typeof(ParabolicSARStrategy),
            StrategyType = "Trend Following",
            AvailableForScan = true,
            Tags = new List<string> { "parabolic-sar", "trend-following", "reversal", "plugin" },
            Parameters = new List<StrategyParameter>
            {
                new StrategyParameter
                {
                    Name = "AccelerationStep",
                    Label = "Acceleration Step (AF)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.02,
                    OptimizationRange = new ParameterOptimizationRange(0.01, 0.05, 0.01)
                },
                new StrategyParameter
                {
                    Name = "AccelerationMax",
                    Label = "Maximum Acceleration",
                    Type = ParameterType.Double,
                    DefaultValue = 0.2,
                    OptimizationRange = new ParameterOptimizationRange(0.1, 0.5, 0.05)
                },
                new StrategyParameter
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new StrategyParameter
                {
                    Name = "StopLossPercent",
                    Label = "Stop Loss % (0=disabled)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0.0, 5.0, 0.5)
                }
            }
        };
    }
}
