/*
 * User control for editing auth settings, whose type list depends on AllowInherit. When it is true
 * the combo offers AuthSettings.AllTypes, and when it is false it offers TypesWithoutInherit.
 */
using System.Windows;
using System.Windows.Controls;
using Courier.Models;

namespace Courier.Views;

public partial class AuthEditor : UserControl
{
    /// <summary>
    /// The default is true; the change callback runs only when the value actually changes.
    /// </summary>
    public static readonly DependencyProperty AllowInheritProperty =
        DependencyProperty.Register(nameof(AllowInherit), typeof(bool), typeof(AuthEditor),
            new PropertyMetadata(true, (d, _) => ((AuthEditor)d).UpdateTypes()));

    public AuthEditor()
    {
        InitializeComponent();
        // Needed because the property callback doesn't fire for the default value, so the combo
        // would otherwise start with no items.
        UpdateTypes();
    }

    /// <summary>Collections can't pick "Inherit" (they're the thing being inherited from).</summary>
    public bool AllowInherit
    {
        get => (bool)GetValue(AllowInheritProperty);
        set => SetValue(AllowInheritProperty, value);
    }

    private void UpdateTypes() => TypeBox.ItemsSource = AllowInherit ? AuthSettings.AllTypes : AuthSettings.TypesWithoutInherit;
}
