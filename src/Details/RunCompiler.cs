/*
 * Runs an external compiler through a build.bat script in the given bin directory and streams its
 * console output to the message bus as footer messages. Run first checks that castle.exe exists
 * under the application's Compiler\bin folder, then starts the script with redirected UTF-8
 * output. Standard output lines are forwarded one by one, while standard error lines are batched
 * through an unbounded channel. The run then waits up to 60 seconds for the script to exit. Exit
 * code zero gives success; a non-zero code or a timeout ends in failure, and a timeout also kills
 * the process tree and posts a timeout notice.
 */
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using FunctionalProgramming;
using MessageBus;
using JalmenexAlta.Messages.Commands;
using ProjectBuilding.Application;
using Open.ChannelExtensions;
using ProjectBuilding.Infrastructure.Properties;
using static FunctionalProgramming.Prelude;

namespace ProjectBuilding.Infrastructure.Details;

/// <summary>
/// Holds no per-run state: each Run call creates its own process, channel and timeout source.
/// </summary>
internal class RunCompiler : IRunCompiler
{
    /// <summary>
    /// Destination for every forwarded output line, each stderr batch and the timeout notice.
    /// </summary>
    private readonly IMessageBus           _messageBus;
    private readonly CommandLineArguments _commandLine;

    public RunCompiler(IMessageBus messageBus, CommandLineArguments commandLine)
    {
        _messageBus  = messageBus;
        _commandLine = commandLine;
    }

