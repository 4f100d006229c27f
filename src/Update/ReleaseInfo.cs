namespace Caldevel.Update;

/// <summary>One published release, as read from the releases API.</summary>
public sealed class ReleaseInfo
{
    /// <summary>The version from the tag, without its leading "v".</summary>
    public required Version Version { get; init; }
    public required string Tag { get; init; }
    public DateTimeOffset? Date { get; init; }
    /// <summary>The release notes, in Markdown.</summary>
    public string? Body { get; init; }
    /// <summary>The download address of the release's setup .exe, or null when it has none.</summary>
    public string? InstallerUrl { get; init; }
}
