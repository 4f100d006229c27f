using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Caldevel.Resources;

namespace Caldevel.Upload;

/// <summary>
/// Builds an <see cref="UploaderConfig"/> from a .sxcu file or from an
/// upload script -- Zipline's generated one or ShareX's .sxcu converted by
/// sharex-sxcu-to-bash.sh, both targeting a Zipline-style instance.
/// </summary>
public static class UploaderImporter
{
    public static UploaderConfig FromFile(string path)
    {
        var content = File.ReadAllText(path);
        var extension = Path.GetExtension(path);
        // Content starting with '{' is read as .sxcu even without that extension, so a renamed
        // file still imports.
        return extension.Equals(".sxcu", StringComparison.OrdinalIgnoreCase)
            || content.TrimStart().StartsWith('{')
            ? FromSxcu(content)
            : FromShellScript(content);
    }

    public static UploaderConfig FromSxcu(string json)
    {
        // .sxcu travels as a text file with whatever it was saved with --
        // tolerate trailing commas and comments.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException ex)
        {
            // The parser's message is appended so the user can see where the JSON broke.
            throw new InvalidDataException(Strings.Upload_InvalidShareX + "\n\n" + ex.Message);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(Strings.Upload_InvalidShareX);

            var body = GetString(root, "Body");
            // A missing Body is accepted as multipart; only an explicit other body type is
            // refused.
            if (body is not null && !body.Equals("MultipartFormData", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Strings.Upload_NotFileUploader);

            var fileFormName = GetString(root, "FileFormName");
            var urlTemplate = GetString(root, "URL");

            var method = GetString(root, "RequestMethod");
            // A missing RequestMethod defaults to POST, the only method the uploader sends.
            if (method is not null && !method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(string.Format(Strings.Upload_UnsupportedMethod, method));

            var config = new UploaderConfig
            {
                RequestUrl = GetString(root, "RequestURL")?.Trim() ?? string.Empty,
                FileFormName = string.IsNullOrEmpty(fileFormName) ? "file" : fileFormName,
                UrlPath = ExtractJsonPath(urlTemplate) ?? "files[0].url",
            };

            if (TryGetProperty(root, "Headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
            {
                foreach (var header in headers.EnumerateObject())
                {
                    // Non-string header values keep their raw JSON text, so a number 5 becomes "5"
                    // rather than being dropped.
                    config.Headers[header.Name] = header.Value.ValueKind == JsonValueKind.String
                        ? header.Value.GetString() ?? string.Empty
                        : header.Value.GetRawText();
                }
            }

            var name = GetString(root, "Name");
            // Name is set after RequestUrl because DisplayName derives from it.
            config.Name = string.IsNullOrEmpty(name) ? config.DisplayName : name;

            return Validate(config);
        }
    }

    /// <summary>
    /// ShareX's URL template embeds the response path as $json:path$ (or
    /// {json:path}), so the template tells us which path to read -- without
    /// it the default files[0].url applies.
    /// </summary>
    private static string? ExtractJsonPath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Group 1 holds the {json:...} form, group 2 the $json:...$ form; only the first match is
        // used.
        var match = Regex.Match(url, @"\{json:([^}]+)\}|\$json:([^$]+)\$");
        if (!match.Success)
            return null;

        var path = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();
        // A leading dot is stripped so "$json:.files[0].url$" gives "files[0].url", the form
        // ReadUrl expects.
        return path.TrimStart('.');
    }

    private static string? GetString(JsonElement element, string name)
    {
        return TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        // Keys of converted files don't always match the .sxcu casing.
        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Reads the <c>var=value</c> assignments and the curl command of an
    /// upload script. Zipline's are a single curl line; sharex-sxcu-to-bash.sh
    /// splits the same command across lines with backslashes -- both joined
    /// before reading.
    /// </summary>
    public static UploaderConfig FromShellScript(string script)
    {
        // Join backslash-continued lines into one logical line.
        var logicalScript = Regex.Replace(script, @"\\\r?\n", " ");
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF scripts.
        var lines = logicalScript.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        var variables = new Dictionary<string, string>(StringComparer.Ordinal);

        // The last assignment to a name wins, but a later assignment can
        // reference the earlier one -- ZIPLINE_URL reuses DOMAIN.
        foreach (var line in lines)
        {
            var match = Regex.Match(line, @"^\s*(?:export\s+|local\s+|readonly\s+)?([A-Za-z_][A-Za-z0-9_]*)=(.*)$");
            // Command substitutions are skipped, since their value only exists when the script
            // runs.
            if (!match.Success || match.Groups[2].Value.TrimStart().StartsWith("$("))
                continue;

            // Only the first word of the value is kept.
            var tokens = Tokenize(match.Groups[2].Value, variables);
            // Tokenizing with the variables seen so far expands references to earlier assignments
            // only.
            variables[match.Groups[1].Value] = tokens.FirstOrDefault() ?? string.Empty;
        }

        // Commented-out curl lines are ignored; the first live one is taken as the upload command.
        var commandLine = lines.FirstOrDefault(l =>
                Regex.IsMatch(l, @"(^|[\s(`|;])curl\s") && !l.TrimStart().StartsWith('#'))
            ?? throw new InvalidDataException(Strings.Upload_NoCurl);

        var commandMatch = Regex.Match(commandLine, @"(^|[\s(`|;])curl\s");
        // Only the text after "curl " is tokenized, so anything before it on the line is not read
        // as arguments.
        var arguments = Tokenize(commandLine[(commandMatch.Index + commandMatch.Length)..], variables);

        // FileFormName starts empty so a script without a name=@file form field is detected below.
        var config = new UploaderConfig { FileFormName = string.Empty };

        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            var next = i + 1 < arguments.Count ? arguments[i + 1] : null;

            switch (argument)
            {
                // Separated options consume the next token, hence i++; the attached forms like
                // -HName:value follow the switch.
                case "-H" or "--header" when next is not null:
                    AddHeader(config, next);
                    i++;
                    continue;
                case "-F" or "--form" when next is not null:
                    AddFormField(config, next);
                    i++;
                    continue;
                case "--url" when next is not null:
                    config.RequestUrl = next;
                    i++;
                    continue;
            }

            if (argument.StartsWith("-H", StringComparison.Ordinal) && argument.Length > 2)
                AddHeader(config, argument[2..]);
            else if (argument.StartsWith("-F", StringComparison.Ordinal) && argument.Length > 2)
                AddFormField(config, argument[2..]);
            else if (config.RequestUrl.Length == 0 && (argument.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                                       || argument.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                config.RequestUrl = argument;
        }

        // Without an @file form field the script does not upload a file.
        if (config.FileFormName.Length == 0)
            throw new InvalidDataException(Strings.Upload_ScriptNotFileUploader);

        // Where the link sits in the response: the path the script's own jq
        // call reads.
        var jq = Regex.Match(logicalScript, @"\bjq\s+(?:-\w+\s+)*['""]?\.?([A-Za-z0-9_\[\]\.]+)['""]?");
        // jq's leading dot is excluded by the capture, so ".files[0].url" yields "files[0].url".
        if (jq.Success && jq.Groups[1].Value.Length > 0)
            config.UrlPath = jq.Groups[1].Value;

        config.Name = config.DisplayName;
        return Validate(config);
    }

    private static void AddHeader(UploaderConfig config, string header)
    {
        var colon = header.IndexOf(':');
        // A missing colon, or one at the start leaving no name, makes the header unusable.
        if (colon <= 0)
            return;

        var name = header[..colon].Trim();
        // curl sets the multipart content type on its own, and the request
        // content carries it just as well.
        if (name.Equals("content-type", StringComparison.OrdinalIgnoreCase))
            return;

        config.Headers[name] = header[(colon + 1)..].Trim();
    }

    private static void AddFormField(UploaderConfig config, string field)
    {
        // name=@file is the part carrying the file; anything else is a
        // literal field we don't reproduce.
        var at = field.IndexOf("=@", StringComparison.Ordinal);
        // "file=@$FILE" gives FileFormName "file"; a later file field overwrites an earlier one.
        if (at > 0)
            config.FileFormName = field[..at].Trim();
    }

    /// <summary>
    /// A minimal POSIX-ish tokenizer: expands $VAR from the preceding
    /// assignments, honors quotes and backslash escapes, stops at an
    /// unquoted # comment.
    /// </summary>
    private static List<string> Tokenize(string line, IReadOnlyDictionary<string, string> variables)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var hasToken = false;
        char quote = '\0';

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            // Inside single quotes nothing is special except the closing quote.
            if (quote == '\'')
            {
                if (c == '\'')
                    quote = '\0';
                else
                    current.Append(c);
                continue;
            }

            // A trailing lone backslash falls through and is kept as an ordinary character.
            if (c == '\\' && i + 1 < line.Length)
            {
                var escaped = line[++i];
                // In double quotes only these lose their meaning; elsewhere
                // the backslash is dropped and the character kept.
                if (quote == '"' && escaped is not ('"' or '$' or '\\' or '`'))
                    current.Append('\\');
                current.Append(escaped);
                hasToken = true;
                continue;
            }

            if (c == '$' && i + 1 < line.Length)
            {
                // Accepts both $NAME and ${NAME}; other forms such as $1 or $( stay literal.
                var nameMatch = Regex.Match(line[(i + 1)..], @"^(?:\{([A-Za-z_][A-Za-z0-9_]*)\}|([A-Za-z_][A-Za-z0-9_]*))");
                if (nameMatch.Success)
                {
                    var name = nameMatch.Groups[1].Success ? nameMatch.Groups[1].Value : nameMatch.Groups[2].Value;
                    // Unknown variables are kept as written, e.g. "$TOKEN", so the result shows
                    // what could not be resolved.
                    current.Append(variables.TryGetValue(name, out var value) ? value : "$" + nameMatch.Value);
                    i += nameMatch.Length;
                    hasToken = true;
                    continue;
                }
            }

            if (quote == '"')
            {
                if (c == '"')
                    quote = '\0';
                else
                    current.Append(c);
                continue;
            }

            // An opening quote marks a token even if it stays empty, so "" yields an empty
            // argument.
            if (c is '"' or '\'')
            {
                quote = c;
                hasToken = true;
                continue;
            }

            // Shell control characters end what we read -- quotes and escapes
            // were handled above.
            if (c is ')' or '|' or ';' or '&' or '<' or '>' or '`'
                || (c == '#' && !hasToken))
                break;

            if (char.IsWhiteSpace(c))
            {
                if (hasToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    hasToken = false;
                }
                continue;
            }

            current.Append(c);
            hasToken = true;
        }

        if (hasToken)
            tokens.Add(current.ToString());

        return tokens;
    }

    private static UploaderConfig Validate(UploaderConfig config)
    {
        // Both importers end here, so every imported config has a usable URL and an authorization
        // header.
        if (!config.IsConfigured)
            throw new InvalidDataException(config.RequestUrl.Length == 0
                ? Strings.Upload_NoServer
                : string.Format(Strings.Upload_BadServer, config.RequestUrl));

        // An upload without a token would be rejected by the server, so the import refuses it
        // early.
        if (!config.Headers.Keys.Any(k => k.Equals("authorization", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(Strings.Upload_NoToken);

        return config;
    }
}
