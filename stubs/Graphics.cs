// Stand-ins for Direct3D 11, DXGI, Direct3D 12 and Direct2D: no GPU here, so a texture is pitch x
// height bytes of CPU memory and a device is a record of the adapter it was made on. Adapters come
// from a small registry that a test or the example fills; by default it holds the WARP adapter.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class StubAdapter
{
    public string Description;
    public uint VendorId;
    public long Luid;
    public bool Integrated;
    public bool Software;
    public static readonly StubAdapter Warp = new StubAdapter { Description = "Microsoft Basic Render Driver", VendorId = 0x1414, Luid = 1, Integrated = true, Software = true };
    public static readonly List<StubAdapter> Registry = new List<StubAdapter> { Warp };
}

public unsafe struct LUID { public uint LowPart; public int HighPart; }
public unsafe struct DXGI_ADAPTER_DESC1
{
    public fixed char Description[128];
    public uint VendorId, DeviceId, SubSysId, Revision;
    public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
    public LUID AdapterLuid;
    public uint Flags;
}
public struct DXGI_SAMPLE_DESC { public uint Count, Quality; }
public struct D3D11_TEXTURE2D_DESC { public uint Width, Height, MipLevels, ArraySize, Format; public DXGI_SAMPLE_DESC SampleDesc; public uint Usage, BindFlags, CPUAccessFlags, MiscFlags; }
public unsafe struct D3D11_SUBRESOURCE_DATA { public void* pSysMem; public uint SysMemPitch, SysMemSlicePitch; }
public unsafe struct D3D11_MAPPED_SUBRESOURCE { public void* pData; public uint RowPitch, DepthPitch; }
public struct D3D11_FEATURE_DATA_D3D11_OPTIONS2 { public int PSSpecifiedStencilRefSupported, TypedUAVLoadAdditionalFormats, ROVsSupported, ConservativeRasterizationTier, TiledResourcesTier, MapOnDefaultTextures, StandardSwizzle, UnifiedMemoryArchitecture; }
public struct DXGI_SWAP_CHAIN_DESC1 { public uint Width, Height, Format; public int Stereo; public DXGI_SAMPLE_DESC SampleDesc; public uint BufferUsage, BufferCount, Scaling, SwapEffect, AlphaMode, Flags; }

/// <summary>A window made by the user32 stand-in (stubs/native/user32.c), same layout.</summary>
public unsafe struct HWND__ { public HWND__* Parent; public int X, Y, Width, Height; }

public unsafe struct IDXGIFactory2
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int EnumAdapters1(uint index, IDXGIAdapter2** adapter)
    {
        if (index >= StubAdapter.Registry.Count) { *adapter = null; return unchecked((int)0x887A0002); } // DXGI_ERROR_NOT_FOUND
        *adapter = ComObject.New<IDXGIAdapter2>(StubAdapter.Registry[(int)index]);
        return 0;
    }
    public int EnumWarpAdapter(in Guid riid, void** adapter)
    {
        StubAdapter warp = StubAdapter.Registry.Find(a => a.Software);
        if (warp == null) return unchecked((int)0x887A0002);
        *adapter = ComObject.New<IDXGIAdapter2>(warp);
        return 0;
    }
    /// <summary>
    /// This stub ignores the device, the fullscreen description and the output, and only rejects a
    /// null window, whereas DXGI also fails on an invalid device or an unsupported swap chain
    /// description.
    /// </summary>
    public int CreateSwapChainForHwnd(void* device, HWND__* window, DXGI_SWAP_CHAIN_DESC1* desc, void* fullscreenDesc, void* restrictToOutput, IDXGISwapChain1** swapChain)
    {
        if (window == null) return unchecked((int)0x887A0001); // DXGI_ERROR_INVALID_CALL
        *swapChain = ComObject.New<IDXGISwapChain1>(*desc);
        return 0;
    }
}

