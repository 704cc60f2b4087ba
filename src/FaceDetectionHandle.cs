/*
 * Owns one native face detection executor pointer and releases it on dispose or finalization. Get
 * hands out the stored pointer while the handle keeps ownership. Release runs directly on explicit
 * disposal and, from the finalizer, only if runtime shutdown has not started.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns the native face detection executor.
/// </summary>
internal partial class FaceDetectionHandle
    : IDisposable
{
    protected unsafe cnn.FaceDetectionExecutor* Ptr;

    public FaceDetectionHandle()
    {
    }

    /// <summary>
    /// Gets the native executor pointer.
    /// </summary>
    public unsafe cnn.FaceDetectionExecutor* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // During shutdown finalizers run in arbitrary order, so the release is skipped.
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

    ~FaceDetectionHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        // Holds the object alive until Dispose(true) completes, so the finalizer cannot overlap
        // it.
        GC.KeepAlive(this);
    }
}
