using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;

namespace Caldevel.Editor.Emoji;

/// <summary>A category from the official emoji ordering, with its display title.</summary>
/// <remarks>
/// <see cref="DutchTitle"/> is the Dutch label. <see cref="Title"/>
/// swaps it for the English key while the app runs in English, which is what lets
/// the picker tabs follow the UI language without a translation table.
/// </remarks>
public sealed record EmojiCategory(string Id, string DutchTitle, string IconEmoji)
{
    /// <summary>The title shown for this category in the picker, in the UI language.</summary>
    public string Title => UiLanguage.IsDutch ? DutchTitle : Id;
}

/// <summary>
/// The shipped emoji set: each emoji with the tinted variants Twemoji ships, and
/// the name/keyword/group data for browsing and search. Images are cut from one
/// bundled sheet.
/// </summary>
public static class EmojiCatalog
{
    private sealed record Data(IReadOnlyList<EmojiInfo> All, IReadOnlyDictionary<string, EmojiInfo> ByUnified);

    // The sheet is a uniform 66px pitch (64px cell + 2px gap). Cell 0 sits at (1,1).
    private const int CellSize = 64;
    /// <summary>
    /// Cell (x, y) starts at (x * 66 + 1, y * 66 + 1); column 2, row 3 is read from (133, 199) with
    /// a 64x64 size.
    /// </summary>
    private const int CellStride = 66;
    private const string AssetRoot = "pack://application:,,,/Assets/Emoji/";

    // The official groups in order, each with its Dutch title and tab icon.
    public static readonly IReadOnlyList<EmojiCategory> Categories = new[]
    {
        new EmojiCategory("Smileys & Emotion", "Smileys en emotie", "1f600"),
        new EmojiCategory("People & Body", "Mensen", "1f44b"),
        new EmojiCategory("Animals & Nature", "Dieren en natuur", "1f43b"),
        new EmojiCategory("Food & Drink", "Eten en drinken", "1f354"),
        new EmojiCategory("Activities", "Activiteiten", "26bd"),
        new EmojiCategory("Travel & Places", "Reizen en plaatsen", "1f697"),
        new EmojiCategory("Objects", "Objecten", "1f4a1"),
        new EmojiCategory("Symbols", "Symbolen", "2764-fe0f"),
        new EmojiCategory("Flags", "Vlaggen", "1f3c1"),
    };

    /// <summary>
    /// Both loaders run once, on whichever thread first asks; Preload only moves that first cost
    /// off the UI thread.
    /// </summary>
    private static readonly Lazy<BitmapSource> SheetLoader = new(LoadSheet);
    private static readonly Lazy<Data> DataLoader = new(LoadData);
    /// <summary>
    /// Keyed by sheet column and row, so two emoji or tones sharing a cell also share one frozen
    /// image.
    /// </summary>
    private static readonly ConcurrentDictionary<(int, int), ImageSource> Cells = new();
    /// <summary>
    /// Built with the class, so the fallback exists even when the sheet or the data cannot load.
    /// </summary>
    private static readonly ImageSource Placeholder = CreatePlaceholder();

    /// <summary>The full ordered catalog (the shipped subset), in official sheet order.</summary>
    public static IReadOnlyList<EmojiInfo> All => DataLoader.Value.All;

    /// <summary>Loads the sheet and the catalog off the UI thread, so opening the picker is instant.</summary>
    public static void Preload() => _ = Task.Run(() =>
    {
        _ = SheetLoader.Value;
        _ = DataLoader.Value;
    });

    public static EmojiInfo? Find(string unified)
        => DataLoader.Value.ByUnified.TryGetValue(unified, out var info) ? info : null;

    /// <summary>The emoji's image at a skin tone; an unknown emoji falls back to the thumbs-up, then a grey placeholder.</summary>
    public static ImageSource Get(string unified, SkinTone tone)
    {
        // An unknown codepoint shows the thumbs-up; only if that one is missing too does the grey
        // square appear.
        var info = Find(unified) ?? Find("1f44d");
        return info is null ? Placeholder : Get(info, tone);
    }

    /// <summary>The emoji's image at a skin tone, falling back to the default cell.</summary>
    public static ImageSource Get(EmojiInfo info, SkinTone tone)
    {
        int x, y;
        // Any tone an emoji does not ship falls back to its default cell instead of failing.
        if (tone == SkinTone.Default || info.Skins is null || !info.Skins.TryGetValue(tone, out var skin))
        {
            x = info.SheetX;
            y = info.SheetY;
        }
        else
        {
            x = skin.SheetX;
            y = skin.SheetY;
        }
        return Cells.GetOrAdd((x, y), key =>
        {
            var cell = new CroppedBitmap(SheetLoader.Value,
                new Int32Rect(key.Item1 * CellStride + 1, key.Item2 * CellStride + 1, CellSize, CellSize));
            // Frozen so the cached image can be shared across threads, including images cut during
            // Preload.
            cell.Freeze();
            return cell;
        });
    }

