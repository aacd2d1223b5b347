/*
 * Runs each job of the module end to end: a command goes onto the host's in-process bus with a
 * header whose result channel completes a task, the test awaits that answer, then stops the host
 * and checks the Footer, Errors and Logs queues. Build wraps this for BuildProjectCommand and can
 * follow the command with a ProjectCreationStartedEvent. Each test makes its own TestHost and temp
 * folders, so bus, queues and project folders are never shared between tests.
 */
using System.Text.Json;
using AgentModel.Contract;
using JalmenexAlta.Messages.Events;
using PluginsBridge.Messages;
using ProjectBuilding.Application.Messages;
using ProjectBuilding.Infrastructure;
using ProjectBuilding.Infrastructure.Adapters;
using ProjectBuilding.Messages;
using ProjectBuilding.Messages.CommandResults;
using ProjectBuilding.Messages.Commands;

namespace ProjectBuilding.Tests;

/// <summary>Each job of the module, through its start and its real classes as the host joins them.</summary>
public class JobTests
{
    /// <summary>
    /// Project[0] is the only POU and Project[1] the task linking it, so tests pick subsets by
    /// index to get a build with or without source.
    /// </summary>
    private static readonly BuildableProjectComponent[] Project =
    [
        new BuildablePouComponent("Main", "main.st", "PROGRAM Main END_PROGRAM"),
        new BuildableTaskComponent("Task", [new ChannelProperty("1", "0", true, 1, [])], [new ProgramLink("Main", 1)]),
        new BuildableStandardComponent("Io", [], [new BuildedNestedComponent("slot", [], [])])
    ];

    /// <summary>
    /// The event sent when createDuringBuild is true carries no device targets, so it switches no
    /// target and only acts on the build in progress.
    /// </summary>
    private static async Task<(TestHost Host, object Result)> Build(IReadOnlyCollection<BuildableProjectComponent> components,
                                                                    string projectFileName, bool createDuringBuild = false)
    {
        var host = new TestHost();
        await host.Bus.Send(new BuildProjectCommand(TestHost.Header(out var answer), components, Guid.NewGuid(),
                                                    "target", "1.0", projectFileName, "revision"));
        if (createDuringBuild)
            await host.Bus.Send(new ProjectCreationStartedEvent([]));
        // The answer task already has a 30 second timeout from Header, so a build that never
        // answers fails with a TimeoutException instead of hanging.
        var result = await answer;
        // The host is stopped before returning, so callers assert on the queues only after the
        // module, generator and agents have stopped.
        await host.Stop();
        return (host, result);
    }

    [Fact]
    public async Task BuildSavesAndCompilesTheGeneratedFilesInTheBuildFolder()
    {
        var projectFileName = TestHost.ProjectFolder();
        // ProjectFolder returns folder/project.json, so the expected output is the Build folder
        // beside it.
        var buildFolder     = Path.Combine(Path.GetDirectoryName(projectFileName)!, "Build");

        var (host, result) = await Build(Project, projectFileName);

        Assert.Equal(BuildProjectResult.AsSuccessfully(buildFolder), result);
        Assert.Equal("PROGRAM Main END_PROGRAM", File.ReadAllText(Path.Combine(buildFolder, "main.st")));
        Assert.True(File.Exists(Path.Combine(buildFolder, "program.bin")));
        Assert.Contains(host.Footer, m => m.Message == "castle: compiling main.st");
        // The doubled word is expected: the generator logs the command's TargetId and VersionId,
        // and Build passes "target" and "1.0".
        Assert.Contains(host.Footer, m => m.Message!.StartsWith("Generating code for target target 1.0"));
    }

    [Fact]
    public async Task BuildFailsWhenCodeGenerationFails()
    {
        // A task alone has no POU, so the generator builds no source file and reports a failure,
        // which the build answers as AsFailure.
        var (_, result) = await Build([Project[1]], TestHost.ProjectFolder());

        Assert.Equal(BuildProjectResult.AsFailure(), result);
    }

