/*
 * Turns a symbol's bar history into one table row of trading levels. GetDailyMagicLevels reduces
 * the completed days to daily high, low and close and derives a buy and a sell level from the last
 * four days. Run then classifies the latest day against those levels and may re-anchor the band
 * from the morning bars. It also finds the first later breakout and renders a text progress bar.
 * Every cell is a string, and four extra background columns carry color names; the instance holds
 * only the cutoff minutes, so Run keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Scans
{
    public class MagicLevelsScan : IScan
    {
        public string Name => "ID-MagicLevels";

        /// <summary>
        /// Lists the 13 displayed columns. Run adds the same names in the same order plus four
        /// background columns, so the two lists must change together.
        /// </summary>
        public List<string> OutputColumns => new List<string>
        {
            "Symbol", "BuyHere", "SellHere", "LTP", "DayType",
            "Range_Progress", "Min%", "Max%", "NewBuyHere", "NewSellHere",
            "Range", "Breakout", "Time"
        };

        /// <summary>
        /// Matches the 100-bar minimum that Run checks before doing any work.
        /// </summary>
        public int BarsRequired => 100;

        /// <summary>
        /// Minutes after midnight that split morning bars from later ones; the default 600 puts the
        /// cut at 10:00.
        /// </summary>
        private readonly int _adjustmentTimeMinutes;

        public MagicLevelsScan(int adjustmentTime = 600)
        {
            _adjustmentTimeMinutes = adjustmentTime;
        }

        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            var resultTable = new DataTable();
            resultTable.Columns.Add("Symbol");
            resultTable.Columns.Add("BuyHere", typeof(string));
            resultTable.Columns.Add("SellHere", typeof(string));
            resultTable.Columns.Add("LTP", typeof(string));
            resultTable.Columns.Add("DayType", typeof(string));
            resultTable.Columns.Add("Range_Progress", typeof(string));
            resultTable.Columns.Add("Min%", typeof(string));
            resultTable.Columns.Add("Max%", typeof(string));
            resultTable.Columns.Add("NewBuyHere", typeof(string));
            resultTable.Columns.Add("NewSellHere", typeof(string));
            resultTable.Columns.Add("Range", typeof(string));
            resultTable.Columns.Add("Breakout", typeof(string));
            resultTable.Columns.Add("Time", typeof(string));
            // These four columns are not in OutputColumns. Each holds a color name for styling the
            // matching cell and stays Transparent unless a rule below sets it.
            resultTable.Columns.Add("Symbol_Background", typeof(string));
            resultTable.Columns.Add("DayType_Background", typeof(string));
            resultTable.Columns.Add("NewBuyHere_Background", typeof(string));
            resultTable.Columns.Add("NewSellHere_Background", typeof(string));

            // Null or short input yields the schema with no rows rather than an exception.
            if (marketData == null || marketData.Count < 100)
            {
                return resultTable;
            }

            // today is the local machine date. intraday holds the bars of the latest date in the
            // data, which can be earlier than today; then the day type, adjustment and percentage
            // steps below are skipped.
            var today = DateTime.Today;
            var lastDataDate = marketData.Last().DateTime.Date;
            var intraday = marketData
                .Where(b => b.DateTime.Date == lastDataDate)
                .OrderBy(b => b.DateTime)
                .ToList();
            // GetDailyMagicLevels returns (0, 0) when fewer than four earlier days exist, which
            // this zero test catches. A level that works out to exactly zero also ends the scan
            // with no row.
            var (buyHere, sellHere) = GetDailyMagicLevels(marketData, today);
            if (buyHere == 0 || sellHere == 0)
            {
                return resultTable;
            }
            double rangeValue = sellHere - buyHere;
            // LTP is the close of the last bar in list order; the data is not re-sorted for this.
            double ltp = marketData.Last().Close;
            double? newBuyHere = null;
            double? newSellHere = null;
            string breakout = "";
            string breakoutTime = "";
            string symbolBackgroundColor = "Transparent";
            string dayTypeBackgroundColor = "Transparent";
            string newBuyHereBackgroundColor = "Transparent";
            string newSellHereBackgroundColor = "Transparent";
            string dayType = "";
            if (today <= lastDataDate && intraday.Count > 0)
            {
                var first = intraday[0];
                // These are the high and low of the whole latest day, while the gap tests use only
                // the opening bar.
                var firstBarHigh = intraday.Max(b => b.High);
                var firstBarLow = intraday.Min(b => b.Low);
                bool isGapUp = first.Low > sellHere;
                bool isGapDown = first.High < buyHere;
                bool insideHighLow = firstBarHigh > sellHere && firstBarLow < buyHere;
                bool trueRangeBreakUp = firstBarHigh > sellHere;
                bool trueRangeBreakDn = firstBarLow < buyHere;
                // The checks run in priority order, so a gap beats a wide day, which beats a
                // one-sided break. With buy 100 and sell 110, a day with low 98 and high 112 and
                // an opening bar inside the band is WIDE, not BRK UP.
                if (isGapUp)
                {
                    dayType = "GAP UP";
                    dayTypeBackgroundColor = "LightGreen";
                    symbolBackgroundColor = "LightGreen";
                }
                else if (isGapDown)
                {
                    dayType = "GAP DN";
                    dayTypeBackgroundColor = "LightCoral";
                    symbolBackgroundColor = "LightCoral";
                }
                else if (insideHighLow)
                {
                    dayType = "WIDE";
                    dayTypeBackgroundColor = "LightGoldenrodYellow";
                }
                else if (trueRangeBreakUp)
                {
                    dayType = "BRK UP";
                    dayTypeBackgroundColor = "LightGreen";
                }
                else if (trueRangeBreakDn)
                {
                    dayType = "BRK DN";
                    dayTypeBackgroundColor = "LightCoral";
                }
                else
                {
                    dayType = "INSIDE";
                    dayTypeBackgroundColor = "LightGray";
                }
            }

            // Re-anchoring needs at least five bars that day and a last bar at or after the
            // cutoff, so it never runs while the morning window is still open.
            if (today <= lastDataDate && intraday.Count >= 5)
            {
                var adjustmentTime = TimeSpan.FromMinutes(_adjustmentTimeMinutes);
                var barsBeforeAdjustment = intraday.Where(b => b.DateTime.TimeOfDay <= adjustmentTime).ToList();
                var adjustmentBarStartsAfter = marketData.Last().DateTime.TimeOfDay >= adjustmentTime;
                if (barsBeforeAdjustment.Count > 0 && adjustmentBarStartsAfter)
                {
                    double amHigh = barsBeforeAdjustment.Max(b => b.High);
                    double amLow = barsBeforeAdjustment.Min(b => b.Low);
                    // A morning range strictly between the two levels leaves both new levels null.
                    bool dipBelowAndRally = amHigh < sellHere && amLow > buyHere;
                    bool dippedBelowBuy = amLow > buyHere;
                    bool rallyAboveSell = amHigh < sellHere;
                    if (!dipBelowAndRally)
                    {
                        if (dippedBelowBuy && rallyAboveSell)
                        {
                            double lastClose = barsBeforeAdjustment.Last().Close;
                            double midpoint = buyHere + rangeValue / 2;
                            if (lastClose >= midpoint)
                            {
                                newBuyHere = amLow;
                                newSellHere = newBuyHere + rangeValue;
                                newSellHereBackgroundColor = "LightGreen";
                            }
                            else
                            {
                                newSellHere = amHigh;
                                newBuyHere = newSellHere - rangeValue;
                                newBuyHereBackgroundColor = "LightCoral";
                            }
                        }
                        else if (dippedBelowBuy)
                        {
                            newBuyHere = amLow;
                            newSellHere = newBuyHere + rangeValue;
                            newSellHereBackgroundColor = "LightGreen";
                        }
                        else if (rallyAboveSell)
                        {
                            newSellHere = amHigh;
                            newBuyHere = newSellHere - rangeValue;
                            newBuyHereBackgroundColor = "LightCoral";
                        }
                    }
                    // Bars exactly at the cutoff count as morning bars, so the breakout search
                    // starts strictly after it.
                    var afterAdjustmentBars = intraday.Where(b => b.DateTime.TimeOfDay > adjustmentTime).ToList();
                    if (afterAdjustmentBars.Count > 0)
                    {
                        foreach (var bar in afterAdjustmentBars)
                        {
                            // A comparison with a null new level is false, so without re-anchoring
                            // no breakout is reported. Only the first crossing bar counts, and a
                            // bar that crosses both sides is reported as UP.
                            if (bar.High > newSellHere)
                            {
                                breakout = "UP";
                                breakoutTime = bar.DateTime.ToString("HH:mm");
                                symbolBackgroundColor = "LightGreen";
                                break;
                            }
                            else if (bar.Low < newBuyHere)
                            {
                                breakout = "DOWN";
                                breakoutTime = bar.DateTime.ToString("HH:mm");
                                symbolBackgroundColor = "LightCoral";
                                break;
                            }
                        }
                    }
                }
            }

            string memoryProgressBar = "";
            string minPercent = "";
            string maxPercent = "";
            if (today <= lastDataDate && intraday.Count > 0)
            {
                double todayHigh = intraday.Max(b => b.High);
                double todayLow = intraday.Min(b => b.Low);
                // Re-anchored levels, when present, replace the daily ones for the percentages.
                // Effective buy 100, sell 110, day low 98 and high 112 give Min% -20% and Max%
                // 120%, because values outside the band are not clamped here.
                double effectiveBuy = newBuyHere ?? buyHere;
                double effectiveSell = newSellHere ?? sellHere;
                double effectiveRange = effectiveSell - effectiveBuy;
                if (effectiveRange > 0)
                {
                    double minFromMemory = (todayLow - effectiveBuy) / effectiveRange;
                    double maxFromMemory = (todayHigh - effectiveBuy) / effectiveRange;
                    memoryProgressBar = CreateMemoryProgressBar(ltp, effectiveBuy, effectiveSell, todayHigh, todayLow, symbol);
                    minPercent = $"{minFromMemory:P0}";
                    maxPercent = $"{maxFromMemory:P0}";
                }
            }

            var row = resultTable.NewRow();
            row["Symbol"] = symbol;
            row["BuyHere"] = buyHere.ToString("F2");
            row["SellHere"] = sellHere.ToString("F2");
            row["LTP"] = ltp.ToString("F2");
            row["DayType"] = dayType;
            row["Range_Progress"] = memoryProgressBar;
            row["Min%"] = minPercent;
            row["Max%"] = maxPercent;
            row["NewBuyHere"] = newBuyHere?.ToString("F2") ?? "";
            row["NewSellHere"] = newSellHere?.ToString("F2") ?? "";
            row["Range"] = rangeValue.ToString("F2");
            row["Breakout"] = breakout;
            row["Time"] = breakoutTime;
            row["Symbol_Background"] = symbolBackgroundColor;
            row["DayType_Background"] = dayTypeBackgroundColor;
            row["NewBuyHere_Background"] = newBuyHereBackgroundColor;
            row["NewSellHere_Background"] = newSellHereBackgroundColor;
            resultTable.Rows.Add(row);
            return resultTable;
        }

        /// <summary>
        /// Builds daily bars from everything dated before today, taking each day's close from its
        /// last bar in input order, then uses the last four days. The newest of those need not be
        /// the calendar yesterday. Each level averages four estimates. For four identical days with
        /// high 110, low 100 and close 105, every buy estimate is 100 and every sell estimate is
        /// 110.
        /// </summary>
        internal static (double magicBuyHere, double magicSellHere) GetDailyMagicLevels(List<MarketData> intraday, DateTime today)
        {
            var daily = intraday
                .Where(b => b.DateTime.Date < today)
                .GroupBy(b => b.DateTime.Date)
                .Select(g => new { Date = g.Key, High = g.Max(x => x.High), Low = g.Min(x => x.Low), Close = g.Last().Close })
                .OrderBy(b => b.Date)
                .ToList();
            if (daily.Count < 4)
            {
                return (0, 0);
            }
            int n = daily.Count - 1;
            var yesterday = daily[n];
            var prev = daily[n - 1];
            var prev2 = daily[n - 2];
            var prev3 = daily[n - 3];
            double magicBuyHere = yesterday.High - ((prev.High - yesterday.Low) + (prev2.High - prev.Low) + (prev3.High - prev2.Low)) / 3;
            // The low differences telescope, so putPivot is yesterday's low minus a third of
            // (prev3.Low - yesterday.Low). The next line is the classic first support 2*pivot -
            // high, with pivot (H+L+C)/3.
            double putPivot = yesterday.Low - ((prev.Low - yesterday.Low) + (prev2.Low - prev.Low) + (prev3.Low - prev2.Low)) / 3;
            double putResistance = 2 * ((yesterday.High + yesterday.Low + yesterday.Close) / 3) - yesterday.High;
            double scriptPutDayLow = (magicBuyHere + putPivot + yesterday.Low + putResistance) / 4;
            double magicSellHere = yesterday.Low + ((yesterday.High - prev.Low) + (prev.High - prev2.Low) + (prev2.High - prev3.Low)) / 3;
            // Mirrors the buy side: the high differences telescope to (yesterday.High -
            // prev3.High)/3, and callSupport is the classic first resistance 2*pivot - low.
            double callPivot = yesterday.High + ((yesterday.High - prev.High) + (prev.High - prev2.High) + (prev2.High - prev3.High)) / 3;
            double callSupport = 2 * ((yesterday.High + yesterday.Low + yesterday.Close) / 3) - yesterday.Low;
            double scriptCallHighDay = (magicSellHere + callPivot + yesterday.High + callSupport) / 4;
            // The averaged values are returned. magicBuyHere and magicSellHere are each only one
            // of the four inputs.
            return (scriptPutDayLow, scriptCallHighDay);
        }

        /// <summary>
        /// Draws ten cells over the 0-100% span between the levels, with each value clamped to that
        /// span. Cells up to the current price are filled. Then a shade marks cells up to a day
        /// high above 80%, or from a day low below 20%, and light shade fills the rest. With buy
        /// 100, sell 110, price 103.5 and high 109, 35% fills cells 0-3, and since 90% &gt; 80%,
        /// cells 4-9 get the high-water mark, followed by " 35%".
        /// </summary>
        private string CreateMemoryProgressBar(double currentPrice, double buyLevel, double sellLevel, double dayHigh, double dayLow, string symbol)
        {
            double range = sellLevel - buyLevel;
            // Run only calls this with a positive range, so this fixed full bar is a fallback.
            if (range <= 0) return "██████████ 50%";
            double pctFromLow = Math.Max(0, Math.Min(1, (currentPrice - buyLevel) / range));
            double dayHighPercent = Math.Max(0, Math.Min(1, (dayHigh - buyLevel) / range));
            double dayLowPercent = Math.Max(0, Math.Min(1, (dayLow - buyLevel) / range));
            var barChars = new char[10];
            int colorScheme = GetColorScheme(symbol);
            for (int i = 0; i < 10; i++)
            {
                double barPercent = i / 10.0;
                if (barPercent <= pctFromLow)
                {
                    barChars[i] = GetFillChar(colorScheme);
                }
                else if (barPercent <= dayHighPercent && dayHighPercent > 0.8)
                {
                    barChars[i] = GetHighWaterChar(colorScheme);
                }
                else if (barPercent >= dayLowPercent && dayLowPercent < 0.2)
                {
                    barChars[i] = GetLowWaterChar(colorScheme);
                }
                else
                {
                    barChars[i] = GetEmptyChar(colorScheme);
                }
            }
            return new string(barChars) + $" {pctFromLow:P0}";
        }

        private int GetColorScheme(string symbol)
        {
            // Buckets the symbol's hash into 0-2 to vary the marker glyphs; symbol must not be
            // null.
            return Math.Abs(symbol.GetHashCode()) % 3;
        }

        private char GetFillChar(int scheme)
        {
            switch (scheme)
            {
                case 0: return '█';
                case 1: return '█';
                case 2: return '█';
                default: return '█';
            }
        }

        /// <summary>
        /// Schemes 0 and 2 draw the high mark in dark shade and the low mark in medium shade, and
        /// scheme 1 swaps them. Fill and empty cells look the same in every scheme.
        /// </summary>
        private char GetHighWaterChar(int scheme)
        {
            switch (scheme)
            {
                case 0: return '▓';
                case 1: return '▒';
                case 2: return '▓';
                default: return '▓';
            }
        }

        private char GetLowWaterChar(int scheme)
        {
            switch (scheme)
            {
                case 0: return '▒';
                case 1: return '▓';
                case 2: return '▒';
                default: return '▒';
            }
        }

        private char GetEmptyChar(int scheme)
        {
            switch (scheme)
            {
                case 0: return '░';
                case 1: return '░';
                case 2: return '░';
                default: return '░';
            }
        }
    }
}
