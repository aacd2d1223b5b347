// Stand-in for the outside AgentModel library: agents are mailboxes (System.Threading.Channels) that
// handle their messages one at a time, in order; a handler's exception goes to the error handler.
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using AgentModel.Contract;

namespace AgentModel.Contract
{
    public interface IAgent
    {
        Task Send(object message);
    }

    public interface IAgent<in T>
    {
        Task Send(T message);

        StopWaiting Stop();

        string Name { get; }
    }

    public interface ISyncAgent<in T>
    {
        void Post(T message);

        StopWaiting Stop();
    }

    /// <summary>Awaitable: done when the agent has handled all it was sent.</summary>
    public sealed class StopWaiting(Task handledAll)
    {
        public TaskAwaiter GetAwaiter() => handledAll.GetAwaiter();
    }

    public record LogMessage(string Text, params object[] Arguments);

    public enum InjectingAgentType
    {
        Builder,
        Host
    }

    /// <summary>Says which agent the program that loads the module hands in for a parameter.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InjectAgentAttribute(InjectingAgentType injectingAgentType) : Attribute
    {
        public InjectingAgentType InjectingAgentType { get; } = injectingAgentType;
    }
}

namespace AgentModel
{
    public static class Agent
    {
        public static IAgent<T> Start<T>(string name, Func<T, Task> handle, Func<Exception, Task> errorHandler) =>
            new Mailbox<T>(name, handle, errorHandler);

        public static ISyncAgent<T> StartSync<T>(string name, Func<T, Task> handle, Func<Exception, Task> errorHandler) =>
            new Mailbox<T>(name, handle, errorHandler);

        public static string NameFromType(object owner) => owner.GetType().Name;

        private sealed class Mailbox<T> : IAgent<T>, ISyncAgent<T>
        {
            private readonly Channel<T> _channel = Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = true });
            private readonly Task       _loop;

            public Mailbox(string name, Func<T, Task> handle, Func<Exception, Task> errorHandler)
            {
                Name = name;
                _loop = Task.Run(async () =>
                {
                    await foreach (var message in _channel.Reader.ReadAllAsync())
                    {
                        try
                        {
                            await handle(message);
                        }
                        catch (Exception exception)
                        {
                            await errorHandler(exception);
                        }
                    }
                });
            }

            public string Name { get; }

            public Task Send(T message)
            {
                Post(message);
                return Task.CompletedTask;
            }

            public void Post(T message)
            {
                if (!_channel.Writer.TryWrite(message))
                    throw new InvalidOperationException($"The agent {Name} is stopped.");
            }

            public StopWaiting Stop()
            {
                _channel.Writer.TryComplete();
                return new StopWaiting(_loop);
            }
        }
    }
}

namespace AgentModel.Implementations
{
    /// <summary>An agent whose handlers are picked by the message's type; a message with no handler is logged.</summary>
    public abstract class BaseAgent : IAgent
    {
        private readonly Dictionary<Type, Func<object, Task>> _handlers = new();
        private readonly IAgent<LogMessage>                   _logAgent;
        private readonly IAgent<object>                       _self;

        protected BaseAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent)
        {
            _logAgent = logAgent;
            _self = Agent.Start<object>(Agent.NameFromType(this), Handle, errorHandler.Send);
        }

        protected void RegisterHandler<T>(Func<T, Task> handler) => _handlers[typeof(T)] = message => handler((T)message);

        public Task Send(object message) => _self.Send(message);

        public StopWaiting Stop() => _self.Stop();

        private Task Handle(object message) =>
            _handlers.TryGetValue(message.GetType(), out var handler)
                ? handler(message)
                : _logAgent.Send(new LogMessage("{Agent} has no handler for {Message}", _self.Name, message.GetType().Name));
    }
}
