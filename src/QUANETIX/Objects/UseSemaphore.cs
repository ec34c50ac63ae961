/*
 * Wraps a SemaphoreSlim wait in an IDisposable, so a using block releases the semaphore, and only
 * when the wait actually acquired it.
 */
namespace QUANETIX.Objects;

using System;
using System.Threading;
using System.Threading.Tasks;

public class UseSemaphore: IDisposable
{
    private readonly SemaphoreSlim semaphore;
    private bool locked;
    public bool Locked => locked;

    private UseSemaphore(SemaphoreSlim semaphore)
    {
        this.semaphore = semaphore;
    }

    public void Dispose()
    {
        if (locked)
        {
            semaphore.Release();
        }
    }

    public static async Task<UseSemaphore> WaitAsync(SemaphoreSlim semaphore, int millisecondsTimeout, 
        CancellationToken cancellationToken)
    {
        // With a finite timeout the wait can return false; Locked is then false and Dispose does
        // nothing. Cancellation throws before any instance exists.
        return new(semaphore){
            locked = await semaphore.WaitAsync(millisecondsTimeout, cancellationToken),
        };
    }
    public static Task<UseSemaphore> WaitAsync(SemaphoreSlim semaphore)
    {
        // A timeout of -1 waits indefinitely.
        return WaitAsync(semaphore, -1, default);
    }

    public static Task<UseSemaphore> WaitAsync(SemaphoreSlim semaphore, CancellationToken cancellationToken)
    {
        return WaitAsync(semaphore, -1, cancellationToken);
    }
}
