/*
 * Declares the Media Foundation video pipeline types. VideoProcessor processes frames into GPU
 * textures or CPU buffers, and VideoDecoder creates the H.264 decoder transform bound to a
 * device's DXGI manager. VideoEncoder holds encoder, audio DSP and sink writer state for
 * recording, and TrackedPosition turns a center and size into edges. Most classes share one
 * disposal pattern in which Dispose runs teardown and then suppresses finalization. Native objects
 * held by the decoder sit in wrapper handles that are released together.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CamoSupport
{
    public partial class VideoProcessor : IDisposable
    {
        public int InputWidth
        {
            get
            {
                return _InputWidth;
            }
        }

        public int InputHeight
        {
            get
            {
                return _InputHeight;
            }
        }

        public int OutputWidth
        {
            get
            {
                return _OutputWidth;
            }
        }

        public int OutputHeight
        {
            get
            {
                return _OutputHeight;
            }
        }

        public bool HardwareEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _HardwareEnabled;
            }
        }

        /// <summary>
        /// Forwards to the full overload with 1.0, 0.0, 0.0, 0 and false, the same values every
        /// short overload here passes, so all four share one default.
        /// </summary>
        public void ProcessGPU(VideoFrame inputFrame, VideoTexture dstTexture)
        {
            ProcessGPU(inputFrame, dstTexture, 1.0, 0.0, 0.0, 0, false);
        }

        public void ProcessGPU(VideoTexture srcTexture, VideoTexture dstTexture)
        {
            ProcessGPU(srcTexture, dstTexture, 1.0, 0.0, 0.0, 0, false);
        }

        public void ProcessCPU(VideoFrame inputFrame, IntPtr dst, FrameBufferDesc dstDesc)
        {
            ProcessCPU(inputFrame, dst, dstDesc, 1.0, 0.0, 0.0, 0, false);
        }

        /// <summary>
        /// CPU-to-CPU form; both buffers are described by FrameBufferDesc, and the same defaults
        /// are passed.
        /// </summary>
        public void ProcessCPU(IntPtr src, FrameBufferDesc srcDesc, IntPtr dst, FrameBufferDesc dstDesc)
        {
            ProcessCPU(src, srcDesc, dst, dstDesc, 1.0, 0.0, 0.0, 0, false);
        }

        /// <summary>
        /// Finalizer path; it shares Destroy with explicit disposal.
        /// </summary>
        private void FinalizeResources()
        {
            Destroy();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                FinalizeResources();
            }
        }

        /// <summary>
        /// Suppressing finalization after Destroy keeps the finalizer from running it again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private int _InputHeight;

        private int _InputWidth;

        private int _OutputHeight;

        private int _OutputWidth;

        private bool _HardwareEnabled;

        /// <summary>
        /// The video processor transform, together with the control interface used to configure the
        /// same processor.
        /// </summary>
        private unsafe IMFTransform* Processor;

        private unsafe IMFVideoProcessorControl* ProcessorControl;

        private bool Mirror;

        private int Rotation;

        private double Scale;

        private double PanX;

        private double PanY;
    }
}

internal partial class ComObjectWrapper : IDisposable
{
    public ComObjectWrapper()
    {
    }

    [SpecialName]
    public unsafe IMFTransform* op_MemberSelection()
    {
        return Ptr;
    }

    /// <summary>
    /// Once runtime shutdown has begun, the finalizer skips Release and leaves the pointer alone.
    /// </summary>
    private void FinalizeResources()
    {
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
            FinalizeResources();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    private unsafe IMFTransform* Ptr;
}

namespace CamoSupport
{
    public class VideoDecoder : IDisposable
    {
        /// <summary>The H.264 decoder transform, working on the device's Media Foundation manager.</summary>
        public unsafe VideoDecoder(VideoDevice device)
        {
            Decoder = new ComObjectWrapper();
            DeviceManager = new DeviceManagerHandle();
            OutputSample = new DecodedSampleHandle();
            IMFTransform* decoder;
            // A context value of 1 asks CoCreateInstance for an in-process server. The new
            // interface lands in decoder and is handed to the wrapper on the next line.
            Module1.check_mf_result(NativeMethods.CoCreateInstance(NativeMethods.CLSID_MSH264DecoderMFT, null, 1, typeof(IMFTransform).GUID, (void**)&decoder), "Could not create the H.264 decoder.");
            Decoder.op_Assign(decoder);
            IMFDXGIDeviceManager* manager = device.MFDeviceManager;
            // AddRef takes a reference for this object to hold through DeviceManager, separate
            // from the one the device keeps. The same pointer is then passed to the decoder.
            manager->AddRef();
            DeviceManager.op_Assign(manager);
            Module1.check_mf_result(decoder->ProcessMessage(2, (nuint)manager), "Could not give the decoder the device."); // MFT_MESSAGE_SET_D3D_MANAGER
        }

        public int OutputWidth
        {
            get
            {
                return _OutputWidth;
            }
        }

        public int OutputHeight
        {
            get
            {
                return _OutputHeight;
            }
        }

        public bool FormatChangedSinceLastCreatedProcessor
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _FormatChangedSinceLastCreatedProcessor;
            }
        }

        public void ResetState()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OutputSample.Dispose();
                }
                finally
                {
                    try
                    {
                        DeviceManager.Dispose();
                    }
                    finally
                    {
                        Decoder.Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private readonly ComObjectWrapper Decoder;

        private readonly DeviceManagerHandle DeviceManager;

        private readonly DecodedSampleHandle OutputSample;

        private int _OutputHeight;

        private int _OutputWidth;

        private bool _FormatChangedSinceLastCreatedProcessor;
    }

    public partial class VideoEncodingFrame : IDisposable
    {
        private void FinalizeResources()
        {
            Destroy();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                FinalizeResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public VideoTexture Texture;

        public unsafe IMFSample* Sample;

        public unsafe IMFMediaBuffer* Buffer;

        public long Time;

        public bool ReadyToProcess;
    }

    public partial class VideoEncoder : IDisposable
    {
        public VideoEncoder()
        {
            GpuAccelerated = false;
            RecordingLock = new object();
            RecordingActive = false;
            AdditionalRecordingStarted = false;
            MultipleRecordings = false;
            pastSize = 0;
            FrameRate = 30L;
            VideoStreamIndex = 0U;
            AudioStreamIndex = 0U;
            durations = "";
        }

        public void SetAudioTimeOffset(long timeStamp)
        {
            ExternalAudioTimeOffset = timeStamp;
        }

        /// <summary>
        /// Clamps InputSampleRate into 44100 to 48000 to get EncodingSampleRate. For example, 96000
        /// gives 48000, 22050 gives 44100, and 44100 or 48000 pass through unchanged.
        /// </summary>
        private void UpdateSampleRate()
        {
            int inputSampleRate = InputSampleRate;
            if (inputSampleRate > 48000)
            {
                EncodingSampleRate = 48000;
            }
            else
            {
                if (inputSampleRate < 44100)
                {
                    EncodingSampleRate = 44100;
                }
                else
                {
                    EncodingSampleRate = inputSampleRate;
                }
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Destroy();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public uint TotalBitrate;

        public Exception HardwareException;

        public int AudioBitsPerSample;

        public bool GpuAccelerated;

        public string HardwareCodecName;

        private unsafe IMFTransform* VideoEncoderTransform;

        private unsafe IMFTransform* AudioDSPTransform;

        private unsafe ID3D11Device* Device;

        private unsafe IDXGIAdapter2* Adapter;

        private unsafe IMFDXGIDeviceManager* DeviceManager;

        private unsafe ID3D11DeviceContext* DeviceContext;

        private unsafe IMFMediaEventGenerator* EventGenerator;

        private unsafe IMFMediaType* VideoInputMediaType;

        private unsafe IMFMediaType* VideoOutputMediaType;

        private unsafe IMFMediaType* AudioInputMediaType;

        private unsafe IMFMediaType* AudioOutputMediaType;

        private unsafe IMFSample* InputVideoSample;

        private unsafe IMFMediaBuffer* InputVideoBuffer;

        private unsafe IMFSample* OutputVideoSample;

        private unsafe IMFMediaBuffer* OutputVideoBuffer;

        private unsafe IMFSinkWriter* SinkWriter;

        private unsafe IMFAttributes* SinkWriterAttributes;

        private VideoResolution Resolution;

        private int FPSNumerator;

        private int FPSDenominator;

        private int InputAudioChannels;

        private int OutputAudioChannels;

        private int InputSampleRate;

        private int EncodingSampleRate;

        private object RecordingLock;

        private string ActiveFilePath;

        private bool RecordingActive;

        private bool AdditionalRecordingStarted;

        private bool MultipleRecordings;

        private long RecordingRestartTime;

        private long ExternalAudioTimeOffset;

        private int pastSize;

        private long FrameRate;

        private uint VideoStreamIndex;

        private uint AudioStreamIndex;

        private string durations;

        public long PastAudioTimeStamp;

        public long PastVideoTimeStamp;
    }
}

namespace CamoSupport
{
    /// <summary>
    /// Rectangle stored as center and size. Rotation and Mirrored are carried alongside but play no
    /// part in the edge properties.
    /// </summary>
    public class TrackedPosition
    {
        public float Left
        {
            // Edges lie half the size either side of the center, computed in double and narrowed
            // to float. CenterX 100 and Width 40 give Left 80 and Right 120, and Top and Bottom do
            // the same with the height.
            get => (float)(CenterX - Width * 0.5);
        }

        public float Top
        {
            get => (float)(CenterY - Height * 0.5);
        }

        public float Right
        {
            get => (float)(Width * 0.5 + CenterX);
        }

        public float Bottom
        {
            get => (float)(Height * 0.5 + CenterY);
        }
        public float CenterX;
        public float CenterY;
        public float Height;
        public float Width;
        public float Rotation;
        public bool Mirrored;
    }
}
