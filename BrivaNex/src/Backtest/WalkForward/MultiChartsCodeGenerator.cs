/*
 * Turns walk-forward results into two text files in a given directory and returns each file's full
 * path. GenerateRSIWfoCode writes an EasyLanguage-style RSI mean-reversion script. The script
 * starts with fixed default inputs, then adds one date-ranged If block per period that switches
 * the RSI length and the oversold and overbought levels to that period's best parameters. It ends
 * with the crossing rules and a braced summary of parameter stability and totals.
 * GenerateParameterReport writes a plain-text listing of each period's dates, parameters and
 * profit/loss, followed by the same stability figures. Both methods order periods by TestStart,
 * number them from PeriodIndex + 1, and share ConvertToMultiChartsDate for the date literals.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BrivaNex.Backtest.WalkForward
{
    /// <summary>
    /// Generates MultiCharts PRO easy language code from walk-forward results
    /// Shows how parameters changed over time and the stability metrics
    /// </summary>
    public class MultiChartsCodeGenerator
    {
        /// <summary>
        /// Expects each period's BestParameters to carry rsi_length, oversold_threshold and
        /// overbought_threshold, the only keys this script reads.
        /// </summary>
        public static string GenerateRSIWfoCode(WalkForwardResults results, string outputDirectory)
        {
            var code = new StringBuilder();
            
            // Header
            code.AppendLine("{");
            code.AppendLine("  RSI Mean Reversion Walk-Forward Strategy");
            // Uses local time; the file-name timestamp is read again later, so the two can differ
            // by a second.
            code.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            code.AppendLine($"  Strategy: {results.StrategyName}");
            code.AppendLine($"  Analysis Period: {results.AnalysisStartDate:yyyy-MM-dd} to {results.AnalysisEndDate:yyyy-MM-dd}");
            code.AppendLine($"  Train/Test: {results.TrainMonths}/{results.TestMonths} months");
            code.AppendLine("}");
            code.AppendLine();
            
            // Input parameters (with default values)
            code.AppendLine("Inputs:");
            code.AppendLine("  DefaultRSILength(14),");
            code.AppendLine("  DefaultOversoldLevel(30),"); 
            code.AppendLine("  DefaultOverboughtLevel(70);");
            code.AppendLine();
            
            // Variables
            code.AppendLine("Variables:");
            code.AppendLine("  RSILength(0),");
            code.AppendLine("  OversoldLevel(0),");
            code.AppendLine("  OverboughtLevel(0),");
            code.AppendLine("  RSIValue(0),");
            code.AppendLine("  CurrentDate(0);");
            code.AppendLine();
            
            // Initialize variables with defaults
            code.AppendLine("// Initialize with default values");
            code.AppendLine("RSILength = DefaultRSILength;");
            code.AppendLine("OversoldLevel = DefaultOversoldLevel;");
            code.AppendLine("OverboughtLevel = DefaultOverboughtLevel;");
            code.AppendLine();
            
            // Walk-forward optimized parameters by period
            code.AppendLine("// Walk-Forward Optimized Parameters by Period");
            // The generated script reads the bar's Date once into CurrentDate, which every period
            // block below compares against.
            code.AppendLine("CurrentDate = Date;");
            code.AppendLine();
            
            // Blocks are emitted in TestStart order and run top to bottom on each bar. If two test
            // windows overlap, the later block's values win for the shared dates, and a date
            // outside every window keeps the defaults.
            foreach (var period in results.PeriodResults.OrderBy(p => p.TestStart))
            {
                string fromDate = ConvertToMultiChartsDate(period.TestStart);
                string toDate = ConvertToMultiChartsDate(period.TestEnd);
                
                // Get optimized parameters
                int rsiLength = Convert.ToInt32(period.BestParameters["rsi_length"]);
                // Convert.ToInt32 rounds a fractional value to the nearest integer, with halves
                // going to the even number, so 14.5 becomes 14.
                int oversoldLevel = Convert.ToInt32(period.BestParameters["oversold_threshold"]);
                int overboughtLevel = Convert.ToInt32(period.BestParameters["overbought_threshold"]);
                
                code.AppendLine($"// Period {period.PeriodIndex + 1}: {period.TestStart:yyyy-MM-dd} to {period.TestEnd:yyyy-MM-dd}");
                code.AppendLine($"// Train P&L: {period.TrainProfitLoss:F2}, Test P&L: {period.TestProfitLoss:F2}");
                // Both bounds are inclusive. A test window of 2023-01-01 to 2023-03-31 emits If
                // CurrentDate >= 1230101 and CurrentDate <= 1230331 then begin.
                code.AppendLine($"If CurrentDate >= {fromDate} and CurrentDate <= {toDate} then begin");
                code.AppendLine($"  RSILength = {rsiLength};");
                code.AppendLine($"  OversoldLevel = {oversoldLevel};");
                code.AppendLine($"  OverboughtLevel = {overboughtLevel};");
                code.AppendLine("end;");
                code.AppendLine();
            }
            
            // Calculate indicators
            code.AppendLine("// Calculate RSI");
            // RSI is computed after the period blocks, so it uses the length chosen for the
            // current bar.
            code.AppendLine("RSIValue = RSI(Close, RSILength);");
            code.AppendLine();
            
            // Trading logic
            code.AppendLine("// Trading Logic - Mean Reversion");
            code.AppendLine("// Buy when RSI crosses below oversold level");
            code.AppendLine("If RSIValue crosses below OversoldLevel then");
            code.AppendLine("  Buy next bar at market;");
            code.AppendLine();
            code.AppendLine("// Sell when RSI crosses above overbought level");
            code.AppendLine("If RSIValue crosses above OverboughtLevel then");
            code.AppendLine("  Sell next bar at market;");
            code.AppendLine();
            
            // Add parameter stability information as comments
            code.AppendLine("{");
            code.AppendLine("  Parameter Summary:");
            code.AppendLine("  -----------------");
            
            // MostCommonValue, UniqueValues and StabilityScore are printed as returned, with the
            // score shown as a whole percentage by P0.
            var stability = results.GetParameterStability();
            foreach (var param in stability)
            {
                code.AppendLine($"  {param.Key}:");
                code.AppendLine($"    Most Common Value: {param.Value.MostCommonValue}");
                code.AppendLine($"    Unique Values: {param.Value.UniqueValues}");
                code.AppendLine($"    Stability Score: {param.Value.StabilityScore:P0}");
            }
            
            code.AppendLine();
            code.AppendLine($"  Total Test P&L: {results.TotalTestProfitLoss:F2}");
            code.AppendLine($"  Average Test Score: {results.AverageTestScore:F2}");
            code.AppendLine("}");
            
            // Save to file
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The name has one-second resolution, so two calls within the same second target the
            // same path, and File.WriteAllText replaces the earlier file.
            string filename = $"multicode_{timestamp}.txt";
            string filepath = Path.Combine(outputDirectory, filename);
            File.WriteAllText(filepath, code.ToString());
            
            return filepath;
        }
        
        /// <summary>
        /// Subtracting 1900 gives a three-digit year for 2000 to 2899, and D3 pads earlier years,
        /// so 1999 becomes 099. Example: 2024-07-09 gives 124, 07 and 09, so the result is 1240709.
        /// </summary>
        private static string ConvertToMultiChartsDate(DateTime date)
        {
            // MultiCharts format: YYYMMDD where YYY = year - 1900
            int mcYear = date.Year - 1900;
            return $"{mcYear:D3}{date.Month:D2}{date.Day:D2}";
        }
        
        /// <summary>
        /// Generate a report showing how parameters changed over time
        /// </summary>
        public static string GenerateParameterReport(WalkForwardResults results, string outputDirectory)
        {
            var report = new StringBuilder();
            
            report.AppendLine("Walk-Forward Parameter Transition Report");
            report.AppendLine("========================================");
            report.AppendLine();
            report.AppendLine($"Strategy: {results.StrategyName}");
            report.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine();
            
            report.AppendLine("Period-by-Period Parameters:");
            report.AppendLine("----------------------------");
            
            // Unlike the script, this loop lists every BestParameters entry, so it shows whatever
            // keys a period holds.
            foreach (var period in results.PeriodResults.OrderBy(p => p.TestStart))
            {
                report.AppendLine();
                report.AppendLine($"Period {period.PeriodIndex + 1}:");
                report.AppendLine($"  Test Dates: {period.TestStart:yyyy-MM-dd} to {period.TestEnd:yyyy-MM-dd}");
                report.AppendLine($"  MultiCharts Dates: {ConvertToMultiChartsDate(period.TestStart)} to {ConvertToMultiChartsDate(period.TestEnd)}");
                report.AppendLine($"  Parameters:");
                
                foreach (var param in period.BestParameters)
                {
                    report.AppendLine($"    {param.Key}: {param.Value}");
                }
                
                report.AppendLine($"  Performance:");
                report.AppendLine($"    Train P&L: {period.TrainProfitLoss:F2}");
                report.AppendLine($"    Test P&L: {period.TestProfitLoss:F2}");
                report.AppendLine($"    Test Trades: {period.TestTradeCount}");
            }
            
            report.AppendLine();
            report.AppendLine("Parameter Stability Analysis:");
            report.AppendLine("----------------------------");
            
            var stability = results.GetParameterStability();
            foreach (var param in stability)
            {
                report.AppendLine($"{param.Key}:");
                report.AppendLine($"  Most Common: {param.Value.MostCommonValue}");
                report.AppendLine($"  Stability: {param.Value.StabilityScore:P0}");
                // Each period's value for this parameter is grouped and sorted by how often it
                // occurs. Values 14, 14, 21 give 14 (2 times), 21 (1 times).
                report.AppendLine($"  All Values: {string.Join(", ", results.PeriodResults.Select(p => p.BestParameters[param.Key]).GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => $"{g.Key} ({g.Count()} times)"))}");
            }
            
            // Save report
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The report uses its own prefix, so it does not collide with a script written in the
            // same second.
            string filename = $"multicode_report_{timestamp}.txt";
            string filepath = Path.Combine(outputDirectory, filename);
            File.WriteAllText(filepath, report.ToString());
            
            return filepath;
        }
    }
}
