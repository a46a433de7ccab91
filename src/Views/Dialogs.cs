/*
 * Static helpers that show the app's modal prompts and message boxes, owned by the main window
 * only when it exists and is loaded. Each helper returns a plain result (text, bool, tuple or
 * null), so callers never touch window objects.
 */
using System.Windows;
using Courier.Models;
using Courier.ViewModels;

namespace Courier.Views;

/// <summary>Small dialog helpers so the view-models don't need to know about windows.</summary>
public static class Dialogs
{
    /// <summary>
    /// Yields null while there is no application or the main window isn't loaded yet, so dialogs
    /// shown then open without an owner.
    /// </summary>
    private static Window? Owner
    {
        get
        {
            var window = Application.Current?.MainWindow;
            return window != null && window.IsLoaded ? window : null;
        }
    }

    public static string? Prompt(string title, string prompt, string initial, bool multiline = false)
    {
        var dialog = new InputDialog(title, prompt, initial, multiline) { Owner = Owner };
        // ShowDialog returns a nullable bool, and both false and null become a null result, so
        // cancelling and closing look the same to callers.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    public static bool Confirm(string message, string title = "SytaZo")
    {
        var owner = Owner;
        // MessageBox.Show has separate overloads with and without an owner, hence the branch.
        var result = owner != null ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                                   : MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    public static void Error(string message, string title = "SytaZo")
    {
        var owner = Owner;
        if (owner != null) MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Asks for a request name and where to put it. Returns null if cancelled.</summary>
    public static (string Name, FolderNode? Folder)? ChooseSaveLocation(MainViewModel main, string name)
    {
        var dialog = new SaveRequestDialog(main, name) { Owner = Owner };
        // Also returns null when the dialog was confirmed but no folder is selected.
        if (dialog.ShowDialog() != true || dialog.SelectedFolder == null) return null;
        return (dialog.RequestName, dialog.SelectedFolder);
    }

    public static bool EditFolderSettings(FolderNode folder)
    {
        var dialog = new FolderSettingsWindow(folder) { Owner = Owner };
        // True only when the settings window sets DialogResult to true on Save.
        return dialog.ShowDialog() == true;
    }
}
