/*
 * Owns one Direct3D 11 device pointer and releases it on dispose or finalization. Get returns the
 * stored pointer as is. An explicit Dispose calls Release at once, while the finalizer does so
 * only if the runtime is not shutting down.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns a reference to the native Direct3D 11 device.
/// </summary>
public partial class DeviceHandle
    : IDisposable
{
    private unsafe ID3D11Device5* Ptr;

    public DeviceHandle()
    {
    }

    /// <summary>
    /// Gets the native device pointer.
    /// </summary>
    public unsafe ID3D11Device5* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // Shutdown finalizers run in no fixed order, so Release is not called then.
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

    ~DeviceHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // The explicit dispose has already released, so finalization is cancelled to avoid a
        // second call.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
