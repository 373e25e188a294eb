using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRio.Core.Updates;

public interface IButlerRunner
{
    /// <summary>
    /// Runs a butler command in the given working directory and reports progress.
    /// </summary>
    Task<ButlerCommandResult> RunAsync(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        string progressPhase,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken);
}
