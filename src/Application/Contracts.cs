/*
 * Declares the interfaces through which the module's application services reach the file system,
 * the compiler, hashing, cancellation and domain event handlers, and the records for a compile
 * request and the editor's command line. Operations that can fail return Result<Unit>, which holds
 * Unit or the exception, so a caller such as CompileProjectService tests IsSuccess instead of
 * catching.
 */
using FunctionalProgramming;
using MessageBus.MessageHeaders;
using PluginsBridge.Messages;
using ProjectBuilding.Application.Domain.Events;
using SourceGenerator.PublicComponents;

namespace ProjectBuilding.Application;

public interface IComputeHashService
{
    string Compute(IEnumerable<BuildedProjectComponent> projectComponents);
}

public interface IDeleteDirectory
{
    Result<Unit> Delete(string path);
}

public interface ISaveFileToDirectory
{
    Task<Result<Unit>> Save(string fileName, byte[] data);
}

public interface IRunCompiler
{
    Task<Result<Unit>> Run(string binPath, string outputDirectory);
}

public interface IGenerateProjectRevisionService
{
    Task GenerateRevision(FList<BuildedProjectComponent> projectComponents, MessageHeader header);
}

public interface IChangeCodeGenerationTargetService
{
    Task<Result<Unit>> Handle(ChangeCurrentTarget command);
}

public interface ICompileProjectService
{
    Task Handle(CompileSourceFiles command);
}

/// <summary>
/// The returned agent can be given as a command's Handler, as CompileSourceFiles does.
/// </summary>
public interface IDomainHandlers
{
    DomainEventHandler RegisterHandler<T>(Func<T, Task> handler);
}

/// <summary>
/// Cancel marks the current source; the next CreateCancellationSource hands out that source,
/// already cancelled, and keeps a fresh one.
/// </summary>
public interface ICancellationAgent
{
    Task Cancel();

    /// <summary>The caller disposes the source.</summary>
    Task<CancellationTokenSource> CreateCancellationSource();
}

/// <summary>Compiles the generated files of the project file's project; the outcome goes to <paramref name="Handler"/>.</summary>
public sealed record CompileSourceFiles(IReadOnlyList<SourceFile> SourceFiles, DomainEventHandler Handler, string ProjectFileName);

/// <summary>The command line that the editor was started with.</summary>
public sealed record CommandLineArguments(IReadOnlyList<string> Arguments);
