/*
 * Checks the services beneath the jobs one by one: the order-free project fingerprint of
 * ComputeHashService, RunCompiler's relay of process output, the file helpers' Result values,
 * CompileProjectService stopping after a failed save, and CancellationAgent's one-shot cancel.
 * Project builds a fixed tree of POU, task and standard components whose parameters each change
 * exactly one value, while reversed reverses every list, so the hash tests can compare "same
 * content, other order" against "one value changed". CompileProjectService runs on fakes declared
 * at the end, and RunCompiler on a shell script from TestHost.ProjectFolder.
 */
using FunctionalProgramming;
using JalmenexAlta.Messages.Commands;
using PluginsBridge.Messages;
using ProjectBuilding.Application;
using ProjectBuilding.Application.Domain.Events;
using ProjectBuilding.Infrastructure.Details;
using SourceGenerator.PublicComponents;

namespace ProjectBuilding.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// value sets the outer channel's value, bitNumber the bit number of channel x, secondOrder the
    /// order of link Second, nested whether grandChild hangs under a or under b; reversed reverses
    /// every list it touches.
    /// </summary>
    private static BuildedProjectComponent[] Project(string? value = "1", int bitNumber = 2, int secondOrder = 2, bool nested = true,
                                                     bool reversed = false)
    {
        // Order hands the items back unchanged unless reversed is set, so one call site gives both
        // orders of the same list.
        IReadOnlyList<T> Order<T>(params T[] items) => reversed ? items.Reverse().ToArray() : items;
        var grandChild = new BuildedNestedComponent("c", [], []);
        BuildedProjectComponent[] components =
        [
            new BuildedPouComponent("Main", "main.st", "source"),
            new BuildedTaskComponent("Task",
                                     Order<ComponentProperty>(new ChannelProperty(value, "0", null, 1,
                                                                                  Order<ComponentProperty>(new ChannelProperty("a", null, true, 4, []),
                                                                                                           new BitChannelProperty("b", false, 5, 0))),
                                                              new BitChannelProperty("x", true, 3, bitNumber),
                                                              new BitChannelProperty("y", null, 3, 7)),
                                     Order(new ProgramLink("First", 1), new ProgramLink("Second", secondOrder))),
            new BuildedStandardComponent("Io", [],
                                         nested
                                             ? Order(new BuildedNestedComponent("a", [], [grandChild]), new BuildedNestedComponent("b", [], []))
                                             : Order(new BuildedNestedComponent("a", [], []), new BuildedNestedComponent("b", [], [grandChild])))
        ];
        // The top-level list is reversed as well, so order is flipped at every depth of the tree.
        return reversed ? components.Reverse().ToArray() : components;
    }

    /// <summary>
    /// A component kind the hash service does not know, so Compute has to throw for it.
    /// </summary>
    private sealed record OtherComponent(string Name) : BuildedProjectComponent(Name);

    [Fact]
    public void FingerprintIgnoresOrderAndFollowsEveryValue()
    {
        var hash = new ComputeHashService();
        var fingerprint = hash.Compute(Project());

        // Reversing every list must give the same hash, while each single-value change must give
        // another.
        Assert.Equal(fingerprint, hash.Compute(Project(reversed: true)));
        Assert.All([Project(value: "2"), Project(bitNumber: 3), Project(secondOrder: 3), Project(nested: false)],
                   changed => Assert.NotEqual(fingerprint, hash.Compute(changed)));
        // null and "" must hash differently, so a missing value is not treated as an empty one.
        Assert.NotEqual(hash.Compute(Project(value: null)), hash.Compute(Project(value: "")));
    }

    [Fact]
    public void FingerprintRejectsNoComponentsAndUnknownKinds()
    {
        var hash = new ComputeHashService();

        // An empty component list throws, rather than hashing to some fixed value.
        Assert.Throws<InvalidOperationException>(() => hash.Compute([]));
        Assert.Throws<InvalidOperationException>(() => hash.Compute([new OtherComponent("Other")]));
    }

    [Fact]
    public async Task RunCompilerFailsOnANonzeroExitAndRelaysOutputLinesAndBatchedErrors()
    {
        var host    = new TestHost();
        // The script prints out1, an empty line and out2 on stdout, err1 and err2 on stderr, then
        // exits with code 3.
        var project = TestHost.ProjectFolder("echo out1; echo; echo out2; echo err1 >&2; echo err2 >&2; exit 3");
        // The bin folder holds the build.bat that ProjectFolder wrote.
        var binPath = Path.Combine(Path.GetDirectoryName(project)!, "bin");

        var result = await new RunCompiler(host.Bus, new CommandLineArguments([])).Run(binPath, TestHost.TempFolder());

        Assert.False(result.IsSuccess);
        // Each stdout line becomes its own footer message and the empty line is dropped; stderr
        // lines join with Environment.NewLine into one exception's message, and exit code 3 makes
        // the result a failure.
        Assert.Equal(["out1", "out2"], host.Footer.Where(m => m.Exception is null).Select(m => m.Message));
        Assert.Equal($"err1{Environment.NewLine}err2", Assert.Single(host.Footer, m => m.Exception is not null).Exception!.Message);
    }

    [Fact]
    public async Task FileHelpersCreateReplaceAndReportFailures()
    {
        var folder   = TestHost.TempFolder();
        var fileName = Path.Combine(folder, "new", "file.st");
        var save     = new SaveFileToDirectory();

        Assert.True((await save.Save(fileName, [1, 2, 3])).IsSuccess);
        // A second save must replace the file: the content is [4], not the earlier three bytes
        // with the new one written over or added.
        Assert.True((await save.Save(fileName, [4])).IsSuccess);
        Assert.Equal([4], File.ReadAllBytes(fileName));
        // A path whose parent is a file cannot be created; the failure must come back as a failed
        // Result, not as a thrown exception.
        Assert.False((await save.Save(Path.Combine(fileName, "below-a-file.st"), [1])).IsSuccess);
        // Deleting a folder that does not exist counts as success.
        Assert.True(new DeleteDirectory().Delete(Path.Combine(folder, "missing")).IsSuccess);
    }

    [Fact]
    public async Task CompileProjectServiceFailsAndSkipsTheCompilerAfterAFailedSave()
    {
        var compiler = new CountingCompiler();
        var host     = new TestHost();
        var service  = new CompileProjectService(new DeleteDirectory(), new FailingSave(), compiler, host.LogAgent);
        var outcome  = new TaskCompletionSource<object>();

        // The DomainEventHandler completes the outcome task with the first event the service
        // raises.
        await service.Handle(new CompileSourceFiles([new SourceFile("main.st", [1])],
                                                    new DomainEventHandler(e => Task.FromResult(outcome.TrySetResult(e))),
                                                    TestHost.ProjectFolder()));

        Assert.Equal(SourceFilesCompilingCompleted.AsFailure(), await outcome.Task);
        // Zero runs proves the compiler is not called once a save has failed.
        Assert.Equal(0, compiler.Runs);
    }

    [Fact]
    public async Task CancellationSourceIsCancelledOnlyAfterACancelAndThenStartsAfresh()
    {
        var agent = new CancellationAgent();
        // Cancel comes before any source exists, so it has to be kept for the next source that is
        // created.
        await agent.Cancel();

        using var cancelled = await agent.CreateCancellationSource();
        using var afresh    = await agent.CreateCancellationSource();

        Assert.True(cancelled.IsCancellationRequested);
        // Only the first source after the cancel is cancelled; the next one starts uncancelled.
        Assert.False(afresh.IsCancellationRequested);
    }

    private sealed class FailingSave : ISaveFileToDirectory
    {
        /// <summary>
        /// The IOException becomes a failed Result through Result's conversion from an exception.
        /// </summary>
        public Task<Result<Unit>> Save(string fileName, byte[] data) => Task.FromResult<Result<Unit>>(new IOException("disk full"));
    }

    private sealed class CountingCompiler : IRunCompiler
    {
        /// <summary>
        /// Counts calls to Run so a test can prove the compiler was skipped.
        /// </summary>
        public int Runs;

        public Task<Result<Unit>> Run(string binPath, string outputDirectory)
        {
            Runs++;
            return Task.FromResult(Result<Unit>.Success(Unit.Default));
        }
    }
}
