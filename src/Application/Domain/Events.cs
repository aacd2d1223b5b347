/*
 * Defines build and compile outcomes, where a non-null path alone marks success, and the agent
 * that carries an outcome to its handler.
 */
using AgentModel.Contract;

namespace ProjectBuilding.Application.Domain.Events;

public sealed record ProjectBuildingCompleted(string? Path)
{
    public static ProjectBuildingCompleted AsSuccessfully(string path) => new(path);

    /// <summary>
    /// The cast picks the path constructor; a bare null would also match the record's copy
    /// constructor and not compile.
    /// </summary>
    public static ProjectBuildingCompleted AsFailure() => new((string?)null);

    public bool IsSuccessful() => Path is not null;
}

public sealed record SourceFilesCompilingCompleted(string? ProjectCompilingPath)
{
    public static SourceFilesCompilingCompleted AsSuccessfully(string path) => new(path);

    public static SourceFilesCompilingCompleted AsFailure() => new((string?)null);

    public bool IsSuccessful() => ProjectCompilingPath is not null;
}

/// <summary>An agent that runs one registered handler with each event sent to it.</summary>
public sealed class DomainEventHandler(Func<object, Task> handle) : IAgent
{
    public Task Send(object message) => handle(message);
}
