// Stand-in for the host's outside code generator: its logger interface, its public messages, and a
// plain CodeGenerator agent that writes each POU's source as it is (no real code generation).
using System.Text;
using AgentModel.Contract;
using AgentModel.Implementations;
using PluginsBridge.Messages;
using SourceGenerator.Domain.Logger;
using SourceGenerator.PublicComponents;

namespace SourceGenerator.Domain.Logger
{
    public interface ISourceGenLogger
    {
        void Log(string message);

        void Log(string message, Exception exception);
    }
}

namespace SourceGenerator.PublicComponents
{
    public sealed record GenerateCode(BuildedProjectComponent[] Components, IAgent CompletionHandler, Guid ProjectId,
                                      string TargetId, string VersionId, string ProjectRevision);

    public sealed record SourceFile(string FileName, byte[] Content);

    public sealed record CodeGenerationCompleted(bool IsFailure, IReadOnlyList<SourceFile> SourceFiles);

    public sealed record ChangeCurrentTarget(string TargetFileName, string DeviceTargetUniqueId);
}

namespace SourceGenerator
{
    /// <summary>Stand-in code generator: one source file per POU, a failure when there is none.</summary>
    public sealed class CodeGenerator : BaseAgent
    {
        private readonly ISourceGenLogger _logger;
        private ChangeCurrentTarget?      _target;

        public CodeGenerator(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, ISourceGenLogger logger)
            : base(errorHandler, logAgent)
        {
            _logger = logger;
            RegisterHandler<ChangeCurrentTarget>(Handle);
            RegisterHandler<GenerateCode>(Handle);
        }

        private Task Handle(ChangeCurrentTarget target)
        {
            _target = target;
            _logger.Log($"Code generation target: {target.DeviceTargetUniqueId} ({target.TargetFileName})");
            return Task.CompletedTask;
        }

        private Task Handle(GenerateCode command)
        {
            _logger.Log($"Generating code for target {command.TargetId} {command.VersionId} (current {_target?.DeviceTargetUniqueId ?? "none"})");
            var files = command.Components.OfType<BuildedPouComponent>()
                               .Select(pou => new SourceFile(pou.FileName, Encoding.UTF8.GetBytes(pou.SourceCode ?? string.Empty)))
                               .ToList();
            if (files.Count == 0)
                _logger.Log("Code generation failed: the project has no POU.");
            return command.CompletionHandler.Send(new CodeGenerationCompleted(files.Count == 0, files));
        }
    }
}
