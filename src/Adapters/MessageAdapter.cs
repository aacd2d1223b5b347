/*
 * Wires incoming bus traffic to the building side. BuildProjectCommand and
 * ProjectCreationStartedEvent go to the builder-type dispatcher agent.
 * GenerateProjectRevisionCommand is translated and handed to the revision service. Errors the
 * endpoint reports as unhandled go to the error-handler agent.
 */
using AgentModel.Contract;
using FunctionalProgramming;
using MessageBus;
using JalmenexAlta.Messages.Events;
using ProjectBuilding.Application;
using ProjectBuilding.Application.Messages;
using ProjectBuilding.Messages.Commands;
using ProjectBuilding.Messages.CommandResults;

namespace ProjectBuilding.Infrastructure.Adapters;

internal class MessageAdapter : MessageEndPoint
{
    private readonly IAgent<Exception> _errorHandler;

    public MessageAdapter(IAgent<Exception>                 errorHandler,
                          [InjectAgent(InjectingAgentType.Builder)]
                          IAgent             buildingProcessDispatcher,
                          IGenerateProjectRevisionService generateProjectRevisionService
    )
    {
        _errorHandler = errorHandler;
        RegisterCommandHandler<BuildProjectCommand>(buildingProcessDispatcher.Send);

        // Each project component is converted with Translator.From and collected into an FList,
        // which is passed to the service together with the command's header.
        RegisterCommandHandler<GenerateProjectRevisionCommand>(c => generateProjectRevisionService.GenerateRevision(
                                                                   c.ProjectComponents
                                                                    .Select(Translator.From)
                                                                    .ToFList(), c.Header));

        RegisterEventHandler<ProjectCreationStartedEvent>(buildingProcessDispatcher.Send);
    }

    /// <summary>
    /// Overrides the endpoint's unhandled-error hook; the returned task is the error agent's Send
    /// task.
    /// </summary>
    public override Task UnhandledError(Exception exception) => _errorHandler.Send(exception);
}
