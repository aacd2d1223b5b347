using AgentModel.Contract;
using FunctionalProgramming;
using SourceGenerator.PublicComponents;

namespace ProjectBuilding.Application;

/// <summary>Hands a new target on to the code generator, once its target file is there.</summary>
internal sealed class ChangeCodeGenerationTargetService(IAgent codeGenerator) : IChangeCodeGenerationTargetService
{
    public Task<Result<Unit>> Handle(ChangeCurrentTarget command) =>
        File.Exists(command.TargetFileName)
            ? Prelude.TryCatch(() => codeGenerator.Send(command))
            : Task.FromResult<Result<Unit>>(new FileNotFoundException($"The target file {command.TargetFileName} does not exist.", command.TargetFileName));
}
