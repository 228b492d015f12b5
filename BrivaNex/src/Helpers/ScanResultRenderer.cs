/*
 * Shows a DataTable in a DataGrid, either rebuilding one text column per table column or only
 * swapping in the new rows.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.Helpers
{
    public static class ScanResultRenderer
    {
        public static void ApplyResultsToGrid(DataTable results, DataGrid targetGrid, bool onlyUpdateChangedRows = false)
        {
            if (results == null || targetGrid == null) return;

            // With auto-generation off, only the columns built here are shown. An update that
            // keeps the old columns therefore needs a table with the same column names as the last
            // full refresh.
            targetGrid.AutoGenerateColumns = false;
            
            // A full refresh clears the old columns and binds each new column by its name to the
            // rows of the table's DefaultView.
            if (!onlyUpdateChangedRows)
            {
                // 全量刷新
                targetGrid.Columns.Clear();
                targetGrid.ItemsSource = null;

                // 动态创建列
                foreach (DataColumn column in results.Columns)
                {
                    var col = new DataGridTextColumn 
                    {
                        Header = column.ColumnName,
                        Binding = new System.Windows.Data.Binding(column.ColumnName)
                    };
                    targetGrid.Columns.Add(col);
                }
                targetGrid.ItemsSource = results.DefaultView;
            }
            else
            {
                // 增量更新
                targetGrid.ItemsSource = results.DefaultView;
            }
        }
    }
}
