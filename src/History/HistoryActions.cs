/*
 * Builds and runs the actions offered for a history entry. CommandsFor pairs each label and glyph
 * with an enabled flag, based on whether the entry's file still exists and whether it has a link,
 * and binds a closure to that entry. Every launch goes through Run, so a failing process start or
 * folder creation becomes a warning box instead of an exception. Clipboard writes that report
 * failure show a busy message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Caldevel.Editor;
using Caldevel.Infrastructure;
using Caldevel.Resources;

namespace Caldevel.History;

public static class HistoryActions {
    /// <summary>The context-menu commands for an entry; a null item marks a separator.</summary>
    public static IReadOnlyList<HistoryCommand> CommandsFor(HistoryEntry entry) {
        // hasFile checks the disk at the moment the menu is built, so a file deleted since capture
        // disables the file commands; only snips whose file is still there count as images.
        bool hasFile = entry.FileExists;
        bool hasUrl  = !string.IsNullOrEmpty(entry.Url);
        bool isImage = hasFile && entry.Kind == HistoryKind.Snip;
        return new HistoryCommand[] {
            new(Strings.History_Open,         "\uE8E5", hasFile | hasUrl, () => Open(entry)),
            new(Strings.History_OpenInEditor, "\uE70F", isImage,          () => App.Instance.OpenFile(entry.FilePath)),
            new(Strings.History_OpenLink,     "\uE774", hasUrl,           () => Launch(entry.Url)),
            null,
            new(Strings.History_CopyLink,     "\uE71B", hasUrl,           () => Copy(entry.Url)),
            new(Strings.History_CopyImage,    "\uE8C8", isImage,          () => CopyImage(entry.FilePath)),
            new(Strings.History_CopyPath,     "\uE8C8", hasFile,          () => Copy(entry.FilePath)),
            new(Strings.History_ShowInFolder, "\uE838", hasFile,          () => ShowInFolder(entry.FilePath)),
        };
    }

    /// <summary>Opens the file, or else the link; tells the user when neither is left.</summary>
    public static void Open(HistoryEntry entry) {
        // The local file wins over the link: an entry with both opens the file, and opens the link
        // only when the file is gone.
        if (entry.FileExists) {
            Launch(entry.FilePath);
            return;
        }
        string url = entry.Url;
        if (!string.IsNullOrEmpty(url)) {
            Launch(url);
            return;
        }
        MessageBox.Show(string.Format(Strings.History_FileMissing, entry.FilePath), "caldevel",
                        MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void OpenFolder(string folder) {
        // Creates the folder first so opening it works even before anything was ever saved there;
        // a folder that cannot be made is reported like a failed launch.
        Run(() => {
            Directory.CreateDirectory(folder);
            Launch(folder);
        });
    }

    /// <summary>
    /// /select makes Explorer open the containing folder with the file highlighted; the path is
    /// quoted so spaces in it survive the argument split.
    /// </summary>
    private static void ShowInFolder(string path) =>
        Run(() => Process.Start("explorer.exe", "/select,\"" + path + "\""));

    /// <summary>
    /// Shell execute hands the path or URL to its registered default handler, so this one method
    /// opens images, videos, folders and web links alike.
    /// </summary>
    private static void Launch(string target) =>
        Run(() => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }));

    private static void Copy(string text) {
        if (!ClipboardWriter.SetText(text)) ClipboardBusy();
    }

    private static void CopyImage(string path) {
        try {
            // Loading the file can throw when it is missing or unreadable; that is reported with
            // the file name, separately from a busy clipboard.
            if (!ClipboardWriter.SetImage(PixelUtil.LoadFile(path), path)) ClipboardBusy();
        } catch (Exception ex) {
            MessageBox.Show(string.Format(Strings.History_CannotCopy, Path.GetFileName(path), ex.Message), "caldevel",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void ClipboardBusy() =>
        MessageBox.Show(Strings.Common_CopyFailedBusyLong, "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);

    private static void Run(Action action) {
        try {
            action();
        } catch (Exception ex) {
            MessageBox.Show(string.Format(Strings.History_OpenFailed, ex.Message), "caldevel",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
