// Stand-ins for the virtual camera and virtual microphone drivers (their kernel-streaming
// controls and pins) and for the WASAPI microphones. Each is a small registry that a test or the
// example fills and reads: whether a driver is installed, what it received, which microphones
// exist and what audio they capture. By default both drivers are installed and there is no
// microphone.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

public class StubVirtualCamera
{
    public static bool Installed = true, AccessDenied, RefuseFrames;
    public static uint Version = 1;
    public static readonly List<byte[]> Frames = new List<byte[]>();
    internal static EventWaitHandle ConnectionEvent;

    /// <summary>A client opens or closes the virtual camera: the driver reports the change.</summary>
    public static void ChangeConnection() => ConnectionEvent?.Set();
}

public struct KSPROPERTY { public Guid Set; public uint Id, Flags; }
public struct KSEVENT { public Guid Set; public uint Id, Flags; }
public struct KSEVENTDATA { public uint NotificationType; public IntPtr EventHandle, Reserved; }

public unsafe struct IKsControl
{
    public ComObject Com;
    public uint Release() => Com.Release();
    /// <summary>Property 0: the driver's interface version (get); property 1: a frame (set).</summary>
    public int KsProperty(KSPROPERTY* property, uint propertyLength, void* data, uint dataLength, uint* returned)
    {
        if (property->Id == 0 && dataLength >= 4) { *(uint*)data = StubVirtualCamera.Version; *returned = 4; return 0; }
        if (property->Id != 1) return unchecked((int)0x80070490);
        if (StubVirtualCamera.RefuseFrames) return unchecked((int)0x8007001F); // ERROR_GEN_FAILURE
        lock (StubVirtualCamera.Frames) StubVirtualCamera.Frames.Add(new ReadOnlySpan<byte>(data, (int)dataLength).ToArray());
        return 0;
    }
    /// <summary>Registers the event (the handle of an EventWaitHandle) for connection changes; null data disables it.</summary>
    public int KsEvent(KSEVENT* ksEvent, uint eventLength, KSEVENTDATA* data, uint dataLength, uint* returned)
    {
        StubVirtualCamera.ConnectionEvent = data == null ? null : (EventWaitHandle)GCHandle.FromIntPtr(data->EventHandle).Target;
        return 0;
    }
}

public class StubVirtualMicrophone
{
    public static bool Installed = true, RefusePackages;
    public static uint SampleRate = 48000;
    /// <summary>Milliseconds the pin holds its event after it takes a package.</summary>
    public static int HoldMs;
    public static readonly List<byte[]> Packages = new List<byte[]>();
}

/// <summary>The virtual microphone driver.</summary>
public unsafe struct KsDriver
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int OpenServicePin(KsServicePin** pin)
    {
        *pin = ComObject.New<KsServicePin>(new StubPin());
        return 0;
    }
}

internal class StubPin : IDisposable { public IntPtr Event; public void Dispose() { lock (this) Event = IntPtr.Zero; } }

/// <summary>The pin that takes audio packages; it takes each at once and signals its event again after HoldMs.</summary>
public unsafe struct KsServicePin
{
    public ComObject Com;
    public uint Release() => Com.Release();
    /// <summary>The pin's format: 16-bit mono at the driver's sample rate.</summary>
    public int GetFormat(WAVEFORMATEX* format)
    {
        *format = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = StubVirtualMicrophone.SampleRate, nAvgBytesPerSec = StubVirtualMicrophone.SampleRate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
        return 0;
    }
    public int SetNotificationEvent(void* handle)
    {
        Com.Get<StubPin>().Event = (IntPtr)handle;
        NativeMethods.SetEvent(handle);
        return 0;
    }
    public int WritePackage(byte* data, uint length)
    {
        if (StubVirtualMicrophone.RefusePackages || length == 0 || length % 2 != 0) return unchecked((int)0x8007001F);
        lock (StubVirtualMicrophone.Packages) StubVirtualMicrophone.Packages.Add(new ReadOnlySpan<byte>(data, (int)length).ToArray());
        StubPin pin = Com.Get<StubPin>();
        Task.Delay(StubVirtualMicrophone.HoldMs).ContinueWith(_ => { lock (pin) NativeMethods.SetEvent((void*)pin.Event); });
        return 0;
    }
}

public class StubMicrophone
{
    public string Id;
    public uint SampleRate;
    /// <summary>What the microphone captures next: 16-bit mono packets.</summary>
    public readonly Queue<byte[]> Pending = new Queue<byte[]>();
    internal IntPtr LastBuffer;
    public static readonly List<StubMicrophone> Registry = new List<StubMicrophone>();
    public void Capture(byte[] packet) { lock (Pending) Pending.Enqueue(packet); }
}

public struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }

public unsafe struct IMMDeviceEnumerator
{
    public ComObject Com;
    public uint Release() => Com.Release();
    /// <summary>A registered microphone, or the virtual microphone's endpoint while its driver is installed.</summary>
    public int GetDevice(char* id, IMMDevice** device)
    {
        string name = new string(id);
        StubMicrophone mic = StubMicrophone.Registry.Find(m => m.Id == name);
        if (mic == null && name == "VirtualMicrophone" && StubVirtualMicrophone.Installed) mic = new StubMicrophone { Id = name, SampleRate = 48000 };
        if (mic == null) { *device = null; return unchecked((int)0x80070490); } // E_NOTFOUND
        *device = ComObject.New<IMMDevice>(mic);
        return 0;
    }
}

public unsafe struct IMMDevice
{
    public ComObject Com;
    public uint Release() => Com.Release();
    /// <summary>IAudioSessionManager2 when asked for, else the audio client.</summary>
    public int Activate(in Guid iid, uint context, void* parameters, void** ppv)
    {
        StubMicrophone mic = Com.Get<StubMicrophone>();
        *ppv = iid == typeof(IAudioSessionManager2).GUID ? ComObject.New<IAudioSessionManager2>(mic) : ComObject.New<IAudioClient>(mic);
        return 0;
    }
}

public unsafe struct IAudioSessionManager2 { public ComObject Com; public uint Release() => Com.Release(); }

public unsafe struct IAudioClient
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int GetMixFormat(WAVEFORMATEX** format)
    {
        uint rate = Com.Get<StubMicrophone>().SampleRate;
        *format = (WAVEFORMATEX*)Marshal.AllocCoTaskMem(sizeof(WAVEFORMATEX));
        **format = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = rate, nAvgBytesPerSec = rate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
        return 0;
    }
    public int Initialize(int shareMode, uint flags, long bufferDuration, long periodicity, WAVEFORMATEX* format, Guid* session) => 0;
    public int GetService(in Guid iid, void** ppv)
    {
        *ppv = ComObject.New<IAudioCaptureClient>(Com.Get<StubMicrophone>());
        return 0;
    }
    public int Start() => 0;
    public int Stop() => 0;
}

public unsafe struct IAudioCaptureClient
{
    public ComObject Com;
    public uint Release() => Com.Release();
    public int GetNextPacketSize(uint* frames)
    {
        Queue<byte[]> pending = Com.Get<StubMicrophone>().Pending;
        lock (pending) *frames = pending.Count == 0 ? 0 : (uint)pending.Peek().Length / 2;
        return 0;
    }
    /// <summary>The next packet, in memory that stays valid until ReleaseBuffer.</summary>
    public int GetBuffer(byte** data, uint* frames, uint* flags, ulong* position, ulong* qpcPosition)
    {
        Queue<byte[]> pending = Com.Get<StubMicrophone>().Pending;
        byte[] packet;
        lock (pending) { if (pending.Count == 0) return 0x08890001; packet = pending.Dequeue(); } // AUDCLNT_S_BUFFER_EMPTY
        *data = (byte*)Marshal.AllocHGlobal(Math.Max(1, packet.Length));
        Marshal.Copy(packet, 0, (IntPtr)(*data), packet.Length);
        *frames = (uint)packet.Length / 2;
        *flags = 0;
        Com.Get<StubMicrophone>().LastBuffer = (IntPtr)(*data);
        return 0;
    }
    public int ReleaseBuffer(uint frames)
    {
        StubMicrophone mic = Com.Get<StubMicrophone>();
        Marshal.FreeHGlobal(mic.LastBuffer);
        mic.LastBuffer = IntPtr.Zero;
        return 0;
    }
}

internal static unsafe partial class NativeMethods
{
    public static readonly Guid CLSID_MMDeviceEnumerator = new Guid("bcde0395-e52f-467c-8e3d-c4579291692e");

    /// <summary>Opens the virtual camera filter: not installed gives ERROR_FILE_NOT_FOUND, no access E_ACCESSDENIED.</summary>
    public static int KsOpenDefaultDevice(in Guid category, uint access, IKsControl** filter)
    {
        *filter = null;
        if (!StubVirtualCamera.Installed) return unchecked((int)0x80070002);
        if (StubVirtualCamera.AccessDenied) return unchecked((int)0x80070005);
        *filter = ComObject.New<IKsControl>(new object());
        return 0;
    }

    public static int KsDriver_Open(KsDriver** driver)
    {
        *driver = null;
        if (!StubVirtualMicrophone.Installed) return unchecked((int)0x80070002);
        *driver = ComObject.New<KsDriver>(new object());
        return 0;
    }
}
