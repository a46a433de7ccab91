using System.ComponentModel;
using System.Windows;
using Courier.ViewModels;

namespace Courier.Views;

/// <summary>
/// Runs every request in a folder or collection in order and shows how each one did. The window
/// is modeless, so the user can keep working in the main window while a run goes on.
/// </summary>
public partial class RunnerWindow : Window
{
    private readonly RunnerViewModel _vm;

    public RunnerWindow(RunnerViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Owned by the main window so it closes with it (otherwise SytaZo would keep running with
        // only this window left); skipped while the main window isn't shown, as an unshown owner
        // can't be set.
        if (Application.Current?.MainWindow is { IsLoaded: true } main && !ReferenceEquals(main, this))
        {
            Owner = main;
        }
    }

    /// <summary>
    /// Closing the window stops the run, so requests don't keep going out where nobody can see
    /// them.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_vm.IsRunning)
        {
            _vm.StopCommand.Execute(null);
        }
    }
}
