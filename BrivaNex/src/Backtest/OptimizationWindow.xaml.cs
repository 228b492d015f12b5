/*
 * Dialog that builds one editable grid row per strategy parameter and lets the user pick and tune
 * parameters to optimize. Each row takes min, max and step from the parameter's suggested range
 * when it has one, or else derives them from its default value by type. Cell edits are pushed into
 * the row objects as each edit ends and again when OK is pressed. OK then rebuilds Ranges from the
 * grid items, so callers read Ranges or SelectedParameters after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Interaction logic for OptimizationWindow.xaml
    /// </summary>
    public partial class OptimizationWindow : Window
    {
        /// <summary>
        /// One grid row. Source and ParameterType are computed from the flags. The row raises no
        /// change notifications, so edits made in code show only after RefreshRangesGrid.
        /// </summary>
        public class RangeEntry
        {
            public string ParameterName { get; set; } = string.Empty;
            public double Min { get; set; }
            public double Max { get; set; }
            public double Step { get; set; }
            public bool HasSuggestedRange { get; set; }
            public string Source => HasSuggestedRange ? "Suggested" : "Default";
            public bool IsSelected { get; set; } = false;
            public bool IsNumeric { get; set; } = true;

            public double DefaultValue { get; set; }
            public string ParameterType => IsNumeric ? "Numeric" : "String/Time";
        }

        /// <summary>
        /// Builds a new filtered list on every access, so it reflects IsSelected at the moment it
        /// is read.
        /// </summary>
        public List<RangeEntry> SelectedParameters =>
        Ranges.Where(r => r.IsSelected).ToList();

        public List<RangeEntry> UnselectedParameters =>
            Ranges.Where(r => !r.IsSelected).ToList();

        public List<RangeEntry> Ranges { get; private set; } = new List<RangeEntry>();

        public OptimizationWindow(IEnumerable<StrategyParameter> parameters)
        {
            InitializeComponent();

            // A null OptimizationRange sends min, max and step all to the type-based defaults and
            // marks the row "Default". Every row starts unselected.
            var rangeEntries = parameters.Select(p => new RangeEntry
            {
                ParameterName = p.Name,
                Min = p.OptimizationRange?.Min ?? GetDefaultMin(p),
                Max = p.OptimizationRange?.Max ?? GetDefaultMax(p),
                Step = p.OptimizationRange?.Step ?? GetDefaultStep(p),
                HasSuggestedRange = p.OptimizationRange != null,
                IsSelected = false,
                DefaultValue = SafeConvertToDouble(p.DefaultValue),
                IsNumeric = IsNumericParameter(p)
            }).ToList();

            Ranges = rangeEntries;
            RangesGrid.ItemsSource = rangeEntries;
        }

        /// <summary>
        /// Gives half the default value, floored at zero. An integer default of 15 gives 7.5,
        /// because the halving is done on a double and is not rounded. Non-numeric and boolean
        /// parameters start at 0.
        /// </summary>
        private double GetDefaultMin(StrategyParameter parameter)
        {
            if (!IsNumericParameter(parameter))
                return 0;

            switch (parameter.Type)
            {
                case ParameterType.Integer:
                    return Math.Max(0, SafeConvertToDouble(parameter.DefaultValue) / 2);
                case ParameterType.Double:
                    return Math.Max(0, SafeConvertToDouble(parameter.DefaultValue) * 0.5);
                case ParameterType.Boolean:
                    return 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Doubles integers and multiplies doubles by 1.5. Defaults of 15 and 2.0 give 30 and 3.0,
        /// and a boolean gets 1, which spans both of its states.
        /// </summary>
        private double GetDefaultMax(StrategyParameter parameter)
        {
            if (!IsNumericParameter(parameter))
                return 0;

            switch (parameter.Type)
            {
                case ParameterType.Integer:
                    return SafeConvertToDouble(parameter.DefaultValue) * 2;
                case ParameterType.Double:
                    return SafeConvertToDouble(parameter.DefaultValue) * 1.5;
                case ParameterType.Boolean:
                    return 1;
                default:
                    return 100;
            }
        }

        private double GetDefaultStep(StrategyParameter parameter)
        {
            if (!IsNumericParameter(parameter))
                return 1;

            switch (parameter.Type)
            {
                case ParameterType.Integer:
                    return 1;
                case ParameterType.Double:
                    var defaultValue = SafeConvertToDouble(parameter.DefaultValue);
                    // A default of 0.5 gives 0.1, 25 gives 2.5, and 5 gives max(1, 0.5) = 1.
                    return defaultValue < 1 ? 0.1 : Math.Max(1, defaultValue / 10);
                case ParameterType.Boolean:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Clearing focus first ends any open editor, so the commit that follows has a value to
        /// push and the rebuilt list holds the typed numbers.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Force focus elsewhere to commit any in-progress edits
            Keyboard.ClearFocus();

            // Also force WPF to commit cell edits
            RangesGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            // Explicitly pull edited values from the binding list
            Ranges = RangesGrid.Items.Cast<RangeEntry>().ToList();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // Commit the edit when user finishes editing a cell
        private void RangesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit, such as Escape, returns here so the row keeps its old value.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // Only text editors are pushed explicitly, and other editor types rely on their own
            // bindings.
            if (e.EditingElement is TextBox textBox)
            {
                var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                bindingExpression?.UpdateSource();
            }
        }

        private void RangesGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            // Committing whenever the current cell moves stores a value as soon as the user leaves
            // its cell.
            RangesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        }

        private bool IsNumericParameter(StrategyParameter parameter)
        {
            // Booleans count as numeric, so they get a 0 to 1 range with step 1 and not the
            // non-numeric 0, 0, 1.
            return parameter.Type == ParameterType.Integer ||
                   parameter.Type == ParameterType.Double ||
                   parameter.Type == ParameterType.Boolean;
        }

        private double SafeConvertToDouble(object value)
        {
            if (value == null)
                return 0;

            // The value's text is parsed with the current culture. Null or unparsable text gives
            // 0, so "1.5" yields 1.5 and "abc" yields 0.
            if (double.TryParse(value.ToString(), out double result))
                return result;

            return 0;
        }

        public void RefreshRangesGrid()
        {
            // Re-reads every row from the bound list, which is needed after changing RangeEntry
            // properties in code.
            RangesGrid.Items.Refresh();
        }
    }
}
