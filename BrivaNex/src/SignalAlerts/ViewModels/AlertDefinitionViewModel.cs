/*
 * Turns a stored AlertDefinition into a row for the alert list and checks whether its indicator
 * and method can still be used. FromDefinition builds every display field once and keeps the
 * definition in Source. Only IsArmed raises change notifications, so setting any other property
 * later does not refresh bound views.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.AlgoSetup;
using BrivaNex.Common;

namespace BrivaNex.SignalAlerts.ViewModels
{
    public class AlertDefinitionViewModel : INotifyPropertyChanged
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Indicator { get; set; }
        public string Method { get; set; }
        public string Symbol { get; set; }
        public string ParamsSummary { get; set; }
        public string Direction { get; set; }
        public int Quantity { get; set; }
        public double SQN { get; set; }
        public string Timeframe { get; set; }
        public string LastRefreshed { get; set; }
        public bool IsStale { get; set; }
        public string StaleReason { get; set; }
        /// <summary>
        /// Stale rows show a warning sign before the indicator name.
        /// </summary>
        public string IndicatorDisplay => IsStale ? $"⚠ {Indicator}" : Indicator;
        private bool _isArmed;
        public bool IsArmed
        {
            get => _isArmed;
            // Setting the same value raises nothing. A change notifies both IsArmed and
            // ArmButtonText, because the button text is derived from it.
            set { if (_isArmed != value) { _isArmed = value; OnPropertyChanged(); OnPropertyChanged(nameof(ArmButtonText)); } }
        }
        public string ArmButtonText => IsArmed ? "Disarm" : "Arm";
        public AlertDefinition Source { get; set; }

        public static AlertDefinitionViewModel FromDefinition(AlertDefinition def)
        {
            // Parameters are shown as key=value pairs joined by commas, so {Length: 14, Fast: 3}
            // gives "Length=14, Fast=3". A null or empty set gives -.
            var paramsSummary = def.Parameters != null && def.Parameters.Count > 0
                ? string.Join(", ", def.Parameters.Select(p => $"{p.Key}={p.Value}"))
                : "-";

            // Detect stale alerts — indicator or method no longer available
            var indicatorName = def.IndicatorName ?? "";

            // An empty indicator name is never treated as missing. A named one is missing only
            // when neither the indicator registry nor the overlay registry knows it.
            var isIndicatorMissing = !string.IsNullOrEmpty(indicatorName)
                && IndicatorDefinitions.GetIndicator(indicatorName) == null
                && IndicatorDefinitions.GetOverlay(indicatorName) == null;

            // A method counts as missing whenever no fresh rule can be created for its name.
            var isMethodMissing = SignalMonitor.CreateFreshRule(def.MethodName, false) == null;

            string staleReason = null;
            // The combined message takes precedence, and each single-cause message is used only
            // when the other check passed. A null reason means the row is not stale.
            if (isIndicatorMissing && isMethodMissing)
                staleReason = $"Indicator '{indicatorName}' and method '{def.MethodName}' are no longer available.";
            else if (isIndicatorMissing)
                staleReason = $"Indicator '{indicatorName}' is no longer registered (renamed or removed).";
            else if (isMethodMissing)
                staleReason = $"Method '{def.MethodName}' is not supported for live monitoring.";

            // Null text fields become empty strings, and an unset LastRefreshed shows Never.
            return new AlertDefinitionViewModel
            {
                Id = def.Id,
                Name = def.Name ?? "",
                Indicator = indicatorName,
                Method = def.MethodName ?? "",
                Symbol = def.Symbol ?? "",
                Timeframe = FormatTimeframe(def.Compression, def.DataSource),
                ParamsSummary = paramsSummary,
                Direction = def.Direction.ToString(),
                Quantity = def.Quantity,
                SQN = def.LastKnownSQN,
                LastRefreshed = def.LastRefreshed?.ToString("yyyy-MM-dd HH:mm") ?? "Never",
                IsStale = staleReason != null,
                StaleReason = staleReason,
                Source = def
            };
        }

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

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
