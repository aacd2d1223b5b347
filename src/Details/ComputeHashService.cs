/*
 * Turns a set of built components into one SHA-256 hex string that does not depend on input order.
 * Compute sorts the components by name and passes each to WriteProjectComponent. That method
 * writes a type tag and the name, then dispatches to a writer for the component's kind. Standard
 * and nested components recurse through their children, and channel properties recurse through
 * their sub-channels. All writers share one BinaryWriter over a MemoryStream, so the exact
 * sequence of write calls is the fingerprint's format.
 */
using ProjectBuilding.Application;
using FunctionalProgramming;
using System.Linq;
using PluginsBridge.Messages;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace ProjectBuilding.Infrastructure.Details;

public class ComputeHashService : IComputeHashService
{
    /// <summary>
    /// An empty sequence is rejected with InvalidOperationException. Otherwise every component is
    /// serialised into memory, the buffer is rewound and then hashed. Components with equal names
    /// keep their input order because OrderBy is stable, so only in that case does input order
    /// affect the result.
    /// </summary>
    public string Compute(IEnumerable<BuildedProjectComponent> projectComponents)
    {
        return Prelude.Some(projectComponents)
            .Where(components => components.Any())
            .ThrowIfNone<InvalidOperationException>()
            .Bind(components =>
                new MemoryStream().Using(memoryStream => new BinaryWriter(memoryStream, Encoding.UTF8).Using(binaryWriter => Prelude.Some((memoryStream, binaryWriter))
                            .Tap(tuple => components.OrderBy(component => component.Name, StringComparer.Ordinal).ForEach(component => WriteProjectComponent(tuple.binaryWriter, component)))
                            .Tap(tuple => tuple.binaryWriter.Flush())
                            .Tap(tuple => tuple.memoryStream.Position = 0)
                            .Map(tuple => SHA256.Create().Using(sha256 => sha256.ComputeHash(tuple.memoryStream)))
                            .Map(ConvertToHex)
                        )))
            .Unwrap();
    }

