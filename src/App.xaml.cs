/*
 * Runs one instance per data directory: a later launch forwards "show" or "activate:<key>" to the
 * running instance and exits. The first instance builds the view model and window, handles
 * forwarded messages, then applies any activation key, reports load errors and imports file
 * arguments, while unhandled UI exceptions are logged and shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Courier.Licensing;
using Courier.Services;
using Courier.ViewModels;
using Courier.Views;

namespace Courier;

public partial class App : Application
{
    SingleInstance? _instance;

    /// <summary>
    /// Together these suppress a dialog while one is open and repeats of the same error text.
    /// </summary>
    static bool _showingError;
    static string? _lastError;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        WorkspaceStore.MigrateFromOldName();

        var activationKey = ActivationLink.FindKey(e.Args);

        _instance = new SingleInstance(WorkspaceStore.AppDataDir);
        if (!_instance.IsFirst)
        {
            // When forwarding fails, a notice is shown, but this launch still shuts down.
            if (!_instance.Send(activationKey is null ? "show" : "activate:" + activationKey))
                MessageBox.Show("SytaZo is already running.", "SytaZo", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (!WorkspaceStore.IsCustomDataDir)
            ActivationLink.RegisterForCurrentUser();

        var vm = new MainViewModel();
        var window = new MainWindow(vm);
        MainWindow = window;
        window.Show();

        // BeginInvoke runs each forwarded message on the UI thread, where the window and view
        // model are touched.
        _instance.Listen(message => Dispatcher.BeginInvoke(() =>
        {
            window.BringToFront();
            if (message.StartsWith("activate:", StringComparison.Ordinal))
                vm.ActivateFromLink(message["activate:".Length..]);
        }));

        if (activationKey is not null)
            Dispatcher.BeginInvoke(() => vm.ActivateFromLink(activationKey), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        if (vm.LoadErrors.Count > 0)
            Dialogs.Error("Some files couldn't be loaded:\n\n" + string.Join("\n", vm.LoadErrors));

        // Only existing file paths are imported, so other arguments are skipped here.
        var files = e.Args.Where(File.Exists).ToList();
        if (files.Count > 0) vm.ImportFiles(files);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }

    static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking handled keeps the app running instead of terminating.
        e.Handled = true;

        // Any logging failure is swallowed so the dialog below still appears.
        try
        {
            var log = Path.Combine(WorkspaceStore.AppDataDir, "error.log");
            Directory.CreateDirectory(WorkspaceStore.AppDataDir);
            File.AppendAllText(log, $"[{DateTime.Now:u}] {e.Exception}\n\n");
        }
        catch { }

        var ex = e.Exception.GetBaseException();
        // If the same exception is thrown twice in a row, only the first shows a dialog.
        if (_showingError || ex.ToString() == _lastError) return;
        _lastError = ex.ToString();
        _showingError = true;
        try
        {
            MessageBox.Show($"Something went wrong:\n\n{ex.Message}\n\nDetails were written to error.log in {WorkspaceStore.AppDataDir}.",
                "SytaZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _showingError = false;
        }
    }
}
