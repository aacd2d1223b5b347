/*
 * Routes log messages through an agent. A LogCompiler message has its single argument serialized
 * to indented JSON and written at Information level to a rolling compilerLog.txt file. Every other
 * LogMessage is forwarded unchanged to the injected log agent. Send, Stop and Name delegate to the
 * agent started in the constructor, so every message reaches Handle through that agent rather than
 * by a direct call.
 */
using System.Text.Json;
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using ProjectBuilding.Application.Messages;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using static FunctionalProgramming.Prelude;

namespace ProjectBuilding.Infrastructure.Adapters;

internal class CompilerLogger : IAgent<LogMessage>
{
    private readonly IAgent<LogMessage> _logAgent;
    private readonly ILogger                 _logger;
    private readonly IAgent<LogMessage> _self;
    private readonly JsonSerializerOptions       _options;

    public CompilerLogger(IAgent<LogMessage> logAgent, IAgent<Exception> errorHandler)
    {
        _logAgent = logAgent;
        // The file rolls daily or once it passes 10,000,000 bytes, and at most 21 files are kept.
        // The Verbose minimum level lets every written event through.
        _logger = new LoggerConfiguration().WriteTo.File(Path.Combine(PathExtensions.LogsPath, "compilerLog.txt"),
                                                          LogEventLevel.Verbose,
                                                          "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                                          fileSizeLimitBytes: 10000000,
                                                          rollingInterval: RollingInterval.Day,
                                                          rollOnFileSizeLimit: true,
                                                          retainedFileCountLimit: 21)
                                           .CreateLogger();

        // Handle becomes the agent's message handler, and errors raised while handling go to
        // errorHandler.Send.
        _self = Agent.Start<LogMessage>(Agent.NameFromType(this), Handle, errorHandler.Send);

        _options = new JsonSerializerOptions { WriteIndented = true };
    }

    private Task Handle(LogMessage msg) =>
        msg is LogCompiler compilerMessage
            ? new MemoryStream().UsingAsync(async stream =>
                                            {
                                                // Single() throws unless Arguments holds exactly one
                                                // item, and that exception leaves the returned task
                                                // faulted.
                                                await JsonSerializer.SerializeAsync(stream,
                                                                                     compilerMessage.Arguments
                                                                                         .Single(), _options);
                                                // Serialization leaves the position at the end of
                                                // the stream. Without this rewind, ReadToEndAsync
                                                // would return an empty string.
                                                stream.Seek(0, SeekOrigin.Begin);
                                                // compilerMessage.Text acts as the Serilog message
                                                // template, and the JSON text is supplied as its one
                                                // property value.
                                                await new StreamReader(stream).Using(async reader =>
                                                              _logger.Write(LogEventLevel.Information,
                                                                            compilerMessage.Text,
                                                                            await reader.ReadToEndAsync())
                                                          );
                                            }
                                           )
            : _logAgent.Send(msg);

    #region Delegate

    public Task Send(LogMessage message) => _self.Send(message);

    public StopWaiting Stop() => _self.Stop();

    public string Name => _self.Name;

    #endregion
}
