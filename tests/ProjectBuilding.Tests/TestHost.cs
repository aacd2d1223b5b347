/*
 * Joins the module to a bus, footer, agents and code generator as the host would, and keeps what
 * reaches them in concurrent queues for tests to check. Errors and log messages are queued by two
 * agents; the log agent passes its own failures on to the error agent, and footer commands sent on
 * the bus are queued by a registered end point. The module gets a factory that builds the
 * CodeGenerator around the logger the module hands in, and the host keeps that generator so Stop
 * can end it through the module. Stop then ends the log agent before the error agent, which has to
 * outlive it.
 */
using System.Collections.Concurrent;
using AgentModel;
using AgentModel.Contract;
using JalmenexAlta.Messages.Commands;
using MessageBus;
using MessageBus.MessageHeaders;
using ProjectBuilding.Application;
using ProjectBuilding.Infrastructure;
using SourceGenerator;

namespace ProjectBuilding.Tests;

/// <summary>Joins the module as the host does: the stub bus, a footer, error and log agents, the code generator stand-in.</summary>
internal sealed class TestHost
{
    /// <summary>
    /// One root per process: each folder the tests make lies under it, and it is deleted
    /// recursively when the process exits.
    /// </summary>
    private static readonly string Root = Directory.CreateTempSubdirectory("projectbuilding-").FullName;

    static TestHost()
    {
        // On Unix .NET reads the user config folder from XDG_CONFIG_HOME, so paths built from it
        // land in a temp folder rather than the real home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempFolder());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    public readonly ConcurrentQueue<AddMessageToFooter> Footer = new();
    public readonly ConcurrentQueue<Exception>          Errors = new();
    public readonly ConcurrentQueue<LogMessage>         Logs   = new();
    public readonly InProcessMessageBus                 Bus    = new();
    public readonly IAgent<Exception>                   ErrorHandler;
    public readonly IAgent<LogMessage>                  LogAgent;
    private readonly ProjectBuildingModule              _module;
    /// <summary>
    /// Set by the factory passed to the module; Stop assumes the module has already called it.
    /// </summary>
    private CodeGenerator                               _codeGenerator = null!;

    public TestHost()
    {
        // Failures of the error agent itself are dropped, as it has nowhere further to report
        // them.
        ErrorHandler = Agent.Start<Exception>("errors", e => Add(Errors, e), _ => Task.CompletedTask);
        LogAgent     = Agent.Start<LogMessage>("logs", m => Add(Logs, m), ErrorHandler.Send);
        _module = new ProjectBuildingModule(Bus, ErrorHandler, LogAgent,
                                            logger => _codeGenerator = new CodeGenerator(ErrorHandler, LogAgent, logger),
                                            new CommandLineArguments([]));
        Bus.Register(new FooterEndPoint(Footer));
        Bus.Register(_module.MessageAdapter);
    }

    public ProjectBuildingModule Module => _module;

    public async Task Stop()
    {
        await _module.Stop(async () => await _codeGenerator.Stop());
        await LogAgent.Stop();
        await ErrorHandler.Stop();
    }

    public static MessageHeader Header(out Task<object> answer)
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // module thread that sets the answer.
        var source = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        answer = source.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return new MessageHeader(new ResultChannel(source));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call makes a new, unique folder.
    /// </summary>
    public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A project folder with its bin/build.bat; returns the project file's path.</summary>
    public static string ProjectFolder(string buildScript = "\"$1\" \"$2\" \"$3\"")
    {
        var folder = TempFolder();
        var script = Path.Combine(folder, "bin", "build.bat");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        // The shebang runs build.bat as a shell script; by default it runs its first argument as a
        // command with the next two as its arguments.
        File.WriteAllText(script, "#!/bin/sh\n" + buildScript + "\n");
        // The owner needs execute permission so the script can be started directly; this call
        // works on Unix only.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Only the path is returned; project.json itself is never written.
        return Path.Combine(folder, "project.json");
    }

    private static Task Add<T>(ConcurrentQueue<T> queue, T item)
    {
        queue.Enqueue(item);
        return Task.CompletedTask;
    }

    private sealed class ResultChannel(TaskCompletionSource<object> answer) : IAgent
    {
        public Task Send(object message)
        {
            // TrySetResult keeps the first answer and ignores any later one without throwing.
            answer.TrySetResult(message);
            return Task.CompletedTask;
        }
    }

    private sealed class FooterEndPoint : MessageEndPoint
    {
        public FooterEndPoint(ConcurrentQueue<AddMessageToFooter> footer) =>
            RegisterCommandHandler<AddMessageToFooter>(m => Add(footer, m));

        /// <summary>
        /// Errors at the footer end point are dropped, so they never reach the Errors queue.
        /// </summary>
        public override Task UnhandledError(Exception exception) => Task.CompletedTask;
    }
}
