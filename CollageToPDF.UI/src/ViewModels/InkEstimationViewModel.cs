/*
 * Backs the ink-cost estimation dialog. It holds the rendered page bitmaps and the user's choices
 * of printer profile, markup, correction factor and per-page paper cost, and runs InkEstimator to
 * price the job. Calculate fills Result and PageCoverages, sets HasResult, and then announces
 * every derived display property, because those properties read Result when asked. HasResult
 * enables two print commands. RegisterPrint stores a PrintJob before calling the print callback,
 * while PrintOnly just prints; both then raise RequestClose. Profile add, edit and delete open a
 * dialog or a confirmation and then reload PrinterProfiles from PrinterDatabase.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;
using CollageToPDF.UI.Views;
using SkiaSharp;

namespace CollageToPDF.UI.ViewModels;

public class InkEstimationViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// ToList copies the page references into a new list once, so every calculation uses the same
    /// pages; an empty list makes Calculate return at once.
    /// </summary>
    private readonly List<SKBitmap> _pageBitmaps;
    /// <summary>
    /// Callback that does the actual printing; RegisterPrint and PrintOnly both invoke it just
    /// before asking the dialog to close.
    /// </summary>
    private readonly Action _printAction;
    private readonly PrintTrackerDb _printTrackerDb;
    private readonly PrinterDatabase _printerDb;
    private readonly bool _isColorPrint;
    private readonly LicenseStore? _licenseStore;
    private readonly string? _windowsPrinterName;
    /// <summary>
    /// Paper area divided by the A4 area (210 × 297 = 62370 mm²). Stored settings keep the paper
    /// cost in A4 terms, and this ratio scales it to the current sheet size and back.
    /// </summary>
    private readonly decimal _paperAreaRatio;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public ObservableCollection<PrinterProfile> PrinterProfiles { get; }
    public ObservableCollection<PageCoverageViewModel> PageCoverages { get; }

    private string _selectedPrinterName = "";
    public string SelectedPrinterName
    {
        get => _selectedPrinterName;
        set
        {
            if (_selectedPrinterName == value)
                return;
            _selectedPrinterName = value;
            // CanDeleteSelected is raised too, because it depends on whether this name matches a
            // loaded profile.
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanDeleteSelected));
        }
    }

    private int _markupPercent = 300;
    public int MarkupPercent
    {
        get => _markupPercent;
        set
        {
            // The value is clamped to 0–1000 before the equality check, so entering 1500 stores
            // 1000, and entering 1500 again afterwards changes nothing.
            value = Math.Clamp(value, 0, 1000);
            if (_markupPercent == value)
                return;
            _markupPercent = value;
            OnPropertyChanged();
        }
    }

    private decimal _paperCostPerPage = 0.50m;
    public decimal PaperCostPerPage
    {
        get => _paperCostPerPage;
        set
        {
            // A negative cost becomes zero.
            value = Math.Max(value, 0m);
            if (_paperCostPerPage == value)
                return;
            _paperCostPerPage = value;
            OnPropertyChanged();
            // Every figure built from the per-page paper cost is computed on read and has no
            // setter, so each one is announced here.
            OnPropertyChanged(nameof(PaperCostTotal));
            OnPropertyChanged(nameof(TotalBaseCost));
            OnPropertyChanged(nameof(TotalBaseCostDisplay));
            OnPropertyChanged(nameof(PaperCostTotalDisplay));
            OnPropertyChanged(nameof(ProfitDisplay));
        }
    }

    private double _correctionFactor = 1.0;
    public double CorrectionFactor
    {
        get => _correctionFactor;
        set
        {
            // The value is clamped to 0.1–2.0, and a change smaller than 0.01 is ignored: moving
            // from 1.00 to 1.005 keeps 1.00 and raises nothing.
            value = Math.Clamp(value, 0.1, 2.0);
            if (Math.Abs(_correctionFactor - value) < 0.01)
                return;
            _correctionFactor = value;
            OnPropertyChanged();
        }
    }

    public string PaperSizeNameDisplay { get; }

    private bool _isCalculating;
    public bool IsCalculating
    {
        get => _isCalculating;
        set
        {
            if (_isCalculating == value)
                return;
            _isCalculating = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanCalculate));
            // Asks WPF to re-query command availability, so commands gated on IsCalculating
            // refresh their enabled state at once.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool CanCalculate => !IsCalculating;

    private InkEstimationResult? _result;
    public InkEstimationResult? Result
    {
        get => _result;
        // Raises only Result; Calculate announces the derived display properties once the rest of
        // the state is updated.
        private set { _result = value; OnPropertyChanged(); }
    }

    private bool _hasResult;
    public bool HasResult
    {
        get => _hasResult;
        private set
        {
            if (_hasResult == value)
                return;
            _hasResult = value;
            OnPropertyChanged();
            // Re-queries commands so that the print commands, which require HasResult, update
            // their enabled state.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Per-page paper cost times the page count: 4 pages at 0.50 gives 2.00. It is zero before any
    /// calculation.
    /// </summary>
    public decimal PaperCostTotal => Result is null ? 0.00m : Result.TotalPages * _paperCostPerPage;

    /// <summary>
    /// Ink cost plus paper cost; ProfitDisplay subtracts this from Result.TotalPrice.
    /// </summary>
    public decimal TotalBaseCost => (Result?.TotalInkCost ?? 0.00m) + PaperCostTotal;

    public bool IsFree
    {
        get
        {
            // The license is loaded on every read; a missing store or a missing license counts as
            // not free.
            var license = _licenseStore?.LoadLicense();
            return license != null && license.LicenseType?.Equals("DEMO", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// With no license store this reports int.MaxValue, which means no limit.
    /// </summary>
    public int RemainingCalculations => _licenseStore?.GetRemainingCalculations() ?? int.MaxValue;

    public string RemainingCalculationsDisplay =>
        IsFree ? $"Cálculos restantes: {RemainingCalculations}/50" : "";

    public string DetectedModeDisplay => Result?.DetectedMode ?? "";
    public string TotalInkCostDisplay => Result is null ? "" : $"${Result.TotalInkCost:F2}";
    public string TotalPriceDisplay => Result is null ? "" : $"${Result.TotalPrice:F2}";
    public string TotalPagesDisplay => Result is null ? "" : $"{Result.TotalPages} página(s)";
    public string TotalBaseCostDisplay => Result is null ? "" : $"${TotalBaseCost:F2}";
    public string PaperCostTotalDisplay => Result is null ? "" : $"${PaperCostTotal:F2}";
    public string ProfitDisplay => Result is null ? "" : $"${Result.TotalPrice - TotalBaseCost:F2}";
    public string MarkupPercentDisplay => $"{MarkupPercent}%";

    public string AreaUsedDisplay
    {
        get
        {
            if (Result is null)
                return "";
            return $"{Result.AverageAreaUsedPercent:F1}%";
        }
    }

    public string AreaBlankDisplay =>
        Result is null ? "" : $"{100 - Result.AverageAreaUsedPercent:F1}%";

    public ICommand CalculateCommand { get; }
    public ICommand RegisterPrintCommand { get; }
    public ICommand PrintOnlyCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand AddProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand OpenPrinterPropertiesCommand { get; }

    public bool CanDeleteSelected =>
        !string.IsNullOrEmpty(SelectedPrinterName) &&
        PrinterProfiles.FirstOrDefault(p => p.Name == SelectedPrinterName) != null;

    /// <summary>
    /// Public hook that re-raises CanDeleteSelected on demand.
    /// </summary>
    public void RaiseDeleteButtonUpdate() => OnPropertyChanged(nameof(CanDeleteSelected));

    /// <summary>
    /// Saved settings are written to the backing fields directly, not through the property setters.
    /// </summary>
    public InkEstimationViewModel(
        IEnumerable<SKBitmap> pageBitmaps,
        Action printAction,
        PrintTrackerDb printTrackerDb,
        PrinterDatabase printerDb,
        bool isColorPrint = true,
        LicenseStore? licenseStore = null,
        string? paperSizeName = null,
        float paperWidthMm = 210f,
        float paperHeightMm = 297f,
        string? windowsPrinterName = null)
    {
        _pageBitmaps = pageBitmaps.ToList();
        _printAction = printAction;
        _printTrackerDb = printTrackerDb;
        _printerDb = printerDb;
        _isColorPrint = isColorPrint;
        _licenseStore = licenseStore;
        _windowsPrinterName = windowsPrinterName;

        PrinterProfiles = new ObservableCollection<PrinterProfile>(_printerDb.GetAllProfiles());
        PageCoverages = new ObservableCollection<PageCoverageViewModel>();

        var savedSettings = Settings.Load();
        _selectedPrinterName = savedSettings.SelectedPrinterName;
        _markupPercent = savedSettings.MarkupPercent;
        _correctionFactor = savedSettings.CorrectionFactor;

        // For a 297 × 420 mm sheet, 124740 / 62370 = 2, so a stored A4 paper cost of 0.50 becomes
        // 1.00 per page. The default 210 × 297 gives exactly 1.
        float areaRatio = paperWidthMm * paperHeightMm / 62370f;
        _paperAreaRatio = (decimal)areaRatio;
        _paperCostPerPage = savedSettings.PaperCostPerPage * _paperAreaRatio;

        PaperSizeNameDisplay = paperSizeName ?? "A4 (210×297 mm)";

        // Calculate and AddProfile are disabled while a calculation runs, RegisterPrint and
        // PrintOnly wait for a result, and EditProfile needs a non-empty name argument.
        CalculateCommand = new RelayCommand(Calculate, () => !IsCalculating);
        RegisterPrintCommand = new RelayCommand(RegisterPrint, () => HasResult);
        PrintOnlyCommand = new RelayCommand(PrintOnly, () => HasResult);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
        EditProfileCommand = new RelayCommand<string>(EditProfile, p => !string.IsNullOrEmpty(p));
        AddProfileCommand = new RelayCommand(AddProfile, () => !IsCalculating);
        DeleteProfileCommand = new RelayCommand<string>(DeleteProfile);
        // Enabled by the selected profile name, but the handler opens the separately supplied
        // Windows printer name.
        OpenPrinterPropertiesCommand = new RelayCommand(OpenPrinterProperties, () => !string.IsNullOrEmpty(SelectedPrinterName));

        OnPropertyChanged(nameof(SelectedPrinterName));
        OnPropertyChanged(nameof(MarkupPercent));
        OnPropertyChanged(nameof(PaperSizeNameDisplay));
    }

    /// <summary>
    /// Signals that the dialog should close; Cancel raises it, and so does each print path after
    /// printing.
    /// </summary>
    public event Action? RequestClose;

    private void Calculate()
    {
        // Re-entry is blocked while IsCalculating is set, and with no pages there is nothing to
        // estimate.
        if (IsCalculating || _pageBitmaps.Count == 0)
            return;

        // Only DEMO licenses are limited. The used count is shown as 50 minus the remaining count,
        // so 0 remaining shows 50/50.
        if (_licenseStore != null && IsFree && !_licenseStore.CanCalculate())
        {
            MessageBox.Show(
                $"GRATIS limitado a 50 cálculos por mes.\n\nCompra la licencia PRO para cálculos ilimitados.\nCálculos usados este mes: {50 - _licenseStore.GetRemainingCalculations()}/50",
                "Límite GRATIS alcanzado",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The profile is looked up by name in the database rather than taken from PrinterProfiles.
        var printer = _printerDb.GetProfile(SelectedPrinterName);
        if (printer == null)
        {
            MessageBox.Show(
                "Seleccione una impresora válida para calcular el costo.",
                "Impresora no seleccionada",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Set before the try block, so the finally block clears it even when estimation throws.
        IsCalculating = true;
        try
        {
            var estimator = new InkEstimator();
            // The area-scaled paper cost is passed in, which is the same per-page cost the dialog
            // shows.
            Result = estimator.Calculate(_pageBitmaps, printer, MarkupPercent, _isColorPrint, CorrectionFactor, _paperCostPerPage);

            var settings = new Settings
            {
                SelectedPrinterName = SelectedPrinterName,
                MarkupPercent = MarkupPercent,
                PaperCostPerPage = PaperCostPerPage / _paperAreaRatio,
                CorrectionFactor = CorrectionFactor
            };
            // PaperCostPerPage is area-scaled, so it is saved back in A4 terms, which is how the
            // constructor reads it on the next load.
            settings.Save();

            // Cleared before refilling, so a recalculation never mixes in pages from an earlier
            // result.
            PageCoverages.Clear();
            if (Result != null)
            {
                foreach (var p in Result.Pages)
                {
                    PageCoverages.Add(new PageCoverageViewModel
                    {
                        PageNumber = p.PageNumber,
                        CoverageC = p.CoverageC,
                        CoverageM = p.CoverageM,
                        CoverageY = p.CoverageY,
                        CoverageK = p.CoverageK,
                        InkCost = p.InkCost,
                        Price = p.Price,
                        AreaUsedPercent = p.AreaUsedPercent
                    });
                }
            }

            // Set only after Result and PageCoverages are filled, so the print commands are
            // enabled only once both are complete.
            HasResult = true;

            // Counted only when every step above succeeded; an exception skips the increment, so a
            // failed run does not use up the allowance.
            _licenseStore?.IncrementCalculationCount();
            // The derived properties read Result each time they are asked, so each one has to be
            // announced here for bindings to refresh.
            OnPropertyChanged(nameof(RemainingCalculationsDisplay));
            OnPropertyChanged(nameof(AreaUsedDisplay));
            OnPropertyChanged(nameof(AreaBlankDisplay));
            OnPropertyChanged(nameof(DetectedModeDisplay));
            OnPropertyChanged(nameof(TotalInkCostDisplay));
            OnPropertyChanged(nameof(TotalPriceDisplay));
            OnPropertyChanged(nameof(TotalPagesDisplay));
            OnPropertyChanged(nameof(PaperCostTotal));
            OnPropertyChanged(nameof(TotalBaseCost));
            OnPropertyChanged(nameof(TotalBaseCostDisplay));
            OnPropertyChanged(nameof(PaperCostTotalDisplay));
            OnPropertyChanged(nameof(ProfitDisplay));
        }
        catch (Exception ex)
        {
            // Any failure is shown to the user and is not rethrown.
            MessageBox.Show(
                "Error al calcular costo de impresión:\n" + ex.Message,
                "Error de cálculo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsCalculating = false;
        }
    }

    private void RegisterPrint()
    {
        // Returns without recording anything when no estimate exists.
        if (Result == null)
            return;

        try
        {
            // The job records the totals from the last calculation, so changes to markup or paper
            // cost made since then are not included unless Calculate runs again.
            var job = new PrintJob
            {
                PrintedAt = DateTime.Now,
                Mode = Result.DetectedMode,
                PageCount = Result.TotalPages,
                InkCost = Result.TotalInkCost,
                PriceCharged = Result.TotalPrice
            };

            // The job is stored before printing. If the insert fails nothing is printed, but if
            // the print callback fails the job is already recorded.
            _printTrackerDb.InsertPrintJob(job);
            SaveSettings();
            _printAction?.Invoke();
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Error al registrar la impresión:\n" + ex.Message,
                "Error de registro",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Same flow as RegisterPrint but without writing a PrintJob, so this print is not tracked.
    /// </summary>
    private void PrintOnly()
    {
        try
        {
            SaveSettings();
            _printAction?.Invoke();
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Error al imprimir:\n" + ex.Message,
                "Error de impresión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void EditProfile(string? profileName)
    {
        // A null argument falls back to the current selection.
        var target = profileName ?? SelectedPrinterName;
        var profile = _printerDb.GetProfile(target);
        if (profile == null)
            return;

        var vm = new PrinterProfileDialogViewModel(_printerDb, profile);
        // The owner is the active window if there is one, otherwise null, which leaves the dialog
        // without an owner.
        var dialog = new PrinterProfileDialog(vm)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        // The list is reloaded only when the dialog reports a save (true); a cancel changes
        // nothing.
        if (dialog.ShowDialog() == true)
            RefreshProfiles();
    }

    private void AddProfile()
    {
        // With no existing profile, the dialog starts with a blank name and default cartridge
        // values.
        var vm = new PrinterProfileDialogViewModel(_printerDb);
        var dialog = new PrinterProfileDialog(vm)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        if (dialog.ShowDialog() == true)
            RefreshProfiles();
    }

    private void DeleteProfile(string? profileName)
    {
        var target = profileName ?? SelectedPrinterName;
        if (string.IsNullOrEmpty(target))
            return;

        var existing = _printerDb.GetProfile(target);
        if (existing == null)
            return;

        var result = MessageBox.Show(
            "¿Eliminar la impresora '" + target + "'?",
            "Confirmar eliminación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Anything other than Yes leaves the profile in place.
        if (result != MessageBoxResult.Yes)
            return;

        _printerDb.DeleteProfile(target);
        RefreshProfiles();
        // After a deletion the selection moves to the first remaining profile, or to an empty name
        // when none are left.
        SelectedPrinterName = PrinterProfiles.Count > 0 ? PrinterProfiles[0].Name : string.Empty;
    }

    private void RefreshProfiles()
    {
        // The collection is cleared and refilled in place rather than replaced, so bindings keep
        // the same instance. Clearing makes the combo's binding write null into the selection, so
        // the selected name is kept aside and restored after the refill.
        var selected = SelectedPrinterName;
        PrinterProfiles.Clear();
        foreach (var p in _printerDb.GetAllProfiles())
            PrinterProfiles.Add(p);
        SelectedPrinterName = selected;
        OnPropertyChanged(nameof(CanDeleteSelected));
    }

    private void OpenPrinterProperties()
    {
        // With no Windows printer name there is nothing to open.
        if (string.IsNullOrEmpty(_windowsPrinterName))
            return;

        try
        {
            // Double quotes are removed because the name is wrapped in quotes in the /n argument,
            // and a quote inside it would end that argument early.
            var safePrinterName = _windowsPrinterName.Replace("\"", "");
            // rundll32 calls printui.dll's PrintUIEntry with /e, which opens the printing
            // preferences of the named printer.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "rundll32.exe",
                Arguments = $"printui.dll,PrintUIEntry /e /n \"{safePrinterName}\"",
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudieron abrir las preferencias de impresión:\n" + ex.Message,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveSettings()
    {
        // Starts from the stored settings and overwrites three fields. PaperCostPerPage is left as
        // stored, whereas Calculate writes it back in A4 terms.
        var settings = Settings.Load();
        settings.SelectedPrinterName = SelectedPrinterName;
        settings.MarkupPercent = MarkupPercent;
        settings.CorrectionFactor = CorrectionFactor;
        settings.Save();
    }
}

/// <summary>
/// Flat per-page row for the coverage table, copied from each page of the result. Percentages are
/// formatted with one decimal and money with two.
/// </summary>
public class PageCoverageViewModel
{
    public int PageNumber { get; set; }
    public double CoverageC { get; set; }
    public double CoverageM { get; set; }
    public double CoverageY { get; set; }
    public double CoverageK { get; set; }
    public decimal InkCost { get; set; }
    public decimal Price { get; set; }
    public double AreaUsedPercent { get; set; }

    public string CoverageCDisplay => $"{CoverageC:F1}%";
    public string CoverageMDisplay => $"{CoverageM:F1}%";
    public string CoverageYDisplay => $"{CoverageY:F1}%";
    public string CoverageKDisplay => $"{CoverageK:F1}%";
    public string InkCostDisplay => $"${InkCost:F2}";
    public string PriceDisplay => $"${Price:F2}";
    public string AreaUsedDisplay => $"{AreaUsedPercent:F1}%";
}
