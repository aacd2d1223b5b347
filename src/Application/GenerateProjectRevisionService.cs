/*
 * Answers a revision request by hashing the built components and sending the hash as a
 * GenerateProjectRevisionResult on the request header's result channel.
 */
using FunctionalProgramming;
using MessageBus.MessageHeaders;
using PluginsBridge.Messages;
using ProjectBuilding.Messages.CommandResults;

namespace ProjectBuilding.Application;

internal sealed class GenerateProjectRevisionService(IComputeHashService computeHashService) : IGenerateProjectRevisionService
{
    public Task GenerateRevision(FList<BuildedProjectComponent> projectComponents, MessageHeader header) =>
        header.ResultChannel.Send(new GenerateProjectRevisionResult(computeHashService.Compute(projectComponents)));
}
