/*
 * Holds one saved capture or recording as stored in the history file; the JsonIgnore properties
 * are computed for display and never written.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using Caldevel.Resources;

namespace Caldevel.History;

public enum HistoryKind { Snip, Mp4, Gif }

public sealed class HistoryEntry {
    public HistoryKind Kind      { get; set; }
    public string      FilePath  { get; set; }
    public string      Url       { get; set; }
    /// <summary>File name of the thumbnail in the history folder, if any.</summary>
    public string      Thumbnail { get; set; }
    public int         Width     { get; set; }
    public int         Height    { get; set; }

    [JsonIgnore]
    public string Name =>
        !string.IsNullOrEmpty(FilePath) ? Path.GetFileName(FilePath)
        : !string.IsNullOrEmpty(Url)    ? Url.TrimEnd('/').Split('/')[^1]
        : "";

    [JsonIgnore]
    public string KindText => Kind switch {
        HistoryKind.Mp4 => "Screencast (MP4)",
        HistoryKind.Gif => "Screencast (GIF)",
        _               => Strings.Snip_Name,
    };

    [JsonIgnore]
    public bool FileExists => !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath);

    /// <summary>
    /// These defaults apply to newly created entries; when loading, values present in the JSON
    /// replace them.
    /// </summary>
    public string   Id   { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.Now;
}
