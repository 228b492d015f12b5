/*
 * Builds a plain-text snapshot of the symbol data feeds and the runtime strategy registry, and
 * writes it into one text block. The snapshot is taken in the constructor and again on each
 * Refresh click. Nothing updates it in between, so the figures age until the next refresh. Each
 * section comes from a separate call to a singleton, so figures in different sections may reflect
 * slightly different moments.
 */
using System;
using System.Linq;
using System.Windows;
using BrivaNex.StrategyManagement.Services;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Diagnostic window to display current status of symbol data manager and strategy registry
    /// </summary>
    public partial class StrategyStatusWindow : Window
    {
        public StrategyStatusWindow()
        {
            InitializeComponent();
            RefreshStatus();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            // The report is built in a fixed section order: feed totals, active feeds, strategy
            // totals, active strategies, tracked symbols, tracked timeframes, then the refresh
            // time.
            var sb = new System.Text.StringBuilder();
            
            sb.AppendLine("=== SYMBOL DATA MANAGER STATUS ===");
            sb.AppendLine();
            
            var feedStatus = SymbolDataManager.Instance.GetStatus();
            sb.AppendLine($"Total Feeds: {feedStatus.TotalFeeds}");
            sb.AppendLine($"Active Feeds: {feedStatus.ActiveFeeds}");
            sb.AppendLine($"Total Subscriptions: {feedStatus.TotalSubscriptions}");
            sb.AppendLine($"Active Subscriptions: {feedStatus.ActiveSubscriptions}");
            sb.AppendLine();
            
            sb.AppendLine("=== ACTIVE FEEDS ===");
            // Only feeds flagged IsActive are detailed here, so the Total Feeds count above can be
            // larger than the number of entries listed.
            foreach (var feed in feedStatus.FeedDetails.Where(f => f.IsActive))
            {
                sb.AppendLine($"Symbol: {feed.Symbol}");
                sb.AppendLine($"  Timeframe: {feed.CompressionMinutes} minutes");
                sb.AppendLine($"  Bars: {feed.BarCount}");
                // Times use HH:mm:ss with no date, so an update from an earlier day looks the same
                // as one from today.
                sb.AppendLine($"  Last Update: {feed.LastUpdate:HH:mm:ss}");
                sb.AppendLine();
            }
            
            sb.AppendLine("=== STRATEGY REGISTRY STATUS ===");
            var allStrategies = RuntimeStrategyRegistry.Instance.GetAllStrategies();
            var activeStrategies = RuntimeStrategyRegistry.Instance.GetActiveStrategies();
            
            sb.AppendLine($"Total Strategies: {allStrategies.Count}");
            sb.AppendLine($"Active Strategies: {activeStrategies.Count}");
            sb.AppendLine();
            
            sb.AppendLine("=== ACTIVE STRATEGIES ===");
            foreach (var strategy in activeStrategies)
            {
                sb.AppendLine($"Strategy: {strategy.Name}");
                sb.AppendLine($"  Symbol: {strategy.GetSymbol()}");
                sb.AppendLine($"  Timeframe: {strategy.GetTimeframeDisplay()}");
                sb.AppendLine($"  Signals: {strategy.Signals.Count}");
                sb.AppendLine($"  Last Calculated: {strategy.LastCalculated:HH:mm:ss}");
                
                // The newest signal is found by sorting on TimeStamp, so the order of the Signals
                // collection does not matter. With no signals, FirstOrDefault gives null and the
                // Last Signal line is left out.
                var lastSignal = strategy.Signals.OrderByDescending(s => s.TimeStamp).FirstOrDefault();
                if (lastSignal != null)
                {
                    sb.AppendLine($"  Last Signal: {lastSignal.Type} at {lastSignal.TimeStamp:HH:mm:ss}");
                }
                sb.AppendLine();
            }
            
            sb.AppendLine("=== TRACKED SYMBOLS ===");
            var trackedSymbols = RuntimeStrategyRegistry.Instance.GetTrackedSymbols();
            // An empty set prints an empty line rather than a placeholder.
            sb.AppendLine(string.Join(", ", trackedSymbols));
            sb.AppendLine();
            
            sb.AppendLine("=== TRACKED TIMEFRAMES ===");
            var trackedTimeframes = RuntimeStrategyRegistry.Instance.GetTrackedTimeframes();
            // Each timeframe is printed as raw minutes with an "m" suffix. For example, 5 and 60
            // give "5m, 60m", and nothing is converted to hours or days.
            sb.AppendLine(string.Join(", ", trackedTimeframes.Select(t => $"{t}m")));
            sb.AppendLine();
            
            sb.AppendLine($"Last Refresh: {DateTime.Now:HH:mm:ss}");
            
            // The whole text is replaced in one assignment, so each refresh discards the previous
            // snapshot entirely.
            StatusTextBlock.Text = sb.ToString();
        }
    }
}
