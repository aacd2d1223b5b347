/*
 * Produces a lowercase hex SHA-256 fingerprint of a set of built project components. Compute
 * writes every component into an in-memory binary stream in a fixed order: components by ordinal
 * name, channel properties by ChannelId, and children and program links by ordinal identifier or
 * name. Each Write* helper appends its fields in a set sequence and recurses into nested children
 * and sub-channels. Strings share one length-prefixed encoding, so equal content always produces
 * the same bytes and the same hash.
 */
using FunctionalProgramming;
using PluginsBridge.Messages;
using System.Security.Cryptography;
using System.Text;
using static FunctionalProgramming.Prelude;

namespace ProjectBuilding.Infrastructure.Details;

public class ComputeHashService : Application.IComputeHashService
{
    public string Compute(IEnumerable<BuildedProjectComponent> projectComponents)
    {
        // An empty sequence throws InvalidOperationException. OrderBy is stable, so components
        // with equal names keep their input order, and that order then affects the hash.
        return Some(projectComponents)
            .Where((components) => components.Any())
            .IfNone(() => throw new InvalidOperationException())
            .Bind((components) => UsingExtensions.Using(new MemoryStream(), (memoryStream) =>
                UsingExtensions.Using(new BinaryWriter(memoryStream, Encoding.UTF8), (binaryWriter) => Some((memoryStream, binaryWriter))
                    .Tap((tuple) =>
                    {
                        components
                        .OrderBy((component) => component.Name, StringComparer.Ordinal)
                        .ForEach((component) => WriteProjectComponent(tuple.binaryWriter, component));
                    })
                    .Tap((tuple) => tuple.binaryWriter.Flush())
                    .Map((tuple) => tuple.memoryStream)
                    .Tap((stream) => stream.Position = 0)
                    .Map((stream) => UsingExtensions.Using(SHA256.Create(), (sha256) => sha256.ComputeHash(stream)))
                    .Map(ConvertToHex)
                )))
            .Unwrap();
    }
    private static void WriteProjectComponent(BinaryWriter binaryWriter, BuildedProjectComponent component)
    {
        Some(binaryWriter)
            .Tap((writer) => WriteString(writer, component.GetType().Name))
            .Tap((writer) => WriteString(writer, component.Name))
            .Tap((writer) => ((Action)(component switch
            {
                BuildedStandardComponent standardComponent => () => WriteStandardComponent(writer, standardComponent),
                BuildedTaskComponent taskComponent => () => WriteTaskComponent(writer, taskComponent),
                BuildedPouComponent pouComponent => () => WritePouComponent(writer, pouComponent),
                _ => throw new InvalidOperationException(),
            }))());
    }
    private static void WritePouComponent(BinaryWriter binaryWriter, BuildedPouComponent component)
    {
        Some(binaryWriter)
            .Tap((writer) => WriteString(writer, component.FileName))
            .Tap((writer) => WriteString(writer, component.SourceCode));
    }
    private static void WriteTaskComponent(BinaryWriter binaryWriter, BuildedTaskComponent component)
    {
        Some(binaryWriter)
            .Tap((writer) => component.Properties
                .OrderBy((property) => property.ChannelId)
                .ForEach((property) => WriteChannelProperty(writer, property)))
            .Tap((writer) => component.LinkedPrograms
                .OrderBy((linkedProgram) => linkedProgram.ProgramName, StringComparer.Ordinal)
                .ForEach((linkedProgram) => WriteProgramLink(writer, linkedProgram)));
    }

    private static void WriteProgramLink(BinaryWriter binaryWriter, ProgramLink linkedProgram)
    {
        Some(binaryWriter)
            .Tap((writer) => WriteString(writer, linkedProgram.ProgramName))
            .Tap((writer) => writer.Write(linkedProgram.Order));
    }

    private static void WriteStandardComponent(BinaryWriter binaryWriter, BuildedStandardComponent component)
    {
        Some(binaryWriter)
            .Tap((writer) => component.Properties
                .OrderBy((property) => property.ChannelId)
                .ForEach((property) => WriteChannelProperty(writer, property)))
            .Tap((writer) => component.Children
                .OrderBy((child) => child.TargetComponentId, StringComparer.Ordinal)
                .ForEach((child) => WriteNestedComponent(writer, child)));
    }

    private static void WriteNestedComponent(BinaryWriter binaryWriter, BuildedNestedComponent component)
    {
        // The target id comes first, then properties, then children recursively, so the whole
        // nested tree is flattened in a depth-first order.
        Some(binaryWriter)
            .Tap((writer) => WriteString(writer, component.TargetComponentId))
            .Tap((writer) => component.Properties
                .OrderBy((property) => property.ChannelId)
                .ForEach((property) => WriteChannelProperty(writer, property)))
            .Tap((writer) => component.Children
                .OrderBy((child) => child.TargetComponentId, StringComparer.Ordinal)
                .ForEach((child) => WriteNestedComponent(writer, child)));
    }
    private static void WriteChannelProperty(BinaryWriter binaryWriter, ChannelProperty channelProperty)
    {
        Some(binaryWriter)
            .Tap((writer) => WriteString(writer, channelProperty.Value))
            .Tap((writer) => WriteString(writer, channelProperty.DefaultValue))
            .IfElse((writer) => channelProperty.IsSwitchableAsInput.HasValue,
                (writer) => writer.Write(channelProperty.IsSwitchableAsInput.Value),
                (writer) => writer.Write(-1))
            .Tap((writer) => writer.Write(channelProperty.IsBitMask))
            .Tap((writer) => writer.Write(channelProperty.ChannelId))
            .Tap((writer) => channelProperty.SubChannels
                .OrderBy((subChannel => subChannel.ChannelId))
                .ForEach((subChannel) => WriteChannelProperty(writer, subChannel)));
    }
    private static void WriteString(BinaryWriter binaryWriter, string value)
    {
        // A null string is written as the int -1 alone. Any other string is written as its UTF-8
        // byte count followed by the bytes, so "" becomes 0 and "ab" becomes 2, 'a', 'b'.
        value.AsOption()
            .IfNone(() => binaryWriter.Write(-1))
            .Map((val) => Encoding.UTF8.GetBytes(val))
            .Tap((bytes) => binaryWriter.Write(bytes.Length))
            .Tap(binaryWriter.Write);
    }
    private static string ConvertToHex(byte[] bytes)
    {
        return Some(new StringBuilder(bytes.Length * 2)) //rozmiar dla wyliczonego skrótu zawsze ten sam, bo 0-9 i a-f 
            .Tap((builder) => bytes.ForEach(b => builder.Append($"{b:x2}")))
            .Map(builder => builder.ToString())
            .Unwrap();
    }
}
