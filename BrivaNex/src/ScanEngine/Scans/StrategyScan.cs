/*
 * Turns one symbol's market data into a one-row DataTable. It looks the strategy key up in
 * StrategyRegistry, builds the strategy through StrategyFactory with the stored or default
 * parameters, and runs either the single-window or the multi-window analyzer. The
 * UseMultiWindowAnalysis flag picks both the column set and the methods that fill and colour the
 * row, so it has to be set before Run and left alone until the row is filled. Each Run caches its
 * analysis result for GetLastAnalysisResult, and UpdateColumnHeaders can then rename the
 * multi-window columns using the window sizes in such a result. StrategyScanWithBars swaps in a
 * fixed bar count and puts that count in the name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models;
using BrivaNex.ScanEngine.Analysis;

namespace BrivaNex.ScanEngine.Scans
{
    /// <summary>
    /// Generic IScan implementation that wraps any backtest strategy and produces scan results
    /// Supports both single-window (existing) and multi-window analysis per strategy
    /// </summary>
    public class StrategyScan : IScan
    {
        /// <summary>
        /// The key is matched case-insensitively in GetStrategyDefinition but exactly in the
        /// GetBarsRequired switch, so "MACrossover" finds its definition yet still reports the
        /// 500-bar default.
        /// </summary>
        protected readonly string _strategyKey;
        /// <summary>
        /// When null, Run builds a fresh default dictionary from the definition on every call;
        /// otherwise this same dictionary is handed to the factory and, in multi-window mode, to
        /// the analyzer.
        /// </summary>
        private readonly Dictionary<string, object> _parameters;
        private readonly SingleWindowAnalyzer _singleAnalyzer;
        private readonly MultiWindowAnalyzer _multiAnalyzer;

        /// <summary>
        /// Null until the first Run, then overwritten by every Run, including the error paths; in
        /// multi-window mode it holds a MultiWindowAnalysisResult.
        /// </summary>
        private AnalysisResult _lastAnalysisResult;
        
        /// <summary>
        /// Analysis mode - single window (legacy) or multi-window (enhanced)
        /// </summary>
        public bool UseMultiWindowAnalysis { get; set; } = false;

        public StrategyScan ConfiguredScan { get; set; }

        /// <summary>
        /// Returns whatever the latest Run stored; when multi-window mode was on, callers can cast
        /// it to MultiWindowAnalysisResult, for example to pass it to UpdateColumnHeaders.
        /// </summary>
        public AnalysisResult GetLastAnalysisResult()
        {
            return _lastAnalysisResult; 
        }
        
        /// <summary>
        /// With no parameters, each Run falls back to the defaults declared on the strategy
        /// definition.
        /// </summary>
        public StrategyScan(string strategyKey)
        {
            _strategyKey = strategyKey;
            _parameters = null;
            _singleAnalyzer = new SingleWindowAnalyzer();
            _multiAnalyzer = new MultiWindowAnalyzer();
        }

        /// <summary>
        /// Stores the dictionary reference as given, so changes the caller makes later show up in
        /// later Runs.
        /// </summary>
        public StrategyScan(string strategyKey, Dictionary<string, object> parameters)
        {
            _strategyKey = strategyKey;
            _parameters = parameters;
            _singleAnalyzer = new SingleWindowAnalyzer();
            _multiAnalyzer = new MultiWindowAnalyzer();
        }

        /// <summary>
        /// If the registry has no entry for the key, the raw key is shown instead of a display
        /// name.
        /// </summary>
        public virtual string Name => "Strategy: " + GetStrategyDisplayName();
        /// <summary>
        /// Virtual so StrategyScanWithBars can replace the key-based lookup with a fixed count.
        /// </summary>
        public virtual int BarsRequired => GetBarsRequired(_strategyKey);

        public string StrategyKey => _strategyKey;

        /// <summary>
        /// Returns output columns based on analysis mode
        /// </summary>
        public List<string> OutputColumns
        {
            // The flag is read on every access, so tables built before and after a toggle end up
            // with different column sets.
            get
            {
                if (UseMultiWindowAnalysis)
                {
                    return GetMultiWindowColumns();
                }
                else
                {
                    return GetSingleWindowColumns();
                }
            }
        }

        /// <summary>
        /// Every data column is paired with a "_Background" column that PopulateSuccessRow and
        /// PopulateErrorRow fill with a colour string through SetBackgroundColors.
        /// </summary>
        private List<string> GetSingleWindowColumns()
        {
            // Legacy columns with background colors
            return new List<string>
            {
                "Symbol", "Symbol_Background", 
                "Total Profit", "Total Profit_Background", 
                "Profit Factor", "Profit Factor_Background",
                "Win Rate %", "Win Rate %_Background", 
                "Total Trades", "Total Trades_Background",
                "Max DD", "Max DD_Background",
                "Last Close", "Last Close_Background",
                "Current Signal", "Current Signal_Background", 
                "Open P&L", "Open P&L_Background",
                "Next Day Orders", "Next Day Orders_Background"
            };
        }

        /// <summary>
        /// These names are indexed directly by the multi-window populate and colour methods and by
        /// UpdateColumnHeaders, so renaming one here means renaming it in all of them.
        /// </summary>
        private List<string> GetMultiWindowColumns()
        {
            // Enhanced multi-window columns
            return new List<string>
            {
                "Symbol", "Symbol_Background",
                // Profit Factor per window
                "PF Recent", "PF Recent_Background",
                "PF Medium", "PF Medium_Background",
                "PF Long", "PF Long_Background",
                // Total P&L per window
                "P&L Recent", "P&L Recent_Background",
                "P&L Medium", "P&L Medium_Background",
                "P&L Long", "P&L Long_Background",
                // Max Drawdown per window
                "DD Recent", "DD Recent_Background",
                "DD Medium", "DD Medium_Background",
                "DD Long", "DD Long_Background",
                // Performance Analysis
                "Trend", "Trend_Background",                 // Performance trend indicator
                "Score", "Score_Background",                // Overall performance score
                "Consistency", "Consistency_Background",     // Consistency score
                // Trade counts per window
                "Tr R", "Tr R_Background",                  // Trades recent 90d
                "Tr M", "Tr M_Background",                  // Trades medium 250d
                "Tr L", "Tr L_Background",                  // Trades long 600d
                // Current Status
                "Last Close", "Last Close_Background",
                "Current Signal", "Current Signal_Background", 
                "Open P&L", "Open P&L_Background",
                "Next Day Orders", "Next Day Orders_Background"
            };
        }

        /// <summary>
        /// Gets strategy definition using same logic as main scanner
        /// </summary>
        private StrategyDefinition GetStrategyDefinition(string strategyKey)
        {
            // Returns the first definition whose key matches case-insensitively, or null; Run
            // turns null into an InvalidOperationException.
            return StrategyRegistry.AllStrategies
                .FirstOrDefault(s => s.StrategyKey.Equals(strategyKey, StringComparison.OrdinalIgnoreCase));
        }

        private string GetStrategyDisplayName()
        {
            var def = GetStrategyDefinition(_strategyKey);
            return def?.DisplayName ?? _strategyKey;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so only these lowercase keys get the smaller
        /// counts and every other key gets 500.
        /// </summary>
        private int GetBarsRequired(string strategyKey)
        {
            // Different strategies need different amounts of data
            return strategyKey switch
            {
                "macrossover" => 200,
                "zerolagfiltcross" => 300, 
                _ => 500 // Conservative default for complex strategies
            };
        }

        /// <summary>
        /// Builds a new table on every call; columns added by name alone are string-typed, which is
        /// why every value below is written as a string or DBNull.
        /// </summary>
        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            // Column creation and the Symbol cell sit outside the try, so the Symbol is present
            // even in error rows.
            var dt = new DataTable();

            // Create columns based on analysis mode
            foreach (var col in OutputColumns)
            {
                dt.Columns.Add(col);
            }

            var row = dt.NewRow();
            row["Symbol"] = symbol;
            
            
            // A missing definition, a null strategy or an analyzer exception all end in the catch,
            // which still produces a row with the full column set instead of letting the exception
            // escape.
            try
            {
                // Get strategy definition
                var strategyDef = GetStrategyDefinition(_strategyKey);
                if (strategyDef == null)
                {
                    throw new InvalidOperationException($"Strategy definition '{_strategyKey}' not found in registry");
                }

                // Create strategy using factory
                var parameters = _parameters ?? GetDefaultParameters(strategyDef);
                var strategy = StrategyFactory.CreateStrategy(strategyDef, parameters);
                
                if (strategy == null)
                {
                    throw new InvalidOperationException($"StrategyFactory failed to create '{_strategyKey}'");
                }

                // Run analysis based on mode selection
                if (UseMultiWindowAnalysis)
                {
                    // Multi-window enhanced analysis
                    var multiResult = _multiAnalyzer.Analyze(strategy, marketData, symbol, _strategyKey, parameters);
                    _lastAnalysisResult = multiResult;


                    // The analyzer can also report failure through IsError without throwing; both
                    // routes produce the same error row.
                    if (multiResult.IsError)
                    {
                        PopulateMultiWindowErrorRow(row, multiResult.ErrorMessage);
                    }
                    else
                    {
                        PopulateMultiWindowSuccessRow(row, multiResult);
                    }
                }
                else
                {
                    // Legacy single-window analysis
                    var result = _singleAnalyzer.Analyze(strategy, marketData, symbol);
                    _lastAnalysisResult = result;

                    if (result.IsError)
                    {
                        PopulateErrorRow(row, result.ErrorMessage);
                    }
                    else
                    {
                        PopulateSuccessRow(row, result);
                    }
                }
            }
            catch (Exception ex)
            {
                // The mode is checked again so that the error row fits the columns created
                // earlier, and the cached result's type matches the mode.
                if (UseMultiWindowAnalysis)
                {
                    _lastAnalysisResult = MultiWindowAnalysisResult.CreateError(ex.Message);
                    PopulateMultiWindowErrorRow(row, ex.Message);
                }
                else
                {
                    _lastAnalysisResult = AnalysisResult.CreateError(ex.Message);
                    PopulateErrorRow(row, ex.Message);
                }
            }

            dt.Rows.Add(row);
            return dt;
        }

        /// <summary>
        /// Intended to run after the rows are filled: once renamed, "PF Recent" and the others no
        /// longer exist, so the populate methods would fail on later rows, while the Contains
        /// checks make a second call do nothing. For example, ActualShortWindow 90 makes "PF
        /// Recent" into "PF (90d)". The "_Background" columns keep their old names, and an error or
        /// null result leaves every header unchanged.
        /// </summary>
        public void UpdateColumnHeaders(DataTable dt, MultiWindowAnalysisResult firstResult)
        {
            if (firstResult != null && !firstResult.IsError)
            {
                // Update PF headers with actual window sizes
                if (dt.Columns.Contains("PF Recent"))
                    dt.Columns["PF Recent"].ColumnName = $"PF ({firstResult.ActualShortWindow}d)";
                if (dt.Columns.Contains("PF Medium"))
                    dt.Columns["PF Medium"].ColumnName = $"PF ({firstResult.ActualMediumWindow}d)";
                if (dt.Columns.Contains("PF Long"))
                    dt.Columns["PF Long"].ColumnName = $"PF ({firstResult.ActualLongWindow}d)";

                // Update P&L headers
                if (dt.Columns.Contains("P&L Recent"))
                    dt.Columns["P&L Recent"].ColumnName = $"P&L ({firstResult.ActualShortWindow}d)";
                if (dt.Columns.Contains("P&L Medium"))
                    dt.Columns["P&L Medium"].ColumnName = $"P&L ({firstResult.ActualMediumWindow}d)";
                if (dt.Columns.Contains("P&L Long"))
                    dt.Columns["P&L Long"].ColumnName = $"P&L ({firstResult.ActualLongWindow}d)";

                // Update DD headers
                if (dt.Columns.Contains("DD Recent"))
                    dt.Columns["DD Recent"].ColumnName = $"DD ({firstResult.ActualShortWindow}d)";
                if (dt.Columns.Contains("DD Medium"))
                    dt.Columns["DD Medium"].ColumnName = $"DD ({firstResult.ActualMediumWindow}d)";
                if (dt.Columns.Contains("DD Long"))
                    dt.Columns["DD Long"].ColumnName = $"DD ({firstResult.ActualLongWindow}d)";

                // Update Trade count headers
                if (dt.Columns.Contains("Tr R"))
                    dt.Columns["Tr R"].ColumnName = $"Tr R ({firstResult.ActualShortWindow}d)";
                if (dt.Columns.Contains("Tr M"))
                    dt.Columns["Tr M"].ColumnName = $"Tr M ({firstResult.ActualMediumWindow}d)";
                if (dt.Columns.Contains("Tr L"))
                    dt.Columns["Tr L"].ColumnName = $"Tr L ({firstResult.ActualLongWindow}d)";
            }
        }

        /// <summary>
        /// An infinite profit factor is written as the literal "8" rather than formatted; other
        /// values use two decimals, so 1.456 becomes "1.46".
        /// </summary>
        private void PopulateSuccessRow(DataRow row, AnalysisResult result)
        {
            row["Total Profit"] = result.TotalProfit.ToString("F2");
            row["Profit Factor"] = result.ProfitFactor == double.PositiveInfinity ? "8" : result.ProfitFactor.ToString("F2");
            row["Win Rate %"] = result.WinRate.ToString("F1");
            row["Total Trades"] = result.TotalTrades.ToString();
            row["Max DD"] = result.MaxDrawdown.ToString("F2");
            row["Last Close"] = result.LastClose.ToString("F2");
            row["Current Signal"] = result.CurrentSignal;
            // With no open position the cell gets DBNull, so it shows empty instead of a stale
            // zero.
            row["Open P&L"] = result.HasOpenPosition ? result.UnrealizedPL.ToString("F2") : DBNull.Value;
            row["Next Day Orders"] = result.NextDayAction;

            // Add background color indicators for visual formatting
            SetBackgroundColors(row);
        }

        /// <summary>
        /// The error row uses fixed placeholders and puts the message into the Current Signal cell.
        /// </summary>
        private void PopulateErrorRow(DataRow row, string errorMessage)
        {
            row["Total Profit"] = "Error";
            row["Profit Factor"] = "N/A";
            row["Win Rate %"] = "N/A"; 
            row["Total Trades"] = "0";
            row["Max DD"] = "N/A";
            row["Last Close"] = "0.00";
            row["Current Signal"] = "Error: " + errorMessage;
            row["Open P&L"] = DBNull.Value;
            row["Next Day Orders"] = "Error";

            // Error state background colors
            SetBackgroundColors(row);
        }

        /// <summary>
        /// Each window's profit factor shows "8" for infinity, "N/A" for exactly zero and two
        /// decimals otherwise, so 0 becomes "N/A" and 2.345 becomes "2.35"; P&amp;L and drawdown
        /// get no such special cases.
        /// </summary>
        private void PopulateMultiWindowSuccessRow(DataRow row, MultiWindowAnalysisResult result)
        {
            // 90-day window (short-term) - Updated column names
            row["PF Recent"] = result.ProfitFactor90 == double.PositiveInfinity ? "8" : (result.ProfitFactor90 == 0 ? "N/A" : result.ProfitFactor90.ToString("F2"));
            row["P&L Recent"] = result.TotalProfit90.ToString("F2");
            row["DD Recent"] = result.MaxDrawdown90.ToString("F2");
            
            // 250-day window (medium-term)
            row["PF Medium"] = result.ProfitFactor250 == double.PositiveInfinity ? "8" : (result.ProfitFactor250 == 0 ? "N/A" : result.ProfitFactor250.ToString("F2"));
            row["P&L Medium"] = result.TotalProfit250.ToString("F2");
            row["DD Medium"] = result.MaxDrawdown250.ToString("F2");
            
            // 600-day window (long-term)
            row["PF Long"] = result.ProfitFactor600 == double.PositiveInfinity ? "8" : (result.ProfitFactor600 == 0 ? "N/A" : result.ProfitFactor600.ToString("F2"));
            row["P&L Long"] = result.TotalProfit600.ToString("F2");
            row["DD Long"] = result.MaxDrawdown600.ToString("F2");
            
            // Performance Analysis
            row["Trend"] = result.TrendIndicator + " " + result.PerformanceTrend;
            row["Score"] = result.PerformanceScore.ToString("F1");
            row["Consistency"] = result.ConsistencyScore.ToString("F1");
            
            // Trade counts per window
            row["Tr R"] = result.TotalTrades90.ToString();
            row["Tr M"] = result.TotalTrades250.ToString();
            row["Tr L"] = result.TotalTrades600.ToString();
            
            // Current Status
            row["Last Close"] = result.LastClose.ToString("F2");
            row["Current Signal"] = result.CurrentSignal;
            row["Open P&L"] = result.HasOpenPosition ? result.UnrealizedPL.ToString("F2") : DBNull.Value;
            row["Next Day Orders"] = result.NextDayAction;

            // Multi-window background colors
            SetMultiWindowBackgroundColors(row, result);
        }

        /// <summary>
        /// Fills every multi-window data column with placeholders and passes null for colouring,
        /// which sends SetMultiWindowBackgroundColors down its null branches.
        /// </summary>
        private void PopulateMultiWindowErrorRow(DataRow row, string errorMessage)
        {
            // Error state for all multi-window fields
            row["PF Recent"] = "Error";
            row["PF Medium"] = "Error";
            row["PF Long"] = "Error";
            row["P&L Recent"] = "Error";
            row["P&L Medium"] = "Error";
            row["P&L Long"] = "Error";
            row["DD Recent"] = "Error";
            row["DD Medium"] = "Error";
            row["DD Long"] = "Error";
            row["Trend"] = "? Error";
            row["Score"] = "0";
            row["Consistency"] = "0";
            row["Tr R"] = "0";
            row["Tr M"] = "0";
            row["Tr L"] = "0";
            row["Last Close"] = "0.00";
            row["Current Signal"] = "Error: " + errorMessage;
            row["Open P&L"] = DBNull.Value;
            row["Next Day Orders"] = "Error";

            // Error background colors
            SetMultiWindowBackgroundColors(row, null);
        }

        /// <summary>
        /// Colours are fixed per column and never depend on the values, so success rows and error
        /// rows look the same.
        /// </summary>
        private void SetBackgroundColors(DataRow row)
        {
            // Default transparent for symbol
            row["Symbol_Background"] = "Transparent";
            
            // Color code based on performance metrics
            row["Total Profit_Background"] = "#90EE90";  // Light green - Total Profit
            row["Profit Factor_Background"] = "#FFFF00";   // Yellow - Profit Factor
            row["Win Rate %_Background"] = "#FFB6C1";      // Light pink - Win Rate
            row["Total Trades_Background"] = "#00FFFF";    // Cyan - Total Trades
            row["Max DD_Background"] = "#FF6B6B";          // Red - Max Drawdown
            row["Current Signal_Background"] = "#DDA0DD";  // Plum - Current Signal
            row["Open P&L_Background"] = "#98FB98";        // Pale green - Open P&L
            row["Next Day Orders_Background"] = "#FFA500"; // Orange - Next Day Orders
        }

        /// <summary>
        /// Accepts a null result: for example, result?.TotalProfit90 &gt;= 0 compares a null to 0,
        /// which is false, so error rows get the "#FFE8E8" P&amp;L colour, and drawdowns fall back
        /// to 0 through ??.
        /// </summary>
        private void SetMultiWindowBackgroundColors(DataRow row, MultiWindowAnalysisResult result)
        {
            // Default transparent for symbol
            row["Symbol_Background"] = "Transparent";
            
            // Window-based background colors (graduated brightness)
            row["PF Recent_Background"] = "#E8F5E8"; // Very light green - Recent (most important)
            // The three profit-factor colours are fixed per window and do not depend on the
            // values.
            row["PF Medium_Background"] = "#FFF8DC";  // Light yellow - Medium importance
            row["PF Long_Background"] = "#F0F8FF";    // Light blue - Long term
            
            // P&L backgrounds with performance coloring
            row["P&L Recent_Background"] = result?.TotalProfit90 >= 0 ? "#E8F5E8" : "#FFE8E8";
            row["P&L Medium_Background"] = result?.TotalProfit250 >= 0 ? "#E8F5E8" : "#FFE8E8";
            row["P&L Long_Background"] = result?.TotalProfit600 >= 0 ? "#E8F5E8" : "#FFE8E8";
            
            // Drawdown backgrounds
            row["DD Recent_Background"] = GetDrawdownColor(result?.MaxDrawdown90 ?? 0);
            row["DD Medium_Background"] = GetDrawdownColor(result?.MaxDrawdown250 ?? 0);
            row["DD Long_Background"] = GetDrawdownColor(result?.MaxDrawdown600 ?? 0);
            
            // Performance Analysis backgrounds
            if (result != null)
            {
                // Trend indicator background
                row["Trend_Background"] = result.PerformanceTrend switch
                {
                    "Improving" => "#90EE90",  // Light green
                    "Degrading" => "#FFB6C1",  // Light pink
                    "Stable" => "#FFFF99",     // Light yellow
                    _ => "Transparent"
                };
                
                // Score background (gradient based on score)
                row["Score_Background"] = result.PerformanceScore switch
                {
                    > 70 => "#90EE90",  // Excellent - Green
                    > 40 => "#FFFF99",  // Good - Yellow
                    _ => "#FFB6C1"      // Poor - Pink
                };
                
                // Consistency background
                row["Consistency_Background"] = result.ConsistencyScore switch
                {
                    > 80 => "#90EE90",  // Very consistent - Green
                    > 60 => "#FFFF99",  // Somewhat consistent - Yellow  
                    > 40 => "#FFB6C1",  // Inconsistent - Pink
                    _ => "#FFE8E8"      // Very inconsistent - Light red
                };
            }
            else
            {
                row["Trend_Background"] = "Transparent";
                row["Score_Background"] = "Transparent";
                row["Consistency_Background"] = "Transparent";
            }
            
            // Trade count backgrounds (light gray for all windows)
            row["Tr R_Background"] = "#E0E0E0";  // Light gray - Trades Recent
            row["Tr M_Background"] = "#E0E0E0";  // Light gray - Trades Medium
            row["Tr L_Background"] = "#E0E0E0";  // Light gray - Trades Long
            
            // Standard backgrounds for current status
            row["Current Signal_Background"] = "#DDA0DD"; // Plum
            row["Open P&L_Background"] = "#98FB98";       // Pale green
            row["Next Day Orders_Background"] = "#FFA500"; // Orange
        }

        /// <summary>
        /// Ignores its argument and returns one constant, so every drawdown cell gets the same
        /// colour.
        /// </summary>
        private string GetDrawdownColor(double drawdown)
        {
            return "#F5F5F5";                             // White smoke
        }

        /// <summary>
        /// Builds a new dictionary from each declared parameter's default; if two parameters share
        /// a name, the later one wins.
        /// </summary>
        private Dictionary<string, object> GetDefaultParameters(StrategyDefinition strategyDef)
        {
            var parameters = new Dictionary<string, object>();
            

            
            foreach (var param in strategyDef.Parameters)
            {
                parameters[param.Name] = param.DefaultValue;
            }
            
            return parameters;
        }


    }

    /// <summary>
    /// The bar count given to the constructor replaces the key-based lookup, and multi-window mode
    /// is off unless the four-argument constructor turns it on.
    /// </summary>
    public class StrategyScanWithBars : StrategyScan
    {
        private readonly int _customBarsRequired;

        public StrategyScanWithBars(string strategyKey, Dictionary<string, object> parameters, int barsRequired)
            : base(strategyKey, parameters)
        {
            _customBarsRequired = barsRequired;
        }

        /// <summary>
        /// Constructor with multi-window support
        /// </summary>
        public StrategyScanWithBars(string strategyKey, Dictionary<string, object> parameters, int barsRequired, bool useMultiWindow)
            : base(strategyKey, parameters)
        {
            _customBarsRequired = barsRequired;
            UseMultiWindowAnalysis = useMultiWindow;
        }

        public override int BarsRequired => _customBarsRequired;
        
        /// <summary>
        /// Appends the count to the base name, for example "Strategy: Name (300 bars)".
        /// </summary>
        public override string Name => $"{base.Name} ({_customBarsRequired} bars)";
    }


}
