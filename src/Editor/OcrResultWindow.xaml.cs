/*
 * Runs text recognition on an image and shows the result in a text box that becomes editable once
 * recognition ends. Open is the only way to create the window: it shows it busy and starts
 * recognition, exposing that task as Completion. RecognizeAsync fills the box or shows an error,
 * and it clears the busy state in either case. Copy takes the selection if there is one, otherwise
 * all the text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;
using Caldevel.Resources;

namespace Caldevel.Editor;

/// <summary>
/// Shows the text read from a capture in a text box, so it can be selected and copied.
/// </summary>
public partial class OcrResultWindow : Window
{
    /// <summary>Completes once recognition has finished and the result is on screen.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Private, so windows come only from Open, which also starts recognition.
    /// </summary>
    OcrResultWindow()
    {
        InitializeComponent();
        ThemeManager.Attach(this);
    }

    public static OcrResultWindow Open(BitmapSource image, Window? owner = null)
    {
        var window = new OcrResultWindow();
        // An owner is used only while it is visible; otherwise the default startup location
        // applies.
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        window.SetBusy(true);
        window.Show();
        window.Activate();
        window.Completion = window.RecognizeAsync(image);
        return window;
    }

    async Task RecognizeAsync(BitmapSource image)
    {
        try
        {
            ShowText(await OcrService.RecognizeAsync(image));
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are shown as they are, and any other failure is
            // wrapped in Ocr_Failed.
            ShowError(ex is InvalidOperationException ? ex.Message : string.Format(Strings.Ocr_Failed, ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    void SetBusy(bool busy)
    {
        ResultBox.IsReadOnly = busy;
        // Copy stays disabled while busy or empty; after ShowError the box is empty and disabled,
        // so it stays off.
        CopyButton.IsEnabled = !busy && ResultBox.Text.Length > 0;
        if (busy)
        {
            StatusText.Text = Strings.Ocr_Recognizing;
        }
    }

    void ShowText(string text)
    {
        ResultBox.Text = text;

        var empty = text.Trim().Length == 0;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // Counts only non-blank lines: "a\n\nb\n" gives 2.
        var lines = text.Split('\n').Count(line => line.Trim().Length > 0);
        StatusText.Text = empty
            ? string.Empty
            : string.Format(lines == 1 ? Strings.Ocr_RecognizedOne : Strings.Ocr_RecognizedMany, lines);

        if (!empty)
        {
            ResultBox.Focus();
            ResultBox.SelectAll();
        }
    }

    void ShowError(string message)
    {
        ResultBox.Text = string.Empty;
        ResultBox.IsEnabled = false;
        EmptyText.Text = message;
        EmptyPanel.Visibility = Visibility.Visible;
        StatusText.Text = string.Empty;
    }

    void ResultBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // The selection can change while text is set before loading, and the label is then left as
        // it is.
        if (!IsLoaded)
        {
            return;
        }

        // The label names the selection only when part of the text is selected; no selection or a
        // full selection copies everything.
        CopyLabel.Text = ResultBox.SelectionLength > 0 && ResultBox.SelectionLength < ResultBox.Text.Length
            ? Strings.Ocr_CopySelection
            : Strings.Common_Copy;
        CopyButton.IsEnabled = !ResultBox.IsReadOnly && ResultBox.Text.Length > 0;
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = ResultBox.SelectionLength > 0 ? ResultBox.SelectedText : ResultBox.Text;
        StatusText.Text = ClipboardWriter.SetText(text) ? Strings.Common_CopiedToClipboard : Strings.Common_CopyFailedBusy;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
