using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Courier.Services;
using Courier.ViewModels;

namespace Courier.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Kept so the licence button can reach the same licence object after the constructor has run.
    /// </summary>
    private readonly MainViewModel _main;

    public AboutWindow(MainViewModel main)
    {
        InitializeComponent();
        _main = main;
        // The build date uses "d MMMM yyyy", so the month name follows the current culture and the
        // day has no leading zero.
        VersionText.Text = $"Version {ProductInfo.VersionText} (built {ProductInfo.BuildDate:d MMMM yyyy})";
        CopyrightText.Text = $"© {DateTime.Now.Year} {ProductInfo.Company}. All rights reserved.";
        LicenseText.Text = main.License.Status.Detail;
        // The update-check clause is added only when UpdateChecker.IsConfigured; otherwise the
        // sentence just ends with a period.
        DataText.Text = "Everything is stored as plain files on this computer. Nothing is uploaded; the only network traffic is the requests you send" +
            (UpdateChecker.IsConfigured ? " and a daily check for new versions (can be switched off in Settings)." : ".") +
            "\nCollections & environments: " + main.Store.WorkspaceDir +
            "\nSettings & history: " + WorkspaceStore.AppDataDir;
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow(_main.License) { Owner = this }.ShowDialog();
        // ShowDialog blocks until the licence window closes, so re-reading the status here picks
        // up any change made in it.
        LicenseText.Text = _main.License.Status.Detail;
    }

    private void Notices_Click(object sender, RoutedEventArgs e)
    {
        // The resource name must match the manifest name exactly; if it isn't found the stream is
        // null and a fallback message is shown instead of throwing.
        using var stream = typeof(AboutWindow).Assembly.GetManifestResourceStream("ThirdPartyNotices.txt");
        var text = stream == null ? "Notices not found." : new StreamReader(stream).ReadToEnd();
        var window = new Window { Title = "Third-party notices", Owner = this, Width = 760, Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.Content = new System.Windows.Controls.TextBox
        {
            Text = text, IsReadOnly = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0), Padding = new Thickness(10)
        };
        window.ShowDialog();
    }

    private void DataFolder_Click(object sender, RoutedEventArgs e)
    {
        // The path is wrapped in quotes so a folder path with spaces reaches explorer.exe as one
        // argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{WorkspaceStore.AppDataDir}\"") { UseShellExecute = true });
    }
}
