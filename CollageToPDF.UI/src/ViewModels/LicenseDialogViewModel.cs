/*
 * Drives the license dialog: it reads any stored license, picks between a read-only status view
 * and the demo/serial activation sections, and sets the warning and status fields the view binds
 * to. The constructor sorts the stored license into one of three cases: a serial license, an
 * already-used demo, or nothing stored. In the last case it starts a background demo recovery. The
 * two activation commands call ILicenseService with the machine id from LicenseStore and turn each
 * result into green or red status text. Success, recovery and Continue raise RequestClose with
 * true, and Exit raises it with false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CollageToPDF.UI.ViewModels
{
    public partial class LicenseDialogViewModel : ObservableObject
    {
        private readonly ILicenseService _licenseService;
        private readonly LicenseStore _licenseStore;

        /// <summary>
        /// Raw text typed by the user; ActivateSerialAsync trims and upper-cases it only when
        /// sending, so the bound value keeps what was typed.
        /// </summary>
        [ObservableProperty] private string _serial = string.Empty;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private bool _statusVisible;
        [ObservableProperty] private System.Windows.Media.Brush _statusBackground = System.Windows.Media.Brushes.Transparent;
        [ObservableProperty] private string _demoMessage = string.Empty;
        [ObservableProperty] private string _serialMessage = string.Empty;
        /// <summary>
        /// Colors held as strings ("Gray", hex) are left for the view to convert; the status fields
        /// use Brush objects instead.
        /// </summary>
        [ObservableProperty] private string _serialMessageColor = "Gray";

        [ObservableProperty] private bool _demoMessageVisible;
        [ObservableProperty] private bool _serialMessageVisible;
        [ObservableProperty] private bool _canActivateDemo;
        [ObservableProperty] private bool _canContinue = true;
        [ObservableProperty] private bool _isWorking;
        [ObservableProperty] private bool _expiredVisible;
        /// <summary>
        /// Also notifies ShowActivationSections, so bindings on the inverted flag refresh whenever
        /// this one changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowActivationSections))]
        private bool _showStatusOnly;

        // Activated license status display properties
        [ObservableProperty] private string _title = "Activación de Licencia";
        [ObservableProperty] private string _serialDisplay = string.Empty;
        [ObservableProperty] private string _licenseTypeDisplay = string.Empty;
        [ObservableProperty] private string _activatedDisplay = string.Empty;
        [ObservableProperty] private string _expiresDisplay = string.Empty;
        [ObservableProperty] private string _daysRemainingDisplay = string.Empty;
        [ObservableProperty] private bool _hasActiveLicense;
        [ObservableProperty] private string _statusText = string.Empty;
        [ObservableProperty] private System.Windows.Media.Brush _statusIndicatorColor = System.Windows.Media.Brushes.Gray;
        [ObservableProperty] private string _footerExitText = "Salir";
        [ObservableProperty] private string _expirationWarning = string.Empty;
        [ObservableProperty] private string _expirationWarningColor = "#FFA000";
        [ObservableProperty] private bool _hasExpirationWarning;

        /// <summary>
        /// The argument is true after successful activation, recovery or Continue, and false only
        /// from Exit.
        /// </summary>
        public event EventHandler<bool?>? RequestClose;

        public LicenseDialogViewModel(ILicenseService licenseService, LicenseStore licenseStore)
        {
            _licenseService = licenseService;
            _licenseStore = licenseStore;

            // A non-empty Serial wins over LicenseType, so a stored license with a serial never
            // reaches the demo branch even if its type is "demo".
            var stored = _licenseStore.LoadLicense();
            if (stored != null && !string.IsNullOrEmpty(stored.Serial))
            {
                // Show activated license status, skip buttons
                _demoMessage = "Ya tienes una licencia activada con código.";
                _canActivateDemo = false;
                _showStatusOnly = true;
            }
            else if (stored != null && stored.LicenseType == "demo")
            {
                // Already activated demo on this machine - skip demo activation
                _demoMessage = "Ya has activado la demo en este equipo.";
                _canActivateDemo = false;
                _showStatusOnly = true;
                // ActivatedAt is converted with ToLocalTime and shown as dd/MM/yyyy; without it
                // only "Demo activada. " is shown.
                _statusMessage = "Demo activada. " + (stored.ActivatedAt.HasValue ? $"Inicio: {stored.ActivatedAt.Value.ToLocalTime():dd/MM/yyyy}" : "");
                _statusVisible = true;
            }
            else
            {
                // Demo activation is offered only when nothing usable is stored. The recovery task
                // is not awaited, so the constructor returns before it finishes and its result
                // arrives later through the dispatcher.
                _canActivateDemo = true;
                // Try recovery if no license exists
                _ = TryAutoRecoverAsync();
            }

            // Show expired warning if applicable
            if (stored != null && stored.LicenseType == "expired")
            {
                // Checked separately from the three branches above, so an expired record can also
                // carry a serial and still block Continue.
                _expiredVisible = true;
                _canContinue = false;
            }

            // Populate the activated license status display properties
            PopulateStatus(stored);

            // Expiration warning
            if (stored != null && stored.Expires.HasValue)
            {
                // TimeSpan.Days truncates toward zero: 2.9 days left gives 2, and 0.5 days past
                // expiry gives 0, which the next test treats as expired. Subtracting
                // DateTime.UtcNow means Expires is treated as a UTC instant.
                var daysLeft = (stored.Expires.Value - DateTime.UtcNow).Days;
                var isDemo = stored.LicenseType == "demo";
                // Demos warn in their last 3 days and every other type in its last 30. A non-demo
                // with 15.4 days left gives daysLeft 15, so the text reads "expira en 15 días".
                // With exactly 1 day left the plural "s" is dropped.
                int threshold = isDemo ? 3 : 30;
                if (daysLeft <= 0)
                {
                    ExpirationWarning = "⚠️ Licencia expirada. Contacte a soporte para renovar.";
                    ExpirationWarningColor = "#D32F2F";
                    HasExpirationWarning = true;
                }
                else if (daysLeft <= threshold)
                {
                    // Every non-demo type is labelled "anual" here, whatever its stored
                    // LicenseType.
                    var licType = isDemo ? "demo" : "anual";
                    ExpirationWarning = $"⚠️ Su licencia {licType} expira en {daysLeft} día{(daysLeft == 1 ? "" : "s")}. Contacte a soporte para renovar.";
                    ExpirationWarningColor = "#FFA000";
                    HasExpirationWarning = true;
                }
            }
        }

        /// <summary>
        /// Fills the read-only status panel. A missing record, an "expired" type or an empty serial
        /// all show the same inactive gray state and leave the other display strings empty.
        /// </summary>
        private void PopulateStatus(LicenseData? stored)
        {
            if (stored == null || stored.LicenseType == "expired" || string.IsNullOrEmpty(stored.Serial))
            {
                HasActiveLicense = false;
                StatusText = "Sin licencia activa";
                StatusIndicatorColor = System.Windows.Media.Brushes.Gray;
                return;
            }

            HasActiveLicense = true;

            // Serial
            SerialDisplay = stored.Serial;

            // License type
            LicenseTypeDisplay = stored.LicenseType switch
            {
                "demo" => "Demo",
                "single" or "single-user" => "Individual",
                "multi" or "multi-user" => "Multiusuario",
                _ => stored.LicenseType ?? "Desconocido"
            };

            // Dates
            ActivatedDisplay = stored.ActivatedAt?.ToLocalTime().ToString("dd/MM/yyyy") ?? "N/A";
            // Both dates are shown in local time; a missing date shows "N/A".
            ExpiresDisplay = stored.Expires?.ToLocalTime().ToString("dd/MM/yyyy") ?? "N/A";

            // Days remaining
            if (stored.Expires.HasValue)
            {
                // Casting TotalDays to int also truncates toward zero, so the panel shows
                // "Expirada" only once expiry is at least a full day past. The banner built in the
                // constructor, by contrast, reads it as expired from the same 0 value.
                var days = (int)(stored.Expires.Value - DateTime.UtcNow).TotalDays;
                DaysRemainingDisplay = $"{days} días";

                if (days <= 0)
                {
                    StatusText = "Expirada";
                    StatusIndicatorColor = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(244, 67, 54));
                }
                else
                {
                    StatusText = "Activa";
                    StatusIndicatorColor = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(76, 175, 80));
                }
            }
            else
            {
                DaysRemainingDisplay = "N/A";
                StatusText = "Activa (sin expiración)";
                StatusIndicatorColor = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(76, 175, 80));
            }
        }

        /// <summary>
        /// Read from the store on every access, with no caching here.
        /// </summary>
        public string MachineId => _licenseStore.GetMachineId();

        public bool ShowActivationSections => !ShowStatusOnly;

        /// <summary>
        /// Hook generated for the ShowStatusOnly setter; it runs only when the value actually
        /// changes through the property, and setting it back to false leaves Title and
        /// FooterExitText as they are.
        /// </summary>
        partial void OnShowStatusOnlyChanged(bool value)
        {
            if (value)
            {
                Title = ""; // Hide "Activación de Licencia"
                FooterExitText = "Cerrar";
            }
        }

        /// <summary>
        /// Runs only when nothing usable was stored. Any exception, including one from the service
        /// call, is swallowed, so a failed recovery simply leaves the activation sections in place.
        /// </summary>
        private async Task TryAutoRecoverAsync()
        {
            try
            {
                var machineId = _licenseStore.GetMachineId();
                var result = await _licenseService.TryRecoverDemoAsync(machineId);

                if (result != null && result.HasLicense)
                {
                    // The property updates and the close request are queued onto the application
                    // dispatcher, so bound properties are changed on the UI thread. The close
                    // happens immediately, with no delay.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The null-forgiving operator assumes a recovered license always carries
                        // Expires; if it does not, the exception is caught below and ignored.
                        StatusMessage = $"Demo recuperada. Expira: {result.Expires!.Value.ToLocalTime():dd/MM/yyyy}";
                        StatusBackground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(76, 175, 80));
                        StatusVisible = true;
                        CanActivateDemo = false;
                        CanContinue = true;
                        DemoMessage = "Demo recuperada.";
                        DemoMessageVisible = true;

                        RequestClose?.Invoke(this, true);
                    });
                }
            }
            catch
            {
                // Silently ignore recovery failure
            }
        }

        /// <summary>
        /// The generated command is ActivateDemoCommand. IsWorking is set for the whole call and
        /// reset in finally, whether the call succeeds, fails or throws.
        /// </summary>
        [RelayCommand]
        private async Task ActivateDemoAsync()
        {
            IsWorking = true;
            SerialMessageVisible = false;

            try
            {
                var machineId = _licenseStore.GetMachineId();

                // The machine id is shown first so the user can read it even if the call that
                // follows fails.
                StatusMessage = "MachineID: " + machineId;
                StatusVisible = true;

                var result = await _licenseService.ActivateDemoAsync(machineId);

                if (result.Success)
                {
                    StatusMessage = "Demo activada correctamente por 10 días.";
                    StatusBackground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(76, 175, 80));
                    StatusVisible = true;
                    CanActivateDemo = false;
                    CanContinue = true;
                    DemoMessage = "Demo activada.";
                    DemoMessageVisible = true;

                    // The short pause lets the success message render before the dialog is asked
                    // to close.
                    await Task.Delay(500);
                    RequestClose?.Invoke(this, true);
                }
                else if (result.Message != null && result.Message.Contains("ya usó el período demo"))
                {
                    // Server has MachineID registered but client lost token — try recovery
                    StatusMessage = "Recuperando demo anterior...";
                    StatusBackground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(255, 160, 0));
                    StatusVisible = true;

                    // Entered only when the failure message contains that exact phrase, so any
                    // change in the service's wording makes this branch fall through to the
                    // generic error. On success the same machine id is used to fetch the existing
                    // demo.
                    var recoveryResult = await _licenseService.TryRecoverDemoAsync(machineId);

                    if (recoveryResult != null && recoveryResult.HasLicense)
                    {
                        StatusMessage = $"Demo recuperada. Expira: {recoveryResult.Expires!.Value.ToLocalTime():dd/MM/yyyy}";
                        StatusBackground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(76, 175, 80));
                        CanActivateDemo = false;
                        CanContinue = true;

                        await Task.Delay(500);
                        RequestClose?.Invoke(this, true);
                    }
                    else
                    {
                        // The machine id is embedded in the failure text so the user can pass it
                        // on.
                        StatusMessage = "No se pudo recuperar la demo (mid:" + machineId + "). Contacta a soporte.";
                        StatusBackground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(244, 67, 54));
                    }
                }
                else
                {
                    // An unsuccessful result with no message falls back to a generic text.
                    StatusMessage = result.Message ?? "Error al activar demo.";
                    StatusBackground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(244, 67, 54));
                    StatusVisible = true;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
                StatusBackground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                StatusVisible = true;
            }
            finally
            {
                IsWorking = false;
            }
        }

        [RelayCommand]
        private async Task ActivateSerialAsync()
        {
            // Empty or whitespace input is rejected before IsWorking is set, and the error appears
            // in the serial area, not the status banner.
            if (string.IsNullOrWhiteSpace(Serial))
            {
                SerialMessage = "Ingresa el código de licencia.";
                SerialMessageColor = "#F44336";
                SerialMessageVisible = true;
                return;
            }

            IsWorking = true;
            StatusVisible = false;
            SerialMessageVisible = false;

            try
            {
                var machineId = _licenseStore.GetMachineId();

                // The serial is normalized to trimmed upper case before sending; the second
                // argument is always an empty string.
                var result = await _licenseService.ActivateSerialAsync(Serial.Trim().ToUpper(), "", machineId);

                if (result.Success)
                {
                    StatusMessage = "Licencia activada correctamente.";
                    StatusBackground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(76, 175, 80));
                    StatusVisible = true;
                    CanActivateDemo = false;
                    CanContinue = true;

                    await Task.Delay(500);
                    RequestClose?.Invoke(this, true);
                }
                else
                {
                    StatusMessage = result.Message ?? "Error al activar licencia.";
                    StatusBackground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(244, 67, 54));
                    StatusVisible = true;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
                StatusBackground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                StatusVisible = true;
            }
            finally
            {
                IsWorking = false;
            }
        }

        /// <summary>
        /// Unconditionally reports true; the view can gate it through CanContinue, which is cleared
        /// for expired licenses.
        /// </summary>
        [RelayCommand]
        private void Continue()
        {
            RequestClose?.Invoke(this, true);
        }

        [RelayCommand]
        private void Exit()
        {
            RequestClose?.Invoke(this, false);
        }
    }
}
