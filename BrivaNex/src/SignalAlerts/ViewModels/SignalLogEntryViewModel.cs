/*
 * Converts one logged signal into read-only display text for the log view, formatting the
 * timestamp to the second.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrivaNex.SignalAlerts.Services;

namespace BrivaNex.SignalAlerts.ViewModels
{
    public class SignalLogEntryViewModel : INotifyPropertyChanged
    {
        public string Time { get; set; }
        public string Indicator { get; set; }
        public string Method { get; set; }
        public string Symbol { get; set; }
        public string Action { get; set; }
        public int Quantity { get; set; }
        public string StateTransition { get; set; }
        public string BrokerResponse { get; set; }
        public bool Success { get; set; }
        public string SuccessIcon => Success ? "✓" : "✗";

        public static SignalLogEntryViewModel FromEntry(SignalLogEntry entry)
        {
            // Null text fields become empty strings. The two position fields are joined with an
            // arrow, and a null side is left blank, so a before value of X with no after value
            // gives "X → ".
            return new SignalLogEntryViewModel
            {
                Time = entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                Indicator = entry.IndicatorName ?? "",
                Method = entry.MethodName ?? "",
                Symbol = entry.Symbol ?? "",
                Action = entry.Action ?? "",
                Quantity = entry.Quantity,
                StateTransition = entry.PositionBefore + " → " + entry.PositionAfter,
                BrokerResponse = entry.BrokerResponse ?? "",
                Success = entry.Success
            };
        }

        /// <summary>
        /// Nothing in this class raises it, because the property setters do not notify.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
