/*
 * Progress dialog showing a percentage and a status message.
 */
using System.Windows;

namespace BrivaNex.Backtest
{
    public partial class OptimizationProgressWindow : Window
    {
        public OptimizationProgressWindow()
        {
            InitializeComponent();
        }

        public void Update(int percent, string message)
        {
            // Dispatcher.Invoke runs the update on the window's UI thread and blocks the calling
            // thread until the controls are set.
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = percent;
                StatusText.Text = message;
            });
        }
    }
}
