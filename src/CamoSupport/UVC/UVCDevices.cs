/*
 * Lists Media Foundation video capture devices, opens them for property queries and reads frames
 * from them. GetDevices wraps each enumerated activation object in a UVCDeviceEntry that owns it,
 * and both UVCDeviceControl and UVCDeviceReader call ActivateSource on an entry to get a media
 * source. The reader builds an asynchronous source reader whose callback, a native
 * DeviceReaderCallback, stores each sample and status and sets an AutoResetEvent that ReadFrame
 * waits on. A frame read is therefore one ReadSample request followed by one wait. Each of these
 * types has a Destroy that releases the COM objects and handles it holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CamoSupport.UVC
{
    public partial class UVCDeviceEntry
    {
        /// <summary>Takes over the caller's reference to the activation object.</summary>
        internal unsafe UVCDeviceEntry(IMFActivate* activate, string name, string path)
        {
            // There is no AddRef here: the entry keeps the reference the enumeration returned and
            // releases it in Destroy.
            Activate = activate;
            DeviceName = name;
            DevicePath = path;
            // ActivationLock serializes ActivateObject calls on this entry across threads.
            ActivationLock = new object();
        }

        /// <summary>The video capture sources, with their friendly names and symbolic links.</summary>
        public static unsafe UVCDeviceEntry[] GetDevices()
        {
            // Media Foundation must be started before attributes are created or devices
            // enumerated.
            MediaFoundation.Startup();
            IMFAttributes* attributes;
            Module1.check_mf_result(NativeMethods.MFCreateAttributes(&attributes, 1), "Could not create attributes.");
            IMFActivate** sources = null;
            uint count = 0;
            try
            {
                // The source type attribute restricts the enumeration to video capture devices.
                attributes->SetGUID(NativeMethods.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, NativeMethods.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID);
                Module1.check_mf_result(NativeMethods.MFEnumDeviceSources(attributes, &sources, &count), "Could not list the cameras.");
            }
            finally
            {
                // The attributes serve only the enumeration call, so they are released whether or
                // not it succeeded.
                attributes->Release();
            }
            List<UVCDeviceEntry> devices = new List<UVCDeviceEntry>();
            // With no cameras, count stays 0 and an empty array is returned.
            for (uint i = 0; i < count; i++)
            {
                string name = GetString(sources[i], NativeMethods.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME);
                string path = GetString(sources[i], NativeMethods.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK);
                // Each entry takes over its activation pointer, so below only the array that held
                // the pointers is freed, not the objects in it.
                devices.Add(new UVCDeviceEntry(sources[i], name, path));
            }
            // The array is allocated by the enumeration and freed with CoTaskMemFree.
            NativeMethods.CoTaskMemFree(sources);
            return devices.ToArray();
        }

        private static unsafe string GetString(IMFActivate* activate, Guid key)
        {
            char* value;
            uint length;
            // GetAllocatedString allocates the buffer and reports the length without the
            // terminating null, so the string takes exactly length characters before the buffer is
            // freed.
            Module1.check_mf_result(activate->GetAllocatedString(key, &value, &length), "Could not read the camera's attributes.");
            string result = new string(value, 0, (int)length);
            NativeMethods.CoTaskMemFree(value);
            return result;
        }

        /// <summary>The camera's media source, activated under the entry's lock.</summary>
        internal unsafe IMFMediaSource* ActivateSource()
        {
            IMFMediaSource* source;
            lock (ActivationLock)
            {
                // The returned source carries a reference that the caller owns and must release.
                Module1.check_mf_result(Activate->ActivateObject(typeof(IMFMediaSource).GUID, (void**)&source), "Could not open the camera.");
            }
            return source;
        }

        private unsafe void Destroy()
        {
            if (Activate != null)
            {
                Activate->Release();
                Activate = null;
            }
        }
    }

    public partial class UVCDeviceControl
    {
        public unsafe UVCDeviceControl(UVCDeviceEntry entry)
        {
            _Name = entry.Name;
            _Path = entry.Path;
            MediaSource = entry.ActivateSource();
            IAMCameraControl* cameraControl;
            IAMVideoProcAmp* procAmp;
            // A failed QueryInterface leaves that field unassigned, so a camera lacking either
            // interface still opens.
            if (MediaSource->QueryInterface(typeof(IAMCameraControl).GUID, (void**)&cameraControl) >= 0)
                CameraControl = cameraControl;
            if (MediaSource->QueryInterface(typeof(IAMVideoProcAmp).GUID, (void**)&procAmp) >= 0)
                VideoProcAmp = procAmp;
        }

        /// <summary>Range of a camera control property (CameraControl_Pan, _Zoom, _Focus, ...).</summary>
        public unsafe UVCPropertyRange GetCameraControlRange(int property)
        {
            int min, max, step, @default, flags;
            // Flags value 1 marks automatic control as possible and value 2 manual control; flags
            // 3 sets both booleans to true.
            Module1.check_mf_result(CameraControl->GetRange(property, &min, &max, &step, &@default, &flags), "The camera does not support this property.");
            return new UVCPropertyRange(min, max, step, @default, (flags & 1) != 0, (flags & 2) != 0); // Flags_Auto, Flags_Manual
        }

        /// <summary>Range of a video proc amp property (VideoProcAmp_Brightness, _Contrast, ...).</summary>
        public unsafe UVCPropertyRange GetVideoProcAmpRange(int property)
        {
            int min, max, step, @default, flags;
            Module1.check_mf_result(VideoProcAmp->GetRange(property, &min, &max, &step, &@default, &flags), "The camera does not support this property.");
            return new UVCPropertyRange(min, max, step, @default, (flags & 1) != 0, (flags & 2) != 0);
        }

        private unsafe void Destroy()
        {
            // The interfaces queried from the source are released before the source itself.
            if (VideoProcAmp != null) { VideoProcAmp->Release(); VideoProcAmp = null; }
            if (CameraControl != null) { CameraControl->Release(); CameraControl = null; }
            if (MediaSource != null) { MediaSource->Release(); MediaSource = null; }
        }
    }

    /// <summary>The source reader's callback: it keeps the sample read and signals the frame event.</summary>
    internal unsafe struct DeviceReaderCallback
    {
        /// <summary>
        /// Callback is the first field, so a pointer to it is also a pointer to the whole struct;
        /// OnReadSample casts self back on that basis.
        /// </summary>
        public IMFSourceReaderCallback Callback;
        /// <summary>
        /// A GCHandle to the managed event, kept as an IntPtr so this native struct can hold it.
        /// </summary>
        public IntPtr FrameEvent;
        /// <summary>
        /// The last sample delivered, holding its own reference until ReadFrame takes it or Destroy
        /// releases it.
        /// </summary>
        public IMFSample* Sample;
        public int Status;

        public static DeviceReaderCallback* Create(EventWaitHandle frameEvent)
        {
            DeviceReaderCallback* callback = (DeviceReaderCallback*)NativeMethods.New((ulong)sizeof(DeviceReaderCallback));
            // The static method's address becomes the read-sample entry that the source reader
            // calls when each ReadSample completes.
            callback->Callback.OnReadSample = &OnReadSample;
            // The GCHandle keeps the event alive while this native struct refers to it; Destroy
            // frees the handle.
            callback->FrameEvent = GCHandle.ToIntPtr(GCHandle.Alloc(frameEvent));
            return callback;
        }

        private static int OnReadSample(IMFSourceReaderCallback* self, int status, uint streamIndex, uint streamFlags, long timestamp, IMFSample* sample)
        {
            DeviceReaderCallback* callback = (DeviceReaderCallback*)self;
            // The reader's reference is only good for the call, so the sample is AddRef'd to
            // survive until ReadFrame takes it; a null sample is stored as null.
            if (sample != null)
                sample->AddRef();
            // Sample and status are written before the event is set, so the waiting ReadFrame sees
            // both.
            callback->Sample = sample;
            callback->Status = status;
            ((EventWaitHandle)GCHandle.FromIntPtr(callback->FrameEvent).Target).Set();
            // Returning 0 (S_OK) reports the callback as successful to the reader.
            return 0;
        }

        public static void Destroy(DeviceReaderCallback* callback)
        {
            // A sample that ReadFrame never collected is released here.
            if (callback->Sample != null)
                callback->Sample->Release();
            GCHandle.FromIntPtr(callback->FrameEvent).Free();
            NativeMethods.Delete(callback, (ulong)sizeof(DeviceReaderCallback));
        }
    }

    public partial class UVCDeviceReader
    {
        private const uint FirstVideoStream = 0xFFFFFFFC; // MF_SOURCE_READER_FIRST_VIDEO_STREAM

        /// <summary>
        /// Reads the OverrideVideo file when set, else the camera, in the first native format the
        /// processor reads (NV12, YUY2, RGB32), delivered as BGRA of the same size.
        /// </summary>
        public unsafe UVCDeviceReader(UVCDeviceEntry entry, VideoDevice device)
        {
            MediaFoundation.Startup();
            // A non-null OverrideVideo replaces the camera with a file, both for the reported path
            // and for the reader created below.
            _Path = OverrideVideo ?? entry.Path;
            // An AutoResetEvent releases one WaitOne per Set and then resets, so each read waits
            // for its own sample.
            FrameEvent = new AutoResetEvent(false);
            Callback = DeviceReaderCallback.Create((EventWaitHandle)FrameEvent);
            IMFAttributes* attributes;
            Module1.check_mf_result(NativeMethods.MFCreateAttributes(&attributes, 3), "Could not create attributes.");
            try
            {
                // With the async callback set, ReadSample returns at once and samples arrive
                // through DeviceReaderCallback.
                attributes->SetUnknown(NativeMethods.MF_SOURCE_READER_ASYNC_CALLBACK, Callback);
                // Advanced video processing lets the reader convert the native format to the BGRA
                // output type that SelectFormat requests.
                attributes->SetUINT32(NativeMethods.MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
                if (device != null)
                {
                    // The reader is given the manager, so this object takes its own reference and
                    // releases it in Destroy; whether a manager is present is also passed to each
                    // VideoFrame.
                    DeviceManager = device.MFDeviceManager;
                    DeviceManager->AddRef();
                    attributes->SetUnknown(NativeMethods.MF_SOURCE_READER_D3D_MANAGER, DeviceManager);
                }
                IMFSourceReader* reader;
                if (OverrideVideo != null)
                {
                    Module1.check_mf_result(NativeMethods.MFCreateSourceReaderFromURL(OverrideVideo, attributes, &reader), "Could not open the video file.");
                }
                else
                {
                    // The source is released straight after reader creation, successful or not,
                    // since the reader keeps its own reference.
                    IMFMediaSource* source = entry.ActivateSource();
                    int hr = NativeMethods.MFCreateSourceReaderFromMediaSource(source, attributes, &reader);
                    source->Release();
                    Module1.check_mf_result(hr, "Could not read from the camera.");
                }
                SourceReader = reader;
                SelectFormat();
            }
            catch
            {
                // A partly built reader releases what it acquired before the exception continues;
                // the finally block releases the attributes either way.
                Destroy();
                throw;
            }
            finally
            {
                attributes->Release();
            }
        }

        private unsafe void SelectFormat()
        {
            IMFMediaType* type;
            // GetNativeMediaType fails once the index passes the last native type, which ends the
            // loop.
            for (uint i = 0; SourceReader->GetNativeMediaType(FirstVideoStream, i, &type) >= 0; i++)
            {
                Guid subtype;
                ulong size = 0;
                // A type qualifies only if its subtype and frame size can be read and it is NV12,
                // YUY2 or RGB32; the first qualifying type in enumeration order wins.
                bool readable = type->GetGUID(NativeMethods.MF_MT_SUBTYPE, &subtype) >= 0 && type->GetUINT64(NativeMethods.MF_MT_FRAME_SIZE, &size) >= 0
                    && (subtype == NativeMethods.MFVideoFormat_NV12 || subtype == NativeMethods.MFVideoFormat_YUY2 || subtype == NativeMethods.MFVideoFormat_RGB32);
                if (readable)
                {
                    // The native type is set first so the camera delivers that format; the BGRA
                    // type set afterwards becomes the output, converted from it.
                    int hr = SourceReader->SetCurrentMediaType(FirstVideoStream, null, type);
                    type->Release();
                    Module1.check_mf_result(hr, "The camera refused its own format.");
                    // MF_MT_FRAME_SIZE packs the width in the high 32 bits and the height in the
                    // low 32; for 1280x720 the value is 0x00000500000002D0.
                    _OutputWidth = (int)(size >> 32);
                    _OutputHeight = (int)(uint)size;
                    IMFMediaType* output = VideoProcessor.CreateBgraType(_OutputWidth, _OutputHeight);
                    hr = SourceReader->SetCurrentMediaType(FirstVideoStream, null, output);
                    output->Release();
                    Module1.check_mf_result(hr, "Could not convert the camera's frames to BGRA.");
                    return;
                }
                type->Release();
            }
            // Reached when no native type qualified; the constructor's catch then releases the
            // reader.
            throw new NoSupportedFormatsException();
        }

        /// <summary>The next frame, or null at the end of a video file.</summary>
        public unsafe VideoFrame ReadFrame()
        {
            // In asynchronous mode ReadSample only queues a request, so its output arguments are
            // null and the sample arrives through the callback.
            Module1.check_mf_result(SourceReader->ReadSample(FirstVideoStream, 0, null, null, null, null), "Could not read a frame.");
            // Blocks until OnReadSample has stored the sample and status.
            FrameEvent.WaitOne();
            Module1.check_mf_result(Callback->Status, "Could not read a frame.");
            IMFSample* sample = Callback->Sample;
            // Clearing the field passes the sample's reference on to the VideoFrame, so Destroy
            // does not release it again.
            Callback->Sample = null;
            GC.KeepAlive(this);
            // A null sample, such as at the end of a video file, yields null rather than a frame.
            return sample == null ? null : new VideoFrame(sample, DeviceManager != null);
        }

        private unsafe void Destroy()
        {
            // The reader is released before the callback it points to is freed.
            if (SourceReader != null)
            {
                SourceReader->Release();
                SourceReader = null;
            }
            if (Callback != null)
            {
                DeviceReaderCallback.Destroy(Callback);
                Callback = null;
            }
            if (DeviceManager != null)
            {
                DeviceManager->Release();
                DeviceManager = null;
            }
        }
    }
}
