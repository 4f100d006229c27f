using Caldevel.Infrastructure;
using Caldevel.Resources;
using Caldevel.Settings;

namespace Caldevel.Tests;

// Apply sets the process-wide UI culture, so this runs apart from tests that read Strings.
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
[Collection(nameof(LanguageTests))]
public class LanguageTests
{
    [Fact]
    public void StringsFollowTheChosenLanguage()
    {
        UiLanguage.Apply(AppLanguage.Dutch);
        Assert.Equal("Sneltoetsen", Strings.Settings_Hotkeys);

        UiLanguage.Apply(AppLanguage.English);
        Assert.Equal("Hotkeys", Strings.Settings_Hotkeys);
    }
}
