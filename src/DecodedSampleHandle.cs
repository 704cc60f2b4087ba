/*
 * Owns one native media sample pointer and releases it on dispose or finalization. Get returns the
 * stored pointer without changing ownership. The explicit path always calls Release, while the
 * finalizer path calls it only before runtime shutdown starts.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns a reference to a native media sample.
/// </summary>
internal partial class DecodedSampleHandle
    : IDisposable
{
    private unsafe IMFSample* Ptr;

    public DecodedSampleHandle()
    {
    }

    /// <summary>
    /// Gets the native sample pointer.
    /// </summary>
    public unsafe IMFSample* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // Finalization order is undefined during shutdown, so the release is skipped then.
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

    ~DecodedSampleHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // Prevents a second release through the finalizer after an explicit dispose.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
