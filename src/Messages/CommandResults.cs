namespace ProjectBuilding.Messages.CommandResults;

public enum BuildStatus
{
    Successful,
    Failed,
    Cancelled
}

/// <summary>The outcome of a build; a successful one carries the build folder.</summary>
public sealed record BuildProjectResult(BuildStatus Status, string? ProjectCompilingPath = null)
{
    public static BuildProjectResult AsSuccessfully(string path) => new(BuildStatus.Successful, path);

    public static BuildProjectResult AsFailure() => new(BuildStatus.Failed);

    public static BuildProjectResult AsCancelled() => new(BuildStatus.Cancelled);
}

public sealed record GenerateProjectRevisionResult(string ProjectRevision);
