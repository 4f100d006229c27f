using System;
using System.Runtime.InteropServices;
using System.Windows;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

internal static class AnnotationClipboard {
    private const string MarkerFormat = "Caldevel.Annotation";

    private static Annotation _item;
    private static string     _token;

    /// <summary>Copies the annotation; false when the shared clipboard is briefly unavailable.</summary>
    public static bool Set(Annotation item) {
        // A new token per copy ties the kept annotation to this exact clipboard write.
        string token = Guid.NewGuid().ToString("N");
        if (!ClipboardWriter.SetMarker(MarkerFormat, token)) return false;
        // The clone is kept only after the marker went onto the clipboard, so a failed write
        // leaves the previous copy in place.
        _item = item.Clone();
        _token = token;
        return true;
    }

    /// <summary>A fresh copy of the annotation, or null once anything else used the clipboard.</summary>
    public static Annotation Get() {
        if (_item == null) return null;
        try {
            // Any other clipboard write replaces the marker, so a token mismatch means the kept
            // annotation is stale. Each paste returns its own clone.
            return Clipboard.GetData(MarkerFormat) is string token && token == _token ? _item.Clone() : null;
        } catch (ExternalException) {
            return null;
        }
    }
}
