using System;
using System.Windows;
using CollageToPDF.UI.ViewModels;

namespace CollageToPDF.UI.Views;

public partial class LicenseDialog : Window
{
    private readonly LicenseDialogViewModel _viewModel;

    /// <summary>
    /// Dialog over a LicenseDialogViewModel: true continues into the app and false exits.
    /// </summary>
    public LicenseDialog(LicenseDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(object? sender, bool? dialogResult)
    {
        // Setting DialogResult throws unless the dialog was opened with ShowDialog.
        DialogResult = dialogResult;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The handler is removed so the view model no longer calls into a closed window.
        _viewModel.RequestClose -= OnRequestClose;
    }
}
