using System.Collections.Generic;

namespace Caldevel.Editor.Emoji;

/// <summary>
/// Metadata for one emoji. The sheet cell positions and every fully-qualified
/// codepoint string come from Twemoji's file names, so the sheet png and the
/// annotation text always agree.
/// </summary>
public sealed class EmojiInfo
{
    /// <summary>The fully-qualified codepoint string, as Twemoji names the file.</summary>
    public required string Unified { get; init; }
    /// <summary>The display name, in the UI language where one is available.</summary>
    public required string Name { get; init; }
    /// <summary>The short name.</summary>
    public required string ShortName { get; init; }
    /// <summary>The group, which names the picker category.</summary>
    public required string Category { get; init; }
    /// <summary>The keywords, '|'-separated with a bar at each end, for search.</summary>
    public required string Keywords { get; init; }

    /// <summary>Sheet cell column.</summary>
    public required int SheetX { get; init; }
    /// <summary>Sheet cell row.</summary>
    public required int SheetY { get; init; }

    /// <summary>
    /// The skin-tone variants, keyed by tone, each the fully-qualified
    /// codepoint string Twemoji names its cell with plus its sheet cell.
    /// Absent for emoji without tones - the picker then offers the default only.
    /// </summary>
    public IReadOnlyDictionary<SkinTone, (string Unified, int SheetX, int SheetY)>? Skins { get; init; }

    /// <summary>
    /// True whenever tone data was present in the data, even if that object held no entries.
    /// </summary>
    public bool HasSkinTones => Skins is not null;
}
