// Stand-in for Media Foundation: attribute stores and media types are dictionaries, samples and
// buffers are CPU memory (or a stand-in texture for a DXGI buffer), the video processor MFT copies
// pixels (nearest-neighbour crop and scale, rotation in 90-degree steps, mirror), and cameras come
// from a small registry that a test or the example fills (default: none). A camera streams a
// counting pattern; a raw BGRA file streams its frames at the size its registry entry gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

public class StubCamera
{
    public string Name, Path;
    /// <summary>Native formats: FourCC (NV12, YUY2, MJPG, ...; RGB32), width, height.</summary>
    public List<(string FourCC, uint Width, uint Height)> Formats = new List<(string, uint, uint)>();
    /// <summary>Camera-control and proc-amp properties: min, max, step, default, capability flags.</summary>
    public Dictionary<int, (int Min, int Max, int Step, int Default, int Flags)> CameraControls = new Dictionary<int, (int, int, int, int, int)>(), ProcAmp = new Dictionary<int, (int, int, int, int, int)>();
    public bool Streaming;
    public static readonly List<StubCamera> Registry = new List<StubCamera>();
    /// <summary>Raw BGRA video files by path, with their frame size.</summary>
    public static readonly Dictionary<string, (uint Width, uint Height)> VideoFiles = new Dictionary<string, (uint, uint)>();
    public static int StartupResult;
    internal static readonly List<IntPtr> Monitors = new List<IntPtr>();

    internal unsafe void SetStreaming(bool streaming)
    {
        if (Streaming == streaming) return;
        Streaming = streaming;
        // Each monitor's callback gets a null report here, whereas Media Foundation passes an
        // activities report object.
        lock (Monitors)
            foreach (IntPtr callback in Monitors)
                ((IMFSensorActivitiesReportCallback*)callback)->OnActivitiesReport((IMFSensorActivitiesReportCallback*)callback, null);
    }
}

internal class StubAttributes : Dictionary<Guid, object> { }

internal unsafe class StubBuffer : IDisposable
{
    public byte* Data;
    public uint MaxLength, CurrentLength, Pitch;
    public ID3D11Texture2D* Texture;
    public void Dispose()
    {
        if (Texture != null) Texture->Release(); else NativeMemory.Free(Data);
    }
}

internal unsafe class StubSample : IDisposable
{
    public readonly List<IntPtr> Buffers = new List<IntPtr>();
    public long Time;
    public void Dispose() { foreach (IntPtr b in Buffers) ((IMFMediaBuffer*)b)->Release(); }
}

public unsafe struct IMFAttributes
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int SetGUID(in Guid key, in Guid value) { Com.Get<StubAttributes>()[key] = value; return 0; }
    public int SetUINT32(in Guid key, uint value) { Com.Get<StubAttributes>()[key] = (ulong)value; return 0; }
    public int SetUnknown(in Guid key, void* value) { Com.Get<StubAttributes>()[key] = (IntPtr)value; return 0; }
}

public unsafe struct IMFMediaType
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int SetGUID(in Guid key, in Guid value) { Com.Get<StubAttributes>()[key] = value; return 0; }
    public int GetGUID(in Guid key, Guid* value) { if (!Com.Get<StubAttributes>().TryGetValue(key, out object v)) return unchecked((int)0xC00D36E6); *value = (Guid)v; return 0; }
    public int SetUINT64(in Guid key, ulong value) { Com.Get<StubAttributes>()[key] = value; return 0; }
    public int GetUINT64(in Guid key, ulong* value) { if (!Com.Get<StubAttributes>().TryGetValue(key, out object v)) return unchecked((int)0xC00D36E6); *value = (ulong)v; return 0; }
}

public unsafe struct IMFMediaBuffer
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int Lock(byte** data, uint* maxLength, uint* currentLength)
    {
        StubBuffer b = Com.Get<StubBuffer>();
        *data = b.Data;
        if (maxLength != null) *maxLength = b.MaxLength;
        if (currentLength != null) *currentLength = b.CurrentLength;
        return 0;
    }
    public int Unlock() => 0;
    public int SetCurrentLength(uint length) { StubBuffer b = Com.Get<StubBuffer>(); if (length > b.MaxLength) return unchecked((int)0x80070057); b.CurrentLength = length; return 0; }
}

