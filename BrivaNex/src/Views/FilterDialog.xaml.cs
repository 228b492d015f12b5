using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace BrivaNex.Views
{
    /// <summary>
    /// Advanced filters for a scan result table: rules of column, operator and value, joined by
    /// AND/OR in order. Apply closes with FiltersApplied set and FilterRules holding the
    /// complete rules (no rules: the caller clears the filter).
    /// </summary>
    public partial class FilterDialog : Window
    {
        public class FilterRule
        {
            public string Logic { get; set; } = "AND";
            public string ColumnName { get; set; }
            public string Operator { get; set; } = ">";
            public string Value { get; set; } = "";
        }

        public ObservableCollection<FilterRule> Rules { get; } = new ObservableCollection<FilterRule>();
        public List<FilterRule> FilterRules { get; private set; } = new List<FilterRule>();
        public bool FiltersApplied { get; private set; }

        public List<string> ColumnNames { get; }
        public List<string> Operators { get; } = new List<string> { ">", ">=", "<", "<=", "=", "<>", "Contains" };
        public List<string> LogicOptions { get; } = new List<string> { "AND", "OR" };

        public FilterDialog(DataTable table)
        {
            ColumnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            InitializeComponent();
            Rules.Add(new FilterRule { ColumnName = ColumnNames.FirstOrDefault() });
        }

        private void AddRuleButton_Click(object sender, RoutedEventArgs e) =>
            Rules.Add(new FilterRule { ColumnName = ColumnNames.FirstOrDefault() });

        private void ClearButton_Click(object sender, RoutedEventArgs e) => Rules.Clear();

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            FilterRules = Rules.Where(r => !string.IsNullOrEmpty(r.ColumnName) && !string.IsNullOrWhiteSpace(r.Value)).ToList();
            FiltersApplied = true;
            DialogResult = true;
        }

        /// <summary>
        /// DataView.RowFilter expression for the rules, e.g. "[RSI] > 70 AND [Symbol] LIKE '%BANK%'".
        /// A value that parses as a number is compared as a number, anything else as quoted text.
        /// The first rule's Logic is not used.
        /// </summary>
        public static string BuildFilterExpression(List<FilterRule> rules)
        {
            var sb = new StringBuilder();
            foreach (var rule in rules)
            {
                string column = "[" + rule.ColumnName.Replace("\\", "\\\\").Replace("]", "\\]") + "]";
                string text = rule.Value.Trim().Replace("'", "''");
                string condition;
                if (rule.Operator == "Contains")
                    condition = $"{column} LIKE '%{Regex.Replace(text, @"[*%\[\]]", "[$0]")}%'";
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    condition = $"{column} {rule.Operator} {number.ToString(CultureInfo.InvariantCulture)}";
                else
                    condition = $"{column} {rule.Operator} '{text}'";

                if (sb.Length > 0)
                    sb.Append($" {rule.Logic} ");
                sb.Append(condition);
            }
            return sb.ToString();
        }
    }
}
