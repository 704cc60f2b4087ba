/*
 * Creates and tears down the Direct3D objects that video processing runs on. VideoDevice picks a
 * DXGI adapter, creates a Direct3D 11 device and immediate context on it, shares that device with
 * Media Foundation through a DXGI device manager, and records capability flags. VideoTexture,
 * VideoOverlay and VideoTransitionProcessor are each built from such a device: a frame texture
 * with an optional staging copy for CPU readback, an immutable BGRA image copied from caller
 * memory, and a Direct2D device, context and Gaussian blur effect. The last three release their
 * COM objects in their own Destroy, in reverse order of creation.
 */
using System;
using System.Runtime.InteropServices;

namespace CamoSupport
{
    public partial class VideoDevice
    {
        /// <summary>
        /// Opens the adapter with the given LUID, or the software (WARP) adapter for null, with its
        /// Direct3D 11 device, immediate context and a Media Foundation device manager on it.
        /// </summary>
        public unsafe VideoDevice(AdapterLuid? luid)
        {
            // Empty handle wrappers are created first; each is filled with op_Assign once its
            // object exists.
            _Adapter = new AdapterHandle();
            _Device = new D3D11DeviceHandle();
            _DeviceContext = new D3D11DeviceContextHandle();
            _MFDeviceManager = new DeviceManagerHandle();

            IDXGIFactory2* factory;
            // Without a DXGI factory no adapter can be found, so this is reported as unsupported
            // hardware.
            if (NativeMethods.CreateDXGIFactory2(0, typeof(IDXGIFactory2).GUID, (void**)&factory) < 0)
                throw new HardwareNotSupportedException("DXGI is not available.");

            IDXGIAdapter2* adapter = null;
            DXGI_ADAPTER_DESC1 desc;
            try
            {
                if (luid == null)
                {
                    // If EnumWarpAdapter fails, adapter stays null and the check below throws.
                    factory->EnumWarpAdapter(typeof(IDXGIAdapter2).GUID, (void**)&adapter);
                }
                else
                {
                    IDXGIAdapter2* candidate;
                    // The loop stops at the first adapter whose LUID matches in both parts, or
                    // when EnumAdapters1 runs out; each non-matching candidate is released.
                    for (uint i = 0; adapter == null && factory->EnumAdapters1(i, &candidate) >= 0; i++)
                    {
                        candidate->GetDesc1(&desc);
                        if (desc.AdapterLuid.LowPart == luid.Value.LowPart && desc.AdapterLuid.HighPart == luid.Value.HighPart)
                            adapter = candidate;
                        else
                            candidate->Release();
                    }
                }
            }
            finally
            {
                // The factory serves only the search and is released whether or not an adapter was
                // found.
                factory->Release();
            }
            if (adapter == null)
                throw new HardwareNotSupportedException("No graphics adapter with the requested LUID.");
            _Adapter.op_Assign(adapter);
            // The description is read again because the WARP branch never filled desc.
            adapter->GetDesc1(&desc);

            ID3D11Device* device;
            ID3D11DeviceContext* context;
            // D3D_DRIVER_TYPE_UNKNOWN with an explicit adapter; BGRA and video support.
            if (NativeMethods.D3D11CreateDevice((IDXGIAdapter*)adapter, 0, null, 0x20 | 0x800, null, 0, 7, &device, null, &context) < 0)
                throw new HardwareNotSupportedException("Direct3D 11 device creation failed.");
            _Device.op_Assign(device);
            _DeviceContext.op_Assign(context);

            uint resetToken;
            IMFDXGIDeviceManager* manager;
            // The reset token returned with the manager must be passed to ResetDevice; the manager
            // then hands this device to Media Foundation components such as UVCDeviceReader's
            // source reader.
            Module1.check_mf_result(NativeMethods.MFCreateDXGIDeviceManager(&resetToken, &manager), "Could not create the DXGI device manager.");
            _MFDeviceManager.op_Assign(manager);
            Module1.check_mf_result(manager->ResetDevice(device, resetToken), "Could not share the device with Media Foundation.");

            _Description = new string(desc.Description);
            // _Luid stays null for the software adapter, even though desc carries a LUID for it.
            _Luid = luid == null ? null : new AdapterLuid(desc.AdapterLuid.LowPart, desc.AdapterLuid.HighPart);
            _IsQualcomm = CheckIsQualcomm(_Description);
            _MaxineCompatible = CheckMaxineCompatible(_Description);
            _IsIntel = desc.VendorId == 0x8086;
            // The capability checks query the new device, so they describe this adapter.
            _CheapMemoryAccess = CheckCheapMemoryAccess(device);
            _OpenvinoCompatibility = CheckOpenvinoCompatibility(device);

            // DirectML support is probed by creating a Direct3D 12 device and releasing it at
            // once; the HardwareNotSupportedException thrown on failure becomes false.
            try
            {
                ID3D12Device* d3d12;
                CreateDeviceForDML(&d3d12);
                d3d12->Release();
                _DMLSupported = true;
            }
            catch (HardwareNotSupportedException)
            {
                _DMLSupported = false;
            }

            // Any failure of the format query, or a missing video-processor-output bit, leaves the
            // flag false.
            uint support;
            // DXGI_FORMAT_YUY2, D3D11_FORMAT_SUPPORT_VIDEO_PROCESSOR_OUTPUT
            _SupportsYUY2Output = device->CheckFormatSupport(107, &support) >= 0 && (support & 0x200000) != 0;
        }

