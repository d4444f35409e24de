/*
 * Printer profile dialog that the view model closes through an event carrying the dialog result;
 * the handler is detached once the window closes.
 */
using System;
using System.Windows;
using CollageToPDF.UI.ViewModels;

namespace CollageToPDF.UI.Views;

public partial class PrinterProfileDialog : Window
{
    private readonly PrinterProfileDialogViewModel _viewModel;

    public PrinterProfileDialog(PrinterProfileDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(bool? dialogResult)
    {
        // A null result closes the dialog without reporting true or false.
        DialogResult = dialogResult;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _viewModel.RequestClose -= OnRequestClose;
    }
}
