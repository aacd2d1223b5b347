using AgentModel.Contract;

namespace ProjectBuilding.Application.Messages;

/// <summary>A log line for the compiler log; its single argument is written as JSON.</summary>
public sealed record LogCompiler(string Text, params object[] Arguments) : LogMessage(Text, Arguments);
