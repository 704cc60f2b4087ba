/*
 * Owns one native hand landmark executor pointer and releases it on dispose or finalization. Get
 * returns the pointer without transferring ownership. Explicit disposal always calls Release,
 * while the finalizer does so only when the runtime is not shutting down.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns the native hand landmark executor.
/// </summary>
internal partial class HandLandmarkHandle
    : IDisposable
{
    protected unsafe cnn.HandLandmarkExecutor* Ptr;

    public HandLandmarkHandle()
    {
    }

    /// <summary>
    /// Gets the native executor pointer.
    /// </summary>
    public unsafe cnn.HandLandmarkExecutor* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // Skipped during shutdown, because finalizers then run in no guaranteed order.
        if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else
        {
            ReleaseUnlessShuttingDown();
        }
    }

    ~HandLandmarkHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // After the explicit release, the finalizer would only repeat it, so it is suppressed.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
