/*
 * Shows Items in a single-select list with the first entry preselected. OK or a double-click sets
 * DialogResult true; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex
{
    public class SelectionDialog : Window
    {
        private ListBox itemsListBox;
        
        public object SelectedItem { get; private set; }
        public List<string> Items { get; set; }

        public SelectionDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Title = "Select Item";
            Width = 300;
            Height = 350;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            Grid mainGrid = new Grid();
            mainGrid.Margin = new Thickness(10);
            
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            
            itemsListBox = new ListBox();
            itemsListBox.Margin = new Thickness(0, 0, 0, 10);
            itemsListBox.SelectionMode = SelectionMode.Single;
            itemsListBox.MouseDoubleClick += (s, e) => { DialogResult = true; };
            Grid.SetRow(itemsListBox, 0);
            mainGrid.Children.Add(itemsListBox);
            
            StackPanel buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
            
            Button okButton = new Button();
            okButton.Content = "OK";
            okButton.Width = 75;
            okButton.Margin = new Thickness(0, 0, 10, 0);
            okButton.IsDefault = true;
            okButton.Click += (s, e) => { DialogResult = true; };
            
            Button cancelButton = new Button();
            cancelButton.Content = "Cancel";
            cancelButton.Width = 75;
            cancelButton.IsCancel = true;
            
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            Grid.SetRow(buttonPanel, 1);
            mainGrid.Children.Add(buttonPanel);
            
            Content = mainGrid;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            // Items is read once here, so it must be set before showing; later list changes are
            // not observed.
            if (Items != null)
            {
                itemsListBox.ItemsSource = Items;
                if (Items.Any())
                {
                    itemsListBox.SelectedIndex = 0;
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Runs on every close, Cancel included, so callers must check DialogResult before
            // using SelectedItem.
            SelectedItem = itemsListBox.SelectedItem;
            base.OnClosing(e);
        }
    }
}
