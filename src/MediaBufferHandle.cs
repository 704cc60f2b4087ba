/*
 * Owns one native media buffer pointer and releases it on dispose or finalization. Get returns the
 * stored pointer as is. Release is called directly when disposing and, from the finalizer, only
 * before runtime shutdown begins.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns a reference to a native media buffer.
/// </summary>
internal partial class MediaBufferHandle
    : IDisposable
{
    private unsafe IMFMediaBuffer* Ptr;

    public MediaBufferHandle()
    {
    }

    /// <summary>
    /// Gets the native buffer pointer.
    /// </summary>
    public unsafe IMFMediaBuffer* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // Finalizer order is not fixed during shutdown, so the buffer is not released then.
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

    ~MediaBufferHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        // Keeps the handle reachable until the explicit release has returned.
        GC.KeepAlive(this);
    }
}
