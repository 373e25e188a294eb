namespace AlbeRio.Core.Updates;

/// <summary>
/// Final state of an update run.
/// </summary>
public enum UpdateStatus
{
    /// <summary>The install was updated.</summary>
    Updated,

    /// <summary>The install was already up to date.</summary>
    UpToDate,

    /// <summary>The run could not complete.</summary>
    Failed
}
