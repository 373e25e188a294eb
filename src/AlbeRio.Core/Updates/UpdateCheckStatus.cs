namespace AlbeRio.Core.Updates;

/// <summary>
/// Result of an update check.
/// </summary>
public enum UpdateCheckStatus
{
    /// <summary>An update is available.</summary>
    UpdateAvailable,

    /// <summary>Already up to date.</summary>
    UpToDate,

    /// <summary>The app is not installed locally.</summary>
    NotInstalled,

    /// <summary>The check could not be completed.</summary>
    Failed
}
