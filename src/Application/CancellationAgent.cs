namespace ProjectBuilding.Application;

/// <summary>
/// Remembers a Cancel() until the next source is handed over: that source is then cancelled, and the
/// next one starts afresh.
/// </summary>
internal sealed class CancellationAgent : ICancellationAgent
{
    private readonly object          _lock   = new();
    private CancellationTokenSource _source = new();

    public Task Cancel()
    {
        lock (_lock) _source.Cancel();
        return Task.CompletedTask;
    }

    public Task<CancellationTokenSource> CreateCancellationSource()
    {
        lock (_lock)
        {
            var source = _source;
            _source = new CancellationTokenSource();
            return Task.FromResult(source);
        }
    }
}
