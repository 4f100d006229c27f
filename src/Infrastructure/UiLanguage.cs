using System.Globalization;
using System.Threading;
using Caldevel.Settings;

namespace Caldevel.Infrastructure;

/// <summary>
/// Sets the UI culture (Dutch or English) before any window is built.
/// </summary>
internal static class UiLanguage {
    /// <summary>Whether the UI runs in Dutch; known once Apply has run.</summary>
    public static bool IsDutch { get; private set; }

    /// <summary>
    /// Sets both the process default and the current thread, so threads started later pick up the
    /// same culture as the UI thread. Runs before any window so resource strings resolve in the
    /// chosen language.
    /// </summary>
    public static void Apply(AppLanguage language = AppLanguage.System) {
        IsDutch = IsDutchFor(language);
        CultureInfo culture = CultureInfo.GetCultureInfo(IsDutch ? "nl-NL" : "en-US");
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture     = culture;
    }

    /// <summary>
    /// The app only carries nl + en, so "system" means Dutch exactly on a Dutch
    /// system; anything else (German, French, ...) runs the app in English.
    /// </summary>
    public static bool IsDutchFor(AppLanguage language) => language switch {
        AppLanguage.Dutch   => true,
        AppLanguage.English => false,
        _                   => SystemIsDutch,
    };

    /// <summary>
    /// Read once at type load, so later culture changes made by Apply do not feed back into what
    /// "system" means.
    /// </summary>
    private static readonly bool SystemIsDutch = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";
}