public unsafe struct IMFSample
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public uint AddRef() => Com.AddRef();
    public int AddBuffer(IMFMediaBuffer* buffer) { buffer->Com.AddRef(); Com.Get<StubSample>().Buffers.Add((IntPtr)buffer); return 0; }
    public int GetBufferByIndex(uint index, IMFMediaBuffer** buffer)
    {
        StubSample s = Com.Get<StubSample>();
        if (index >= s.Buffers.Count) return unchecked((int)0x80070057);
        *buffer = (IMFMediaBuffer*)s.Buffers[(int)index];
        (*buffer)->Com.AddRef();
        return 0;
    }
}

public struct RECT { public int left, top, right, bottom; }
public unsafe struct MFT_OUTPUT_DATA_BUFFER { public uint dwStreamID; public IMFSample* pSample; public uint dwStatus; public void* pEvents; }

/// <summary>A Media Foundation transform: the video processor, or a decoder that is only configured here.</summary>
internal unsafe class StubTransform : IDisposable
{
    public IMFMediaType* InputType, OutputType;
    public IMFSample* Input;
    public RECT? Source;
    public int Rotation, Mirror;
    public void* DeviceManager;
    public void Dispose()
    {
        if (InputType != null) InputType->Release();
        if (OutputType != null) OutputType->Release();
        if (Input != null) Input->Release();
        if (DeviceManager != null) ((ComObject*)DeviceManager)->Release();
    }

    public static (uint Width, uint Height) Size(IMFMediaType* type)
    {
        ulong size = (ulong)type->Com.Get<StubAttributes>()[NativeMethods.MF_MT_FRAME_SIZE];
        return ((uint)(size >> 32), (uint)size);
    }

    /// <summary>Bytes and row pitch of a sample's first buffer; a memory buffer is tightly packed.</summary>
    public static byte* Pixels(IMFSample* sample, uint width, out uint pitch)
    {
        StubBuffer b = ((IMFMediaBuffer*)sample->Com.Get<StubSample>().Buffers[0])->Com.Get<StubBuffer>();
        pitch = b.Pitch != 0 ? b.Pitch : width * 4;
        return b.Data;
    }

    /// <summary>
    /// Pixels are copied as 4-byte values whatever the subtypes are, with nearest-neighbour
    /// scaling. The Media Foundation video processor also converts formats and filters when it
    /// scales.
    /// </summary>
    public int Process(IMFSample* output)
    {
        if (Input == null) return unchecked((int)0xC00D6D72); // MF_E_TRANSFORM_NEED_MORE_INPUT
        (uint inW, uint inH) = Size(InputType);
        (uint outW, uint outH) = Size(OutputType);
        byte* src = Pixels(Input, inW, out uint srcPitch), dst = Pixels(output, outW, out uint dstPitch);
        RECT r = Source ?? new RECT { right = (int)inW, bottom = (int)inH };
        bool quarter = Rotation == 90 || Rotation == 270;
        long uW = quarter ? outH : outW, uH = quarter ? outW : outH;
        for (long oy = 0; oy < outH; oy++)
            for (long ox = 0; ox < outW; ox++)
            {
                (long ux, long uy) = Rotation switch { 90 => (oy, uH - 1 - ox), 180 => (uW - 1 - ox, uH - 1 - oy), 270 => (uW - 1 - oy, ox), _ => (ox, oy) };
                if ((Mirror & 1) != 0) ux = uW - 1 - ux;
                if ((Mirror & 2) != 0) uy = uH - 1 - uy;
                long sx = r.left + ux * (r.right - r.left) / uW, sy = r.top + uy * (r.bottom - r.top) / uH;
                *(uint*)(dst + oy * dstPitch + ox * 4) = *(uint*)(src + sy * srcPitch + sx * 4);
            }
        Input->Release();
        Input = null;
        return 0;
    }
}

