/*
 * Owns one Direct3D 11 device context pointer and releases it on dispose or finalization. Get
 * returns the stored pointer without adding a reference, so a caller must finish with it before
 * the handle is disposed. Only the finalizer path checks for runtime shutdown before calling
 * Release.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591

/// <summary>
/// Owns a reference to the native Direct3D 11 device context.
/// </summary>
public partial class DeviceContextHandle
    : IDisposable
{
    private unsafe ID3D11DeviceContext4* Ptr;

    public DeviceContextHandle()
    {
    }

    /// <summary>
    /// Gets the native device context pointer.
    /// </summary>
    public unsafe ID3D11DeviceContext4* Get()
    {
        return Ptr;
    }

    private void ReleaseUnlessShuttingDown()
    {
        // No release during shutdown, when finalizers run in arbitrary order.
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

    ~DeviceContextHandle()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        // Keeps the handle reachable until disposal has finished, so its finalizer cannot run in
        // the middle.
        GC.KeepAlive(this);
    }
}
