using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace BrivaNex.StrategySelector
{
    /// <summary>
    /// Represents a trading strategy
    /// </summary>
    public class TradingStrategy : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter below raises PropertyChanged, even when the value is unchanged, so bound
        /// list cells update in place without reloading the list.
        /// </summary>
        private string _name;
        private string _category;
        private string _description;
        /// <summary>
        /// WinRate and MaxDrawdown hold percent values, not fractions: 62.5 is shown as "62.5"
        /// under a "%" column header.
        /// </summary>
        private double _winRate;
        private double _profitFactor;
        private double _maxDrawdown;
        private bool _isFavorite;
        /// <summary>
        /// This is local time, since the recent filter compares it with DateTime.Now.
        /// </summary>
        private DateTime _lastUsed;

        /// <summary>
        /// Gets or sets the strategy name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets or sets the strategy category
        /// </summary>
        public string Category
        {
            get { return _category; }
            set
            {
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        /// <summary>
        /// Gets or sets the strategy description
        /// </summary>
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// Gets or sets the historical win rate
        /// </summary>
        public double WinRate
        {
            get { return _winRate; }
            set
            {
                _winRate = value;
                OnPropertyChanged(nameof(WinRate));
            }
        }

        /// <summary>
        /// Gets or sets the profit factor
        /// </summary>
        public double ProfitFactor
        {
            get { return _profitFactor; }
            set
            {
                _profitFactor = value;
                OnPropertyChanged(nameof(ProfitFactor));
            }
        }

        /// <summary>
        /// Gets or sets the maximum drawdown percentage
        /// </summary>
        public double MaxDrawdown
        {
            get { return _maxDrawdown; }
            set
            {
                _maxDrawdown = value;
                OnPropertyChanged(nameof(MaxDrawdown));
            }
        }

        /// <summary>
        /// Gets or sets whether this is a favorite strategy
        /// </summary>
        public bool IsFavorite
        {
            get { return _isFavorite; }
            set
            {
                _isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
                // FavoriteSymbol is derived from IsFavorite and has no setter of its own, so its
                // change must be raised here or the star would not redraw.
                OnPropertyChanged(nameof(FavoriteSymbol));
            }
        }

        /// <summary>
        /// Gets the favorite symbol based on favorite status
        /// </summary>
        public string FavoriteSymbol
        {
            get { return IsFavorite ? "★" : "☆"; }
        }

        /// <summary>
        /// Gets or sets the last time the strategy was used
        /// </summary>
        public DateTime LastUsed
        {
            get { return _lastUsed; }
            set
            {
                _lastUsed = value;
                OnPropertyChanged(nameof(LastUsed));
            }
        }

        /// <summary>
        /// Event raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Method to raise the PropertyChanged event
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Converter to color favorite stars
    /// </summary>
    public class FavoriteColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects a bool from the IsFavorite binding; null or any other type throws on the
            // cast.
            bool isFavorite = (bool)value;
            return isFavorite ? Brushes.Gold : Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only used for a one-way binding to Foreground, so converting back is not supported.
            throw new NotSupportedException();
        }
    }
}
