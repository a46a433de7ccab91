/*
 * Wraps a grid editor whose rows come from any non-generic IList, with dependency properties for
 * the row list, the key and value column headers, and whether the description column shows. The
 * header and visibility properties push each new value straight onto the named columns through
 * change callbacks. Each row's remove button deletes its own item from the bound list.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Courier.Views;

/// <summary>
/// Reusable spreadsheet-style editor for key/value tables.
/// </summary>
public partial class KeyValueGrid : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IList), typeof(KeyValueGrid));

    /// <summary>
    /// Change callbacks run only when the value actually changes, so these defaults are never
    /// pushed to the columns themselves. Setting ShowDescription to false collapses the column, and
    /// setting it back to true shows it again.
    /// </summary>
    public static readonly DependencyProperty ShowDescriptionProperty =
        DependencyProperty.Register(nameof(ShowDescription), typeof(bool), typeof(KeyValueGrid),
            new PropertyMetadata(true, (d, e) => ((KeyValueGrid)d).DescriptionColumn.Visibility =
                (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public static readonly DependencyProperty KeyHeaderProperty =
        DependencyProperty.Register(nameof(KeyHeader), typeof(string), typeof(KeyValueGrid),
            new PropertyMetadata("Key", (d, e) => ((KeyValueGrid)d).KeyColumn.Header = e.NewValue));

    public static readonly DependencyProperty ValueHeaderProperty =
        DependencyProperty.Register(nameof(ValueHeader), typeof(string), typeof(KeyValueGrid),
            new PropertyMetadata("Value", (d, e) => ((KeyValueGrid)d).ValueColumn.Header = e.NewValue));

    public KeyValueGrid() => InitializeComponent();

    public IList? ItemsSource
    {
        get => (IList?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public bool ShowDescription
    {
        get => (bool)GetValue(ShowDescriptionProperty);
        set => SetValue(ShowDescriptionProperty, value);
    }

    public string KeyHeader
    {
        get => (string)GetValue(KeyHeaderProperty);
        set => SetValue(KeyHeaderProperty, value);
    }

    public string ValueHeader
    {
        get => (string)GetValue(ValueHeaderProperty);
        set => SetValue(ValueHeaderProperty, value);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row item. A null DataContext or a null
        // ItemsSource leaves the list untouched.
        if (sender is FrameworkElement { DataContext: { } item })
        {
            ItemsSource?.Remove(item);
        }
    }
}
