/*
 * Builds a display snapshot of one running signal monitor for a list or grid. FromMonitor copies
 * the monitor's config and live state into string properties once, turning numbers, times and
 * missing values into display text. Each setter raises PropertyChanged, so later assignments
 * refresh bound views.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrivaNex.AlgoSetup;
using BrivaNex.Common;

namespace BrivaNex.SignalAlerts.ViewModels
{
    public class ActiveMonitorViewModel : INotifyPropertyChanged
    {
        private string _indicator, _method, _symbol, _direction, _state;
        private string _lastSignal, _lastSignalTime, _armedSince, _chartId;
        private string _timeframe, _params, _entryPrice, _currentPrice, _mode;

        public string ChartId { get => _chartId; set { _chartId = value; OnPropertyChanged(); } }
        public string Indicator { get => _indicator; set { _indicator = value; OnPropertyChanged(); } }
        public string Method { get => _method; set { _method = value; OnPropertyChanged(); } }
        public string Symbol { get => _symbol; set { _symbol = value; OnPropertyChanged(); } }
        public string Direction { get => _direction; set { _direction = value; OnPropertyChanged(); } }
        public string State { get => _state; set { _state = value; OnPropertyChanged(); } }
        public string LastSignal { get => _lastSignal; set { _lastSignal = value; OnPropertyChanged(); } }
        public string LastSignalTime { get => _lastSignalTime; set { _lastSignalTime = value; OnPropertyChanged(); } }
        public string ArmedSince { get => _armedSince; set { _armedSince = value; OnPropertyChanged(); } }
        public string Timeframe { get => _timeframe; set { _timeframe = value; OnPropertyChanged(); } }
        public string Params { get => _params; set { _params = value; OnPropertyChanged(); } }
        public string EntryPrice { get => _entryPrice; set { _entryPrice = value; OnPropertyChanged(); } }
        public string CurrentPrice { get => _currentPrice; set { _currentPrice = value; OnPropertyChanged(); } }
        public string Mode { get => _mode; set { _mode = value; OnPropertyChanged(); } }

        public static ActiveMonitorViewModel FromMonitor(SignalMonitor monitor)
        {
            // Only parameter values are shown, joined with commas and without their names. A null
            // or empty parameter set shows -.
            var paramsStr = monitor.Config.AlgoSetupParameters != null && monitor.Config.AlgoSetupParameters.Count > 0
                ? string.Join(", ", monitor.Config.AlgoSetupParameters.Values)
                : "-";

            // Zero or negative prices and an unset LastSignalTime show -. Prices use two decimals
            // and times use HH:mm:ss. Mode is Alert when the config's API token is null, empty or
            // whitespace, and Armed otherwise.
            return new ActiveMonitorViewModel
            {
                ChartId = monitor.ChartId,
                Indicator = monitor.Config.IndicatorName,
                Method = monitor.Config.MethodName,
                Symbol = monitor.Config.Symbol,
                Timeframe = FormatTimeframe(monitor.Config.Compression, monitor.Config.DataSource),
                Params = paramsStr,
                Direction = monitor.CurrentTrendDirection,
                State = monitor.CurrentState.ToString(),
                EntryPrice = monitor.EntryPrice > 0 ? monitor.EntryPrice.ToString("F2") : "-",
                CurrentPrice = monitor.CurrentPrice > 0 ? monitor.CurrentPrice.ToString("F2") : "-",
                LastSignal = monitor.LastSignalAction ?? "-",
                LastSignalTime = monitor.LastSignalTime != default ? monitor.LastSignalTime.ToString("HH:mm:ss") : "-",
                ArmedSince = monitor.Config.ArmedAt.ToString("HH:mm:ss"),
                Mode = string.IsNullOrWhiteSpace(monitor.Config.ApiToken) ? "Alert" : "Armed"
            };
        }

        /// <summary>
        /// The named Compression constants are checked before the positive-minutes rule, so a
        /// positive constant still shows its name. A positive value that matches none of them shows
        /// as minutes, such as 15m. The rest fall back to the data source, matched
        /// case-insensitively, with - for null or unknown sources.
        /// </summary>
        private static string FormatTimeframe(int compression, string dataSource)
        {
            if (compression == Compression.Daily) return "Daily";
            if (compression == Compression.Weekly) return "Weekly";
            if (compression == Compression.Monthly) return "Monthly";
            if (compression > 0) return $"{compression}m";

            return dataSource?.ToLower() switch
            {
                "web5m" => "5m",
                "web30m" => "30m",
                "webeod" => "Daily",
                _ => "-"
            };
        }

        /// <summary>
        /// Raised by every property setter, even when the value is unchanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters pass no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
