// The host's part, standing for the editor: its bus, footer, error and log agents and the code
// generator stand-in around the module. Reads the project file named on the command line, then
// the commands create, revision and build from standard input, one a line, and prints what comes back.
using System.Text.Json;
using AgentModel;
using AgentModel.Contract;
using JalmenexAlta.Messages.Commands;
using JalmenexAlta.Messages.Events;
using MessageBus;
using MessageBus.MessageHeaders;
using ProjectBuilding.Application;
using ProjectBuilding.Infrastructure;
using ProjectBuilding.Messages;
using ProjectBuilding.Messages.CommandResults;
using ProjectBuilding.Messages.Commands;
using SourceGenerator;

// Exactly one argument, the project file, is taken; anything else prints the usage and exits with
// code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: BuildHost <project file>");
    return 2;
}

var projectFileName = Path.GetFullPath(args[0]);
// The web defaults make JSON property names match without regard to case; the null-forgiving mark
// assumes the file holds an object.
var project = JsonSerializer.Deserialize<ProjectFile>(File.ReadAllText(projectFileName), JsonSerializerOptions.Web)!;
var projectFolder = Path.GetDirectoryName(projectFileName)!;

var bus          = new InProcessMessageBus();
// Failures of the error handler's own printing go nowhere, while the log agent sends its failures
// to the error handler, which is why the error handler is stopped after it.
var errorHandler = Agent.Start<Exception>("ErrorHandler", Print<Exception>(e => $"error: {e.GetType().Name}: {e.Message}"), _ => Task.CompletedTask);
var logAgent     = Agent.Start<LogMessage>("Log", Print<LogMessage>(m => $"log: {m.Text} [{string.Join(", ", m.Arguments)}]"), errorHandler.Send);
// Set only when the module calls this factory in its constructor, which also hands the generator
// the module's logger; it is null until then and is stopped at shutdown.
CodeGenerator codeGenerator = null!;
var module = new ProjectBuildingModule(bus, errorHandler, logAgent,
                                       logger => codeGenerator = new CodeGenerator(errorHandler, logAgent, logger),
                                       new CommandLineArguments(args));
// This bus delivers to endpoints in the order they were registered, so the footer gets each
// message before the module's adapter.
bus.Register(new Footer());
bus.Register(module.MessageAdapter);

var pendingBuilds = new List<Task>();
var lastRevision  = string.Empty;
// Builds always use the first device target; an empty target list throws here.
var target        = project.DeviceTargets[0];
while (Console.ReadLine() is { } line)
{
    switch (line.Trim())
    {
        case "create":
            // Target file names are taken relative to the project file's folder.
            await bus.Send(new ProjectCreationStartedEvent(project.DeviceTargets
                .Select(t => new DeviceTarget(Path.Combine(projectFolder, t.TargetFileName), t.DeviceTargetUniqueId)).ToList()));
            break;
        case "revision":
            await bus.Send(new GenerateProjectRevisionCommand(new MessageHeader(new ResultChannel(result =>
            {
                // The answer is assumed to be a GenerateProjectRevisionResult; its revision is
                // kept for later build commands.
                lastRevision = ((GenerateProjectRevisionResult)result).ProjectRevision;
            })), project.Components));
            break;
        case "build":
            // Completed when the build's answer arrives; TrySetResult keeps a second answer on the
            // same channel from throwing.
            var answered = new TaskCompletionSource();
            pendingBuilds.Add(answered.Task);
            // Sends the revision held when this line runs: that of the latest answered revision
            // command, or the starting value if none was answered.
            await bus.Send(new BuildProjectCommand(new MessageHeader(new ResultChannel(_ => answered.TrySetResult())), project.Components,
                                                   project.ProjectUniqueId, target.DeviceTargetUniqueId, target.Version,
                                                   projectFileName, lastRevision));
            break;
        case "":
            break;
        default:
            Console.WriteLine($"unknown command: {line} (create, revision or build)");
            break;
    }
}

// Waits up to 90 seconds for every build to be answered; past that WaitAsync throws
// TimeoutException and the stops below do not run.
await Task.WhenAll(pendingBuilds).WaitAsync(TimeSpan.FromSeconds(90));
// The module stops before the agents it sends to.
await module.Stop(async () => await codeGenerator.Stop());
await logAgent.Stop();
await errorHandler.Stop();
return 0;

static Func<T, Task> Print<T>(Func<T, string> text) => message =>
{
    Console.WriteLine(text(message));
    return Task.CompletedTask;
};

internal sealed record ProjectTarget(string TargetFileName, string DeviceTargetUniqueId, string Version);

internal sealed record ProjectFile(Guid ProjectUniqueId, IReadOnlyList<ProjectTarget> DeviceTargets,
                                   IReadOnlyList<BuildableProjectComponent> Components);

/// <summary>The command's result channel: prints each answer.</summary>
internal sealed class ResultChannel(Action<object> answered) : IAgent
{
    /// <summary>
    /// Prints the answer through its ToString, then hands it to the callback.
    /// </summary>
    public Task Send(object message)
    {
        Console.WriteLine($"result: {message}");
        answered(message);
        return Task.CompletedTask;
    }
}

/// <summary>The editor's footer.</summary>
internal sealed class Footer : MessageEndPoint
{
    public Footer() => RegisterCommandHandler<AddMessageToFooter>(message =>
    {
        Console.WriteLine(message.Exception is null ? $"footer: {message.Message}" : $"footer: error: {message.Exception.Message}");
        return Task.CompletedTask;
    });

    public override Task UnhandledError(Exception exception) => Task.CompletedTask;
}
