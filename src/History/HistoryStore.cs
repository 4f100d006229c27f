/*
 * Keeps the history list in memory after the first Load, writes the whole list back to
 * history.json after every change, and then raises Changed so open views rebuild. Entries and
 * Recent hand out that same cached list, so callers see later edits. Thumbnails are PNG files
 * named after the entry id in a history subfolder and are deleted when their entry leaves the
 * list. Failures to read, write or delete are swallowed, so a broken history never stops a
 * capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;
using Caldevel.Settings;

namespace Caldevel.History;

/// <summary>The saved captures and recordings, newest first, kept in history.json.</summary>
public static class HistoryStore {
    private const int MaxEntries    = 500;
    private const int ThumbnailSize = 240;

    private static List<HistoryEntry> _entries;

    private static string FilePath       => Path.Combine(SettingsStore.Folder, "history.json");
    public static string  ThumbnailFolder => Path.Combine(SettingsStore.Folder, "history");

    public static event Action Changed;

    public static IReadOnlyList<HistoryEntry> Entries => Load();

    public static void Add(HistoryKind kind, string filePath, string url, BitmapSource preview) {
        HistoryEntry entry = new() { Kind = kind, FilePath = filePath, Url = url };
        if (preview != null) {
            entry.Width     = preview.PixelWidth;
            entry.Height    = preview.PixelHeight;
            entry.Thumbnail = SaveThumbnail(entry.Id, preview);
        }
        List<HistoryEntry> entries = Load();
        entries.Insert(0, entry);
        // Trimming drops the oldest entries from the end; with 500 saved, adding one removes
        // exactly the last entry and its thumbnail file.
        while (entries.Count > MaxEntries) {
            DeleteThumbnail(entries[entries.Count - 1]);
            entries.RemoveAt(entries.Count - 1);
        }
        Save();
    }

    public static void Remove(HistoryEntry entry) {
        // List.Remove matches by reference here, so the entry must come from this list; an unknown
        // entry changes nothing and raises no event.
        if (!Load().Remove(entry)) return;
        DeleteThumbnail(entry);
        Save();
    }

    public static void Clear() {
        foreach (HistoryEntry entry in Load()) DeleteThumbnail(entry);
        Load().Clear();
        Save();
    }

    public static string ThumbnailPath(HistoryEntry entry) =>
        string.IsNullOrEmpty(entry.Thumbnail) ? null : Path.Combine(ThumbnailFolder, entry.Thumbnail);

    /// <summary>The image in the file, or null when it cannot be read.</summary>
    public static BitmapSource PreviewOf(string file) {
        try {
            return PixelUtil.LoadFile(file);
        } catch (Exception) {
            return null;
        }
    }

    public static IEnumerable<HistoryEntry> Recent(int count) => Load().Take(count);

    private static List<HistoryEntry> Load() {
        if (_entries != null) return _entries;
        try {
            if (File.Exists(FilePath))
                _entries = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath), Options);
        } catch (Exception) {
            // A damaged history file starts a fresh history.
        }
        _entries ??= [];
        // Null items in the JSON array are dropped so every caller can assume non-null entries.
        _entries.RemoveAll(entry => entry == null);
        return _entries;
    }

    private static void Save() {
        try {
            Directory.CreateDirectory(SettingsStore.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Load(), Options));
        } catch (Exception) {
            // The history is a convenience; a failed write must not break a capture.
        }
        // Changed fires even when the write failed, because the in-memory list did change.
        Changed?.Invoke();
    }

    private static string SaveThumbnail(string id, BitmapSource image) {
        try {
            // The longest side is capped at ThumbnailSize: a 1920x1080 image scales by 240/1920 =
            // 0.125 to 240x135, while a 200x100 image gets min(1, 1.2) = 1 and is kept as is.
            double scale = Math.Min(1d, (double)ThumbnailSize / Math.Max(image.PixelWidth, image.PixelHeight));
            BitmapSource small = scale < 1d ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image;
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(small));
            Directory.CreateDirectory(ThumbnailFolder);
            string name = id + ".png";
            using FileStream stream = new(Path.Combine(ThumbnailFolder, name), FileMode.Create, FileAccess.Write);
            encoder.Save(stream);
            return name;
        } catch (Exception) {
            return null;
        }
    }

    private static void DeleteThumbnail(HistoryEntry entry) {
        string path = ThumbnailPath(entry);
        if (path == null) return;
        try {
            File.Delete(path);
        } catch (Exception) {
            // A locked thumbnail is left behind.
        }
    }

    /// <summary>
    /// The enum converter stores Kind by its name, e.g. "Mp4", rather than as a number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
}
