/*
 * Wraps a Direct3D 11 adapter, device, immediate context and Media Foundation DXGI device manager
 * in handle objects, and gathers them in VideoDevice, which also holds adapter traits such as the
 * LUID, description and YUY2 support. Static helpers derive some of these traits from the
 * description string or the device. Each of the four handle classes calls its Release from both
 * Dispose and the finalizer. VideoDevice gives the raw pointers from its handles to the textures,
 * overlays and transition processors it creates. On disposal it destroys the device first, then
 * releases the handles in a fixed order.
 */
using System;

internal partial class AdapterHandle : IDisposable
{
    /// <summary>
    /// op_Implicit returns this pointer as is, with no added reference, so any copy a caller keeps
    /// is tied to the lifetime of this handle.
    /// </summary>
    private unsafe IDXGIAdapter2* Ptr;

    public unsafe IDXGIAdapter2* op_Implicit()
    {
        return Ptr;
    }

    /// <summary>
    /// Runs only when Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~AdapterHandle()
    {
        Dispose(false);
    }

    /// <summary>
    /// Both branches call Release. The only difference is that a finalizer running after runtime
    /// shutdown has begun skips it entirely.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Suppressing finalization after an explicit Dispose keeps the finalizer from calling
        // Release a second time.
        GC.SuppressFinalize(this);
    }
}

internal partial class D3D11DeviceHandle : IDisposable
{
    /// <summary>
    /// Same ownership pattern as AdapterHandle: the raw pointer is handed out without an added
    /// reference.
    /// </summary>
    private unsafe ID3D11Device* Ptr;

    public unsafe ID3D11Device* op_Implicit()
    {
        return Ptr;
    }

    ~D3D11DeviceHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

internal partial class D3D11DeviceContextHandle : IDisposable
{
    /// <summary>
    /// Same ownership pattern as the other handles, here for the immediate context.
    /// </summary>
    private unsafe ID3D11DeviceContext* Ptr;

    public unsafe ID3D11DeviceContext* op_Implicit()
    {
        return Ptr;
    }

    ~D3D11DeviceContextHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

internal partial class DeviceManagerHandle : IDisposable
{
    /// <summary>
    /// Same ownership pattern, for the Media Foundation device manager.
    /// </summary>
    private unsafe IMFDXGIDeviceManager* Ptr;

    public unsafe IMFDXGIDeviceManager* op_Implicit()
    {
        return Ptr;
    }

    ~DeviceManagerHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

namespace CamoSupport
{
    public partial class VideoDevice : IDisposable
    {
        /// <summary>
        /// Dispose(true) releases these in the reverse of this declaration order: the manager first
        /// and the adapter last.
        /// </summary>
        private readonly AdapterHandle _Adapter;
        private readonly D3D11DeviceHandle _Device;
        private readonly D3D11DeviceContextHandle _DeviceContext;
		private readonly DeviceManagerHandle _MFDeviceManager;

        internal unsafe IDXGIAdapter2 * Adapter { get { return _Adapter.op_Implicit(); } }
        internal unsafe ID3D11Device * Device { get { return _Device.op_Implicit(); } }
        internal unsafe ID3D11DeviceContext * DeviceContext { get { return _DeviceContext.op_Implicit(); } }
        internal unsafe IMFDXGIDeviceManager * MFDeviceManager { get { return _MFDeviceManager.op_Implicit(); } }

        /// <summary>
        /// Null marks a WARP adapter, which is exactly what IsWARP tests.
        /// </summary>
        private AdapterLuid? _Luid;
        private bool _SupportsYUY2Output;

        private string _Description;
        private bool _MaxineCompatible;
        private AdapterOpenvinoCompatibility _OpenvinoCompatibility;
        private bool _IsQualcomm;
        private bool _IsIntel;
        private bool _CheapMemoryAccess;
        private bool _DMLSupported;

        internal unsafe void CreateDeviceForDML(ID3D12Device **device)
        {
            // IDXGIAdapter2 derives from IDXGIAdapter, so the pointer is upcast and passed with
            // the out pointer to the overload that takes the base interface.
            CreateDeviceForDML((IDXGIAdapter *)_Adapter.op_Implicit(), device);
        }

        public unsafe IntPtr DeviceHandle
        {
            get
            {
                // Exposes the raw device pointer as an IntPtr with no reference added, so it is
                // tied to the lifetime of _Device.
                return new IntPtr(_Device.op_Implicit());
            }
        }

        public unsafe IntPtr DeviceContextHandle
        {
            get
            {
                return new IntPtr(_DeviceContext.op_Implicit());
            }
        }

        public AdapterLuid? Luid
        {
            get { return _Luid; }
        }

        public bool SupportsYUY2Output
        {
            get { return _SupportsYUY2Output; }
        }

