/*
 * Tests FileNameTemplate.Resolve and Preview in a fresh temporary folder per test instance, which
 * Dispose deletes with its contents. They cover filled placeholders with an illegal character
 * replaced, numbering around names already taken, the default name without a template, and
 * refusals for an unusable folder or a template that yields no name.
 */
using Caldevel.Capture;
using Caldevel.Resources;

namespace Caldevel.Tests;

public class FileNameTemplateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("caldevel-names").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TemplateGivesTheNameWithPlaceholdersFilledIn()
    {
        // Reading the clock before and after the call lets the assertion accept either date if the
        // call crosses midnight.
        var before = DateTime.Now;
        string path = FileNameTemplate.Resolve(_folder, "{app} {date}", "Code: main", "Snip", ".png");
        var after = DateTime.Now;

        // The program name's colon is not allowed in a file name.
        Assert.Contains(Path.GetFileName(path), new[] { before, after }.Select(d => $"Code_ main {d:yyyy-MM-dd}.png"));
        Assert.Equal(_folder, Path.GetDirectoryName(path));
    }

    [Fact]
    public void TakenNameGetsANumber()
    {
        // With both the plain name and "(2)" taken, the expected result is "(3)", so the number
        // must move past every existing name.
        File.WriteAllText(Path.Combine(_folder, "Cursor.png"), "");
        File.WriteAllText(Path.Combine(_folder, "Cursor (2).png"), "");

        Assert.Equal(Path.Combine(_folder, "Cursor (3).png"), FileNameTemplate.Resolve(_folder, "{app}", "Cursor", "Snip", ".png"));
    }

    [Fact]
    public void CounterTakesTheFirstFreeNumber()
    {
        File.WriteAllText(Path.Combine(_folder, "shot 1.png"), "");

        Assert.Equal(Path.Combine(_folder, "shot 2.png"), FileNameTemplate.Resolve(_folder, "shot {counter}", "Cursor", "Snip", ".png"));
    }

    [Fact]
    public void NoTemplateGivesTheDefaultName()
    {
        Assert.Equal(Path.Combine(_folder, "Snip 2024-05-01 101010.png"),
            FileNameTemplate.Resolve(_folder, null, "Cursor", "Snip 2024-05-01 101010", ".png"));
    }

    [Fact]
    public void FolderThatCannotBeMadeIsRefused()
    {
        string file = Path.Combine(_folder, "file");
        File.WriteAllText(file, "");

        Assert.ThrowsAny<IOException>(() => FileNameTemplate.Resolve(Path.Combine(file, "sub"), null, "Cursor", "Snip", ".png"));
    }

    [Fact]
    public void TemplateWithoutAUsableNameIsRefused()
    {
        // The refusal's message is the template help text, while Preview gives an empty string for
        // the same template instead of throwing.
        var refusal = Assert.Throws<ArgumentException>(() => FileNameTemplate.Resolve(_folder, "...", "Cursor", "Snip", ".png"));

        Assert.Equal(Strings.Template_Help, refusal.Message);
        Assert.Equal(string.Empty, FileNameTemplate.Preview("...", "Cursor", "Snip", ".png"));
    }
}