public unsafe struct IDXGIAdapter { public ComObject Com; public uint Release() => Com.Release(); }
public unsafe struct IDXGIAdapter2
{
    public ComObject Com;
    public uint Release() => Com.Release();
    /// <summary>
    /// Only the description, vendor id, LUID and software flag are filled here; DXGI also reports
    /// the device id, revision and memory sizes, which stay zero in this stub.
    /// </summary>
    public int GetDesc1(DXGI_ADAPTER_DESC1* desc)
    {
        StubAdapter a = Com.Get<StubAdapter>();
        *desc = default;
        for (int i = 0; i < a.Description.Length && i < 127; i++) desc->Description[i] = a.Description[i];
        desc->VendorId = a.VendorId;
        desc->AdapterLuid = new LUID { LowPart = (uint)a.Luid, HighPart = (int)(a.Luid >> 32) };
        desc->Flags = a.Software ? 2u : 0u; // DXGI_ADAPTER_FLAG_SOFTWARE
        return 0;
    }
}
public unsafe struct IDXGIDevice { public ComObject Com; public uint Release() => Com.Release(); }
public unsafe struct IDXGISwapChain1 { public ComObject Com; public uint Release() => Com.Release(); public uint AddRef() => Com.AddRef(); }

/// <summary>A texture's memory: pitch x height bytes.</summary>
public unsafe class StubTexture : IDisposable
{
    public uint Width, Height, Pitch;
    public byte* Data;
    public StubTexture(uint width, uint height, uint format)
    {
        Width = width; Height = height;
        Pitch = format == 107 ? (width + 1) / 2 * 4 : width * 4; // YUY2: 4 bytes for two pixels
        Data = (byte*)NativeMemory.AllocZeroed(Pitch * height);
    }
    public void Dispose() { NativeMemory.Free(Data); Data = null; }
}

/// <summary>What a stand-in device knows: the adapter it was made on.</summary>
public class StubDevice { public StubAdapter Adapter; }

public unsafe struct ID3D11Device
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int QueryInterface(in Guid riid, void** ppv) => Com.QueryInterface(riid, ppv);
    public int CheckFeatureSupport(int feature, void* data, uint size)
    {
        // The size argument is not checked here, whereas Direct3D 11 returns E_INVALIDARG when it
        // does not match the structure for the feature.
        if (feature != 14) return unchecked((int)0x80070057); // only D3D11_FEATURE_D3D11_OPTIONS2
        *(D3D11_FEATURE_DATA_D3D11_OPTIONS2*)data = new D3D11_FEATURE_DATA_D3D11_OPTIONS2 { UnifiedMemoryArchitecture = Com.Get<StubDevice>().Adapter.Integrated ? 1 : 0 };
        return 0;
    }
    public int CheckFormatSupport(uint format, uint* support)
    {
        *support = format == 87 || format == 107 ? 0x600000u : 0u; // video processor input and output
        return 0;
    }
    /// <summary>
    /// Usage, bind flags, mip levels and array size are ignored here, whereas Direct3D 11 validates
    /// them and fails on unsupported combinations.
    /// </summary>
    public int CreateTexture2D(D3D11_TEXTURE2D_DESC* desc, D3D11_SUBRESOURCE_DATA* initial, ID3D11Texture2D** texture)
    {
        if (desc->Width == 0 || desc->Height == 0) return unchecked((int)0x80070057);
        StubTexture t = new StubTexture(desc->Width, desc->Height, desc->Format);
        if (initial != null)
            for (uint y = 0; y < t.Height; y++)
                Buffer.MemoryCopy((byte*)initial->pSysMem + y * initial->SysMemPitch, t.Data + y * t.Pitch, t.Pitch, Math.Min(t.Pitch, initial->SysMemPitch));
        *texture = ComObject.New<ID3D11Texture2D>(t);
        return 0;
    }
}
public unsafe struct ID3D11Device5 { public ComObject Com; public uint Release() => Com.Release(); }

