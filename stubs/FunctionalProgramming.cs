// Stand-in for the outside FunctionalProgramming library: only the members that the module calls,
// written from its callers (Option, Result, FList, TryCatch, ForEach, Using).
namespace FunctionalProgramming;

public readonly record struct Unit
{
    public static readonly Unit Default = default;
}

public readonly struct Option<T>
{
    private readonly T _value;

    internal Option(T value)
    {
        _value = value;
        IsSome = true;
    }

    public bool IsSome { get; }

    public Option<T> Where(Func<T, bool> predicate) => IsSome && predicate(_value) ? this : default;

    public Option<TResult> Map<TResult>(Func<T, TResult> map) => IsSome ? new(map(_value)) : default;

    public Option<TResult> Bind<TResult>(Func<T, Option<TResult>> bind) => IsSome ? bind(_value) : default;

    public Option<T> Tap(Action<T> action)
    {
        if (IsSome) action(_value);
        return this;
    }

    public async Task<Option<T>> Tap(Func<T, Task> action)
    {
        if (IsSome) await action(_value);
        return this;
    }

    public Option<T> IfNone(Action action)
    {
        if (!IsSome) action();
        return this;
    }

    public Option<T> IfElse(Func<T, bool> predicate, Action<T> then, Action<T> otherwise) =>
        Tap(value => (predicate(value) ? then : otherwise)(value));

    public Option<T> ThrowIfNone<TException>() where TException : Exception, new() =>
        IsSome ? this : throw new TException();

    public T GetOrElse(Func<T> orElse) => IsSome ? _value : orElse();

    public T Unwrap() => IsSome ? _value : throw new InvalidOperationException("The option has no value.");
}

/// <summary>A value, or the exception that kept it from being made.</summary>
public sealed class Result<T>
{
    private readonly T?         _value;
    private readonly Exception? _error;

    private Result(T? value, Exception? error)
    {
        _value = value;
        _error = error;
    }

    public static Result<T> Success(T value) => new(value, null);

    public static implicit operator Result<T>(Exception error) => new(default, error);

    public bool IsSuccess => _error is null;

    public Task MatchError(Func<Exception, Task> onError) => _error is null ? Task.CompletedTask : onError(_error);

    public async Task<Result<T>> OnFailure(Func<Exception, Task> onError)
    {
        await MatchError(onError);
        return this;
    }
}

/// <summary>An immutable list.</summary>
public sealed class FList<T>(IEnumerable<T> items) : IReadOnlyList<T>
{
    private readonly T[] _items = items.ToArray();

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class Prelude
{
    public static Option<T> Some<T>(T value) => new(value);

    public static Result<Unit> TryCatch(Action action)
    {
        try
        {
            action();
            return Result<Unit>.Success(Unit.Default);
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    public static async Task<Result<Unit>> TryCatch(Func<Task> action)
    {
        try
        {
            await action();
            return Result<Unit>.Success(Unit.Default);
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    public static async Task<Result<T>> TryCatch<T>(Func<Task<T>> action)
    {
        try
        {
            return Result<T>.Success(await action());
        }
        catch (Exception exception)
        {
            return exception;
        }
    }
}

public static class OptionExtensions
{
    public static Option<T> AsOption<T>(this T? value) where T : class => value is null ? default : Prelude.Some(value);

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> option, Action<T> action) => (await option).Tap(action);

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> option, Func<T, Task> action) =>
        await (await option).Tap(action);

    public static async Task<Option<T>> Where<T>(this Task<Option<T>> option, Func<T, bool> predicate) =>
        (await option).Where(predicate);

    public static async Task<Option<TResult>> Map<T, TResult>(this Task<Option<T>> option, Func<T, TResult> map) =>
        (await option).Map(map);

    public static async Task<T> GetOrElse<T>(this Task<Option<T>> option, Func<T> orElse) => (await option).GetOrElse(orElse);

    /// <summary>An option of a pending result: the result, or the one made from <paramref name="orElse"/>.</summary>
    public static Task<T> GetOrElse<T>(this Option<Task<T>> option, Func<T> orElse) =>
        option.GetOrElse(() => Task.FromResult(orElse()));

    public static Task AsTask<T>(this Task<Option<T>> option) => option;

    public static async Task<Result<T>> OnFailure<T>(this Task<Result<T>> result, Func<Exception, Task> onError) =>
        await (await result).OnFailure(onError);

    public static async Task MatchError<T>(this Task<Result<T>> result, Func<Exception, Task> onError) =>
        await (await result).MatchError(onError);
}

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items) action(item);
    }

    /// <summary>Runs the action for each item, one after another, in order.</summary>
    public static async Task ForEach<T>(this IEnumerable<T> items, Func<T, Task> action)
    {
        foreach (var item in items) await action(item);
    }

    public static FList<T> ToFList<T>(this IEnumerable<T> items) => new(items);
}

public static class UsingExtensions
{
    public static TResult Using<T, TResult>(this T disposable, Func<T, TResult> use) where T : IDisposable
    {
        using (disposable) return use(disposable);
    }

    /// <summary>Disposes only once the task that <paramref name="use"/> returns has finished.</summary>
    public static async Task Using<T>(this T disposable, Func<T, Task> use) where T : IDisposable
    {
        using (disposable) await use(disposable);
    }

    public static async Task<TResult> Using<T, TResult>(this T disposable, Func<T, Task<TResult>> use) where T : IDisposable
    {
        using (disposable) return await use(disposable);
    }

    public static async Task UsingAsync<T>(this T disposable, Func<T, Task> use) where T : IAsyncDisposable
    {
        await using (disposable) await use(disposable);
    }
}