    /// <summary>The placed text: the emoji's codepoints in the chosen tone.</summary>
    public static string ToText(EmojiInfo info, SkinTone tone)
    {
        // Same fallback as image lookup, so the placed text always matches the cell that was
        // shown.
        var unified = tone != SkinTone.Default && info.Skins is not null && info.Skins.TryGetValue(tone, out var skin)
            ? skin.Unified
            : info.Unified;
        // Splits a hyphenated hex string into codepoints; "1f44d" becomes the single surrogate
        // pair for that codepoint.
        return string.Concat(unified.Split('-').Select(cp => char.ConvertFromUtf32(Convert.ToInt32(cp, 16))));
    }

    /// <summary>
    /// Search over the keywords, scored: short name or name prefix first, then
    /// whole-keyword matches, then the rest. Every typed word must start a word
    /// somewhere in the keywords.
    /// </summary>
    public static IReadOnlyList<EmojiInfo> Search(string query)
    {
        // Lowercased because the keyword checks below compare ordinally and case-sensitively.
        var words = query.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or blank query returns no results rather than the whole catalog.
        if (words.Length == 0) return Array.Empty<EmojiInfo>();
        var first = words[0];
        // OrderBy is stable, so equal ranks keep the catalog's sheet order.
        return DataLoader.Value.All
            .Where(e => words.All(w => HasWordStartingWith(e, w)))
            .Select(e => (e, rank: Rank(e, first)))
            .OrderBy(r => r.rank)
            .Select(r => r.e)
            .ToList();
    }

    /// <summary>
    /// A word counts when it follows the leading '|' or a space, so "cat" matches "cat face" and
    /// "black cat" but not "bobcat".
    /// </summary>
    private static bool HasWordStartingWith(EmojiInfo e, string word)
        => e.Keywords.Contains("|" + word, StringComparison.Ordinal)
           || e.Keywords.Contains(" " + word, StringComparison.Ordinal);

    /// <summary>
    /// Only the first typed word affects the ranking; the others just filter.
    /// </summary>
    private static int Rank(EmojiInfo e, string word)
    {
        if (e.ShortName.StartsWith(word, StringComparison.OrdinalIgnoreCase)
            || e.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            return 0;
        // Needs a closing '|' after the word to count as a whole keyword; the keywords end with one.
        return e.Keywords.Contains("|" + word + "|", StringComparison.Ordinal) ? 1 : 2;
    }

    private static ImageSource CreatePlaceholder()
    {
        var drawing = new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(0, 0, CellSize, CellSize)));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static BitmapSource LoadSheet()
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(AssetRoot + "twemoji-64.png");
        // Freeze needs a complete private decode, which OnLoad guarantees.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Ignoring the embedded color profile keeps the cut cells' colors exactly as stored in the
        // file.
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static Data LoadData()
    {
        var all = new List<EmojiInfo>();
        // Case-insensitive, so "1F44D" and "1f44d" find the same emoji.
        var byUnified = new Dictionary<string, EmojiInfo>(StringComparer.OrdinalIgnoreCase);
        using var stream = Application.GetResourceStream(new Uri(AssetRoot + "emoji.json"))!.Stream;
        using var doc = JsonDocument.Parse(stream);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            Dictionary<SkinTone, (string, int, int)>? skins = null;
            if (e.TryGetProperty("t", out var tones))
            {
                skins = new Dictionary<SkinTone, (string, int, int)>();
                foreach (var tone in tones.EnumerateObject())
                    skins[(SkinTone)int.Parse(tone.Name)] =
                        (tone.Value[0].GetString()!, tone.Value[1].GetInt32(), tone.Value[2].GetInt32());
            }
            var info = new EmojiInfo
            {
                Unified = e.GetProperty("u").GetString()!,
                Category = e.GetProperty("c").GetString()!,
                SheetX = e.GetProperty("x").GetInt32(),
                SheetY = e.GetProperty("y").GetInt32(),
                // The Dutch name, or the official English one when the UI is English.
                Name = UiLanguage.IsDutch || !e.TryGetProperty("e", out var officialName)
                    ? e.GetProperty("n").GetString()! : officialName.GetString()!,
                ShortName = e.GetProperty("s").GetString()!,
                // Bars on both ends so "|word" starts a keyword and "|word|" is a whole one.
                Keywords = "|" + e.GetProperty("k").GetString()! + "|",
                Skins = skins,
            };
            all.Add(info);
            // A repeated codepoint replaces the earlier lookup entry but still stays in the
            // ordered list twice.
            byUnified[info.Unified] = info;
        }
        return new Data(all, byUnified);
    }
}
