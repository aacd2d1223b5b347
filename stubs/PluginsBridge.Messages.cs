// Stand-in for the outside PluginsBridge message contracts: the built project components that the
// code generator reads and the fingerprint is made of.
using System.Text.Json.Serialization;

namespace PluginsBridge.Messages;

public abstract record BuildedProjectComponent(string Name);

public sealed record BuildedPouComponent(string Name, string FileName, string? SourceCode) : BuildedProjectComponent(Name);

public sealed record BuildedTaskComponent(string Name, IReadOnlyList<ComponentProperty> Properties, IReadOnlyList<ProgramLink> LinkedPrograms)
    : BuildedProjectComponent(Name);

public sealed record BuildedStandardComponent(string Name, IReadOnlyList<ComponentProperty> Properties, IReadOnlyList<BuildedNestedComponent> Children)
    : BuildedProjectComponent(Name);

public sealed record BuildedNestedComponent(string TargetComponentId, IReadOnlyList<ComponentProperty> Properties, IReadOnlyList<BuildedNestedComponent> Children);

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ChannelProperty), "channel")]
[JsonDerivedType(typeof(BitChannelProperty), "bitChannel")]
public abstract record ComponentProperty;

public sealed record ChannelProperty(string? Value, string? DefaultValue, bool? IsSwitchableAsInput, int ChannelId, IReadOnlyList<ComponentProperty> SubChannels)
    : ComponentProperty;

public sealed record BitChannelProperty(string? Value, bool? IsSwitchableAsInput, int BitmaskChannelId, int BitNumber) : ComponentProperty;

public sealed record ProgramLink(string ProgramName, int Order);
