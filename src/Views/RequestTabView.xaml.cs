/*
 * Code-behind for a request tab. It focuses the URL box when a tab with an empty URL becomes
 * visible, and its remove buttons delete a test, extract or form row from the tab's view model.
 */
using Courier.Models;
using Courier.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Courier.Views;

/// <summary>A single request tab. Receives the active RequestTabViewModel as its DataContext.</summary>
public partial class RequestTabView : UserControl
{
    public RequestTabView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && DataContext is RequestTabViewModel { Url: "" })
            {
                // Posted at Input priority, so focusing waits until the dispatcher has processed
                // the visibility change instead of running inside the event.
                Dispatcher.BeginInvoke(new Func<bool>(() => UrlBox.Focus()),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
    }

    private void RemoveTest_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row being removed, while the control's own DataContext
        // is the tab's view model that owns the list.
        if (sender is FrameworkElement { DataContext: TestRule rule } && DataContext is RequestTabViewModel vm)
        {
            vm.Tests.Remove(rule);
        }
    }

    private void RemoveExtract_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ExtractRule rule } && DataContext is RequestTabViewModel vm)
        {
            vm.Extracts.Remove(rule);
        }
    }

    private void RemoveFormRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: KeyValueItem row } && DataContext is RequestTabViewModel vm)
        {
            vm.FormData.Remove(row);
        }
    }

}
