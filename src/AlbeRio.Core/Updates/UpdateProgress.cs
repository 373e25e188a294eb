namespace AlbeRio.Core.Updates;

/// <summary>Reports phase, optional percent, and a display line.</summary>
public sealed record UpdateProgress(string Phase, double? Percent, string Message);