public unsafe struct IMFTransform
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int QueryInterface(in Guid riid, void** ppv) => Com.QueryInterface(riid, ppv);
    public int ProcessMessage(int message, nuint param)
    {
        if (message == 2) { ((ComObject*)param)->AddRef(); Com.Get<StubTransform>().DeviceManager = (void*)param; } // MFT_MESSAGE_SET_D3D_MANAGER
        return 0;
    }
    /// <summary>
    /// Any type is accepted and the flags are ignored, so a test-only call still sets the type. A
    /// Media Foundation transform rejects unsupported types and leaves the type unset on a
    /// test-only call.
    /// </summary>
    public int SetInputType(uint stream, IMFMediaType* type, uint flags) { type->Com.AddRef(); Com.Get<StubTransform>().InputType = type; return 0; }
    public int SetOutputType(uint stream, IMFMediaType* type, uint flags) { type->Com.AddRef(); Com.Get<StubTransform>().OutputType = type; return 0; }
    public int ProcessInput(uint stream, IMFSample* sample, uint flags)
    {
        StubTransform t = Com.Get<StubTransform>();
        if (t.Input != null) return unchecked((int)0xC00D36B5); // MF_E_NOTACCEPTING
        sample->AddRef();
        t.Input = sample;
        return 0;
    }
    /// <summary>
    /// The status and the buffer's dwStatus are never written here, and only the first output
    /// buffer is used.
    /// </summary>
    public int ProcessOutput(uint flags, uint count, MFT_OUTPUT_DATA_BUFFER* buffers, uint* status) => Com.Get<StubTransform>().Process(buffers[0].pSample);
}

public unsafe struct IMFVideoProcessorControl
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int QueryInterface(in Guid riid, void** ppv) => Com.QueryInterface(riid, ppv);
    public int SetSourceRectangle(RECT* rect) { Com.Get<StubTransform>().Source = *rect; return 0; }
    /// <summary>0 none, 1 horizontal, 2 vertical, 3 both.</summary>
    public int SetMirror(int mirror) { Com.Get<StubTransform>().Mirror = mirror; return 0; }
}
public unsafe struct IMFVideoProcessorControl2
{
    public ComObject Com;
    public uint Release() => Com.Release();
    /// <summary>The rotation in degrees clockwise: 0, 90, 180 or 270.</summary>
    public int SetRotationOverride(uint degrees) { Com.Get<StubTransform>().Rotation = (int)degrees; return 0; }
}

/// <summary>Shares a device with Media Foundation: holds the device it was reset to.</summary>
internal unsafe class StubDeviceManager : IDisposable
{
    public ID3D11Device* Device;
    public void Dispose() { if (Device != null) Device->Release(); }
}

public unsafe struct IMFDXGIDeviceManager
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public uint AddRef() => Com.AddRef();
    /// <summary>
    /// The token is ignored here, whereas Media Foundation fails the reset when the token does not
    /// match the one it returned at creation.
    /// </summary>
    public int ResetDevice(ID3D11Device* device, uint token)
    {
        StubDeviceManager m = Com.Get<StubDeviceManager>();
        device->Com.AddRef();
        if (m.Device != null) m.Device->Release();
        m.Device = device;
        return 0;
    }
}

public unsafe struct IMFSourceReaderCallback
{
    public delegate*<IMFSourceReaderCallback*, int, uint, uint, long, IMFSample*, int> OnReadSample;
}

internal unsafe class StubReader : IDisposable
{
    public StubCamera Camera;
    public FileStream File;
    public List<IntPtr> NativeTypes = new List<IntPtr>();
    public (uint Width, uint Height) Size;
    public IMFSourceReaderCallback* Callback;
    public ID3D11Device* Device;
    public long Frame;
    public void Dispose()
    {
        foreach (IntPtr t in NativeTypes) ((IMFMediaType*)t)->Release();
        File?.Dispose();
        Camera?.SetStreaming(false);
    }

    /// <summary>The next frame as BGRA, in a memory buffer, or in a texture when a device manager was given.</summary>
    public IMFSample* Next()
    {
        uint length = Size.Width * Size.Height * 4;
        byte[] pixels = new byte[length];
        if (File != null)
        {
            if (File.Read(pixels, 0, (int)length) < length) return null;
        }
        else
        {
            Camera.SetStreaming(true);
            for (int i = 0; i < length; i++) pixels[i] = (byte)(i % 4 == 3 ? 255 : i / 4 + Frame);
        }
        IMFMediaBuffer* buffer;
        if (Device != null)
        {
            D3D11_TEXTURE2D_DESC desc = new D3D11_TEXTURE2D_DESC { Width = Size.Width, Height = Size.Height, Format = 87 };
            ID3D11Texture2D* texture;
            Device->CreateTexture2D(&desc, null, &texture);
            NativeMethods.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, texture, 0, 0, &buffer);
            texture->Release();
        }
        else NativeMethods.MFCreateMemoryBuffer(length, &buffer);
        StubBuffer b = buffer->Com.Get<StubBuffer>();
        Marshal.Copy(pixels, 0, (IntPtr)b.Data, (int)length);
        b.CurrentLength = length;
        IMFSample* sample;
        NativeMethods.MFCreateSample(&sample);
        sample->AddBuffer(buffer);
        buffer->Release();
        sample->Com.Get<StubSample>().Time = Frame++ * 333333;
        return sample;
    }
}

