using System.Windows;
using Caldevel.Infrastructure;
using Caldevel.Resources;
using Caldevel.Settings;

namespace Caldevel.Editor;

/// <summary>
/// Shown when editor is closed while tabs are still open, asks whether each tab closes with editor.
/// </summary>
public partial class CloseEditorDialog : Window
{
    /// <summary>
    /// Default used when the dialog is dismissed without a button, for example with the window's
    /// close box.
    /// </summary>
    public EditorCloseBehavior Choice { get; private set; } = EditorCloseBehavior.CloseAll;

    public CloseEditorDialog(int tabCount)
    {
        InitializeComponent();
        ThemeManager.Attach(this);

        // Singular and plural messages are kept as separate resource strings; the count is
        // inserted only into the plural one.
        MessageText.Text = tabCount == 1 ? Strings.CloseDialog_OneTab : string.Format(Strings.CloseDialog_ManyTabs, tabCount);
    }

    public bool Remember => RememberBox.IsChecked == true;

    private void CloseAll_Click(object sender, RoutedEventArgs e) => Finish(EditorCloseBehavior.CloseAll);

    private void KeepTabs_Click(object sender, RoutedEventArgs e) => Finish(EditorCloseBehavior.KeepTabs);

    private void Finish(EditorCloseBehavior choice)
    {
        Choice = choice;
        // Setting DialogResult closes the window and makes ShowDialog return true. Choice is set
        // first so it is ready when the caller reads it.
        DialogResult = true;
    }
}
