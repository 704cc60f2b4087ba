/*
 * Owns one native palm detection executor pointer and releases it on dispose or finalization. Get
 * returns the pointer while the handle keeps ownership. An explicit Dispose calls Release at once,
 * while the finalizer checks first that the runtime is not shutting down.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns the native palm detection executor.
/// </summary>
internal partial class PalmDetectionHandle
    : IDisposable
{
    protected unsafe cnn.PalmDetectionExecutor* Ptr;

    public PalmDetectionHandle()
    {
    }

    /// <summary>
    /// Gets the native executor pointer.
    /// </summary>
    public unsafe cnn.PalmDetectionExecutor* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // Shutdown runs finalizers in arbitrary order, so Release is left out then.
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

    ~PalmDetectionHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // Stops the finalizer from calling Release a second time after an explicit dispose.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
