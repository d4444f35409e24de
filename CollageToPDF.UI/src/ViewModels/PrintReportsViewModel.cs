/*
 * Backs a print-report screen. It turns the selected period into a DateFrom/DateTo window, then
 * loads job counts, job rows and ink-cost and revenue totals from PrintTrackerDb for that window.
 * The period can be changed through FilterMode, the four Is* flags or FilterCommand, and each
 * change recomputes the window and reloads everything. The window is the shared state that every
 * query, the CSV export and its file name read. Failures are reported in message boxes and are not
 * rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;

namespace CollageToPDF.UI.ViewModels
{
    public class PrintReportsViewModel : INotifyPropertyChanged
    {
        private readonly PrintTrackerDb _db;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public ObservableCollection<PrintJobViewModel> PrintJobs { get; }

        private string _filterMode = "Hoy";
        public string FilterMode
        {
            get => _filterMode;
            // Notifies the four Is* flags too, so bound radio buttons stay in step, then reloads.
            // Assigning the current value does nothing.
            set { if (_filterMode != value) { _filterMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsHoy)); OnPropertyChanged(nameof(IsSemana)); OnPropertyChanged(nameof(IsMes)); OnPropertyChanged(nameof(IsAnio)); RefreshData(); } }
        }
        /// <summary>
        /// Setting a flag to false is ignored, so the button being unchecked cannot overwrite the
        /// mode chosen by the one being checked.
        /// </summary>
        public bool IsHoy { get => FilterMode == "Hoy"; set { if (value) FilterMode = "Hoy"; } }
        public bool IsSemana { get => FilterMode == "Semana"; set { if (value) FilterMode = "Semana"; } }
        public bool IsMes { get => FilterMode == "Mes"; set { if (value) FilterMode = "Mes"; } }
        public bool IsAnio { get => FilterMode == "Año"; set { if (value) FilterMode = "Año"; } }

        private int _bwCount;
        public int BwCount { get => _bwCount; private set { _bwCount = value; OnPropertyChanged(); } }

        private int _colorCount;
        public int ColorCount { get => _colorCount; private set { _colorCount = value; OnPropertyChanged(); } }

        private int _totalCount;
        public int TotalCount { get => _totalCount; private set { _totalCount = value; OnPropertyChanged(); } }

        private decimal _totalInkCost;
        public decimal TotalInkCost { get => _totalInkCost; private set { _totalInkCost = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalInkCostDisplay)); } }
        public string TotalInkCostDisplay => $"${TotalInkCost:F2}";

        private decimal _totalRevenue;
        public decimal TotalRevenue { get => _totalRevenue; private set { _totalRevenue = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalRevenueDisplay)); } }
        public string TotalRevenueDisplay => $"${TotalRevenue:F2}";

        private DateTime _dateFrom;
        public DateTime DateFrom { get => _dateFrom; private set { _dateFrom = value; OnPropertyChanged(); OnPropertyChanged(nameof(DateRangeDisplay)); } }

        private DateTime _dateTo;
        public DateTime DateTo { get => _dateTo; private set { _dateTo = value; OnPropertyChanged(); OnPropertyChanged(nameof(DateRangeDisplay)); } }

        public string DateRangeDisplay => $"{DateFrom:dd/MM/yyyy} - {DateTo:dd/MM/yyyy}";

        public ICommand FilterCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand ExportCsvCommand { get; }

        public PrintReportsViewModel(PrintTrackerDb db)
        {
            _db = db;
            PrintJobs = new ObservableCollection<PrintJobViewModel>();
            FilterCommand = new RelayCommand<string>(ApplyFilter);
            ClearAllCommand = new RelayCommand(ClearAll);
            ExportCsvCommand = new RelayCommand(ExportCsv);

            // FilterMode already starts as "Hoy", so its setter would not load anything: today's
            // data is loaded here.
            RefreshData();
        }

        /// <summary>
        /// A null or empty mode keeps the current filter and only reloads, so the command doubles
        /// as a refresh.
        /// </summary>
        private void ApplyFilter(string? mode)
        {
            if (!string.IsNullOrEmpty(mode))
                FilterMode = mode;

            RefreshData();
        }

        private void UpdateDateRange()
        {
            var now = DateTime.Now;
            // A mode matching no case leaves DateFrom and DateTo unchanged.
            switch (FilterMode)
            {
                case "Hoy":
                    DateFrom = now.Date;
                    // The upper bound is one second before the next midnight, giving today
                    // 00:00:00 through 23:59:59 inclusive.
                    DateTo = now.Date.AddDays(1).AddSeconds(-1);
                    break;
                case "Semana":
                    // DayOfWeek counts from Sunday = 0, and this shifts it to a Monday-based
                    // offset. Monday gives (1+6)%7 = 0, Wednesday gives 2 and Sunday gives (0+6)%7
                    // = 6, so the week runs Monday to Sunday.
                    var dayOfWeek = ((int)now.DayOfWeek + 7 - 1) % 7;
                    DateFrom = now.Date.AddDays(-dayOfWeek);
                    DateTo = DateFrom.AddDays(7).AddSeconds(-1);
                    break;
                case "Mes":
                    DateFrom = new DateTime(now.Year, now.Month, 1);
                    // AddMonths handles month length, so a 30-day month spans the 1st 00:00:00 to
                    // the 30th 23:59:59.
                    DateTo = DateFrom.AddMonths(1).AddSeconds(-1);
                    break;
                case "Año":
                    DateFrom = new DateTime(now.Year, 1, 1);
                    DateTo = DateFrom.AddYears(1).AddSeconds(-1);
                    break;
            }
        }

        private void RefreshData()
        {
            try
            {
                // Must run first, because both queries and the totals read DateFrom and DateTo.
                UpdateDateRange();

                // The counts come from a separate query from the job list below, and TotalCount is
                // simply their sum.
                var (bw, color) = _db.GetPrintJobCount(DateFrom, DateTo);
                BwCount = bw;
                ColorCount = color;
                TotalCount = bw + color;

                var jobs = _db.GetPrintJobs(DateFrom, DateTo);
                // Clearing and re-adding rebuilds the bound list for the new window.
                PrintJobs.Clear();
                foreach (var job in jobs)
                    PrintJobs.Add(new PrintJobViewModel(job));

                // A job with no InkCost or PriceCharged adds 0 to the total.
                TotalInkCost = jobs.Sum(j => j.InkCost ?? 0);
                TotalRevenue = jobs.Sum(j => j.PriceCharged ?? 0);
            }
            catch (Exception ex)
            {
                // Properties assigned before the failing step keep their new values, so the screen
                // can show a mix of old and new figures.
                MessageBox.Show($"Error al cargar reportes:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearAll()
        {
            var result = MessageBox.Show(
                "¿Está seguro de que desea eliminar TODOS los registros de impresión?\n\n" +
                "Esta acción no se puede deshacer.",
                "Limpiar registros",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, cancels without touching the
            // database.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                _db.ClearAll();
                // RefreshData catches its own errors. If the reload fails, its error box appears
                // and the success message below is still shown.
                RefreshData();
                MessageBox.Show("Todos los registros han sido eliminados.",
                    "Registros eliminados", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al limpiar registros:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportCsv()
        {
            // The suggested file name is built from the current window as yyyyMMdd, so it matches
            // the period shown on screen.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar reporte CSV",
                Filter = "Archivos CSV|*.csv",
                DefaultExt = ".csv",
                FileName = $"Reporte-impresion-{DateFrom:yyyyMMdd}-{DateTo:yyyyMMdd}.csv"
            };

            // ShowDialog returns a nullable bool, and both false and null mean the user cancelled.
            if (dialog.ShowDialog() != true) return;

            try
            {
                // The export queries the database again for the current window. It does not write
                // out the rows already held in PrintJobs.
                _db.ExportCsv(dialog.FileName, DateFrom, DateTo);
                MessageBox.Show($"Reporte exportado correctamente:\n{dialog.FileName}",
                    "Exportación completada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al exportar CSV:\n{ex.Message}", "Error de exportación",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
