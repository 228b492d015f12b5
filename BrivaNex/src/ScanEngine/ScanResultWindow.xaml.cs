/*
 * A detached WPF window that shows one ScanSession live: its status, its progress and its result
 * grid. It subscribes to the session's PropertyChanged and moves each update onto the UI thread.
 * When Results is replaced, the grid columns are rebuilt so that "_Background" helper columns can
 * color their partner cells. Closing the window while the scan is running asks whether to cancel
 * the scan. The owner hears about a reattach request or a double-clicked symbol through events,
 * and the visible columns can be exported to CSV.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Models;
using BrivaNex.ViewModels;
using System.Collections.Generic;

namespace BrivaNex.ScanEngine
{
    public partial class ScanResultWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; all display methods read from it.
        /// </summary>
        public ScanSession Session { get; private set; }
        /// <summary>
        /// Raised with the session just before the window closes itself through the reattach
        /// button.
        /// </summary>
        public event EventHandler<ScanSession> ReattachRequested;
        /// <summary>
        /// Carries the Symbol cell of the double-clicked row, and only when that cell is non-empty.
        /// </summary>
        public event EventHandler<string> SymbolDoubleClicked;

        /// <summary>
        /// Starts true and is set false only when a close actually goes ahead.
        /// </summary>
        public bool IsDetached { get; set; } = true;

        public ScanResultWindow(ScanSession session)
        {
            // Must come first, because InitializeWindow writes to the named controls that this
            // call creates.
            InitializeComponent();
            Session = session;
            InitializeWindow();
            SetupEventHandlers();
        }

        private void InitializeWindow()
        {
            Title = $"Scan Results - {Session.Name}";
            ScanNameText.Text = Session.Name;
            UpdateScanDetails();
            UpdateResults();
            UpdateProgress();
        }

        private void SetupEventHandlers()
        {
            // Dispatcher.Invoke runs the handler on the UI thread and waits for it, so the session
            // can raise changes from any thread.
            Session.PropertyChanged += (s, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // ProgressPercentage and LastRefreshTime notifications are not handled here;
                    // progress is redrawn from the ProcessedSymbols notification that
                    // UpdateProgress raises at the same time.
                    if (e.PropertyName == nameof(ScanSession.Status) || 
                        e.PropertyName == nameof(ScanSession.ProcessedSymbols))
                    {
                        UpdateProgress();
                        UpdateScanDetails();
                    }
                    else if (e.PropertyName == nameof(ScanSession.Results))
                    {
                        UpdateResults();
                    }
                });
            };

            Closing += (s, e) =>
            {
                // Only a running session triggers the prompt; any other status closes straight
                // away.
                if (Session.Status == ScanStatus.Running)
                {
                    var result = MessageBox.Show(
                        "This scan is still running. Do you want to cancel it?",
                        "Scan Running",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        Session.Cancel();
                    }
                    else
                    {
                        // Keeps the window open, and the return leaves IsDetached unchanged.
                        e.Cancel = true;
                        return;
                    }
                }
                
                IsDetached = false;
            };
        }

        private void UpdateScanDetails()
        {
            // For example, a running session shows "Status: Running | Progress: 12/50 symbols |
            // Elapsed: 01:05".
            var details = $"Status: {Session.Status}";
            
            if (Session.Status == ScanStatus.Running)
            {
                details += $" | Progress: {Session.ProcessedSymbols}/{Session.SymbolCount} symbols";
                if (Session.Duration.HasValue)
                {
                    // The backslash escapes the colon in the TimeSpan format; mm holds only
                    // minutes 0 to 59, so hours are not shown.
                    details += $" | Elapsed: {Session.Duration.Value:mm\\:ss}";
                }
            }
            else if (Session.Status == ScanStatus.Completed)
            {
                // A completed session with no start time shows the status alone, without the
                // result count.
                if (Session.Duration.HasValue)
                {
                    details += $" | Completed in {Session.Duration.Value:mm\\:ss}";
                    details += $" | Results: {Session.Results?.Rows.Count ?? 0} symbols";
                }
            }
            else if (Session.Status == ScanStatus.Failed)
            {
                details += $" | Error: {Session.ErrorMessage}";
            }
            
            ScanDetailsText.Text = details;
        }

        private void UpdateResults()
        {
            if (Session.Results != null)
            {
                // Columns are rebuilt on every replacement of Results, because a new table may
                // have a different set of columns.
                BuildStyledColumns(Session.Results);
                ResultsDataGrid.ItemsSource = Session.Results.DefaultView;
            }
        }
        
        private void BuildStyledColumns(DataTable scanResults)
        {
            ResultsDataGrid.Columns.Clear();

            foreach (DataColumn column in scanResults.Columns)
            {
                // Helper columns are never shown; an "X_Background" column only supplies the cell
                // color for column X.
                if (column.ColumnName.EndsWith("_Color") || column.ColumnName.EndsWith("_Background"))
                    continue;

                var baseName = column.ColumnName;
                var backgroundColumn = baseName + "_Background";

                var dgColumn = new DataGridTextColumn
                {
                    Header = baseName,
                    Binding = new System.Windows.Data.Binding(baseName)
                    {
                        Mode = System.Windows.Data.BindingMode.OneWay
                    },
                    IsReadOnly = true,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                    CanUserSort = true,
                    SortMemberPath = baseName
                };

                // Only columns that have a background partner get a custom cell style; all others
                // keep the grid's default look.
                if (scanResults.Columns.Contains(backgroundColumn))
                {
                    var style = new System.Windows.Style(typeof(DataGridCell));

                    // StringToBrushConverter turns each row's background string into the brush for
                    // that cell.
                    var bgBinding = new System.Windows.Data.Binding(backgroundColumn)
                    {
                        Converter = new WatchlistWindow.StringToBrushConverter(),
                        Mode = System.Windows.Data.BindingMode.OneWay
                    };
                    style.Setters.Add(new Setter(
                        Control.BackgroundProperty,
                        bgBinding));
                    style.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.Black));

                    // While a cell is selected, this trigger's setters take precedence over the
                    // bound background, giving a blue at alpha 100 of 255 over black text.
                    var trigger = new Trigger
                    {
                        Property = DataGridCell.IsSelectedProperty,
                        Value = true
                    };
                    trigger.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.Black));
                    // Custom selection background (light blue with transparency)
                    trigger.Setters.Add(new Setter(Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(100, 0, 120, 215))));
                    style.Triggers.Add(trigger);

                    dgColumn.CellStyle = style;
                }

                ResultsDataGrid.Columns.Add(dgColumn);
            }
        }

        private void UpdateProgress()
        {
            if (Session.Status == ScanStatus.Running)
            {
                ProgressBar.Visibility = Visibility.Visible;
                // ProgressPercentage runs from 0 to 100; 12 of 50 processed gives 24.
                ProgressBar.Value = Session.ProgressPercentage;
                ProgressText.Text = $"{Session.ProcessedSymbols}/{Session.SymbolCount}";
                StatusText.Text = "Scanning...";
                CancelScanButton.IsEnabled = true;
            }
            else
            {
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressText.Text = "";
                CancelScanButton.IsEnabled = false;
                
                // Pending and any other status not listed fall through to "Ready".
                switch (Session.Status)
                {
                    case ScanStatus.Completed:
                        StatusText.Text = $"Completed - {Session.Results?.Rows.Count ?? 0} results";
                        break;
                    case ScanStatus.Cancelled:
                        StatusText.Text = "Cancelled";
                        break;
                    case ScanStatus.Failed:
                        StatusText.Text = "Failed";
                        break;
                    default:
                        StatusText.Text = "Ready";
                        break;
                }
            }
        }

        private void ReattachButton_Click(object sender, RoutedEventArgs e)
        {
            // Raised before Close so the owner gets the session while the window is still open;
            // Close then runs the Closing handler, which still prompts if the scan is running.
            ReattachRequested?.Invoke(this, Session);
            Close();
        }

        private void CancelScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the scan is running; answering No leaves it running.
            if (Session.Status == ScanStatus.Running)
            {
                var result = MessageBox.Show(
                    "Are you sure you want to cancel this scan?",
                    "Cancel Scan",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    Session.Cancel();
                }
            }
        }

        private void ResultsDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ResultsDataGrid.SelectedItem is DataRowView row)
            {
                // Expects a "Symbol" column in the results.
                var symbol = row["Symbol"]?.ToString();
                if (!string.IsNullOrEmpty(symbol))
                {
                    SymbolDoubleClicked?.Invoke(this, symbol);
                }
            }
        }

        private void SaveToCsv_Click(object sender, RoutedEventArgs e)
        {
            // An empty or null table shows a message and never opens the dialog.
            if (Session.Results == null || Session.Results.Rows.Count == 0)
            {
                MessageBox.Show("No results to export.", "Save to CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Built from the session name and the local time in yyyyMMdd_HHmmss form; the dialog's
            // filter supplies the .csv extension.
            string defaultFileName = $"{Session.Name}_{DateTime.Now:yyyyMMdd_HHmmss}";
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = defaultFileName,
                Title = "Save Scan Results"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            try
            {
                // Uses the same helper-column filter as the grid, so the file matches the visible
                // columns.
                var columns = new List<DataColumn>();
                foreach (DataColumn col in Session.Results.Columns)
                {
                    if (col.ColumnName.EndsWith("_Background") || col.ColumnName.EndsWith("_Color"))
                        continue;
                    columns.Add(col);
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine(string.Join(",", columns.ConvertAll(c => EscapeCsvField(c.ColumnName))));

                // Rows are written in DefaultView order, so any sort or filter set on that view
                // also applies to the file.
                foreach (DataRowView drv in Session.Results.DefaultView)
                {
                    // Null values are written as empty fields.
                    var values = columns.ConvertAll(c => EscapeCsvField(drv[c.ColumnName]?.ToString() ?? ""));
                    sb.AppendLine(string.Join(",", values));
                }

                System.IO.File.WriteAllText(saveDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                StatusText.Text = $"Saved to {System.IO.Path.GetFileName(saveDialog.FileName)}";
            }
            catch (Exception ex)
            {
                // Any failure while writing is shown in a message box, and StatusText is left
                // unchanged.
                MessageBox.Show($"Error saving CSV: {ex.Message}", "Save to CSV", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A field holding a comma, a quote or a newline is wrapped in quotes with inner quotes
        /// doubled; for example a,"b becomes "a,""b".
        /// </summary>
        private static string EscapeCsvField(string field)
        {
            if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }
    }
}
