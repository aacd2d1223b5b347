// Stand-in for the editor's outside MessageBus library: an in-process bus that delivers each
// message to every handler that the registered endpoints hold for its type.
using AgentModel.Contract;

namespace MessageBus
{
    public interface IMessageBus
    {
        Task Send(object message);
    }

    public sealed class InProcessMessageBus : IMessageBus
    {
        private readonly List<MessageEndPoint> _endPoints = new();

        public void Register(MessageEndPoint endPoint) => _endPoints.Add(endPoint);

        public async Task Send(object message)
        {
            foreach (var endPoint in _endPoints)
                await endPoint.Deliver(message);
        }
    }

    public abstract class MessageEndPoint
    {
        private readonly Dictionary<Type, Func<object, Task>> _handlers = new();

        protected void RegisterCommandHandler<T>(Func<T, Task> handler) => _handlers[typeof(T)] = m => handler((T)m);

        protected void RegisterEventHandler<T>(Func<T, Task> handler) => RegisterCommandHandler(handler);

        /// <summary>Gets any exception that a handler throws.</summary>
        public abstract Task UnhandledError(Exception exception);

        internal async Task Deliver(object message)
        {
            if (!_handlers.TryGetValue(message.GetType(), out var handler))
                return;
            try
            {
                await handler(message);
            }
            catch (Exception exception)
            {
                await UnhandledError(exception);
            }
        }
    }
}

namespace MessageBus.MessageHeaders
{
    /// <summary>Travels with a command; the command is answered on its result channel.</summary>
    public sealed record MessageHeader(IAgent ResultChannel);
}
