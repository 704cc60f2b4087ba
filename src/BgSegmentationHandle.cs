/*
 * Holds one native background segmentation executor pointer and releases it when disposed or
 * finalized. Get hands out the stored pointer as is, and the handle keeps ownership. An explicit
 * Dispose calls Release at once, while the finalizer calls it only if the runtime has not begun
 * shutting down.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns the native background segmentation executor.
/// </summary>
internal partial class BgSegmentationHandle
    : IDisposable
{
    protected unsafe cnn.BgSegmentationExecutor* Ptr;

    public BgSegmentationHandle()
    {
    }

    /// <summary>
    /// Gets the native executor pointer.
    /// </summary>
    public unsafe cnn.BgSegmentationExecutor* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // Finalizers run in no set order during shutdown, so Release is skipped then.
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

    ~BgSegmentationHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        // Keeps the object reachable until Dispose(true) returns, so the finalizer cannot start
        // while Release is still running.
        GC.KeepAlive(this);
    }
}
