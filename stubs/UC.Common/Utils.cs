// Stand-in for the host's SDK (UC.Common): an object behind a reader/writer lock, and task helpers.
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;
using UC.Common.Logging;

namespace UC.Common.Utils;

/// <summary>Readers share the object; an update holds it alone and replaces it.</summary>
public class AsyncLocked<T>
    where T : class
{
    private readonly AsyncReaderWriterLock _lock = new();
    private T _object;

    public async Task UpdateObject(Func<T, Task<T>> update)
    {
        using (await _lock.WriterLockAsync())
            _object = await update(_object);
    }

    /// <summary>The update gives back its result and the new object.</summary>
    public async Task<TResult> UpdateObjectForResult<TResult>(Func<T, Task<Tuple<TResult, T>>> update)
    {
        using (await _lock.WriterLockAsync())
        {
            var result = await update(_object);
            _object = result.Item2;
            return result.Item1;
        }
    }

    public async Task<TResult> ReaderLockForResult<TResult>(Func<T, Task<TResult>> read)
    {
        using (await _lock.ReaderLockAsync())
            return await read(_object);
    }

    public async Task ReaderLock(Func<T, Task> read)
    {
        using (await _lock.ReaderLockAsync())
            await read(_object);
    }
}

public static class TaskUtils
{
    /// <summary>Runs the action; a failure is logged and goes no further.</summary>
    public static async Task WaitSilent(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception e)
        {
            Logger.Trace(e.Message);
        }
    }
}
