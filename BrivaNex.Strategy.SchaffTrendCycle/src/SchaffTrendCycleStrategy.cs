/*
 * Makes one pass over the whole bar series to precompute per-bar trading state. For each bar, a
 * cycle length from CycleAnalyzer sets adaptive lengths for two EMAs, and the result feeds a
 * twice-smoothed stochastic of their MACD, a +1/-1 trend mode and a smoothed price-position scale,
 * all stored in lists indexed by bar. Initialize must run before any signal method: the four
 * Enter/Exit methods only read those lists at index history.Count - 1, so history has to line up
 * bar for bar with the data given to Initialize. Each signal pairs the trend mode with a test of
 * the current scale against its average over a window tied to the cycle length, and Flip picks
 * whether trades follow or fade the trend. Initialize also writes the per-bar values to a text
 * file, ignoring any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Backtest;

namespace BrivaNex.Strategy.SchaffTrendCycle
{
    /// <summary>
    /// Schaff Trend Cycle Strategy with Dynamic Cycle Period Analysis
    /// Converted from TradeStation Easy Language indicator logic with cycle analysis
    /// </summary>
    public class SchaffTrendCycleStrategy : StrategyBase
    {
        /// <summary>
        /// Passed unchanged to the cycle analyzer on every bar; this class does no other arithmetic
        /// with it.
        /// </summary>
        private readonly double _winMult;
        /// <summary>
        /// Scales the cycle length into len1; len2 and len3 use this ratio times 1/0.6 and 2/0.6.
        /// </summary>
        private readonly double _ratioX;
        /// <summary>
        /// Sets the averaging windows for smScale in the signal methods: floor(PerMultFilt * dc)
        /// bars, and twice that for the longer window.
        /// </summary>
        private readonly double _perMultFilt;
        /// <summary>
        /// Signal methods return false for any bar dated on or before this day, so trading starts
        /// strictly after it.
        /// </summary>
        private readonly DateTime _startDate;
        /// <summary>
        /// Selects the rule set: 0 and 1 each have their own entry and exit conditions, and any
        /// other value makes every signal method return false.
        /// </summary>
        private readonly int _flip;
        private readonly int _lsb;
        /// <summary>
        /// Forwarded as-is to the cycle analyzer on every bar.
        /// </summary>
        private readonly int _myWinSize;
        
        /// <summary>
        /// These per-bar lists each hold one entry per bar passed to Initialize, at the same index
        /// as the bar. They stay null until Initialize fills them, and every signal method checks
        /// for null before reading.
        /// </summary>
        private List<double> _dcPeriod = null!;
        private List<double> _schTrend = null!;
        private List<double> _smScale = null!;
        private List<int> _trendMode = null!;
        /// <summary>
        /// Integer lengths derived from each bar's cycle length, kept per bar alongside the other
        /// series.
        /// </summary>
        private List<int> _len1A = null!;
        private List<int> _len2A = null!;
        private List<int> _len3A = null!;
        private CycleAnalyzer _cycleAnalyzer = null!;

        public SchaffTrendCycleStrategy(
            double WinMult = 2.0,
            double RatioX = 0.5,
            double PerMultFilt = 2.0,
            int StartDate = 1140901,
            int Flip = 0,
            int LSB = 0,
            int MyWinSize = -1)
        {
            _winMult = WinMult;
            _ratioX = RatioX;
            _perMultFilt = PerMultFilt;
            // Parsed once here, so each signal method only needs a plain DateTime comparison.
            _startDate = ParseMultiChartsDate(StartDate);
            _flip = Flip;
            _lsb = LSB;
            _myWinSize = MyWinSize;
        }

        /// <summary>
        /// Hands the constructor value to the base class.
        /// </summary>
        public override int LSB => _lsb;

        [Obsolete("Using obsolete Initialize for pre-calculation")]
        public override void Initialize(List<MarketData> fullData)
        {
            // Null or empty input leaves every list null, so every signal method returns false
            // afterwards.
            if (fullData == null || fullData.Count == 0)
                return;
            
            int count = fullData.Count;
            
            // Initialize cycle analyzer
            _cycleAnalyzer = new CycleAnalyzer();
            
            // Initialize state vectors
            _dcPeriod = new List<double>();
            _schTrend = new List<double>();
            _smScale = new List<double>();
            _trendMode = new List<int>();
            _len1A = new List<int>();
            _len2A = new List<int>();
            _len3A = new List<int>();
            
            // STC calculation state
            double mSchaff = 0;
            double schaffVal = 0;
            // Seeding both EMAs with the first close makes MACD exactly 0 on bar 0, and the
            // recursion starts from a real price rather than from zero.
            double emaFast_val = fullData[0].Close;
            double emaSlow_val = fullData[0].Close;
            
            // Storage for MACD calculation
            var macdHistory = new List<double>();
            
            // Storage for STC components
            var fastKHistory = new List<double>();
            var mSchaffHistory = new List<double>();
            var fastDHistory = new List<double>();
            var lineHistory = new List<double>();
            
            // Calculate DCPeriod first
            double smoothDC = 0;
            for (int i = 0; i < count; i++)
            {
                // Cycle analysis
                double tfwb = 0;
                // smoothDC is passed before this bar updates it, so the analyzer sees the value
                // smoothed through the previous bar (0 on bar 0). tfwb is reset to 0 for each bar.
                double dc = _cycleAnalyzer.TFWB_SmartCycle(
                    fullData, i, _winMult, ref tfwb, smoothDC, _myWinSize
                );
                // The raw cycle length is stored. The half-weight smoothing below feeds only the
                // next bar's analyzer call, not the lengths: previous 20 and dc 24 give 22.
                _dcPeriod.Add(dc);
                
                // Smooth DC
                if (i == 0)
                    smoothDC = dc;
                else
                    smoothDC = smoothDC + 0.5 * (dc - smoothDC);
                
                // Calculate lengths
                const double kDen = 0.6;
                // Example with dc 20 and RatioX 0.5: len1 = 10, len2 = floor(16.67) = 16, len3 =
                // floor(33.33) = 33. The Max floors keep the lengths at least 1, 2 and 3 when dc
                // is small or zero.
                int len1_val = Math.Max(1, (int)Math.Floor(dc * _ratioX));
                int len2_val = Math.Max(2, (int)Math.Floor(dc * (_ratioX * (1.0 / kDen))));
                int len3_val = Math.Max(3, (int)Math.Floor(dc * (_ratioX * (2.0 / kDen))));
                _len1A.Add(len1_val);
                _len2A.Add(len2_val);
                _len3A.Add(len3_val);
                
                // EMA calculation (recursive)
                if (i > 0)
                {
                    // Smoothing factors follow the per-bar lengths, so the EMA speed changes as dc
                    // changes. With len2 16 the fast factor is 2/17, about 0.118.
                    double macdFast = 2.0 / (len2_val + 1.0);
                    double macdSlow = 2.0 / (len3_val + 1.0);
                    emaFast_val = emaFast_val + macdFast * (fullData[i].Close - emaFast_val);
                    emaSlow_val = emaSlow_val + macdSlow * (fullData[i].Close - emaSlow_val);
                }
                
                // MACD
                double macd = emaFast_val - emaSlow_val;
                // The full MACD history is kept so that Lowest and Highest can scan back len1
                // values from the current bar.
                macdHistory.Add(macd);
                
                // FastK
                double macdLowest = Lowest(macdHistory, i, len1_val);
                double macdHighest = Highest(macdHistory, i, len1_val);
                double macdRng = macdHighest - macdLowest;
                // Places MACD within its range over the last len1 values on a 0 to 100 scale. A
                // flat range repeats the previous fastK; on bar 0 the range is always flat, so
                // fastK starts at 50.
                double fastK = macdRng > 0 ? (macd - macdLowest) / macdRng * 100.0 : (i > 0 ? fastKHistory[i-1] : 50.0);
                fastKHistory.Add(fastK);
                
                // mSchaff
                if (i <= 1)
                    mSchaff = fastK;
                else
                    mSchaff = mSchaff + 0.5 * (fastK - mSchaff);
                // A half-weight EMA of fastK. Bars 0 and 1 take fastK directly, so the recursion
                // starts from bar 2.
                mSchaffHistory.Add(mSchaff);
                
                // FastD
                double mSchaffLowest = Lowest(mSchaffHistory, i, len1_val);
                double mSchaffHighest = Highest(mSchaffHistory, i, len1_val);
                double mSchaffRng = mSchaffHighest - mSchaffLowest;
                // A second stochastic, applied to mSchaff over the same len1 window. A flat range
                // repeats the previous fastD, or on bar 0 uses mSchaff itself.
                double fastD = mSchaffRng > 0 ? (mSchaff - mSchaffLowest) / mSchaffRng * 100.0 : (i > 0 ? fastDHistory[i-1] : mSchaff);
                fastDHistory.Add(fastD);
                
                // SchTrend
                if (i <= 1)
                    schaffVal = fastD;
                else
                    schaffVal = schaffVal + 0.5 * (fastD - schaffVal);
                // The schTrend series is a half-weight EMA of fastD that, like mSchaff, starts
                // from bar 2. TrendMode below reads it back through this list.
                _schTrend.Add(schaffVal);
                
                // smk (Ehlers Smoothing)
                const int lineLen = 3;
                double lineCurrent = 0.0;
                if (dc > 0)
                {
                    // The window covers floor(2 * dc) closes, capped at the i + 1 bars available.
                    // With dc 20 and i 100 it spans bars 61 to 100; at i 10 it spans all 11 bars.
                    // The result lies in 0 to 1, and is 0 when the window is flat or dc is not
                    // positive.
                    int startIdx = Math.Min((int)(2.0 * dc), i + 1);
                    var subset = fullData.Skip(i + 1 - startIdx).Take(startIdx);
                    double maxP = subset.Max(x => x.Close);
                    double minP = subset.Min(x => x.Close);
                    if (maxP != minP)
                        lineCurrent = (fullData[i].Close - minP) / (maxP - minP);
                }
                lineHistory.Add(lineCurrent);
                
                // smk smoothed (simple moving average)
                double smk;
                // From bar 2 onward this is the simple mean of the last three line values; bars 0
                // and 1 use the raw value.
                if (i >= lineLen - 1)
                    smk = lineHistory.Skip(i + 1 - lineLen).Take(lineLen).Average();
                else
                    smk = lineCurrent;
                _smScale.Add(smk);
                
                // TrendMode calculation
                const double flg2 = 0.5;
                // Half the cycle length sets the lookback: dc 20 gives 10 bars. Any dc below 2
                // gives 0, so the mode just carries forward.
                int flg2Max = (int)Math.Floor(dc * flg2);
                int direction = 0;
                
                // Requires a full flg2Max-bar window ending at bar i before comparing against its
                // extremes.
                if (flg2Max > 0 && i >= flg2Max - 1)
                {
                    double highestSch = Highest(_schTrend, i, flg2Max);
                    double lowestSch = Lowest(_schTrend, i, flg2Max);
                    
                    // A bar at the window maximum sets -1, and one at the minimum sets +1. In a
                    // flat window the maximum test matches first, so the mode becomes -1.
                    if (Math.Abs(_schTrend[i] - highestSch) < 1e-10)
                    {
                        direction = -1;
                    }
                    else if (Math.Abs(_schTrend[i] - lowestSch) < 1e-10)
                    {
                        direction = 1;
                    }
                    else
                    {
                        // Between extremes the previous mode carries forward, and the series
                        // starts at 0 on bar 0.
                        direction = i > 0 ? _trendMode[i-1] : 0;
                    }
                }
                else
                {
                    direction = i > 0 ? _trendMode[i-1] : 0;
                }
                // Each bar appends exactly once to every list, so all the lists stay the same
                // length as fullData.
                _trendMode.Add(direction);
            }
            
            // Export detailed calculations to txt file for comparison
            try
            {
                // Writes one line per bar. Any exception while writing is caught, so Initialize
                // still returns with every list already filled.
                using (var writer = new System.IO.StreamWriter("D:\\ccode\\schaff_debug_csharp.txt"))
                {
                    // Write header
                    writer.WriteLine("Date,TrendMode,DCPeriod,SMScale,Average_2x,Average_1x");
                    
                    // Write data for each bar
                    for (int i = 0; i < count; i++)
                    {
                        // Calculate the two averages as requested
                        double smScale_2fltPer = 0.0;
                        double smScale_fltPer = 0.0;
                        
                        // Uses the same two window lengths as the signal methods. Average_2x is
                        // computed only when its length exceeds 2, matching their gate, and
                        // Average_1x when its length is positive. Both need at least two bars and
                        // otherwise stay 0.
                        int len_2fltPer = (int)Math.Floor(_perMultFilt * 2.0 * _dcPeriod[i]);
                        int len_fltPer = (int)Math.Floor(_perMultFilt * _dcPeriod[i]);
                        
                        // Average of smScale[2 * fltPer] to current bar
                        if (len_2fltPer > 2)
                        {
                            int actualLen = Math.Min(len_2fltPer, i + 1);
                            if (actualLen >= 2)
                            {
                                var validValues = _smScale.Skip(i + 1 - actualLen).Take(actualLen).ToList();
                                smScale_2fltPer = validValues.Average();
                            }
                        }
                        
                        // Average of smScale[fltPer] to current bar
                        if (len_fltPer > 0)
                        {
                            int actualLen = Math.Min(len_fltPer, i + 1);
                            if (actualLen >= 2)
                            {
                                var validValues = _smScale.Skip(i + 1 - actualLen).Take(actualLen).ToList();
                                smScale_fltPer = validValues.Average();
                            }
                        }
                        
                        // Format date as YYMMDD.00
                        string dateStr = fullData[i].DateTime.ToString("yyMMdd.00");
                        
                        // Output format:
                        // Date,TrendMode,DCPeriod,SMScale,Average_2x,Average_1x
                        writer.WriteLine($"{dateStr},{_trendMode[i]:F2},{_dcPeriod[i]:F2},{_smScale[i]:F2},{smScale_2fltPer:F2},{smScale_fltPer:F2}");
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore file writing errors to avoid disrupting strategy execution
            }
        }

        /// <summary>
        /// Flip 0 enters long when the trend mode is +1 and the scale sits above its long-window
        /// average. Flip 1 enters when the mode is -1 and the scale sits below its short-window
        /// average.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            // The base-class side filter runs first, so a blocked side returns false before any
            // list is read.
            if (!ShouldAllowLong(_lsb)) return false;
            if (_dcPeriod == null || _trendMode == null || _smScale == null)
                return false;
            
            // The precomputed lists are indexed by this position, so history must be a prefix of
            // the data given to Initialize. Bar 0 never signals.
            int curBar = history.Count - 1;
            if (curBar < 1) return false;
            
            // Check if past start date
            if (currentBar.DateTime.Date <= _startDate) return false;
            
            // Example: dc 20 with PerMultFilt 2 gives 80. With PerMultFilt 2, any dc below 0.75
            // gives at most 2 and blocks this bar in both flip modes.
            int curLen_2fltPer = (int)Math.Floor(_perMultFilt * 2.0 * _dcPeriod[curBar]);
            if (curLen_2fltPer <= 2) return false;
            
            if (_flip == 0)
            {
                // Long: Uptrend
                int len = Math.Min(curLen_2fltPer, curBar + 1);
                if (len < 2) return false;
                // Takes the last len values including the current bar, capped near the start: at
                // curBar 30 with len 80, all 31 values are averaged.
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                // Requires both conditions on the same bar: mode +1 and the current scale strictly
                // above its 2x-window average.
                return _trendMode[curBar] == 1 && _smScale[curBar] > avgSmk;
            }
            else if (_flip == 1)
            {
                // Long: Dip
                int curLen_fltPer = (int)Math.Floor(_perMultFilt * _dcPeriod[curBar]);
                if (curLen_fltPer <= 0) return false;
                
                int len = Math.Min(curLen_fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                // Uses the shorter floor(PerMultFilt * dc) window and fires on mode -1 with the
                // scale strictly below that average.
                return _trendMode[curBar] == -1 && _smScale[curBar] < avgSmk;
            }
            
            return false;
        }

        /// <summary>
        /// Exit conditions match EnterShort for the same Flip, without any side filter: flip 0
        /// exits on mode -1 below the short-window average, and flip 1 on mode +1 above the
        /// long-window average.
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_dcPeriod == null || _trendMode == null || _smScale == null)
                return false;
            
            int curBar = history.Count - 1;
            if (curBar < 1) return false;
            
            // Check if past start date
            if (currentBar.DateTime.Date <= _startDate) return false;
            
            int curLen_2fltPer = (int)Math.Floor(_perMultFilt * 2.0 * _dcPeriod[curBar]);
            if (curLen_2fltPer <= 2) return false;
            
            if (_flip == 0)
            {
                // Exit Long: Downtrend
                int curLen_fltPer = (int)Math.Floor(_perMultFilt * _dcPeriod[curBar]);
                if (curLen_fltPer <= 0) return false;
                
                int len = Math.Min(curLen_fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                return _trendMode[curBar] == -1 && _smScale[curBar] < avgSmk;
            }
            else if (_flip == 1)
            {
                // Exit Long: Rip
                int len = Math.Min(curLen_2fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                return _trendMode[curBar] == 1 && _smScale[curBar] > avgSmk;
            }
            
            return false;
        }

        /// <summary>
        /// After the side filter, each Flip's condition is the same as ExitLong's for that Flip, so
        /// a bar that closes a long under these rules also qualifies as a short entry.
        /// </summary>
        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            if (!ShouldAllowShort(_lsb)) return false;
            if (_dcPeriod == null || _trendMode == null || _smScale == null)
                return false;
            
            int curBar = history.Count - 1;
            if (curBar < 1) return false;
            
            // Check if past start date
            if (currentBar.DateTime.Date <= _startDate) return false;
            
            int curLen_2fltPer = (int)Math.Floor(_perMultFilt * 2.0 * _dcPeriod[curBar]);
            if (curLen_2fltPer <= 2) return false;
            
            if (_flip == 0)
            {
                // Short: Downtrend
                int curLen_fltPer = (int)Math.Floor(_perMultFilt * _dcPeriod[curBar]);
                if (curLen_fltPer <= 0) return false;
                
                int len = Math.Min(curLen_fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                return _trendMode[curBar] == -1 && _smScale[curBar] < avgSmk;
            }
            else if (_flip == 1)
            {
                // Short: Rip
                int len = Math.Min(curLen_2fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                return _trendMode[curBar] == 1 && _smScale[curBar] > avgSmk;
            }
            
            return false;
        }

        /// <summary>
        /// Cover conditions match EnterLong for the same Flip, without the side filter, so a bar
        /// that covers a short also satisfies the long-entry test.
        /// </summary>
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_dcPeriod == null || _trendMode == null || _smScale == null)
                return false;
            
            int curBar = history.Count - 1;
            if (curBar < 1) return false;
            
            // Check if past start date
            if (currentBar.DateTime.Date <= _startDate) return false;
            
            int curLen_2fltPer = (int)Math.Floor(_perMultFilt * 2.0 * _dcPeriod[curBar]);
            if (curLen_2fltPer <= 2) return false;
            
            if (_flip == 0)
            {
                // Cover Short: Uptrend
                int len = Math.Min(curLen_2fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                return _trendMode[curBar] == 1 && _smScale[curBar] > avgSmk;
            }
            else if (_flip == 1)
            {
                // Cover Short: Dip
                int curLen_fltPer = (int)Math.Floor(_perMultFilt * _dcPeriod[curBar]);
                if (curLen_fltPer <= 0) return false;
                
                int len = Math.Min(curLen_fltPer, curBar + 1);
                if (len < 2) return false;
                var validValues = _smScale.Skip(curBar + 1 - len).Take(len).ToList();
                double avgSmk = validValues.Average();
                return _trendMode[curBar] == -1 && _smScale[curBar] < avgSmk;
            }
            
            return false;
        }

        /// <summary>
        /// Scans the up to period values ending at currentIndex, truncated at the list start: index
        /// 2 with period 5 gives indices 0 to 2. Callers in this class pass period ≥ 1, so the
        /// scanned range is never empty.
        /// </summary>
        private double Lowest(List<double> values, int currentIndex, int period)
        {
            int startIndex = Math.Max(0, currentIndex - period + 1);
            int length = Math.Min(period, currentIndex + 1);
            return values.Skip(startIndex).Take(length).Min();
        }
        
        private double Highest(List<double> values, int currentIndex, int period)
        {
            int startIndex = Math.Max(0, currentIndex - period + 1);
            int length = Math.Min(period, currentIndex + 1);
            return values.Skip(startIndex).Take(length).Max();
        }

        /// <summary>
        /// Accepts 6, 7 or 8 digit integers. Seven digits are read as a three-digit year offset
        /// from 1900: 1140901 gives year 2014. Any other length or invalid date falls back to 1 January 2000.
        /// </summary>
        private DateTime ParseMultiChartsDate(int mcDate)
        {
            try
            {
                string dateStr = mcDate.ToString();
                
                if (dateStr.Length == 6)
                {
                    // For six digits the first two are years after 2000: 140901 gives 1 September
                    // 2014. An impossible month or day throws from the DateTime constructor, and
                    // the catch leads to the fallback.
                    int year = 2000 + int.Parse(dateStr.Substring(0, 2));
                    int month = int.Parse(dateStr.Substring(2, 2));
                    int day = int.Parse(dateStr.Substring(4, 2));
                    return new DateTime(year, month, day);
                }
                else if (dateStr.Length == 7)
                {
                    int year = 1900 + int.Parse(dateStr.Substring(0, 3));
                    int month = int.Parse(dateStr.Substring(3, 2));
                    int day = int.Parse(dateStr.Substring(5, 2));
                    return new DateTime(year, month, day);
                }
                else if (dateStr.Length == 8)
                {
                    int year = int.Parse(dateStr.Substring(0, 4));
                    int month = int.Parse(dateStr.Substring(4, 2));
                    int day = int.Parse(dateStr.Substring(6, 2));
                    return new DateTime(year, month, day);
                }
            }
            catch { }
            
            return new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Gets the strategy definition including parameters and optimization ranges.
        /// This is the standard convention for Strategy Plugin DLLs.
        /// </summary>
        public new static BrivaNex.Backtest.StrategyDefinition GetDefinition()
        {
            // Defaults here are not all equal to the constructor's. Flip and LSB default to 1 here
            // and 0 there, and StartDate is given in eight-digit form, which parses to the same
            // day as the constructor's seven-digit default.
            return new BrivaNex.Backtest.StrategyDefinition
            {
                StrategyKey = "schaff_trend_cycle_plugin",
                DisplayName = "Schaff Trend Cycle (Plugin)",
                Description = "Schaff Trend Cycle strategy using dynamic cycle period analysis. " +
                            "Uses DFT and autocorrelation to determine dominant market cycle, " +
                            "then applies Schaff Trend Cycle indicator for trend detection.",
                StrategyClass = typeof(SchaffTrendCycleStrategy),
                StrategyType = "Trend Following",
                AvailableForScan = true,
                Parameters = new List<BrivaNex.Backtest.StrategyParameter>
                {
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        // Parameter Name strings are spelled exactly like the constructor's
                        // parameter names.
                        Name = "WinMult", 
                        Label = "Window Multiplier", 
                        Type = BrivaNex.Backtest.ParameterType.Double, 
                        DefaultValue = 2.0,
                        OptimizationRange = new BrivaNex.Backtest.ParameterOptimizationRange(1.0, 4.0, 0.5)
                    },
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        Name = "RatioX", 
                        Label = "Ratio X", 
                        Type = BrivaNex.Backtest.ParameterType.Double, 
                        DefaultValue = 0.5,
                        OptimizationRange = new BrivaNex.Backtest.ParameterOptimizationRange(0.3, 0.8, 0.1)
                    },
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        Name = "PerMultFilt", 
                        Label = "Period Multiplier Filter", 
                        Type = BrivaNex.Backtest.ParameterType.Double, 
                        DefaultValue = 2.0,
                        OptimizationRange = new BrivaNex.Backtest.ParameterOptimizationRange(1.0, 4.0, 0.5)
                    },
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        Name = "StartDate", 
                        Label = "Start Date (YYYYMMDD)", 
                        Type = BrivaNex.Backtest.ParameterType.Integer, 
                        DefaultValue = 20140901
                    },
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        Name = "Flip", 
                        Label = "Trade Mode (0=Breakout/Trend, 1=Dip/Pullback)", 
                        Type = BrivaNex.Backtest.ParameterType.Integer, 
                        DefaultValue = 1,
                        OptimizationRange = new BrivaNex.Backtest.ParameterOptimizationRange(0, 1, 1)
                    },
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        Name = "LSB", 
                        Label = "Trade Side (1=Long, -1=Short, 0=Both)", 
                        Type = BrivaNex.Backtest.ParameterType.Integer, 
                        DefaultValue = 1,
                        OptimizationRange = new BrivaNex.Backtest.ParameterOptimizationRange(-1, 1, 1)
                    },
                    new BrivaNex.Backtest.StrategyParameter 
                    { 
                        Name = "MyWinSize", 
                        Label = "Window Size (<0=Adaptive, >0=Fixed)", 
                        Type = BrivaNex.Backtest.ParameterType.Integer, 
                        DefaultValue = -1,
                        OptimizationRange = new BrivaNex.Backtest.ParameterOptimizationRange(18, 30, 2)
                    }
                }
            };
        }
    }
}
