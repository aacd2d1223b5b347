using MessageBus.MessageHeaders;

namespace ProjectBuilding.Messages.Commands;

/// <summary>Builds the project; answered with a <c>BuildProjectResult</c> on the header's result channel.</summary>
public sealed record BuildProjectCommand(MessageHeader Header, IReadOnlyCollection<BuildableProjectComponent> Components,
                                         Guid ProjectUniqueId, string TargetUniqueId, string TargetVersion,
                                         string ProjectFileName, string ProjectRevision);

/// <summary>Fingerprints the project; answered with a <c>GenerateProjectRevisionResult</c> on the header's result channel.</summary>
public sealed record GenerateProjectRevisionCommand(MessageHeader Header, IReadOnlyCollection<BuildableProjectComponent> ProjectComponents);