public unsafe struct IMFSourceReader
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int GetNativeMediaType(uint stream, uint index, IMFMediaType** type)
    {
        StubReader r = Com.Get<StubReader>();
        if (index >= r.NativeTypes.Count) return unchecked((int)0xC00D36B9); // MF_E_NO_MORE_TYPES
        *type = (IMFMediaType*)r.NativeTypes[(int)index];
        (*type)->Com.AddRef();
        return 0;
    }
    /// <summary>
    /// Any type is accepted and only its frame size is used, so frames stay BGRA whatever subtype
    /// is asked for. Media Foundation rejects types the source cannot produce.
    /// </summary>
    public int SetCurrentMediaType(uint stream, uint* reserved, IMFMediaType* type)
    {
        if (type->Com.Get<StubAttributes>().TryGetValue(NativeMethods.MF_MT_FRAME_SIZE, out object size))
            Com.Get<StubReader>().Size = ((uint)((ulong)size >> 32), (uint)(ulong)size);
        return 0;
    }
    /// <summary>Asynchronous mode: the callback receives the sample before this returns.</summary>
    public int ReadSample(uint stream, uint flags, uint* actualStream, uint* streamFlags, long* timestamp, IMFSample** sample)
    {
        StubReader r = Com.Get<StubReader>();
        IMFSample* next = r.Next();
        // The callback runs on the calling thread here, whereas Media Foundation calls it from one
        // of its own work queue threads.
        int hr = r.Callback->OnReadSample(r.Callback, 0, 0, next == null ? 2u : 0u, next == null ? 0 : next->Com.Get<StubSample>().Time, next); // MF_SOURCE_READERF_ENDOFSTREAM
        if (next != null) next->Release();
        return hr;
    }
}

public unsafe struct IMFActivate
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int GetAllocatedString(in Guid key, char** value, uint* length)
    {
        StubCamera c = Com.Get<StubCamera>();
        // Any key other than the friendly name returns the path here, whereas Media Foundation
        // returns MF_E_ATTRIBUTENOTFOUND for a key it does not hold.
        string s = key == NativeMethods.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME ? c.Name : c.Path;
        *value = (char*)Marshal.StringToCoTaskMemUni(s);
        if (length != null) *length = (uint)s.Length;
        return 0;
    }
    public int ActivateObject(in Guid riid, void** ppv)
    {
        *ppv = ComObject.New<IMFMediaSource>(Com.Get<StubCamera>());
        return 0;
    }
}

public unsafe struct IMFMediaSource { public ComObject Com; public uint Release() => Com.Release(); public int QueryInterface(in Guid riid, void** ppv) => Com.QueryInterface(riid, ppv); }

public unsafe struct IAMCameraControl
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int GetRange(int property, int* min, int* max, int* step, int* @default, int* flags) => StubCamera_Range(Com.Get<StubCamera>().CameraControls, property, min, max, step, @default, flags);
    internal static int StubCamera_Range(Dictionary<int, (int Min, int Max, int Step, int Default, int Flags)> table, int property, int* min, int* max, int* step, int* @default, int* flags)
    {
        if (!table.TryGetValue(property, out var r)) return unchecked((int)0x80070490); // E_PROP_ID_UNSUPPORTED
        *min = r.Min; *max = r.Max; *step = r.Step; *@default = r.Default; *flags = r.Flags;
        return 0;
    }
}

public unsafe struct IAMVideoProcAmp
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int GetRange(int property, int* min, int* max, int* step, int* @default, int* flags) => IAMCameraControl.StubCamera_Range(Com.Get<StubCamera>().ProcAmp, property, min, max, step, @default, flags);
}

