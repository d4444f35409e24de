/*
 * Startup blocks the main window until a license check passes. OnStartup builds one LicenseStore
 * and a LicenseService that share it, with an HttpClient that times out after 10 seconds. It then
 * writes a support file and runs CheckLicense. A false result shuts the app down; otherwise the
 * main window opens and becomes what ends the app. Each path through the activation dialog or a
 * successful check calls ShowExpirationWarning, which shows its warning at most once per UTC day.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using CollageToPDF.Core.Services;

namespace CollageToPDF.UI;

public partial class App : Application
{
    /// <summary>
    /// Both fields are assigned only in OnStartup, so ShowLicenseDialog does nothing if called
    /// before then.
    /// </summary>
    private LicenseStore? _licenseStore;
    private ILicenseService? _licenseService;

    public App()
    {
        // Marking the exception handled keeps the app running after the message box instead of
        // letting the process terminate.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "Error no controlado:\n" + args.Exception.GetType().Name + ": " + args.Exception.Message,
                "Error crítico",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The activation dialog can be the first window; closing it must not end the app before
        // the main window opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _licenseStore = new LicenseStore();
        var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _licenseService = new LicenseService(httpClient, _licenseStore);

        // This has to come after _licenseStore is assigned, because the support file reads the
        // machine id from it.
        WriteSupportFile();

        var isLicensed = CheckLicense();
        if (!isLicensed)
        {
            // While ShutdownMode is OnExplicitShutdown, closing windows does not end the app, so
            // this explicit call is required.
            Shutdown();
            return;
        }

        var mainWindow = new MainWindow();
        mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MainWindow = mainWindow;
        // The mode is switched only after MainWindow is assigned, so from here on closing the main
        // window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
    }

    /// <summary>
    /// The file is overwritten on every start. Any failure is swallowed, so startup never depends
    /// on it. If the store cannot give a machine id, the machine name is used instead.
    /// </summary>
    private void WriteSupportFile()
    {
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CollageToPDF");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, "soporte.txt");
            string machineId;
            try
            {
                machineId = _licenseStore!.GetMachineId();
            }
            catch
            {
                machineId = Environment.MachineName;
            }
            var content = $"ID de equipo: {machineId}{Environment.NewLine}" +
                          $"Generado: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}";
            System.IO.File.WriteAllText(path, content);
        }
        catch { }
    }

    private static void ShowExpirationWarning(LicenseStore licenseStore)
    {
        var license = licenseStore.LoadLicense();
        if (license?.Expires is not { } expires) return;

        // The cast truncates toward zero: 2.9 days gives 2, and 0.5 days gives 0, which shows no
        // warning. Demo licenses warn at 1 to 3 days and others at 1 to 30.
        var daysRemaining = (int)(expires - DateTime.UtcNow).TotalDays;
        var isDemo = license.LicenseType == "demo";
        var threshold = isDemo ? 3 : 30;
        if (daysRemaining > threshold || daysRemaining <= 0) return;

        // The saved date is compared by UTC day, so dismissing the warning suppresses it until the
        // next UTC date.
        if (license.LastNotificationDate?.Date == DateTime.UtcNow.Date) return;

        var licType = isDemo ? "demo" : "anual";
        var message = $"Su licencia {licType} expira en {daysRemaining} día{(daysRemaining == 1 ? "" : "s")}.\n\n" +
                      "Contacte a soporte para renovar:\n📱 WhatsApp: 555 000 0000\n🌐 soporte.example";

        MessageBox.Show(message, "Licencia próxima a expirar", MessageBoxButton.OK, MessageBoxImage.Warning);
        licenseStore.SaveNotificationDate(DateTime.UtcNow);
    }

    public void ShowLicenseDialog()
    {
        if (_licenseService is null || _licenseStore is null) return;
        var dialog = new Views.LicenseDialog(new ViewModels.LicenseDialogViewModel(_licenseService, _licenseStore))
        {
            Owner = Windows.OfType<Window>().FirstOrDefault()
        };
        dialog.ShowDialog();
        ShowExpirationWarning(_licenseStore);
    }

    /// <summary>
    /// A true result lets the main window open. A missing stored license, or the no-license status,
    /// leads to the activation dialog, and only a dialog result of true counts.
    /// </summary>
    private bool CheckLicense()
    {
        try
        {
            if (_licenseService is null || _licenseStore is null)
                return false;
            if (!_licenseStore.HasStoredLicense())
            {
                var activationDialog = new Views.LicenseDialog(new ViewModels.LicenseDialogViewModel(_licenseService, _licenseStore))
                {
                    Owner = null
                };
                var result = activationDialog.ShowDialog();
                ShowExpirationWarning(_licenseStore);
                return result == true;
            }
            // Task.Run keeps the async check's continuations off the UI thread, which this call
            // blocks until the result arrives.
            var status = System.Threading.Tasks.Task.Run(() => _licenseService.CheckLicenseAsync()).GetAwaiter().GetResult();
            if (!status.IsValid)
            {
                // The status is matched by its exact text, so any other message, even a reworded
                // one, falls through to the expired path.
                if (status.Message == "No hay licencia activada")
                {
                    var activationDialog = new Views.LicenseDialog(new ViewModels.LicenseDialogViewModel(_licenseService, _licenseStore))
                    {
                        Owner = null
                    };
                    var result = activationDialog.ShowDialog();
                    ShowExpirationWarning(_licenseStore);
                    return result == true;
                }

                MessageBox.Show(
                    "Licencia expirada o inválida.\n\n" + status.Message,
                    "Licencia expirada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            ShowExpirationWarning(_licenseStore);
            return true;
        }
        catch (Exception)
        {
            // If the stored-license lookup itself throws, it counts as no stored license, so the
            // activation dialog is offered instead of the connection error.
            if (LicenseStoreExists())
            {
                MessageBox.Show(
                    "No se pudo validar la licencia. Verifica tu conexión a internet.",
                    "Error de licencia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            var dialog = new Views.LicenseDialog(new ViewModels.LicenseDialogViewModel(_licenseService!, _licenseStore!))
            {
                Owner = null
            };
            return dialog.ShowDialog() == true;
        }

        bool LicenseStoreExists()
        {
            try
            {
                return _licenseStore!.HasStoredLicense();
            }
            catch
            {
                return false;
            }
        }
    }
}
