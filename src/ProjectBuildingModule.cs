using AgentModel.Contract;
using MessageBus;
using ProjectBuilding.Application;
using ProjectBuilding.Infrastructure.Adapters;
using ProjectBuilding.Infrastructure.Details;
using SourceGenerator.Domain.Logger;

namespace ProjectBuilding.Infrastructure;

/// <summary>
/// The module's start: creates its classes and joins them. The host registers <see cref="MessageAdapter"/>
/// on its bus and gives <see cref="CodeGenerationLogger"/> to its code generator, which it creates in
/// <paramref name="createCodeGenerator"/>.
/// </summary>
public sealed class ProjectBuildingModule
{
    private readonly CompilerLogger                   _compilerLogger;
    private readonly CodeGenerationLogger             _codeGenerationLogger;
    private readonly ProjectBuildingProcessDispatcher _dispatcher;

    public ProjectBuildingModule(IMessageBus messageBus, IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent,
                                 Func<ISourceGenLogger, IAgent> createCodeGenerator, CommandLineArguments commandLine)
    {
        _compilerLogger       = new CompilerLogger(logAgent, errorHandler);
        _codeGenerationLogger = new CodeGenerationLogger(errorHandler, messageBus);
        var codeGenerator = createCodeGenerator(_codeGenerationLogger);

        var compileProjectService = new CompileProjectService(new DeleteDirectory(), new SaveFileToDirectory(),
                                                              new RunCompiler(messageBus, commandLine), _compilerLogger);
        _dispatcher = new ProjectBuildingProcessDispatcher(new ChangeCodeGenerationTargetService(codeGenerator), codeGenerator,
                                                           compileProjectService, errorHandler, _compilerLogger,
                                                           new DomainHandlers(), new CancellationAgent());
        MessageAdapter = new MessageAdapter(errorHandler, _dispatcher,
                                            new GenerateProjectRevisionService(new ComputeHashService()));
    }

    public MessageEndPoint MessageAdapter { get; }

    public ISourceGenLogger CodeGenerationLogger => _codeGenerationLogger;

    /// <summary>
    /// Stops the module in the order its messages flow: the dispatcher, the host's code generator
    /// (<paramref name="stopCodeGenerator"/>), then the loggers; done when all they were sent is handled.
    /// </summary>
    public async Task Stop(Func<Task> stopCodeGenerator)
    {
        await _dispatcher.Stop();
        await stopCodeGenerator();
        await _codeGenerationLogger.Stop();
        await _compilerLogger.Stop();
    }
}