    /// <summary>
    /// binPath must contain build.bat and becomes the working directory. outputDirectory is passed
    /// quoted as the script's second argument, so a path with spaces stays one argument.
    /// </summary>
    public Task<Result<Unit>> Run(string binPath, string outputDirectory)
    {
        // The compiler location is fixed relative to the application base directory, not to
        // binPath. If the file is absent, Where empties the option, no process starts, and the
        // final GetOrElse supplies an InvalidOperationException as the outcome.
        var compilerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Compiler", "bin", "castle.exe");
        // The script gets three quoted arguments: the compiler path, the output directory, and one
        // -Zerror-diag option that sets six diagnostic codes to ignore and one to error.
        // UseShellExecute must be false for stream redirection, and UTF-8 decoding is set
        // explicitly for both streams. Each started process is paired with a fresh unbounded
        // channel, so writes of stderr lines never wait for the reader.
        return Some(compilerPath)
                           .Where(File.Exists)
                           .Map(compilerFileName =>
                                    new ProcessStartInfo(binPath + "/build.bat",
                                                         $"\"{compilerFileName}\" \"{outputDirectory}\" \"-Zerror-diag=E067=ignore,E090=ignore,E091=ignore,E037=ignore"                     +
                                                         ",E032=ignore,E101=ignore,E023=error\""){
                                                              UseShellExecute     = false,
                                                              CreateNoWindow      = true,
                                                              RedirectStandardError  = true,
                                                              RedirectStandardOutput = true,
                                                              StandardOutputEncoding = Encoding.UTF8,
                                                              StandardErrorEncoding  = Encoding.UTF8,
                                                              WorkingDirectory       = binPath
                                                          })
                           .Map(Process.Start)
                           .Map(process => (process, channel: Channel.CreateUnbounded<string>()))
                           .Map(
                                async tuple =>
                                {
                                    // Gives the run 60,000 ms. The token is only passed to
                                    // WaitForExitAsync, so expiry surfaces there as an
                                    // OperationCanceledException. Only that exception type makes
                                    // OnFailure kill the process tree with Kill(true) and send
                                    // Resources.CompilationTimeout. Other failures, such as a
                                    // non-zero exit, pass through without an extra footer message.
                                    using var cancellation = new CancellationTokenSource(60_000);
                                    // The process is disposed through Using once the body and its
                                    // failure handling finish. The body runs inside TryCatch, and
                                    // its failure branch is the OnFailure handler.
                                    return await tuple.process.Using(
                                        process => TryCatch(
                                                        () =>
                                                        {
                                                            // Stderr lines are read in batches of up to 5000.
                                                            // WithTimeout lets a partial batch through after
                                                            // 1000 ms without new lines, so a few error lines
                                                            // still appear promptly. Each batch is joined with
                                                            // newlines into one InvalidOperationException and
                                                            // sent as a single footer message; for example,
                                                            // three stderr lines become one three-line message.
                                                            var reader =
                                                                tuple.channel.Reader.Batch(5000)
                                                                     .WithTimeout(1000);
                                                            // The chain starts the channel reader first, then
                                                            // attaches both data handlers, and only then calls
                                                            // BeginErrorReadLine and BeginOutputReadLine, so no
                                                            // early line arrives before a handler exists. Null
                                                            // Data, which marks end of stream, and empty lines
                                                            // are dropped. After the wait for exit, Complete
                                                            // lets ReadAllAsync finish, so awaiting the reader
                                                            // task ends once the remaining batches are sent. A
                                                            // non-zero ExitCode empties the option, and
                                                            // GetOrElse then throws InvalidOperationException
                                                            // into the failure path.
                                                            return Some<ValueTask<long>>(
                                                                    reader.ReadAllAsync(
                                                                        async list =>
                                                                            await _messageBus.Send(
                                                                                new AddMessageToFooter(
                                                                                    new
                                                                                        InvalidOperationException(
                                                                                            string.Join(
                                                                                                Environment
                                                                                                    .NewLine,
                                                                                                list)))))
                                                                  )
                                                                 .Tap(
                                                                      _ => process.ErrorDataReceived +=
                                                                               async (_, args) =>
                                                                                   await args.Data.AsOption()
                                                                                             .Where(
                                                                                                  data =>
                                                                                                      !string
                                                                                                         .IsNullOrEmpty(
                                                                                                              data))
                                                                                             .Tap(
                                                                                                  async data =>
                                                                                                      await tuple
                                                                                                         .channel
                                                                                                         .Writer
                                                                                                         .WriteAsync(
                                                                                                              data)
                                                                                              )
                                                                  )
                                                                 .Tap(
                                                                      _ => process.OutputDataReceived +=
                                                                               async (_, args) =>
                                                                                   await args.Data.AsOption()
                                                                                             .Where(
                                                                                                  data =>
                                                                                                      !string
                                                                                                         .IsNullOrEmpty(
                                                                                                              data))
                                                                                             .Tap(
                                                                                                  data =>
                                                                                                      _messageBus
                                                                                                         .Send(
                                                                                                              new
                                                                                                                  AddMessageToFooter(
                                                                                                                      data))
                                                                                              )
                                                                  )
                                                                 .Tap(
                                                                      _ =>
                                                                          process.BeginErrorReadLine()
                                                                 )
                                                                 .Tap(_ => process.BeginOutputReadLine())
                                                                 .Tap(async _ =>
                                                                          await process.WaitForExitAsync(
                                                                              cancellation.Token))
                                                                 .Tap(_ => tuple.channel.Writer.Complete())
                                                                 .Tap(async task => await task)
                                                                 .Where(_ => process.ExitCode == 0)
                                                                 .Map(_ => Unit.Default)
                                                                 .GetOrElse(() => throw new InvalidOperationException());
                                                        }
                                                    )
                                                   .OnFailure(
                                                        async exception => await Some(exception)
                                                                               .Where(
                                                                                    ex =>
                                                                                        ex is
                                                                                            OperationCanceledException
                                                                                )
                                                                               .Tap(_ =>
                                                                                        process.Kill(true)
                                                                                   )
                                                                               .Tap(async _ =>
                                                                                        await
                                                                                            _messageBus.Send(
                                                                                                new
                                                                                                    AddMessageToFooter(
                                                                                                        Resources
                                                                                                           .CompilationTimeout)
                                                                                            )
                                                                                   )
                                                                               .AsTask()
                                                       )
                                    );
                                }
                               )
                           .GetOrElse(() => new InvalidOperationException());
    }
}