        public string Description
        {
            get { return _Description; }
        }

        public bool MaxineCompatible
        {
            get { return _MaxineCompatible; }
        }

        public AdapterOpenvinoCompatibility OpenvinoCompatibility
        {
            get { return _OpenvinoCompatibility; }
        }

        public bool IsQualcomm
        {
            get { return _IsQualcomm; }
        }

        public bool IsIntel
        {
            get { return _IsIntel; }
        }

        public bool IsWARP
        {
            // WARP is inferred only from a missing LUID: a null _Luid gives true, and any LUID
            // value gives false.
            get { return _Luid == null; }
        }

        public bool CheapMemoryAccess
        {
            get { return _CheapMemoryAccess; }
        }

        public bool DMLSupported
        {
            get { return _DMLSupported; }
        }

        private static bool CheckIsQualcomm(string deviceDescription)
        {
            // Upper-casing first makes the substring test match any casing of the literal. A null
            // description throws NullReferenceException here.
            string uppercased = deviceDescription.ToUpper();

            return uppercased.Contains("QUALCOMM");
        }

        private static unsafe AdapterOpenvinoCompatibility CheckOpenvinoCompatibility(ID3D11Device * device)
        {
            AdapterOpenvinoCompatibility compat = new AdapterOpenvinoCompatibility();

            // Without cheap memory access, the freshly constructed result is returned untouched
            // and the runtime's devices are never enumerated.
            if (!CheckCheapMemoryAccess(device))
                return compat;

            try
            {
                CamoSupport.OpenvinoDevice[] systems = CamoSupport.MLModel.GetOpenvinoDevices();

                for (int i = 0; i < systems.Length; i++)
                {
                    CamoSupport.OpenvinoDevice dev = systems[i];

                    // Only integrated devices count, so a machine whose only GPU entry is not
                    // integrated leaves GpuSupported unset.
                    if (!dev.Integrated)
                        continue;

                    string name = dev.Name;

                    // Classification is by name prefix. For example, "GPU.0" sets GpuSupported.
                    // Names matching none of the three prefixes set nothing, and a second GPU
                    // entry just sets the same flag again.
                    if (name.StartsWith("CPU"))
                        compat.CpuSupported = true;
                    else if (name.StartsWith("GPU"))
                        compat.GpuSupported = true;
                    else if (name.StartsWith("NPU"))
                        compat.NpuSupported = true;
                }
            }
            catch (VideoException) {}

            // A VideoException during enumeration is swallowed above, so this returns whatever
            // flags were set before the failure, possibly none.
            return compat;
        }

        private static bool CheckMaxineCompatible(string deviceDescription)
        {
            string uppercased = deviceDescription.ToUpper();

            // Substring test on the upper-cased text: "Gfx rtx 3000" becomes "GFX RTX 3000" and
            // returns true, while text without those three letters in a row returns false.
            return uppercased.Contains("RTX");
        }

        public unsafe VideoTransitionProcessor CreateVideoTransitionProcessor()
        {
            return new VideoTransitionProcessor(_Device.op_Implicit());
        }

        public unsafe VideoTexture CreateVideoTexture(VideoResolution resolution, VideoTextureType type, bool yuy2)
        {
            // The texture receives the raw device and context pointers from the handles, not the
            // handles themselves.
            return new VideoTexture(_Device.op_Implicit(), _DeviceContext.op_Implicit(), resolution, type, yuy2);
        }

        public unsafe VideoOverlay CreateVideoOverlay(IntPtr data, int width, int height, int pitch)
        {
            // data is reinterpreted as a byte pointer, and width, height and pitch are forwarded
            // with no checks here.
            return new VideoOverlay(_Device.op_Implicit(), (byte *)data.ToPointer(), width, height, pitch);
        }

        ~VideoDevice()
        {
            // The finalizer path only calls DestroyDevice and leaves the handles to their own
            // finalizers.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Nested try/finally blocks make each later step run even if an earlier one
                // throws: DestroyDevice, then the manager, context, device and finally the
                // adapter.
                try
                {
                    DestroyDevice();
                }
                finally
                {
                    try
                    {
                        _MFDeviceManager.Dispose();
                    }
                    finally
                    {
                        try
                        {
                            _DeviceContext.Dispose();
                        }
                        finally
                        {
                            try
                            {
                                _Device.Dispose();
                            }
                            finally
                            {
                                _Adapter.Dispose();
                            }
                        }
                    }
                }
            }
            else
            {
                DestroyDevice();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Carries a single flag, set by the constructor exactly as given.
    /// </summary>
    public struct MLOptions
    {
        public bool OrtDisableCpuFallback;

        public MLOptions(bool ortDisableCpuFallback)
        {
            OrtDisableCpuFallback = ortDisableCpuFallback;
        }
    }
}
