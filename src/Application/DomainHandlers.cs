/*
 * Wraps a typed handler as an agent that casts each message to its type.
 */
using ProjectBuilding.Application.Domain.Events;

namespace ProjectBuilding.Application;

internal sealed class DomainHandlers : IDomainHandlers
{
    public DomainEventHandler RegisterHandler<T>(Func<T, Task> handler) => new(message => handler((T)message));
}
