/*
 * Media Foundation wrappers for frames, the video processor, the encoder's cleanup and the sensor
 * activity monitor. VideoFrame owns one sample reference. VideoProcessor wraps the video processor
 * transform: textures or memory become samples, zoom, pan, rotation and mirror go to the processor
 * control only when they change, and CPU output is copied back row by row. MFMonitor starts Media
 * Foundation and a sensor activity monitor whose native callback finds a managed event through a
 * GC handle and sets it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CamoSupport
{
    public partial class VideoFrame
    {
        /// <summary>Takes over the caller's reference to the sample.</summary>
        internal unsafe VideoFrame(IMFSample* sample, bool onGpu)
        {
            // No AddRef here; Destroy releases this one reference and nulls it, so it is released
            // once.
            Sample = sample;
            _OnGpu = onGpu;
        }

        private unsafe void Destroy()
        {
            if (Sample != null)
            {
                Sample->Release();
                Sample = null;
            }
        }
    }

    public partial class VideoProcessor
    {
        /// <summary>
        /// The video processor transform, BGRA in and out; on the device's Media Foundation manager
        /// when a device is given, in software otherwise.
        /// </summary>
        public unsafe VideoProcessor(VideoDevice device, int inputWidth, int inputHeight, int outputWidth, int outputHeight)
        {
            _InputWidth = inputWidth;
            _InputHeight = inputHeight;
            _OutputWidth = outputWidth;
            _OutputHeight = outputHeight;
            // True only when a device was given, which also decides whether the processor gets a
            // Direct3D manager.
            _HardwareEnabled = device != null;

            IMFTransform* processor;
            // check_mf_result gets each HRESULT with its message; when it throws inside the try
            // below, the catch releases what was created.
            Module1.check_mf_result(NativeMethods.CoCreateInstance(NativeMethods.CLSID_VideoProcessorMFT, null, 1, typeof(IMFTransform).GUID, (void**)&processor), "Could not create the video processor.");
            Processor = processor;
            try
            {
                if (device != null)
                    Module1.check_mf_result(Processor->ProcessMessage(2, (nuint)device.MFDeviceManager), "Could not give the video processor the device."); // MFT_MESSAGE_SET_D3D_MANAGER
                IMFVideoProcessorControl* control;
                Module1.check_mf_result(Processor->QueryInterface(typeof(IMFVideoProcessorControl).GUID, (void**)&control), "The video processor has no control interface.");
                ProcessorControl = control;
                IMFMediaType* type = CreateBgraType(inputWidth, inputHeight);
                // The local type reference is released before the result is checked, so a refused
                // type doesn't leak it.
                int hr = Processor->SetInputType(0, type, 0);
                type->Release();
                Module1.check_mf_result(hr, "The video processor refused the input type.");
                type = CreateBgraType(outputWidth, outputHeight);
                hr = Processor->SetOutputType(0, type, 0);
                type->Release();
                Module1.check_mf_result(hr, "The video processor refused the output type.");
            }
            catch
            {
                // Destroy skips null pointers, so it undoes a construction that failed at any
                // step.
                Destroy();
                throw;
            }
        }

        internal static unsafe IMFMediaType* CreateBgraType(int width, int height)
        {
            IMFMediaType* type;
            Module1.check_mf_result(NativeMethods.MFCreateMediaType(&type), "Could not create a media type.");
            type->SetGUID(NativeMethods.MF_MT_MAJOR_TYPE, NativeMethods.MFMediaType_Video);
            type->SetGUID(NativeMethods.MF_MT_SUBTYPE, NativeMethods.MFVideoFormat_RGB32);
            // Width goes in the high 32 bits and height in the low ones: 640x480 gives
            // 0x00000280000001E0; the uint cast keeps height from sign-extending.
            type->SetUINT64(NativeMethods.MF_MT_FRAME_SIZE, (ulong)width << 32 | (uint)height);
            return type;
        }

        public unsafe void ProcessGPU(VideoFrame inputFrame, VideoTexture dstTexture, double scale, double panX, double panY, int rotation, bool mirror)
        {
            // Wraps the destination texture as the output sample; it is released even when
            // processing throws.
            IMFSample* output = TextureSample(dstTexture);
            try
            {
                Process(inputFrame.Sample, output, scale, panX, panY, rotation, mirror);
            }
            finally
            {
                output->Release();
            }
        }

        public unsafe void ProcessGPU(VideoTexture srcTexture, VideoTexture dstTexture, double scale, double panX, double panY, int rotation, bool mirror)
        {
            // The temporary frame is marked as on the GPU and disposed after use, which releases
            // its sample.
            using (VideoFrame input = new VideoFrame(TextureSample(srcTexture), true))
            {
                ProcessGPU(input, dstTexture, scale, panX, panY, rotation, mirror);
            }
        }

        public unsafe void ProcessCPU(VideoFrame inputFrame, IntPtr dst, FrameBufferDesc dstDesc, double scale, double panX, double panY, int rotation, bool mirror)
        {
            // Output buffer packed at 4 bytes per pixel, with no source to copy in.
            IMFSample* output = MemorySample(null, new FrameBufferDesc(_OutputWidth, _OutputHeight, 4, _OutputWidth * 4));
            try
            {
                Process(inputFrame.Sample, output, scale, panX, panY, rotation, mirror);
                IMFMediaBuffer* buffer;
                byte* data;
                Module1.check_mf_result(output->GetBufferByIndex(0, &buffer), "The output sample has no buffer.");
                buffer->Lock(&data, null, null);
                // Copies _OutputWidth * 4 bytes per row at dstDesc.RowPitch; dstDesc's width and
                // height are not consulted, so dst must hold _OutputHeight rows at that pitch,
                // e.g. 2 rows of 16 bytes for 4x2.
                CopyRows(data, _OutputWidth * 4, (byte*)dst, dstDesc.RowPitch, _OutputWidth * 4, _OutputHeight);
                buffer->Unlock();
                buffer->Release();
            }
            finally
            {
                output->Release();
            }
        }

        public unsafe void ProcessCPU(IntPtr src, FrameBufferDesc srcDesc, IntPtr dst, FrameBufferDesc dstDesc, double scale, double panX, double panY, int rotation, bool mirror)
        {
            // MemorySample copies src into a packed temporary buffer before processing.
            using (VideoFrame input = new VideoFrame(MemorySample((byte*)src, srcDesc), false))
            {
                ProcessCPU(input, dst, dstDesc, scale, panX, panY, rotation, mirror);
            }
        }

        /// <summary>Reconfigures the control where a value differs from the last one, then runs the frame through.</summary>
        private unsafe void Process(IMFSample* input, IMFSample* output, double scale, double panX, double panY, int rotation, bool mirror)
        {
            // Scale and pan are compared with the last values used, so an unchanged frame makes no
            // control call.
            if (scale != Scale || panX != PanX || panY != PanY)
            {
                // The source rectangle is 1/scale of the input; pan moves it from edge (-1) to edge (1).
                int width = (int)(_InputWidth / scale), height = (int)(_InputHeight / scale);
                // For 1280x720 at scale 2 the rectangle is 640x360; panX 0 puts left at (1280 -
                // 640) / 2 * 1 = 320, panX -1 at 0 and panX 1 at 640.
                int left = (int)((_InputWidth - width) / 2.0 * (1 + panX)), top = (int)((_InputHeight - height) / 2.0 * (1 + panY));
                RECT source = new RECT { left = left, top = top, right = left + width, bottom = top + height };
                Module1.check_mf_result(ProcessorControl->SetSourceRectangle(&source), "Could not set the source rectangle.");
                Scale = scale;
                PanX = panX;
                PanY = panY;
            }
            if (rotation != Rotation)
            {
                IMFVideoProcessorControl2* control2;
                // The second control interface is queried only when the rotation changes, and
                // released right after use.
                Module1.check_mf_result(ProcessorControl->QueryInterface(typeof(IMFVideoProcessorControl2).GUID, (void**)&control2), "The video processor cannot rotate.");
                int hr = control2->SetRotationOverride((uint)rotation);
                control2->Release();
                Module1.check_mf_result(hr, "Could not set the rotation.");
                Rotation = rotation;
            }
            if (mirror != Mirror)
            {
                Module1.check_mf_result(ProcessorControl->SetMirror(mirror ? 1 : 0), "Could not set the mirror."); // MIRROR_HORIZONTAL
                Mirror = mirror;
            }
            // One input sample, then one output into the caller's sample; a missing frame throws
            // through check_mf_result.
            Module1.check_mf_result(Processor->ProcessInput(0, input, 0), "The video processor refused the frame.");
            MFT_OUTPUT_DATA_BUFFER outputBuffer = new MFT_OUTPUT_DATA_BUFFER { pSample = output };
            uint status;
            Module1.check_mf_result(Processor->ProcessOutput(0, 1, &outputBuffer, &status), "The video processor gave no frame.");
            // Keeps this object reachable until the native calls have returned.
            GC.KeepAlive(this);
        }

        private static unsafe IMFSample* TextureSample(VideoTexture texture)
        {
            IMFMediaBuffer* buffer;
            // Wraps subresource 0 of the texture as a media buffer.
            Module1.check_mf_result(NativeMethods.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, texture.Texture, 0, 0, &buffer), "Could not wrap the texture.");
            return WrapBuffer(buffer);
        }

        /// <summary>A sample with a memory buffer of the frame's size, filled from src row by row when given.</summary>
        private static unsafe IMFSample* MemorySample(byte* src, FrameBufferDesc desc)
        {
            // The memory sample is packed: 4 bytes per pixel with no row padding.
            int rowBytes = desc.Width * 4;
            IMFMediaBuffer* buffer;
            Module1.check_mf_result(NativeMethods.MFCreateMemoryBuffer((uint)(rowBytes * desc.Height), &buffer), "Could not create a memory buffer.");
            if (src != null)
            {
                byte* data;
                buffer->Lock(&data, null, null);
                // Converts from the source's pitch to the packed pitch row by row.
                CopyRows(src, desc.RowPitch, data, rowBytes, rowBytes, desc.Height);
                // Setting the current length marks the copied bytes as valid data.
                buffer->SetCurrentLength((uint)(rowBytes * desc.Height));
                buffer->Unlock();
            }
            return WrapBuffer(buffer);
        }

        private static unsafe IMFSample* WrapBuffer(IMFMediaBuffer* buffer)
        {
            IMFSample* sample;
            int hr = NativeMethods.MFCreateSample(&sample);
            if (hr >= 0)
                hr = sample->AddBuffer(buffer);
            // The local buffer reference is dropped whether AddBuffer succeeded or not; on failure
            // check_mf_result throws.
            buffer->Release();
            Module1.check_mf_result(hr, "Could not create a sample.");
            return sample;
        }

        private static unsafe void CopyRows(byte* src, int srcPitch, byte* dst, int dstPitch, int rowBytes, int rows)
        {
            // Offsets are computed in long, so pitch times row can't overflow int on large frames.
            for (int y = 0; y < rows; y++)
                Buffer.MemoryCopy(src + (long)y * srcPitch, dst + (long)y * dstPitch, rowBytes, rowBytes);
        }

        private unsafe void Destroy()
        {
            if (ProcessorControl != null)
            {
                ProcessorControl->Release();
                ProcessorControl = null;
            }
            if (Processor != null)
            {
                Processor->Release();
                Processor = null;
            }
        }
    }

    public partial class VideoEncodingFrame
    {
        private unsafe void Destroy()
        {
            if (Buffer != null) { Buffer->Release(); Buffer = null; }
            if (Sample != null) { Sample->Release(); Sample = null; }
            if (Texture != null) { Texture.Dispose(); Texture = null; }
        }
    }

    public partial class VideoEncoder
    {
        /// <summary>Finalises the file when recording, then releases everything held, once.</summary>
        private unsafe void Destroy()
        {
            lock (RecordingLock)
            {
                // The file is finalised only while a recording is active, and the flag is cleared
                // so a second Destroy won't finalise again.
                if (RecordingActive && SinkWriter != null)
                {
                    SinkWriter->Finalize();
                    RecordingActive = false;
                }
                if (SinkWriter != null) { SinkWriter->Release(); SinkWriter = null; }
                if (SinkWriterAttributes != null) { SinkWriterAttributes->Release(); SinkWriterAttributes = null; }
                if (InputVideoSample != null) { InputVideoSample->Release(); InputVideoSample = null; }
                if (InputVideoBuffer != null) { InputVideoBuffer->Release(); InputVideoBuffer = null; }
                if (OutputVideoSample != null) { OutputVideoSample->Release(); OutputVideoSample = null; }
                if (OutputVideoBuffer != null) { OutputVideoBuffer->Release(); OutputVideoBuffer = null; }
                if (VideoInputMediaType != null) { VideoInputMediaType->Release(); VideoInputMediaType = null; }
                if (VideoOutputMediaType != null) { VideoOutputMediaType->Release(); VideoOutputMediaType = null; }
                if (AudioInputMediaType != null) { AudioInputMediaType->Release(); AudioInputMediaType = null; }
                if (AudioOutputMediaType != null) { AudioOutputMediaType->Release(); AudioOutputMediaType = null; }
                if (EventGenerator != null) { EventGenerator->Release(); EventGenerator = null; }
                if (VideoEncoderTransform != null) { VideoEncoderTransform->Release(); VideoEncoderTransform = null; }
                if (AudioDSPTransform != null) { AudioDSPTransform->Release(); AudioDSPTransform = null; }
                if (DeviceManager != null) { DeviceManager->Release(); DeviceManager = null; }
                if (DeviceContext != null) { DeviceContext->Release(); DeviceContext = null; }
                if (Device != null) { Device->Release(); Device = null; }
                if (Adapter != null) { Adapter->Release(); Adapter = null; }
            }
        }
    }

    /// <summary>The sensor activity callback: it signals the monitor's event on every report.</summary>
    internal unsafe struct MFMonitorCallback
    {
        /// <summary>
        /// Must stay the first field: the callback receives a pointer to it and casts that back to
        /// MFMonitorCallback.
        /// </summary>
        public IMFSensorActivitiesReportCallback Callback;
        /// <summary>
        /// GC handle to the managed event, stored as an IntPtr because the struct lives in native
        /// memory.
        /// </summary>
        public IntPtr ReportEvent;

        public static MFMonitorCallback* Create(EventWaitHandle reportEvent)
        {
            MFMonitorCallback* callback = (MFMonitorCallback*)NativeMethods.New((ulong)sizeof(MFMonitorCallback));
            callback->Callback.OnActivitiesReport = &OnActivitiesReport;
            callback->ReportEvent = GCHandle.ToIntPtr(GCHandle.Alloc(reportEvent));
            return callback;
        }

        /// <summary>
        /// Returns 0, success, after setting the event for every report.
        /// </summary>
        private static int OnActivitiesReport(IMFSensorActivitiesReportCallback* self, void* report)
        {
            ((EventWaitHandle)GCHandle.FromIntPtr(((MFMonitorCallback*)self)->ReportEvent).Target).Set();
            return 0;
        }

        public static void Destroy(MFMonitorCallback* callback)
        {
            // The handle is freed before the memory holding it.
            GCHandle.FromIntPtr(callback->ReportEvent).Free();
            NativeMethods.Delete(callback, (ulong)sizeof(MFMonitorCallback));
        }
    }

    public partial class MFMonitor
    {
        /// <summary>Starts Media Foundation and a sensor activity monitor that sets ReportAvailableEvent.</summary>
        public unsafe MFMonitor()
        {
            ReportAvailableEvent = new AutoResetEvent(false);
            // MFStarted is set only after MFStartup succeeds, so Destroy calls MFShutdown only
            // when startup happened.
            Module1.check_mf_result(Module1.MFStartup(0x00020070u, 0u), "Media Foundation not available.");
            MFStarted = true;
            try
            {
                // The callback exists before the monitor is created, because the monitor is given
                // its address.
                Callback = MFMonitorCallback.Create((EventWaitHandle)ReportAvailableEvent);
                IMFSensorActivityMonitor* monitor;
                Module1.check_mf_result(NativeMethods.MFCreateSensorActivityMonitor(&Callback->Callback, &monitor), "Could not create the sensor activity monitor.");
                ActivityMonitor = monitor;
                IMFShutdown* shutdown;
                Module1.check_mf_result(ActivityMonitor->QueryInterface(typeof(IMFShutdown).GUID, (void**)&shutdown), "The sensor activity monitor has no shutdown.");
                ActivityMonitorShutdown = shutdown;
                Module1.check_mf_result(ActivityMonitor->Start(), "Could not start the sensor activity monitor.");
                MonitorStarted = true;
            }
            catch
            {
                // Destroy checks each step's flag or pointer, so it undoes a partial construction.
                Destroy();
                throw;
            }
        }

        private unsafe void Destroy()
        {
            // Order matters: the monitor is stopped, shut down and released before the callback
            // memory is freed, so no report can reach freed memory; Media Foundation shuts down
            // last.
            if (MonitorStarted)
            {
                ActivityMonitor->Stop();
                MonitorStarted = false;
            }
            if (ActivityMonitorShutdown != null)
            {
                ActivityMonitorShutdown->Shutdown();
                ActivityMonitorShutdown->Release();
                ActivityMonitorShutdown = null;
            }
            if (ActivityMonitor != null)
            {
                ActivityMonitor->Release();
                ActivityMonitor = null;
            }
            if (Callback != null)
            {
                MFMonitorCallback.Destroy(Callback);
                Callback = null;
            }
            if (MFStarted)
            {
                NativeMethods.MFShutdown();
                MFStarted = false;
            }
        }
    }
}
