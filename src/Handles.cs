// The owning halves of the handle classes: Release gives up what the handle holds, once, and
// op_Assign hands the handle a pointer that it then owns.

internal unsafe partial class AdapterHandle
{
    /// <summary>
    /// Ptr is nulled right after its one reference is released, so a second Release, or an
    /// op_Assign after Release, releases nothing twice.
    /// </summary>
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    /// <summary>
    /// The handle takes over the caller's reference as is, with no AddRef, so the caller must not
    /// release ptr afterwards. A null ptr is accepted and simply leaves the handle empty.
    /// </summary>
    public void op_Assign(IDXGIAdapter2* ptr)
    {
        // Whatever the handle held before is released first, so replacing a pointer does not leak
        // the old object.
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class D3D11DeviceHandle
{
    /// <summary>
    /// The same ownership rules as AdapterHandle apply: one reference, released once, replaced
    /// through op_Assign.
    /// </summary>
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(ID3D11Device* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class D3D11DeviceContextHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(ID3D11DeviceContext* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class DeviceManagerHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(IMFDXGIDeviceManager* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class D3D12DeviceHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(ID3D12Device* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

public unsafe partial class DeviceHandle
{
    /// <summary>
    /// DeviceHandle is public, while the other COM handles here are internal; its Release and
    /// op_Assign keep the same single-ownership rule.
    /// </summary>
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(ID3D11Device5* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

public unsafe partial class DeviceContextHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(ID3D11DeviceContext4* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class MediaBufferHandle
{
    /// <summary>
    /// Media Foundation buffers are COM objects too, so they follow the same Release pattern as the
    /// Direct3D handles.
    /// </summary>
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(IMFMediaBuffer* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class DecodedSampleHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(IMFSample* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class ComObjectWrapper
{
    public void Release()
    {
        if (Ptr != null)
        {
            Ptr->Release();
            Ptr = null;
        }
    }

    public void op_Assign(IMFTransform* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class BgSegmentationModelHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            // Model objects are not reference counted. They are freed outright with
            // NativeMethods.Delete, which ignores the size argument and frees the block, with no
            // destructor run first.
            NativeMethods.Delete(Ptr, 24);
            Ptr = null;
        }
    }

    /// <summary>
    /// ptr must be a block that NativeMethods.Delete can free, such as one from NativeMethods.New.
    /// </summary>
    public void op_Assign(cnn.BgSegmentationMLModel* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class FaceDetectionModelHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            // As with BgSegmentationModelHandle, the block is freed once and Ptr is then cleared.
            NativeMethods.Delete(Ptr, 24);
            Ptr = null;
        }
    }

    public void op_Assign(cnn.FaceDetectionMLModel* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class PalmDetectionModelHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            NativeMethods.Delete(Ptr, 24);
            Ptr = null;
        }
    }

    public void op_Assign(cnn.PalmDetectionMLModel* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class HandLandmarkModelHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            NativeMethods.Delete(Ptr, 24);
            Ptr = null;
        }
    }

    public void op_Assign(cnn.HandLandmarkMLModel* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class BgSegmentationHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            // Executors pass their struct size rather than a fixed number; Delete frees the block
            // the same way in either case.
            NativeMethods.Delete(Ptr, (ulong)sizeof(cnn.BgSegmentationExecutor));
            Ptr = null;
        }
    }

    public void op_Assign(cnn.BgSegmentationExecutor* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class FaceDetectionHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            NativeMethods.Delete(Ptr, (ulong)sizeof(cnn.FaceDetectionExecutor));
            Ptr = null;
        }
    }

    public void op_Assign(cnn.FaceDetectionExecutor* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class PalmDetectionHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            NativeMethods.Delete(Ptr, (ulong)sizeof(cnn.PalmDetectionExecutor));
            Ptr = null;
        }
    }

    public void op_Assign(cnn.PalmDetectionExecutor* ptr)
    {
        Release();
        Ptr = ptr;
    }
}

internal unsafe partial class HandLandmarkHandle
{
    public void Release()
    {
        if (Ptr != null)
        {
            // As with the other executor handles, the block is freed once, and only when Ptr is
            // set.
            NativeMethods.Delete(Ptr, (ulong)sizeof(cnn.HandLandmarkExecutor));
            Ptr = null;
        }
    }

    public void op_Assign(cnn.HandLandmarkExecutor* ptr)
    {
        Release();
        // The new pointer is stored only after Release, so the handle never holds two executors at
        // once.
        Ptr = ptr;
    }
}