public unsafe struct IMFSensorActivitiesReportCallback
{
    public delegate*<IMFSensorActivitiesReportCallback*, void*, int> OnActivitiesReport;
}

public unsafe struct IMFSensorActivityMonitor
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int QueryInterface(in Guid riid, void** ppv) => Com.QueryInterface(riid, ppv);
    public int Start() { lock (StubCamera.Monitors) StubCamera.Monitors.Add(Com.Get<StubMonitor>().Callback); return 0; }
    public int Stop() { lock (StubCamera.Monitors) StubCamera.Monitors.Remove(Com.Get<StubMonitor>().Callback); return 0; }
}
public unsafe struct IMFShutdown { public ComObject Com; public uint Release() => Com.Release(); public int Shutdown() => 0; }

internal class StubMonitor { public IntPtr Callback; }

public unsafe struct IMFMediaEventGenerator { public ComObject Com; public uint Release() => Com.Release(); }
public unsafe struct IMFSinkWriter { public ComObject Com; public uint Release() => Com.Release(); public int Finalize() => 0; }

internal static unsafe partial class Module1
{
    /// <summary>
    /// The version and flags are ignored, and the result is whatever StartupResult holds.
    /// </summary>
    public static int MFStartup(uint version, uint flags) => StubCamera.StartupResult;
}

