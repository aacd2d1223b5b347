/*
 * Defines the three kinds of component in a build request; in JSON a "kind" property set to pou,
 * task or standard selects the record, as in the project file the build host reads.
 */
using System.Text.Json.Serialization;
using PluginsBridge.Messages;

namespace ProjectBuilding.Messages;

/// <summary>
/// A project component as the editor sends it to be built; <c>Translator.From</c> makes its
/// <see cref="BuildedProjectComponent"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(BuildablePouComponent), "pou")]
[JsonDerivedType(typeof(BuildableTaskComponent), "task")]
[JsonDerivedType(typeof(BuildableStandardComponent), "standard")]
public abstract record BuildableProjectComponent(string Name);

/// <summary>
/// SourceCode may be null; it is copied unchanged into the built component.
/// </summary>
public sealed record BuildablePouComponent(string Name, string FileName, string? SourceCode) : BuildableProjectComponent(Name);

public sealed record BuildableTaskComponent(string Name, IReadOnlyList<ComponentProperty> Properties, IReadOnlyList<ProgramLink> LinkedPrograms)
    : BuildableProjectComponent(Name);

public sealed record BuildableStandardComponent(string Name, IReadOnlyList<ComponentProperty> Properties, IReadOnlyList<BuildedNestedComponent> Children)
    : BuildableProjectComponent(Name);
