/*
 * Computes an RSI series from closing prices and turns threshold crossings into long-only entry
 * and exit signals for walk-forward optimization. CalculateIndicators computes the RSI for every
 * listed rsi_length at once for a given data key and stores them in _rsiCache, so later calls that
 * try other periods on the same data reuse those lists. GenerateSignals compares the RSI at one
 * bar with the bar before it. SimulateProfitLossCore runs those signals bar by bar, holding at
 * most one long position and summing close-to-close price differences. The two public simulation
 * methods differ only in whether an open position is closed at the last close or reported back
 * with its entry price.
 */
using BrivaNex.Backtest.WFO;
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest.WalkForward
{
    /// <summary>
    /// RSIルール
    /// Pythonのencheckrsiincrease_dacreasenewsetsa関数を再現
    /// </summary>
    public class PythonCompatibleRSIRule : IWfoIndicatorRule
    {
        // キャッシュにRSIを保存して再計算を避ける
        private readonly Dictionary<string, Dictionary<int, List<double?>>> _rsiCache = 
            new Dictionary<string, Dictionary<int, List<double?>>>();
        
        public string RuleName => "RSI Support/Resistance Cross";
        
        /// <summary>
        /// Nine values for each of the three parameters. CalculateIndicators also reads the
        /// rsi_length list to decide which periods to precompute, so a period added here is cached
        /// automatically.
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions()
        {
            return new List<ParameterDefinition>
            {
                // RSIの期間パラメータ (Python元の値を使用)
                ParameterDefinition.List("rsi_length", 2, 4, 5, 7, 8, 10, 12, 14, 18),
                
                // 上限/下限の閾値
                ParameterDefinition.List("buy_threshold", 10, 15, 20, 25, 30, 35, 40, 45, 50),
                ParameterDefinition.List("sell_threshold", 10, 20, 30, 40, 50, 60, 70, 80, 90)
            };
        }
        
        public Dictionary<string, List<double?>> CalculateIndicators(
            List<MarketData> data, 
            Dictionary<string, object> parameters)
        {
            int rsiPeriod = (int)parameters["rsi_length"];
            
            // PreviousWindowsと現在のウィンドウが重複する可能性があるため、キャッシュキーにデータの先頭と末尾を含める
            string cacheKey = WfoDataKey.For(data);
            
            // このデータセットのRSIキャッシュがなければ初期化
            if (!_rsiCache.ContainsKey(cacheKey))
            {
                // The whole cache entry is built on the first call for a key, whatever period was
                // requested, so later periods on the same window cost only dictionary lookups.
                var closePrices = data.Select(d => d.Close).ToList();
                
                // 必要な全パラメータのRSIを計算しておく
                var paramDef = GetParameterDefinitions().First(p => p.Name == "rsi_length");
                // Only these periods reach the cache. Any other rsi_length falls through to the
                // uncached branch further down.
                var possibleRsiPeriods = paramDef.ValueList.Cast<int>().ToList();
                
                var rsiResults = new Dictionary<int, List<double?>>();
                
                foreach (var period in possibleRsiPeriods)
                {
                    // Pythonと同様の方法でRSI計算
                    var rsiValues = IndicatorCalculator.CalculateRSI_prev(closePrices, period);
                    
                    // サイズを合わせてデータポイント数に合わせる
                    var paddedRsi = new List<double?>();
                    // Prepends `period` nulls ahead of the calculator's values. For period 14,
                    // entries 0–13 are null, and GenerateSignals gives no signal while the current
                    // or previous entry is null.
                    for (int i = 0; i < period; i++)
                    {
                        paddedRsi.Add(null);
                    }
                    foreach (var value in rsiValues)
                    {
                        paddedRsi.Add(value);
                    }
                    
                    rsiResults[period] = paddedRsi;
                }
                
                // Entries are never removed, so each distinct data key is computed once for the
                // life of this rule instance.
                _rsiCache[cacheKey] = rsiResults;
            }
            
            // 指定された期間のRSIを返す
            if (_rsiCache.ContainsKey(cacheKey) && _rsiCache[cacheKey].ContainsKey(rsiPeriod))
            {
                // The cached list itself is returned, not a copy, so a caller that modifies it
                // changes what later calls for the same key and period receive.
                return new Dictionary<string, List<double?>>
                {
                    ["RSI"] = _rsiCache[cacheKey][rsiPeriod]
                };
            }
            else
            {
                // キャッシュにない場合は計算して返す
                var closePrices = data.Select(d => d.Close).ToList();
                // For example, rsi_length 9 is not in the list, so it is recomputed on every call
                // and never stored.
                var rsiValues = IndicatorCalculator.CalculateRSI_prev(closePrices, rsiPeriod);
                
                // サイズを合わせてデータポイント数に合わせる
                var paddedRsi = new List<double?>();
                for (int i = 0; i < rsiPeriod; i++)
                {
                    paddedRsi.Add(null);
                }
                foreach (var value in rsiValues)
                {
                    paddedRsi.Add(value);
                }
                
                return new Dictionary<string, List<double?>>
                {
                    ["RSI"] = paddedRsi
                };
            }
        }
        
        /// <summary>
        /// Signals for one bar need the RSI at both barIndex and barIndex−1, so bar 0 can never
        /// signal.
        /// </summary>
        public SignalResult GenerateSignals(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            int barIndex)
        {
            // 基本的なパラメータの存在チェック
            if (barIndex < 1 || !indicators.ContainsKey("RSI") || 
                    !parameters.ContainsKey("buy_threshold") || !parameters.ContainsKey("sell_threshold"))
            {
                // A new SignalResult is returned when inputs are missing, rather than throwing.
                return new SignalResult();
            }
            
            var rsiValues = indicators["RSI"];
            double buyThreshold = Convert.ToDouble(parameters["buy_threshold"]);
            // Crossings are strict on both sides. With buy_threshold 30, a move from 28 to 33
            // enters long, but 30 to 33 does not, because prevRsi must be below 30. Entry and exit
            // cannot both be true on one bar, since that would need buy < sell and sell < buy
            // together.
            double sellThreshold = Convert.ToDouble(parameters["sell_threshold"]);
            
            // 境界値チェック
            if (barIndex >= rsiValues.Count || !rsiValues[barIndex].HasValue || !rsiValues[barIndex-1].HasValue)
            {
                // An index past the RSI list, or a null in the padded warm-up region, yields no
                // signal.
                return new SignalResult();
            }
            
            // 現在のRSI値
            double currentRsi = rsiValues[barIndex].Value;
            
            // 前回のRSI値
            double prevRsi = rsiValues[barIndex-1].Value;
            
            // RSIが買い閾値を下から上に抜けたら買いシグナル
            bool buySignal = prevRsi < buyThreshold && currentRsi > buyThreshold;
            
            // RSIが売り閾値を上から下に抜けたらロング決済シグナル
            bool sellSignal = prevRsi > sellThreshold && currentRsi < sellThreshold;
            
            // シグナル結果の返却
            return new SignalResult
            {
                EnterLong = buySignal,
                ExitLong = sellSignal,
                EnterShort = false, 
                ExitShort = false
            };
        }
        
        /// <summary>
        /// 簡易的なシグナル生成（個別バーごとの高速呼び出し用）
        /// </summary>
         public SignalResult GenerateSignals(
             List<MarketData> data, 
             Dictionary<string, List<double?>> indicators, 
             Dictionary<string, object> parameters,
             int barIndex,
             int currentPosition)
         {
             // currentPosition does not affect the result, because signals depend only on the RSI
             // values and thresholds.
             return GenerateSignals(data, indicators, parameters, barIndex);
         }
        
        /// <summary>
        /// 最適化プロセスで使用するシンプルなシミュレーション
        /// </summary>
        public double SimulateProfitLoss(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // Runs the shared simulation with closeAtEnd set to true and discards the final
            // position and entry price.
            return SimulateProfitLossCore(data, indicators, parameters, true, out _, out _);
        }

        /// <summary>
        /// Walks bars in order through a two-state machine, flat (0) or long (1). Each trade is one
        /// unit of price with no costs.
        /// </summary>
        private double SimulateProfitLossCore(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            bool closeAtEnd,
            out int finalPosition,
            out double finalPrice)
        {
            finalPosition = 0;
            finalPrice = 0;
            double profitLoss = 0;
            int position = 0;         // 0: なし, 1: ロング
            double entryPrice = 0;
            int totalTrades = 0;
            var tradeReturns = new List<double>();
            
            // シグナルを一つずつ処理する場合
            if (!indicators.ContainsKey("RSI") || 
                !parameters.ContainsKey("buy_threshold") || !parameters.ContainsKey("sell_threshold"))
            {
                // A missing input returns 0, which is the same value a run with no trades gives.
                return 0; // 必要なパラメータがない場合は計算不能
            }
            
            var rsiValues = indicators["RSI"];
            
            // 閾値パラメータの取得 (Python元と同じ)
            double buyThreshold = Convert.ToDouble(parameters["buy_threshold"]);
            double sellThreshold = Convert.ToDouble(parameters["sell_threshold"]);
            
            // 各バーに対してシグナルを計算（簡易的な実装）
            for (int barIndex = 1; barIndex < data.Count; barIndex++)
            {
                // The loop starts at 1 because GenerateSignals rejects bar 0.
                var bar = data[barIndex];
                
                // 各バーに対して売買シグナルを計算
                SignalResult signal = GenerateSignals(data, indicators, parameters, barIndex);
                
                // ロングポジションを開く
                if (position == 0 && signal.EnterLong)
                {
                    // Entry uses the close of the signal bar. An entry signal while already long
                    // is ignored.
                    position = 1;
                    entryPrice = bar.Close;
                    totalTrades++;
                }
                // ロングポジションを閉じる
                else if (position == 1 && signal.ExitLong)
                {
                    // For example, entry at 100 and an exit close of 103.5 add +3.5. Because of
                    // the else-if, a bar that opens a position cannot also close it.
                    double trade = bar.Close - entryPrice;
                    profitLoss += trade;
                    tradeReturns.Add(trade);
                    position = 0;
                }
            }
            
            // 最後のポジションが未決済の場合に処理
            if (closeAtEnd && position == 1 && data.Count > 0)
            {
                // 最後の価格でクローズする単純な実装
                double trade = data.Last().Close - entryPrice;
                // Marks the open trade to the final close. For example, entry 100 and a last close
                // of 98 add −2.
                profitLoss += trade;
                tradeReturns.Add(trade);
            }
            
            // entryPrice keeps the last entry even after an exit, so finalPrice describes a live
            // trade only when finalPosition is 1. When the end-of-data close above runs, position
            // is still 1 here.
            finalPosition = position;
            finalPrice = entryPrice;
            return profitLoss;
        }
        

        
        /// <summary>
        /// 全体で一度だけ計算すれば良いインジケータの事前計算
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            // デフォルトの実装は通常のCalculateIndicatorsと同じ
            return CalculateIndicators(data, parameters);
        }
        
        /// <summary>
        /// 最終ポジションのクローズを行わない評価関数
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // The profit counts closed trades only. A position still open at the end is reported
            // in the returned state with its entry price.
            double profitLoss = SimulateProfitLossCore(data, indicators, parameters, false, out int position, out double entryPrice);

            // Position 1 means a long is still open at EntryPrice, and 0 means the run ended flat.
            return new ProfitLossResult
            {
                ProfitLoss = profitLoss,
                FinalPositionState = new PositionState
                {
                    Position = position,
                    EntryPrice = entryPrice
                }
            };
        }
    }
}
