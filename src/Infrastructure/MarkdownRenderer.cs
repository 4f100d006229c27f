/*
 * Converts Markdown text into FlowDocument blocks and inlines styled from theme resources.
 * CreateDocument gives the themed document, and Append parses the Markdown and adds each converted
 * top-level block. Convert maps block types recursively and AddInlines does the same for the text
 * inside them; both pass the base address down so that CreateLink can resolve relative links.
 * Block types without a case add nothing.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Md = Markdig.Syntax;
using MdInlines = Markdig.Syntax.Inlines;

namespace Caldevel.Infrastructure;

/// <summary>Shows Markdown (release notes) as FlowDocument blocks in the program's theme.</summary>
internal static class MarkdownRenderer
{
    // Bare addresses, common in generated release notes, become links as well.
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAutoLinks().Build();
    /// <summary>
    /// One shared instance for both code blocks and inline code.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Consolas");

    public static FlowDocument CreateDocument()
    {
        var document = new FlowDocument
        {
            FontFamily = SystemFonts.MessageFontFamily,
            FontSize = 13,
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
        };
        // A resource reference rather than a fixed brush, so the text follows a theme change while
        // shown.
        document.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        return document;
    }

    public static Block Heading(string text, double fontSize, Thickness margin)
        => new Paragraph(new Run(text)) { FontSize = fontSize, FontWeight = FontWeights.SemiBold, Margin = margin };

    /// <summary>Adds the rendered Markdown; relative links resolve against <paramref name="baseUri"/>.</summary>
    public static void Append(FlowDocument document, string markdown, Uri baseUri)
    {
        foreach (var block in Markdown.Parse(markdown, Pipeline))
        {
            // Convert returns null for blocks it does not render; these are simply skipped.
            if (Convert(block, baseUri) is { } converted)
                document.Blocks.Add(converted);
        }
    }

    /// <summary>
    /// Called again for the children of list items and quotes, so nested lists and quotes keep
    /// their structure.
    /// </summary>
    private static Block? Convert(Md.Block block, Uri baseUri)
    {
        switch (block)
        {
            case Md.HeadingBlock heading:
                // Levels 1 and 2 get 15 points, deeper levels 13.5, close to the 13-point body
                // text.
                var title = new Paragraph
                {
                    FontSize = heading.Level <= 2 ? 15 : 13.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 4),
                };
                AddInlines(title.Inlines, heading.Inline, baseUri);
                return title;
            case Md.ParagraphBlock paragraph:
                var text = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                AddInlines(text.Inlines, paragraph.Inline, baseUri);
                return text;
            case Md.ListBlock list:
                var items = new List
                {
                    MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(20, 0, 0, 0),
                };
                // OrderedStart holds the number the list began with, e.g. "3" for a list starting
                // "3.", so numbering continues from there; if it does not parse, the List keeps
                // its own start.
                if (list.IsOrdered && int.TryParse(list.OrderedStart, out var start))
                    items.StartIndex = start;
                foreach (var item in list.OfType<Md.ListItemBlock>())
                {
                    var listItem = new ListItem();
                    foreach (var child in item)
                    {
                        // Children that render nothing are skipped, so an item may end up empty.
                        if (Convert(child, baseUri) is not { } converted)
                            continue;
                        // Tight list items keep no gap below their text.
                        converted.Margin = new Thickness(0, 0, 0, 2);
                        listItem.Blocks.Add(converted);
                    }
                    items.ListItems.Add(listItem);
                }
                return items;
            case Md.CodeBlock code:
                // The whole code text goes into one Run in the monospace font, with no inline
                // formatting.
                var lines = new Paragraph(new Run(code.Lines.ToString()))
                {
                    FontFamily = CodeFont,
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                lines.SetResourceReference(Block.BackgroundProperty, "PanelBrush");
                return lines;
            case Md.QuoteBlock quote:
                var section = new Section
                {
                    Padding = new Thickness(10, 0, 0, 0),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                // A left-only border marks the quote, like a quote bar.
                section.SetResourceReference(Block.BorderBrushProperty, "BorderBrush");
                foreach (var child in quote)
                {
                    if (Convert(child, baseUri) is { } converted)
                        section.Blocks.Add(converted);
                }
                return section;
            default:
                // HTML blocks (often comments from a release template) and rules show nothing.
                return null;
        }
    }

    /// <summary>
    /// Inline kinds without a case below add nothing to the target.
    /// </summary>
    private static void AddInlines(InlineCollection target, MdInlines.ContainerInline? container, Uri baseUri)
    {
        if (container is null)
            return;
        foreach (var inline in container)
        {
            switch (inline)
            {
                case MdInlines.LiteralInline literal:
                    target.Add(new Run(literal.Content.ToString()));
                    break;
                case MdInlines.EmphasisInline emphasis:
                    // Two or more delimiters, as in **x**, give bold; one, as in *x*, gives
                    // italic.
                    Span span = emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                    AddInlines(span.Inlines, emphasis, baseUri);
                    target.Add(span);
                    break;
                case MdInlines.CodeInline code:
                    var run = new Run(code.Content) { FontFamily = CodeFont };
                    run.SetResourceReference(TextElement.BackgroundProperty, "PanelBrush");
                    target.Add(run);
                    break;
                case MdInlines.LinkInline link:
                    var label = new Span();
                    // The link text is converted like other inlines, so it can hold emphasis or
                    // code.
                    AddInlines(label.Inlines, link, baseUri);
                    target.Add(CreateLink(label, link.Url, baseUri));
                    break;
                case MdInlines.AutolinkInline autolink:
                    target.Add(CreateLink(new Span(new Run(autolink.Url)),
                        autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url, baseUri));
                    break;
                case MdInlines.LineBreakInline lineBreak:
                    // A soft break is only a line wrap in the source, so it becomes a space; a
                    // hard break stays a line break.
                    target.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
                    break;
                case MdInlines.HtmlEntityInline entity:
                    // Transcoded holds the decoded character, e.g. "&amp;" becomes "&".
                    target.Add(new Run(entity.Transcoded.ToString()));
                    break;
                // This case must come after emphasis and link, which are containers too; any other
                // container is flattened into the current target.
                case MdInlines.ContainerInline other:
                    AddInlines(target, other, baseUri);
                    break;
            }
        }
    }

    /// <summary>A link that opens in the browser; only web and mail addresses become one.</summary>
    private static System.Windows.Documents.Inline CreateLink(Span label, string? url, Uri baseUri)
    {
        // An absolute url ignores the base, while a relative one such as "docs/x" resolves against
        // it; anything outside http, https or mailto stays plain text.
        if (url is null || !Uri.TryCreate(baseUri, url, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeMailto)
            return label;
        var link = new Hyperlink(label) { NavigateUri = uri };
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        // Outside a navigation window a hyperlink goes nowhere by itself.
        link.RequestNavigate += (_, e) =>
        {
            try
            {
                // UseShellExecute lets Windows pick the default handler for the address instead of
                // treating it as a program path.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Without a default browser nothing happens, as elsewhere in the program.
            }

            // Marks the navigation as handled so the hyperlink does not try to navigate itself.
            e.Handled = true;
        };
        return link;
    }
}
