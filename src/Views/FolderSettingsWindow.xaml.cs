/*
 * Dialog for editing a folder's or collection's name and auth, plus variables for collections
 * only. It edits copies, a cloned AuthSettings and a new variable list, so closing without Save
 * leaves the folder unchanged. Save_Click validates the name, writes the copies back and sets
 * DialogResult to true.
 */
using System.Windows;
using Courier.Models;

namespace Courier.Views;

/// <summary>Edit a folder's (or collection's) name, auth and (for collections) variables — like Postman's collection "Edit".</summary>
public partial class FolderSettingsWindow : Window
{
    private readonly FolderNode _folder;
    private readonly AuthSettings _auth;
    private readonly KeyValueList? _variables;

    public FolderSettingsWindow(FolderNode folder)
    {
        InitializeComponent();
        _folder = folder;
        // Cloned so changes reach the folder only when Save is clicked.
        _auth = folder.Auth.Clone();
        var isCollection = folder is CollectionModel;
        Title = (isCollection ? "Collection: " : "Folder: ") + folder.Name;
        NameBox.Text = folder.Name;
        Auth.AllowInherit = !isCollection;   // a collection is what others inherit from — it can't inherit itself
        Auth.DataContext = _auth;
        AuthHint.Text = isCollection
            ? "Requests and folders set to \"Inherit auth from parent\" use this."
            : "Requests in this folder set to \"Inherit auth from parent\" use this. Choose Inherit to use the collection's auth.";
        // An unsupported type is left in the clone untouched, so it survives Save unless another
        // type is chosen.
        if (!_auth.IsSupported)
        {
            UnsupportedNote.Text = $"This uses \"{_auth.Type}\" auth from Postman, which SytaZo can't send. It's kept as-is unless you pick another type.";
            UnsupportedNote.Visibility = Visibility.Visible;
        }

        if (folder is CollectionModel collection)
        {
            // A copy of the filled rows only; the grid edits this list, not collection.Variables.
            _variables = new KeyValueList(collection.Variables.Filled);
            VariablesGrid.ItemsSource = _variables;
        }
        else VariablesTab.Visibility = Visibility.Collapsed;

        Loaded += (_, _) => NameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names are rejected and the dialog stays open.
        if (NameBox.Text.Trim().Length == 0) { Dialogs.Error("The name can't be empty."); return; }
        _folder.Name = NameBox.Text.Trim();
        // The clone itself is assigned, not copied field by field.
        _folder.Auth = _auth;
        // Only filled rows are written back, so empty grid rows are dropped.
        if (_folder is CollectionModel collection && _variables != null) collection.Variables.ReplaceAll(_variables.Filled);
        DialogResult = true;
    }
}
