using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Courier.Models;
using Courier.ViewModels;

namespace Courier.Views;

/// <summary>
/// Asks for a name and a folder for a request that isn't saved anywhere yet. Collections count as
/// folders, so a request can go straight into a collection.
/// </summary>
public partial class SaveRequestDialog : Window
{
    public SaveRequestDialog(MainViewModel main, string name)
    {
        InitializeComponent();
        // The tree shows the live collections; requests are filtered out by the template's
        // converter, so only places a request can be saved into are offered.
        FolderTree.ItemsSource = main.Collections;
        NameBox.Text = name;
        if (main.Collections.Count == 0)
        {
            EmptyNote.Visibility = Visibility.Visible;
        }
        // Hooked after the initial values are in, so the checks never run against a half-built
        // window.
        NameBox.TextChanged += (_, _) => UpdateOk();
        FolderTree.SelectedItemChanged += (_, _) => UpdateOk();
        UpdateOk();
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    public string RequestName { get; private set; } = "";

    public FolderNode? SelectedFolder { get; private set; }

    /// <summary>Saving needs both a name and a place, so OK stays off until there are both.</summary>
    private void UpdateOk() =>
        OkButton.IsEnabled = NameBox.Text.Trim().Length > 0 && FolderTree.SelectedItem is FolderNode;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // OK is disabled until both are given; checking again here keeps a confirmed dialog from
        // ever coming back without a folder.
        if (FolderTree.SelectedItem is not FolderNode folder || NameBox.Text.Trim().Length == 0)
        {
            Dialogs.Error("Enter a name and pick a collection or folder to save the request in.");
            return;
        }
        RequestName = NameBox.Text.Trim();
        SelectedFolder = folder;
        DialogResult = true;
    }
}

/// <summary>
/// Shows only the folders among a folder's children. A separate live view is made for each list,
/// so the main tree, which uses the list's default view, keeps showing its requests.
/// </summary>
public sealed class FoldersOnlyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IList list ? new ListCollectionView(list) { Filter = item => item is FolderNode } : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
