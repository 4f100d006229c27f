namespace Caldevel.Infrastructure;

/// <summary>What kind of build is running.</summary>
internal static class AppIdentity
{
    /// <summary>
    /// True for a build that is not a release (a Debug build). It only shows the version in the
    /// tray tooltip and leaves out the update button.
    /// </summary>
    public static bool IsTest =>
#if DEBUG
        true;
#else
        false;
#endif
}
