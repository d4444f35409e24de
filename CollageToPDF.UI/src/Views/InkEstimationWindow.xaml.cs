/*
 * Code-behind for an ink estimation dialog: a printer selection change asks the view model to
 * refresh its delete button state, and the view model's close request ends the dialog.
 */
using System;
using System.Windows;
using CollageToPDF.UI.ViewModels;

namespace CollageToPDF.UI.Views;

public partial class InkEstimationWindow : Window
{
    private readonly InkEstimationViewModel _viewModel;

    public InkEstimationWindow(InkEstimationViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.RequestClose += OnRequestClose;
    }

    private void PrinterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is InkEstimationViewModel viewModel)
        {
            viewModel.RaiseDeleteButtonUpdate();
        }
    }

    private void OnRequestClose()
    {
        // Always reports success; setting DialogResult needs the window to have been opened with
        // ShowDialog.
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _viewModel.RequestClose -= OnRequestClose;
    }
}