    [Fact]
    public async Task BuildFailsOnACompileErrorThatReachesTheFooter()
    {
        // The empty source of empty.st is still generated; the error comes from the compile step
        // and must reach the footer as an exception.
        var (host, result) = await Build([Project[0], new BuildablePouComponent("Empty", "empty.st", "")], TestHost.ProjectFolder());

        Assert.Equal(BuildProjectResult.AsFailure(), result);
        Assert.Contains(host.Footer, m => m.Exception?.Message == "castle: error E001: empty.st is empty");
    }

    [Fact]
    public async Task AProjectCreationDuringTheBuildCancelsIt()
    {
        var (_, result) = await Build(Project, TestHost.ProjectFolder(), createDuringBuild: true);

        Assert.Equal(BuildProjectResult.AsCancelled(), result);
    }

    [Fact]
    public async Task ProjectCreationSwitchesEveryTargetAndReportsAMissingTargetFile()
    {
        var folder  = TestHost.TempFolder();
        var missing = Path.Combine(folder, "missing.target");
        var present = Path.Combine(folder, "present.target");
        File.WriteAllText(present, "target");
        var host = new TestHost();

        // The missing target file must give a FileNotFoundException naming that path, while the
        // present one reaches the generator, which logs "Code generation target: b (path)", id
        // first, then file name; Assert.Single proves the missing target logged nothing.
        await host.Bus.Send(new ProjectCreationStartedEvent([new DeviceTarget(missing, "a"), new DeviceTarget(present, "b")]));
        await host.Stop();

        Assert.Equal(missing, Assert.IsType<FileNotFoundException>(Assert.Single(host.Errors)).FileName);
        Assert.Equal($"Code generation target: b ({present})", Assert.Single(host.Footer).Message);
    }

    [Fact]
    public async Task RevisionIsAnsweredOnTheResultChannelAndAnEmptyProjectReachesTheErrorPath()
    {
        var host = new TestHost();

        // The first answer is a 64-digit lowercase hex string; the empty project makes the hash
        // throw InvalidOperationException, which lands in Errors, so its answer is discarded.
        await host.Bus.Send(new GenerateProjectRevisionCommand(TestHost.Header(out var answer), Project));
        await host.Bus.Send(new GenerateProjectRevisionCommand(TestHost.Header(out _), []));
        await host.Stop();

        Assert.Matches("^[0-9a-f]{64}$", Assert.IsType<GenerateProjectRevisionResult>(await answer).ProjectRevision);
        Assert.IsType<InvalidOperationException>(Assert.Single(host.Errors));
    }

    [Fact]
    public async Task CompilerLoggerWritesLogCompilerToItsFileAndPassesOtherMessagesOn()
    {
        var host   = new TestHost();
        // The logger is built directly on the host's agents, so messages it does not write itself
        // end up in Logs.
        var logger = new CompilerLogger(host.LogAgent, host.ErrorHandler);
        // A fresh GUID lets the search find this run's line among compilerLog files that earlier
        // runs may have left.
        var marker = Guid.NewGuid().ToString();
        var other  = new LogMessage("other");

        await logger.Send(new LogCompiler("Compiling {Compilation}", new { Marker = marker }));
        await logger.Send(other);
        // Stopping the logger first lets its file write and forwarded message finish before the
        // files and queue are read.
        await logger.Stop();
        await host.Stop();

        var written = Directory.GetFiles(PathExtensions.LogsPath, "compilerLog*.txt").Select(File.ReadAllText);
        // The marker is expected in its JSON form, quoted, as the argument object is serialized.
        Assert.Contains(written, text => text.Contains(JsonSerializer.Serialize(marker)));
        Assert.Equal(other, Assert.Single(host.Logs));
    }

    [Fact]
    public async Task CodeGeneratorLogLinesReachTheFooter()
    {
        var host      = new TestHost();
        var exception = new InvalidOperationException("failed");

        // The logger handed to the CodeGenerator turns a line with an exception into one
        // AddMessageToFooter with the same text and exception.
        host.Module.CodeGenerationLogger.Log("line", exception);
        await host.Stop();

        Assert.Equal(new JalmenexAlta.Messages.Commands.AddMessageToFooter("line", exception), Assert.Single(host.Footer));
    }
}
