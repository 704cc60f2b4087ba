/*
 * Native side of the virtual camera, the virtual microphone, the microphone repeater and the audio
 * driver monitor. VideoDriverSink opens a kernel-streaming camera filter, checks its version
 * property, registers ConnectionEvent for connection changes, and sends frames as property writes.
 * AudioSink opens the virtual microphone's pin and writes fixed-size packages padded with silence.
 * AudioRepeater.Start puts an AudioRepeaterImpl in native memory that holds a GC handle to an
 * AudioRepeaterWorker. The worker's thread captures the microphone, queues packets with due times
 * and sends them through its own AudioSink, and thread-pool waits forward its error and delay
 * events. Stop removes those waits before the impl is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace CamoSupport
{
    public partial class VideoDriverSink
    {
        /// <summary>
        /// The device category KsOpenDefaultDevice searches when it opens the virtual camera
        /// filter.
        /// </summary>
        private static readonly Guid KSCATEGORY_VIDEO_CAMERA = new Guid("e5323777-f976-4f5b-9b55-b94699c46e44");

        /// <summary>The virtual camera driver's property and event set: 0 is its version, 1 a frame.</summary>
        private static readonly Guid DriverPropertySet = new Guid("6f0c2a6e-4d1b-4c59-9a3e-2b7f5d0e8c41");

        /// <summary>
        /// Property 0 of DriverPropertySet must return exactly this value, or the constructor
        /// closes the filter and throws.
        /// </summary>
        private const uint DriverVersion = 1;

        /// <summary>
        /// Gives ConnectionEvent an IntPtr identity to hand to the driver and keeps the event
        /// reachable; Close frees it.
        /// </summary>
        private GCHandle ConnectionEventHandle;

        /// <summary>Opens the virtual camera driver and asks it to signal ConnectionEvent when a client connects or leaves.</summary>
        public unsafe VideoDriverSink()
        {
            // Auto-reset, so each WaitOne consumes one connection signal.
            ConnectionEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            IKsControl* filter;
            // The filter pointer is stored in FilterControl only after a successful open, so a
            // failed open leaves nothing to close.
            int hr = NativeMethods.KsOpenDefaultDevice(KSCATEGORY_VIDEO_CAMERA, 0xC0000000, &filter); // GENERIC_READ | GENERIC_WRITE
            // A permission failure gets its own exception type; any other negative HRESULT is
            // reported as a missing driver.
            if (hr == unchecked((int)0x80070005))
                throw new VideoDriverPermissionException();
            if (hr < 0)
                throw new VideoDriverNotFoundException();
            FilterControl = filter;

            // A get request for property 0; the driver writes a 4-byte version into version.
            KSPROPERTY property = new KSPROPERTY { Set = DriverPropertySet, Id = 0, Flags = 1 }; // KSPROPERTY_TYPE_GET
            uint version = 0, returned;
            // Both a failed query and a wrong version close the filter first; at this point the
            // event handle is not yet allocated, and Close checks for that.
            if (FilterControl->KsProperty(&property, (uint)sizeof(KSPROPERTY), &version, 4, &returned) < 0 || version != DriverVersion)
            {
                Close();
                throw new VideoDriverVersionMismatchException();
            }

            // Allocated only after the version check, so the failure path above never has a handle
            // to free.
            ConnectionEventHandle = GCHandle.Alloc(ConnectionEvent);
            KSEVENT connection = new KSEVENT { Set = DriverPropertySet, Id = 0, Flags = 1 }; // KSEVENT_TYPE_ENABLE
            KSEVENTDATA data = new KSEVENTDATA { NotificationType = 1, EventHandle = GCHandle.ToIntPtr(ConnectionEventHandle) }; // KSEVENTF_EVENT_HANDLE
            // If the driver refuses the event, Close frees both the filter and the handle just
            // allocated.
            if (FilterControl->KsEvent(&connection, (uint)sizeof(KSEVENT), &data, (uint)sizeof(KSEVENTDATA), &returned) < 0)
            {
                Close();
                throw new VideoDriverSinkException("The virtual camera driver does not report connections.");
            }
        }

        /// <summary>Hands one frame to the driver.</summary>
        private unsafe void PushFrame(void* data, int dataLength)
        {
            // FilterControl is null after Close, so a push after disposal throws instead of
            // calling a released interface.
            if (FilterControl == null)
                throw new VideoDriverSinkException("The virtual camera is closed.");
            KSPROPERTY property = new KSPROPERTY { Set = DriverPropertySet, Id = 1, Flags = 2 }; // KSPROPERTY_TYPE_SET
            uint returned;
            // The frame bytes travel as the value of property 1, with dataLength as their size;
            // the example pushes 32 bytes and then 16.
            int hr = FilterControl->KsProperty(&property, (uint)sizeof(KSPROPERTY), data, (uint)dataLength, &returned);
            if (hr < 0)
                throw new VideoDriverSinkException("The virtual camera refused the frame (HRESULT 0x" + hr.ToString("X8") + ").");
        }

        private unsafe void Close()
        {
            // Returns early on a second call, so Close may run from both a failing constructor and
            // disposal.
            if (FilterControl == null)
                return;
            uint returned;
            // Disables the driver's events before the filter is released, so the driver stops
            // signalling the event before its handle is freed below.
            FilterControl->KsEvent(null, 0, null, 0, &returned);
            FilterControl->Release();
            FilterControl = null;
            // The handle is freed last, after the driver no longer holds it.
            if (ConnectionEventHandle.IsAllocated)
                ConnectionEventHandle.Free();
        }
    }

    public partial class AudioSink
    {
        /// <summary>
        /// Opens the virtual microphone's pin; a package holds _bufferDuration milliseconds of its
        /// format, and the pin signals the event whenever it can take the next one.
        /// </summary>
        public unsafe AudioSink()
        {
            // _driver is stored before the pin is opened, so Close can release the driver when the
            // pin fails.
            KsDriver* driver;
            if (NativeMethods.KsDriver_Open(&driver) < 0)
                throw new AudioException("The virtual microphone driver is not installed.");
            _driver = driver;
            KsServicePin* pin;
            WAVEFORMATEX format;
            if (_driver->OpenServicePin(&pin) < 0)
            {
                Close();
                throw new AudioException("Could not open the virtual microphone's pin.");
            }
            _pin = pin;
            // The pin's format fixes the package size, which Write enforces from here on.
            _pin->GetFormat(&format);
            _bufferDuration = 10;
            // Ten milliseconds of audio: a format of 192000 bytes per second gives 192000 * 10 /
            // 1000 = 1920 bytes per package.
            _packageSize = (uint)(format.nAvgBytesPerSec * _bufferDuration / 1000);
            // Native staging buffer of one package, freed in Close with the same size.
            _buffer = (byte*)NativeMethods.New(_packageSize);
            // Auto-reset and initially unsignalled; the pin sets it each time it can take a
            // package.
            _event = NativeMethods.CreateEventW(null, 0, 0, null);
            _pin->SetNotificationEvent(_event);
            // Write checks this flag, and Close clears it first.
            _running = true;
        }

        /// <summary>Milliseconds of audio in one package.</summary>
        internal int BufferDuration => _bufferDuration;

        /// <summary>Sends one package: the data, padded with silence to the package size.</summary>
        public unsafe void Write(IntPtr data, int length)
        {
            if (!_running)
                throw new AudioException("The audio sink is closed.");
            // A length of 0 is allowed and sends a whole package of silence; a longer-than-package
            // length throws and carries the length as UnsupportedValue.
            if (length < 0 || length > _packageSize)
                throw new AudioException("The audio package does not fit the driver's package size.", null, length);
            // Copies length bytes into the staging buffer, whose capacity is the package size.
            Buffer.MemoryCopy(data.ToPointer(), _buffer, _packageSize, length);
            // Zeroes the rest: 32 bytes of data in a 1920-byte package leave 1888 bytes of
            // silence.
            new Span<byte>(_buffer + length, (int)_packageSize - length).Clear();
            if (_pin->WritePackage(_buffer, _packageSize) < 0)
                throw new AudioException("The virtual microphone refused the audio package.");
            // Keeps this object reachable until the native write has returned.
            GC.KeepAlive(this);
        }

        private unsafe void Close()
        {
            // Cleared first, so Write refuses from here on.
            _running = false;
            // Every pointer is nulled after release, so a repeated Close releases nothing twice;
            // _packageSize must still hold the allocated size when the buffer is deleted.
            if (_pin != null) { _pin->Release(); _pin = null; }
            if (_driver != null) { _driver->Release(); _driver = null; }
            if (_event != null) { NativeMethods.CloseHandle(_event); _event = null; }
            if (_buffer != null) { NativeMethods.Delete(_buffer, _packageSize); _buffer = null; }
        }
    }

    public partial class AudioRepeater
    {
        /// <summary>Starts copying the microphone to the virtual microphone.</summary>
        public unsafe void Start()
        {
            // Under Lock, a second Start finds Impl set and does nothing.
            lock (Lock)
            {
                if (Impl != null)
                    return;
                Impl = AudioRepeaterImpl.Create(MicId, DelayMs, DriverInstalled);
                AudioRepeaterWorker worker = Impl->Worker();
                // Not executeOnlyOnce, so the handler runs on every ErrorEvent signal and reads
                // worker.Error as it stands at that moment.
                ErrorWaitHandle = ThreadPool.RegisterWaitForSingleObject(worker.ErrorEvent, (state, timedOut) => RaiseOnError(worker.Error), null, Timeout.Infinite, false);
                // Likewise, each DelayChangedEvent signal raises the handler with the worker's
                // current DelayMs.
                DynamicDelayWaitHandle = ThreadPool.RegisterWaitForSingleObject(worker.DelayChangedEvent, (state, timedOut) => RaiseOnDynamicDelayChanged(worker.DelayMs), null, Timeout.Infinite, false);
            }
        }

        /// <summary>Waits until no handler runs any more, then destroys the copy.</summary>
        public unsafe void Stop()
        {
            // The waits are removed, and running handlers awaited, before the worker is destroyed,
            // so no handler reads a worker that is gone.
            Unregister(ref ErrorWaitHandle);
            Unregister(ref DynamicDelayWaitHandle);
            lock (Lock)
            {
                if (Impl != null)
                {
                    // Destroy stops the worker thread and releases its audio interfaces before
                    // freeing native memory.
                    AudioRepeaterImpl.Destroy(Impl);
                    Impl = null;
                }
            }
        }

        /// <summary>
        /// Unregisters the wait and blocks until any callback already running has finished.
        /// </summary>
        private static void Unregister(ref RegisteredWaitHandle handle)
        {
            if (handle == null)
                return;
            using (ManualResetEvent unregistered = new ManualResetEvent(false))
            {
                // Unregister returns false when the handle was already unregistered; waiting then
                // could block forever, so it is skipped.
                if (handle.Unregister(unregistered))
                    unregistered.WaitOne();
            }
            // Nulling the field makes a second Stop skip this handle.
            handle = null;
        }
    }

    /// <summary>The native half of AudioRepeater: the microphone's sample rate first, then the copying worker.</summary>
    internal unsafe struct AudioRepeaterImpl
    {
        /// <summary>
        /// Copied from the worker when the impl is created.
        /// </summary>
        public int SampleRate;
        /// <summary>
        /// The impl lives in native memory, so it refers to the managed worker through a GC handle
        /// turned into an IntPtr.
        /// </summary>
        private IntPtr WorkerHandle;

        public static AudioRepeaterImpl* Create(string micId, int delayMs, bool driverInstalled)
        {
            // The worker constructor can throw before any native memory is taken, so a failed open
            // leaks nothing here.
            AudioRepeaterWorker worker = new AudioRepeaterWorker(micId, delayMs, driverInstalled);
            // Allocated with NativeMethods.New and freed by Destroy with the same size.
            AudioRepeaterImpl* impl = (AudioRepeaterImpl*)NativeMethods.New((ulong)sizeof(AudioRepeaterImpl));
            impl->SampleRate = worker.SampleRate;
            impl->WorkerHandle = GCHandle.ToIntPtr(GCHandle.Alloc(worker));
            // The worker starts only after the handle is stored, so Worker() always finds it.
            worker.Start();
            return impl;
        }

        public AudioRepeaterWorker Worker() => (AudioRepeaterWorker)GCHandle.FromIntPtr(WorkerHandle).Target;

        public void SetRecording(bool recording)
        {
            Worker().SetRecording(recording);
        }

        public static void Destroy(AudioRepeaterImpl* impl)
        {
            // Order matters: the worker thread is joined and its interfaces released, then the
            // handle is freed, then the native struct.
            impl->Worker().Stop();
            GCHandle.FromIntPtr(impl->WorkerHandle).Free();
            NativeMethods.Delete(impl, (ulong)sizeof(AudioRepeaterImpl));
        }

        /// <summary>The audio endpoint with that id; AudioException when there is none.</summary>
        internal static IMMDevice* OpenEndpoint(string id)
        {
            IMMDeviceEnumerator* enumerator;
            IMMDevice* device;
            if (NativeMethods.CoCreateInstance(NativeMethods.CLSID_MMDeviceEnumerator, null, 0x17, typeof(IMMDeviceEnumerator).GUID, (void**)&enumerator) < 0) // CLSCTX_ALL
                throw new AudioException("Audio devices are not available.");
            int hr;
            // Fixing a string gives a pointer to its null-terminated UTF-16 characters, as
            // GetDevice needs.
            fixed (char* endpoint = id)
            {
                hr = enumerator->GetDevice(endpoint, &device);
            }
            // The enumerator is released whether or not GetDevice succeeded; on success the caller
            // owns the device reference.
            enumerator->Release();
            if (hr < 0)
                throw new AudioException("No audio device with the id " + id + ".");
            return device;
        }
    }

    /// <summary>
    /// Captures the microphone on its own thread and, while recording with the driver installed,
    /// sends each packet to the virtual microphone DelayMs after it was captured. A packet that
    /// goes out more than one package late adds its lateness to DelayMs.
    /// </summary>
    internal sealed unsafe class AudioRepeaterWorker
    {
        public readonly int SampleRate;
        /// <summary>
        /// Starts at the requested delay and grows by each lateness that Send detects.
        /// </summary>
        public int DelayMs;
        /// <summary>
        /// Auto-reset, so each Set wakes the registered thread-pool wait once.
        /// </summary>
        public readonly AutoResetEvent ErrorEvent = new AutoResetEvent(false);
        public readonly AutoResetEvent DelayChangedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Written before ErrorEvent is set, so the handler finds the newest error.
        /// </summary>
        public AudioException Error;

        private readonly IMMDevice* _device;
        private readonly IAudioClient* _client;
        private readonly IAudioCaptureClient* _capture;
        private readonly AudioSink _sink;
        /// <summary>
        /// Due time on _clock in milliseconds, and a copy of the captured bytes; only the worker
        /// thread touches it.
        /// </summary>
        private readonly Queue<(long Due, byte[] Data)> _pending = new Queue<(long, byte[])>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Volatile because SetRecording and Stop write these from other threads while Run reads
        /// them.
        /// </summary>
        private volatile bool _recording;
        private volatile bool _stopping;
        private Thread _thread;

        public AudioRepeaterWorker(string micId, int delayMs, bool driverInstalled)
        {
            DelayMs = delayMs;
            _device = AudioRepeaterImpl.OpenEndpoint(micId);
            IAudioClient* client;
            IAudioCaptureClient* capture;
            WAVEFORMATEX* format;
            // If the audio client can't be activated, the device is released before throwing.
            if (_device->Activate(typeof(IAudioClient).GUID, 0x17, null, (void**)&client) < 0)
            {
                _device->Release();
                throw new AudioException("Could not open the microphone.");
            }
            _client = client;
            // GetMixFormat allocates the format; it is freed with CoTaskMemFree right after
            // Initialize has used it.
            _client->GetMixFormat(&format);
            SampleRate = (int)format->nSamplesPerSec;
            int hr = _client->Initialize(0, 0, 10000000, 0, format, null); // shared mode, one second of buffer
            NativeMethods.CoTaskMemFree(format);
            // GetService runs only when Initialize succeeded; either failure releases client and
            // device.
            if (hr < 0 || _client->GetService(typeof(IAudioCaptureClient).GUID, (void**)&capture) < 0)
            {
                ReleaseDevice();
                throw new AudioException("The microphone refused its format.", null, SampleRate);
            }
            _capture = capture;
            // Without the driver there is no sink, and Run never queues packets.
            if (driverInstalled)
                _sink = new AudioSink();
        }

        public void Start()
        {
            // The client starts before the thread so the first poll can find data.
            _client->Start();
            _thread = new Thread(Run) { IsBackground = true, Name = "Audio repeater" };
            _thread.Start();
        }

        public void SetRecording(bool recording)
        {
            _recording = recording;
        }

        private void Run()
        {
            while (!_stopping)
            {
                uint frames;
                // Drains every packet available now before sending.
                while (_capture->GetNextPacketSize(&frames) >= 0 && frames > 0)
                {
                    byte* data;
                    uint flags;
                    // Any nonzero result, a success code included, stops draining for this pass.
                    if (_capture->GetBuffer(&data, &frames, &flags, null, null) != 0)
                        break;
                    // Copies two bytes per frame: 480 frames become 960 bytes.
                    byte[] packet = new ReadOnlySpan<byte>(data, (int)frames * 2).ToArray();
                    // The buffer goes back to the client as soon as its bytes are copied.
                    _capture->ReleaseBuffer(frames);
                    if (_recording && _sink != null)
                        _pending.Enqueue((_clock.ElapsedMilliseconds + DelayMs, packet));
                }
                // Outside recording, anything queued is dropped rather than sent later.
                if (!_recording)
                    _pending.Clear();
                // Sends in capture order while the oldest packet is due.
                while (_pending.Count > 0 && _pending.Peek().Due <= _clock.ElapsedMilliseconds)
                    Send(_pending.Dequeue());
                // Polls every 2 ms.
                Thread.Sleep(2);
            }
        }

        private void Send((long Due, byte[] Data) packet)
        {
            try
            {
                _sink.WaitForWriteTime();
                fixed (byte* data = packet.Data)
                {
                    // Write throws AudioException when a packet is larger than the sink's package;
                    // the catch below reports it.
                    _sink.Write((IntPtr)data, packet.Data.Length);
                }
                // Lateness against the due time: due 1020, sent at 1035, gives 15; with 10 ms
                // packages that is over the limit, so DelayMs goes from 20 to 35.
                long late = _clock.ElapsedMilliseconds - packet.Due;
                if (late > _sink.BufferDuration)
                {
                    DelayMs += (int)late;
                    DelayChangedEvent.Set();
                }
            }
            catch (AudioException e)
            {
                Error = e;
                ErrorEvent.Set();
            }
        }

        /// <summary>
        /// Order matters: the flag and Join end all capture calls before the client stops and the
        /// interfaces are released.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            // _thread is null when Start was never called.
            _thread?.Join();
            _client->Stop();
            _sink?.Dispose();
            _capture->Release();
            ReleaseDevice();
        }

        private void ReleaseDevice()
        {
            _client->Release();
            _device->Release();
        }
    }

    public partial class AudioDriverMonitor
    {
        /// <summary>The endpoint id under which the virtual microphone driver registers.</summary>
        internal const string VirtualMicrophoneEndpointId = "VirtualMicrophone";

        /// <summary>The session manager of the virtual microphone's endpoint.</summary>
        public unsafe AudioDriverMonitor()
        {
            lockObject = new object();
            // Throws AudioException when no endpoint has this id.
            IMMDevice* device = AudioRepeaterImpl.OpenEndpoint(VirtualMicrophoneEndpointId);
            IAudioSessionManager2* manager;
            int hr = device->Activate(typeof(IAudioSessionManager2).GUID, 0x17, null, (void**)&manager);
            // The device is released whether Activate succeeded or not; the manager holds what it
            // needs.
            device->Release();
            if (hr < 0)
                throw new AudioException("Could not watch the virtual microphone's sessions.");
            AudioSessionManager = manager;
        }

        private unsafe void Destroy()
        {
            // The lock makes concurrent Destroy calls release the manager only once.
            lock (lockObject)
            {
                if (AudioSessionManager != null)
                {
                    AudioSessionManager->Release();
                    AudioSessionManager = null;
                }
            }
        }
    }
}