        /// <summary>The adapter shares memory with the CPU (D3D11 options 2, UnifiedMemoryArchitecture).</summary>
        private static unsafe bool CheckCheapMemoryAccess(ID3D11Device* device)
        {
            D3D11_FEATURE_DATA_D3D11_OPTIONS2 options;
            // A device that cannot report these options is treated as having no unified memory.
            if (device->CheckFeatureSupport(14, &options, (uint)sizeof(D3D11_FEATURE_DATA_D3D11_OPTIONS2)) < 0)
                return false;
            return options.UnifiedMemoryArchitecture != 0;
        }

        /// <summary>A Direct3D 12 device at feature level 11_0 on the adapter, for DirectML.</summary>
        internal static unsafe void CreateDeviceForDML(IDXGIAdapter* adapter, ID3D12Device** device)
        {
            // Failure throws instead of returning a status, which the constructor's DirectML probe
            // catches.
            if (NativeMethods.D3D12CreateDevice(adapter, 0xb000, typeof(ID3D12Device).GUID, (void**)device) < 0)
                throw new HardwareNotSupportedException("Direct3D 12 is not supported on this adapter.");
        }

        /// <summary>Unbinds everything from the immediate context and flushes it, while it is still held.</summary>
        private unsafe void DestroyDevice()
        {
            // Skipped when there is no context wrapper or it holds no context.
            ID3D11DeviceContext* context = _DeviceContext?.op_Implicit();
            if (context != null)
            {
                // ClearState drops the context's bindings to textures and views, and Flush submits
                // the queued work, before those objects are released.
                context->ClearState();
                context->Flush();
            }
        }
    }

    public partial class VideoTexture
    {
        /// <summary>
        /// Device and context are stored without AddRef, and Destroy releases only the textures, so
        /// the device and context must outlive this texture.
        /// </summary>
        internal unsafe VideoTexture(ID3D11Device* device, ID3D11DeviceContext* context, VideoResolution resolution, VideoTextureType type, bool yuy2)
        {
            _Resolution = resolution;
            _Type = type;
            Device = device;
            DeviceContext = context;

            // One mip level, one array slice and no multisampling: a plain frame-sized 2D texture
            // in YUY2 or BGRA.
            D3D11_TEXTURE2D_DESC desc = new D3D11_TEXTURE2D_DESC
            {
                Width = (uint)resolution.Width,
                Height = (uint)resolution.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = yuy2 ? 107u : 87u, // DXGI_FORMAT_YUY2 or DXGI_FORMAT_B8G8R8A8_UNORM
                SampleDesc = new DXGI_SAMPLE_DESC { Count = 1 },
                BindFlags = yuy2 ? 0x20u : 0x28u, // render target and shader resource
            };
            ID3D11Texture2D* texture;
            if (device->CreateTexture2D(&desc, null, &texture) < 0)
                throw new VideoException("Could not create the texture.");
            _Texture = texture;

            // Readback reuses desc for a CPU-readable staging texture of the same size and format;
            // staging resources take no bind flags.
            if (type == VideoTextureType.Readback)
            {
                desc.Usage = 3; // D3D11_USAGE_STAGING
                desc.BindFlags = 0;
                desc.CPUAccessFlags = 0x20000; // D3D11_CPU_ACCESS_READ
                ID3D11Texture2D* staging;
                if (device->CreateTexture2D(&desc, null, &staging) < 0)
                {
                    // The main texture is released before throwing, since construction does not
                    // complete.
                    Destroy();
                    throw new VideoException("Could not create the staging texture.");
                }
                _StagingTexture = staging;
                // The mapped-subresource struct is allocated once here and reused by every
                // Download.
                MappedResource = (D3D11_MAPPED_SUBRESOURCE*)NativeMethods.New((ulong)sizeof(D3D11_MAPPED_SUBRESOURCE));
            }
        }

