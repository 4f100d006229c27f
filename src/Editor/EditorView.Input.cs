/*
 * Handles the editor tab's keyboard shortcuts, its close, discard and open-in-new-tab flows, and
 * the refresh of toolbar buttons and status texts. The close, discard and open-in-new-tab methods
 * each first commit any inline text edit and cancel any drag, so prompts, clipboard copies and
 * saves see finished edits. OnPreviewKeyDown sends Ctrl chords to file, clipboard, history and
 * zoom commands, and plain or Shift keys to deleting, z-order, nudging and tool choice.
 * UpdateCommandStates, UpdateInfo and UpdateHint read the selection, document, zoom and active
 * tool to keep the toolbar and status texts in step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Editor.Annotations;
using Caldevel.Resources;
using Caldevel.Settings;

namespace Caldevel.Editor
{
    /// <summary>The editor surface: annotation overlays and editing interactions.</summary>
    public partial class EditorView : UserControl
    {
        // Opening goes through the App, which can turn it into a new tab of the existing window
        private void OpenInNewTab(BitmapSource image)
        {
            // Settles any pending text edit or drag in this tab before the App opens the image
            // elsewhere.
            CommitTextEdit();
            CancelDrag();
            App.Instance.OpenEditor(image);
        }

        private bool ConfirmDiscard(string question)
        {
            CommitTextEdit();
            CancelDrag();
            // No prompt is shown when nothing changed or the document holds zero annotation items;
            // for example, an untouched capture returns true at once.
            if (!_dirty || _doc.Items.Count == 0) return true;
            // The caller's question is inserted into the localized warning, and only an OK answer
            // allows the discard.
            return ShowMessage(string.Format(Strings.Editor_DiscardWarning, question),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        /// <summary>Attempts to close this tab; prompts about unsaved changes unless forced.</summary>
        public bool TryClose(bool force = false, bool confirm = true)
        {
            CommitTextEdit();
            CancelDrag();
            // The prompt appears only when the close is not forced, confirmation is requested and
            // NeedsCloseConfirmation holds. Cancel keeps the tab open and returns false, Yes
            // copies the image to the clipboard before closing, and No closes without copying.
            if (!force && confirm && NeedsCloseConfirmation)
            {
                var result = ShowMessage(Strings.Editor_CloseUnsaved,
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel) return false;
                if (result == MessageBoxResult.Yes) CopyToClipboard();
            }

            // After an export, a normal close asks the App to ignore what is currently on the
            // clipboard; a forced close skips this.
            if (!force && _exported) App.Instance.IgnoreCurrentClipboard();
            // Teardown runs only once the close goes ahead: settings are saved, the update
            // availability handler is detached and the hint timer is stopped.
            SettingsStore.Save(_settings);
            App.Instance.Updates.AvailabilityChanged -= OnUpdateAvailabilityChanged;
            _hintResetTimer.Stop();
            return true;
        }

        #region Input

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While typing inside a text box (the inline editor or the gradient dial's angle box),
            // all keys go into the text itself; while the emoji picker is open, the editor
            // shortcuts are off
            if (Keyboard.FocusedElement is TextBox) return;
            if (EmojiPicker.IsOpen) return;

            var modifiers = Keyboard.Modifiers;
            bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
            bool shift = modifiers.HasFlag(ModifierKeys.Shift);
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this
            // reads the real key either way.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (ctrl)
            {
                switch (key)
                {
                    // Ctrl+Shift+C copies just the selected annotation, while plain Ctrl+C copies
                    // the whole image. Cases that return early leave the key unhandled when there
                    // is nothing to act on.
                    case Key.C: if (shift) { if (_selected is not null) CopyAnnotation(_selected); } else CopyToClipboard(); break;
                    case Key.X: if (_selected is null) return; CutAnnotation(_selected); break;
                    case Key.V: Paste(); break;
                    case Key.S: if (shift) SaveAs(); else Save(); break;
                    case Key.O: OpenImageFile(); break;
                    case Key.P: Print(); break;
                    case Key.N: StartNewSnip(); break;
                    case Key.Delete: DiscardAndStartBlank(); break;
                    case Key.Z: if (shift) Redo(); else Undo(); break;
                    case Key.Y: Redo(); break;
                    case Key.U: if (!CanUpload) return; Upload(); break;
                    case Key.D: if (_selected is null) return; Duplicate(_selected); break;
                    case Key.T: if (!shift) return; RecognizeText(); break;
                    case Key.F: if (!shift) return; Flatten(); break;
                    case Key.H: ToggleToolbars(); break;
                    case Key.R: ToggleRulers(); break;
                    case Key.D0: case Key.NumPad0: ZoomToFit(); break;
                    case Key.D1: case Key.NumPad1: SetZoom(1); break;
                    case Key.OemPlus: case Key.Add: ZoomBy(1.25); break;
                    case Key.OemMinus: case Key.Subtract: ZoomBy(1 / 1.25); break;
                    // Ctrl chords not listed here stay unhandled and pass on to other handlers.
                    default: return;
                }
                e.Handled = true;
                return;
            }

            // Past this point only no modifier or Shift alone is accepted, so Alt or Windows-key
            // combinations are ignored.
            if (modifiers != ModifierKeys.None && modifiers != ModifierKeys.Shift) return;

            // Shift makes nudges ten units instead of one; Shift+Left moves the selection by (-10,
            // 0).
            double step = shift ? 10 : 1;
            switch (key)
            {
                case Key.Back: DeleteSelected(); break;
                case Key.Delete: if (shift) DeleteAll(); else DeleteSelected(); break;
                case Key.Enter:
                    if (_selected is not TextAnnotation text) return;
                    // Enter starts editing only for a selected text annotation, passing a snapshot
                    // from CaptureState taken before the edit.
                    BeginTextEdit(text, false, _doc.CaptureState());
                    break;
                case Key.Escape:
                    // Escape first cancels a drag in progress; only a later press clears the
                    // selection.
                    if (_drag != DragMode.None) CancelDrag();
                    else SetSelected(null);
                    break;

                // Home and End move the selection to the front or back, while PageUp and PageDown
                // move it one step.
                case Key.Home: if (_selected is null) return; Reorder(_selected, ZOrder.Front); break;
                case Key.PageUp: if (_selected is null) return; Reorder(_selected, ZOrder.Forward); break;
                case Key.PageDown: if (_selected is null) return; Reorder(_selected, ZOrder.Backward); break;
                case Key.End: if (_selected is null) return; Reorder(_selected, ZOrder.Back); break;

                // Arrow keys: moves the selection by one pixel, or ten with Shift
                case Key.Left: if (_selected is null) return; Nudge(new Vector(-step, 0)); break;
                case Key.Right: if (_selected is null) return; Nudge(new Vector(step, 0)); break;
                case Key.Up: if (_selected is null) return; Nudge(new Vector(0, -step)); break;
                case Key.Down: if (_selected is null) return; Nudge(new Vector(0, step)); break;

                // Letter keys pick tools; because Shift alone passes the modifier check, Shift+R
                // still selects Rectangle.
                case Key.V: SelectTool(ToolKind.Select); break;
                case Key.R: SelectTool(ToolKind.Rectangle); break;
                case Key.E: SelectTool(ToolKind.Ellipse); break;
                case Key.F: SelectTool(ToolKind.Shape); break;
                case Key.L: SelectTool(ToolKind.Line); break;
                case Key.A: SelectTool(ToolKind.Arrow); break;
                case Key.T: SelectTool(ToolKind.Text); break;
                case Key.S: SelectTool(ToolKind.Step); break;
                case Key.C: SelectTool(ToolKind.Cursor); break;
                case Key.J: SelectTool(ToolKind.Emoji); break;
                case Key.H: SelectTool(ToolKind.Highlight); break;
                case Key.B: SelectTool(ToolKind.Blur); break;
                case Key.X: SelectTool(ToolKind.Crop); break;
                case Key.G: SelectTool(ToolKind.Eraser); break;

                default: return;
            }
            e.Handled = true;
        }

        #endregion

        #region UI helpers

        private void UpdateCommandStates()
        {
            UndoButton.IsEnabled = _undo.CanUndo;
            RedoButton.IsEnabled = _undo.CanRedo;
            DeleteButton.IsEnabled = _selected is not null;

            // The index is -1 when nothing is selected or the selection is not in the document,
            // which hides the arrange group and unchecks its toggle.
            int idx = _selected is not null ? _doc.Items.IndexOf(_selected) : -1;
            SetVisible(ArrangeGroup, idx >= 0);
            if (idx < 0) ArrangeToggle.IsChecked = false;

            bool flip = _selected?.CanFlip == true;
            FlipHButton.IsEnabled = flip;
            FlipVButton.IsEnabled = flip;
            bool rotate = _selected?.CanRotate == true;
            RotateLeftButton.IsEnabled = rotate;
            RotateRightButton.IsEnabled = rotate;
            // With three items, index 2 is the top, so Forward is disabled; index 0 is the bottom,
            // so Backward is disabled.
            ForwardButton.IsEnabled = idx >= 0 && idx < _doc.Items.Count - 1;
            BackwardButton.IsEnabled = idx > 0;
        }

        private void UpdateInfo()
        {
            // A 1920 by 1080 document at zoom 1.5 shows "1920 × 1080 px · 150%", with the
            // percentage rounded by Math.Round.
            InfoText.Text = $"{_doc.Width} × {_doc.Height} px   ·   {Math.Round(_zoom * 100)}%";
        }

        private void ShowTemporaryHint(string message)
        {
            HintText.Text = message;
            // Stopping before starting restarts the timer's interval from zero, so each new hint
            // gets the full time.
            _hintResetTimer.Stop();
            _hintResetTimer.Start();
        }

        private void UpdateHint()
        {
            // Inline text editing takes precedence over the unlocked-toolbar hint, which takes
            // precedence over the per-tool hint. Highlight and Eraser hints depend on the current
            // settings, and an unmatched tool gives an empty hint.
            if (_editingText is not null) { HintText.Text = Strings.Hint_TextEditing; return; }
            if (!_settings.ToolbarLocked) { HintText.Text = Strings.Hint_ToolbarUnlocked; return; }
            HintText.Text = _tool switch
            {
                ToolKind.Select => Strings.Hint_Select,
                ToolKind.Rectangle => Strings.Hint_Rectangle,
                ToolKind.Ellipse => Strings.Hint_Ellipse,
                ToolKind.Shape => Strings.Hint_Shape,
                ToolKind.Line => Strings.Hint_Line,
                ToolKind.Arrow => Strings.Hint_Arrow,
                ToolKind.Text => Strings.Hint_Text,
                ToolKind.Step => Strings.Hint_Step,
                ToolKind.Cursor => Strings.Hint_Cursor,
                ToolKind.Emoji => Strings.Hint_Emoji,
                ToolKind.Highlight => _settings.StraightHighlight ? Strings.Hint_HighlightStraight : Strings.Hint_HighlightFree,
                ToolKind.Blur => Strings.Hint_Blur,
                ToolKind.Crop => Strings.Hint_Crop,
                ToolKind.Eraser => IsBrushEraser ? Strings.Hint_EraserBrush : Strings.Hint_EraserSmart,
                _ => string.Empty
            };
        }

        #endregion
    }
}