    private static void WriteProjectComponent(BinaryWriter binaryWriter, BuildedProjectComponent component)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => WriteString(writer, component.GetType().Name))
            .Tap(writer => WriteString(writer, component.Name))
            .Tap(writer =>
            {
                switch (component)
                {
                    case BuildedStandardComponent standardComponent:
                        WriteStandardComponent(writer, standardComponent);
                        break;
                    case BuildedTaskComponent taskComponent:
                        WriteTaskComponent(writer, taskComponent);
                        break;
                    case BuildedPouComponent pouComponent:
                        WritePouComponent(writer, pouComponent);
                        break;
                    // Any other component type aborts the whole hash with
                    // InvalidOperationException.
                    default:
                        throw new InvalidOperationException();
                }
            });
    }

    /// <summary>
    /// File name and source are each length-prefixed, so moving text from one field to the other
    /// still changes the hash.
    /// </summary>
    private static void WritePouComponent(BinaryWriter binaryWriter, BuildedPouComponent component)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => WriteString(writer, component.FileName))
            .Tap(writer => WriteString(writer, component.SourceCode));
    }

    /// <summary>
    /// Plain channels are written by ChannelId, then bit channels by mask channel and bit number,
    /// then linked programs in ordinal name order. Property types other than these two are silently
    /// skipped by OfType.
    /// </summary>
    private static void WriteTaskComponent(BinaryWriter binaryWriter, BuildedTaskComponent component)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => component.Properties
                                    .OfType<ChannelProperty>()
                                    .OrderBy(property => property.ChannelId)
                                    .ForEach(property => WriteChannelProperty(writer, property)))
            .Tap(writer => component.Properties
                                    .OfType<BitChannelProperty>()
                                    .OrderBy(property => property.BitmaskChannelId)
                                    .ThenBy(property => property.BitNumber)
                                    .ForEach(property => WriteBitChannelProperty(writer, property)))
            .Tap(writer => component.LinkedPrograms
                                    .OrderBy(linkedProgram => linkedProgram.ProgramName, StringComparer.Ordinal)
                                    .ForEach(linkedProgram => WriteProgramLink(writer, linkedProgram)));
    }

    /// <summary>
    /// Order is written after the length-prefixed name, so changing where a program runs in the
    /// task changes the fingerprint.
    /// </summary>
    private static void WriteProgramLink(BinaryWriter binaryWriter, ProgramLink linkedProgram)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => WriteString(writer, linkedProgram.ProgramName))
            .Tap(writer => writer.Write(linkedProgram.Order));
    }

    /// <summary>
    /// Uses the same property layout as tasks, followed by children sorted ordinally by
    /// TargetComponentId, so the order does not depend on the current culture.
    /// </summary>
    private static void WriteStandardComponent(BinaryWriter binaryWriter, BuildedStandardComponent component)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => component.Properties
                                    .OfType<ChannelProperty>()
                                    .OrderBy(property => property.ChannelId)
                                    .ForEach(property => WriteChannelProperty(writer, property)))
            .Tap(writer => component.Properties
                                    .OfType<BitChannelProperty>()
                                    .OrderBy(property => property.BitmaskChannelId)
                                    .ThenBy(property => property.BitNumber)
                                    .ForEach(property => WriteBitChannelProperty(writer, property)))
            .Tap(writer => component.Children
                                    .OrderBy(child => child.TargetComponentId, StringComparer.Ordinal)
                                    .ForEach(child => WriteNestedComponent(writer, child)));
    }

    /// <summary>
    /// Recurses until a component has no children; every level uses the same layout and ordering as
    /// a standard component, flattening the tree depth-first.
    /// </summary>
    private static void WriteNestedComponent(BinaryWriter binaryWriter, BuildedNestedComponent component)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => WriteString(writer, component.TargetComponentId))
            .Tap(writer => component.Properties
                                    .OfType<ChannelProperty>()
                                    .OrderBy(property => property.ChannelId)
                                    .ForEach(property => WriteChannelProperty(writer, property)))
            .Tap(writer => component.Properties
                                    .OfType<BitChannelProperty>()
                                    .OrderBy(property => property.BitmaskChannelId)
                                    .ThenBy(property => property.BitNumber)
                                    .ForEach(property => WriteBitChannelProperty(writer, property)))
            .Tap(writer => component.Children
                                    .OrderBy(child => child.TargetComponentId, StringComparer.Ordinal)
                                    .ForEach(child => WriteNestedComponent(writer, child)));
    }

    /// <summary>
    /// A channel's own fields come first, then its sub-channels in the same sorted order, so a
    /// whole channel tree is written depth-first.
    /// </summary>
    private static void WriteChannelProperty(BinaryWriter binaryWriter, ChannelProperty channelProperty)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => WriteString(writer, channelProperty.Value))
            .Tap(writer => WriteString(writer, channelProperty.DefaultValue))
            .IfElse(_ => channelProperty.IsSwitchableAsInput.HasValue,
                    writer => writer.Write(channelProperty.IsSwitchableAsInput.Value),
                    writer => writer.Write(-1))
            .Tap(writer => writer.Write(channelProperty.ChannelId))
            .Tap(writer => channelProperty.SubChannels
                                          .OfType<ChannelProperty>()
                                          .OrderBy(property => property.ChannelId)
                                          .ForEach(property => WriteChannelProperty(writer, property)))
            .Tap(writer => channelProperty.SubChannels
                                          .OfType<BitChannelProperty>()
                                          .OrderBy(property => property.BitmaskChannelId)
                                          .ThenBy(property => property.BitNumber)
                                          .ForEach(property => WriteBitChannelProperty(writer, property)));
    }

    private static void WriteBitChannelProperty(BinaryWriter binaryWriter, BitChannelProperty channelProperty)
    {
        Prelude.Some(binaryWriter)
            .Tap(writer => WriteString(writer, channelProperty.Value))
            .IfElse(_ => channelProperty.IsSwitchableAsInput.HasValue,
                    writer => writer.Write(channelProperty.IsSwitchableAsInput.Value),
                    writer => writer.Write(-1))
            .Tap(writer => writer.Write(channelProperty.BitmaskChannelId))
            .Tap(writer => writer.Write(channelProperty.BitNumber));
    }

    /// <summary>
    /// Length-prefixing keeps adjacent strings from running together. For example, "ab" then "c"
    /// writes 2,'a','b',1,'c', while "a" then "bc" writes 1,'a',2,'b','c'. The prefix is the UTF-8
    /// byte count, not the character count.
    /// </summary>
    private static void WriteString(BinaryWriter binaryWriter, string? value)
    {
        value.AsOption()
            .IfNone(() => binaryWriter.Write(-1))
            .Map(static val => Encoding.UTF8.GetBytes(val))
            .Tap(bytes => binaryWriter.Write(bytes.Length))
            .Tap(binaryWriter.Write);
    }

    /// <summary>
    /// Each byte becomes exactly two lowercase hex digits (0x0A gives "0a"), so the builder is
    /// sized at twice the byte count.
    /// </summary>
    private static string ConvertToHex(byte[] bytes)
    {
        return Prelude.Some(new StringBuilder(bytes.Length * 2))
            .Tap(builder => bytes.ForEach(b => builder.Append(string.Format("{0:x2}", b))))
            .Map(builder => builder.ToString())
            .Unwrap();
    }
}
