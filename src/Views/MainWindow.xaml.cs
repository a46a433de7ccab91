/*
 * Hosts the main view model and relays window-level input to it: tree keys and menu actions,
 * history clicks, tab closing, and file drops. On construction it sizes the window from saved
 * settings and starts an update check a few seconds after load. On closing it asks the view model
 * to confirm, then writes the window's size and maximized state back to settings and saves them.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Courier.Models;
using Courier.ViewModels;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;

namespace Courier.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        var s = vm.Settings;
        // Saved sizes are capped to the virtual screen and floored at the minimum. For example, a
        // saved width of 5000 on a 1920-wide virtual screen becomes 1920, as long as that is not
        // below MinWidth.
        Width = Math.Max(MinWidth, Math.Min(s.WindowWidth, SystemParameters.VirtualScreenWidth));
        Height = Math.Max(MinHeight, Math.Min(s.WindowHeight, SystemParameters.VirtualScreenHeight));
        if (s.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }

        Loaded += async (_, _) =>
        {
            // Don't collide with the startup license + changelog dialogs.
            await Task.Delay(TimeSpan.FromSeconds(5));
            await _vm.CheckForUpdatesAsync(false);
        };
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // When ConfirmExit returns false the close is cancelled and no settings are written.
        if (!_vm.ConfirmExit())
        {
            e.Cancel = true;
            return;
        }
        _vm.Settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only from the normal state. A maximized or minimized close therefore
        // keeps the previous restore size instead of saving those dimensions.
        if (WindowState == WindowState.Normal)
        {
            _vm.Settings.WindowWidth = ActualWidth;
            _vm.Settings.WindowHeight = ActualHeight;
        }
        _vm.SaveSettings();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Called by a second launch of the app so a duplicate click focuses this window.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        Topmost = true;      // brief hack so Windows lets a different process grab focus
        Topmost = false;
        Focus();
    }

    // --- drag & drop (files anywhere on window) ---
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Offering Copy only for file drops makes the cursor show that any other dragged data will
        // be refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            // Dropped folders and paths that no longer exist are filtered out, since File.Exists
            // is false for directories.
            _vm.ImportFiles(files.Where(File.Exists));
        }
    }

    private void RequestNode_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RequestNode node })
        {
            _vm.OpenRequest(node);
        }
    }

    private void Tree_KeyDown(object sender, KeyEventArgs e)
    {
        if (Tree.SelectedItem is not CollectionNode node)
        {
            return;
        }
        switch (e.Key)
        {
            // Enter opens only request nodes and falls through unhandled on other nodes. Delete
            // and F2 pass action names through the same TreeAction path the context menu uses.
            case Key.Enter when node is RequestNode request:
                _vm.OpenRequest(request);
                e.Handled = true;
                break;
            case Key.Delete:
                _vm.TreeAction("Delete", node);
                e.Handled = true;
                break;
            case Key.F2:
                _vm.TreeAction("Rename", node);
                e.Handled = true;
                break;
        }
    }

    private void TreeMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the action name handed to TreeAction, and its DataContext is
        // the node the menu belongs to.
        if (sender is MenuItem { Tag: string action, DataContext: CollectionNode node })
        {
            _vm.TreeAction(action, node);
        }
    }

    private void HistoryItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: HistoryEntry entry })
        {
            _vm.OpenHistoryCommand.Execute(entry);
        }
    }

    private void HistoryOpen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: HistoryEntry entry })
        {
            _vm.OpenHistoryCommand.Execute(entry);
        }
    }

    private void HistoryDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: HistoryEntry entry })
        {
            _vm.DeleteHistoryCommand.Execute(entry);
        }
    }

    private void TabHeader_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && sender is ListBoxItem { DataContext: RequestTabViewModel tab })
        {
            _vm.CloseTabCommand.Execute(tab);
            e.Handled = true;
        }
    }

    /// <summary>Mouse wheel scrolls the tab strip sideways (no visible scrollbar).</summary>
    private void TabScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel delta is halved and subtracted. One notch up, usually a delta of 120, moves
        // the strip 60 units left, and one notch down moves it 60 units right.
        TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }
}
