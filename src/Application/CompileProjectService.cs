using AgentModel.Contract;
using ProjectBuilding.Application.Domain.Events;
using ProjectBuilding.Application.Messages;

namespace ProjectBuilding.Application;

/// <summary>
/// Compiles the generated files in the Build folder beside the project file: the folder is made
/// anew, the files are saved into it, and the project's bin/build.bat runs the compiler on it.
/// </summary>
internal sealed class CompileProjectService(IDeleteDirectory deleteDirectory, ISaveFileToDirectory saveFileToDirectory,
                                            IRunCompiler runCompiler, IAgent<LogMessage> logAgent) : ICompileProjectService
{
    public async Task Handle(CompileSourceFiles command)
    {
        var projectFolder = Path.GetDirectoryName(Path.GetFullPath(command.ProjectFileName))!;
        var buildFolder   = Path.Combine(projectFolder, "Build");

        var succeeded = deleteDirectory.Delete(buildFolder).IsSuccess;
        foreach (var file in command.SourceFiles)
            succeeded = succeeded && (await saveFileToDirectory.Save(Path.Combine(buildFolder, file.FileName), file.Content)).IsSuccess;

        if (succeeded)
        {
            await logAgent.Send(new LogCompiler("Compiling {Compilation}",
                                                new { command.ProjectFileName, BuildFolder = buildFolder,
                                                      Files = command.SourceFiles.Select(file => file.FileName).ToArray() }));
            succeeded = (await runCompiler.Run(Path.Combine(projectFolder, "bin"), buildFolder)).IsSuccess;
        }

        await command.Handler.Send(succeeded
                                       ? SourceFilesCompilingCompleted.AsSuccessfully(buildFolder)
                                       : SourceFilesCompilingCompleted.AsFailure());
    }
}