        /// <summary>Copies the texture to its staging copy and hands the mapped bytes and row pitch to the callback.</summary>
        public unsafe void Download(DownloadCallback callback)
        {
            // A Default texture has no staging copy to map.
            if (_StagingTexture == null)
                throw new InvalidOperationException("Only a read-back texture can be downloaded.");
            DeviceContext->CopyResource(_StagingTexture, _Texture);
            // A read map waits until the copy above has finished before returning the pointer.
            if (DeviceContext->Map(_StagingTexture, 0, 1, 0, MappedResource) < 0) // D3D11_MAP_READ
                throw new VideoException("Could not map the staging texture.");
            try
            {
                // The pointer is valid only during the callback; rows are RowPitch bytes apart,
                // which can exceed width times 4 for BGRA.
                callback(new IntPtr(MappedResource->pData), (int)MappedResource->RowPitch);
            }
            finally
            {
                // The texture is unmapped even when the callback throws, so it can be mapped
                // again.
                DeviceContext->Unmap(_StagingTexture, 0);
            }
            GC.KeepAlive(this);
        }

        private unsafe void Destroy()
        {
            if (_StagingTexture != null)
            {
                _StagingTexture->Release();
                _StagingTexture = null;
            }
            if (_Texture != null)
            {
                _Texture->Release();
                _Texture = null;
            }
            NativeMethods.Delete(MappedResource, (ulong)sizeof(D3D11_MAPPED_SUBRESOURCE));
            MappedResource = null;
        }
    }

    public partial class VideoOverlay
    {
        /// <summary>
        /// The pixels are copied into the texture at creation, so data must hold height rows spaced
        /// pitch bytes apart but need only stay valid for this call.
        /// </summary>
        internal unsafe VideoOverlay(ID3D11Device* device, byte* data, int width, int height, int pitch)
        {
            D3D11_TEXTURE2D_DESC desc = new D3D11_TEXTURE2D_DESC
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = 87, // DXGI_FORMAT_B8G8R8A8_UNORM
                SampleDesc = new DXGI_SAMPLE_DESC { Count = 1 },
                Usage = 1, // D3D11_USAGE_IMMUTABLE
                BindFlags = 0x8, // shader resource
            };
            // An immutable texture cannot be written later, so this initial data is its only
            // content; for a 100x50 BGRA image a tightly packed pitch is 400 bytes.
            D3D11_SUBRESOURCE_DATA initial = new D3D11_SUBRESOURCE_DATA { pSysMem = data, SysMemPitch = (uint)pitch };
            ID3D11Texture2D* texture;
            if (device->CreateTexture2D(&desc, &initial, &texture) < 0)
                throw new VideoException("Could not create the overlay texture.");
            _Texture = texture;
        }

        private unsafe void Destroy()
        {
            if (_Texture != null)
            {
                _Texture->Release();
                _Texture = null;
            }
        }
    }

    public partial class VideoTransitionProcessor
    {
        /// <summary>
        /// The class ID of Direct2D's built-in Gaussian blur, passed to CreateEffect below.
        /// </summary>
        private static readonly Guid CLSID_D2D1GaussianBlur = new Guid("1feb6d69-2fe6-4ac9-8c58-1d7f93e7a6a5");

        internal unsafe VideoTransitionProcessor(ID3D11Device* device)
        {
            IDXGIDevice* dxgiDevice;
            // Direct2D is created on the DXGI interface of the Direct3D 11 device, so it works on
            // the same device's resources.
            device->QueryInterface(typeof(IDXGIDevice).GUID, (void**)&dxgiDevice);
            try
            {
                ID2D1Device2* d2dDevice;
                if (NativeMethods.D2D1CreateDevice(dxgiDevice, null, &d2dDevice) < 0)
                    throw new VideoException("Could not create the Direct2D device.");
                Device = d2dDevice;
            }
            finally
            {
                // The DXGI interface serves only D2D1CreateDevice and is released whether or not
                // that succeeded.
                dxgiDevice->Release();
            }
            ID2D1DeviceContext2* context;
            ID2D1Effect* blur;
            if (Device->CreateDeviceContext(0, &context) < 0)
            {
                // Destroy releases whatever was created so far; its null checks skip the rest.
                Destroy();
                throw new VideoException("Could not create the Direct2D device context.");
            }
            DeviceContext = context;
            if (DeviceContext->CreateEffect(CLSID_D2D1GaussianBlur, &blur) < 0)
            {
                Destroy();
                throw new VideoException("Could not create the blur effect.");
            }
            BlurEffect = blur;
        }

        /// <summary>
        /// Bitmaps and the effect go before their context, and the context before the device; the
        /// Current fields are only cleared, not released.
        /// </summary>
        private unsafe void Destroy()
        {
            if (OverlayBitmap != null) { OverlayBitmap->Release(); OverlayBitmap = null; }
            if (LastValidFrame != null) { LastValidFrame->Release(); LastValidFrame = null; }
            if (BlurEffect != null) { BlurEffect->Release(); BlurEffect = null; }
            if (DeviceContext != null) { DeviceContext->Release(); DeviceContext = null; }
            if (Device != null) { Device->Release(); Device = null; }
            CurrentSource = null;
            CurrentDest = null;
            CurrentOverlay = null;
        }
    }
}
