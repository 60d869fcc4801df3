/*
 * Builds a modal dialog whose mode is fixed at construction: a non-null prompt default shows the
 * text box with OK and Cancel, otherwise confirm picks Yes/No or a lone OK. OnAccept and OnCancel
 * set DialogResult, and PromptResult reads the box afterwards.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NvrViewer.Resources;

namespace NvrViewer;

/// <summary>
/// Dark-themed replacement for System.Windows.MessageBox. Pass a prompt default
/// and the same window becomes a single-line text prompt instead.
/// </summary>
public partial class MessageWindow : Window
{
    internal MessageWindow(string title, string text, DialogKind kind, bool confirm,
        string? promptDefault = null)
    {
        InitializeComponent();

        TitleText.Text = title;
        BodyText.Text = text;
        GlyphText.Text = kind switch
        {
            DialogKind.Warning => "!",
            DialogKind.Question => "?",
            _ => "i"
        };
        // Every kind other than Warning uses the accent brush.
        Glyph.Background = (Brush)FindResource(
            kind == DialogKind.Warning ? "WarningBrush" : "AccentBrush");

        if (promptDefault != null)
        {
            InputBox.Visibility = Visibility.Visible;
            InputBox.Text = promptDefault;
            // Focus and selection wait for Loaded, so typing replaces the whole default once
            // shown.
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
            PrimaryButton.Content = Strings.Common_Ok;
            SecondaryButton.Content = Strings.Common_Cancel;
            SecondaryButton.Visibility = Visibility.Visible;
        }
        else
        {
            PrimaryButton.Content = confirm ? Strings.Common_Yes : Strings.Common_Ok;
            if (confirm)
            {
                SecondaryButton.Content = Strings.Common_No;
                SecondaryButton.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>Entered text when invoked in prompt mode; null in normal mode.</summary>
    public string? PromptResult => InputBox.Visibility == Visibility.Visible ? InputBox.Text : null;

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Released-button events are skipped, and any exception DragMove throws is swallowed.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        try { DragMove(); }
        catch { /* ignore edge-case drag failures */ }
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and becomes its return value.
    /// </summary>
    private void OnAccept(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
