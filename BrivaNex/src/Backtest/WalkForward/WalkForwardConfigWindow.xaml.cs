/*
 * Holds one strategy parameter as the user edits it: its name, label, original definition and the
 * text typed for it.
 */
using Microsoft.Win32;
using BrivaNex.Backtest.WFO;
using System.ComponentModel;
using System.Windows;
using System.IO.Compression;
using SciChart.Charting.Model;
using SciChart.Charting.Model.DataSeries;

namespace BrivaNex.Backtest.WalkForward
{
    public class ParameterInput : INotifyPropertyChanged
    {
        private string _value;
        public string Name { get; set; }
        public string Label { get; set; }
        public ParameterDefinition Definition { get; set; }  // Original definition

        /// <summary>
        /// Every assignment raises PropertyChanged for Value, even when the text is unchanged, so
        /// bound controls refresh.
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

}