internal static unsafe partial class NativeMethods
{
    public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"), MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"),
        MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d"), MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71"),
        MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71"), MFVideoFormat_NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71"),
        MFVideoFormat_YUY2 = new Guid("32595559-0000-0010-8000-00aa00389b71"), MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE = new Guid("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3"),
        MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID = new Guid("8ac3587a-4ae7-42d8-99e0-0a6013eef90f"), MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME = new Guid("60d0e559-52f8-4fa2-bbce-acdb34a8ec01"),
        MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK = new Guid("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f"), MF_SOURCE_READER_ASYNC_CALLBACK = new Guid("1e3dbeac-bb43-4c35-b507-cd644464c965"),
        MF_SOURCE_READER_D3D_MANAGER = new Guid("ec822da2-e1e9-4b29-a0d8-563c719f5269"), MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING = new Guid("0f81da2c-b537-4672-a8b2-a681b17307a3"),
        CLSID_VideoProcessorMFT = new Guid("88753b26-5b24-49bd-b2e7-0c445c78c982"), CLSID_MSH264DecoderMFT = new Guid("62ce7e72-4c71-4d20-b15d-452831a87d9d");

    public static int MFShutdown() => 0;

    public static int MFCreateDXGIDeviceManager(uint* token, IMFDXGIDeviceManager** manager)
    {
        *token = 1;
        *manager = ComObject.New<IMFDXGIDeviceManager>(new StubDeviceManager());
        return 0;
    }

    public static int MFCreateAttributes(IMFAttributes** attributes, uint initialSize)
    {
        *attributes = ComObject.New<IMFAttributes>(new StubAttributes());
        return 0;
    }

    public static int MFCreateMediaType(IMFMediaType** type)
    {
        *type = ComObject.New<IMFMediaType>(new StubAttributes());
        return 0;
    }

    public static int MFCreateSample(IMFSample** sample)
    {
        *sample = ComObject.New<IMFSample>(new StubSample());
        return 0;
    }

    public static int MFCreateMemoryBuffer(uint maxLength, IMFMediaBuffer** buffer)
    {
        *buffer = ComObject.New<IMFMediaBuffer>(new StubBuffer { Data = (byte*)NativeMemory.AllocZeroed(Math.Max(maxLength, 1)), MaxLength = maxLength });
        return 0;
    }

    /// <summary>A buffer over a texture's memory; it holds a reference to the texture.</summary>
    public static int MFCreateDXGISurfaceBuffer(in Guid riid, ID3D11Texture2D* surface, uint subresource, int bottomUp, IMFMediaBuffer** buffer)
    {
        StubTexture t = surface->Com.Get<StubTexture>();
        surface->AddRef();
        *buffer = ComObject.New<IMFMediaBuffer>(new StubBuffer { Data = t.Data, MaxLength = t.Pitch * t.Height, CurrentLength = t.Pitch * t.Height, Pitch = t.Pitch, Texture = surface });
        return 0;
    }

    public static int CoCreateInstance(in Guid clsid, void* outer, uint context, in Guid riid, void** ppv)
    {
        // The H.264 decoder gets the same pixel-copying transform as the video processor here. It
        // does not decode.
        if (clsid == NativeMethods.CLSID_VideoProcessorMFT || clsid == NativeMethods.CLSID_MSH264DecoderMFT)
            *ppv = ComObject.New<IMFTransform>(new StubTransform());
        else if (clsid == CLSID_MMDeviceEnumerator)
            *ppv = ComObject.New<IMMDeviceEnumerator>(new object());
        else { *ppv = null; return unchecked((int)0x80040154); } // REGDB_E_CLASSNOTREG
        return 0;
    }

    public static void CoTaskMemFree(void* p) => Marshal.FreeCoTaskMem((IntPtr)p);

    public static int MFEnumDeviceSources(IMFAttributes* attributes, IMFActivate*** sources, uint* count)
    {
        *count = (uint)StubCamera.Registry.Count;
        *sources = (IMFActivate**)Marshal.AllocCoTaskMem(Math.Max(1, StubCamera.Registry.Count) * sizeof(IntPtr));
        for (int i = 0; i < StubCamera.Registry.Count; i++) (*sources)[i] = ComObject.New<IMFActivate>(StubCamera.Registry[i]);
        return 0;
    }

    public static int MFCreateSourceReaderFromMediaSource(IMFMediaSource* source, IMFAttributes* attributes, IMFSourceReader** reader)
    {
        StubCamera camera = source->Com.Get<StubCamera>();
        StubReader r = Reader(attributes);
        r.Camera = camera;
        foreach (var f in camera.Formats)
        {
            uint code = f.FourCC == "RGB32" ? 0x16u : BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(f.FourCC), 0);
            r.NativeTypes.Add((IntPtr)VideoType(new Guid(code, 0, 0x10, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71), f.Width, f.Height));
        }
        *reader = ComObject.New<IMFSourceReader>(r);
        return 0;
    }

    public static int MFCreateSourceReaderFromURL(string url, IMFAttributes* attributes, IMFSourceReader** reader)
    {
        // Only raw BGRA files listed in VideoFiles open here; Media Foundation parses container
        // formats instead.
        if (!StubCamera.VideoFiles.TryGetValue(url, out var size) || !File.Exists(url)) return unchecked((int)0x80070002); // file not found
        StubReader r = Reader(attributes);
        r.File = File.OpenRead(url);
        r.NativeTypes.Add((IntPtr)VideoType(NativeMethods.MFVideoFormat_RGB32, size.Width, size.Height));
        *reader = ComObject.New<IMFSourceReader>(r);
        return 0;
    }

    private static StubReader Reader(IMFAttributes* attributes)
    {
        StubAttributes a = attributes->Com.Get<StubAttributes>();
        // A missing async callback attribute throws KeyNotFoundException here, whereas Media
        // Foundation opens the reader in synchronous mode.
        StubReader r = new StubReader { Callback = (IMFSourceReaderCallback*)(IntPtr)a[NativeMethods.MF_SOURCE_READER_ASYNC_CALLBACK] };
        if (a.TryGetValue(NativeMethods.MF_SOURCE_READER_D3D_MANAGER, out object manager))
            r.Device = ((IMFDXGIDeviceManager*)(IntPtr)manager)->Com.Get<StubDeviceManager>().Device;
        return r;
    }

    private static IMFMediaType* VideoType(Guid subtype, uint width, uint height)
    {
        IMFMediaType* type;
        MFCreateMediaType(&type);
        StubAttributes a = type->Com.Get<StubAttributes>();
        a[NativeMethods.MF_MT_MAJOR_TYPE] = NativeMethods.MFMediaType_Video;
        a[NativeMethods.MF_MT_SUBTYPE] = subtype;
        a[NativeMethods.MF_MT_FRAME_SIZE] = (ulong)width << 32 | height;
        return type;
    }

    public static int MFCreateSensorActivityMonitor(IMFSensorActivitiesReportCallback* callback, IMFSensorActivityMonitor** monitor)
    {
        *monitor = ComObject.New<IMFSensorActivityMonitor>(new StubMonitor { Callback = (IntPtr)callback });
        return 0;
    }
}
