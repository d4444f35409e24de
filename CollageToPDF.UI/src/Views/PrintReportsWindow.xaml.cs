/*
 * Shows a print reports window whose bindings all resolve against the view model passed in as its
 * data context.
 */
using System.Windows;
using System.Windows.Controls;
using CollageToPDF.UI.ViewModels;

namespace CollageToPDF.UI.Views;

public partial class PrintReportsWindow : Window
{
    private readonly PrintReportsViewModel _viewModel;

    public PrintReportsWindow(PrintReportsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }
}