public unsafe struct ID3D11DeviceContext
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int QueryInterface(in Guid riid, void** ppv) => Com.QueryInterface(riid, ppv);
    public void ClearState() { }
    public void Flush() { }
    public void CopyResource(ID3D11Texture2D* dst, ID3D11Texture2D* src)
    {
        StubTexture d = dst->Com.Get<StubTexture>(), s = src->Com.Get<StubTexture>();
        // Textures of different sizes are copied up to the smaller byte count here, whereas
        // Direct3D 11 requires the source and destination to match.
        Buffer.MemoryCopy(s.Data, d.Data, d.Pitch * d.Height, Math.Min(d.Pitch * d.Height, s.Pitch * s.Height));
    }
    public int Map(ID3D11Texture2D* resource, uint subresource, int mapType, uint flags, D3D11_MAPPED_SUBRESOURCE* mapped)
    {
        StubTexture t = resource->Com.Get<StubTexture>();
        *mapped = new D3D11_MAPPED_SUBRESOURCE { pData = t.Data, RowPitch = t.Pitch, DepthPitch = t.Pitch * t.Height };
        return 0;
    }
    public void Unmap(ID3D11Texture2D* resource, uint subresource) { }
}
public unsafe struct ID3D11DeviceContext4 { public ComObject Com; public uint Release() => Com.Release(); }
public unsafe struct ID3D11Texture2D { public ComObject Com; public uint Release() => Com.Release(); public uint AddRef() => Com.AddRef(); }

public unsafe struct ID3D12Device { public ComObject Com; public uint Release() => Com.Release(); }

public unsafe struct ID2D1Device2
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int CreateDeviceContext(uint options, ID2D1DeviceContext2** context)
    {
        *context = ComObject.New<ID2D1DeviceContext2>(Com.Get<StubDevice>());
        return 0;
    }
}
public unsafe struct ID2D1DeviceContext2
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int CreateEffect(in Guid effectId, ID2D1Effect** effect)
    {
        *effect = ComObject.New<ID2D1Effect>(effectId);
        return 0;
    }
}
public unsafe struct ID2D1Effect { public ComObject Com; public uint Release() => Com.Release(); public uint AddRef() => Com.AddRef(); }
public unsafe struct ID2D1Bitmap1 { public ComObject Com; public uint Release() => Com.Release(); }
public unsafe struct ID2D1LookupTable3D { public ComObject Com; public uint Release() => Com.Release(); }
/// <summary>A custom Direct2D effect that applies a lookup table.</summary>
public unsafe struct LutEffect { public ComObject Com; public uint Release() => Com.Release(); public uint AddRef() => Com.AddRef(); }

internal static unsafe partial class NativeMethods
{
    public static int CreateDXGIFactory2(uint flags, in Guid riid, void** factory)
    {
        *factory = ComObject.New<IDXGIFactory2>(new object());
        return 0;
    }

    public static int D3D11CreateDevice(IDXGIAdapter* adapter, int driverType, void* software, uint flags, int* featureLevels, uint levels, uint sdkVersion, ID3D11Device** device, int* featureLevel, ID3D11DeviceContext** context)
    {
        // A null adapter fails in this stub, whereas Direct3D lets a null adapter pick the default
        // adapter.
        if (adapter == null) return unchecked((int)0x80070057);
        StubDevice d = new StubDevice { Adapter = adapter->Com.Get<StubAdapter>() };
        *device = ComObject.New<ID3D11Device>(d);
        *context = ComObject.New<ID3D11DeviceContext>(d);
        if (featureLevel != null) *featureLevel = 0xb100;
        return 0;
    }

    public static int D3D12CreateDevice(IDXGIAdapter* adapter, int minimumFeatureLevel, in Guid riid, void** device)
    {
        if (adapter == null) return unchecked((int)0x80070057);
        *device = ComObject.New<ID3D12Device>(new StubDevice { Adapter = adapter->Com.Get<StubAdapter>() });
        return 0;
    }

    public static int D2D1CreateDevice(IDXGIDevice* dxgiDevice, void* creationProperties, ID2D1Device2** d2dDevice)
    {
        *d2dDevice = ComObject.New<ID2D1Device2>(dxgiDevice->Com.Get<StubDevice>());
        return 0;
    }
}
