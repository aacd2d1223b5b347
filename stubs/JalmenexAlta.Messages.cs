// Stand-in for the editor's outside message contracts that the module sends and receives.
namespace JalmenexAlta.Messages.Commands
{
    /// <summary>A line for the editor's footer: a text, a text with an exception, or an exception.</summary>
    public sealed record AddMessageToFooter(string? Message, Exception? Exception)
    {
        public AddMessageToFooter(string message) : this(message, null) { }

        public AddMessageToFooter(Exception exception) : this(null, exception) { }
    }
}

namespace JalmenexAlta.Messages.Events
{
    public sealed record DeviceTarget(string TargetFileName, string DeviceTargetUniqueId);

    public sealed record ProjectCreationStartedEvent(IReadOnlyList<DeviceTarget> DeviceTargets);
}
