/*
 * Lists Globals first, followed by every non-placeholder environment from MainViewModel, and lets
 * the user add, duplicate, delete, import and export them. Add, duplicate and delete update
 * MainViewModel and mirror the change in the local _items list bound to EnvList. Import instead
 * rebuilds _items from MainViewModel. Nothing is saved per edit: every listed item is saved when
 * the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Courier.Models;
using Courier.Services;
using Courier.ViewModels;
using Microsoft.Win32;

namespace Courier.Views;

/// <summary>Create, switch, duplicate, delete and import/export environments (like Postman's environment manager).</summary>
public partial class EnvironmentManagerWindow : Window
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Bound to EnvList and kept in step with MainViewModel by hand; Globals is always the first
    /// entry.
    /// </summary>
    private readonly ObservableCollection<EnvironmentModel> _items = new();

    public EnvironmentManagerWindow(MainViewModel main)
    {
        InitializeComponent();
        _main = main;
        _items.Add(main.Globals);
        foreach (var env in main.Environments.Where(e => !e.IsPlaceholder)) _items.Add(env);
        EnvList.ItemsSource = _items;
        // Opens on the current environment unless it is the placeholder, in which case the first
        // item, Globals, is selected.
        EnvList.SelectedItem = main.SelectedEnvironment is { IsPlaceholder: false } selected ? selected : _items.FirstOrDefault();
    }

    private EnvironmentModel? Selected => EnvList.SelectedItem as EnvironmentModel;

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var name = Dialogs.Prompt("New environment", "Environment name (e.g. Dev, Test, Prod):", "New Environment");
        // A cancelled prompt returns null, and blank names are ignored too; names are trimmed but
        // not checked for duplicates.
        if (string.IsNullOrWhiteSpace(name)) return;
        var env = new EnvironmentModel { Name = name.Trim() };
        // Every new environment starts with a baseUrl variable.
        env.Variables.AddFilled(new KeyValueItem("baseUrl", "https://", true));
        _main.AddEnvironment(env);
        _items.Add(env);
        EnvList.SelectedItem = env;
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not EnvironmentModel source) return;
        // The copy takes only the filled rows; "Dev" becomes "Dev Copy", while Globals gives
        // "Globals Copy".
        var copy = new EnvironmentModel { Name = source.IsGlobals ? "Globals Copy" : source.Name + " Copy", Variables = new KeyValueList(source.Variables.Filled) };
        _main.AddEnvironment(copy);
        _items.Add(copy);
        EnvList.SelectedItem = copy;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not EnvironmentModel env) return;
        // Globals is refused before the confirmation is shown.
        if (env.IsGlobals) { Dialogs.Error("Globals can't be deleted, but you can remove the variables in it."); return; }
        if (!Dialogs.Confirm($"Delete the environment \"{env.Name}\"?\n\nThe file goes to the Recycle Bin.")) return;
        _main.RemoveEnvironment(env);
        _items.Remove(env);
        // The selection falls back to the first item, which is Globals.
        EnvList.SelectedItem = _items.FirstOrDefault();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Postman environment (*.json)|*.json|All files (*.*)|*.*", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        _main.ImportFiles(dialog.FileNames);
        // re-sync the list (imports may have added environments or merged into the selection)
        var previous = Selected;
        _items.Clear();
        _items.Add(_main.Globals);
        foreach (var env in _main.Environments.Where(x => !x.IsPlaceholder)) _items.Add(env);
        // The previous item is reselected if it is still listed; if nothing was selected or it has
        // gone, the last item is chosen.
        EnvList.SelectedItem = _items.Contains(previous!) ? previous : _items.LastOrDefault();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not EnvironmentModel env) return;
        // Globals get a different file suffix from ordinary environments; the base name comes from
        // MainViewModel.MakeFileName.
        var dialog = new SaveFileDialog { FileName = MainViewModel.MakeFileName(env.Name) + (env.IsGlobals ? ".postman_globals.json" : ".postman_environment.json"), Filter = "Postman environment (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        // Write failures are reported in a message box instead of escaping the click handler.
        try { File.WriteAllText(dialog.FileName, PostmanFormat.WriteEnvironment(env)); }
        catch (Exception error) { Dialogs.Error(error.Message); }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Saves each item, Globals included, so grid edits persist; blank names become "Unnamed"
        // first so no environment is saved without a name.
        foreach (var env in _items)
        {
            if (string.IsNullOrWhiteSpace(env.Name)) env.Name = "Unnamed";
            _main.SaveEnvironment(env);
        }
    }
}
