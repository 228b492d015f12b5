/*
 * Modal dialog that lets the user pick a default end date with a temporary or permanent flag, or
 * ask to clear that default, and reports the choice through three properties with private setters.
 * A caller checks DialogResult first, then ClearRequested to tell a clear from a set; after a
 * clear SelectedEndDate is null.
 */
using System;
using System.Windows;
using BrivaNex.Services;

namespace BrivaNex.RotationEngine.Views;

public partial class SetDefaultEndDateDialog : Window
{
    public DateTime? SelectedEndDate { get; private set; }
    public bool IsPermanent { get; private set; }
    public bool ClearRequested { get; private set; }

    public SetDefaultEndDateDialog()
    {
        InitializeComponent();
        // Preselects today; the overload runs this first and replaces the date only when a default
        // is passed in.
        dpDefaultEndDate.SelectedDate = DateTime.Today;
    }

    public SetDefaultEndDateDialog(DateTime? existingDefault, bool isPermanent) : this()
    {
        if (existingDefault.HasValue)
            dpDefaultEndDate.SelectedDate = existingDefault.Value;

        // Both radio buttons are set from the one flag, so exactly one of them shows the passed
        // state.
        rbTemporary.IsChecked = !isPermanent;
        rbPermanent.IsChecked = isPermanent;
    }

    private void SetDefault_Click(object sender, RoutedEventArgs e)
    {
        if (!dpDefaultEndDate.SelectedDate.HasValue)
        {
            MessageBox.Show("Please select a date.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectedEndDate = dpDefaultEndDate.SelectedDate.Value;
        IsPermanent = rbPermanent.IsChecked == true;
        ClearRequested = false;
        DialogResult = true;
        Close();
    }

    private void ClearDefault_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("Are you sure you want to clear the default End Date?", 
            "Confirm Clear", MessageBoxButton.YesNo, MessageBoxImage.Question);
        
        // Answering No leaves the dialog open and the properties unchanged.
        if (result == MessageBoxResult.Yes)
        {
            SelectedEndDate = null;
            // The radio state is still captured on a clear, so the caller gets the flag shown at
            // that moment.
            IsPermanent = rbPermanent.IsChecked == true;
            ClearRequested = true;
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
