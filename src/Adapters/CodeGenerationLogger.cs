/*
 * Adapts source-generator logging onto the message bus. Each Log call wraps the text, and
 * optionally an exception, in an AddMessageToFooter command and posts it to an inner synchronous
 * agent started with messageBus.Send and errorHandler.Send. Post and Stop forward to that same
 * agent.
 */
using AgentModel;
using AgentModel.Contract;
using MessageBus;
using JalmenexAlta.Messages.Commands;
using SourceGenerator.Domain.Logger;

namespace ProjectBuilding.Infrastructure.Adapters;

internal class CodeGenerationLogger : ISyncAgent<AddMessageToFooter>, ISourceGenLogger
{
    private readonly ISyncAgent<AddMessageToFooter> _self;

    public CodeGenerationLogger(IAgent<Exception> errorHandler, IMessageBus messageBus)
    {
        _self = Agent.StartSync<AddMessageToFooter>(Agent.NameFromType(this), messageBus.Send, errorHandler.Send);
    }

    public void Log(string message) => _self.Post(new AddMessageToFooter(message));

    public void Log(string message, Exception exception) => _self.Post(new AddMessageToFooter(message, exception));

    public void Post(AddMessageToFooter message) => _self.Post(message);

    public StopWaiting Stop() => _self.Stop();
}
