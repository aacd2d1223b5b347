/*
 * Turns a build command into a chain of stages: code generation, then compilation, then a result
 * sent back on the command's result channel. Each stage is given a callback registered through the
 * domain handlers, and that stage's completion event runs the next step. The cancellation agent is
 * the state shared by both message paths. A project-creation event cancels any build in flight and
 * switches the code generation target for every device target. A build that finishes after that
 * cancellation reports Cancelled.
 */
using System.Runtime.InteropServices;
using FunctionalProgramming;
using MessageBus;
using MessageBus.MessageHeaders;
using JalmenexAlta.Messages.Events;
using ProjectBuilding.Application;
using ProjectBuilding.Application.Domain.Events;
using ProjectBuilding.Application.Messages;
using ProjectBuilding.Messages;
using ProjectBuilding.Messages.Commands;
using ProjectBuilding.Messages.CommandResults;
using SourceGenerator.PublicComponents;

namespace ProjectBuilding.Infrastructure.Adapters;

using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;

internal sealed class ProjectBuildingProcessDispatcher: BaseAgent
{
    private readonly IChangeCodeGenerationTargetService _changeCodeGenerationTarget;
    private readonly IAgent _generateCodeService;
    private readonly ICompileProjectService _compileProjectService;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IDomainHandlers _domainHandlers;
    private readonly ICancellationAgent _cancellationAgent;

    public ProjectBuildingProcessDispatcher(
        IChangeCodeGenerationTargetService changeCodeGenerationTarget,
        [InjectAgent(InjectingAgentType.Host)] IAgent generateCodeService,
        ICompileProjectService compileProjectService,
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        IDomainHandlers domainHandlers,
        ICancellationAgent cancellationAgent
    ): base(errorHandler, logAgent)
    {
        _changeCodeGenerationTarget = changeCodeGenerationTarget;
        _generateCodeService = generateCodeService;
        _compileProjectService = compileProjectService;
        _errorHandler = errorHandler;
        _domainHandlers = domainHandlers;
        _cancellationAgent = cancellationAgent;
        
        // Each message type is handled by the matching Handle overload below.
        RegisterHandler<BuildProjectCommand>(Handle);
        RegisterHandler<ProjectCreationStartedEvent>(Handle);
    }

    /// <summary>
    /// The ProjectBuildingCompleted callback is registered before the build starts and passed down
    /// the chain, so the final outcome reaches the command's sender.
    /// </summary>
    private Task Handle(BuildProjectCommand command) =>
        BuildAndCompileProject(
            command.Components, 
            _domainHandlers.RegisterHandler<ProjectBuildingCompleted>(
                async ev =>
                {
                    // The source is fetched only when the build completes and is disposed when the
                    // callback ends.
                    using var completionSource = await _cancellationAgent.CreateCancellationSource();
                    var cancellationToken = completionSource.Token;

                    // Cancellation is checked first, so a cancel that arrives during the build
                    // reports Cancelled even if compilation succeeded.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        await command.Header.ResultChannel.Send(BuildProjectResult.AsCancelled());
                        return;
                    }
                    // A failed build is reported without a path.
                    if(!ev.IsSuccessful())
                    {
                        await command.Header.ResultChannel.Send(BuildProjectResult.AsFailure());
                        return;
                    }

                    await command.Header.ResultChannel.Send(BuildProjectResult.AsSuccessfully(ev.Path));
                } ),
                command.ProjectUniqueId,
                command.TargetUniqueId,
                command.TargetVersion,
                command.ProjectFileName,
                command.ProjectRevision);

    /// <summary>
    /// Cancel runs before any target changes, so a running build is flagged before the new targets
    /// are applied. Any error a target change returns goes to the error handler.
    /// </summary>
    private Task Handle(ProjectCreationStartedEvent ev) =>
        Prelude.Some(ev.DeviceTargets)
            .Tap(_ => _cancellationAgent.Cancel())
            .Tap(
                targets => targets
                    .ForEach(target => _changeCodeGenerationTarget
                        .Handle(new ChangeCurrentTarget(target.TargetFileName, target.DeviceTargetUniqueId))
                        .MatchError(_errorHandler.Send)));
    
    private Task BuildAndCompileProject(
        IReadOnlyCollection<BuildableProjectComponent> projectComponents,
        DomainEventHandler handler,
        Guid projectId,
        string targetId,
        string versionId,
        string projectFileName,
        string projectRevision)
    {
        // When generation fails, compilation is skipped and the failure goes straight to the final
        // handler.
        var completionHandler = _domainHandlers.RegisterHandler<CodeGenerationCompleted>(
            ev =>
            {
                if (!ev.IsFailure)
                {
                    return _compileProjectService.Handle(new CompileSourceFiles(
                        ev.SourceFiles,
                        _domainHandlers.RegisterHandler<SourceFilesCompilingCompleted>(async completed =>
                        {
                            // The compiled project path is carried only on success. Both outcomes
                            // go through the same final handler.
                            await handler.Send(completed.IsSuccessful()
                                ? ProjectBuildingCompleted.AsSuccessfully(completed.ProjectCompilingPath)
                                : ProjectBuildingCompleted.AsFailure());
                        }),
                        projectFileName
                    ));
                }

                return handler.Send(ProjectBuildingCompleted.AsFailure());
            });

        // Only code generation starts here. The components are translated into a new collection
        // first. Compilation and the reply happen later, inside the registered callbacks.
        return _generateCodeService.Send(new GenerateCode(
            [..projectComponents.Select(Translator.From)],
            completionHandler,
            projectId,
            targetId,
            versionId,
            projectRevision));
    }
}
