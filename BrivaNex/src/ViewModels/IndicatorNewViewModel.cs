/*
 * Exposes lists of indicator and overlay names for data binding, each headed by a "Select…" prompt
 * entry, and tracks the chosen indicator with change notification. The constructor creates the
 * manager, fills both lists from IndicatorDefinitions and then clears the initializing flag.
 * SelectedIndicator starts on the prompt entry.
 */
using BrivaNex.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SciChart.Charting.Model.DataSeries;


using System.Windows.Controls;

namespace BrivaNex.ViewModels
{
    public class IndicatorNewViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _selectedIndicator;
        private readonly IndicatorNewManager _indicatorManager;

        public IndicatorNewManager IndicatorManager => _indicatorManager;

        public ObservableCollection<string> Indicators { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableOverlays { get; } = new ObservableCollection<string>();

        public IndicatorNewViewModel()
        {
            _indicatorManager = new IndicatorNewManager();
            LoadIndicators();
            LoadOverlays();
            _isInitializing = false;
        }

        private void LoadIndicators()
        {
            Indicators.Clear();
            // The prompt is added first so it sits at index 0, and it is selected at the end of
            // this method, so a bound selector shows the prompt rather than a real indicator.
            Indicators.Add("Select an Indicator");
            foreach (var indicator in IndicatorDefinitions.GetAvailableIndicators())
            {
                Indicators.Add(indicator);
            }

            // Setting the field directly raises no PropertyChanged during construction.
            _selectedIndicator = "Select an Indicator";
        }

        private void LoadOverlays()
        {
            AvailableOverlays.Clear();
            AvailableOverlays.Add("Select an Overlay");
            foreach (var overlay in IndicatorDefinitions.GetAvailableOverlays())
            {
                AvailableOverlays.Add(overlay);
            }
        }

        public string SelectedIndicator
        {
            get => _selectedIndicator;
            set
            {
                // Assigning the current value again raises no event, so listeners hear only real
                // changes.
                if (_selectedIndicator != value)
                {
                    _selectedIndicator = value;
                    OnPropertyChanged(nameof(SelectedIndicator));
                }
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this is true while the lists load
        /// and false once construction ends.
        /// </summary>
        private bool _isInitializing = true;
    }
}
