/*
 * Computes a stop-loss price from either a percentage or a fixed price distance and tests a bar
 * against it. Stop type None disables every method. Any type other than None and Percentage uses
 * the fixed amount. Positions that are not Long are treated as shorts throughout.
 */
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    public class TradeSignalsStopLoss
    {
        public StopLossType StopLossType { get; }
        public StopLossMethod StopLossMethod { get; }
        public double StopLossPercent { get; }
        public double StopLossFixedAmount { get; }

        public TradeSignalsStopLoss(
            StopLossType stopLossType,
            StopLossMethod stopLossMethod,
            double stopLossPercent,
            double stopLossFixedAmount)
        {
            StopLossType = stopLossType;
            StopLossMethod = stopLossMethod;
            StopLossPercent = stopLossPercent;
            StopLossFixedAmount = stopLossFixedAmount;
        }

        /// <summary>
        /// The stop is anchored on the trade's entry price. Entry 50 with 2% gives 49 for a long
        /// and 51 for a short; a fixed amount of 1.5 gives 48.5 and 51.5.
        /// </summary>
        public double? CalculateStopLossPrice(Trade openTrade)
        {
            if (StopLossType == StopLossType.None)
                return null;

            if (openTrade.PositionType == PositionType.Long)
            {
                if (StopLossType == StopLossType.Percentage)
                    return openTrade.EntryPrice * (1 - StopLossPercent / 100);
                else
                    return openTrade.EntryPrice - StopLossFixedAmount;
            }
            else
            {
                if (StopLossType == StopLossType.Percentage)
                    return openTrade.EntryPrice * (1 + StopLossPercent / 100);
                else
                    return openTrade.EntryPrice + StopLossFixedAmount;
            }
        }

        /// <summary>
        /// history is not read; the result depends only on currentBar and the stop derived from the
        /// trade's entry price.
        /// </summary>
        public bool IsStopLossTriggered(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (StopLossType == StopLossType.None)
                return false;

            var stopLossPrice = CalculateStopLossPrice(openTrade);
            if (!stopLossPrice.HasValue)
                return false;

            // CloseOnly tests only the bar close. Every other method falls to the intraday branch,
            // which tests the low for longs and the high for shorts.
            if (StopLossMethod == StopLossMethod.CloseOnly)
            {
                if (openTrade.PositionType == PositionType.Long)
                    return currentBar.Close <= stopLossPrice.Value;
                else
                    return currentBar.Close >= stopLossPrice.Value;
            }
            else // Intraday
            {
                if (openTrade.PositionType == PositionType.Long)
                    return currentBar.Low <= stopLossPrice.Value;
                else
                    return currentBar.High >= stopLossPrice.Value;
            }
        }

        /// <summary>
        /// Unlike CalculateStopLossPrice, this anchors on the bar's open. Open 200 with 1% gives
        /// 198 long and 202 short, which matches CalculateStopLossPrice only when the trade entered
        /// at that open.
        /// </summary>
        public double? GetInitialStopLoss(MarketData bar, PositionType positionType)
        {
            if (StopLossType == StopLossType.None)
                return null;
                
            if (StopLossType == StopLossType.Percentage)
            {
                return positionType == PositionType.Long
                    ? bar.Open * (1 - StopLossPercent / 100)
                    : bar.Open * (1 + StopLossPercent / 100);
            }
            else
            {
                return positionType == PositionType.Long
                    ? bar.Open - StopLossFixedAmount
                    : bar.Open + StopLossFixedAmount;
            }
        }
    }
}
