/*
 * Defines a bindable row model for strategies with backtest statistics, and a modal dialog that
 * asks for a new session name. StrategySelectionItem raises PropertyChanged for every derived
 * statistic whenever its backtest result changes, so bound columns refresh together.
 * SaveSessionDialog checks the trimmed name against StrategySessionManager and returns the outcome
 * through SessionName and CustomDialogResult after it closes.
 */
using System;
using System.Text.Json;
using System.Windows;
using BrivaNex.Backtest;
using System.Linq;
using BrivaNex.StrategyManagement.Services;

namespace BrivaNex.StrategyManagement.Views
{
    // Helper class for strategy selection list display
    public class StrategySelectionItem : System.ComponentModel.INotifyPropertyChanged
    {
        public Guid StrategyId { get; set; }
        public string StrategyName { get; set; }
        public string Symbol { get; set; }
        public string Timeframe { get; set; }

        // Backtest data
        private BacktestResult? _backtestResult;
        /// <summary>
        /// Setting a different result notifies all eight dependents below, because the computed
        /// properties have no setters of their own and bindings would otherwise keep showing
        /// figures from the previous result.
        /// </summary>
        public BacktestResult? BacktestResult
        {
            get => _backtestResult;
            set
            {
                if (_backtestResult != value)
                {
                    _backtestResult = value;
                    OnPropertyChanged(nameof(BacktestResult));
                    OnPropertyChanged(nameof(HasBacktest));
                    OnPropertyChanged(nameof(HasBacktestDisplay));
                    OnPropertyChanged(nameof(TradeCount));
                    OnPropertyChanged(nameof(WinRate));
                    OnPropertyChanged(nameof(WinRateDisplay));
                    OnPropertyChanged(nameof(PLPerTrade));
                    OnPropertyChanged(nameof(PLPerTradeDisplay));
                }
            }
        }

        // UI properties
        private bool _isIncluded;
        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                if (_isIncluded != value)
                {
                    _isIncluded = value;
                    OnPropertyChanged(nameof(IsIncluded));
                }
            }
        }

        private int _quantity;
        /// <summary>
        /// Zero and negative values are ignored silently, so the field keeps its last positive
        /// value, and it stays 0 until one arrives.
        /// </summary>
        public int Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity != value && value > 0)
                {
                    _quantity = value;
                    OnPropertyChanged(nameof(Quantity));
                }
            }
        }

        // Computed properties
        public bool HasBacktest => BacktestResult != null && BacktestResult.SpotTrades.Any();
        /// <summary>
        /// HasBacktest needs at least one spot trade, not just a non-null result, so a result with
        /// no SpotTrades shows "No" even when TotalTrades is above zero.
        /// </summary>
        public string HasBacktestDisplay => HasBacktest ? "Yes" : "No";
        public int TradeCount => BacktestResult?.TotalTrades ?? 0;
        public double WinRate => BacktestResult?.WinRate ?? 0;
        public string WinRateDisplay => $"{WinRate:F1}%";
        /// <summary>
        /// Missing results and zero trades give 0 so there is no division by zero; TotalProfit 150
        /// over 4 trades gives 37.5, shown as +$37.50, while -20 over 1 trade shows as -$20.00.
        /// </summary>
        public double PLPerTrade => BacktestResult != null && BacktestResult.TotalTrades > 0
            ? BacktestResult.TotalProfit / BacktestResult.TotalTrades
            : 0;
        public string PLPerTradeDisplay => PLPerTrade >= 0 ? $"+${PLPerTrade:N2}" : $"-${Math.Abs(PLPerTrade):N2}";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public partial class SaveSessionDialog : Window
    {
        public string SessionName { get; private set; }
        /// <summary>
        /// The caller reads this after the window closes: true after a valid save, false on Cancel,
        /// and null if the window is closed any other way.
        /// </summary>
        public bool? CustomDialogResult { get; private set; }

        /// <summary>
        /// Selecting the default text before focusing lets typing replace the suggested name.
        /// </summary>
        public SaveSessionDialog(string defaultName = "")
        {
            InitializeComponent();
            SessionNameTextBox.Text = defaultName;
            SessionNameTextBox.SelectAll();
            SessionNameTextBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input trims to empty and is rejected; on either failed check the
            // message is shown, the dialog stays open and SessionName is not set.
            string name = SessionNameTextBox.Text.Trim();

            if (string.IsNullOrEmpty(name))
            {
                ValidationTextBlock.Text = "Please enter a session name.";
                return;
            }

            // Check if session already exists
            if (StrategySessionManager.Instance.SessionExists(name))
            {
                ValidationTextBlock.Text = "A session with this name already exists.";
                return;
            }

            SessionName = name;
            CustomDialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CustomDialogResult = false;
            this.Close();
        }
    }
}
