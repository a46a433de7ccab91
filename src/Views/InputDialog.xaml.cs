/*
 * Modal text prompt whose box opens focused with the initial text fully selected. The multiline
 * variant widens the window and turns the box into a wrapping, scrollable monospace editor that
 * accepts Enter. Callers read Value after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Courier.Views;

/// <summary>A simple one-line / multi-line text prompt.</summary>
public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string initial, bool multiline)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = initial;
        if (multiline)
        {
            Width = 680;
            ValueBox.AcceptsReturn = true;
            ValueBox.TextWrapping = TextWrapping.Wrap;
            ValueBox.Height = 260;
            ValueBox.VerticalContentAlignment = VerticalAlignment.Top;
            ValueBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ValueBox.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            ValueBox.FontSize = 12;
        }
        // Focus and selection wait for Loaded, so typing replaces the initial text straight away.
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    public string Value => ValueBox.Text;

    /// <summary>
    /// Setting DialogResult closes the window and makes ShowDialog return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
